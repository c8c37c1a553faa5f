namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// A class with no members; the stub's bundle/cancelled endpoint answers with an empty JSON
	/// object.
	/// </summary>
	public class CancelProductSaleBundleTransactionResponseDto
	{
	}
}
