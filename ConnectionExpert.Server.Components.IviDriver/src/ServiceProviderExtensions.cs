/*
 * Helpers for the IVI driver component: finding the driver agent among the registered internal
 * agents, publishing driver and SFP lists as a notification, and converting models to metadata
 * dictionaries.
 */
using System;
using System.Linq;
using ConnectionExpert.Framework;
using ConnectionExpert.Framework.Internal;
using ConnectionExpert.DataContracts;
using ConnectionExpert.Server.Framework;
using Connectivity.Common;
using System.Collections.Generic;

namespace ConnectionExpert.Server.Components.IviDriver
{
    public static class ServiceProviderExtensions
    {
        public static InternalAgentIviDrivers GetIviDriverAgent(this IServiceProvider serviceProvider)
        {
            // Takes the first match, and returns null when no InternalAgentIviDrivers is among the
            // registered internal agents.
            return serviceProvider.GetServices<IInternalAgent>().FirstOrDefault(x => x is InternalAgentIviDrivers) as InternalAgentIviDrivers;
        }

        public static void PublishIviDriverNotification(this INotificationPublisher publisher, IEnumerable<RawDriverModel> iviDrivers, IEnumerable<RawSfpModel> sfpDrivers)
        {
            // If either list is null, nothing is published.
            if (iviDrivers == null || sfpDrivers == null)
            {
                return;
            }

            var notification = new MetaDictionary();

            // Each model is converted through ToMetadata, so the lists hold metadata dictionaries
            // rather than the model objects.
            notification["SfpDrivers"] = new MetaList(sfpDrivers.Select(x => x.ToMetadata()));
            notification["IviDrivers"] = new MetaList(iviDrivers.Select(x => x.ToMetadata()));

            // Subscribers receive a dictionary with SfpDrivers and IviDrivers lists under the name
            // DriverUpdates.
            publisher.Publish(@"DriverUpdates", notification);
        }

        public static IMetaDictionary ToMetadata(this RawDriverModel model)
        {
            // Both overloads use the same ConvertTo conversion, so drivers and SFPs share one
            // metadata shape.
            return model.ConvertTo<MetaDictionary>();
        }

        public static IMetaDictionary ToMetadata(this RawSfpModel model)
        {
            return model.ConvertTo<MetaDictionary>();
        }
    }

}
