/*
 * Reads the USB registry path from the "USBTMC.Registry_Path" configuration setting, with a fixed
 * HKLM path as the default value.
 */
using Connectivity.Common;

namespace ConnectionExpert.ServerComponents.Usb
{
  public static class ConfigurationExtensions
  {
    public static string UsbRegistryPath(this IConfiguration configuration)
    {
      return configuration.GetValue<string>(ConfigurationNames.UsbRegistryPath, "HKLM\\SOFTWARE\\Keysight\\IO Libraries Suite\\CurrentVersion\\UsbDevicePnpInfo");
    }
  }
  
  public class ConfigurationNames
  {
    public const string UsbRegistryPath = "USBTMC.Registry_Path";
  }
}
