/*
 * One instrument address record: identity keys, the kind of change that produced it, its VISA and
 * SICL forms, the instrument's identity, its PXI location and format flags, and slot occupancy.
 * GetParentVisaName is its only logic, deriving the interface name by parsing VisaAddress.
 */
using System.Collections.Generic;
using ConnectionExpert.Framework;

namespace ConnectionExpert.DataContracts
{
    /// <summary>
    /// One VISA address of an instrument.
    /// </summary>
    public class RawAddressModel
    {
        public string Id { get; set; }

        public string PersistentId { get; set; }

        public string ParentHashKey { get; set; }

        /// <summary>Change that produced this record ("New", "Updated", "Deleted", "Removed").</summary>
        public string Action { get; set; }

        public string Status { get; set; }

        public string DisplayState { get; set; }

        public string VisaAddress { get; set; }

        public string SiclAddress { get; set; }

        public string RepresentChassisAddress { get; set; }

        public string HostOrIpAddress { get; set; }

        /// <summary>
        /// Has no default, so it stays null unless set, unlike the initialized lists of the other
        /// models.
        /// </summary>
        public IEnumerable<string> VisaAliases { get; set; }

        public string Description { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string Firmware { get; set; }

        public bool Hidden { get; set; }

        public bool FavoriteConnection { get; set; }

        public int ChassisNumber { get; set; }

        public int BusNumber { get; set; }

        public int SlotNumber { get; set; }

        /// <summary>PXI address format (KnownConstants.PxiIBDFAddressFormat / PxiBDFAddressFormat / PxiCSFAddressFormat).</summary>
        public int AddressFormat { get; set; }

        public bool IsPxi { get; set; }

        public bool IsIBDFFormat { get; set; }

        public bool IsBDFFormat { get; set; }

        public bool IsCSFFormat { get; set; }

        public bool IsAdvertiseAsAddress { get; set; }

        public int Visible { get; set; }

        public string AddressInfo { get; set; }

        public string OccupiedSlotList { get; set; }

        public bool IsMultiSlotsOccupied { get; set; }

        public bool IsMultiEndpoints { get; set; }

        /// <summary>
        /// VISA name of the interface the address is on (e.g. GPIB0 for GPIB0::5::INSTR).
        /// </summary>
        public string GetParentVisaName()
        {
            var info = new VisaInfo(VisaAddress);
            // A failed parse gives an empty string instead of whatever VisaInfo holds for the
            // interface id.
            return info.ParseError ? string.Empty : info.VisaInterfaceId;
        }
    }
}
