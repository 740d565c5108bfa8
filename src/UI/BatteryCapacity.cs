/*
 * Holds one battery reading shaped for display, plus a static rule that picks the default cycle
 * count the graph's prediction curve bends at.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Providers.Battery.UI
{
    public class BatteryCapacity
    {
        public int Percentage { get; set; }

        public int Time { get; set; }

        public string TimePeriod { get; set; }

        public int CycleCount { get; set; }

        public int OriginalCapacity { get; set; }

        public int CurrentCapacity { get; set; }

        public int DefaultBatteryCycles { get; set; }

        override public string ToString()
        {
            return "{Percentage:" + Percentage + "; Time:" + Time + "; TimePeriod:" + TimePeriod + "; CycleCount:" + CycleCount + "; OriginalCapacity:" + OriginalCapacity + "; CurrentCapacity:" + CurrentCapacity + ";}";
        }

        /// <summary>
        /// Returns 1000 only for a trimmed six-character string that starts with 3 or 8, e.g. "
        /// 312345 " gives 1000, while "412345" or "3123" give 300. A null argument throws on Trim.
        /// </summary>
        public static int ParseDefaultBatteryCycles(string manufacturer)
        {
            if (manufacturer.Trim().Length == 6)
            {
                if (manufacturer.Trim().Substring(0, 1).Equals("3") || manufacturer.Trim().Substring(0, 1).Equals("8"))
                {
                    return 1000;
                }
            }
            return 300;
        }
    }
}
