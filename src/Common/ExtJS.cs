/*
 * Turns grid request parameters into Filter, Sort and Page objects. Filter and sort arrive as JSON
 * arrays whose "property" names are matched case-insensitively to the type's public properties,
 * which keeps the type's own spelling; an unknown name throws.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Web;
using Common.Queryable;
using Newtonsoft.Json.Linq;

namespace Common.ExtJS
{
	public static class ExtJs4Filter
	{
		public static List<Filter> ParseQueryString(string queryString, Type type)
		{
			// Value is converted to the property's own type, so later comparisons see matching
			// types; an absent value gives null and an absent operator gives "eq".
			return Parse(HttpUtility.ParseQueryString(queryString)["filter"], type, (o, p) => new Filter
			{
				Property = p.Name,
				Value = o["value"]?.ToObject(p.PropertyType),
				Operator = (string)o["operator"] ?? "eq"
			});
		}

		internal static List<T> Parse<T>(string json, Type type, Func<JObject, PropertyInfo, T> create)
		{
			if (json == null)
				return new List<T>();
			return JArray.Parse(json).Cast<JObject>().Select(o =>
			{
				var name = (string)o["property"];
				var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (property == null)
					throw new ArgumentException("Unknown property: " + name);
				return create(o, property);
			}).ToList();
		}
	}

	public static class ExtJs4Sort
	{
		public static List<Sort> ParseQueryString(NameValueCollection nvc, Type type)
		{
			return ExtJs4Filter.Parse(nvc["sort"], type, (o, p) => new Sort
			{
				Property = p.Name,
				Direction = ((string)o["direction"] ?? "ASC").ToUpper()
			});
		}
	}

	public static class ExtJs4Page
	{
		public static Page ParseQueryString(NameValueCollection nvc)
		{
			if (nvc["limit"] == null)
				return null;
			// Example: start=20&limit=10 gives Start 20, Length 10; a missing start counts as 0,
			// and non-numeric values make int.Parse throw.
			return new Page { Start = int.Parse(nvc["start"] ?? "0"), Length = int.Parse(nvc["limit"]) };
		}
	}
}
