/*
 * Contact kinds and user presence states; the default values are Personal and Offline.
 */
namespace RalreRa.Core.Enums
{
	public enum ContactType
	{
		Personal,
		Business
	}

	public enum PresenceStatus
	{
		Offline,
		Online,
		Busy
	}
}
