/*
 * Plain request bodies for login, registration, password reset and change, session invitations and
 * device registration.
 */
using RalreRa.Core.Models;

namespace RalreRa.Core.Models.Binding
{
	public class LoginModel
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class RegisterModel
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public string DisplayName { get; set; }
		public string Code { get; set; }
	}

	public class ResetModel
	{
		public string Username { get; set; }
		public string IP { get; set; }
	}

	public class ChangePasswordModel
	{
		public string Username { get; set; }
		public string Password { get; set; }
		public string Code { get; set; }
	}

	/// <summary>
	/// Adds the target session to the email and display name inherited from BaseInvitationModel.
	/// </summary>
	public class InvitationModel : BaseInvitationModel
	{
		public int SessionId { get; set; }
	}

	/// <summary>
	/// The fields mirror Device, plus the previous notification token.
	/// </summary>
	public class RegisterDeviceModel
	{
		public string NotificationToken { get; set; }
		public string OldNotificationToken { get; set; }
		public string NotificationNetwork { get; set; }
		public string UniqueId { get; set; }
		public string DeviceDescription { get; set; }
	}
}
