using System;

namespace ConnectionExpert.Framework
{
  /// <summary>
  /// Creates a report of an unhandled exception.
  /// </summary>
  public interface ICrashReporter
  {
    string CreateReport(Exception exception);
  }
}
