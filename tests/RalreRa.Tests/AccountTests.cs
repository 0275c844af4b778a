/*
 * Exercises the account managers end to end: registration and sign-in, invitation claim codes
 * against password reset codes read back from mailed messages, session expiry, and contact
 * ownership. Each test makes new users with unique names from ProgramFixture.NewName, so tests do
 * not share accounts.
 */
using System;
using System.Linq;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Managers;
using RalreRa.Server.Web;
using Xunit;

namespace RalreRa.Tests
{
	public class AccountTests
	{
		static User NewUser()
		{
			return UserManager.RegisterUser(null, new RegisterModel { Username = ProgramFixture.NewName(), Password = "pw" });
		}

		static bool SignIn(string username, string password)
		{
			return UserManager.ValidateUser(new LoginModel { Username = username, Password = password });
		}

		/// <summary>
		/// Reads back the code mailed to the given address under the given subject, as stored in
		/// the app data folder.
		/// </summary>
		static string Code(string to, string subject)
		{
			return ProgramFixture.MailedCode(WebUtilities.GetRootAppDataPath(), to, subject);
		}

		static void Change(string username, string code, string password)
		{
			UserManager.ChangePassword(new ChangePasswordModel { Username = username, Password = password, Code = code });
		}

		[Fact]
		public void SignInAndClaimCodes()
		{
			var user = NewUser();
			Assert.True(SignIn(user.Username, "pw"));
			Assert.False(SignIn(user.Username, "wrong"));
			var email = ProgramFixture.NewName();
			InvitationManager.Invite(user.Id, SessionManager.CreateSessionForUser(user.Id).Id, email, "Guest");
			var claim = Code(email, "Invitation");
			// An invitation code is not accepted as a reset code, and changing a password with it
			// throws.
			Assert.Null(UserManager.ParseEmailResetCode(claim));
			Assert.Throws<UnauthorizedAccessException>(() => Change(email, claim, "x"));
			UserManager.ResetUser(new ResetModel { Username = email });
			Change(email, Code(email, "Password reset"), "temp");
			// Even after a real reset and password change, the invited user still cannot sign in
			// before claiming the invitation.
			Assert.False(SignIn(email, "temp"));
			var guest = UserManager.ParseEmailClaimCode(claim);
			// A claim token made with a negative lifetime is already expired, so it parses to
			// null.
			Assert.Null(UserManager.ParseEmailClaimCode(AES.CreateToken("claim:" + guest.Id, TimeSpan.FromSeconds(-1))));
			Assert.True(UserManager.ClaimUser(new RegisterModel { Code = claim, Password = "claimed" }));
			Assert.True(SignIn(email, "claimed"));
			// A claim code works once; a second claim with it is refused.
			Assert.False(UserManager.ClaimUser(new RegisterModel { Code = claim, Password = "again" }));
		}

		[Fact]
		public void ResetCodes()
		{
			var user = NewUser();
			Assert.True(UserManager.ResetUser(new ResetModel { Username = user.Username, IP = "1.2.3.4" }));
			var reset = Code(user.Username, "Password reset");
			// The reverse also holds: a reset code is neither a claim code nor usable to claim.
			Assert.Null(UserManager.ParseEmailClaimCode(reset));
			Assert.False(UserManager.ClaimUser(new RegisterModel { Code = reset, Password = "x" }));
			// An expired reset token throws instead of changing the password.
			Assert.Throws<UnauthorizedAccessException>(() => Change(user.Username, AES.CreateToken("reset:" + user.Id, TimeSpan.FromSeconds(-1)), "x"));
			Change(user.Username, reset, "new");
			Assert.True(SignIn(user.Username, "new"));
		}

		[Fact]
		public void SessionsExpireWhenEmptyOrUnjoined()
		{
			var user = NewUser();
			// This session is backdated by 60 s and never joined; the next one is joined and then
			// left.
			SessionManager.CreateSessionForUser(user.Id, DateTime.UtcNow.AddSeconds(-60));
			var left = SessionManager.CreateSessionForUser(user.Id);
			SessionManager.JoinSession(user.Id, left.Id);
			SessionManager.LeaveSession(user.Id, left.Id);
			// The assertions tie the second argument to the backdated session (kept at 120,
			// dropped at 30) and the first to the joined-and-left one, which goes only at -1.
			SessionManager.ExpireEmptySessions(30, 120);
			Assert.Equal(2, SessionManager.GetCurrentActiveSessions(user.Id).Count);
			SessionManager.ExpireEmptySessions(30, 30);
			Assert.Equal(left.Id, SessionManager.GetCurrentActiveSessions(user.Id).Single().Id);
			SessionManager.ExpireEmptySessions(-1, 30);
			Assert.Empty(SessionManager.GetCurrentActiveSessions(user.Id));
		}

		[Fact]
		public void ContactOfAnotherUserIsRefused()
		{
			var contact = ContactManager.CreateContact(NewUser().Id, new Contact { Name = "C" });
			Assert.Equal("C", ContactManager.GetContact(contact.UserId, contact.Id).Name);
			// Any other user reading or updating the contact gets UnauthorizedAccessException.
			Assert.Throws<UnauthorizedAccessException>(() => ContactManager.GetContact(NewUser().Id, contact.Id));
			Assert.Throws<UnauthorizedAccessException>(() => ContactManager.UpdateContact(NewUser().Id, contact.Id, contact));
		}
	}
}
