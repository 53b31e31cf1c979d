/*
 * Converts the instrument model into MetaDictionary and MetaList structures for publishing.
 * BuildPublishRepresentation groups visible non-chassis devices by instrument key.
 * BuildInstrumentRepresentation then emits one entry per instrument, holding its identity fields,
 * a favorite flag and a list of its connections with state, IO type, aliases and slot data. Other
 * helpers encode remote info, advertised messages, LU assignments and interface metadata, build a
 * full snapshot through type-specific model mappers, and read acknowledgment parameters from an
 * incoming dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server
{
    /// <summary>
    /// Provides instrument extension functionality to an object.
    /// </summary>
    public static class InstrumentExtensions
    {
        #region - Normal (not _traditional_) Instruments

        /// <summary>
        /// Builds a Representation of an Instrument and Its Underlying Connections.
        /// </summary>
        /// <param name="repository">Instrument Repository</param>
        /// <param name="aliases">Alias Repository</param>
        /// <param name="favoriteSettings">Instrument Favorite Service</param>
        /// <returns>IMetaList Instrument Output Representation</returns>
        public static IMetaList BuildPublishRepresentation(this IInstrumentRepository repository,
                                                            IAliasRepository aliases,
                                                            IInstrumentFavoriteService favoriteSettings)
        {
            // A null repository yields null rather than an empty list, so callers must handle
            // null.
            if(repository == null)
                return null;

            // Keys compare case-insensitively, so "ABC1" and "abc1" fall into one group.
            var uniqueDevices = new Dictionary<string, List<ModelDevice>>(StringComparer.OrdinalIgnoreCase);

            foreach (var modelElement in repository.GetDevices())
            {
                var device = modelElement as ModelDevice;
                // The as-cast skips elements that are not ModelDevice. Hidden devices and chassis
                // are left out of the groups.
                if(device != null && device.Hidden == false && !device.IsChassis())
                {
                    //Sort the devices into groups by unique instrument ID
                    if(!uniqueDevices.ContainsKey(device.InstrumentKey))
                        uniqueDevices[device.InstrumentKey] = new List<ModelDevice>();
                    // Devices keep the order in which GetDevices returned them. The first one
                    // later supplies the instrument-level fields.
                    uniqueDevices[device.InstrumentKey].Add(device);
                }
            }

            return BuildInstrumentRepresentation(uniqueDevices, aliases, favoriteSettings);
        }

        /// <summary>
        /// Builds a Representation of an Instrument and Its Underlying Connections.
        /// </summary>
        /// <param name="uniqueDevices">Unique Instrument Dictionary</param>
        /// <param name="aliases">Alias Repository</param>
        /// <param name="favoriteSettings">Instrument Favorite Service</param>
        /// <returns>IMetaList Instrument Output Representation</returns>
        public static IMetaList BuildInstrumentRepresentation(this Dictionary<string, List<ModelDevice>> uniqueDevices,
                                                                IAliasRepository aliases,
                                                                IInstrumentFavoriteService favoriteSettings)
        {
            var retval = new MetaList();

            // Output order follows dictionary enumeration, which does not guarantee any particular
            // order.
            foreach(var instrumentGroup in uniqueDevices.Values)
            {
                var singleInstrumentInfo = new MetaDictionary();

                // Groups built by BuildPublishRepresentation are never empty. A dictionary passed
                // in directly may contain empty lists, and these are skipped.
                if (instrumentGroup.Count == 0)
                    continue;
                // Manufacturer, model, serial, firmware and description are taken from the first
                // device only.
                var info = instrumentGroup[0];
                singleInstrumentInfo = new MetaDictionary();
                singleInstrumentInfo["UniqueInstrumentId"] = info.InstrumentKey;
                singleInstrumentInfo["Manufacturer"] = info.Manufacturer;
                singleInstrumentInfo["Model"] = info.ModelNumber;
                singleInstrumentInfo["Serial Number"] = info.SerialNumber;
                singleInstrumentInfo["Firmware"] = info.FirmwareRevision;
                singleInstrumentInfo["Description"] = info.Description;

                var set_setting = FavoriteValue.UseConnection;
                // The stored setting for this instrument key replaces the initial value.
                // AlwaysFavorite gives true outright, NeverFavorite gives false, and any other
                // value counts as a favorite when any device has FavoriteConnection set.
                set_setting = favoriteSettings.GetInstrumentFavoriteSettingValue(info.InstrumentKey);
                var isFavorite = DetermineInstrumentFavoriteSetting(instrumentGroup, set_setting);
                // The fallback runs only when the first check gave false and the instrument is not
                // NeverFavorite. For example, with UseConnection and no device flagged, each
                // device's own setting key is looked up, and one device set to AlwaysFavorite
                // makes the whole instrument a favorite.
                if (!isFavorite && set_setting != FavoriteValue.NeverFavorite)
                    isFavorite = DetermineInstrumentFavoriteSetting(instrumentGroup, favoriteSettings);
                singleInstrumentInfo["Favorite"] = isFavorite;

                var connectionsInfo = BuildPublicRepresentation(instrumentGroup, aliases, favoriteSettings);
                // An instrument whose devices are all hidden yields no connections and is left out
                // of the result entirely.
                if (connectionsInfo.Count == 0)
                    continue;

                singleInstrumentInfo["Connections"] = connectionsInfo;
                retval.Add(singleInstrumentInfo);
            }

            return retval;
        }

        /// <summary>
        /// The setting decides first. Only a value other than AlwaysFavorite or NeverFavorite falls
        /// through to the devices' FavoriteConnection flags.
        /// </summary>
        private static bool DetermineInstrumentFavoriteSetting(IEnumerable<ModelDevice> devices, FavoriteValue setting)
        {
            bool retval = false;

            // always
            if (setting == FavoriteValue.AlwaysFavorite)
            {
                retval = true;
            }
            // never
            else if (setting == FavoriteValue.NeverFavorite)
            {
                retval = false;
            }
            //If setting is "use connection" compute favorite setting from contained connections
            else if (devices.Where(d =>d.FavoriteConnection).Count() > 0)
            {
                retval = true;
            }
            return retval;
        }

        private static bool DetermineInstrumentFavoriteSetting(IEnumerable<ModelDevice> devices, IInstrumentFavoriteService favoriteSettings)
        {
            bool retval = false;

            //If setting is "use connection" compute favorite setting from contained connections
            foreach (var item in devices)
            {
                // The results are combined with OR. Because |= evaluates its right side every
                // time, GetDeviceFavorite runs for every device even after a true result.
                retval |= GetDeviceFavorite(item, favoriteSettings);
            }

            return retval;
        }

        /// <summary>
        /// Builds a Representation of Instrument Connections.
        /// </summary>
        /// <param name="local">List of Instrument ModelElements</param>
        /// <param name="aliases">Alias Repository</param>
        /// <param name="favoriteService">Instrument Favorite Service</param>
        /// <returns>IMetaList Instrument Connection Output Representation</returns>
        private static IMetaList BuildPublicRepresentation(List<ModelDevice> local,
                                                            IAliasRepository aliases,
                                                            IInstrumentFavoriteService favoriteService)
        {
            var retval = new MetaList();
            foreach (var dev in local)
            {
                // Hidden devices are filtered here as well, because BuildInstrumentRepresentation
                // accepts any dictionary, not only the pre-filtered groups.
                if (dev.Hidden == false)
                {
                    var instrumentInfo = new MetaDictionary();

                    instrumentInfo["VISA Address"] = dev.VisaName;
                    instrumentInfo["SICL Address"] = dev.SiclAddress;

                    // Action, IO type and state are mapped to fixed public strings by the helpers
                    // below.
                    instrumentInfo["Action"] = PublicActionTypeString(dev);
                    instrumentInfo["IO Type"] = PublicIoTypeString(dev);
                    instrumentInfo["ConnectionState"] = PublicStateTypeString(dev);

                    instrumentInfo["Favorite"] = GetDeviceFavorite(dev, favoriteService);

                    // if not empty, include aliases
                    var aliasInfo = aliases.GetAliasesByVisaName(dev.PersistentId);
                    if(aliasInfo.Any())
                    {
                        var list = new MetaList();
                        foreach (var element in aliasInfo)
                        {
                            list.Add(element.Name);
                        }

                        instrumentInfo["VISA Aliases"] = list;
                    }

                    //Include additional properties
                    instrumentInfo["IsPxi"] = dev.IsPxi();
                    var chassisProperty = dev.GetType().GetProperty("ChassisNumber");
                    if (chassisProperty != null)
                    {
                        var chassis = (int)chassisProperty.GetValue(dev, null);
                        instrumentInfo["Chassis Number"] = chassis;
                    }

                    var slotProperty = dev.GetType().GetProperty("Slot");
                    if (slotProperty != null)
                    {
                        var slot = (int)slotProperty.GetValue(dev, null);
                        instrumentInfo["Slot Number"] = slot;
                    }

                    retval.Add(instrumentInfo);
                }
            }
            return retval;
        }

        /// <summary>
        /// Gets ModelDevice instance's favorite value.
        /// </summary>
        /// <param name="item">ModelDevice instance.</param>
        /// <param name="favoriteService">IInstrumentFavoriteService for reading settings.</param>
        /// <returns><see cref="bool"/></returns>
        private static bool GetDeviceFavorite(ModelDevice item, IInstrumentFavoriteService favoriteService)
        {
            // The device's own FavoriteConnection flag wins. Otherwise, if the device can be
            // viewed as IFavoriteSettingDevice, its setting key is looked up and only
            // AlwaysFavorite counts. NeverFavorite, UseConnection, or a device without that view
            // all give false.
            var isFavorite = item.FavoriteConnection;
            if (!isFavorite && item.As<IFavoriteSettingDevice>() is IFavoriteSettingDevice favoriteItem)
            {
                var key = favoriteItem.GetFavoriteSettingKey();
                var settingValue = favoriteService.GetInstrumentFavoriteSettingValue(key);
                isFavorite = FavoriteValue.AlwaysFavorite == settingValue;
            }
            return isFavorite;
        }

        /// <summary>
        /// Returns ModelDevice connection state as a "public" string type.
        /// </summary>
        /// <param name="item">ModelDevice instance.</param>
        /// <returns><see cref="string"/></returns>
        private static string PublicStateTypeString(ModelDevice item)
        {
            // The flags are checked in this priority order and the first one set wins. For
            // example, a device that is both Failed and Verified reports "Failed", and a device
            // with none of the flags set reports "Unknown".
            if (item == null)
                return "Unknown";
            if (item.Failed)
                return "Failed";
            if (item.Verified)
                return "Verified";
            if (item.New)
                return "New";
            if (item.Warning)
                return "Warning";
            if (item.Disabled)
                return "Disabled";
            return "Unknown";
        }

        /// <summary>
        /// Returns ModelDevice action type as a "public" string type.
        /// </summary>
        /// <param name="dev">ModelDevice type</param>
        /// <returns><see cref="string"/></returns>
        private static string PublicActionTypeString(ModelDevice dev)
        {
            // Deleted takes precedence over New, and every other device reports "Updated".
            if (dev.Deleted)
                return "Removed";
            if (dev.New)
                return "New";
            return "Updated";
        }

        /// <summary>
        /// Returns ModelDevice IO type as a "public" string type.
        /// </summary>
        /// <param name="dev">ModelDevice type</param>
        /// <returns><see cref="string"/></returns>
        private static string PublicIoTypeString(ModelDevice dev)
        {
            string retval = string.Empty;

            // Without a ModelInterface parent, the IO type is the VISA name up to the first "::";
            // for example, "TCPIP0::host::INSTR" gives "TCPIP0". Because the test is colon > 0, a
            // name with no "::", or one that starts with it, is returned whole.
            if (!(dev.Parent is ModelInterface))
            {
                int colon = dev.VisaName.IndexOf("::");
                retval = colon > 0 ? dev.VisaName.Substring(0, colon) : dev.VisaName;
            }
            else
            {
                // Under an interface, the IO type is the name of the interface's VisaInterfaceType
                // value.
                retval = ((ModelInterface)dev.Parent).VisaInterfaceType.ToString();
            }
            return retval;
        }
        #endregion

        /// <summary>
        /// Translate a single remote Info item to a dictionary for inclusion in MetaList.
        /// </summary>
        /// <param name="remoteInfo"><see cref="RemoteInfo"/></param>
        /// <returns>ConnectionExpert.Framework.MetaDictionary</returns>
        public static IMetaDictionary EncodeSingleRemoteInfo(this RemoteInfo remoteInfo)
        {
            // Each remote item becomes a dictionary with four fixed keys.
            var instrumentInfo = new MetaDictionary();
            instrumentInfo["RemoteHostname"] = remoteInfo.Hostname;
            instrumentInfo["RemoteIpAddress"] = remoteInfo.IpAddress;
            instrumentInfo["RemoteSiclName"] = remoteInfo.RemoteName;
            instrumentInfo["RemoteStatusMessage"] = remoteInfo.StatusMessage;
            return instrumentInfo;
        }

        /// <summary>
        /// Encodes the remote info as a list of remote items (Hostname, IpAddress, RemoteName, StatusMessage).
        /// </summary>
        /// <param name="infoList"><see cref="RemoteInfo"/></param>
        /// <returns>ConnectionExpert.Framework.MetaList</returns>
        public static IMetaList EncodeRemoteInfo(this IEnumerable<RemoteInfo> infoList)
        {
            var instrumentList = new MetaList();
            // Input order is kept, and an empty sequence gives an empty list.
            foreach (var element in infoList)
            {
                var info = element.EncodeSingleRemoteInfo();
                instrumentList.Add(info);
            }
            return instrumentList;
        }

        /// <summary>
        /// Builds and returns ACE-Representation of the current Connections and Instruments.
        /// </summary>
        /// <param name="engine">Instrument Discovery Engine</param>
        /// <param name="model">Requested Instrument Repository Contents</param>
        /// <returns>IMetaDictionary Snapshot Instance</returns>
        public static IMetaDictionary GetCurrentAceSnapshot(this IInstrumentDiscoveryEngine engine,
            IInstrumentRepository model)
        {
            var aceRepresentation = new MetaDictionary();
            var deviceRepresentation = new MetaList();
            var chassisRepresentation = new MetaList();

            // The default mapper is registered under the name "ModelElement". It maps non-PXI
            // devices and every non-traditional device.
            var instrumentMapper = engine.ServiceProvider.GetService<IModelMapper>(nameof(ModelElement));
            foreach (var info in model.GetDevices())
            {
                var dev = info as ModelDevice;
                IMetaDictionary aceReport;
                if (dev.IsPxi())
                {
                    // A PXI device uses the mapper registered under its runtime type name. If no
                    // such mapper exists, the ?. yields null and a null entry is added to
                    // DeviceChanges.
                    aceReport =
                        engine.ServiceProvider.GetService<IModelMapper>(dev.GetType().Name)
                            ?.Map(dev, MergeActions.SyncOperation);
                }
                else
                {
                    aceReport = instrumentMapper.Map(dev, MergeActions.SyncOperation);
                }
                deviceRepresentation.Add(aceReport);
            }

            IModelMapper chassisMapper = null;
            foreach (var info in model.GetChassis())
            {
                // The mapper is resolved from the first chassis's type name and then reused for
                // every later chassis, whatever its type.
                if (chassisMapper == null)
                    chassisMapper = engine.ServiceProvider.GetService<IModelMapper>(info.GetType().Name);
                var aceReport = chassisMapper.Map(info, MergeActions.SyncOperation);
                chassisRepresentation.Add(aceReport);
            }

            // Non-traditional devices are appended to the same DeviceChanges list, after the
            // regular devices.
            foreach (var info in model.GetNonTraditionalDevices())
            {
                var dev = info as ModelDevice;
                var aceReport = instrumentMapper.Map(dev, MergeActions.SyncOperation);
                deviceRepresentation.Add(aceReport);
            }

            // Each key is added only when its list is non-empty. An empty model yields an empty
            // dictionary.
            if (deviceRepresentation.Count > 0)
                aceRepresentation.Add("DeviceChanges", deviceRepresentation);

            if (chassisRepresentation.Count > 0)
                aceRepresentation.Add("ChassisChanges", chassisRepresentation);

            return aceRepresentation;
        }

        /// <summary>
        /// Build up the LU assignments in a response envelope.
        /// </summary>
        /// <param name="engine">Instrument Discovery Engine</param>
        /// <param name="list">IMetaList</param>
        /// <returns><see cref="IMetaDictionary"/></returns>
        public static IMetaDictionary BuildLuRepresentation(this IInstrumentDiscoveryEngine engine, IMetaList list)
        {
            var retval = new MetaDictionary();
            // The list is stored as given under a single key.
            retval["LuAssignments"] = list;
            return retval;
        }

        #region - Advertised Messages

        /// <summary>
        /// A null source or a null target list makes this return without doing anything. Messages
        /// are appended to messageList, and its existing contents are kept.
        /// </summary>
        public static void GenerateAdvertisedMessages(this IEnumerable<MessageRecord> list, IMetaList messageList)
        {
            if(list == null)
                return;
            if (messageList == null)
                return;
            foreach (var item in list)
            {
                var message = GenerateAdvertisedMessage(item);
                messageList.Add(message);
            }
        }

        /// <summary>
        /// Generate Advertised Message as represented by a ConnectionExpert.Framework.MetaDictionary.
        /// Translate a IMessageRecord derived object into translation structure for inclusion as a resultant message.
        /// </summary>
        /// <param name="item">IMessageRecord Instance</param>
        /// <returns>IMetaDictionary</returns>
        public static IMetaDictionary GenerateAdvertisedMessage(this MessageRecord item)
        {
            var metaMessage = new MetaDictionary();
            metaMessage.Add("MessageId", item.MessageId);
            metaMessage.Add("Context", item.Context);
            metaMessage.Add("MessageFormatId", item.MessageFormatId);
            // Parameters is stored as the same object the record holds.
            metaMessage.Add("Parameters", item.Parameters);
            return metaMessage;
        }
        #endregion

        /// <summary>
        /// A missing, null or empty "AcknowledgmentRequestParameters" entry yields a default
        /// AcknowledgmentRequest. Each of the four codes falls back to an empty string when absent.
        /// </summary>
        public static AcknowledgmentRequest ToAcknowledgmentInfo(this IMetaDictionary parms)
        {
            var retval = new AcknowledgmentRequest();
            if(parms != null && parms.ContainsKey("AcknowledgmentRequestParameters"))
            {
                var acknowledgementInfo = parms.GetMetadata("AcknowledgmentRequestParameters");
                if(acknowledgementInfo != null)
                {
                    retval.Id = acknowledgementInfo.GetString("AckRequestId", string.Empty);
                    retval.SuccessResponse = acknowledgementInfo.GetString("AckSuccessCode", string.Empty);
                    retval.FailResponse = acknowledgementInfo.GetString("AckFailureCode", string.Empty);
                    retval.IndeterminateResponse = acknowledgementInfo.GetString("AckIndeterminateCode", string.Empty);
                    if(acknowledgementInfo.ContainsKey("AckParameters"))
                    {
                        var list = acknowledgementInfo.GetMetaList("AckParameters");
                        foreach(var item in list)
                        {
                            // Each entry is stored in its ToString form, so non-string items
                            // arrive as text.
                            retval.ParmRequests.Add(item.ToString());
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Build up the meta data for the ModelInterface object instance. (Used in several places)
        /// </summary>
        /// <param name="intfc">ModelInterface instance</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <returns>IMetaDictionary instance</returns>
        public static IMetaDictionary BuildInterfaceMetaData(this ModelInterface intfc)
        {
            // Unlike the other helpers in this class, this one throws on null input instead of
            // returning null or an empty result.
            if (intfc == null)
                throw new ArgumentNullException(nameof(intfc));

            var metaData = new MetaDictionary();
            metaData["PersistentId"] = intfc.PersistentId;
            metaData["AgentName"] = intfc.AgentName;
            metaData["VisaAddress"] = intfc.VisaInterfaceId;
            metaData["SiclAddress"] = intfc.SiclInterfaceId;
            // Both enum values are published by name through ToString.
            metaData["Action"] = intfc.DisplayState.ToString();
            metaData["VisaInterfaceType"] = intfc.VisaInterfaceType.ToString();
            return metaData;
        }
    }
}
