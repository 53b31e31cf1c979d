using System;
using System.Linq;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Provides instrument and interface package extender operations used for appending alias data.
    /// </summary>
    public class AliasPackageUpdater : IInstrumentDataPackageUpdater
    {
        readonly IServiceProvider mServiceProvider;
        private IAliasRepository mAliasRepository;

        /// <summary>
        /// Initializes a new instance of <see cref="AliasPackageUpdater"/>.
        /// </summary>
        /// <param name="serviceProvider">Provides services to object.</param>
        /// <param name="aliasRepository">An alias repository used for resolving names from addresses.</param>
        public AliasPackageUpdater(IServiceProvider serviceProvider, IAliasRepository aliasRepository)
        {
            if (serviceProvider == null)
            {
                throw new ArgumentNullException("serviceProvider");
            }

            if (aliasRepository == null)
            {
                throw new ArgumentNullException("aliasRepository");
            }

            this.mServiceProvider = serviceProvider;
            this.mAliasRepository = aliasRepository;
        }

        /// <summary>
        /// Update a <see cref="RawInstrumentModel"/> by adding addresses and their corresponding aliases.
        /// </summary>
        /// <param name="instrument">The <see cref="RawInstrumentModel"/> to be updated.</param>
        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            var package = instrument.GetPackage<InstrumentAliasDataPackage>();

            if (package == null)
            {
                package = new InstrumentAliasDataPackage();
                instrument.Packages.Add(package);
            }

            package.Aliases.Clear();

            var addressList = instrument.Addresses;

            if (!addressList.Any())
                addressList = instrument.GetAddressList();

            if (addressList.Any())
            {
                foreach (var address in addressList)
                {
                    mAliasRepository.GetAliasesByVisaName(address.VisaAddress).ForEach(x =>
                    {
                        package.Aliases.Add(new RawAliasModel() { Name = x.Name, Address = x.VisaTarget });
                    });
                }
            }
        }
    }
}
