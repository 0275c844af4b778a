/*
 * Handles user accounts: lookup by id or by case-insensitive username, registration, login checks,
 * claim and reset codes, password changes and notification devices. A password is stored as a
 * random 16-byte salt plus a 32-byte PBKDF2 hash with 10000 iterations, both in Base64. Claim and
 * reset codes are AES tokens whose payload is a prefix followed by the user id, and Parse turns
 * them back into users. Mail writes each message as a file into a pickup folder under App_Data
 * instead of sending it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Db;
using RalreRa.Server.Web;

namespace RalreRa.Server.Managers
{
	public static class UserManager
	{
		public static User GetUser(string username)
		{
			using (var db = new LorvirenDb())
				return Find(db, username);
		}

		public static User GetUser(int id)
		{
			using (var db = new LorvirenDb())
				return db.Users.Find(id);
		}

		internal static User Find(LorvirenDb db, string username)
		{
			return db.Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase));
		}

		public static bool ValidateUser(LoginModel model)
		{
			var user = GetUser(model.Username);
			// Temporary users and users without a hash cannot log in; otherwise the hash is
			// recomputed with the stored salt and compared.
			return user != null && !user.Temporary && user.PasswordHash != null && user.PasswordHash == Hash(model.Password, user.PasswordSalt);
		}

		public static User RegisterUser(User creator, RegisterModel model)
		{
			using (var db = new LorvirenDb())
			{
				if (string.IsNullOrWhiteSpace(model.Username) || Find(db, model.Username) != null)
					throw new InvalidOperationException("The username is missing or already taken.");
				// With no creator, CompanyId is 0, so a company named after the display name is
				// created and saved first to get an Id for the user.
				var user = new User { Username = model.Username, DisplayName = model.DisplayName ?? model.Username, CompanyId = creator?.CompanyId ?? 0 };
				SetPassword(user, model.Password);
				if (user.CompanyId == 0)
				{
					var company = db.Companies.Add(new Company { Name = user.DisplayName });
					db.SaveChanges();
					user.CompanyId = company.Id;
				}
				db.Users.Add(user);
				db.SaveChanges();
				return user;
			}
		}

		public static string CreateClaimCode(User user)
		{
			return AES.CreateToken("claim:" + user.Id);
		}

		public static User ParseEmailClaimCode(string code)
		{
			using (var db = new LorvirenDb())
				return Parse(db, code, "claim:");
		}

		public static User ParseEmailResetCode(string code)
		{
			using (var db = new LorvirenDb())
				return Parse(db, code, "reset:");
		}

		static User Parse(LorvirenDb db, string code, string kind)
		{
			var payload = AES.ParseToken(code ?? "");
			int id;
			var user = payload != null && payload.StartsWith(kind) && int.TryParse(payload.Substring(kind.Length), out id) ? db.Users.Find(id) : null;
			// Claim codes resolve only to Temporary users, so a code stops working once the
			// account is claimed, while reset codes resolve to any user. For example, the payload
			// claim:42 gives user 42 only while that user is Temporary.
			return kind == "claim:" && user?.Temporary == false ? null : user;
		}

		public static bool ClaimUser(RegisterModel model)
		{
			using (var db = new LorvirenDb())
			{
				var user = Parse(db, model.Code, "claim:");
				if (user == null)
					return false;
				SetPassword(user, model.Password);
				user.DisplayName = model.DisplayName ?? user.DisplayName;
				user.Temporary = false;
				db.SaveChanges();
				return true;
			}
		}

		public static bool ResetUser(ResetModel model)
		{
			var user = GetUser(model.Username);
			if (user != null)
				Mail(user.Username, "Password reset", "A password reset was asked for your account from " + model.IP + ".\r\nCode: " + AES.CreateToken("reset:" + user.Id));
			return user != null;
		}

		public static void ChangePassword(ChangePasswordModel model)
		{
			using (var db = new LorvirenDb())
			{
				var user = Parse(db, model.Code, "reset:");
				// The code must also match the given username, ignoring case, so one user's code
				// cannot change another user's password.
				if (user == null || !string.Equals(user.Username, model.Username, StringComparison.OrdinalIgnoreCase))
					throw new UnauthorizedAccessException("The reset code is invalid or expired.");
				SetPassword(user, model.Password);
				db.SaveChanges();
			}
		}

		public static Device AddOrUpdateUserDevice(Device device)
		{
			using (var db = new LorvirenDb())
			{
				// A device is keyed by user and UniqueId; an existing row has its token, network
				// and description updated instead of a second row being added.
				var row = db.Devices.FirstOrDefault(d => d.UserId == device.UserId && d.UniqueId == device.UniqueId);
				if (row == null)
					row = db.Devices.Add(device);
				row.NotificationToken = device.NotificationToken;
				row.NotificationNetwork = device.NotificationNetwork;
				row.DeviceDescription = device.DeviceDescription;
				db.SaveChanges();
				return row;
			}
		}

		public static void DeleteUserDevice(Device device)
		{
			using (var db = new LorvirenDb())
			{
				// Removes every device of the user that has this notification token, whatever its
				// UniqueId.
				foreach (var row in db.Devices.Where(d => d.UserId == device.UserId && d.NotificationToken == device.NotificationToken).ToList())
					db.Devices.Remove(row);
				db.SaveChanges();
			}
		}

		internal static void Mail(string to, string subject, string body)
		{
			var s = ConfigurationManager.AppSettings;
			// mailPickupDirectory is taken relative to App_Data and is created if it is missing.
			var folder = Directory.CreateDirectory(Path.Combine(WebUtilities.GetRootAppDataPath(), s["mailPickupDirectory"])).FullName;
			using (var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = folder })
				smtp.Send(s["mailFrom"], to, subject, body);
		}

		static void SetPassword(User user, string password)
		{
			if (string.IsNullOrEmpty(password))
				throw new ArgumentException("A password is required.");
			var salt = new byte[16];
			using (var random = RandomNumberGenerator.Create())
				random.GetBytes(salt);
			user.PasswordSalt = Convert.ToBase64String(salt);
			user.PasswordHash = Hash(password, user.PasswordSalt);
		}

		static string Hash(string password, string salt)
		{
			using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", Convert.FromBase64String(salt), 10000))
				return Convert.ToBase64String(pbkdf2.GetBytes(32));
		}
	}
}
