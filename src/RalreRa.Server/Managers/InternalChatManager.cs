/*
 * Creates or finds the one chat between two users, and reads chats for their participants.
 */
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class InternalChatManager
	{
		static readonly object L = new object();

		public static InternalChat CreateInternalChat(InternalChat chat)
		{
			// The lock stops two simultaneous requests in this process from both inserting the
			// same pair; (3,8) finds an existing (8,3).
			lock (L)
				using (var db = new LorvirenDb())
				{
					var found = db.InternalChats.FirstOrDefault(c => c.User1 == chat.User1 && c.User2 == chat.User2 || c.User1 == chat.User2 && c.User2 == chat.User1);
					if (found != null)
						return found;
					chat.Id = 0;
					db.InternalChats.Add(chat);
					db.SaveChanges();
					return chat;
				}
		}

		public static InternalChat GetInternalChat(int chatId, int userId)
		{
			// An unknown chat id fails Demand, since it has no participants.
			InternalChatParticipantManager.Demand(chatId, userId);
			using (var db = new LorvirenDb())
				return db.InternalChats.Find(chatId);
		}
	}
}
