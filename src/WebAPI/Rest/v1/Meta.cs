/*
 * Returns the registered entity type records and enum records in one JSON object with entities and
 * enums fields; the class is marked TheRestSecurity(false).
 */
using FM.TheRest.Server;
using RalreRa.Server.Managers;
using Newtonsoft.Json;

namespace RalreRa.WebAPI.Rest.v1
{
    [TheRestSecurity(false)]
    public class Meta
    {
        [TheRestEvent(EventType.Read, "/v1/meta/entities")]
        public static void GetEntities(object sender, TheRestEventArgs e)
        {
            var result = new { entities = TypeManager.GetRegisteredTypeRecords(), enums = EnumManager.GetRegisteredEnumRecords() };
            e.ResponseJson = JsonConvert.SerializeObject(result);
        }

    }
}
