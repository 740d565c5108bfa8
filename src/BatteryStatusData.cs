/*
 * Property bag for one BatteryStatus row; RemainingCapacity is -1 when its value could not be
 * read.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    public class BatteryStatusData
    {
        public string InstanceName { get; set; }

        public int RemainingCapacity { get; set; }

        public int Voltage { get; set; }

        public int ChargeRate { get; set; }

        public int DisChargeRate { get; set; }
    }
}
