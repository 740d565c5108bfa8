/*
 * Writes the JSON device file and the optional configuration file that the stubs read, and points
 * the two environment variables at them. It also supplies a collector that keeps whatever a
 * provider hands it. Tests call Use before each strategy run; the fixed temp paths and
 * process-wide variables are shared by every test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using Newtonsoft.Json.Linq;
using Xunit;

// The device and configuration files are named by process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.Tests
{
    /// <summary>
    /// Writes the device and configuration files that the tests run on.
    /// </summary>
    internal static class Machine
    {
        /// <summary>
        /// The first firmware battery is made 100 days ago.
        /// </summary>
        internal static readonly DateTime Recent = DateTime.Today.AddDays(-100);

        /// <summary>
        /// A battery serial in the NNNNN yyyy/MM/dd form dated Recent, so this battery is 100 days
        /// old whenever the tests run; the invariant culture keeps the '/' separators.
        /// </summary>
        internal static readonly string RecentSerial = "00777 " + Recent.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Two batteries in WMI (BAT0, BAT1) and in the firmware, a system serial of week 23 of
        /// 2021, born on 2021/03/01, and CASL with Battery.Info.Supported.
        /// </summary>
        internal static JObject Device()
        {
            // Json.NET accepts the single quotes, and each doubled backslash reads as one, so
            // 'root\\cimv2' is the default query scope. The ROOT\WMI classes list BAT1 and BAT0 in
            // differing orders, so rows pair up only by InstanceName. The first firmware battery
            // has no serial in this literal.
            JObject device = JObject.Parse(@"{
  'wmi': {
    'root\\cimv2': {
      'Win32_Battery': [ { 'Name': 'Internal', 'DesignCapacity': 0, 'DesignVoltage': 11550, 'Status': 'OK' } ],
      'Win32_BIOS': [ { 'SerialNumber': '5CG1234XYZ' } ] },
    'ROOT\\WMI': {
      'BatteryStaticData': [
        { 'InstanceName': 'BAT0', 'SerialNumber': '00123 2022/05/17', 'DesignedCapacity': 52000, 'ManufactureName': 'SMP' },
        { 'InstanceName': 'BAT1', 'SerialNumber': '00456 2023/02/01', 'DesignedCapacity': 24000, 'ManufactureName': 'LGC' } ],
      'BatteryFullChargedCapacity': [ { 'InstanceName': 'BAT1', 'FullChargedCapacity': 23000 }, { 'InstanceName': 'BAT0', 'FullChargedCapacity': 47000 } ],
      'BatteryStatus': [
        { 'InstanceName': 'BAT1', 'RemainingCapacity': 20000, 'Voltage': 12300, 'ChargeRate': 0, 'DischargeRate': 4000 },
        { 'InstanceName': 'BAT0', 'RemainingCapacity': 30000, 'Voltage': 12100, 'ChargeRate': 0, 'DischargeRate': 9000 } ],
      'BatteryCycleCount': [ { 'InstanceName': 'BAT1', 'CycleCount': 45 }, { 'InstanceName': 'BAT0', 'CycleCount': 120 } ] },
    'root\\IXVEVO\\InstrumentedBIOS': {
      'HP_BIOSSetting': [
        { 'Name': 'Battery Care Function', 'Value': '*Maximize my battery health,Standard' },
        { 'Name': 'Adaptive Battery Extender', 'Value': 'Disable,*Enable' },
        { 'Name': 'Adaptive Battery Extender Status', 'Value': '*Activated,Not Activated' },
        { 'Name': 'Born On Date', 'Value': '2021/03/01' } ] } },
  'casl': { 'Battery.Info.Supported': true },
  'fusion': [
    { 'DesignCapacity': 56000, 'FullChargeCapacity': 50000, 'RemainingCapacity': 40000,
      'CycleCount': 80, 'Manufacturer': '3ABCDE', 'CTLabel': 'ABCDE12A33014X', 'WarrantyLength': 3, 'uiOverallTestResult': 0 },
    { 'SerialNumber': '00888 2020/06/15', 'DesignCapacity': 24000, 'FullChargeCapacity': 18000, 'RemainingCapacity': 9000,
      'CycleCount': 610, 'Manufacturer': 'SMP', 'CTLabel': 'FGHIJ34B20242Y', 'WarrantyLength': 1, 'uiOverallTestResult': 1 } ]
}");
            // Set after parsing because its date depends on today.
            device["fusion"][0]["SerialNumber"] = RecentSerial;
            return device;
        }

        /// <summary>
        /// Makes the device file (and the configuration file, or none) the ones the stubs read.
        /// </summary>
        internal static void Use(JObject device, JObject configuration = null)
        {
            Environment.SetEnvironmentVariable("BATTERY_DEVICE_FILE", Write("device", device));
            // A null value removes the variable, so JsonSettings finds no configuration and
            // TaConfigurationFile.Instance is null.
            Environment.SetEnvironmentVariable("BATTERY_CONFIG_FILE", configuration == null ? null : Write("config", configuration));
        }

        private static string Write(string name, JObject content)
        {
            // The names are fixed, so each call overwrites the file written for the previous test.
            string path = Path.Combine(Path.GetTempPath(), "battery-tests-" + name + ".json");
            File.WriteAllText(path, content.ToString());
            return path;
        }
    }

    /// <summary>
    /// Each call appends, so after several collections Current and Missing hold all of them in
    /// order.
    /// </summary>
    internal class Collector : IDataClassCollector
    {
        public List<object> Current { get; } = new List<object>();

        public List<Type> Missing { get; } = new List<Type>();

        public void CollectDataClasses(IList<object> currentDataClasses, IList<Type> missingDataClassTypes)
        {
            Current.AddRange(currentDataClasses);
            Missing.AddRange(missingDataClassTypes);
        }
    }
}
