using System;
using System.Diagnostics.Contracts;
using Ivi.Visa;

namespace Keysight.Visa
{
    /// <summary>
    /// Defines the internal interface to the functionality of the Keysight ResourceManager class.
    /// </summary>
    public interface IKeysightInternalResourceManager
    {

        /// <summary>
        /// Read an resorce string attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">Visa attribute <c>ManufacturerName</c> is the only string attribute value supported on the ResourceManager.</param>
        /// <returns>value from the attribute</returns>
        string GetAttributeString(int attribute);

        /// <summary>
        /// Read an resorce string attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">Visa attribute <c>ManufacturerName</c> is the only string attribute value supported on the ResourceManager.</param>
        /// <param name="extraInput">This parameter is currently unused.</param>
        /// <returns>value from the attribute</returns>
        string GetAttributeString(int attribute, string extraInput);

        /// <summary>
        /// Read an resorce byte attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">No byte attribute values are supported on the ResourceManager currently.</param>
        /// <returns>value from the attribute</returns>
        byte GetAttributeByte(int attribute);

        /// <summary>
        /// Read an resorce Int16 attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">No Int16 attribute values are supported on the ResourceManager currently.</param>
        /// <returns>value from the attribute</returns>
        short GetAttributeInt16(int attribute);

        /// <summary>
        /// Read an resorce Int32 attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">No Int32 attribute values are supported on the ResourceManager currently.</param>
        /// <returns>value from the attribute</returns>
        int GetAttributeInt32(int attribute);

        /// <summary>
        /// Read an resorce Int64 attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">No Int64 attribute values are supported on the ResourceManager currently.</param>
        /// <returns>value from the attribute</returns>
        long GetAttributeInt64(int attribute);

        /// <summary>
        /// Read an resorce boolean attribute value from the Keysight ResourceManager.
        /// </summary>
        /// <param name="attribute">No boolean attribute values are supported on the ResourceManager currently.</param>
        /// <returns>value from the attribute</returns>
        bool GetAttributeBoolean(int attribute);


        /// <summary>
        /// Set a Keysight ResourceManager string attribute value.
        /// </summary>
        /// <param name="attribute">No string attributes are can be set on the ResourceManager currently.</param>
        /// <param name="value">The string are can be set on the ResourceManager currently.</param>
        void SetAttributeString(int attribute, string value);

        /// <summary>
        /// Set a Keysight ResourceManager byte attribute value.
        /// </summary>
        /// <param name="attribute">No byte attributes are can be set on the ResourceManager currently.</param>
        /// <param name="value">The byte are can be set on the ResourceManager currently.</param>
        void SetAttributeByte(int attribute, byte value);

        /// <summary>
        /// Set a Keysight ResourceManager Int16 attribute value.
        /// </summary>
        /// <param name="attribute">No Int16 attributes are can be set on the ResourceManager currently.</param>
        /// <param name="value">The Int16 are can be set on the ResourceManager currently.</param>
        void SetAttributeInt16(int attribute, short value);

        /// <summary>
        /// Set a Keysight ResourceManager Int32 attribute value.
        /// </summary>
        /// <param name="attribute">No Int32 attributes are can be set on the ResourceManager currently.</param>
        /// <param name="value">The Int32 are can be set on the ResourceManager currently.</param>
        void SetAttributeInt32(int attribute, int value);

        /// <summary>
        /// Set a Keysight ResourceManager Int64 attribute value.
        /// </summary>
        /// <param name="attribute">No Int64 attributes are can be set on the ResourceManager currently.</param>
        /// <param name="value">The Int64 are can be set on the ResourceManager currently.</param>
        void SetAttributeInt64(int attribute, long value);

        /// <summary>
        /// Set a Keysight ResourceManager Boolean attribute value.
        /// </summary>
        /// <param name="attribute">No boolean attributes are can be set on the ResourceManager currently.</param>
        /// <param name="value">The Boolean are can be set on the ResourceManager currently.</param>
        void SetAttributeBoolean(int attribute, bool value);

    }
}
