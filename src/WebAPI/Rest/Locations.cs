/*
 * Records a location reported by the signed-in user. The posted Location's UserId is overwritten
 * with the caller's id before TrackLocation runs, and the same object is echoed back as JSON.
 */
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest
{
    [TheRestSecurity(true)]
    public class Locations
    {
        [TheRestEvent(EventType.Create, "/v1/locations")]
        public static void TrackLocation(object sender, TheRestEventArgs e)
        {
            var loc = JsonConvert.DeserializeObject<Location>(e.RequestJson);
            loc.UserId = AuthenticationManager.GetCurrentIdentity(e.Context).UserID;
            LocationManager.TrackLocation(loc);
            e.ResponseJson = JsonConvert.SerializeObject(loc);
        }


    }
}
