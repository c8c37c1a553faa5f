using System.Collections.Generic;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Wraps a list of per-webshop transaction entries, the shape of the stub's bundle/register
	/// reply.
	/// </summary>
	public class CreateRegisterProductSaleBundleTransactionResponse
	{
		public List<ProductSaleBundleWebshopTransactionDto> TransactionPerWebshop { get; set; }
	}
}
