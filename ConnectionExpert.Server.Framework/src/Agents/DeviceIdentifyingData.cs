/*
 * Queries an instrument for its *IDN? identity over a VISA session through IVisaIo, and splits the
 * comma-separated answer into manufacturer, model, serial and firmware. Both public overloads end
 * in the private Query. The second overload can first take a shared lock, clear the device and set
 * the I/O time-out, and it releases the lock in a finally block only if taking the lock succeeded.
 * A failure shows as a false return with FailedReason set. A short answer shows as a false return
 * with WarningReason set and whatever fields were present filled in.
 */
using System;
using System.Text;
using ConnectionExpert.Server.Framework.IO;

namespace ConnectionExpert.Server.Framework
{
    /// <summary>
    /// The identity of a device read with *IDN? ("manufacturer,model,serial,firmware") over an open VISA session.
    /// </summary>
    public class DeviceIdentifyingData
    {
        /// <summary>
        /// The lock type handed to ViLock, and how long ViLock may wait for the lock before giving
        /// up.
        /// </summary>
        private const int VI_SHARED_LOCK = 2;
        private const int LockTimeoutMilliseconds = 2000;

        /// <summary>
        /// All properties start as empty strings, so a field the answer never supplied reads as
        /// empty rather than null.
        /// </summary>
        public string Manufacturer { get; set; } = string.Empty;
        public string ModelNumber { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareRevision { get; set; } = string.Empty;
        public string FailedReason { get; set; } = string.Empty;
        public string WarningReason { get; set; } = string.Empty;
        public string IdnString { get; set; } = string.Empty;

        /// <summary>Sends *IDN? (with a trailing line feed when useTermChar) and parses the answer.</summary>
        public bool ReadAndParseIdnStringData(IVisaIo client, int vi, string visaAddress, bool useTermChar = false)
        {
            return Query(client, vi, visaAddress, useTermChar);
        }

        /// <summary>Optionally clears the device, sets a time-out and holds a shared lock with lockKey around the query.</summary>
        public bool ReadAndParseIdnStringData(IVisaIo client, int vi, string visaAddress, bool sendClear, int timeout, StringBuilder lockKey)
        {
            // Records whether the lock was actually granted, so the finally block unlocks only a
            // lock this call holds. A failed or skipped lock does not stop the query.
            var locked = false;
            if (lockKey != null)
            {
                var accessKey = new StringBuilder(256);
                // VISA status codes below zero are errors, so a zero or positive status, including
                // a warning, counts as locked.
                locked = client.ViLock(vi, VI_SHARED_LOCK, LockTimeoutMilliseconds, lockKey.ToString(), ref accessKey) >= 0;
            }
            try
            {
                if (sendClear)
                {
                    client.ViClear(vi);
                }
                // A time-out of zero or less leaves the session's current time-out value
                // untouched.
                if (timeout > 0)
                {
                    client.ViSetAttribute(vi, VisaFunctionCodes.VI_ATTR_TMO_VALUE, timeout);
                }
                // This overload always queries without the line feed and without enabling the
                // termination character.
                return Query(client, vi, visaAddress, false);
            }
            finally
            {
                if (locked)
                {
                    client.ViUnlock(vi);
                }
            }
        }

        private bool Query(IVisaIo client, int vi, string visaAddress, bool useTermChar)
        {
            // The command is sent as ASCII bytes, so count receives how many bytes were written.
            // This is not checked against the command length.
            var command = Encoding.ASCII.GetBytes(useTermChar ? "*IDN?\n" : "*IDN?");
            int count;
            var status = client.ViWrite(vi, command, command.Length, out count);
            if (status < 0)
            {
                FailedReason = string.Format("Unable to send *IDN? to {0} (status {1}).", visaAddress, status);
                return false;
            }
            // The termination character is enabled only after a successful write, and it stays
            // enabled on the session after this call returns.
            if (useTermChar)
            {
                // a SOCKET session has no END: its read ends at the line feed only with the termination character on
                client.ViSetAttribute(vi, VisaFunctionCodes.VI_ATTR_TERMCHAR_EN, 1);
            }
            // One read of at most 1024 bytes; a longer answer is cut off at that size. Math.Min
            // keeps the decoded length inside the buffer even if count reports more.
            var buffer = new byte[1024];
            status = client.ViRead(vi, ref buffer, buffer.Length, out count);
            if (status < 0 || count <= 0)
            {
                FailedReason = string.Format("No answer to *IDN? from {0} (status {1}).", visaAddress, status);
                return false;
            }
            // Trim strips the trailing line feed and spaces before splitting, so
            // "ACME,X1,123,A.01\n" gives four clean fields.
            IdnString = Encoding.ASCII.GetString(buffer, 0, Math.Min(count, buffer.Length)).Trim();
            var fields = IdnString.Split(',');
            // With fewer than four fields the fields present are still stored and FirmwareRevision
            // keeps its previous value, yet the call returns false even though an answer arrived.
            if (fields.Length < 4)
            {
                WarningReason = string.Format("Unexpected answer to *IDN? from {0}: {1}", visaAddress, IdnString);
                Manufacturer = fields.Length > 0 ? fields[0].Trim() : string.Empty;
                ModelNumber = fields.Length > 1 ? fields[1].Trim() : string.Empty;
                SerialNumber = fields.Length > 2 ? fields[2].Trim() : string.Empty;
                return false;
            }
            Manufacturer = fields[0].Trim();
            ModelNumber = fields[1].Trim();
            SerialNumber = fields[2].Trim();
            // Every field from the fourth onward is joined back together, so commas inside the
            // firmware text survive: "A,B,C,1.0,rev2" yields FirmwareRevision "1.0,rev2".
            FirmwareRevision = string.Join(",", fields, 3, fields.Length - 3).Trim();
            return true;
        }
    }
}
