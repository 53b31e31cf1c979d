/*
 * Fills a raw instrument model with catalog details looked up by its model string. The descriptor
 * is fetched through the internal instrument info service and kept in the instrument's info
 * package. Its image URL, class and product page are then copied onto the instrument. When no
 * descriptor is found, the instrument is left unchanged.
 */
namespace ConnectionExpert.Server.Components
{
    using System;

    using DataContracts;

    using Framework;

    /// <summary>
    /// Update information to instrument model. 
    /// </summary>
    public class InstrumentInfoUpdater : IInstrumentDataPackageUpdater
    {
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="serviceProvider"></param>
        public InstrumentInfoUpdater(IServiceProvider serviceProvider)
        {
            // The provider is required because every update resolves the info service through it;
            // a null fails at construction, not on the first update.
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

            // The descriptor lookup is keyed only by the instrument's Model value; a null
            // descriptor skips every assignment below.
            InstrumentDescriptor descriptor = mServiceProvider.GetInternalAgent<IInstrumentInfoService>().GetInstrumentDescriptor(instrument.Model);
            if (descriptor != null)
            {
                InstrumentInfoDataPackage package = instrument.GetPackage<InstrumentInfoDataPackage>();
                // A new info package is added only when the instrument has none yet, so repeated
                // updates reuse one package and overwrite its descriptor.
                if (package == null)
                {
                    package = new InstrumentInfoDataPackage();
                    instrument.Packages.Add(package);
                }

                package.Descriptor = descriptor;
                instrument.FullImageUrl = descriptor.FullImageUrl;
                instrument.InstrumentType = descriptor.Class;
                instrument.WebPageUrl = descriptor.ProductPageUrl;
                
                long time;
                // Image timestamp and width arrive as strings. A value that does not parse, such
                // as "abc", leaves the existing instrument field as it was instead of resetting it
                // to zero.
                if (long.TryParse(descriptor.ImageTimeStamp, out time))
                {
                    instrument.ImageTimeStamp = time;
                }
                
                int size;
                if (int.TryParse(descriptor.ImageWidth, out size))
                {
                    instrument.ImageWidth = size;
                }
            }
        }
    }
}
