/*
 * The client's access to the server API: a named call with parameters, answered through a success
 * or an error callback; plus the calls of the manual add/edit/verify dialogs and the polling of a
 * long-running operation session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Newtonsoft.Json.Linq;

namespace ConnectionExpert.Client.Framework
{
    public interface IApiService
    {
        void Call(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
            int timeout = 5000, IDictionary<string, string> additional = null);

        Task CallAsync(string apiName, object parameters, Action<IResponseBody> successCallback, Action<IResponseBody> errorCallback,
            int timeout = 5000, IDictionary<string, string> additional = null);
    }

    /// <summary>The result of a manual verification of a device.</summary>
    public class VerifyResult
    {
        public string VerifyStatus { get; set; }

        public string VerifyDetails { get; set; }

        public string VerifyIdentity { get; set; }
    }

    public static class ApiServiceManualDeviceExtensions
    {
        public static Task<IMetaDictionary> GetManualAddParameters(this IApiService service, string agentName, string deviceName)
        {
            return service.GetDeviceParameters(KnownConstants.AceGetManualAddParameters_Method, agentName, deviceName);
        }

        public static Task<IMetaDictionary> GetManualEditParameters(this IApiService service, string agentName, string deviceName)
        {
            return service.GetDeviceParameters(KnownConstants.AceGetManualEditParameters_Method, agentName, deviceName);
        }

        /// <summary>Asks the server to add or update the device; the answer is the session to wait for.</summary>
        public static async Task<OperationSession> AddOrUpdateManualDevice(this IApiService service, string agentName, string deviceName, object model)
        {
            var parameters = DeviceRequest(service, agentName, deviceName);
            parameters["DeviceParameters"] = ToMetadata(model);
            parameters["AcknowledgmentRequestParameters"] = new AcknowledgementModel
            {
                AckRequestId = Guid.NewGuid().ToString(),
                AckSuccessCode = "AddOrUpdateDeviceOk",
                AckFailureCode = "AddOrUpdateDeviceFailed",
                AckIndeterminateCode = "AddOrUpdateDeviceIndeterminate"
            }.ToModel<MetaDictionary>();

            var session = new OperationSession();
            var error = string.Empty;
            await service.CallAsync(KnownConstants.AceAddOrUpdateDeviceManually_Method, parameters,
                body => session = body.GetModel<OperationSession>() ?? session,
                body => error = body?.Raw?.ToString(), 30000);
            if (!session.IsValid)
            {
                session.Status = error;
                session.IsFinished = true;
            }

            return session;
        }

        public static async Task<VerifyResult> VerifyDeviceManuallyAsync(this IApiService service, string agentName, string deviceName, object model, int timeout = 15000)
        {
            var parameters = DeviceRequest(service, agentName, deviceName);
            parameters["DeviceParameters"] = ToMetadata(model);
            var result = new VerifyResult { VerifyStatus = KnownConstants.DisplayState_Failed };
            await service.CallAsync(KnownConstants.AceVerifyDeviceManually_Method, parameters,
                body =>
                {
                    var metadata = body.GetMetadata();
                    result.VerifyStatus = metadata.GetString("VerifyStatus", KnownConstants.DisplayState_Failed);
                    result.VerifyDetails = metadata.GetString("VerifyDetails", string.Empty);
                    result.VerifyIdentity = metadata.GetString("VerifyIdentity", string.Empty);
                },
                body => result.VerifyDetails = body?.Raw?.ToString(), timeout);
            return result;
        }

        /// <summary>
        /// Polls the session every interval until the server reports it finished, the timeout passes or the
        /// token is cancelled; progress gets each polled state.
        /// </summary>
        public static async Task<OperationSession> WaitSessionFinished(this IApiService service, OperationSession session, Action<OperationSession> progress,
            CancellationToken token = default(CancellationToken), int timeout = 60000, int interval = 500)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            var current = session;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (current != null && current.IsValid && !current.IsFinished && !token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                await Task.Delay(interval);
                OperationSession polled = null;
                await service.CallAsync(KnownConstants.AceGetOperationSession, current,
                    body => polled = body.GetModel<OperationSession>(), body => { }, 5000);
                if (polled == null)
                {
                    break;
                }

                current = polled;
                progress?.Invoke(current);
            }

            return current;
        }

        public static async Task<UsedInterfaceIdModel> GetAllUsedInterfaceIdsAsync(this IApiService service)
        {
            var result = new UsedInterfaceIdModel();
            await service.CallAsync(KnownConstants.AceGetUsedInterfaceIds_Method, null,
                body =>
                {
                    var metadata = body.GetMetadata();
                    result.VisaIds = Strings(metadata.GetMetaList("VisaInterfaceIds"));
                    result.SiclIds = Strings(metadata.GetMetaList("SiclInterfaceIds"));
                },
                body => { });
            return result;
        }

        /// <summary>Waits for every session in turn; progress gets each polled state.</summary>
        public static async Task WaitSessionsFinished(this IApiService service, IEnumerable<OperationSession> sessions, Action<OperationSession> progress,
            CancellationToken token = default(CancellationToken), int interval = 500)
        {
            foreach (var session in (sessions ?? Enumerable.Empty<OperationSession>()).ToList())
            {
                await service.WaitSessionFinished(session, progress, token, 60000, interval);
            }
        }

        public static async Task<IEnumerable<int>> GetUsedLusAsync(this IApiService service)
        {
            var result = new List<int>();
            await service.CallAsync(KnownConstants.AceGetUsedLus_Method, null,
                body =>
                {
                    var list = body.GetMetadata().GetMetaList("LuAssignments");
                    if (list != null)
                    {
                        result.AddRange(list.Select(Convert.ToInt32));
                    }
                },
                body => { });
            return result;
        }

        public static async Task<VisaOptionModel> GetVisOptionsAsync(this IApiService service)
        {
            var result = new VisaOptionModel();
            await service.CallAsync(KnownConstants.AceGetVisaOptions_Method, null,
                body => result = body.GetModel<VisaOptionModel>() ?? result, body => { });
            return result;
        }

        public static async Task<PxiOptionsModel> GetPxiOptionsAsync(this IApiService service)
        {
            var result = new PxiOptionsModel { ActiveResourceManager = string.Empty };
            await service.CallAsync("AceGetRmTmSetting", null,
                body => result.ActiveResourceManager = body.GetMetadata().GetString("PXIActiveResourceManager", string.Empty),
                body => { });
            return result;
        }

        public static async Task<bool> IdentifyChassis(this IApiService service, string chassisId)
        {
            var identified = false;
            await service.CallAsync(KnownConstants.AceDoIdentifyChassis_Method, new MetaDictionary { { "PxiChassisID", chassisId } },
                body => identified = true, body => identified = false, 30000);
            return identified;
        }

        private static async Task<IMetaDictionary> GetDeviceParameters(this IApiService service, string method, string agentName, string deviceName)
        {
            IMetaDictionary result = null;
            var error = string.Empty;
            await service.CallAsync(method, DeviceRequest(service, agentName, deviceName),
                body => result = body.GetMetadata()?.GetMetadata("DeviceParameters"),
                body => error = body?.Raw?.ToString(), 15000);
            if (result == null)
            {
                throw new InvalidOperationException(string.Format("No parameters for {0} of {1}: {2}", deviceName, agentName, error));
            }

            return result;
        }

        private static MetaDictionary DeviceRequest(IApiService service, string agentName, string deviceName)
        {
            if (service == null)
            {
                throw new ArgumentNullException(nameof(service));
            }

            return new MetaDictionary { { "AgentName", agentName }, { "DeviceIdentifier", deviceName } };
        }

        private static object ToMetadata(object model)
        {
            return model as IMetaDictionary ?? FromToken(JToken.FromObject(model));
        }

        /// <summary>A JSON token as the fabric carries it: an object as metadata, an array as a meta list.</summary>
        private static object FromToken(JToken token)
        {
            if (token is JObject)
            {
                var metadata = new MetaDictionary();
                ((JObject)token).Properties().ToList().ForEach(p => metadata[p.Name] = FromToken(p.Value));
                return metadata;
            }

            return token is JArray ? new MetaList(token.Select(FromToken)) : ((JValue)token).Value;
        }

        private static List<string> Strings(IMetaList list)
        {
            return list == null ? new List<string>() : list.Select(x => x?.ToString()).ToList();
        }
    }
}

namespace ConnectionExpert.Client.Framework
{
    public static class MetadataModelExtensions
    {
        /// <summary>Converts the metadata to a model of the given type (through its JSON form).</summary>
        public static T ToModel<T>(this IMetaDictionary metadata)
        {
            return ObjectExtensions.ToModel<T>(metadata);
        }
    }
}
