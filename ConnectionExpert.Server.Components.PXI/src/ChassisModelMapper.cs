namespace ConnectionExpert.Server.Components.PXI
{
    using System;
    using ConnectionExpert.Framework;
    using ConnectionExpert.Server.Framework;
    using Connectivity.Common;

    /// <summary>
    /// Provides a component responsible for translating a platform instrument model element into a representation that
    /// is easily consummable by the PXI API layer. This is not directly reusable by different native API's, because the
    /// data it returns is not general purpose. Essentially this is a data translation layer. However, because it does
    /// return a generic dataset (the IMetaDictionary interface), it can be used directly with the nRIWrapper API, which
    /// does not utilize platform server models directly.
    /// </summary>
    /// <seealso cref="ConnectionExpert.Server.Framework.IModelMapper" />
    public sealed class ChassisModelMapper : IModelMapper
    {
        /// <summary>
        /// Maps the specified model instrument to a generic API native dataset.
        /// </summary>
        /// <param name="model">The raw model instrument.</param>
        /// <param name="action">The action that caused this command to be executed.</param>
        /// <returns>The translated dataset representation.</returns>
        public IMetaDictionary Map(ModelElement model, MergeActions action)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            ModelChassis chassis = model as ModelChassis;
            if (chassis != null)
            {
                return chassis.MakeSingleAceChassisRepresentation(action);
            }

            return new MetaDictionary();
        }
    }
}
