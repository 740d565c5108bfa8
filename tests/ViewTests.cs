/*
 * Checks the chart that BatteryHealthGraph.LineGraph builds: series 1 holds the measured
 * cycle/percentage points and series 0 the predicted curve. The predicted curve's bend depends on
 * DefaultBatteryCycles, which is parsed from a manufacturer string.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI;
using OxyPlot;
using OxyPlot.Series;
using Xunit;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.Tests
{
    public class ViewTests
    {
        private static string[] Points(PlotModel plot, int series)
        {
            // Formats each point as "X,Y" so a whole series can be compared as strings.
            return ((LineSeries)plot.Series[series]).Points.Select(p => p.X + "," + p.Y).ToArray();
        }

        [Fact]
        public void HealthGraph_PlotsTheMeasuredPointsAndThePredictionForTheDefaultCycles()
        {
            var entries = new List<BatteryCapacity>
            {
                new BatteryCapacity { CycleCount = 80, Percentage = 71, DefaultBatteryCycles = BatteryCapacity.ParseDefaultBatteryCycles("3ABCDE") },
                new BatteryCapacity { CycleCount = 610, Percentage = 37, DefaultBatteryCycles = BatteryCapacity.ParseDefaultBatteryCycles("SMP") }
            };
            PlotModel plot = BatteryHealthGraph.LineGraph(entries);
            Assert.Equal(new[] { "80,71", "610,37" }, Points(plot, 1));
            // The prediction follows the last entry. With SMP last, the curve bends at 300 cycles.
            // After reversing, the 3ABCDE entry (1000 cycles) is last and moves the bend to 1000.
            Assert.Equal(new[] { "0,100", "300,80", "480,0" }, Points(plot, 0));

            entries.Reverse();
            Assert.Equal(new[] { "0,100", "1000,60", "1450,0" }, Points(BatteryHealthGraph.LineGraph(entries), 0));
        }

        [Fact]
        public void DefaultBatteryCycles_ReadTheTrimmedManufacturer()
        {
            // The leading space is trimmed before parsing, giving the same 1000 that the graph
            // test relies on.
            Assert.Equal(1000, BatteryCapacity.ParseDefaultBatteryCycles(" 3ABCDE"));
        }
    }
}
