// The host's part: loads the battery provider, collects its records and prints them as indented
// JSON, then the names of the missing data classes.
using System;
using System.Collections.Generic;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Providers.Battery;
using Newtonsoft.Json;

namespace BatteryExample
{
    internal class Program
    {
        private static void Main()
        {
            var provider = new BatteryProvider { ProviderDataSourceFolder = AppDomain.CurrentDomain.BaseDirectory };
            provider.CollectNewDataClasses(new ProviderStateFile(), new PrintingCollector());
        }

        private class PrintingCollector : IDataClassCollector
        {
            public void CollectDataClasses(IList<object> currentDataClasses, IList<Type> missingDataClassTypes)
            {
                foreach (object dataClass in currentDataClasses)
                    Console.WriteLine(JsonConvert.SerializeObject(dataClass, Formatting.Indented));
                foreach (Type missing in missingDataClassTypes)
                    Console.WriteLine("Missing: " + missing.Name);
            }
        }
    }
}
