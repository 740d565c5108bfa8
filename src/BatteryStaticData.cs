/*
 * Property bag for a battery's instance name, serial number, design capacity and manufacturer
 * name.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    public class BatteryStaticData
    {
        public string InstanceName { get; set; }

        public string SerialNumber { get; set; }

        public int DesignedCapacity { get; set; }

        public string ManufactureName { get; set; }
    }
}
