/*
 * Declares a policy that decides, for a given model element, whether it is statically defined.
 */
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI
{
    public interface IStaticallyDefinedPolicy
    {
        bool IsStaticallyDefined(ModelElement element);
    }
}
