/*
 * Holds the vendor, model and file path read from one chassis description file while the folder is
 * scanned.
 */
namespace Dorbelio.GartaLin.Connectivity
{
    public class RawChassisFromFile
    {
        public string Vendor { get; set; }
        public string Model { get; set; }
        public string ChassisIniFile { get; set; }
    }
}
