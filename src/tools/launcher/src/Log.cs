/*
 * Appends timestamped lines to launcher.log in the install root and ignores any failure to write.
 */
using System;
using System.IO;

namespace FentaTec {
    public static class Log {
        public static string File = Path.Combine(Platform.DataDir, "launcher.log");

        public static void Write(string msg) {
            try { System.IO.File.AppendAllText(File, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}\r\n"); }
            catch { }
        }
    }
}
