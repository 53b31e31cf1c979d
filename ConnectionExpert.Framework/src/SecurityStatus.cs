/*
 * Enumerates security states: none, locked or unlocked, and secure-mode support.
 */
namespace ConnectionExpert.Framework
{
  public enum SecurityStatus
  {
    /// <summary>
    /// Value zero, so an unset SecurityStatus reads as None.
    /// </summary>
    None,
    Locked,
    Unlocked,
    NOT_SUPPORTED,
    SUPPORT_UNSECURE_MODE_NOW,
    SUPPORT_SECURE_MODE_NOW
  }
}
