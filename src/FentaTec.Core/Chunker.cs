using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Lorveto.Core
{
	/// <summary>One piece of a file, named by the SHA-256 of its bytes.</summary>
	public sealed class Chunk
	{
		public string Hash = "";
		public long   Offset;
		public int    Length;
	}

	/// <summary>
	/// Cuts files into fixed-size chunks for delta updates: a chunk the install already holds
	/// somewhere is never downloaded again.
	/// </summary>
	public static class Chunker
	{
		/// <summary>
		/// 1 MiB. A 2.5 MiB file gives chunks at offsets 0, 1048576 and 2097152; the last is 524288
		/// bytes long.
		/// </summary>
		public const int ChunkSize = 1 << 20;

		/// <summary>The stream's chunks, in order, and in <paramref name="hash"/> the whole stream's SHA-256.</summary>
		public static List<Chunk> Split(Stream s, out string hash)
		{
			var chunks = new List<Chunk>();
			var buf = new byte[ChunkSize];
			using (var whole = SHA256.Create())
			using (var one = SHA256.Create())
			{
				long offset = 0;
				int n;
				// Fill keeps reading until the buffer is full, so chunk edges depend only on the
				// file's bytes, never on how Read happens to split them.
				while ((n = Fill(s, buf)) > 0)
				{
					whole.TransformBlock(buf, 0, n, null, 0);
					chunks.Add(new Chunk { Hash = Hex(one.ComputeHash(buf, 0, n)), Offset = offset, Length = n });
					offset += n;
				}
				// An empty stream yields no chunks but still gets the SHA-256 of empty input.
				whole.TransformFinalBlock(buf, 0, 0);
				hash = Hex(whole.Hash);
			}
			return chunks;
		}

		public static string Sha256(string file)
		{
			using (var sha = SHA256.Create())
			using (var s = File.OpenRead(file))
				return Hex(sha.ComputeHash(s));
		}

		public static string Hex(byte[] bytes)
		{
			var sb = new StringBuilder(bytes.Length * 2);
			// Lowercase hex; hashes are compared ordinally elsewhere, so every hash must be
			// written in this form.
			foreach (var b in bytes) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}

		/// <summary>Reads until the buffer is full or the stream ends.</summary>
		internal static int Fill(Stream s, byte[] buf)
		{
			int got = 0, n;
			while (got < buf.Length && (n = s.Read(buf, got, buf.Length - got)) > 0) got += n;
			return got;
		}
	}
}
