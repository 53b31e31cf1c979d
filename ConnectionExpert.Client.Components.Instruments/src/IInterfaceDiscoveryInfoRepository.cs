using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Repository for storing information of interface discovery.
    /// </summary>
    public interface IInterfaceDiscoveryInfoRepository
    {
        /// <summary>
        /// Registers the specified information.
        /// </summary>
        /// <param name="id">The identifier. That can be VISA address, serial number or a user defined identifier.</param>
        /// <param name="info">The information of interface.</param>
        /// <returns>Itself.</returns>
        IInterfaceDiscoveryInfoRepository Register(string id, InterfaceDiscoveryInfoModel info);

        /// <summary>
        /// Gets information of interface by the specified identifier.
        /// </summary>
        /// <param name="id">The identifier. That can be VISA address, serial number or a user defined identifier.</param>
        /// <param name="info">Matched interface info with the identifier.</param>
        /// <returns><c>true</c> if there exist info that matched with the identifier; otherwise, <c>false</c>.</returns>
        bool TryGet(string id, out InterfaceDiscoveryInfoModel info);
    }
}
