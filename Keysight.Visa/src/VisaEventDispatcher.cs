using System;
using System.Collections.Generic;
using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// Routes native VISA events of one session to the listeners registered per event type. The
	/// first listener of a type installs the native handler and enables the handler mechanism for
	/// that type; the last one removed disables and uninstalls it again.
	/// </summary>
	internal sealed class VisaEventDispatcher
	{
		private readonly VisaSession _session;
		private readonly uint _handle;
		private readonly Dictionary<EventType, List<IVisaEventListener>> _listeners = new Dictionary<EventType, List<IVisaEventListener>>();
		private readonly object _syncRoot = new object();
		// Kept in a field so the delegate the native library holds is not collected.
		private readonly NativeVisa32.EventHandler _handler;

		internal VisaEventDispatcher( VisaSession session, uint handle )
		{
			_session = session;
			_handle = handle;
			_handler = OnNativeEvent;
		}

		internal void AddEventListener( EventType eventType, IVisaEventListener listener )
		{
			lock ( _syncRoot )
			{
				List<IVisaEventListener> listeners;
				if ( !_listeners.TryGetValue( eventType, out listeners ) )
				{
					NativeWrapper.InstallHandler( _handle, eventType, _handler );
					try
					{
						NativeWrapper.EnableEvent( _handle, eventType, true );
					}
					catch
					{
						NativeWrapper.UninstallHandler( _handle, eventType, _handler );
						throw;
					}
					listeners = new List<IVisaEventListener>();
					_listeners.Add( eventType, listeners );
				}
				listeners.Add( listener );
			}
		}

		internal void RemoveEventListener( EventType eventType, IVisaEventListener listener )
		{
			lock ( _syncRoot )
			{
				List<IVisaEventListener> listeners;
				if ( !_listeners.TryGetValue( eventType, out listeners ) )
					return;
				int index = listeners.FindIndex( l => l.IsEquivalent( listener ) );
				if ( index < 0 )
					return;
				listeners.RemoveAt( index );
				if ( listeners.Count == 0 )
				{
					_listeners.Remove( eventType );
					Detach( eventType );
				}
			}
		}

		internal void Close()
		{
			lock ( _syncRoot )
			{
				foreach ( EventType eventType in _listeners.Keys )
					Detach( eventType );
				_listeners.Clear();
			}
		}

		private void Detach( EventType eventType )
		{
			NativeWrapper.DisableEvent( _handle, eventType, true );
			NativeWrapper.UninstallHandler( _handle, eventType, _handler );
		}

		private int OnNativeEvent( uint vi, uint eventType, uint context, IntPtr userHandle )
		{
			try
			{
				EventType type = (EventType)unchecked( (int)eventType );
				IVisaEventListener[] listeners;
				lock ( _syncRoot )
				{
					List<IVisaEventListener> registered;
					if ( !_listeners.TryGetValue( type, out registered ) )
						return NativeVisa32.StatusSuccess;
					listeners = registered.ToArray();
				}
				foreach ( IVisaEventListener listener in listeners )
					listener.OnEvent( _session, type, context );
			}
			catch ( Exception )
			{
				// An exception must not unwind into native code.
			}
			return NativeVisa32.StatusSuccess;
		}
	}
}
