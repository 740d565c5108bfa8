// Stand-in for the firmware diagnostics SDK (a device, not to be had here): each entry of the
// device file's "fusion" array is one battery, whose members fill the three result objects by name.
using Hp.Bridge.Client.SDKs.CaslSDK.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Hp.Bridge.Client.SDKs.CaslSDK.Helper
{
    public class HPBatteryResults
    {
        public byte deviceInstance { get; set; }

        public uint uiOverallTestResult { get; set; }
    }

    public class HPBatteryProperties
    {
        public string SerialNumber { get; set; }

        public int DesignCapacity { get; set; }

        public int FullChargeCapacity { get; set; }

        public int RemainingCapacity { get; set; }

        public int MaxError { get; set; }

        public int CycleCount { get; set; }

        public int Temperature { get; set; }

        public int Voltage { get; set; }

        public int Current { get; set; }

        public int DesignVoltage { get; set; }

        public int StatusWord { get; set; }

        public int CellVoltage1 { get; set; }

        public int CellVoltage2 { get; set; }

        public int CellVoltage3 { get; set; }

        public int CellVoltage4 { get; set; }

        public string Manufacturer { get; set; }

        public string CTLabel { get; set; }
    }

    public class HPBatteryVariables
    {
        public byte BatteryCount { get; set; }

        public int WarrantyLength { get; set; }
    }
}

namespace Hp.Bridge.Client.SDKs.CaslSDK.Commands
{
    public class Diagnostics
    {
        /// <summary>
        /// False past the last battery.
        /// </summary>
        public bool GetBatteryTest(byte index, ref HPBatteryResults results, ref HPBatteryProperties properties, ref HPBatteryVariables variables)
        {
            JArray batteries = JsonSettings.Device("fusion") as JArray;
            if (batteries == null || index >= batteries.Count)
                return false;

            string battery = batteries[index].ToString();
            results = JsonConvert.DeserializeObject<HPBatteryResults>(battery);
            properties = JsonConvert.DeserializeObject<HPBatteryProperties>(battery);
            variables = JsonConvert.DeserializeObject<HPBatteryVariables>(battery);
            results.deviceInstance = index;
            variables.BatteryCount = (byte)batteries.Count;
            return true;
        }
    }
}
