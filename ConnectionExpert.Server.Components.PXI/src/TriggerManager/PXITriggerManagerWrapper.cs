/*
 * Reads and writes a chassis's PXI trigger-line configuration by combining live data from a vendor
 * trigger manager, chosen by chassis vendor and model, with a persistent XML file in the common
 * application data folder. LoadTriggerInformation reads every bus line through
 * ReadChassisTriggerDataFromTriggerManager and merges persistent reservations into that list. It
 * writes them back when the manager held none for the default client label. SaveTriggerInformation
 * commits the caller's list through SaveChassisTriggerDataToTriggerManager, then rewrites the XML
 * chassis entry from the owners and errors that commit left in the list. Manager access follows
 * load, open chassis, per-line calls, close and free, and failures become
 * TriggerManagerWrapperErrorCode values plus event log entries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI.TriggerManager
{
    /// <summary>
    /// This class provides interfaces to interact with underlying trigger manager.
    /// </summary>
    public class PXITriggerManagerWrapper
    {
        /// <summary>
        /// Event log instance
        /// </summary>
        private LogToEventViewer m_eventLog;

        /// <summary>
        /// Constructor of PXITriggerManagerWrapper
        /// </summary>
        public PXITriggerManagerWrapper()
        {
            // The log is created once per wrapper instance and shared by every method through
            // EventViewerWriteEntry. That method does nothing while this field is null, so the
            // other methods call it without checking whether logging is available.
            m_eventLog = LogToEventViewer.CreateInstance("kcePxiTrigMgr");
        }

        /// <summary>
        /// Load trigger information from chassis
        /// </summary>
        /// <param name="chassisNum">chassis number</param>
        /// <param name="trigBusList">out, trigger bus list</param>
        /// <param name="supportRouting">out, whether routing is supported</param>
        /// <returns>whether the process succeeded</returns>
        public virtual TriggerManagerWrapperErrorCode LoadTriggerInformation(
            int chassisNum, 
            List<TriggerBus> trigBusList,
            out bool supportRouting)
        {
            // An out parameter must be assigned on every return path, so it is set before the
            // validation below can return early. It only becomes true later if
            // Utility.GetTriggerManager reports routing support for this vendor and model.
            supportRouting = false;

            // Chassis numbers from 1 through 32767 are accepted. The caller owns trigBusList and
            // it is filled in place, so a null list cannot be used and is rejected before any
            // chassis lookup is made.
            if ((chassisNum < 1) || (chassisNum > 32767) || (trigBusList == null))
            {
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
            }
            
            // These builders and the lists below are outputs of
            // Utility.GetChassisInfoUsingChassisNumber. Vendor and model choose the trigger
            // manager, and vendor, model, serial number and PCI bus 1 together key this chassis in
            // the persistent XML file.
            StringBuilder vendor = new StringBuilder(); //out - chassis vendor
            StringBuilder model = new StringBuilder();  //out - chassis model
            StringBuilder sn = new StringBuilder(); //out - chassis SN
            int pciBus1 = -1;   //out - chassis PCI Bus 1
            List<int> trigBuses = new List<int>();   //out - chassis trigger bus list
            List<List<int>> slotLists = new List<List<int>>();   //out - chassis trigger slot list
            int numOfTrigLines = 0;   //out - number of trigger lines of the trigger buses

            // trigBuses and slotLists are filled as parallel lists, so slotLists[i] belongs to the
            // bus numbered trigBuses[i]. numOfTrigLines is the per-bus line count that
            // ReadChassisTriggerDataFromTriggerManager uses for every bus.
            Utility.GetChassisInfoUsingChassisNumber(chassisNum, vendor, model, sn, out pciBus1, trigBuses, slotLists, out numOfTrigLines);
            // An empty vendor or model means no usable chassis record was found. Unequal list
            // lengths would break the index pairing of buses and slot lists in
            // ReadChassisTriggerDataFromTriggerManager and Utility.ResetTriggerBuses, so both
            // cases stop here with ErrorInvalidParameter.
            if ((vendor.ToString() == string.Empty) || (model.ToString() == string.Empty) 
                || (trigBuses.Count != slotLists.Count))
            {
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
            }

            // trigger bus is numbered from 1 
            int maxTriggerBusNum = Utility.GetMaxTriggerBusNumber(trigBuses);

            // read dynamic trigger configuration
            string strTrigManagerPath = Utility.GetTriggerManager(vendor.ToString(), model.ToString(), out supportRouting);
            // The log entry only reports whether a manager path was found. With an empty path, the
            // dynamic read below is skipped, errorCode stays Success, and trigBusList keeps
            // whatever the caller passed. The bus count check near the end of the method then
            // decides whether that list is usable.
            if (strTrigManagerPath != string.Empty)
            {
                EventViewerWriteEntry("The trigger manager for " + vendor.ToString() + " " + model.ToString() + " is: " + strTrigManagerPath, EventLogEntryType.Information);
            }
            else
            {
                EventViewerWriteEntry("Failed to find a trigger manager for " + vendor.ToString() + " " + model.ToString() + ", probably problem with trigger manager registration.", EventLogEntryType.Warning);
            }
            // errorCode changes only through the dynamic read, the restore of persistent data, an
            // exception from the file step, or the final bus count check. Whichever of these runs
            // last decides the returned value.
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            // A fresh TriggerManager instance is used here and freed right after reading.
            // SaveChassisTriggerDataToTriggerManager loads its own instance, so the restore step
            // below does not depend on this one.
            TriggerManager trigManager = new TriggerManager();
            if (strTrigManagerPath != string.Empty)
            {
                trigManager.LoadTriggerManager(strTrigManagerPath);
                // A positive module handle is the only load check made. When it passes, the read
                // fills trigBusList with one TriggerBus per chassis bus and may return
                // ErrorKCETriggerManagerDataNotSet. That value is not a failure, and it drives the
                // restore step below.
                if (trigManager.ManagerHandle.ToInt64() > 0)
                {
                    // Get dynamic trigger configuration
                    errorCode = ReadChassisTriggerDataFromTriggerManager(trigManager, chassisNum, trigBuses, slotLists, numOfTrigLines, trigBusList, maxTriggerBusNum);
                    EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager() returned code: " + errorCode.ToString() + ". The returned trigger bus count is: " + trigBusList.Count.ToString(), EventLogEntryType.Information);
                    // The manager is freed only on the successful load path. On the failed-load
                    // path there is no handle to release, and the method returns at once.
                    trigManager.FreeTriggerManager();
                }
                else
                {
                    EventViewerWriteEntry("Failed to load trigger manager for " + vendor.ToString() + " " + model.ToString() + ". Trigger configuration for this chassis is reset to default.", EventLogEntryType.Warning);
                    // When the manager module cannot be loaded, the list is rebuilt with default
                    // values from the chassis bus and slot data. The method returns
                    // ErrorLoadTriggerManager without reading the persistent XML file.
                    Utility.ResetTriggerBuses(trigBusList, trigBuses, slotLists, numOfTrigLines);
                    return TriggerManagerWrapperErrorCode.ErrorLoadTriggerManager;
                }
            }
            
            //  Read static trigger configuration, whose default value is Keysight_Persistent
            // and make sure dynamic and static trigger configuration match
            try
            {
                // Get persistent trigger configurations
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml")))
                {
                    // The file's existence is tested first, so a missing file skips this whole
                    // step quietly. Calling ReadStaticTriggerConfigurations on a missing file
                    // would otherwise log a warning.
                    bool staticDataSet;
                    List<TriggerBus> staticTriggerConfiguration;
                    // Merging happens only when the chassis entry parsed without error and
                    // staticDataSet is true. staticDataSet is true only when at least one line in
                    // the entry has a reservation value of exactly 1.
                    if ((ReadStaticTriggerConfigurations(out staticTriggerConfiguration, vendor.ToString(), model.ToString(), sn.ToString(), pciBus1.ToString(), out staticDataSet) == TriggerManagerWrapperErrorCode.Success) && staticDataSet)
                    {
                        EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration is successfully read for this chassis: " 
                                + vendor.ToString() + " " + model.ToString() 
                                + ", SN = " + sn.ToString() + ", static trigger count = " + staticTriggerConfiguration.Count.ToString(), EventLogEntryType.Information);

                        //Apply persistent trigger configuration to static data
                        MergeTriggerConfigurationData(staticTriggerConfiguration, trigBusList);

                        // Restore persistent trigger configurations to trigger manager
                        if (errorCode == TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet)
                        {
                            bool supportRoting;
                            // A separate out variable is used so the supportRouting value already
                            // obtained for the caller is not overwritten. errorCode takes the save
                            // result, so a successful restore also clears the
                            // ErrorKCETriggerManagerDataNotSet state.
                            errorCode = SaveChassisTriggerDataToTriggerManager(chassisNum, vendor.ToString(), model.ToString(), trigBusList, out supportRoting);
                            if (errorCode == TriggerManagerWrapperErrorCode.Success)
                            {
                                EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration is restored to trigger manager successfully for this chassis, vendor = " + vendor.ToString() + ", model = " + model.ToString() + ", SN = " + sn.ToString(), EventLogEntryType.Information);
                            }
                            else
                            {
                                // The outcome of the restore is logged here as an informational
                                // entry. The failure code itself is carried in errorCode and
                                // returned to the caller.
                                EventViewerWriteEntry("LoadTriggerInformation(): Persistent trigger configuration is restored to trigger manager with error for this chassis, vendor = " + vendor.ToString() + ", model = " + model.ToString() + ", SN = " + sn.ToString(), EventLogEntryType.Information);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, merging or restoring lands here. trigBusList keeps
                // whatever the dynamic read had already filled, and the result becomes
                // ErrorReadStaticDataFromFile unless the final bus count check replaces it.
                EventViewerWriteEntry("LoadTriggerInformation(): Exception is encountered when processing persistent trigger configuration. Error message=" + ex.Message, EventLogEntryType.Warning);
                errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                
            }

            // The list must end with exactly one entry per chassis bus. For example, if opening
            // the chassis session failed, ReadChassisTriggerDataFromTriggerManager has already
            // cleared the list, so a two-bus chassis leaves 0 entries here. The list is then reset
            // to defaults and ErrorGeneric replaces ErrorOpenChassis.
            if (trigBusList.Count != trigBuses.Count)
            {
                EventViewerWriteEntry("LoadTriggerInformation(): Trigger bus information retrieved from trigger manager is invalid for current chassis, chassis number=" + chassisNum.ToString() + ". Trigger configuration for this chassis is reset to default.", EventLogEntryType.Warning);
                Utility.ResetTriggerBuses(trigBusList, trigBuses, slotLists, numOfTrigLines);
                errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
            }

            // A manager holding none of the default client's reservations is reported to the
            // caller as Success. That code is only used inside this method, to choose whether to
            // restore persistent data.
            if(errorCode == TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet)
            {
                errorCode = TriggerManagerWrapperErrorCode.Success;
            }    

            return errorCode;
        }
        #region Public Methods
        /// <summary>
        /// Save trigger information from chassis
        /// </summary>
        /// <param name="chassisNum">chassis number</param>
        /// <param name="trigBusList">in, trigger bus list</param>
        /// <param name="supportRouting">out, whether routing is supported</param>
        /// <returns>whether the process succeeded</returns>
        public virtual TriggerManagerWrapperErrorCode SaveTriggerInformation(int chassisNum, List<TriggerBus> trigBusList, out bool supportRouting)
        {
            // supportRouting is assigned before any early return, as the language requires for out
            // parameters. The real value comes later from SaveChassisTriggerDataToTriggerManager.
            supportRouting = false;
            // This uses the same chassis number range and null check as LoadTriggerInformation.
            // The caller's list is written to in place: slot lists, owners, errors and possibly
            // line values change.
            if ((chassisNum < 1) || (chassisNum > 32767) || (trigBusList == null))
            {
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
            }
            StringBuilder vendor = new StringBuilder();
            StringBuilder model = new StringBuilder();
            StringBuilder sn = new StringBuilder();
            int pciBus1 = -1;
            List<int> trigBuses = new List<int>();
            List<List<int>> slotLists = new List<List<int>>();
            int count = 0;

            Utility.GetChassisInfoUsingChassisNumber(chassisNum, vendor, model, sn, out pciBus1, trigBuses, slotLists, out count);

            // The caller's list must have exactly as many buses as the chassis reports. A list
            // built by LoadTriggerInformation for this same chassis satisfies this check.
            if ((vendor.ToString() == string.Empty) 
                || (model.ToString() == string.Empty) 
                || (trigBuses.Count != trigBusList.Count))
            {
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
            }

            // Each caller bus takes the slot list of the chassis bus with the same BusNum. This
            // assigns a list reference, not a copy. A bus whose number matches no chassis bus
            // keeps its own SlotList.
            for (int i = 0; i < trigBusList.Count; i++)
            {
                for (int j = 0; j < trigBuses.Count; j++)
                {
                    if (trigBusList[i].BusNum == trigBuses[j])
                    {
                        trigBusList[i].SlotList = slotLists[j];
                        break;
                    }
                }
            }

            // Save dynamic triggering configuration
            TriggerManagerWrapperErrorCode errorCode = SaveChassisTriggerDataToTriggerManager(chassisNum, vendor.ToString(), model.ToString(), trigBusList, out supportRouting);

            // Save static trigger configurations
            try
            {
                string strXmlFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml");
                XDocument staticTrigXml = null;
                if (File.Exists(strXmlFile) == true)
                {
                    // The whole document is loaded and edited in memory, then written back with a
                    // single Save at the end. An exception at any point leaves the file as it was.
                    staticTrigXml = XDocument.Load(strXmlFile);
                    // The chassis entry is looked up by vendor, model, serial number and PCI bus 1
                    // text, the same key used when reading persistent data.
                    XElement currentChassis = Utility.GetChassisElement(staticTrigXml, vendor.ToString(), model.ToString(), sn.ToString(), pciBus1.ToString());
                    if (currentChassis != null)
                    {
                        // Utility.KCETriggerSet decides whether the list has anything to persist.
                        // When it returns false, the existing chassis entry is removed from the
                        // document rather than updated.
                        if (Utility.KCETriggerSet(trigBusList))
                        {
                            foreach (TriggerBus tb in trigBusList)
                            {
                                if (tb != null)
                                {
                                    // Get trigger bus element
                                    XElement currentTrigBus = Utility.GetTriggerBusElement(currentChassis, tb.BusNum.ToString());

                                    // Parse reservation and route src data from XML file
                                    List<int> resvData = new List<int>();
                                    // The current file values for this bus are parsed first, so
                                    // lines owned by another client keep what the file already
                                    // says instead of being overwritten.
                                    List<int> routeSrcData = new List<int>();
                                    string strResvData, strRouteSrcData;
                                    if (currentTrigBus != null)
                                    {
                                        XAttribute resvAttr = currentTrigBus.Attribute("Reservation");
                                        XAttribute routeSrcAttr = currentTrigBus.Attribute("RouteSrc");
                                        if (resvAttr != null)
                                        {
                                            Utility.ParseTriggerData(resvAttr.Value, resvData);
                                        }
                                        if (routeSrcAttr != null)
                                        {
                                            Utility.ParseTriggerData(routeSrcAttr.Value, routeSrcData);
                                        }
                                    }
                                    strResvData = string.Empty;
                                    strRouteSrcData = string.Empty;
                                    for (int i = 0; i < tb.TriggerResvData.Count; i++)
                                    {
                                        // Each line adds one entry to both strings. An unowned
                                        // line writes 0. A line owned by the default client label
                                        // writes its own reservation and route source bus. A line
                                        // owned by another client copies the old file value.
                                        // Example: owners ["", default, "X"], reservations
                                        // [0,1,1], route buses [0,3,0], file reservations "0,0,1"
                                        // give "0,1,1," and "0,3,0,".
                                        if(tb.TriggerOwners[i] == string.Empty)
                                        {
                                            strResvData += "0,";
                                            strRouteSrcData += "0,";
                                        }
                                        else if(tb.TriggerOwners[i].ToLowerInvariant().Trim() == KnownConstants.TriggerMgrDefaultClientLabel.ToLowerInvariant().Trim())
                                        {
                                            strResvData += tb.TriggerResvData[i].ToString() + ",";
                                            strRouteSrcData += tb.TriggerRoutingSrcBus[i].ToString() + ",";
                                        }
                                        else // trigger client is another program
                                        {
                                            // When the file holds a reservation for a line that
                                            // another client now owns in the manager, the line's
                                            // error text is set to the static data conflict code.
                                            // The old file value is still kept.
                                            if(i < resvData.Count && resvData[i] > 0)
                                            {
                                                tb.Errors[i] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorConflictStaticData);
                                            }
                                            // If the file has fewer entries than the bus has
                                            // lines, the missing positions are written as 0. For
                                            // example, a three-line bus with file reservations "1"
                                            // writes "1,0,0," for lines owned by other clients.
                                            strResvData += (i < resvData.Count ? resvData[i] : 0).ToString() + ",";
                                            strRouteSrcData += (i < routeSrcData.Count ? routeSrcData[i] : 0).ToString() + ",";
                                        }
                                    }
                                    // The trailing separator left by the loop is dropped, so
                                    // "0,1,1," is stored as "0,1,1".
                                    strResvData = strResvData.TrimEnd(new Char[] { ',' });
                                    strRouteSrcData = strRouteSrcData.TrimEnd(new Char[] { ',' });

                                    // Save trigger configuration information into XDocument object
                                    if (currentTrigBus != null)
                                    {
                                        // update trigger reservation data in xml file
                                        XAttribute resvAttr = currentTrigBus.Attribute("Reservation");
                                        // An existing attribute is updated in place, and a missing
                                        // one is added. Either way the bus element ends up with
                                        // both Reservation and RouteSrc attributes.
                                        if (resvAttr != null)
                                        {
                                            resvAttr.Value = strResvData;
                                        }
                                        else
                                        {
                                            resvAttr = new XAttribute("Reservation", strResvData);
                                            currentTrigBus.Add(resvAttr);
                                        }
                                        // update trigger route source in xml file
                                        XAttribute routeSrcAttr = currentTrigBus.Attribute("RouteSrc");
                                        if (routeSrcAttr != null)
                                        {
                                            routeSrcAttr.Value = strRouteSrcData;
                                        }
                                        else
                                        {
                                            routeSrcAttr = new XAttribute("RouteSrc", strRouteSrcData);
                                            currentTrigBus.Add(routeSrcAttr);
                                        }
                                    }
                                    else
                                    {
                                        // A bus that has no element yet gets a new TriggerBus
                                        // element carrying BusNum, Reservation and RouteSrc. These
                                        // are the same attribute names that the read methods
                                        // accept, compared without regard to case.
                                        currentTrigBus = new XElement("TriggerBus",
                                            new XAttribute("BusNum", tb.BusNum.ToString()),
                                            new XAttribute("Reservation", strResvData),
                                            new XAttribute("RouteSrc", strRouteSrcData));
                                        currentChassis.Add(currentTrigBus);
                                    }
                                }
                            }
                        }
                        else //remove content
                        {
                            // The chassis entry is removed when nothing is left to persist. The
                            // document is still saved below, so the entry is gone from the file.
                            currentChassis.Remove();
                        }
                    }
                    else
                    {
                        // A chassis that has no entry yet gets one only when there is something to
                        // persist. Utility.BuildChassisElement may return null, and in that case
                        // the document is saved unchanged.
                        if (Utility.KCETriggerSet(trigBusList))
                        {
                            currentChassis = Utility.BuildChassisElement(
                                vendor.ToString(),
                                model.ToString(),
                                sn.ToString(),
                                pciBus1.ToString(),
                                trigBusList);

                            if (currentChassis != null)
                            {
                                staticTrigXml.Root.Add(currentChassis);
                            }
                        }
                    }
                }
                else
                {
                    if (Utility.KCETriggerSet(trigBusList))
                    {
                        // A new file is created only when there is something to persist. It has a
                        // comment and a Chassis_Root element that holds one child element per
                        // chassis.
                        staticTrigXml = new XDocument();
                        staticTrigXml.Add(new XComment("This file contains the chassis trigger information for all the enumerated chassis."));
                        staticTrigXml.Add(new XElement("Chassis_Root"));
                        XElement chassisRoot = staticTrigXml.Root;

                        // build persistenrt trigger configuration
                        XElement currentChassis = Utility.BuildChassisElement(
                            vendor.ToString(),
                            model.ToString(),
                            sn.ToString(),
                            pciBus1.ToString(),
                            trigBusList);

                        if (currentChassis != null)
                        {
                            chassisRoot.Add(currentChassis);
                        }
                    }
                }

                // save their to the file
                if (staticTrigXml != null)
                {
                    // staticTrigXml stays null only when the file did not exist and nothing needed
                    // persisting. In that case no file is created. Otherwise the file is
                    // overwritten with the edited document.
                    staticTrigXml.Save(strXmlFile);
                }

            }
            catch
            {
                // Any exception from loading, editing or saving the XML replaces the dynamic save
                // result with ErrorSaveStaticDataToFile. Changes already committed to the trigger
                // manager are not rolled back.
                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveStaticDataToFile;
            }
            return errorCode;
        }        

        /// <summary>
        /// Read persistent trigger configuration from shared directory
        /// </summary>
        /// <param name="chassisList">persistent trigger configurations</param>
        /// <returns>whether the process succeeded</returns>
        public TriggerManagerWrapperErrorCode ReadStaticTriggerConfigurations(List<ChassisInfo> chassisList)
        {
            // Check if chassisList is valid
            if (chassisList == null)
            {
                // The null check comes before Clear, because Clear would throw on a null list.
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
            }

            string strStaticXmlFile = string.Empty;
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            // The caller's list is emptied first, so after the call it holds only chassis found in
            // this call, even when an error is returned.
            chassisList.Clear();
            try
            {
                strStaticXmlFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml");
                if (File.Exists(strStaticXmlFile) == true)
                {
                    // read active chassis information
                    List<ChassisInfo> activeChassisList = Utility.GetActiveChassisList();
                    // Only chassis that Utility.GetActiveChassisList reports as active are looked
                    // up. Entries in the file for other chassis are ignored.
                    XDocument staticTrigXml = XDocument.Load(strStaticXmlFile);
                    if (staticTrigXml != null && activeChassisList != null)
                    {
                        string strDebug = string.Empty;

                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(...): Start processing persistent PXI trigger configuration..." + strDebug, EventLogEntryType.Information);
                        foreach (ChassisInfo chassis in activeChassisList)
                        {
                            XElement chassisElement = Utility.GetChassisElement(staticTrigXml, chassis.Vendor, chassis.Model, chassis.SN, chassis.PCIBus1.ToString());
                            if (chassisElement != null)
                            {
                                bool parseError = false;
                                // The active chassis record is copied so the list from
                                // Utility.GetActiveChassisList is not modified. The copy's
                                // TrigBusList is emptied and rebuilt from the file.
                                ChassisInfo currentChassis = chassis.MakeCopy();
                                currentChassis.TrigBusList.Clear();
                                // Every child element of the chassis entry is treated as a trigger
                                // bus, whatever its element name. A chassis entry with no child
                                // elements is logged and rejected.
                                IEnumerable<XElement> trigBuses = chassisElement.Elements() ?? Enumerable.Empty<XElement>();
                                if (trigBuses.Count() > 0)
                                {
                                    foreach (XElement trigBus in trigBuses)
                                    {
                                        if (trigBus != null)
                                        {
                                            int busNum = -1;
                                            List<int> resvData = new List<int>();
                                            List<int> routeSrcData = new List<int>();
                                            foreach (XAttribute attr in trigBus.Attributes() ?? Enumerable.Empty<XAttribute>())
                                            {
                                                if (attr != null)
                                                {
                                                    // Attribute names are lowercased before matching, so
                                                    // "BusNum" and "busnum" both match. Any attribute
                                                    // other than busnum, reservation or routesrc counts
                                                    // as a parse error and rejects the whole chassis.
                                                    string attrName = attr.Name.ToString().ToLower();
                                                    switch (attrName)
                                                    {
                                                        case "busnum":
                                                            int tempInt;
                                                            // The bus number must parse as a positive integer. A
                                                            // bus element with no BusNum attribute is not an
                                                            // error: it keeps busNum at -1.
                                                            if (int.TryParse(attr.Value, out tempInt) && tempInt > 0)
                                                            {
                                                                busNum = tempInt;
                                                            }
                                                            else
                                                            {
                                                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger bus number for chassis: "
                                                                     + "chassis_number=" + currentChassis.ChassisNum.ToString() + ", "
                                                                     + "vendor=" + currentChassis.Vendor + ", "
                                                                     + "model=" + currentChassis.Model + ", "
                                                                     + "SN=" + currentChassis.SN 
                                                                     + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                                parseError = true;
                                                            }
                                                            break;

                                                        case "reservation":
                                                            // Utility.ParseTriggerData fills resvData from the
                                                            // comma-separated text. On failure the chassis is
                                                            // rejected and the attribute and bus loops stop.
                                                            if (Utility.ParseTriggerData(attr.Value.Trim(), resvData) == TriggerManagerWrapperErrorCode.Success)
                                                            {
                                                                // do nothing
                                                            }
                                                            else
                                                            {
                                                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger reservation data for chassis: "
                                                                     + "chassis_number=" + currentChassis.ChassisNum.ToString() + ", "
                                                                     + "vendor=" + currentChassis.Vendor + ", "
                                                                     + "model=" + currentChassis.Model + ", "
                                                                     + "SN=" + currentChassis.SN 
                                                                     + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                                parseError = true;
                                                            }
                                                            break;

                                                        case "routesrc":
                                                            if (Utility.ParseTriggerData(attr.Value.Trim(), routeSrcData) == TriggerManagerWrapperErrorCode.Success)
                                                            {
                                                                // do nothing
                                                            }
                                                            else
                                                            {
                                                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger routing data for chassis: "
                                                                     + "chassis_number=" + currentChassis.ChassisNum.ToString() + ", "
                                                                     + "vendor=" + currentChassis.Vendor + ", "
                                                                     + "model=" + currentChassis.Model + ", "
                                                                     + "SN=" + currentChassis.SN 
                                                                     + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                                parseError = true;
                                                            }
                                                            break;

                                                        default:
                                                            parseError = true;
                                                            break;
                                                    }
                                                    // This break leaves the attribute loop, and the
                                                    // matching check after it leaves the bus loop. Buses
                                                    // already added stay in the copy, but the parse
                                                    // error keeps the whole copy out of chassisList.
                                                    if (parseError) 
                                                    {
                                                        break;
                                                    }
                                                }
                                            }
                                            if (parseError)
                                            {
                                                break;
                                            }

                                            //add parsed trigger bus information to chassis
                                            TriggerBus tb = new TriggerBus(busNum, resvData.Count);
                                            // The line count comes from the length of the
                                            // reservation list. The route list is assigned exactly
                                            // as parsed, so its length can differ from the number
                                            // of lines.
                                            tb.TriggerResvData = resvData;
                                            tb.TriggerRoutingSrcBus = routeSrcData;
                                            // Mark KCE persistent trigger now
                                            for (int i = 0; i < resvData.Count; i++)
                                            {
                                                // Only a reservation value of exactly 1 marks a line
                                                // as owned by the default client label and
                                                // changeable. Other nonzero values keep the owner
                                                // and KCEChangeable values set by the TriggerBus
                                                // constructor.
                                                if (resvData[i] == 1)
                                                {
                                                    tb.KCEChangeable[i] = 1;
                                                    tb.TriggerOwners[i] = KnownConstants.TriggerMgrDefaultClientLabel;
                                                }
                                            }
                                            currentChassis.TrigBusList.Add(tb);
                                        }
                                    }
                                }
                                else
                                {
                                    EventViewerWriteEntry("No trigger bus information is found for chassis: "
                                                         + "chassis_number=" + currentChassis.ChassisNum.ToString() + ", "
                                                         + "vendor=" + currentChassis.Vendor + ", "
                                                         + "model=" + currentChassis.Model + ", "
                                                         + "SN=" + currentChassis.SN
                                                         + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                    parseError = true;
                                }

                                // parsing must have succeeded and chassis number must be within valid range
                                if (!parseError && (currentChassis.ChassisNum > 0) && (currentChassis.ChassisNum <= 32767))
                                {
                                    // A chassis is added only if parsing succeeded and its
                                    // ChassisNum is within 1 through 32767. A rejected chassis is
                                    // logged with the out-of-range message even when the cause was
                                    // a parse error.
                                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration is loaded for chassis: "
                                                + "chassis_number=" + currentChassis.ChassisNum.ToString() + ", "
                                                + "vendor=" + currentChassis.Vendor + ", "
                                                + "model=" + currentChassis.Model + ", "
                                                + "SN=" + currentChassis.SN, EventLogEntryType.Information);

                                    chassisList.Add(currentChassis);
                                }
                                else
                                {
                                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Chassis number is out of range for chassis: "
                                                + "chassis_number=" + currentChassis.ChassisNum.ToString() + ", "
                                                + "vendor=" + currentChassis.Vendor + ", "
                                                + "model=" + currentChassis.Model + ", "
                                                + "SN=" + currentChassis.SN, EventLogEntryType.Warning);

                                    // The loop continues after a rejected chassis, so valid
                                    // chassis are still returned alongside
                                    // ErrorReadStaticDataFromFile.
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                                }
                            }
                        }                        
                    }
                    else
                    {
                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to load persistent trigger configuration file.", EventLogEntryType.Warning);
                        errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                    }
                }
                else
                {
                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration file (staticPxiTrigData.xml) not found.", EventLogEntryType.Warning);
                    // A missing file gets its own code, ErrorStaticTriggerDataFileNotAvailable,
                    // and chassisList stays empty.
                    errorCode = TriggerManagerWrapperErrorCode.ErrorStaticTriggerDataFileNotAvailable;
                }
            }
            catch (Exception ex)
            {
                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Exception is encountered when processing persistent trigger configuration file (staticPxiTrigData.xml). Error message=" + ex.Message, EventLogEntryType.Warning);
                // If an exception interrupts the loop, the chassis added before it stay in
                // chassisList. The count logged below shows how many were returned.
                errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
            }
            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): " + chassisList.Count.ToString() + " chassis are returned.", EventLogEntryType.Information);
            return errorCode;
        }

        /// <summary>
        /// Restore persistent trigger configuration to trigger manager
        /// </summary>
        /// <param name="chassisList">persistent trigger configuration</param>
        /// <returns>whether the process succeeded</returns>
        public TriggerManagerWrapperErrorCode SaveStaticTriggerConfigurationToTriggerManager(List<ChassisInfo> chassisList)
        {
            // This takes the same List<ChassisInfo> that the public
            // ReadStaticTriggerConfigurations fills. A null list returns Success without doing
            // anything.
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            if (chassisList != null)
            {
                bool supportRouting;
                foreach (ChassisInfo chassis in chassisList)
                {
                    if (chassis != null)
                    {
                        // Each chassis is saved in its own manager session, and a failure does not
                        // stop the rest. The returned code is the last failure seen. For example,
                        // if A fails with ErrorOpenChassis, B succeeds and C fails with
                        // ErrorLoadTriggerManager, the method returns ErrorLoadTriggerManager.
                        TriggerManagerWrapperErrorCode chassisErrorCode = SaveChassisTriggerDataToTriggerManager(chassis.ChassisNum, chassis.Vendor, chassis.Model, chassis.TrigBusList, out supportRouting);
                        if (chassisErrorCode != TriggerManagerWrapperErrorCode.Success)
                        {
                            errorCode = chassisErrorCode;
                            EventViewerWriteEntry("SaveStaticTriggerConfigurationToTriggerManager---Error saving trigger configuration to trigger manager for chassis: "
                                                     + "chassis number=" + chassis.ChassisNum.ToString() + ", "
                                                     + "vendor=" + chassis.Vendor + ", "
                                                     + "model=" + chassis.Model + ", SN=" + chassis.SN, EventLogEntryType.Warning);
                        }
                    }
                }
            }
            return errorCode;
        }
        #endregion Public Methods


        #region Private Methods
        
        /// <summary>
        /// Apply whole chassis-based persistent trigger configuration data to trigger bus-based trigger configuration data
        /// </summary>
        /// <param name="sourceList">persistent trigger configuration</param>
        /// <param name="targetList">trigger configuration data that will be applie to with 
        /// persistent trigger configuration</param>
        /// <returns>whether the process succeeded</returns>
        private TriggerManagerWrapperErrorCode MergeTriggerConfigurationData(List<TriggerBus> sourceList, List<TriggerBus> targetList)
        {
            // Buses are paired by BusNum. A source bus with no matching target bus is ignored, and
            // target buses without a source stay untouched. The returned code is the last per-bus
            // failure, or Success.
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            if (sourceList != null && targetList != null)
            {
                foreach (TriggerBus src_tb in sourceList)
                {
                    if (src_tb != null)
                    {
                        // Find returns the first target bus with the same number, so only that one
                        // bus is merged if the target list repeats a number.
                        TriggerBus found_tb = targetList.Find(item => item.BusNum == src_tb.BusNum);
                        if (found_tb != null)
                        {
                            TriggerManagerWrapperErrorCode busErrorCode = MergeTriggerBus(src_tb, found_tb);
                            if(busErrorCode != TriggerManagerWrapperErrorCode.Success)
                            {
                                errorCode = busErrorCode;
                            }
                        }
                    }
                }
            }
            else
            {
                // Null lists are logged, but the method still returns Success.
                EventViewerWriteEntry("MergeTriggerConfigurationData(): Saved persistent configuration has wrong trigger bus information.", EventLogEntryType.Warning);
            }

            return errorCode;
        }

        /// <summary>
        /// Apply persistent trigger configuration to trigger configuration
        /// </summary>
        /// <param name="srcBus"></param>
        /// <param name="destBus"></param>
        /// <returns>whether the process succeeded</returns>
        private TriggerManagerWrapperErrorCode MergeTriggerBus(TriggerBus srcBus, TriggerBus destBus)
        {
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            // Lines are compared by index, so both buses must have the same line count. When the
            // counts differ, the destination is left unchanged and ErrorInvalidTriggerData is
            // returned.
            if (srcBus.NumOfLines == destBus.NumOfLines)
            {
                for (int i = 0; i < srcBus.NumOfLines; i++ )
                {
                    // Only lines that the persistent data reserves are considered. Persistent
                    // zeros never clear a reservation the manager reported.
                    if (srcBus.TriggerResvData[i] != 0)
                    {
                        // reservation is 0, but there is a conflicting static data
                        if (destBus.TriggerResvData[i] == 0 )
                        {
                            destBus.TriggerResvData[i] = srcBus.TriggerResvData[i];
                            destBus.TriggerRoutingSrcBus[i] = srcBus.TriggerRoutingSrcBus[i];
                            destBus.TriggerRoutingSrcLine[i] = srcBus.TriggerRoutingSrcLine[i];
                            destBus.TriggerOwners[i] = KnownConstants.TriggerMgrDefaultClientLabel;
                            destBus.KCEChangeable[i] = 1;
                        }
                        else if(destBus.TriggerOwners[i] != KnownConstants.TriggerMgrDefaultClientLabel)
                        {
                            // A destination line reserved by another owner is marked as
                            // conflicting, and its values stay as the manager reported them. A
                            // line already owned by the default client label is left as it is.
                            destBus.Errors[i] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorConflictStaticData);
                            errorCode = TriggerManagerWrapperErrorCode.ErrorConflictStaticData;
                        }
                    }
                }
            }
            else
            {
                EventViewerWriteEntry("MergrTriggerBus(): Source and destination buses don't match.", EventLogEntryType.Warning);
                errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
            }

            return errorCode;
        }

        /// <summary>
        /// Read static trigger configuration data from file
        /// </summary>
        /// <param name="trigBusList">out, static trigger configuration from PXI trigger manager that is represented as
        /// trigger bus and trigger lines</param>
        /// <param name="chassisVendor">chassis vendor name</param>
        /// <param name="chassisModel">chassis model name</param>
        /// <param name="chassisSN">chassis serial number</param>
        /// <param name="pciBus1">PCI bus of the chassis controller</param>
        /// <param name="staticDataSet">out, whether static trigger data is set by other application</param>
        /// <returns>whether the process succeeded</returns>
        private TriggerManagerWrapperErrorCode ReadStaticTriggerConfigurations(
            out List<TriggerBus> trigBusList,
            string chassisVendor,
            string chassisModel,
            string chassisSN,
            string pciBus1,
            out bool staticDataSet)
        {
            // A new list is created on every call, so the caller never gets null, only a list that
            // may be empty.
            trigBusList = new List<TriggerBus>();
            string staticXmlFile = string.Empty;
            // The flag starts true. It is set to false on every path that finds no line reserved
            // for the default client: no file, load failure, no chassis entry, zero reservations
            // equal to 1, or an exception.
            staticDataSet = true;  //trigger configuration is supposed to be set by KCE in first place
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            try
            {
                /*
                 * Program Data
                 * - CommonApplicationData
                 *   -- \Keysight\Keysight IO Libraries
                 *      --- \PXI
                 *           ---- staticPxiTrigData.xml
                 * 
                 */
                staticXmlFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight\\Keysight IO Libraries", "PXI\\staticPxiTrigData.xml");
                if (File.Exists(staticXmlFile) == true)
                {
                    XDocument staticTrigXml = XDocument.Load(staticXmlFile);
                    if (staticTrigXml != null)
                    {
                        string strDebug = string.Empty;

                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(...): Start processing persistent PXI trigger configuration file..." + strDebug, EventLogEntryType.Information);
                        // The chassis key is vendor, model, serial number and PCI bus text, the
                        // same key SaveTriggerInformation uses when writing.
                        XElement chassisElement = Utility.GetChassisElement(staticTrigXml, chassisVendor, chassisModel, chassisSN, pciBus1);
                        if (chassisElement != null)
                        {
                            bool parseError = false;
                            // This counter counts lines whose reservation value is exactly 1,
                            // across all buses parsed for this chassis. It is what decides
                            // staticDataSet.
                            int kcePersistentTriggerCount = 0;  // count of KCE persistent trigger lines being reserved
                            // Each child element is treated as one trigger bus. An entry with no
                            // child elements is logged as invalid and counts as a parse error.
                            IEnumerable<XElement> trigBuses = chassisElement.Elements() ?? Enumerable.Empty<XElement>();
                            if (trigBuses.Count() > 0)
                            {
                                foreach (XElement trigBus in trigBuses)
                                {
                                    if (trigBus != null)
                                    {
                                        int busNum = -1;  //trigger bus number
                                        List<int> resvData = new List<int>();  //trigger reservation data
                                        List<int> routeSrcData = new List<int>();  //trigger route source bus data
                                        foreach (XAttribute attr in trigBus.Attributes() ?? Enumerable.Empty<XAttribute>())
                                        {
                                            if (attr != null)
                                            {
                                                // The parsing here matches the public overload:
                                                // attribute names are compared in lowercase, unknown
                                                // attributes are errors, and a missing BusNum leaves
                                                // -1.
                                                string attrName = attr.Name.ToString().ToLower();
                                                switch (attrName)
                                                {
                                                    case "busnum":
                                                        int tempInt;
                                                        if (int.TryParse(attr.Value, out tempInt) && tempInt > 0)
                                                        {
                                                            busNum = tempInt;
                                                        }
                                                        else
                                                        {
                                                            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger bus number for chassis: "
                                                                 + "vendor=" + chassisVendor + ", "
                                                                 + "model=" + chassisModel + ", "
                                                                 + "SN=" + chassisSN
                                                                 + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                            parseError = true;
                                                        }
                                                        break;

                                                    case "reservation":
                                                        if (Utility.ParseTriggerData(attr.Value.Trim(), resvData) == TriggerManagerWrapperErrorCode.Success)
                                                        {
                                                            // do nothing
                                                        }
                                                        else
                                                        {
                                                            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger reservation data for chassis: "
                                                                    + "vendor=" + chassisVendor + ", "
                                                                    + "model=" + chassisModel + ", "
                                                                    + "SN=" + chassisSN
                                                                    + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                            parseError = true;
                                                        }
                                                        break;

                                                    case "routesrc":
                                                        if (Utility.ParseTriggerData(attr.Value.Trim(), routeSrcData) == TriggerManagerWrapperErrorCode.Success)
                                                        {
                                                            // do nothing
                                                        }
                                                        else
                                                        {
                                                            EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to parse trigger routing data for chassis: "
                                                                    + "vendor=" + chassisVendor + ", "
                                                                    + "model=" + chassisModel + ", "
                                                                    + "SN=" + chassisSN
                                                                    + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                                            parseError = true;
                                                        }
                                                        break;

                                                    default:
                                                        parseError = true;
                                                        break;
                                                }
                                                if (parseError)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                        // A parse error stops reading any further buses. The list
                                        // built so far is cleared below.
                                        if (parseError)
                                        {
                                            break;
                                        }

                                        //add parsed trigger bus information to chassis
                                        TriggerBus tb = new TriggerBus(busNum, resvData.Count);
                                        // The line count comes from the reservation list. Routes
                                        // are stored as parsed, and route source lines are not
                                        // read from the file.
                                        tb.TriggerResvData = resvData;
                                        tb.TriggerRoutingSrcBus = routeSrcData;
                                        // Mark KCE persistent trigger now
                                        for (int i = 0; i < resvData.Count; i++)
                                        {
                                            // Only the value 1 marks persistent ownership for the
                                            // default client label and increments the counter.
                                            if (resvData[i] == 1)
                                            {
                                                kcePersistentTriggerCount ++;
                                                tb.KCEChangeable[i] = 1;
                                                tb.TriggerOwners[i] = KnownConstants.TriggerMgrDefaultClientLabel;
                                            }
                                        }
                                        trigBusList.Add(tb);
                                    }
                                }
                            }
                            else
                            {
                                EventViewerWriteEntry("No trigger bus information is found for chassis: "
                                                      + "vendor=" + chassisVendor + ", "
                                                      + "model=" + chassisModel + ", "
                                                      + "SN=" + chassisSN
                                                      + ". This chassis is considered as invalid.", EventLogEntryType.Warning);
                                parseError = true;
                            }

                            // check whether parsing succeeded
                            if (parseError)
                            {
                                // On a parse error the list is cleared, so the caller never merges
                                // partial data. The counter is not reset, so staticDataSet can
                                // stay true here, but LoadTriggerInformation also requires a
                                // Success code before merging.
                                trigBusList.Clear();
                                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration information is invalid for this chassis, "
                                                        + "vendor=" + chassisVendor + ", "
                                                        + "model=" + chassisModel + ", "
                                                        + "SN=" + chassisSN, EventLogEntryType.Warning);
                                errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                            }
                            // No line with reservation 1 means there is nothing to restore, so
                            // LoadTriggerInformation skips the merge even when the entry parsed
                            // cleanly.
                            if(kcePersistentTriggerCount == 0)
                            {
                                staticDataSet = false;
                            }
                        }
                        else
                        {
                            // A file with no entry for this chassis returns Success with an empty
                            // list and staticDataSet false.
                            staticDataSet = false;
                        }
                    }
                    else
                    {
                        staticDataSet = false;
                        EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Failed to load persistent trigger configuration file.", EventLogEntryType.Warning);
                        errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
                    }
                }
                else
                {
                    staticDataSet = false;
                    EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Persistent trigger configuration file (staticPxiTrigData.xml) not found.", EventLogEntryType.Warning);
                    // A missing file returns ErrorStaticTriggerDataFileNotAvailable.
                    // LoadTriggerInformation checks the file's existence first and so does not
                    // reach this path.
                    errorCode = TriggerManagerWrapperErrorCode.ErrorStaticTriggerDataFileNotAvailable;
                }

            }
            catch (Exception ex)
            {
                // Any exception clears staticDataSet. A list that was partly filled before the
                // exception is not cleared here.
                staticDataSet = false;
                EventViewerWriteEntry("ReadStaticTriggerConfigurations(): Exception is encountered when processing persistent trigger configuration file (staticPxiTrigData.xml). Error message=" + ex.Message, EventLogEntryType.Warning);
                errorCode = TriggerManagerWrapperErrorCode.ErrorReadStaticDataFromFile;
            }

            return errorCode;
        }

        /// <summary>
        /// Read chassis trigger configuration data from Trigger manager
        /// </summary>
        /// <param name="trigManager">TriggerManager class instance</param>
        /// <param name="chassis_num">chassis number</param>
        /// <param name="trigBuses">trigger bus list from trigger database</param>
        /// <param name="trigSlotList">internal and external trigger bus information for the trigger buses</param>
        /// <param name="numOfTrigLines">number of trigger lines of the trigger buses</param>
        /// <param name="trigBusList">out, trigger configuration data</param>
        /// <param name="maxTriggerBusNum">max trigger bus number</param>
        /// <returns>whether the process succeeded</returns>
        private TriggerManagerWrapperErrorCode ReadChassisTriggerDataFromTriggerManager(TriggerManager trigManager,
            int chassis_num,
            List<int> trigBuses,
            List<List<int>> trigSlotList,
            int numOfTrigLines,
            List<TriggerBus> trigBusList,
            int maxTriggerBusNum)
        {
            // Bus and slot lists must be non-null and of equal length, and the line count and
            // highest bus number must be at least 1. On failure the method returns before clearing
            // the caller's list.
            if (trigBuses == null || trigSlotList == null || numOfTrigLines < 1 || maxTriggerBusNum < 1
                || trigBuses.Count != trigSlotList.Count)
            {
                return TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
            }
            // The list is cleared before the session is opened. A failed open therefore leaves it
            // empty, which the bus count check in LoadTriggerInformation then detects.
            trigBusList.Clear();
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            IntPtr hSession;
            // The session is opened under the default client label, and these results are read
            // through that session. It is closed only on this successful open path.
            int ret = trigManager.PXISA_ChassisTrig_OpenChassis(chassis_num, KnownConstants.TriggerMgrDefaultClientLabel, out hSession);
            if (ret == (int)TriggerManagerAPIErrorCode.PXISA_Success)
            {
                int trigBusNum, reservation, routeSrcBus, routeSrcLine;
                TriggerBus tb;
                StringBuilder sbClientLabel;
                int kceTrigCount = 0;

                // get trigger configuration data from trigger manager
                for (int i = 0; i < trigBuses.Count; i++)
                {
                    trigBusNum = trigBuses[i];
                    // One bus is built per chassis bus, each with the same numOfTrigLines lines.
                    // Its SlotList is taken from the matching index of the parallel slot list.
                    tb = new TriggerBus(trigBusNum, numOfTrigLines); //create trigger bus with given trigger bus and the total number of lines for each bus
                    tb.SlotList = trigSlotList[i];  // add trigger slot list information

                    for (int j = 0; j < numOfTrigLines; j++)
                    {
                        reservation = 0;
                        routeSrcBus = 0;
                        routeSrcLine = 0;
                        // A new label buffer with capacity 500 is created for each call so that no
                        // label carries over from the previous line. Line indexes are zero-based.
                        sbClientLabel = new StringBuilder(500);
                        ret = trigManager.PXISA_ChassisTrig_GetLineInformation(hSession, trigBusNum, j, out reservation, out routeSrcBus, out routeSrcLine, sbClientLabel);
                        if (ret == (int)TriggerManagerAPIErrorCode.PXISA_Success)
                        {
                            EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager(): PXISA_ChassisTrig_GetLineInformation() reports trigger configuration information for: " 
                                + "trigger line = " + j.ToString() + ", "
                                + "trigger bus = " + trigBusNum.ToString() + ", "
                                + "reservation = " + reservation.ToString() + ", "
                                + "routing source bus = " + routeSrcBus.ToString() + ", "
                                + "routing source line = " + routeSrcLine.ToString() + ", "
                                + "and client label = " + sbClientLabel.ToString(), EventLogEntryType.Information);

                            //make sure trigger configuration data from the trigger manager is valid
                            bool dataValidated = Utility.ValidateTriggerData(reservation, routeSrcBus, routeSrcLine, j, maxTriggerBusNum, numOfTrigLines);
                            // A failed validation only records error text on the line. The values
                            // are still normalized and stored below, so the caller sees both the
                            // data and the error.
                            if (!dataValidated)
                            {

                                EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager---Trigger data validation failed for chassis: " + chassis_num.ToString()
                                        + ", trigger bus: " + trigBusNum.ToString()
                                        + ", trigger line: " + j.ToString(), EventLogEntryType.Warning);
                                tb.Errors[j] = Utility.ErrorCodeToString( TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData);
                            }

                            // ignore other values except for 0 and 1
                            if (reservation > 0)
                            {
                                // Any positive reservation is stored as 1 and anything else as 0.
                                // For example, 3 becomes 1, and 0 or -1 becomes 0.
                                reservation = 1;
                            }
                            else
                            {
                                reservation = 0;
                            }
                            tb.TriggerResvData[j] = reservation;
                            // Negative route bus and route line values are stored as 0. Elsewhere
                            // in this class, 0 is treated as "no route".
                            if (routeSrcBus < 0)
                            {
                                tb.TriggerRoutingSrcBus[j] = 0;
                            }
                            else
                            {
                                tb.TriggerRoutingSrcBus[j] = routeSrcBus;
                            }
                            if (routeSrcLine < 0)
                            {
                                tb.TriggerRoutingSrcLine[j] = 0;
                            }
                            else
                            {
                                tb.TriggerRoutingSrcLine[j] = routeSrcLine;
                            }
                            // An owner is recorded only for reserved lines. Unreserved lines keep
                            // the owner set by the TriggerBus constructor, even if the manager
                            // returned a label.
                            if (sbClientLabel != null && reservation > 0)
                            {
                                // The label is stored untrimmed but compared after trimming, with
                                // exact case, against the default client label. Only matching
                                // lines count toward kceTrigCount and become changeable.
                                tb.TriggerOwners[j] = sbClientLabel.ToString();
                                // PXISA 1.2 doesn't allow to query label, we query the reservation of KCE, which a reservation of KCE but no client label
                                //     we only support KCE as persistent trigger
                                if(sbClientLabel.ToString().Trim().Equals(KnownConstants.TriggerMgrDefaultClientLabel))
                                {
                                    kceTrigCount ++;
                                    tb.KCEChangeable[j] = 1;
                                }
                            }
                        }
                        else
                        {
                            EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager---PXISA_ChassisTrig_GetLineInformation() returned an error code(" + ret.ToString() + "). "
                                     + "chassis number:" + chassis_num.ToString()
                                     + ", trigger bus: " + trigBusNum.ToString()
                                     + ", trigger line: " + j.ToString(), EventLogEntryType.Warning);
                            // A line that cannot be read keeps its constructor defaults plus an
                            // error text. The bus is still added, so the bus count stays complete.
                            tb.Errors[j] = Utility.ErrorCodeToString(TriggerManagerWrapperErrorCode.ErrorReadDataFromTriggerManager);
                            
                        }
                    }
                    trigBusList.Add(tb);
                }
                // If not one line is labelled for the default client, the method reports
                // ErrorKCETriggerManagerDataNotSet even when every read succeeded.
                // LoadTriggerInformation uses this to decide whether to restore persistent data.
                if(kceTrigCount == 0)
                {
                    errorCode = TriggerManagerWrapperErrorCode.ErrorKCETriggerManagerDataNotSet;
                }

                // Release Trigger manager
                trigManager.PXISA_ChassisTrig_CloseChassis(hSession);
            }
            else
            {
                EventViewerWriteEntry("ReadChassisTriggerDataFromTriggerManager---Failed to open a client session to chassis: " + chassis_num.ToString(), EventLogEntryType.Warning);
                // If the chassis session cannot be opened, trigBusList stays empty because it was
                // cleared before the open.
                errorCode = TriggerManagerWrapperErrorCode.ErrorOpenChassis;
            }

            return errorCode;
        }

        /// <summary>
        /// Save data into Trigger manager
        /// </summary>
        /// <param name="chassis_num">chassis number</param>
        /// <param name="chassis_vendor">chassis vendor name</param>
        /// <param name="chassis_model">chassis model</param>
        /// <param name="trigBusList">trigger configuration data</param>
        /// <param name="supportRouting">out, whether routing is supported</param>
        /// <returns>whether the process succeeded</returns>
        private TriggerManagerWrapperErrorCode SaveChassisTriggerDataToTriggerManager(int chassis_num, 
            string chassis_vendor, 
            string chassis_model, 
            List<TriggerBus> trigBusList,
            out bool supportRouting)
        {
            IntPtr hSession;
            TriggerManagerWrapperErrorCode singleErrorCode;
            // Only load, open and line-read failures reach this value. Per-line results from both
            // passes below are reported through tb.Errors on each line, not in the return code.
            TriggerManagerWrapperErrorCode retErrCode = TriggerManagerWrapperErrorCode.Success;
            
            // get trigger manager path
            string strTrigManagerPath = Utility.GetTriggerManager(chassis_vendor, chassis_model, out supportRouting);
            // Each call loads its own manager instance. It is freed after the session work whether
            // or not the chassis opened.
            TriggerManager trigManager = new TriggerManager();
            trigManager.LoadTriggerManager(strTrigManagerPath);
            if (trigManager.ManagerHandle.ToInt64() > 0)
            {
                // Open the chassis for saving trigger configuration
                if (trigManager.PXISA_ChassisTrig_OpenChassis(chassis_num, KnownConstants.TriggerMgrDefaultClientLabel, out hSession) == (int)TriggerManagerAPIErrorCode.PXISA_Success)
                {
                    foreach (TriggerBus tb in trigBusList)
                    {
                        if (tb != null)
                        {
                            // These strings are built only for the log entry. The values are
                            // joined with no separator, so reservations [0,1,1] are logged as
                            // "011".
                            string vendorTriggerResvData = string.Empty;
                            string vendorTriggerRouteSrcData = string.Empty;

                            // Debug
                            foreach(int thisTriggerResvData in tb.TriggerResvData)
                            {
                                vendorTriggerResvData += thisTriggerResvData.ToString();
                            }
                            foreach(int thisTriggerRouteSrcData in tb.TriggerRoutingSrcBus)
                            {
                                vendorTriggerRouteSrcData += thisTriggerRouteSrcData.ToString();
                            }                            
                            EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager(): Before saving trigger configuration to trigger manager (step 1), current trigger configuration information - "
                                + "bus (" + tb.BusNum.ToString() + ") "
                                + "reservation = " + vendorTriggerResvData  + ", "
                                + "routing source = " + vendorTriggerRouteSrcData, EventLogEntryType.Information );
                            
                            // The first pass compares each line with the manager's current state.
                            // It clears stale settings held by the default client and leaves a
                            // status marker in the line's error text. The second pass reads those
                            // markers, so the two passes must run in this order.
                            for (int i = 0; i < tb.NumOfLines; i++)
                            {
                                // The following conditions are covered in the for-loop
                                // (1) Clear the insignificant settings, e.g., route is set but reservation is not.
                                // (2) Skip read-only trigger line
                                singleErrorCode = TriggerManagerWrapperErrorCode.Success;
                                int resvData;
                                int routeSrcBus;
                                int routeSrcLine;
                                StringBuilder sbClientLabel = new StringBuilder(500);
                                // If the current line state cannot be read, the return code is set
                                // to ErrorInvalidParameter, the line is skipped in this pass, and
                                // the loop moves on.
                                if (trigManager.PXISA_ChassisTrig_GetLineInformation(hSession, tb.BusNum, i, out resvData, out routeSrcBus, out routeSrcLine, sbClientLabel) == (int)TriggerManagerAPIErrorCode.PXISA_Success)
                                {
                                    // A line with an empty manager label has no owner, so it goes
                                    // straight to the success handling below with singleErrorCode
                                    // left at Success.
                                    string clientLabel = sbClientLabel.ToString();
                                    //  clear out the insignificant settings
                                    if (clientLabel != string.Empty)    // There is a previous trigger line set
                                    {
                                        if (clientLabel == KnownConstants.TriggerMgrDefaultClientLabel)    //is KCE reserving it
                                        {
                                            // The manager holds the line for the default client,
                                            // but the caller's list gives no owner. ClearAll
                                            // releases the route and reservation using the values
                                            // the manager just reported.
                                            if (tb.TriggerOwners[i] == string.Empty || tb.TriggerOwners[i] == null)    // KCE is not supposed to be configured, set to default value
                                            {
                                                singleErrorCode = UpdateTriggerManagerData(trigManager, hSession, resvData, routeSrcBus, routeSrcLine, tb.BusNum, i, TriggerActionID.ClearAll);
                                                if (singleErrorCode != TriggerManagerWrapperErrorCode.Success)
                                                {
                                                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager() - Error: " + Utility.ErrorCodeToString(singleErrorCode) + ". "
                                                        + "Chassis number=" + chassis_num.ToString() + ", "
                                                        + "Trigger Bus=" + tb.BusNum.ToString() + ", "
                                                        + "Trigger Line=" + i.ToString(), EventLogEntryType.Warning );
                                                }
                                            }
                                            else if (routeSrcBus > 0)    //a previous route is set, we need to clear the route
                                            {
                                                // An existing route is cleared only when the desired
                                                // source bus differs. Then a new route gives
                                                // ErrorNoRsrvChange, which means re-route only, and
                                                // no route gives ErrorNoChange. Example: manager bus
                                                // 2, desired 3 gives clear then ErrorNoRsrvChange;
                                                // desired 0 gives clear then ErrorNoChange; desired
                                                // 2 gives ErrorNoChange with no call.
                                                if (routeSrcBus != tb.TriggerRoutingSrcBus[i])
                                                {
                                                    singleErrorCode = UpdateTriggerManagerData(trigManager, hSession, resvData, routeSrcBus, routeSrcLine, tb.BusNum, i, TriggerActionID.ClearRoute);
                                                    if (singleErrorCode == TriggerManagerWrapperErrorCode.Success)     //error report when no_rsrv_chg
                                                    {
                                                        if (tb.TriggerRoutingSrcBus[i] > 0)
                                                        {
                                                            singleErrorCode = TriggerManagerWrapperErrorCode.ErrorNoRsrvChange;
                                                        }
                                                        else
                                                        {
                                                            singleErrorCode = TriggerManagerWrapperErrorCode.ErrorNoChange;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager() - Error: " + Utility.ErrorCodeToString(singleErrorCode) + ". "
                                                            + "Trigger manager failed to clear a previous route. "
                                                            + "Chassis number=" + chassis_num.ToString() + ", "
                                                            + "Trigger Bus=" + tb.BusNum.ToString() + ", "
                                                            + "Trigger Line=" + i.ToString(), EventLogEntryType.Warning);
                                                    }
                                                }
                                                else
                                                {
                                                    singleErrorCode = TriggerManagerWrapperErrorCode.ErrorNoChange;
                                                }
                                            }
                                            else if(tb.TriggerRoutingSrcBus[i] > 0)
                                            {
                                                // No route exists yet but one is wanted, so only the
                                                // route needs setting in the second pass. The
                                                // reservation is already held.
                                                singleErrorCode = TriggerManagerWrapperErrorCode.ErrorNoRsrvChange;
                                            }
                                            else
                                            {
                                                // The line is already reserved with no route, and no
                                                // route is wanted, so the second pass leaves it
                                                // alone.
                                                singleErrorCode = TriggerManagerWrapperErrorCode.ErrorNoChange;
                                            }
                                        }
                                        else if(tb.TriggerOwners[i] != clientLabel) // another tool set it and KCE is not allowed to change it
                                        {
                                            // Another client holds the line, and the caller's list
                                            // names a different owner, so the line is not touched.
                                            singleErrorCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                                        }
                                    }
                                    if (singleErrorCode != TriggerManagerWrapperErrorCode.Success)
                                    {
                                        // Error text is written only for lines the manager shows
                                        // as owned by the default client. A line owned by another
                                        // client keeps whatever error text it already had.
                                        if (clientLabel == KnownConstants.TriggerMgrDefaultClientLabel)
                                        {
                                            tb.Errors[i] = Utility.ErrorCodeToString(singleErrorCode);
                                        }

                                        // For real failures, such as
                                        // ErrorSaveDataToTriggerManager_InvalidClient or a failed
                                        // clear, the line is overwritten with the manager's state
                                        // so the caller sees what the manager actually holds.
                                        if (singleErrorCode != TriggerManagerWrapperErrorCode.ErrorNoChange && singleErrorCode != TriggerManagerWrapperErrorCode.ErrorNoRsrvChange)
                                        {
                                            tb.TriggerResvData[i] = resvData;
                                            tb.TriggerRoutingSrcBus[i] = routeSrcBus;
                                            tb.TriggerRoutingSrcLine[i] = i;
                                            tb.TriggerOwners[i] = clientLabel;
                                            tb.KCEChangeable[i] = clientLabel == KnownConstants.TriggerMgrDefaultClientLabel ? 1 : 0;
                                        }
                                    }
                                    else
                                    {
                                        // On success the error text is cleared. A null owner
                                        // becomes empty and not changeable, and otherwise
                                        // changeability follows whether the owner is the default
                                        // client label.
                                        tb.Errors[i] = string.Empty;
                                        if (tb.TriggerOwners[i] != null)
                                        {
                                            tb.KCEChangeable[i] = tb.TriggerOwners[i] == KnownConstants.TriggerMgrDefaultClientLabel ? 1 : 0;
                                        }
                                        else
                                        {
                                            tb.TriggerOwners[i] = string.Empty;
                                            tb.KCEChangeable[i] = 0;
                                        }
                                    }
                                }
                                else
                                {
                                    retErrCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager() - Error: " + Utility.ErrorCodeToString(singleErrorCode) + ". "
                                        + "Failed to get line information for "
                                        + "Chassis Number=" + chassis_num.ToString() + ", "
                                        + "Trigger Bus=" + tb.BusNum.ToString() + ", "
                                        + "Trigger Line=" + i.ToString(), EventLogEntryType.Error);
                                }
                            }
                        }
                    }

                    // set trigger configuration
                    singleErrorCode = TriggerManagerWrapperErrorCode.Success;
                    // The second pass commits only lines whose owner is the default client label.
                    // It relies on the error text "no_change" and "no_rsrv_change", so those
                    // markers take effect only if Utility.ErrorCodeToString produces those exact
                    // strings for ErrorNoChange and ErrorNoRsrvChange.
                    foreach (TriggerBus tb in trigBusList)
                    {
                        if (tb != null)
                        {
                            string vendorTriggerResvData = string.Empty;
                            string vendorTriggerRouteSrcData = string.Empty;
                            string tbErrorData = string.Empty;
                            foreach(int thisTriggerResvData in tb.TriggerResvData)
                            {
                                vendorTriggerResvData += thisTriggerResvData.ToString();
                            }
                            foreach(int thisTriggerRouteSrcData in tb.TriggerRoutingSrcBus)
                            {
                                vendorTriggerRouteSrcData += thisTriggerRouteSrcData.ToString();
                            } 
                            foreach(string thisError in tb.Errors)
                            {
                                tbErrorData = tbErrorData + thisError + ",";
                            } 
                            EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager(): Before saving trigger configuration to trigger manager (step 2), current trigger configuration information - "
                                    + "bus (" + tb.BusNum.ToString() + ") "
                                    + "reservation = " + vendorTriggerResvData + ", "
                                    + "routing source = " + vendorTriggerRouteSrcData + ", "
                                    + "errors = " + tbErrorData, EventLogEntryType.Information);

                            for (int i = 0; i < tb.NumOfLines; i++)
                            {
                                // The exact-match owner test excludes lines owned by other clients
                                // and lines cleared in the first pass, whose owner is empty.
                                if (tb.TriggerOwners[i] == KnownConstants.TriggerMgrDefaultClientLabel)
                                {
                                    tb.KCEChangeable[i] = 1;
                                    EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager(): Processing trigger bus - " + tb.BusNum.ToString()
                                        + ", line - " + i.ToString() 
                                        + ", reservation - "  + tb.TriggerResvData[i].ToString() 
                                        + ", route_source - "  + tb.TriggerRoutingSrcBus[i].ToString()
                                        + ", error_message - " + tb.Errors[i], EventLogEntryType.Information);

                                    // Lines with any other error text, such as a merge conflict or
                                    // a failure from the first pass, are neither committed nor
                                    // cleared here. Only "no_change" is cleared, at the end.
                                    if (tb.Errors[i] != "no_change") ///if no change ==> no need to do anything
                                    {
                                        // Empty error text means the line needs a full commit:
                                        // reservation first, then route.
                                        if (tb.Errors[i] == string.Empty)
                                        {
                                            singleErrorCode = UpdateTriggerManagerData(trigManager, hSession, tb.TriggerResvData[i], tb.TriggerRoutingSrcBus[i], i, tb.BusNum, i, TriggerActionID.SetAll);
                                            if(singleErrorCode != TriggerManagerWrapperErrorCode.Success)
                                            {
                                                // On commit failure the error text is kept for the
                                                // caller, and the line is re-read from the manager
                                                // so the list shows the actual reservation, route
                                                // and owner.
                                                tb.Errors[i] = Utility.ErrorCodeToString(singleErrorCode);
                                                EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(singleErrorCode) + ". "
                                                        + "Failed to commit trigger configuration to trigger manager for "
                                                        + "Chassis number=" + chassis_num.ToString() + ", "
                                                        + "Trigger Bus=" + tb.BusNum.ToString()  + ", "
                                                        + "Trigger Line=" + i.ToString()   , EventLogEntryType.Warning  );
                                                // get latest line information
                                                int resvData;
                                                int routeSrcBus;
                                                int routeSrcLine;
                                                StringBuilder sbClientLabel = new StringBuilder(500);
                                                if (trigManager.PXISA_ChassisTrig_GetLineInformation(hSession, tb.BusNum, i, out resvData, out routeSrcBus, out routeSrcLine, sbClientLabel) == (int)TriggerManagerAPIErrorCode.PXISA_Success)
                                                {
                                                    tb.TriggerResvData[i] = resvData;
                                                    tb.TriggerRoutingSrcBus[i] = routeSrcBus;
                                                    tb.TriggerRoutingSrcLine[i] = i;
                                                    tb.TriggerOwners[i] = sbClientLabel.ToString();
                                                    // PXISA 1.2 doesn't allow to query label, we query the reservation of KCE, which a reservation of KCE but no client label
                                                    //     we only support KCE as persistent trigger
                                                    tb.KCEChangeable[i] = sbClientLabel.ToString() == KnownConstants.TriggerMgrDefaultClientLabel ? 1 : 0;
                                                }
                                            }
                                        }
                                        else if (tb.Errors[i] == "no_rsrv_change")    //update routing only
                                        {
                                            // The reservation is already held, so only the route
                                            // is written.
                                            singleErrorCode = UpdateTriggerManagerData(trigManager, hSession, tb.TriggerResvData[i], tb.TriggerRoutingSrcBus[i], i, tb.BusNum, i, TriggerActionID.SetRoute);
                                            if (singleErrorCode != TriggerManagerWrapperErrorCode.Success)
                                            {
                                                tb.Errors[i] = Utility.ErrorCodeToString(singleErrorCode);
                                                EventViewerWriteEntry("SaveChassisTriggerDataToTriggerManager---Error: " + Utility.ErrorCodeToString(singleErrorCode) + ". "
                                                        + "Failed to commit trigger routing to trigger manager for "
                                                        + "Chassis number=" + chassis_num.ToString() + ", "
                                                        + "Trigger Bus=" + tb.BusNum.ToString() + ", "
                                                        + "Trigger Line=" + i.ToString(), EventLogEntryType.Warning);
                                                // get latest trigger line reservation and route information
                                                int resvData;
                                                int routeSrcBus;
                                                int routeSrcLine;
                                                StringBuilder sbClientLabel = new StringBuilder(500);
                                                if (trigManager.PXISA_ChassisTrig_GetLineInformation(hSession, tb.BusNum, i, out resvData, out routeSrcBus, out routeSrcLine, sbClientLabel) == (int)TriggerManagerAPIErrorCode.PXISA_Success)
                                                {
                                                    tb.TriggerResvData[i] = resvData;
                                                    tb.TriggerRoutingSrcBus[i] = routeSrcBus;
                                                    tb.TriggerRoutingSrcLine[i] = i;
                                                    tb.TriggerOwners[i] = sbClientLabel.ToString();
                                                    // PXISA 1.2 doesn't allow to query label, we query the reservation of KCE, which a reservation of KCE but no client label
                                                    //     we only support KCE as persistent trigger
                                                    tb.KCEChangeable[i] = sbClientLabel.ToString() == KnownConstants.TriggerMgrDefaultClientLabel ? 1 : 0;
                                                }
                                            }
                                            else
                                            {
                                                // A successful re-route clears the marker, so the
                                                // caller sees no error on this line.
                                                tb.Errors[i] = string.Empty;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        tb.Errors[i] = string.Empty;
                                    }
                                }
                            }
                        }
                    }

                    // close the chassis
                    trigManager.PXISA_ChassisTrig_CloseChassis(hSession);

                }
                else
                {
                    // No session was opened, so there is nothing to close. The manager module is
                    // still freed below.
                    retErrCode = TriggerManagerWrapperErrorCode.ErrorOpenChassis;
                }
                trigManager.FreeTriggerManager();
            }
            else
            {
                // The module did not load, so no manager calls were made and trigBusList is
                // unchanged.
                retErrCode = TriggerManagerWrapperErrorCode.ErrorLoadTriggerManager;
            }
            return retErrCode;
        }

        /// <summary>
        /// Update trigger bus information in trigger manager
        /// </summary>
        /// <param name="myTriggerManager">TriggerManager class instance which provides interface to trigger manager</param>
        /// <param name="session">trigger manager session handle</param>
        /// <param name="reservation">reservation setting</param>
        /// <param name="routeSrcBus">trigger routing source bus</param>
        /// <param name="routeSrcLine">trigger routing source line</param>
        /// <param name="trigBusNum">trigger bus number</param>
        /// <param name="line">trigger line</param>
        /// <param name="action">TriggerActionID that represents a trigger configuration setting action</param>
        /// <returns>whether the process succeeded</returns>
        private TriggerManagerWrapperErrorCode UpdateTriggerManagerData(
            TriggerManager myTriggerManager,
            IntPtr session,
            int reservation,
            int routeSrcBus,
            int routeSrcLine,
            int trigBusNum,
            int line,
            TriggerActionID action)
        {
            // Manager return codes are mapped to wrapper codes for each action. The result stays
            // Success when the action needs no call, or when a call fails in a way that is counted
            // as already done.
            TriggerManagerWrapperErrorCode errorCode = TriggerManagerWrapperErrorCode.Success;
            TriggerManagerAPIErrorCode tmgrErrCode;
            switch (action)
            {
                // The route is cleared before the reservation is released with value 0. If
                // clearing the route fails, the release is not attempted. Either step runs only if
                // the reported state shows something to clear.
                case TriggerActionID.ClearAll:
                    bool setError = false;
                    if (routeSrcBus > 0)
                    {
                        tmgrErrCode = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_ClearRoute(session, trigBusNum, line);
                        if (tmgrErrCode != TriggerManagerAPIErrorCode.PXISA_Success)
                        {
                            setError = true;
                            if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }
                    if (!setError && reservation > 0)
                    {
                        tmgrErrCode = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetReservation(session, trigBusNum, line, 0);
                        if (tmgrErrCode != TriggerManagerAPIErrorCode.PXISA_Success)
                        {
                            if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorLineNotReserved)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveReservationToTriggerManager_LineNotReserved;
                            }
                            else if(tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorConflictingRoute)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_ConflictingRoute;
                            }
                            else
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }
                    break;
                // Only a positive route source bus triggers the clear call. Otherwise Success is
                // returned with no call made.
                case TriggerActionID.ClearRoute:
                    if (routeSrcBus > 0)
                    {
                        tmgrErrCode = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_ClearRoute(session, trigBusNum, line);
                        if (tmgrErrCode != TriggerManagerAPIErrorCode.PXISA_Success)
                        {
                            if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }
                    break;
                // A line already reserved counts as success. The route is set only if reservation
                // succeeded and both values are positive. A route without a reservation returns
                // ErrorInvalidTriggerData.
                case TriggerActionID.SetAll:
                    bool setErrors = false;
                    if (reservation > 0)
                    {
                        tmgrErrCode = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetReservation(session, trigBusNum, line, reservation);
                        // reservation succeeded or someone is reserving already
                        if (tmgrErrCode != TriggerManagerAPIErrorCode.PXISA_Success)
                        {
                            if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorLineAlreadyReserved)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.Success;
                            }
                            else
                            {
                                setErrors = true;
                                if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                }
                                else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidClient)
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorSaveDataToTriggerManager_InvalidClient;
                                }
                                else
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
                                }
                            }
                        }
                    }
                    if ((!setErrors) && routeSrcBus > 0)
                    {
                        if (reservation > 0)
                        {
                            tmgrErrCode = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetRoute(session, routeSrcBus, routeSrcLine, trigBusNum, line);
                            // route set or someone has set it
                            if (tmgrErrCode != TriggerManagerAPIErrorCode.PXISA_Success)
                            {
                                // A conflicting route reply is counted as success, the same way an
                                // existing reservation is above.
                                if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorConflictingRoute)
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.Success;
                                }
                                else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                                }
                                else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorLineNotReserved)
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_LineNotReserved;
                                }
                                else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorUnsupported)
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_RoutingNotSupported;
                                }
                                else
                                {
                                    errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
                                }
                            }
                        }
                        else
                        {
                            errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
                        }
                    }
                    break;
                // Both values must be positive. For example, reservation 1 with route bus 0
                // returns ErrorInvalidTriggerData without calling the manager. Any action not
                // listed falls through and returns Success.
                case TriggerActionID.SetRoute:
                    if (reservation > 0 && routeSrcBus > 0)
                    {
                        tmgrErrCode = (TriggerManagerAPIErrorCode)myTriggerManager.PXISA_ChassisTrig_SetRoute(session, routeSrcBus, routeSrcLine, trigBusNum, line);
                        // route is set or someone has set it
                        if (tmgrErrCode != TriggerManagerAPIErrorCode.PXISA_Success)
                        {
                            if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorConflictingRoute)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.Success;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorInvalidParameter)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidParameter;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorLineNotReserved)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_LineNotReserved;
                            }
                            else if (tmgrErrCode == TriggerManagerAPIErrorCode.PXISA_ErrorUnsupported)
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorSaveRoutingToTriggerManager_RoutingNotSupported;
                            }
                            else
                            {
                                errorCode = TriggerManagerWrapperErrorCode.ErrorGeneric;
                            }
                        }
                    }
                    else
                    {
                        errorCode = TriggerManagerWrapperErrorCode.ErrorInvalidTriggerData;
                    }
                    break;
            }
            return errorCode;
        }

        /// <summary>
        /// Write message to KCE event log
        /// </summary>
        /// <param name="message">message to be written to log</param>
        /// <param name="eventType">event type</param>
        private void EventViewerWriteEntry(string message, EventLogEntryType eventType)
        {
            // A null log turns every call into a no-op, so callers do not check for it.
            if (m_eventLog != null)
            {
                try
                {
                    // Error and Warning entries use their own calls, and every other type is
                    // written as Information. The same event id, 130, is passed in every case.
                    switch (eventType)
                    {
                        case EventLogEntryType.Warning:
                            m_eventLog.Warning(message, 130);
                            break;
                        case EventLogEntryType.Error:
                            m_eventLog.Error(message, 130);
                            break;
                        case EventLogEntryType.Information:
                        default:
                            m_eventLog.Information(message, 130);
                            break;
                    }
                }
                catch
                {

                }
            }
        }
        #endregion Private Methods
    }
}
