/*
 * Wraps a SocketHttpListener context as a System.Web HttpContextBase so the REST and WebSync
 * handlers can run on it. The user principal is resolved lazily from the forms authentication
 * cookie and is cached in Items under "_principal".
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Principal;
using System.Web;
using System.Web.Security;
using RalreRa.Server.Managers;
using SocketHttpListener.Net;

namespace RalreRa.WebAPI
{
	class HttpListenerContextBase : HttpContextBase
	{
		private HttpListenerContext Context { get; set; }
		private string Path { get; set; }
		
		private HttpListenerResponseBase _Response;
		private Dictionary<object, object> _Items = new Dictionary<object, object>();
		private object _ItemsLock = new object();
		
		public HttpListenerContextBase(HttpListenerContext context, string path)
		{
			Context = context;
			Path = path;
		}
		
		#region Properties
		public override HttpRequestBase Request
		{
			// A new request wrapper is built on every read, so its cached cookie conversion is not
			// shared between reads. The response wrapper is built once, so cookies added to it
			// stay until its BinaryWrite sends them.
			get { return new HttpListenerRequestBase(Context.Request, Path); }
		}
		
		public override HttpResponseBase Response
		{
			get { return _Response ?? (_Response = new HttpListenerResponseBase(Context.Response)); }
		}
		
		public override HttpServerUtilityBase Server
		{
			get { return new HttpListenerServerUtilityBase(); }
		}
		
		public override IDictionary Items
		{
			get { return _Items; }
		}
		
		public override IPrincipal User
		{
			get
			{
				lock (_ItemsLock)
				{
					// On the first read, the forms cookie is handed to
					// Listener.ProcessAuthenticationCookie, which also sets the thread principal.
					// The result is stored so later reads return it without parsing the cookie
					// again.
					if (!_Items.ContainsKey("_principal"))
					{
						var authCookie = Request.Cookies[FormsAuthentication.FormsCookieName];
						var principal = Listener.ProcessAuthenticationCookie(authCookie, Context);
						_Items["_principal"] = principal;
						return principal;
					}
					return _Items["_principal"] as IPrincipal;
				}
			}
			set { _Items["_principal"] = value; }
		}
		#endregion
	}
}
