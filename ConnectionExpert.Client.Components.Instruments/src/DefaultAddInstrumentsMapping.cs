/*
 * Keeps a lock-guarded lookup from agent id to the name of that agent's add-instruments command.
 * Register stores or replaces a pair and returns the same mapping, so registrations can be
 * chained. GetAddInstrumentsCommandName reads the pair back under the same lock.
 */
using System.Collections.Generic;
using ConnectionExpert.Client.InstrumentShared;

namespace ConnectionExpert.Client.Components.Instruments
{
    public class DefaultAddInstrumentsMapping : IAddInstrumentMapping
    {
        /// <summary>
        /// Contains the key / value mapping for the agent id/ add instruments
        /// </summary>
        private IDictionary<string, string> mMappingDictionary = new Dictionary<string, string>();
        
        /// <summary>
        /// Returns the name of the add instruments command
        /// </summary>
        public string GetAddInstrumentsCommandName(string agentId)
        {
            // An unknown agent id yields null, not this empty string, because TryGetValue sets its
            // out value to default on a miss; a null agentId makes the dictionary throw
            // ArgumentNullException.
            var result = string.Empty;
            // The dictionary is private and every access locks on it, so reads and writes from
            // different threads never overlap.
            lock (mMappingDictionary)
            {
                mMappingDictionary.TryGetValue(agentId, out result);
            }

            return result;
        }

        /// <summary>
        /// Registers a pair ot agentId /command name
        /// </summary>
        public IAddInstrumentMapping Register(string agentId, string addInstrumentsCommandName)
        {
            lock (mMappingDictionary)
            {
                // The indexer replaces an existing entry, so the last registration wins, e.g.
                // Register("A", "X") then Register("A", "Y") makes a lookup of "A" return "Y".
                mMappingDictionary[agentId] = addInstrumentsCommandName;
            }

            return this;
        }
    }

}
