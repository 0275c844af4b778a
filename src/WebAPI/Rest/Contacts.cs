/*
 * Authenticated endpoints to list, read, create and update contacts. Each one is scoped to the
 * calling user's UserID taken from the request context. Contact bodies are deserialized as
 * Contact, and the results are returned as JSON.
 */
using FM.TheRest.Server;
using RalreRa.Core.Models;
using Newtonsoft.Json;
using RalreRa.Core.Models.Binding;
using RalreRa.Server;
using RalreRa.Server.Managers;

namespace RalreRa.WebAPI.Rest
{
	[TheRestSecurity(true)]
	public class Contacts
	{
		[TheRestEvent(EventType.Get, "/v1/collage/contacts")]
		public static void ListContacts(object sender, TheRestEventArgs e)
		{
			var user = AuthenticationManager.GetCurrentIdentity(e.Context);

			e.ResponseJson = JsonConvert.SerializeObject(ContactManager.GetContacts(user.UserID));
		}

		[TheRestEvent(EventType.Get, "/v1/collage/contacts/{contactId}")]
		public static void GetContact(object sender, TheRestEventArgs e)
		{
			var user = AuthenticationManager.GetCurrentIdentity(e.Context);

			// contactId comes from the route as an int, and the lookup pairs it with the current
			// user.
			e.ResponseJson = JsonConvert.SerializeObject(ContactManager.GetContact(user.UserID, e.GetParameter<int>("contactId")));
		}

		[TheRestEvent(EventType.Post, "/v1/collage/contacts/{contactId}")]
		public static void UpdateContact(object sender, TheRestEventArgs e)
		{
			var contact = JsonConvert.DeserializeObject<Contact>(e.RequestJson);

			var user = AuthenticationManager.GetCurrentIdentity(e.Context);

			// For an update, the target id is taken from the route, not from the posted contact.
			e.ResponseJson = JsonConvert.SerializeObject(ContactManager.UpdateContact(user.UserID, e.GetParameter<int>("contactId"), contact));
		}

		[TheRestEvent(EventType.Post, "/v1/collage/contacts")]
		public static void CreateContact(object sender, TheRestEventArgs e)
		{
			var contact = JsonConvert.DeserializeObject<Contact>(e.RequestJson);

			var user = AuthenticationManager.GetCurrentIdentity(e.Context);

			e.ResponseJson = JsonConvert.SerializeObject(ContactManager.CreateContact(user.UserID, contact));
		}
	}
}
