using System;
using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// A session to the native VISA default resource manager. It parses resource names and is the
	/// parent of the sessions opened from it; Dispose closes it (and so any session still open on it).
	/// </summary>
	public sealed class ResourceManager : IKeysightInternalResourceManager, IDisposable
	{
		private readonly object _syncRoot = new object();
		private bool _isDisposed;

		public ResourceManager()
		{
			Handle = NativeWrapper.OpenDefaultRM();
		}

		~ResourceManager()
		{
			Dispose();
		}

		/// <summary>
		/// Obtains the native VISA handle of the resource manager session.
		/// </summary>
		public uint Handle { get; private set; }

		/// <summary>
		/// Parses a resource name into its interface type, interface number and resource class.
		/// </summary>
		/// <exception cref="NativeVisaException">The name is malformed (VI_ERROR_INV_RSRC_NAME) or refers to nothing VISA knows.</exception>
		public ParseResult Parse( string resourceName )
		{
			CheckDisposed();
			if ( resourceName == null )
				throw new ArgumentNullException( "resourceName" );
			return NativeWrapper.ParseRsrcEx( Handle, resourceName );
		}

		public void Dispose()
		{
			lock ( _syncRoot )
			{
				if ( _isDisposed )
					return;
				_isDisposed = true;
				try
				{
					NativeWrapper.Close( Handle );
				}
				catch ( NativeVisaException )
				{
				}
			}
			GC.SuppressFinalize( this );
		}

		private void CheckDisposed()
		{
			if ( _isDisposed )
				throw new ObjectDisposedException( GetType().FullName );
		}

		#region IKeysightInternalResourceManager

		public string GetAttributeString( int attribute ) { CheckDisposed(); return NativeWrapper.GetAttributeString( Handle, attribute ); }

		public string GetAttributeString( int attribute, string extraInput ) { return GetAttributeString( attribute ); }

		public byte GetAttributeByte( int attribute ) { CheckDisposed(); return NativeWrapper.GetAttributeByte( Handle, attribute ); }

		public short GetAttributeInt16( int attribute ) { CheckDisposed(); return NativeWrapper.GetAttributeInt16( Handle, attribute ); }

		public int GetAttributeInt32( int attribute ) { CheckDisposed(); return NativeWrapper.GetAttributeInt32( Handle, attribute ); }

		public long GetAttributeInt64( int attribute ) { CheckDisposed(); return NativeWrapper.GetAttributeInt64( Handle, attribute ); }

		public bool GetAttributeBoolean( int attribute ) { CheckDisposed(); return NativeWrapper.GetAttributeBoolean( Handle, attribute ); }

		public void SetAttributeString( int attribute, string value ) { CheckDisposed(); NativeWrapper.SetAttributeString( Handle, attribute, value ); }

		public void SetAttributeByte( int attribute, byte value ) { CheckDisposed(); NativeWrapper.SetAttributeByte( Handle, attribute, value ); }

		public void SetAttributeInt16( int attribute, short value ) { CheckDisposed(); NativeWrapper.SetAttributeInt16( Handle, attribute, value ); }

		public void SetAttributeInt32( int attribute, int value ) { CheckDisposed(); NativeWrapper.SetAttributeInt32( Handle, attribute, value ); }

		public void SetAttributeInt64( int attribute, long value ) { CheckDisposed(); NativeWrapper.SetAttributeInt64( Handle, attribute, value ); }

		public void SetAttributeBoolean( int attribute, bool value ) { CheckDisposed(); NativeWrapper.SetAttributeBoolean( Handle, attribute, value ); }

		#endregion
	}
}
