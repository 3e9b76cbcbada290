/*
 * Reports whether the process runs on Windows, which the shared memory transport requires.
 */
using System;

namespace MySql.Data.Common
{
  internal static class PlatformUtility
  {
    public static bool IsWindows() => OperatingSystem.IsWindows();
  }
}
