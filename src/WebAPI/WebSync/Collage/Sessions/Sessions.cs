/*
 * Handles the WebSync events for collage session channels. A connection passes the first gate if
 * it carries meta data or is already authenticated. Anything under /collage/ then needs an
 * authenticated identity. After connecting, an authenticated client gets its username, id and
 * display name bound to it as JSON values. Subscribing to or unsubscribing from
 * /collage/{sessionId} joins or leaves that session through SessionManager. Live chat publishes
 * are logged before they go out, and subscribing to live chat returns the stored history.
 */
using System;
using System.Web;
using FM.WebSync;
using FM.WebSync.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using FM.Server;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.WebSync.Collage.Sessions
{
    public class Sessions
    {
        [WebSyncEvent(EventType.BeforeConnect)]
        public static void RequireAuth(Object sender, WebSyncEventArgs e)
        {
            // The connection is cancelled only when both checks fail, so an unauthenticated client
            // that sends any meta JSON still connects.
            if (string.IsNullOrEmpty(e.MetaJson) && !e.Context.IsAuthenticated)
            {
                e.Cancel("Authentication required.");
            }
        }

        // a client let in by its meta data alone (a waiting room visitor) stays out of the sessions
        [WebSyncEvent(EventType.BeforeSubscribe | EventType.BeforePublish, "^/collage/", FilterType.Regex)]
        public static void RequireAuthForSessions(Object sender, WebSyncEventArgs e)
        {
            if (!AuthenticationManager.GetCurrentIdentity(e.Context).IsAuthenticated)
            {
                e.Cancel("Authentication required.");
            }
        }

        [WebSyncEvent(EventType.AfterConnect)]
        public static void BindAuth(Object sender, WebSyncEventArgs e)
        {
            // Bindings are made only for authenticated contexts; Presence later reads the
            // "username" and "userid" bindings back and deserializes them as JSON.
            if (e.Context.IsAuthenticated)
            {
                var u = UserManager.GetUser(e.Context.User.Identity.Name);
                // Each value is JSON-serialized before binding, so a username is stored as a
                // quoted JSON string and an id as a bare number.
                e.Client.Bind(new Record("username", JsonConvert.SerializeObject(u.Username), false));
                e.Client.Bind(new Record("userid", JsonConvert.SerializeObject(u.Id), false));
                e.Client.Bind(new Record("displayName", JsonConvert.SerializeObject(u.DisplayName), false));
            }
            
        }

        [WebSyncEvent(EventType.AfterSubscribe, "/collage/{sessionId}")]
        public static void JoinSession(Object sender, WebSyncEventArgs e)
        {
            var userId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID;
            // The {sessionId} path segment is read as an int, e.g. "/collage/42" gives 42.
            var sessionId = e.Match.GetParameter<int>("sessionId");
            SessionManager.JoinSession(userId, sessionId);
        }
        
        [WebSyncEvent(EventType.AfterUnsubscribe, "/collage/{sessionId}")]
        public static void LeaveSession(Object sender, WebSyncEventArgs e)
        {
            var userId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID;
            var sessionId = e.Match.GetParameter<int>("sessionId");
            SessionManager.LeaveSession(userId, sessionId);
        }

        [WebSyncEvent(EventType.BeforePublish, "/collage/{sessionId}/livechat")]
        public static void SendMessage(Object sender, WebSyncEventArgs e)
        {
            var sessionMessage = JsonConvert.DeserializeObject<SessionMessage>(e.PublishInfo.DataJson);
            var userId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID;
            var sessionId = e.Match.GetParameter<int>("sessionId");
            SessionManager.LogMessage(userId, sessionId, sessionMessage);
            // The message is serialized again after LogMessage, so any change LogMessage made to
            // the object is what subscribers receive.
            e.PublishInfo.DataJson = JsonConvert.SerializeObject(sessionMessage);
        }

        [WebSyncEvent(EventType.AfterSubscribe, "/collage/{sessionId}/livechat")]
        public static void LoadHistoricalMessages(Object sender, WebSyncEventArgs e)
        {
            var sessionId = e.Match.GetParameter<int>("sessionId");
            var messages = SessionManager.GetMessages(sessionId);
            
            // The history rides back to the subscribing client as the "chat.history" extension on
            // the subscribe response, not as a publication.
            e.SetExtensionValueJson("chat.history", JsonConvert.SerializeObject(messages));
        }
    }
}
