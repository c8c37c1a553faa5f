namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Order details of a bundle; the money amounts are doubles, and the methods and the payment
	/// status are free strings.
	/// </summary>
	public class ProductSaleBundleOrderInfoDto
	{
		public int OrderId { get; set; }
		public string OrderDetailLink { get; set; }
		public double OrderTotal { get; set; }
		public string ShippingMethod { get; set; }
		public double ShippingPrice { get; set; }
		public string PaymentMethod { get; set; }
		public string PaymentStatus { get; set; }
		public double DiscountSummary { get; set; }
	}
}
