/*
 * Collects battery health records through an in-process Diagnostics command instead of an external
 * executable. GetBatteryData passes BatteryHelper's Win32 data and status list to
 * GetBatteryData_FUSION. That method queries battery index 0, takes the battery count from a
 * successful first answer, and then queries any further indexes. Each answer is mapped field by
 * field into a BatteryDataClass and combined with CT label, warranty, optimizer and care data.
 * Failures are logged, and the result is null or a possibly empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery;
using Hp.Bridge.Client.SDKs.CaslSDK.Commands;
using Hp.Bridge.Client.SDKs.CaslSDK.Helper;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    internal class FusionBatteryDataStrategy : IBatteryDataStrategy
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(FusionBatteryDataStrategy));

        public string ProviderName { get; private set; } = "FusionBatteryDataStrategy";

        public FusionBatteryDataStrategy(BatteryHelper batteryHelper)
        {
            BatteryHelper = batteryHelper;
        }

        public BatteryHelper BatteryHelper { get; private set; }

        /// <summary>
        /// Returns null only when an exception escapes GetBatteryData_FUSION. An empty list is
        /// logged and returned as is.
        /// </summary>
        public List<BatteryDataClass> GetBatteryData()
        {
            List<BatteryDataClass> lstBatDataClass = null;
            try
            {
                // The null fallback keeps the status list non-null for the FirstOrDefault lookups
                // on every record.
                lstBatDataClass = GetBatteryData_FUSION(BatteryHelper.GetBatteryWin32Data(), BatteryHelper.GetBatteryStatus() ?? new List<BatteryStatusData>());
                if (lstBatDataClass == null || lstBatDataClass.Count == 0)
                {
                    string message = "Battery data is not found from Fusion service.\n" + "Getting Battery data from CASL(Batterytest.exe).";
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL, ProviderName, EventLogEntryType.Error);
                    LOG.Error(message);
                }
            }
            catch (Exception ex)
            {
                string message = "Exception while getting batttery data using fusion service.\nGetting Battery data from CASL(Batterytest.exe), Exception: " + ex.Message;
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL, ProviderName, EventLogEntryType.Error);
                LOG.Error(message);
            }
            return lstBatDataClass;
        }

        /// <summary>
        /// One set of result, property and variable objects is passed by ref to every
        /// GetBatteryTest call and refilled each time. Only indexes whose call returns true produce
        /// records; a false return skips that index without logging.
        /// </summary>
        private List<BatteryDataClass> GetBatteryData_FUSION(BatteryWin32Data batteryWin32Data, List<BatteryStatusData> batteryStatus)
        {
            HPBatteryResults batteryResults = new HPBatteryResults();
            HPBatteryProperties batteryProperties = new HPBatteryProperties();
            HPBatteryVariables batteryVariables = new HPBatteryVariables();

            // Create DPP Diagnostics Command
            var caslDiag = new Diagnostics();

            // Starts at 1 so that index 0 is always queried. The loop bound is re-read on each
            // pass, so raising it inside the loop extends the scan.
            uint batCount = 1;

            var lstBatDCls = new List<BatteryDataClass>();

            if (batCount > 0)
            {
                // Call Batterytest
                for (uint i = 0; i < batCount; i++)
                {
                    // The index is passed as a byte.
                    if (caslDiag.GetBatteryTest((byte)i, ref batteryResults, ref batteryProperties, ref batteryVariables))
                    {
                        try
                        {
                            var batDataCls = new BatteryDataClass();
#pragma warning disable CS0618
                            var serialNumber = batteryProperties.SerialNumber;
#pragma warning restore CS0618

                            // If index 0 fails the call, batCount stays 1 and no other index is
                            // queried.
                            if (i==0)
                                batCount = batteryVariables.BatteryCount;

                            // The count was taken before this check, so an invalid serial on index
                            // 0 still sets how many indexes are queried. For example, index 0
                            // reporting BatteryCount 2 makes the loop run once more for index 1,
                            // while a count of 0 ends it after index 0. A battery rejected by
                            // BatteryHelper.GetBatteryIsValid gets no record.
                            if (!BatteryHelper.GetBatteryIsValid(serialNumber))
                                continue;

                            batDataCls.SerialNumber = serialNumber;
                            batDataCls.DesignCapacity = batteryProperties.DesignCapacity;
                            batDataCls.FullChargeCapacity = batteryProperties.FullChargeCapacity;
                            batDataCls.RemainingCapacity = batteryProperties.RemainingCapacity;
                            batDataCls.MaxError = batteryProperties.MaxError;
                            batDataCls.CycleCount = batteryProperties.CycleCount;
                            batDataCls.Temperature = batteryProperties.Temperature;
                            batDataCls.Voltage = batteryProperties.Voltage;
                            batDataCls.Current = batteryProperties.Current;
                            batDataCls.DesignVoltage = batteryProperties.DesignVoltage;
                            batDataCls.StatusRegister = batteryProperties.StatusWord;
                            batDataCls.CellVoltage1 = batteryProperties.CellVoltage1;
                            batDataCls.CellVoltage2 = batteryProperties.CellVoltage2;
                            batDataCls.CellVoltage3 = batteryProperties.CellVoltage3;
                            batDataCls.CellVoltage4 = batteryProperties.CellVoltage4;
                            batDataCls.Manufacturer = batteryProperties.Manufacturer;
                            batDataCls.CTNumber = batteryProperties.CTLabel;
                            // Both count fields take the same BatteryCount value that the test
                            // reports.
                            batDataCls.SystemSupported = batteryVariables.BatteryCount;
                            batDataCls.InstalledCount = batteryVariables.BatteryCount;
                            // A deviceInstance of "0" maps to primary and anything else to
                            // secondary, as in the XML-based strategy.
                            batDataCls.BatteryInstance = (batteryResults.deviceInstance.ToString() == "0") ? "primary" : "secondary";
                            batDataCls.TestResult = (int)batteryResults.uiOverallTestResult;
                            // The warranty length is passed as text to the same warranty check
                            // that the XML path uses.
                            string wty = batteryVariables.WarrantyLength.ToString();
                            // No test executable is involved here, so the version is the literal
                            // "NA".
                            batDataCls.TestVersion = "NA";
                            batDataCls.DateTime = DateTime.Now;
                            batDataCls.Detected = "detected";

                            var ctLabelInfo = CTLabelSingleton.Instance.GetCTLabelInfo(batDataCls.CTNumber);
                            batDataCls.CTAssembly = ctLabelInfo.AssemblyCode;
                            batDataCls.CTRevision = ctLabelInfo.RevisionLevel;
                            batDataCls.CTSupplier = ctLabelInfo.SupplierCode;
                            batDataCls.CTMfgWeek = ctLabelInfo.ManufactureWeek;
                            batDataCls.ChargeRate = batteryStatus.Select(x => x.ChargeRate).FirstOrDefault();
                            batDataCls.DischargeRate = batteryStatus.Select(x => x.DisChargeRate).FirstOrDefault();
                            batDataCls.Status = batteryWin32Data.Status;
                            DateTime? expiryDate;
                            batDataCls.WarrStatus = BatteryWarrantyStatus.InWarranty(wty, batDataCls.SerialNumber, out expiryDate);
                            batDataCls.WarDate = expiryDate;
                            // Stays "Not Supported" unless the helper assigns a new value through
                            // the ref parameter.
                            string aboStatus = "Not Supported";
                            BatteryHelper.GetWMIQuery_ABOfromWMI(ref aboStatus);
                            batDataCls.AdapBattOptimizer = aboStatus;
                            batDataCls.BatteryCare = BatteryHelper.GetWMIQuery_BatteryCareFunction();
                            lstBatDCls.Add(batDataCls);
                        }
                        catch (Exception e)
                        {
                            string message = "Error while parsing Result node.\n" + "Ex : " + e.Message;
                            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL_BATTERY_TEST_PARSING, ProviderName, EventLogEntryType.Error);
                            LOG.Warn(message);
                        }
                    }
                }
            }

            return lstBatDCls;
        }



        /// <summary>
        /// Directory of the running executable. It comes from MainModule's file name, or, when
        /// reading that throws, from the ExecutablePath of a Win32_Process query by process id. If
        /// neither gives a value, the path stays "Unknown" before the directory is taken.
        /// </summary>
        private static string ProgramFilesFolder
        {
            get
            {
                string fullPath = "Unknown";
                try
                {
                    fullPath = Process.GetCurrentProcess().MainModule.FileName;
                }
                catch
                {
                    // mode is x86 on x64: Process.MainModule will be null if target is not accessible
                    // see http://stackoverflow.com/q/3346962/402589
                    var id = Process.GetCurrentProcess().Id;
                    // The query filters on this process's id; if several rows came back, the loop
                    // would keep the last row's path.
                    var query = "SELECT ExecutablePath, ProcessID FROM Win32_Process WHERE ProcessID = " + id;
                    var search = new ManagementObjectSearcher(query);
                    using (var results = search.Get().GetEnumerator())
                    {
                        while (results.MoveNext())
                        {
                            var queryObj = (ManagementObject) results.Current;
                            fullPath = queryObj["ExecutablePath"].ToString();
                        }
                    }
                }
                return Path.GetDirectoryName(fullPath);
            }
        }
    }
}
