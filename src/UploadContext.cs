using System;
using System.IO;

namespace ScoutUtil.Utils.TelemetryService
{
    public static class UploadContext
    {
        public static Journal journal;
    }

    /// <summary>
    /// Appends one line per message to the file at path: time, source and the formatted message.
    /// </summary>
    public class Journal(string path)
    {
        public void AddMessage(string source, string format, params object[] args)
        {
            File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}", DateTime.Now, source, string.Format(format, args)) + Environment.NewLine);
        }
    }
}
