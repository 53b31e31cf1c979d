/*
 * Lists PXI devices through the native driver library and turns each one into a DeviceInfo.
 * GetPxiModuleList first calls PxiGetDeviceIDs, which gets the packed 64-bit IDs and a matching
 * PPI path string for each device, copies them into managed arrays and frees the native memory.
 * For each ID it then unpacks the interface, bus, device and function numbers, opens a session,
 * reads up to six BARs and several attributes, and closes the session. Failures go to the event
 * log through WriteEventLog, which creates one shared logger on first use. The list is returned
 * even when it is only partly filled.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Dorbelio.GartaLin.Connectivity;
using ConnectionExpert.Server.Framework;

namespace Dorbelio.GartaLin.Connectivity
{
	public class KtModInst
	{
		/// <summary>
		/// Every native call is compared only against this value, and any other return code counts
		/// as failure.
		/// </summary>
		const int I_ERR_NOERROR             	= 0;
		const int I_ERR_OS 						= (18 << 0); // OS call failed (ref MapHwToVirtBar())

		const int I_MAP_PXI_CFG_MEM             = 0x00C;

		static LogToEventViewer m_logToEventViewer = null;

		public const int VI_ATTR_MANF_ID 				= 0x3FFF00D9;	// 1073676505
		public const int VI_ATTR_MODEL_CODE 			= 0x3FFF00DF;	// 1073676511
		public const int VI_ATTR_MANF_NAME 				= unchecked((int)0xBFFF0072);	// -1073807246
		public const int VI_ATTR_MODEL_NAME 			= unchecked((int)0xBFFF0077);	// -1073807241
		public const int VI_ATTR_PXI_SLOTPATH			= unchecked((int)0xBFFF0207);	// -1073806841
		public const int VI_ATTR_SLOT					= 0x3FFF00E8;	// 1073676520

		// Keysight-proprietary resource ID
		public const int VI_KTATTR_PXI_SIMULATED		= 0x0FFF0059;	// 268370009

		private static bool Is64bit
		{
			get
			{
				return IntPtr.Size == 8;
			}
		}

		[DllImport("ktModInst.dll", EntryPoint = "PxiGetDeviceIDs", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int PxiGetDeviceIDs_raw(int arrayElementCount, long[] deviceIdArray, ref int deviceCount);

		/// <summary>
		/// The caller preallocates deviceIdArray with arrayElementCount slots. The library
		/// allocates the string array itself, returns it through ppiPathArray, and reports the
		/// number of valid entries in deviceCount.
		/// </summary>
		[DllImport("ktModInst.dll", EntryPoint = "PxiGetDeviceIDsAndPpiFilePath", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int PxiGetDeviceIDsAndPpiPath_raw(int arrayElementCount, int ppiPathSize, long[] deviceIdArray, out IntPtr ppiPathArray, ref int deviceCount);

		/// <summary>
		/// On success the handle comes back in the out parameter, and it is then passed to every
		/// ktPcie query for that device.
		/// </summary>
		[DllImport("ktModInst.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int ktPcieOpen(int intfc, int bus, int device, int function, out IntPtr handle);

		[DllImport("ktModInst.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int ktPcieClose(IntPtr handle);

		/// <summary>
		/// Returns the type, base and size of one BAR. The caller treats a type of 0 as "no
		/// region".
		/// </summary>
		[DllImport("ktModInst.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int ktPcieGetSpaceInfo(IntPtr handle, int bar, ref Int16 spaceType, ref UInt64 spaceBase, ref UInt64 spaceSize);

		/// <summary>
		/// These three overloads differ only in how the attribute value is marshalled: unsigned
		/// 16-bit, signed 16-bit, or an ANSI string buffer. The caller picks the overload by the
		/// type of the variable it passes.
		/// </summary>
		[DllImport("ktModInst.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int ktPcieGetDeviceAttribute(IntPtr handle, int attributeID, ref UInt16 attributeValue);

		[DllImport("ktModInst.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int ktPcieGetDeviceAttribute(IntPtr handle, int attributeID, ref Int16 attributeValue);

		[DllImport("ktModInst.dll", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, CharSet = CharSet.Ansi)]
		private static extern int ktPcieGetDeviceAttribute(IntPtr handle, int attributeID, StringBuilder attributeValue);

		/// <summary>
		/// Copies elementCount native pointers into a managed array, converts each one to an ANSI
		/// string, then frees each string and finally the array itself with CoTaskMemFree. After
		/// this call those native pointers are invalid, so it must run exactly once per array the
		/// library returns.
		/// </summary>
		private static void MarshalUnmanagedPpiPathArrayToManagedPpiPathArray(IntPtr pUnmanagedStrArray, int elementCount, out string [] managedStrArray)
		{
			IntPtr[] unmanagedStrArray = new IntPtr[elementCount];
			managedStrArray = new string[elementCount];

			Marshal.Copy(pUnmanagedStrArray, unmanagedStrArray, 0, elementCount);
			for (int i = 0; i < elementCount; i++)
			{
				managedStrArray[i] = Marshal.PtrToStringAnsi(unmanagedStrArray[i]);
				Marshal.FreeCoTaskMem(unmanagedStrArray[i]);
			}
			Marshal.FreeCoTaskMem(pUnmanagedStrArray);
		}
		
		/// <summary>
		/// Both outputs start as null. If the native call or the marshalling throws, the exception
		/// is logged and devicePpiPathArray stays null, which makes GetPxiModuleList return null.
		/// </summary>
		private static void PxiGetDeviceIDs(out long[] deviceIdArray, out string[] devicePpiPathArray)
		{
			deviceIdArray = null;
			devicePpiPathArray = null;

			try
			{
				// DeviceIDs array size. (value is arbitrary)
				int arrayElementCount = 256; 

				// path string size. (value is arbitrary)
				int ppiPathSize = 1024;

				// Array to receive device IDs. Must be preallocated before calling into ktModInst.dll.
				// Element size 64-bit. 0 = no PPI device found.
				long[] deviceIds = new long[arrayElementCount];

				// Pointer to array of strings will be allocated by ktModInst.dll.
				// Array size (number of strings in array) = <deviceCount> 
				// Must be released by calling CoTaskMemFree() after marshalling has completed.
				IntPtr ppiPaths = IntPtr.Zero;

				// [out] Total number of devices that were found and returned. 
				int nDeviceCount = 0;

				int rc = PxiGetDeviceIDsAndPpiPath_raw(arrayElementCount, ppiPathSize, deviceIds, out ppiPaths, ref nDeviceCount);

				// Copy pre-allocated int64 array contents.
				deviceIdArray = new long[nDeviceCount];
				// Only the first nDeviceCount entries are kept. For example, if 3 devices are
				// found out of 256 slots, a 3-element array is returned and both output arrays
				// have that same length.
				for (int i = 0; i < nDeviceCount; i++)
				{
			    	deviceIdArray[i] = deviceIds[i];
				}

				// Marshal PpiPath array and release unmanaged memory
				MarshalUnmanagedPpiPathArrayToManagedPpiPathArray(ppiPaths, nDeviceCount, out devicePpiPathArray);	
			}
			catch (Exception ex) 
			{
				WriteEventLog(string.Format("PxiGetDeviceIDs: exception thrown:\n{0}", ex.ToString()), EventLogEntryType.Error);
			}
		}
			
		/// <summary>
		/// Inverse of the packing in DeviceInfo.deviceId. For example, 0x00000005000D0000 gives
		/// intf 0, bus 5, dev 13 and func 0. The mask after each shift removes the sign-extended
		/// bits, so every result lies in 0..65535.
		/// </summary>
		private static void DeviceIdToIBDF(long deviceId, out int intf, out int bus, out int dev, out int func)
		{
			intf 	= (int)((UInt64)(deviceId >> 48) & 0xffff);				// intf			
			bus 	= (int)((UInt64)(deviceId >> 32) & 0xffff);				// bus
			dev 	= (int)((UInt64)(deviceId >> 16) & 0xffff);				// device
			func 	= (int)((UInt64)(deviceId & 0xffff)); 					// function			
		}

		private static long DeviceIdFromIBDF(int intf, int bus, int dev, int func)
		{
			long deviceId;

			deviceId = (((long)intf & 0xffff) << 48) + (((long)bus & 0xffff) << 32) + (((long)dev & 0xffff) << 16) + ((long)func  & 0xffff);

			return deviceId;
		}

		/// <summary>
		/// The logger is created under one fixed source name on the first call and reused after
		/// that. The same number, 110, is passed with every message.
		/// </summary>
		public static void WriteEventLog(string message, EventLogEntryType eventType)
		{
			if (m_logToEventViewer == null)
			{
				m_logToEventViewer = LogToEventViewer.CreateInstance("KtPxiDeviceInfo"); 
			}			
			m_logToEventViewer.Message(message, eventType, 110);
		}

		/// <summary>
		/// Returns null only when enumeration produced no arrays. Otherwise it returns one entry
		/// per device ID. If an exception stops the loop, the remaining entries stay null, and
		/// AddDeviceElement skips null entries.
		/// </summary>
		public static DeviceInfo[] GetPxiModuleList()
		{
			long[] deviceIdArray = null;
			string[] devicePpiPathArray = null;

			PxiGetDeviceIDs(out deviceIdArray, out devicePpiPathArray);
			
			DeviceInfo[] ktDeviceInfoArray;

			// Both arrays are sized from the same device count, so when both are non-null, index i
			// refers to the same device in each.
			if (deviceIdArray != null && devicePpiPathArray != null)
			{
				ktDeviceInfoArray = new DeviceInfo[deviceIdArray.Length];
			}
			else
			{
				return null;
			}

			try
			{
				for (int i = 0; i < deviceIdArray.Length; i++)
				{
					// The entry is stored before any driver query runs, so a device whose queries
					// fail still appears with its defaults.
					DeviceInfo devInfo = new DeviceInfo();
					ktDeviceInfoArray[i] = devInfo;

					int intf, bus, dev, func;
					DeviceIdToIBDF(deviceIdArray[i], out intf, out bus, out dev, out func);

					// These flags and the address fields are set whether or not the session opens.
					devInfo.IsKeysightDev = true;
					devInfo.DriverInstalled = 1;

					devInfo.Intf_num = intf;
					devInfo.Bus_num = bus;
					devInfo.Dev_num = dev;
					devInfo.Fun_num = func;

					devInfo.PpiPath = devicePpiPathArray[i]; 

					IntPtr session;
					int rc = ktPcieOpen(intf, bus, dev, func, out session);
					if (rc == I_ERR_NOERROR)
					{
						// A PCI function has six BAR indexes, 0 to 5. Only regions with a nonzero
						// type are added, so the BAR numbers in the list can have gaps.
						for (int j = 0; j < 6; j++)
						{
							short bar_type = 0;
							ulong bar_base = 0;
							ulong bar_size = 0;
							rc = ktPcieGetSpaceInfo(session, j, ref bar_type, ref bar_base, ref bar_size);
							if (rc == I_ERR_NOERROR && bar_type != 0)
							{
								// Device resources
								DeviceResource dr;
								dr.bar_num = j;
								dr.type = bar_type;
								dr.spaceBase = bar_base;
								dr.spaceSize = bar_size;

								devInfo.ResourceList.Add(dr);
							}
						}

						// Device attributes
						UInt16 vendorId = 0;
						// Each attribute read is independent. A failed read leaves the constructor
						// default, such as -1 for an ID, an empty string for a name, -1 for the
						// slot and 0 for the simulated flag.
						rc = ktPcieGetDeviceAttribute(session, VI_ATTR_MANF_ID, ref vendorId);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.Vendor_ID = vendorId;
						}

						UInt16 modelCode = 0;
						rc = ktPcieGetDeviceAttribute(session, VI_ATTR_MODEL_CODE, ref modelCode);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.Model_ID = modelCode;
						}

						// The capacity of 1024 sets the size of the buffer that the driver writes
						// the name into.
						StringBuilder manf = new StringBuilder(1024);
						rc = ktPcieGetDeviceAttribute(session, VI_ATTR_MANF_NAME, manf);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.Vendor = manf.ToString();
						}
					  
                        StringBuilder mod = new StringBuilder(1024);
						rc = ktPcieGetDeviceAttribute(session, VI_ATTR_MODEL_NAME, mod);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.Model = mod.ToString();
						}

						StringBuilder slot_path = new StringBuilder(1024);
						rc = ktPcieGetDeviceAttribute(session, VI_ATTR_PXI_SLOTPATH, slot_path);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.Slot_path = slot_path;
						}

						Int16 slotNumber = 0;
						// The slot is read through the signed 16-bit overload, unlike the IDs.
						rc = ktPcieGetDeviceAttribute(session, VI_ATTR_SLOT, ref slotNumber);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.SlotNumber = slotNumber;
						}

						UInt16 simulated = 0;
						rc = ktPcieGetDeviceAttribute(session, VI_KTATTR_PXI_SIMULATED, ref simulated);
						if (rc == I_ERR_NOERROR)
						{
							devInfo.IsSimulated = simulated;
						}
					}
					else
					{
						// When the open fails, only the address numbers, the PPI path and the
						// flags are filled. The failing return code is logged with the address.
						WriteEventLog(String.Format("ERROR: GetPxiModuleList: ktPcieOpen({0},{1},{2},{3}) returned {4}", intf, bus, dev, func, rc), EventLogEntryType.Error);
					}

					rc = ktPcieClose(session);
				}
			}
			catch(Exception ex)
			{
				// Whatever was filled before the exception is still returned below.
				WriteEventLog(string.Format("GetPxiModuleList: exception thrown:\n{0}", ex.ToString()), EventLogEntryType.Error);
			}

			return ktDeviceInfoArray;
		}
	}
}
