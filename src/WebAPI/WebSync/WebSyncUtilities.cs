/*
 * Provides validation helpers for WebSync subscribe handlers. One compares the channel's companyId
 * parameter with the current identity's company. The other decides whether a non-creator may join
 * a video channel by comparing its username binding with those of clients already subscribed. Both
 * cancel the event with a message and return false when they reject.
 */
using System;

using FM;
using FM.WebSync;
using FM.WebSync.Server;
using RalreRa.Server.Managers;
using Common;
using Newtonsoft.Json;
using RalreRa.Core.Models;
using log4net;

namespace RalreRa.WebAPI.WebSync
{
    public class WebSyncUtilities
    {

        private static ILog Log = LogManager.GetLogger(typeof(WebSyncUtilities));

        public static bool ValidateCompanyID(WebSyncEventArgs e)
        {
            // The channel must match a template with a {companyId} parameter.
            int companyId = e.Match.GetParameter<int>("companyId");

            

            // For example, an identity in company 7 subscribing to company 9 is cancelled with
            // "...company 9".
            if (AuthenticationManager.GetCurrentIdentity(e.Context).CompanyID != companyId)
            {
                e.Cancel("You don't have permission to access presence for company " + companyId);
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Key of the client binding that holds the username compared in ValidateJoin.
        /// </summary>
        private static readonly string USERNAME_BINDING = "username";

        public static bool ValidateJoin(WebSyncEventArgs e)
        {
            // Stays null when no meta is sent, which lets the join through.
            InternalChatVideoJoinMeta videoJoinMeta = null;
            Log.Info(string.Format("ValidateJoin {0}", e.MetaJson));
            if (e.MetaJson != null)
            {
                videoJoinMeta = JsonConvert.DeserializeObject<InternalChatVideoJoinMeta>(e.MetaJson);
            }

            // Creator can get through! (everyone else have to wait for the dude to long in).
            if (videoJoinMeta != null && videoJoinMeta.Creator.HasValue && !videoJoinMeta.Creator.Value)
            {
                // Determine if the person is the logged in Username
                // Get client info
                Record clientUsername = e.Client.Bindings.GetRecord(USERNAME_BINDING);
                // A joiner without a username binding falls through to the cancel.
                if (clientUsername != null)
                {

                    // Get the participants in the channel
                    ClientReference[] clients = WebSyncServer.GetSubscribedClients(e.SubscribeInfo.Channel);
                    // The joiner is accepted at the first subscriber whose username differs from
                    // its own; for example, a joiner "a" in a channel holding "a" and "b" passes
                    // at "b". If the channel holds only "a", or no bound usernames, the joiner is
                    // rejected.
                    foreach (ClientReference client in clients)
                    {
                        Record clientUsernameInChannel = client.Bindings.GetRecord(USERNAME_BINDING);

                        // If anyone in the channel has a username 
                        if (clientUsernameInChannel != null && !clientUsername.ValueJson.Equals(clientUsernameInChannel.ValueJson))
                        {
                            return true;
                            
                        }
                    }
                }
                e.Cancel("User has already left");
                return false;
                
            }
            else
            {
                return true;
            }
        }
    }
}
