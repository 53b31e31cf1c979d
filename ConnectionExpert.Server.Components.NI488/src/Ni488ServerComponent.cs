/*
 * Registers the NI-488 GPIB module as an IIoAgent implementation during service configuration,
 * while Configure adds nothing to the extension builder.
 */
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.NI488
{
	/// <summary>
	/// Ni488 server component
	/// </summary>
	public sealed class Ni488ServerComponent : ServerComponent
	{
		/// <inheritdoc/>
		public override void Configure(IExtensionBuilder builder)
		{
		}

		/// <inheritdoc/>
		public override void ConfigureServices(IServiceCollection services)
		{
			// Passes the module's agent id, the same value ModelInterfaceGpibNi488 stores as its
			// AgentName.
			services.TryAddEnumerable<IIoAgent, IoAgentModuleGpibNi488>(IoAgentModuleGpibNi488.GetAgentId());
		}
	}
}
