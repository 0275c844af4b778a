/*
 * Presence and buddy lookups; a user's buddies are the other users of the same company.
 */
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Enums;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class BuddyManager
	{
		public static void SetEveryoneOffline()
		{
			using (var db = new LorvirenDb())
			{
				// Loads every user and saves once, setting all presences to Offline.
				foreach (var user in db.Users.ToList())
					user.Presence = PresenceStatus.Offline;
				db.SaveChanges();
			}
		}

		public static List<User> GetBuddies(int userId)
		{
			using (var db = new LorvirenDb())
			{
				var me = db.Users.Find(userId);
				return db.Users.Where(u => me != null && u.CompanyId == me.CompanyId && u.Id != userId).ToList();
			}
		}

		public static User GetBuddy(int userId)
		{
			return UserManager.GetUser(userId);
		}
	}
}
