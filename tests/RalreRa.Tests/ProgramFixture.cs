/*
 * Runs the built server as a child mono process. Each fixture copies the WebAPI output folder,
 * without App_Data, into a fresh temp folder, rewrites appSettings values in the exe config,
 * starts the server and waits for its "Bound to:" line on standard output. xUnit hands one fixture
 * to every class in the "program" collection, so those tests share the process, ports and data.
 * They use fresh names to keep out of each other's way. Static helpers build cookie-keeping
 * clients, send JSON and read codes from mailed files; Dispose kills the process and deletes the
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalreRa.Tests
{
	// The program, started as the README does, from a copy of its output folder with free ports and a fresh App_Data.
	public class ProgramFixture : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so all three ports are known when
		/// the config is written: HTTP, HTTPS and STUN/TURN over UDP.
		/// </summary>
		public readonly int Port = FreePort(), SslPort = FreePort(), StunPort = FreePort();
		public readonly string Folder;
		/// <summary>
		/// Filled from the output event thread, under a lock on the builder itself.
		/// </summary>
		public readonly StringBuilder Output = new StringBuilder();
		readonly Process process;

		public ProgramFixture()
		{
			// These are process-wide settings: any server certificate is accepted and TLS 1.2 is
			// used, so HTTPS calls to the test.pfx endpoint go through.
			ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			var pfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx");
			// Settings are key/value pairs in order. Each key must already exist as an add element
			// in the config, or First throws.
			process = Start(out Folder, Output, "port", Port, "sslPort", SslPort, "sslCertificatePath", pfx, "sslCertificatePassword", "test",
				"IceLinkServerPort", StunPort, "IceLinkServerRelayCredentials", "alice:secret,carol:pw", "googlePlayApiKey", "test-key");
		}

		public static Process Start(out string folder, StringBuilder output, params object[] settings)
		{
			// Swaps the test project segment for the WebAPI one in the assembly path; the replace
			// only matches forward-slash paths.
			var source = new Uri(typeof(ProgramFixture).Assembly.CodeBase).LocalPath.Replace("tests/RalreRa.Tests", "src/WebAPI");
			source = Path.GetDirectoryName(source);
			folder = Path.Combine(Path.GetTempPath(), "ralrera-" + Guid.NewGuid().ToString("N"));
			// App_Data is skipped so every run starts with no stored data or mail. The substring
			// keeps each file's path relative to source.
			foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.Contains("App_Data")))
			{
				var target = folder + file.Substring(source.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			var configPath = Path.Combine(folder, "RalreRa.WebAPI.exe.config");
			var config = XDocument.Load(configPath);
			// Steps two at a time, with settings[i] as the key and settings[i + 1] as the value,
			// so an odd count throws.
			for (var i = 0; i < settings.Length; i += 2)
				config.Descendants("add").First(a => (string)a.Attribute("key") == (string)settings[i]).SetAttributeValue("value", settings[i + 1]);
			config.Save(configPath);
			var process = Process.Start(new ProcessStartInfo("mono", "RalreRa.WebAPI.exe")
			{
				WorkingDirectory = folder,
				UseShellExecute = false,
				RedirectStandardOutput = true
			});
			// e.Data is null when the stream ends, and AppendLine then adds an empty line.
			process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			// Polls every 100 ms, up to 600 times (about 60 s). On timeout it still returns the
			// process, without error.
			for (var i = 0; i < 600 && !output.ToString().Contains("Bound to:"); i++)
				Thread.Sleep(100);
			return process;
		}

		public static int FreePort()
		{
			// Port 0 lets the OS pick a free port, and the listener is stopped at once so the
			// server can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Unique on each call; it serves as both the username and the mail address.
		/// </summary>
		public static string NewName() => Guid.NewGuid().ToString("N") + "@test";

		// The code mailed to that address with that subject, read from the .eml files under an App_Data folder.
		public static string MailedCode(string appData, string to, string subject)
		{
			// Every mail file with both headers yields its Code value. Single needs exactly one
			// non-empty match, so two such mails throw.
			return Directory.GetFiles(Path.Combine(appData, "mail")).Select(File.ReadAllText).Where(t => t.Contains("To: " + to) && t.Contains("Subject: " + subject))
				.Select(t => Regex.Match(t, @"Code: (\S+)").Groups[1].Value).Single(v => v != "");
		}

		public HttpClient Client()
		{
			// Each client has its own cookie container, so its sign-in stays apart from other
			// clients.
			return new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:" + Port) };
		}

		// Sends a request and gives the status and the parsed JSON answer (null when empty).
		public static (HttpStatusCode status, JToken json) Send(HttpClient client, string method, string path, object body = null)
		{
			var request = new HttpRequestMessage(new HttpMethod(method), path);
			if (body != null)
				request.Content = new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
			// Blocks on the async calls. Error statuses are returned rather than thrown.
			var response = client.SendAsync(request).Result;
			var text = response.Content.ReadAsStringAsync().Result;
			// An empty body gives null; any other body must be JSON, or Parse throws.
			return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
		}

		public void Dispose()
		{
			// Waiting for exit releases the files before the folder is deleted.
			process.Kill();
			process.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Every class marked Collection("program") gets this one fixture instance, and xUnit runs that
	/// collection's tests one after another.
	/// </summary>
	[CollectionDefinition("program")]
	public class ProgramCollection : ICollectionFixture<ProgramFixture>
	{
	}

	[Collection("program")]
	public class ProgramTests
	{
		readonly ProgramFixture program;

		public ProgramTests(ProgramFixture program)
		{
			this.program = program;
		}

		[Fact]
		public void StartsAndServes()
		{
			Assert.Contains("Listening on /api and /websync with port " + program.Port + " and SSL port " + program.SslPort, program.Output.ToString());
			Assert.Contains("Bound to: 127.0.0.1:" + program.StunPort, program.Output.ToString());
			var client = program.Client();
			// Paths outside /api and /websync answer with a bare JSON string.
			Assert.Equal("Invalid URL.", (string)ProgramFixture.Send(client, "GET", "/nothing").json);
			var meta = ProgramFixture.Send(client, "GET", "/api/v1/meta/entities").json;
			Assert.Contains(meta["entities"], t => (string)t["Name"] == "User");
			Assert.Contains(meta["enums"], t => (string)t["Name"] == "ContactType");
			// The HTTP transport takes a JSON array of messages and answers with an array holding
			// one reply per message.
			var handshake = ProgramFixture.Send(client, "POST", "/websync", "[{\"channel\":\"/meta/handshake\",\"meta\":{}}]").json[0];
			Assert.True((bool)handshake["successful"]);
			Assert.NotNull((string)handshake["clientId"]);
			using (var socket = new WebSocketSharp.WebSocket("ws://127.0.0.1:" + program.Port + "/websync"))
			{
				var reply = new BlockingCollection<string>();
				socket.OnMessage += (s, e) => reply.Add(e.Data);
				socket.Connect();
				// Over the WebSocket a single object is sent, yet the reply below still parses as
				// an array.
				socket.Send("{\"channel\":\"/meta/handshake\",\"meta\":{}}");
				// Waits up to 10 s for the first frame.
				Assert.True(reply.TryTake(out var json, 10000));
				Assert.NotNull((string)JArray.Parse(json)[0]["clientId"]);
			}
		}
	}
}
