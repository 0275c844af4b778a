/*
 * Boots a standalone server process: it configures logging, runs one-time global setup, starts a
 * shared HTTP listener for WebSync and TheRest, then starts an IceLink server. It then parks the
 * main thread for good. GlobalSetup starts a once-a-minute session maintenance thread, sizes the
 * thread pool, marks every user offline, registers push-notification credentials, and migrates and
 * warms the database. It also registers serializable model types and enums, and sets how TheRest
 * turns thrown exceptions into responses. StartIceLinkServer reads its settings from app config
 * and, if no public IP is configured, asks an external STUN server for one before binding.
 */
using FM;
using FM.Server;
using FM.TheRest.Server;
using FM.WebSync.Server;
using RalreRa.Server.Managers;
using System;
using System.Collections;
using System.Data.Entity;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Configuration;
using log4net;
using FM.IceLink;
using RalreRa.Server.Web;
using RalreRa.Server.Migrations;
using RalreRa.Server.Db;
using RalreRa.Core.Models;
using RalreRa.Core.Serialization;
using RalreRa.Server;
using Newtonsoft.Json;

namespace RalreRa.WebAPI
{
	class Program
	{
		static void Main(string[] args)
		{
			log4net.Config.XmlConfigurator.Configure();
			// Hosted outside a web server, the AppDomain has no application virtual path of its
			// own, so it is set here to the root.
			AppDomain.CurrentDomain.SetData(".appVPath", "/");

			GlobalSetup();
			StartWebSyncAndTheRestServer();
			StartIceLinkServer();

			// The event is never signalled, so this blocks the main thread forever. The process
			// stays alive while the listeners and the maintenance thread do the work; that thread
			// is a background thread and would not keep the process alive by itself.
			new AutoResetEvent(false).WaitOne();
		}

		static void GlobalSetup()
		{
			// Maintenance loop: every exception is caught and logged so the loop never ends, and
			// the sleep sits in finally so a failing pass still waits 60 seconds instead of
			// spinning.
			new Thread(new ThreadStart(() =>
			{
				while (true)
				{
					try
					{
						Console.WriteLine("Running threaded tasks...");

						// Timeout sessions.
						SessionManager.ExpireEmptySessions(180, 180);

						// Clean old sessions
						SessionManager.DeleteInvalidInvitations();
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex);
						Log.Error("Failure timing out sessions", ex);
					}
					finally
					{
						Thread.Sleep(60000);
					}
				}
			}))
			{
				// As a background thread it cannot keep the process alive, and lowest priority
				// lets request handling take precedence.
				IsBackground = true,
				Priority = ThreadPriority.Lowest
			}.Start();

			ThreadPool.SetMaxThreads(2000, 2000);
			// Up to 50 worker and 50 I/O threads are created on demand without the pool's usual
			// gradual ramp-up.
			ThreadPool.SetMinThreads(50, 50);


			// Reset online status for all users
			BuddyManager.SetEveryoneOffline();
			NotificationManager.Instance.RegisterGcm(ConfigurationManager.AppSettings["googlePlayApiKey"]);
			var apnPath = ConfigurationManager.AppSettings["apnCertificatePath"];
			InternalChatFile.RootFolder = WebUtilities.GetRootAppDataPath();
			// bool.Parse throws if apnUseProduction is missing or is not "true" or "false", which
			// stops startup here.
			NotificationManager.Instance.RegisterAPN(apnPath, ConfigurationManager.AppSettings["apnCertificatePassword"],
				bool.Parse(ConfigurationManager.AppSettings["apnUseProduction"]));

			#region Initialize Serialization

			// The initializer runs on the context's first use. The Find below forces that first
			// use now, so migrations run at startup rather than during the first request.
			Database.SetInitializer(new MigrateDatabaseToLatestVersion<LorvirenDb, RalreRa.Server.Migrations.Configuration>());
			using (var db = new LorvirenDb())
				db.Products.Find(1);

			SerializationSettings.Initialize();

			var baseModel = typeof(BaseModel);
			// Type and enum registration happens before any listener starts, so serialization is
			// ready before the first request arrives.
			TypeManager.RegisterTypesIn(baseModel.Assembly, baseModel.Namespace, baseModel);

			var contactType = typeof(RalreRa.Core.Enums.ContactType);
			EnumManager.RegisterEnumsIn(contactType.Assembly, contactType.Namespace);

			#endregion

			#region TheRest

			TheRestServer.VerboseExceptions = true;
			// Handlers throw UnauthorizedAccessException to get a 403 Forbidden response.
			TheRestServer.RegisterException<UnauthorizedAccessException>(HttpStatusCode.Forbidden);
			// Every other failed request is logged and answered with the exception message
			// serialized as a JSON string.
			TheRestServer.DefaultSerializeExceptionToJson = ex =>
			{
				Log.Error("Request failed", ex);
				return JsonConvert.SerializeObject(ex.Message);
			};

			#endregion
		}

		static void listener_RequestReceived(HttpListenerContext obj)
		{
		}

		static void Started(HttpListener listener)
		{
			Console.WriteLine("WebSync started.");
		}

		static void Stopped(HttpListener listener)
		{
			Console.WriteLine("WebSync stopped.");
		}

		/// <summary>
		/// Resolves the public address from config or STUN discovery, builds relay credentials, and
		/// binds the server. Every path that does not throw returns true.
		/// </summary>
		static bool StartIceLinkServer()
		{
			// Read config info.
			string publicIPAddress = ConfigurationManager.AppSettings["PublicIPAddress"];
			string externalSTUNServer = ConfigurationManager.AppSettings["ExternalSTUNServer"];
			string icelinkServerRelayCredentials = ConfigurationManager.AppSettings["IceLinkServerRelayCredentials"];
			string icelinkServerIPAddress = ConfigurationManager.AppSettings["IceLinkServerIPAddress"];
			string icelinkServerPort = ConfigurationManager.AppSettings["IceLinkServerPort"];

			// If public IP address isn't specified...
			if (String.IsNullOrEmpty(publicIPAddress))
			{
				// Attempt to discover it from the external STUN server.
				if (!String.IsNullOrEmpty(externalSTUNServer))
				{
					// Create data structure.
					var externalStunServerAddress = externalSTUNServer;
					var externalStunServerPort = 3478;
					var externalStunServerIPAddress = externalStunServerAddress;

					// Port may be specified, like "stun.server.org:3478" or "192.168.1.10:3478".
					var colonIndex = externalSTUNServer.IndexOf(":");
					if (colonIndex >= 0)
					{
						// Assume all except port is the address.
						externalStunServerAddress = externalSTUNServer.Substring(0, colonIndex);
						var externalStunServerPortStr = externalSTUNServer.Substring(colonIndex + 1);
						if (!String.IsNullOrEmpty(externalStunServerPortStr))
						{
							// Parse port number.
							if (!ParseAssistant.TryParseIntegerValue(externalStunServerPortStr, out externalStunServerPort))
							{
								Log.ErrorFormat("Could not parse external STUN server port '{0}'.", externalStunServerPortStr);
							}
						}
					}

					// Assume address is IP address unless it's a DNS name.
					externalStunServerIPAddress = externalStunServerAddress;
					if (!TransportAddress.IsIPAddress(externalStunServerAddress))
					{
						// Resolve DNS name for the external STUN server.
						var block = new AutoResetEvent(false);
						// Resolution is asynchronous, so the AutoResetEvent turns it into a
						// blocking wait. Only the first returned address is used.
						FM.Dns.Resolve(externalStunServerAddress, (externalSTUNServerIPAddresses, state) =>
						{
							// Process result.
							if ((externalSTUNServerIPAddresses != null) && (externalSTUNServerIPAddresses.Length > 0))
							{
								externalStunServerIPAddress = externalSTUNServerIPAddresses[0];
							}
							else
							{
								Log.ErrorFormat("Could not resolve DNS for external STUN server '{0}'.", externalStunServerAddress);
							}
							block.Set();
						}, null);
						block.WaitOne();
					}

					// Ensure IP address.
					if (!TransportAddress.IsIPAddress(externalStunServerIPAddress))
					{
						Log.ErrorFormat("Invalid external STUN server IP address '{0}'.", externalStunServerIPAddress);
					}
					else if (externalStunServerPort <= 0)
					{
						// Non-positive ports skip the NAT check, leaving publicIPAddress empty.
						Log.ErrorFormat("Invalid external STUN server port '{0}'.", externalStunServerPort.ToString());
					}
					else
					{
						// Check if we are behind a NAT.
						var block = new AutoResetEvent(false);
						// Both callbacks set the event, so the wait below returns on success or
						// failure. Only success fills publicIPAddress.
						LocalNetwork.CheckServer(new CheckServerArgs(externalStunServerIPAddress, externalStunServerPort)
						{
							OnSuccess = (e) =>
							{
								// Use IP address from external STUN server.
								publicIPAddress = e.PublicIPAddress;
								Log.InfoFormat("External STUN server check to {0}:{1} succeeded. Public IP address is {2}.", externalStunServerIPAddress, externalStunServerPort.ToString(), publicIPAddress);
								block.Set();
							},
							OnFailure = (e) =>
							{
								// Could not reach external STUN server.
								Log.ErrorFormat("External STUN server check to {0}:{1} failed.", externalStunServerIPAddress, externalStunServerPort.ToString());
								block.Set();
							}
						});
						block.WaitOne();
					}
				}
			}

			// Open server.
			var server = new FM.IceLink.Server();

			// Parse username/password pair(s).
			if (String.IsNullOrEmpty(icelinkServerRelayCredentials))
			{
				// An empty string splits into one empty entry, which the length check then skips.
				icelinkServerRelayCredentials = "";
			}
			// Expected format is "user1:pass1,user2:pass2". Entries without a colon are skipped, a
			// repeated username keeps its last password, and only the first two parts count, so
			// "a:b:c" gives password "b".
			string[] usernamePasswordPairs = icelinkServerRelayCredentials.Split(',');
			var icelinkServerRelayAuth = new Hashtable();
			foreach (string usernamePasswordPair in usernamePasswordPairs)
			{
				// Parse username and password.
				string[] usernamePasswordPairInfo = usernamePasswordPair.Split(':');
				if (usernamePasswordPairInfo.Length < 2)
				{
					continue;
				}
				string username = usernamePasswordPairInfo[0];
				string password = usernamePasswordPairInfo[1];
				icelinkServerRelayAuth[username] = password;
			}
			// Relay is enabled only when at least one pair was parsed.
			if (icelinkServerRelayAuth.Count > 0)
			{
				// Enable relay.
				server.EnableRelay((args) =>
				{
					// Check username/password.
					var password = icelinkServerRelayAuth[args.Username];
					// Hashtable lookup gives null for an unknown username, so the callback returns
					// null instead of a password result.
					if (password != null)
					{
						return RelayAuthenticateResult.FromPassword((string)password);
					}
					return null;
				});
			}

			// Start server.
			if (String.IsNullOrEmpty(icelinkServerIPAddress))
			{
				icelinkServerIPAddress = LocalNetwork.GetIPAddresses(false)[0];
			}
			if (String.IsNullOrEmpty(icelinkServerPort))
			{
				icelinkServerPort = "3478";
			}
			// Int32.Parse throws if IceLinkServerPort is set but not numeric.
			var icelinkServerPortInt = Int32.Parse(icelinkServerPort);
			if (!String.IsNullOrEmpty(publicIPAddress) && (publicIPAddress != icelinkServerIPAddress))
			{
				// Override public IP address.
				Console.WriteLine("Public IP: " + publicIPAddress);
				server.PublicIPAddress = publicIPAddress;
			}
			server.Start(icelinkServerIPAddress, icelinkServerPortInt);
			Console.WriteLine("Bound to: " + icelinkServerIPAddress + ":" + icelinkServerPortInt);

			// Success.
			return true;
		}

		static void StartWebSyncAndTheRestServer()
		{
			var listener = new Listener();
			var port = ConfigManager.Instance.Port;
			var domain = ConfigManager.Instance.Domain;
			int sslPort;
			// A missing or non-numeric sslPort leaves 0, which skips SSL setup and is passed to
			// Start as is.
			int.TryParse(ConfigurationManager.AppSettings["sslPort"], out sslPort);
			if (sslPort > 0)
			{
				SSL.SetupSSL(sslPort);
			}
			// One listener serves both WebSync and TheRest, each under its own configured path.
			listener.Start(
				domain,
				port,
				sslPort,
				ConfigurationManager.AppSettings["webSyncPath"],
				ConfigurationManager.AppSettings["theRestPath"]
			);
			Console.WriteLine("Listening on " + listener.TheRestPath + " and " + listener.WebSyncPath + " with port " + port + " and SSL port " + sslPort);
		}
	}
}
