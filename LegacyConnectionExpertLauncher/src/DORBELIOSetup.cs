/*
 * Wraps three exports of a native library behind static methods that return a status code instead
 * of throwing when the library or an entry point cannot be loaded. Each public method calls its
 * counterpart in the nested NativeMethods class. A missing DLL or export becomes FAIL, while any
 * other exception reaches the caller unchanged.
 */
using System;
using System.Runtime.InteropServices;

internal sealed class DorbelioSetup
{
	public static DorbelioSetup.dorbelioStatusCode setAttributeBoolean(string visaName, string attribute, bool value)
	{
		DorbelioSetup.dorbelioStatusCode result = DorbelioSetup.dorbelioStatusCode.SUCCESS;
		try
		{
			result = DorbelioSetup.NativeMethods.setAttributeBoolean(visaName, attribute, value);
		}
		catch (Exception ex)
		{
			// Only load failures become FAIL. For example, a missing DLL throws
			// DllNotFoundException on the call and yields FAIL, while every other exception type
			// is rethrown.
			if (!(ex is DllNotFoundException) && !(ex is EntryPointNotFoundException))
			{
				throw;
			}
			result = DorbelioSetup.dorbelioStatusCode.FAIL;
		}
		return result;
	}

	public static DorbelioSetup.dorbelioStatusCode getAttributeBoolean(string visaName, string attribute, out bool value)
	{
		DorbelioSetup.dorbelioStatusCode result = DorbelioSetup.dorbelioStatusCode.SUCCESS;
		// The out parameter must be assigned before the try, so the caller still sees false when
		// the native call cannot be loaded.
		value = false;
		try
		{
			result = DorbelioSetup.NativeMethods.getAttributeBoolean(visaName, attribute, out value);
		}
		catch (Exception ex)
		{
			if (!(ex is DllNotFoundException) && !(ex is EntryPointNotFoundException))
			{
				throw;
			}
			result = DorbelioSetup.dorbelioStatusCode.FAIL;
		}
		return result;
	}

	public static DorbelioSetup.dorbelioStatusCode startConnectionExpert(DorbelioSetup.dorbelioConnectionExpertView view = DorbelioSetup.dorbelioConnectionExpertView.DEFAULT_VIEW)
	{
		DorbelioSetup.dorbelioStatusCode result = DorbelioSetup.dorbelioStatusCode.SUCCESS;
		try
		{
			result = DorbelioSetup.NativeMethods.startConnectionExpert(view);
		}
		catch (Exception ex)
		{
			if (!(ex is DllNotFoundException) && !(ex is EntryPointNotFoundException))
			{
				throw;
			}
			result = DorbelioSetup.dorbelioStatusCode.FAIL;
		}
		return result;
	}

	/// <summary>
	/// The native return value is marshalled straight into this enum, so 0 and 1 are named and any
	/// other integer passes through as an unnamed value.
	/// </summary>
	public enum dorbelioStatusCode
	{
		SUCCESS,
		FAIL
	}

	/// <summary>
	/// Passed to the native side as its underlying integer, with DEFAULT_VIEW as 0 and each later
	/// member one higher.
	/// </summary>
	public enum dorbelioConnectionExpertView
	{
		DEFAULT_VIEW,
		PXICHASSIS_VIEW,
		PXITRIG_MANAGEMENT_VIEW,
		ADDINSTRUMENT_VIEW,
		ADDALIAS_VIEW
	}

	private static class NativeMethods
	{
		/// <summary>
		/// Entry points are bound by export ordinal rather than by name, and the strings are
		/// marshalled as ANSI.
		/// </summary>
		[DllImport("SICL32.DLL", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "#201", SetLastError = true)]
		public static extern DorbelioSetup.dorbelioStatusCode setAttributeBoolean(string visaName, string attribute, bool value);

		[DllImport("SICL32.DLL", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "#202", SetLastError = true)]
		public static extern DorbelioSetup.dorbelioStatusCode getAttributeBoolean(string visaName, string attribute, out bool value);

		[DllImport("SICL32.DLL", CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi, ExactSpelling = true, EntryPoint = "#203", SetLastError = true)]
		public static extern DorbelioSetup.dorbelioStatusCode startConnectionExpert(DorbelioSetup.dorbelioConnectionExpertView view = DorbelioSetup.dorbelioConnectionExpertView.DEFAULT_VIEW);
	}
}
