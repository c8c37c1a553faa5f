using System;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// One sold ticket; Price is nullable, and the stub matches a sale to a reserved seat by
	/// Barcode alone.
	/// </summary>
	public class ProductSaleInfoDto
	{
		public int WebshopId { get; set; }
		public int SystemProductIdentifier { get; set; }
		public double? Price { get; set; }
		public int TicketId { get; set; }
		public string Barcode { get; set; }
		public Guid ReservationUid { get; set; }
	}
}
