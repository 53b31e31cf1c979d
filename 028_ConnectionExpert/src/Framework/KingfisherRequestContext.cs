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
