/*
 * Lock-guarded registry of enum types, reported as lists of names and values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RalreRa.Server.Managers
{
	public static class EnumManager
	{
		static readonly List<Type> Enums = new List<Type>();

		public static void RegisterEnumsIn(Assembly assembly, string ns)
		{
			// Matches the exact namespace only and skips types already registered, so repeat calls
			// add nothing.
			lock (Enums)
				Enums.AddRange(assembly.GetTypes().Where(t => t.IsEnum && t.Namespace == ns && !Enums.Contains(t)));
		}

		public static List<object> GetRegisteredEnumRecords()
		{
			// Values widen to long; PresenceStatus gives Offline 0, Online 1, Busy 2.
			lock (Enums)
				return Enums.Select(t => (object)new
				{
					t.Name,
					Values = Enum.GetNames(t).Select(n => new { Name = n, Value = Convert.ToInt64(Enum.Parse(t, n)) }).ToList()
				}).ToList();
		}
	}
}
