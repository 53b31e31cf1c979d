namespace ConnectionExpert.Server.Components.PXI
{
	using ConnectionExpert.Server.Framework;
	using Connectivity.Common;
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Provides extension methods that fit the standard core calls defined for a service provider.
	/// </summary>
	public static class StaticallyDefinedPolicyExtensions
	{
		/// <summary>
		/// Determines whether the specified element is statically defined by invoking all the known policy definitions.
		/// </summary>
		/// <param name="serviceProvider">The service provider.</param>
		/// <param name="element">The element.</param>
		/// <returns>
		/// <c>true</c> if the specified element is statically defined; otherwise, <c>false</c>.
		/// </returns>
		/// <exception cref="System.ArgumentNullException">serviceProvider.</exception>
		public static bool IsStaticallyDefined(this IServiceProvider serviceProvider, ModelElement element)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException(nameof(serviceProvider));
			}

			IEnumerable<IStaticallyDefinedPolicy> classes = serviceProvider.GetServices<IStaticallyDefinedPolicy>();
			bool staticallyDefined = false;
			if(classes != null)
			{
				classes.ForEach(x =>
				{
					staticallyDefined |= x.IsStaticallyDefined(element);
				});
			}
			return staticallyDefined;
		}
	}
}
