/*
 * Runs CASLBatteryDataStrategy.GetBatteryData through a subclass that writes a chosen XML report,
 * or deletes it, where the tool would, then checks the records it builds. Each test first writes a
 * device file with Machine.Use, so the CASL values, BIOS settings and system serial come from
 * Machine.Device. The cases cover the report mapping, the warranty dates, the CASL gate with its
 * configuration override, and refusing an unsigned tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.Tests
{
    public class BatteryTestReportTests
    {
        /// <summary>
        /// The p, r and v elements carry values by index: the first test expects p 1, 2, 3 and 5 as
        /// design, full-charge and remaining capacity and cycle count, p 15 as the serial and p 16
        /// as the manufacturer, and only one record from these two results.
        /// </summary>
        private const string Report = @"<results>
  <result><p i='1'>56000</p><p i='2'>50000</p><p i='3'>40000</p><p i='5'>80</p><p i='15'>00777 2025/06/10</p><p i='16'>3ABCDE</p>
    <p i='17'>ABCDE12A33014X</p><r i='3'>2</r><r i='4'>2</r><r i='5'>0</r><r i='6'>0</r><v i='2'>3</v><v i='20'>Enabled/Activated</v></result>
  <result><p i='1'>24000</p><p i='15'>00888 2020/06/15</p><r i='5'>1</r><r i='6'>96</r></result>
</results>";

        /// <summary>
        /// Begins behind the signature check: BatteryTest is taken to have run, exited with 0 and
        /// written the given report, or none, where the tool writes it.
        /// </summary>
        private class RanToolStrategy : CASLBatteryDataStrategy
        {
            internal static readonly string ReportPath = $"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\MellaDor\\IXVEVO Support Framework\\Resources\\Temp\\Battery.xml";

            private readonly string _report;

            /// <summary>
            /// On Windows the report path names one file. Mono keeps its backslashes in a file
            /// name, while the XmlReader that reads the report takes them as separators: a link
            /// makes the two names one file.
            /// </summary>
            static RanToolStrategy()
            {
                if (Path.DirectorySeparatorChar == '/')
                {
                    // A file Uri of the path gives back the form the XmlReader opens; its folder
                    // is made first so that the link can be placed in it.
                    string readPath = new Uri(ReportPath).LocalPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(readPath));
                    // -f replaces a link left by an earlier run; the link may point at nothing
                    // until a report is written.
                    Process.Start("ln", $"-sf \"{ReportPath}\" \"{readPath}\"").WaitForExit();
                }
            }

            public RanToolStrategy(string report) : base(new BatteryHelper(), null)
            {
                _report = report;
            }

            protected override int GenerateBatteryResult()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ReportPath));
                // A null report deletes any report left by an earlier test, so the strategy finds
                // none.
                if (_report == null)
                    File.Delete(ReportPath);
                else
                    File.WriteAllText(ReportPath, _report);
                return 0;
            }
        }

        [Fact]
        public void Report_GivesTheInstalledBatteriesWithTheReportsValues()
        {
            Machine.Use(Machine.Device());
            // A run that wrote no report must not keep a later report from being read.
            Assert.Empty(new RanToolStrategy(null).GetBatteryData());
            BatteryDataClass battery = Assert.Single(new RanToolStrategy(Report).GetBatteryData());
            Assert.False(File.Exists(RanToolStrategy.ReportPath));

            // The slash of v 20 comes back as " - ", and CTAssembly holds the first five
            // characters of the p 17 label.
            Assert.Equal(new object[] { "00777 2025/06/10", 56000, 50000, 40000, 80, "3ABCDE", "ABCDE", 2, 2, "primary", 0, "Enabled - Activated", null },
                new object[] { battery.SerialNumber, battery.DesignCapacity, battery.FullChargeCapacity, battery.RemainingCapacity, battery.CycleCount, battery.Manufacturer, battery.CTAssembly, battery.SystemSupported, battery.InstalledCount, battery.BatteryInstance, battery.TestResult, battery.AdapBattOptimizer, battery.TestVersion });
            // This matches the device file's Battery Care Function BIOS setting; the report holds
            // no such value.
            Assert.Equal("*Maximize my battery health,Standard", battery.BatteryCare);
        }

        [Fact]
        public void Warranty_RunsFromTheLaterOfBatteryAndSystem_AndNeedsANumericType()
        {
            Machine.Use(Machine.Device());
            // Each entry is a serial and a warranty length: a battery made 100 days ago with 3, an
            // old battery with 1, and the length "x", which is not a number.
            string report = "<results>" + string.Concat(new[] { Machine.RecentSerial + "|3", "00888 2020/06/15|1", "00999 2025/06/10|x" }.Select(battery =>
                $"<result><p i='1'>1</p><p i='15'>{battery.Split('|')[0]}</p><v i='2'>{battery.Split('|')[1]}</v></result>")) + "</results>";
            var batteries = new RanToolStrategy(report).GetBatteryData();

            Assert.Equal(new[] { "InWarranty", "OutofWarranty", "OutofWarranty" }, batteries.Select(b => b.WarrStatus));
            // The first runs 3 × 365 days from its own date. The second's 2020/06/15 is earlier
            // than the born-on date 2021/03/01, so 365 days from 2021/03/01 give 2022/03/01. "x"
            // gives no date.
            Assert.Equal(new DateTime?[] { Machine.Recent.AddDays(3 * 365), new DateTime(2022, 3, 1), null }, batteries.Select(b => b.WarDate));
        }

        [Fact]
        public void BatteryTest_RunsOnlyWhereCaslSupportsIt_OrTheConfigurationSkipsTheCheck()
        {
            JObject device = Machine.Device();
            // Without a "casl" object CaslPresent is false, and GetBatteryData returns null rather
            // than an empty list.
            device.Remove("casl");
            Machine.Use(device);
            Assert.Null(new RanToolStrategy(Report).GetBatteryData());

            Machine.Use(device, JObject.Parse("{ 'tools': { 'batteryTest': { 'ignoreCaslCheck': true } } }"));
            Assert.Single(new RanToolStrategy(Report).GetBatteryData());
        }

        [Fact]
        public void BatteryTest_DoesNotRunUnsigned()
        {
            Machine.Use(Machine.Device());
            string folder = Path.Combine(Path.GetTempPath(), "battery-tests-tool");
            Directory.CreateDirectory(folder);
            string tool = Path.Combine(folder, "BatteryTest.exe");
            // An unsigned shell script bearing the tool's name would exit with 0 if it ran, so the
            // null below comes from the failed signature check.
            File.WriteAllText(tool, "#!/bin/sh\nexit 0\n");
            Process.Start("chmod", "+x " + tool).WaitForExit();

            Assert.Null(new CASLBatteryDataStrategy(new BatteryHelper(), folder).GetBatteryData());
        }
    }
}
