/*
 * Invites someone to a session by email. When the email has no account, it creates a temporary one
 * in the inviter's company, then mails the invitation.
 */
using System;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class InvitationManager
	{
		public static Invitation Invite(int inviterId, int sessionId, string email, string displayName)
		{
			using (var db = new LorvirenDb())
			{
				var session = SessionManager.Allowed(db, inviterId, sessionId);
				var invitation = db.Invitations.FirstOrDefault(i => i.SessionId == sessionId && string.Equals(i.Email, email, StringComparison.OrdinalIgnoreCase));
				// A repeat invitation for the same session and email returns the stored row and
				// sends no mail.
				if (invitation != null)
					return invitation;
				var inviter = db.Users.Find(inviterId);
				var user = UserManager.Find(db, email);
				// The "u" format writes the start as yyyy-MM-dd HH:mm:ssZ.
				var body = inviter.DisplayName + " invites you to session " + sessionId + ", starting " + session.StartTime.ToString("u") + ".";
				if (user == null)
				{
					user = db.Users.Add(new User { Username = email, DisplayName = displayName ?? email, Temporary = true, CompanyId = inviter.CompanyId });
					// Saved first so that user.Id exists for the claim code and the invitation.
					db.SaveChanges();
					body += "\r\nClaim your account with this code:\r\nCode: " + UserManager.CreateClaimCode(user);
				}
				invitation = db.Invitations.Add(new Invitation { SessionId = sessionId, UserId = user.Id, InvitedById = inviterId, Email = email, DisplayName = displayName ?? user.DisplayName });
				db.SaveChanges();
				UserManager.Mail(email, "Invitation", body);
				return invitation;
			}
		}
	}
}
