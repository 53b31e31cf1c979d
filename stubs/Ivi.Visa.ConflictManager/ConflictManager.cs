/*
 * Stand-in for the IVI VISA conflict manager API (namespace Ivi.Visa.ConflictManager): the installed VISA
 * implementations, the preferred one, and which implementation handles each hardware interface. It reads and
 * changes the table of the native conflict-manager stand-in (stubs/visaconflictmgr) through ConnectionExpert.Native's
 * VisaConflictMgr calls, so both see one table kept in one file. As in that table, VISA C and VISA.NET share the installed list, the preferred
 * VISA and the handlers. Changes stay in memory until FlushConflictFile; a failing status throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Native = ConnectionExpert.Native.VisaConflictMgr;

namespace Ivi.Visa.ConflictManager
{
    public enum ApiType { VisaC = 0, CAndCom = VisaC, VisaNet = 1, VisaNET = VisaNet, DotNet = VisaNet }

    public enum HandlerType { NotChosen = 0, ChosenByResourceManager = 1, ChosenByUser = 2 }

    public enum FlushBehavior { FlushVisaCAndVisaNet = 0 }

    public class HardwareInterface
    {
        public HardwareInterface(int type, short number, string resourceClass)
        {
            Type = type; Number = number; ResourceClass = resourceClass ?? string.Empty;
        }

        public int Type { get; private set; }
        public short Number { get; private set; }
        public string ResourceClass { get; private set; }

        public static bool operator ==(HardwareInterface a, HardwareInterface b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.Type == b.Type && a.Number == b.Number && string.Equals(a.ResourceClass, b.ResourceClass, StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator !=(HardwareInterface a, HardwareInterface b) { return !(a == b); }
        public override bool Equals(object obj) { return this == obj as HardwareInterface; }
        public override int GetHashCode() { return Type ^ (Number << 8) ^ ResourceClass.ToUpperInvariant().GetHashCode(); }
    }

    public class VisaImplementation
    {
        internal VisaImplementation(string key, Guid handlerId, short manufacturerId, string friendlyName, bool enabled)
        {
            Key = key; HandlerId = handlerId; ResourceManufacturerId = manufacturerId; FriendlyName = friendlyName; enabledValue = enabled;
        }

        private bool enabledValue;

        /// <summary>The guid as the table writes it.</summary>
        internal string Key { get; private set; }

        public Guid HandlerId { get; private set; }
        public short ResourceManufacturerId { get; private set; }
        public string FriendlyName { get; private set; }

        /// <summary>Whether the implementation is enabled in the table; setting it changes the table.</summary>
        public bool Enabled
        {
            get { return enabledValue; }
            set { ConflictManager.Check(Native.VISACM_SetVisaEnabled(Key, (short)(value ? 1 : 0))); enabledValue = value; }
        }

        public static bool operator ==(VisaImplementation a, VisaImplementation b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return false;
            return a.HandlerId == b.HandlerId;
        }

        public static bool operator !=(VisaImplementation a, VisaImplementation b) { return !(a == b); }
        public override bool Equals(object obj) { return this == obj as VisaImplementation; }
        public override int GetHashCode() { return HandlerId.GetHashCode(); }
    }

    public class ConflictManager
    {
        private const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);

        /// <summary>Opens the table; when nothing in this process has unflushed changes it is read again from the file.</summary>
        public ConflictManager()
        {
            Check(Native.VISACM_Initialize());
            short dirty;
            if (Native.VISACM_GetIsDirty(out dirty) == 0 && dirty == 0)
            {
                Check(Native.VISACM_ReloadFile());
            }
        }

        /// <summary>
        /// apiType is never read here, and GetPreferredVisa, GetHandlers and GetChosenHandler only
        /// pass it through Find back to this method. GetInterfaces ignores it too, so every ApiType
        /// gets the same answer. The IVI library, by contrast, keeps VISA C and VISA.NET
        /// implementations apart.
        /// </summary>
        public List<VisaImplementation> GetInstalledVisas(ApiType apiType)
        {
            var list = new List<VisaImplementation>();
            int count;
            Check(Native.VISACM_GetInstalledVisaCount(out count));
            for (int i = 0; i < count; i++)
            {
                StringBuilder guid = Buffer(), path = Buffer(), name = Buffer(), comments = Buffer();
                short vendor, enabled;
                Check(Native.VISACM_GetInstalledVisa(i, out vendor, guid, path, name, comments));
                Check(Native.VISACM_GetVisaEnabled(guid.ToString(), out enabled));
                Guid id;
                if (Guid.TryParse(guid.ToString(), out id))
                {
                    list.Add(new VisaImplementation(guid.ToString(), id, vendor, name.ToString(), enabled != 0));
                }
            }
            return list;
        }

        public VisaImplementation GetPreferredVisa(ApiType apiType)
        {
            StringBuilder guid = Buffer();
            Check(Native.VISACM_GetVisaPreferred(guid));
            return Find(apiType, guid.ToString());
        }

        public void SetPreferredVisa(VisaImplementation visa)
        {
            Check(Native.VISACM_SetVisaPreferred(visa.Key));
        }

        /// <summary>The interfaces that have handlers in the table.</summary>
        public List<HardwareInterface> GetInterfaces(ApiType apiType)
        {
            var list = new List<HardwareInterface>();
            int count;
            Check(Native.VISACM_GetResourceCount(out count));
            for (int i = 0; i < count; i++)
            {
                short type, number, handlers;
                StringBuilder session = Buffer();
                Check(Native.VISACM_QueryResource(i, out type, out number, session, out handlers));
                list.Add(new HardwareInterface(type, number, session.ToString()));
            }
            return list;
        }

        /// <summary>The installed implementations the table lists as handlers of the interface, in table order.</summary>
        public List<VisaImplementation> GetHandlers(ApiType apiType, HardwareInterface hardwareInterface)
        {
            var list = new List<VisaImplementation>();
            int index = IndexOf(hardwareInterface);
            if (index < 0) return list;
            short type, number, handlers;
            Check(Native.VISACM_QueryResource(index, out type, out number, Buffer(), out handlers));
            for (int j = 0; j < handlers; j++)
            {
                StringBuilder guid = Buffer();
                short handlerType;
                Check(Native.VISACM_QueryResourceHandler(index, j, guid, out handlerType, Buffer()));
                var visa = Find(apiType, guid.ToString());
                if (visa != null && !list.Contains(visa)) list.Add(visa);
            }
            return list;
        }

        /// <summary>The handler the table chooses for the interface (null and NotChosen when it has none).</summary>
        public VisaImplementation GetChosenHandler(ApiType apiType, HardwareInterface hardwareInterface, out HandlerType handlerType)
        {
            StringBuilder guid = Buffer();
            short type;
            handlerType = HandlerType.NotChosen;
            int status = Native.VISACM_FindChosenHandler((short)hardwareInterface.Type, hardwareInterface.Number, hardwareInterface.ResourceClass, guid, out type);
            if (status == VI_ERROR_RSRC_NFOUND) return null;
            Check(status);
            handlerType = (HandlerType)type;
            return Find(apiType, guid.ToString());
        }

        public void CreateHandler(HardwareInterface hardwareInterface, VisaImplementation visa, HandlerType handlerType)
        {
            Check(Native.VISACM_CreateHandler((short)hardwareInterface.Type, hardwareInterface.Number, hardwareInterface.ResourceClass, visa.Key, (short)handlerType, string.Empty));
        }

        /// <summary>Removes the implementation as handler of every interface.</summary>
        public void RemoveHandlers(VisaImplementation visa)
        {
            int status = Native.VISACM_DeleteHandlerByGUID(visa.Key);
            if (status != VI_ERROR_RSRC_NFOUND) Check(status);
        }

        /// <summary>Empties the table: handlers and preferred VISA; every installed implementation is enabled again.</summary>
        public void ClearTable()
        {
            Check(Native.VISACM_ClearEntireTable());
        }

        public void FlushConflictFile(FlushBehavior behavior)
        {
            short newer;
            Check(Native.VISACM_FlushConflictFile((short)behavior, out newer));
        }

        private int IndexOf(HardwareInterface hardwareInterface)
        {
            List<HardwareInterface> all = GetInterfaces(ApiType.VisaC);
            return all.FindIndex(item => item == hardwareInterface);
        }

        private VisaImplementation Find(ApiType apiType, string guid)
        {
            Guid id;
            if (!Guid.TryParse(guid, out id)) return null;
            return GetInstalledVisas(apiType).Find(item => item.HandlerId == id);
        }

        private static StringBuilder Buffer() { return new StringBuilder(256); }

        internal static void Check(int status)
        {
            if (status < 0) throw new ExternalException(string.Format("VISA conflict manager error 0x{0:X8}", status), status);
        }
    }
}
