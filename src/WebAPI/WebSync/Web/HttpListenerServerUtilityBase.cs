/*
 * Maps paths such as "~/files/a.txt" under the AppDomain base directory, dropping leading "~" and
 * "/" characters.
 */
using System;
using System.IO;
using System.Web;

namespace RalreRa.WebAPI
{
	class HttpListenerServerUtilityBase : HttpServerUtilityBase
	{
		public override string MapPath(string path)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path.TrimStart('~', '/'));
		}
	}
}
