/*
 * Holds one string, matching the AccessToken field that Auth/login answers with.
 */
namespace Zalrotor.Pos.Extension.NTree
{
	public class AuthResultDto
	{
		public string AccessToken { get; set; }
	}
}
