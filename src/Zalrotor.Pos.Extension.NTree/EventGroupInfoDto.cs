namespace Zalrotor.Pos.Extension.NTree
{
	/// <summary>
	/// Plain group fields; the tests read a list of these from EventTicket/groups.
	/// </summary>
	public class EventGroupInfoDto
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int WebshopProductGroupIdentifier { get; set; }
	}
}
