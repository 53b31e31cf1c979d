/*
 * Reads and writes the ZED server configuration through a native library, exchanging it as JSON
 * text that maps to ZEDOptionsModel. Reading starts with a 1024-character buffer and, if the
 * library reports overflow, retries once at the size it returned. Writing reports failure as
 * false, while reading throws.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using ConnectionExpert.DataContracts;



namespace ConnectionExpert.Server.Components.LAN
{
    public class ZEDOptions : IZEDOptions
    {
        private const string mZEDLibraryName = "HislipZEDCommon.dll";
        /// <summary>
        /// Native return value treated as "buffer too small"; retcount then holds the size to retry
        /// with.
        /// </summary>
        private const int mBufferOverflowErrorCode = 111;
        #region Imports

        /// <summary>
        /// Both functions are bound by export ordinal rather than by name.
        /// </summary>
        [DllImport(mZEDLibraryName, CharSet = CharSet.Ansi, EntryPoint = "#48", ExactSpelling = true)]
        private static extern int GetServerConfiguration(StringBuilder sb, UIntPtr sbSize, ref UIntPtr retCount);

        [DllImport(mZEDLibraryName, CharSet = CharSet.Ansi, EntryPoint = "#57", ExactSpelling = true)]
        private static extern int UpdateServerConfiguration(string serverConf);


        #endregion

        public ZEDOptionsModel GetZEDOptions()
        {
            int SB_MAX_SIZE = 1024;
            var sb = new StringBuilder(SB_MAX_SIZE);
            UIntPtr retcount = UIntPtr.Zero;
            int retVal = GetServerConfiguration(sb, new UIntPtr((uint)SB_MAX_SIZE), ref retcount);

            if (retVal == mBufferOverflowErrorCode)
            {
                SB_MAX_SIZE = (int)retcount.ToUInt32();
                sb = new StringBuilder(SB_MAX_SIZE);
                retcount = UIntPtr.Zero;
                retVal = GetServerConfiguration(sb, new UIntPtr((uint)SB_MAX_SIZE), ref retcount);
            }

            if (retVal != 0)
            {
                // Any nonzero result, including a second overflow, becomes an ExternalException
                // carrying the native code.
                throw new ExternalException("Failed to read server configuration.", retVal);
            }

            return JsonConvert.DeserializeObject<ZEDOptionsModel>(sb.ToString());
        }

        public bool UpdateZEDOptions(ZEDOptionsModel zedModel)
        {
            string newOptions = JsonConvert.SerializeObject(zedModel);
            // Zero means success; any other native code becomes false and the code itself is
            // discarded.
            int retVal = UpdateServerConfiguration(newOptions);

            if (retVal != 0)
            {
                return false;
            }

            return true;
        }
    }
}
