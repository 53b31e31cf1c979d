using System;
using System.Text.RegularExpressions;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// PXI address formats (the values of KnownConstants.Pxi*AddressFormat).
  /// </summary>
  public enum AddressFormat
  {
    IBDF = KnownConstants.PxiIBDFAddressFormat,
    BDF = KnownConstants.PxiBDFAddressFormat,
    CSF = KnownConstants.PxiCSFAddressFormat
  }

  /// <summary>
  /// Builds and cleans the identities (manufacturer, model, serial number) of instruments.
  /// </summary>
  public static class InstrumentIdHelper
  {
    /// <summary>
    /// Id of an instrument: manufacturer, model and serial number when model and serial are known, else the element's persistent id.
    /// </summary>
    public static string GenerateInstrumentId(string manufacturer, string modelNumber, string serialNumber, string persistentId)
    {
      if (string.IsNullOrEmpty(modelNumber) || string.IsNullOrEmpty(serialNumber))
      {
        return persistentId;
      }

      return string.Format("{0}|{1}|{2}", manufacturer, modelNumber, serialNumber).ToUpperInvariant();
    }

    /// <summary>
    /// Whether the manufacturer is the vendor itself (the same two names the client accepts for its resource manager).
    /// </summary>
    public static bool IsCompanyDevice(string manufacturer)
    {
      if (string.IsNullOrEmpty(manufacturer))
      {
        return false;
      }

      var name = manufacturer.ToLowerInvariant();
      return name.IndexOf("keysight", StringComparison.Ordinal) >= 0 || name.IndexOf("agilent", StringComparison.Ordinal) >= 0;
    }

    /// <summary>
    /// Model number from a raw PXI model name: its first word (e.g. "M9018B" from "M9018B PXIe Chassis").
    /// </summary>
    public static string SanitizeModelNumber(string rawModelName)
    {
      if (string.IsNullOrWhiteSpace(rawModelName))
      {
        return rawModelName;
      }

      return rawModelName.Trim().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)[0];
    }

    /// <summary>
    /// Restores the leading 'E' that mDNS records drop from E36xx model numbers (e.g. "36312A" to "E36312A").
    /// </summary>
    public static string ReconstructMdnsModel(string model)
    {
      if (!string.IsNullOrEmpty(model) && Regex.IsMatch(model, @"^36\d{2,3}[A-Za-z]?$"))
      {
        return "E" + model;
      }

      return model;
    }
  }
}
