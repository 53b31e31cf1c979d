/*
 * Exposes interactive instrument IO as named request handlers. Register binds each API name to a
 * private method that reads a typed request from the RequestContext, looks up the IO proxy for the
 * request's Identity in the shared IIOProxyManager, and lets the proxy fill an OperationResponse.
 * Each handler then answers, even after an exception, which is only logged. The Identity string is
 * the session key that ties calls together. OpenDevice, GetConfiguration and SendReadProcess
 * create one when the request has none and send it back, so a client opens first and then passes
 * that Identity to the command, read, clear and close calls. SendReadProcess runs open,
 * send-and-read and removal in one request.
 */
using System;
using System.Security.Cryptography;

using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.InteractiveIO
{
    /// <summary>
    /// Request for InteractiveIO_DisconnectDevice; only the inherited Identity is read.
    /// </summary>
    public class CloseInteractiveIORequest : RequestBase
    {
        public CloseInteractiveIORequest()
        {
        }
    }

    /// <summary>
    /// Request for InteractiveIO_CloseDevice; only the inherited Identity is read.
    /// </summary>
    public class DisconnectRequest : RequestBase
    {
        public DisconnectRequest()
        {
        }
    }

    /// <summary>
    /// Filled by the proxy's GetIIOConfiguration. DoOpenConnection also uses it to read the current
    /// EOLSequence, so that changing the timeout keeps the line ending.
    /// </summary>
    public class GetIIOConfigurationResponse : OperationResponse
    {
        public int Timeout { get; set; }

        public string EOLSequence { get; set; }

        public GetIIOConfigurationResponse()
        {
        }
    }

    /// <summary>
    /// Timeout replaces the proxy's stored timeout only when it is greater than zero; see
    /// DoOpenConnection.
    /// </summary>
    public class OpenInstrumentRequest : RequestBase
    {
        public string DeviceAddress { get; set; }

        public int Timeout { get; set; }

        public OpenInstrumentRequest()
        {
        }
    }

    /// <summary>
    /// Result starts at -1 and counts as success only when a proxy sets it to zero or more
    /// (IsResultValidate), so a response that no proxy touched reads as a failure.
    /// </summary>
    public class OperationResponse
    {
        /// <summary>
        /// Carries the session key back, so a caller that sent no Identity learns the generated
        /// one.
        /// </summary>
        public string Identity { get; set; }

        public int Result { get; set; } = -1;

        public string Content { get; set; } = string.Empty;

        public string Error { get; set; } = string.Empty;
        public OperationResponse()
        {
        }
    }

    public class ReadResponseRequest : RequestBase
    {
        public ReadResponseRequest()
        {
        }
    }

    /// <summary>
    /// With an empty Identity most handlers skip the proxy and send back the default failed
    /// response. Only OpenDevice, GetIIOConfiguration and SendReadProcess generate a new key
    /// instead.
    /// </summary>
    public class RequestBase
    {
        public string Identity { get; set; } = string.Empty;

        public RequestBase()
        {
        }
    }

    public class SendCommandRequest : RequestBase
    {
        public string Command { get; set; }

        public SendCommandRequest()
        {
        }
    }

    /// <summary>
    /// Carries everything SendReadProcess needs to open, query and close in a single request.
    /// </summary>
    public class OpenSendCommandRequest : SendCommandRequest
    {
        public string DeviceAddress { get; set; }

        public int Timeout { get; set; }

        public OpenSendCommandRequest()
        {
        }
    }

    public class UpdateIIOConfigurationRequest : RequestBase
    {
        /// <summary>
        /// These defaults apply only when a request object is built without setting the values.
        /// </summary>
        public int Timeout { get; set; } = 20000;

        public string EolSequence { get; set; } = "\n";

        public UpdateIIOConfigurationRequest()
        {
        }
    }

    public class InteractiveIOApiProvider : IApiProvider
    {
        public const string InteractiveIOApiProviderKey = "InteractiveIOApiProvider";
        private readonly ILogger mLogger;
        private readonly IConfiguration mConfiguration;
        private readonly IIOProxyManager mIOProxyManager;
        private readonly IIORemoteClientFactory mIORemoteClientFactory;

        public InteractiveIOApiProvider(ILoggerFactory loggerFactory, IConfiguration configuration, IIORemoteClientFactory ioRemoteClientFactory, IIOProxyManager proxyManager)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (ioRemoteClientFactory == null)
            {
                throw new ArgumentNullException(nameof(ioRemoteClientFactory));
            }

            mConfiguration = configuration;
            mLogger = loggerFactory.CreateLogger<InteractiveIOServerComponent>();
            mIORemoteClientFactory = ioRemoteClientFactory;
            mIOProxyManager = proxyManager;
        }

        /// <summary>
        /// Each name maps to one handler. InteractiveIO_DisconnectDevice goes to OnRemoveIoProxy,
        /// which closes, disposes and removes the proxy. InteractiveIO_CloseDevice goes to
        /// CloseDevice, which closes and removes it without disposing.
        /// </summary>
        public void Register(IApiRepository repository)
        {
            mLogger.LogInformation("InteractiveIO apis are registered");

            repository.Register("InteractiveIO_DisconnectDevice", OnRemoveIoProxy);
            repository.Register("InteractiveIO_OpenDevice", OpenDevice);
            repository.Register("InteractiveIO_CloseDevice", CloseDevice);
            repository.Register("InteractiveIO_SendCommand", SendCommand);
            repository.Register("InteractiveIO_ReadResponse", ReadResponse);
            repository.Register("InteractiveIO_SendAndRead", SendAndRead);
            repository.Register("InteractiveIO_DeviceClear", DeviceClear);
            repository.Register("InteractiveIO_ReadStb", ReadStb);
            repository.Register("InteractiveIO_QuerySystemError", QuerySystemError);
            repository.Register("InteractiveIO_GetConfiguration", GetIIOConfiguration);
            repository.Register("InteractiveIO_SaveConfiguration", SaveIIOConfiguration);
            repository.Register("InteractiveIO_StopCurrentIO", StopCurrentIO);
            repository.Register("InteractiveIO_SendReadProcess", SendReadProcess);
        }

        /// <summary>
        /// Hashes the 16 bytes of a fresh GUID with MD5 and formats the 16-byte digest with
        /// BitConverter as hyphen-separated uppercase hex pairs. That gives 16 pairs plus 15
        /// hyphens, a 47-character string. This class uses it as a session Identity.
        /// </summary>
        public static string GenerateNewHashToken()
        {
            Guid newId = Guid.NewGuid();
            var md5Provider = MD5.Create();
            var secondStepHash = md5Provider.ComputeHash(newId.ToByteArray());
            return BitConverter.ToString(secondStepHash);
        }

        #region process for connection

        private void OnRemoveIoProxy(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<CloseInteractiveIORequest>();
                string identity = request != null ? request.Identity : string.Empty;

                // The Contains check means an unknown Identity does nothing, and the reply keeps
                // Result -1.
                if (!string.IsNullOrEmpty(identity) && mIOProxyManager.Contains(identity))
                {
                    DoRemoveProxy(response, identity);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void OpenDevice(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<OpenInstrumentRequest>();
                if (request != null)
                {
                    // A key is generated when the request has none. DoOpenConnection writes it
                    // into response.Identity so the caller can reuse it.
                    string identity = string.IsNullOrEmpty(request.Identity) ? GenerateNewHashToken() : request.Identity;
                    DoOpenConnection(response, identity, request.DeviceAddress, request.Timeout);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void CloseDevice(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<DisconnectRequest>();
                string identity = request != null ? request.Identity : string.Empty;
                if (!string.IsNullOrEmpty(identity))
                {
                    // Closes the connection and drops the proxy from the manager; unlike
                    // DoRemoveProxy, it does not dispose the proxy.
                    DoCloseConnection(response, identity);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }
        #endregion

        #region Common process

        private void SendCommand(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<SendCommandRequest>();
                // A missing Command is rejected here, while SendAndRead passes the command on
                // without that check.
                if (request != null && !string.IsNullOrEmpty(request.Identity) && !string.IsNullOrEmpty(request.Command))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    // GetIOProxy can return null (DoOpenConnection tests for it). In that case the
                    // response keeps its default Result of -1.
                    proxy?.SendCommandToInstrument(request.Command, response);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void ReadResponse(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<ReadResponseRequest>();

                if (request != null && !string.IsNullOrEmpty(request.Identity))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    // Reads from the session of this Identity; it pairs with an earlier
                    // InteractiveIO_SendCommand on the same key.
                    proxy?.ReadResponseFromInstrument(response);
                }

            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        #endregion

        #region built-in action

        private void SendAndRead(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<SendCommandRequest>();
                string identity = request != null ? request.Identity : string.Empty;

                if (!string.IsNullOrEmpty(identity))
                {
                    // DoSendAndRead sets response.Identity even when no proxy exists for the key.
                    DoSendAndRead(response, identity, request.Command);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void DeviceClear(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                // Only Identity is needed, so the base request type is read. ReadStb,
                // QuerySystemError and StopCurrentIO do the same.
                var request = context.GetData<RequestBase>();

                if (request != null && !string.IsNullOrEmpty(request.Identity))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    proxy?.DeviceClear(response);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }


        private void ReadStb(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<RequestBase>();

                if (request != null && !string.IsNullOrEmpty(request.Identity))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    proxy?.ReadStb(response);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void QuerySystemError(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<RequestBase>();

                if (request != null && !string.IsNullOrEmpty(request.Identity))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    proxy?.QuerySystemError(response);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void StopCurrentIO(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<RequestBase>();

                if (request != null && !string.IsNullOrEmpty(request.Identity))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    proxy?.CancelIO(response);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        #endregion

        private void GetIIOConfiguration(RequestContext context)
        {
            var response = new GetIIOConfigurationResponse();

            try
            {
                var request = context.GetData<RequestBase>();

                if (request != null)
                {
                    // Unlike the other handlers that read the base request, a missing Identity
                    // gets a fresh key here. The key is written into the response after the proxy
                    // fills it, so the caller receives it either way.
                    string identity = string.IsNullOrEmpty(request.Identity) ? GenerateNewHashToken() : request.Identity;
                    var proxy = mIOProxyManager.GetIOProxy(identity);
                    proxy?.GetIIOConfiguration(response);

                    response.Identity = identity;
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void SaveIIOConfiguration(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<UpdateIIOConfigurationRequest>();

                if (request != null && !string.IsNullOrEmpty(request.Identity))
                {
                    var proxy = mIOProxyManager.GetIOProxy(request.Identity);
                    // Timeout and EolSequence come from the request, with 20000 and "\n" when the
                    // request object left them unset.
                    proxy?.UpdateIIOConfiguration(request.Timeout, request.EolSequence, response);
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void GetBuiltInCommands(RequestContext context)
        {
        }

        /// <summary>
        /// One-shot query: open a session under the given or a new Identity, send the command and
        /// read, then close, dispose and remove the proxy. The reply depends on which step failed.
        /// If the open fails, the caller gets the open result. Otherwise the disconnect result wins
        /// if it failed, else the send-and-read result. Example: open gives Result 0 and send gives
        /// 0 with Content, but disconnect gives -1, so the caller sees -1 and the disconnect's
        /// Error instead of the read content.
        /// </summary>
        private void SendReadProcess(RequestContext context)
        {
            var response = new OperationResponse();

            try
            {
                var request = context.GetData<OpenSendCommandRequest>();

                if (request != null)
                {
                    string identity = string.IsNullOrEmpty(request.Identity) ? GenerateNewHashToken() : request.Identity;

                    var openResult = new OperationResponse();
                    DoOpenConnection(openResult, identity, request.DeviceAddress, request.Timeout);
                    if (IsResultValidate(openResult))
                    {
                        var sendResult = new OperationResponse();
                        // The send-and-read result is not checked. After a successful open,
                        // removal follows whatever the read returned, unless the read throws.
                        DoSendAndRead(sendResult, identity, request.Command);

                        var disconnResult = new OperationResponse();
                        DoRemoveProxy(disconnResult, identity);

                        if (IsResultValidate(disconnResult))
                        {
                            CopyResponse(response, sendResult);
                        }
                        else
                        {
                            CopyResponse(response, disconnResult);
                        }
                    }
                    else 
                    { 
                        // If GetIOProxy returned null, openResult still has Result -1, so the
                        // caller gets that failure with the Identity set.
                        CopyResponse(response, openResult);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Handle(mLogger);
            }

            context.Response(response);
        }

        private void DoOpenConnection(OperationResponse optResponse, string identity, string resourceName, int timeout)
        {
            var proxy = mIOProxyManager.GetIOProxy(identity);

            // Identity is set before the null check, so the caller gets the key back even when no
            // proxy is found.
            optResponse.Identity = identity;

            if (proxy == null)
            {
                return;
            }

            // The requested timeout becomes the proxy's stored timeout, which the open applies to
            // the session; without one the stored timeout stays. The 0 below is the VISA access mode.
            if (timeout > 0)
            {
                var configuration = new GetIIOConfigurationResponse();
                proxy.GetIIOConfiguration(configuration);
                // The current EOLSequence is read back first so that only the timeout changes. The
                // update's own response is discarded, so a failed update does not fail the open.
                proxy.UpdateIIOConfiguration(timeout, configuration.EOLSequence, new OperationResponse());
            }

            proxy.OpenConnection(resourceName, 0, optResponse);
        }

        private void DoSendAndRead(OperationResponse optResponse, string identity, string command)
        {
            var proxy = mIOProxyManager.GetIOProxy(identity);
            proxy?.SendCommandAndReadResponse(command, optResponse);

            optResponse.Identity = identity;
        }

        private void DoCloseConnection(OperationResponse optResponse, string identity)
        {
            var proxy = mIOProxyManager.GetIOProxy(identity);
            proxy?.CloseConnection(optResponse);

            optResponse.Identity = identity;
            RemoveProxyFromManager(identity);
        }

        private void DoRemoveProxy(OperationResponse disconnectResponse, string identity)
        {
            var proxy = mIOProxyManager.GetIOProxy(identity);
            // The close runs first, so its outcome lands in disconnectResponse; Dispose and
            // removal add nothing to it.
            proxy?.CloseConnection(disconnectResponse);

            if (proxy != null)
            {
                proxy.Dispose();
            }

            RemoveProxyFromManager(identity);

            disconnectResponse.Identity = identity;
        }

        private void RemoveProxyFromManager(string identity)
        {
            mIOProxyManager.RemoveIOProxy(identity);
        }

        private bool IsResultValidate(OperationResponse response)
        {
            if (response == null)
            {
                return false;
            }

            // Zero and positive results count as success; negative ones, including the default -1,
            // count as failure.
            return response.Result >= 0;
        }

        private static void CopyResponse(OperationResponse target, OperationResponse source)
        {
            // All four fields are copied, so the reply matches the chosen step's result, including
            // its Identity.
            target.Result = source.Result;
            target.Identity = source.Identity;
            target.Content = source.Content;
            target.Error = source.Error;
        }
    }
}
