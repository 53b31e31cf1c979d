namespace ConnectionExpert.Server.Components
{
    using System;

    using Framework;

    using InstrumentInfoComponent;

    /// <summary>
    /// Extended methods provider.
    /// </summary>
    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Get exactly service from service provider.
        /// </summary>
        /// <param name="provider">Service container.</param>
        /// <returns>Service instance.</returns>
        public static InternalAgentInstrumentInfo GetInstrumentInfo(this IServiceProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            return provider.GetInternalAgent<InternalAgentInstrumentInfo>();
        }
    }
}
