/*
 * Presents a SocketHttpListener response through the System.Web HttpResponseBase API. The
 * constructor sets a JSON UTF-8 content type, keep-alive and an X-Version header. Nearly every
 * setter and method wraps its listener call in an empty catch, so a failed call has no visible
 * effect. Cookies are converted once on first read and cached, and BinaryWrite pushes that cached
 * set to the listener before writing. Every Write overload ends in BinaryWrite with UTF-8 bytes.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Security;
using log4net;
using RalreRa.WebAPI;
using RalreRa.Server.Managers;
using SocketHttpListener.Net;
using HttpCookieCollection=System.Web.HttpCookieCollection;
using HttpCookie=System.Web.HttpCookie;
using SocketHttpListenerCookieCollection=SocketHttpListener.Net.CookieCollection;
using MCCookieCollection=System.Net.CookieCollection;
using MCCookie=System.Net.Cookie;

namespace RalreRa.WebAPI
{
  class HttpListenerResponseBase : HttpResponseBase
  {
		private HttpCookieCollection _Cookies;
		
		private HttpListenerResponse Response { get; set; }
		
		private ILog Log = LogManager.GetLogger(typeof(HttpListenerResponseBase));
		
    public HttpListenerResponseBase(HttpListenerResponse response)
    {
      Response = response;
			// This is the default for every response until a handler sets another type through the
			// same exception-swallowing setter.
			ContentType = "application/json; charset=utf-8";
			Response.KeepAlive = true;
			// The value is the four-part version of the executing assembly.
			AddHeader("X-Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
		}
		
		#region Properties
		public override Encoding ContentEncoding
		{
			get { return Response.ContentEncoding; }
			set { try { Response.ContentEncoding = value; } catch {} }
		}
		
		public override string ContentType
		{
			get { return Response.ContentType; }
			set { try { Response.ContentType = value; } catch {} }
		}
		
		public override HttpCookieCollection Cookies
		{
			get
			{
				if (_Cookies == null)
				{
					// Converted once from the listener's cookies. Later additions or edits to this
					// collection go out only when BinaryWrite runs.
					_Cookies = Response.Cookies.ToHttpCookieCollection();
				}
				return _Cookies;
			}
		}
		
		public override System.Collections.Specialized.NameValueCollection Headers
		{
			// A fresh copy is made on every read, so assigning into it does not change the
			// listener's headers; AddHeader and AppendHeader do.
			get { return Response.Headers.ToNameValueCollection(); }
		}
		
		public override HttpCachePolicyBase Cache
		{
			// Each read returns a new policy that ignores every setting.
			get { return new HttpListenerCachePolicyBase(); }
		}
		
		public override Stream OutputStream
		{
			get { return Response.OutputStream; }
		}
		
		public override string RedirectLocation
		{
			get { return Response.RedirectLocation; }
			set	{ try { Response.RedirectLocation = value; } catch {} }
		}
		
		public override int StatusCode
		{
			get { return Response.StatusCode; }
			set	{ try { Response.StatusCode = value; } catch {} }
		}
		
		public override string StatusDescription
		{
			get { return Response.StatusDescription; }
			set	{ try { Response.StatusDescription = value; } catch {} }
		}
		#endregion
		
		#region Methods
		public override void AddHeader(string name, string value)
		{
			try { Response.AddHeader(name, value); } catch {}
		}
		
		public override void AppendCookie(HttpCookie cookie)
		{
			try
			{
				Response.AppendCookie(cookie.ToSocketCookie());
			}
			catch {}
		}
		
		public override void AppendHeader(string name, string value)
		{
			try { Response.AppendHeader(name, value); } catch {}
		}
		
		/// <summary>
		/// Clear and End do nothing, so bytes already written stay written and the caller keeps
		/// running after End.
		/// </summary>
		public override void Clear()  {	/* DO NOTHING */	}
		
		public override void Close() { try { Response.Close(); } catch {} }
		
		public override void End() { /* DO NOTHING */ }
		
		public override bool Equals(object obj)
		{
			return Response.Equals(obj);
		}
		
		public override int GetHashCode()
		{
			return Response.GetHashCode();
		}
		
		public override bool IsClientConnected
		{
			// Always reports a connected client; the listener connection is never checked.
			get { return true; }
		}
		
		public override void Redirect(string url)
		{
			try { Response.Redirect(url); } catch {}
		}

		public override void SetCookie(HttpCookie cookie)
		{
			// The cookie passes through ToSocketCookie, so only name, value, path, domain, expiry,
			// HttpOnly and Secure reach the listener.
			try { Response.SetCookie(cookie.ToSocketCookie()); }	catch	{}
		}
		
		public override void BinaryWrite(byte[] buffer)
		{
			try
			{
				// If Cookies was ever read, every cookie in the cached collection is set on the
				// listener by name before each write. Enumerating the collection gives names,
				// which then index back to the cookie. An exception from any cookie or from the
				// write quietly ends the call.
				if (_Cookies != null)
				{
					foreach (string name in _Cookies)
						Response.SetCookie(_Cookies[name].ToSocketCookie());
				}
				Response.OutputStream.Write(buffer, 0, buffer.Length);
			}
			catch {}
		}
			
		public override void Write(char ch)
		{
			Write(ch.ToString());
		}
		
		public override void Write(string s)
		{
			// Encodes as UTF-8 regardless of the ContentEncoding property.
			BinaryWrite(Encoding.UTF8.GetBytes(s));
		}
		
		public override void Write(char[] buffer, int index, int count)
		{
			Write(new string(buffer, index, count));
		}
		#endregion
  }
}
