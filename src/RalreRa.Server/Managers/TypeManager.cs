/*
 * Collects the concrete types of one namespace that derive from a given base, with no duplicates,
 * into a list shared under a lock. It then describes each type by its name and the names and type
 * names of its properties not marked JsonIgnore. Nullable types show as, for example, Int32?.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace RalreRa.Server.Managers
{
	public static class TypeManager
	{
		static readonly List<Type> Types = new List<Type>();

		public static void RegisterTypesIn(Assembly assembly, string ns, Type baseType)
		{
			lock (Types)
				Types.AddRange(assembly.GetTypes().Where(t => t.Namespace == ns && !t.IsAbstract && baseType.IsAssignableFrom(t) && !Types.Contains(t)));
		}

		public static List<object> GetRegisteredTypeRecords()
		{
			lock (Types)
				return Types.Select(t => (object)new
				{
					t.Name,
					Properties = t.GetProperties().Where(p => !p.IsDefined(typeof(JsonIgnoreAttribute), true)).Select(p => new { p.Name, Type = TypeName(p.PropertyType) }).ToList()
				}).ToList();
		}

		static string TypeName(Type t)
		{
			var u = Nullable.GetUnderlyingType(t);
			return u == null ? t.Name : u.Name + "?";
		}
	}
}
