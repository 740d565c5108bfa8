/*
 * Reads battery details through WMI queries and checks battery serial numbers against a deny list.
 * Win32_Battery rows and ROOT\WMI BatteryStatus rows become BatteryWin32Data and BatteryStatusData
 * objects. Three BIOS setting lookups in the instrumented BIOS namespace return raw or mapped
 * setting values. The two private adaptive extender readers feed GetWMIQuery_ABOfromWMI, which
 * merges their results into one status string. The deny list is the only state: the first
 * GetBatteryIsValid call loads it, and the instance keeps it for its whole life. Query failures
 * are logged and turned into null, empty or fallback results instead of being thrown.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;

using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    public class BatteryHelper
    {
        /// <summary>
        /// Source name passed with every event log entry this class writes.
        /// </summary>
        public static readonly string ProviderName = "BatteryHelper";

        /// <summary>
        /// Deny list of battery serial numbers. It stays null until the first validity check fills
        /// it and is then reused, so this instance never sees configuration edits made later.
        /// </summary>
        private List<string> _invalidBatterySerialNo;
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BatteryHelper));

        /// <summary>
        /// Returns false for a null or empty serial, or for one that equals a deny-list entry after
        /// the entry is trimmed. The input itself is not trimmed and the match is case-sensitive,
        /// so the entry " A1 " rejects "A1" but not "A1 ".
        /// </summary>
        public bool GetBatteryIsValid(string serialNumber)
        {
            bool isValid = true;
            // The load runs only once; after it the list is non-null even when the configuration
            // yields nothing.
            if (_invalidBatterySerialNo == null)
            {
                _invalidBatterySerialNo = TaConfigurationFile.Instance?.ReadList<string>("providers.Battery.invalidBatteryId");
                // A missing configuration instance or key falls back to a single built-in entry,
                // so the loop below always has a list to scan.
                if (_invalidBatterySerialNo == null)
                {
                    _invalidBatterySerialNo = new List<string>();
                    _invalidBatterySerialNo.Add("00001 2000/01/31");
                }
            }
            if (string.IsNullOrEmpty(serialNumber))
            {
                isValid = false;
                LOG.Info("No Battery SerialNo Found.");
            }
            else
            {
                foreach (string sn in _invalidBatterySerialNo)
                {
                    // Blank entries are skipped, and the first match ends the scan.
                    if (!string.IsNullOrEmpty(sn) && (sn.Trim()) == serialNumber)
                    {
                        isValid = false;
                        LOG.Info("Battery SerialNo : '" + serialNumber + "' found as a invalid. Stop collecting data for SerialNo : '" + serialNumber + "'.");
                        break;
                    }
                }
            }
            return isValid;
        }

        /// <summary>
        /// Only the first Win32_Battery row is read, and the break ignores later rows. The result
        /// is null when the query cannot be built, yields no rows or a read throws, so callers must
        /// null-check it.
        /// </summary>
        public virtual BatteryWin32Data GetBatteryWin32Data()
        {
            BatteryWin32Data batteryWin32Data = null;
            ProviderDataQuery wmi_qBattery = null;
            try
            {
                // Built through an overridable factory so a derived class can supply its own
                // query.
                wmi_qBattery = GetWMIQuery_Battery();
            }
            catch (Exception e)
            {
                // A failure to build the query is written to both the log and the event log, and
                // the method then returns null.
                string message = "Error While Fetching Win32_Battery data.";
                LOG.Info(message);
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetWin32BatteryDataError, ProviderName, EventLogEntryType.Error);
                return batteryWin32Data;
            }

            if (wmi_qBattery == null)
            {
                return null;
            }

            try
            {
                while (wmi_qBattery.MoveNext())
                {
                    batteryWin32Data = new BatteryWin32Data();
                    batteryWin32Data.BatteryInstance = wmi_qBattery.ReadString("Name");
                    batteryWin32Data.DesignCapacity = wmi_qBattery.ReadInt("DesignCapacity");
                    batteryWin32Data.DesignVoltage = wmi_qBattery.ReadInt("DesignVoltage");
                    // A null or empty Status is stored as "Unknown" rather than left blank.
                    batteryWin32Data.Status = (String.IsNullOrEmpty(wmi_qBattery.ReadString("Status")) ? "Unknown" : wmi_qBattery.ReadString("Status"));
                    break;
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Error While Reading Win32_Battery data. " + e.Message);
                // Any partly filled object is dropped, so a reading failure never returns
                // half-populated data.
                batteryWin32Data = null;
            }

            return batteryWin32Data;
        }

        /// <summary>
        /// Returns one entry per BatteryStatus row. An empty list comes back when building the
        /// query throws or there are no rows. Null comes back when the factory returns null, or
        /// when any read other than remaining capacity throws; in that case rows already added are
        /// discarded.
        /// </summary>
        public List<BatteryStatusData> GetBatteryStatus()
        {
            List<BatteryStatusData> batteryStatusData = new List<BatteryStatusData>();
            ProviderDataQuery wmi_qBatteryStatus = null;
            try
            {
                wmi_qBatteryStatus = GetWMIQuery_BatteryStatus();
            }
            catch (Exception e)
            {
                string message = "Error While Fetching Battery Status data.";
                LOG.Info(message);
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_BatteryStatusError, ProviderName, EventLogEntryType.Error);
                return batteryStatusData;
            }

            if (wmi_qBatteryStatus == null)
            {
                return null;
            }

            try
            {
                while (wmi_qBatteryStatus.MoveNext())
                {
                    var batteryStatusDataObj = new BatteryStatusData();
                    batteryStatusDataObj.InstanceName = wmi_qBatteryStatus.ReadString("InstanceName");
                    // A bad remaining capacity alone does not drop the row. The value is stored as
                    // -1 and the raw text is logged, so consumers must read -1 as unknown.
                    try
                    {
                        batteryStatusDataObj.RemainingCapacity = wmi_qBatteryStatus.ReadInt("RemainingCapacity");
                    }
                    catch (Exception)
                    {
                        batteryStatusDataObj.RemainingCapacity = -1;
                        LOG.Warn("Invalid value found for Battery Remaining Capacity : " + wmi_qBatteryStatus.ReadString("RemainingCapacity"));
                    }

                    // These reads have no guard of their own, so a failure here abandons the whole
                    // list.
                    batteryStatusDataObj.Voltage = wmi_qBatteryStatus.ReadInt("Voltage");
                    batteryStatusDataObj.ChargeRate = wmi_qBatteryStatus.ReadInt("ChargeRate");
                    batteryStatusDataObj.DisChargeRate = wmi_qBatteryStatus.ReadInt("DischargeRate");
                    batteryStatusData.Add(batteryStatusDataObj);
                }
            }
            catch (Exception e)
            {
                LOG.Warn("Error While Reading Battery Status data. " + e.Message);
                batteryStatusData = null;
            }

            return batteryStatusData;
        }

        /// <summary>
        /// Returns the raw Value text of the Battery Care Function BIOS setting with no mapping. If
        /// several rows match, the last one wins. No rows, or any failure, gives an empty string,
        /// and failures are also written to the event log.
        /// </summary>
        public virtual string GetWMIQuery_BatteryCareFunction()
        {
            string value = string.Empty;
            try
            {
                string strWMINameSpace = @"root\IXVEVO\InstrumentedBIOS";
                ProviderDataQuery qResult = new ProviderDataQuery("SELECT * FROM HP_BIOSSetting where Name ='Battery Care Function'", strWMINameSpace);
                while (qResult.MoveNext())
                {
                    value = qResult.ReadString("Value");
                }
                LOG.Info("Battery Care field value is :" + value);
            }
            catch (Exception e)
            {
                string msg = e.Message;
                value = string.Empty;
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_BatteryCareFunction_Error, ProviderName, EventLogEntryType.Error);

                LOG.Error("Exception querying WMI Namespace: {ROOT\\IXVEVO\\InstrumentedBIOS} for Battery Care");
                LOG.Error(msg);
            }
            return value;
        }

        /// <summary>
        /// Collect Adaptavive Battery Extender value which is enumerated as Yes/No
        /// </summary>
        /// <param name="AdaptiveBatteryExtender"></param>
        /// <returns></returns>
        private bool GetAdaptiveBatteryExtender(ref int AdaptiveBatteryExtender)
        {
            // Returns true with 1 when the setting text holds "*Enable", and true with 0 when it
            // holds "*Disable". Enable is tested first and the match is case-sensitive. Any other
            // text sets -1 and returns false; for example, text holding only "Enable" without the
            // asterisk counts as unsupported.
            string value = string.Empty;
            try
            {
                // Query the HP_BIOSSetting WMI table to get the Adaptive Battery Extender value
                string strWMINameSpace = @"root\IXVEVO\InstrumentedBIOS";
                ProviderDataQuery qResult = new ProviderDataQuery("SELECT * FROM HP_BIOSSetting where Name ='Adaptive Battery Extender'", strWMINameSpace);
                // When several rows match, the value from the last one is kept.
                while (qResult.MoveNext())
                {
                    value = qResult.ReadString("Value");
                }
                LOG.Info("ABO extender field value is :" + value);

                // Map the instrumented value to Enable - Disable - Unsupported
                if (value.Contains("*Enable"))
                {
                    AdaptiveBatteryExtender = 1; // Enable
                    return true;
                }
                else if (value.Contains("*Disable"))
                {
                    AdaptiveBatteryExtender = 0; // Disable
                    return true;
                }
                else
                {
                    AdaptiveBatteryExtender = -1; // Unsupported
                    return false;
                }
                

            }
            catch (Exception e)
            {
                // On failure the ref argument keeps whatever value the caller set, and only the
                // false return signals the problem.
                string msg = e.Message;
                value = string.Empty;
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_AdaptiveExtenderBiosValueError, ProviderName, EventLogEntryType.Error);

                LOG.Error("Exception querying WMI Namespace: {ROOT\\IXVEVO\\InstrumentedBIOS} for ABO value");
                LOG.Error(msg);
                return false;
            }
        }

        /// <summary>
        /// Get Complete ABO Status combining ABO Enable/Disable and ABO activated/not-activated hardware values
        /// </summary>
        /// <param name="AdaptiveExtenderString"></param>
        public void GetWMIQuery_ABOfromWMI(ref string AdaptiveExtenderString)
        {
            // Both values start at -1, so an unread setting never looks like enabled or activated.
            // The ref string is always overwritten with one of four texts. The status setting is
            // queried only when the extender reads as enabled, so a disabled extender costs a
            // single BIOS query.
            int AdaptiveBatteryExtender= -1; // expected values 0 = disable, 1 = enable
            int AdaptiveBatteryExtenderStatus = -1;// expected values 0 = not activated, 1 = activated
            if(this.GetAdaptiveBatteryExtender(ref AdaptiveBatteryExtender) == true)
            {
                if(AdaptiveBatteryExtender == 0) // Disabled
                {
                    AdaptiveExtenderString = "Disabled - Not Activated";
                }
                else
                {
                    // An unreadable or unsupported status falls back to the same text as a
                    // confirmed not-activated status.
                    if( this.GetAdaptiveBatteryExtenderStatus(ref AdaptiveBatteryExtenderStatus)== true)
                    {
                        if(AdaptiveBatteryExtenderStatus == 1) // activated
                        {
                            AdaptiveExtenderString = "Enabled - Activated";
                        }
                        else // Not activated
                        {
                            AdaptiveExtenderString = "Enabled - Not Activated";
                        }
                    }
                    else
                    {
                        AdaptiveExtenderString = "Enabled - Not Activated";
                    }
                }
            }
            else
            {
                // Reached when the extender setting is missing or lacks a starred choice, or when
                // its query fails.
                AdaptiveExtenderString = "Not Supported";
            }
        }

        /// <summary>
        /// Collect Adaptavive Battery Extender current status which is enumerated as Activated/Not-Activated
        /// </summary>
        /// <param name="adaptiveBatteryExtenderStatus"></param>
        /// <returns></returns>
        private bool GetAdaptiveBatteryExtenderStatus(ref int adaptiveBatteryExtenderStatus)
        {
            // Maps "*Activated" to 1 and "*Not Activated" to 0. The text "*Not Activated" has a
            // space before "Activated", so the first test does not catch it. Any other text gives
            // -1 and returns false.
            string value = string.Empty;
            try
            {
                // Query the HP_BIOSSetting WMI table to get the Adaptive Battery Extender Status value
                string strWMINameSpace = @"root\IXVEVO\InstrumentedBIOS";
                ProviderDataQuery qResult = new ProviderDataQuery("SELECT * FROM HP_BIOSSetting where Name ='Adaptive Battery Extender Status'", strWMINameSpace);
                while (qResult.MoveNext())
                {
                    value = qResult.ReadString("Value");
                }
                LOG.Info("ABO extender status field value is :" + value);

                // Map the instrumented value to Activated - Not-Activated - Not-supported
                if (value.Contains("*Activated"))
                {
                    adaptiveBatteryExtenderStatus = 1; // Activated
                    return true;
                }
                else if (value.Contains("*Not Activated"))
                {
                    adaptiveBatteryExtenderStatus = 0; // Not activated
                    return true;
                }
                else
                {
                    adaptiveBatteryExtenderStatus = -1; // Unsupported
                    return false;
                }
            }
            catch (Exception e)
            {
                string msg = e.Message;
                // Unlike the extender reader, this reader resets the ref value to -1 on failure.
                adaptiveBatteryExtenderStatus = -1;
                EventLogUtils.WriteEntryInEvents(msg, EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_AdaptiveExtenderBiosValueError, ProviderName, EventLogEntryType.Error);

                LOG.Error("Exception querying WMI Namespace: {ROOT\\IXVEVO\\InstrumentedBIOS} for ABO status");
                LOG.Error(msg);
                return false;
            }
        }

        /// <summary>
        /// Called without a namespace argument, unlike the BatteryStatus query below.
        /// </summary>
        protected virtual ProviderDataQuery GetWMIQuery_Battery()
        {
            return new ProviderDataQuery("SELECT * FROM Win32_Battery");
        }

        protected virtual ProviderDataQuery GetWMIQuery_BatteryStatus()
        {
            // BatteryStatus is queried in ROOT\WMI, so that namespace is passed explicitly.
            string wmi_namespace = @"ROOT\WMI";
            return new ProviderDataQuery("SELECT * FROM BatteryStatus", wmi_namespace);
        }
    }
}
