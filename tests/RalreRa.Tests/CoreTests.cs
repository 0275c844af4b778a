/*
 * Checks the core helpers: parsing of ExtJS 4 filter, sort and page query parameters against a
 * model type, encrypted expiring tokens, the contract resolver that records which properties a
 * JSON body set, and the Singularize extension on each model's plural name.
 */
using System;
using System.Linq;
using System.Web;
using Common.ExtJS;
using Newtonsoft.Json;
using RalreRa.Core.Cryptography;
using RalreRa.Core.Enums;
using RalreRa.Core.Extensions;
using RalreRa.Core.Models;
using RalreRa.Core.Serialization;
using Xunit;

namespace RalreRa.Tests
{
	public class CoreTests
	{
		/// <summary>
		/// Puts the JSON, URL-encoded, after an unrelated "a=1" pair, so the parsers must pick out
		/// their own parameter.
		/// </summary>
		static string Query(string name, string json)
		{
			return "a=1&" + name + "=" + HttpUtility.UrlEncode(json);
		}

		[Fact]
		public void ExtJsParsing()
		{
			var filters = ExtJs4Filter.ParseQueryString(Query("filter", "[{'property':'id','value':'7'},{'property':'Type','value':'Business','operator':'ne'}]"), typeof(Contact))
				.Concat(ExtJs4Filter.ParseQueryString(Query("filter", "[{'property':'endTime','value':'2020-01-02T03:04:05'}]"), typeof(Session)))
				.Concat(ExtJs4Filter.ParseQueryString(Query("filter", "[{'property':'temporary','value':'true'}]"), typeof(User)));
			// Property names come back in model casing, values are converted to the property's
			// type (int 7, enum, DateTime, bool), and a missing operator becomes "eq".
			Assert.Equal(new object[] { "Id", 7, "eq", "Type", ContactType.Business, "ne", "EndTime", new DateTime(2020, 1, 2, 3, 4, 5), "eq", "Temporary", true, "eq" },
				filters.SelectMany(f => new[] { f.Property, f.Value, f.Operator }));
			Assert.Empty(ExtJs4Filter.ParseQueryString("a=1", typeof(User)));
			// An unknown property throws ArgumentException, and the message names the property.
			var e = Assert.Throws<ArgumentException>(() => ExtJs4Filter.ParseQueryString(Query("filter", "[{'property':'Nope','value':1}]"), typeof(User)));
			Assert.Contains("Nope", e.Message);
			var nvc = HttpUtility.ParseQueryString(Query("sort", "[{'property':'username','direction':'DESC'},{'property':'Id'}]") + "&start=20&limit=10");
			// A sort with no direction defaults to ASC.
			Assert.Equal(new[] { "Username DESC", "Id ASC" }, ExtJs4Sort.ParseQueryString(nvc, typeof(User)).Select(s => s.Property + " " + s.Direction));
			Assert.Throws<ArgumentException>(() => ExtJs4Sort.ParseQueryString(HttpUtility.ParseQueryString(Query("sort", "[{'property':'Nope'}]")), typeof(User)));
			var page = ExtJs4Page.ParseQueryString(nvc);
			Assert.Equal(new[] { 20, 10 }, new[] { page.Start, page.Length });
			// Without start and limit there is no page, so the result is null.
			Assert.Null(ExtJs4Page.ParseQueryString(HttpUtility.ParseQueryString("a=1")));
		}

		[Fact]
		public void Tokens()
		{
			var token = AES.CreateToken("file:42");
			// The token is URL-safe: escaping it changes nothing.
			Assert.Equal(token, Uri.EscapeDataString(token));
			Assert.Equal("file:42", AES.ParseToken(token));
			Assert.Null(AES.ParseToken(AES.CreateToken("file:42", TimeSpan.FromSeconds(-1))));
			var tampered = token.ToCharArray();
			// Changing one character must make the token fail to parse.
			tampered[20] = tampered[20] == 'A' ? 'B' : 'A';
			Assert.Null(AES.ParseToken(new string(tampered)));
			Assert.Null(AES.ParseToken("not a token"));
		}

		[Fact]
		public void ContractResolverReportsSpecifiedProperties()
		{
			var resolver = new PropertyTrackingContractResolver();
			var settings = SerializationSettings.GetDefaultSettings();
			settings.ContractResolver = resolver;
			var user = (User)JsonConvert.DeserializeObject("{'displayName':'Ann','Company':{'Name':'Acme'},'Temporary':true}", typeof(User), settings);
			Assert.Equal("Acme", user.Company.Name);
			// Only top-level properties are reported, in JSON order and model casing; Company's
			// nested Name is not listed.
			Assert.Equal(new[] { "DisplayName", "Company", "Temporary" }, resolver.GetSpecifiedProperties());
		}

		[Fact]
		public void Singularize()
		{
			foreach (var type in typeof(BaseModel).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseModel))))
			{
				var name = type.Name.ToLower();
				// Builds the plural by rule, for example "company" becomes "compan" plus "ies",
				// giving "companies", and expects Singularize to return the lower-case type name.
				Assert.Equal(name, (name.EndsWith("y") ? name.TrimEnd('y') + "ies" : name + "s").Singularize());
			}
		}
	}
}
