using System.Collections.Generic;

namespace ConnectionExpert.Framework
{
    public abstract class RequestContext
    {
        /// <summary>
        /// The command method will be called.
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Whether the command has been handled.
        /// </summary>
        public bool IsHandled { get; set; }

        /// <summary>
        /// Compatiable with legacy format must be used by C++ code.
        /// </summary>
        public bool UseLegacyFormat { get; set; }

        /// <summary>
        /// Query/Get parameters.
        /// </summary>
        public IDictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Raw data
        /// </summary>
        public object Raw { get; set; }

        /// <summary>
        /// Finish the request and return the reply message
        /// </summary>
        /// <param name="data">serializable object</param>
        public abstract void Response(object data, string errorMessage = null);

        /// <summary>
        /// Get request data
        /// </summary>
        public abstract T GetData<T>();

        public abstract IMetaDictionary GetMetadata();
    }
}
