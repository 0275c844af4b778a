/*
 * Adds a user to an internal chat by invitation; only existing participants may invite, and the
 * invitee must exist.
 */
using System;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class InternalChatInvitationManager
	{
		public static InternalChatInvitation CreateInternalChatInvitation(int userId, InternalChatInvitationModel model)
		{
			InternalChatParticipantManager.Demand(model.InternalChatId, userId);
			using (var db = new LorvirenDb())
			{
				if (db.Users.Find(model.UserId) == null)
					throw new ArgumentException("No such user.");
				// A repeat invitation returns the existing row unchanged, keeping its first
				// InvitedById.
				var invitation = db.InternalChatInvitations.FirstOrDefault(i => i.InternalChatId == model.InternalChatId && i.UserId == model.UserId);
				if (invitation == null)
				{
					// Once saved, the invitee counts as a participant in
					// GetInternalChatParticipantIds.
					invitation = new InternalChatInvitation { InternalChatId = model.InternalChatId, UserId = model.UserId, InvitedById = userId };
					db.InternalChatInvitations.Add(invitation);
					db.SaveChanges();
				}
				return invitation;
			}
		}
	}
}
