/*
 * Reads port and domain from appSettings on every access; Port throws when the value is missing or
 * non-numeric.
 */
using System.Configuration;

namespace RalreRa.Server
{
	public class ConfigManager
	{
		public static readonly ConfigManager Instance = new ConfigManager();

		public int Port => int.Parse(ConfigurationManager.AppSettings["port"]);
		public string Domain => ConfigurationManager.AppSettings["domain"];
	}
}
