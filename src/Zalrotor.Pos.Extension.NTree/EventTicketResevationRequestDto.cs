using System;
using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// A reservation request with an expiry; Tickets starts as an empty list, so entries can be
	/// added without creating one.
	/// </summary>
	public class EventTicketResevationRequestDto
	{
		public int WebshopId { get; set; }
		public DateTime ExpiresDateTimeUtc { get; set; }
		public List<EventTicketResevationRequestTicketDto> Tickets { get; set; } = new List<EventTicketResevationRequestTicketDto>();
	}
}
