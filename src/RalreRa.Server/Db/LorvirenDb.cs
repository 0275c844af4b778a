/*
 * Entity Framework context with one set per BaseModel entity. Managers open a short-lived instance
 * per call, so the entities they return are detached. Navigation properties are not virtual, so
 * they are never lazy-loaded.
 */
using System.Data.Entity;
using RalreRa.Core.Models;

namespace RalreRa.Server.Db
{
	public class LorvirenDb : DbContext
	{
		/// <summary>
		/// Names the connection string to use, or by convention the database.
		/// </summary>
		public LorvirenDb() : base("LorvirenDb")
		{
		}

		public DbSet<Product> Products { get; set; }
		public DbSet<Company> Companies { get; set; }
		public DbSet<User> Users { get; set; }
		public DbSet<Contact> Contacts { get; set; }
		public DbSet<Session> Sessions { get; set; }
		public DbSet<SessionParticipant> SessionParticipants { get; set; }
		public DbSet<SessionMessage> SessionMessages { get; set; }
		public DbSet<Invitation> Invitations { get; set; }
		public DbSet<Location> Locations { get; set; }
		public DbSet<InternalChat> InternalChats { get; set; }
		public DbSet<InternalChatMessage> InternalChatMessages { get; set; }
		public DbSet<InternalChatFile> InternalChatFiles { get; set; }
		public DbSet<InternalChatInvitation> InternalChatInvitations { get; set; }
		public DbSet<Device> Devices { get; set; }
		public DbSet<License> Licenses { get; set; }
	}
}
