/*
 * Presents a SocketHttpListener request through the System.Web HttpRequestBase API, mostly by
 * forwarding each property to the wrapped request. Cookies are converted once into a System.Web
 * collection and cached. Authentication is worked out from the forms cookie on every read.
 * PathInfo is cut from the URL path using the mount path given to the constructor.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Security;
using Common;
using MCCookieCollection = System.Net.CookieCollection;
using MCCookie = System.Net.Cookie;
using HttpCookieCollection = System.Web.HttpCookieCollection;
using SHCookieCollection = SocketHttpListener.Net.CookieCollection;
using HttpCookie = System.Web.HttpCookie;
using SocketHttpListener.Net;
using SocketHttpListener.Net.WebSockets;
using RalreRa.Core.Web;
using RalreRa.Server.Managers;

namespace RalreRa.WebAPI
{
	class HttpListenerRequestBase : HttpRequestBase
  {
		private HttpCookieCollection _Cookies;
		
    private HttpListenerRequest Request { get; set; }
    /// <summary>
    /// The mount prefix, such as the REST or WebSync path, that PathInfo strips from the URL path.
    /// </summary>
    private string _Path { get; set; }
    
		public HttpListenerRequestBase(HttpListenerRequest request, string path)
		{
			Request = request;
			_Path = path;
		}
		
		#region Properties
		public override string[] AcceptTypes
		{
			get { return Request.AcceptTypes; }
		}
		
		public override string ApplicationPath
		{
			// Returns the full absolute path of the request URL, not just an application root.
			get { return Request.Url.AbsolutePath; }
		}
		
		public override System.Text.Encoding ContentEncoding
		{
			get { return Request.ContentEncoding; }
		}
		
		public override int ContentLength
		{
			get { return (int)Request.ContentLength64; }
		}
		
		public override string ContentType
		{
			get { return Request.ContentType; }
		}
		
		public override HttpCookieCollection Cookies
		{
			get
			{
				// Converted on the first read and then reused, so edits to the returned collection
				// last for this wrapper's lifetime but never reach the listener request.
				if (_Cookies == null)
				{
					_Cookies = Request.Cookies.ToHttpCookieCollection();
				}
				return _Cookies;
			}
		}
		
		public override NameValueCollection Headers
		{
			get { return Request.Headers; }
		}
		
		public override string HttpMethod
		{
			get { return Request.HttpMethod; }
		}
		
		public override Stream InputStream
		{
			get { return Request.InputStream; }
		}
		
		public override bool IsAuthenticated
		{
			get
			{
				// Reads the forms cookie again on every call. A null identity, an identity that is
				// not an MWIdentity, or an MWIdentity whose IsAuthenticated is false all give
				// false.
				var authCookie = Cookies[FormsAuthentication.FormsCookieName];
				var identity = AuthenticationManager.GetIdentityFromCookie(authCookie) as MWIdentity;

				//Check MWIdentity IsAuthenticated false
				return (identity != null && identity.IsAuthenticated);
			}
		}
		
		public override bool IsLocal
		{
			get { return Request.IsLocal; }
		}
		
		public override bool IsSecureConnection
		{
			get { return Request.IsSecureConnection; }
		}
		
		public override string PathInfo
		{
			// PathInfo is the URL path after the mount prefix: with mount "/api" and path
			// "/api/users/5" it is "/users/5". The path must be at least as long as the mount
			// string, because Substring throws otherwise.
			get { return this.Url.AbsolutePath.Substring(this._Path.Length); }
		}
		
		public override NameValueCollection QueryString
		{
			get { return Request.QueryString; }
		}
		
		public override string RawUrl
		{
			get { return Request.RawUrl; }
		}
		
		public override Uri Url
		{
			get { return Request.Url; }
		}
		
		public override Uri UrlReferrer
		{
			get { return Request.UrlReferrer; }
		}
		
		public override string UserAgent
		{
			get { return Request.UserAgent; }
		}
		
		public override string UserHostAddress
		{
			get { return Request.UserHostAddress; }
		}
		
		public override string UserHostName
		{
			get { return Request.UserHostName; }
		}
		
		public override string[] UserLanguages
		{
			get { return Request.UserLanguages; }
		}
		
		#endregion
		
		#region Methods
		public override bool Equals(object obj)
		{
			return Request.Equals(obj);
		}
		
		public override int GetHashCode()
		{
			// Hashing is delegated to the wrapped listener request.
			return Request.GetHashCode();
		}
		#endregion
  }
}
