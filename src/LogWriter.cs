/*
 * Appends timestamped entries to one log file per day, log_yyyy-MM-dd.txt in the log folder, and
 * creates the folder first if needed.
 */
using System;

using System.IO;

namespace TiffConverter
{
    public class LogWriter
    {
        StreamWriter writer = null;

        public LogWriter(DateTime dateTime)
        {
            if (!Directory.Exists(Constant.LogFolder)) {
                Directory.CreateDirectory(Constant.LogFolder);
            }
            string logPath = Path.Combine(Constant.LogFolder, "log_" + dateTime.ToString("yyyy-MM-dd") + ".txt");
            // The name comes from the date passed in, so a writer opened before midnight keeps
            // writing to that day's file.
            writer = File.AppendText(logPath);
        }

        public void WriteLine(string line)
        {
            string dateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Each entry is a line of '#' and the current time to milliseconds, then the text,
            // then a blank line.
            writer.WriteLine("# " + dateTime + "\n" + line + "\n");
            // Flushing after each entry puts it on disk at once, as the class has no close or
            // dispose.
            writer.Flush();
        }

    }
}
