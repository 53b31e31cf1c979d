namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Display state of a configured element (instrument or interface).
  /// In ConnectionExpert.Framework: the client (ConnectionExpert.Client.Components.Instruments) and the PXI agent (ConnectionExpert.Server.Components.PXI) use it with no other import.
  /// </summary>
  public enum ElementDisplayState
  {
    Unknown,
    New,
    Verified,
    Warning,
    Failed,
    Deleted,
    Disabled,
    ParentDisabled,
    Available,
    GenericInterface
  }
}

// KnownConstants imports this namespace.
namespace Keysight.SDI.ACE
{
}
