/*
 * Extension helpers that let the IO monitor ask a remote IO agent for the LAN name of one of its
 * interfaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.IOMonitor
{
    internal static class IoAgentInterfaceExtension
    {
        /// <summary>
        /// Display-name prefixes keyed by remote agent id. GetLanName indexes into this, so a
        /// remote agent not listed here throws KeyNotFoundException.
        /// </summary>
        private static IDictionary<string, string> AgentNameDictionary = new Dictionary<string, string>();
        static IoAgentInterfaceExtension()
        {
            AgentNameDictionary.Add("IoAgentGpibRemote", "Remote GPIB interface");
            AgentNameDictionary.Add("IoAgentAsrlRemote", "Remote serial instrument");
            AgentNameDictionary.Add("IoAgentUsbRemote", "Remote USB interface");
        }

        public static string GetLanName(this IIoAgent ioAgent, string agentName, string visaName, IInstrumentRepository instrumentRepository)
        {
            if (ioAgent.IsRemoteAgent())
            {
                IManuallyAdd manuallyAdd = ioAgent as IManuallyAdd;
                if (manuallyAdd != null)
                {
                    // For example, agent IoAgentGpibRemote with VISA name GPIB1 gives "Remote GPIB
                    // interface GPIB1". That name is passed to GetEditableParameters to fetch the
                    // interface's settings, and their "LANName" entry is returned.
                    string displayName = $"{AgentNameDictionary[ioAgent.AgentId]} {visaName}";
                    IMetaDictionary metadata = manuallyAdd.GetEditableParameters(displayName, instrumentRepository);
                    return metadata.GetString("LANName");
                }
            }

            // Non-remote agents and remote agents without IManuallyAdd yield an empty string.
            return string.Empty;
        }

        /// <summary>
        /// An agent counts as remote when its id contains "remote" in any letter case.
        /// </summary>
        public static bool IsRemoteAgent(this IIoAgent ioAgent)
        {
            if (ioAgent.AgentId.ToLower().Contains("remote"))
            {
                return true;
            }

            return false;
        }
    }
}
