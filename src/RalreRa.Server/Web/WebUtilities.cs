/*
 * Gives the App_Data folder under the base directory, creating it if needed, and marks responses
 * as publicly cacheable until local now plus the lifetime.
 */
using System;
using System.IO;
using System.Web;

namespace RalreRa.Server.Web
{
	public static class WebUtilities
	{
		public static string GetRootAppDataPath()
		{
			return Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data")).FullName;
		}

		public static void SetCache(HttpResponseBase response, TimeSpan lifetime)
		{
			response.Cache.SetCacheability(HttpCacheability.Public);
			response.Cache.SetExpires(DateTime.Now.Add(lifetime));
		}
	}
}
