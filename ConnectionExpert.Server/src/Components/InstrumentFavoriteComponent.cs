namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// Instrument favorite component class which is similar with xml extension.
    /// </summary>
    public sealed class InstrumentFavoriteComponent : ServerComponent
    {
        /// <inheritdoc/>
        public override void Configure(IExtensionBuilder builder)
        {
        }

        /// <inheritdoc/>
        public override void ConfigureServices(IServiceCollection services)
        {
            services.TryRegisterType<IInstrumentFavoriteService, DefaultInstrumentFavoriteService>();
        }
    }
}
