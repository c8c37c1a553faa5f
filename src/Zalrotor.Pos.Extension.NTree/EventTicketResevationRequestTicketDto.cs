namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Asks for RequestedCount of ticket TicketId; the stub grants at most what is still free.
	/// </summary>
	public class EventTicketResevationRequestTicketDto
	{
		public int TicketId { get; set; }
		public int RequestedCount { get; set; }
	}
}
