using System;

namespace ScoutUtil.Utils.Common
{
    /// <summary>
    /// Writes one line per entry to standard error: time, level, source where given, message and
    /// the exception's message where given.
    /// </summary>
    public static class Logging
    {
        public static void Error(string message, Exception ex = null, string source = null)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} ERROR {1}{2}{3}",
                DateTime.Now,
                source == null ? "" : source + ": ",
                message,
                ex == null ? "" : " (" + ex.Message + ")");
        }

        public static void Debug(string message)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss} DEBUG {1}", DateTime.Now, message);
        }
    }
}
