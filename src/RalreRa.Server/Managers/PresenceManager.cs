/*
 * Works out each user's presence from the WebSync channels their clients are subscribed to, and
 * writes it back to the user rows. Being on the video-conference channel of one of the user's
 * internal chats, whether owned or invited to, means Busy, and that check wins. Otherwise being on
 * the company presence channel means Online, and anything else means Offline. ApplyWebSyncPresence
 * calls GetWebSyncPresence for each user, and each call opens its own context.
 */
using System.Collections.Generic;
using System.Linq;
using FM.WebSync.Server;
using Newtonsoft.Json;
using RalreRa.Core.Enums;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class PresenceManager
	{
		public static List<User> ApplyWebSyncPresence(IEnumerable<User> users)
		{
			var list = users.ToList();
			using (var db = new LorvirenDb())
			{
				foreach (var user in list)
				{
					user.Presence = GetWebSyncPresence(user.Username);
					var row = db.Users.Find(user.Id);
					if (row != null)
						row.Presence = user.Presence;
				}
				db.SaveChanges();
			}
			return list;
		}

		public static PresenceStatus GetWebSyncPresence(string username)
		{
			using (var db = new LorvirenDb())
			{
				var user = UserManager.Find(db, username);
				if (user == null)
					return PresenceStatus.Offline;
				// Client bindings are compared as JSON text, so the username is serialized first:
				// ann becomes "ann" with quotes.
				var json = JsonConvert.SerializeObject(user.Username);
				var chats = db.InternalChats.Where(c => c.User1 == user.Id || c.User2 == user.Id).Select(c => c.Id)
					.Concat(db.InternalChatInvitations.Where(i => i.UserId == user.Id).Select(i => i.InternalChatId)).ToList();
				bool In(string channel) => WebSyncServer.GetSubscribedClients(channel).Any(c => c.Bindings.GetValueJson("username") == json);
				if (chats.Any(id => In("/" + user.CompanyId + "/internalchat/" + id + "/videoconference")))
					return PresenceStatus.Busy;
				return In(GetPresenceChannel(user.CompanyId)) ? PresenceStatus.Online : PresenceStatus.Offline;
			}
		}

		public static string GetPresenceChannel(int companyId)
		{
			return "/" + companyId + "/presence";
		}
	}
}
