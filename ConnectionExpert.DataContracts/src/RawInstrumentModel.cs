using System;
using System.Collections.Generic;
using System.Linq;

namespace ConnectionExpert.DataContracts
{
    /// <summary>
    /// An instrument as the server reports it, with its addresses and data packages.
    /// </summary>
    public class RawInstrumentModel
    {
        public string Id { get; set; }

        public string AgentName { get; set; }

        /// <summary>Change that produced this record ("Added", "Updated", "Deleted").</summary>
        public string Action { get; set; }

        public string Status { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string SerialNumber { get; set; }

        public string Firmware { get; set; }

        public string InstrumentType { get; set; }

        public string FullImageUrl { get; set; }

        public long ImageTimeStamp { get; set; }

        public int ImageWidth { get; set; }

        public string WebPageUrl { get; set; }

        public bool IsFavorite { get; set; }

        public bool IsLan
        {
            get { return AgentName == "IoAgentTcpip"; }
        }

        public bool IsPxi
        {
            get { return AgentName == "IoAgentPxi"; }
        }

        public List<RawAddressModel> Addresses { get; set; } = new List<RawAddressModel>();

        public List<DataPackage> Packages { get; set; } = new List<DataPackage>();

        public IEnumerable<RawAddressModel> GetAddresses()
        {
            return Addresses;
        }

        public List<RawAddressModel> GetAddressList()
        {
            return Addresses;
        }

        /// <summary>
        /// Replaces the addresses with the given ones.
        /// </summary>
        public void UpdateAddresses(IEnumerable<RawAddressModel> addresses)
        {
            Addresses = addresses == null ? new List<RawAddressModel>() : addresses.Where(a => a != null).ToList();
        }

        /// <summary>
        /// Whether this PXI instrument is a module merged into its chassis: the server then keys it by the
        /// chassis, so its addresses hold the chassis backplane next to the module's own.
        /// </summary>
        public bool MergeToChassis()
        {
            Func<RawAddressModel, bool> isBackplane = a => a.VisaAddress != null && a.VisaAddress.EndsWith("::BACKPLANE", StringComparison.OrdinalIgnoreCase);
            return IsPxi && Addresses.Any(isBackplane) && Addresses.Any(a => !isBackplane(a));
        }

        public T GetPackage<T>() where T : DataPackage
        {
            return Packages.OfType<T>().FirstOrDefault();
        }
    }
}
