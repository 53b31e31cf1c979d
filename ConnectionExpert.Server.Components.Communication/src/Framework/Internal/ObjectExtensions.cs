/*
 * Translates request and response data among three shapes: JSON text, the protocol's ArgMap and
 * ArgList containers, and the MetaDictionary and MetaList metadata containers. Conversion in each
 * direction is recursive, because the dictionary converter and the list converter call each other,
 * so nested maps and lists are rebuilt at every depth while any other value is stored unchanged.
 * Null or empty input to ToArgMap, to the body converter or to GetMetadata gives an empty map. The
 * four container converters instead throw ArgumentNullException on null.
 */
using Connectivity.Common;
using Keysight.CommunicationsFabric.Protocol;
using System;
using System.Linq;

namespace ConnectionExpert.Framework.Internal
{
    /// <summary>
    /// Extends object methods.
    /// </summary>
    public static partial class ObjectExtensions
    {
        /// <summary>
        /// Constructs the  <see cref="ArgMap"/> from json.
        /// </summary>
        /// <param name="json">The json.</param>
        /// <returns>The <see cref="ArgMap" /> instance.</returns>
        public static ArgMap ToArgMap(this string json)
        {
            // Null or empty text yields an empty map without calling the JSON decoder.
            if(string.IsNullOrEmpty(json))
            {
                return new ArgMap();
            }

            var map = Json.DecodeToMap(json);
            return new ArgMap(map);
        }

        /// <summary>
        /// Converts to argmap.
        /// </summary>
        /// <param name="body">The body.</param>
        public static ArgMap ConvertToArgmap(this CommunicationDataBody body)
        {
            // A missing body or a missing payload is treated as having no arguments rather than as
            // an error.
            if (body == null || body.Data == null)
            {
                return new ArgMap();
            }
            // A metadata payload takes the recursive conversion below. Any other payload type is
            // passed to the ToArgMap overload for the body.
            if (body.Data is IMetaDictionary)
            {
                return (body.Data as IMetaDictionary).ConvertToArgmap();
            }

            return body.ToArgMap();
        }

        /// <summary>
        /// Converts the meta dictionary to argmap.
        /// </summary>
        /// <param name="metaDictionary">The meta dictionary.</param>
        public static ArgMap ConvertToArgmap(this IMetaDictionary metaDictionary)
        {
            if (metaDictionary == null)
            {
                throw new ArgumentNullException("metaDictionary");
            }

            var args = new ArgMap();
            // Each entry is copied under the same key. Nested dictionaries and lists are converted
            // first, so the result holds no metadata containers at any depth.
            foreach (var entry in metaDictionary)
            {
                if (entry.Value is IMetaDictionary)
                {
                    args[entry.Key] = (entry.Value as IMetaDictionary).ConvertToArgmap();
                }
                else if (entry.Value is IMetaList)
                {
                    args[entry.Key] = (entry.Value as IMetaList).ConvertToArgList();
                }
                else
                {
                    // Values that are neither dictionaries nor lists are stored unchanged under
                    // their key.
                    args[entry.Key] = entry.Value;
                }
            }

            return args;
        }

        /// <summary>
        /// Convert <see cref="IMetaList"/> to <see cref="ArgList"/>.
        /// </summary>
        /// <param name="list">The list</param>
        /// <returns>The <see cref="ArgList"/> instance.</returns>
        public static ArgList ConvertToArgList(this IMetaList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            var args = new ArgList();
            // Item order is kept because each converted item is appended in enumeration order.
            foreach (var item in list)
            {
                if (item is IMetaList)
                {
                    args.Add((item as IMetaList).ConvertToArgList());
                }
                else if (item is IMetaDictionary)
                {
                    args.Add((item as IMetaDictionary).ConvertToArgmap());
                }
                else
                {
                    args.Add(item);
                }
            }

            return args;
        }

        /// <summary>
        /// Convert <see cref="ArgMap"/> to <see cref="MetaDictionary"/>.
        /// </summary>
        /// <param name="argmap">The argmap.</param>
        /// <returns>The <see cref="MetaDictionary"/> instance.</returns>
        public static IMetaDictionary ToMetadata(this ArgMap argmap)
        {
            if (argmap == null)
            {
                throw new ArgumentNullException("argmap");
            }

            var data = new MetaDictionary();
            // Example: {a: [1, {b: 2}]} becomes a MetaDictionary whose a is a MetaList. ToMetaList
            // adds 1 unchanged to that list, and a nested ToMetadata call turns {b: 2} into a
            // MetaDictionary with b = 2.
            foreach (var key in argmap.Keys)
            {
                var k = key;
                var arg = argmap[key];
                if (arg is ArgMap)
                {
                    data[k] = (arg as ArgMap).ToMetadata();
                }
                else if(arg is ArgList)
                {
                    data[k] = (arg as ArgList).ToMetaList();
                }
                else
                {
                    data[k] = argmap[key];
                }
            }

            return data;
        }

        /// <summary>
        /// Convert <see cref="ArgList"/> to <see cref="MetaList"/>.
        /// </summary>
        /// <param name="argList">The argmap.</param>
        /// <returns>The <see cref="MetaList"/> instance.</returns>
        public static IMetaList ToMetaList(this ArgList argList)
        {
            if (argList == null)
            {
                throw new ArgumentNullException("argList");
            }

            var list = new MetaList();
            // Mirrors ConvertToArgList in the other direction: maps and lists nested in the list
            // are converted recursively, and other items are appended unchanged.
            foreach (var item in argList)
            {
                if (item is ArgMap)
                {
                    list.Add((item as ArgMap).ToMetadata());
                }
                else if (item is ArgList)
                {
                    list.Add((item as ArgList).ToMetaList());
                }
                else
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// Get the <paramref name="context"/> metadata.
        /// </summary>
        public static IMetaDictionary GetMetadata(this RequestContext context)
        {
            IMetaDictionary data = null;
            // Only an ArgMap raw payload carries metadata. A null context or any other raw type
            // gives an empty dictionary, so callers never receive null.
            if(context != null && context.Raw is ArgMap)
            {
                data = (context.Raw as ArgMap).ToMetadata();
            }
            else
            {
                data = new MetaDictionary();
            }

            return data;
        }
    }
}
