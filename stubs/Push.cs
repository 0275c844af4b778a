// Stand-in for push notifications (GCM, APNs), an outside service: appends what it would send to outbox.log, sends nothing.
using System;
using System.IO;

namespace Push
{
	public static class PushSender
	{
		public static void Send(string network, string token, string message)
		{
			Outbox.Append("PUSH " + network + " " + token + ": " + message);
		}
	}

	static class Outbox
	{
		static readonly object L = new object();

		internal static void Append(string line)
		{
			lock (L)
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outbox.log"), line + Environment.NewLine);
		}
	}
}
