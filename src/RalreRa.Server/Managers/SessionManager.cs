/*
 * Stores sessions, their invitations, participants and messages in the database; each call opens
 * its own context and saves before it returns. A user may reach a session by owning it or by being
 * invited, as Allowed checks. ExpireEmptySessions ends stale sessions and DeleteInvalidInvitations
 * removes invitations to ended ones, so running them in that order also clears invitations of
 * sessions that were just ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class SessionManager
	{
		public static Session CreateSessionForUser(int userId, DateTime? startTime = null)
		{
			using (var db = new LorvirenDb())
			{
				var session = db.Sessions.Add(new Session { UserId = userId, StartTime = startTime ?? DateTime.UtcNow });
				db.SaveChanges();
				return session;
			}
		}

		public static List<Session> GetCurrentActiveSessions(int userId)
		{
			using (var db = new LorvirenDb())
			{
				// Sessions the user was invited to count as well as owned ones, but only open
				// sessions, those with no EndTime, are returned.
				var invited = db.Invitations.Where(i => i.UserId == userId).Select(i => i.SessionId).ToList();
				return db.Sessions.Where(s => s.EndTime == null && (s.UserId == userId || invited.Contains(s.Id))).ToList();
			}
		}

		public static Session GetSessionForUser(int userId, int sessionId)
		{
			using (var db = new LorvirenDb())
				return Allowed(db, userId, sessionId);
		}

		internal static Session Allowed(LorvirenDb db, int userId, int sessionId)
		{
			var session = db.Sessions.Find(sessionId);
			// && binds tighter than ||, so this throws for a missing session or for a user who
			// neither owns it nor is invited to it.
			if (session == null || session.UserId != userId && !db.Invitations.Any(i => i.SessionId == sessionId && i.UserId == userId))
				throw new UnauthorizedAccessException("You are neither the owner of this session nor invited to it.");
			return session;
		}

		public static void JoinSession(int userId, int sessionId)
		{
			using (var db = new LorvirenDb())
			{
				// Each call adds a row, so joining twice gives two open rows; LeaveSession closes
				// all of them.
				db.SessionParticipants.Add(new SessionParticipant { SessionId = sessionId, UserId = userId, JoinTime = DateTime.UtcNow });
				db.SaveChanges();
			}
		}

		public static void LeaveSession(int userId, int sessionId)
		{
			using (var db = new LorvirenDb())
			{
				foreach (var p in db.SessionParticipants.Where(p => p.SessionId == sessionId && p.UserId == userId && p.LeaveTime == null).ToList())
					p.LeaveTime = DateTime.UtcNow;
				db.SaveChanges();
			}
		}

		public static void LogMessage(int userId, int sessionId, SessionMessage message)
		{
			using (var db = new LorvirenDb())
			{
				// Id 0 lets the store assign a new one; the session, user and time set here
				// override whatever the caller sent.
				message.Id = 0;
				message.SessionId = sessionId;
				message.UserId = userId;
				message.Time = DateTime.UtcNow;
				db.SessionMessages.Add(message);
				db.SaveChanges();
			}
		}

		public static List<SessionMessage> GetMessages(int sessionId)
		{
			using (var db = new LorvirenDb())
				return db.SessionMessages.Where(m => m.SessionId == sessionId).OrderBy(m => m.Time).ToList();
		}

		public static void ExpireEmptySessions(int emptySeconds, int unjoinedSeconds)
		{
			using (var db = new LorvirenDb())
			{
				var now = DateTime.UtcNow;
				foreach (var s in db.Sessions.Where(s => s.EndTime == null).ToList())
				{
					var ps = db.SessionParticipants.Where(p => p.SessionId == s.Id).ToList();
					// A session nobody joined ends unjoinedSeconds after StartTime. A joined
					// session ends only once everyone has left and emptySeconds have passed since
					// the last leave: with emptySeconds 60 and a last leave at 10:00:00, it ends
					// on the first run after 10:01:00.
					if (ps.Count == 0 ? s.StartTime.AddSeconds(unjoinedSeconds) < now : ps.All(p => p.LeaveTime != null) && ps.Max(p => p.LeaveTime.Value).AddSeconds(emptySeconds) < now)
						s.EndTime = now;
				}
				db.SaveChanges();
			}
		}

		public static void DeleteInvalidInvitations()
		{
			using (var db = new LorvirenDb())
			{
				var ended = db.Sessions.Where(s => s.EndTime != null).Select(s => s.Id).ToList();
				foreach (var i in db.Invitations.Where(i => ended.Contains(i.SessionId)).ToList())
					db.Invitations.Remove(i);
				db.SaveChanges();
			}
		}
	}
}
