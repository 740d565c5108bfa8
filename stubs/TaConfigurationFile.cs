// Replacement for the client's configuration file: the JSON file named by BATTERY_CONFIG_FILE.
// Dotted keys such as "providers.Battery.invalidBatteryId" are paths in the JSON.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Stubs;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Configuration
{
    public class TaConfigurationFile
    {
        private readonly JObject _configuration;

        private TaConfigurationFile(JObject configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Null when there is no configuration file.
        /// </summary>
        public static TaConfigurationFile Instance
        {
            get
            {
                JObject configuration = JsonSettings.Read("BATTERY_CONFIG_FILE");
                return configuration == null ? null : new TaConfigurationFile(configuration);
            }
        }

        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        public List<T> ReadList<T>(string key)
        {
            return _configuration.SelectToken(key)?.ToObject<List<T>>();
        }

        public bool? ReadBool(string key)
        {
            return _configuration.SelectToken(key)?.ToObject<bool?>();
        }
    }
}
