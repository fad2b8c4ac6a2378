/*
 * Reads and writes the small subset of JSON the launcher needs. ParseObject runs a
 * recursive-descent Parser over the text and turns its FormatException or OverflowException into
 * null, so callers only test for null. Str, Int, Bool, Obj and List each read one key and fall
 * back to a default when the key is missing, holds another type, or the dictionary itself is null.
 * Serialize walks a value recursively, picks the JSON form from its runtime type, and passes the
 * current newline-plus-indent down, so each nested level is indented by two more spaces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Lorveto.Core
{
	/// <summary>
	/// Just enough JSON for manifests, settings, build indexes and the Cognito API. Objects read
	/// as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, whole numbers as long,
	/// other numbers as double.
	/// </summary>
	public static class MiniJson
	{
		/// <summary>The object the text holds; null when it is empty, malformed or not an object.</summary>
		public static Dictionary<string, object> ParseObject(string json)
		{
			// Blank input is rejected before a Parser is built, so null, "" and "   " all give
			// null without an exception.
			if (string.IsNullOrWhiteSpace(json)) return null;
			try
			{
				var p = new Parser { s = json };
				var v = p.Value();
				p.Space();
				// Only whitespace may follow the value: for "{} x" the parse stops with i at 3,
				// short of the length 5, and the result is null. A top-level array or scalar
				// parses but fails the cast, so it also gives null.
				return p.i == json.Length ? v as Dictionary<string, object> : null;
			}
			catch (FormatException) { return null; }
			catch (OverflowException) { return null; }
		}

		public static string Str(Dictionary<string, object> o, string key, string def = "")
		{
			// A value of another JSON type also gives the default: {"n": 5} read with Str gives
			// "", because 5 was parsed as a long.
			return Get(o, key) is string s ? s : def;
		}

		public static long Int(Dictionary<string, object> o, string key, long def = 0)
		{
			var v = Get(o, key);
			// Whole numbers arrive as long. A double is truncated toward zero, so 2.9 reads as 2
			// and -2.9 as -2.
			return v is long l ? l : v is double d ? (long)d : def;
		}

		public static bool Bool(Dictionary<string, object> o, string key, bool def = false)
		{
			return Get(o, key) is bool b ? b : def;
		}

		public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
		{
			return Get(o, key) as Dictionary<string, object>;
		}

		/// <summary>The array under <paramref name="key"/>; empty, never null, when there is none.</summary>
		public static List<object> List(Dictionary<string, object> o, string key)
		{
			return Get(o, key) as List<object> ?? new List<object>();
		}

		private static object Get(Dictionary<string, object> o, string key)
		{
			object v = null;
			// A null dictionary is allowed, so a nested read such as Str(Obj(o, "auth"),
			// "clientId") falls through to the default instead of throwing.
			if (o != null) o.TryGetValue(key, out v);
			return v;
		}

		// ---------------------------------------------------------------- writing

		public static string Serialize(object value, bool indented = false)
		{
			var sb = new StringBuilder();
			// Indented output starts with a bare newline as the indent, so top-level members sit
			// two spaces in. Null selects compact output with no whitespace at all.
			Write(sb, value, indented ? "\n" : null);
			return sb.ToString();
		}

		/// <param name="nl">newline plus the current indent, or null for compact output</param>
		private static void Write(StringBuilder sb, object v, string nl)
		{
			string inner = nl == null ? null : nl + "  ";
			// The order of the type tests matters. String comes before IEnumerable because a
			// string enumerates its chars, and IDictionary also comes before IEnumerable. Doubles
			// use the round-trip "R" format and integer types use the IFormattable branch; both
			// use the invariant culture, so a decimal point is written whatever the locale.
			if (v == null) sb.Append("null");
			else if (v is string s) Quote(sb, s);
			else if (v is bool b) sb.Append(b ? "true" : "false");
			else if (v is double || v is float || v is decimal) sb.Append(Convert.ToDouble(v).ToString("R", CultureInfo.InvariantCulture));
			else if (v is IFormattable n) sb.Append(n.ToString(null, CultureInfo.InvariantCulture));
			else if (v is IDictionary d)
			{
				sb.Append('{');
				bool first = true;
				foreach (DictionaryEntry e in d)
				{
					sb.Append(first ? "" : ",").Append(inner);
					Quote(sb, e.Key.ToString());
					sb.Append(nl == null ? ":" : ": ");
					Write(sb, e.Value, inner);
					first = false;
				}
				// The closing brace gets its own line at the parent's indent only when a member
				// was written, so an empty dictionary stays "{}". Indented, {"a":1} becomes "{",
				// then a newline and two spaces before "a": 1, then a newline and "}".
				sb.Append(first ? "" : nl).Append('}');
			}
			else if (v is IEnumerable list)
			{
				sb.Append('[');
				bool first = true;
				foreach (var e in list)
				{
					sb.Append(first ? "" : ",").Append(inner);
					Write(sb, e, inner);
					first = false;
				}
				sb.Append(first ? "" : nl).Append(']');
			}
			else Quote(sb, v.ToString());
		}

		private static void Quote(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"':  sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n");  break;
					case '\r': sb.Append("\\r");  break;
					case '\t': sb.Append("\\t");  break;
					default:
						if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
						else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		// ---------------------------------------------------------------- reading

		private sealed class Parser
		{
			public string s;
			public int i;

			private char Peek { get { return i < s.Length ? s[i] : '\0'; } }

			public void Space() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

			private bool Next(char c)
			{
				if (Peek != c) return false;
				i++;
				return true;
			}

			private void Expect(char c)
			{
				Space();
				if (Peek != c) throw new FormatException("expected '" + c + "' at " + i);
				i++;
			}

			public object Value()
			{
				Space();
				// The parser dispatches on the first non-blank character. At the end of the text
				// Peek gives '\0', which falls through to Number and throws there because no
				// characters are read.
				switch (Peek)
				{
					case '{':
						var o = new Dictionary<string, object>();
						i++; Space();
						if (Next('}')) return o;
						do
						{
							Space();
							var key = String();
							Expect(':');
							// A repeated key overwrites the earlier one, so the last value wins.
							o[key] = Value();
							Space();
						} while (Next(','));
						// The member loop ends at the first character after a value that isn't a
						// comma, and that character must be the closing brace.
						Expect('}');
						return o;
					case '[':
						var l = new List<object>();
						i++; Space();
						if (Next(']')) return l;
						do { l.Add(Value()); Space(); } while (Next(','));
						Expect(']');
						return l;
					case '"': return String();
					case 't': return Word("true", true);
					case 'f': return Word("false", false);
					case 'n': return Word("null", null);
					default:  return Number();
				}
			}

			private object Word(string w, object v)
			{
				if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) throw new FormatException("bad literal at " + i);
				i += w.Length;
				return v;
			}

			private object Number()
			{
				int start = i;
				while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
				var t = s.Substring(start, i - start);
				if (t.Length == 0) throw new FormatException("unexpected '" + Peek + "' at " + start);
				// Text without '.', 'e' or 'E' becomes a long when it fits, so "42" gives 42L.
				// "99999999999999999999" overflows long.TryParse and falls through to double.Parse
				// as 1E+20.
				if (t.IndexOfAny(new[] { '.', 'e', 'E' }) < 0 && long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
				return double.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
			}

			private string String()
			{
				if (Peek != '"') throw new FormatException("expected a string at " + i);
				var sb = new StringBuilder();
				for (i++; ; i++)
				{
					if (i >= s.Length) throw new FormatException("unterminated string");
					char c = s[i];
					if (c == '"') { i++; return sb.ToString(); }
					if (c != '\\') { sb.Append(c); continue; }
					if (++i >= s.Length) throw new FormatException("unterminated string");
					switch (s[i])
					{
						case 'n': sb.Append('\n'); break;
						case 'r': sb.Append('\r'); break;
						case 't': sb.Append('\t'); break;
						case 'b': sb.Append('\b'); break;
						case 'f': sb.Append('\f'); break;
						case 'u':
							if (i + 4 >= s.Length) throw new FormatException("bad escape");
							// The four hex digits after 'u' become one UTF-16 char. i += 4 leaves
							// i on the last digit, and the loop's i++ steps past it.
							sb.Append((char)int.Parse(s.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
							i += 4;
							break;
						// Any other escaped character is kept as it is, which covers \", \\ and
						// \/.
						default: sb.Append(s[i]); break;
					}
				}
			}
		}
	}
}
