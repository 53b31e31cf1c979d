/*
 * Fills an instrument's InstrumentDriverDataPackage with the IVI drivers, SFPs and download
 * descriptor that match its model. Update creates and attaches the package if it is missing, gets
 * drivers and SFPs from the IVI driver agent, and then asks the download controller for the
 * matching descriptor.
 */
using System;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System.Linq;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public sealed class InstrumentDriverUpdater : IInstrumentDataPackageUpdater
    {
        private readonly IServiceProvider mServiceProvider;

        public InstrumentDriverUpdater(IServiceProvider serviceProvider)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            mServiceProvider = serviceProvider;
        }

        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            // Reusing an existing package means repeated updates overwrite its contents instead of
            // adding more packages.
            InstrumentDriverDataPackage package = instrument.GetPackage<InstrumentDriverDataPackage>();

            if (package == null)
            {
                package = new InstrumentDriverDataPackage();

                instrument.Packages.Add(package);
            }

            // Without the agent, Drivers and Sfps keep whatever values the package already held.
            var agent = mServiceProvider.GetInternalAgent<InternalAgentIviDrivers>();

            if (agent != null)
            {
                // A driver matches when its ModelNumber equals the instrument's Model exactly.
                var driverInfo = agent.GetAllIviDrivers().Where(x => x.ModelNumber == instrument.Model);

                package.Drivers.Clear();

                if (driverInfo != null)
                {
                    driverInfo.ForEach(x => { package.Drivers.Add(x); });
                }

                if (driverInfo != null)
                {
                    // SFPs are chosen by the first matching driver's ProgId. With no matching
                    // driver they are chosen by model number instead, so an instrument of model M
                    // with no IVI driver still gets the SFPs registered for M.
                    var first = driverInfo.FirstOrDefault();
                    var sfps = agent.GetAllSfpDrivers();
                    if (sfps != null)
                    {
                        package.Sfps = (first != null)
                            ? sfps.Where(x => x.ProgId == first.ProgId).ToList()
                            : sfps.Where(x => x.ModelNumber == instrument.Model).ToList();
                    }
                }
            }

            var downloadController = mServiceProvider.GetService<IDriverDownloadAvailableController>();

            // DriverDescriptor becomes the first download-model instrument whose InstrumentName
            // equals the Model. It is null when the model or its Instruments list is null, or when
            // nothing matches.
            if (downloadController != null)
            {
                package.DriverDescriptor = downloadController.GetDriverDownloadModel()?.Instruments?.FirstOrDefault(x => x.InstrumentName == instrument.Model);
            }
        }
    }
}
