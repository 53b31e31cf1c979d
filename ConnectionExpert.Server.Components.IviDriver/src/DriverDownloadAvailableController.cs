/*
 * Keeps an in-memory model of drivers offered for download, built from XML through the WebUpdate
 * base, which receives the setting name DriverUpdateWebUrl and a default URL.
 * StartBackgroundProcessing runs TimedDiscovery on a separate task. GetDriverDownloadModel runs
 * Discovery itself when no model exists yet, at most once every fifteen minutes. ProcessXml turns
 * a document into a DriverDownloadModel with one descriptor per supported instrument, and
 * ProcessModelInfo stores it in Model, which both query methods read.
 */
using System;
using System.Xml;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public class DriverDownloadAvailableController : WebUpdate<DriverDownloadModel>, IDriverDownloadAvailableController, IInternalAgent
    {
        private const string DefaultDownloadInfoUrl = @"https://www.driverinfo.example/find/driverversioninfo";
 
        public DriverDownloadAvailableController(INonconfigDataStore nonconfigDataManager, ILoggerFactory loggerFactory)
			: base(nonconfigDataManager, loggerFactory, "DriverUpdateChecksDisabled")
        { }


        /// <summary>
        /// Null until ProcessModelInfo stores a model, so every reader must handle null.
        /// </summary>
        private DriverDownloadModel Model { get; set; }

        /// <summary>
        /// Time of the last on-demand Discovery attempt, used only to throttle retries in
        /// GetDriverDownloadModel.
        /// </summary>
        private DateTime? LastUpdate { get; set; }

        #region IInternalAgent Implementation
        
        void IInternalAgent.StartBackgroundProcessing(System.Threading.CancellationToken cancellationToken)
        {
            // The work runs on its own task, so StartBackgroundProcessing returns at once, and the
            // cancellation token is handed on to TimedDiscovery.
            System.Threading.Tasks.Task.Factory.StartNew(
                () =>
                {
                    TimedDiscovery(cancellationToken, "DriverUpdateWebUrl", DefaultDownloadInfoUrl);
                });
        }

        void IInternalAgent.Initialize()
        {
        }

        #endregion // IInternalAgent

        #region IDriverDownloadAvailableController Implementation

        public IMetaDictionary GetDriverAvailableForDownloadArgMap()
        {
            // Without a model the map is empty rather than null; otherwise it holds a single
            // AvailableDrivers entry with Model.GetAllInstruments().
            IMetaDictionary map = new MetaDictionary();
            if (Model != null)
            {
                MetaDictionary returnmap = new MetaDictionary();
                returnmap.Add("AvailableDrivers", Model.GetAllInstruments());
                map = returnmap;
            }

            return map;
        }

        public DriverDownloadModel GetDriverDownloadModel()
        {
            if (Model == null)
            {
                // Example: a first call at minute 0 with no model runs Discovery; a call at minute
                // 10 that still finds no model returns null without retrying; a call at minute 16
                // tries again. LastUpdate is set whether or not Discovery produced a model, and
                // once a model exists this method never calls Discovery again.
                if (LastUpdate == null || (DateTime.Now - LastUpdate.Value).TotalMinutes > 15)
                {
                    this.Discovery("DriverUpdateWebUrl", DefaultDownloadInfoUrl);
                    LastUpdate = DateTime.Now;
                }
            }

            return Model;
        }

        #endregion // IDriverDownloadAvailableController Implementation

        #region Web Update Override

        protected override DriverDownloadModel ProcessXml(XmlDocument document)
        {
            if (document == null)
                return null;

            try
            {
                XmlNode driversDocument = document.DocumentElement;
                if (driversDocument == null)
                    return null;

                // Only direct Driver children of the root element are read, and a root with none
                // yields an empty model rather than null.
                XmlNodeList driversNode = driversDocument.SelectNodes("./Driver");
                if (driversNode == null)
                    return null;

                var model = new DriverDownloadModel();

                foreach (XmlNode driverNode in driversNode)
                {
                    var metadata = new DriverDownloadMetadata();

                    // Id and version come from attributes of the Driver element; the other fields
                    // come from its child nodes.
                    metadata.Id = GetAttribute(driverNode, "id");
                    metadata.Version = GetAttribute(driverNode, "version");
                    metadata.Type = GetNodeValue(driverNode, "Type");
                    metadata.Url = GetNodeValue(driverNode, "Url");
                    metadata.Description = GetNodeValue(driverNode, "Description");
                    metadata.SupportedInstrumentModels = GetNodeValue(driverNode, "SupportedInstrumentModels");

                    // Each comma-separated entry becomes its own descriptor, upper-cased, and
                    // every descriptor from one Driver element shares the same metadata object.
                    // For example, "ab1,cd2" gives AB1 and CD2.
                    var modelArray = metadata.SupportedInstrumentModels.Split(new[]{','});
                    foreach (var instrument in modelArray)
                    {
                        var descriptor = new InstrumentDriverDescriptor();
                        descriptor.InstrumentName = instrument.ToUpperInvariant();
                        descriptor.Driver = metadata;

                        model.AddInstrument(descriptor);
                    }
                }

                return model;

            }
            catch (Exception ex)
            {
                // Any exception while reading discards the whole document: the message is logged
                // at information level and null is returned.
                if (Logger != null)
                    Logger.LogInformation(ex.Message);
            }
            return null;
        }

        protected override void ProcessModelInfo(DriverDownloadModel model)
        {
            // Model is replaced as a whole, and this is the only place it is assigned.
            Model = model;
        }

        #endregion // Web Update Override
    }
}
