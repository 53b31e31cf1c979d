/*
 * Response body that carries plain text only: Raw returns the text, and metadata and typed lookups
 * yield empty or default values.
 */
using ConnectionExpert.Framework;

namespace ConnectionExpert.Client.Components.Communication
{
    /// <summary>
    /// 文本响应消息体
    /// </summary>
    public sealed class TextResponseBody : IResponseBody
    {
        private readonly string mContent;

        public TextResponseBody(string text)
        {
            mContent = text;
        }

        public object Raw => mContent;

        public IMetaDictionary GetMetadata()
        {
            // A new empty dictionary is created on every call.
            return new MetaDictionary();
        }

        public T GetModel<T>()
        {
            // Always default(T), for example null for a reference type or 0 for int.
            return default(T);
        }

        public T GetPropertyValue<T>(string name)
        {
            return default(T);
        }
    }
}
