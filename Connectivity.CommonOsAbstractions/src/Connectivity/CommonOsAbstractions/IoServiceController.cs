/*
 * Sends numbered custom control codes to the suite's Windows service and reports whether the
 * service confirmed that the command succeeded. CreateInstance opens the service controller along
 * with two named global events and a named global mutex. It returns null if any of the three
 * cannot be opened, and disposes the partly built object in that case. ExecuteCustomCommand holds
 * the mutex so that only one caller's command is in flight at a time. It clears the completed
 * event, sends the code, waits for the service to set the completed event, and then checks the
 * successful event. CustomCommand wraps the whole create, execute and dispose sequence for a
 * single call, and the object owns its native handles until Dispose closes them.
 */
using System;
using ConnectionExpert.Native;
using System.Runtime.InteropServices;
using System.ServiceProcess;

// 64/32 bit agnostic io lib service interaction primitives
using System.IO.Pipes;

namespace Connectivity.CommonOsAbstractions
{
    internal class IoServiceController : IDisposable
    {
       	/// <summary>
       	/// These names must match the objects the service itself creates, because the controller
       	/// opens existing events and a mutex rather than creating its own. The Global prefix places
       	/// them in the session-wide namespace.
       	/// </summary>
       	public const String ServiceName = "IOLibrariesService";
       	public const String ServiceStartingEventName = @"Global\_AgilentIOLibrariesServiceIsStarting";
       	public const String ServiceStoppingEventName = @"Global\__AgilentIOLibrariesServiceIsStopping";
       	public const String ServiceRunningEventName = @"Global\__AgilentIOLibrariesServiceIsRunning";
		public const String ReadyForIOEventName = @"Global\__AgilentIOLibrariesReadyForIO";
        public const String LanServerKillEventName = @"Global\__Keysight_IOLibs_LanServer_20070223_kill";
        public const String FastDiscoveryDoneEventName = @"Global\__FastDiscoveryEventDone_20151022";
        public const String SlowDiscoveryDoneEventName = @"Global\__SlowDiscoveryEventDone_20151022";
        public const String ViFindRrscReadyEventName = @"Global\__ViFindRrscReadyEvent_20151022";
        public const String CommandSuccessfulEventName = @"Global\__AgilentIOServiceCommandSuccessful";
        public const String CommandCompletedEventName = @"Global\__AgilentIOServiceCommandCompleted";
        public const String CommandMutexName = @"Global\__AgilentIOServiceCommandMutex";
        public const String NkoServerRunningEventName = @"Global\__AgilentNkoServerRunningEvent";
        public const String NkoPipeName = @"AgilentIOLibrariesNkoPipe_20070208";
        public const String ServiceSharedMemoryInfoName = @"Global\__AgilentServiceSharedMemoryInfoName";
        public const String PxiMutexName = @"Global\__KeysightPxiMutex";

        private bool _disposed;
        private ServiceController _serviceController;
       
        /// <summary>
        /// Contains the custom command ids for ExecuteCustomCommand
        /// </summary>
        /// <see cref="ExecuteCustomCommand"/>
        public enum Command
        {
            /// <summary>
            /// This is a value that is returned to the calling user to indicate a failure
            ///  condition.
            /// </summary>
            Failure = 128,   // 0x00000080

            /// <summary>
            /// This is a value that is returned to the calling user to indicate not a failure
            ///  that is a successful condition.  I.e. no failure to the user.
            /// </summary>
            Success = 129,   // 0x00000081
           
            /// <summary>
            /// Command the service to stop the remote io server (siclland)
            /// </summary>
            StopRemoteIOServer = 130, // 0x00000082
           
            /// <summary>
            /// Command the service to start the remote io server (siclland)
            /// </summary>
            StartRemoteIOServer = 131, // 0x00000083
           
            /// <summary>
            /// Command the service to disable the Agilent 488 service 
            /// </summary>
            DisableKeysight488 = 132, // 0x00000084
           
            /// <summary>
            /// Command the service to enable the Agilent 488 service
            /// </summary>
            EnableKeysight488 = 133, // 0x00000085

            /// <summary>
            /// Command the service to update it's shared memory
            /// </summary>
            UpdateSharedMemory = 134, // 0x00000086

            /// <summary>
            /// Command the service to disable the Agilent 488 for WOW 64 service 
            /// </summary>
            DisableKeysight488SysWow64 = 135, // 0x00000087

            /// <summary>
            /// Command the service to enable the Agilent 488 for WOW 64 service
            /// </summary>
            EnableKeysight488SysWow64 = 136, // 0x00000088

            //Parallel to the WM_PXI_MGR_RESTART in container window; when identified, IOLibSvc will signal the pxi mgr to restart
            RestartKeysightPxiResourceManager = 137,

            /// <summary>
            /// Command the service to update serial port profiles. This will notify the remote io server, which in turn will update 
            /// the running serial port controllers with the latest per-port serial configurations.
            /// </summary>
            UpdateSerialPortProfiles = 138,

            /// <summary>
            /// Command the service to start the 32-bit version remote io server (siclland)
            /// </summary>
            StartRemoteIOServer32 = 139, // 0x0000008B
        }

        /// <summary>
        /// Returns a size computed once at type initialisation from the marshalled layout of
        /// ServiceSharedMemoryStruct.
        /// </summary>
        public static int ServiceSharedMemoryStructSize
        {
            get { return serviceSharedMemoryStructSize; }
        }

        /// <summary>
        /// Used to issue a custom command to the service that will/may register
        /// only on the service and not the connected service.  If the 
        /// service is able to handle the request, but the request is a failure, 
        /// the service will return a user defined service failure code which can
        /// be identified by the user's commands.  IF the custom service command 
        /// requires the case of a failure then the service will return a success
        /// code to the service controller.  The success code will be identified
        /// so the command can be processed within this function.
        /// </summary>
        /// <param name="command">The service command code to be sent to the service.</param>
        /// <returns>
        /// Return true on success or opening the IOLibrariesServer instance.
        /// Returns false on a failure.
        /// </returns>
        public static bool CustomCommand ( Command command )
        {
            // Returns false both when CreateInstance fails and when the command is not confirmed,
            // so callers cannot tell these two cases apart.
            bool success = false;
			using (IoServiceController sc = CreateInstance()) 
			{
				if (null != sc)
				{
                    success = sc.ExecuteCustomCommand(command);
				}
			}
			return success; 
        } // end CustomCommand()

        /// <summary>
        /// The handles start at -1 so that HandleValid treats them as unopened and Dispose skips
        /// closing any handle that was never opened.
        /// </summary>
        private IntPtr _commandSuccessfulEventHandle = new IntPtr(-1);
        private IntPtr _commandCompletedEventHandle = new IntPtr(-1);
        private IntPtr _commandMutexHandle = new IntPtr(-1);

        private IoServiceController() 
        { 
        }  // end constructor 

        /// <summary>
        /// The finalizer closes the native handles when Dispose was never called.
        /// </summary>
        ~IoServiceController()
        {
            Dispose(false);
        } // end destructor

        public void Dispose ()
        {
			Dispose(true);
			GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls, including the finalizer after an explicit
        /// Dispose, close the handles only once.
        /// </summary>
        private void Dispose ( bool disposing )
        {
			if (!_disposed) 
			{
				CloseHandle(_commandCompletedEventHandle);
				CloseHandle(_commandSuccessfulEventHandle);
				CloseHandle(_commandMutexHandle);

				_serviceController.Dispose();
			}
			_disposed = true;
        }  // end Dispose

        /// <summary>
        /// Every open is attempted even after one fails, and any failure makes the method dispose
        /// the instance and return null, so callers must check the result for null.
        /// </summary>
        public static IoServiceController CreateInstance( )
        {
            bool success = true;

            IoServiceController sc = new IoServiceController();
            
            if (null != sc) 
            {
                // The ServiceController constructor does not contact the service, so a missing
                // service shows up later when Status is read.
                ServiceController serviceController = new ServiceController(ServiceName);
                
                if (null == serviceController)
                {
                    success = false;
                }
                else
                {
                    sc._serviceController = serviceController;

                    // OpenEvent returns a null handle when the named event does not exist, which
                    // is the case while the service has not created it, and HandleValid catches
                    // that.
                    sc._commandCompletedEventHandle = GlobalObjectsNative.OpenEvent(0x00100002 /* SYNCHRONIZE | EVENT_MODIFY_STATE */, false, CommandCompletedEventName);
                    if (!HandleValid(sc._commandCompletedEventHandle))
                    {
                        success = false;
                    }


                    sc._commandSuccessfulEventHandle = GlobalObjectsNative.OpenEvent(0x00100002 /* SYNCHRONIZE | EVENT_MODIFY_STATE */, false, CommandSuccessfulEventName);
                    if (!HandleValid(sc._commandSuccessfulEventHandle))
                    {
                        success = false;
                    }

                    // The mutex only needs synchronize and modify rights, because the process
                    // waits on it and releases it but never creates it.
                    sc._commandMutexHandle = GlobalObjectsNative.OpenMutex(0x00100001 /* SYNCHRONIZE | MUTEX_MODIFY_STATE */, false, CommandMutexName);
                    if (!HandleValid(sc._commandMutexHandle))
                    {
                        success = false;
                    }
                } // end if !null
            } // end if !null 

            // Dispose here closes whichever handles were opened before the failure.
            if (!success) 
            {
                sc.Dispose();
                sc = null;
            }
			
			// return our new collection object 
			return sc; 
        } // end CreateInstance


        /// <summary>
        /// Returns true only when the service is running, the mutex is acquired within 10 seconds,
        /// the completed event is set within 10 seconds, and the successful event is already set at
        /// that point.
        /// </summary>
        public bool ExecuteCustomCommand (Command command) 
        {
            bool retVal = false;
            
            // commands are only sent if the service is currently running
            if (_serviceController.Status == ServiceControllerStatus.Running) 
            {
                // first acquire our command mutex
                if (GlobalObjectsNative.WAIT_OBJECT_0 == GlobalObjectsNative.WaitForSingleObject(_commandMutexHandle, 10000 /*dwMilliseconds*/))
                {
                    // The completed event is cleared before the command is sent, so a signal left
                    // from an earlier command cannot be mistaken for this command's completion.
                    GlobalObjectsNative.ResetEvent(_commandCompletedEventHandle);

                    try
                    {
                        // ExecuteCommand passes the enum value as the service control code, so the
                        // values 128 to 139 in Command are what the service receives.
                        _serviceController.ExecuteCommand((int)command);
                        // The successful event is polled with a zero timeout only after
                        // completion, so success counts only if the service set it before
                        // signalling completion. Exceptions from ExecuteCommand are swallowed and
                        // leave retVal false.
                        if ((GlobalObjectsNative.WAIT_OBJECT_0 == GlobalObjectsNative.WaitForSingleObject(_commandCompletedEventHandle, 10000/*dwMilliseconds*/)) &&
                            (GlobalObjectsNative.WAIT_OBJECT_0 == GlobalObjectsNative.WaitForSingleObject(_commandSuccessfulEventHandle, 0/*dwMilliseconds*/)))
                        {
                            retVal = true;
                        }
                    }
                    catch (Exception) { }
                }
                // The mutex is released after the attempt so that the next caller can send its
                // command.
                GlobalObjectsNative.ReleaseMutex(_commandMutexHandle);
            }

            return retVal;
        }

        /// <summary>
        /// Only handles that pass HandleValid are passed to the native close.
        /// </summary>
        private static void CloseHandle(IntPtr handle)
        {
            if (HandleValid(handle))
            {
                GlobalObjectsNative.CloseHandle(handle);
                handle = new IntPtr(-1);
            }
        }

        /// <summary>
        /// Both the null handle returned by a failed open and the -1 starting value count as
        /// invalid.
        /// </summary>
        private static bool HandleValid(IntPtr handle)
        {
            return (handle != IntPtr.Zero) && (handle != new IntPtr(-1));
        }
        
        /// <summary>
        /// With default sequential layout and ANSI strings, each bool marshals as 4 bytes, so the
        /// size is 4 + 4 + 4 + 4 + 2048 + 256 = 2320 bytes.
        /// </summary>
        static int serviceSharedMemoryStructSize = Marshal.SizeOf(typeof(ServiceSharedMemoryStruct));

        /// <summary>
        /// Describes the block the service shares, and its field order and the fixed string sizes
        /// set the marshalled layout and therefore ServiceSharedMemoryStructSize.
        /// </summary>
        public struct ServiceSharedMemoryStruct
        {
            public int size;
            public bool expirationEnabled;
            public bool hasExpired;

            public bool displayMessage;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2048)]
            public String message;
            
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public String aboutBoxMessage;
       };

        /// <summary>
        ///  Testing function that will call the service command to each possible custom command
        /// </summary>
        public static void TestExecuteCommand()
        {
            // Sends every code from 0 to 499 straight to the service without the mutex or events,
            // so no result is checked.
            using (ServiceController serviceController = new ServiceController(ServiceName))
            {
                if (serviceController.Status == ServiceControllerStatus.Running)
                {
                    for (int commandIndex = 0; commandIndex < 500; commandIndex++)
                    {
                        try
                        {
                            // Any exception for a code the service or the system rejects is
                            // swallowed so the loop goes on to the next code.
                            serviceController.ExecuteCommand(commandIndex);
                        }
                        catch { }
                    }
                }
            }
        }
    }//end class

    
}
