/*
 * Keeps waiting-room chats in memory only. Each request gets a new chat id and an empty message
 * list, then waits in Unhandled until HandleChatRequest moves it to Active. EndChat drops a chat
 * from both lists but keeps its request and messages, so they can still be read. One lock, L,
 * guards all the shared collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Extensions;
using RalreRa.Core.Models.WaitingRoom;

namespace RalreRa.Server.Managers.WaitingRoom
{
	public static class ChatManager
	{
		static readonly object L = new object();
		static readonly Dictionary<Guid, ChatRequest> Requests = new Dictionary<Guid, ChatRequest>();
		static readonly Dictionary<Guid, List<ChatMessage>> Messages = new Dictionary<Guid, List<ChatMessage>>();
		static readonly List<ChatRequest> Unhandled = new List<ChatRequest>();
		static readonly List<ChatRequest> Active = new List<ChatRequest>();

		public static ChatRequest ProcessChatRequest(ChatRequest request, Guid? clientId)
		{
			request.Chat = new Chat { Id = Guid.NewGuid(), UserClientId = clientId };
			request.Time = DateTime.UtcNow;
			lock (L)
			{
				Requests[request.Chat.Id] = request;
				Messages[request.Chat.Id] = new List<ChatMessage>();
				Unhandled.Add(request);
			}
			return request;
		}

		public static List<ChatRequest> GetUnhandledChatRequests()
		{
			lock (L)
				return Unhandled.ToList();
		}

		public static List<ChatRequest> GetActiveChats()
		{
			lock (L)
				return Active.ToList();
		}

		public static ChatRequest HandleChatRequest(Guid chatId)
		{
			lock (L)
			{
				var request = GetChatRequest(chatId);
				// The request moves only if it was still unhandled; a second call or an unknown id
				// leaves both lists as they are.
				if (Unhandled.Remove(request))
					Active.Add(request);
				return request;
			}
		}

		public static void SetUsersChat(Guid chatId, Guid clientId)
		{
			lock (L)
			{
				var request = GetChatRequest(chatId);
				if (request != null)
					request.Chat.UserClientId = clientId;
			}
		}

		public static ChatMessage RecordChatMessage(Guid chatId, string message, int? userId)
		{
			lock (L)
			{
				// An unknown chat id throws KeyNotFoundException here. Message ids count from 1
				// within each chat, so the third message gets Id 3.
				var messages = Messages[chatId];
				var m = new ChatMessage { Id = messages.Count + 1, UserId = userId, Text = message.HtmlToText(), Time = DateTime.UtcNow };
				messages.Add(m);
				return m;
			}
		}

		public static List<ChatMessage> GetChatMessages(Guid chatId)
		{
			lock (L)
			{
				List<ChatMessage> messages;
				return Messages.TryGetValue(chatId, out messages) ? messages.ToList() : new List<ChatMessage>();
			}
		}

		public static ChatRequest GetChatRequest(Guid chatId)
		{
			lock (L)
			{
				ChatRequest request;
				return Requests.TryGetValue(chatId, out request) ? request : null;
			}
		}

		public static void EndChat(Guid chatId)
		{
			lock (L)
			{
				var request = GetChatRequest(chatId);
				Unhandled.Remove(request);
				Active.Remove(request);
			}
		}
	}
}
