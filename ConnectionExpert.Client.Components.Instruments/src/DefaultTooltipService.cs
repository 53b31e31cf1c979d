/*
 * Supplies tooltip text for instruments and interfaces by looking up a creator function registered
 * for the item's agent name. Two separate dictionaries hold the instrument and interface creators,
 * and each is locked on itself for registration and lookup. The creator runs while that lock is
 * held, and an agent with no registered creator gets a null tooltip.
 */
using System;
using System.Collections.Generic;
using ConnectionExpert.Client.InstrumentShared;
using ConnectionExpert.Client.Framework;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// Defines the tool tip service.
    /// </summary>
    public class DefaultTooltipService : ITooltipService
    {
        /// <summary>
        /// Keyed by agent name; each dictionary doubles as its own lock.
        /// </summary>
        private IDictionary<string, Func<InstrumentViewModel, string>> mInstrumentTooltipDic = new Dictionary<string, Func<InstrumentViewModel, string>>();
        private IDictionary<string, Func<InterfaceViewModel, string>> mInterfaceTooltipDic = new Dictionary<string, Func<InterfaceViewModel, string>>();

        /// <summary>
        /// Gets the tooltip of instrument.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <exception cref="System.ArgumentNullException">if instrument is null or instrument.AgentName is null or empty</exception>
        public string GetTooltip(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            // An empty agent name is rejected with ArgumentNullException as well, before any
            // lookup.
            if (String.IsNullOrEmpty(instrument.AgentName))
            {
                throw new ArgumentNullException("instrument");
            }

            string agentName = instrument.AgentName;
            lock (mInstrumentTooltipDic)
            {
                Func<InstrumentViewModel, string> createTooltipFunc;
                if (!mInstrumentTooltipDic.TryGetValue(agentName, out createTooltipFunc))
                {
                    // Unregistered agents fall back to a creator that returns null, so callers
                    // must accept a null tooltip.
                    createTooltipFunc = (instr) => null;
                }

                // Invoked inside the lock, so a concurrent instrument Register waits until the
                // creator returns.
                return createTooltipFunc(instrument);
            }
        }

        /// <summary>
        /// Gets the tooltip of interface.
        /// </summary>
        /// <param name="intfc">The interface.</param>
        /// <exception cref="System.ArgumentNullException">if intfc is null or intfc.AgentName is null or empty</exception>
        public string GetTooltip(InterfaceViewModel intfc)
        {
            if (intfc == null)
            {
                throw new ArgumentNullException("intfc");
            }

            if (String.IsNullOrEmpty(intfc.AgentName))
            {
                throw new ArgumentNullException("intfc");
            }

            string agentName = intfc.AgentName;
            lock (mInterfaceTooltipDic)
            {
                Func<InterfaceViewModel, string> createTooltipFunc;
                if (!mInterfaceTooltipDic.TryGetValue(agentName, out createTooltipFunc))
                {
                    // Same fallback as for instruments: no registered creator means a null
                    // tooltip.
                    createTooltipFunc = (instr) => null;
                }

                return createTooltipFunc(intfc);
            }
        }

        /// <summary>
        /// Registers the specified agent name.
        /// </summary>
        /// <param name="agentName">Name of the agent.</param>
        /// <param name="tooltipCreator">The instrument tooltip creator.</param>
        public ITooltipService Register(string agentName, Func<InstrumentViewModel, string> tooltipCreator)
        {
            lock (mInstrumentTooltipDic)
            {
                // Replaces any creator already registered for this agent. The service is returned
                // so that instrument and interface registrations can be chained.
                mInstrumentTooltipDic[agentName] = tooltipCreator;
            }

            return this;
        }

        /// <summary>
        /// Registers the specified agent name.
        /// </summary>
        /// <param name="agentName">Name of the agent.</param>
        /// <param name="tooltipCreator">The interface tooltip creator.</param>
        public ITooltipService Register(string agentName, Func<InterfaceViewModel, string> tooltipCreator)
        {
            lock (mInterfaceTooltipDic)
            {
                // Interface creators live in their own dictionary, so registering one does not
                // affect the instrument tooltip for the same agent.
                mInterfaceTooltipDic[agentName] = tooltipCreator;
            }

            return this;
        }
    }
}
