namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Buyer name and postal address, each a plain string.
	/// </summary>
	public class ProductSaleBundleBuyerInfoDto
	{
		public string FirstName { get; set; }
		public string LastName { get; set; }
		public string Address { get; set; }
		public string City { get; set; }
		public string Zip { get; set; }
		public string Country { get; set; }
	}
}
