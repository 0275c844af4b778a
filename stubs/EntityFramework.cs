// Stand-in for EntityFramework 6 with its database: EF6 has no provider for a database that runs here (see DESIGN.md), so rows live in memory and in a JSON file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity.Migrations;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace System.Data.Entity
{
	public interface IDatabaseInitializer<TContext>
	{
		void InitializeDatabase(TContext context);
	}

	public static class Database
	{
		internal static readonly Dictionary<Type, Action<DbContext>> Initializers = new Dictionary<Type, Action<DbContext>>();

		public static void SetInitializer<TContext>(IDatabaseInitializer<TContext> strategy) where TContext : DbContext
		{
			lock (DbContext.L)
				Initializers[typeof(TContext)] = c => strategy.InitializeDatabase((TContext)c);
		}
	}

	public class MigrateDatabaseToLatestVersion<TContext, TConfiguration> : IDatabaseInitializer<TContext>
		where TContext : DbContext where TConfiguration : DbMigrationsConfiguration<TContext>, new()
	{
		public void InitializeDatabase(TContext context)
		{
			// This stub runs Seed only when the data file did not exist yet, while EF6 runs Seed
			// each time this initializer runs.
			if (context.S.Fresh)
				new TConfiguration().RunSeed(context);
			context.SaveChanges();
		}
	}

	class Store
	{
		public string Path;
		public bool Fresh, Ready;
		public JObject Raw;
		public Dictionary<Type, IList> Lists = new Dictionary<Type, IList>();
	}

	class Resolver : DefaultContractResolver
	{
		protected override List<MemberInfo> GetSerializableMembers(Type t)
		{
			return t.GetProperties().Cast<MemberInfo>().ToList();
		}

		protected override JsonProperty CreateProperty(MemberInfo m, MemberSerialization s)
		{
			var p = base.CreateProperty(m, s);
			var t = p.PropertyType;
			var e = t.GetInterfaces().Concat(new[] { t }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
			p.Writable = ((PropertyInfo)m).GetSetMethod(true) != null;
			p.Ignored = !p.Writable || DbContext.IsEntity(t) || e != null && DbContext.IsEntity(e.GetGenericArguments()[0]);
			return p;
		}
	}

	public class DbContext : IDisposable
	{
		internal static readonly object L = new object();
		static readonly Dictionary<string, Store> Stores = new Dictionary<string, Store>();
		static readonly JsonSerializer Ser = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new Resolver() });
		internal readonly Store S;
		internal readonly List<Action> Pending = new List<Action>();

		public DbContext(string nameOrConnectionString)
		{
			var n = nameOrConnectionString.StartsWith("name=") ? nameOrConnectionString.Substring(5) : nameOrConnectionString;
			var cs = ConfigurationManager.ConnectionStrings[n]?.ConnectionString ?? n;
			if (cs.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
				cs = cs.Substring(12);
			var path = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, cs.Split(';')[0]));
			foreach (var p in GetType().GetProperties())
				if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
					p.SetValue(this, Activator.CreateInstance(p.PropertyType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null));
			lock (L)
			{
				if (!Stores.TryGetValue(path, out S))
				{
					var fresh = !File.Exists(path);
					Stores[path] = S = new Store { Path = path, Fresh = fresh, Raw = fresh ? new JObject() : JObject.Parse(File.ReadAllText(path)) };
				}
				Action<DbContext> init;
				if (!S.Ready && Database.Initializers.TryGetValue(GetType(), out init))
				{
					S.Ready = true;
					init(this);
				}
			}
		}

		public DbSet<T> Set<T>() where T : class
		{
			return new DbSet<T>(this);
		}

		/// <summary>
		/// This stub returns only the number of queued Add and Remove calls, while EF6 counts every
		/// entry it writes. Loaded entities here are the shared stored objects, so edits to them
		/// show at once in every context and reach the file at the next save.
		/// </summary>
		public int SaveChanges()
		{
			lock (L)
			{
				var n = Pending.Count;
				Pending.ForEach(a => a());
				Pending.Clear();
				foreach (var l in S.Lists.ToList())
					S.Raw[l.Key.Name] = JArray.FromObject(l.Value, Ser);
				Directory.CreateDirectory(Path.GetDirectoryName(S.Path));
				File.WriteAllText(S.Path, S.Raw.ToString(Formatting.None));
				return n;
			}
		}

		/// <summary>
		/// Does nothing in this stub; in EF6, Dispose releases the context and its connection.
		/// </summary>
		public void Dispose()
		{
		}

		internal static int Id(object o)
		{
			return (int)o.GetType().GetProperty("Id").GetValue(o);
		}

		internal static bool IsEntity(Type t)
		{
			return t.IsClass && t != typeof(string) && t.GetProperty("Id")?.PropertyType == typeof(int);
		}

		internal IList Rows(Type t)
		{
			lock (L)
			{
				IList l;
				var lt = typeof(List<>).MakeGenericType(t);
				if (!S.Lists.TryGetValue(t, out l))
					S.Lists[t] = l = (IList)(S.Raw[t.Name]?.ToObject(lt, Ser) ?? Activator.CreateInstance(lt));
				return l;
			}
		}

		internal T Fix<T>(T o)
		{
			if (o != null)
				foreach (var p in o.GetType().GetProperties())
				{
					var k = o.GetType().GetProperty(p.Name + "Id");
					if (!IsEntity(p.PropertyType) || !p.CanWrite || k == null || k.PropertyType != typeof(int) && k.PropertyType != typeof(int?))
						continue;
					var id = (int?)k.GetValue(o);
					var x = p.GetValue(o);
					if ((id ?? 0) == 0 && x != null)
					{
						if (Id(x) != 0)
							k.SetValue(o, Id(x));
					}
					else
						p.SetValue(o, Rows(p.PropertyType).Cast<object>().FirstOrDefault(r => Id(r) == id));
				}
			return o;
		}
	}

	public class DbSet<T> : IQueryable<T> where T : class
	{
		readonly DbContext c;

		internal DbSet(DbContext c)
		{
			this.c = c;
		}

		List<T> Rows => (List<T>)c.Rows(typeof(T));

		IQueryable<T> Q
		{
			get
			{
				lock (DbContext.L)
					return Rows.Select(c.Fix).ToList().AsQueryable();
			}
		}

		public Type ElementType => typeof(T);
		public Expression Expression => Q.Expression;
		public IQueryProvider Provider => Q.Provider;

		public T Add(T entity)
		{
			var l = Rows;
			c.Pending.Add(() =>
			{
				// Each set keeps the last Id it gave, as an identity column does: a deleted row's Id is not given again.
				var ids = (JObject)(c.S.Raw["$ids"] ?? (c.S.Raw["$ids"] = new JObject()));
				var last = Math.Max((int?)ids[typeof(T).Name] ?? 0, l.Count == 0 ? 0 : l.Max(DbContext.Id));
				if (DbContext.Id(entity) == 0)
					entity.GetType().GetProperty("Id").SetValue(entity, last + 1);
				ids[typeof(T).Name] = Math.Max(last, DbContext.Id(entity));
				l.Add(c.Fix(entity));
			});
			return entity;
		}

		public T Remove(T entity)
		{
			var l = Rows;
			c.Pending.Add(() => l.RemoveAll(r => DbContext.Id(r) == DbContext.Id(entity)));
			return entity;
		}

		/// <summary>
		/// Only the first key is used, as an int, and rows added but not yet saved are not found,
		/// unlike EF6, which also searches added entities.
		/// </summary>
		public T Find(params object[] keys)
		{
			var id = Convert.ToInt32(keys[0]);
			lock (DbContext.L)
				return c.Fix(Rows.FirstOrDefault(r => DbContext.Id(r) == id));
		}

		public IEnumerator<T> GetEnumerator() => Q.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}

namespace System.Data.Entity.Migrations
{
	public class DbMigrationsConfiguration<TContext> where TContext : DbContext
	{
		public bool AutomaticMigrationsEnabled { get; set; }

		protected virtual void Seed(TContext context)
		{
		}

		internal void RunSeed(TContext context) => Seed(context);
	}
}
