/*
 * Serves internal chat channels under /{companyId}/internalchat/. The company is checked on
 * subscribe and service calls. Chat messages sent as service calls are stored and echoed back, and
 * every other participant is notified. Video conference joins and status updates are fanned out to
 * the participants. A service call to .../with/{userId} creates a chat between the caller and that
 * user. All notifications go through SendUserNotification. It publishes to the recipient's
 * /{companyId}/user/{userId} channel and then passes the same notification to NotificationManager.
 */
using System;
using System.Linq;
using System.Web;
using FM.WebSync;
using FM.WebSync.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using FM.Server;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.WebSync
{
    public class InternalChatWebSync
    {
        static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(InternalChatWebSync));

        [WebSyncEvent(EventType.BeforeSubscribe, "/{companyId}/internalchat/{chatId}/messages"), WebSyncSecurity(true)]
        public static void OnlyUsersGetInternalChat(Object sender, WebSyncEventArgs e)
        {
            // The boolean result is not used here, whereas the service handlers below return early
            // when it is false.
            WebSyncUtilities.ValidateCompanyID(e);
        }

        [WebSyncSecurity(true)]
        [WebSyncEvent(EventType.BeforeSubscribe, "/{companyId}/internalchat/{chatId}/videoconference")]
        public static void OnlyUsersCanVideoConferenceWithAction(Object sender, WebSyncEventArgs e)
        {
            Log.Info(String.Format("Joining VideoConference {0}", e.Match.GetParameter("chatId")));

            // Company validation comes first and the join check second. Either failing branch only
            // writes a log line in this method.
            if (WebSyncUtilities.ValidateCompanyID(e))
            {
                Log.Info(String.Format("VideoConference {0} Valid Company {1}", e.Match.GetParameter("chatId"), e.Match.GetParameter("companyId")));

                if (WebSyncUtilities.ValidateJoin(e))
                {
                    Log.Info(String.Format("VideoConference {0} Valid join", e.Match.GetParameter("chatId")));

                    var chatId = e.Match.GetParameter<int>("chatId");
                    var currentUser = UserManager.GetUser(AuthenticationManager.GetCurrentIdentity(e.Context).UserID);
                    var chat = InternalChatManager.GetInternalChat(chatId, currentUser.Id);
                    Log.Info(String.Format("VideoConference {0} currentUser: {1}-{2}-{3}", e.Match.GetParameter("chatId"),currentUser.DisplayName,currentUser.Username,currentUser.Id));
                    // Every participant except the joining user gets a video notification. For
                    // example, with participants {3, 7, 9} and user 7 joining, users 3 and 9 are
                    // notified.
                    foreach (var id in InternalChatParticipantManager.GetInternalChatParticipantIds(chatId))
                    {
                        if (id == currentUser.Id) continue;
                        SendUserNotification(currentUser.Id, id, new InternalChatVideoNotification() { InternalChat = chat, From = currentUser });
                    }
                    Log.Info(String.Format("VideoConference {0} Notifications complete", e.Match.GetParameter("chatId"),currentUser.DisplayName,currentUser.Username,currentUser.Id));
                }
                else
                {
                    Log.Info(String.Format("VideoConference {0} invalid join", e.Match.GetParameter("chatId")));
                }
            }
            else
            {
                Log.Info(String.Format("VideoConference {0} InValid Company {1}", e.Match.GetParameter("chatId"), e.Match.GetParameter("companyId")));
            }
        }

        [WebSyncEvent(EventType.BeforeService, "/{companyId}/internalchat/{chatId}/videoconference")]
        [WebSyncSecurity(true)]
        public static void VideoStatusUpdates(Object sender, WebSyncEventArgs e)
        {
            if (!WebSyncUtilities.ValidateCompanyID(e)) return;
            var chatId = e.Match.GetParameter<int>("chatId");
            var currentUser = UserManager.GetUser(AuthenticationManager.GetCurrentIdentity(e.Context).UserID);
            var chat = InternalChatManager.GetInternalChat(chatId, currentUser.Id);
            
            // Other fields come from the client payload, but InternalChat and From are overwritten
            // with the server's chat and the current user.
            var userVideoNotification = JsonConvert.DeserializeObject<InternalChatVideoNotification>(e.ServiceInfo.DataJson);
            userVideoNotification.InternalChat = chat;
            userVideoNotification.From = currentUser;

            // Unlike the join and message handlers, the sender is not skipped here. The caller's
            // e.ClientId is passed through to WebSyncServer.Publish.
            foreach (var id in InternalChatParticipantManager.GetInternalChatParticipantIds(chatId))
            {
                Log.Debug("Inviting " + id + " to " + chatId);
                SendUserNotification(currentUser.Id, id, userVideoNotification, e.ClientId);
            }
        }


        [WebSyncSecurity(true)]
        [WebSyncEvent(EventType.BeforeService, "/{companyId}/internalchat/{chatId}/messages")]
        public static void LogMessages(Object sender, WebSyncEventArgs e)
        {
            if (!WebSyncUtilities.ValidateCompanyID(e)) return;
            var identity = AuthenticationManager.GetCurrentIdentity(e.Context);
            var chatId = e.Match.GetParameter<int>("chatId");

            // The message is stored first, and the stored result replaces the service payload, so
            // the caller's reply is the logged message rather than what it sent.
            var message = InternalChatMessageManager.LogInternalChatMessage(chatId, identity.UserID, JsonConvert.DeserializeObject<InternalChatMessage>(e.ServiceInfo.DataJson));
            e.ServiceInfo.DataJson = JsonConvert.SerializeObject(message);

            // Notify Everyone...
            var currentUser = UserManager.GetUser(identity.UserID);
            var chat = InternalChatManager.GetInternalChat(chatId, identity.UserID);
            foreach (var id in InternalChatParticipantManager.GetInternalChatParticipantIds(chatId))
            {
                // The sender is skipped, so only the other participants get the message
                // notification.
                if (id == currentUser.Id) continue;
                SendUserNotification(currentUser.Id, id, new InternalChatMessageNotification() { InternalChat = chat, From = currentUser, InternalChatMessage = message });
            }
        }

        [WebSyncEvent(EventType.BeforeService, "/{companyId}/internalchat/with/{userId}")]
        [WebSyncSecurity(true)]
        public static void CreateInternalChat(Object sender, WebSyncEventArgs e)
        {
            var id = e.Match.GetParameter<int>("userId");
            var identity = AuthenticationManager.GetCurrentIdentity(e.Context);
            // The user named in the channel becomes User1 and the caller becomes User2. The
            // created chat is returned to the caller as the service reply.
            var internalChat = InternalChatManager.CreateInternalChat(new InternalChat() { User1 = id, User2 = identity.UserID });
            e.ServiceInfo.DataJson = JsonConvert.SerializeObject(internalChat);
        }

        public static void SendUserNotification(int fromId, int toId, InternalChatNotification userNotification)
        {
            // Passes a null client ID to the full overload.
            SendUserNotification(fromId, toId, userNotification, null);
        }

        public static void SendUserNotification(int fromId, int toId, InternalChatNotification userNotification, Guid? clientID)
        {
            var to = UserManager.GetUser(toId);
            var from = UserManager.GetUser(fromId);
            // The channel is built from the recipient's own company and id. For example, a
            // recipient with CompanyId 12 and Id 40 gets "/12/user/40".
            var channel = string.Format("/{0}/user/{1}", to.CompanyId, to.Id);

            var publication = new Publication();
            publication.DataJson = JsonConvert.SerializeObject(userNotification);
            publication.Channel = channel;
            // The notification is published on the user channel before it is handed to
            // NotificationManager, with the loaded sender and recipient users.
            WebSyncServer.Publish(publication, clientID);
            NotificationManager.Instance.InternalChatNotification(from, to, userNotification);
        }
    }
}
