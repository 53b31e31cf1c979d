/*
 * Contract for checking, fetching or creating, and removing I/O proxies keyed by an identity
 * string.
 */
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Components.InteractiveIO
{
    public interface IIOProxyManager
    {
        bool Contains(string identity);
        IIOProxy GetIOProxy(string identity);
        void RemoveIOProxy(string identity);
    }
}
