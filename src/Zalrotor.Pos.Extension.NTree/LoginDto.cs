namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Login credentials plus a DropRefreshTokens flag that the stub's login record does not read.
	/// </summary>
	public class LoginDto
	{
		public string ClientName { get; set; }
		public string ClientSecret { get; set; }
		public bool DropRefreshTokens { get; set; }
	}
}
