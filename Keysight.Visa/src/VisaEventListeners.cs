/*
 * Adapts typed event handlers to the untyped listener interface that a session dispatches to.
 * OnEvent asks the concrete subclass to turn the native event type and context into an argument
 * object, then calls the wrapped handler with the session as sender. Each sealed subclass fixes
 * one argument type. The plain listener uses only the event type, while the interface-specific
 * ones hand the context to NativeWrapper.VisaEventUtility to build their arguments.
 */
using System;
using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// Calls one event handler with arguments built from the native event context. Two listeners
	/// are equivalent when they are of the same kind and wrap the same delegate, which is how a
	/// remove finds the listener an add registered.
	/// </summary>
	internal abstract class VisaEventListenerBase<TArgs> : IVisaEventListener where TArgs : VisaEventArgs
	{
		/// <summary>
		/// May be null; the listener then stays registrable but does nothing when fired.
		/// </summary>
		private readonly EventHandler<TArgs> _handler;

		protected VisaEventListenerBase( EventHandler<TArgs> handler )
		{
			_handler = handler;
		}

		/// <summary>
		/// Called once per delivered event, so each handler call gets a fresh argument object.
		/// </summary>
		protected abstract TArgs CreateEventArgs( EventType eventType, uint context );

		public void OnEvent( IVisaSession session, EventType eventType, uint context )
		{
			// With a null handler, CreateEventArgs is skipped, so the native context is never
			// read.
			if ( _handler != null )
				_handler( session, CreateEventArgs( eventType, context ) );
		}

		public bool IsEquivalent( IVisaEventListener listener )
		{
			VisaEventListenerBase<TArgs> other = listener as VisaEventListenerBase<TArgs>;
			// The cast alone would accept a different subclass with the same TArgs; the GetType
			// check rules that out. The static Equals treats two null handlers as equal, and
			// compares delegates by target and method, so two delegate instances created
			// separately from the same method on the same object match.
			return other != null && other.GetType() == GetType() && Equals( other._handler, _handler );
		}
	}

	internal sealed class VisaEventListener : VisaEventListenerBase<VisaEventArgs>
	{
		public VisaEventListener( EventHandler<VisaEventArgs> handler ) : base( handler ) { }

		/// <summary>
		/// The context is ignored, so this listener never calls into the native wrapper.
		/// </summary>
		protected override VisaEventArgs CreateEventArgs( EventType eventType, uint context ) { return new VisaEventArgs( eventType ); }
	}

	internal sealed class GpibControllerInChargeEventListener : VisaEventListenerBase<GpibControllerInChargeEventArgs>
	{
		public GpibControllerInChargeEventListener( EventHandler<GpibControllerInChargeEventArgs> handler ) : base( handler ) { }

		/// <summary>
		/// The context value is passed through unchanged, and the event type is unused.
		/// </summary>
		protected override GpibControllerInChargeEventArgs CreateEventArgs( EventType eventType, uint context ) { return NativeWrapper.VisaEventUtility.CreateGpibControllerInChargeEventArgs( context ); }
	}

	internal sealed class PxiInterruptEventListener : VisaEventListenerBase<PxiInterruptEventArgs>
	{
		public PxiInterruptEventListener( EventHandler<PxiInterruptEventArgs> handler ) : base( handler ) { }

		protected override PxiInterruptEventArgs CreateEventArgs( EventType eventType, uint context ) { return NativeWrapper.VisaEventUtility.CreatePxiInterruptEventArgs( context ); }
	}

	internal sealed class UsbInterruptEventListener : VisaEventListenerBase<UsbInterruptEventArgs>
	{
		public UsbInterruptEventListener( EventHandler<UsbInterruptEventArgs> handler ) : base( handler ) { }

		protected override UsbInterruptEventArgs CreateEventArgs( EventType eventType, uint context ) { return NativeWrapper.VisaEventUtility.CreateUsbInterruptEventArgs( context ); }
	}

	internal sealed class VxiInterruptEventListener : VisaEventListenerBase<VxiInterruptEventArgs>
	{
		public VxiInterruptEventListener( EventHandler<VxiInterruptEventArgs> handler ) : base( handler ) { }

		protected override VxiInterruptEventArgs CreateEventArgs( EventType eventType, uint context ) { return NativeWrapper.VisaEventUtility.CreateVxiInterruptEventArgs( context ); }
	}

	internal sealed class VxiSignalProcessorEventListener : VisaEventListenerBase<VxiSignalProcessorEventArgs>
	{
		public VxiSignalProcessorEventListener( EventHandler<VxiSignalProcessorEventArgs> handler ) : base( handler ) { }

		protected override VxiSignalProcessorEventArgs CreateEventArgs( EventType eventType, uint context ) { return NativeWrapper.VisaEventUtility.CreateVxiSignalProcessorEventArgs( context ); }
	}

	internal sealed class VxiTriggerEventListener : VisaEventListenerBase<VxiTriggerEventArgs>
	{
		public VxiTriggerEventListener( EventHandler<VxiTriggerEventArgs> handler ) : base( handler ) { }

		protected override VxiTriggerEventArgs CreateEventArgs( EventType eventType, uint context ) { return NativeWrapper.VisaEventUtility.CreateVxiTriggerEventArgs( context ); }
	}
}
