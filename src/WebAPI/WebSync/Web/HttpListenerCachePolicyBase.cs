/*
 * Gives the listener response a cache policy whose expiry and cacheability setters accept calls
 * and change nothing.
 */
using System;
using System.Web;

namespace RalreRa.WebAPI
{
	class HttpListenerCachePolicyBase : HttpCachePolicyBase
	{
		public override void SetExpires(DateTime date) { /* Not implemented */ }
		public override void SetCacheability(HttpCacheability cacheability) { /* Not implemented */ }
		public override void SetCacheability(HttpCacheability cacheability, string field) { /* Not implemented */ }
	}
}
