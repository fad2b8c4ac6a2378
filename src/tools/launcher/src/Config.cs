using System;
using System.Collections.Generic;
using System.IO;
using Lorveto.Core;
using Lorveto.Core.Auth;   // AuthConfig

namespace FentaTec {
    /// <summary>Launcher settings, stored next to the exe.</summary>
    public class Config {
        public string ManifestUrl = "";
        public string InstallDir = "Game";
        /// <summary>API root for authenticated downloads.</summary>
        public string DownloadApi = "";
        public bool KeepOpen;
        public string Path;
        /// <summary>Login settings, from launcher.json or the embedded default.json.</summary>
        public AuthConfig Auth;

        /// <summary>
        /// Values in launcher.json win; the embedded default.json only fills what is still empty
        /// afterwards. A missing, unreadable or malformed file is logged and the defaults still
        /// apply.
        /// </summary>
        public static Config Load(string exeDir) {
            var c = new Config { Path = System.IO.Path.Combine(exeDir, "launcher.json") };
            try {
                if (File.Exists(c.Path)) {
                    var o = MiniJson.ParseObject(File.ReadAllText(c.Path));
                    if (o != null) {
                        c.ManifestUrl = MiniJson.Str(o, "manifest", "");
                        c.InstallDir = MiniJson.Str(o, "installDir", "Game");
                        c.KeepOpen = MiniJson.Bool(o, "keepOpen", false);
                        c.Auth = AuthConfig.From(MiniJson.Obj(o, "auth"));
                        // The download API lives inside the "auth" object, not at the top level.
                        c.DownloadApi = MiniJson.Str(MiniJson.Obj(o, "auth"), "download", "");
                    }
                }
            } catch (Exception e) { Log.Write("config: " + e.Message); }

            // Fall back to the baked-in default (a file beside the exe wins, so it can be overridden without a rebuild).
            var text = Embedded.Text("default.json");
            var d = text != null ? MiniJson.ParseObject(text) : null;
            // A whitespace-only manifest URL counts as missing here, but DownloadApi below only
            // falls back when it is null or empty.
            if (string.IsNullOrWhiteSpace(c.ManifestUrl)) c.ManifestUrl = MiniJson.Str(d, "manifest", "");
            // Auth falls back only when the file gave none, so a file's auth block replaces the
            // default as a whole rather than merging with it.
            if (c.Auth == null) c.Auth = AuthConfig.From(MiniJson.Obj(d, "auth"));
            if (string.IsNullOrEmpty(c.DownloadApi)) c.DownloadApi = MiniJson.Str(MiniJson.Obj(d, "auth"), "download", "");
            return c;
        }

        /// <summary>
        /// Writes only manifest, installDir and keepOpen, so any other keys in launcher.json, such
        /// as "auth", are not kept after a save. Failures are logged, not thrown.
        /// </summary>
        public void Save() {
            try {
                var o = new Dictionary<string, object> {
                    ["manifest"] = ManifestUrl,
                    ["installDir"] = InstallDir,
                    ["keepOpen"] = KeepOpen
                };
                File.WriteAllText(Path, MiniJson.Serialize(o));
            } catch (Exception e) { Log.Write("config save: " + e.Message); }
        }
    }

    /// <summary>Remote manifest (manifest.json).</summary>
    public class Manifest {
        public string Version = "", Date = "", Notes = "", Url = "", Sha256 = "", Exe = Platform.DefaultExe, Index = "";
        public long Size;
        /// <summary>Self-update for the launcher itself.</summary>
        public string LauncherVersion = "", LauncherUrl = "", LauncherSha256 = "";
        public AuthConfig Auth;
        public string DownloadApi = "";
        /// <summary>Version history shown in the "What's new" panel, newest first. The top entry mirrors the
        /// flat Version/Date/Notes fields — which stay for backwards compatibility with older manifests.</summary>
        public List<(string Version, string Date, string Notes)> History = new List<(string, string, string)>();

        /// <summary>
        /// A manifest without a "url" has no game build to install.
        /// </summary>
        public bool HasBuild => Url.Length > 0;

        public static Manifest Parse(string json) {
            // Anything other than a JSON object at the root is rejected.
            var root = MiniJson.ParseObject(json) ?? throw new FormatException("manifest.json is not a JSON object");
            var m = new Manifest {
                Version = MiniJson.Str(root, "version"),
                Date = MiniJson.Str(root, "date"),
                Notes = MiniJson.Str(root, "notes")
            };
            var build = root;
            if (build != null) {
                m.Url = MiniJson.Str(build, "url");
                m.Sha256 = MiniJson.Str(build, "sha256");
                m.Size = MiniJson.Int(build, "size");
                m.Exe = MiniJson.Str(build, "exe", Platform.DefaultExe);
                m.Index = MiniJson.Str(build, "index");
            } else {
                m.Exe = Platform.DefaultExe;
            }

            var l = MiniJson.Obj(root, "launcher");
            if (l != null) {
                m.LauncherVersion = MiniJson.Str(l, "version");
                m.LauncherUrl = MiniJson.Str(l, "url");
                m.LauncherSha256 = MiniJson.Str(l, "sha256");
            }
            m.Auth = AuthConfig.From(MiniJson.Obj(root, "auth"));
            m.DownloadApi = MiniJson.Str(MiniJson.Obj(root, "auth"), "download", "");

            // Entries that are not JSON objects are skipped.
            foreach (var h in MiniJson.List(root, "history")) {
                var e = h as Dictionary<string, object>;
                if (e != null) m.History.Add((MiniJson.Str(e, "version"), MiniJson.Str(e, "date"), MiniJson.Str(e, "notes")));
            }
            // Keep the flat fields in step with the newest history entry (or synthesise one for very old manifests).
            if (m.Version.Length > 0 && !m.History.Exists(h => h.Version == m.Version))
                m.History.Insert(0, (m.Version, m.Date, m.Notes));
            return m;
        }
    }
}
