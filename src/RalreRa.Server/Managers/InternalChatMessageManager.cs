/*
 * Stores, lists and clears internal chat messages; each method first checks through Demand that
 * the user is a participant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class InternalChatMessageManager
	{
		public static InternalChatMessage LogInternalChatMessage(int chatId, int userId, InternalChatMessage message)
		{
			InternalChatParticipantManager.Demand(chatId, userId);
			// Client-sent Id, chat, sender and time are overwritten, so the stored message
			// reflects the caller and the server's UTC time.
			message.Id = 0;
			message.InternalChatId = chatId;
			message.UserId = userId;
			message.Time = DateTime.UtcNow;
			using (var db = new LorvirenDb())
			{
				db.InternalChatMessages.Add(message);
				db.SaveChanges();
			}
			return message;
		}

		public static List<InternalChatMessage> GetInternalChatMessages(int chatId, int userId)
		{
			InternalChatParticipantManager.Demand(chatId, userId);
			using (var db = new LorvirenDb())
				return db.InternalChatMessages.Where(m => m.InternalChatId == chatId).OrderBy(m => m.Id).ToList();
		}

		/// <summary>
		/// Takes userId before chatId, unlike the other two methods; it clears the chat's messages
		/// for every participant in one save.
		/// </summary>
		public static void ClearInternalChatMessages(int userId, int chatId)
		{
			InternalChatParticipantManager.Demand(chatId, userId);
			using (var db = new LorvirenDb())
			{
				foreach (var m in db.InternalChatMessages.Where(m => m.InternalChatId == chatId).ToList())
					db.InternalChatMessages.Remove(m);
				db.SaveChanges();
			}
		}
	}
}
