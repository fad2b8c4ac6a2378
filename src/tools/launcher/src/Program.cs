/*
 * Entry point with two modes. With --check, --update or --play, it runs a console-only Headless
 * routine and returns an exit code. Otherwise it opens the launcher window. In headless mode the
 * routine prints the state, fetches the manifest, and sets up and restores the account. Downloads
 * are refused for an unapproved account. An update runs when needed or forced, and the game may
 * then be launched. Exit codes: 0 up to date, done or launched; 1 error; 2 update available; 3 not
 * installed; 4 approval needed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FentaTec {
    static class Program {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int pid);

        [STAThread]
        static int Main(string[] args) {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var updater = new Updater(baseDir);
            // --manifest followed by a URL overrides the configured manifest for this run only. A
            // trailing --manifest with no value is ignored.
            int mi = Array.IndexOf(args, "--manifest");
            if (mi >= 0 && mi + 1 < args.Length) updater.Cfg.ManifestUrl = args[mi + 1];

            bool headless = Array.IndexOf(args, "--check") >= 0 || Array.IndexOf(args, "--update") >= 0 || Array.IndexOf(args, "--play") >= 0;
            if (headless) {
                // -1 means attach to the parent process's console.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT) AttachConsole(-1);  // WinExe is GUI-subsystem; attach to the parent console so stdout shows.
                return Headless(updater, args).GetAwaiter().GetResult();
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions are logged and shown in a message box, and the window stays
            // open.
            Application.ThreadException += (s, e) => {
                Log.Write("ui: " + e.Exception);
                MessageBox.Show(e.Exception.Message, "FentaTec", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.Run(new LauncherForm(updater));
            return 0;
        }

        /// <summary>Scriptable mode: --check prints state, --update downloads, --play also launches. Exit 0 = up to date / done.</summary>
        static async Task<int> Headless(Updater up, string[] args) {
            try {
                string installed = up.InstalledVersion();
                Console.WriteLine($"launcher   {Updater.LauncherVersion}");
                Console.WriteLine($"source     {up.Cfg.ManifestUrl}");
                Console.WriteLine($"install    {up.InstallDir}");
                Console.WriteLine($"installed  {installed ?? "(none)"}");
                var m = await up.FetchManifest(CancellationToken.None);
                // Auth settings from the manifest take priority, falling back to launcher.json or
                // the embedded default.
                Account.Configure(m.Auth ?? up.Cfg.Auth);
                await Account.Restore();
                Console.WriteLine($"account    {(Account.Required ? (Account.SignedIn ? Account.Current.Email + (Account.Approved ? " (approved)" : " (PENDING)") : "not signed in") : "not configured")}");
                // The approval check applies only when an account is required, and only for
                // --update and --play. A plain --check still reports status.
                if (Account.Required && !Account.Approved && (Array.IndexOf(args, "--update") >= 0 || Array.IndexOf(args, "--play") >= 0)) {
                    Console.Error.WriteLine("error: sign in with an approved account first (run the launcher without flags)");
                    return 4;
                }
                Console.WriteLine($"latest     {m.Version}  ({m.Date})  {m.Url}  {Updater.Human(m.Size)}");

                bool inst = up.IsInstalled(m);
                int cmp = Updater.CompareVersions(m.Version, installed);
                if (Array.IndexOf(args, "--update") >= 0 || Array.IndexOf(args, "--play") >= 0) {
                    // Downloads when nothing is installed, when the comparison is positive
                    // (manifest newer), or when --force is given together with --update or --play.
                    if (!inst || cmp > 0 || Array.IndexOf(args, "--force") >= 0) {
                        var prog = new Progress<(string, double)>(p => Console.WriteLine($"  {p.Item2,6:P0}  {p.Item1}"));
                        await up.Update(m, prog, CancellationToken.None);
                        // After an update the checks below treat the install as present and
                        // current, so the status is up to date.
                        inst = true; cmp = 0;
                    }
                }
                // --play always returns 0 once Launch has been called, before the status checks
                // run.
                if (Array.IndexOf(args, "--play") >= 0) { up.Launch(m); return 0; }
                if (!inst) { Console.WriteLine("status     not installed"); return 3; }
                if (cmp > 0) { Console.WriteLine("status     update available"); return 2; }
                Console.WriteLine("status     up to date");
                return 0;
            } catch (Exception e) {
                Console.Error.WriteLine("error: " + e.Message);
                Log.Write("headless: " + e);
                return 1;
            }
        }
    }
}
