/*
 * Reads the value stored under StartupArguments in the app builder's properties and logs how each
 * argument is handled. It runs as a startup action with priority 1 and an empty shutdown action.
 * The two recognised delay switches take the next argument as a millisecond count, which is parsed
 * and logged. No delay is applied here.
 */
using Connectivity.Common;
using System;
using System.Linq;

namespace ConnectionExpert.Server.Components
{
    /// <summary>
    /// Process startup arguments 
    /// </summary>
    public sealed class ProcessArgumentStartupAction : IStartupAction
    {
        private readonly Action<PipelineContext> mAction;
        private readonly Action<PipelineContext> mShutdownAction;
        private readonly ILogger mLogger;

        public ProcessArgumentStartupAction(ILoggerFactory loggerFactory)
        {
            if (loggerFactory == null)
            {
                throw new ArgumentNullException(nameof(loggerFactory));
            }

            this.mAction = this.ProcessArguments;
            this.mShutdownAction = (context) => { };
            this.mLogger = loggerFactory.CreateLogger<ProcessArgumentStartupAction>();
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

        public int Priority => 1;

        private void ProcessArguments(PipelineContext context)
        {
            var appBuilder = context.ServiceProvider.GetService<IAppBuilder>();
            // The indexer result is cast with as. A value that is not a string array leaves args
            // null, and then nothing is processed, the same as with an empty array.
            var startupArgs = appBuilder.Properties["StartupArguments"];
            var args = startupArgs as string[];

            if (args != null && args.Any())
            {
                mLogger.LogInformation("Start processing startup arguments.");
                int length = args.Length;

                for (int i = 0; i < length; i++)
                {
                    // Switches are lowered before matching, so -StartupDelayMs and -startupdelayms
                    // are treated alike.
                    var arg = args[i].ToLower();
                    switch (arg)
                    {
                        case "-startupdelayms":
                        case "-serviceholdoffmillisec":
                            // The pre-increment consumes the value argument so the loop does not
                            // read it as a switch. For "-startupdelayms 2000", i moves to "2000"
                            // and the next iteration starts past it. A switch at the end of the
                            // array is dropped without a log line.
                            if (++i < length)
                            {
                                int delay;
                                if (int.TryParse(args[i], out delay))
                                {
                                    mLogger.LogInformation(string.Format("Delaying service startup for {0} milliseconds", delay));
                                    mLogger.LogInformation("...");
                                }
                                else
                                {
                                    mLogger.LogInformation(string.Format(
                                        "Ignoring '{0}' service startup command because time value failed to parse.", args[i]));
                                }
                            }
                            break;
                        // Any other argument, including a stray value, is logged as unrecognised
                        // and skipped.
                        default:
                            mLogger.LogInformation(string.Format(
                                "Ignoring '{0}' service startup command because it was unrecognised.", args[i]));
                            break;
                    }
                }
            }
        }
    }
}
