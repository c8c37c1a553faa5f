using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// A bundle of sales with buyer and order details; the stub's register endpoint reads only each
	/// sale's webshop and barcode.
	/// </summary>
	public class ProductSaleBundleInfoRequestDto
	{
		public ProductSaleBundleBuyerInfoDto Buyer { get; set; }
		public List<ProductSaleInfoDto> Sales { get; set; }
		public ProductSaleBundleOrderInfoDto Order { get; set; }
	}
}
