// Stand-in for Frozen Mountain's WebSync server (FM.WebSync, FM.WebSync.Server), which no registry
// serves: a Bayeux-like JSON publish/subscribe server over HTTP long polling and WebSocket, with
// [WebSyncEvent] handlers found by reflection in the loaded assemblies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Profile;
using FM.Server;
using FM.Server.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FM.WebSync
{
	/// <summary>
	/// Runs an in-process publish/subscribe server over JSON messages. RequestHandler parses one
	/// message or an array, either from an HTTP body or from a WebSocket State, and Handle
	/// dispatches each one by channel: a handshake creates a client; subscribe, unsubscribe, bind
	/// and unbind change that client; any other channel is published or answered as a service.
	/// Raise runs the public static [WebSyncEvent] methods, found once by reflection, whose event
	/// flags and channel filter match, and a Before* handler can cancel the operation. Publish
	/// hands each subscriber the message through its WebSocket callback, or queues it for a waiting
	/// /meta/connect to collect. Client state lives in WebSyncServer.Clients and is changed under a
	/// lock on that dictionary, and a timer drops clients that have been quiet for over 60 s.
	/// </summary>
	public class Message
	{
		internal readonly JObject Json;

		internal Message(JObject json)
		{
			Json = json;
		}

		public static string ToJsonMultiple(Message[] messages)
		{
			return "[" + string.Join(",", messages.Select(m => m.Json.ToString(Formatting.None))) + "]";
		}
	}

	public class Publication
	{
		public string Channel { get; set; }
		public string DataJson { get; set; }
	}

	public class Record
	{
		public Record(string key, string valueJson, bool @private)
		{
			Key = key;
			ValueJson = valueJson;
			Private = @private;
		}

		public string Key { get; }
		public string ValueJson { get; }
		public bool Private { get; }
	}
}

namespace FM.WebSync.Server
{
	[Flags]
	public enum EventType
	{
		BeforeConnect = 1, AfterConnect = 2, BeforeDisconnect = 4, AfterDisconnect = 8,
		BeforeBind = 16, AfterBind = 32, BeforeUnbind = 64, AfterUnbind = 128,
		BeforeSubscribe = 256, AfterSubscribe = 512, BeforeUnsubscribe = 1024, AfterUnsubscribe = 2048,
		BeforePublish = 4096, AfterPublish = 8192, BeforeService = 16384, AfterService = 32768,
		BeforeNotify = 65536, BeforeRequest = 131072
	}

	public enum FilterType { Template, Regex }

	public enum EventSource { Client, Server }

	public class Config
	{
		public static readonly Config Current = new Config();
		public BaseServerConfig Server { get; } = new BaseServerConfig();
	}

	public class WebSyncEventAttribute : Attribute
	{
		internal readonly EventType Type;
		internal readonly Regex Filter;

		// Template: "{name}" takes one segment, the whole channel must match; Regex: matches anywhere.
		public WebSyncEventAttribute(EventType type, string channelFilter = null, FilterType filterType = FilterType.Template)
		{
			Type = type;
			if (channelFilter != null)
			{
				Filter = new Regex(filterType == FilterType.Regex ? channelFilter : "^" + Regex.Replace(Regex.Escape(channelFilter), @"\\\{(\w+)}", "(?<$1>[^/]+)") + "$");
			}
		}
	}

	public class WebSyncSecurityAttribute : Attribute
	{
		internal readonly bool Secure;

		public WebSyncSecurityAttribute(bool secure)
		{
			Secure = secure;
		}
	}

	public class State
	{
		public WebSyncContext Context { get; set; }
		public NameValueCollection RequestHeaders { get; set; }
		public SessionAccessLevel SessionAccessLevel { get; set; }
		public string DomainKey { get; set; }
		public string DomainName { get; set; }
		public string RequestJson { get; set; }
		public byte[] RequestBytes { get; set; }
	}

	public abstract class IWebSyncContext
	{
		public abstract string AnonymousID { get; }
		public abstract string ApplicationPath { get; }
		public abstract Cache Cache { get; }
		public abstract HttpClientCertificate ClientCertificate { get; }
		public abstract HttpCookieCollection Cookies { get; }
		public abstract string FilePath { get; }
		public abstract NameValueCollection Headers { get; }
		public abstract bool IsAuthenticated { get; }
		public abstract bool IsClientConnected { get; }
		public abstract bool IsDebuggingEnabled { get; }
		public abstract bool IsLocal { get; }
		public abstract bool IsSecureConnection { get; }
		public abstract IDictionary Items { get; }
		public abstract WindowsIdentity LogonUserIdentity { get; }
		public abstract string Path { get; }
		public abstract string PathInfo { get; }
		public abstract ProfileBase Profile { get; }
		public abstract NameValueCollection QueryString { get; }
		public abstract string RawUrl { get; }
		public abstract Uri RequestUri { get; }
		public abstract NameValueCollection ServerVariables { get; }
		public abstract HttpSessionStateBase Session { get; }
		public abstract DateTime Timestamp { get; }
		public abstract Uri UrlReferrer { get; }
		public abstract IPrincipal User { get; }
		public abstract string UserAgent { get; }
		public abstract string UserHostAddress { get; }
		public abstract string UserHostName { get; }
		public abstract string[] UserLanguages { get; }
	}

	public abstract class IWebSyncContext<T> : IWebSyncContext
	{
		public abstract T Context { get; set; }
	}

	public class WebSyncContext
	{
		readonly HttpContextBase http;
		readonly IWebSyncContext socket;

		public WebSyncContext(HttpContextBase context)
		{
			http = context;
		}

		public WebSyncContext(IWebSyncContext context)
		{
			socket = context;
		}

		public bool IsAuthenticated => http != null ? http.Request.IsAuthenticated : socket.IsAuthenticated;
		public IPrincipal User => http != null ? http.User : socket.User;
		public NameValueCollection Headers => http != null ? http.Request.Headers : socket.Headers;
		public string UserHostAddress => http != null ? http.Request.UserHostAddress : socket.UserHostAddress;
		public Uri UrlReferrer => http != null ? http.Request.UrlReferrer : socket.UrlReferrer;
		internal bool IsClientConnected => socket != null && socket.IsClientConnected;

		public string GetDomainKey(NameValueCollection headers) => "";
		public string GetDomainName(NameValueCollection headers) => headers?["Host"];
	}

	public class ChannelMatch
	{
		readonly Match match;

		internal ChannelMatch(Match match)
		{
			this.match = match;
		}

		public string GetParameter(string name) => match != null && match.Groups[name].Success ? match.Groups[name].Value : null;
		public T GetParameter<T>(string name) => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(GetParameter(name));
	}

	public class WebSyncEventArgs : EventArgs
	{
		internal State State;
		internal JObject Ext;
		internal readonly JObject ReplyExt = new JObject();
		internal string Error;
		internal bool Before;

		public WebSyncContext Context => State?.Context;
		public ClientReference Client { get; internal set; }
		public Guid? ClientId => Client?.Id;
		public EventSource Source { get; internal set; }
		public ChannelMatch Match { get; internal set; }
		public string MetaJson { get; internal set; }
		public Publication PublishInfo { get; internal set; }
		public Publication ServiceInfo { get; internal set; }
		public Publication SubscribeInfo { get; internal set; }
		public Publication UnsubscribeInfo { get; internal set; }

		public void Cancel(string reason)
		{
			if (Before)
			{
				Error = reason ?? "Canceled.";
			}
		}

		public string GetExtensionValueJson(string name) => Ext?[name]?.ToString(Formatting.None);
		public void SetExtensionValueJson(string name, string valueJson) => ReplyExt[name] = JToken.Parse(valueJson);
	}

	public class ClientReference
	{
		public Guid Id { get; } = Guid.NewGuid();
		public Bindings Bindings { get; } = new Bindings();

		public void Bind(Record record)
		{
			lock (WebSyncServer.Clients)
			{
				Bindings.Records[record.Key] = record;
			}
		}
	}

	public class Bindings
	{
		internal readonly Dictionary<string, Record> Records = new Dictionary<string, Record>();

		public Record GetRecord(string key)
		{
			lock (WebSyncServer.Clients)
			{
				return Records.TryGetValue(key, out var record) ? record : null;
			}
		}

		public string GetValueJson(string key) => GetRecord(key)?.ValueJson;
	}

	class WebSyncClient : ClientReference
	{
		public readonly HashSet<string> Subscriptions = new HashSet<string>();
		public readonly List<JObject> Pending = new List<JObject>();
		public readonly ManualResetEvent Signal = new ManualResetEvent(false);
		public DateTime LastSeen = DateTime.UtcNow;
		public Action<Message[], Message[]> Callback;
		public State State;
		public int Waiting;
	}

	public static class WebSyncServer
	{
		// Guards every client, its subscriptions, bindings and pending messages.
		internal static readonly Dictionary<Guid, WebSyncClient> Clients = new Dictionary<Guid, WebSyncClient>();
		static readonly Timer sweeper = new Timer(Sweep, null, 5000, 5000);
		static readonly Lazy<List<(EventType Type, Regex Filter, bool Secure, Action<object, WebSyncEventArgs> Run)>> handlers = new Lazy<List<(EventType, Regex, bool, Action<object, WebSyncEventArgs>)>>(Scan);

		public static void Publish(string channel, string dataJson)
		{
			Publish(new Publication { Channel = channel, DataJson = dataJson }, null);
		}

		public static void Publish(Publication publication, Guid? clientId)
		{
			Publish(new WebSyncEventArgs { Source = EventSource.Server, PublishInfo = publication }, clientId);
		}

		public static ClientReference[] GetSubscribedClients(string channel)
		{
			lock (Clients)
			{
				return Clients.Values.Where(c => c.Subscriptions.Contains(channel)).ToArray<ClientReference>();
			}
		}

		public static int GetSubscribedClientCount(string channel) => GetSubscribedClients(channel).Length;

		static List<(EventType, Regex, bool, Action<object, WebSyncEventArgs>)> Scan()
		{
			var list = new List<(EventType, Regex, bool, Action<object, WebSyncEventArgs>)>();
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				try
				{
					list.AddRange(from method in assembly.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
						let a = method.GetCustomAttribute<WebSyncEventAttribute>()
						let run = a == null ? null : (Action<object, WebSyncEventArgs>)Delegate.CreateDelegate(typeof(Action<object, WebSyncEventArgs>), method, false)
						where run != null
						let security = method.GetCustomAttribute<WebSyncSecurityAttribute>() ?? method.DeclaringType.GetCustomAttribute<WebSyncSecurityAttribute>()
						select (a.Type, a.Filter, security != null && security.Secure, run));
				}
				catch (Exception)
				{
				}
			}
			return list;
		}

		// Runs the handlers of one event; false when a Before* handler refused the operation.
		internal static bool Raise(EventType type, string channel, WebSyncEventArgs e)
		{
			e.Before = type.ToString().StartsWith("Before");
			foreach (var h in handlers.Value)
			{
				var match = h.Filter?.Match(channel ?? "");
				if ((h.Type & type) == 0 || match?.Success == false)
				{
					continue;
				}
				if (h.Secure && e.State?.SessionAccessLevel == SessionAccessLevel.Unauthorized)
				{
					e.Cancel("Unauthorized.");
				}
				else
				{
					e.Match = new ChannelMatch(match);
					try
					{
						h.Run(null, e);
					}
					catch (Exception ex)
					{
						Log.Error("WebSync handler " + h.Run.Method.Name + " failed.", ex);
						e.Cancel(ex.Message);
					}
				}
				if (e.Error != null)
				{
					return false;
				}
			}
			return true;
		}

		internal static void Publish(WebSyncEventArgs e, Guid? except)
		{
			if (!Raise(EventType.BeforePublish, e.PublishInfo.Channel, e))
			{
				return;
			}
			var channel = e.PublishInfo.Channel;
			var message = new JObject { ["channel"] = channel, ["data"] = Parse(e.PublishInfo.DataJson) };
			foreach (WebSyncClient client in GetSubscribedClients(channel))
			{
				if (client.Id == except)
				{
					continue;
				}
				Action<Message[], Message[]> callback;
				lock (Clients)
				{
					callback = client.Callback;
					if (callback == null)
					{
						client.Pending.Add(message);
						client.Signal.Set();
					}
				}
				callback?.Invoke(new Message[0], new[] { new Message(message) });
			}
			Raise(EventType.AfterPublish, channel, e);
		}

		// Disconnects a client: AfterUnsubscribe for each of its subscriptions, then AfterDisconnect.
		internal static void Drop(WebSyncClient client, WebSyncEventArgs e)
		{
			string[] channels;
			lock (Clients)
			{
				if (!Clients.Remove(client.Id))
				{
					return;
				}
				channels = client.Subscriptions.ToArray();
				client.Subscriptions.Clear();
				client.Signal.Set();
			}
			foreach (var channel in channels)
			{
				e.UnsubscribeInfo = new Publication { Channel = channel };
				Raise(EventType.AfterUnsubscribe, channel, e);
			}
			Raise(EventType.AfterDisconnect, "/meta/disconnect", e);
		}

		// Drops the clients quiet for over 60 s that hold no long poll and no open WebSocket.
		static void Sweep(object state)
		{
			WebSyncClient[] quiet;
			lock (Clients)
			{
				quiet = Clients.Values.Where(c => c.Waiting == 0 && !(c.Callback != null && c.State.Context?.IsClientConnected == true) && DateTime.UtcNow - c.LastSeen > TimeSpan.FromSeconds(60)).ToArray();
			}
			foreach (var client in quiet)
			{
				Drop(client, new WebSyncEventArgs { State = client.State, Client = client, Source = EventSource.Server });
			}
		}

		internal static JToken Parse(string json) => json == null ? null : JToken.Parse(json);
	}

	public static class RequestHandler
	{
		// WebSocket: replies through the callback, which also receives the client's later messages.
		public static void ProcessState(State state, Action<Message[], Message[]> callback)
		{
			var responses = Process(state, callback, out var requests);
			callback(requests, responses);
		}

		public static IAsyncResult BeginProcessHttpRequest(HttpContextBase context, AsyncCallback callback, object state)
		{
			var task = Task.Factory.StartNew(s =>
			{
				try
				{
					var webSyncContext = new WebSyncContext(context);
					var json = Message.ToJsonMultiple(Process(new State
					{
						Context = webSyncContext,
						RequestHeaders = context.Request.Headers,
						SessionAccessLevel = webSyncContext.IsAuthenticated ? SessionAccessLevel.Authorized : SessionAccessLevel.Unauthorized,
						RequestJson = new StreamReader(context.Request.InputStream).ReadToEnd()
					}, null, out _));
					context.Response.ContentType = "application/json";
					context.Response.Write(json);
				}
				catch (Exception ex)
				{
					Log.Error("WebSync HTTP request failed.", ex);
				}
			}, state, TaskCreationOptions.LongRunning);
			if (callback != null)
			{
				task.ContinueWith(t => callback(t));
			}
			return task;
		}

		public static void EndProcessHttpRequest(IAsyncResult result)
		{
			((Task)result).Wait();
		}

		// Handles each message; a /meta/connect then waits (HTTP: up to 25 s) for the client's messages.
		static Message[] Process(State state, Action<Message[], Message[]> callback, out Message[] requests)
		{
			var token = JToken.Parse(state.RequestJson ?? Encoding.UTF8.GetString(state.RequestBytes));
			var messages = token is JArray array ? array.OfType<JObject>().ToArray() : new[] { (JObject)token };
			requests = messages.Select(m => new Message(m)).ToArray();
			var waiting = new List<WebSyncClient>();
			var replies = messages.Select(m => Handle(m, state, callback, waiting)).ToList();
			foreach (var client in waiting)
			{
				lock (WebSyncServer.Clients)
				{
					if (client.Pending.Count == 0)
					{
						client.Signal.Reset();
					}
					client.Waiting++;
				}
				client.Signal.WaitOne(callback == null ? 25000 : 0);
				lock (WebSyncServer.Clients)
				{
					client.Waiting--;
					client.LastSeen = DateTime.UtcNow;
					replies.AddRange(client.Pending);
					client.Pending.Clear();
				}
			}
			return replies.Select(r => new Message(r)).ToArray();
		}

		static JObject Handle(JObject message, State state, Action<Message[], Message[]> callback, List<WebSyncClient> waiting)
		{
			var channel = (string)message["channel"];
			var reply = new JObject { ["channel"] = channel };
			foreach (var name in new[] { "id", "clientId" })
			{
				if (message[name] != null)
				{
					reply[name] = message[name];
				}
			}
			var e = new WebSyncEventArgs { State = state, Source = EventSource.Client, Ext = message["ext"] as JObject, MetaJson = message["meta"]?.ToString(Formatting.None) };
			WebSyncClient client = null;
			if (channel != "/meta/handshake")
			{
				Guid.TryParse((string)message["clientId"], out var id);
				lock (WebSyncServer.Clients)
				{
					if (WebSyncServer.Clients.TryGetValue(id, out client))
					{
						client.State = state;
						client.Callback = callback;
						client.LastSeen = DateTime.UtcNow;
					}
				}
				e.Client = client;
				e.Error = client == null && channel?.StartsWith("/meta/") != false ? "Invalid client." : null; // a publisher (no client) may publish and call services
			}
			if (e.Error == null && WebSyncServer.Raise(EventType.BeforeRequest, channel, e))
			{
				var subscription = (string)message["subscription"];
				var records = (message["records"] as JArray ?? new JArray()).Select(r => new Record((string)r["key"], r["value"]?.ToString(Formatting.None), (bool?)r["private"] == true)).ToArray();
				switch (channel)
				{
					case "/meta/handshake":
						var created = new WebSyncClient { State = state, Callback = callback };
						Run(EventType.BeforeConnect, channel, e, () =>
						{
							WebSyncServer.Clients[created.Id] = created;
							e.Client = created;
							reply["clientId"] = created.Id.ToString();
						});
						break;
					case "/meta/connect":
						waiting.Add(client);
						break;
					case "/meta/disconnect":
						if (WebSyncServer.Raise(EventType.BeforeDisconnect, channel, e))
						{
							WebSyncServer.Drop(client, e);
						}
						break;
					case "/meta/subscribe":
						reply["subscription"] = subscription;
						e.SubscribeInfo = new Publication { Channel = subscription };
						Run(EventType.BeforeSubscribe, subscription, e, () => client.Subscriptions.Add(subscription));
						break;
					case "/meta/unsubscribe":
						reply["subscription"] = subscription;
						e.UnsubscribeInfo = new Publication { Channel = subscription };
						Run(EventType.BeforeUnsubscribe, subscription, e, () => client.Subscriptions.Remove(subscription));
						break;
					case "/meta/bind":
						Run(EventType.BeforeBind, channel, e, () => Array.ForEach(records, client.Bind));
						break;
					case "/meta/unbind":
						Run(EventType.BeforeUnbind, channel, e, () => Array.ForEach(records, r => client.Bindings.Records.Remove(r.Key)));
						break;
					default:
						var info = new Publication { Channel = channel, DataJson = message["data"]?.ToString(Formatting.None) };
						if ((bool?)message["service"] == true)
						{
							e.ServiceInfo = info;
							Run(EventType.BeforeService, channel, e, () => { });
							reply["data"] = WebSyncServer.Parse(info.DataJson);
						}
						else
						{
							e.PublishInfo = info;
							WebSyncServer.Publish(e, null);
						}
						break;
				}
			}
			reply["successful"] = e.Error == null;
			if (e.Error != null)
			{
				reply["error"] = e.Error;
			}
			if (e.ReplyExt.HasValues)
			{
				reply["ext"] = e.ReplyExt;
			}
			return reply;
		}

		// Before* handlers, then the operation (under the lock), then the matching After* handlers.
		static void Run(EventType before, string channel, WebSyncEventArgs e, Action operation)
		{
			if (WebSyncServer.Raise(before, channel, e))
			{
				lock (WebSyncServer.Clients)
				{
					operation();
				}
				WebSyncServer.Raise((EventType)((int)before * 2), channel, e);
			}
		}
	}
}
