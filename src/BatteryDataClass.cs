/*
 * Carries one battery's readings as a record of settable properties that the strategies fill and
 * the host serializes; Instance is the only computed member, and it is derived from
 * BatteryInstance.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.DataClasses.Battery
{
    /// <summary>
    /// One battery record, as the strategies fill it and the host collects it.
    /// </summary>
    public class BatteryDataClass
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

        public int StatusRegister { get; set; }

        public int CellVoltage1 { get; set; }

        public int CellVoltage2 { get; set; }

        public int CellVoltage3 { get; set; }

        public int CellVoltage4 { get; set; }

        public string Manufacturer { get; set; }

        public string CTNumber { get; set; }

        public string CTAssembly { get; set; }

        public string CTRevision { get; set; }

        public string CTSupplier { get; set; }

        /// <summary>
        /// Not nullable, so a record that never sets it keeps DateTime.MinValue; only WarDate among
        /// the dates can be null.
        /// </summary>
        public DateTime CTMfgWeek { get; set; }

        public int SystemSupported { get; set; }

        public int InstalledCount { get; set; }

        /// <summary>
        /// Instance compares this with "primary" case-sensitively, so "Primary" or null both give
        /// 2.
        /// </summary>
        public string BatteryInstance { get; set; }

        public int TestResult { get; set; }

        public string TestVersion { get; set; }

        /// <summary>
        /// The property shares its type's name; C# still reads DateTime as the type wherever a type
        /// is expected, so the other date members compile.
        /// </summary>
        public DateTime DateTime { get; set; }

        public string Detected { get; set; }

        public int ChargeRate { get; set; }

        public int DischargeRate { get; set; }

        public string Status { get; set; }

        public string WarrStatus { get; set; }

        /// <summary>
        /// Nullable because the warranty test expects null when the warranty length is not a
        /// number.
        /// </summary>
        public DateTime? WarDate { get; set; }

        public string AdapBattOptimizer { get; set; }

        public string BatteryCare { get; set; }

        /// <summary>
        /// 1 for the "primary" battery, 2 for any other.
        /// </summary>
        public int Instance { get { return BatteryInstance == "primary" ? 1 : 2; } }
    }
}
