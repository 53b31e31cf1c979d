/*
 * Exposes two request handlers that read and update ZED options through an IZEDOptions service
 * fetched from the service provider on every request. Both handlers skip a null context. On any
 * exception they log through Handle and reply with an error string instead of data. The update
 * handler answers with freshly read options only when the update reports success.
 */
using System;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.LAN
{

    /// <summary>
    /// API provider for ZED LAN Communications options
    /// </summary>
    public class ZEDApiProvider : IApiProvider
    {
        private ILogger mLogger;
        private IServiceProvider mServiceProvider;

        /// <summary>
        /// A null loggerFactory throws here because CreateLogger is called on it; serviceProvider
        /// is not used until a request arrives.
        /// </summary>
        public ZEDApiProvider(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mLogger = loggerFactory.CreateLogger<ZEDApiProvider>();
        }

        /// <summary>
        /// Register ZEDOptions related render dispatches
        /// </summary>
        public void Register(IApiRepository repository)
        {
            // Each string name is bound to its handler in the repository, so renaming one changes
            // the key it is stored under.
            repository.Register("Ace-GetZEDOptions", DoGetZEDOptions);
            repository.Register("Ace-UpdateZEDOptions", DoUpdateZEDOptions);
        }

        private void DoGetZEDOptions(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    // Returning early avoids a reply with nothing to send it through; the catch
                    // block would also call Response on the null context.
                    return;
                }
                var options = mServiceProvider.GetService<IZEDOptions>().GetZEDOptions();
                context.Response(options, null);
            }
            catch (Exception ex)
            {
                var msg = string.Format("Error getting ZEDOptions. Message is\n{0}", ex.Message);
                ex.Handle(mLogger, msg);
                // The caller gets only this fixed text; the exception message goes to Handle with
                // the logger.
                context.Response(null, "Unable to get ZEDOptions");
            }
        }

        private void DoUpdateZEDOptions(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                var options = context.GetData<ZEDOptionsModel>();
                var zed = mServiceProvider.GetService<IZEDOptions>();
                // A false result sends only an error string, and the options are not read back.
                if (!zed.UpdateZEDOptions(options))
                {
                    context.Response(null, "Unable to update ZEDOptions");
                }
                else
                {
                    // Options are read back after success, so the reply is what GetZEDOptions
                    // reports rather than the submitted model.
                    var updatedOptions = zed.GetZEDOptions();
                    context.Response(updatedOptions, null);
                }
            }
            catch (Exception ex)
            {
                var msg = string.Format("Error updating ZEDOptions. Message is\n{0}", ex.Message);
                ex.Handle(mLogger, msg);
                context.Response(null, "Unable to update ZEDOptions");
            }
        }
    }
}
