/*
 * Offers three instrument and interface queries behind an interface. The constructor builds its
 * own communication client and API service, and each query is forwarded to the matching extension
 * method on that service.
 */
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dorbelio.GartaLin.InstrumentIO.Tracing
{
    public interface IApiServiceClient
    {
        Task<IEnumerable<RawInstrumentModel>> GetInstruments();

        Task<IEnumerable<RawInterfaceModel>> GetInterfaces();

        Task<IEnumerable<RawIOMInstrumentModel>> IOM_GetInstruments();
    }

    public class DefaultApiServiceClient : IApiServiceClient
    {
        private IApiService mApiService;

        public DefaultApiServiceClient()
        {
            try
            {
                var client = new KingFisherCommunicationClient();
                mApiService = new DefaultApiService(client);
            }
            catch(Exception e)
            {
                // Setup errors are written to the console and rethrown, so construction still
                // fails.
                System.Console.WriteLine(e.ToString());
                throw;
            }
        }

        public Task<IEnumerable<RawInstrumentModel>> GetInstruments()
        {
            try
            {
                // The async method puts its exceptions into the returned task, so this catch sees
                // only those raised before a task exists; in that case the caller gets null
                // instead of a task.
                return mApiService.GetInstrumentsAsync();
            }
            catch(Exception e)
            {
                System.Console.WriteLine(e.ToString());
                return null;
            }
        }

        public Task<IEnumerable<RawInterfaceModel>> GetInterfaces()
        {
            // Unlike GetInstruments, failures here reach the caller without being logged.
            return mApiService.GetInterfacesAsync();
        }

        public Task<IEnumerable<RawIOMInstrumentModel>> IOM_GetInstruments()
        {
            return mApiService.IOM_GetInstrumentsAsync();
        }
    }
}
