using System;
using System.Diagnostics.Contracts;
using System.Diagnostics.SymbolStore;
using System.Security;
using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Defines the functionality of a Keysight VISA implementation's native visa session.
    /// </summary>
    /// <exclude/>
    public interface IKeysightNativeVisaSession : INativeVisaSession
    {
        /// <summary>
        /// Reads a Visa Attribute with a value of type Byte from the Native Visa Session
        /// </summary>
        byte GetAttributeByte(KeysightAttributeByte attribute);

        /// <summary>
        /// Reads a Visa Attribute with a value of type Int16 from the Native Visa Session
        /// </summary>
        short GetAttributeInt16(KeysightAttributeInt16 attribute);

        /// <summary>
        /// Reads a Visa Attribute with a value of type Int32 from the Native Visa Session
        /// </summary>
        int GetAttributeInt32(KeysightAttributeInt32 attribute);

        /// <summary>
        /// Reads a Visa Attribute with a value of type Int64 from the Native Visa Session
        /// </summary>
        long GetAttributeInt64(KeysightAttributeInt64 attribute);

        /// <summary>
        /// Reads a Visa Attribute with a value of type Boolean from the Native Visa Session
        /// </summary>
        bool GetAttributeBoolean(KeysightAttributeBoolean attribute);

        /// <summary>
        /// Reads a Visa Attribute with a value of type String from the Native Visa Session
        /// </summary>
        string GetAttributeString(KeysightAttributeString attribute);

        /// <summary>
        /// Sets a Visa Attribute with a value of type Byte on the Native Visa Session
        /// </summary>
        void SetAttributeByte(KeysightAttributeByte attribute, byte value);

        /// <summary>
        /// Sets a Visa Attribute with a value of type Int16 on the Native Visa Session
        /// </summary>
        void SetAttributeInt16(KeysightAttributeInt16 attribute, short value);

        /// <summary>
        /// Sets a Visa Attribute with a value of type Int32 on the Native Visa Session
        /// </summary>
        void SetAttributeInt32(KeysightAttributeInt32 attribute, int value);

        /// <summary>
        /// Sets a Visa Attribute with a value of type Boolean on the Native Visa Session
        /// </summary>
        void SetAttributeBoolean(KeysightAttributeBoolean attribute, bool value);
    }
}
