/*
 * Reads resources built into the launcher assembly, as raw bytes or as UTF-8 text; a missing
 * resource gives null instead of an exception.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace FentaTec {
    /// <summary>Baked-in manifest resources of the launcher assembly.</summary>
    public static class Embedded {
        public static byte[] Bytes(string name) {
            using (var s = typeof(Embedded).Assembly.GetManifestResourceStream(name)) {
                // This null passes through Text, so Config.Load can test whether default.json is
                // present.
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string Text(string name) {
            var b = Bytes(name);
            return b == null ? null : Encoding.UTF8.GetString(b);
        }
    }
}
