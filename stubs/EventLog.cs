// Replacement for the client's event log: the event codes the provider uses, and a writer that
// puts each entry on one line of standard error.
using System;
using System.Diagnostics;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public enum WindowsEventCodes
    {
        FAIL,
        FAIL_BATTERY_TEST_PARSING,
        UNSUPPORTED_CASL_VERSION,
        UNSUPPORTED_CASL_COMMAND,
        ADAPTIVE_BATT_OPTIMIZER_NOT_SUPPORTED,
        TAC_Battery_Error_Code,
        TAC_Battery_NoData,
        BATTERY_TEST_2,
        BATTERY_TEST24,
        BATTERY_TEST26,
        BATTERY_TEST27,
        BATTERY_TEST28,
        BATTERY_TEST29,
        seBatteryProvider_AdaptiveExtenderBiosValueError,
        seBatteryProvider_BatteryCareFunction_Error,
        seBatteryProvider_BatteryStatusError,
        seBatteryProvider_GetBatteryAgeError,
        seBatteryProvider_GetBatteryWarrantyError,
        seBatteryProvider_GetSystemAgeError,
        seBatteryProvider_GetWin32BatteryDataError
    }
}

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class EventLogUtils
    {
        public static void WriteEntryInEvents(string message, EventLogEntryType entryType, WindowsEventCodes eventCode, string source, EventLogEntryType errorEntryType)
        {
            Console.Error.WriteLine($"{entryType} {source} {eventCode}: {message.Replace('\r', ' ').Replace('\n', ' ')}");
        }
    }
}
