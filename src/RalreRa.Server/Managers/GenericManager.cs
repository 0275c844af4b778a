/*
 * Generic CRUD over any BaseModel set, with each call using its own context. Lists apply filters,
 * then sorts, count the result, then page it. Every row, whether in a list or single, goes through
 * Shape, which nulls unexpanded navigation properties and can cut output to an include list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Queryable;
using Newtonsoft.Json.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class GenericManager
	{
		/// <summary>
		/// count is the total after filtering and before paging: 95 matches with Start 90 and
		/// Length 10 give count 95 and 5 rows.
		/// </summary>
		public static List<JObject> GetEntityList<T>(IEnumerable<Filter> filters, IEnumerable<Sort> sorts, Page page, out int count, IEnumerable<string> expand, IEnumerable<string> include) where T : BaseModel
		{
			using (var db = new LorvirenDb())
			{
				// Typed as IEnumerable, so the whole set is read, and filters and sorts run in
				// memory through reflection.
				IEnumerable<T> rows = db.Set<T>();
				foreach (var f in filters ?? Enumerable.Empty<Filter>())
				{
					// p and f are per-iteration variables, so each deferred lambda keeps its own
					// property and filter.
					var p = Prop<T>(f.Property);
					rows = rows.Where(r => Match(p.GetValue(r), f));
				}
				IOrderedEnumerable<T> sorted = null;
				foreach (var s in sorts ?? Enumerable.Empty<Sort>())
				{
					var p = Prop<T>(s.Property);
					Func<T, object> key = r => p.GetValue(r);
					var desc = "DESC".Equals(s.Direction, StringComparison.OrdinalIgnoreCase);
					// The first sort orders the rows, and later ones break ties in list order;
					// anything but "DESC" sorts ascending.
					sorted = sorted == null ? (desc ? rows.OrderByDescending(key) : rows.OrderBy(key)) : desc ? sorted.ThenByDescending(key) : sorted.ThenBy(key);
				}
				var list = (sorted ?? rows).ToList();
				count = list.Count;
				if (page != null)
					list = list.Skip(page.Start).Take(page.Length).ToList();
				return list.Select(r => Shape(r, expand, include)).ToList();
			}
		}

		public static JObject GetEntity<T>(int id, IEnumerable<string> expand, IEnumerable<string> include) where T : BaseModel
		{
			using (var db = new LorvirenDb())
				return Shape(db.Set<T>().Find(id), expand, include);
		}

		public static JObject CreateEntity<T>(T entity, IEnumerable<string> expand) where T : BaseModel
		{
			using (var db = new LorvirenDb())
			{
				// After SaveChanges the generated key is written back to entity, so Find returns
				// the tracked row.
				entity.Id = 0;
				db.Set<T>().Add(entity);
				db.SaveChanges();
				return Shape(db.Set<T>().Find(entity.Id), expand, null);
			}
		}

		public static JObject UpdateEntity<T>(T entity, int id, IEnumerable<string> specifiedProperties, IEnumerable<string> expand) where T : BaseModel
		{
			using (var db = new LorvirenDb())
			{
				var row = db.Set<T>().Find(id);
				if (row == null)
					return null;
				// Only the named properties are copied; unknown, read-only and Id names are
				// skipped, and a null list changes nothing.
				foreach (var name in specifiedProperties ?? Enumerable.Empty<string>())
				{
					var p = typeof(T).GetProperty(name, Flags);
					if (p != null && p.CanWrite && p.Name != "Id")
						p.SetValue(row, p.GetValue(entity));
				}
				db.SaveChanges();
				return Shape(db.Set<T>().Find(id), expand, null);
			}
		}

		public static JObject DeleteEntity<T>(T entity, int id) where T : BaseModel
		{
			using (var db = new LorvirenDb())
			{
				var row = db.Set<T>().Find(id);
				if (row == null)
					return null;
				db.Set<T>().Remove(row);
				db.SaveChanges();
				return Shape(row, null, null);
			}
		}

		const BindingFlags Flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

		static PropertyInfo Prop<T>(string name)
		{
			// Mapping null to "" yields ArgumentException for unknown and null names alike.
			var p = typeof(T).GetProperty(name ?? "", Flags);
			if (p == null)
				throw new ArgumentException("Unknown property: " + name);
			return p;
		}

		static bool Match(object a, Filter f)
		{
			var b = f.Value;
			var op = (f.Operator ?? "eq").ToLowerInvariant();
			switch (op)
			{
				case "like":
					return a != null && a.ToString().IndexOf(Convert.ToString(b), StringComparison.OrdinalIgnoreCase) >= 0;
				case "in":
					// object.Equals is type-sensitive, so values must already have the property's
					// type, as ExtJs4Filter provides.
					return (b is IEnumerable && !(b is string) ? ((IEnumerable)b).Cast<object>() : new[] { b }).Any(v => Equals(a, v));
			}
			// Null sorts below any value; types that are not IComparable or do not match make
			// Compare throw.
			var c = Comparer.Default.Compare(a, b);
			switch (op)
			{
				case "ne": return c != 0;
				case "lt": return c < 0;
				case "gt": return c > 0;
				case "le":
				case "lte": return c <= 0;
				case "ge":
				case "gte": return c >= 0;
				default: return c == 0;
			}
		}

		static JObject Shape(object row, IEnumerable<string> expand, IEnumerable<string> include)
		{
			if (row == null)
				return null;
			var o = JObject.FromObject(row);
			foreach (var p in row.GetType().GetProperties())
				if (typeof(BaseModel).IsAssignableFrom(p.PropertyType) && !Has(expand, p.Name))
					o[p.Name] = null;
			// Include runs after expand, so an expanded property that is not listed is still
			// removed; a null or empty list keeps all properties.
			if (include != null && include.Any())
				foreach (var p in o.Properties().ToList())
					if (!Has(include, p.Name))
						p.Remove();
			return o;
		}

		static bool Has(IEnumerable<string> names, string name)
		{
			return names != null && names.Contains(name, StringComparer.OrdinalIgnoreCase);
		}
	}
}
