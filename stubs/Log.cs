// Stand-in for the Obravel.Logger library, which is not available here: writes one line a call
// on the console, with its level.
using System;

namespace Obravel.Logger
{
    /// <summary>
    /// Console logger with info, warning and error levels.
    /// </summary>
    public static class Log
    {
        public static void i(string format, params object[] args)
        {
            Write("INFO", format, args);
        }

        public static void w(string format, params object[] args)
        {
            Write("WARN", format, args);
        }

        public static void e(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public static void e(Exception exception)
        {
            Write("ERROR", "{0}", new object[] { exception });
        }

        private static void Write(string level, string format, object[] args)
        {
            Console.WriteLine("{0:u} {1} {2}", DateTime.UtcNow, level, string.Format(format, args));
        }
    }
}
