/*
 * Ensures every PXI instrument carries an InstrumentModuleDataPackage, adding an empty one when
 * none is attached, and leaves instruments that are not PXI unchanged.
 */
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Components.PXI.IoAgent;
using ConnectionExpert.Server.Framework;
namespace ConnectionExpert.Server.Components.PXI
{
    public sealed class PxiInstrumentPackageUpdater : IInstrumentDataPackageUpdater
    {
        private readonly IInstrumentSafeRepository mInstrumentRepository;
        /// <summary>
        /// Throws ArgumentNullException for a null repository.
        /// </summary>
        public PxiInstrumentPackageUpdater(IInstrumentSafeRepository repository)
        {
            if (repository == null)
            {
                throw new System.ArgumentNullException(nameof(repository));
            }
            this.mInstrumentRepository = repository;
        }

        /// <summary>
        /// Throws for a null instrument before checking IsPxi; a second call on the same instrument
        /// finds the package added by the first, so at most one is added.
        /// </summary>
        public void Update(RawInstrumentModel instrument)
        {
            if (instrument == null)
            {
                throw new System.ArgumentNullException(nameof(instrument));
            }
            if (!instrument.IsPxi)
            {
                return;
            }
            InstrumentModuleDataPackage existingPackage = instrument.GetPackage<InstrumentModuleDataPackage>();
            if (existingPackage == null)
            {
                existingPackage = new InstrumentModuleDataPackage();
                instrument.Packages.Add(existingPackage);
            }
        }
    }
}
