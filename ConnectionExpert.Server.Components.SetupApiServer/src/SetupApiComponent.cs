using ConnectionExpert.Server.Components.RemoteIoServer;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;

namespace ConnectionExpert.Server.Components.SetupApiServer
  {
  /// <summary>
  /// A component that provides Setup API handling for the server.
  /// </summary>
  public class SetupApiServerComponent : ServerComponent
    {
    private const string SetupApiServerProvider = "SetupApiServerProvider";

    public override void Configure(IExtensionBuilder builder)
      {
      var apiRepo = builder.ServiceProvider.GetApiRepository();

      var apiProvider = builder.ServiceProvider.GetService<IApiProvider>(SetupApiServerProvider);

      // Register the supported Setup Apis with the Api Repository
      apiProvider.Register(apiRepo);
      }

    public override void ConfigureServices(IServiceCollection services)
      {
      services.TryAddEnumerable<IApiProvider, DorbelioSetupServer>(SetupApiServerProvider);
      }
    }
  }

// Duplicate of Connectivity.DorbelioSetupComponent's enums (the one definition, with every member): kept out of the build.
#if DORBELIO_SETUP_ENUMS_COPY
namespace Connectivity.DorbelioSetupComponent
  {
  /// <summary>
  /// Interface to OLS Setup user commands
  /// </summary>
  public enum DorbelioControlAction
    {
    /// <summary>
    /// stops running OLS
    /// </summary>
    STOP = 0,

    /// <summary>
    /// starts the OLS
    /// </summary>
    START = 1,

    /// <summary>
    /// restarts the OLS
    /// </summary>
    RESTART = 2
    }

  /// <summary>
  /// Status Codes returned by OLS Setup commands
  /// </summary>
  public enum DorbelioStatusCode
    {
    /// <summary>
    /// Successful command execution
    /// </summary>
    SUCCESS = 0,
    /// <summary>
    /// Failed command execution
    /// </summary>
    FAIL = 1
    }
  }
#endif
