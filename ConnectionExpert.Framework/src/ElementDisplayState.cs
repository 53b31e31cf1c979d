namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Display state of a configured element (instrument or interface).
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
