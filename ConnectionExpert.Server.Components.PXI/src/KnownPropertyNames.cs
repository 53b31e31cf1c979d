namespace ConnectionExpert.Server.Components.PXI
{
	/// <summary>
	/// Provides a set of known property names that can be used when accessing or querying a collection of properties associated
	/// with a platform object.
	/// </summary>
	public class KnownPropertyNames
	{
		/// <summary>
		/// The interface number property.
		/// </summary>		
		public const string InterfaceNumber = "InterfaceNumber";
    }
}
