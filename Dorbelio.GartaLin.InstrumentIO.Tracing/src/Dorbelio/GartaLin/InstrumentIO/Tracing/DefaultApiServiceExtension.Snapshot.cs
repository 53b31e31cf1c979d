// Snapshot readers of DefaultApiServiceExtension: the server's snapshot answers
// (ACE-DoGetInstruments, IOM-GetInstruments) read into their contracts through their JSON form, as ConnectionExpert.Client.Components.Instruments reads them.
using ConnectionExpert.Client.Components.Instruments.Internal;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using Newtonsoft.Json;

namespace Dorbelio.GartaLin.InstrumentIO.Tracing
{
    public static partial class DefaultApiServiceExtension
    {
        private static RawSnapshot GetSnapshot(IResponseBody body)
        {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new DataPackageConverter());
            return JsonConvert.DeserializeObject<RawSnapshot>(body.GetMetadata().ToJson(), settings);
        }

        private static RawIOMInstrumentsSnapshot GetIOMInstrumentsSnapshot(IResponseBody body)
        {
            return JsonConvert.DeserializeObject<RawIOMInstrumentsSnapshot>(body.GetMetadata().ToJson());
        }
    }
}
