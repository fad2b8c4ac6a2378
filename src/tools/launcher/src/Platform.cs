/*
 * Windows versions of the launcher's platform hooks: fixed platform constants, the install root
 * taken from the exe's folder, process launching, and helpers to open folders and the log.
 * SwapLauncher replaces the running exe by writing a batch script. The script waits for this
 * process to exit, moves the downloaded file over the exe, restarts it and deletes itself. The
 * caller must therefore let the launcher quit after calling it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Lorveto.Core.Auth;

namespace FentaTec {
    /// <summary>Windows-specific launcher helpers.</summary>
    public static class Platform {
        public const bool IsMac = false;
        public const string DefaultExe = "Lorveto.exe";

        /// <summary>The install root: the folder holding the launcher exe.</summary>
        public static string DataDir => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static bool Exists(string path) => File.Exists(path);

        /// <summary>Process-name stem of the game exe.</summary>
        public static string ProcessName(string exe) => Path.GetFileNameWithoutExtension(exe);

        /// <summary>Fix execute permissions etc. after extraction. No-op on Windows.</summary>
        public static void PostExtract(string root, string exe) { }

        /// <summary>
        /// UseShellExecute lets the OS resolve and start the exe as if it had been opened from
        /// Explorer.
        /// </summary>
        public static Process Launch(string exe, string workDir)
            => Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = workDir, UseShellExecute = true });

        /// <summary>Replace the running launcher with a freshly downloaded copy, then relaunch.</summary>
        public static void SwapLauncher(string fresh, string workDir) {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            string dir = Path.GetDirectoryName(self);
            string cmd = Path.Combine(dir, "update_launcher.cmd");
            int pid = Process.GetCurrentProcess().Id;
            // The script checks tasklist for this PID once a second. Only after the process has
            // gone does it move the fresh file over the exe, start it and delete the script via
            // %~f0.
            File.WriteAllText(cmd,
                "@echo off\r\n" +
                ":wait\r\n" +
                $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
                "move /y \"" + fresh + "\" \"" + self + "\" >nul\r\n" +
                "start \"\" \"" + self + "\"\r\n" +
                "del \"%~f0\"\r\n");
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") {
                CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = dir
            });
        }

        /// <summary>
        /// The folder is created first so Explorer opens an existing path. Any failure is ignored.
        /// </summary>
        public static void OpenFolder(string dir) {
            try { Directory.CreateDirectory(dir); Process.Start("explorer.exe", dir); }
            catch { }
        }

        public static void OpenLog() { try { Process.Start("notepad.exe", Log.File); } catch { } }
    }
}
