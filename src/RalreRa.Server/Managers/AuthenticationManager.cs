/*
 * Issues, reads and clears Forms cookies whose ticket user data is "userId|companyId". WebSync
 * requests without an authenticated principal fall back to the raw Cookie header. Lookups return a
 * blank MWIdentity rather than null.
 */
using System;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using FM.WebSync.Server;
using RalreRa.Core.Models;
using RalreRa.Core.Web;

namespace RalreRa.Server.Managers
{
	public static class AuthenticationManager
	{
		static AuthenticationManager()
		{
			// Gives HttpRuntime an application virtual path through AppDomain data before any
			// FormsAuthentication call in this class.
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
		}

		public static void SetAuthTicket(User user, HttpContextBase context)
		{
			// A persistent 30-day ticket; user 42 in company 7 stores "42|7".
			var ticket = new FormsAuthenticationTicket(2, user.Username, DateTime.Now, DateTime.Now.AddDays(30), true, user.Id + "|" + user.CompanyId);
			var cookie = new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket)) { Expires = ticket.Expiration, HttpOnly = true };
			context.Response.SetCookie(cookie);
			// Parsing the new cookie back makes this request's principal match what later requests
			// decode.
			context.User = new GenericPrincipal(GetIdentityFromCookie(cookie), new string[0]);
		}

		public static void RemoveAuthTicket(HttpContextBase context)
		{
			context.Response.SetCookie(new HttpCookie(FormsAuthentication.FormsCookieName, "") { Expires = DateTime.Now.AddDays(-1) });
		}

		public static MWIdentity GetIdentityFromCookie(HttpCookie cookie)
		{
			try
			{
				var ticket = FormsAuthentication.Decrypt(cookie.Value);
				var ids = ticket.UserData.Split('|');
				// Malformed user data or an undecryptable value returns null, as an expired ticket
				// does.
				return ticket.Expired ? null : new MWIdentity { Name = ticket.Name, IsAuthenticated = true, UserID = int.Parse(ids[0]), CompanyID = int.Parse(ids[1]) };
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static MWIdentity GetCurrentIdentity(HttpContextBase context)
		{
			return context.User?.Identity as MWIdentity ?? new MWIdentity();
		}

		public static MWIdentity GetCurrentIdentity(WebSyncContext context)
		{
			var identity = context.IsAuthenticated ? context.User?.Identity as MWIdentity : null;
			foreach (var part in (context.Headers?["Cookie"] ?? "").Split(';'))
			{
				// Splitting at the first '=' only keeps values that contain '='; the first valid
				// Forms cookie wins.
				var pair = part.Trim().Split(new[] { '=' }, 2);
				if (identity == null && pair[0] == FormsAuthentication.FormsCookieName && pair.Length == 2)
					identity = GetIdentityFromCookie(new HttpCookie(pair[0], pair[1]));
			}
			return identity ?? new MWIdentity();
		}
	}
}
