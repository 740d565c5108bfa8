/*
 * Assembles one BatteryDataClass per battery listed in the ROOT\WMI static data. GetBatteryData
 * takes Win32 data and status records from BatteryHelper, then GetBatteryData_WMI queries
 * full-charge capacity and cycle counts and joins them to each static-data row by InstanceName.
 * Batteries whose serial number BatteryHelper rejects are skipped. Each query method follows one
 * pattern: a failure while building the query is logged and yields an empty list (null for the
 * Win32 reader), a null query yields null, and a failure while reading rows yields null. The
 * callers turn null lists into empty ones, and the query builders are virtual, so a subclass can
 * substitute them.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Commons.Objects;
    using Commons.Utils;
    using DataClasses.Battery;

    public class WMIBatteryDataStrategy : IBatteryDataStrategy
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(WMIBatteryDataStrategy));
        /// <summary>
        /// Passed as the source name with each event-log entry written by this class.
        /// </summary>
        public static readonly string ProviderName = "WMIBatteryDataStrategy";

        public WMIBatteryDataStrategy(BatteryHelper batteryHelper)
        {
            this.BatteryHelper = batteryHelper;
        }

        public BatteryHelper BatteryHelper
        {
            get;
            set;
        }

        public List<BatteryDataClass> GetBatteryData()
        {
            try
            {
                // Any exception from BatteryHelper makes the whole result null, while a null
                // status list becomes empty, so the status joins find nothing and read defaults.
                // GetBatteryData_WMI catches its own failures, so those never reach this catch.
                return GetBatteryData_WMI(BatteryHelper.GetBatteryWin32Data(), BatteryHelper.GetBatteryStatus() ?? new List<BatteryStatusData>());
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected virtual List<BatteryCycleCountData> GetBatteryCycleCount()
        {
            List<BatteryCycleCountData> result = new List<BatteryCycleCountData>();
            ProviderDataQuery query = null;
            try
            {
                query = GetWMIQuery_BatteryCycleCount();
            }
            catch (Exception e)
            {
                string msg = "Error While Fetching Battery-Cycle Count.";
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(string.Format("{0} {1}", msg, e.Message),
                   System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.BATTERY_TEST27, ProviderName, System.Diagnostics.EventLogEntryType.Error);

                return result;
            }

            // The builders here always return a new query, so only an overriding builder can reach
            // this branch; the caller then treats the null like an empty list.
            if (query == null)
            {
                return null;
            }

            try
            {
                while (query.MoveNext())
                {
                    BatteryCycleCountData data = new BatteryCycleCountData();
                    data.InstanceName = query.ReadString("InstanceName");
                    data.CycleCount = query.ReadInt("CycleCount");
                    result.Add(data);
                }
            }
            catch (Exception)
            {
                // Rows already read are dropped, so one bad row makes the whole result null rather
                // than a partial list.
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Reads only the first row; the break stops the loop after it. With no rows the result
        /// stays null.
        /// </summary>
        protected virtual BatteryWin32Data GetBatteryWin32Data()
        {
            BatteryWin32Data result = null;
            ProviderDataQuery query = null;
            try
            {
                query = GetWMIQuery_Battery();
            }
            catch (Exception e)
            {
                string msg = "Error While Fetching Win32_Battery data.";
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(string.Format("{0} {1}", msg, e.Message),
                   System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.BATTERY_TEST24, ProviderName, System.Diagnostics.EventLogEntryType.Error);

                return result;
            }

            if (query == null)
            {
                return null;
            }
            try
            {
                while (query.MoveNext())
                {
                    result = new BatteryWin32Data();
                    result.BatteryInstance = query.ReadString("Name");
                    result.DesignCapacity = query.ReadInt("DesignCapacity");
                    result.DesignVoltage = query.ReadInt("DesignVoltage");
                    // A null or empty Status becomes "Unknown"; the column is read twice to get
                    // it.
                    result.Status = string.IsNullOrEmpty(query.ReadString("Status")) ? "Unknown" : query.ReadString("Status");
                    break;
                }
            }
            catch (Exception)
            {
                result = null;
            }

            return result;
        }

        protected virtual List<BatteryFullChargedCapacityData> GetBatteryFullChargeCapacity()
        {
            List<BatteryFullChargedCapacityData> result = new List<BatteryFullChargedCapacityData>();
            ProviderDataQuery query = null;
            try
            {
                query = GetWMIQuery_BatteryFullCharge();
            }
            catch (Exception e)
            {
                string msg = "Error While Fetching Battery Full Charge Capacity data.";
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(string.Format("{0} {1}", msg, e.Message),
                   System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.BATTERY_TEST26, ProviderName, System.Diagnostics.EventLogEntryType.Error);

                return result;
            }

            if (query == null)
            {
                return null;
            }

            try
            {
                while (query.MoveNext())
                {
                    BatteryFullChargedCapacityData data = new BatteryFullChargedCapacityData();
                    data.InstanceName = query.ReadString("InstanceName");
                    data.FullChargedCapacity = query.ReadInt("FullChargedCapacity");
                    result.Add(data);
                }
            }
            catch (Exception)
            {
                // As with the other readers, a failure on any row discards every row read before
                // it.
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Drives the main loop: each row it returns is a candidate battery, and its order decides
        /// the primary and secondary naming.
        /// </summary>
        protected virtual List<BatteryStaticData> GetBatteryStaticData()
        {
            List<BatteryStaticData> result = new List<BatteryStaticData>();
            ProviderDataQuery query = null;
            try
            {
                query = GetWMIQuery_BatteryStaticData();
            }
            catch (Exception e)
            {
                string msg = "Error While Fetching Battery Static data.";
                LOG.Info(msg);
                EventLogUtils.WriteEntryInEvents(string.Format("{0} {1}", msg, e.Message),
                   System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.BATTERY_TEST28, ProviderName, System.Diagnostics.EventLogEntryType.Error);

                return result;
            }

            if (query == null)
            {
                return null;
            }

            try
            {
                while (query.MoveNext())
                {
                    BatteryStaticData data = new BatteryStaticData();
                    data.InstanceName = query.ReadString("InstanceName");
                    data.SerialNumber = query.ReadString("SerialNumber");
                    data.DesignedCapacity = query.ReadInt("DesignedCapacity");
                    data.ManufactureName = query.ReadString("ManufactureName");
                    result.Add(data);
                }
            }
            catch (Exception)
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Index 0 maps to "primary" and every other value, negative ones included, maps to
        /// "secondary", so a third battery would also be "secondary".
        /// </summary>
        private string GetInstanceNameFromIndex(int index)
        {
            string result = string.Empty;
            try
            {
                if (index == 0)
                {
                    result = "primary";
                }
                else
                {
                    result = "secondary";
                }
            }
            catch (Exception e)
            {
                string msg = string.Format("Error While Getting Instance-Name From Index : [{0}]. {1}", index, e.Message);

                LOG.Warn(msg);
                EventLogUtils.WriteEntryInEvents(msg, System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.BATTERY_TEST_2, ProviderName, System.Diagnostics.EventLogEntryType.Error);
            }

            return result;
        }

        /// <summary>
        /// Builds records in static-data order. An exception inside the loop ends it and returns
        /// the records added so far. For example, a null batteryWin32Data throws at the first
        /// accepted battery, so the list comes back empty.
        /// </summary>
        private List<BatteryDataClass> GetBatteryData_WMI(BatteryWin32Data batteryWin32Data,
          List<BatteryStatusData> batteryStatus)
        {
            List<BatteryDataClass> batteryData = new List<BatteryDataClass>();
            BatteryDataClass data = null;
            try
            {
                List<BatteryFullChargedCapacityData> batteryFullChargeCapacity = GetBatteryFullChargeCapacity() ?? new List<BatteryFullChargedCapacityData>();
                List<BatteryCycleCountData> batteryCyclecount = GetBatteryCycleCount() ?? new List<BatteryCycleCountData>();
                // Static data is not defaulted here; the foreach below treats a null list as empty
                // and produces no records.
                List<BatteryStaticData> batteryStaticData = GetBatteryStaticData();

                foreach (BatteryStaticData item in batteryStaticData ?? Enumerable.Empty<BatteryStaticData>())
                {
                    data = new BatteryDataClass();

                    // Each battery gets its own DateTime.Now reading, taken before the validity
                    // check.
                    data.DateTime = DateTime.Now;

                    // Finds the first row sharing item's InstanceName, which is item itself unless
                    // an earlier row has the same name; in that case the earlier row's serial
                    // wins. A row with a null InstanceName makes Equals throw and ends the loop.
                    string serialNumber = batteryStaticData
                    .Where(x => x.InstanceName.Equals(item.InstanceName))
                    .Select(x => x.SerialNumber).FirstOrDefault();
                    // Rejected batteries produce no record, yet they still count in InstalledCount
                    // and in the position used for naming.
                    if (!this.BatteryHelper.GetBatteryIsValid(serialNumber))
                    {
                        continue;
                    }

                    data.Detected = "detected";
                    data.SystemSupported = 0;
                    data.InstalledCount = batteryStaticData.Count;
                    // Uses item's position in the full static list. For example, with two rows
                    // where the first is rejected, the remaining battery is named "secondary".
                    data.BatteryInstance = GetInstanceNameFromIndex(batteryStaticData.IndexOf(item));
                    data.TestResult = 0;
                    data.TestVersion = "NA";
                    // The Win32 DesignCapacity applies to every battery unless it is 0; then the
                    // per-instance DesignedCapacity is used, e.g. Win32 0 and static 5000 give
                    // 5000.
                    data.DesignCapacity = batteryWin32Data.DesignCapacity == 0 ? batteryStaticData.Where(x => x.InstanceName.Equals(item.InstanceName))
                     .Select(x => x.DesignedCapacity).FirstOrDefault() : batteryWin32Data.DesignCapacity;
                    // A missing match, or a failed query, yields 0 for the capacity, rate and
                    // count fields.
                    data.FullChargeCapacity = batteryFullChargeCapacity.Where(x => x.InstanceName.Equals(item.InstanceName))
                     .Select(x => x.FullChargedCapacity)
                     .FirstOrDefault();
                    // Remaining capacity, voltage, and the charge and discharge rates all come
                    // from the status list BatteryHelper supplied, matched by InstanceName.
                    data.RemainingCapacity = batteryStatus.Where(x => x.InstanceName.Equals(item.InstanceName)).Select(x => x.RemainingCapacity).FirstOrDefault();
                    data.MaxError = 0;
                    data.CycleCount = batteryCyclecount.Where(x => x.InstanceName.Equals(item.InstanceName)).Select(x => x.CycleCount).FirstOrDefault();
                    data.Temperature = 0;
                    data.Voltage = batteryStatus.Where(x => x.InstanceName.Equals(item.InstanceName)).Select(x => x.Voltage).FirstOrDefault();
                    data.Current = 0;
                    // DesignVoltage and Status come from the single Win32 record, so every battery
                    // in one pass shares them.
                    data.DesignVoltage = batteryWin32Data.DesignVoltage;
                    data.StatusRegister = 0;
                    data.CellVoltage1 = 0;
                    data.CellVoltage2 = 0;
                    data.CellVoltage3 = 0;
                    data.CellVoltage4 = 0;
                    data.SerialNumber = serialNumber;
                    // A row with item's InstanceName always exists, item itself at least, so this
                    // is the ManufactureName of the first such row, which may itself be null.
                    data.Manufacturer = batteryStaticData.Where(x => x.InstanceName.Equals(item.InstanceName)).Select(x => x.ManufactureName).FirstOrDefault();
                    data.CTNumber = "";
                    data.CTAssembly = "";
                    data.CTRevision = "";
                    data.CTSupplier = "";
                    data.CTMfgWeek = DateTime.MinValue;
                    data.ChargeRate = batteryStatus.Where(x => x.InstanceName.Equals(item.InstanceName)).Select(x => x.ChargeRate).FirstOrDefault();
                    data.DischargeRate = batteryStatus.Where(x => x.InstanceName.Equals(item.InstanceName)).Select(x => x.DisChargeRate).FirstOrDefault();
                    data.Status = batteryWin32Data.Status;
                    //if getting data from WMI we don't have Warranty data 
                    LOG.Info("Battery warranty information is not applicable as getting data from WMI.");
                    // Warranty status is fixed to "NA" for every record built here, and the log
                    // line above is written once per accepted battery.
                    data.WarrStatus = "NA";
                    data.AdapBattOptimizer = "";
                    data.BatteryCare = "";

                    batteryData.Add(data);
                }
            }
            catch (Exception e)
            {
                string msg = "Error While Fetching Battery Information for WMI.";
                EventLogUtils.WriteEntryInEvents(string.Format("{0} {1}", msg, e.Message),
                     System.Diagnostics.EventLogEntryType.Information, WindowsEventCodes.BATTERY_TEST29, ProviderName, System.Diagnostics.EventLogEntryType.Error);
                LOG.Error(msg);
            }
            // Never null; at worst this is an empty or partly filled list.
            return batteryData;
        }

        /// <summary>
        /// Built without an explicit scope, unlike the builders below, which pass ROOT\WMI.
        /// </summary>
        protected virtual ProviderDataQuery GetWMIQuery_Battery()
        {
            return new ProviderDataQuery("SELECT * FROM Win32_Battery");
        }

        protected virtual ProviderDataQuery GetWMIQuery_BatteryStaticData()
        {
            string scope = @"ROOT\WMI";
            return new ProviderDataQuery("SELECT * FROM BatteryStaticData", scope);
        }

        protected virtual ProviderDataQuery GetWMIQuery_BatteryFullCharge()
        {
            string scope = @"ROOT\WMI";
            return new ProviderDataQuery("SELECT * FROM BatteryFullChargedCapacity", scope);
        }

        protected virtual ProviderDataQuery GetWMIQuery_BatteryStatus()
        {
            string scope = @"ROOT\WMI";
            return new ProviderDataQuery("SELECT * FROM BatteryStatus", scope);
        }

        protected virtual ProviderDataQuery GetWMIQuery_BatteryCycleCount()
        {
            string scope = @"ROOT\WMI";
            return new ProviderDataQuery("SELECT * FROM BatteryCycleCount", scope);
        }
    }
}
