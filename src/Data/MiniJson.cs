/*
 * Parses JSON text by recursive descent and offers null-tolerant getters for the dictionaries it
 * builds. Parse creates one Parser whose public Pos is the shared cursor. Value looks at the next
 * character and dispatches to the object, array, string, number or literal reader. Each reader
 * advances Pos past what it consumed and leaves any whitespace after it. Objects and arrays pass a
 * depth one higher to the values they contain. The static getters only look up keys and test
 * types, so a missing key, a wrong type or a null dictionary all give the caller's default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RE9Gameplay.Data
{
    /// <summary>
    /// A small JSON reader for the data files and the glTF header. Objects become
    /// Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers double, plus string, bool
    /// and null. Bad text throws FormatException. The getters take a null dictionary and give
    /// their default, so GetObj results can be passed straight on.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>Deeper nesting than this is refused instead of overflowing the stack.</summary>
        private const int MaxDepth = 512;

        public static object Parse(string text)
        {
            if (text == null) throw new FormatException("JSON text is null");
            var p = new Parser(text);
            // A UTF-8 byte order mark read as text is tolerated at the very start.
            if (text.Length > 0 && text[0] == '\uFEFF') p.Pos = 1;
            object value = p.Value(0);
            p.SkipSpace();
            // Only whitespace may follow the top-level value, so "1 2" throws at offset 2.
            if (p.Pos != text.Length) throw p.Error("unexpected text after the value");
            return value;
        }

        /// <summary>
        /// Any value that is not an object, including a JSON null, gives null.
        /// </summary>
        public static Dictionary<string, object> Obj(object value) => value as Dictionary<string, object>;

        public static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            // A key that is present with a JSON null value gives the same null as an absent key.
            return d != null && key != null && d.TryGetValue(key, out v) ? v : null;
        }

        public static List<object> GetArr(Dictionary<string, object> d, string key) => Get(d, key) as List<object>;

        public static Dictionary<string, object> GetObj(Dictionary<string, object> d, string key) => Obj(Get(d, key));

        /// <summary>The string at key; anything else (absent, null, a number) gives def.</summary>
        public static string GetString(Dictionary<string, object> d, string key, string def) => Get(d, key) as string ?? def;

        public static bool GetBool(Dictionary<string, object> d, string key, bool def)
        {
            object v = Get(d, key);
            // Only a real JSON boolean counts, so the string "true" gives def.
            return v is bool b ? b : def;
        }

        public static float GetFloat(Dictionary<string, object> d, string key, float def)
        {
            object v = Get(d, key);
            // The cast to float turns a number beyond float range into infinity.
            return v is double n ? (float)n : def;
        }

        public static int GetInt(Dictionary<string, object> d, string key, int def) => AsInt(Get(d, key), def);

        /// <summary>A whole number within int range; anything else (1.5, a string, null) gives def.</summary>
        public static int AsInt(object value, int def)
        {
            // 3 gives 3, 2.5 fails the Math.Floor test and 3e9 exceeds int.MaxValue, so both of
            // those give def.
            if (!(value is double n) || n != Math.Floor(n) || n < int.MinValue || n > int.MaxValue) return def;
            return (int)n;
        }

        /// <summary>An array made only of numbers, as floats; null when absent or when any item is
        /// not a number. Callers check the length they need.</summary>
        public static float[] GetFloats(Dictionary<string, object> d, string key)
        {
            var list = GetArr(d, key);
            if (list == null) return null;
            // An empty array gives a zero-length array rather than null.
            var result = new float[list.Count];
            for (int i = 0; i < result.Length; i++)
            {
                // [1, "a"] gives null as a whole rather than a partial array.
                if (!(list[i] is double n)) return null;
                result[i] = (float)n;
            }
            return result;
        }

        private sealed class Parser
        {
            private readonly string s;
            /// <summary>
            /// The cursor is public so Parse can skip a byte order mark and check that the text
            /// ends.
            /// </summary>
            public int Pos;

            public Parser(string text) { s = text; }

            /// <summary>
            /// The offset is the cursor at the moment of the call, which may already be past the
            /// offending character.
            /// </summary>
            public FormatException Error(string what) => new FormatException("JSON: " + what + " at offset " + Pos);

            public void SkipSpace()
            {
                while (Pos < s.Length && (s[Pos] == ' ' || s[Pos] == '\t' || s[Pos] == '\n' || s[Pos] == '\r')) Pos++;
            }

            public object Value(int depth)
            {
                // The depth counts enclosing objects and arrays, so a value inside 513 of them
                // throws here.
                if (depth > MaxDepth) throw Error("nesting too deep");
                SkipSpace();
                if (Pos >= s.Length) throw Error("unexpected end of text");
                char c = s[Pos];
                switch (c)
                {
                    case '{': return Object(depth);
                    case '[': return Array(depth);
                    case '"': return String();
                    // Word only checks the letters of the literal. A character that follows, as in
                    // "truex", is rejected by the caller's next check.
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Number();
                        throw Error("unexpected character '" + c + "'");
                }
            }

            private Dictionary<string, object> Object(int depth)
            {
                var d = new Dictionary<string, object>();
                Pos++;   // '{'
                SkipSpace();
                // The empty object is handled before the loop, because the loop always expects a
                // property name.
                if (Pos < s.Length && s[Pos] == '}') { Pos++; return d; }
                while (true)
                {
                    SkipSpace();
                    if (Pos >= s.Length || s[Pos] != '"') throw Error("expected a property name");
                    string key = String();
                    SkipSpace();
                    if (Pos >= s.Length || s[Pos] != ':') throw Error("expected ':'");
                    Pos++;
                    // A repeated name keeps the last value.
                    d[key] = Value(depth + 1);
                    SkipSpace();
                    if (Pos >= s.Length) throw Error("unterminated object");
                    // After a comma the loop demands a quoted name, so a trailing comma as in
                    // {"a":1,} throws "expected a property name".
                    if (s[Pos] == ',') { Pos++; continue; }
                    if (s[Pos] == '}') { Pos++; return d; }
                    throw Error("expected ',' or '}'");
                }
            }

            private List<object> Array(int depth)
            {
                var list = new List<object>();
                Pos++;   // '['
                SkipSpace();
                // In an array, a trailing comma as in [1,] reaches Value with ']' and throws
                // "unexpected character".
                if (Pos < s.Length && s[Pos] == ']') { Pos++; return list; }
                while (true)
                {
                    list.Add(Value(depth + 1));
                    SkipSpace();
                    if (Pos >= s.Length) throw Error("unterminated array");
                    if (s[Pos] == ',') { Pos++; continue; }
                    if (s[Pos] == ']') { Pos++; return list; }
                    throw Error("expected ',' or ']'");
                }
            }

            private string String()
            {
                Pos++;   // opening quote
                var sb = new StringBuilder();
                while (true)
                {
                    if (Pos >= s.Length) throw Error("unterminated string");
                    char c = s[Pos++];
                    if (c == '"') return sb.ToString();
                    // Raw control characters below a space are rejected and must be escaped.
                    if (c < ' ') throw Error("control character in string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= s.Length) throw Error("unterminated escape");
                    char e = s[Pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Pos + 4 > s.Length || !int.TryParse(s.Substring(Pos, 4), NumberStyles.AllowHexSpecifier,
                                                                     CultureInfo.InvariantCulture, out code))
                                throw Error("bad \\u escape");
                            // Surrogate pairs arrive as two escapes and are appended one half at a time.
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Error("bad escape '\\" + e + "'");
                    }
                }
            }

            private object Number()
            {
                int start = Pos;
                if (s[Pos] == '-') Pos++;
                // Strict JSON: one zero or a digit run not starting with zero, then an optional
                // fraction and exponent.
                if (Pos < s.Length && s[Pos] == '0') Pos++;
                else if (!Digits()) throw Error("bad number");
                // A fraction needs at least one digit, so "1." throws, and "-" alone fails at
                // Digits above.
                if (Pos < s.Length && s[Pos] == '.') { Pos++; if (!Digits()) throw Error("bad number"); }
                if (Pos < s.Length && (s[Pos] == 'e' || s[Pos] == 'E'))
                {
                    Pos++;
                    if (Pos < s.Length && (s[Pos] == '+' || s[Pos] == '-')) Pos++;
                    if (!Digits()) throw Error("bad number");
                }
                // The exact span that was scanned is parsed with the invariant culture, so a comma
                // is never taken as a decimal point.
                return double.Parse(s.Substring(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private bool Digits()
            {
                int start = Pos;
                while (Pos < s.Length && s[Pos] >= '0' && s[Pos] <= '9') Pos++;
                // Returns true only when at least one digit was consumed.
                return Pos > start;
            }

            private void Word(string w)
            {
                if (string.CompareOrdinal(s, Pos, w, 0, w.Length) != 0) throw Error("unexpected word");
                Pos += w.Length;
            }
        }
    }
}
