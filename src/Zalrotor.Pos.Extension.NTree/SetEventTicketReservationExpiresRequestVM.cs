using System;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// PATCH body that sets a reservation's expiry; the tests send a past time to expire one.
	/// </summary>
	public class SetEventTicketReservationExpiresRequestVM
	{
		public DateTime ExpiresDateTimeUtc { get; set; }
	}
}
