/*
 * Migration settings for the database context, with automatic schema migrations allowed.
 */
using System.Data.Entity.Migrations;
using RalreRa.Server.Db;

namespace RalreRa.Server.Migrations
{
	public sealed class Configuration : DbMigrationsConfiguration<LorvirenDb>
	{
		public Configuration()
		{
			AutomaticMigrationsEnabled = true;
		}
	}
}
