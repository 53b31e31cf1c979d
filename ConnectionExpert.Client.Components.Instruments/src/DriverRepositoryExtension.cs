/*
 * Fills an instrument view model's driver list and looks up driver download descriptors by model
 * name. The repository overload fetches all drivers and passes them to the sequence overload. That
 * overload prefers drivers stored in the instrument's own InstrumentDriverDataPackage and
 * otherwise falls back to service drivers whose ModelNumber equals the instrument's Model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    public static class DriverRepositoryExtension
    {
        public static void UpdateInstrumentDrivers(this IDriversRepository repository, InstrumentViewModel instrument)
        {
            if (repository == null)
                throw new ArgumentNullException("repository");

            if (instrument == null)
                throw new ArgumentNullException("instrument");

            var drivers = repository.GetDrivers();
            UpdateInstrumentDrivers(drivers, instrument);
        }

        public static void UpdateInstrumentDrivers(this IEnumerable<RawDriverModel> drivers, InstrumentViewModel instrument)
        {
            var svcDrivers = drivers;
            if (svcDrivers == null)
                throw new ArgumentNullException("drivers");

            if (instrument == null)
                throw new ArgumentNullException("instrument");

            var model = instrument.GetInstrumentModel();
            var package = model.GetPackage<InstrumentDriverDataPackage>();
            // The list is emptied first, so repeated calls replace the drivers rather than append
            // to them.
            if (instrument.Drivers.Any())
                instrument.Drivers.Clear();

            // A package with at least one driver wins outright, and service drivers are then
            // ignored even if some of them match.
            if (package != null && package.Drivers.Any())
            {
                package.Drivers.ForEach(x => instrument.Drivers.Add(x));
                return;
            }

            svcDrivers.Where(driver => driver != null && driver.ModelNumber == instrument.Model)
                .ForEach(instrumentDriver => instrument.Drivers.Add(instrumentDriver));
        }

        /// <summary>
        /// Matches an entry whose name equals the whole model name or any single space-separated
        /// word of it. For example, "34461A Digital Multimeter" matches an entry named "34461A".
        /// Returns null when nothing matches, and modelName must not be null.
        /// </summary>
        public static InstrumentDriverDescriptor GetInstrumentDriverDownloadUrl(this DriverDownloadModel model, string modelName)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            var nameParts = new HashSet<string>(modelName.Split(' '));
            return model.Instruments.FirstOrDefault(x => x.InstrumentName == modelName || nameParts.Contains(x.InstrumentName));
        }
    }
}
