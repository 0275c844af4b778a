/*
 * Authenticated endpoints for buddies. The list is built from the current user's buddies with
 * WebSync presence applied.
 */
using FM.TheRest.Server;
using RalreRa.Core.Models;
using Newtonsoft.Json;
using RalreRa.Core.Models.Binding;
using RalreRa.Server;
using RalreRa.Server.Managers;

namespace RalreRa.WebAPI.Rest
{
	[TheRestSecurity(true)]
	public class Buddies
	{
		[TheRestEvent(EventType.Get, "/v1/buddies")]
		public static void ListUsers(object sender, TheRestEventArgs e)
		{
			var me = AuthenticationManager.GetCurrentIdentity(e.Context);

			// Get buddies for the current user
			var buddies = PresenceManager.ApplyWebSyncPresence(BuddyManager.GetBuddies(me.UserID));
			
			e.ResponseJson = JsonConvert.SerializeObject(buddies);
		}

		[TheRestEvent(EventType.Get, "/v1/buddies/{userId}")]
		public static void GetUser(object sender, TheRestEventArgs e)
		{
			// The buddy is looked up by the integer userId route parameter alone.
			e.ResponseJson = JsonConvert.SerializeObject(BuddyManager.GetBuddy(e.GetParameter<int>("userId")));
		}
	}
}
