using System;
using System.IO;

namespace LorvaRen
{
    /// <summary>
    /// Appends timestamped lines to saves/playbox.log beside the program. Logging never throws.
    /// </summary>
    public static class PlayBoxLog
    {
        private static readonly object Sync = new object();

        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }

        private static void Write(string level, string message)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "saves");
                lock (Sync)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "playbox.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
