/*
 * Turns objects into JSON text and back using reflection and a small hand-written reader rather
 * than a library serializer. Serialize walks a value recursively through Write. Write picks a form
 * by runtime type and falls back to listing an object's public members. Parse and Deserialize
 * share Read, a recursive-descent reader that moves one shared index through the text and builds
 * plain dictionaries, lists, strings, bools, longs and doubles. Deserialize then hands that tree
 * to To, which builds the requested type from it. Errors in the text surface as FormatException,
 * which Parse turns into null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace AmigaWinLauncher
{
    /// <summary>
    /// The JSON of the launcher's own files: settings, the library index, per-game options and the
    /// caches. Public properties with a setter and public fields are written; enums go out by name,
    /// times in local round-trip form. Reading fills only what the file has, so anything missing
    /// keeps the value the class starts with.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Only public instance members take part, both when writing and when matching names on
        /// reading; static and non-public members are ignored.
        /// </summary>
        const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance;

        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        /// <summary>Objects come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;;
        /// empty or bad text gives null.</summary>
        public static object Parse(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json)) return null;
                int at = 0;
                var value = Read(json, ref at);
                Skip(json, ref at);
                // Non-blank text after the first value also counts as bad: for "{} x" the index
                // stops at 3, not at the length 5, so the result is null.
                return at == json.Length ? value : null;
            }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Unlike Parse, this lets a FormatException from bad text or an unconvertible value reach
        /// the caller. Blank text gives the type's default, which is null for a class or 0 for an
        /// int.
        /// </summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            int at = 0;
            var tree = Read(json, ref at);
            return (T)To(tree, typeof(T));
        }

        static void Write(StringBuilder sb, object value)
        {
            // The case order matters. String must come before IEnumerable because a string
            // enumerates its chars. IDictionary must come before IEnumerable so that maps are
            // written as objects with keys rather than as arrays of entries.
            switch (value)
            {
                case null: sb.Append("null"); return;
                case string s: Quote(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case char c: Quote(sb, c.ToString()); return;
                // The "o" round-trip form keeps the Kind, so a local time goes out with its offset
                // and To reads it back as the same local time.
                case DateTime d: Quote(sb, d.ToString("o", CultureInfo.InvariantCulture)); return;
                // Enums are written by name rather than by number; To accepts either form and
                // matches names without regard to case.
                case Enum e: Quote(sb, e.ToString()); return;
                case IDictionary map:
                    sb.Append('{');
                    bool firstKey = true;
                    foreach (DictionaryEntry kv in map)
                    {
                        if (!firstKey) sb.Append(',');
                        firstKey = false;
                        // Keys of any type become strings through the invariant culture, so a key
                        // 5 is written as "5"; To converts it back to the dictionary's key type.
                        Quote(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    return;
                case IEnumerable list:
                    sb.Append('[');
                    bool firstItem = true;
                    foreach (var item in list)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Write(sb, item);
                    }
                    sb.Append(']');
                    return;
            }
            // Reached only by values that no case above matched. Numbers such as int, long and
            // double are IFormattable primitives, and decimal is added by name. Note that && binds
            // before ||.
            if (value is IFormattable && value.GetType().IsPrimitive || value is decimal)
            {
                // Doubles and floats use "R" so they read back to the same value, for example 0.1
                // stays 0.1. Other numbers use their default format. The invariant culture keeps
                // the decimal point a dot.
                sb.Append(((IFormattable)value).ToString(value is double || value is float ? "R" : null, CultureInfo.InvariantCulture));
                return;
            }
            // Any other value is written as an object: first its public, read-write, non-indexed
            // properties, then its public non-readonly fields. These are the members To can later
            // set; get-only properties are left out.
            sb.Append('{');
            bool first = true;
            var type = value.GetType();
            foreach (var p in type.GetProperties(Members).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
                Member(sb, ref first, p.Name, p.GetValue(value, null));
            foreach (var fi in type.GetFields(Members).Where(fi => !fi.IsInitOnly))
                Member(sb, ref first, fi.Name, fi.GetValue(value));
            sb.Append('}');
        }

        /// <summary>
        /// Writes one "name":value pair, putting a comma before every pair except the first; first
        /// is passed by ref so that properties and fields form one list.
        /// </summary>
        static void Member(StringBuilder sb, ref bool first, string name, object value)
        {
            if (!first) sb.Append(',');
            first = false;
            Quote(sb, name);
            sb.Append(':');
            Write(sb, value);
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        static void Skip(string s, ref int at)
        {
            while (at < s.Length && char.IsWhiteSpace(s[at])) at++;
        }

        /// <summary>
        /// Reads one value starting at the index and leaves the index just after it; objects and
        /// arrays recurse, so nesting depth is limited only by the stack.
        /// </summary>
        static object Read(string s, ref int at)
        {
            Skip(s, ref at);
            if (at >= s.Length) throw new FormatException("JSON ends early");
            char c = s[at];
            if (c == '{')
            {
                var map = new Dictionary<string, object>();
                at++;
                Skip(s, ref at);
                // An empty object or array is handled before the loop, because the loop always
                // expects a member or an item first.
                if (at < s.Length && s[at] == '}') { at++; return map; }
                while (true)
                {
                    Skip(s, ref at);
                    // Member names must be quoted strings. A trailing comma, as in {"a":1,}, also
                    // fails here, since the loop comes back expecting a name.
                    if (at >= s.Length || s[at] != '"') throw new FormatException("name expected at " + at);
                    string key = ReadString(s, ref at);
                    Skip(s, ref at);
                    Expect(s, ref at, ':');
                    // A repeated name keeps its last value.
                    map[key] = Read(s, ref at);
                    Skip(s, ref at);
                    if (at < s.Length && s[at] == ',') { at++; continue; }
                    Expect(s, ref at, '}');
                    return map;
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                at++;
                Skip(s, ref at);
                if (at < s.Length && s[at] == ']') { at++; return list; }
                while (true)
                {
                    // A trailing comma in an array, as in [1,], fails in the nested Read: ']' is
                    // not a number char, so the number text is empty and the bad value exception
                    // follows.
                    list.Add(Read(s, ref at));
                    Skip(s, ref at);
                    if (at < s.Length && s[at] == ',') { at++; continue; }
                    Expect(s, ref at, ']');
                    return list;
                }
            }
            if (c == '"') return ReadString(s, ref at);
            // Words compare case-sensitively, so True or NULL fall through to the number path and
            // fail.
            if (Word(s, ref at, "true")) return true;
            if (Word(s, ref at, "false")) return false;
            if (Word(s, ref at, "null")) return null;
            // Collects a run of number characters without checking their order, then leaves the
            // judgement to TryParse.
            int start = at;
            while (at < s.Length && "+-0123456789.eE".IndexOf(s[at]) >= 0) at++;
            string num = s.Substring(start, at - start);
            // Whole numbers come back as long and anything else as double. "125" gives long 125,
            // while "1.5" and "1e3" give double 1.5 and 1000. A whole number beyond long's range
            // falls back to double.
            if (long.TryParse(num, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole)) return whole;
            if (double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)) return real;
            throw new FormatException("bad value at " + start);
        }

        static bool Word(string s, ref int at, string word)
        {
            // CompareOrdinal over word.Length chars returns non-zero when fewer chars remain, so
            // text ending in "tru" is not taken as true.
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        static void Expect(string s, ref int at, char c)
        {
            if (at >= s.Length || s[at] != c) throw new FormatException("'" + c + "' expected at " + at);
            at++;
        }

        /// <summary>
        /// Called with the index on the opening quote, which is skipped first; returns with the
        /// index just past the closing quote.
        /// </summary>
        static string ReadString(string s, ref int at)
        {
            var sb = new StringBuilder();
            at++;
            while (at < s.Length)
            {
                char c = s[at++];
                if (c == '"') return sb.ToString();
                // Raw chars, including control chars and non-ASCII, are kept as they are; only a
                // backslash starts an escape.
                if (c != '\\') { sb.Append(c); continue; }
                if (at >= s.Length) break;
                char e = s[at++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (at + 4 > s.Length) throw new FormatException("bad escape");
                        // Exactly four hex digits make one UTF-16 unit, so a surrogate pair needs
                        // two escapes. Non-hex digits make int.Parse throw FormatException.
                        sb.Append((char)int.Parse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    // Any other escaped char stands for itself, which covers \", \\ and \/.
                    default: sb.Append(e); break;
                }
            }
            // Reached when the text ends before a closing quote or right after a backslash.
            throw new FormatException("string not closed");
        }

        /// <summary>A parsed value as the given type.</summary>
        static object To(object value, Type type)
        {
            // Nullable<T> is unwrapped so a non-null value is converted to T itself; the boxed T
            // is accepted where T? is wanted.
            var inner = Nullable.GetUnderlyingType(type);
            // A JSON null becomes the default of a plain value type, such as 0 or false, and null
            // for classes, strings and nullable types.
            if (value == null) return type.IsValueType && inner == null ? Activator.CreateInstance(type) : null;
            if (inner != null) type = inner;
            // An object target gets the parsed tree unchanged, which is how a Dictionary<string,
            // object> member keeps nested dictionaries and lists.
            if (type == typeof(object)) return value;
            // Any scalar is accepted as text, so the number 5 gives "5".
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return value is string name ? Enum.Parse(type, name, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            // RoundtripKind restores the Kind carried by Write's "o" form, so a local time stays
            // local and a Z ending stays UTC.
            if (type == typeof(DateTime))
                return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // Numbers widen or narrow through Convert, for example long 125 to int 125, or long 2
            // to double 2.0. A value out of range throws OverflowException.
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            if (value is Dictionary<string, object> map)
            {
                // Generic dictionaries are filled through the non-generic IDictionary indexer.
                // Each key string and each value is converted to the first and second type
                // argument, so "5" becomes the int key 5.
                if (typeof(IDictionary).IsAssignableFrom(type) && type.IsGenericType)
                {
                    var args = type.GetGenericArguments();
                    var dict = (IDictionary)Activator.CreateInstance(type);
                    foreach (var kv in map) dict[To(kv.Key, args[0])] = To(kv.Value, args[1]);
                    return dict;
                }
                // The true argument allows a non-public parameterless constructor. Whatever the
                // constructor and initializers set stays in place for members the text does not
                // name.
                var obj = Activator.CreateInstance(type, true);
                foreach (var kv in map)
                {
                    // Names match members exactly, case included. Unknown names are skipped, a
                    // property wins over a field of the same name, and a property with only a
                    // setter is still set.
                    var p = type.GetProperty(kv.Key, Members);
                    if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0) { p.SetValue(obj, To(kv.Value, p.PropertyType), null); continue; }
                    var fi = type.GetField(kv.Key, Members);
                    if (fi != null && !fi.IsInitOnly) fi.SetValue(obj, To(kv.Value, fi.FieldType));
                }
                return obj;
            }
            if (value is List<object> items)
            {
                // Arrays are sized to the item count and filled by index, with each item converted
                // to the element type.
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(type.GetElementType(), items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(To(items[i], type.GetElementType()), i);
                    return array;
                }
                // The item type is the first generic argument, so List<string> gets strings; a
                // non-generic list type gets the parsed items as they are.
                var itemType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
                // An interface target such as IList<T> or IEnumerable<T> is given a List<T>. A
                // concrete type needs a public parameterless constructor and must implement IList.
                var listType = type.IsInterface ? typeof(List<>).MakeGenericType(itemType) : type;
                var list = (IList)Activator.CreateInstance(listType);
                foreach (var item in items) list.Add(To(item, itemType));
                return list;
            }
            // Any other pairing, such as an array where an object is wanted, ends here.
            throw new FormatException("cannot read " + value.GetType().Name + " as " + type.Name);
        }
    }
}
