/*
 * Exposes the VISA conflict settings and the 32-bit VISA status as three named request handlers on
 * the server's API repository. Each handler takes a RequestContext and does its work inside a try
 * block. It answers either with a MetaDictionary or with null plus an error text, and logs any
 * exception through the shared logger. The two settings handlers resolve
 * VisaConflictManagerRepresentation from the service provider on every call and hand the reading
 * and saving to it, so this class keeps no settings state of its own.
 */
using System;
using System.Diagnostics;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.VisaConflict
{
    public sealed class ConflictManagerAPIs : IApiProvider
    {
        private readonly ILogger mLogger;
        private readonly IServiceProvider mServiceProvider;

        public ConflictManagerAPIs(IServiceProvider serviceProvider, ILoggerFactory loggerFactory)
        {
            mServiceProvider = serviceProvider;
            // The logger is created under the VisaConflictComponent category, so messages from
            // these handlers are grouped under the component rather than under this class.
            mLogger = loggerFactory.CreateLogger<VisaConflictComponent>();
        }

        public void Register(IApiRepository repository)
        {
            // A client must send exactly these request strings to reach the handlers below.
            repository.Register("Ace-GetVisa64BitGeneralSettings", DoGetVisaConflictManagerSettings);
            repository.Register("Ace-UpdateVisa64BitGeneralSettings", DoUpdateVisaConflictManagerSettings);
            repository.Register("Ace-GetDorbelio32BitVisaStatus", DoGetDorbelio32BitVisaStatus);
        }

        private void DoGetDorbelio32BitVisaStatus(RequestContext context)
        {
            try
            {
                if (context == null) return;

                var status = Dorbelio32BitVisa.Status;
                // The reply has one key whose value is the enum name, so the client receives
                // "Missing", "Primary" or "Secondary".
                var containerMetaDictionary = new MetaDictionary {{"DorbelioVisa32BitStatus", status.ToString()}};
                context.Response(containerMetaDictionary);
            }
            catch (Exception ex)
            {
                string msg = $"Unable to Dorbelio32BitVisa status. Message is\n{ex.Message}";
                ex.Handle(mLogger, msg);
                context.Response(null, "Unable to get status of 32-bit VISA");
            }
        }

        private void DoGetVisaConflictManagerSettings(RequestContext context)
        {
            // Timing covers the whole request, including the error path, and is logged once after
            // the try block.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                // Returning here leaves the method entirely, so a null context produces neither a
                // response nor the timing log.
                if (context == null) return;

                var representation = mServiceProvider.GetService<VisaConflictManagerRepresentation>();
                var visaConflictMgrData = representation.GetVisaConflictArgMap();

                // GetVisaConflictArgMap adds exactly five keys when it has data and returns an
                // empty map otherwise, so a count of five separates a full result from an empty
                // one.
                if (visaConflictMgrData.Count == 5) // There are 5 Args in the Dictionary
                {
                    context.Response(visaConflictMgrData);
                }
                else
                {
                    var msg = "VisaConflictMgrData is null.  Unable to get VISA conflict manager data";
                    context.Response(null, msg);
                }
            }
            catch (Exception ex)
            {
                var msg = $"Error getting VisaConflictManagerSettings. Message is\n{ex.Message}";
                ex.Handle(mLogger, msg);
                context.Response(null, "An exception occured when attempting to get VISA conflict manager data");
            }

            sw.Stop();
            var elapsedTime = sw.ElapsedMilliseconds;
            mLogger.LogInformation($"Getting Conflict Manager data took {elapsedTime} milliseconds");
        }

        private void DoUpdateVisaConflictManagerSettings(RequestContext context)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                if (context == null) return;

                var argMap = context.GetData<MetaDictionary>();

                var representation = mServiceProvider.GetService<VisaConflictManagerRepresentation>();
                // The update returns false without saving when the interface records, either
                // installed map or the PreferredVisaC name are empty.
                if (representation.UpdateVisaConflictManagerRepresentation(argMap))
                {
                    // The map is read back after saving, so the reply shows what the data layer
                    // now holds rather than echoing the request.
                    var updatedVisaArgMap = representation.GetVisaConflictArgMap();
                    context.Response(updatedVisaArgMap);
                }
                else
                {
                    var msg = "VisaConflictMgrData is null.  Unable to update VISA conflict manager data";
                    context.Response(null, msg);
                }
            }
            catch (Exception ex)
            {
                string msg = $"Error updating VisaConflictManagerSettings. Message is\n{ex.Message}";
                ex.Handle(mLogger, msg);
                context.Response(null, "Unable to update VisaConflictManagerSettings");
            }

            sw.Stop();
            var elapsedTime = sw.ElapsedMilliseconds;
            mLogger.LogInformation($"Getting Conflict Manager data took {elapsedTime} milliseconds");
        }

    }
}
