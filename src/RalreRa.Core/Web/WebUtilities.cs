/*
 * Response helpers for download filenames and for MIME lookup by extension.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace RalreRa.Core.Web
{
	public static class WebUtilities
	{
		public static void SetDownloadFilename(HttpRequestBase request, HttpResponseBase response, string filename)
		{
			// Example: "résumé.pdf" gives filename="r_sum_.pdf" and
			// filename*=UTF-8''r%C3%A9sum%C3%A9.pdf.
			response.AddHeader("Content-Disposition", "attachment; filename=\"" + Regex.Replace(filename, "[^ -~]|\"", "_")
				+ "\"; filename*=UTF-8''" + Uri.EscapeDataString(filename));
		}

		public static string GetMimeType(string extension)
		{
			// Prefixing "x." makes "png" and ".png" map alike.
			return MimeMapping.GetMimeMapping("x." + extension.TrimStart('.'));
		}
	}
}
