using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    /// <summary>
    /// One source of battery records: Fusion, BatteryTest (CASL) or WMI.
    /// </summary>
    public interface IBatteryDataStrategy
    {
        List<BatteryDataClass> GetBatteryData();
    }
}
