/*
 * Keeps a chassis number file, an XML list of physical chassis with their numbers, serial numbers
 * and bus details, and changes the numbers in it. The file path is built once in the constructor
 * from configuration, and both renumber methods use it. Each method first checks ranges, then
 * reads the whole file into Chassis objects, changes numbers in memory, rejects duplicates, and
 * only then rewrites the whole file. Writing also sets a named global event so other processes can
 * learn of the change. Errors come back as a message string, and an empty string means success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using Connectivity.Common;

using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI.Chassis
{
#pragma warning disable T0013 // Method is too long
    /// <summary>
    /// This class is used to handle the renumbering of instruments in CE (were the PXI
    /// components are hosted). 
    ///     -  It creates a listing of physical chassis and their serial numbers
    ///     -  It provides for modification of the chassis number (assigned when a chassis is
    ///        discovered by the driver) in this list ... and to save it to 
    ///        the chassis number file
    /// </summary>
    public class ChassisRenumber
    {
        /// <summary>
        /// Valid chassis numbers run from 1 to 32767 inclusive, for both old and new numbers.
        /// </summary>
        private const int MAX_CHASSIS_NUMBER = short.MaxValue;
        readonly ILogger mLogger;
        /// <summary>
        /// Set once in the constructor. The file is not checked here, so a missing file only shows
        /// up as a read error inside the renumber methods.
        /// </summary>
        string _renumberFilePath = string.Empty;

        /// <summary>
        /// One record per child element of the file's root. Only the number is parsed; every other
        /// attribute is kept as the text that was read, so a write gives it back unchanged.
        /// </summary>
        public class Chassis
        {
            public Chassis()
            {
                // -1 is outside the valid range of 1 to 32767, so it marks a chassis whose number
                // was never set.
                ChassisNumber = -1;
                Vendor = string.Empty;
                Model = string.Empty;
                SerialNumber = string.Empty;
                PciBus1 = string.Empty;
                TrigBusList = string.Empty;
                NumOfTrigLines = string.Empty;
            }

            public int ChassisNumber { get; set; }
            public string Vendor { get; set; }
            public string Model { get; set; }
            public string SerialNumber { get; set; }
            public string PciBus1 { get; set; }
            public string TrigBusList { get; set; }
            public string NumOfTrigLines { get; set; }
        }

        public ChassisRenumber(IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            if (configuration == null) throw new ArgumentNullException("configuration");
            if (loggerFactory == null) throw new ArgumentNullException("loggerFactory");

            mLogger = loggerFactory.CreateLogger<ChassisRenumber>();

            // Directory and file name both come from configuration and are joined with the
            // platform path separator.
            _renumberFilePath = System.IO.Path.Combine(configuration.ChassisRenumberPath(), configuration.ChassisRenumberFile());
        }

        /// <summary>
        /// The numbers in this collection correspond to the indices in the chassis that
        /// the COM layer is working with ...
        /// </summary>
        public string RenumberChassis(IDictionary<int, int> numberMapping)
        {
            // Every mapping entry is checked before returning, so all range errors are reported
            // together. For example, {0→5, 2→40000} yields two lines, one for the old number 0 and
            // one for the new number 40000.
            var result = true;

            var errorMsg = new StringBuilder();

            foreach (var item in numberMapping)
            {
                if (item.Key < 1 || item.Key > MAX_CHASSIS_NUMBER)
                {
                    errorMsg.AppendLine(String.Format("Old chassis number {0} is out of range.", item.Key));
                    result = false;
                }
                if (item.Value < 1 || item.Value > MAX_CHASSIS_NUMBER)
                {
                    errorMsg.AppendLine(String.Format("New chassis number {0} is out of range.", item.Value));
                    result = false;
                }
            }

            // If any number is out of range, the file is neither read nor written.
            if (!result)
            {
                return errorMsg.ToString();
            }

            try
            {
                var chassisList = ReadChassisNumberFile(_renumberFilePath);

                // Each chassis is looked up by its old number, and ToList finishes every lookup
                // before any number changes. Because of this, a swap such as {1→2, 2→1} finds both
                // chassis by their original numbers. Old numbers with no matching chassis are
                // dropped silently.
                var targets = numberMapping
                    .Select(item => new { Chassis = chassisList.FirstOrDefault(x => x.ChassisNumber == item.Key), item.Value })
                    .Where(t => t.Chassis != null)
                    .ToList();
                foreach (var t in targets)
                {
                    t.Chassis.ChassisNumber = t.Value;
                }
                // Duplicates are checked after all new numbers are assigned. With chassis 1, 2 and
                // 3 and the mapping {1→3}, two chassis now hold 3, so the method returns an error
                // and the file is left as it was. A swap passes, because each number still appears
                // once.
                if (targets.Any(t => chassisList.Count(x => x.ChassisNumber == t.Value) > 1))
                {
                    errorMsg.AppendLine("New chassis number is already used by another chassis.");
                    mLogger.LogError(errorMsg.ToString());
                    return errorMsg.ToString();
                }
                // Reached only when no new number is used twice, so the file never holds duplicate
                // numbers written by this method.
                WriteChassisNumberFile(chassisList, _renumberFilePath);
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger, "");
                // Any read, parse or write failure ends in this generic line, so the returned
                // string is not empty.
                errorMsg.AppendLine("Error trapped reading or writing the chassis number file.");
            }

            // An empty string means the file was rewritten without error.
            return errorMsg.ToString();
        }

        public string RenumberOneChassis(int oldChassisNumber, int newChassisNumber)
        {
            // An empty string at the end means the chassis was renumbered and the file was
            // rewritten.
            var errorMsg = string.Empty;

            if (oldChassisNumber < 1 || oldChassisNumber > MAX_CHASSIS_NUMBER)
            {
                errorMsg = String.Format("oldChassisNumber is out of range: {0}", oldChassisNumber);
                mLogger.LogError(errorMsg);

                return errorMsg;
            }
            if (newChassisNumber < 1 || newChassisNumber > MAX_CHASSIS_NUMBER)
            {
                errorMsg = String.Format("newChassisNumber is out of range: {0}", newChassisNumber);
                mLogger.LogError(errorMsg);
            }
            // Both range checks log before this return, so an invalid new number never reaches the
            // file.
            if (errorMsg.Length > 0)
            {
                return errorMsg;
            }

            try
            {
                var chassisList = ReadChassisNumberFile(_renumberFilePath);

                var curChassisNumbers = new List<int>();

                foreach (Chassis chassis in chassisList)
                {
                    curChassisNumbers.Add(chassis.ChassisNumber);
                }
                // Any existing chassis with the new number causes rejection, including the chassis
                // being renumbered. Renumbering 3→3 therefore fails, and a swap of two numbers
                // cannot be done with this method.
                if (curChassisNumbers.IndexOf(newChassisNumber) != -1)
                {
                    errorMsg = String.Format("New chassisNumber is already used by another chassis: {0}", newChassisNumber);
                    mLogger.LogError(errorMsg);
                    return errorMsg;
                }

                var thisChassis = chassisList
                        .Where(c => c.ChassisNumber == oldChassisNumber)
                        .FirstOrDefault();
                // If no chassis has the old number, the method returns the message and the file is
                // not rewritten.
                if (thisChassis == null)
                {
                    var notFoundMessage = String.Format("Error renumbering chassis {0}: chassis not found in the chassis number file", oldChassisNumber);
                    if (mLogger != null)
                    {
                        mLogger.LogError(notFoundMessage);
                    }
                    return notFoundMessage;
                }
                if (thisChassis.ChassisNumber == oldChassisNumber)
                {
                    thisChassis.ChassisNumber = newChassisNumber;
                }
                WriteChassisNumberFile(chassisList, _renumberFilePath);
            }
            catch (Exception ex)
            {
                // The caller gets only this generic text; the exception message is written only to
                // the log.
                errorMsg = "Error trapped reading or writing the chassis number file.";
                if (mLogger != null)
                {
                    var detailedMessage = String.Format("Error trapped reading or writing the chassis number file. Error is\n{0}", ex.Message);
                    mLogger.LogError(detailedMessage);
                }
            }

            return errorMsg;
        }

        List<Chassis> ReadChassisNumberFile(string path)
        {
            // Every child element of the root becomes a Chassis, whatever its element name. A
            // missing attribute makes Attribute return null, so reading Value throws, and a
            // non-numeric Chassis_Num makes int.Parse throw. These exceptions reach the callers'
            // catch blocks.
            var chassisList = XElement
                .Load(path)
                .Elements()
                .Select(c => new Chassis
                {
                    ChassisNumber = int.Parse(c.Attribute("Chassis_Num").Value.ToString()),
                    Vendor = c.Attribute("Vendor").Value.ToString(),
                    Model = c.Attribute("Model").Value.ToString(),
                    SerialNumber = c.Attribute("Serial_Num").Value.ToString(),
                    PciBus1 = c.Attribute("PCI_Bus1").Value.ToString(),
                    TrigBusList = c.Attribute("TrigBusList").Value,
                    NumOfTrigLines = c.Attribute("NumOfTrigLines").Value,
                })
                .ToList();

            return chassisList;
        }

        public void WriteChassisNumberFile(List<Chassis> chassis, string path)
        {
            // Builds the whole document again from the list, using the same attribute names that
            // ReadChassisNumberFile expects, so a file written here can be read back.
            var xDocument = new XDocument(
                new XDeclaration("1.0", "UTF-8", null),
                new XComment("This file contains the chassis number information for all the enumerated chassis."));

            var rootNode = new XElement("Chassis_Root");
            xDocument.Add(rootNode);

            foreach (var c in chassis)
            {
                var chassisNode = new XElement("Chassis");
                // The number is written as decimal text, which int.Parse reads back on the next
                // load.
                chassisNode.Add(new XAttribute("Chassis_Num", c.ChassisNumber));
                chassisNode.Add(new XAttribute("Vendor", c.Vendor));
                chassisNode.Add(new XAttribute("Model", c.Model));
                chassisNode.Add(new XAttribute("Serial_Num", c.SerialNumber));
                chassisNode.Add(new XAttribute("PCI_Bus1", c.PciBus1));
                chassisNode.Add(new XAttribute("TrigBusList", c.TrigBusList));
                chassisNode.Add(new XAttribute("NumOfTrigLines", c.NumOfTrigLines));

                rootNode.Add(chassisNode);
            }

            // Overwrites the existing file at the path. The event below is signalled only after
            // the save succeeds.
            xDocument.Save(path);

            // A failure to signal, such as a missing event or denied access, is logged only as a
            // warning. The file stays saved and the caller sees no error.
            try
            {
                // OpenExisting throws if no process has created the event. The Global\ prefix
                // places the name in the session-wide namespace on Windows.
                using (var eventWaitHandle = EventWaitHandle.OpenExisting("Global\\__KeysightChassisNumChange_20170214", EventWaitHandleRights.FullControl))
                {
                    if (eventWaitHandle != null)
                    {
                        // Set returns true when the event was signalled, and only then is the
                        // change logged.
                        if (eventWaitHandle.Set())
                        {
                            mLogger.LogInformation("Chassis number changed event is signaled.");
                        }
                        eventWaitHandle.Close();
                    }
                }
            }
            catch (Exception e)
            {
                mLogger.LogWarning("Chassis number changed event could not be signaled: " + e.Message);
            }
        }
    }
#pragma warning restore T0013 // Method is too long
}
