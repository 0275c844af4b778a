/*
 * Sends push notifications for internal chat events to a recipient's devices. Only networks
 * enabled through the Register methods on the shared Instance get them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public class NotificationManager
	{
		public static readonly NotificationManager Instance = new NotificationManager();

		bool gcm, apn;

		public void RegisterGcm(string apiKey)
		{
			gcm = !string.IsNullOrEmpty(apiKey);
		}

		public void RegisterAPN(string certificatePath, string password, bool production)
		{
			apn = !string.IsNullOrEmpty(certificatePath);
		}

		public static bool IsAPNToken(string token)
		{
			// Accepts exactly 64 hex characters, in either case.
			return token != null && Regex.IsMatch(token, "^[0-9a-fA-F]{64}$");
		}

		public static bool IsNoneToken(string token)
		{
			return string.Equals(token, "NONE", StringComparison.OrdinalIgnoreCase);
		}

		public void InternalChatNotification(User from, User to, InternalChatNotification notification)
		{
			var message = (notification as InternalChatMessageNotification)?.InternalChatMessage;
			// Gives "name: text" for a message notification and "name is calling" otherwise;
			// Username stands in for a null DisplayName.
			var text = (from.DisplayName ?? from.Username) + (message != null ? ": " + message.Message : " is calling");
			// A device receives anything only if it stores NotificationNetwork as "GCM" or "APN"
			// and that network is enabled.
			using (var db = new LorvirenDb())
				foreach (var d in db.Devices.Where(d => d.UserId == to.Id && (d.NotificationNetwork == "GCM" && gcm || d.NotificationNetwork == "APN" && apn)).ToList())
					Push.PushSender.Send(d.NotificationNetwork, d.NotificationToken, text);
		}
	}
}
