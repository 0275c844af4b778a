/*
 * Per-user address book. Reads and updates go through Own, which throws the same
 * UnauthorizedAccessException for a contact that is missing and for one that belongs to someone
 * else, so callers cannot tell the two apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class ContactManager
	{
		public static List<Contact> GetContacts(int userId)
		{
			using (var db = new LorvirenDb())
				return db.Contacts.Where(c => c.UserId == userId).ToList();
		}

		public static Contact GetContact(int userId, int contactId)
		{
			using (var db = new LorvirenDb())
				return Own(db, userId, contactId);
		}

		public static Contact CreateContact(int userId, Contact contact)
		{
			using (var db = new LorvirenDb())
			{
				// Client-sent Id and UserId are overwritten: the database assigns the key and the
				// caller owns the row.
				contact.Id = 0;
				contact.UserId = userId;
				db.Contacts.Add(contact);
				db.SaveChanges();
				return contact;
			}
		}

		public static Contact UpdateContact(int userId, int contactId, Contact contact)
		{
			using (var db = new LorvirenDb())
			{
				var row = Own(db, userId, contactId);
				// Only these four fields change; Id and UserId keep their stored values.
				row.Name = contact.Name;
				row.Email = contact.Email;
				row.Phone = contact.Phone;
				row.Type = contact.Type;
				db.SaveChanges();
				return row;
			}
		}

		static Contact Own(LorvirenDb db, int userId, int contactId)
		{
			var contact = db.Contacts.Find(contactId);
			if (contact == null || contact.UserId != userId)
				throw new UnauthorizedAccessException("This contact is not yours.");
			return contact;
		}
	}
}
