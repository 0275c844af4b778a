/*
 * Exposes a chat's messages to the signed-in user. Read and Create requests on the same path both
 * return the message list, and Delete clears it.
 */
using FM.TheRest;
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class InternalChatRestMessages
    {
        [TheRestEvent(EventType.Read, "/v1/internalchat/{chatId}/messages")]
        public static void GetInternalChatMessages(object sender, TheRestEventArgs e)
        {
            //find the chat with it's messages

            var chatid = e.GetParameter<int>("chatId");
            e.ResponseJson = JsonConvert.SerializeObject(InternalChatMessageManager.GetInternalChatMessages(chatid, AuthenticationManager.GetCurrentIdentity(e.Context).UserID));
        }

        /// <summary>
        /// Mirrors the Read handler for Create requests; nothing from the request body is read or
        /// stored.
        /// </summary>
        [TheRestEvent(EventType.Create, "/v1/internalchat/{chatId}/messages")]
        public static void GetInternalChatMessages_(object sender, TheRestEventArgs e)
        {
            //find the chat with it's messages

            var chatid = e.GetParameter<int>("chatId");
            e.ResponseJson = JsonConvert.SerializeObject(InternalChatMessageManager.GetInternalChatMessages(chatid, AuthenticationManager.GetCurrentIdentity(e.Context).UserID));
        }


        [TheRestEvent(EventType.Delete, "/v1/internalchat/{chatId}/messages")]
        public static void ClearInternalChatMessages(object sender, TheRestEventArgs e)
        {

            var chatid = e.GetParameter<int>("chatId");
            // The argument order here is user id then chat id, the reverse of
            // GetInternalChatMessages, and no response body is set.
            InternalChatMessageManager.ClearInternalChatMessages(AuthenticationManager.GetCurrentIdentity(e.Context).UserID, chatid);
            
        }


    }
}
