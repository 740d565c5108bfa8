// Stand-in settings for the stubs: reads the JSON file that an environment variable names.
// BATTERY_DEVICE_FILE is the stand-in machine (its "wmi" classes, "casl" values and "fusion"
// batteries); BATTERY_CONFIG_FILE is the client configuration. A missing file reads as null.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    internal static class JsonSettings
    {
        internal static JObject Read(string variable)
        {
            string path = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : JObject.Parse(File.ReadAllText(path));
        }

        internal static JToken Device(string section)
        {
            return Read("BATTERY_DEVICE_FILE")?[section];
        }
    }
}
