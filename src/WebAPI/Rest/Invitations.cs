/*
 * Authenticated endpoint that creates an invitation from the current user, using the posted
 * session id, email and display name, and returns it as JSON.
 */
using FM.TheRest.Server;
using RalreRa.Core.Models;
using Newtonsoft.Json;
using RalreRa.Core.Models.Binding;
using RalreRa.Server;
using RalreRa.Server.Managers;

namespace RalreRa.WebAPI.Rest
{
	[TheRestSecurity(true)]
	public class Invitations
	{
		#region Invite User

		[TheRestEvent(EventType.Post, "/v1/collage/invitations")]
		public static void InviteUser(object sender, TheRestEventArgs e)
		{
			var model = JsonConvert.DeserializeObject<InvitationModel>(e.RequestJson);
			var newInvite = InvitationManager.Invite(AuthenticationManager.GetCurrentIdentity(e.Context).UserID, model.SessionId, model.Email, model.DisplayName);
			e.ResponseJson = JsonConvert.SerializeObject(newInvite);
		}

		#endregion
	}
}
