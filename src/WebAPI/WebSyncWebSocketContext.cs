/*
 * Adapts a WebSocket connection's context to WebSync's IWebSyncContext so WebSync code can run
 * over WebSockets. Request values such as headers, query string, user, URI and remote address are
 * forwarded from the wrapped context. ASP.NET-only features such as cache, cookies, session and
 * profile have no WebSocket equivalent, so they return null or empty values.
 */
using SocketHttpListener;
using SocketHttpListener.Net.WebSockets;
using FM.WebSync.Server;
using System.Security.Principal;
using System.Web;
using System.Web.Profile;
using System.Web.Caching;
using System;
using System.Collections.Specialized;
using System.Collections;
using System.Collections.Generic;

namespace RalreRa.WebAPI
{
	class WebSyncWebSocketContext : IWebSyncContext<WebSocketContext>
	{
		/// <summary>
		/// Per-instance store exposed through Items, so values set on one connection's context are
		/// not seen by another.
		/// </summary>
		Dictionary<object, object> _items = new Dictionary<object, object>();

		// --- Constructors
		public WebSyncWebSocketContext(WebSocketContext context)
		{
			Context = context;
		}

		// --- Properties

		public override WebSocketContext Context { get; set; }

		public override string AnonymousID
		{
			get
			{
				return string.Empty;
			}
		}

		public override string ApplicationPath
		{
			get
			{
				return string.Empty;
			}
		}

		public override Cache Cache
		{
			get
			{
				return null;
			}
		}

		public override HttpClientCertificate ClientCertificate
		{
			get
			{
				return null;
			}
		}

		public override HttpCookieCollection Cookies
		{
			get
			{
				return null;
			}
		}

		public override string FilePath
		{
			get
			{
				return string.Empty;
			}
		}

		public override NameValueCollection Headers
		{
			get
			{
				return Context.Headers;
			}
		}

		public override bool IsAuthenticated
		{
			get
			{
				return Context.IsAuthenticated;
			}
		}

		public override bool IsClientConnected
		{
			get
			{
				// Reports connected only while the socket is Open, so Closing or Closed both count
				// as disconnected.
				return Context.WebSocket.ReadyState == WebSocketState.Open;
			}
		}

		public override bool IsDebuggingEnabled
		{
			get
			{
				return false;
			}
		}

		public override bool IsLocal
		{
			get
			{
				return Context.IsLocal;
			}
		}

		public override bool IsSecureConnection
		{
			get
			{
				return Context.IsSecureConnection;
			}
		}

		public override IDictionary Items
		{
			get
			{
				return _items;
			}
		}

		public override WindowsIdentity LogonUserIdentity
		{
			get
			{
				return null;
			}
		}

		public override string Path
		{
			get
			{
				// Path and PathInfo both return path plus query string; "/ws?x=1" gives "/ws?x=1"
				// for each.
				return Context.RequestUri.PathAndQuery;
			}
		}

		public override string PathInfo
		{
			get
			{
				return Context.RequestUri.PathAndQuery;
			}
		}

		public override ProfileBase Profile
		{
			get
			{
				return null;
			}
		}

		public override NameValueCollection QueryString
		{
			get
			{
				return Context.QueryString;
			}
		}

		public override string RawUrl
		{
			get
			{
				return Context.RequestUri.OriginalString;
			}
		}

		public override Uri RequestUri
		{
			get
			{
				return Context.RequestUri;
			}
		}

		public override NameValueCollection ServerVariables
		{
			get
			{
				// A new empty collection is built on each read, so values written to it are not
				// kept.
				return new NameValueCollection();
			}
		}

		public override HttpSessionStateBase Session
		{
			get
			{
				return null;
			}
		}

		public override DateTime Timestamp
		{
			get
			{
				// Gives the time of reading, not the time the request arrived.
				return DateTime.Now;
			}
		}

		public override Uri UrlReferrer
		{
			get
			{
				return null;
			}
		}

		public override System.Security.Principal.IPrincipal User
		{
			get
			{
				return Context.User;
			}
		}

		public override string UserAgent
		{
			get
			{
				return null;
			}
		}

		public override string UserHostAddress
		{
			get
			{
				// Gives only the remote IP, without the port.
				return Context.UserEndPoint.Address.ToString();
			}
		}

		public override string UserHostName
		{
			get
			{
				return string.Empty;
			}
		}

		public override string[] UserLanguages
		{
			get
			{
				return new string[0];
			}
		}
	}
}
