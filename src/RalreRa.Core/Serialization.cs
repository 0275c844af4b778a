/*
 * Json.NET plumbing. SerializationSettings installs default settings that skip reference loops,
 * which entity graphs with navigation properties can form. PropertyTrackingContractResolver wraps
 * each property's value provider to log every object and property the deserializer sets. Callers
 * can then tell which properties a partial body actually contained.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace RalreRa.Core.Serialization
{
	public static class SerializationSettings
	{
		public static void Initialize()
		{
			// Applies to later JsonConvert calls and to JsonSerializer.CreateDefault, which
			// JObject.FromObject uses.
			JsonConvert.DefaultSettings = GetDefaultSettings;
		}

		public static JsonSerializerSettings GetDefaultSettings()
		{
			return new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
		}
	}

	public class PropertyTrackingContractResolver : DefaultContractResolver
	{
		/// <summary>
		/// Grows with every set value; use one resolver per deserialization, since Json.NET caches
		/// contracts and their trackers per resolver.
		/// </summary>
		readonly List<KeyValuePair<object, string>> set = new List<KeyValuePair<object, string>>();

		// Nested objects are filled before their parent: the last target set is the root.
		public List<string> GetSpecifiedProperties()
		{
			var root = set.LastOrDefault().Key;
			return set.Where(p => p.Key == root).Select(p => p.Value).ToList();
		}

		protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
		{
			var property = base.CreateProperty(member, memberSerialization);
			property.ValueProvider = new Tracker { Inner = property.ValueProvider, Name = property.UnderlyingName, Set = set };
			return property;
		}

		class Tracker : IValueProvider
		{
			public IValueProvider Inner;
			public string Name;
			public List<KeyValuePair<object, string>> Set;

			public void SetValue(object target, object value)
			{
				Set.Add(new KeyValuePair<object, string>(target, Name));
				Inner.SetValue(target, value);
			}

			public object GetValue(object target)
			{
				return Inner.GetValue(target);
			}
		}
	}
}
