namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Per-ticket fields; the tests read WebshopAvailableTickets from these to count free seats.
	/// </summary>
	public class EventTicketInfoDto
	{
		public int Id { get; set; }
		public int WebshopProductIdentifier { get; set; }
		public int WebshopAvailableTickets { get; set; }
	}
}
