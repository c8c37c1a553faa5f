namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Holds only the id the stub returns after creating a reservation.
	/// </summary>
	public class EventTicketReservationResponseDto
	{
		public int Id { get; set; }
	}
}
