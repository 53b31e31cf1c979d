/*
 * Registers the remote ASRL agent, keyed by its agent id, and the serial-number updater with the
 * server's services. Configure adds no extensions.
 */
using Connectivity.Common;
using ConnectionExpert.Server.Framework;
namespace ConnectionExpert.Server.Components.RemoteAsrl
{
  public sealed class RemoteAsrlServerComponent : ServerComponent
  {
    public override void Configure(IExtensionBuilder builder)
    {
    }

    public override void ConfigureServices(IServiceCollection services)
    {
      services.TryAddEnumerable<IIoAgent, IoAgentModuleAsrlRemote>(IoAgentModuleAsrlRemote.GetAgentId());
      services.TryAddEnumerable<IInstrumentDataPackageUpdater, RemoteAsrlInstrumentInfoUpdater>();
    }
  }
}
