namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// One reserved ticket: its id, product identifier and barcode.
	/// </summary>
	public class EventTicketReservationTicketInfoDto
	{
		public int Id { get; set; }
		public int WebshopProductIdentifier { get; set; }
		public string Barcode { get; set; }
	}
}
