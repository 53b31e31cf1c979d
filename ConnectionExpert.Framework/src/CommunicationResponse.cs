/*
 * Pairs a method name with a body that starts empty, so callers can add properties without a null
 * check.
 */
using System.Linq;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// Return from query request
    /// </summary>
    public class CommunicationResponse
    {
        public CommunicationResponse()
        {
            Body = new CommunicationDataBody();
        }

        public string Method { get; set; }

        public CommunicationDataBody Body { get; set; }
    }
}
