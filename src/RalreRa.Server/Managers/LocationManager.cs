/*
 * Stores a location sample stamped with the server's UTC time, replacing any client-sent Time.
 */
using System;
using RalreRa.Core.Models;
using RalreRa.Server.Db;

namespace RalreRa.Server.Managers
{
	public static class LocationManager
	{
		public static void TrackLocation(Location location)
		{
			using (var db = new LorvirenDb())
			{
				location.Time = DateTime.UtcNow;
				db.Locations.Add(location);
				db.SaveChanges();
			}
		}
	}
}
