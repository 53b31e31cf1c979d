using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using ConnectionExpert.Server.Components.PXI.Chassis;

namespace ConnectionExpert.Server.Components.PXI.TriggerManager
{
    public class TriggerManager
    {
        private delegate int TriggerManager_OpenChassis(int chassis_num, string client_label, out IntPtr session);
        private delegate void TriggerManager_CloseChassis(IntPtr session);
        private delegate int TriggerManager_SetReservation(IntPtr session, int bus, int line, int reserve);
        private delegate int TriggerManager_SetReservationMultiple(IntPtr session, int num_elements, int[] buses, int[] lines, out int indexOfFailure);
        private delegate int TriggerManager_SetRoute(IntPtr session, int src_bus, int src_line, int dest_bus, int dest_line);
        private delegate int TriggerManager_ClearRoute(IntPtr session, int dest_bus, int dest_line);
        private delegate int TriggerManager_GetLineInformation(IntPtr session, int bus, int line, out int reserve_state, out int rout_src_bus, out int rout_src_line, StringBuilder owner);
        private delegate int TriggerManager_ClearAllRoutesAndReservations(IntPtr session);
        
        private const string OpenChassis = "PXISA_ChassisTrig_OpenChassis";
        private const string CloseChassis = "PXISA_ChassisTrig_CloseChassis";
        private const string SetReservation = "PXISA_ChassisTrig_SetReservation";
        private const string SetReservationMultiple = "PXISA_ChassisTrig_SetReservationMultiple";
        private const string SetRoute = "PXISA_ChassisTrig_SetRoute";
        private const string ClearRoute = "PXISA_ChassisTrig_ClearRoute";
        private const string GetLineInformation = "PXISA_ChassisTrig_GetLineInformation";
        private const string ClearAllRoutesAndReservations = "PXISA_ChassisTrig_ClearAllRoutesAndReservations";
        private IntPtr managerHandle;

        /// <summary>
        /// Library handle of XLMMR.dll.
        /// </summary>
        public IntPtr ManagerHandle
        {
            get
            {
                return managerHandle;
            }
            set
            {
                managerHandle = value;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public TriggerManager()
        {
            managerHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Load TriggerManager (NI-XLMMR.dll).
        /// </summary>
        /// <param name="path">Path of driver</param>
        public void LoadTriggerManager(string path)
        {
            if (File.Exists(path))
            {
                managerHandle = WinApi.LoadLibrary(path);
            }
            else
            {
                // Driver does not exists
                managerHandle = IntPtr.Zero;
            }

            WinApi.GetLastError();
        }

        /// <summary>
        /// Free TriggerManager from memory
        /// </summary>
        public void FreeTriggerManager()
        {
            if (managerHandle.ToInt64() > 0)
            {
                // Free the library:
                WinApi.FreeLibrary(managerHandle);
            }
        }

        #region Library Functionality

        /// <summary>
        /// Opens a new session to a specific chassis. A session must be opened before any 
        /// other functions are called in this library
        /// </summary>
        /// <param name="chassis_num">IN: The resource number of a chassis with a trigger bus</param>
        /// <param name="client_label">IN: The module that is using the bus. The token shows up in the 
        /// owner if the line is already reserved. Length terminator is the first '\0' byte, or 32 bytes, whichever comes first.</param>
        /// <param name="session">OUT: Chassis Manager instance handle</param>
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_OpenChassis(int chassis_num, string client_label, out IntPtr session)
        {
            session = IntPtr.Zero;

            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, OpenChassis);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_OpenChassis function;
                    function = (TriggerManager_OpenChassis)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_OpenChassis)
                    );

                    return function(
                        chassis_num,
                        client_label,
                        out session
                    );
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Closes the session to a specific chassis.
        /// </summary>
        /// <param name="session">Chassis Manager instance handle</param>
        [HandleProcessCorruptedStateExceptions]
        public void PXISA_ChassisTrig_CloseChassis(IntPtr session)
        {
            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, CloseChassis);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_CloseChassis function;
                    function = (TriggerManager_CloseChassis)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_CloseChassis)
                    );

                    function(session);
                }
            }
            catch 
            {                
            }
        }

        /// <summary>
        /// Reserves or unreserves a specified line
        /// </summary>
        /// <param name="session">Chassis Manager instance handle</param> 
        /// <param name="bus">IN: PXI trigger bus containing the desired line</param>
        /// <param name="line">IN: PXI trigger line to reserve</param>
        /// <param name="reserve">IN: only reserves the line if value is 1, it will release the line 
        /// otherwise</param> 
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_SetReservation(IntPtr session, int bus, int line, int reserve)
        {
            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, SetReservation);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_SetReservation function;
                    function = (TriggerManager_SetReservation)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_SetReservation)
                    );

                    return function(
                        session,
                        bus,
                        line,
                        reserve
                    );
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Reserves or unreserves a number of lines atomically. If the function fails to obtain any line in the list,
        /// all reservations already obtained are rolled back and a failure code is returned.
        /// </summary>
        /// <param name="session">IN: Chassis Manager instance handle</param>
        /// <param name="num_elements">IN: size of trigger line list</param>
        /// <param name="buses">IN:list of PXI trigger bus values, where buses[x] is associated with lines[X]</param>  
        /// <param name="lines">IN: list of trigger line values, where buses[x] is associated with lines[X]</param>  
        /// <param name="indexOfFailure">OUT: list index of a failed reservation</param>
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_SetReservationMultiple(IntPtr session, int num_elements, int[] buses, int[] lines, out int indexOfFailure)
        {
            indexOfFailure = -1;

            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, SetReservationMultiple);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_SetReservationMultiple function;
                    function = (TriggerManager_SetReservationMultiple)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_SetReservationMultiple)
                    );

                    return function(
                        session,
                        num_elements,
                        buses,
                        lines,
                        out indexOfFailure
                    );
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Routes one PXI trigger line to another. Specify a single source, but as many destinations as are
        /// required.
        /// </summary>
        /// <param name="session">IN: Chassis Manager instance handle</param>
        /// <param name="src_bus">IN: PXI trigger bus containing source trigger line</param>
        /// <param name="src_line">IN: PXI trigger line to be used as the route source</param>
        /// <param name="dest_bus">IN: PXI trigger bus containing destination trigger line</param>
        /// <param name="dest_line">IN: PXI trigger line to be driven from the source PXI line</param>
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_SetRoute(IntPtr session, int src_bus, int src_line, int dest_bus, int dest_line)
        {
            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, SetRoute);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_SetRoute function;
                    function = (TriggerManager_SetRoute)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_SetRoute)
                    );

                    return function(
                        session,
                        src_bus,
                        src_line,
                        dest_bus,
                        dest_line
                    );
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Clears the route to a destination PXI trigger line
        /// </summary>
        /// <param name="session">IN: Chassis Manager instance handle</param>
        /// <param name="dest_bus">IN: PXI trigger bus containing destination trigger line</param>
        /// <param name="dest_line">IN: PXI trigger line to be driven from the source PXI line</param>
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_ClearRoute(IntPtr session, int dest_bus, int dest_line)
        {
            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, ClearRoute);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_ClearRoute function;
                    function = (TriggerManager_ClearRoute)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_ClearRoute)
                    );

                    return function(
                        session,
                        dest_bus,
                        dest_line
                    );
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Queries whether the specified line is currently reserved, connected, or neither
        /// </summary>
        /// <param name="session">IN: Chassis Manager instance handle</param>
        /// <param name="bus">IN: PXI trigger bus containing queried trigger line</param>
        /// <param name="line">IN: PXI trigger line of interest</param>
        /// <param name="reserve_state">OUT: if 0, line is neither reserved nor routed to; if 1, line is reserved but not routed;
        /// if 2, line is routed to another line (possible reserved); if 3, line is routed from another line (possible reserved)</param>
        /// <param name="rout_src_bus">OUT: the PXI trigger bus containing the source of the route to the specified
        /// line. If reserve_state is LINETRIG_NOTRESERVED, line_source is ignored; otherwise
        /// it is set to the string of spaces</param>
        /// <param name="rout_src_line">OUT: the source PXI trigger line of the route to the specified
        /// line. If reserve_state is LINETRIG_NOTRESERVED, line_source is ignored (ie, it
        /// does not need to be the size specified by MAX_TRIG_LINE_SOURCE; otherwise
        /// it is set to the string of spaces</param>
        /// <param name="owner">OUT: The module that has reserved the line. Is blank if line is not reserved</param>
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_GetLineInformation(IntPtr session, int bus, int line, out int reserve_state, out int rout_src_bus, out int rout_src_line, StringBuilder owner)
        {
            reserve_state = 0;
            rout_src_bus = 0;
            rout_src_line = 0;

            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, GetLineInformation);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_GetLineInformation function;
                    function = (TriggerManager_GetLineInformation)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_GetLineInformation)
                    );

                    return function(
                        session,
                        bus,
                        line,
                        out reserve_state,
                        out rout_src_bus,
                        out rout_src_line,
                        owner
                    );
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Clears all reservations and signal destinations on the chassis
        /// </summary>
        /// <param name="session">IN: Chassis Manager instance handle</param>
        /// <returns>Error Code</returns>
        [HandleProcessCorruptedStateExceptions]
        public int PXISA_ChassisTrig_ClearAllRoutesAndReservations(IntPtr session)
        {
            try
            {
                IntPtr functionHandle = WinApi.GetProcAddress(managerHandle, ClearAllRoutesAndReservations);

                if (functionHandle.ToInt64() > 0)
                {
                    TriggerManager_ClearAllRoutesAndReservations function;
                    function = (TriggerManager_ClearAllRoutesAndReservations)Marshal.GetDelegateForFunctionPointer(
                        functionHandle,
                        typeof(TriggerManager_ClearAllRoutesAndReservations)
                    );

                    return function(session);
                }

                return -1;
            }
            catch
            {
                return -1;
            }
        }

        #endregion Library Functionality
    }
}
