/*
 * Registers the caller's device for push notifications from a JSON body. It fills in a missing
 * notification network, removes the device entry for an old token when one is supplied, and then
 * adds or updates the current device under the signed-in user's id.
 */
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Core.Models.Binding;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class Devices
    {
        [TheRestEvent(EventType.Create, "/v1/devices")]
        public static void Register(object sender, TheRestEventArgs e)
        {
            var device = JsonConvert.DeserializeObject<RegisterDeviceModel>(e.RequestJson);
            // Default to GCM, if not specified.
            if (string.IsNullOrWhiteSpace(device.NotificationNetwork))
            {
                // The network is inferred from the token's form only when the client left it
                // blank. APN tokens are checked first, then the NONE form, and anything else falls
                // back to GCM. A value the client supplied is kept unchanged.
                if (NotificationManager.IsAPNToken(device.NotificationToken))
                {
                    device.NotificationNetwork = "APN";
                }
                else if (NotificationManager.IsNoneToken(device.NotificationToken))
                {
                    device.NotificationNetwork = "NONE";
                }
                else
                {
                    device.NotificationNetwork = "GCM";
                }
            }
            if (!string.IsNullOrWhiteSpace(device.OldNotificationToken))
            {
                // If an old token was provided, this means the token has refreshed itself.
                // Make sure we remove an old notification token before adding the new device.
                UserManager.DeleteUserDevice(new Device()
                {
                    UserId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID,
                    NotificationToken = device.OldNotificationToken,
                    UniqueId = device.UniqueId
                });
            }
            // The add runs only for a non-empty new token. With a null or empty token, only the
            // old-token removal (if any) happens and no response body is set.
            if (device.NotificationToken != null && device.NotificationToken.Length > 0)
            {
                var result = UserManager.AddOrUpdateUserDevice(new Device()
                {
                    UserId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID,
                    NotificationToken = device.NotificationToken,
                    NotificationNetwork = device.NotificationNetwork,
                    UniqueId = device.UniqueId,
                    DeviceDescription = device.DeviceDescription
                });
                e.ResponseJson = JsonConvert.SerializeObject(result);
            }


        }


    }
}
