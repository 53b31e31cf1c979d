/*
 * Adds typed query methods to an API service. Each one sends a named route with no parameters
 * through a shared helper, adds the models read from the success body to a list, and returns that
 * list once the call's task completes. The helper stores any error body and turns it into an
 * exception after the await, so a failed query comes back as an error rather than as an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;

namespace Dorbelio.GartaLin.InstrumentIO.Tracing
{
    public static partial class DefaultApiServiceExtension
    {
        public static async Task<IEnumerable<ConnectionExpert.DataContracts.RawInstrumentModel>> GetInstrumentsAsync(this IApiService apiService)
        {
            List<ConnectionExpert.DataContracts.RawInstrumentModel> instrumentList = new List<ConnectionExpert.DataContracts.RawInstrumentModel>();

                // Instruments use a 30000 timeout instead of the helper's 5000 default; the
                // success handler fills instrumentList, which is read only after the await.
                await CallOrThrowAsync(apiService, "ACE-DoGetInstruments", body =>
                 {
                     var snapshot = GetSnapshot(body);
                     instrumentList.AddRange(snapshot.Instruments);
                 }, "Instrument", 30000);

            return instrumentList;
        }

        public static async Task<IEnumerable<ConnectionExpert.DataContracts.RawInterfaceModel>> GetInterfacesAsync(this IApiService apiService)
        {
            // Only this query checks for a null service before calling; the others fail inside the
            // helper when it first uses the service.
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }
            List<ConnectionExpert.DataContracts.RawInterfaceModel> interfaceList = new List<ConnectionExpert.DataContracts.RawInterfaceModel>();

            await CallOrThrowAsync(apiService, "Ace-GetUsedInterfaceThumbs", body =>
            {
                // The InterfaceThumbs property is read as a MetaList and converted to interface
                // models before they are added to the list.
                interfaceList.AddRange(body.GetPropertyValue<MetaList>("InterfaceThumbs").ConvertTo<IEnumerable<ConnectionExpert.DataContracts.RawInterfaceModel>>());
            }, "Interface");

            return interfaceList;
        }

        public static async Task<IEnumerable<RawIOMInstrumentModel>> IOM_GetInstrumentsAsync(this IApiService apiService)
        {
            List<RawIOMInstrumentModel> instrumentList = new List<RawIOMInstrumentModel>();
            await CallOrThrowAsync(apiService, "IOM-GetInstruments", body =>
            {
                var snapshot = GetIOMInstrumentsSnapshot(body);
                instrumentList.AddRange(snapshot.Instruments);
            }, "IOM instrument");

            return instrumentList;
        }

        /// <summary>
        /// Calls the route and throws when it answers with an error, so a failed query is not taken for an empty list.
        /// </summary>
        private static async Task CallOrThrowAsync(IApiService apiService, string apiName, Action<IResponseBody> onSuccess, string query, int timeout = 5000)
        {
            string errorMessage = null;
            // The error callback only stores the message; the throw happens after the await,
            // outside the callback, so the exception is carried by this method's task.
            await apiService.CallAsync(apiName, null, onSuccess, error =>
            {
                // Convert.ToString turns a null error body into an empty string, not null, so the
                // query still counts as failed.
                errorMessage = Convert.ToString(error?.Raw);
            }, timeout);

            if (errorMessage != null)
            {
                // For example, an Interface error whose Raw is "timeout" throws "Interface query
                // failed: timeout".
                throw new InvalidOperationException(query + " query failed: " + errorMessage);
            }
        }
    }
}
