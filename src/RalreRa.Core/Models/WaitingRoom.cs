/*
 * Waiting-room chat records, identified by Guid rather than by database ints; a ChatRequest pairs
 * a Chat with the requester's details and SMS fields.
 */
using System;

namespace RalreRa.Core.Models.WaitingRoom
{
	public class Chat
	{
		public Guid Id { get; set; }
		public Guid? UserClientId { get; set; }
	}

	public class ChatRequest
	{
		public Chat Chat { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string Question { get; set; }
		public string IpAddress { get; set; }
		public bool IsSMS { get; set; }
		public string TargetPhoneNumber { get; set; }
		public DateTime Time { get; set; }
	}

	public class ChatMessage
	{
		public int Id { get; set; }
		/// <summary>
		/// Nullable, so a message may carry no user id.
		/// </summary>
		public int? UserId { get; set; }
		public string Text { get; set; }
		public DateTime Time { get; set; }
	}
}
