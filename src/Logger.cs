using System;
using System.IO;

namespace CustomerFirmwareUpdater
{
    /// <summary>
    /// Writes the program's log to CustomerFirmwareUpdater.log in the program's folder. Worker
    /// threads log too, so one line is written at a time.
    /// </summary>
    public class Logger
    {
        public enum LogLevel
        {
            LL_NONE
        }

        private static readonly Logger instance = new Logger();
        private readonly object sync = new object();
        private readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomerFirmwareUpdater.log");

        public static Logger getInstance()
        {
            return instance;
        }

        public void writeLog(string message, int level)
        {
            lock (sync)
            {
                File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, level, message, Environment.NewLine));
            }
        }
    }
}
