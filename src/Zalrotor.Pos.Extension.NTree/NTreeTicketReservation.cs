/*
 * Plain data holder for one ticket reservation, stored as JSON on a transaction article by the
 * helper.
 */
using System;
using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.NTree
{
	public class NTreeTicketReservation
	{
		public Guid ReservationUid { get; set; }
		public int ReservationId { get; set; }
		public int TicketId { get; set; }
		public int ProductId { get; set; }
		public List<string> Barcodes { get; set; }
	}
}
