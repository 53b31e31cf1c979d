/*
 * Exposes two request handlers through IApiProvider. The first asks the IVI driver agent, taken
 * from the service provider, to rediscover drivers. The second returns the downloadable-driver
 * model from IDriverDownloadAvailableController. Each handler replies through
 * RequestContext.Response, sending null data plus a message when it fails, and passes exceptions
 * to the Handle extension together with the logger.
 */
using System;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public sealed class DriverApiProvider : IApiProvider
    {
        private readonly ILogger mLogger;
        private readonly IServiceProvider mServiceProvider;

        public DriverApiProvider(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mLogger = loggerFactory.CreateLogger<DriverApiProvider>();
        }

        #region IApiProvider

        /// <summary>
        /// Each handler is bound to a fixed request name, and a client must send these exact
        /// strings to reach it.
        /// </summary>
        public void Register(IApiRepository repository)
        {
            repository.Register("Ace-RequestIviDriversUpdate", new Action<RequestContext>(DoRequestIviDriversUpdate));
            repository.Register("Ace-GetDriversAvailableForDownload", new Action<RequestContext>(DoGetDriversAvailableForDownload));
        }

        #endregion

        private void DoRequestIviDriversUpdate(RequestContext context)
        {
            var responded = false;
            try
            {
                // A null context returns silently because there is nothing to reply through.
                if (context == null)
                    return;

                var driverObserver = mServiceProvider.GetIviDriverAgent();
                // Without the agent, the client gets null data and an explanatory message, and no
                // discovery is started.
                if (driverObserver == null)
                {
                    mLogger.LogDebug("InternalKeysightIviDrivers instance not found");
                    context.Response(null, "InternalKeysightIviDrivers instance not found");
                    return;
                }

                mLogger.LogDebug("Start to discover drivers");
                // The reply goes out before DriverUpdateRequest runs, so the caller does not wait
                // for discovery. The responded flag then stops the catch block from sending a
                // second response if the update throws.
                context.Response(null);
                responded = true;
                driverObserver.DriverUpdateRequest();
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger, "Error requesting driver update.");
                if (!responded)
                    context.Response(null, "Error requesting driver update.");
            }
        }

        private void DoGetDriversAvailableForDownload(RequestContext context)
        {
            try
            {
                if (context == null)
                    return;

                var driverAvailableForDownloadInfo = mServiceProvider.GetService<IDriverDownloadAvailableController>();
                // The model can be null when nothing has been fetched yet, and that null is sent
                // as an ordinary successful response.
                var model = driverAvailableForDownloadInfo.GetDriverDownloadModel();
                context.Response(model);
            }
            catch(Exception ex)
            {
                ex.Handle(mLogger, "Error retrieving driver update information.");
                // Any exception in this handler is answered with null data and the message FAILED.
                context.Response(null, "FAILED");
            }
        }
    }
}
