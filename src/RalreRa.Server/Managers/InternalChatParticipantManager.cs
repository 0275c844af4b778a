/*
 * Works out who belongs to an internal chat and guards chat operations through Demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class InternalChatParticipantManager
	{
		public static List<int> GetInternalChatParticipantIds(int chatId)
		{
			using (var db = new LorvirenDb())
			{
				var chat = db.InternalChats.Find(chatId);
				if (chat == null)
					return new List<int>();
				var invited = db.InternalChatInvitations.Where(i => i.InternalChatId == chatId).Select(i => i.UserId);
				// Example: chat (3,8) with invitations for 8 and 11 gives [3, 8, 11]; an unknown
				// chat gives an empty list, so Demand rejects everyone.
				return new[] { chat.User1, chat.User2 }.Concat(invited).Distinct().ToList();
			}
		}

		internal static void Demand(int chatId, int userId)
		{
			if (!GetInternalChatParticipantIds(chatId).Contains(userId))
				throw new UnauthorizedAccessException("Only the participants of the chat may do this.");
		}
	}
}
