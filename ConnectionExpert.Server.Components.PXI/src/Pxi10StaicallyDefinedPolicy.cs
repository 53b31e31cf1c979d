using System;
using ConnectionExpert.Server.Framework;

namespace ConnectionExpert.Server.Components.PXI
{
    public class Pxi10StaicallyDefinedPolicy : IStaticallyDefinedPolicy
    {
        private const string Pxi10Base = "pxi10";
        
        // Specifies the suffix to use when checking for backplane resources
        private const string ChassisSuffix = "::BACKPLANE";
        
        /// <summary>
        /// Specifies if the given element is statically defined.
        /// </summary>
        /// <param name="element">The element to check</param>
        public bool IsStaticallyDefined(ModelElement element)
        {
            var isStaticallyDefined = false;

            // If the element is a chassis, check the parent name as well to avoid any conflicts
            // with user defined aliases/VISAnames
            var parent = element.Parent;
            if ((element is ModelChassis) && (parent != null))
            {
                isStaticallyDefined = parent.VisaName.Equals(Pxi10Base, StringComparison.InvariantCultureIgnoreCase) &&
                                      element.VisaName.EndsWith(ChassisSuffix);
            }
            else
            {
                isStaticallyDefined = element.VisaName.Equals(Pxi10Base, StringComparison.InvariantCultureIgnoreCase);
            }

            return isStaticallyDefined;
        }
    }
}
