/*
 * Groups string constants that name table columns and tables, so callers can use these names
 * instead of repeating literal strings.
 */
namespace ConnectionExpert.Server.Components.PXI.Chassis
{   
    public struct ColumnName
    {
        public const string Id = "ID";
        public const string IdKey = "IDKEY";
        public const string Name = "NAME";
        public const string Value = "VALUE";
    }
    
    public struct TableName
    {
        public const string UsbPxiChassis = "UsbPxiChassis";
        public const string UsbPxiPModule = "UsbPxiPModules";
        public const string UsbPxiPciBus = "UsbPxiPciBuses";
    } 
}
