/*
 * Handles the WebSync events behind a chat waiting room. A visitor's service call on
 * /waitingroom/chatRequest records a request through ChatManager, broadcasts it as an "add" on
 * /waitingroom/chatRequests, and returns the new chat id. New subscribers to the request and
 * active-chat lists get the current list in a subscribe extension; later changes arrive as
 * add/remove publications. An authenticated agent who subscribes to /waitingroom/chat/{chatId}
 * with a "handled" extension moves the request from the pending list to the active list. Each
 * publish on a chat channel is stored, may end the chat or be forwarded by SMS, and the last
 * unsubscribe ends the chat.
 */
using System;
using System.Collections.Generic;
using System.Web;
using RalreRa.Server.Managers;
using System.Security.Cryptography;
using RalreRa.Core.Extensions;
using System.Web.Hosting;
using System.Text.RegularExpressions;
using Common;
using Common.ExtJS;
using System.Security.Permissions;
using RalreRa.Core.Models;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using log4net;
using RalreRa.Server.Utility.SMSGateway;
using Newtonsoft.Json;
using System.Diagnostics;

using FM;
using FM.WebSync;
using FM.WebSync.Server;
using Twilio;
using RalreRa.Core.Models.WaitingRoom;
using RalreRa.Server.Managers.WaitingRoom;

namespace RalreRa.WebAPI.WebSync.WaitingRoom
{
    public class WaitingRoom
    {

        /// <summary>
        /// Shared by every handler; only InitializeChatSession writes to it, because the publish
        /// handler reports errors by cancelling instead.
        /// </summary>
        private static ILog Log = LogManager.GetLogger(typeof(WaitingRoom));

        /// <summary>
        /// The body is empty, so the handler's only effect comes from its attributes on
        /// subscriptions to this channel.
        /// </summary>
        [WebSyncSecurity(true)]
        [WebSyncEvent(EventType.BeforeSubscribe, "/waitingroom/chatRequests")]
        public static void SecureChatRequestsChannel(object sender, WebSyncEventArgs e)
        {

        }

        [WebSyncEvent(EventType.BeforeService, "/waitingroom/agents")]
        [WebSyncSecurity(false)]
        public static void GetAgentCount(object sender, WebSyncEventArgs e)
        {
            // The number of clients subscribed to the request list is returned as the agent count;
            // for example, three subscribers give DataJson "3".
            int agentCount = WebSyncServer.GetSubscribedClientCount("/waitingroom/chatRequests");

            e.ServiceInfo.DataJson = JsonConvert.SerializeObject(agentCount);
        }

        [WebSyncEvent(EventType.AfterSubscribe, "/waitingroom/chatRequests")]
        public static void SendInitialChatRequestsList(object sender, WebSyncEventArgs e)
        {
            List<ChatRequest> chatRequests = ChatManager.GetUnhandledChatRequests();
            // The full unhandled list is sent once on subscribe, so the client needs only the
            // later add/remove publications to stay current.
            e.SetExtensionValueJson("chatRequests", JsonConvert.SerializeObject(chatRequests));
        }

        [WebSyncSecurity(true)]
        [WebSyncEvent(EventType.BeforeSubscribe, "/waitingroom/activeChats")]
        public static void SecureActiveChatsChannel(object sender, WebSyncEventArgs e)
        {
        }

        [WebSyncEvent(EventType.AfterSubscribe, "/waitingroom/activeChats")]
        public static void SendInitialActiveChatsList(object sender, WebSyncEventArgs e)
        {
            // As with the request list, this sends a snapshot that later "add"/"remove"
            // publications on the channel update.
            List<ChatRequest> activeChats = ChatManager.GetActiveChats();
            e.SetExtensionValueJson("activeChats", JsonConvert.SerializeObject(activeChats));
        }


        [WebSyncEvent(EventType.BeforeService, "/waitingroom/chatRequest")]
        public static void ProcessChatRequest(object sender, WebSyncEventArgs e)
        {
            ChatRequest chatRequest = JsonConvert.DeserializeObject<ChatRequest>(e.ServiceInfo.DataJson);

            // The IP address comes from the server request context and overwrites any value in the
            // client's JSON.
            chatRequest.IpAddress = e.Context.UserHostAddress;

            ChatRequest chatRequestAdd = ChatManager.ProcessChatRequest(chatRequest, e.ClientId);

            // The {id, item} shape is shared by every list publication in this class, so list
            // subscribers can apply adds and removes the same way.
            WebSyncServer.Publish("/waitingroom/chatRequests", JsonConvert.SerializeObject(new { @id = "add", item = chatRequestAdd }));

            // The caller receives the chat id as a string and uses it to subscribe to
            // /waitingroom/chat/{chatId}.
            var sessionInitData = new { value = chatRequestAdd.Chat.Id.ToString() };

            e.ServiceInfo.DataJson = JsonConvert.SerializeObject(sessionInitData);
        }

        [WebSyncEvent(EventType.AfterSubscribe, "/waitingroom/chat/{chatId}", FilterType.Template)]
        public static void InitializeChatSession(object sender, WebSyncEventArgs e)
        {
            try
            {
                Guid chatId = e.Match.GetParameter<Guid>("chatId");

                // A value here means an authenticated agent; visitors get null (see GetUserId).
                int? userId = GetUserId(e);

                if (userId.HasValue)
                {
                    // The request moves only when the agent's subscribe carries a "handled"
                    // extension; other agent subscriptions just load the history.
                    if(e.GetExtensionValueJson("handled") != null)
                    {
                        ChatRequest chatRequestRemove = ChatManager.HandleChatRequest(chatId);
                        WebSyncServer.Publish("/waitingroom/chatRequests", JsonConvert.SerializeObject(new { @id = "remove", item = chatRequestRemove }));

                        // The remove and add are published on separate channels so that both lists
                        // stay in step.
                        ChatRequest chatRequestAdd = ChatManager.HandleChatRequest(chatId);
                        WebSyncServer.Publish("/waitingroom/activeChats", JsonConvert.SerializeObject(new { @id = "add", item = chatRequestAdd }));
                    }
                }
                else
                {
                    // For visitors, only subscriptions that come from a client record the client
                    // id; server-originated subscriptions skip it.
                    if (e.Source == EventSource.Client)
                    {
                        ChatManager.SetUsersChat(chatId, e.ClientId.Value);
                    }
                }

                // Every subscriber, agent or visitor, receives the stored history in the
                // "messages" extension.
                List<ChatMessage> messages = ChatManager.GetChatMessages(chatId);

                e.SetExtensionValueJson("messages", JsonConvert.SerializeObject(messages));
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the subscription still succeeds, possibly
                // without history.
                Log.Error(ex);
            }
        }

        [WebSyncEvent(EventType.AfterUnsubscribe, "/waitingroom/chat/{chatId}", FilterType.Template)]
        public static void EndChatSession(object sender, WebSyncEventArgs e)
        {
            Guid chatId = e.Match.GetParameter<Guid>("chatId");

            bool cleanUpChat = true;

            // The count is taken after the unsubscribe. If an agent leaves while the visitor
            // stays, the count is 1 and the chat is kept; when the last client leaves, it is 0 and
            // the chat ends.
            int clientCount = WebSyncServer.GetSubscribedClientCount(e.UnsubscribeInfo.Channel);
            if (clientCount >= 1)
            {
                cleanUpChat = false;
            }

            if (cleanUpChat)
            {
                ChatManager.EndChat(chatId);
                WebSyncServer.Publish("/waitingroom/activeChats", JsonConvert.SerializeObject(new { id = "remove", item = ChatManager.GetChatRequest(chatId) }));
            }
        }

        /// <summary>
        /// Returns the identity's user id only when a context exists, the user is authenticated,
        /// and the referrer is absent or does not end in Chat.aspx. An authenticated user on
        /// Chat.aspx therefore counts as a visitor.
        /// </summary>
        private static int? GetUserId(WebSyncEventArgs e)
        {
            int? userId = null;

            if (e.Context != null)
            {
                if ((e.Context.UrlReferrer == null || !e.Context.UrlReferrer.LocalPath.EndsWith("Chat.aspx")) && e.Context.IsAuthenticated)
                {
                    userId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID;
                }
            }

            return userId;
        }

        [WebSyncEvent(EventType.BeforePublish, "/waitingroom/chat/{chatId}", FilterType.Template)]
        public static void SaveChatMessages(object sender, WebSyncEventArgs e)
        {
            try
            {

                Guid chatId = e.Match.GetParameter<Guid>("chatId");


                int? userId = GetUserId(e);

                // The data is parsed as dynamic, so fields this handler does not know pass through
                // to subscribers unchanged.
                dynamic dataObject = JsonConvert.DeserializeObject<object>(e.PublishInfo.DataJson);

                ChatMessage chatMessage = null;

                string message = dataObject.message;
                if (message != null)
                {
                    // The stored text and id replace the sent values, so subscribers see the
                    // message as it was recorded.
                    chatMessage = ChatManager.RecordChatMessage(chatId, message, userId);

                    dataObject.message = chatMessage.Text;
                    dataObject.id = chatMessage.Id;
                }

                string action = dataObject.notice;
                if (action != null)
                {
                    // Only "endChat" has an effect; any other notice is delivered untouched.
                    if (action == "endChat")
                    {
                        ChatManager.EndChat(chatId);
                        WebSyncServer.Publish("/waitingroom/activeChats", JsonConvert.SerializeObject(new { id = "remove", item = ChatManager.GetChatRequest(chatId) }));
                    }
                }

                // The data is re-serialized so that the rewritten fields reach subscribers.
                e.PublishInfo.DataJson = JsonConvert.SerializeObject(dataObject);

                // chatMessage stays null when the data has no message field, and SendSMS then
                // sends nothing.
                SendSMS(e, chatId, chatMessage);
            }
            catch (Exception ex)
            {
                // Any failure cancels the publish with the exception text, so nothing is
                // delivered.
                e.Cancel(ex.Message);
            }
        }

        private static void SendSMS(WebSyncEventArgs e, Guid chatId, ChatMessage chatMessage)
        {
            var chatRequest = ChatManager.GetChatRequest(chatId);

            // An SMS is sent only for a recorded message on an SMS request, published from a
            // client, while the chat has no UserClientId.
            if (chatMessage != null && chatRequest.IsSMS && e.Source == EventSource.Client && !chatRequest.Chat.UserClientId.HasValue)
            {
                TwilioRestClient client = TwilioManager.GetClient();
                SMSMessage smsMessage = client.SendSmsMessage(chatRequest.TargetPhoneNumber, chatRequest.Email, chatMessage.Text.HtmlToText().Trim());

                if (smsMessage.RestException != null)
                {
                    // A Twilio error cancels the publish, but the message has already been stored
                    // by then.
                    e.Cancel(smsMessage.RestException.Message);
                }
            }
        }
    }

}
