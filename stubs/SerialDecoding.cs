// Replacements for the client's serial-number and CT-label decoders.
// A system serial has 10 characters, CC S Y WW ZZZZ: country, site, the last digit of the year of
// manufacture (the latest such year not in the future), the week of that year, and the unit.
// A battery serial is NNNNN yyyy/MM/dd: the unit, then the date of manufacture.
// A CT label, by position from 1: 1-5 assembly code, 6-7 supplier code, 8-9 revision level,
// 10 the last digit of the year of manufacture and 11-12 its week (decoded as in the system
// serial), then the unit.
using System;
using System.Globalization;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    public static class TimeUtils
    {
        /// <summary>
        /// Null when the text does not decode.
        /// </summary>
        public static DateTime? DecodeManufactureDateTimeFromSerialNumber(string serialNumber)
        {
            return serialNumber != null && serialNumber.Length == 10 ? DecodeYearAndWeek(serialNumber.Substring(3, 3)) : null;
        }

        /// <summary>
        /// Null when the text does not decode.
        /// </summary>
        public static DateTime? DecodeBatteryManufactureDateTimeFromSerialNumber(string serialNumber)
        {
            string[] parts = serialNumber?.Split(' ');
            DateTime date;
            if (parts != null && parts.Length == 2 && DateTime.TryParseExact(parts[1], "yyyy/MM/dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;
            return null;
        }

        /// <summary>
        /// "YWW": the first day of week WW in the latest year, not in the future, whose last digit
        /// is Y. Null when the text does not decode.
        /// </summary>
        internal static DateTime? DecodeYearAndWeek(string yearAndWeek)
        {
            int week;
            if (!char.IsDigit(yearAndWeek[0]) || !int.TryParse(yearAndWeek.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out week) || week < 1 || week > 53)
                return null;
            int thisYear = DateTime.Now.Year;
            int year = thisYear - (thisYear - (yearAndWeek[0] - '0')) % 10;
            return new DateTime(year, 1, 1).AddDays((week - 1) * 7);
        }
    }

    public class CTLabelInfo
    {
        public string AssemblyCode { get; set; } = string.Empty;

        public string SupplierCode { get; set; } = string.Empty;

        public string RevisionLevel { get; set; } = string.Empty;

        public DateTime ManufactureWeek { get; set; } = DateTime.MinValue;
    }

    public class CTLabelSingleton
    {
        public static CTLabelSingleton Instance { get; } = new CTLabelSingleton();

        /// <summary>
        /// Empty strings and DateTime.MinValue when the label does not decode.
        /// </summary>
        public CTLabelInfo GetCTLabelInfo(string ctLabel)
        {
            DateTime? manufactureWeek = ctLabel != null && ctLabel.Length >= 12 ? TimeUtils.DecodeYearAndWeek(ctLabel.Substring(9, 3)) : null;
            if (manufactureWeek == null)
                return new CTLabelInfo();

            return new CTLabelInfo
            {
                AssemblyCode = ctLabel.Substring(0, 5),
                SupplierCode = ctLabel.Substring(5, 2),
                RevisionLevel = ctLabel.Substring(7, 2),
                ManufactureWeek = manufactureWeek.Value
            };
        }
    }
}
