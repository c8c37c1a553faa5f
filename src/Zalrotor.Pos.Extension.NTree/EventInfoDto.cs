using System;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Event fields with the names the stub's EventInfo fills; EndDateTimeUtc may be null, and both
	/// counts are sums over the event's tickets.
	/// </summary>
	public class EventInfoDto
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public DateTime StartDateTimeUtc { get; set; }
		public DateTime? EndDateTimeUtc { get; set; }
		public int WebshopAvailableTickets { get; set; }
		public int WebshopMaxTickets { get; set; }
	}
}
