/*
 * Converts data between the protocol's ArgMap/ArgList trees and the framework's
 * IMetaDictionary/IMetaList trees, in both directions. Each direction recurses: nested maps and
 * lists are converted into their counterpart types, and any other value is stored unchanged under
 * the same key or position. For example, an ArgMap {"a": [1, {"b": 2}]} becomes a MetaDictionary
 * whose "a" is a MetaList holding 1 and a MetaDictionary {"b": 2}. KingfisherResponseBody relies
 * on ToMetadata, and requests are turned into ArgMaps through ConvertToArgmap or ToArgMap.
 */
using Keysight.CommunicationsFabric.Protocol;
using System;
using Connectivity.Common;
using ConnectionExpert.Framework;


namespace ConnectionExpert.Framework.Internal
{
    public static partial class ObjectExtensions
    {
        #region ArgMap

        /// <summary>
        /// 将Json String转化为ArgMap对象
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static ArgMap ToArgMap(this string json)
        {
            // Null or empty JSON yields an empty ArgMap rather than being passed to the decoder.
            if (string.IsNullOrEmpty(json))
            {
                return new ArgMap();
            }
            else
            {
                return new ArgMap(Json.DecodeToMap(json));
            }
        }

        public static ArgMap ConvertToArgmap(this CommunicationDataBody body)
        {
            // A missing body or missing Data gives an empty ArgMap instead of an exception.
            if (body == null || body.Data == null)
            {
                return new ArgMap();
            }

            // Metadata payloads are converted field by field. For any other Data, the body itself
            // is handed to a ToArgMap conversion.
            if (body.Data is IMetaDictionary)
            {
                return body.Data.As<IMetaDictionary>().ConvertToArgmap();
            }

            return body.ToArgMap();
        }

        /// <summary>
        /// 将IMetaDictionary转化为ArgMap对象
        /// </summary>
        /// <param name="metaDictionary"></param>
        /// <returns></returns>
        public static ArgMap ConvertToArgmap(this IMetaDictionary metaDictionary)
        {
            // Unlike GetMetadata below, this conversion does not tolerate null input.
            if (metaDictionary == null)
            {
                throw new ArgumentNullException(nameof(metaDictionary));
            }

            ArgMap argMap = new ArgMap();

            foreach (var item in metaDictionary)
            {
                // Dictionaries are checked before lists, and only these two types are converted.
                // Strings, numbers and other objects go into the ArgMap as the same values.
                if (item.Value is IMetaDictionary)
                {
                    // 递归转换
                    argMap[item.Key] = item.Value.As<IMetaDictionary>().ConvertToArgmap();
                }
                else if (item.Value is IMetaList)
                {
                    argMap[item.Key] = item.Value.As<IMetaList>().ConvertToArgList();
                }
                else
                {
                    argMap[item.Key] = item.Value;
                }
            }

            return argMap;
        }

        /// <summary>
        /// 将IMetaList转化为ArgList对象
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public static ArgList ConvertToArgList(this IMetaList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException(nameof(list));
            }

            ArgList argList = new ArgList();

            foreach (var item in list)
            {
                // Each element keeps its position, so list order is preserved through the
                // conversion.
                if (item is IMetaList)
                {
                    // 递归转换
                    argList.Add((item.As<IMetaList>().ConvertToArgList()));
                }
                else if (item is IMetaDictionary)
                {
                    // 递归转换
                    argList.Add(item.As<IMetaDictionary>().ConvertToArgmap());
                }
                else
                {
                    argList.Add(item);
                }
            }

            return argList;
        }

        /// <summary>
        /// 将ArgMap转化为IMetaDictionary对象
        /// </summary>
        /// <param name="argmap"></param>
        /// <returns></returns>
        public static IMetaDictionary ToMetadata(this ArgMap argmap)
        {
            if (argmap == null)
            {
                throw new ArgumentNullException(nameof(argmap));
            }

            MetaDictionary metadata = new MetaDictionary();

            // Keys are taken as strings. Nested ArgMaps and ArgLists are turned into new
            // MetaDictionary or MetaList objects, so the result shares no container with the
            // source.
            foreach (string key in argmap.Keys)
            {
                string elementKey = key;
                object elementValue = argmap[key];

                // An ArgMap value becomes a MetaDictionary, and an ArgList value becomes a
                // MetaList.
                if (elementValue is ArgMap)
                {
                    metadata[elementKey] = elementValue.As<ArgMap>().ToMetadata();
                }
                else if (elementValue is ArgList)
                {
                    metadata[elementKey] = elementValue.As<ArgList>().ToMetaList();
                }
                else
                {
                    metadata[elementKey] = argmap[key];
                }
            }

            return metadata;
        }

        /// <summary>
        /// 将ArgList转化为IMetaList对象
        /// </summary>
        /// <param name="argList"></param>
        /// <returns></returns>
        public static IMetaList ToMetaList(this ArgList argList)
        {
            if (argList == null)
            {
                throw new ArgumentNullException(nameof(argList));
            }

            MetaList argData = new MetaList();

            foreach (var item in argList)
            {
                // Mirrors ConvertToArgList: maps and lists recurse, and every other item is added
                // as it is, keeping its index.
                if (item is ArgMap)
                {
                    argData.Add(item.As<ArgMap>().ToMetadata());
                }
                else if (item is ArgList)
                {
                    argData.Add(item.As<ArgList>().ToMetaList());
                }
                else
                {
                    argData.Add(item);
                }
            }

            return argData;
        }

        /// <summary>
        /// 从请求上下文中获取元数据
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public static IMetaDictionary GetMetadata(this RequestContext context)
        {
            // Never returns null. A null context, or a context whose Raw is not an ArgMap, yields
            // an empty MetaDictionary.
            IMetaDictionary data = null;

            if (context != null && context.Raw is ArgMap)
            {
                // The context's ArgMap is converted into a new tree, so edits to the returned
                // metadata do not reach context.Raw.
                data = (context.Raw as ArgMap).ToMetadata();
            }
            else
            {
                // 返回空的字典
                data = new MetaDictionary();
            }

            return data;
        }
        #endregion
    }
}
