/*
 * Declares a value type made of private 16-bit and 32-bit integer fields and one trailing string,
 * with no methods or constructors of its own.
 */
using System;

namespace ConnectionExpert.Server.Components.ASRL
{
    public struct COMMPROP
    {
        /// <summary>
        /// C# structs get sequential layout by default, so this declaration order fixes the field
        /// order used when the struct is marshaled.
        /// </summary>
        private Int16 wPacketLength;

        private Int16 wPacketVersion;

        private Int32 dwServiceMask;

        private Int32 dwReserved1;

        private Int32 dwMaxTxQueue;

        private Int32 dwMaxRxQueue;

        private Int32 dwMaxBaud;

        private Int32 dwProvSubType;

        private Int32 dwProvCapabilities;

        private Int32 dwSettableParams;

        private Int32 dwSettableBaud;

        private Int16 wSettableData;

        private Int16 wSettableStopParity;

        private Int32 dwCurrentTxQueue;

        private Int32 dwCurrentRxQueue;

        private Int32 dwProvSpec1;

        private Int32 dwProvSpec2;

        /// <summary>
        /// This is the only reference-type field, so a default instance holds null here while every
        /// integer field is zero.
        /// </summary>
        private string wcProvChar;
    }
}
