/*
 * Decides whether a battery is in or out of warranty and, when the data allows, the date the
 * warranty ends. InWarranty gathers several inputs: a warranty length in days from the type code,
 * a battery date decoded from the battery serial, a system date decoded from the device serial,
 * and battery and system ages counted in days from today. It then compares the warranty length
 * against either the battery age or the system age. Which age is used depends on which date is
 * later and on which inputs are usable. Helper failures become sentinel values, and anything
 * thrown inside InWarranty yields "NA".
 */
using log4net;
using System;
using System.Management;

using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using System.Diagnostics;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery
{
    internal static class BatteryWarrantyStatus
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(BatteryWarrantyStatus));

        /// <summary>
        /// Sentinel age that the system age helpers return when their calculation throws;
        /// InWarranty treats it as unusable.
        /// </summary>
        private const int ERROR_DAY = 36135; // ~100year 

        /// <summary>
        /// Returns "InWarranty", "OutofWarranty" or "NA". It sets warDate only in the first two
        /// branches below, which need both dates and both ages to be usable; in every other case
        /// warDate stays null.
        /// </summary>
        internal static string InWarranty(string warrantyType, string batterySerialNumber, out DateTime? warDate)
        {
            string value = string.Empty;
            warDate = null;
            try
            {
                int iwarrantyType = 0;
                // A non-numeric type becomes -1, which GetBatteryWarranty maps to zero days.
                if (int.TryParse(warrantyType, out iwarrantyType) == false)
                {
                    iwarrantyType = -1;
                }
                DateTime? batteryManufacturingDate = GetBatteryManufacturingDate(batterySerialNumber);
                LOG.Debug("batteryManufacturingDate: " + batteryManufacturingDate);

                DateTime? systemManufacturingDate = SystemManufacturingDate;
                LOG.Debug("systemManufacturingDate: " + systemManufacturingDate);

                int batteryWarranty = GetBatteryWarranty(iwarrantyType);
                LOG.Debug("batteryWarranty : " + batteryWarranty.ToString());

                int batteryAge = GetBatteryAge(batteryManufacturingDate);
                LOG.Debug("batteryAge : " + batteryAge.ToString());

                int systemAge = SystemAge;
                LOG.Debug("systemAge : " + systemAge.ToString());

                // When the battery was made after the system, the battery's own age decides. For
                // example, type "2" gives 730 days, so a battery 400 days old is InWarranty and
                // warDate is its manufacture date plus 730 days. Ages of 0, as with future or
                // same-day dates or a missing born-on date, fail this test and fall through.
                if
                   (
                   (batteryManufacturingDate.HasValue && systemManufacturingDate.HasValue && batteryWarranty > 0
                   && batteryAge > 0 && systemAge > 0 && batteryAge != ERROR_DAY && systemAge != ERROR_DAY)
                      &&
                      (
                         (batteryManufacturingDate > systemManufacturingDate)
                      )
                   )
                {
                    if (batteryWarranty > batteryAge)
                    {
                        value = "InWarranty";
                    }
                    else
                    {
                        value = "OutofWarranty";
                    }
                    warDate = GetBatteryWarrantyDate(batteryManufacturingDate, batteryWarranty);
                }
                else if (
                  (batteryManufacturingDate.HasValue && systemManufacturingDate.HasValue && batteryWarranty > 0 &&
                  batteryAge > 0 && systemAge > 0 && batteryAge != ERROR_DAY && systemAge != ERROR_DAY)
                     &&
                     (
                         (batteryManufacturingDate < systemManufacturingDate)
                        || (batteryManufacturingDate == systemManufacturingDate)
                     )
                  )
                {
                    // When the battery was made on or before the system, the system age since the
                    // born-on date decides instead.
                    if (batteryWarranty > systemAge)
                    {
                        value = "InWarranty";
                    }
                    else
                    {
                        value = "OutofWarranty";
                    }
                    // The end date counts from the born-on date, not from the serial-decoded
                    // system date used in the comparison above.
                    DateTime? systemAgeInDate = SystemUtils.ReadBornOnDate();
                    warDate = GetBatteryWarrantyDate(systemAgeInDate, batteryWarranty);
                }
                else if (systemManufacturingDate.HasValue && systemAge != ERROR_DAY)
                {
                    if (batteryWarranty > systemAge)
                    {
                        value = "InWarranty";
                    }
                    else
                    {
                        value = "OutofWarranty";
                    }
                }
                else if (batteryManufacturingDate.HasValue && batteryWarranty > 0)
                {
                    if (batteryWarranty > batteryAge)
                    {
                        value = "InWarranty";
                    }
                    else
                    {
                        value = "OutofWarranty";
                    }
                }
                else
                {
                    // With neither date usable, the battery is reported as out of warranty rather
                    // than unknown.
                    value = "OutofWarranty";
                }
            }
            catch (Exception e)
            {
                string message = "Error While Fetching Battery-Warranty Info.";
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetBatteryWarrantyError, BatteryProvider.ProviderName, EventLogEntryType.Error);
                LOG.Warn(message);
                value = "NA";
            }
            if (String.IsNullOrEmpty(value))
            {
                value = "NA";
                LOG.Info("No data found for battery warranty status");
            }
            return value;
        }

        /// <summary>
        /// A missing born-on date becomes the default DateTime, which gives a very large age.
        /// Negative ages are clamped to 0, and a thrown error gives ERROR_DAY.
        /// </summary>
        private static int GetSystemAge()
        {
            DateTime today;
            int systemAgeInDay = 0;
            DateTime? systemBornDate = SystemUtils.ReadBornOnDate();
            DateTime bornOnDate = systemBornDate ?? new DateTime();

            try
            {
                today = DateTime.Now;
                systemAgeInDay = today.Subtract(bornOnDate).Days;
                if (systemAgeInDay < 0)
                {
                    systemAgeInDay = 0;
                }

            }
            catch (Exception e)
            {
                string message = "Error While Getting System-Age in Day(s).";
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetSystemAgeError, BatteryProvider.ProviderName, EventLogEntryType.Error);
                LOG.Info(message);
                systemAgeInDay = ERROR_DAY;
            }

            return systemAgeInDay;
        }

        /// <summary>
        /// Days since the born-on date, recomputed on every read. The result is 0 when that date is
        /// missing or lies in the future, and ERROR_DAY when the calculation throws.
        /// </summary>
        private static int SystemAge
        {
            get
            {
                DateTime? today;
                int systemAgeInDay = 0;
                DateTime? bornOnDate = SystemUtils.ReadBornOnDate();

                try
                {
                    today = DateTime.Now;

                    if (today != null && bornOnDate != null)
                    {
                        systemAgeInDay = (today.Value - bornOnDate.Value).Days;
                    }

                    if (systemAgeInDay < 0)
                    {
                        systemAgeInDay = 0;
                    }
                }
                catch (Exception e)
                {
                    string message = "Error While Setting System-Age in Day(s).";
                    LOG.Info(message);
                    EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetSystemAgeError, BatteryProvider.ProviderName, EventLogEntryType.Error);
                    systemAgeInDay = ERROR_DAY;
                }

                return systemAgeInDay;
            }
        }

        /// <summary>
        /// Whole days since manufacture. The result is -1 for a missing date or a failure, and 0
        /// for a date of today or later. For example, a battery made 10.5 days ago gives 10,
        /// because TimeSpan.Days truncates.
        /// </summary>
        private static int GetBatteryAge(DateTime? batteryManufacturingDate)
        {
            DateTime? today;
            int batteryAgeInDay = 0;
            if (batteryManufacturingDate == null)
            {
                return -1;
            }

            try
            {
                today = DateTime.Now;
                if (batteryManufacturingDate != null && today != null)
                {
                    batteryAgeInDay = (today.Value - batteryManufacturingDate.Value).Days;
                }

                if (batteryAgeInDay <= 0)
                {
                    batteryAgeInDay = 0; // returning 0 for future dated data and batteries
                }
            }
            catch (Exception e)
            {
                string message = "Error While Getting Battery-Age in Day(s).";
                LOG.Info(message);
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetBatteryAgeError, BatteryProvider.ProviderName, EventLogEntryType.Error);
                return -1;
            }

            return batteryAgeInDay;
        }

        /// <summary>
        /// Converts the type code to days. Code 0 gives 183, codes 1 to 3 give 365 per year, and
        /// code 8 is treated as 3, giving 1095. Every other code, including -1, gives 0.
        /// </summary>
        private static int GetBatteryWarranty(int warrantyType)
        {
            LOG.Debug("Warranty Type: " + warrantyType.ToString());
            if (warrantyType == -1)
            {
                return 0;
            }
            int ret = 0;
            try
            {
                if (!((warrantyType == 0) || (warrantyType == 1) ||
                     (warrantyType == 2) || (warrantyType == 3) || (warrantyType == 8)))
                {
                    ret = 0;
                }
                else if (warrantyType == 0)
                {
                    ret = 183;
                }
                else
                {
                    if (warrantyType == 8)
                    {
                        warrantyType = 3;
                    }
                    ret = warrantyType * 365;
                }
            }
            catch (Exception e)
            {
                string message = "Error While Getting Battery-Warranty in Day(s).";
                LOG.Info(message);
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetBatteryWarrantyError, BatteryProvider.ProviderName, EventLogEntryType.Error);
                ret = 0;
            }
            return ret;
        }

        private static DateTime GetSystemManufacturingDate()
        {
            DateTime? systemManDate = TimeUtils.DecodeManufactureDateTimeFromSerialNumber(GetIdentifyingNumber());
            if (systemManDate == null)
            {
                // A serial that does not decode yields the default DateTime instead of null.
                return new DateTime();
            }

            return systemManDate.GetValueOrDefault();
        }

        private static DateTime? SystemManufacturingDate
        {
            get
            {
                // Decoded again on every access, so each read repeats the device serial lookup.
                return TimeUtils.DecodeManufactureDateTimeFromSerialNumber(GetIdentifyingNumber());
            }
        }

        private static DateTime? GetBatteryManufacturingDate(string batterySerialNumber)
        {
            // An empty serial skips decoding. The resulting null makes every branch that needs a
            // battery date fail.
            if (string.IsNullOrEmpty(batterySerialNumber))
            {
                return null;
            }

            return TimeUtils.DecodeBatteryManufactureDateTimeFromSerialNumber(batterySerialNumber);

        }

        private static string GetIdentifyingNumber()
        {
            return SystemInfoUtils.DeviceSerialNumber;
        }

        /// <summary>
        /// Adds the warranty days to the start date. Returns null for a missing or default start
        /// date or a non-positive warranty. It also returns null when the addition throws, as it
        /// does when the result would pass DateTime.MaxValue.
        /// </summary>
        private static DateTime? GetBatteryWarrantyDate(DateTime? manufacturingDate, int batteryWarranty)
        {
            DateTime? warDate = null;
            try
            {
                if (manufacturingDate == null || manufacturingDate == new DateTime().Date || batteryWarranty <= 0)
                {
                    LOG.Info("Invalid input values found while calculating battery manufacturing date. Cannot provide battery warranty date.");
                    LOG.Debug("batteryManufacturingDate : " + manufacturingDate);
                    LOG.Debug("batteryWarranty" + batteryWarranty);
                    warDate = null;
                }
                else
                {
                    warDate = manufacturingDate.Value.AddDays(batteryWarranty);
                }

            }
            catch (Exception e)
            {
                string message = "Error While Getting Battery-Warranty in Date(s).";
                LOG.Warn(message);
                EventLogUtils.WriteEntryInEvents($"{message} {e.Message}", EventLogEntryType.Information, WindowsEventCodes.seBatteryProvider_GetBatteryWarrantyError, BatteryProvider.ProviderName, EventLogEntryType.Error);
                warDate = null;
            }
            return warDate;
        }
    }
}
