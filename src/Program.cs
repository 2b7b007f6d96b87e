/*
 * Starts the program by running DesktopApplication on a single-threaded apartment thread.
 */
using System;

namespace CyvoZa
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            DesktopApplication.Run();
        }
    }
}
