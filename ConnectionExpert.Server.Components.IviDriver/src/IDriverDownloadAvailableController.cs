/*
 * Contract for download information: an argument map of downloadable drivers and the driver
 * download model.
 */
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public interface IDriverDownloadAvailableController
    {
        IMetaDictionary GetDriverAvailableForDownloadArgMap();
        DriverDownloadModel GetDriverDownloadModel();
    }
}
