/*
 * P/Invoke declarations of the VISA conflict manager: the table that records which installed VISA
 * handles each interface (type, number, session type), the preferred VISA and which VISAs are
 * enabled. Calls work on an in-memory copy loaded by VISACM_Initialize / VISACM_ReloadFile and
 * written back by VISACM_FlushConflictFile. String outputs need buffers of at least 256 characters.
 * All calls return a VISA status (0 = success).
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ConnectionExpert.Native
{
    /// <summary>
    /// VISACM_Initialize comes before the other calls here and VISACM_Close after the last one.
    /// VISACM_GetIsDirty reports whether the loaded table holds changes that have not been flushed
    /// yet.
    /// </summary>
    public static class VisaConflictMgr
    {
        private const string Dll = "visaConfMgr.dll";

        [DllImport(Dll)] public static extern int VISACM_Initialize();
        [DllImport(Dll)] public static extern int VISACM_Close();
        [DllImport(Dll)] public static extern int VISACM_SetStoreConflictsOnly(short storeConflicts);
        [DllImport(Dll)] public static extern int VISACM_GetStoreConflictsOnly(out short conflictSetting);
        [DllImport(Dll)] public static extern int VISACM_GetConflictTableFilename(StringBuilder filename);
        [DllImport(Dll)] public static extern int VISACM_GetResourceCount(out int numberRsrcs);
        [DllImport(Dll)] public static extern int VISACM_ClearResourceHandlersFromTable();
        /// <summary>
        /// A handler entry is identified by interface type, interface number, session type and the
        /// VISA's guid_SRM. VISACM_DeleteHandler takes the same four values.
        /// </summary>
        [DllImport(Dll)] public static extern int VISACM_CreateHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM, short conflictHandlerType, string comments);
        [DllImport(Dll)] public static extern int VISACM_DeleteHandler(short interfaceType, short interfaceNumber, string sessionType, string guid_SRM);
        [DllImport(Dll)] public static extern int VISACM_DeleteHandlerByGUID(string guid_SRM);
        [DllImport(Dll)] public static extern int VISACM_DeleteResourceByIndex(int resourceIndex);
        /// <summary>
        /// guid_SRM receives the VISA chosen for that interface and session type, so it needs a
        /// 256-character buffer.
        /// </summary>
        [DllImport(Dll)] public static extern int VISACM_FindChosenHandler(short interfaceType, short interfaceNumber, string sessionType, StringBuilder guid_SRM, out short conflictHandlerType);
        /// <summary>
        /// resourceIndex ranges over the count from VISACM_GetResourceCount. numHandlers bounds the
        /// handlerIndex passed to VISACM_QueryResourceHandler for that resource.
        /// </summary>
        [DllImport(Dll)] public static extern int VISACM_QueryResource(int resourceIndex, out short interfaceType, out short interfaceNumber, StringBuilder sessionType, out short numHandlers);
        [DllImport(Dll)] public static extern int VISACM_QueryResourceHandler(int resourceIndex, int handlerIndex, StringBuilder guid_SRM, out short conflictHandlerType, StringBuilder comments);
        [DllImport(Dll)] public static extern int VISACM_GetVisaPreferred(StringBuilder guid_SRM);
        [DllImport(Dll)] public static extern int VISACM_SetVisaPreferred(string guid_SRM);
        [DllImport(Dll)] public static extern int VISACM_GetInstalledVisaCount(out int numberOfVisas);
        /// <summary>
        /// index ranges over the count from VISACM_GetInstalledVisaCount. The guid_SRM returned is
        /// the key taken by the enabled, preferred and handler calls.
        /// </summary>
        [DllImport(Dll)] public static extern int VISACM_GetInstalledVisa(int index, out short vendorID, StringBuilder guid_SRM, StringBuilder visaPathLocation, StringBuilder visaFriendlyName, StringBuilder comments);
        [DllImport(Dll)] public static extern int VISACM_GetVisaEnabled(string guid_SRM, out short enabled);
        [DllImport(Dll)] public static extern int VISACM_SetVisaEnabled(string guid_SRM, short enabled);
        [DllImport(Dll)] public static extern int VISACM_FlushConflictFile(short behavior, out short fileOnDiskWasNewer);
        [DllImport(Dll)] public static extern int VISACM_GetIsDirty(out short isDirty);
        [DllImport(Dll)] public static extern int VISACM_ReloadFile();
        [DllImport(Dll)] public static extern int VISACM_ClearEntireTable();
    }
}
