/*
 * Creates, lists and updates licenses, each operation on a fresh context; there is no delete.
 */
using System.Collections.Generic;
using System.Linq;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class LicenseManager
	{
		public static License CreateLicense(License license)
		{
			using (var db = new LorvirenDb())
			{
				db.Licenses.Add(license);
				db.SaveChanges();
				// Carries the database key after SaveChanges.
				return license;
			}
		}

		public static License GetLicense(int id)
		{
			// Returns null for an unknown id.
			using (var db = new LorvirenDb())
				return db.Licenses.Find(id);
		}

		public static List<License> GetLicenses()
		{
			using (var db = new LorvirenDb())
				return db.Licenses.ToList();
		}

		public static License UpdateLicense(int id, License license)
		{
			using (var db = new LorvirenDb())
			{
				var row = db.Licenses.Find(id);
				// Copies the four data fields; the row keeps its Id.
				row.CompanyId = license.CompanyId;
				row.ProductId = license.ProductId;
				row.Seats = license.Seats;
				row.Expires = license.Expires;
				db.SaveChanges();
				return row;
			}
		}
	}
}
