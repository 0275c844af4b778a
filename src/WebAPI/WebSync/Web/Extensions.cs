/*
 * Converts cookies between the System.Net, System.Web and SocketHttpListener cookie types, and
 * converts header collections into NameValueCollection or System.Net WebHeaderCollection. It also
 * reads ExtJS-style filter, sort and paging parameters, plus comma-separated expand and include
 * lists, from the query string of a REST event. The listener request and response wrappers use
 * these conversions to expose listener cookies and headers through the System.Web abstractions.
 * They also use them to turn System.Web cookies back into listener cookies when a response is
 * sent. Every conversion builds a new object and copies only name, value, path, domain, expiry,
 * HttpOnly and Secure.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;
using Common.ExtJS;
using Common.Queryable;
using FM.TheRest.Server;
using FM.WebSync.Server;
using MCCookieCollection = System.Net.CookieCollection;
using MCCookie = System.Net.Cookie;
using HttpCookieCollection = System.Web.HttpCookieCollection;
using SHCookieCollection = SocketHttpListener.Net.CookieCollection;
using SHCookie = SocketHttpListener.Net.Cookie;
using HttpCookie = System.Web.HttpCookie;

namespace RalreRa.WebAPI
{
	internal static class Extensions
	{
		/// <summary>
		/// Filters are parsed from the whole query string rendered back to text, while sorts and
		/// paging read the parsed collection directly.
		/// </summary>
		public static Filter[] GetFilters(this TheRestEventArgs e, System.Type type)
		{
			return ExtJs4Filter.ParseQueryString(e.Context.Request.QueryString.ToString(), type).ToArray();
		}
		
		public static Sort[] GetSorts(this TheRestEventArgs e, System.Type type)
		{
			return ExtJs4Sort.ParseQueryString(e.Context.Request.QueryString, type).ToArray();
		}
		
		
		public static Page GetPage(this TheRestEventArgs e)
		{
			return ExtJs4Page.ParseQueryString(e.Context.Request.QueryString);
		}
		
		
		/// <summary>
		/// With no "expand" parameter the result is an empty list. Otherwise the value is split on
		/// commas with no trimming, so "a, b" yields "a" and " b", and an empty value yields a
		/// single empty string.
		/// </summary>
		public static List<string> GetExpand(this TheRestEventArgs e)
		{
			var expandStr = e.Context.Request.QueryString["expand"];
			var expand = new List<string>();
			if (expandStr != null)
			{
				expand = expandStr.Split(',').ToList();
			}
			
			return expand;
		}
		
		/// <summary>
		/// Follows the same rules as GetExpand, applied to the "include" parameter.
		/// </summary>
		public static List<string> GetInclude(this TheRestEventArgs e)
		{
			var includesStr = e.Context.Request.QueryString["include"];
			var includes = new List<string>();
			if (includesStr != null)
			{
				includes = includesStr.Split(',').ToList();
			}
			
			return includes;
		}
		
		#region HttpCookieCollection Conversions
		/// <summary>
		/// Each System.Net cookie goes through ToHttpCookie into a fresh collection, so edits to
		/// the result never reach the source.
		/// </summary>
		public static HttpCookieCollection ToHttpCookieCollection(this MCCookieCollection cookieCollection)
		{
			var httpCookieCollection = new HttpCookieCollection();
			foreach (MCCookie cookie in cookieCollection)
			{
				httpCookieCollection.Add(cookie.ToHttpCookie());
			}
			
			return httpCookieCollection;
		}
		
		public static HttpCookieCollection ToHttpCookieCollection(this SHCookieCollection cookieCollection)
		{
			var httpCookieCollection = new HttpCookieCollection();
			foreach (SHCookie cookie in cookieCollection)
			{
				httpCookieCollection.Add(cookie.ToHttpCookie());
			}
			
			return httpCookieCollection;
		}
		
		public static MCCookieCollection ToCookieCollection(this SHCookieCollection httpCookieCollection)
		{
			var cookieCollection = new MCCookieCollection();
			foreach (SHCookie httpCookie in httpCookieCollection)
			{
				cookieCollection.Add(httpCookie.ToCookie());
			}
			
			return cookieCollection;
		}
		
		/// <summary>
		/// The System.Web constructor takes only name and value, so the other five copied fields
		/// are set by the initializer, and any further cookie fields are dropped.
		/// </summary>
		public static HttpCookie ToHttpCookie(this SHCookie cookie)
		{
			return new HttpCookie(cookie.Name, cookie.Value)
			{
				Domain = cookie.Domain,
				Expires = cookie.Expires,
				HttpOnly = cookie.HttpOnly,
				Path = cookie.Path,
				Secure = cookie.Secure
			};
		}
		
		/// <summary>
		/// The listener cookie constructor accepts path and domain, so only expiry and the two
		/// flags are left for the initializer.
		/// </summary>
		public static SHCookie ToSocketCookie(this MCCookie httpCookie)
		{
			return new SHCookie(httpCookie.Name, httpCookie.Value, httpCookie.Path, httpCookie.Domain)
			{
				Expires = httpCookie.Expires,
				HttpOnly = httpCookie.HttpOnly,
				Secure = httpCookie.Secure
			};
		}
		
		public static SHCookie ToSocketCookie(this HttpCookie httpCookie)
		{
			return new SHCookie(httpCookie.Name, httpCookie.Value, httpCookie.Path, httpCookie.Domain)
			{
				Expires = httpCookie.Expires,
				HttpOnly = httpCookie.HttpOnly,
				Secure = httpCookie.Secure
			};
		}
		
		public static MCCookie ToCookie(this SHCookie httpCookie)
		{
			return new MCCookie(httpCookie.Name, httpCookie.Value, httpCookie.Path, httpCookie.Domain)
			{
				Expires = httpCookie.Expires,
				HttpOnly = httpCookie.HttpOnly,
				Secure = httpCookie.Secure
			};
		}
		
		/// <summary>
		/// The result is typed as NameValueCollection but is built as a System.Net
		/// WebHeaderCollection. Each key receives the single string that the source indexer returns
		/// for it.
		/// </summary>
		public static NameValueCollection ToNameValueCollection(this SocketHttpListener.Net.WebHeaderCollection webHeaderCollection)
		{
			NameValueCollection nameValueCollection = new WebHeaderCollection();
			foreach (var key in webHeaderCollection.AllKeys)
			{
				nameValueCollection[key] = webHeaderCollection[key];
			}
			
			return nameValueCollection;
		}
		#endregion
		
		
		#region CookieCollection Conversions
		
		public static MCCookieCollection ToCookieCollection(this HttpCookieCollection httpCookieCollection)
		{
			var cookieCollection = new MCCookieCollection();
			
			foreach (HttpCookie httpCookie in httpCookieCollection)
			{
				cookieCollection.Add(httpCookie.ToCookie());
			}
			
			return cookieCollection;
		}
		
		/// <summary>
		/// The reverse of ToCookie below, copying the same seven fields.
		/// </summary>
		public static HttpCookie ToHttpCookie(this MCCookie cookie)
		{
			return new HttpCookie(cookie.Name, cookie.Value)
			{
				Domain = cookie.Domain,
				Expires = cookie.Expires,
				HttpOnly = cookie.HttpOnly,
				Path = cookie.Path,
				Secure = cookie.Secure
			};
		}
		
		public static MCCookie ToCookie(this HttpCookie httpCookie)
		{
			return new MCCookie(httpCookie.Name, httpCookie.Value, httpCookie.Path, httpCookie.Domain)
			{
				Expires = httpCookie.Expires,
				HttpOnly = httpCookie.HttpOnly,
				Secure = httpCookie.Secure
			};
		}
		#endregion
		
		#region WebHeaderCollection Conversions
		
		/// <summary>
		/// Each key is copied through the NameValueCollection indexer, which joins multiple values
		/// with commas, so values "a" and "b" under one key arrive as "a,b".
		/// </summary>
		public static WebHeaderCollection ToWebHeaderCollection(this NameValueCollection nameValueCollection)
		{
			var webHeaderCollection = new WebHeaderCollection();
			foreach (var key in nameValueCollection.AllKeys)
			{
				webHeaderCollection[key] = nameValueCollection[key];
			}
			
			return webHeaderCollection;
		}
		
		/// <summary>
		/// Copies into a new System.Net WebHeaderCollection returned as NameValueCollection, so
		/// changes to the result leave the source headers untouched.
		/// </summary>
		public static NameValueCollection ToNameValueCollection(this System.Net.WebHeaderCollection webHeaderCollection)
		{
			NameValueCollection nameValueCollection = new WebHeaderCollection();
			foreach (var key in webHeaderCollection.AllKeys)
			{
				nameValueCollection[key] = webHeaderCollection[key];
			}
			
			return nameValueCollection;
		}
		
		#endregion
	}
}
