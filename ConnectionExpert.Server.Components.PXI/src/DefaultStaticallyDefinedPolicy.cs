namespace ConnectionExpert.Server.Components.PXI
{
	using ConnectionExpert.Server.Framework;

	/// <summary>
	/// Provides an concrete implementation of an element definition policy that returns inconclusive results in all
	/// cases. Defined when we have a collection of element policies and are uncertain as to the target instrument type.
	/// </summary>
	/// <seealso cref="ConnectionExpert.Server.Components.PXI.IStaticallyDefinedPolicy" />
	public class DefaultStaticallyDefinedPolicy : IStaticallyDefinedPolicy
	{
		/// <summary>
		/// Determines whether the specified element is statically defined.
		/// </summary>
		/// <param name="element">The element.</param>
		/// <returns>
		///   <c>true</c> if the specified element is statically defined; otherwise, <c>false</c>.
		/// </returns>
		public bool IsStaticallyDefined(ModelElement element)
		{
			return false;
		}
	}
}
