namespace ConnectionExpert.Server.Components.PXI
{
    using System;
    using ConnectionExpert.Server.Framework;
    using Connectivity.Common;

    /// <summary>
    /// Provides a component responsible for translating a platform instrument model element into a representation that
    /// is easily consummable by the PXI API layer. This is not directly reusable by different native API's, because the
    /// data it returns is not general purpose. Essentially this is a data translation layer. However, because it does
    /// return a generic dataset (the IMetaDictionary interface), it can be used directly with the nRIWrapper API, which
    /// does not utilize platform server models directly..
    /// </summary>
    public sealed class ChassisModelPublisher
    {
        /// <summary>
        /// Publishes changes for the specified model chassis instrument.
        /// </summary>
        /// <param name="publisher">The publisher service.</param>
        /// <param name="model">The model chassis element.</param>
        /// <param name="change">The change action being executed.</param>
        public void Publish(INotificationPublisher publisher, ModelElement model, MergeActions change)
        {
            if (publisher == null)
            {
                throw new ArgumentNullException(nameof(publisher));
            }

            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            ModelChassis mc = model as ModelChassis;
            if (mc == null)
            {
                return;
            }

            var rep = mc.MakeSingleAceChassisRepresentation(change);
            publisher.Publish("ChassisChanges", rep);
        }
    }
}
