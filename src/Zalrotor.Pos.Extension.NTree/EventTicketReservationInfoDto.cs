using System;
using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// A reservation's id, its GUID and its reserved tickets, in the shape the stub's GET
	/// reservations/{id} returns.
	/// </summary>
	public class EventTicketReservationInfoDto
	{
		public int Id { get; set; }
		public Guid ReservationUid { get; set; }
		public List<EventTicketReservationTicketInfoDto> ReservedTickets { get; set; }
	}
}
