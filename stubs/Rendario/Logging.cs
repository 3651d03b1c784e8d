// Stand-in for the maker's Rendario.Logging: every line goes to standard error.
using System;

namespace Rendario.Logging
{
    public enum LogSeverity { Information, Warning, Error }

    public static class Log
    {
        public static void Write(string message, LogSeverity severity, string category, string source)
        {
            Console.Error.WriteLine("{0} {1} {2}: {3}", severity, category, source, message);
        }

        public static void WriteException(string message, string category, string source, Exception ex)
        {
            Write(ex == null ? message : message + " | " + ex.Message, LogSeverity.Error, category, source);
        }
    }
}
