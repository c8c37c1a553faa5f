using System;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Pairs a webshop id with the GUID of its transaction.
	/// </summary>
	public class ProductSaleBundleWebshopTransactionDto
	{
		public int WebshopId { get; set; }
		public Guid TransactionId { get; set; }
	}
}
