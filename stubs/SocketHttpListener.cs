// Stand-in for SocketHttpListener (+ Patterns.Logging) over websocket-sharp; an https prefix's certificate is {port}.pfx (no password) in <program folder>/certificates.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using SocketHttpListener.Net.WebSockets;
using W = WebSocketSharp.Net;

namespace Patterns.Logging
{
	public interface ILogger
	{
	}

	public class NullLogger : ILogger
	{
	}
}

namespace SocketHttpListener
{
	public enum Opcode { Text = 1, Binary = 2 }

	public enum WebSocketState { Connecting, Open, Closing, Closed }

	public class WebSocketException : Exception
	{
	}

	public class MessageEventArgs : EventArgs
	{
		public Opcode Type { get; internal set; }
		public string Data { get; internal set; }
		public byte[] RawData { get; internal set; }
	}

	public class WebSocket
	{
		readonly WebSocketSharp.WebSocket socket;

		internal WebSocket(WebSocketSharp.WebSocket socket, WebSocketContext context)
		{
			this.socket = socket;
			Context = context;
			socket.OnMessage += (s, e) => OnMessage?.Invoke(this, new MessageEventArgs { Type = e.IsBinary ? Opcode.Binary : Opcode.Text, Data = e.Data, RawData = e.RawData });
		}

		public event EventHandler<MessageEventArgs> OnMessage;
		public WebSocketContext Context { get; }
		public WebSocketState ReadyState => (WebSocketState)(int)socket.ReadyState;

		public void ConnectAsServer() => socket.Accept();
		public void SendAsync(string data, Action<bool> completed) => socket.SendAsync(data, completed);
	}
}

namespace SocketHttpListener.Net.WebSockets
{
	public class WebSocketContext
	{
		readonly W.HttpListenerContext context;

		internal WebSocketContext(W.HttpListenerContext context, string protocol)
		{
			this.context = context;
			if (IsWebSocketRequest)
			{
				WebSocket = new WebSocket(context.AcceptWebSocket(protocol).WebSocket, this);
			}
		}

		public bool IsWebSocketRequest => context.Request.IsWebSocketRequest;
		public WebSocket WebSocket { get; }
		public NameValueCollection Headers => context.Request.Headers;
		public bool IsAuthenticated => context.Request.IsAuthenticated;
		public bool IsLocal => context.Request.IsLocal;
		public bool IsSecureConnection => context.Request.IsSecureConnection;
		public Uri RequestUri => context.Request.Url;
		public NameValueCollection QueryString => HttpUtility.ParseQueryString(RequestUri.Query);
		public IPrincipal User => context.User;
		public IPEndPoint UserEndPoint => context.Request.RemoteEndPoint;
	}
}

namespace SocketHttpListener.Net
{
	public class HttpListener
	{
		public static readonly string CertificateFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certificates");

		readonly W.HttpListener listener = new W.HttpListener();

		public HttpListener(Patterns.Logging.ILogger logger, string certificateLocation)
		{
		}

		public Action<HttpListenerContext> OnContext { get; set; }
		public ICollection<string> Prefixes => listener.Prefixes;

		public void Start()
		{
			foreach (var prefix in listener.Prefixes.Where(p => p.StartsWith("https", StringComparison.OrdinalIgnoreCase)))
			{
				var file = Path.Combine(CertificateFolder, new Uri(prefix.Replace('*', 'x').Replace('+', 'x')).Port + ".pfx");
				if (File.Exists(file))
				{
					listener.SslConfiguration.ServerCertificate = new X509Certificate2(file);
				}
			}
			listener.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
			listener.Start();
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					try
					{
						var context = new HttpListenerContext(listener.GetContext());
						ThreadPool.QueueUserWorkItem(_ => OnContext?.Invoke(context));
					}
					catch
					{
					}
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop() => listener.Stop();
	}

	public class HttpListenerContext
	{
		readonly W.HttpListenerContext context;

		internal HttpListenerContext(W.HttpListenerContext context)
		{
			this.context = context;
			Request = new HttpListenerRequest(context.Request);
			Response = new HttpListenerResponse(context.Response);
		}

		public HttpListenerRequest Request { get; }
		public HttpListenerResponse Response { get; }

		public WebSocketContext AcceptWebSocket(string protocol) => new WebSocketContext(context, protocol);
	}

	public class HttpListenerRequest
	{
		readonly W.HttpListenerRequest request;

		internal HttpListenerRequest(W.HttpListenerRequest request)
		{
			this.request = request;
		}

		public string[] AcceptTypes => request.AcceptTypes;
		public Encoding ContentEncoding => request.ContentEncoding;
		public long ContentLength64 => request.ContentLength64;
		public string ContentType => request.ContentType;
		public CookieCollection Cookies => new CookieCollection(request.Cookies);
		public NameValueCollection Headers => request.Headers;
		public string HttpMethod => request.HttpMethod;
		public Stream InputStream => request.InputStream;
		public bool IsLocal => request.IsLocal;
		public bool IsSecureConnection => request.IsSecureConnection;
		public NameValueCollection QueryString => HttpUtility.ParseQueryString(Url.Query);
		public string RawUrl => request.RawUrl;
		public Uri Url => request.Url;
		public Uri UrlReferrer => request.UrlReferrer;
		public string UserAgent => request.UserAgent;
		public string UserHostAddress => request.UserHostAddress;
		public string UserHostName => request.UserHostName;
		public string[] UserLanguages => request.UserLanguages;
	}

	public class HttpListenerResponse
	{
		readonly W.HttpListenerResponse response;
		readonly MemoryStream body = new MemoryStream();
		bool closed;

		internal HttpListenerResponse(W.HttpListenerResponse response)
		{
			this.response = response;
		}

		public bool KeepAlive { get => response.KeepAlive; set => response.KeepAlive = value; }
		public Encoding ContentEncoding { get => response.ContentEncoding; set => response.ContentEncoding = value; }
		public string ContentType { get => response.ContentType; set => response.ContentType = value; }
		public CookieCollection Cookies => new CookieCollection(response.Cookies);
		public WebHeaderCollection Headers => new WebHeaderCollection(response.Headers);
		/// <summary>
		/// In this stub, writes are held in memory and reach the client only when Close sends them
		/// with Content-Length set, whereas SocketHttpListener's response stream sends data to the
		/// connection as it is written.
		/// </summary>
		public Stream OutputStream => body;
		public string RedirectLocation { get => response.RedirectLocation; set => response.RedirectLocation = value; }
		public int StatusCode { get => response.StatusCode; set => response.StatusCode = value; }
		public string StatusDescription { get => response.StatusDescription; set => response.StatusDescription = value; }

		public void AddHeader(string name, string value) => response.AddHeader(name, value);
		public void AppendHeader(string name, string value) => response.AppendHeader(name, value);
		public void AppendCookie(Cookie cookie) => response.AppendCookie(cookie.Inner);
		public void SetCookie(Cookie cookie) => response.SetCookie(cookie.Inner);
		public void Redirect(string url) => response.Redirect(url);

		public void Close()
		{
			lock (body)
			{
				if (closed)
				{
					return;
				}
				closed = true;
				response.ContentLength64 = body.Length;
				body.WriteTo(response.OutputStream);
				response.Close();
			}
		}
	}

	public class WebHeaderCollection
	{
		readonly W.WebHeaderCollection headers;

		internal WebHeaderCollection(W.WebHeaderCollection headers)
		{
			this.headers = headers;
		}

		public string[] AllKeys => headers.AllKeys;
		public string this[string name] { get => headers[name]; set => headers[name] = value; }
	}

	public class Cookie
	{
		internal readonly W.Cookie Inner;

		internal Cookie(W.Cookie inner)
		{
			Inner = inner;
		}

		public Cookie(string name, string value, string path, string domain) : this(new W.Cookie(name, value, path, domain))
		{
		}

		public string Name { get => Inner.Name; set => Inner.Name = value; }
		public string Value { get => Inner.Value; set => Inner.Value = value; }
		public string Path { get => Inner.Path; set => Inner.Path = value; }
		public string Domain { get => Inner.Domain; set => Inner.Domain = value; }
		public DateTime Expires { get => Inner.Expires; set => Inner.Expires = value; }
		public bool HttpOnly { get => Inner.HttpOnly; set => Inner.HttpOnly = value; }
		public bool Secure { get => Inner.Secure; set => Inner.Secure = value; }
	}

	public class CookieCollection : IEnumerable<Cookie>
	{
		readonly W.CookieCollection cookies;

		internal CookieCollection(W.CookieCollection cookies)
		{
			this.cookies = cookies;
		}

		public IEnumerator<Cookie> GetEnumerator() => cookies.Cast<W.Cookie>().Select(c => new Cookie(c)).GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
