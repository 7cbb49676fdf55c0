/*
 * Writes warning messages to standard error, one line per call.
 */
using System;

namespace Melmedex.Rsm.Utilities
{
    public static class LogService
    {
        public static void Warn(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
