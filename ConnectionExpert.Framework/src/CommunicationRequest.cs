/*
 * Carries a method name and a body from the server to a service, plus callbacks that receive an
 * IResponseBody on success or on error.
 */
using System;
using System.Linq;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// Request from serer to service
    /// </summary>
    public class CommunicationRequest
    {
        public CommunicationRequest()
        {
            Body = new CommunicationDataBody();
        }

        public string Method { get; set; }

        public CommunicationDataBody Body { get; set; }

        public Action<IResponseBody> SuccessHandler { get; set; }
        public Action<IResponseBody> ErrorHandler { get; set; }
    }
}
