// Stand-in for the analytics client that loads the provider (the host): the provider base class,
// the state file it passes through, the collector and view-controller interfaces, and the data
// source the view is given. It only hands records on.
using System;
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public abstract class Provider
    {
        public abstract string Name { get; }

        public abstract Type DataClassType { get; }

        public abstract WindowsEventCodes DefaultErrorCode { get; }

        public abstract IProviderViewController ViewController { get; }

        public string ProviderDataSourceFolder { get; set; }

        public abstract void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector);

        /// <summary>
        /// Hands the collector the records and, when there are none, DataClassType as missing.
        /// </summary>
        protected void CollectCurrentAndMissingDataClasses(IEnumerable<object> dataClasses, ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            List<object> current = dataClasses.ToList();
            List<Type> missing = current.Count == 0 ? new List<Type> { DataClassType } : new List<Type>();
            dataClassCollector.CollectDataClasses(current, missing);
        }
    }
}

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Objects
{
    public class ProviderStateFile
    {
    }
}

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IDataClassCollector
    {
        void CollectDataClasses(IList<object> currentDataClasses, IList<Type> missingDataClassTypes);
    }

    public interface IProviderViewController
    {
        object GetView(IEnumerable<object> dataClasses, int batteryIndex);
    }
}

namespace IXVEVO.TouchpointAnalyticsClient.API
{
    public class DataSource<TProvider, TDataClass> : List<TDataClass>
    {
        public DataSource(IEnumerable<TDataClass> dataClasses) : base(dataClasses)
        {
        }
    }
}
