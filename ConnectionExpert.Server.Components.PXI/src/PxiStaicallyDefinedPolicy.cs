namespace ConnectionExpert.Server.Components.PXI
{
	using ConnectionExpert.Server.Framework;
	using System;
	using System.Diagnostics.Contracts;
	using System.Linq;
	using System.Management;

	/// <summary>
	/// Provides an concrete implementation of an element definition policy that operates over the PXI API model. This policy
	/// is focused on the pxi backplane instrument, and will return positive results from invocation.
	/// </summary>
	/// <seealso cref="ConnectionExpert.Server.Components.PXI.IStaticallyDefinedPolicy" />
	public class PxiStaicallyDefinedPolicy : IStaticallyDefinedPolicy
	{
		private const string Pxi10Base = "pxi10";
		private const string ChassisSuffix = "::BACKPLANE";

		/// <summary>
		/// Determines whether the specified element is examined as a chassis.
		/// </summary>
		/// <param name="element">The element to probe.</param>
		/// <returns>
		///   <c>true</c> If the specified element is a PXI backplane or chassis.
		/// </returns>
		public bool IsStaticallyDefined(ModelElement element)
		{
			bool result = false;
			var parameter = element.Parent;
			if (((element as ModelChassis) != null) && (parameter != null))
			{
				result = (element as ModelChassis).ApplicableToStaticallyDefinedPolicy;
			}
			else
			{
				result = element.VisaName.Equals(PxiStaicallyDefinedPolicy.Pxi10Base, StringComparison.InvariantCultureIgnoreCase);
			}
			return result;
		}		
	}
}
