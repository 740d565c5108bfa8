// Replacement for the client's CASL helper (the BIOS utility is not to be had here): CASL is
// present when the device file has a "casl" object, whose members are its values by name.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Stubs;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class CaslUtils
    {
        public static bool CaslPresent
        {
            get { return JsonSettings.Device("casl") is JObject; }
        }

        /// <summary>
        /// Throws when the value is absent.
        /// </summary>
        public static T GetCaslValue<T>(string name)
        {
            JToken value = JsonSettings.Device("casl")?[name];
            if (value == null)
                throw new KeyNotFoundException("CASL value not found: " + name);
            return value.ToObject<T>();
        }
    }
}
