/*
 * Downloads and installs a game build, either as a full zip or as a delta of content-addressed
 * chunks, and then launches it. A manifest read from the configured source drives both paths:
 * FetchManifest resolves its relative references and starts a background sweep of leftovers, and
 * Update waits for that sweep before choosing delta or full install. The delta path compares a
 * remote index with a scan of the installed tree and downloads only the missing chunks through the
 * host's download service. It then assembles each changed file in a staging folder, checks its
 * hash, and replaces files one at a time. The full install extracts the zip beside the install
 * folder and swaps whole directories by rename. Both paths end by writing a local index, whose
 * cached hashes let the next scan skip unchanged files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lorveto.Core;
using Lorveto.Core.Auth;

namespace FentaTec
{
    /// <summary>
    /// Checks for / downloads / installs the game.
    ///
    /// Layout: the configured install folder — the installed game
    ///         exe dir/.update/zip + work area (cleaned up)
    ///         .update/new + .update/old beside the install folder, on its volume
    /// Swap is done by renaming the old dir to .update/old (one rename), then the new dir
    /// into place (another rename) — never a half-copied tree.
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// Name of the local index kept at the install root; ScanLocal and the post-install scan
        /// both skip it, so the index never lists itself.
        /// </summary>
        private const string LocalIndexName = ".hush-index.json";
        /// <summary>
        /// The delta is dropped when the chunks to download exceed this share of the full zip size.
        /// For example, with a 1000 MB zip, more than 850 MB of chunks throws, and Update falls
        /// back to the full install.
        /// </summary>
        private const double DeltaWorthIt = 0.85;
        /// <summary>
        /// Upper bound on concurrent chunk downloads, enforced by the semaphore in DeltaUpdate.
        /// </summary>
        private const int ParallelChunkDownloads = 4;

        /// <summary>The launcher's own version, baked into the exe.</summary>
        public static readonly Version LauncherVersion = typeof(Updater).Assembly.GetName().Version;

        // 30-minute ceiling (client timeouts are raised past the 120 s default — big builds
        // take longer).
        private static readonly HttpClient Http = MakeHttp();

        /// <summary>
        /// Builds the one client shared by every request in this class; its settings apply to
        /// manifest, index, zip and chunk fetches alike.
        /// </summary>
        private static HttpClient MakeHttp()
        {
            // The |= keeps protocols already enabled in the process and adds these two; it changes
            // the process-wide ServicePointManager setting, not just this client.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; // TLS 1.2/1.3
            var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            { Timeout = TimeSpan.FromMinutes(30) };
            // A real User-Agent + no-cache headers.
            h.DefaultRequestHeaders.UserAgent.ParseAdd("FentaTec/" + LauncherVersion);
            // no-cache asks caches along the way to revalidate, so a manifest or index is not
            // served stale.
            h.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            return h;
        }

        /// <summary>
        /// Folder the launcher runs from; the work area and a relative install folder are both
        /// resolved against it.
        /// </summary>
        public readonly string ExeDir;
        public readonly Config Cfg;
        /// <summary>
        /// A relative configured install folder is joined to ExeDir; a rooted one is used as given.
        /// </summary>
        public string InstallDir => Path.IsPathRooted(Cfg.InstallDir) ? Cfg.InstallDir : Path.Combine(ExeDir, Cfg.InstallDir);
        /// <summary>
        /// Download and staging area: zips, chunks, stage, fresh launcher copies and the
        /// self-update marker all live here.
        /// </summary>
        private string WorkDir => Path.Combine(ExeDir, ".update");
        /// <summary>The sweep the last manifest fetch started; what writes into .update waits for it.</summary>
        private Task sweeping = Task.CompletedTask;

        /// <summary>
        /// Config is loaded from the launcher folder once, at construction.
        /// </summary>
        public Updater(string exeDir) { ExeDir = exeDir; Cfg = Config.Load(exeDir); }

        // ---------- version / install state ----------

        public string InstalledVersion()
        {
            // Returns the version recorded in the install folder's version.json, or null when the
            // file is missing or does not parse to an object; read and parse errors are logged,
            // not thrown.
            try
            {
                string f = Path.Combine(InstallDir, "version.json");
                if (File.Exists(f))
                {
                    var d = MiniJson.ParseObject(File.ReadAllText(f));
                    if (d != null) return MiniJson.Str(d, "version", "");
                }
            }
            catch (Exception ex) { Log.Write("version.json: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Install detection only looks for the game exe: the manifest's exe name when a manifest
        /// is given, otherwise the platform default, checked through Platform.Exists.
        /// </summary>
        public bool IsInstalled(Manifest m = null)
        {
            string exe = m?.Exe ?? Platform.DefaultExe;
            return Platform.Exists(Path.Combine(InstallDir, exe));
        }

        /// <summary>Compares two dotted versions, ignoring a leading "v" and any "-", "+" or " " suffix.</summary>
        public static int CompareVersions(string a, string b)
        {
            Version Parse(string s)
            {
                // Null or blank parses as 0.0, so it compares below any real version.
                if (string.IsNullOrWhiteSpace(s)) return new Version(0, 0);
                s = s.Trim().TrimStart('v', 'V');
                // Trace: " v1.9.2-beta " trims to "1.9.2-beta", and the cut at '-' leaves "1.9.2".
                int cut = s.IndexOfAny(new[] { '-', '+', ' ' });
                if (cut > 0) s = s.Substring(0, cut);
                // Non-numeric parts count as 0; for example, "1.x" becomes 1.0.
                var parts = s.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToList();
                while (parts.Count < 2) parts.Add(0);
                // System.Version needs two to four parts, so short input is padded and long input
                // truncated: "2" becomes 2.0 and "1.2.3.4.5" becomes 1.2.3.4.
                return new Version(string.Join(".", parts.Take(4)));
            }
            // Parts compare numerically, so "1.10" ranks above "1.9"; the sign of the result
            // follows Version.CompareTo.
            return Parse(a).CompareTo(Parse(b));
        }

        // ---------- manifest ----------

        /// <exception cref="Exception">on network / parse failure — caller decides whether to play anyway</exception>
        public async Task<Manifest> FetchManifest(CancellationToken ct)
        {
            // Throws before any network access when no manifest source is configured.
            if (string.IsNullOrWhiteSpace(Cfg.ManifestUrl))
                throw new InvalidOperationException("No update source configured. Use ⚙ → Change update source.");
            // The source may be an http(s) URL or a local path, optionally with environment
            // variables; FetchText handles both.
            string text = await FetchText(Cfg.ManifestUrl, ct).ConfigureAwait(false);
            var m = Manifest.Parse(text);
            // Relative file refs resolve against the manifest's own location (http() or file()).
            m.Url = ResolveRelative(Cfg.ManifestUrl, m.Url);
            // The launcher download is resolved against the manifest location the same way, but
            // only when one is named.
            if (!string.IsNullOrEmpty(m.LauncherUrl)) m.LauncherUrl = ResolveRelative(Cfg.ManifestUrl, m.LauncherUrl);
            // Cleanup is invisible housekeeping — never let it delay or break the launch path,
            // and never on the UI thread either (the sweep's directory walk can stall).
            sweeping = Task.Run(() => Sweep(m));
            return m;
        }

        /// <summary>Resolve a manifest-relative reference (e.g. "Lorveto-1.9.zip") against the manifest location.</summary>
        private static string ResolveRelative(string baseLoc, string url)
        {
            // Empty references, absolute http(s) URLs and rooted paths (checked after expanding
            // environment variables) come back unchanged.
            if (string.IsNullOrEmpty(url) || IsHttp(url) || Path.IsPathRooted(Expand(url))) return url;
            if (IsHttp(baseLoc)) return new Uri(new Uri(baseLoc), url).ToString();
            // For a file-system base, the reference is joined to the manifest's folder. The result
            // is not expanded here; Fetch and FetchText expand it when it is used.
            return Path.Combine(Path.GetDirectoryName(Expand(baseLoc)) ?? "", url);
        }

        /// <summary>
        /// Case-insensitive scheme check; null counts as not http.
        /// </summary>
        public static bool IsHttp(string s) => s != null && (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        private static string Expand(string s) => Environment.ExpandEnvironmentVariables(s ?? "");

        /// <summary>
        /// Reads a small text resource, the manifest or an index, from http(s) or from disk.
        /// </summary>
        private async Task<string> FetchText(string loc, CancellationToken ct)
        {
            if (IsHttp(loc))
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The linked source adds a 15 s limit on top of the caller's token, so a
                    // stalled manifest or index request fails quickly while the caller can still
                    // cancel.
                    cts.CancelAfter(TimeSpan.FromSeconds(15));
                    var r = await Http.GetAsync(loc, cts.Token).ConfigureAwait(false);
                    r.EnsureSuccessStatusCode();
                    return await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            string path = Expand(loc);
            // A missing local file becomes a FileNotFoundException naming the expanded path.
            if (!File.Exists(path)) throw new FileNotFoundException("Update source not found: " + path);
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Copies from an http(s) URL or a local path to dest and reports (bytes done, total);
        /// total is -1 when the server sends no Content-Length.
        /// </summary>
        public async Task Fetch(string loc, string dest, IProgress<(long done, long total)> progress, CancellationToken ct)
        {
            // Creates dest's folder first, so callers can pass a path under a work folder that
            // does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            // Always replace whatever was there — .update/ may hold a stale/partial copy.
            if (File.Exists(dest)) File.Delete(dest);
            long total;
            if (IsHttp(loc))
            {
                // The 30-min HttpClient ceiling bounds the download; progress is the real signal.
                using (var resp = await Http.GetAsync(loc, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // -1 marks an unknown size; Install's progress handler then falls back to the
                    // manifest's size.
                    total = resp.Content.Headers.ContentLength ?? -1;
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                    {
                        var buf = new byte[65536]; long done = 0; int n;
                        var sw = Stopwatch.StartNew();
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false); done += n;
                            // Reports at most about once every 80 ms, so a fast link does not
                            // flood the listener.
                            if (sw.ElapsedMilliseconds > 80) { progress?.Report((done, total)); sw.Restart(); }
                        }
                        // A final report after the loop makes sure the last bytes reach the
                        // listener even if they arrived inside the throttle window.
                        progress?.Report((done, total));
                    }
                }
            }
            else
            {
                string path = Expand(loc);
                if (!File.Exists(path)) throw new FileNotFoundException("Build not found: " + path);
                // A local copy knows its exact size up front, so total is never -1 on this branch.
                total = new FileInfo(path).Length;
                using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
                using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                {
                    // The local copy uses a 256 KB buffer and reports after every block, without
                    // throttling.
                    var buf = new byte[1 << 18]; long done = 0; int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    { await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false); done += n; progress?.Report((done, total)); }
                }
            }
        }

        /// <summary>
        /// Where a file actually comes from: straight from <c>Url</c> as published (plain
        /// http(s) or a path), or via the host's download service (just the file name).
        /// Returns the URL to fetch — fresh from the host each time.
        /// </summary>
        private async Task<string> ResolveDownload(Manifest m, CancellationToken ct) => await ResolveDownload(m, m.Url, ct).ConfigureAwait(false);

        /// <summary>
        /// Turns a manifest location into what to fetch. Without a download service, a bare name is
        /// resolved against m.Url (so it sits beside the build) and anything else is returned as
        /// is. With a service, bare names and http(s) URLs go through the service, and local paths
        /// with folders are returned unchanged.
        /// </summary>
        private async Task<string> ResolveDownload(Manifest m, string loc, CancellationToken ct)
        {
            string api = DownloadApi(m);
            // A bare filename (no path) is a gated fetch through the host when a download
            // service is configured.
            bool bare = loc.IndexOf('/') < 0 && loc.IndexOf('\\') < 0;
            if (string.IsNullOrEmpty(api) || (!bare && !IsHttp(loc))) return bare ? ResolveRelative(m.Url, loc) : loc;
            // The download service takes the bare file name — strip a full address to the name.
            string file = loc.Substring(loc.LastIndexOf('/') + 1);
            // The file name is escaped into the query, and each call asks the service again for a
            // URL.
            var resp = await Api(m, HttpMethod.Get, "/?file=" + Uri.EscapeDataString(file), null, ct).ConfigureAwait(false);
            string url = MiniJson.Str(resp, "url", "");
            // A success response without a url is treated as a failure, not as a cue to fetch
            // directly.
            if (string.IsNullOrEmpty(url)) throw new InvalidDataException("Download service returned no URL.");
            Log.Write("download: " + file + " via " + api);
            return url;
        }

        /// <summary>The download service the manifest names, else the configured one.</summary>
        private string DownloadApi(Manifest m) => string.IsNullOrEmpty(m.DownloadApi) ? Cfg.DownloadApi : m.DownloadApi;

        /// <summary>One request to the host's download service: fresh ID token (refreshed within 20 min of
        /// expiry) on every call, and a friendly message for the error statuses.</summary>
        private async Task<Dictionary<string, object>> Api(Manifest m, HttpMethod method, string pathAndQuery, string body, CancellationToken ct)
        {
            // Account.Fresh is asked for a token with 20 minutes of margin; a null result is taken
            // to mean nobody is signed in.
            var tok = await Account.Fresh(TimeSpan.FromMinutes(20)).ConfigureAwait(false);
            if (tok == null) throw new InvalidOperationException("Sign in to download the game.");
            // The service address is trimmed of a trailing slash so that "/?file=…" and "/" join
            // without a doubled slash.
            var req = new HttpRequestMessage(method, DownloadApi(m).TrimEnd('/') + pathAndQuery);
            // TryAddWithoutValidation adds the bearer header without HttpClient's format checks on
            // the token text.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + tok.IdToken);
            if (body != null) req.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
            using (var resp = await Http.SendAsync(req, ct).ConfigureAwait(false))
            {
                // The body is parsed before the status is checked, so a refused request can still
                // show the service's own "error" text.
                var json = MiniJson.ParseObject(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                // 401, 403 and 404 get their own messages; any other non-success status uses the
                // body's error field or the status name.
                if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new InvalidOperationException("Your sign-in has expired — sign in again.");
                if (resp.StatusCode == HttpStatusCode.Forbidden) throw new InvalidOperationException("Your account hasn't been approved yet.");
                if (resp.StatusCode == HttpStatusCode.NotFound) throw new FileNotFoundException("Not on the host: " + pathAndQuery);
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("Download refused: " + MiniJson.Str(json, "error", resp.StatusCode.ToString()));
                // A null parse result on success becomes an empty dictionary, so callers look up
                // missing keys instead of hitting null.
                return json ?? new Dictionary<string, object>();
            }
        }

        // ---------- verify ----------

        public static string Sha256(string file)
        {
            // Returns lower-case hex with no separators, the form compared with the manifest's
            // hashes.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var s = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        public static bool GameRunning(string exe)
        {
            // Matches running processes by a name that Platform derives from the exe path; any
            // failure to list processes counts as not running.
            try { return Process.GetProcessesByName(Platform.ProcessName(exe)).Length > 0; }
            catch { return false; }
        }

        // ---------- full build install (also the delta fallback) ----------

        public async Task Install(Manifest m, IProgress<(string stage, double frac)> progress, CancellationToken ct)
        {
            // Order: running check, download or reuse the zip, verify, extract to new/, find the
            // game root, post-extract, version.json, directory swap, cleanup, index. Overall
            // progress runs 0 to 0.72 for the download, then fixed steps up to 1.0.
            if (string.IsNullOrEmpty(m.Url)) throw new InvalidOperationException("The manifest has no download URL.");
            // Checked before downloading so no time is spent while the game is open; checked again
            // just before the swap, because the game may have started in the meantime.
            if (GameRunning(Path.Combine(InstallDir, m.Exe)))
                throw new InvalidOperationException("Lorveto is still running — close the game, then update.");
            Directory.CreateDirectory(WorkDir);
            // The zip name carries the manifest version so Sweep can keep exactly the current
            // build's zip.
            string zip = Path.Combine(WorkDir, "Lorveto-" + m.Version + ".zip");
            // The swap renames, and a rename can't cross volumes: new/ and old/ sit in a .update
            // beside the install folder, on its volume (for the default "Game" that is WorkDir).
            string swapDir = Path.Combine(Path.GetDirectoryName(InstallDir.TrimEnd('\\', '/')), ".update");
            string newDir = Path.Combine(swapDir, "new"), oldDir = Path.Combine(swapDir, "old");

            // Grab fast, verify once at the end (not twice around a multi-minute download).
            // Keep a previously-downloaded zip if its checksum still matches the manifest.
            progress?.Report(("Downloading…", 0));
            // State shared across progress callbacks: the clock, the previous sample and the
            // smoothed rate.
            var clock = Stopwatch.StartNew(); long lastDone = 0; double lastT = 0, rate = 0;
            var dl = new Progress<(long done, long total)>(p =>
            {
                // The total comes from the response when known, else from the manifest size, else
                // stays unknown (-1), in which case the fraction stays 0.
                long total = p.total > 0 ? p.total : m.Size > 0 ? m.Size : -1;
                double f = total > 0 ? Math.Min(1, (double)p.done / total) : 0;
                double t = clock.Elapsed.TotalSeconds;
                // Rate is averaged over each ~½ s window so per-tick jitter doesn't read as truth;
                // ETA is plain arithmetic from the smoothed rate.
                if (t - lastT >= 0.5) { double inst = (p.done - lastDone) / Math.Max(0.001, t - lastT); rate = rate <= 0 ? inst : rate * 0.7 + inst * 0.3; lastDone = p.done; lastT = t; }
                string extra = "";
                // ETA under a minute shows "N s" with a minimum of 1; longer shows minutes and
                // padded seconds, so 125 s reads "2 min 05 s".
                if (rate > 0 && total > 0) { double eta = (total - p.done) / rate; extra = "  ·  " + Human((long)rate) + "/s  ·  " + (eta < 60 ? string.Format("{0} s", Math.Max(1, (int)eta)) : string.Format("{0} min {1:00} s", (int)(eta / 60), (int)eta % 60)) + " left"; }
                progress?.Report(("Downloading…  " + Human(p.done) + (total > 0 ? " / " + Human(total) : "") + extra, f * 0.72));
            });
            // The download is skipped only when a zip for this version exists, the manifest gives
            // a hash, and the zip matches it. Without a manifest hash, a leftover zip is fetched
            // again. SafeSha turns read errors into "", which never matches.
            if (!(File.Exists(zip) && !string.IsNullOrEmpty(m.Sha256) && SafeSha(zip) == m.Sha256.ToLowerInvariant()))
            {
                // The address is resolved right before fetching, since service URLs are handed out
                // fresh on each call.
                string loc = await ResolveDownload(m, ct).ConfigureAwait(false);
                await Fetch(loc, zip, dl, ct).ConfigureAwait(false);
            }
            progress?.Report(("Verifying…", 0.74));
            // With no manifest hash, the zip is used without verification.
            if (!string.IsNullOrEmpty(m.Sha256))
            {
                var got = await Task.Run(() => Sha256(zip), ct).ConfigureAwait(false);
                if (!string.Equals(got, m.Sha256, StringComparison.OrdinalIgnoreCase))
                { TryDelete(zip); throw new InvalidDataException("Download is corrupt (checksum mismatch). Try again."); }
            }

            progress?.Report(("Unpacking…", 0.78));
            await Task.Run(() =>
            {
                // A leftover new/ from an interrupted run is cleared first, since
                // ExtractToDirectory will not overwrite existing files.
                if (Directory.Exists(newDir)) Directory.Delete(newDir, true);
                ZipFile.ExtractToDirectory(zip, newDir);
            }, ct).ConfigureAwait(false);

            // Bundle may extract with a single top-level folder (build script nests it).
            string root = newDir;
            // The game root is either the extraction folder itself or the first immediate
            // subfolder that holds the exe; deeper nesting is not searched.
            if (!Platform.Exists(Path.Combine(root, m.Exe)))
            {
                var sub = Directory.GetDirectories(newDir).FirstOrDefault(d => Platform.Exists(Path.Combine(d, m.Exe)));
                if (sub == null) throw new InvalidDataException("The package does not contain " + m.Exe + ".");
                root = sub;
            }

            progress?.Report(("Preparing…", 0.90));
            // The platform's post-extract step runs on the new tree before it replaces the
            // install.
            await Task.Run(() => Platform.PostExtract(root, m.Exe), ct).ConfigureAwait(false);

            // version.json must live in the game folder for INSTALL detection.
            string vj = Path.Combine(root, "version.json");
            // A version.json shipped in the package is kept; otherwise one is written from the
            // manifest's version and date so InstalledVersion can read it.
            if (!File.Exists(vj))
                File.WriteAllText(vj, MiniJson.Serialize(new Dictionary<string, object> { ["version"] = m.Version, ["date"] = m.Date }));

            progress?.Report(("Installing…", 0.94));
            await Task.Run(() =>
            {
                if (GameRunning(Path.Combine(InstallDir, m.Exe)))
                    throw new InvalidOperationException("Lorveto is still running — close the game, then update.");
                // A stale old/ is removed so the rename target is free.
                if (Directory.Exists(oldDir)) Directory.Delete(oldDir, true);
                // Step aside first, and back out if the swap fails halfway — a failed
                // handover must never leave the install stranded under .update.
                if (Directory.Exists(InstallDir)) MoveWithRetry(InstallDir, oldDir);
                try { MoveWithRetry(root, InstallDir); }
                catch { if (Directory.Exists(oldDir) && !Directory.Exists(InstallDir)) MoveWithRetry(oldDir, InstallDir); throw; }
                // The discard retries — a scanner may still hold what was just extracted,
                // which must not cost the player a working update.
                for (int i = 0; i < 6 && Directory.Exists(oldDir); i++)
                {
                    // Up to six tries, waiting 500, 1000 … 2500 ms between them; the last failure
                    // is only logged, leaving old/ for a later Sweep.
                    try { Directory.Delete(oldDir, true); }
                    catch (Exception ex) { if (i == 5) Log.Write("cleanup old: " + ex.Message); else System.Threading.Thread.Sleep(500 * (i + 1)); }
                }
                // When root was a subfolder, the rest of new/ is still here; it is removed with
                // errors ignored.
                try { if (Directory.Exists(newDir)) Directory.Delete(newDir, true); } catch { }
                // The zip is removed only after a successful swap; earlier failures leave it in
                // place for a one-click retry.
                TryDelete(zip);
            }, ct).ConfigureAwait(false);
            progress?.Report(("Indexing…", 0.97));
            // A fresh index of the installed tree, without the index file itself, lets the next
            // delta scan reuse these hashes.
            await Task.Run(() => WriteLocalIndex(BuildIndex.Scan(InstallDir, m.Version, m.Exe, null, null, rel => rel != LocalIndexName)), ct).ConfigureAwait(false);
            progress?.Report(("Up to date", 1.0));
            Log.Write("installed " + m.Version);
        }

        /// <summary>
        /// Remove leftover delivery state from previous updates.
        ///
        /// Removed: .update/old, .update/new, .update/stage and .update/launcher-new,
        /// launcher-* files (except the self-update marker), per-version zips for versions
        /// other than the manifest's, and chunk files older than a day or left partial.
        /// Kept: the zip of the manifest's version, for a one-click retry.
        /// Entirely best-effort; errors are logged and ignored — cleanup must never be
        /// able to break an update.
        /// </summary>
        public void Sweep(Manifest m)
        {
            // The whole sweep sits in one try; individual deletions log their own failures and
            // move on to the next item.
            try
            {
                if (!Directory.Exists(WorkDir)) return;
                long freed = 0; int removed = 0;
                // Deletes a named subfolder of WorkDir and counts its bytes first; if counting
                // fails the byte count stays 0, but the delete is still attempted.
                void Dir(string name)
                {
                    string p = Path.Combine(WorkDir, name);
                    if (!Directory.Exists(p)) return;
                    long bytes = 0;
                    try { bytes = Directory.GetFiles(p, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length); } catch { }
                    try { Directory.Delete(p, true); freed += bytes; removed++; } catch (Exception ex) { Log.Write("sweep " + name + ": " + ex.Message); }
                }
                // Chunk files last written more than 24 hours ago count as stale.
                DateTime cutoff = DateTime.UtcNow.AddDays(-1);
                Dir("old"); Dir("new"); Dir("stage"); Dir("launcher-new");
                // With no manifest, keepZip is null, so every versioned zip is removed.
                string keepZip = m != null ? "Lorveto-" + m.Version + ".zip" : null;
                foreach (var f in Directory.GetFiles(WorkDir))
                {
                    string fn = Path.GetFileName(f);
                    bool isZip = fn.StartsWith("Lorveto-", StringComparison.OrdinalIgnoreCase) && fn.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                    // The marker file is excluded so a failed self-update is not retried.
                    // SelfUpdate waits for this sweep before writing its launcher-* copy, so the
                    // copy is not removed mid-download.
                    bool isLaunch = fn.StartsWith("launcher-", StringComparison.OrdinalIgnoreCase) && fn != Path.GetFileName(MarkerFile);
                    if (isZip && string.Equals(fn, keepZip, StringComparison.OrdinalIgnoreCase)) continue;
                    // Files in WorkDir that are neither versioned zips nor launcher copies are
                    // left alone.
                    if (!isZip && !isLaunch) continue;
                    try { long s = new FileInfo(f).Length; File.Delete(f); freed += s; removed++; } catch (Exception ex) { Log.Write("sweep " + fn + ": " + ex.Message); }
                }
                var chunks = Path.Combine(WorkDir, "chunks");
                if (Directory.Exists(chunks))
                {
                    foreach (var f in Directory.GetFiles(chunks))
                        try { var fi = new FileInfo(f); if (fi.LastWriteTimeUtc < cutoff || f.EndsWith(".part")) { freed += fi.Length; fi.Delete(); removed++; } } catch { }
                    // The chunks folder itself is removed only when it ends up empty.
                    try { if (!Directory.EnumerateFileSystemEntries(chunks).Any()) Directory.Delete(chunks); } catch { }
                }
                if (removed > 0) Log.Write(string.Format("sweep: removed {0} leftover(s), {1}", removed, Human(freed)));
            }
            catch (Exception ex) { Log.Write("sweep: " + ex.Message); }
        }

        // ---------- delta update ----------

        private string LocalIndexFile => Path.Combine(InstallDir, LocalIndexName);

        public async Task Update(Manifest m, IProgress<(string stage, double frac)> progress, CancellationToken ct)
        {
            // Waits for the sweep FetchManifest started so two sweeps never run on .update at
            // once, then sweeps again in line before anything can throw.
            await sweeping.ConfigureAwait(false);
            Sweep(m); // before anything can abort on the way in (still-running check, failed fetch)
            // A full install is used when the game is missing or the manifest names no index.
            if (!IsInstalled(m) || string.IsNullOrEmpty(m.Index)) { await Install(m, progress, ct).ConfigureAwait(false); return; }
            // Any delta failure falls back to the full install, except cancellation and the
            // still-running error, which reach the caller. That error is recognised by its message
            // prefix, so its text must match the throws.
            try { await DeltaUpdate(m, progress, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (InvalidOperationException ex) when (ex.Message.StartsWith("Lorveto is still running")) { throw; }
            catch (Exception ex) { Log.Write("delta update not possible, downloading the full build instead: " + ex.Message); await Install(m, progress, ct).ConfigureAwait(false); }
        }

        private async Task DeltaUpdate(Manifest m, IProgress<(string stage, double frac)> progress, CancellationToken ct)
        {
            if (GameRunning(Path.Combine(InstallDir, m.Exe)))
                throw new InvalidOperationException("Lorveto is still running — close the game, then update.");

            // 1. Index vs local files: listing sizes+mtimes catch most changes instantly;
            //    only files whose metadata changed get re-hashed (cached otherwise).
            progress?.Report(("Checking for changes…", 0.01));
            // The index is located like the build: through the download service, or beside the
            // build URL.
            string indexUrl = await ResolveDownload(m, m.Index, ct).ConfigureAwait(false);
            BuildIndex remote = BuildIndex.Parse(await FetchText(indexUrl, ct).ConfigureAwait(false));
            // An empty index, or one without version.json, counts as incomplete, which through
            // Update's catch means a full install.
            if (remote.Files.Count == 0 || remote.Find("version.json") == null)
                throw new InvalidDataException("index is incomplete");
            // ScanLocal runs on the thread pool and reports 0.02 to 0.15. Results are keyed by
            // relative path with ordinal comparison; ToDictionary throws on a duplicate path.
            var localByPath = (await Task.Run(() => ScanLocal(f => progress?.Report(("Checking files…  " + Human(f.done) + " / " + Human(f.total), 0.02 + 0.13 * (f.total > 0 ? (double)f.done / f.total : 0))), ct), ct).ConfigureAwait(false))
                .ToDictionary(f => f.Path, StringComparer.Ordinal);

            // 2. What's missing: new files (size/hash differ) and chunks not already on disk.
            var localChunks = new Dictionary<string, (string rel, long off, int len)>(StringComparer.Ordinal);
            // Every chunk hash present anywhere in the current install maps to its first
            // occurrence (file, offset, length); those chunks are copied from disk rather than
            // downloaded.
            foreach (var f in localByPath.Values)
                foreach (var c in f.Chunks)
                    if (!localChunks.ContainsKey(c.Hash)) localChunks[c.Hash] = (f.Path, c.Offset, c.Length);

            // A file needs writing when it is missing locally or its hash or size differs.
            // version.json is sorted last, and the swap loop follows this order, so an interrupted
            // swap leaves the old version recorded.
            var toWrite = remote.Files.Where(f => !localByPath.TryGetValue(f.Path, out var l) || l.Hash != f.Hash || l.Size != f.Size)
                                      .OrderBy(f => f.Path == "version.json" ? 1 : 0).ThenBy(f => f.Path, StringComparer.Ordinal).ToList();
            // Local files absent from the remote index are deleted after the swap; the index file
            // never appears here because ScanLocal skips it.
            var toDelete = localByPath.Values.Where(f => remote.Find(f.Path) == null).Select(f => f.Path).ToList();

            // Each needed hash is counted once, even when several changed files share it.
            var need = new Dictionary<string, int>(StringComparer.Ordinal);   // needed chunk → length
            foreach (var f in toWrite)
                foreach (var c in f.Chunks)
                    if (!localChunks.ContainsKey(c.Hash) && !need.ContainsKey(c.Hash)) need[c.Hash] = c.Length;
            // Summed as long so large deltas do not overflow int.
            long needBytes = need.Values.Sum(v => (long)v);
            Log.Write(string.Format("delta {0} → {1}: {2} files changed, {3} removed, {4} chunks / {5} to download (full zip {6})",
                InstalledVersion() ?? "?", m.Version, toWrite.Count, toDelete.Count, need.Count, Human(needBytes), Human(m.Size)));
            // Example: a 800 MB zip gives a limit of 680 MB, so 700 MB of chunks throws and the
            // full build is used. With no manifest size (0 or less), the check is skipped.
            if (m.Size > 0 && needBytes > m.Size * DeltaWorthIt) throw new InvalidOperationException("delta (" + Human(needBytes) + ") is not smaller than the full download");

            // 3. Fetch the pending chunks into chunks/, to be sliced on assembly.
            //    Resumable across restarts: a chunk already on disk with the right hash skips.
            string chunkDir = Path.Combine(WorkDir, "chunks");
            Directory.CreateDirectory(chunkDir);
            // Chunks already in chunks/ from an interrupted run, with the right length and hash,
            // are not fetched again; ChunkOk re-hashes each one.
            var pending = need.Keys.Where(h => !ChunkOk(Path.Combine(chunkDir, h), h, need[h])).ToList();
            long pendingBytes = 0; foreach (var h in pending) pendingBytes += need[h];
            if (pending.Count > 0)
            {
                // Signed chunk URLs come from the host's download service, 1000 per request,
                // batches sequential.
                var urls = new Dictionary<string, string>(StringComparer.Ordinal);
                // Hashes are sent to the service in batches of up to 1000, one request after
                // another; each response's "urls" object maps a hash to its URL.
                for (int i = 0; i < pending.Count; i += 1000)
                {
                    var json = await Api(m, HttpMethod.Post, "/", MiniJson.Serialize(new Dictionary<string, object> { ["chunks"] = pending.Skip(i).Take(1000).ToList() }), ct).ConfigureAwait(false);
                    foreach (var kv in MiniJson.Obj(json, "urls") ?? new Dictionary<string, object>()) if (kv.Value is string u) urls[kv.Key] = u;
                }
                if (urls.Count < pending.Count) throw new InvalidDataException("download service did not return a URL for every chunk");
                long done = 0;
                var clock = Stopwatch.StartNew(); double lastT = 0, rate = 0; long lastDone = 0;
                // Bump is called from concurrent downloads, so the lock guards done, the rate
                // state and the report.
                var gate = new object();
                // Adds bytes (negative when a failed chunk is taken back) and reports progress
                // from 0.15 to 0.75, smoothing the rate the same way Install does.
                void Bump(long add) { lock (gate) { done += add;
                    double t = clock.Elapsed.TotalSeconds;
                    if (t - lastT >= 0.5) { double inst = (done - lastDone) / Math.Max(0.001, t - lastT); rate = rate <= 0 ? inst : rate * 0.7 + inst * 0.3; lastDone = done; lastT = t; }
                    string extra = rate > 0 ? "  ·  " + Human((long)rate) + "/s" : "";
                    // When pendingBytes is 0 the bar sits at 0.75; Min keeps a count that
                    // overshoots from going past that.
                    progress?.Report(("Downloading update…  " + Human(done) + " / " + Human(pendingBytes) + extra, 0.15 + 0.6 * (pendingBytes > 0 ? Math.Min(1, (double)done / pendingBytes) : 1))); } }
                // The first report shows "0 / total" before any byte arrives.
                Bump(0);
                using (var sem = new SemaphoreSlim(ParallelChunkDownloads))
                {
                    // Every chunk task starts at once and the semaphore lets four proceed at a
                    // time; WhenAll faults if any chunk still fails after its retries, and Update
                    // turns that into a full install.
                    await Task.WhenAll(pending.Select(async h =>
                    {
                        await sem.WaitAsync(ct).ConfigureAwait(false);
                        try { await FetchChunk(urls[h], Path.Combine(chunkDir, h), h, need[h], d => Bump(d), ct).ConfigureAwait(false); }
                        finally { sem.Release(); }
                    }).ToList()).ConfigureAwait(false);
                }
            }

            // 4. Assemble changed files into a staging dir, each verified against its own hash
            //    before it touches the install.
            var stage = Path.Combine(WorkDir, "stage");
            // A stale stage/ is cleared so no leftover file gets mixed into this assembly.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            await Task.Run(() =>
            {
                long total = 0, done2 = 0;
                foreach (var f in toWrite) total += f.Size;
                // One 8 MB buffer is reused for every chunk read, whether from the install or from
                // chunks/.
                var buf = new byte[8 << 20];
                foreach (var f in toWrite)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report(("Assembling…  " + f.Path, 0.75 + 0.15 * (total > 0 ? (double)done2 / total : 0)));
                    // Staged files mirror the install layout, with '/' converted to the local
                    // separator.
                    string outFile = Path.Combine(stage, ToLocal(f.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(outFile));
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var dst = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        foreach (var c in f.Chunks)
                        {
                            int n;
                            // A chunk that exists locally is read from the current install at its
                            // recorded offset; this works because all staging finishes before any
                            // install file is replaced.
                            if (localChunks.TryGetValue(c.Hash, out var src))
                            {
                                using (var s = File.OpenRead(Path.Combine(InstallDir, ToLocal(src.rel))))
                                {
                                    s.Seek(src.off, SeekOrigin.Begin);
                                    n = ReadFully(s, buf, c.Length);
                                }
                            }
                            else using (var s = File.OpenRead(Path.Combine(chunkDir, c.Hash))) n = ReadFully(s, buf, c.Length);
                            // A short read means the source file changed or a chunk file is
                            // truncated; the delta aborts and the full install follows.
                            if (n != c.Length) throw new InvalidDataException("chunk " + c.Hash.Substring(0, 12) + " is short");
                            // The hash is fed block by block, so the file is verified without
                            // being read back.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            dst.Write(buf, 0, n);
                        }
                        sha.TransformFinalBlock(buf, 0, 0);
                        // The whole-file hash must equal the index entry exactly, case included,
                        // so both sides rely on Chunker's hex form.
                        if (Chunker.Hex(sha.Hash) != f.Hash) throw new InvalidDataException(f.Path + " did not verify after assembly");
                        done2 += f.Size;
                    }
                }
            }, ct).ConfigureAwait(false);

            // 5. Swap in file by file, remove files the new build no longer has, then
            //    record the new index with the files' current mtimes.
            progress?.Report(("Installing…", 0.92));
            await Task.Run(() =>
            {
                // Last running check before any install file is touched.
                if (GameRunning(Path.Combine(InstallDir, m.Exe)))
                    throw new InvalidOperationException("Lorveto is still running — close the game, then update.");
                foreach (var f in toWrite)
                {
                    string dest = Path.Combine(InstallDir, ToLocal(f.Path));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Each staged file replaces its target in place, retrying while a handle is
                    // held.
                    ReplaceWithRetry(Path.Combine(stage, ToLocal(f.Path)), dest);
                }
                // Removing obsolete files is best-effort; TryDelete ignores failures.
                foreach (var rel in toDelete) TryDelete(Path.Combine(InstallDir, ToLocal(rel)));
                // Folders left empty by the deletions are pruned.
                RemoveEmptyDirs(InstallDir);
                // The platform's post-extract step runs over the whole install after the
                // replacement.
                Platform.PostExtract(InstallDir, m.Exe);
                // Remote entries take the current mtimes of the installed files so the next
                // ScanLocal can reuse their hashes; a missing file gets 0.
                foreach (var f in remote.Files) { var d = Path.Combine(InstallDir, ToLocal(f.Path)); f.Mtime = File.Exists(d) ? IndexFile.MtimeOf(d) : 0; }
                // The remote index, now holding local mtimes, becomes the local index.
                WriteLocalIndex(remote);
                // stage/ and chunks/ are removed only after success, with errors ignored; Sweep
                // removes leftovers later.
                try { Directory.Delete(stage, true); } catch { }
                try { Directory.Delete(chunkDir, true); } catch { }
            }, ct).ConfigureAwait(false);

            progress?.Report(("Up to date", 1.0));
            Log.Write(string.Format("updated to {0} (delta: {1} downloaded, {2} files replaced)", m.Version, Human(needBytes), toWrite.Count));
        }

        /// <summary>
        /// Index the installed tree, reusing cached SHA-256s for files whose size+mtime
        /// exactly match the cache; everything else is re-hashed.
        /// </summary>
        private List<IndexFile> ScanLocal(Action<(long done, long total)> progress, CancellationToken ct)
        {
            // The cache comes from the previous local index; an unreadable index is logged and
            // treated as empty, so every file is re-hashed.
            var cache = new Dictionary<string, IndexFile>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(LocalIndexFile))
                    foreach (var f in BuildIndex.Parse(File.ReadAllText(LocalIndexFile)).Files) cache[f.Path] = f;
            }
            catch (Exception ex) { Log.Write("local index unreadable: " + ex.Message); }

            // The full recursive listing is taken first so the total byte count is known for
            // progress.
            var all = Directory.GetFiles(InstallDir, "*", SearchOption.AllDirectories).Where(f => Path.GetFileName(f) != LocalIndexName).ToList();
            long total = 0, done = 0;
            foreach (var f in all) total += new FileInfo(f).Length;

            var outp = new List<IndexFile>();
            foreach (var file in all)
            {
                ct.ThrowIfCancellationRequested();
                var fi = new FileInfo(file);
                string rel = BuildIndex.Rel(InstallDir, file);
                long mtime = IndexFile.MtimeOf(file);
                // A cached entry is reused only when size and mtime match exactly and it has
                // chunks; otherwise the file is split and hashed.
                if (cache.TryGetValue(rel, out var c) && c.Size == fi.Length && c.Mtime == mtime && c.Chunks.Count > 0)
                { outp.Add(c); }
                else
                {
                    var f = new IndexFile { Path = rel, Size = fi.Length, Mtime = mtime };
                    // Chunker.Split returns the chunk list and sets the whole-file hash in one
                    // pass over the stream.
                    using (var s = fi.OpenRead()) f.Chunks = Chunker.Split(s, out f.Hash);
                    outp.Add(f);
                }
                // Reused files add their size too, so the bar moves quickly past unchanged files.
                done += fi.Length;
                progress?.Invoke((done, total));
            }
            return outp;
        }

        private void WriteLocalIndex(BuildIndex idx)
        {
            // A failed write is only logged; the next scan then re-hashes everything.
            try { File.WriteAllText(LocalIndexFile, idx.ToJson(true)); }
            catch (Exception ex) { Log.Write("local index: " + ex.Message); }
        }

        /// <summary>
        /// Index paths use '/'; this converts them for the local file system.
        /// </summary>
        private static string ToLocal(string rel) => rel.Replace('/', Path.DirectorySeparatorChar);

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. It stops at end of stream
        /// and returns the count actually read, which callers compare with the expected length.
        /// </summary>
        private static int ReadFully(Stream s, byte[] buf, int len)
        {
            int got = 0;
            while (got < len) { int n = s.Read(buf, got, len - got); if (n <= 0) break; got += n; }
            return got;
        }

        /// <summary>
        /// Any I/O error counts as not OK, so the chunk is downloaded again.
        /// </summary>
        private static bool ChunkOk(string file, string hash, int len)
        {
            try { return File.Exists(file) && new FileInfo(file).Length == len && Chunker.Sha256(file) == hash; }
            catch { return false; }
        }

        /// <summary>Download one chunk to <paramref name="dest"/>, hashing as it streams; retries 3× and verifies end-to-end.</summary>
        private async Task FetchChunk(string url, string dest, string hash, int len, Action<long> report, CancellationToken ct)
        {
            // Data goes to a .part file and is moved to its final name only after length and hash
            // check out, so a file under the final name has passed that check.
            string tmp = dest + ".part";
            // Up to three attempts. After the third, the filter no longer matches and the
            // exception reaches the caller; cancellation is never retried.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        using (var sha = System.Security.Cryptography.SHA256.Create())
                        using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
                        {
                            var buf = new byte[65536]; long got = 0; int n;
                            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                            { await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false); sha.TransformBlock(buf, 0, n, null, 0); got += n; report(n); }
                            sha.TransformFinalBlock(buf, 0, 0);
                            // On a mismatch the bytes already reported are subtracted, so a retry
                            // does not count them twice.
                            if (got != len || Chunker.Hex(sha.Hash) != hash) { report(-got); throw new InvalidDataException("chunk " + hash.Substring(0, 12) + " did not verify"); }
                        }
                    }
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                    break;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) && attempt < 3)
                {
                    Log.Write(string.Format("chunk {0} attempt {1}: {2}", hash.Substring(0, 12), attempt, ex.Message));
                    TryDelete(tmp);
                    // Waits 500 ms before the second attempt and 1000 ms before the third, still
                    // honouring cancellation.
                    await Task.Delay(500 * attempt, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Move one staged file into place, deleting whatever file was there first.
        /// </summary>
        private static void ReplaceWithRetry(string from, string to)
        {
            // Scanners sometimes hold a handle with no sharing — retry briefly.
            Exception last = null;
            // Up to eight attempts with waits of 250, 500 … 2000 ms (9 s in all); only I/O and
            // access errors are retried, anything else propagates at once.
            for (int i = 0; i < 8; i++)
            {
                try { if (File.Exists(to)) File.Delete(to); File.Move(from, to); return; }
                catch (IOException ex) { last = ex; Thread.Sleep(250 * (i + 1)); }
                catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(250 * (i + 1)); }
            }
            throw new IOException("Could not replace " + Path.GetFileName(to) + " (" + last?.Message + "). Is the game still open?");
        }

        /// <summary>
        /// Depth-first, so a folder left empty after its empty children are removed is itself
        /// removed; the root is kept even if empty.
        /// </summary>
        private static void RemoveEmptyDirs(string root)
        {
            foreach (var d in Directory.GetDirectories(root))
            { RemoveEmptyDirs(d); try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { } }
        }

        /// <summary>
        /// Same retry schedule as ReplaceWithRetry; Directory.Move cannot cross volumes, which is
        /// why Install puts new/ and old/ beside the install folder.
        /// </summary>
        private static void MoveWithRetry(string from, string to)
        {
            // Scanners briefly hold files right after we touch them.
            Exception last = null;
            for (int i = 0; i < 8; i++)
            {
                try { Directory.Move(from, to); return; }
                catch (IOException ex) { last = ex; Thread.Sleep(250 * (i + 1)); }
                catch (UnauthorizedAccessException ex) { last = ex; Thread.Sleep(250 * (i + 1)); }
            }
            throw new IOException("Could not replace the game folder (" + last?.Message + "). Is a file open in it?");
        }

        /// <summary>
        /// "" never equals a hex hash, so a file that cannot be read never counts as a match.
        /// </summary>
        private static string SafeSha(string f) { try { return Sha256(f); } catch { return ""; } }
        private static void TryDelete(string f) { try { if (File.Exists(f)) File.Delete(f); } catch { } }

        /// <summary>
        /// Binary units with strict thresholds: exactly 1024 shows "1024 B", 1536 shows "2 KB", and
        /// 5,242,880 shows "5.0 MB". A negative value, such as Fetch's -1 for unknown, shows "?".
        /// </summary>
        public static string Human(long bytes)
        {
            if (bytes < 0) return "?";
            if (bytes > (1L << 30)) return string.Format("{0:0.00} GB", bytes / 1073741824.0);
            if (bytes > (1L << 20)) return string.Format("{0:0.0} MB", bytes / 1048576.0);
            if (bytes > (1L << 10)) return string.Format("{0:0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        // ---------- launcher self-update ----------

        public bool LauncherNeedsUpdate(Manifest m)
            => !string.IsNullOrEmpty(m.LauncherUrl) && !string.IsNullOrEmpty(m.LauncherVersion)
               && CompareVersions(m.LauncherVersion, LauncherVersion.ToString()) > 0 && !SelfUpdateAttempted(m.LauncherVersion);

        /// <summary>
        /// The marker holds the launcher version last attempted through SelfUpdate.
        /// </summary>
        private string MarkerFile => Path.Combine(WorkDir, "launcher_update.txt");

        /// <summary>
        /// True only when the marker's trimmed text equals the version exactly; a read error counts
        /// as not attempted.
        /// </summary>
        private bool SelfUpdateAttempted(string version)
        {
            // A launcher that still claims an older version can't loop the hand-off forever.
            try { return File.Exists(MarkerFile) && File.ReadAllText(MarkerFile).Trim() == version; }
            catch { return false; }
        }

        public async Task SelfUpdate(Manifest m, IProgress<(string stage, double frac)> progress, CancellationToken ct)
        {
            // Order: wait for the sweep, download, verify, write the marker, hand off.
            progress?.Report(("Updating launcher…", 0.1));
            await sweeping.ConfigureAwait(false);
            // The file is named after the launcher version plus the URL's extension, e.g.
            // launcher-2.1.exe, which Sweep later treats as a launcher leftover.
            string fresh = Path.Combine(WorkDir, "launcher-" + m.LauncherVersion + Path.GetExtension(m.LauncherUrl));
            // Progress runs from 0.1 to 0.9 of the bar, or sits at 0.5 when the size is unknown.
            await Fetch(m.LauncherUrl, fresh, new Progress<(long done, long total)>(p => progress?.Report(("Updating launcher…", p.total > 0 ? 0.1 + 0.8 * p.done / p.total : 0.5))), ct).ConfigureAwait(false);
            // The copy is verified only when the manifest gives a launcher hash.
            if (!string.IsNullOrEmpty(m.LauncherSha256) && !string.Equals(Sha256(fresh), m.LauncherSha256, StringComparison.OrdinalIgnoreCase))
            { TryDelete(fresh); throw new InvalidDataException("Launcher download is corrupt."); }

            // Record the attempt BEFORE the hand-off, so a failed relaunch can never retry
            // the same version forever — the next launcher start skips and plays normally.
            try { Directory.CreateDirectory(WorkDir); File.WriteAllText(MarkerFile, m.LauncherVersion); } catch { }
            // The verified copy and the work folder go to the platform layer for the hand-off.
            Platform.SwapLauncher(fresh, WorkDir);
            Log.Write("launcher self-update to " + m.LauncherVersion);
        }

        // ---------- launch ----------

        public Process Launch(Manifest m)
        {
            // A null manifest falls back to the platform's default exe, as in IsInstalled.
            string exe = Path.Combine(InstallDir, m?.Exe ?? Platform.DefaultExe);
            if (!Platform.Exists(exe)) throw new FileNotFoundException("Game not installed.", exe);
            Log.Write("launch " + exe);
            // The platform layer starts the exe and is given the install folder along with it.
            return Platform.Launch(exe, InstallDir);
        }
    }
}
