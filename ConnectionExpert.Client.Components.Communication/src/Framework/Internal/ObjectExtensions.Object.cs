// The rest of ObjectExtensions: ToArgMap(this object), which ConvertToArgmap, KingfisherRequestContext.Response and
// KingfisherCommunicationServer.Publish call; compiled into ConnectionExpert.Client.Components.Communication and, linked, into ConnectionExpert.Server.Components.Communication (each holds its
// own half of the class). A meta dictionary is converted by ConvertToArgmap,
// a data body by its Data (its Properties are not sent); a list as the fabric carries lists, an ArgList under "list";
// any other object goes through JSON.
using System.Collections;
using Keysight.CommunicationsFabric.Protocol;
using Newtonsoft.Json;

namespace ConnectionExpert.Framework.Internal
{
    public static partial class ObjectExtensions
    {
        public static ArgMap ToArgMap(this object data)
        {
            if (data == null)
            {
                return new ArgMap();
            }

            if (data is ArgMap)
            {
                return (ArgMap)data;
            }

            if (data is IMetaDictionary)
            {
                return ((IMetaDictionary)data).ConvertToArgmap();
            }

            if (data is CommunicationDataBody)
            {
                return ((CommunicationDataBody)data).Data.ToArgMap();
            }

            if (data is IEnumerable && !(data is string) && !(data is IDictionary))
            {
                return new ArgMap { { "list", Json.Decode(JsonConvert.SerializeObject(data)) } };
            }

            return (data as string ?? JsonConvert.SerializeObject(data)).ToArgMap();
        }
    }
}
