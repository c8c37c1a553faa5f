namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Plug-in settings, given by the tests as the extension record's JSON; WebshopId is the only
	/// optional number.
	/// </summary>
	public class NTreeExtensionSettings
	{
		public string Url { get; set; }
		public string ClientId { get; set; }
		public string SecretKey { get; set; }
		public int? WebshopId { get; set; }
		public int ShowEventUpToDays { get; set; }
	}
}
