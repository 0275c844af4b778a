using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RalreRa.Tests
{
	[Collection("program")]
	public class RestTests
	{
		readonly ProgramFixture program;

		public RestTests(ProgramFixture program)
		{
			this.program = program;
		}

		static (HttpStatusCode status, JToken json) S(HttpClient c, string method, string path, object body = null) => ProgramFixture.Send(c, method, "/api" + path, body ?? (method == "POST" ? "" : null));

		static string Name() => ProgramFixture.NewName();

		static string Q(string json) => Uri.EscapeDataString(json.Replace('\'', '"'));

		(HttpClient c, JToken user) SignUp()
		{
			var c = program.Client();
			var name = Name();
			S(c, "POST", "/v1/createaccount", new { Username = name, Password = "pw" });
			return (c, S(c, "POST", "/v1/authenticate", new { Username = name, Password = "pw" }).json);
		}

		string Code(string to, string subject) => ProgramFixture.MailedCode(Path.Combine(program.Folder, "App_Data"), to, subject);

		[Fact]
		public void AccountsAndPasswordReset()
		{
			var c = program.Client();
			var name = Name();
			var user = S(c, "POST", "/v1/createaccount", new { Username = name, Password = "pw", DisplayName = "Ann", CompanyId = 1 }).json;
			Assert.Equal("Ann", (string)user["DisplayName"]);
			Assert.NotEqual(1, (int)user["CompanyId"]);
			Assert.Equal(HttpStatusCode.Forbidden, S(c, "POST", "/v1/authenticate", new { Username = name, Password = "bad" }).status);
			Assert.Equal(user["Id"], S(c, "POST", "/v1/authenticate", new { Username = name, Password = "pw" }).json["Id"]);
			Assert.Equal(name, (string)S(c, "GET", "/v1/authenticate").json["Username"]);
			S(c, "POST", "/v1/logout");
			Assert.Equal("Not authenticated.", (string)S(c, "GET", "/v1/authenticate").json);

			Assert.True((bool)S(c, "POST", "/v1/resetpassword", new { Username = name }).json);
			var code = Code(name, "Password reset");
			Assert.Equal(name, (string)S(c, "POST", "/v1/parseresetcode/" + code).json["Username"]);
			Assert.Equal(name, (string)S(c, "POST", "/v1/changepassword", new { Username = name, Password = "new", Code = code }).json["Username"]);
			Assert.Equal(name, (string)S(c, "GET", "/v1/authenticate").json["Username"]);
			Assert.Equal(HttpStatusCode.Forbidden, S(c, "POST", "/v1/authenticate", new { Username = name, Password = "pw" }).status);
		}

		[Fact]
		public void SessionsInvitationsClaimsAndBuddies()
		{
			var (ann, me) = SignUp();
			string bob = Name(), carl = Name(), dan = Name();
			var id = S(ann, "POST", "/v1/collage/sessions").json["Id"];
			Assert.Equal(bob, (string)S(ann, "POST", "/v1/collage/invitations", new { SessionId = id, Email = bob, DisplayName = "Bob" }).json["Email"]);
			Assert.Equal("Carl", (string)S(ann, "POST", $"/v1/collage/sessions/{id}/invitation", new { Username = carl, DisplayName = "Carl" }).json["DisplayName"]);
			var sid = S(ann, "POST", "/v1/collage/sessions/schedule", new { StartTime = "2030-01-01T10:00:00Z", Invitations = new[] { new { Email = bob }, new { Email = dan }, new { Email = dan } } }).json["Id"];
			var invited = S(ann, "GET", "/v2/invitations?filter=" + Q($"[{{'property':'SessionId','value':{sid}}}]")).json.Select(i => (string)i["Email"]);
			Assert.Equal(new[] { bob, dan, (string)me["Username"] }.OrderBy(e => e), invited.OrderBy(e => e));
			Assert.Equal(new[] { id, sid }, S(ann, "GET", "/v1/collage/sessions").json.Select(s => s["Id"]));
			Assert.Equal(new DateTime(2030, 1, 1, 10, 0, 0), (DateTime)S(ann, "GET", $"/v1/collage/sessions/{sid}").json["StartTime"]);

			var code = Code(bob, "Invitation");
			var b = program.Client();
			Assert.True((bool)S(b, "POST", "/v1/parseclaimcode/" + code).json["Temporary"]);
			Assert.False((bool)S(b, "POST", "/v1/claimaccount", new { Username = bob, Password = "b", Code = code }).json["Temporary"]);
			Assert.Equal(bob, (string)S(b, "GET", "/v1/authenticate").json["Username"]);
			S(b, "POST", "/v1/resetpassword", new { Username = carl });
			Assert.Contains("temporary user", (string)S(b, "POST", "/v1/parseresetcode/" + Code(carl, "Password reset")).json);

			var hello = ProgramFixture.Send(b, "POST", "/websync", new[] { new { channel = "/meta/handshake" } }).json[0];
			ProgramFixture.Send(b, "POST", "/websync", new[] { new { channel = "/meta/subscribe", clientId = hello["clientId"], subscription = $"/{me["CompanyId"]}/presence" } });
			var buddies = S(ann, "GET", "/v1/buddies").json.ToDictionary(u => (string)u["Username"], u => (int)u["Presence"]);
			Assert.Equal(new[] { 1, 0, 0 }, new[] { bob, carl, dan }.Select(n => buddies[n]));
			Assert.Equal(3, buddies.Count);
			var carlId = S(ann, "GET", "/v2/users?filter=" + Q($"[{{'property':'Username','value':'{carl}'}}]")).json[0]["Id"];
			Assert.Equal(carl, (string)S(ann, "GET", $"/v1/buddies/{carlId}").json["Username"]);
		}

		[Fact]
		public void ContactsDevicesLocationsLicenses()
		{
			var (c, me) = SignUp();
			var id = S(c, "POST", "/v1/collage/contacts", new { Name = "Dan", Email = "d@x", Type = "Business" }).json["Id"];
			Assert.Equal(me["Id"], S(c, "GET", "/v1/collage/contacts").json.Single()["UserId"]);
			Assert.Equal(1, (int)S(c, "GET", $"/v1/collage/contacts/{id}").json["Type"]);
			Assert.Equal("Dan2", (string)S(c, "POST", $"/v1/collage/contacts/{id}", new { Name = "Dan2" }).json["Name"]);
			Assert.Equal(HttpStatusCode.Forbidden, S(SignUp().c, "GET", $"/v1/collage/contacts/{id}").status);
			Assert.Equal(HttpStatusCode.Forbidden, S(program.Client(), "GET", "/v1/collage/contacts").status);

			var apn = new string('a', 64);
			foreach (var (token, old, net) in new[] { ("g1", "", "GCM"), (apn, "", "APN"), ("none", "", "NONE"), ("g2", "g1", "GCM") })
				Assert.Equal(net, (string)S(c, "POST", "/v1/devices", new { NotificationToken = token, OldNotificationToken = old, UniqueId = token }).json["NotificationNetwork"]);
			var mine = "?filter=" + Q($"[{{'property':'UserId','value':{me["Id"]}}}]");
			Assert.Equal(new[] { apn, "none", "g2" }, S(c, "GET", "/v2/devices" + mine).json.Select(d => (string)d["NotificationToken"]));

			S(c, "POST", "/v1/locations", new { Latitude = 1.5, Longitude = 2.5, UserId = 999 });
			Assert.Equal(2.5, (double)S(c, "GET", "/v2/locations" + mine).json.Single()["Longitude"]);

			var lid = S(c, "POST", "/v1/licenses", new { CompanyId = me["CompanyId"], ProductId = 1, Seats = 5 }).json["Id"];
			Assert.Contains(S(c, "GET", "/v1/licenses").json, l => l["Id"].Equals(lid));
			Assert.Equal(5, (int)S(c, "GET", $"/v1/licenses/{lid}").json["Seats"]);
			Assert.Equal(9, (int)S(c, "PUT", $"/v1/licenses/{lid}", new { ProductId = 1, Seats = 9 }).json["Seats"]);
		}

		[Fact]
		public void InternalChatMessagesInvitationsAndFiles()
		{
			var (a, ua) = SignUp();
			var (z, uz) = SignUp();
			var chat = (int)S(a, "POST", "/v2/internalchats", new { User1 = ua["Id"], User2 = 0 }).json["Id"];
			S(a, "POST", "/v2/internalchatmessages", new { InternalChatId = chat, UserId = ua["Id"], Message = "hi" });
			var path = $"/v1/internalchat/{chat}/messages";
			Assert.Equal(HttpStatusCode.Forbidden, S(z, "GET", path).status);
			Assert.Equal(uz["Id"], S(a, "POST", "/v1/internalchatinvitations", new { InternalChatId = chat, UserId = uz["Id"] }).json["UserId"]);
			Assert.Equal("hi", (string)S(z, "GET", path).json.Single()["Message"]);
			Assert.Equal("hi", (string)S(a, "POST", path).json.Single()["Message"]);
			S(a, "DELETE", path);
			Assert.Empty(S(a, "GET", path).json);

			var folder = Directory.CreateDirectory(Path.Combine(program.Folder, "App_Data", "internalchatfiles", chat.ToString())).FullName;
			var png = File.ReadAllBytes(Path.Combine(program.Folder, "images", "pdf.png"));
			File.WriteAllBytes(Path.Combine(folder, "a.png"), png);
			File.WriteAllText(Path.Combine(folder, "b.pdf"), "%PDF");
			var file = S(a, "POST", "/v2/internalchatfiles", new { InternalChatId = chat, Filename = "a.png" }).json;
			var pdf = S(a, "POST", "/v2/internalchatfiles", new { InternalChatId = chat, Filename = "b.pdf" }).json["Id"];
			Assert.Equal(new[] { "a.png", "b.pdf" }, S(a, "GET", $"/v1/internalchat/{chat}/files").json.Select(f => (string)f["Filename"]));
			Assert.Equal(2, S(a, "POST", $"/v1/internalchat/{chat}/files").json.Count());
			var o = SignUp().c;
			Assert.Equal(HttpStatusCode.Forbidden, S(o, "GET", $"/v1/internalchat/{chat}/files").status);

			HttpResponseMessage Get(HttpClient c, string p) => c.GetAsync("/api/v1/internalchatfiles/" + p).Result;
			byte[] Bytes(HttpResponseMessage r) => r.Content.ReadAsByteArrayAsync().Result;
			Size Size(HttpResponseMessage r) => Image.FromStream(new MemoryStream(Bytes(r))).Size;
			var byId = Get(a, file["Id"].ToString());
			Assert.Equal(new object[] { "image/png", png }, new object[] { byId.Content.Headers.ContentType.MediaType, Bytes(byId) });
			Assert.Equal(HttpStatusCode.Forbidden, Get(o, file["Id"].ToString()).StatusCode);
			Assert.Equal(png, Bytes(Get(program.Client(), (string)file["Token"])));
			var h = Get(a, file["Id"] + "?download=true").Content.Headers;
			Assert.Equal(new[] { "attachment", "\"a.png\"", "application/octet-stream" }, new[] { h.ContentDisposition.DispositionType, h.ContentDisposition.FileName, h.ContentType.MediaType });
			Assert.Equal(new Size(20, 10), Size(Get(a, file["Id"] + "?w=20&h=10")));
			Assert.True(System.Threading.Tasks.Task.WhenAll(Enumerable.Range(0, 8).Select(i => a.GetAsync("/api/v1/internalchatfiles/" + file["Id"] + "?w=2&h=1"))).Result.All(r => r.IsSuccessStatusCode));
			Assert.Equal(new Size(16, 12), Size(Get(a, pdf + "?w=16&h=12")));
			Assert.Equal(HttpStatusCode.Forbidden, o.DeleteAsync("/api/v1/internalchatfiles/" + pdf).Result.StatusCode);
			Assert.Equal(HttpStatusCode.OK, a.DeleteAsync("/api/v1/internalchatfiles/" + pdf).Result.StatusCode);
			Assert.False(File.Exists(Path.Combine(folder, "b.pdf")));
			Assert.Equal("Invalid file specified.", (string)S(a, "GET", "/v1/internalchatfiles/" + pdf).json);
		}

		[Fact]
		public void GenericV2AndMeta()
		{
			var (c, me) = SignUp();
			var tag = Guid.NewGuid().ToString("N");
			var ids = new[] { "b", "c", "a" }.Select(n => S(c, "POST", "/v2/contacts", new { Name = tag + n, Email = n, Phone = "1" }).json["Id"]).ToList();
			var r = c.GetAsync("/api/v2/contacts?start=1&limit=1&filter=" + Q($"[{{'property':'name','value':'{tag}','operator':'like'}}]") + "&sort=" + Q("[{'property':'Name','direction':'DESC'}]")).Result;
			Assert.Equal("items 1-1/3", r.Content.Headers.GetValues("Content-Range").Single());
			Assert.Equal(tag + "b", (string)JArray.Parse(r.Content.ReadAsStringAsync().Result).Single()["Name"]);

			var sid = S(c, "POST", "/v1/collage/sessions").json["Id"];
			var list = S(c, "GET", "/v2/sessions?expand=user&include=User,StartTime&filter=" + Q($"[{{'property':'Id','value':{sid}}}]")).json.Single();
			Assert.Equal(new[] { "User", "StartTime" }, ((JObject)list).Properties().Select(p => p.Name));
			Assert.Equal(me["Username"], list["User"]["Username"]);
			Assert.Equal(JTokenType.Null, S(c, "GET", $"/v2/sessions/{sid}").json["User"].Type);

			var row = S(c, "PUT", $"/v2/contacts/{ids[1]}", new { Phone = "2", Id = 999 }).json;
			Assert.Equal(new object[] { ids[1], tag + "c", "2" }, new object[] { row["Id"], (string)row["Name"], (string)row["Phone"] });
			Assert.Equal(tag + "a", (string)S(c, "DELETE", $"/v2/contacts/{ids[2]}").json["Name"]);
			Assert.Equal("The Contact could not be found.", (string)S(c, "GET", $"/v2/contacts/{ids[2]}").json["Message"]);
			var unknown = S(c, "GET", "/v2/nothings");
			Assert.Equal((HttpStatusCode.BadRequest, "The model 'Nothing' could not be found."), (unknown.status, (string)unknown.json["Message"]));
			Assert.DoesNotContain(" at ", unknown.json.ToString());

			var meta = S(c, "GET", "/v1/meta/entities").json;
			Assert.Equal("String", (string)meta.SelectToken("entities[?(@.Name=='User')].Properties[?(@.Name=='Username')].Type"));
			Assert.Equal(1, (int)meta.SelectToken("enums[?(@.Name=='ContactType')].Values[?(@.Name=='Business')].Value"));
			Assert.DoesNotContain("PasswordHash", meta.ToString());
		}
	}
}
