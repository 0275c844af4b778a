/*
 * Before every kind of client request, reads an optional "mwc.location" extension, deserializes it
 * into a Location and records it through LocationManager. Any exception is logged and swallowed,
 * so a bad location value never stops the request itself.
 */
using System;
using FM.WebSync.Server;

using RalreRa.Server.Managers;
using FM.Server;
using RalreRa.Core.Models;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.WebSync
{
    public class Global
    {
        static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(Global));

        [WebSyncEvent(EventType.BeforeConnect | EventType.BeforeDisconnect | EventType.BeforeBind | EventType.BeforeUnbind | EventType.BeforeSubscribe | EventType.BeforeUnsubscribe | EventType.BeforePublish | EventType.BeforeNotify | EventType.BeforeService | EventType.BeforeRequest)]
        public static void TrackLocation(Object sender, WebSyncEventArgs e)
        {
            try
            {
                var strLocation = e.GetExtensionValueJson("mwc.location");
                // An absent or empty extension skips tracking entirely; malformed JSON throws
                // inside the try and ends up only in the log.
                if (!string.IsNullOrEmpty(strLocation))
                {
                    var l = JsonConvert.DeserializeObject<Location>(strLocation);
                    LocationManager.TrackLocation(l);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }
    }
}
