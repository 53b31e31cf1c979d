/*
 * Contract for reading and writing ZED server options as a ZEDOptionsModel.
 */
using ConnectionExpert.DataContracts;

namespace ConnectionExpert.Server.Components.LAN
{
    public interface IZEDOptions
    {
        ZEDOptionsModel GetZEDOptions();

        bool UpdateZEDOptions(ZEDOptionsModel zedModel);
    }
}
