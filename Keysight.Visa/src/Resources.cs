/*
 * Looks up localized message strings by name from the assembly's embedded
 * "Keysight.Visa.Resources" set, using the current UI culture. The resource manager is built once
 * on first use and then shared, while each property re-reads its string on every access.
 */
using System.Globalization;

namespace Keysight.Visa
{
	/// <summary>
	/// Strings of Resources.resx.
	/// </summary>
	internal static class Resources
	{
		private static global::System.Resources.ResourceManager _resourceManager;

		private static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				// Created on the first read; every later read returns the same instance.
				if ( _resourceManager == null )
					_resourceManager = new global::System.Resources.ResourceManager( "Keysight.Visa.Resources", typeof( Resources ).Assembly );
				return _resourceManager;
			}
		}

		/// <summary>
		/// ResourceManager.GetString returns null when the name is found neither in the UI culture
		/// nor in its fallbacks.
		/// </summary>
		private static string Get( string name ) { return ResourceManager.GetString( name, CultureInfo.CurrentUICulture ); }

		internal static string ArrayIndexOutOfRange { get { return Get( "ArrayIndexOutOfRange" ); } }

		internal static string BufferCountOutOfRange { get { return Get( "BufferCountOutOfRange" ); } }

		internal static string BufferIndexOutOfRange { get { return Get( "BufferIndexOutOfRange" ); } }

		internal static string ArrayCountExceeds32BitLimitation { get { return Get( "ArrayCountExceeds32BitLimitation" ); } }

		internal static string EndStringNotSupportedForPointerBasedReads { get { return Get( "EndStringNotSupportedForPointerBasedReads" ); } }
	}
}
