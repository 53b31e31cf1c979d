/*
 * Registers two named request handlers with the API repository: "Ace-GetHostName" and
 * "Ace-CheckFingerprint". Each handler reads the request metadata and replies through the context
 * with a dictionary. If an exception is thrown, the handler logs it and replies with only an error
 * string.
 */
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using ConnectionExpert.Native;
using System;

namespace ConnectionExpert.Server.Components.LAN
{
    public class LanApiProvider : IApiProvider
    {
        #region Private fields

        private ILogger mLogger;
        private IInstrumentRepository mInstrumentRepository;

        #endregion

        #region Constructors

        public LanApiProvider(IInstrumentRepository instrumentRepository, ILoggerFactory loggerFactory)
        {
            mInstrumentRepository = instrumentRepository;
            mLogger = loggerFactory.CreateLogger<LanApiProvider>();
        }

        #endregion

        public void Register(IApiRepository repository)
        {
            // The handlers are reachable only after Register has run against the repository.
            repository.Register("Ace-GetHostName", DoGetAceHostName);
            repository.Register("Ace-CheckFingerprint", DoCheckFingerprint);
        }

        private void DoGetAceHostName(RequestContext context)
        {
            try
            {
                // A null context returns without sending any response.
                if (context == null)
                {
                    return;
                }

                IMetaDictionary metaData = context.GetMetadata();
                var ip = string.Empty;
                // The HostName reply is an empty string when VisaAddress is missing, no element
                // matches it, or the matching element is not a ModelDeviceTcpip.
                var visaAddress = metaData.GetString("VisaAddress");
                if (!string.IsNullOrEmpty(visaAddress))
                {
                    ModelElement model = mInstrumentRepository.FindByVisaName(visaAddress);
                    if (model != null && model is ModelDeviceTcpip)
                    {
                        ip = model.As<ModelDeviceTcpip>().HostName;
                    }
                }

                var response = new MetaDictionary
                {
                    { "HostName", ip }
                };

                context.Response(response, null);
            }
            catch (Exception ex)
            {
                var message = string.Format("Error getting Keysight488Options. Message is\n{0}", ex.Message);
                ex.Handle(mLogger, message);
                // On failure the reply carries null data and an error text instead of a
                // dictionary.
                context.Response(null, "Unable to get HostName");
            }
        }

        private void DoCheckFingerprint(RequestContext context)
        {
            try
            {
                if (context == null)
                {
                    return;
                }

                IMetaDictionary metaData = context.GetMetadata();
                string fingerprint = metaData.GetString("Fingerprint");
                // A return code of 0 is reported as valid; any other value is reported as false.
                int result = SicWrapper.CheckFingerprint(fingerprint);

                var response = new MetaDictionary
                {
                    { "IsValidFinerprint", result == 0 }
                };

                context.Response(response, null);
            }
            catch (Exception ex)
            {
                var message = string.Format("Error checking fingerprint. Message is\n{0}", ex.Message);
                ex.Handle(mLogger, message);
                context.Response(null, "Unable to check fingerprint");
            }
        }
    }
}
