namespace ConnectionExpert.Server.Components.VersionUpdater
{
    using System;
    using ConnectionExpert.DataContracts;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using Connectivity.Common;

    /// <summary>
    /// The <see cref="UpdaterApiProvider"/> class provides the implementation of a component that registers the version updater APIs.
    /// </summary>
    public sealed class UpdaterApiProvider : IApiProvider
    {
        /// <summary>
        /// Provides access to services.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;

        /// <summary>
        /// The golden model.
        /// </summary>
        private readonly IInstrumentSafeRepository mGoldenModel;

        /// <summary>
        /// Provides a named logging context.
        /// </summary>
        private readonly ILogger mLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdaterApiProvider"/> class.
        /// </summary>
        /// <param name="serviceProvider">Provides access to services required for initialization and cleanup.</param>
        /// <param name="safeRepository">The instrument safe repository.</param>
        /// <param name="loggerFactory">A logger factory instance.</param>
        public UpdaterApiProvider(
            IServiceProvider serviceProvider,
            IInstrumentSafeRepository safeRepository,
                        ILoggerFactory loggerFactory)
        {
            this.mServiceProvider = serviceProvider;
            this.mGoldenModel = safeRepository;
            this.mLogger = loggerFactory.CreateLogger<VersionUpdaterComponent>();
        }

        /// <summary>
        /// Register APIs.
        /// </summary>
        /// <param name="repository">The server API repository.</param>
        public void Register(IApiRepository repository)
        {
            repository.Register("Ace-GetDorbelioUpdateInfo", this.DoGetDorbelioUpdateInfo);
            repository.Register("AceDorbelioUpdateVersionUpdateSettings", this.DoSetDorbelioUpdateCheckSettings);
            repository.Register("Ace-DorbelioUpdateGetVersion", this.DoSetDorbelioUpdateSkipVersion);
        }

        /// <summary>
        /// Gets the state of the update.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        private void DoGetDorbelioUpdateInfo(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                VersionUpdateModel model = this.mServiceProvider.GetService<IDorbelioVersionUpdateController>().GetVersionUpdateModel();
                context.Response(model);
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error retrieving update information. Message is\n{0}", ex.Message);
                ex.Handle(this.mLogger, errorMessage);

                context.Response(null, "FAILED");
            }
        }

        /// <summary>
        /// Sets the state of the update check disable flag.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        private void DoSetDorbelioUpdateCheckSettings(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                VersionUpdateModel model = context.GetData<VersionUpdateModel>();
                IDorbelioVersionUpdateController controller = this.mServiceProvider.GetService<IDorbelioVersionUpdateController>();
                controller.DisableDorbelioUpdateChecks = model.DisableChecks;
                controller.SkipDorbelioUpdate = model.SkipVersion;

                VersionUpdateModel outgoingModel = controller.GetVersionUpdateModel();
                context.Response(outgoingModel);
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error setting update disable state. Message is\n{0}", ex.Message);
                ex.Handle(this.mLogger, errorMessage);

                context.Response(null, "FAILED");
            }
        }

        /// <summary>
        /// Sets the state of the update skipping a particular version flag.
        /// </summary>
        /// <param name="context">The context of the request.</param>
        private void DoSetDorbelioUpdateSkipVersion(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var data = context.GetData<MetaDictionary>();
                bool shouldSkip = data.GetBool("DorbelioUpdateSkipVersion");
                this.mServiceProvider.GetService<IDorbelioVersionUpdateController>().SkipDorbelioUpdate = shouldSkip;

                context.Response(null);
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Error setting the version skipped state. Message is\n{0}", ex.Message);
                ex.Handle(this.mLogger, errorMessage);

                context.Response(null, "FAILED");
            }
        }
    }
}
