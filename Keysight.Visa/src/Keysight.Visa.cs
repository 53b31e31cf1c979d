/*
 * Holds one open VISA session to an instrument resource and routes every operation through a
 * native handle obtained at construction. The constructor checks the resource name, creates a
 * private ResourceManager, opens the handle and attaches an event dispatcher. Dispose reverses
 * this under a lock: it detaches the dispatcher, closes the handle and then disposes the resource
 * manager. Typed attribute accessors convert their enum to an int and pass through _native into
 * the int overloads, which alone check for disposal and call NativeWrapper. Every event wait ends
 * in one core WaitOnEvent, which reads the actual event type from the returned event and builds
 * matching event arguments.
 */
using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using Ivi.Visa;

namespace Keysight.Visa
{
	/// <summary>
	/// Represents a session between a client and a resource.
	/// </summary>
	[SuppressMessage( "Microsoft.Design", "CA1063:ImplementIDisposableCorrectly" )]
	public abstract class VisaSession : IVisaSession, IKeysightNativeVisaSession, INativeVisaSession
	{
	#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the VisaSession class.
		/// </summary>
		/// <param name="sessionType">The type of session being created.</param>
		/// <param name="resourceName">Resource name of the resource to create a session to.</param>
		/// <param name="accessModes">Modes that will be used when creating the session</param>
		/// <param name="timeoutMilliseconds">Default timeout value to be used by this session.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		protected VisaSession( SessionType sessionType, string resourceName, AccessModes accessModes, int timeoutMilliseconds )
		{
			// Empty names are rejected as well as null ones, and this happens before any native
			// resource exists, so a failed check leaves nothing to release.
			if ( String.IsNullOrEmpty( resourceName ) )
				throw new ArgumentNullException( "resourceDescriptor" );
			// VisaUtility judges the name against the requested session type. A name that fails
			// raises ArgumentOutOfRangeException, again before any handle is opened.
			if ( !VisaUtility.IsResourceNameValidForSessionType( resourceName, sessionType ) )
				throw new ArgumentOutOfRangeException( "resourceName", "The resource name is not valid for this session type." );

			this.IsDisposed = false;
			// The lock object is created before anything that can fail natively. Once construction
			// gets past validation, Dispose can therefore always synchronize, even when it is
			// called from the finalizer.
			this.IsDisposedSyncRoot = new object();
			// Each session creates and owns its own manager, and Dispose disposes it. Code that
			// reads it through the ResourceManager property should not use it after this session
			// is disposed.
			this.ResourceManager = new ResourceManager();
			// The open needs the manager's handle, so the manager has to exist first. If Open
			// throws, the finalizer's Dispose still disposes the manager and discards any failure
			// from closing the handle that never opened.
			this.InternalHandle = NativeWrapper.Open( this.ResourceManager.Handle, resourceName, accessModes, timeoutMilliseconds );
			// The dispatcher is bound to the opened handle, so it can only be created after Open
			// succeeds. AddEventListener and RemoveEventListener forward to it.
			this.eventDispatcher = new VisaEventDispatcher( this, this.InternalHandle );

			this.SessionType = sessionType;
			// Pointing _native at this instance makes the typed attribute overloads below reach
			// this class's own explicit INativeVisaSession implementations.
			this._native = this;
		}

		/// <summary>
		/// Initializes a new instance of the VisaSession class.
		/// </summary>
		/// <param name="sessionType">The type of session being created.</param>
		/// <param name="resourceName">Resource name of the resource to create a session to.</param>
		/// <param name="accessModes">Modes that will be used when creating the session</param>
		/// <param name="timeout">Default timeout value to be used by this session.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		protected VisaSession( SessionType sessionType, string resourceName, AccessModes accessModes, TimeSpan timeout )
			: this( sessionType, resourceName, accessModes, VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ) )
		{
		}
		#endregion

		#region Destructor
		/// <summary>
		/// The finalizer runs the same cleanup as Dispose. A session that is never disposed
		/// therefore still has its dispatcher closed, its handle closed and its manager disposed
		/// when it is collected.
		/// </summary>
		~VisaSession()
		{
			this.Dispose( false );
		}
		#endregion

		#region Public Methods

		[SuppressMessage( "Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly" )]
		public void Dispose()
		{
			// Cleanup runs first and finalization is suppressed afterwards, so the finalizer will
			// not repeat the work.
			this.Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// The disposing flag does not change which steps run: both the Dispose path and the
		/// finalizer path close events and the handle and dispose the manager. The IsDisposed check
		/// inside the lock makes repeated or concurrent calls do the work only once.
		/// </summary>
		protected void Dispose( bool disposing )
		{
			// The sync root is null only when the constructor threw during argument validation. In
			// that case no handle or manager was created and there is nothing to release.
			if ( this.IsDisposedSyncRoot != null )
			{
				lock ( this.IsDisposedSyncRoot )
				{
					if ( this.IsDisposed )
						return;

					// Event cleanup comes before closing the handle because the dispatcher was
					// registered against that handle. Any exception from either step is discarded,
					// so the manager is still disposed and the session is still marked disposed.
					try
					{
			            ClearEventsForDispose();

						NativeWrapper.Close( this.InternalHandle );
					}
					catch
					{
					}
					
					// The manager is nulled after disposal so that it is not disposed twice. The
					// ResourceManager property returns null from then on.
					if ( this.ResourceManager != null )
					{
						this.ResourceManager.Dispose();
						this.ResourceManager = null;
					}
					

					// This is set last, inside the lock. From here on CheckDisposed makes every
					// guarded member throw ObjectDisposedException.
					this.IsDisposed = true;
				}
			}
		}

	    /// <summary>
	    /// Virtual so that derived sessions can release further event state before the handle is
	    /// closed. An override that does not call this base version leaves the dispatcher open,
	    /// since this is the only place it is closed.
	    /// </summary>
	    internal virtual void ClearEventsForDispose()
        {
            // Unregister the event dispatcher from native VISA.
            if (this.eventDispatcher != null)
            {
                this.eventDispatcher.Close();
            }
        }

		/// <summary>
		/// Throws with the runtime type's full name, so a derived session class names itself in the
		/// exception.
		/// </summary>
		internal void CheckDisposed()
		{
			if ( this.IsDisposed )
			{
				throw new ObjectDisposedException( this.GetType().FullName );
			}
		}

		internal bool IsDisposed { get; set; }

		internal object IsDisposedSyncRoot { get; set; }
		#endregion

		#region Internal Events & Event Handlers
		/// <summary>
		/// Registering a listener counts as enabling an event, which afterwards blocks any write to
		/// EventQueueCapacity.
		/// </summary>
		internal void AddEventListener( EventType eventType, IVisaEventListener listener )
		{
			this._hasEnabledAnyEvent = true;
			this.eventDispatcher.AddEventListener( eventType, listener );
		}

		/// <summary>
		/// Removing a listener does not reset _hasEnabledAnyEvent, so the capacity stays locked
		/// once any listener has been added.
		/// </summary>
		internal void RemoveEventListener( EventType eventType, IVisaEventListener listener )
		{
			this.eventDispatcher.RemoveEventListener( eventType, listener );
		}
		#endregion

		#region Implementation of IVisaSession

		/// <summary>
		/// Disables notification of the occurrence of the specified event
		/// for the specified mechanisms on this resource. 
		/// </summary>
		/// <param name="eventType">Logical event identifier that is to be disabled from further notification.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void DisableEvent( EventType eventType )
		{
			this.CheckDisposed();
			// Disabling does not clear _hasEnabledAnyEvent, so the capacity remains locked after
			// an event has been enabled and disabled again.
			NativeWrapper.DisableEvent( this.InternalHandle, eventType, false );
		}

		/// <summary>
		/// Discards event occurrences for specified event types and mechanisms in this resource. 
		/// </summary>
		/// <param name="eventType">Logical event identifier whose events are to be discarded.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void DiscardEvents( EventType eventType )
		{
			this.CheckDisposed();
			
			// Drops occurrences already queued on this handle for the given type. It does not
			// disable further notification; DisableEvent does that.
			NativeWrapper.DiscardEvents( this.InternalHandle, eventType, false );
		}

		/// <summary>
		/// Enables notification of the occurrence of the specified event
		/// for the specified mechanism on this resource. 
		/// </summary>
		/// <param name="eventType">Logical event identifier that is to be enabled for notification.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void EnableEvent( EventType eventType )
		{
			this.CheckDisposed();
			// The flag is raised before the native call, so the capacity becomes fixed even if
			// enabling then fails.
			_hasEnabledAnyEvent = true;

			NativeWrapper.EnableEvent( this.InternalHandle, eventType, false );
		}

		/// <summary>
		/// Obtains or sets a value specifying the maximum number of events that can be stored in the event queue.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public int EventQueueCapacity
		{
			get
			{
				this.CheckDisposed();
				return this._native.GetAttributeInt32( KeysightAttributeInt32.MaximumEventQueueLength );
			}
			set
			{
				// The order rule is checked before both the range and disposal. A late write on a
				// disposed session therefore reports ArgumentException rather than
				// ObjectDisposedException.
				if ( this._hasEnabledAnyEvent )
					throw new ArgumentException( "EventQueueCapacity may not be set after calling EnableEvent(), BeginRead() or BeginWrite(), or after registering an event handler for an event." );
				// Accepted values run from 1 to 32767 inclusive. For example, 100 passes, while 0
				// or 40000 throw ArgumentOutOfRangeException.
				if ( value < 1 || value > Int16.MaxValue )
					throw new ArgumentOutOfRangeException( "EventQueueCapacity must be set to a value between 1 and Int16.MaxValue, inclusive." );

				this.CheckDisposed();
				this._native.SetAttributeInt32( KeysightAttributeInt32.MaximumEventQueueLength, value );
			}
		}

		/// <summary>
		/// Obtains a unique identifier of a hardware interface that is tied to this resource.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public string HardwareInterfaceName
		{
			get
			{
				this.CheckDisposed();
				// Like the other attribute properties, this goes through _native into the guarded
				// int overload, so the disposal check runs a second time there.
				return this._native.GetAttributeString( KeysightAttributeString.InterfaceName );
			}
		}

		/// <summary>
		/// Obtains a unique number corresponding to a hardware interface that is tied to this resource. 
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public short HardwareInterfaceNumber
		{
			get
			{
				this.CheckDisposed();
				return this._native.GetAttributeInt16( KeysightAttributeInt16.InterfaceNumber );
			}
		}

		/// <summary>
		/// Obtains the type of the hardware interface that is tied to this resource.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public HardwareInterfaceType HardwareInterfaceType
		{
			get
			{
				this.CheckDisposed();
				// Read through a dedicated NativeWrapper call rather than the attribute path. The
				// resource class special case in GetAttributeString depends on this value.
				return NativeWrapper.GetInterfaceType( this.InternalHandle );
			}
		}

		/// <summary>
		/// Establishes exclusive access to this resource, and waits infinitely until the resource is unlocked.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void LockResource()
		{
			// -1 is the value the int overload documents as waiting without limit.
			this.LockResource( -1 );
		}

		/// <summary>
		/// Establishes exclusive access to this resource, and waits only until the specified timeout
		/// expires for the resource to be unlocked.
		/// </summary>
		/// <param name="timeoutMilliseconds">A timeout value. Specify -1 to wait infinitely for the resource to be unlocked.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void LockResource( int timeoutMilliseconds )
		{
			this.CheckDisposed();

			// The key argument is null for an exclusive lock. The result of Lock is discarded,
			// since this overload returns nothing to the caller.
			NativeWrapper.Lock( this.InternalHandle, ResourceLockState.ExclusiveLock, timeoutMilliseconds, null );
		}

		/// <summary>
		/// Establishes exclusive access to this resource, and waits until the specified timeout
		/// expires for the resource to be unlocked.
		/// </summary>
		/// <param name="timeout">A timeout value.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void LockResource( TimeSpan timeout )
		{
			// VisaUtility converts TimeSpan timeouts to milliseconds, so the same int overload and
			// its -1 convention apply.
			this.LockResource( VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ) );
		}

		/// <summary>
		/// Establishes shared access to this resource with a specified key, and waits only until the specified timeout
		/// expires for the resource to be unlocked.
		/// </summary>
		/// <param name="timeoutMilliseconds">A timeout value. Specify -1 to wait infinitely for the resource to be unlocked.</param>
		/// <param name="sharedKey">Requested access key to be used for sharing.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public string LockResource( int timeoutMilliseconds, string sharedKey )
		{
			this.CheckDisposed();

			// A null key is replaced with an empty string before the native call. The string
			// returned is whatever the native lock call produced as the access key.
			sharedKey = ( null == sharedKey ) ? String.Empty : sharedKey;

			return NativeWrapper.Lock( this.InternalHandle, ResourceLockState.SharedLock, timeoutMilliseconds, sharedKey );
		}

		/// <summary>
		/// Establishes shared access to this resource with a specified key, and waits until the specified timeout
		/// expires for the resource to be unlocked.
		/// </summary>
		/// <param name="timeout">A timeout value.</param>
		/// <param name="sharedKey">Requested access key to be used for sharing.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public string LockResource( TimeSpan timeout, string sharedKey )
		{
			return this.LockResource( VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ), sharedKey );
		}

		/// <summary>
		/// Obtains the resource type.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public string ResourceClass
		{
			get
			{
				this.CheckDisposed();
				return this._native.GetAttributeString( KeysightAttributeString.ResourceClass );
			}
		}

		/// <summary>
		/// Obtains the resource implementation version.
		/// </summary>
		public Version ResourceImplementationVersion
		{
			get
			{
				// Version, manufacturer id and manufacturer name come from library-wide values in
				// VisaUtility and skip the disposal check, so they stay readable after Dispose.
				return VisaUtility.ImplementationVersion;
			}
		}

		/// <summary>
		/// Obtains information about the state of the locking of the resource.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public ResourceLockState ResourceLockState
		{
			get
			{
				this.CheckDisposed();
				return NativeWrapper.GetResourceLockState( this.InternalHandle );
			}
		}

		/// <summary>
		/// Obtains the VISA manufacturer ID.
		/// </summary>
		public short ResourceManufacturerId
		{
			get
			{
				return VisaUtility.ManufacturerID;
			}
		}

		/// <summary>
		/// Obtains the VISA manufacturer name.
		/// </summary>
		public string ResourceManufacturerName
		{
			get
			{
				return VisaUtility.ManufacturerName;
			}
		}

		/// <summary>
		/// Obtains the resource name.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public string ResourceName
		{
			get
			{
				this.CheckDisposed();
				return this._native.GetAttributeString( KeysightAttributeString.ResourceName );
			}
		}

		/// <summary>
		/// Obtains the VISA specification implemented.
		/// </summary>
		public Version ResourceSpecificationVersion
		{
			get
			{
				return VisaUtility.SpecificationVersion;
			}
		}

		/// <summary>
		/// Obtains or sets a value specifying if event handlers should be synchronized.
		/// It is set to true by default in VisaSession.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public bool SynchronizeCallbacks
		{
			get
			{
				this.CheckDisposed();
				// Kept only in this managed field, not in a native attribute; its initial value is
				// true.
				return this._synchronizeCallbacks;
			}
			set
			{
				this.CheckDisposed();
				this._synchronizeCallbacks = value;
			}
		}

		/// <summary>
		/// Obtains or sets the VISA timeout value.
		/// A value specifying the minimum timeout to use when accessing resources associated with this session.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public int TimeoutMilliseconds
		{
			get
			{
				this.CheckDisposed();

				// The native timeout attribute is read on every access and nothing is cached. The
				// setter passes any value to the native layer without a range check here.
				return this._native.GetAttributeInt32( KeysightAttributeInt32.TimeoutValue );
			}
			set
			{
				this.CheckDisposed();
				this._native.SetAttributeInt32( KeysightAttributeInt32.TimeoutValue, value );
			}
		}

		/// <summary>
		/// Relinquishes a lock for the specified open resource.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public void UnlockResource()
		{
			this.CheckDisposed();
			// Releases the lock this session holds, whether it was taken as exclusive or shared.
			NativeWrapper.Unlock( this.InternalHandle );
		}

		/// <summary>
		/// Waits infinitely for an occurrence of the specified event.
		/// </summary>
		/// <param name="eventType">Logical event identifier to wait for.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public VisaEventArgs WaitOnEvent( EventType eventType )
		{
			EventQueueStatus status;
			// The public overloads do no disposal check of their own; the core int overload does
			// it before waiting. Each one unwraps the result through TakeEventArgs, so the native
			// event wrapper is disposed before the caller sees the arguments.
			return TakeEventArgs( ( (INativeVisaSession)this._native ).WaitOnEvent( (int)eventType, -1, out status ) );
		}

		/// <summary>
		/// Waits infinitely for an occurrence of the specified event and reports the event queue status.
		/// </summary>
		/// <param name="eventType">Logical event identifier to wait for.</param>
		/// <param name="status">Status of the event queue.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public VisaEventArgs WaitOnEvent( EventType eventType, out EventQueueStatus status )
		{
			return TakeEventArgs( ( (INativeVisaSession)this._native ).WaitOnEvent( (int)eventType, -1, out status ) );
		}

		/// <summary>
		/// Waits for an occurrence of the specified event until the specified timeout expires.
		/// </summary>
		/// <param name="eventType">Logical event identifier to wait for.</param>
		/// <param name="timeoutMilliseconds">A timeout value. Specify -1 to wait infinitely.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public VisaEventArgs WaitOnEvent( EventType eventType, int timeoutMilliseconds )
		{
			EventQueueStatus status;
			return TakeEventArgs( ( (INativeVisaSession)this._native ).WaitOnEvent( (int)eventType, timeoutMilliseconds, out status ) );
		}

		/// <summary>
		/// Waits for an occurrence of the specified event until the specified timeout expires.
		/// </summary>
		/// <param name="eventType">Logical event identifier to wait for.</param>
		/// <param name="timeout">A timeout value.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public VisaEventArgs WaitOnEvent( EventType eventType, TimeSpan timeout )
		{
			EventQueueStatus status;
			return TakeEventArgs( ( (INativeVisaSession)this._native ).WaitOnEvent( (int)eventType, VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ), out status ) );
		}

		/// <summary>
		/// Waits for an occurrence of the specified event until the specified timeout expires
		/// and reports the event queue status.
		/// </summary>
		/// <param name="eventType">Logical event identifier to wait for.</param>
		/// <param name="timeoutMilliseconds">A timeout value. Specify -1 to wait infinitely.</param>
		/// <param name="status">Status of the event queue.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public VisaEventArgs WaitOnEvent( EventType eventType, int timeoutMilliseconds, out EventQueueStatus status )
		{
			return TakeEventArgs( ( (INativeVisaSession)this._native ).WaitOnEvent( (int)eventType, timeoutMilliseconds, out status ) );
		}

		/// <summary>
		/// Waits for an occurrence of the specified event until the specified timeout expires
		/// and reports the event queue status.
		/// </summary>
		/// <param name="eventType">Logical event identifier to wait for.</param>
		/// <param name="timeout">A timeout value.</param>
		/// <param name="status">Status of the event queue.</param>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public VisaEventArgs WaitOnEvent( EventType eventType, TimeSpan timeout, out EventQueueStatus status )
		{
			return TakeEventArgs( ( (INativeVisaSession)this._native ).WaitOnEvent( (int)eventType, VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ), out status ) );
		}

		/// <summary>
		/// Takes the EventArgs reference first and only then disposes the wrapper that holds the
		/// returned event handle. Callers of the public overloads therefore receive only managed
		/// event data.
		/// </summary>
		private static VisaEventArgs TakeEventArgs( INativeVisaEventArgs nativeEventArgs )
		{
			VisaEventArgs eventArgs = nativeEventArgs.EventArgs;
			( (IDisposable)nativeEventArgs ).Dispose();
			return eventArgs;
		}

		Int32 INativeVisaSession.Handle
		{
			get
			{
				// Casts the unsigned handle to Int32 to satisfy the interface's signed Handle
				// member.
				return (int)this.InternalHandle;
			}
		}

		void INativeVisaSession.DisableEvent( int eventType )
		{
			// The int-based interface members cast to EventType and reuse the public methods. They
			// therefore share the same disposal check and, for EnableEvent, the same capacity
			// flag.
			this.DisableEvent( (EventType)eventType );
		}

		void INativeVisaSession.DiscardEvents( int eventType )
		{
			this.DiscardEvents( (EventType)eventType );
		}

		void INativeVisaSession.EnableEvent( int eventType )
		{
			this.EnableEvent( (EventType)eventType );
		}

		byte IKeysightNativeVisaSession.GetAttributeByte( KeysightAttributeByte attribute )
		{
			// Each Keysight-enum and NativeVisaAttribute overload only casts its enum to int and
			// calls the int overload through _native. The int overloads are where disposal is
			// checked and NativeWrapper is called.
			return ( (INativeVisaSession)this._native ).GetAttributeByte( (int)attribute );
		}

		byte INativeVisaSession.GetAttributeByte( int attribute )
		{
			this.CheckDisposed();
			return NativeWrapper.GetAttributeByte( this.InternalHandle, attribute );
		}

		byte INativeVisaSession.GetAttributeByte( NativeVisaAttribute attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeByte( (int)attribute );
		}

		Int16 IKeysightNativeVisaSession.GetAttributeInt16( KeysightAttributeInt16 attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeInt16( (int)attribute );
		}

		Int16 INativeVisaSession.GetAttributeInt16( int attribute )
		{
			this.CheckDisposed();
			return NativeWrapper.GetAttributeInt16( this.InternalHandle, attribute );
		}

		Int16 INativeVisaSession.GetAttributeInt16( NativeVisaAttribute attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeInt16( (int)attribute );
		}

		Int32 IKeysightNativeVisaSession.GetAttributeInt32( KeysightAttributeInt32 attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeInt32( (int)attribute );
		}		
		
		Int32 INativeVisaSession.GetAttributeInt32( int attribute )
		{
			this.CheckDisposed();
			return NativeWrapper.GetAttributeInt32( this.InternalHandle, attribute );
		}

		Int32 INativeVisaSession.GetAttributeInt32( NativeVisaAttribute attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeInt32( (int)attribute );
		}

		Int64 IKeysightNativeVisaSession.GetAttributeInt64( KeysightAttributeInt64 attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeInt64( (int)attribute );
		}

		Int64 INativeVisaSession.GetAttributeInt64( int attribute )
		{
			this.CheckDisposed();
			return NativeWrapper.GetAttributeInt64( this.InternalHandle, attribute );
		}

		Int64 INativeVisaSession.GetAttributeInt64( NativeVisaAttribute attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeInt64( (int)attribute );
		}

		bool IKeysightNativeVisaSession.GetAttributeBoolean( KeysightAttributeBoolean attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeBoolean( (int)attribute );
		}

		bool INativeVisaSession.GetAttributeBoolean( int attribute )
		{
			this.CheckDisposed();
			return NativeWrapper.GetAttributeBoolean( this.InternalHandle, attribute );
		}

		bool INativeVisaSession.GetAttributeBoolean( NativeVisaAttribute attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeBoolean( (int)attribute );
		}

		string IKeysightNativeVisaSession.GetAttributeString( KeysightAttributeString attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeString( (int)attribute );
		}

		String INativeVisaSession.GetAttributeString( Int32 attribute )
		{
			this.CheckDisposed();
			// Starts empty, but every path below either overwrites it or throws.
			string value = String.Empty;
			// The resource class attribute is special-cased: TCP socket resources report "SOCKET",
			// and a failure to read the attribute reports "OTHER".
			if ( attribute == unchecked( (int)0xBFFF0001 ) )
			{
				try
				{
					// The native read happens first. If it throws NativeVisaException, the TCP
					// check below is skipped and OTHER is returned.
					value = NativeWrapper.GetAttributeString( this.InternalHandle, attribute );
					// For a TCP interface whose resource name contains ::SOCKET, for example a
					// name ending in ::SOCKET, the native class is replaced by SOCKET; other TCP
					// names keep the native value. The two extra lookups go through their own
					// guarded paths, and any NativeVisaException they raise also yields OTHER.
					value = ( this.HardwareInterfaceType == HardwareInterfaceType.Tcp && this.ResourceName.Contains( "::SOCKET" ) ) ? "SOCKET" : value;
				}
				catch ( NativeVisaException )
				{
					value="OTHER";
				}
			}
			else
			{
				// Every other attribute is read directly, and native errors propagate to the
				// caller.
				value = NativeWrapper.GetAttributeString( this.InternalHandle, attribute );
			}

			return value;
		}

		String INativeVisaSession.GetAttributeString( NativeVisaAttribute attribute )
		{
			return ( (INativeVisaSession)this._native ).GetAttributeString( (int)attribute );
		}

		void IKeysightNativeVisaSession.SetAttributeByte( KeysightAttributeByte attribute, byte value )
		{
			( (INativeVisaSession)this._native ).SetAttributeByte( (int)attribute, value );
		}
		
		void INativeVisaSession.SetAttributeByte( int attribute, byte value )
		{
			this.CheckDisposed();
			NativeWrapper.SetAttributeByte( this.InternalHandle, attribute, value );
		}

		void INativeVisaSession.SetAttributeByte( NativeVisaAttribute attribute, byte value )
		{
			( (INativeVisaSession)this._native ).SetAttributeByte( (int)attribute, value );
		}

		void IKeysightNativeVisaSession.SetAttributeInt16( KeysightAttributeInt16 attribute, Int16 value )
		{
			( (INativeVisaSession)this._native ).SetAttributeInt16( (int)attribute, value );
		}
		
		void INativeVisaSession.SetAttributeInt16( int attribute, short value )
		{
			this.CheckDisposed();
			NativeWrapper.SetAttributeInt16( this.InternalHandle, attribute, value );
		}

		void INativeVisaSession.SetAttributeInt16( NativeVisaAttribute attribute, Int16 value )
		{
			( (INativeVisaSession)this._native ).SetAttributeInt16( (int)attribute, value );
		}

		void IKeysightNativeVisaSession.SetAttributeInt32( KeysightAttributeInt32 attribute, Int32 value )
		{
			( (INativeVisaSession)this._native ).SetAttributeInt32( (int)attribute, value );
		}
		
		void INativeVisaSession.SetAttributeInt32( int attribute, int value )
		{
			this.CheckDisposed();
			NativeWrapper.SetAttributeInt32( this.InternalHandle, attribute, value );
		}

		void INativeVisaSession.SetAttributeInt32( NativeVisaAttribute attribute, Int32 value )
		{
			( (INativeVisaSession)this._native ).SetAttributeInt32( (int)attribute, value );
		}

		void INativeVisaSession.SetAttributeInt64( int attribute, long value )
		{
			this.CheckDisposed();
			NativeWrapper.SetAttributeInt64( this.InternalHandle, attribute, value );
		}

		void INativeVisaSession.SetAttributeInt64( NativeVisaAttribute attribute, Int64 value )
		{
			( (INativeVisaSession)this._native ).SetAttributeInt64( (int)attribute, value );
		}

		void IKeysightNativeVisaSession.SetAttributeBoolean( KeysightAttributeBoolean attribute, bool value )
		{
			( (INativeVisaSession)this._native ).SetAttributeBoolean( (int)attribute, value );
		}
		
		void INativeVisaSession.SetAttributeBoolean( int attribute, bool value )
		{
			this.CheckDisposed();
			NativeWrapper.SetAttributeBoolean( this.InternalHandle, attribute, value );
		}

		void INativeVisaSession.SetAttributeBoolean( NativeVisaAttribute attribute, bool value )
		{
			( (INativeVisaSession)this._native ).SetAttributeBoolean( (int)attribute, value );
		}

		void INativeVisaSession.SetAttributeString( int attribute, String value )
		{
			this.CheckDisposed();
			NativeWrapper.SetAttributeString( this.InternalHandle, attribute, value );
		}

		void INativeVisaSession.SetAttributeString( NativeVisaAttribute attribute, String value )
		{
			( (INativeVisaSession)this._native ).SetAttributeString( (int)attribute, value );
		}

		INativeVisaEventArgs INativeVisaSession.WaitOnEvent( int eventType )
		{
			EventQueueStatus status;
			// The overloads without a status or with a TimeSpan supply -1 or a converted timeout
			// and route to the core overload below through _native.
			return ( (INativeVisaSession)this._native ).WaitOnEvent( eventType, -1, out status );
		}

		INativeVisaEventArgs INativeVisaSession.WaitOnEvent( int eventType, out EventQueueStatus status )
		{
			return ( (INativeVisaSession)this._native ).WaitOnEvent( eventType, -1, out status );
		}
		
		INativeVisaEventArgs INativeVisaSession.WaitOnEvent( int eventType, int timeoutMilliseconds )
		{
			EventQueueStatus status;
			return ( (INativeVisaSession)this._native ).WaitOnEvent( eventType, timeoutMilliseconds, out status );
		}
		
		INativeVisaEventArgs INativeVisaSession.WaitOnEvent( int eventType, TimeSpan timeout )
		{
			EventQueueStatus status;
			return ( (INativeVisaSession)this._native ).WaitOnEvent( eventType, VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ), out status );
		}
		
		INativeVisaEventArgs INativeVisaSession.WaitOnEvent( int eventType, int timeoutMilliseconds, out EventQueueStatus eventQueueStatus )
		{
			// Only wfcVisaEventArgs is returned. The typed locals hold the intermediate arguments
			// for whichever branch runs.
			KeysightVisaEventArgs wfcVisaEventArgs = null;
			VisaEventArgs visaEventArgs = null;
			GpibControllerInChargeEventArgs gpibControllerInChargeEventArgs = null;
			PxiInterruptEventArgs pxiInterruptEventArgs = null;
			UsbInterruptEventArgs usbInterruptEventArgs = null;
			VxiInterruptEventArgs vxiInterruptEventArgs = null;
			VxiSignalProcessorEventArgs vxiSignalProcessorEventArgs = null;
			VxiTriggerEventArgs vxiTriggerEventArgs = null;

			// Disposal is checked before any conversion or native wait, so a disposed session
			// throws ObjectDisposedException without touching the handle.
			this.CheckDisposed();

			eventQueueStatus = default( EventQueueStatus );

			EventType convertedEventType;
			// The raw int is cast inside unchecked. This keeps the bit pattern unchanged for event
			// codes that have the top bit set.
			unchecked
			{
				try
				{
					convertedEventType = (EventType)eventType;
				}
				catch ( InvalidCastException )
				{
					throw new ArgumentOutOfRangeException( "eventType", eventType, "Unrecognized EventType value." );
				}
			}

			// Waits for an event of the requested type until it arrives or the timeout passes,
			// with -1 meaning no limit. On return it gives a handle to the native event and fills
			// eventQueueStatus.
			uint retEvent = NativeWrapper.WaitOnEvent( this.InternalHandle, convertedEventType, timeoutMilliseconds, out eventQueueStatus );

			// The type used for dispatch is read back from the returned event handle rather than
			// taken from the request. This way the arguments built below match the event that
			// actually arrived.
			eventType = NativeWrapper.GetAttributeInt32( retEvent, NativeVisa32.AttributeEventType );
			unchecked
			{
				convertedEventType = (EventType)eventType;
			}

			// Event types that carry no extra data get a plain VisaEventArgs. Types with payloads
			// are built by VisaEventUtility factories that read the event handle. Every branch
			// wraps the result together with retEvent, so the wrapper carries the native event
			// handle to whoever disposes it.
			switch ( convertedEventType )
			{
				case EventType.Custom:
				case EventType.ServiceRequest:
				case EventType.Clear:
				case EventType.GpibTalk:
				case EventType.GpibListen:
				case EventType.VxiVmeSysfail:
				case EventType.VxiVmeSysreset:
					visaEventArgs = new VisaEventArgs( convertedEventType );
					wfcVisaEventArgs = new KeysightVisaEventArgs( visaEventArgs, retEvent );
					break;
				case EventType.GpibControllerInCharge:
					gpibControllerInChargeEventArgs = NativeWrapper.VisaEventUtility.CreateGpibControllerInChargeEventArgs( retEvent );
					wfcVisaEventArgs = new KeysightVisaEventArgs( gpibControllerInChargeEventArgs, retEvent );
					break;
				case EventType.PxiInterrupt:
					pxiInterruptEventArgs = NativeWrapper.VisaEventUtility.CreatePxiInterruptEventArgs( retEvent );
					wfcVisaEventArgs = new KeysightVisaEventArgs( pxiInterruptEventArgs, retEvent );
					break;
				case EventType.Trigger:
					// Trigger payloads depend on the session type. VXI backplane and VXI sessions
					// get VxiTriggerEventArgs read from the event, while GPIB interface and all
					// other sessions get a plain VisaEventArgs. For example, a trigger on a
					// VxiSession yields VxiTriggerEventArgs.
					switch ( this.SessionType )
					{
						case SessionType.GpibInterfaceSession:
							visaEventArgs = new VisaEventArgs( convertedEventType );
							wfcVisaEventArgs = new KeysightVisaEventArgs( visaEventArgs, retEvent );
							break;
						case SessionType.VxiBackplaneSession:
							vxiTriggerEventArgs = NativeWrapper.VisaEventUtility.CreateVxiTriggerEventArgs( retEvent );
							wfcVisaEventArgs = new KeysightVisaEventArgs( vxiTriggerEventArgs, retEvent );
							break;
						case SessionType.VxiSession:
							vxiTriggerEventArgs = NativeWrapper.VisaEventUtility.CreateVxiTriggerEventArgs( retEvent );
							wfcVisaEventArgs = new KeysightVisaEventArgs( vxiTriggerEventArgs, retEvent );
							break;
						default:
							visaEventArgs = new VisaEventArgs( convertedEventType );
							wfcVisaEventArgs = new KeysightVisaEventArgs( visaEventArgs, retEvent );
							break;

					}
					break;
				case EventType.UsbInterrupt:
					usbInterruptEventArgs = NativeWrapper.VisaEventUtility.CreateUsbInterruptEventArgs( retEvent );
					wfcVisaEventArgs = new KeysightVisaEventArgs( usbInterruptEventArgs, retEvent );
					break;
				case EventType.VxiSignalProcessor:
					vxiSignalProcessorEventArgs = NativeWrapper.VisaEventUtility.CreateVxiSignalProcessorEventArgs( retEvent );
					wfcVisaEventArgs = new KeysightVisaEventArgs( vxiSignalProcessorEventArgs, retEvent );
					break;
				case EventType.VxiVmeInterrupt:
					vxiInterruptEventArgs = NativeWrapper.VisaEventUtility.CreateVxiInterruptEventArgs( retEvent );
					wfcVisaEventArgs = new KeysightVisaEventArgs( vxiInterruptEventArgs, retEvent );
					break;
				// Any type not listed above, including values outside the named enum members,
				// still produces a plain VisaEventArgs rather than an error.
				default:
					visaEventArgs = new VisaEventArgs( convertedEventType );
					wfcVisaEventArgs = new KeysightVisaEventArgs( visaEventArgs, retEvent );
					break;
			}

			return wfcVisaEventArgs;
		}

		INativeVisaEventArgs INativeVisaSession.WaitOnEvent( int eventType, TimeSpan timeout, out EventQueueStatus status )
		{
			return ( (INativeVisaSession)this._native ).WaitOnEvent( eventType, VisaUtility.ConvertTimeSpanTimeoutToInt32( timeout ), out status );
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Obtains the native VISA handle of this session.
		/// </summary>
		public uint InternalHandle { get; private set; }

		/// <summary>
		/// Obtains or sets a value specifying whether exports in the session are enabled.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public bool ExportEnabled
		{
			get
			{
				this.CheckDisposed();
				// These boolean attributes are read and written by raw attribute code directly
				// through NativeWrapper, bypassing _native, so the disposal check is done here
				// instead.
				return NativeWrapper.GetAttributeBoolean( this.InternalHandle, (int)KeysightAttributeBoolean.KeysightExportEnabled );
			}
			set
			{
				this.CheckDisposed();
				NativeWrapper.SetAttributeBoolean( this.InternalHandle, (int)KeysightAttributeBoolean.KeysightExportEnabled, value );
			}
		}

		/// <summary>
		/// Obtains a ResourceManager object from which this Session was instantiated.
		/// Note that this Session owns this instance of ResourceManager and will dispose of
		/// it when the Session is disposed of.
		/// </summary>
		public ResourceManager ResourceManager { get; private set; }

		/// <summary>
		/// Determines whether the Session object should wait for any locks the underlying
		/// resource may have until an unlock happens.
		/// </summary>
	    /// <exception cref="NativeVisaException">A VISA exception occurred.</exception>
		public bool WaitForLockRelease
		{
			get
			{
				this.CheckDisposed();
				// Uses the same direct NativeWrapper path as ExportEnabled, with its own attribute
				// code.
				return NativeWrapper.GetAttributeBoolean( this.InternalHandle, (int)KeysightAttributeBoolean.KeysightWaitForLockRelease );
			}
			set
			{
				this.CheckDisposed();
				NativeWrapper.SetAttributeBoolean( this.InternalHandle, (int)KeysightAttributeBoolean.KeysightWaitForLockRelease, value );
			}
		}

		/// <summary>
		/// Obtains the session type.
		/// </summary>
		public SessionType SessionType { get; private set; }
		#endregion

		#region Hidden Private Variables
		/// <summary>
		/// Set by EnableEvent and AddEventListener and never cleared in this class. While it is
		/// true, EventQueueCapacity rejects writes.
		/// </summary>
		internal bool _hasEnabledAnyEvent = false;
		/// <summary>
		/// Created in the constructor only after the handle opens, and closed by
		/// ClearEventsForDispose. The null check there covers a constructor whose Open threw before
		/// the dispatcher was created.
		/// </summary>
		private VisaEventDispatcher eventDispatcher = null;
		/// <summary>
		/// Backs SynchronizeCallbacks and defaults to true.
		/// </summary>
		private bool _synchronizeCallbacks = true;
		#endregion

		#region Protected Member Variables
		/// <summary>
		/// The route for all typed attribute accessors and for the public WaitOnEvent overloads.
		/// The constructor points it at this instance, so code that reassigns it redirects every
		/// typed get and set as well as those waits.
		/// </summary>
		protected internal IKeysightNativeVisaSession _native = null;
		#endregion
	}
}
