/*
 * Drives instrument discovery for one interface instance. Start resolves the processors and links
 * them into one dataflow chain: discovery, buffer, verify, buffer, model update, update post,
 * buffer, raw instrument update, buffer, clean-up. Discover, Verify, Update and AutoConfigure then
 * post WorkItems to the matching stage. Each call looks its processor up again and relies on
 * singleton registration to reach the same linked instance. Stop cancels the shared token source
 * and completes the first four stages and the context's schedulers.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Connectivity.Common;
using ConnectionExpert.Framework;
using ConnectionExpert.Server.Framework;

#endregion

namespace ConnectionExpert.Server.Components.Discovery
{
	/// <summary>
	/// Handles the discovery of instruments on one interface instance. 
	/// It implements all the entry points from outside for discovery.
	/// </summary>
	public class DefaultInstrumentDiscoveryEngine : IInstrumentDiscoveryEngine
	{
        #region Private Data Members
        private readonly IDictionary<string, object> mProperties = new Dictionary<string, object>();
		private readonly IServiceProvider mServiceProvider;
		private readonly CancellationTokenSource mTokenSource;
		private readonly IInstrumentDiscoveryContext mContext;
		private readonly ILogger mLogger;
		/// <summary>
		/// Guards Start and Stop so that repeated calls do not link the chain twice or cancel
		/// twice.
		/// </summary>
		private bool mIsStart;
		#endregion Private Data Members

		public DefaultInstrumentDiscoveryEngine(IInstrumentDiscoveryContext discoveryContext, ILoggerFactory loggerFactory)
		{
			mContext = discoveryContext;
			mServiceProvider = discoveryContext.ServiceProvider;
			mTokenSource = discoveryContext.CancellationToken;
		    mLogger = loggerFactory.CreateLogger("Discovery Engine");
		}

		public IServiceProvider ServiceProvider
		{
			get { return mServiceProvider; }
		}

		public CancellationTokenSource CancellationToken
		{
			get { return mTokenSource; }
		}

		public IDictionary<string, object> Properties
		{
			get { return mProperties; }
		}

		public IInstrumentDiscoveryEngine Start()
		{
			if (mIsStart)
			{
				return this;
			}
			// Set before linking, so if linking throws, the engine still counts as started and a
			// second Start does not retry.
			mIsStart = true;
			try
			{
				IDiscoveryProcessor discoveryProcessor = mServiceProvider.GetService<IDiscoveryProcessor>();
				IVerifyProcessor verifyProcessor = mServiceProvider.GetService<IVerifyProcessor>();
				IModelUpdateProcessor modelUpdateProcessor = mServiceProvider.GetService<IModelUpdateProcessor>();
				IUpdatePostProcessor updatePostProcessor = mServiceProvider.GetService<IUpdatePostProcessor>();
				IRawInstrumentUpdateProcessor rawInstrumentUpdateProcessor = mServiceProvider.GetService<IRawInstrumentUpdateProcessor>();
				CleanUpProcessor cleanUpProcessor = mServiceProvider.GetService<CleanUpProcessor>();
				// BufferProcessor is registered as transient, so each of these four lookups yields
				// a separate buffer for its place in the chain.
				var p1 = mServiceProvider.GetService<BufferProcessor>();
				var p2 = mServiceProvider.GetService<BufferProcessor>();
				var p3 = mServiceProvider.GetService<BufferProcessor>();
				var p4 = mServiceProvider.GetService<BufferProcessor>();
				// Each LinkTo returns the processor it was given, so the chain links every stage
				// to the next in the order written here.
				discoveryProcessor
					.LinkTo(p1)
					.LinkTo(verifyProcessor)
					.LinkTo(p2)
					.LinkTo(modelUpdateProcessor)
					.LinkTo(updatePostProcessor)
					.LinkTo(p3)
					.LinkTo(rawInstrumentUpdateProcessor)
					.LinkTo(p4)
					.LinkTo(cleanUpProcessor);
			}
			catch (Exception ex)
			{
				// Failures are logged, and Start still returns this without rethrowing.
				ex.Handle(mLogger, "DefaultInstrumentDiscoveryEngine.Start()");
			}

			return this;
		}

		public IInstrumentDiscoveryEngine Stop()
		{
			if (!mIsStart)
			{
				return this;
			}
			mIsStart = false;
			IDiscoveryProcessor discoveryProcessor = mServiceProvider.GetService<IDiscoveryProcessor>();
			IVerifyProcessor verifyProcessor = mServiceProvider.GetService<IVerifyProcessor>();
			IModelUpdateProcessor modelUpdateProcessor = mServiceProvider.GetService<IModelUpdateProcessor>();
			IUpdatePostProcessor updatePostProcessor = mServiceProvider.GetService<IUpdatePostProcessor>();
			// Cancelling first stops every block built with this token, so items still queued are
			// dropped rather than drained by the Complete calls that follow.
			mTokenSource.Cancel();
			discoveryProcessor.Complete();
			verifyProcessor.Complete();
			modelUpdateProcessor.Complete();
			updatePostProcessor.Complete();
			mContext.TaskSchedulers.Complete();
			return this;
		}

		public IInstrumentDiscoveryEngine AutoConfigure(IInterfaceAgent agent)
		{
			if (agent == null)
			{
				throw new ArgumentNullException("agent");
			}
			// Once Stop has cancelled the token, auto-configuration does nothing.
			if (CancellationToken.IsCancellationRequested)
			{
				return this;
			}

			IInstrumentRepository repository = mServiceProvider.GetService<IInstrumentRepository>();
			var specialHandlingForElement = new List<ModelInterface>();
			var requestTracker = new RequestTracker();
			try
			{
				var elements = agent.AutoConfigure(repository);
				if (elements == null || !elements.Any())
				{
					return this;
				}
				foreach (var modelInterface in elements)
				{
					if (modelInterface.SpecialHandlingNeedToClaimVisaIdInUse)
					{
						specialHandlingForElement.Add(modelInterface);
					}
					// All items for this agent share one RequestTracker, which is waited on after
					// the loop.
					var workItem = new WorkItem(modelInterface, WorkItemIntent.Create, requestTracker);
					workItem.AddTracking();
					workItem.Intent = WorkItemIntent.Create;
					// Auto-configured elements go straight to the model update stage and skip
					// discovery and verification.
					IInstrumentDiscoveryProcessor processor = mServiceProvider.GetService<IModelUpdateProcessor>();
					processor.Post(workItem);
				}

				// Returns false if the tracked items are not finished within the 20000 timeout;
				// the else branch then clears the tracker and logs the timeout.
				if (requestTracker.WaitForTrackedItemsToComplete(CancellationToken.Token,
				    20000))
				{
					string msg = string.Format("All AutoConfig for agent {0} is complete", agent.AgentName);
					mLogger.LogInformation(msg);
				}
				else
				{
					requestTracker.Clear();
					mLogger.LogInformation("Timeout exceeded for posting an AutoConfig update for the agent {0}",
					    agent.AgentName);
				}
			}
			catch (Exception ex)
			{
				string message =
				    string.Format(
				        "AutoConfig aborted. Error trapped during AutoConfig of agent {0}. ", agent.AgentName);
				ex.Handle(mLogger, message);
			}
			finally
			{
				// Runs on success, timeout and exception alike, so the tracker is always cleared
				// before returning.
				requestTracker.Clear();
				requestTracker = null;
			}
			return this;
		}

		public IInstrumentDiscoveryEngine Discover(WorkItem item)
		{
			// An item without an Element is accepted only when its Agent is an
			// INonTraditionalAgent; null items and any other element-less items are ignored
			// silently.
			if (item == null || (item.Element == null && !(item.Agent is INonTraditionalAgent)))
			{
				return this;
			}
			try
			{
				// Logs the element's AgentName when there is no Agent, otherwise the agent's
				// AgentId.
				mLogger.LogInformation("Request discovery for {0}", item.Agent == null ? item.Element.AgentName : item.Agent.AgentId);
				IInstrumentDiscoveryProcessor processor = mServiceProvider.GetService<IDiscoveryProcessor>();
				processor.Post(item);
			}
			catch (Exception ex)
			{
				// Discover does not add tracking itself, yet removes it when posting fails.
				item.RemoveTracking();
				// The cast to object lets both branches of the conditional share one type.
				string message = string.Format("Unable to add element {0} to the discovery queue.\nError is {1}", item.Element != null ? item.Element.VisaName : (object)item.Agent.AgentId, ex.Message);
				ex.Handle(mLogger, message);
			}
			return this;
		}

		public IInstrumentDiscoveryEngine Update(WorkItem item)
		{
			if (item == null || item.Element == null)
			{
				return this;
			}
			try
			{
				// Unlike Discover, Update adds tracking itself before it posts.
				item.AddTracking();
				IInstrumentDiscoveryProcessor processor = mServiceProvider.GetService<IModelUpdateProcessor>();
				processor.Post(item);
			}
			catch (Exception ex)
			{
				string message = string.Format("Unable to add element {0} to the data update queue.\nError is {1}", item.Element.VisaName, ex.Message);
				ex.Handle(mLogger, message);
			}
			return this;
		}

		public IInstrumentDiscoveryEngine Verify(WorkItem item)
		{
			// Verify throws on a null item, whereas Discover and Update ignore one.
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			try
			{
				IInstrumentDiscoveryProcessor processor =  mServiceProvider.GetService<IVerifyProcessor>();
				processor.Post(item);
			}
			catch (Exception ex)
			{
				string message = string.Format("Unable to add element {0} to the verify queue.", item.Element.VisaName);
				ex.Handle(mLogger, message);
			}
			return this;
		}
	}
}
