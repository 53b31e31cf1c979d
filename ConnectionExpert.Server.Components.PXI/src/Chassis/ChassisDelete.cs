/*
 * Deletes a chassis the PXI resource manager keeps: a local chassis leaves the chassis number file
 * (<ChassisDeletePath>\<ChassisRenumberFile>, the ChassisNumberInfo.xml ChassisRenumber keeps), a remote (USB/remote
 * PXI) chassis leaves RemotePxi.db. The resource manager is told (chassis-number-change event) and asked to
 * re-enumerate; the discovery that follows reports the chassis gone. A chassis the model marks as not deletable,
 * a number out of range or one the file does not hold is refused.
 */
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Threading;
using System.Xml.Linq;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.PXI.Chassis
{
    public class ChassisDelete
    {
        /// <summary>
        /// Chassis numbers above 32767 are refused.
        /// </summary>
        private const int MAX_CHASSIS_NUMBER = short.MaxValue;

        private readonly IServiceProvider mServiceProvider;
        private readonly ILoggerFactory mLoggerFactory;
        private readonly ILogger mLogger;
        private readonly string mChassisFilePath;

        public ChassisDelete(IServiceProvider serviceProvider, IConfiguration configuration, ILoggerFactory loggerFactory)
        {
            if (serviceProvider == null) throw new ArgumentNullException(nameof(serviceProvider));
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            if (loggerFactory == null) throw new ArgumentNullException(nameof(loggerFactory));
            mServiceProvider = serviceProvider;
            mLoggerFactory = loggerFactory;
            mLogger = loggerFactory.CreateLogger<ChassisDelete>();
            mChassisFilePath = System.IO.Path.Combine(configuration.ChassisDeletePath(), configuration.ChassisRenumberFile());
        }

        /// <summary>
        /// The file is saved before the event is signaled and enumeration is requested. Any failure
        /// earlier returns false without telling the resource manager.
        /// </summary>
        public bool DeleteChassisInstance(int chassisNumber)
        {
            if (!MayDelete(chassisNumber))
            {
                return false;
            }
            try
            {
                XDocument document = XDocument.Load(mChassisFilePath);
                // Chassis_Num is compared as a string against the decimal number, so an attribute
                // of "05" would not match chassis 5. Every matching entry is removed, so
                // duplicates go as well.
                var entries = document.Root.Elements("Chassis").Where(c => (string)c.Attribute("Chassis_Num") == chassisNumber.ToString()).ToList();
                if (entries.Count == 0)
                {
                    mLogger.LogError(string.Format("Chassis {0} is not in the chassis number file.", chassisNumber));
                    return false;
                }
                entries.ForEach(c => c.Remove());
                document.Save(mChassisFilePath);
            }
            catch (Exception e)
            {
                mLogger.LogError(string.Format("Deleting chassis {0} from the chassis number file failed: {1}", chassisNumber, e.Message));
                return false;
            }
            SignalChassisNumberChange();
            new RestartKeysightPxiResourceManager(mLoggerFactory).RequestEnumeration();
            return true;
        }

        /// <summary>
        /// Needs the chassis to be in the repository with a ChassisID. It deletes every
        /// UsbPxiChassis element that has any property value equal to that ID, ignoring case.
        /// </summary>
        public bool DeleteRemoteChassisInstance(int chassisNumber)
        {
            if (!MayDelete(chassisNumber))
            {
                return false;
            }
            ModelChassis chassis = FindChassis(chassisNumber);
            if (chassis == null || string.IsNullOrEmpty(chassis.ChassisID))
            {
                mLogger.LogError(string.Format("Remote chassis {0} is not known.", chassisNumber));
                return false;
            }
            bool deleted = false;
            using (SQLitePersistedDataAccess dataAccess = new SQLitePersistedDataAccess(mLogger))
            {
                foreach (DataAccessElement element in dataAccess.GetDataElements(TableName.UsbPxiChassis)
                    .Where(e => e.Properties.Values.Any(v => string.Equals(v, chassis.ChassisID, StringComparison.OrdinalIgnoreCase))))
                {
                    dataAccess.DeleteDataElement(element, TableName.UsbPxiChassis);
                    deleted = true;
                }
            }
            // Enumeration is requested only when at least one element was passed for deletion.
            if (deleted)
            {
                new RestartKeysightPxiResourceManager(mLoggerFactory).RequestEnumeration();
            }
            return deleted;
        }

        /// <summary>
        /// The range check comes first. A chassis not found in the repository is still allowed, so
        /// only a chassis the model marks with Deletable == 0 is refused.
        /// </summary>
        private bool MayDelete(int chassisNumber)
        {
            if (chassisNumber < 1 || chassisNumber > MAX_CHASSIS_NUMBER)
            {
                mLogger.LogError(string.Format("Chassis number {0} is out of range.", chassisNumber));
                return false;
            }
            ModelChassis chassis = FindChassis(chassisNumber);
            if (chassis != null && chassis.Deletable == 0)
            {
                mLogger.LogError(string.Format("Chassis {0} cannot be deleted.", chassisNumber));
                return false;
            }
            return true;
        }

        private ModelChassis FindChassis(int chassisNumber)
        {
            IInstrumentRepository repository = mServiceProvider.GetInstrumentRepository();
            // Returns null when there is no repository or no ModelChassis with that number. If
            // several match, the first is used.
            return repository == null ? null : repository.GetChassis().OfType<ModelChassis>().FirstOrDefault(c => c.ChassisNumber == chassisNumber);
        }

        private void SignalChassisNumberChange()
        {
            try
            {
                // OpenExisting throws if nobody has created the global event. The warning below
                // catches that, and the deletion still counts as a success.
                using (var eventWaitHandle = EventWaitHandle.OpenExisting("Global\\__KeysightChassisNumChange_20170214", EventWaitHandleRights.FullControl))
                {
                    eventWaitHandle.Set();
                }
            }
            catch (Exception e)
            {
                mLogger.LogWarning("Chassis number changed event could not be signaled: " + e.Message);
            }
        }
    }
}
