/*
 * Entity and message classes. Types deriving from BaseModel map to LorvirenDb sets and share an
 * int Id. Related rows are referenced by int ids, sometimes with a navigation property that
 * GenericManager nulls unless it is expanded. JsonIgnore keeps password data and disk paths out of
 * serialized output. The notification, presence and invitation-input types are plain carriers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Enums;

namespace RalreRa.Core.Models
{
	public abstract class BaseModel
	{
		/// <summary>
		/// Several managers set Id to 0 before adding a row, so the database assigns the key.
		/// </summary>
		public int Id { get; set; }
	}

	public class Product : BaseModel
	{
		public string Name { get; set; }
	}

	public class Company : BaseModel
	{
		public string Name { get; set; }
	}

	public class User : BaseModel
	{
		public string Username { get; set; }
		public string DisplayName { get; set; }
		/// <summary>
		/// InvitationManager creates Temporary users, named by their email, for invitees who have
		/// no account.
		/// </summary>
		public bool Temporary { get; set; }
		/// <summary>
		/// BuddyManager treats users who share a CompanyId as each other's buddies.
		/// </summary>
		public int CompanyId { get; set; }
		public Company Company { get; set; }
		public PresenceStatus Presence { get; set; }
		/// <summary>
		/// Json.NET skips both password fields, including in GenericManager's JObject.FromObject.
		/// </summary>
		[JsonIgnore]
		public string PasswordHash { get; set; }
		[JsonIgnore]
		public string PasswordSalt { get; set; }
	}

	public class Contact : BaseModel
	{
		public int UserId { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string Phone { get; set; }
		public ContactType Type { get; set; }
	}

	public class Session : BaseModel
	{
		public int UserId { get; set; }
		public User User { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime? EndTime { get; set; }
	}

	public class SessionParticipant : BaseModel
	{
		public int SessionId { get; set; }
		public int UserId { get; set; }
		public DateTime JoinTime { get; set; }
		public DateTime? LeaveTime { get; set; }
	}

	public class SessionMessage : BaseModel
	{
		public int SessionId { get; set; }
		public int UserId { get; set; }
		public string Message { get; set; }
		public DateTime Time { get; set; }
	}

	public class Invitation : BaseModel
	{
		public int SessionId { get; set; }
		public int UserId { get; set; }
		public int InvitedById { get; set; }
		public string Email { get; set; }
		public string DisplayName { get; set; }
	}

	public class Location : BaseModel
	{
		public int UserId { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public DateTime Time { get; set; }
	}

	public class InternalChat : BaseModel
	{
		/// <summary>
		/// Pair order carries no meaning: InternalChatManager finds a chat by either order, and
		/// more users join through InternalChatInvitation.
		/// </summary>
		public int User1 { get; set; }
		public int User2 { get; set; }
	}

	public class InternalChatMessage : BaseModel
	{
		public int InternalChatId { get; set; }
		public int UserId { get; set; }
		public string Message { get; set; }
		public DateTime Time { get; set; }
	}

	public class InternalChatFile : BaseModel
	{
		/// <summary>
		/// A static root shared by every file; it must be set before FullPathOnDisk is read.
		/// </summary>
		public static string RootFolder;

		public int InternalChatId { get; set; }
		public InternalChat InternalChat { get; set; }
		public int UserId { get; set; }
		public string Filename { get; set; }

		[JsonIgnore]
		public string FullPathOnDisk
		{
			// Example: RootFolder "/data", chat 7 and Filename "a.png" give
			// "/data/internalchatfiles/7/a.png".
			get { return Path.Combine(RootFolder, "internalchatfiles", InternalChatId.ToString(), Filename); }
		}

		/// <summary>
		/// JSON does not ignore this property, so each serialization mints a fresh 24-hour token
		/// for "file:" plus Id, with a new random IV each time.
		/// </summary>
		public string Token
		{
			get { return AES.CreateToken("file:" + Id); }
		}
	}

	public class InternalChatInvitation : BaseModel
	{
		public int InternalChatId { get; set; }
		public int UserId { get; set; }
		public int InvitedById { get; set; }
	}

	public class Device : BaseModel
	{
		public int UserId { get; set; }
		public string NotificationToken { get; set; }
		public string NotificationNetwork { get; set; }
		public string UniqueId { get; set; }
		public string DeviceDescription { get; set; }
	}

	public class License : BaseModel
	{
		public int CompanyId { get; set; }
		public int ProductId { get; set; }
		public int Seats { get; set; }
		public DateTime? Expires { get; set; }
	}

	/// <summary>
	/// NotificationManager reads a message from InternalChatMessageNotification and treats every
	/// other subclass as a call.
	/// </summary>
	public abstract class InternalChatNotification
	{
		public InternalChat InternalChat { get; set; }
		public User From { get; set; }
	}

	public class InternalChatMessageNotification : InternalChatNotification
	{
		public InternalChatMessage InternalChatMessage { get; set; }
	}

	public class InternalChatVideoNotification : InternalChatNotification
	{
		public string Status { get; set; }
	}

	public class InternalChatVideoJoinMeta
	{
		public bool? Creator { get; set; }
	}

	public class UserPresence
	{
		public UserPresence(int userId, PresenceStatus status)
		{
			UserId = userId;
			Status = status;
		}

		public int UserId { get; set; }
		public PresenceStatus Status { get; set; }
	}

	public class BaseInvitationModel
	{
		public string Email { get; set; }
		public string DisplayName { get; set; }
	}

	/// <summary>
	/// StartTime is nullable, so a session request may leave it out.
	/// </summary>
	public class CreateSessionModel
	{
		public DateTime? StartTime { get; set; }
		public List<BaseInvitationModel> Invitations { get; set; }
	}

	public class InternalChatInvitationModel
	{
		public int InternalChatId { get; set; }
		public int UserId { get; set; }
	}
}
