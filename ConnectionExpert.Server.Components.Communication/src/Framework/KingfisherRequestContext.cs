using ConnectionExpert.Framework.Internal;
using Keysight.CommunicationsFabric.Protocol;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// The request context used by Kingfisher communication server.
    /// </summary>
    public class KingfisherRequestContext : RequestContext
    {
        private readonly ServiceParameters mRawParameters;
        private readonly CommunicationDataBody mBody;

        /// <summary>
        /// A request that arrived as a fabric service call: the method is its operation, the raw data its payload.
        /// </summary>
        public KingfisherRequestContext(ServiceParameters parameters)
        {
            this.mRawParameters = parameters;
            this.Method = parameters.OperationId;
            this.Raw = parameters.Payload;
            this.mBody = new CommunicationDataBody { Data = parameters.Payload };
        }

        /// <summary>
        /// Get the request data as <typeparamref name="T"/>: the metadata itself when it is one, else converted by JSON.
        /// </summary>
        public override T GetData<T>()
        {
            var metadata = this.GetMetadata();
            if (metadata is T)
            {
                return (T)metadata;
            }

            return metadata.ToModel<T>();
        }

        /// <summary>
        /// Response.
        /// </summary>
        public override void Response(object data, string errorMessage)
        {
            this.mRawParameters.ResponseCallback(data.ToArgMap(), errorMessage);
        }

        /// <summary>
        /// Get metadata.
        /// </summary>
        public override IMetaDictionary GetMetadata()
        {
            if(this.Raw is ArgMap)
            {
                return (this.Raw as ArgMap).ToMetadata();
            }
            else
            {
                return new MetaDictionary();
            }
        }
    }
}
