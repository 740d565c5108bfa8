/*
 * Collects per-battery health records by running an external BatteryTest.exe and parsing the XML
 * file it leaves at a fixed shared-data path. GetBatteryData first checks through configuration
 * and CASL that the test can run. GenerateBatteryResult then verifies the executable's signature,
 * waits for any other running instance and launches it with a three-minute limit. Only on exit
 * code 0 does GetXmlResult read the XML, and GetBatteryData_CASL turns it into BatteryDataClass
 * records merged with status, CT label and warranty data from helpers. The XML file is deleted
 * after every attempt, and the version read during launch is stamped on each record.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    public class CASLBatteryDataStrategy : IBatteryDataStrategy
    {
        private static readonly log4net.ILog LOG = log4net.LogManager.GetLogger(typeof(CASLBatteryDataStrategy));

        /// <summary>
        /// Static, so all instances share it. It is refreshed before each existence check, read by
        /// GetXmlResult and deleted in GetBatteryData's finally block.
        /// </summary>
        private static FileInfo BatteryTestResultInfo = new FileInfo($"{Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)}\\MellaDor\\IXVEVO Support Framework\\Resources\\Temp\\Battery.xml");
        /// <summary>
        /// Serial numbers to reject, loaded on the first GetBatteryIsValid call and then reused for
        /// the life of this instance.
        /// </summary>
        private List<string> _invalidBatterySerialNo;
        /// <summary>
        /// Set by GenerateBatteryResult before the signature check, so it is filled even when the
        /// launch later fails, and copied into every record's TestVersion.
        /// </summary>
        private string _batteryTestVersion;
        
        public string ProviderName { get; private set; } = "CASLBatteryDataStrategy";
        /// <summary>
        /// Folder where GenerateBatteryResult looks for BatteryTest.exe.
        /// </summary>
        public string ProviderDataSourceFolder { get; private set; }
        public BatteryHelper BatteryHelper { get; private set; }

        public CASLBatteryDataStrategy(BatteryHelper batteryHelper, string providerDataSourceFolder)
        {
            BatteryHelper = batteryHelper;
            ProviderDataSourceFolder = providerDataSourceFolder;
        }

        /// <summary>
        /// Returns null when the CASL check fails, when the test does not return 0, or when parsing
        /// finds no usable result nodes. Otherwise it returns the list from GetBatteryData_CASL,
        /// which can be empty. Any exception is swallowed, so callers only ever see the returned
        /// value.
        /// </summary>
        public List<BatteryDataClass> GetBatteryData()
        {
            List<BatteryDataClass> lstBatDataClass = null;
            try
            {
                // First, proceed with CASL solution when CASL is fully supported on te device.
                if (CanRunCASLBatterTest())
                {
                    // Returns 0 on success, 1 if another BatteryTest instance never finished, and
                    // -1 for every other failure, including a nonzero exit of the launched
                    // process.
                    var exitCode = GenerateBatteryResult();
                    if (exitCode == 0)
                    {
                        // The null fallback keeps the status list non-null, so the per-record
                        // FirstOrDefault lookups give default rates instead of throwing.
                        lstBatDataClass = GetBatteryData_CASL(BatteryHelper.GetBatteryWin32Data(), BatteryHelper.GetBatteryStatus() ?? new List<BatteryStatusData>());
                        if (lstBatDataClass == null || lstBatDataClass.Count == 0)
                        {
                            string message = "Battery data is not found from BatteryTest-XML.\n" + "Getting Battery data from WMI.";
                            EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL, ProviderName, EventLogEntryType.Error);
                            LOG.Error(message);
                        }
                    }
                    else
                    {
                        string message = $"BatteryTest.exe ExitCode : [{exitCode}].\n" + "Getting Battery data from WMI.";
                        EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL, ProviderName, EventLogEntryType.Error);
                        LOG.Error(message);
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every path, including a skipped or failed test, so a stale Battery.xml
                // is never parsed by a later call. Errors while deleting are ignored.
                try
                {
                    // Refresh re-reads the file state, because the static FileInfo keeps Exists
                    // from its last check.
                    BatteryTestResultInfo.Refresh();
                    if (BatteryTestResultInfo.Exists)
                        BatteryTestResultInfo.Delete();
                }
                catch (Exception)
                {
                }
            }

            return lstBatDataClass;
        }

        /// <summary>
        /// Both early returns give null. An exception outside the per-result loop is logged and
        /// yields the list built so far, which is empty if it happened before the loop. Results
        /// rejected by the serial check or by a parse error are left out, while the others are
        /// kept.
        /// </summary>
        private List<BatteryDataClass> GetBatteryData_CASL(BatteryWin32Data batteryWin32Data, List<BatteryStatusData> batteryStatus)
        {
            var lstBatDCls = new List<BatteryDataClass>();
            
            try
            {
                // Read and parse Battery.xml file
                XmlDocument xml = GetXmlResult();
                // GetXmlResult returns an empty document, not null, when Battery.xml is missing.
                // That case therefore fails at the DocumentElement check and lands in the outer
                // catch, giving an empty list.
                if (xml == null)
                    throw new Exception("XML-Result is NULL.");
                
                XmlElement rootElem = xml.DocumentElement;
                if (rootElem == null)
                    throw new Exception("BatteryTestXml DocumentElement is NULL.");
                
                // Only direct result children of the root element are read.
                XmlNodeList lstResults = rootElem.SelectNodes("result");

                if (lstResults == null || lstResults.Count <= 0)
                {
                    string message = "No Result node found in Battery.xml";
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL_BATTERY_TEST_PARSING, ProviderName, EventLogEntryType.Error);
                    LOG.Warn(message);
                    return null;
                }

                // Keeps results that have a p element with i=1 and whose r element with i=6 is not
                // 96. SelectInt gives 0 for a missing r node, so such results are kept. A
                // non-numeric r value throws here, is caught by the outer catch, and drops every
                // result.
                List<XmlElement> lstValidResults = lstResults.Cast<XmlElement>().Where(node => SelectStr(node, "p[@i=1]") != null && !SelectInt(node, "r[@i=6]").Equals(96)).ToList();

                if (lstValidResults == null || lstValidResults.Count <= 0)
                {
                    string message = "Battery not installed, skipping this result";
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL_BATTERY_TEST_PARSING, ProviderName, EventLogEntryType.Error);
                    LOG.Warn(message);
                    return null;
                }

                foreach (XmlElement result in lstValidResults)
                {
                    // A failure inside one result, such as a non-numeric field, is logged and
                    // skips only that result.
                    try
                    {
                        var batDataCls = new BatteryDataClass();
                        var serialNumber = SelectStr(result, "p[@i=15]");
                        
                        if (!GetBatteryIsValid(serialNumber))
                            continue;
                        
                        batDataCls.SerialNumber = serialNumber;
                        // Numeric fields come from p elements keyed by their i attribute; a
                        // missing element gives 0.
                        batDataCls.DesignCapacity = SelectInt(result, "p[@i=1]");
                        batDataCls.FullChargeCapacity = SelectInt(result, "p[@i=2]");
                        batDataCls.RemainingCapacity = SelectInt(result, "p[@i=3]");
                        batDataCls.MaxError = SelectInt(result, "p[@i=4]");
                        batDataCls.CycleCount = SelectInt(result, "p[@i=5]");
                        batDataCls.Temperature = SelectInt(result, "p[@i=6]");
                        batDataCls.Voltage = SelectInt(result, "p[@i=7]");
                        batDataCls.Current = SelectInt(result, "p[@i=8]");
                        batDataCls.DesignVoltage = SelectInt(result, "p[@i=9]");
                        batDataCls.StatusRegister = SelectInt(result, "p[@i=10]");
                        batDataCls.CellVoltage1 = SelectInt(result, "p[@i=11]");
                        batDataCls.CellVoltage2 = SelectInt(result, "p[@i=12]");
                        batDataCls.CellVoltage3 = SelectInt(result, "p[@i=13]");
                        batDataCls.CellVoltage4 = SelectInt(result, "p[@i=14]");
                        batDataCls.Manufacturer = SelectStr(result, "p[@i=16]");
                        batDataCls.CTNumber = SelectStr(result, "p[@i=17]");
                        batDataCls.SystemSupported = SelectInt(result, "r[@i=3]");
                        batDataCls.InstalledCount = SelectInt(result, "r[@i=4]");
                        // An r element with i=5 equal to "0" marks the primary battery; any other
                        // value, including a missing node, gives "secondary".
                        batDataCls.BatteryInstance = (SelectStr(result, "r[@i=5]") == "0") ? "primary" : "secondary";
                        batDataCls.TestResult = SelectInt(result, "r[@i=6]");
                        // Raw text of the v element with i=2, passed with the serial number to the
                        // warranty check below.
                        string wty = SelectStr(result, "v[@i=2]");
                        batDataCls.TestVersion = _batteryTestVersion;
                        // The timestamp is the local parse time, not a value taken from the XML.
                        batDataCls.DateTime = DateTime.Now;
                        batDataCls.Detected = "detected";

                        // CT label decoding is delegated to the shared singleton, using the p i=17
                        // value.
                        var ctLabelInfo = CTLabelSingleton.Instance.GetCTLabelInfo(batDataCls.CTNumber);
                        batDataCls.CTAssembly = ctLabelInfo.AssemblyCode;
                        batDataCls.CTRevision = ctLabelInfo.RevisionLevel;
                        batDataCls.CTSupplier = ctLabelInfo.SupplierCode;
                        batDataCls.CTMfgWeek = ctLabelInfo.ManufactureWeek;
                        // Charge and discharge rates come from the first status entry, so every
                        // battery in the list gets the same values. An empty list gives the
                        // default value.
                        batDataCls.ChargeRate = batteryStatus.Select(x => x.ChargeRate).FirstOrDefault();
                        batDataCls.DischargeRate = batteryStatus.Select(x => x.DisChargeRate).FirstOrDefault();
                        batDataCls.Status = batteryWin32Data.Status;
                        DateTime? expiryDate;
                        batDataCls.WarrStatus = BatteryWarrantyStatus.InWarranty(wty, batDataCls.SerialNumber, out expiryDate);
                        batDataCls.WarDate = expiryDate;
                        // Slashes in the optimizer text become " - ". A missing node gives an
                        // empty string.
                        batDataCls.AdapBattOptimizer = GetABOFromReport(result, "v[@i=20]");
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
            catch (Exception ex)
            {
                string message = "Error while getting data from "+BatteryTestResultInfo.Name+".\n" + "Ex : " + ex.Message;
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.FAIL_BATTERY_TEST_PARSING, ProviderName, EventLogEntryType.Error);
                LOG.Warn(message);
            }

            return lstBatDCls;
        }
        
        /// <summary>
        /// Returns an empty XmlDocument when the file does not exist. DTD processing is prohibited,
        /// so a file with a DOCTYPE makes XmlReader throw, and the exception reaches the caller's
        /// catch. Overridable, so a subclass can supply the document another way.
        /// </summary>
        protected virtual XmlDocument GetXmlResult()
        {
            var xml = new XmlDocument();

            BatteryTestResultInfo.Refresh();
            if (BatteryTestResultInfo.Exists)
            {
                var uri = BatteryTestResultInfo.FullName;
                var xrs = new XmlReaderSettings {DtdProcessing = DtdProcessing.Prohibit};
                using (var xr = XmlReader.Create(uri, xrs))
                {
                    xml.Load(xr);
                }
            }

            return xml;
        }

        #region XmlNode Parsing Methods
        /// <summary>
        /// Returns the InnerText of the first node matching xpath, or null when nothing matches.
        /// </summary>
        private string SelectStr(XmlElement node, string xpath)
        {
            XmlNode childNode = node.SelectSingleNode(xpath);
            if (childNode == null)
                return null;

            return childNode.InnerText;
        }

        /// <summary>
        /// Returns 0 when nothing matches. Otherwise Convert.ToInt32 parses the text: "312" gives
        /// 312, "" or "3.5" throws FormatException, and values beyond Int32 throw
        /// OverflowException.
        /// </summary>
        private int SelectInt(XmlElement node, string xpath)
        {
            XmlNode childNode = node.SelectSingleNode(xpath);
            if (childNode == null || childNode.InnerText == null)
                return 0;

            return Convert.ToInt32(childNode.InnerText);
        }
        #endregion
        
        /// <summary>
        /// Steps run in this order: locate the executable, read its version, verify its signature
        /// with SecurityUtils, wait for other instances, then launch. Any failure throws inside the
        /// try, is logged, and the exit code held at that point is returned.
        /// </summary>
        protected virtual int GenerateBatteryResult()
        {
            int batteryTestExitCode = -1;

            try
            {
                // Find BatteryTest.exe
                var bt = Path.Combine(ProviderDataSourceFolder, "BatteryTest.exe");

                // Get BatteryTest.exe product version.
                FileInfo btInfo = new FileInfo(bt);
                if (!btInfo.Exists)
                    throw new Exception("BatteryTest.exe Not Found.");

                _batteryTestVersion = GetBatteryTestVersion(bt);

                // Verify BatteryTest is digitally signed
                if (!SecurityUtils.VerifyFileSignature(btInfo, "ltIeoabx6sZpCYtMVqVijvLX1V5z13IUSHfe0f+k9Ugu4Oe831hjLbAgZytxD/QcC6VXJRphRf8TaXgeKUMHKQ=="))
                    throw new Exception("BatteryTest.exe File Signature Failure.");

                // Check if other Battery is running, wait till that process finishes
                string processName = "BatteryTest";
                // Starting at -1 makes the pre-increment test counts 0 to 5, which allows up to
                // six checks, each followed by a 10 s sleep while a BatteryTest process exists. If
                // the process is still running at the sixth check, the next increment sets retries
                // to 6 after 60 s of waiting, and the run is abandoned.
                int retries = -1;
                while (++retries < 6 && Process.GetProcessesByName(processName).Length > 0)
                {
                    LOG.InfoFormat("BatteryTest is running, waiting for 10s");
                    System.Threading.Thread.Sleep(10000);
                }

                if (retries >= 6)
                {
                    // Set before the throw so that the catch returns 1 rather than -1.
                    batteryTestExitCode = 1; // External BatteryTest is running so Battery data is not availble
                    throw new Exception("External BatteryTest didn't finish in able time.");
                }

                // The process runs hidden, with stdin and stdout redirected, and gets 180000 ms to
                // exit. A timeout or a nonzero exit code throws before the exit code is stored, so
                // only 0 is ever taken from the process.
                LOG.Info("Launching BatteryTest...");
                var t_start = DateTime.UtcNow;

                // Start BatteryTest.exe in Process to genrate Battery.xml in temp folder
                using (Process proc = Process.Start(new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    FileName = bt,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }))
                {
                    // Wait till BatteryTest.exe generates Battery xml result or 3min TimeOut
                    if (!proc.WaitForExit(Convert.ToInt32(TimeSpan.FromMinutes(3).TotalMilliseconds)) || proc.ExitCode != 0)
                        throw new Exception("BatteryTest didn't finish in able time.");

                    // Get BatteryTest.exe execution exit code, 0 = Success, else Failure
                    batteryTestExitCode = proc.ExitCode;

                    LOG.InfoFormat("BatteryTest finished with result {0} in {1}ms", proc.ExitCode, (DateTime.UtcNow - t_start).TotalMilliseconds);
                }
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information,WindowsEventCodes.FAIL, ProviderName, EventLogEntryType.Error);
                LOG.Error(message);
            }
            return batteryTestExitCode;
        }

        /// <summary>
        /// Returns the product version string from the executable's version resource.
        /// </summary>
        protected virtual string GetBatteryTestVersion(string batteryTestPath)
        {
            return FileVersionInfo.GetVersionInfo(batteryTestPath).ProductVersion;
        }

        /// <summary>
        /// Returns false for a null or empty serial, or for a serial equal to a configured entry
        /// once that entry is trimmed. The serial itself is not trimmed and the match is
        /// case-sensitive. If configuration is absent or the key reads as null, one built-in entry
        /// is used. A configured empty list is kept, so then only empty serials are rejected.
        /// </summary>
        private bool GetBatteryIsValid(string serialNumber)
        {
            var isvalid = true;

            if (_invalidBatterySerialNo == null)
            {
                _invalidBatterySerialNo = TaConfigurationFile.Instance?.ReadList<string>("providers.Battery.invalidBatteryId");
                if (_invalidBatterySerialNo == null)
                {
                    _invalidBatterySerialNo = new List<String>() { "00001 2000/01/31" };
                }
            }

            if (string.IsNullOrEmpty(serialNumber))
            {
                isvalid = false;
                LOG.Info("No Battery SerialNo Found.");
            }
            else
            {
                foreach (var invalidSerialNumber in _invalidBatterySerialNo)
                {
                    if (!string.IsNullOrEmpty(invalidSerialNumber) && invalidSerialNumber.Trim() == serialNumber)
                    {
                        isvalid = false;
                        LOG.Info("Battery SerialNo : '" + serialNumber + "' found as a invalid. Stop collecting data for SerialNo : '" + serialNumber + "'.");
                        break;
                    }
                }
            }
            return isvalid;
        }


        /// <summary>
        /// For example "A/B" becomes "A - B". SelectStr gives null for a missing node, so Contains
        /// throws; the catch logs this and returns an empty string.
        /// </summary>
        protected virtual string GetABOFromReport(XmlElement node, string xpath)
        {
            string aboStatus = SelectStr(node, xpath);
            try
            {
                if (aboStatus.Contains("/"))
                {
                    aboStatus = aboStatus.Replace("/", " - ");
                }
                LOG.Info("Adaptive Battery Optimizer field value is :" + aboStatus);
            }
            catch (Exception ex)
            {
                string message = ex.Message;
                aboStatus = string.Empty;
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.ADAPTIVE_BATT_OPTIMIZER_NOT_SUPPORTED, ProviderName, EventLogEntryType.Error);
                LOG.Error("Exception querying WMI Namespace: {ROOT\\IXVEVO\\InstrumentedBIOS} for non-IXVEVO devices for Adaptive Battery Optimizer");
                LOG.Error(message);
            }
            return aboStatus;
        }
        /// <summary>
        /// True only when configuration exists and tools.batteryTest.ignoreCaslCheck is set to
        /// true. A missing file or key gives false.
        /// </summary>
        private bool IgnoreCaslVersionCheck
        {
            get
            {
                bool dontCheck = false;

                var taConfig = TaConfigurationFile.Instance;
                if (taConfig != null)
                {
                    var dontCheckValue = taConfig.ReadBool("tools.batteryTest.ignoreCaslCheck");
                    if (dontCheckValue.HasValue)
                    {
                        dontCheck = dontCheckValue.Value;
                    }
                }

                return dontCheck;
            }
        }

        /// <summary>
        /// Checks if all the required battery commands are supported by the BIOS utility
        /// </summary>
        protected virtual bool CanRunCASLBatterTest()
        {
            // The configuration override returns true at once and skips both CASL checks.
            // Otherwise CASL must be present and must report Battery.Info.Supported as true. Any
            // exception from that query counts as unsupported and returns false.
            if (IgnoreCaslVersionCheck)
            {
                LOG.Info("Ignoring CASL version check for Battery TEST");
                return true;
            }

            if (!CaslUtils.CaslPresent)
            {
                string message = "CASL Not Installed";
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.UNSUPPORTED_CASL_VERSION, ProviderName, EventLogEntryType.Error);
                LOG.Info(message);
                return false;
            }

            try
            {
                if (!CaslUtils.GetCaslValue<bool>("Battery.Info.Supported"))
                {
                    string message = "CASL Command [Battery.Info.Supported] not supported.";
                    EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.UNSUPPORTED_CASL_COMMAND, ProviderName, EventLogEntryType.Error);
                    LOG.Info(message);
                    return false;
                }
            }
            catch (Exception e)
            {
                string message = e.Message;
                EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Information, WindowsEventCodes.UNSUPPORTED_CASL_VERSION, ProviderName, EventLogEntryType.Error);
                LOG.Info(message);
                return false;
            }

            return true;
        }
    }
}
