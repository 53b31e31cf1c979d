/*
 * Converts between the protocol's ArgMap/ArgList trees and the framework's metadata
 * dictionary/list trees, recursing so that nested maps and lists at any depth are rebuilt as the
 * target kind, while other values are carried over by reference. ToArgMap and the ConvertTo
 * methods build ArgMap form, ToMetadata and ToMetaList go the other way, and GetMetadata applies
 * ToMetadata to a request context's raw map.
 */
using System;
using ConnectionExpert.Framework;
using Keysight.CommunicationsFabric.Protocol;
using Connectivity.Common;

namespace ConnectionExpert.Framework.Internal
{
    public static partial class ObjectExtensions
    {
        public static ArgMap ToArgMap(this string json)
        {
            // A null or empty string gives an empty map rather than a decode error; any other text
            // goes to the protocol's Json decoder.
            if (string.IsNullOrEmpty(json))
            {
                return new ArgMap();
            }
            return new ArgMap(Keysight.CommunicationsFabric.Protocol.Json.DecodeToMap(json));
        }

        public static ArgMap ConvertToArgmap(this CommunicationDataBody body)
        {
            // A missing body and a body with no data both give an empty map, so callers get a map
            // in either case.
            if (body == null || body.Data == null)
            {
                return new ArgMap();
            }

            if (body.Data is IMetaDictionary)
            {
                return ConvertToArgmap(body.Data.As<IMetaDictionary>());
            }
            // Data that is not metadata goes to the object overload of ToArgMap, which receives
            // the whole body rather than body.Data.
            return ToArgMap((object)body);
        }

        public static ArgMap ConvertToArgmap(this IMetaDictionary metaDictionary)
        {
            if (metaDictionary == null)
            {
                // Null is rejected here, whereas the body overload turns missing data into an
                // empty map.
                throw new ArgumentNullException(nameof(metaDictionary));
            }

            ArgMap argmap = new ArgMap();
            // Keys are kept as they are and nested containers are converted recursively, so
            // {a:{b:[1,{c:2}]}} becomes an ArgMap whose a is an ArgMap whose b is an ArgList
            // holding 1 and an ArgMap.
            foreach (var item in metaDictionary)
            {
                if(item.Value is IMetaDictionary)
                {
                    argmap[item.Key] = ConvertToArgmap(item.Value.As<IMetaDictionary>());
                }
                else if(item.Value is IMetaList)
                {
                    argmap[item.Key] = ConvertToArgList(item.Value.As<IMetaList>());
                }
                else
                {
                    argmap[item.Key] = item.Value;
                }
            }
            return argmap;
        }

        public static ArgList ConvertToArgList(this IMetaList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            ArgList argList = new ArgList();
            // Items are added in the order the list enumerates them, so element order is kept.
            foreach (var item in list)
            {
                if(item is IMetaList)
                {
                    argList.Add(ConvertToArgList(item.As<IMetaList>()));
                }
                else if (item is IMetaDictionary)
                {
                    argList.Add(ConvertToArgmap(item.As<IMetaDictionary>()));
                }
                else
                {
                    argList.Add(item);
                }
            }
            return argList;
        }

        public static IMetaDictionary ToMetadata(this ArgMap argmap)
        {
            if (argmap == null)
            {
                throw new ArgumentNullException(nameof(argmap));
            }

            // This mirrors ConvertToArgmap: the containers are new, but leaf values are the same
            // references as in the map.
            var result = new MetaDictionary();

            foreach(string key in argmap.Keys)
            {
                var resultKey = key;
                var tmp = argmap[key];
                if(tmp is ArgMap)
                {
                    result[resultKey] = ToMetadata(tmp.As<ArgMap>());
                }
                else if(tmp is ArgList)
                {
                    result[resultKey] = ToMetaList(tmp.As<ArgList>());
                }
                else
                {
                    result[resultKey] = argmap[key];
                }

            }

            return result;
        }

        public static IMetaList ToMetaList(this ArgList argList)
        {
            if (argList == null)
            {
                throw new ArgumentNullException(nameof(argList));
            }

            // Each item keeps its position, and nested maps and lists are converted through
            // ToMetadata and this method in turn.
            var result = new MetaList();

            foreach (var argItem in argList)
            {
                if(argItem is ArgMap)
                {
                    result.Add(ToMetadata(argItem.As<ArgMap>()));
                }
                else if (argItem is ArgList)
                {
                    result.Add(ToMetaList(argItem.As<ArgList>()));
                }
                else
                {
                    result.Add(argItem);
                }
            }

            return result;
        }

        public static IMetaDictionary GetMetadata(this RequestContext context)
        {
            IMetaDictionary correlatedStimulus = null;
            // A null context, or a Raw that is not an ArgMap, gives an empty dictionary, so the
            // result is never null.
            if (context != null && context.Raw is ArgMap)
            {
                correlatedStimulus = ToMetadata(context.Raw as ArgMap);
            }
            else
            {
                correlatedStimulus = new MetaDictionary();
            }

            return correlatedStimulus;
        }
    }
}
