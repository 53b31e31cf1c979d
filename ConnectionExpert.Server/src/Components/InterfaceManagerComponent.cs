/*
 * Registers one logical-unit manager and two interface-id managers, told apart by the names
 * VISAInterfaceIds and SICLInterfaceIds, as shared instances. At configure time it walks the
 * interfaces held in the safe repository and marks their logical units and ids as reserved in
 * those managers. Configure relies on the instances that ConfigureServices registered.
 */
namespace ConnectionExpert.Server.Components
{
    using System.Collections.Generic;
    using System.Linq;

    using Connectivity.Common;

    using ConnectionExpert.Server.Framework;

    /// <summary>
    /// ConfigurationComponent class.
    /// </summary>
    public sealed class InterfaceManagerComponent : ServerComponent
    {
        /// <summary>
        /// Configures the server component.
        /// </summary>
        /// <param name="builder">The extension builder.</param>
        public override void Configure(IExtensionBuilder builder)
        {
            builder.ServiceProvider.GetDefaultLogger().LogInformation("Intializing interface and Lu Data.");

            IInstrumentSafeRepository db = builder.ServiceProvider.GetService<IInstrumentSafeRepository>();
            LUManager iManagerLu = builder.ServiceProvider.GetService<LUManager>();
            
            // The interface list is enumerated three times below, once per manager; a null result
            // skips every reservation.
            IEnumerable<ModelInterface> interfaces = db.GetInterfaces();
            if (interfaces != null)
            {
                foreach (ModelInterface storedInterface in interfaces)
                {
                    int lu = -1;
                    // A logical unit is reserved only when the manager already contains it and the
                    // stored text parses as an integer; for example "3" reserves 3. If either test
                    // fails, lu is never used, so the -1 start value is never reserved.
                    if (iManagerLu.ContainsLu(storedInterface.LogicalUnit) && int.TryParse(storedInterface.LogicalUnit, out lu))
                    {
                        iManagerLu.ReserveLu(lu);
                    }
                }
            }

            // The VISA and SICL id sets are filled in separate passes over the same list. Each
            // pass reserves an id only if its manager does not yet hold it, so an id shared by
            // several stored interfaces is reserved once.
            InterfaceIdManager visaInterfaceIds = builder.ServiceProvider.GetService<InterfaceIdManager>("VISAInterfaceIds");
            if (interfaces != null)
            {
                foreach (ModelInterface storedInterface in interfaces)
                {
                    if (!visaInterfaceIds.ContainsInterfaceId(storedInterface.VisaInterfaceId))
                    {
                        visaInterfaceIds.ReserveInterfaceId(storedInterface.VisaInterfaceId);
                    }
                }
            }

            InterfaceIdManager siclInterfaceIds = builder.ServiceProvider.GetService<InterfaceIdManager>("SICLInterfaceIds");
            if (interfaces != null)
            {
                foreach (ModelInterface storedInterface in interfaces)
                {
                    if (!siclInterfaceIds.ContainsInterfaceId(storedInterface.SiclInterfaceId))
                    {
                        siclInterfaceIds.ReserveInterfaceId(storedInterface.SiclInterfaceId);
                    }
                }
            }
        }

        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">The <see cref="IServiceCollection" />.</param>
        public override void ConfigureServices(IServiceCollection services)
        {
            // Each manager is registered as a ready-made instance. The two InterfaceIdManager
            // objects differ only by their registration names, which Configure must use exactly to
            // resolve them.
            LUManager luManager = new LUManager();
            services.TryRegisterInstance<LUManager>(luManager);

            InterfaceIdManager visaInterfaceManager = new InterfaceIdManager();
            services.TryRegisterInstance<InterfaceIdManager>("VISAInterfaceIds", visaInterfaceManager);

            InterfaceIdManager siclInterfaceManager = new InterfaceIdManager();
            services.TryRegisterInstance<InterfaceIdManager>("SICLInterfaceIds", siclInterfaceManager);            
        }
    }
}
