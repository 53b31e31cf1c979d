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
            string errorMessage = null;

                await apiService.CallAsync("ACE-DoGetInstruments", null, body =>
                 {
                     var snapshot = GetSnapshot(body);
                     var tmp = snapshot.Instruments;
                     instrumentList.AddRange(tmp);
                 }, error =>
                 {
                     errorMessage = Convert.ToString(error?.Raw);
                 }, 30000);

            if (errorMessage != null)
            {
                throw new InvalidOperationException("Instrument query failed: " + errorMessage);
            }

            return instrumentList;
        }

        public static async Task<IEnumerable<ConnectionExpert.DataContracts.RawInterfaceModel>> GetInterfacesAsync(this IApiService apiService)
        {
            if (apiService == null)
            {
                throw new ArgumentNullException(nameof(apiService));
            }
            List<ConnectionExpert.DataContracts.RawInterfaceModel> interfaceList = new List<ConnectionExpert.DataContracts.RawInterfaceModel>();
            string errorMessage = null;

            await apiService.CallAsync("Ace-GetUsedInterfaceThumbs", null, body =>
            {
                interfaceList.AddRange(body.GetPropertyValue<MetaList>("InterfaceThumbs").ConvertTo<IEnumerable<ConnectionExpert.DataContracts.RawInterfaceModel>>());
            }, error =>
            {
                errorMessage = Convert.ToString(error?.Raw);
            });

            if (errorMessage != null)
            {
                throw new InvalidOperationException("Interface query failed: " + errorMessage);
            }

            return interfaceList;
        }

        public static async Task<IEnumerable<RawIOMInstrumentModel>> IOM_GetInstrumentsAsync(this IApiService apiService)
        {
            List<RawIOMInstrumentModel> instrumentList = new List<RawIOMInstrumentModel>();
            string errorMessage = null;
            await apiService.CallAsync("IOM-GetInstruments", null, body =>
            {
                var snapshot = GetIOMInstrumentsSnapshot(body);
                var tmp = snapshot.Instruments;
                instrumentList.AddRange(tmp);
            }, error =>
            {
                errorMessage = Convert.ToString(error?.Raw);
            });

            if (errorMessage != null)
            {
                throw new InvalidOperationException("IOM instrument query failed: " + errorMessage);
            }

            return instrumentList;
        }
    }
}
