/*
 * Exercises BatteryProvider against JSON device fixtures that Machine.Use installs before each
 * provider call. It covers the firmware path (GetDataForHPFusionDevice), the WMI path
 * (GetDataForNonHPDevice) and CollectNewDataClasses, which hands a Collector either the battery
 * records or the missing data class. Most tests copy Machine.Device(), change one value in its
 * JSON, install it again and then build a new provider, so each case isolates one rule.
 */
using System;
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
            // With the unmodified fixture, both firmware batteries reach the collector in fixture
            // order, and nothing is reported missing.
            Machine.Use(Machine.Device());
            var collector = new Collector();
            new BatteryProvider().CollectNewDataClasses(new ProviderStateFile(), collector);
            Assert.Equal(new[] { Machine.RecentSerial, "00888 2020/06/15" }, collector.Current.Cast<BatteryDataClass>().Select(b => b.SerialNumber));
            Assert.Empty(collector.Missing);

            JObject device = Machine.Device();
            // An empty Win32_Battery list stands for a machine without batteries, so no records
            // are collected and the battery data class itself is reported missing.
            device["wmi"]["root\\cimv2"]["Win32_Battery"] = new JArray();
            Machine.Use(device);
            // A new collector keeps the first run's records and missing types out of these
            // assertions.
            collector = new Collector();
            new BatteryProvider().CollectNewDataClasses(new ProviderStateFile(), collector);
            Assert.Empty(collector.Current);
            Assert.Equal(new[] { typeof(BatteryDataClass) }, collector.Missing);
        }

        [Fact]
        public void Fusion_GivesEachFirmwareBatteryWithItsLabelWarrantyAndBiosValues()
        {
            Machine.Use(Machine.Device());
            var batteries = new BatteryProvider().GetDataForHPFusionDevice();

            Assert.Equal(2, batteries.Count);
            BatteryDataClass primary = batteries[0], secondary = batteries[1];
            Assert.Equal(new object[] { "primary", 1, Machine.RecentSerial, 56000, 50000, 40000, 80, 0, 2 },
                new object[] { primary.BatteryInstance, primary.Instance, primary.SerialNumber, primary.DesignCapacity, primary.FullChargeCapacity, primary.RemainingCapacity, primary.CycleCount, primary.TestResult, primary.InstalledCount });
            Assert.Equal(new object[] { "ABCDE", "12", "A3", new DateTime(2023, 1, 1) }, new object[] { primary.CTAssembly, primary.CTSupplier, primary.CTRevision, primary.CTMfgWeek });
            Assert.Equal("InWarranty", primary.WarrStatus);
            // The expected warranty date is Machine.Recent plus 1095 days (3*365), alongside the
            // InWarranty status.
            Assert.Equal(Machine.Recent.AddDays(3 * 365), primary.WarDate);
            Assert.Equal("Enabled - Activated", primary.AdapBattOptimizer);
            // The leading asterisk marks the option currently selected in the BIOS choice list,
            // and the list is passed through unchanged.
            Assert.Equal("*Maximize my battery health,Standard", primary.BatteryCare);
            Assert.Equal(new object[] { "secondary", 2, "00888 2020/06/15", 1, "FGHIJ", new DateTime(2020, 6, 10) },
                new object[] { secondary.BatteryInstance, secondary.Instance, secondary.SerialNumber, secondary.TestResult, secondary.CTAssembly, secondary.CTMfgWeek });
        }

        [Fact]
        public void Fusion_SkipsOnlyAnInvalidFirstBattery()
        {
            JObject device = Machine.Device();
            // Putting the placeholder serial on the first firmware battery removes only that
            // battery, and the second is still returned.
            device["fusion"][0]["SerialNumber"] = "00001 2000/01/31";
            Machine.Use(device);

            Assert.Equal(new[] { "00888 2020/06/15" }, new BatteryProvider().GetDataForHPFusionDevice().Select(b => b.SerialNumber));
        }

        [Fact]
        public void Wmi_MatchesEachBatteryByInstanceName()
        {
            Machine.Use(Machine.Device());
            var batteries = new BatteryProvider().GetDataForNonHPDevice();

            Assert.Equal(new[] { "00123 2022/05/17/primary/52000/47000/30000/12100/120/9000/SMP", "00456 2023/02/01/secondary/24000/23000/20000/12300/45/4000/LGC" },
                batteries.Select(b => string.Join("/", b.SerialNumber, b.BatteryInstance, b.DesignCapacity, b.FullChargeCapacity, b.RemainingCapacity, b.Voltage, b.CycleCount, b.DischargeRate, b.Manufacturer)));
            Assert.All(batteries, b => Assert.Equal("NA", b.WarrStatus));
        }

        [Fact]
        public void Wmi_KeepsABatteryWhoseRemainingCapacityIsNotANumber()
        {
            JObject device = Machine.Device();
            // BatteryStatus entry 1 belongs to the primary battery, which shows that status rows
            // are matched by instance name rather than by position. A non-numeric capacity becomes
            // -1 while the rest of the record, such as Voltage, is still read.
            device["wmi"]["ROOT\\WMI"]["BatteryStatus"][1]["RemainingCapacity"] = "n/a";
            Machine.Use(device);
            BatteryDataClass battery = new BatteryProvider().GetDataForNonHPDevice().First();

            Assert.Equal(new[] { -1, 12100 }, new[] { battery.RemainingCapacity, battery.Voltage });
        }

        [Fact]
        public void InvalidSerials_ComeFromTheConfiguration_ElseFromThePlaceholder()
        {
            // The configured invalid serial has surrounding spaces and still excludes the battery
            // with that serial, so the comparison ignores the padding.
            Machine.Use(Machine.Device(), JObject.Parse("{ 'providers': { 'Battery': { 'invalidBatteryId': [ ' 00123 2022/05/17 ' ] } } }"));
            Assert.Equal(new[] { "00456 2023/02/01" }, new BatteryProvider().GetDataForNonHPDevice().Select(b => b.SerialNumber));

            JObject device = Machine.Device();
            // With no configuration, the placeholder serial counts as invalid, so the secondary
            // battery carrying it is dropped.
            device["wmi"]["ROOT\\WMI"]["BatteryStaticData"][1]["SerialNumber"] = "00001 2000/01/31";
            Machine.Use(device);
            Assert.Equal(new[] { "00123 2022/05/17" }, new BatteryProvider().GetDataForNonHPDevice().Select(b => b.SerialNumber));
        }

        /// <summary>
        /// A '*' prefix marks the selected option in each comma-separated BIOS value. An enabled
        /// extender reports the status's selection. The disabled row reads Not Activated even
        /// though the status selects Activated. An empty extender value yields Not Supported.
        /// </summary>
        [Theory]
        [InlineData("Disable,*Enable", "*Activated,Not Activated", "Enabled - Activated")]
        [InlineData("Disable,*Enable", "Activated,*Not Activated", "Enabled - Not Activated")]
        [InlineData("*Disable,Enable", "*Activated,Not Activated", "Disabled - Not Activated")]
        [InlineData("", "*Activated,Not Activated", "Not Supported")]
        public void AdaptiveBatteryExtender_CombinesTheSettingAndItsStatus(string extender, string status, string expected)
        {
            JObject device = Machine.Device();
            // In this fixture, entries 1 and 2 of HP_BIOSSetting are the extender setting and its
            // status.
            var settings = device["wmi"]["root\\IXVEVO\\InstrumentedBIOS"]["HP_BIOSSetting"];
            settings[1]["Value"] = extender;
            settings[2]["Value"] = status;
            Machine.Use(device);

            Assert.Equal(expected, new BatteryProvider().GetDataForHPFusionDevice()[0].AdapBattOptimizer);
        }
    }
}
