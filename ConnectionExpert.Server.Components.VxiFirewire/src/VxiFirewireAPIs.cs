/*
 * Exposes the chassis locate operation as a server request named "Ace-LocateVxiFirewireChassis".
 * The handler reads the SICL address from the request's dictionary and passes it, with the
 * discovery engine's cancellation token, to the IVxiFirewireBusiness service. It answers with no
 * error on success and with "FAILED" otherwise.
 */
using System;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Components;
using System.Threading;
using ConnectionExpert.Server.Framework.IO;
using ConnectionExpert.Framework;
using Connectivity.Common;

#pragma warning disable 1591

namespace ConnectionExpert.Server.Components.VxiFirewire
{
    public sealed class VxiFirewireAPIs : IApiProvider
    {
        private readonly ILogger mLogger;
        private readonly IServiceProvider mServiceProvider;
        private readonly IInstrumentDiscoveryEngine mEngine;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceProvider">An IServiceProvider instance.</param>
        /// <param name="engine">An IInstrumentDiscoveryEngine instance</param>
        /// <param name="loggerFactory">An ILoggerFactory instance.</param>
        public VxiFirewireAPIs(IServiceProvider serviceProvider, IInstrumentDiscoveryEngine engine, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            mEngine = engine;
            // The logger is created under the server component's type as its category.
            mLogger = loggerFactory.CreateLogger<VxiFirewireServerComponent>();
        }

        #region API Calls

        /// <summary>
        /// Locate a specific chassis to the interface.
        /// </summary>
        /// <param name="context">Service request context</param>
        private void DoLocateVxiFirewireChassis(RequestContext context)
        {
            try
            {
                // A null context gets no response at all, since there is nothing to answer.
                if (context == null)
                {
                    return;
                }

                var parameters = context.GetData<MetaDictionary>();
                var siclAddress = parameters.GetString("SiclAddress");

                var businessCode = mServiceProvider.GetService<IVxiFirewireBusiness>();
                // True here only means the locate was started; the business call returns before
                // the chassis has been signalled.
                var result = businessCode.LocateChassis(siclAddress, mEngine.CancellationToken.Token);
                
                // Success answers with two nulls, and failure puts "FAILED" in the second
                // argument.
                context.Response(null, result ? null : "FAILED");

            }
            catch (Exception ex)
            {
                // Any exception is logged through Handle and is still answered, with "FAILED".
                var message = String.Format("Error performing a locate on a Vxi-Firewire chassis. Message is\n{0}", ex.Message);
                ex.Handle(mLogger, message);
                context.Response(null, "FAILED");
            }
        }

        #endregion

        #region IApiProvider Members

        /// <summary>
        /// Register to our service requests
        /// </summary>
        /// <param name="repository">An instance of IApiRepository.</param>
        public void Register(IApiRepository repository)
        {
            // Binds the handler to its request name in the given repository.
            repository.Register("Ace-LocateVxiFirewireChassis", DoLocateVxiFirewireChassis);
        }

        #endregion

    }
}
