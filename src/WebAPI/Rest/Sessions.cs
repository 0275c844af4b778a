/*
 * Creates, lists and reads collage sessions for the signed-in user and sends session invitations
 * through InvitationManager. A scheduled session is created with the requested start time. Each
 * listed invitee, plus the owner, is then invited once per email address.
 */
using FM.TheRest.Server;
using RalreRa.Core.Extensions;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using FM.WebSync;
namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class Sessions
    {
        [TheRestEvent(EventType.Create, "/v1/collage/sessions")]
        public static void CreateSession(object sender, TheRestEventArgs e)
        {
            var sess = SessionManager.CreateSessionForUser(AuthenticationManager.GetCurrentIdentity(e.Context).UserID);
            e.ResponseJson = JsonConvert.SerializeObject(sess);

        }

        [TheRestEvent(EventType.Create, "/v1/collage/sessions/schedule")]
        public static void CreateScheduledSession(object sender, TheRestEventArgs e)
        {
            var sessionModel = JsonConvert.DeserializeObject<CreateSessionModel>(e.RequestJson);
            var sess = SessionManager.CreateSessionForUser(AuthenticationManager.GetCurrentIdentity(e.Context).UserID, sessionModel.StartTime);

            var invitations = sessionModel.Invitations;
            // A missing invitation list is treated as empty, so the owner is still invited.
            if (invitations == null)
                invitations = new List<BaseInvitationModel>();
            // The owner is added with the username in the Email slot, matching how InviteUser
            // below passes Username to Invite.
            invitations.Add(new BaseInvitationModel() { Email = sess.User.Username, DisplayName = sess.User.DisplayName });

            // Entries are collapsed by Email before inviting. For example, a list of [a, a] plus
            // the owner yields two Invite calls, not three, and an owner the client already listed
            // is invited once.
            foreach (var item in invitations.DistinctBy(i => i.Email).ToList())
            {
                InvitationManager.Invite(sess.UserId, sess.Id, item.Email, item.DisplayName);
            }

            e.ResponseJson = JsonConvert.SerializeObject(sess);
        }

        [TheRestEvent(EventType.Read, "/v1/collage/sessions")]
        public static void ListSessions(object sender, TheRestEventArgs e)
        {
            e.ResponseJson = JsonConvert.SerializeObject(SessionManager.GetCurrentActiveSessions(AuthenticationManager.GetCurrentIdentity(e.Context).UserID));

        }


        [TheRestEvent(EventType.Read, "/v1/collage/sessions/{sessionId}")]
        public static void GetSession(object sender, TheRestEventArgs e)
        {
            e.ResponseJson = JsonConvert.SerializeObject(SessionManager.GetSessionForUser(AuthenticationManager.GetCurrentIdentity(e.Context).UserID, e.GetParameter<int>("sessionId")));

        }

        [TheRestEvent(EventType.Create, "/v1/collage/sessions/{sessionId}/invitation")]
        public static void InviteUser(object sender, TheRestEventArgs e)
        {
            //create the invitation to the active session
            var sessionId = e.GetParameter<int>("sessionId");
            // The body is read as a User, and only its Username and DisplayName are used.
            var invitee = JsonConvert.DeserializeObject<User>(e.RequestJson);
            var invitation = InvitationManager.Invite(AuthenticationManager.GetCurrentIdentity(e.Context).UserID, sessionId, invitee.Username, invitee.DisplayName);
            e.ResponseJson = JsonConvert.SerializeObject(invitation);
        }


    }
}
