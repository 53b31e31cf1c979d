/*
 * Translates between the conflict manager's typed data, held behind IVisaConflictMgrData, and the
 * MetaDictionary layout exchanged with clients. GetVisaConflictArgMap reads the data and packs it
 * into five keys: ConflictIntfRecords, InstalledVisaC, InstalledVisaNet, PreferredVisaC and
 * PreferredVisaNet. UpdateVisaConflictManagerRepresentation unpacks the same layout from a client
 * map, checks it and passes it to the data object to save. PackConflictRecordList and
 * UnPackConflictRecordList are the two directions of the nested per-interface layout, so a key
 * renamed in one must be renamed in the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Framework;
using Connectivity.Common;
using MetaDictionary = ConnectionExpert.Framework.MetaDictionary;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public class VisaConflictManagerRepresentation
    {
        readonly ILogger mLogger;
        private readonly IVisaConflictMgrData _confMgrData;

        /// <summary>
        /// Both dependencies are required: a null for either throws at once, so a constructed
        /// instance always has a data object.
        /// </summary>
        public VisaConflictManagerRepresentation(ILoggerFactory loggerFactory, IVisaConflictMgrData confMgrData)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            if (confMgrData == null)
            {
                throw new ArgumentNullException("confMgrData");
            }

            mLogger = loggerFactory.CreateLogger<VisaConflictManagerRepresentation>();

            _confMgrData = confMgrData;
        }

        #region public methods
        /// <summary>
        /// The get request handler checks this result by counting its keys, so adding or removing a
        /// key here changes that check's outcome.
        /// </summary>
        public IMetaDictionary GetVisaConflictArgMap()
        {
            var visaConflictMgrArgMap = new MetaDictionary();
            var visaRecords = new List<ConflictResourceRecord>();
            var installedVisaC = new Dictionary<string, bool>();
            var installedVisaNet = new Dictionary<string, bool>();

            if (_confMgrData != null)
            {
                System.Text.StringBuilder visaCName, visaNetName;
                // The data object fills the record list, both installed maps and the two preferred
                // names. The names come back as StringBuilders and are stored as plain strings.
                _confMgrData.GetConflictMgrData(out visaRecords, out installedVisaC, out installedVisaNet, out visaCName, out visaNetName);

                visaConflictMgrArgMap.Add("ConflictIntfRecords", PackConflictRecordList(visaRecords));
                visaConflictMgrArgMap.Add("InstalledVisaC", new MetaDictionary(installedVisaC));
                visaConflictMgrArgMap.Add("InstalledVisaNet", new MetaDictionary(installedVisaNet));
                visaConflictMgrArgMap.Add("PreferredVisaC", visaCName.ToString());
                visaConflictMgrArgMap.Add("PreferredVisaNet", visaNetName.ToString());
            }
            else
                mLogger.LogError("VisaConflictMgrData is null");

            return visaConflictMgrArgMap;
        }

        /// <summary>
        /// Returns true only after the data object has been asked to save. Nothing is saved when
        /// any check fails.
        /// </summary>
        public bool UpdateVisaConflictManagerRepresentation(IMetaDictionary inParms)
        {
            var updateSuccess = false;

            if (_confMgrData != null)
            {
                var visaRecords = UnPackConflictRecordList(inParms);
                var installedVisaC = new Dictionary<string, bool>();
                var installedVisaNet = new Dictionary<string, bool>();
                // A missing preferred name reads as empty. An empty PreferredVisaC makes the
                // update fail, while an empty PreferredVisaNet is accepted.
                var visaCName = inParms.GetString("PreferredVisaC", string.Empty);
                var visaNetName = inParms.GetString("PreferredVisaNet", string.Empty);

                var installedVisaCArgMap = inParms.GetMetadata("InstalledVisaC", new MetaDictionary());

                foreach (string vName in installedVisaCArgMap.Keys)
                {
                    // Null or empty names are skipped so they never reach the saved maps.
                    if (vName != null && vName != string.Empty)
                    {
                        installedVisaC.Add(vName, installedVisaCArgMap.GetBool(vName));
                    }
                }

                var installedVisaNetArgMap = inParms.GetMetadata("InstalledVisaNet", new MetaDictionary());

                foreach (string vName in installedVisaNetArgMap.Keys)
                {
                    if (vName != null && vName != string.Empty)
                    {
                        installedVisaNet.Add(vName, installedVisaNetArgMap.GetBool(vName));
                    }
                }

                // Saving needs at least one interface record, at least one entry in each installed
                // map and a non-empty PreferredVisaC name.
                if (visaRecords.Count() > 0 && installedVisaC.Count > 0 && installedVisaNet.Count > 0 && visaCName != string.Empty)
                {
                    _confMgrData.SaveConflictMgrData(visaRecords, installedVisaC, installedVisaNet, visaCName, visaNetName);
                    updateSuccess = true;
                }
            }
            else
                mLogger.LogError("VisaConflictMgrData is null");

            return updateSuccess;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Produces a map keyed by interface name, where each value holds IntfVisaCList and
        /// IntfVisaNetList maps filled from the record's two dictionaries. For example, a record
        /// named "GPIB0" with one VisaC entry ends up under ConflictIntfRecords at key "GPIB0",
        /// with that entry inside IntfVisaCList.
        /// </summary>
        private IMetaDictionary PackConflictRecordList(List<ConflictResourceRecord> conflictRecordList)
        {
            var visaConflictRecList = new MetaDictionary();

            foreach (var cr in conflictRecordList)
            {
                var intfMeta = new MetaDictionary();
                var cVisaMeta = new MetaDictionary();
                var netVisaMeta = new MetaDictionary();

                cVisaMeta.Add(cr.VisaCRecords);
                netVisaMeta.Add(cr.VisaNetRecords);

                intfMeta.Add("IntfVisaCList", cVisaMeta);
                intfMeta.Add("IntfVisaNetList", netVisaMeta);

                visaConflictRecList.Add(cr.InterfaceName, intfMeta);
            }

            return visaConflictRecList;
        }

        /// <summary>
        /// Reverses PackConflictRecordList, reading each handler value back as an int.
        /// </summary>
        private IEnumerable<ConflictResourceRecord> UnPackConflictRecordList(IMetaDictionary inParms)
        {
            var conflictRecords = new List<ConflictResourceRecord>();
            var conflictRecordsArgMap = inParms.GetMetadata("ConflictIntfRecords");

            foreach (var intf in conflictRecordsArgMap.Keys)
            {
                // Any exception while reading one interface is logged and that interface is
                // skipped, so one bad entry does not stop the others from being read.
                try
                {
                    var resource = conflictRecordsArgMap.GetMetadata(intf);

                    var cVisaList = resource.GetMetadata("IntfVisaCList");
                    var netVisaList = resource.GetMetadata("IntfVisaNetList");

                    var visaCHandlers = new Dictionary<string, int>();
                    var visaNetHandlers = new Dictionary<string, int>();

                    foreach (var k in cVisaList.Keys)
                    {
                        visaCHandlers.Add(k, cVisaList.GetInt(k));
                    }

                    foreach (var k in netVisaList.Keys)
                    {
                        visaNetHandlers.Add(k, netVisaList.GetInt(k));
                    }

                    var visaConflictRec = ConflictResourceRecord.CreateInstance(intf, visaCHandlers, visaNetHandlers);

                    if (visaConflictRec != null)
                    {
                        conflictRecords.Add(visaConflictRec);
                    }
                }
                catch (Exception ex)
                {
                    ex.Handle(mLogger, "UnPackConflictRecordList error.");
                }
            }

            return conflictRecords;
        }
        #endregion
    }
}
