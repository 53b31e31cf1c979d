using System.Collections.Generic;

namespace ConnectionExpert.Framework
{
    /// <summary>
    /// Body to add properies, normally use for request &amp; reply
    /// </summary>
    public class CommunicationDataBody
    {
        public CommunicationDataBody()
        {
            Properties = new Dictionary<string, string>();
        }

        public IDictionary<string, string> Properties { get; set; }

        public object Data { get; set; }
    }

}
