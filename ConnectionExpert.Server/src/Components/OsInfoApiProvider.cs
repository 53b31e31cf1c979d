namespace ConnectionExpert.Server.Components
{
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;

    using Connectivity.Common;

    /// <summary>
    /// The os information api provider.
    /// </summary>
    public class OsInfoApiProvider : IApiProvider
    {
        /// <inheritdoc/>
        public void Register(IApiRepository repository)
        {
            repository.Register("GetOsInformation", this.GetOsInformation);
        }

        /// <summary>
        /// Gets the os information.
        /// </summary>
        /// <param name="context">The context.</param>
        private void GetOsInformation(RequestContext context)
        {
            Set<OsPlatform, Architect> os = new Set<OsPlatform, Architect>(OsInformation.GetOsPlatform(), OsInformation.GetOsArchitecture());
            context.Response(os);
        }
    }
}
