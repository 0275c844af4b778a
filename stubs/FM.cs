// Stand-in for Frozen Mountain's core library (FM, FM.Server), which no registry serves:
// logging hands on to log4net, JSON to Newtonsoft.Json, DNS to System.Net.Dns.
using System;
using System.Linq;
using log4net;
using Newtonsoft.Json;

namespace FM
{
	public static class Log
	{
		static readonly ILog log = LogManager.GetLogger("FM");

		public static void Error(string message, Exception ex) { log.Error(message, ex); }
		public static void ErrorFormat(string format, params object[] args) { log.ErrorFormat(format, args); }
		public static void InfoFormat(string format, params object[] args) { log.InfoFormat(format, args); }
	}

	public static class Json
	{
		public static string Serialize<T>(T value) { return JsonConvert.SerializeObject(value); }
		public static T Deserialize<T>(string json) { return JsonConvert.DeserializeObject<T>(json); }
	}

	public static class Dns
	{
		public static void Resolve(string name, Action<string[], object> callback, object state)
		{
			System.Net.Dns.GetHostAddressesAsync(name).ContinueWith(t => callback(t.IsFaulted ? null : t.Result.Select(a => a.ToString()).ToArray(), state));
		}
	}

	public static class ParseAssistant
	{
		public static bool TryParseIntegerValue(string s, out int value) { return int.TryParse(s, out value); }
	}
}

namespace FM.Server
{
	public enum SessionAccessLevel { Unauthorized, Authorized }

	public static class Logger
	{
		public static readonly ILog Log = LogManager.GetLogger("FM.Server");
	}
}

namespace FM.Server.Configuration
{
	public class BaseServerConfig
	{
		public bool IsSelfHosted { get; set; }
	}
}
