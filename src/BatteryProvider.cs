/*
 * Collects battery data classes by trying three data-gathering strategies in turn, then hands the
 * result to the base provider's collection step. Only devices that report a battery are queried.
 * Each later strategy runs only when the earlier ones returned null or an empty list. All
 * strategies share one BatteryHelper instance, so its cached serial deny list is loaded once per
 * provider. When nothing is gathered, an informational event log entry is written and an empty
 * list is still passed on.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;

using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery;
using IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using TouchpointAnalyticsClientCommons.Code.TouchpointAnalyticsClient.Commons.Utils;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    public class BatteryProvider : Provider
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BatteryProvider));
        /// <summary>
        /// Every strategy created below receives this same instance, so the helper's cached deny
        /// list persists between calls.
        /// </summary>
        private BatteryHelper BatteryHelper = new BatteryHelper();
        /// <summary>
        /// Strips "Provider" from the type name, which gives "Battery". BatteryWarrantyStatus also
        /// uses it as the event source.
        /// </summary>
        internal static string ProviderName { get { return (typeof(BatteryProvider).Name.Replace("Provider", string.Empty)); } }
        public override string Name { get { return "Battery"; } }
        public override Type DataClassType { get { return (typeof(BatteryDataClass)); } }
        public override WindowsEventCodes DefaultErrorCode { get { return (WindowsEventCodes.TAC_Battery_Error_Code); } }
        private BatteryViewController _viewController;

        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            List<BatteryDataClass> batteryList = null;

            if (PowerOptimizationUtils.IsDeviceWithBattery)
            {
                // Condition 1 for IXVEVO Fusion 
                batteryList = GetDataForHPFusionDevice();

                // Condition 2 for IXVEVO Legacy System
                if (batteryList == null || batteryList.Count == 0)
                    batteryList = GetDataForHPDevice();

                // Condition 3 for Non-IXVEVO Device
                if (batteryList == null || batteryList.Count == 0)
                    batteryList = GetDataForNonHPDevice();
            }

            // Log if no data collected
            if (batteryList == null || batteryList.Count == 0)
            {
                // Makes sure the list is non-null, so the base call below always receives a list,
                // even on devices without a battery.
                batteryList = (batteryList ?? new List<BatteryDataClass>());
                string strError = "No data found for Battery, therefore, no file will be generated.";
                LOG.Info(strError);
                EventLogUtils.WriteEntryInEvents(strError, EventLogEntryType.Information, WindowsEventCodes.TAC_Battery_NoData, ProviderName, EventLogEntryType.Error);
            }

            // Send status to Callback
            CollectCurrentAndMissingDataClasses(batteryList, providerStateFile, dataClassCollector);
        }
       /// <summary>
       /// IXVEVO Fusion device
       /// </summary>
       /// <returns></returns>
        public List<BatteryDataClass> GetDataForHPFusionDevice()
        {
            return new FusionBatteryDataStrategy(BatteryHelper).GetBatteryData();
        }
        /// <summary>
        /// IXVEVO legacy device
        /// </summary>
        /// <returns></returns>
        public List<BatteryDataClass> GetDataForHPDevice()
        {
            // Unlike the other two strategies, this one also reads from the provider's data source
            // folder.
            return new CASLBatteryDataStrategy(BatteryHelper, ProviderDataSourceFolder).GetBatteryData();
        }
        /// <summary>
        /// Non-IXVEVO device
        /// </summary>
        /// <returns></returns>
        public List<BatteryDataClass> GetDataForNonHPDevice()
        {
            return new WMIBatteryDataStrategy(BatteryHelper).GetBatteryData();
        }

        public override IProviderViewController ViewController
        {
            get
            {
                // Created on first access and reused afterwards.
                if (_viewController == null)
                    _viewController = new BatteryViewController();
                return (_viewController);
            }
        }
    }
}
