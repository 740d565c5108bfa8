// Replacements for the client's device helpers, answered from the stand-in machine's WMI rows
// (see ProviderDataQuery): battery presence, system serial number and the BIOS born-on date.
using System;
using System.Globalization;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils
{
    public static class PowerOptimizationUtils
    {
        /// <summary>
        /// True when a Win32_Battery row exists.
        /// </summary>
        public static bool IsDeviceWithBattery
        {
            get { return new ProviderDataQuery("SELECT * FROM Win32_Battery").MoveNext(); }
        }
    }
}

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class SystemInfoUtils
    {
        /// <summary>
        /// The Win32_BIOS serial number, or null when there is none.
        /// </summary>
        public static string DeviceSerialNumber
        {
            get
            {
                var query = new ProviderDataQuery("SELECT * FROM Win32_BIOS");
                return query.MoveNext() ? query.ReadString("SerialNumber") : null;
            }
        }
    }

    public static class SystemUtils
    {
        /// <summary>
        /// The BIOS setting "Born On Date" (yyyy/MM/dd), or null when it is absent or does not parse.
        /// </summary>
        public static DateTime? ReadBornOnDate()
        {
            var query = new ProviderDataQuery("SELECT * FROM HP_BIOSSetting where Name ='Born On Date'", @"root\IXVEVO\InstrumentedBIOS");
            DateTime bornOnDate;
            if (query.MoveNext() && DateTime.TryParseExact(query.ReadString("Value"), "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out bornOnDate))
                return bornOnDate;
            return null;
        }
    }
}
