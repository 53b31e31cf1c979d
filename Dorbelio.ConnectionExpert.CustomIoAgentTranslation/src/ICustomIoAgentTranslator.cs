using System;
using Keysight.ConnectionExpert.Public;

namespace Dorbelio.ConnectionExpert.CustomIoAgentTranslation
{
    /// <summary>
    /// Turns a custom io-agent that implements OriginType into an ICustomIoAgent.
    /// </summary>
    public interface ICustomIoAgentTranslator
    {
        /// <summary>The agent interface this translator accepts; the host keys translators by its full name.</summary>
        Type OriginType { get; }

        /// <summary>The agent as an ICustomIoAgent, or null when it does not implement OriginType.</summary>
        ICustomIoAgent Translate(object agent);
    }
}
