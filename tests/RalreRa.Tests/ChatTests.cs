/*
 * Checks the chat managers against rows written straight to LorvirenDb. It covers internal chats
 * that are open to their participants only, generic filtered, sorted and paged listing with a
 * field-limited update, file tokens that expire or outlive their file, and the life of a visitor
 * chat request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Queryable;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Models;
using RalreRa.Core.Models.WaitingRoom;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using RalreRa.Server.Managers.WaitingRoom;
using Xunit;

namespace RalreRa.Tests
{
	public class ChatTests
	{
		/// <summary>
		/// Saves the row in its own short-lived context and returns it; callers read its Id after
		/// the save.
		/// </summary>
		static T Add<T>(T row) where T : BaseModel
		{
			using (var db = new LorvirenDb())
			{
				db.Set<T>().Add(row);
				db.SaveChanges();
			}
			return row;
		}

		static int NewUser() => Add(new User { Username = Guid.NewGuid().ToString() }).Id;

		[Fact]
		public void InternalChatBelongsToItsParticipants()
		{
			int a = NewUser(), b = NewUser(), c = NewUser();
			var chat = InternalChatManager.CreateInternalChat(new InternalChat { User1 = a, User2 = b });
			// Creating the same pair in swapped order returns the existing chat instead of a new
			// one.
			Assert.Equal(chat.Id, InternalChatManager.CreateInternalChat(new InternalChat { User1 = b, User2 = a }).Id);
			Assert.Throws<UnauthorizedAccessException>(() => InternalChatManager.GetInternalChat(chat.Id, c));
			Assert.Throws<UnauthorizedAccessException>(() => InternalChatMessageManager.GetInternalChatMessages(chat.Id, c));
			InternalChatInvitationManager.CreateInternalChatInvitation(a, new InternalChatInvitationModel { InternalChatId = chat.Id, UserId = c });
			// The invited user joins as a third participant, listed after the two founders.
			Assert.Equal(new[] { a, b, c }, InternalChatParticipantManager.GetInternalChatParticipantIds(chat.Id));
			InternalChatMessageManager.LogInternalChatMessage(chat.Id, c, new InternalChatMessage { Message = "hi" });
			Assert.Equal("hi", InternalChatMessageManager.GetInternalChatMessages(chat.Id, a).Single().Message);
		}

		[Fact]
		public void GenericListAndUpdate()
		{
			var tag = Guid.NewGuid().ToString();
			foreach (var n in new[] { "b", "c", "a" })
				Add(new Contact { Name = tag + n, Email = n });
			int count;
			// All three names match the tag; sorted descending they are c, b, a, and page Start 1
			// skips c, so b and a remain. The count is 3 because it counts rows before paging, and
			// only "Name" is projected, so each row has one property.
			var list = GenericManager.GetEntityList<Contact>(new[] { new Filter { Property = "Name", Operator = "like", Value = tag } },
				new[] { new Sort { Property = "Name", Direction = "DESC" } }, new Page { Start = 1, Length = 5 }, out count, null, new List<string> { "Name" });
			Assert.Equal(3, count);
			Assert.Equal(new[] { tag + "b", tag + "a" }, list.Select(o => (string)o["Name"]));
			Assert.Single(list[0].Properties());

			var id = Add(new Contact { Name = "x", Email = "x@y" }).Id;
			// Id 999 is in the field list, yet the row keeps its own id and its untouched Email
			// "x@y"; only Name changes to "z".
			GenericManager.UpdateEntity(new Contact { Id = 999, Name = "z" }, id, new List<string> { "Id", "Name" }, null);
			var row = GenericManager.GetEntity<Contact>(id, null, null);
			Assert.Equal(new object[] { id, "z", "x@y" }, new object[] { (int)row["Id"], (string)row["Name"], (string)row["Email"] });
		}

		[Fact]
		public void ExpiredOrDeletedFileTokenIsRefused()
		{
			var chat = InternalChatManager.CreateInternalChat(new InternalChat { User1 = NewUser() });
			var file = Add(new InternalChatFile { InternalChatId = chat.Id, Filename = "a.txt" });
			Assert.Equal(file.Id, InternalChatFileManager.ParseFileToken(file.Token).Id);
			Assert.Null(InternalChatFileManager.ParseFileToken(AES.CreateToken("file:" + file.Id, TimeSpan.FromSeconds(-1))));
			InternalChatFile.RootFolder = Path.GetTempPath();
			InternalChatFileManager.DeleteInternalChatFile(file.Id, chat.User1);
			// A new file row is added after the delete, and the old token must still parse to null
			// rather than resolve to it.
			Add(new InternalChatFile { InternalChatId = 1, Filename = "b.txt" });
			Assert.Null(InternalChatFileManager.ParseFileToken(file.Token));
		}

		[Fact]
		public void ChatRequestGoesFromUnhandledToActiveToEnded()
		{
			var r = ChatManager.ProcessChatRequest(new ChatRequest { Name = "v" }, Guid.NewGuid());
			var id = r.Chat.Id;
			Assert.Contains(r, ChatManager.GetUnhandledChatRequests());
			ChatManager.HandleChatRequest(id);
			// Handling an already handled request again returns the same object.
			Assert.Same(r, ChatManager.HandleChatRequest(id));
			Assert.DoesNotContain(r, ChatManager.GetUnhandledChatRequests());
			Assert.Contains(r, ChatManager.GetActiveChats());
			// HTML tags are removed and &nbsp; becomes a plain space.
			Assert.Equal("hi there", ChatManager.RecordChatMessage(id, "<b>hi</b>&nbsp;there", null).Text.Trim());
			Assert.Equal(2, ChatManager.RecordChatMessage(id, "bye", 1).Id);
			ChatManager.EndChat(id);
			Assert.DoesNotContain(r, ChatManager.GetActiveChats());
			// An ended chat leaves the active list but can still be fetched by id.
			Assert.Same(r, ChatManager.GetChatRequest(id));
		}
	}
}
