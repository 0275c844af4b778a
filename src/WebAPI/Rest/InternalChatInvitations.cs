/*
 * Creates an internal chat invitation from the posted JSON for the signed-in user, whose id comes
 * from the request context rather than the body, and returns the created invitation as JSON.
 */
using FM.TheRest;
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class InternalChatInvitations
    {
        [TheRestEvent(EventType.Create, "/v1/internalchatinvitations")]
        public static void InviteUser(object sender, TheRestEventArgs e)
        {
            var invite = JsonConvert.DeserializeObject<InternalChatInvitationModel>(e.RequestJson);
            var currentUserId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID;
            var invitation = InternalChatInvitationManager.CreateInternalChatInvitation(currentUserId, invite);
            e.ResponseJson = JsonConvert.SerializeObject(invitation);
        }

    }
}
