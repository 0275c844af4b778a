/*
 * Reads and deletes internal chat file records, each call opening and disposing its own LorvirenDb
 * context. Listing and deleting first pass the chat and user to
 * InternalChatParticipantManager.Demand, while lookup by id and by token do not.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class InternalChatFileManager
	{
		public static List<InternalChatFile> GetInternalChatFiles(int chatId, int userId)
		{
			InternalChatParticipantManager.Demand(chatId, userId);
			using (var db = new LorvirenDb())
				return db.InternalChatFiles.Where(f => f.InternalChatId == chatId).ToList();
		}

		public static InternalChatFile GetInternalChatFile(int fileId)
		{
			using (var db = new LorvirenDb())
				return db.InternalChatFiles.Find(fileId);
		}

		public static void DeleteInternalChatFile(int fileId, int userId)
		{
			using (var db = new LorvirenDb())
			{
				var file = db.InternalChatFiles.Find(fileId);
				// An unknown id returns quietly, before any participant check.
				if (file == null)
					return;
				InternalChatParticipantManager.Demand(file.InternalChatId, userId);
				if (File.Exists(file.FullPathOnDisk))
					File.Delete(file.FullPathOnDisk);
				db.InternalChatFiles.Remove(file);
				db.SaveChanges();
			}
		}

		public static InternalChatFile ParseFileToken(string token)
		{
			var payload = AES.ParseToken(token);
			int id;
			// The payload must be "file:" then an integer, so "file:42" looks up id 42; anything
			// else gives null without a lookup.
			return payload != null && payload.StartsWith("file:") && int.TryParse(payload.Substring(5), out id) ? GetInternalChatFile(id) : null;
		}
	}
}
