namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI
{
    /// <summary>
    /// The design capacity and the current full-charge capacity that the capacity bar shows.
    /// </summary>
    public class BatteryCapacityBar
    {
        public BatteryCapacityBar(int originalCapacity, int currentCapacity)
        {
            OriginalCapacity = originalCapacity;
            CurrentCapacity = currentCapacity;
        }

        public int OriginalCapacity { get; private set; }

        public int CurrentCapacity { get; private set; }
    }
}
