using System;
using System.Net;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Keysight.CommunicationsFabric.Protocol {
	/// <summary>
	/// Managed service that registers itself on the communication manager and dispatches incoming calls
	/// to a service callback on a worker thread.
	/// </summary>
	[SuppressMessage( "Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "none" )]
	public sealed class MService {

		/// <summary>
		/// Create new instance
		/// </summary>
		public MService() : this( null ) {
		}

		/// <summary>
		/// Create new instance
		/// </summary>
		/// <param name="serviceName">The name of the service.<returns>new instance.</returns></param>
		public MService( string serviceName ) : this( serviceName, null, null ) {
		}

		/// <summary>
		/// Create new instance
		/// </summary>
		/// <param name="serviceName">The name of the service.</param>
		/// <param name="startParameters">Connection parameters as defined in the API layer.</param>
		/// <returns>new instance.</returns>
		public MService( string serviceName, ArgMap startParameters ) : this( serviceName, startParameters, null ) {
		}

		/// <summary>
		/// Create new instance
		/// </summary>
		/// <param name="serviceName">The name of the service.</param>
		public MService( string serviceName, ICommunicationManager communicationManager ) : this( serviceName, null, communicationManager ) {
		}

		private readonly Logger logger;
		private readonly TaskWorker worker = new TaskWorker( "mService" );
		private readonly ICommunicationContext communicationContext;
		private ArgMap startParameters;
		private string serviceName;
		private readonly string blockId;
		private readonly ArgMap registrationInfo;
		private string serviceType;
		private Action<ServiceParameters> serviceCalledCallback;

		/// <summary>
		/// Create new instance
		/// </summary>
		/// <param name="serviceName">The name of the service.</param>
		/// <param name="startParameters">Connection parameters as defined in the API layer.</param>
		/// <returns>new instance.</returns>
		public MService( string serviceName, ArgMap startParameters, ICommunicationManager communicationManager ) {
			string assemblyName = Assembly.GetCallingAssembly().GetName().Name;
			blockId = Guid.NewGuid().ToString();

			registrationInfo = new ArgMap();
			StartParameters = startParameters ?? new ArgMap();
			RegistrationInfo.Add( StartParameters );

			if( communicationManager != null ) {
				communicationContext = (ICommunicationContext)communicationManager;
			} else {
				communicationContext = CommunicationManager.Instance;
			}

			string hostName = Dns.GetHostName();
			if( assemblyName == null ) {
				assemblyName = Assembly.GetEntryAssembly().GetName().Name;
			}
			if( serviceName == null ) {
				serviceName = "MService-" + hostName + "-" + assemblyName + "-"
					+ Guid.NewGuid().ToString();
			}
			ServiceName = serviceName;

			if( communicationContext == null ) {
				try {
					string fixedId = hostName + assemblyName + ServiceName;
					communicationContext = CommunicationManager.CreateWithFixedId( fixedId );
				} catch( Exception ) {
					communicationContext = CommunicationManager.Instance;
					if( communicationContext == null ) {
						throw;
					}
				}
			}
			logger = LogManager.GetLogger( "MService" );
		}


		internal ArgMap StartParameters {
			get { return startParameters; }
			set { startParameters = value; }
		}

		/// <summary>
		/// Name of service
		/// </summary>
		public string ServiceName {
			get { return serviceName; }
			set { serviceName = value; }
		}

		/// <summary>
		/// Get service path of service
		/// </summary>
		public string ServicePath {
			get { return Destination.GetFullServicePath( communicationContext, ServiceName ); }
		}

		/// <summary>
		/// Get Id of service
		/// </summary>
		public string BlockId {
			get { return blockId; }
		}

		/// <summary>
		/// Get ArgMap container for registration info
		/// </summary>
		public ArgMap RegistrationInfo {
			get { return registrationInfo; }
		}

		/// <summary>
		/// Type of service
		/// </summary>
		public string ServiceType {
			get { return serviceType; }
			set { serviceType = value; }
		}

		/// <summary>
		/// Service request callback
		/// </summary>
		public Action<ServiceParameters> ServiceCalledCallback {
			get { return serviceCalledCallback; }
			set { serviceCalledCallback = value; }
		}


		/// <summary>
		/// Start service. Registers the service on the communication manager so that it appears on the fabric
		/// and incoming calls are dispatched to <see cref="ServiceCalledCallback"/>.
		/// </summary>
		public void Start() {
			// Override with name from StartParameters if provided
			string name = (string)StartParameters["name"];
			if( name != null ) {
				ServiceName = name;
			}
			Register();
		}


		/// <summary>
		/// Close service.
		/// </summary>
		public void Close() {
			Unregister();
		}


		private void InvokeServiceCallback( ServiceParameters parameters ) {
			var callback = ServiceCalledCallback;
			if( callback == null ) {
				throw new MissingMethodException( "No service handler for service: " + parameters.ServiceName );
			}
			callback( parameters );
		}


		private void Register() {
			if( !RegistrationInfo.ContainsKey( "svcType" ) ) {
				RegistrationInfo[ "svcType" ] = ServiceType;
			}
			RegistrationInfo[ "id" ] = BlockId;
			communicationContext.AddService( ServiceName, OnServiceCalled, RegistrationInfo );
		}


		private void Unregister() {
			communicationContext?.RemoveService( ServiceName, OnServiceCalled );
		}


		private void OnServiceCalled( ServiceParameters parameters ) {
			if( logger.IsTraceEnabled ) {
				logger.Trace( "Queueing cmd: " + parameters.OperationId );
			}
			parameters.Payload?.AddReference();
			parameters.Payload?.IncrementReadOnly();

			worker.AddWork( () => ProcessCommand( parameters ) );
		}


		private void ProcessCommand( ServiceParameters p ) {
			try {
				if( !p.HasMessage ) {
					return;
				}
				logger.Trace( "Processing cmd: " + p.OperationId );

				switch( p.OperationId ) {
					case "<echo>":
						{
							p.ResponseCallback( new ArgMap( p.Payload ), null );
						}
						break;
					default:
						{
							InvokeServiceCallback( p );
						}
						break;
				}
			} catch( Exception ex ) {
				// Remote/Initiator side of function registration call. Local handler exception.
				var message = "Exception in " + p.ServiceName + "(" + p.OperationId + "):" + ex.Message;
				logger.Error( message );
				p.ResponseCallback( null, message );
			} finally {
				p.Payload?.ReleaseReference();
				p.Payload?.DecrementReadOnly();
			}
		}


	}
}
