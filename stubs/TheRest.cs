// Stand-in for Frozen Mountain's TheRest (FM.TheRest, FM.TheRest.Server): the REST server, routing to [TheRestEvent] handlers found by reflection.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace FM.TheRest
{
	public class Range
	{
		public Range(int start, int length, int total)
		{
			Start = start;
			Length = length;
			Total = total;
		}

		public int Start { get; set; }
		public int Length { get; set; }
		public int Total { get; set; }
	}
}

namespace FM.TheRest.Server
{
	public enum EventType { Read, Get, Create, Post, Update, Delete }

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
	public class TheRestEventAttribute : Attribute
	{
		public TheRestEventAttribute(EventType type, string path)
		{
			Type = type;
			Path = path;
		}

		public EventType Type { get; }
		public string Path { get; }
		public int Order { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	public class TheRestSecurityAttribute : Attribute
	{
		public TheRestSecurityAttribute(bool secure)
		{
			Secure = secure;
		}

		public bool Secure { get; }
	}

	public class TheRestEventArgs : EventArgs
	{
		internal Dictionary<string, string> Parameters;

		public HttpContextBase Context { get; internal set; }
		public string RequestJson { get; internal set; }
		public string ResponseJson { get; set; }
		public byte[] ResponseBytes { get; set; }
		public Range ResponseRange { get; set; }
		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

		public string GetParameter(string name) => Parameters.TryGetValue(name, out var value) ? value : null;
		public T GetParameter<T>(string name) => (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(GetParameter(name));
	}

	public static class TheRestServer
	{
		internal static readonly Dictionary<Type, HttpStatusCode> Exceptions = new Dictionary<Type, HttpStatusCode>();

		public static bool VerboseExceptions { get; set; }
		public static Func<Exception, string> DefaultSerializeExceptionToJson { get; set; } = ex => JsonConvert.SerializeObject(VerboseExceptions ? ex.ToString() : ex.Message);

		public static void RegisterException<T>(HttpStatusCode status) where T : Exception
		{
			Exceptions[typeof(T)] = status;
		}
	}

	public static class RequestHandler
	{
		class Route
		{
			public string Verb;
			public string[] Segments;
			public int Order;
			public int Variables;
			public bool Secure;
			public MethodInfo Method;
		}

		static readonly Lazy<List<Route>> routes = new Lazy<List<Route>>(FindRoutes);

		static string[] Split(string path) => (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

		static List<Route> FindRoutes()
		{
			var found = new List<Route>();
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.GlobalAssemblyCache))
			{
				try
				{
					foreach (var type in assembly.GetTypes())
					{
						foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.IsDefined(typeof(TheRestEventAttribute), false)))
						{
							var security = method.GetCustomAttribute<TheRestSecurityAttribute>() ?? type.GetCustomAttribute<TheRestSecurityAttribute>();
							foreach (var attribute in method.GetCustomAttributes<TheRestEventAttribute>())
							{
								var segments = Split(attribute.Path);
								found.Add(new Route
								{
									Verb = attribute.Type <= EventType.Get ? "GET" : attribute.Type <= EventType.Post ? "POST" : attribute.Type == EventType.Update ? "PUT" : "DELETE",
									Segments = segments,
									Order = attribute.Order,
									Variables = segments.Count(s => s.StartsWith("{")),
									Secure = security?.Secure ?? true,
									Method = method
								});
							}
						}
					}
				}
				catch
				{
				}
			}
			return found.OrderBy(r => r.Order).ThenBy(r => r.Variables).ToList();
		}

		static Dictionary<string, string> Match(string[] template, string[] segments)
		{
			if (template.Length != segments.Length)
			{
				return null;
			}
			var parameters = new Dictionary<string, string>();
			for (var i = 0; i < template.Length; i++)
			{
				if (template[i].StartsWith("{") && template[i].EndsWith("}"))
				{
					parameters[template[i].Substring(1, template[i].Length - 2)] = Uri.UnescapeDataString(segments[i]);
				}
				else if (!string.Equals(template[i], segments[i], StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}
			}
			return parameters;
		}

		public static void ProcessRequestBase(HttpContextBase context)
		{
			var request = context.Request;
			var response = context.Response;
			var origin = request.Headers["Origin"];
			response.AddHeader("Access-Control-Allow-Origin", origin ?? "*");
			if (origin != null)
			{
				response.AddHeader("Access-Control-Allow-Credentials", "true");
			}
			if (request.HttpMethod == "OPTIONS")
			{
				response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
				response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] ?? "Content-Type");
				return;
			}

			var segments = Split(request.PathInfo);
			Dictionary<string, string> parameters = null;
			var route = routes.Value.FirstOrDefault(r => r.Verb == request.HttpMethod && (parameters = Match(r.Segments, segments)) != null);
			if (route == null)
			{
				response.StatusCode = (int)HttpStatusCode.NotFound;
				response.Write("\"Not found.\"");
				return;
			}

			var e = new TheRestEventArgs { Context = context, Parameters = parameters };
			try
			{
				if (route.Secure && context.User?.Identity?.IsAuthenticated != true)
				{
					throw new UnauthorizedAccessException("Unauthorized.");
				}
				e.RequestJson = request.InputStream == null ? "" : new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
				route.Method.Invoke(null, new object[] { null, e });
			}
			catch (Exception ex)
			{
				if (ex is TargetInvocationException && ex.InnerException != null)
				{
					ex = ex.InnerException;
				}
				var type = ex.GetType();
				while (type != null && !TheRestServer.Exceptions.ContainsKey(type))
				{
					type = type.BaseType;
				}
				response.StatusCode = (int)(type == null ? HttpStatusCode.InternalServerError : TheRestServer.Exceptions[type]);
				response.ContentType = "application/json; charset=utf-8";
				response.Write(TheRestServer.DefaultSerializeExceptionToJson(ex));
				return;
			}

			response.StatusCode = (int)e.StatusCode;
			var range = e.ResponseRange;
			if (range != null)
			{
				response.AddHeader("Content-Range", "items " + range.Start + "-" + (range.Start + range.Length - 1) + "/" + range.Total);
			}
			if (e.ResponseBytes != null)
			{
				// the handler leaves its own type here; other bytes go as octet-stream
				response.ContentType = context.Items["hack-content-type"] as string ?? "application/octet-stream";
				response.BinaryWrite(e.ResponseBytes);
			}
			else
			{
				response.ContentType = "application/json; charset=utf-8";
				response.Write(e.ResponseJson ?? "");
			}
		}
	}
}
