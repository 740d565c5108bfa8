using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void Collect_HandsTheFirmwareRecords_OrNamesTheDataClassMissing()
        {
            Machine.Use(Machine.Device());
            var collector = new Collector();
            new BatteryProvider().CollectNewDataClasses(new ProviderStateFile(), collector);
            Assert.Equal(new[] { "00777 2025/06/10", "00888 2020/06/15" }, collector.Current.Cast<BatteryDataClass>().Select(b => b.SerialNumber));
            Assert.Empty(collector.Missing);

            JObject device = Machine.Device();
            device["wmi"]["root\\cimv2"]["Win32_Battery"] = new JArray();
            Machine.Use(device);
            collector = new Collector();
            new BatteryProvider().CollectNewDataClasses(new ProviderStateFile(), collector);
            Assert.Empty(collector.Current);
            Assert.Equal(new[] { typeof(BatteryDataClass) }, collector.Missing);
        }
    }
}
