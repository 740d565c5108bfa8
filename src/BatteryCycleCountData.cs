namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    /// <summary>
    /// One BatteryCycleCount WMI instance.
    /// </summary>
    public class BatteryCycleCountData
    {
        public string InstanceName { get; set; }

        public int CycleCount { get; set; }
    }
}
