/*
 * REST handlers for login, logout, session checks, account creation and claiming, and password
 * reset and change. Each reads a JSON body or route code, calls UserManager, and returns the user
 * as JSON. Handlers that log someone in validate the credentials, load the user, then set an auth
 * ticket on the request context. Failures are thrown: UnauthorizedAccessException becomes 403
 * through the mapping in Program, and other exceptions return their message.
 */
using System;
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Server;
using RalreRa.Server.Managers;
using Newtonsoft.Json;
using RalreRa.Core.Models.Binding;
using FM;

namespace RalreRa.WebAPI.Rest
{
	[TheRestSecurity(false)]
	public class Authentication
	{
		#region Client Interface

		[TheRestEvent(EventType.Post, "/v1/authenticate")]
		public static void Authenticate(object sender, TheRestEventArgs e)
		{
			var form = Json.Deserialize<LoginModel>(e.RequestJson);

			// Credentials are validated before the user is loaded. A bad pair ends in 403 with no
			// ticket set.
			if (!UserManager.ValidateUser(form))
				throw new UnauthorizedAccessException("The specified username/password is invalid.");

			var user = UserManager.GetUser(form.Username);
			AuthenticationManager.SetAuthTicket(user, e.Context);
			e.ResponseJson = JsonConvert.SerializeObject(user);
		}

		[TheRestEvent(EventType.Post, "/v1/parseresetcode/{code}")]
		public static void ParseResetCode(object sender, TheRestEventArgs e)
		{
			var code = e.GetParameter("code");

			if (string.IsNullOrEmpty(code))
				throw new Exception("No claim code found!");
			var user = UserManager.ParseEmailResetCode(code);
			if (user == null)
				throw new Exception("The specified user was invalid.");
			// Temporary users are refused here and pointed to the claim flow. ParseClaimCode below
			// has no such check.
			if (user.Temporary)
				throw new InvalidOperationException("You cannot reset a temporary user. Please claim the account instead.");
			e.ResponseJson = JsonConvert.SerializeObject(user);
		}

		[TheRestEvent(EventType.Post, "/v1/parseclaimcode/{code}")]
		public static void ParseClaimCode(object sender, TheRestEventArgs e)
		{
			var code = e.GetParameter("code");

			if (string.IsNullOrEmpty(code))
				throw new Exception("No claim code found!");
			var user = UserManager.ParseEmailClaimCode(code);
			if (user == null)
				throw new Exception("The specified user was invalid.");
			e.ResponseJson = JsonConvert.SerializeObject(user);
		}

		[TheRestEvent(EventType.Get, "/v1/authenticate")]
		public static void IsAuthenticated(object sender, TheRestEventArgs e)
		{
			// A missing session throws a plain Exception, so the caller gets the message rather
			// than a 403.
			if (!AuthenticationManager.GetCurrentIdentity(e.Context).IsAuthenticated)
				throw new Exception("Not authenticated.");
			
			e.ResponseJson = JsonConvert.SerializeObject(UserManager.GetUser(AuthenticationManager.GetCurrentIdentity(e.Context).UserID));
		}

		[TheRestEvent(EventType.Post, "/v1/logout")]
		public static void Logout(object sender, TheRestEventArgs e)
		{
			// Logout only removes the ticket and sets no response body.
			AuthenticationManager.RemoveAuthTicket(e.Context);
		}

		#endregion

		[TheRestSecurity(false)]
		[TheRestEvent(EventType.Post, "/v1/createaccount")]
		public static void CreateUser(object sender, TheRestEventArgs e)
		{
			var form = JsonConvert.DeserializeObject<RegisterModel>(e.RequestJson);
			
			var newUser = UserManager.RegisterUser(null, form);
			
			e.ResponseJson = JsonConvert.SerializeObject(newUser);
		}

		[TheRestSecurity(false)]
		[TheRestEvent(EventType.Post, "/v1/claimaccount")]
		public static void ClaimAccount(object sender, TheRestEventArgs e)
		{
			var form = JsonConvert.DeserializeObject<RegisterModel>(e.RequestJson);
			
			var success = UserManager.ClaimUser(form);

			// When ClaimUser returns false, nothing is thrown and no response JSON is set.
			if (success)
			{
				// After a successful claim, the same username and password are re-validated to log
				// the user in straight away.
				var loginModel = new LoginModel() { Username = form.Username, Password = form.Password };
				if (!UserManager.ValidateUser(loginModel))
					throw new UnauthorizedAccessException("An unexpected error occurred logging in after claiming your account.");
				var user = UserManager.GetUser(loginModel.Username);
				AuthenticationManager.SetAuthTicket(user, e.Context);
				e.ResponseJson = JsonConvert.SerializeObject(user);
			}
		}

		[TheRestEvent(EventType.Post, "/v1/resetpassword")]
		[TheRestSecurity(false)]
		public static void ResetPassword(object sender, TheRestEventArgs e)
		{
			var model = JsonConvert.DeserializeObject<ResetModel>(e.RequestJson);
			// The caller's address is copied into the model before ResetUser runs, since the
			// client does not supply it.
			model.IP = e.Context.Request.UserHostAddress;

			e.ResponseJson = JsonConvert.SerializeObject(UserManager.ResetUser(model));
		}

		[TheRestEvent(EventType.Post, "/v1/changepassword")]
		[TheRestSecurity(false)]
		public static void ChangePassword(object sender, TheRestEventArgs e)
		{
			var model = JsonConvert.DeserializeObject<ChangePasswordModel>(e.RequestJson);

			UserManager.ChangePassword(model);

			// Logs in with the model's Username and Password right after the change, failing with
			// 403 if they do not validate.
			var loginModel = new LoginModel() { Username = model.Username, Password = model.Password }; 
			if (!UserManager.ValidateUser(loginModel))
				throw new UnauthorizedAccessException("An unexpected error occurred logging in after changing your password.");
			var user = UserManager.GetUser(loginModel.Username);
			AuthenticationManager.SetAuthTicket(user, e.Context);
			e.ResponseJson = JsonConvert.SerializeObject(user);
		}
	}
}
