/*
 * Property bag for the first Win32_Battery row; Status is "Unknown" when WMI reports none.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    public class BatteryWin32Data
    {
        public string BatteryInstance { get; set; }

        public int DesignCapacity { get; set; }

        public int DesignVoltage { get; set; }

        public string Status { get; set; }
    }
}
