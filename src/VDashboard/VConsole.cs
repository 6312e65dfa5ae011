/*
 * Writes the dashboard's log lines straight to the console.
 */
using System;

namespace VDashboard
{
    static class VConsole
    {
        public static void WriteLine(string line)
        {
            Console.WriteLine(line);
        }
    }
}
