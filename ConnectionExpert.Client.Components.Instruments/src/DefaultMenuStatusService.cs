/*
 * Decides whether each context-menu action on interfaces and instruments is enabled. It keeps one
 * dictionary per action that maps an agent name to a caller-supplied status function. Each Can
 * method reads the view model's AgentName and builds a built-in default descriptor. If a function
 * is registered for that agent, the function's result replaces the default wholesale. The Register
 * methods fill the same dictionaries and return the service so registrations can be chained. Every
 * dictionary is locked on itself for both registration and lookup, and the registered function is
 * called while that lock is held.
 */
using System;
using System.Collections.Generic;
using ConnectionExpert.Client.Framework;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Client.InstrumentShared;
using Connectivity.Common;

namespace ConnectionExpert.Client.Components.Instruments
{
    /// <summary>
    /// The default implementation of <see cref="IMenuStatusService"/>
    /// </summary>
    public class DefaultMenuStatusService : IMenuStatusService
    {
        /// <summary>
        /// Per-action tables keyed by agent name. A registered function, when present, fully
        /// decides the descriptor for that action and agent. Each table is also its own lock
        /// object.
        /// </summary>
        private readonly IDictionary<string, Func<InterfaceViewModel, MenuItemStatusDescriptor>> mCanAddInstrumentsFuncDic = new Dictionary<string, Func<InterfaceViewModel, MenuItemStatusDescriptor>>();
        private readonly IDictionary<string, Func<InterfaceViewModel, MenuItemStatusDescriptor>> mCanEditInterfaceFuncDic = new Dictionary<string, Func<InterfaceViewModel, MenuItemStatusDescriptor>>();
        private readonly IDictionary<string, Func<InterfaceViewModel, MenuItemStatusDescriptor>> mCanRemoveInterfaceFuncDic = new Dictionary<string, Func<InterfaceViewModel, MenuItemStatusDescriptor>>();

        /// <summary>
        /// Same scheme as the interface tables above, but the functions receive an
        /// InstrumentViewModel.
        /// </summary>
        private readonly IDictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>> mCanEditInstrumentFuncDic = new Dictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>>();
        private readonly IDictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>> mCanRemoveInstrumentFuncDic = new Dictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>>();
        private readonly IDictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>> mCanOpenIioFuncDic = new Dictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>>();
        private readonly IDictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>> mCanOpenSfpFuncDic = new Dictionary<string, Func<InstrumentViewModel, MenuItemStatusDescriptor>>();

        /// <summary>
        /// Kept for CanOpenSfp, which builds the SFP launch model from it on every call.
        /// </summary>
        private readonly IServiceProvider mServiceProvider;
        private readonly ILogger mLogger;


        /// <summary>
        /// Initializes a new instance of the <see cref="DefaultMenuStatusService"/> class.
        /// </summary>
        /// <param name="serviceProvicer">The service provicer.</param>
        /// <exception cref="System.ArgumentNullException">if serviceProvicer is null.</exception>
        public DefaultMenuStatusService(IServiceProvider serviceProvicer)
        {
            if (serviceProvicer == null)
            {
                // The provider is required because both the logger and every CanOpenSfp call
                // depend on it.
                throw new ArgumentNullException("serviceProvicer");
            }

            mServiceProvider = serviceProvicer;
            // The logger factory is resolved from the provider here, at construction time rather
            // than on first use.
            mLogger = mServiceProvider.GetService<ILoggerFactory>().CreateLogger("MenuStatusService");
        }

        /// <summary>
        /// Gets the status of adding instruments menu item.
        /// </summary>
        /// <param name="intfc">The interface.</param>
        /// <exception cref="System.ArgumentNullException">if intfc is null.</exception>
        public MenuItemStatusDescriptor CanAddInstruments(InterfaceViewModel intfc)
        {
            if (intfc == null)
            {
                throw new ArgumentNullException("intfc");
            }

            // AgentName is the lookup key, and a null AgentName makes the dictionary lookup below
            // throw ArgumentNullException.
            string agentId = intfc.AgentName;
            // Unlike the other actions, adding instruments defaults to disabled. The item is
            // enabled only when the interface's agent has registered a function that enables it.
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = false };
            // The function runs inside the lock, so a concurrent RegisterAddInstrumentsFunc call
            // waits until it returns.
            lock (mCanAddInstrumentsFuncDic)
            {
                // Stays null when the agent has no entry, in which case the default descriptor is
                // returned unchanged.
                Func<InterfaceViewModel, MenuItemStatusDescriptor> func;
                if (mCanAddInstrumentsFuncDic.TryGetValue(agentId, out func))
                {
                    retVal = func(intfc);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the status of editing interface menu item.
        /// </summary>
        /// <param name="intfc">The interface.</param>
        /// <exception cref="System.ArgumentNullException">if intfc is null.</exception>
        public MenuItemStatusDescriptor CanEdit(InterfaceViewModel intfc)
        {
            if (intfc == null)
            {
                throw new ArgumentNullException("intfc");
            }

            string agentId = intfc.AgentName;
            // Starts enabled and is switched off for software interfaces and for the
            // IoAgentHislipServer agent. For example, an interface whose type is SOFTWARE, on an
            // agent with no registered function, yields IsEnabled false.
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = true };
            // GetInterfaceType is compared with the exact string SOFTWARE, so the match is
            // case-sensitive.
            if (intfc.GetInterfaceType() == "SOFTWARE")
            {
                // can not edit software interface
                retVal.IsEnabled = false;
            }

            // Compared against AgentName exactly, so the check applies to every interface owned by
            // that agent.
            if (intfc.AgentName == "IoAgentHislipServer")
            {
                // can not edit HiSlip Server interface
                retVal.IsEnabled = false;
            }

            // A registered function replaces the whole descriptor, including the two built-in
            // checks above. So a function registered for IoAgentHislipServer can re-enable
            // editing.
            lock (mCanEditInterfaceFuncDic)
            {
                Func<InterfaceViewModel, MenuItemStatusDescriptor> func;
                if (mCanEditInterfaceFuncDic.TryGetValue(agentId, out func))
                {
                    retVal = func(intfc);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the status of removing interface menu item.
        /// </summary>
        /// <param name="intfc">The interface.</param>
        /// <exception cref="System.ArgumentNullException">if intfc is null.</exception>
        public MenuItemStatusDescriptor CanRemove(InterfaceViewModel intfc)
        {
            if (intfc == null)
            {
                throw new ArgumentNullException("intfc");
            }

            string agentId = intfc.AgentName;
            // Same built-in rules as interface editing: software interfaces and the
            // IoAgentHislipServer agent start disabled.
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = true };
            if (intfc.GetInterfaceType() == "SOFTWARE")
            {
                // can not remove software interface
                retVal.IsEnabled = false;
            }

            if (intfc.AgentName == "IoAgentHislipServer")
            {
                // can not remove HiSlip Server interface
                retVal.IsEnabled = false;
            }

            // As in CanEdit, a registered remove function overrides the built-in checks rather
            // than being combined with them.
            lock (mCanRemoveInterfaceFuncDic)
            {
                Func<InterfaceViewModel, MenuItemStatusDescriptor> func;
                if (mCanRemoveInterfaceFuncDic.TryGetValue(agentId, out func))
                {
                    retVal = func(intfc);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the status of editing instrument menu item.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <exception cref="System.ArgumentNullException">if instrument is null.</exception>
        public MenuItemStatusDescriptor CanEdit(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            string agentId = instrument.AgentName;
            // Instrument editing has no built-in restriction. It is enabled unless the
            // instrument's agent registered a function that says otherwise.
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = true };
            lock (mCanEditInstrumentFuncDic)
            {
                Func<InstrumentViewModel, MenuItemStatusDescriptor> func;
                if (mCanEditInstrumentFuncDic.TryGetValue(agentId, out func))
                {
                    retVal = func(instrument);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the status of removing instrument menu item.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <exception cref="System.ArgumentNullException">if instrument is null.</exception>
        public MenuItemStatusDescriptor CanRemove(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }
            
            string agentId = instrument.AgentName;
            // Enabled by default; only a registered remove function for the agent can disable it.
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = true };
            lock (mCanRemoveInstrumentFuncDic)
            {
                Func<InstrumentViewModel, MenuItemStatusDescriptor> func;
                if (mCanRemoveInstrumentFuncDic.TryGetValue(agentId, out func))
                {
                    retVal = func(instrument);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the status of opening interactive io menu item.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <exception cref="System.ArgumentNullException">if instrument is null.</exception>
        public MenuItemStatusDescriptor CanOpenInteractiveIo(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            string agentId = instrument.AgentName;
            // Interactive IO is likewise enabled unless the agent's registered function returns
            // otherwise.
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = true };
            lock (mCanOpenIioFuncDic)
            {
                Func<InstrumentViewModel, MenuItemStatusDescriptor> func;
                if (mCanOpenIioFuncDic.TryGetValue(agentId, out func))
                {
                    retVal = func(instrument);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the status of opening SFP menu item.
        /// </summary>
        /// <param name="instrument">The instrument.</param>
        /// <exception cref="System.ArgumentNullException">if instrument is null.</exception>
        public MenuItemStatusDescriptor CanOpenSfp(InstrumentViewModel instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            // The SFP status depends on a launch model built from the service provider, the
            // instrument and its friendly address. When none can be built, the item stays disabled
            // and hidden and no registered function is consulted.
            AppLaunchModel appLaunchModel = mServiceProvider.BuildSfpLaunchModel(instrument, instrument.FriendlyAddress);
            MenuItemStatusDescriptor retVal = new MenuItemStatusDescriptor { IsEnabled = false, IsVisible = false };
            if (appLaunchModel != null)
            {
                string agentId = instrument.AgentName;
                // With a launch model, the default enablement comes from CanLaunch and the item
                // is visible. A registered SFP function, if any, replaces this
                // descriptor entirely, so it alone decides both IsEnabled and IsVisible.
                retVal = new MenuItemStatusDescriptor { IsEnabled = appLaunchModel.CanLaunch(), IsVisible = true };
                lock (mCanOpenSfpFuncDic)
                {
                    Func<InstrumentViewModel, MenuItemStatusDescriptor> func;
                    if (mCanOpenSfpFuncDic.TryGetValue(agentId, out func))
                    {
                        retVal = func(instrument);
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Registers the <see cref="!Can"/> Add Instruments Func.
        /// </summary>
        /// <param name="agentId">The agentId.</param>
        /// <param name="canAddInstrumentsFunc">The Func</param>
        public IMenuStatusService RegisterAddInstrumentsFunc(string agentId, Func<InterfaceViewModel, MenuItemStatusDescriptor> canAddInstrumentsFunc)
        {
            lock (mCanAddInstrumentsFuncDic)
            {
                // Indexer assignment replaces any earlier function for the same agent, so the last
                // registration wins. A null agentId makes the dictionary throw
                // ArgumentNullException.
                mCanAddInstrumentsFuncDic[agentId] = canAddInstrumentsFunc;
            }

            // Returning the service lets callers chain several registrations for one agent.
            return this;
        }

        /// <summary>
        /// Registers the <see cref="!Can"/> Edit Interface Func.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="canEditFunc">The Func</param>
        public IMenuStatusService RegisterEditInterfaceFunc(string agentId, Func<InterfaceViewModel, MenuItemStatusDescriptor> canEditFunc)
        {
            lock (mCanEditInterfaceFuncDic)
            {
                // Replacing an agent's edit function also replaces the built-in software and
                // IoAgentHislipServer checks for that agent's interfaces.
                mCanEditInterfaceFuncDic[agentId] = canEditFunc;
            }

            return this;
        }

        /// <summary>
        /// Registers the <see cref="!Can"/> Remove Interface Func.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="canRemoveFunc">The Func</param>
        public IMenuStatusService RegisterRemoveInterfaceFunc(string agentId, Func<InterfaceViewModel, MenuItemStatusDescriptor> canRemoveFunc)
        {
            lock (mCanRemoveInterfaceFuncDic)
            {
                // Replacing an agent's remove function likewise overrides the built-in software
                // and IoAgentHislipServer checks for its interfaces.
                mCanRemoveInterfaceFuncDic[agentId] = canRemoveFunc;
            }

            return this;
        }

        /// <summary>
        /// Registers the <see cref="!Can"/> Edit Instrument Func.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="canEditInstrumenFunc">The Func</param>
        public IMenuStatusService RegisterEditInstrumentFunc(string agentId, Func<InstrumentViewModel, MenuItemStatusDescriptor> canEditInstrumenFunc)
        {
            lock (mCanEditInstrumentFuncDic)
            {
                mCanEditInstrumentFuncDic[agentId] = canEditInstrumenFunc;
            }

            return this;
        }

        /// <summary>
        /// Registers the <see cref="!Can"/> Remove Instrument Func.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="canRemoveInstrumentFunc">The Func</param>
        public IMenuStatusService RegisterRemoveInstrumentFunc(string agentId, Func<InstrumentViewModel, MenuItemStatusDescriptor> canRemoveInstrumentFunc)
        {
            lock (mCanRemoveInstrumentFuncDic)
            {
                // As with the other tables, the last registration for an agent wins.
                mCanRemoveInstrumentFuncDic[agentId] = canRemoveInstrumentFunc;
            }

            return this;
        }

        /// <summary>
        /// Registers the Open Interactive Io Func.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="openInteractiveIoFunc">The open Interactive Io Func.</param>
        public IMenuStatusService RegisterOpenInteractiveIoFunc(string agentId, Func<InstrumentViewModel, MenuItemStatusDescriptor> openInteractiveIoFunc)
        {
            lock (mCanOpenIioFuncDic)
            {
                mCanOpenIioFuncDic[agentId] = openInteractiveIoFunc;
            }

            return this;
        }

        /// <summary>
        /// Registers the SFP Func.
        /// </summary>
        /// <param name="agentId">The agent id.</param>
        /// <param name="sfpFunc">The SFP func.</param>
        public IMenuStatusService RegisterSpfFunc(string agentId, Func<InstrumentViewModel, MenuItemStatusDescriptor> sfpFunc)
        {
            lock (mCanOpenSfpFuncDic)
            {
                // Read by CanOpenSfp, which calls it only for instruments whose SFP launch model
                // could be built.
                mCanOpenSfpFuncDic[agentId] = sfpFunc;
            }

            return this;
        }
    }
}
