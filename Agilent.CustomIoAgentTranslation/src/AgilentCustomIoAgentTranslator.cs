/*
 * Bridges an agent object of the origin interface type, which OriginType reports, to the Kt agent
 * interface. Translate wraps a matching object in a WrapperAgent and returns null for any other
 * object, including null.
 */
using System;
using Dorbelio.ConnectionExpert.CustomIoAgentTranslation;
using Kt = Keysight.ConnectionExpert.Public;

namespace Agilent.CustomIoAgentTranslation
{
    public class AgilentCustomIoAgentTranslator : ICustomIoAgentTranslator
    {
        public Type OriginType
        {
            get
            {
                return typeof(ACE2.Public.ICustomIoAgent);
            }
        }

        public Kt.ICustomIoAgent Translate(object agent)
        {
            ACE2.Public.ICustomIoAgent agent2 = agent as ACE2.Public.ICustomIoAgent;
            Kt.ICustomIoAgent ret = null;
            if (agent2 != null)
            {
                ret = new WrapperAgent(agent2);
            }
            return ret;
        }
    }
}
