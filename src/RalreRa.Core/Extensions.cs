/*
 * String, sequence and image helpers built on regular expressions, LINQ grouping and
 * System.Drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace RalreRa.Core.Extensions
{
	public static class CoreExtensions
	{
		public static string Singularize(this string word)
		{
			// Examples: "cities" gives "city", "boxes" gives "box", "users" gives "user"; "class"
			// keeps its double s.
			return Regex.Replace(Regex.Replace(word, "ies$", "y"), "(ch|sh|ss|x)es$|(?<!s)s$", "$1");
		}

		public static IEnumerable<T> DistinctBy<T, K>(this IEnumerable<T> source, Func<T, K> key)
		{
			return source.GroupBy(key).Select(g => g.First());
		}

		public static string HtmlToText(this string html)
		{
			return Regex.Replace(HttpUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " ")), @"\s+", " ");
		}

		/// <summary>
		/// Takes height before width; it returns a new bitmap and leaves the source undisposed.
		/// </summary>
		public static Image ResizeTo(this Image image, int height, int width)
		{
			var bitmap = new Bitmap(width, height);
			using (var graphics = Graphics.FromImage(bitmap))
			{
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.DrawImage(image, 0, 0, width, height);
			}
			return bitmap;
		}
	}
}
