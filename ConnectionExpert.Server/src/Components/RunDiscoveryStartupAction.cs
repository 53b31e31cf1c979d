/*
 * Drives the discovery engine's lifetime as a startup action with priority 500. The start action
 * runs a fluent chain that starts the engine, sets up VISA events and IO agents, loads persisted
 * configuration, runs a full discovery, and then starts background work, API serving and system
 * resource discovery. The shutdown action stops the engine and its discovery, verify, update and
 * API parts in turn. Both actions frame their log lines with a 20-character '=' separator.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
using System;
using System.Linq;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Run Discovery process any operate before start discovery process.
    /// </summary>
    public sealed class RunDiscoveryStartupAction : IStartupAction
    {
        private readonly Action<PipelineContext> mAction;
        private readonly Action<PipelineContext> mShutdownAction;
        private static string Separator = new string('=', 20);

        public RunDiscoveryStartupAction()
        {
            this.mAction = this.RunDiscovery;
            this.mShutdownAction = this.ShutdownDiscovery;
        }

        public Action<PipelineContext> StartAction
        {
            get { return mAction; }
        }

        public Action<PipelineContext> ShutdownAction
        {
            get { return mShutdownAction; }
        }

        public string Name => GetType().Name;

        public int Priority => 500;

        private void RunDiscovery(PipelineContext context)
        {
            var discoveryEngine = context.ServiceProvider.GetDiscoveryEngine();
            var engineLogger = discoveryEngine.GetEngineLogger();
            engineLogger.LogInformation("{0} Initialize discovery process {1}", Separator, Separator);

            if (discoveryEngine == null)
            {
                throw new Exception("No registered discovery engine found.");
            }

            //two steps happed together.
            //1. Load settings from database.
            //2. Creation of the instrument discovery layer happens according
            //   to the service options.
            discoveryEngine.Start()
                .InitializeVisaEvents()
                .InitializeIoAgents()
                .LoadPersistedConfiguration()
                .AutoConfigureAllAgents()
                .HandleLegacyData()
                .DiscoveryAll(null)
                .StartAgentBackgroundProcesses()
                .StartApiServing()
                .DiscoverySystemResources();

            engineLogger.LogInformation("{0} Finish initialize discovery process {1}", Separator, Separator);
        }

        private void ShutdownDiscovery(PipelineContext context)
        {
            var discoveryEngine = context.ServiceProvider.GetDiscoveryEngine();
            var engineLogger = discoveryEngine.GetEngineLogger();
            engineLogger.LogInformation("{0} Shutdown discovery process {1}", Separator, Separator);

            // Shutdown resolves the engine again from the service provider instead of keeping a
            // reference from startup. API serving stops only after discovery, verify and update
            // have stopped.
            discoveryEngine.Stop()
                .StopDiscovery()
                .StopVerify()
                .StopUpdate()
                .StopApiServing()
                .HandleVisaEventsWhenStopped();

            engineLogger.LogInformation("{0} Finish shutdown discovery process {1}", Separator, Separator);
        }
    }
}
