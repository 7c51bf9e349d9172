/*
 * Gives the process a new console through the Windows AllocConsole call; its result is ignored.
 */
using System.Runtime.InteropServices;

namespace BelroMex.General;

public static class ConsoleExtensions
{
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool AllocConsole();

  public static void CreateConsole()
  {
    AllocConsole();
  }
}
