// Stand-in for the host's publishing of a build folder: writes version.json into the build, then
// Lorveto-<version>.zip, its build index and chunk files (with FentaTec.Core's BuildIndex.Scan,
// as the launcher reads them) and manifest.json, whose "auth" section points at this host (each
// port a pool of its own).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lorveto.Core;

static class Publish
{
	public static int Run(string build, string version, string dir, string root, string notes, string exe)
	{
		Directory.CreateDirectory(dir);
		string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
		File.WriteAllText(Path.Combine(build, "version.json"), MiniJson.Serialize(new Dictionary<string, object> { { "version", version }, { "date", date } }));

		string zipName = "Lorveto-" + version + ".zip", indexName = "Lorveto-" + version + ".index.json", zip = Path.Combine(dir, zipName);
		if (File.Exists(zip)) File.Delete(zip);
		ZipFile.CreateFromDirectory(build, zip);
		var index = BuildIndex.Scan(build, version, exe, Path.Combine(dir, "chunks"), rel => Console.WriteLine("  " + rel), null);
		File.WriteAllText(Path.Combine(dir, indexName), index.ToJson(true));

		string manifestFile = Path.Combine(dir, "manifest.json");
		var old = File.Exists(manifestFile) ? MiniJson.ParseObject(File.ReadAllText(manifestFile)) : null;
		var history = new List<object> { new Dictionary<string, object> { { "version", version }, { "date", date }, { "notes", notes } } };
		history.AddRange(MiniJson.List(old, "history").OfType<Dictionary<string, object>>().Where(h => MiniJson.Str(h, "version") != version));
		var manifest = new Dictionary<string, object>
		{
			{ "version", version }, { "date", date }, { "notes", notes }, { "history", history },
			{ "url", zipName }, { "sha256", Chunker.Sha256(zip) }, { "size", new FileInfo(zip).Length }, { "exe", exe }, { "index", indexName },
			{ "auth", new Dictionary<string, object> {
				{ "userPoolId", "local_" + new Uri(root).Port }, { "clientId", "launcher" }, { "endpoint", root + "cognito/" }, { "download", root + "download/" } } },
		};
		File.WriteAllText(manifestFile, MiniJson.Serialize(manifest, true));
		Console.WriteLine("published " + version + " to " + dir);
		return 0;
	}
}
