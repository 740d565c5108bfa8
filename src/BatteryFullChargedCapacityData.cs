namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    /// <summary>
    /// One BatteryFullChargedCapacity WMI instance.
    /// </summary>
    public class BatteryFullChargedCapacityData
    {
        public string InstanceName { get; set; }

        public int FullChargedCapacity { get; set; }
    }
}
