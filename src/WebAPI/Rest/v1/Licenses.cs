/*
 * Creates, reads, lists and updates licenses through LicenseManager. Each handler passes the JSON
 * body or the licenseId route value straight through and returns the manager's result as JSON.
 * None of these calls uses the caller's identity.
 */
using FM.TheRest.Server;
using RalreRa.Core.Models;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest.v1
{
    [TheRestSecurity(true)]
    public class Licenses
    {
        [TheRestEvent(EventType.Create, "/v1/licenses")]
        public static void CreateLicense(object sender, TheRestEventArgs e)
        {
            var license = JsonConvert.DeserializeObject<License>(e.RequestJson);
            var result = LicenseManager.CreateLicense(license);
            e.ResponseJson = JsonConvert.SerializeObject(result);

        }

        [TheRestEvent(EventType.Read, "/v1/licenses/{licenseId}")]
        public static void GetLicense(object sender, TheRestEventArgs e)
        {
            e.ResponseJson = JsonConvert.SerializeObject(LicenseManager.GetLicense(e.GetParameter<int>("licenseId")));
        }

        [TheRestEvent(EventType.Read, "/v1/licenses")]
        public static void GetLicenseList(object sender, TheRestEventArgs e)
        {
            var licenses = LicenseManager.GetLicenses();
            e.ResponseJson = JsonConvert.SerializeObject(licenses);
        }

        [TheRestEvent(EventType.Update, "/v1/licenses/{licenseId}")]
        public static void UpdateLicense(object sender, TheRestEventArgs e)
        {
            var license = JsonConvert.DeserializeObject<License>(e.RequestJson);
            // The id comes from the route, not from the body, and both are handed to
            // UpdateLicense.
            var result = LicenseManager.UpdateLicense(e.GetParameter<int>("licenseId"), license);
            e.ResponseJson = JsonConvert.SerializeObject(result);
        }

    }
}
