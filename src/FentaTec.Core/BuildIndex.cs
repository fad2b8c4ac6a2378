using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lorveto.Core
{
	/// <summary>One file of a build: where it goes, its size, mtime, SHA-256 and chunks.</summary>
	public sealed class IndexFile
	{
		/// <summary>Relative to the build root, '/' separated.</summary>
		public string Path = "";
		public long   Size;
		/// <summary>Last write time, ms since 1970 (UTC).</summary>
		public long   Mtime;
		public string Hash = "";
		public List<Chunk> Chunks = new List<Chunk>();

		public static long MtimeOf(string file)
		{
			// Whole milliseconds since the Unix epoch, truncated. ScanLocal compares this value
			// for exact equality with the cached index, so both sides must come from this one
			// function.
			return (long)(File.GetLastWriteTimeUtc(file) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
		}
	}

	/// <summary>
	/// The build index: every file of a build with its chunks. The host publishes one beside each
	/// build; the launcher keeps the installed one as ".hush-index.json" in the install folder.
	/// </summary>
	public sealed class BuildIndex
	{
		public string Version = "";
		public string Exe = "";
		public List<IndexFile> Files = new List<IndexFile>();

		public IndexFile Find(string path)
		{
			return Files.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.Ordinal));
		}

		/// <summary><paramref name="file"/> relative to <paramref name="root"/>, with '/' separators.</summary>
		public static string Rel(string root, string file)
		{
			// Assumes file starts with root. A trailing separator on root is ignored, so root
			// "C:\G\" and file "C:\G\a\b.dat" give "a/b.dat".
			var rel = file.Substring(root.TrimEnd(System.IO.Path.DirectorySeparatorChar, '/').Length).TrimStart(System.IO.Path.DirectorySeparatorChar, '/');
			return rel.Replace(System.IO.Path.DirectorySeparatorChar, '/');
		}

		/// <summary>
		/// Indexes every file under <paramref name="root"/> that <paramref name="include"/> takes (by
		/// relative path). A publisher also passes <paramref name="chunkDir"/>, which receives each
		/// chunk as a file named by its hash, and <paramref name="progress"/>, told each file's path.
		/// </summary>
		public static BuildIndex Scan(string root, string version, string exe, string chunkDir, Action<string> progress, Func<string, bool> include)
		{
			var idx = new BuildIndex { Version = version ?? "", Exe = exe ?? "" };
			// Ordinal sort keeps the file order of an index the same on every machine and culture.
			foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
			{
				string rel = Rel(root, file);
				if (include != null && !include(rel)) continue;
				progress?.Invoke(rel);
				var f = new IndexFile { Path = rel, Size = new FileInfo(file).Length, Mtime = IndexFile.MtimeOf(file) };
				using (var s = File.OpenRead(file))
				{
					// Split reads the stream to its end, so the copy into chunkDir must rewind
					// first.
					f.Chunks = Chunker.Split(s, out f.Hash);
					if (chunkDir != null)
					{
						Directory.CreateDirectory(chunkDir);
						var buf = new byte[Chunker.ChunkSize];
						s.Position = 0;
						foreach (var c in f.Chunks)
						{
							// Fill cuts the same ChunkSize pieces Split did, so the n-th read
							// lines up with the n-th chunk.
							int n = Chunker.Fill(s, buf);
							string dest = System.IO.Path.Combine(chunkDir, c.Hash);
							// Chunk files are named by content hash, so a chunk shared by several
							// files or builds is written once.
							if (!File.Exists(dest)) using (var o = File.Create(dest)) o.Write(buf, 0, n);
						}
					}
				}
				idx.Files.Add(f);
			}
			return idx;
		}

		public string ToJson(bool indented)
		{
			var files = Files.Select(f => new Dictionary<string, object> {
				{ "path", f.Path }, { "size", f.Size }, { "mtime", f.Mtime }, { "hash", f.Hash },
				{ "chunks", f.Chunks.Select(c => new Dictionary<string, object> { { "hash", c.Hash }, { "offset", c.Offset }, { "length", c.Length } }).ToList() },
			}).ToList();
			return MiniJson.Serialize(new Dictionary<string, object> { { "version", Version }, { "exe", Exe }, { "files", files } }, indented);
		}

		/// <exception cref="InvalidDataException">when the text is not a JSON object</exception>
		public static BuildIndex Parse(string json)
		{
			var o = MiniJson.ParseObject(json) ?? throw new InvalidDataException("The build index is not a JSON object.");
			var idx = new BuildIndex { Version = MiniJson.Str(o, "version"), Exe = MiniJson.Str(o, "exe") };
			// Entries that are not JSON objects are skipped without error.
			foreach (var e in MiniJson.List(o, "files").OfType<Dictionary<string, object>>())
			{
				idx.Files.Add(new IndexFile {
					Path   = MiniJson.Str(e, "path"),
					Size   = MiniJson.Int(e, "size"),
					Mtime  = MiniJson.Int(e, "mtime"),
					Hash   = MiniJson.Str(e, "hash"),
					Chunks = MiniJson.List(e, "chunks").OfType<Dictionary<string, object>>()
						.Select(c => new Chunk { Hash = MiniJson.Str(c, "hash"), Offset = MiniJson.Int(c, "offset"), Length = (int)MiniJson.Int(c, "length") }).ToList(),
				});
			}
			return idx;
		}
	}
}
