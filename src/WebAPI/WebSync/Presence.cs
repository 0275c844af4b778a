/*
 * Keeps presence for a company's /{companyId}/presence channel. A new subscriber gets back the
 * status of every client currently subscribed to that channel. After any subscribe or unsubscribe
 * on a presence or video conference channel, the caller's own status is published to the company
 * presence channel. It depends on the "username" and "userid" bindings set in Sessions.BindAuth
 * after connect.
 */
using System;
using System.Collections.Generic;
using FM.WebSync.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using FM.Server;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.WebSync
{
    public class Presence
    {
        [WebSyncSecurity(true)]
        [WebSyncEvent(EventType.BeforeSubscribe, "/{companyId}/presence")]
        public static void OnlyUsersGetPresence(Object sender, WebSyncEventArgs e)
        {
            WebSyncUtilities.ValidateCompanyID(e);
        }

        [WebSyncEvent(EventType.AfterSubscribe, "/{companyId}/presence")]
        [WebSyncSecurity(true)]
        public static void GatherUserPresence(Object sender, WebSyncEventArgs e)
        {
            // The list is built from the live subscriber set at the moment of this subscribe,
            // including the new subscriber.
            var statuslist = new List<UserPresence>();
            var channel = e.SubscribeInfo.Channel;
            var subscribedClients = WebSyncServer.GetSubscribedClients(channel);
            foreach (var client in subscribedClients)
            {
                // Binding values are JSON, so the username is deserialized to a string and the
                // user id to an int before the presence lookup.
                var username = client.Bindings.GetValueJson("username");
                var strusername = JsonConvert.DeserializeObject<string>(username);
                var userid = client.Bindings.GetValueJson("userid");
                var intuserid = JsonConvert.DeserializeObject<int>(userid);
                statuslist.Add(new UserPresence(intuserid, PresenceManager.GetWebSyncPresence(strusername)));
            }

            // The statuses return to the subscriber as the "presence" extension on its subscribe
            // response.
            e.SetExtensionValueJson("presence", JsonConvert.SerializeObject(statuslist));
        }

        [WebSyncSecurity(true)]
        [WebSyncEvent(EventType.AfterSubscribe | EventType.AfterUnsubscribe, "(presence)|(videoconference)", FilterType.Regex)]
        public static void FlagPresence(Object sender, WebSyncEventArgs e)
        {
            
            var mwident = AuthenticationManager.GetCurrentIdentity(e.Context);
            var username = mwident.Name;
            var ident = mwident.UserID;
            var company = mwident.CompanyID;

            var status = PresenceManager.GetWebSyncPresence(username);
            // A one-element array is sent, matching the list shape that GatherUserPresence
            // returns.
            var presence = new[] { new UserPresence(ident, status) };

            // Update our WebSync presence
            WebSyncServer.Publish(PresenceManager.GetPresenceChannel(company), JsonConvert.SerializeObject(presence));
        }
    }
}
