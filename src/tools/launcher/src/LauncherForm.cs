/*
 * Runs the launcher window as a small state machine over UpdateState. The constructor lays out
 * DPI-scaled controls and hooks the account event and a 30-second timer. OnShown creates the
 * progress reporter and calls Check, which fetches the manifest on a pool thread, configures and
 * restores the account, fills the news, then either self-updates or picks a state. SetState sets
 * the status text, button label and bar for that state, and Primary acts on whichever state is
 * current. Allowed gates install, update and play on the account's approval.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lorveto.Core.Auth;

namespace FentaTec {
    /// <summary>The launcher's main window: check, install, update and play, with the account and the ⚙ menu.</summary>
    public class LauncherForm : Form {
        readonly Updater updater;
        readonly Font bodyFont = new Font("Segoe UI", 9.5f), headFont = new Font("Segoe UI", 12f, FontStyle.Bold);

        readonly Label status, who;
        readonly TextBox news;
        readonly ProgressBar bar;
        readonly Button primary, gear, signIn, signOut, rename;
        readonly ToolStripMenuItem keepOpen;
        readonly System.Windows.Forms.Timer recheck = new System.Windows.Forms.Timer { Interval = 30000 };

        /// <summary>
        /// The current step. It is read by the progress handler, the update-source menu and
        /// Primary, and changed only through SetState.
        /// </summary>
        UpdateState state;
        /// <summary>
        /// Null while checking or after a failed fetch. The NotInstalled, UpdateAvailable and
        /// UpToDate texts read it, so those states are set only after a fetch succeeds.
        /// </summary>
        Manifest manifest;
        /// <summary>
        /// Replaced for each install, update or self-update, so CANCEL reaches only the running
        /// work. It is also cancelled when the window closes.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Set in OnShown, before Check can start any work that reports to it.
        /// </summary>
        IProgress<(string stage, double frac)> progress;
        /// <summary>
        /// The e-mail of the account just signed out, which the next login dialog offers again.
        /// </summary>
        string lastEmail;

        /// <summary>
        /// Measured from a fresh Graphics on each call. At 144 DPI the scale is 1.5, so Px(640)
        /// gives 960 pixels.
        /// </summary>
        float DpiScale { get { using (var g = CreateGraphics()) return g.DpiX / 96f; } }
        int Px(float v) => (int)Math.Round(v * DpiScale);

        public LauncherForm(Updater updater) {
            this.updater = updater;
            Text = "Lorveto";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            BackColor = LoginForm.Ink;
            ForeColor = LoginForm.TextCol;
            Font = bodyFont;
            ClientSize = new Size(Px(640), Px(460));

            var title = new Label {
                Text = "LORVETO", Font = new Font(headFont.FontFamily, 20f, FontStyle.Bold), ForeColor = Color.FromArgb(255, 209, 102),
                AutoSize = false, Bounds = new Rectangle(Px(24), Px(14), Px(220), Px(40))
            };
            who = new Label { ForeColor = LoginForm.Dim, AutoSize = true, Margin = new Padding(0, Px(6), 0, 0) };
            signIn = LoginForm.Link("Sign in", SignIn);
            // The e-mail is read before SignOut clears the current account.
            signOut = LoginForm.Link("Sign out", async () => { lastEmail = Account.Current?.Email; await Account.SignOut(); RenderAccount(); });
            rename = LoginForm.Link("Change name", ChangeName);
            var account = new FlowLayoutPanel {
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
                Bounds = new Rectangle(Px(236), Px(18), Px(356), Px(30))
            };
            // The panel flows right to left, so signOut, added first, sits at the right edge, and
            // hidden links leave no gap.
            account.Controls.AddRange(new Control[] { signOut, rename, signIn, who });

            var menu = new ContextMenuStrip();
            menu.Items.Add("Change update source…", null, async (s, e) => {
                // Ask gives null on Cancel, which leaves the source unchanged.
                var loc = Ask("Update source", "Where the launcher looks for manifest.json (an http(s) address or a file):", updater.Cfg.ManifestUrl);
                if (loc == null) return;
                updater.Cfg.ManifestUrl = loc.Trim();
                updater.Cfg.Save();
                if (state != UpdateState.Working) await Check();  // else the running work checks the new source when it ends
            });
            keepOpen = new ToolStripMenuItem("Keep the launcher open after starting the game") { CheckOnClick = true, Checked = updater.Cfg.KeepOpen };
            keepOpen.CheckedChanged += (s, e) => { updater.Cfg.KeepOpen = keepOpen.Checked; updater.Cfg.Save(); };
            menu.Items.Add(keepOpen);
            menu.Items.Add("Open the game folder", null, (s, e) => Platform.OpenFolder(updater.InstallDir));
            menu.Items.Add("Open the log", null, (s, e) => Platform.OpenLog());
            // A click shows the menu under the button; setting ContextMenuStrip also opens it on
            // right-click.
            gear = LoginForm.Link("⚙", () => menu.Show(gear, new Point(0, gear.Height)));
            gear.ContextMenuStrip = menu;
            gear.AutoSize = false;
            gear.Bounds = new Rectangle(Px(596), Px(14), Px(32), Px(30));

            var newsLbl = new Label {
                Text = "WHAT'S NEW", ForeColor = LoginForm.Dim, Font = new Font(bodyFont.FontFamily, 8f, FontStyle.Bold),
                AutoSize = false, Bounds = new Rectangle(Px(24), Px(62), Px(592), Px(16))
            };
            news = new TextBox {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                BackColor = LoginForm.Field, ForeColor = LoginForm.TextCol, Bounds = new Rectangle(Px(24), Px(80), Px(592), Px(226))
            };
            status = new Label { ForeColor = LoginForm.Dim, AutoSize = false, Bounds = new Rectangle(Px(24), Px(314), Px(592), Px(40)) };
            bar = new ProgressBar { Maximum = 1000, Bounds = new Rectangle(Px(24), Px(356), Px(592), Px(12)), Visible = false };
            primary = new Button {
                FlatStyle = FlatStyle.Flat, BackColor = LoginForm.Gold, ForeColor = Color.FromArgb(31, 20, 5), Font = headFont,
                Bounds = new Rectangle(Px(24), Px(378), Px(592), Px(48))
            };
            primary.FlatAppearance.BorderSize = 0;
            primary.Click += async (s, e) => await Primary();
            var version = new Label {
                Text = "Launcher " + Updater.LauncherVersion, ForeColor = LoginForm.Dim,
                AutoSize = false, Bounds = new Rectangle(Px(24), Px(434), Px(300), Px(18))
            };

            Controls.AddRange(new Control[] { title, account, gear, newsLbl, news, status, bar, primary, version });

            Account.Changed += OnAccountChanged;
            // Every 30 seconds, and only while the account waits for approval, the account is read
            // again, so an approval shows without a restart.
            recheck.Tick += async (s, e) => { if (Account.Pending) await Account.Recheck(); };
            // The handler is removed on close so the Account event no longer reaches a disposed
            // window.
            FormClosed += (s, e) => { Account.Changed -= OnAccountChanged; recheck.Stop(); cts?.Cancel(); };
        }

        protected override async void OnShown(EventArgs e) {
            base.OnShown(e);
            // Progress<T> posts reports to the synchronization context it was created on, here the
            // UI thread, so the handler can touch controls while the updater reports from a pool
            // thread.
            progress = new Progress<(string stage, double frac)>(p => {
                if (state != UpdateState.Working) return;  // a late report must not cover the outcome
                status.Text = p.stage;
                // The fraction is clamped to 0..1 and scaled to the bar's 0..1000 range; for
                // example, 0.4567 gives 456.
                bar.Value = (int)(Math.Max(0, Math.Min(1, p.frac)) * bar.Maximum);
            });
            recheck.Start();
            await Check();
        }

        /// <summary>Fetches the manifest and the account, then shows what can be done.</summary>
        async Task Check() {
            SetState(UpdateState.Checking);
            // Cleared first so the catch can tell a failed fetch, where manifest is still null,
            // from a failure that comes after it.
            manifest = null;
            try {
                var m = manifest = await Task.Run(() => updater.FetchManifest(CancellationToken.None));
                // The manifest's auth settings take precedence; the local config's settings are
                // used when the manifest has none.
                Account.Configure(m.Auth ?? updater.Cfg.Auth);
                await Account.Restore();
                // History entries are listed newest first by Updater.CompareVersions and separated
                // by a blank line. Notes get \r\n because a multiline TextBox breaks lines only on
                // CR LF.
                news.Text = string.Join("\r\n\r\n", m.History
                    .OrderByDescending(h => h.Version, Comparer<string>.Create(Updater.CompareVersions))
                    .Select(h => h.Version + (h.Date.Length > 0 ? "  ·  " + h.Date : "") + "\r\n" + h.Notes.Replace("\n", "\r\n")));
                if (updater.LauncherNeedsUpdate(m)) {
                    // A token source and the Working state are set before the self-update, so the
                    // button shows CANCEL and can stop it.
                    cts = new CancellationTokenSource();
                    SetState(UpdateState.Working);
                    await Task.Run(() => updater.SelfUpdate(m, progress, cts.Token));
                    Close();  // the hand-off replaces this exe once it has exited
                    return;
                }
                // Only a manifest version newer than the installed one offers UPDATE. With
                // manifest 1.4.0 and 1.3.2 installed, CompareVersions is positive; an equal or
                // older manifest counts as up to date.
                SetState(!updater.IsInstalled(m) ? UpdateState.NotInstalled
                    : Updater.CompareVersions(m.Version, updater.InstalledVersion()) > 0 ? UpdateState.UpdateAvailable : UpdateState.UpToDate);
            } catch (Exception ex) {
                Log.Write("check: " + ex);
                // Without a manifest an installed game can still be played.
                SetState(manifest == null && updater.IsInstalled() ? UpdateState.Offline : UpdateState.Error, ex.Message);
            }
        }

        void SetState(UpdateState s, string message = null) {
            state = s;
            // The bar is shown only while working and is reset to zero on every change, so each
            // task starts from an empty bar.
            bar.Visible = s == UpdateState.Working;
            bar.Value = 0;
            status.ForeColor = s == UpdateState.Error ? LoginForm.Bad : LoginForm.Dim;
            // The button is disabled only while checking; in Working it acts as CANCEL.
            primary.Enabled = s != UpdateState.Checking;
            switch (s) {
                case UpdateState.Checking:
                    status.Text = "Checking for updates…"; primary.Text = "CHECKING…"; break;
                case UpdateState.NotInstalled:
                    status.Text = "Lorveto " + manifest.Version + " is ready to install (" + Updater.Human(manifest.Size) + ")."; primary.Text = "INSTALL"; break;
                case UpdateState.UpdateAvailable:
                    status.Text = "Version " + manifest.Version + " is out (you have " + updater.InstalledVersion() + ")."; primary.Text = "UPDATE"; break;
                case UpdateState.UpToDate:
                    status.Text = "Lorveto " + manifest.Version + " is installed and up to date."; primary.Text = "PLAY"; break;
                case UpdateState.Offline:
                    status.Text = "Offline: " + message + " You can still play the installed version."; primary.Text = "PLAY"; break;
                case UpdateState.Working:
                    status.Text = "Working…"; primary.Text = "CANCEL"; break;
                case UpdateState.Error:
                    status.Text = message; primary.Text = "TRY AGAIN"; break;
            }
            RenderAccount();
        }

        async Task Primary() {
            switch (state) {
                case UpdateState.Error:
                    await Check();
                    break;
                case UpdateState.Working:
                    // Cancelling only signals the token. Work then sees OperationCanceledException
                    // and runs Check to find the new state.
                    cts?.Cancel();
                    break;
                case UpdateState.NotInstalled:
                case UpdateState.UpdateAvailable:
                    if (Allowed()) await Work();
                    break;
                case UpdateState.UpToDate:
                case UpdateState.Offline:
                    if (Allowed()) Play();
                    break;
            }
        }

        /// <summary>Installing, updating and playing need an approved account wherever sign-in is configured.</summary>
        bool Allowed() {
            if (!Account.Required || Account.Approved) return true;
            // The login dialog is modal, so Approved below already reflects any sign-in made in
            // it.
            if (!Account.SignedIn) SignIn();
            if (Account.Pending) { status.ForeColor = LoginForm.Bad; status.Text = "Your account is waiting for approval."; }
            return Account.Approved;
        }

        async Task Work() {
            cts = new CancellationTokenSource();
            SetState(UpdateState.Working);
            try {
                await Task.Run(() => updater.Update(manifest, progress, cts.Token));
                // After a finished install or update, a full Check derives the state again from a
                // fresh manifest and the installed version.
                await Check();
            } catch (OperationCanceledException) {
                Log.Write("update cancelled");
                await Check();
            } catch (Exception ex) {
                Log.Write("update: " + ex);
                SetState(UpdateState.Error, ex.Message);
            }
        }

        void Play() {
            try {
                updater.Launch(manifest);
                // The window closes after the launch unless "Keep open" is checked in the menu.
                if (!updater.Cfg.KeepOpen) Close();
            } catch (Exception ex) {
                Log.Write("play: " + ex);
                SetState(UpdateState.Error, ex.Message);
            }
        }

        // ---------------------------------------------------------------- account

        void OnAccountChanged() {
            // The event may be raised off the UI thread, so the rendering is posted to that
            // thread. BeginInvoke needs a window handle, which is why the handle is checked first.
            if (IsHandleCreated) BeginInvoke((Action)RenderAccount);
        }

        void RenderAccount() {
            // Empty when no sign-in is configured; otherwise the text shows not signed in, waiting
            // for approval, or signed in with the display name.
            who.Text = !Account.Required ? "" : !Account.SignedIn ? "Not signed in"
                : Account.Pending ? Account.DisplayName + " · waiting for approval" : "Signed in as " + Account.DisplayName;
            who.ForeColor = Account.Pending ? LoginForm.Bad : LoginForm.Dim;
            signIn.Visible = Account.Required && !Account.SignedIn;
            signOut.Visible = Account.SignedIn;
            rename.Visible = Account.Approved;
        }

        void SignIn() {
            // Null when no sign-in is configured, and in that case no dialog opens.
            if (Account.Cognito == null) return;
            using (var f = new LoginForm(Account.Cognito, lastEmail, bodyFont, headFont))
                if (f.ShowDialog(this) == DialogResult.OK) Account.SignedInWith(f.Result);
            RenderAccount();
        }

        async void ChangeName() {
            var name = Ask("Display name", "The name other players see:", Account.DisplayName);
            // Cancel gives null and a blank name is refused; either leaves the name unchanged.
            if (string.IsNullOrWhiteSpace(name)) return;
            try {
                await Account.Cognito.ChangeName(Account.Current, name);
                // Reading the account again after the change lets RenderAccount show the new name.
                await Account.Recheck();
            } catch (AuthException ex) {
                Log.Write("change name: " + ex.Code + " " + ex.Message);
                status.ForeColor = LoginForm.Bad;
                status.Text = ex.Friendly;
            }
            RenderAccount();
        }

        /// <summary>A one-line question; null when cancelled.</summary>
        string Ask(string title, string prompt, string value) {
            using (var f = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                                      MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
                                      BackColor = LoginForm.Ink, ForeColor = LoginForm.TextCol, Font = bodyFont, ClientSize = new Size(Px(440), Px(120)) }) {
                var box = new TextBox { Text = value ?? "", BackColor = LoginForm.Field, ForeColor = LoginForm.TextCol, BorderStyle = BorderStyle.FixedSingle,
                                        Bounds = new Rectangle(Px(16), Px(44), Px(408), Px(24)) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = LoginForm.Gold,
                                      ForeColor = Color.FromArgb(31, 20, 5), Bounds = new Rectangle(Px(248), Px(80), Px(84), Px(28)) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat,
                                          Bounds = new Rectangle(Px(340), Px(80), Px(84), Px(28)) };
                f.Controls.AddRange(new Control[] {
                    new Label { Text = prompt, ForeColor = LoginForm.Dim, AutoSize = false, Bounds = new Rectangle(Px(16), Px(10), Px(408), Px(32)) },
                    box, ok, cancel
                });
                // Enter presses OK and Escape presses Cancel.
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                return f.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }
    }
}
