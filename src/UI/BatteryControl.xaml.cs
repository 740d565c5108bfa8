/*
 * Builds one battery's health view from provider records whose Instance equals the zero-based
 * index plus one. Each matching record becomes a BatteryCapacity entry for the line graph, and the
 * last one also sizes the capacity bar. The newest record by DateTime colours the status
 * indicator, and the control serves as its own binding source.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI
{
    using API;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Controls;
    using System.Windows.Media;
    using DataClasses.Battery;

    /// <summary>
    /// Interaction logic for BatteryControl.xaml
    /// </summary>
    public partial class BatteryControl : UserControl
    {
        /// <summary>
        /// Null when the data source is null or empty; an empty BatteryCapacity when records exist
        /// but none match the index.
        /// </summary>
        public BatteryCapacity _batteryCapacity { get; private set; }

        public BatteryHealthGraph _healthGraph { get; private set; }

        public BatteryCapacityBar _capacityBar { get; private set; }

        public BatteryControl(DataSource<BatteryProvider, BatteryDataClass> dataSource, int batteryIndex)
        {
            InitializeComponent();

            List<BatteryCapacity> entries = new List<BatteryCapacity>();

            if (dataSource != null && dataSource.Count > 0)
            {
                BatteryCapacity entry = new BatteryCapacity();
                foreach (var battery in dataSource.Where(battery => battery.Instance == batteryIndex + 1))
                {
                    entry = new BatteryCapacity();
                    // Integer division truncates, e.g. 4200 * 100 / 5000 = 84. A DesignCapacity of
                    // 0 gives 0.
                    entry.Percentage = battery.DesignCapacity == 0 ? 0 : battery.RemainingCapacity * 100 / battery.DesignCapacity;
                    // Time and TimePeriod get the same fixed values for every entry.
                    entry.Time = 5;
                    entry.TimePeriod = "months";
                    entry.CycleCount = battery.CycleCount;
                    entry.OriginalCapacity = battery.DesignCapacity;
                    entry.CurrentCapacity = battery.FullChargeCapacity;
                    // ParseDefaultBatteryCycles calls Trim, so Manufacturer must not be null here.
                    entry.DefaultBatteryCycles = BatteryCapacity.ParseDefaultBatteryCycles(battery.Manufacturer);
                    entries.Add(entry);
                }

                // The selected battery's last entry in data-source order feeds the capacity bar and
                // the graph's end marker.
                _batteryCapacity = entry;
            }

            // Both are built only when a record matched, since LineGraph indexes the last entry;
            // otherwise both stay null.
            if (entries.Count > 0)
            {
                _healthGraph = new BatteryHealthGraph(entries);

                _capacityBar = new BatteryCapacityBar(_batteryCapacity.OriginalCapacity, _batteryCapacity.CurrentCapacity);
            }
            UpdateBatteryHealthStatus(dataSource, batteryIndex);
            // Assigned last so that bindings read the properties already set.
            DataContext = this;
        }

        /// <summary>
        /// Health here is FullChargeCapacity over DesignCapacity, unlike Percentage, which uses
        /// RemainingCapacity. The float is truncated: 3990 / 5000 gives 79.8, then 79, so red; 4000
        /// / 5000 gives 80, so green. With no matching record First throws, the catch ignores it,
        /// and Fill keeps its previous value.
        /// </summary>
        private void UpdateBatteryHealthStatus(DataSource<BatteryProvider, BatteryDataClass> dataSource, int batteryIndex)
        {
            try
            {
                // Display battery indicator as red if less than 80%
                int finalBatteryHealthPercent = (int)dataSource
                    .Where(battery => battery.Instance == batteryIndex + 1)
                    .OrderByDescending(battery => battery.DateTime)
                    .Take(1)
                    .Select(battery => 100.0f * battery.FullChargeCapacity / battery.DesignCapacity)
                    .First();
                StatusIndicator.Fill = new SolidColorBrush(finalBatteryHealthPercent >= 80 ? Color.FromRgb(0, 255, 0) : Color.FromRgb(255, 0, 0)); // If less than 80%, set red background
            }
            catch (Exception)
            {
            }
        }
    }
}
