/*
 * Forms identity holding the user and company ids that AuthenticationManager reads from the
 * ticket's user data.
 */
using System.Security.Principal;

namespace RalreRa.Core.Web
{
	public class MWIdentity : IIdentity
	{
		public string Name { get; set; }
		public bool IsAuthenticated { get; set; }
		public int UserID { get; set; }
		public int CompanyID { get; set; }

		public string AuthenticationType
		{
			get { return "Forms"; }
		}
	}
}
