/*
 * Drives the server's real-time side through the shared running process: WebSync over HTTP and
 * WebSockets, the STUN/TURN UDP service, HTTPS and background cleanup. Peer wraps one HTTP client
 * that may sign up or claim an invitation, then handshakes and stamps its client id on every later
 * message. Its Sub, Unsub, Pub and Poll helpers return the server's reply objects. Tests mix REST
 * calls for setup and reads with channel messages, and check side effects in outbox.log and
 * App_Data. BackgroundTasks also calls the server's managers in-process and starts extra server
 * copies with ProgramFixture.Start.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Db;
using RalreRa.Server.Managers;
using Xunit;

namespace RalreRa.Tests
{
	[Collection("program")]
	public class SyncTests
	{
		readonly ProgramFixture program;

		public SyncTests(ProgramFixture program)
		{
			this.program = program;
		}

		static string Name() => ProgramFixture.NewName();

		// A WebSync client over HTTP: signed in when named (an agent's page), else a visitor (Chat.aspx); no client id when its connect was refused.
		class Peer
		{
			public readonly HttpClient Http;
			public readonly JToken User, Hello;
			readonly string id;

			// Invited by a peer: joins its company by claiming the invitation.
			public Peer(ProgramFixture program, string name = null, object meta = null, Peer inviter = null)
			{
				Http = program.Client();
				// Anonymous peers claim to come from Chat.aspx and named ones from Agent.aspx;
				// WaitingRoom later clears this header to see the server's answer.
				Http.DefaultRequestHeaders.Referrer = new Uri("http://127.0.0.1/" + (name == null ? "Chat.aspx" : "Agent.aspx"));
				if (inviter != null)
				{
					// The inviter opens a session and invites name by mail. The claim code is read
					// from the Invitation mail, and MailedCode throws if that address already has
					// one.
					var session = ProgramFixture.Send(inviter.Http, "POST", "/api/v1/collage/sessions", "").json["Id"];
					ProgramFixture.Send(inviter.Http, "POST", "/api/v1/collage/invitations", new { SessionId = session, Email = name });
					ProgramFixture.Send(Http, "POST", "/api/v1/claimaccount", new { Username = name, Password = "pw", Code = ProgramFixture.MailedCode(Path.Combine(program.Folder, "App_Data"), name, "Invitation") });
				}
				else if (name != null)
					ProgramFixture.Send(Http, "POST", "/api/v1/createaccount", new { Username = name, Password = "pw" });
				if (name != null)
				{
					// Signing in leaves the session cookie in Http, so the handshake below is made
					// as this user.
					User = ProgramFixture.Send(Http, "POST", "/api/v1/authenticate", new { Username = name, Password = "pw" }).json;
				}
				// A null meta is dropped by Post's serializer settings, so an anonymous peer built
				// without meta sends no meta field at all.
				Hello = Post(new { channel = "/meta/handshake", meta })[0];
				// Null when the handshake was refused, and every later message then carries that
				// null.
				id = (string)Hello["clientId"];
			}

			public JToken[] Post(params object[] messages)
			{
				// Ignoring nulls keeps unset optional fields (meta, ext, data, service) out of
				// each message.
				var array = JArray.FromObject(messages, JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
				foreach (var m in array)
					m["clientId"] = id;
				// Sent as a string so Send does not serialise it again; the replies come back in
				// message order.
				return ProgramFixture.Send(Http, "POST", "/websync", array.ToString()).json.ToArray();
			}

			public JToken Sub(string subscription, object meta = null, object ext = null) => Post(new { channel = "/meta/subscribe", subscription, meta, ext })[0];
			public JToken Unsub(string subscription) => Post(new { channel = "/meta/unsubscribe", subscription })[0];
			/// <summary>
			/// With service set, the tests read the server's result from the reply's data field.
			/// </summary>
			public JToken Pub(string channel, object data, bool? service = null) => Post(new { channel, data, service })[0];

			// What is waiting for the client (there must be something, or this waits 25 s), on one channel.
			public JToken[] Poll(string channel) => Post(new { channel = "/meta/connect" }).Where(m => (string)m["channel"] == channel).Select(m => m["data"]).ToArray();
		}

		/// <summary>
		/// Lists a whole v2 set, unfiltered, as this peer's sign-in allows.
		/// </summary>
		static JToken[] Rows(Peer peer, string set) => ProgramFixture.Send(peer.Http, "GET", "/api/v2/" + set).json.ToArray();

		/// <summary>
		/// The server's log of outgoing pushes and SMS, kept in its working folder.
		/// </summary>
		static string Outbox(ProgramFixture program) => File.ReadAllText(Path.Combine(program.Folder, "outbox.log"));

		[Fact]
		public void CollageSessionLiveAndLocation()
		{
			var longitude = new Random().Next();
			// A bare handshake is refused, yet the random longitude in its location ext is later
			// found among the locations alice can read.
			var refused = ProgramFixture.Send(program.Client(), "POST", "/websync", "[{channel:'/meta/handshake',ext:{'mwc.location':{Longitude:" + longitude + "}}}]").json[0];
			Assert.Equal("Authentication required.", (string)refused["error"]);
			var guest = new Peer(program, meta: new { });
			Assert.True((bool)guest.Hello["successful"]);
			var name = Name();
			var alice = new Peer(program, name);
			Assert.Contains(Rows(alice, "locations"), l => (int)l["Longitude"] == longitude);

			var session = (int)ProgramFixture.Send(alice.Http, "POST", "/api/v1/collage/sessions", new { }).json["Id"];
			var channel = "/collage/" + session;
			// A visitor may handshake but may neither subscribe nor publish on a session channel.
			Assert.All(new[] { guest.Sub(channel + "/livechat"), guest.Pub(channel, new { }) }, r => Assert.Equal("Authentication required.", (string)r["error"]));
			// Single throws unless alice has exactly one participant row for this session.
			JToken Joined() => Rows(alice, "sessionparticipants").Single(p => (int)p["SessionId"] == session);
			Assert.True((bool)alice.Sub(channel)["successful"]);
			// A null LeaveTime turns into an empty string, so a joined row reads as "id:".
			Assert.Equal(alice.User["Id"] + ":", Joined()["UserId"] + ":" + Joined()["LeaveTime"]);
			using (var socket = new WebSocketSharp.WebSocket("ws://127.0.0.1:" + program.Port + "/websync"))
			{
				var pushed = new BlockingCollection<JToken>();
				// Each frame carries an array, and each of its messages is queued on its own.
				socket.OnMessage += (s, e) => Array.ForEach(JArray.Parse(e.Data).ToArray(), pushed.Add);
				JToken Next()
				{
					Assert.True(pushed.TryTake(out var m, 10000));
					return m;
				}
				// Signs in again to read the Set-Cookie pair. It is split at the first '=' only,
				// so a value holding '=' stays whole.
				var cookie = alice.Http.PostAsync("/api/v1/authenticate", new StringContent(JsonConvert.SerializeObject(new { Username = name, Password = "pw" }))).Result.Headers.GetValues("Set-Cookie").First().Split(';')[0].Split(new[] { '=' }, 2);
				socket.SetCookie(new WebSocketSharp.Net.Cookie(cookie[0], cookie[1]));
				socket.Connect();
				socket.Send("{channel:'/meta/handshake',meta:{}}");
				// The first queued message is the handshake reply, whose clientId the subscribe
				// must carry.
				socket.Send("{channel:'/meta/subscribe',subscription:'" + channel + "/livechat',clientId:'" + Next()["clientId"] + "'}");
				// The subscribe reply's ext holds the channel's chat history, which is empty
				// before anything is published.
				Assert.Empty(Next()["ext"]["chat.history"]);
				Assert.True((bool)alice.Pub(channel + "/livechat", new { Message = "hi" })["successful"]);
				var message = Next()["data"];
				Assert.Equal(new object[] { "hi", (int)alice.User["Id"] }, new object[] { (string)message["Message"], (int)message["UserId"] });
			}
			// A later subscribe over HTTP gets the one stored message back as history.
			Assert.Equal("hi", (string)alice.Sub(channel + "/livechat")["ext"]["chat.history"].Single()["Message"]);
			Assert.True((bool)alice.Unsub(channel)["successful"]);
			// Unsubscribing from the session channel fills in LeaveTime.
			Assert.NotEqual(JTokenType.Null, Joined()["LeaveTime"].Type);
		}

		[Fact]
		public void PresenceInternalChatAndVideoConference()
		{
			var name = Name();
			var alice = new Peer(program, name);
			int a = (int)alice.User["Id"], company = (int)alice.User["CompanyId"];
			var carol = new Peer(program, Name(), inviter: alice);
			var c = (int)carol.User["Id"];
			var presence = "/" + company + "/presence";
			// A presence channel under another company's id is refused.
			Assert.False((bool)alice.Sub("/" + (company + 1) + "/presence")["successful"]);
			// Read from the bindings that a signed-in connect makes.
			Assert.Equal("[{\"UserId\":" + a + ",\"Status\":1}]", alice.Sub(presence)["ext"]["presence"].ToString(Formatting.None));
			carol.Sub(presence);
			carol.Unsub(presence);
			// Alice's poll holds three notices in order: her own arrival, then carol's arrival
			// (status 1) and departure (status 0). Each data is an array, and only its first entry
			// is read.
			Assert.Equal(new[] { a + ":1", c + ":1", c + ":0" }, alice.Poll(presence).Select(d => d[0]["UserId"] + ":" + d[0]["Status"]));

			// Carol's device token is alice's name string, which lets the push line be found in
			// the outbox.
			ProgramFixture.Send(carol.Http, "POST", "/api/v1/devices", new { NotificationToken = name, UniqueId = "phone" });
			string aliceChannel = "/" + company + "/user/" + a, carolChannel = "/" + company + "/user/" + c;
			carol.Sub(carolChannel);
			// Publishing to internalchat/with/<carol id> as a service returns the chat, with carol
			// as User1 and alice as User2.
			var chat = alice.Pub("/" + company + "/internalchat/with/" + c, null, true)["data"];
			Assert.Equal(new[] { c, a }, new[] { (int)chat["User1"], (int)chat["User2"] });
			var messages = "/" + company + "/internalchat/" + chat["Id"] + "/messages";
			Assert.False((bool)alice.Sub("/" + (company + 1) + "/internalchat/" + chat["Id"] + "/messages")["successful"]);
			Assert.True((bool)alice.Sub(messages)["successful"]);
			// Publishing with company 0 in the channel is refused, even for a chat alice belongs
			// to.
			Assert.False((bool)alice.Pub("/0/internalchat/" + chat["Id"] + "/messages", new { Message = "no" }, true)["successful"]);
			var logged = alice.Pub(messages, new { Message = "hi" }, true)["data"];
			Assert.Equal(a, (int)logged["UserId"]);
			// Carol, subscribed to her own user channel, gets the same logged message object.
			Assert.True(JToken.DeepEquals(logged, carol.Poll(carolChannel).Single()["InternalChatMessage"]));
			Assert.Contains("PUSH GCM " + name + ": " + name + ": hi", Outbox(program));

			var video = "/" + company + "/internalchat/" + chat["Id"] + "/videoconference";
			Assert.False((bool)alice.Pub("/0/internalchat/" + chat["Id"] + "/videoconference", new { }, true)["successful"]);
			// A second connection for alice shows which of her clients get the call notices.
			var alice2 = new Peer(program, name);
			alice.Sub(aliceChannel);
			alice2.Sub(aliceChannel);
			// Before alice has subscribed to the call, carol's join as a non-creator is refused.
			Assert.Equal("User has already left", (string)carol.Sub(video, new { Creator = false })["error"]);
			alice.Sub(video);
			Assert.True((bool)carol.Sub(video, new { Creator = false })["successful"]);
			alice.Pub(video, new { Status = "ended" }, true);
			string Notices(Peer peer, string channel) => string.Join(",", peer.Poll(channel).Select(d => d["From"]["Id"] + ":" + d["Status"]));
			// Each notice reads "from id:status". Carol gets alice's invite (empty status) and
			// then the end. The other alice connection gets carol's join and the end, while the
			// subscribing one sees only carol's join.
			Assert.Equal(a + ":," + a + ":ended", Notices(carol, carolChannel));
			Assert.Equal(c + ":," + a + ":ended", Notices(alice2, aliceChannel));
			Assert.Equal(c + ":", Notices(alice, aliceChannel));
		}

		[Fact]
		public void WaitingRoom()
		{
			var visitor = new Peer(program, meta: new { });
			var agent = new Peer(program, Name());
			Assert.NotNull(agent.Sub("/waitingroom/chatRequests")["ext"]["chatRequests"]);
			// The agent count comes back in the service reply's data.
			Assert.Equal(1, (int)visitor.Pub("/waitingroom/agents", null, true)["data"]);
			// The new request's id comes back in data.value and names its chat channel.
			var id = (string)visitor.Pub("/waitingroom/chatRequest", new { Name = "v" }, true)["data"]["value"];
			var chat = "/waitingroom/chat/" + id;
			visitor.Sub(chat);
			// The handled flag in ext takes the request, so the agent's poll shows it added and
			// then removed from chatRequests.
			agent.Sub(chat, ext: new { handled = true });
			Assert.Equal(new[] { "add " + id, "remove " + id }, agent.Poll("/waitingroom/chatRequests").Select(d => d["id"] + " " + d["item"]["Chat"]["Id"]));
			Assert.Contains(agent.Sub("/waitingroom/activeChats")["ext"]["activeChats"], r => (string)r["Chat"]["Id"] == id);
			visitor.Http.DefaultRequestHeaders.Referrer = null;
			// With the Referrer cleared, the reply's error text must not contain a stack trace.
			Assert.DoesNotContain(" at ", (string)visitor.Pub(chat, "x")["error"]);
			visitor.Pub(chat, new { message = "<b>hi</b>" });
			agent.Pub(chat, new { notice = "endChat" });
			var said = visitor.Poll(chat);
			// Tags are removed from the message, and Trim allows for whitespace left around it.
			Assert.Equal(new object[] { "hi", 1, "endChat" }, new object[] { ((string)said[0]["message"]).Trim(), (int)said[0]["id"], (string)said[1]["notice"] });

			// An SMS chat, asked for by a publisher (no client): the agent's messages go out by SMS; the agent leaving ends it.
			var sms = "/waitingroom/chat/" + new Peer(program).Pub("/waitingroom/chatRequest", new { IsSMS = true, TargetPhoneNumber = "+1555", Email = "+1666" }, true)["data"]["value"];
			agent.Sub(sms, ext: new { handled = true });
			// The agent's reply goes out by SMS with tags removed, from TargetPhoneNumber to the
			// Email value.
			agent.Pub(sms, new { message = "<i>yes</i>" });
			Assert.Contains("SMS from=+1555 to=+1666: yes", Outbox(program));
			// The agent leaving ends the SMS chat, so activeChats is empty again.
			agent.Unsub(sms);
			Assert.Empty(agent.Sub("/waitingroom/activeChats")["ext"]["activeChats"]);
		}

		// Sends a STUN message (zero transaction id) with these attributes and, given a key, MESSAGE-INTEGRITY.
		static void Stun(UdpClient udp, int type, byte[] key, params (int type, byte[] value)[] attributes)
		{
			// Each attribute is a 2-byte type, a 2-byte length, the value and zero padding to a
			// multiple of 4; a 5-byte value gets (4 - 5 % 4) % 4 = 3 pad bytes. Types and lengths
			// fit in one byte here.
			var body = attributes.SelectMany(a => new byte[] { 0, (byte)a.type, 0, (byte)a.value.Length }.Concat(a.value).Concat(new byte[(4 - a.value.Length % 4) % 4])).ToArray();
			// The 20-byte header holds the type, the length (the body plus 24 bytes when a key
			// adds integrity), the magic cookie and a 12-byte zero transaction id.
			var m = new byte[] { 0, (byte)type, 0, (byte)(body.Length + (key == null ? 0 : 24)), 0x21, 0x12, 0xA4, 0x42 }.Concat(new byte[12]).Concat(body).ToArray();
			if (key != null)
				m = m.Concat(new byte[] { 0, 8, 0, 20 }).Concat(new HMACSHA1(key).ComputeHash(m)).ToArray();
			udp.Send(m, m.Length);
		}

		static byte[] Receive(UdpClient udp, out IPEndPoint from)
		{
			// Any endpoint will do, since Receive overwrites it with the sender.
			from = new IPEndPoint(0, 0);
			return udp.Receive(ref from);
		}

		static byte[] Attribute(byte[] m, int type)
		{
			// Attributes start after the 20-byte header, and each step skips 4 plus the length
			// rounded up to 4: a length of 5 advances 4 + 8 = 12. Only the low byte of type and
			// length is read.
			for (var i = 20; i < m.Length; i += 4 + (m[i + 3] + 3) / 4 * 4)
				if (m[i + 1] == type)
					return m.Skip(i + 4).Take(m[i + 3]).ToArray();
			return null;
		}

		[Fact]
		public void StunTurn()
		{
			using (var udp = new UdpClient("127.0.0.1", program.StunPort))
			using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				// The 5 s timeouts make a missing reply throw instead of hanging.
				udp.Client.ReceiveTimeout = peer.Client.ReceiveTimeout = 5000;
				Stun(udp, 1, null);
				var reply = Receive(udp, out var from);
				// A Binding request gets 0x0101. Bytes 26-27 hold the port of the first attribute,
				// which XORed with 0x2112 must equal the client's port.
				Assert.Equal(new[] { 0x0101, ((IPEndPoint)udp.Client.LocalEndPoint).Port }, new[] { reply[0] << 8 | reply[1], (reply[26] << 8 | reply[27]) ^ 0x2112 });
				Stun(udp, 3, null);
				reply = Receive(udp, out from);
				// An Allocate without credentials fails, and the error code is class times 100
				// plus number, 401 here.
				Assert.Equal(new[] { 0x0113, 401 }, new[] { reply[0] << 8 | reply[1], reply[26] * 100 + reply[27] });
				var realm = Attribute(reply, 0x14);
				var asked = new[] { (6, Encoding.UTF8.GetBytes("carol")), (0x14, realm), (0x15, Attribute(reply, 0x15)) };
				// The long-term credential key is MD5 of "username:realm:password", with carol:pw
				// set in the fixture's relay credentials.
				byte[] Key(string password) => MD5.Create().ComputeHash(Encoding.UTF8.GetBytes("carol:" + Encoding.UTF8.GetString(realm) + ":" + password));
				Stun(udp, 3, Key("bad"), asked);
				// A wrong password gets an error response again (low type byte 0x13).
				Assert.Equal(0x13, Receive(udp, out from)[1]);
				Stun(udp, 3, Key("pw"), asked);
				// The relayed address of the successful allocation, its port XORed with 0x2112.
				var relayed = Attribute(Receive(udp, out from), 0x16);
				// Through a permission and a Send indication to a plain UDP peer, which answers the relayed address: back as a Data indication.
				var port = ((IPEndPoint)peer.Client.LocalEndPoint).Port ^ 0x2112;
				var address = (0x12, new byte[] { 0, 1, (byte)(port >> 8), (byte)port, 127 ^ 0x21, 0x12, 0xA4, 1 ^ 0x42 });
				// Creates a permission for that peer; success comes back as 0x0108.
				Stun(udp, 8, Key("pw"), asked.Append(address).ToArray());
				Assert.Equal(0x0108, (reply = Receive(udp, out from))[0] << 8 | reply[1]);
				// A Send indication needs no integrity, and its data attribute (0x13) is delivered
				// to the peer.
				Stun(udp, 0x16, null, address, (0x13, Encoding.UTF8.GetBytes("ping")));
				Assert.Equal("ping", Encoding.UTF8.GetString(Receive(peer, out from)));
				// The peer sees the datagram come from the relayed port.
				Assert.Equal((relayed[2] << 8 | relayed[3]) ^ 0x2112, from.Port);
				peer.Send(Encoding.UTF8.GetBytes("pong"), 4, from);
				reply = Receive(udp, out from);
				// The peer's answer returns through the relay as a Data indication carrying
				// "pong".
				Assert.Equal("0x17 pong", "0x" + reply[1].ToString("x") + " " + Encoding.UTF8.GetString(Attribute(reply, 0x13)));
			}
			var output = new StringBuilder();
			// A second server uses this one's STUN port as its external STUN server, and the
			// result it logs is read from its output.
			var other = ProgramFixture.Start(out _, output, "port", ProgramFixture.FreePort(), "IceLinkServerPort", ProgramFixture.FreePort(), "ExternalSTUNServer", "127.0.0.1:" + program.StunPort);
			other.Kill();
			Assert.Contains("External STUN server check to 127.0.0.1:" + program.StunPort + " succeeded. Public IP address is 127.0.0.1.", output.ToString());
		}

		[Fact]
		public void Https()
		{
			// Relies on the fixture's process-wide callback to accept the test certificate.
			var meta = JObject.Parse(new WebClient().DownloadString("https://127.0.0.1:" + program.SslPort + "/api/v1/meta/entities"));
			Assert.Contains(meta["entities"], t => (string)t["Name"] == "User");
		}

		[Fact]
		public void BackgroundTasks()
		{
			// Calls the server's managers directly in this process instead of over HTTP.
			var user = UserManager.RegisterUser(null, new RegisterModel { Username = Name(), Password = "pw" });
			var ended = SessionManager.CreateSessionForUser(user.Id, DateTime.UtcNow.AddHours(-1)).Id;
			var current = SessionManager.CreateSessionForUser(user.Id).Id;
			InvitationManager.Invite(user.Id, ended, Name(), "guest");
			InvitationManager.Invite(user.Id, current, Name(), "guest");
			// After both cleanups, only the invitation to the still-current session remains.
			SessionManager.ExpireEmptySessions(180, 180);
			SessionManager.DeleteInvalidInvitations();
			using (var db = new LorvirenDb())
				Assert.Equal(new[] { current }, db.Invitations.Where(i => i.InvitedById == user.Id).Select(i => i.SessionId));

			// One start creates a working folder with App_Data; after it stops, its JSON database
			// is seeded with a user marked present.
			var p = ProgramFixture.Start(out var folder, new StringBuilder(), "port", ProgramFixture.FreePort(), "IceLinkServerPort", ProgramFixture.FreePort());
			p.Kill();
			p.WaitForExit();
			var database = Path.Combine(folder, "App_Data", "lorviren.json");
			File.WriteAllText(database, "{\"User\":[{\"Username\":\"on\",\"Presence\":1,\"Id\":1}]}");
			// Restarted in the same folder so the seeded file is the one it reads.
			p = Process.Start(new ProcessStartInfo("mono", "RalreRa.WebAPI.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true });
			try
			{
				// Polls up to 100 times, 100 ms apart, for the server to write Presence back to 0.
				for (var i = 0; i < 100 && !File.ReadAllText(database).Contains("\"Presence\":0"); i++)
					Thread.Sleep(100);
				Assert.Contains("\"Presence\":0", File.ReadAllText(database));
			}
			finally
			{
				p.Kill();
			}
		}
	}
}
