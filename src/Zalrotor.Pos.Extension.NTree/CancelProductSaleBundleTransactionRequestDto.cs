using System;

namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// A GUID and an int; the stub's bundle/cancelled endpoint reads only TransactionUId.
	/// </summary>
	public class CancelProductSaleBundleTransactionRequestDto
	{
		public Guid TransactionUId { get; set; }
		public int WebshopId { get; set; }
	}
}
