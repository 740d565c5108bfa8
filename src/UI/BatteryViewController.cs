namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI
{
    using API;
    using Commons.Interfaces;
    using System.Collections.Generic;
    using System.Linq;
    using DataClasses.Battery;

    /// <summary>
    /// Gives the host the battery view of the records it hands in.
    /// </summary>
    public class BatteryViewController : IProviderViewController
    {
        public object GetView(IEnumerable<object> dataClasses, int batteryIndex)
        {
            var dataSource = new DataSource<BatteryProvider, BatteryDataClass>(dataClasses.OfType<BatteryDataClass>());
            return new BatteryControl(dataSource, batteryIndex);
        }
    }
}
