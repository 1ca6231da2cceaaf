/*
 * Converts between .NET values and JSON text under fixed size, node and depth limits. Encode walks
 * a value tree through Append and Quoted, writes decimals as quoted strings and only the listed
 * integer types as bare numbers, then checks the UTF-8 size of the result. Decode first runs
 * JsonCheck, a strict pass that requires a top-level object, unique keys per object and
 * integer-only numbers. It then hands the same text to MiniJson.Parse and rebuilds the result
 * through Integers, so integral decimals become long. The Obj, Arr and Text helpers read that tree
 * and substitute empty values for missing or mistyped entries, while Number throws instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor
{
    internal static class VerifiedClaimsJson
    {
        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        internal const int MaximumBytes = 33554464;
        internal const int MaximumNodes = 16777232;
        /// <summary>
        /// Returns the map itself when value is one; otherwise it returns a new empty ordinal map
        /// that is attached to no parent, so entries added to it are not seen elsewhere.
        /// </summary>
        internal static Dictionary<string, object> Obj(object value) { var jsonMap = value as Dictionary<string, object>; return jsonMap ?? new Dictionary<string, object>(StringComparer.Ordinal); }
        internal static Dictionary<string, object> Obj(Dictionary<string, object> value, string key) { object child; return Obj(value != null && value.TryGetValue(key, out child) ? child : null); }
        /// <summary>
        /// Same pattern as Obj: a non-list value yields a new, detached empty list.
        /// </summary>
        internal static List<object> Arr(object value) { var jsonList = value as List<object>; return jsonList ?? new List<object>(); }
        internal static List<object> Arr(Dictionary<string, object> value, string key) { object child; return Arr(value != null && value.TryGetValue(key, out child) ? child : null); }
        /// <summary>
        /// Null becomes an empty string; other values use invariant formatting, so a long 5 reads
        /// as "5" whatever the current culture.
        /// </summary>
        internal static string Text(object value) { return value == null ? "" : Convert.ToString(value, IC); }
        internal static string Text(Dictionary<string, object> value, string key) { object child; return value == null || !value.TryGetValue(key, out child) ? "" : Text(child); }
        // Number(text) accepts a fixed digit range instead of catching OverflowException or exponential input.
        internal static decimal Number(string text) { decimal value; if (text == null || text.Length > 19 || !Regex.IsMatch(text, @"^(?:0|[1-9][0-9]{0,11})(?:\.[0-9]{1,6})?$") || !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, IC, out value)) throw new FormatException("Enter a non-negative decimal with up to 12 whole digits and 6 decimal places."); return value; }
        /// <summary>
        /// Only a string entry is accepted, so a JSON number that Decode has turned into long fails
        /// here. Decimals must therefore travel as strings, which is how Append writes them.
        /// </summary>
        internal static decimal Number(Dictionary<string, object> value, string key) { object child; if (value == null || !value.TryGetValue(key, out child) || !(child is string)) throw new FormatException("A decimal string is required."); return Number((string)child); }
        // Encode(value) rejects node, length, depth and byte excess before JSON output.
        internal static string Encode(object value) { var output = new StringBuilder(); var nodes = 0; Append(output, value, 0, ref nodes); var text = output.ToString(); if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Verified replacement data exceeds its configured JSON limit."); return text; }
        private static void Quoted(StringBuilder builder, string text) { builder.Append('"'); foreach (char character in text) { if (character == '"' || character == '\\') builder.Append('\\').Append(character); else if (character < 0x20 || char.IsSurrogate(character)) builder.Append("\\u").Append(((int)character).ToString("x4", IC)); else builder.Append(character); } builder.Append('"'); }
        private static void Append(StringBuilder builder, object value, int depth, ref int nodes)
        {
            // Every value, container or leaf, counts as one node, and depth starts at 0, so
            // nesting deeper than 32 levels throws. The builder check counts characters and stops
            // early, ahead of the final UTF-8 byte check in Encode.
            if (depth > 32 || ++nodes > MaximumNodes || builder.Length > MaximumBytes) throw new InvalidDataException("Verified replacement data is too large or deeply nested.");
            if (value == null) { builder.Append("null"); return; }
            // Strings must be tested before the IEnumerable branch, since a string is itself
            // enumerable.
            if (value is string) { Quoted(builder, (string)value); return; }
            // Decimals are quoted so that Number can read them back after Decode instead of
            // finding a long.
            if (value is decimal) { Quoted(builder, ((decimal)value).ToString(IC)); return; }
            if (value is bool) { builder.Append((bool)value ? "true" : "false"); return; }
            // Numeric types not listed here, such as ulong, double or float, reach the final
            // throw.
            if (value is byte || value is short || value is int || value is long || value is ushort || value is uint) { builder.Append(Convert.ToString(value, IC)); return; }
            var dictionary = value as System.Collections.Generic.IDictionary<string, object>;
            // Only IDictionary<string, object> is written as an object. Other dictionary types
            // fall to the IEnumerable branch as an array of pairs, and any pair there throws.
            if (dictionary != null) { builder.Append('{'); var separator = false; foreach (var pair in dictionary) { if (separator) builder.Append(','); separator = true; Quoted(builder, pair.Key); builder.Append(':'); Append(builder, pair.Value, depth + 1, ref nodes); } builder.Append('}'); return; }
            var enumerable = value as System.Collections.IEnumerable;
            // A byte[] is kept out of the array branch and throws.
            if (enumerable != null && !(value is byte[]))
            {
                builder.Append('['); var first = false; foreach (var item in enumerable) { if (first) builder.Append(','); first = true; Append(builder, item, depth + 1, ref nodes); } builder.Append(']');
                return;
            }
            throw new FormatException("Verified replacement accepts decimal strings, integer revisions and JSON values only.");
        }
        // Decode(text) checks JSON syntax and duplicate keys, then recursively decodes MiniJson integer values to long.
        internal static Dictionary<string, object> Decode(string text) { if (text == null || text.Length > MaximumBytes || Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Verified replacement data exceeds its 2 MB limit."); try { new JsonCheck(text).Read(); var parsed = MiniJson.Parse(text) as Dictionary<string, object>; if (parsed == null) throw new FormatException(); return Obj(Integers(parsed)); } catch (FormatException) { throw new FormatException("Verified replacement returned invalid JSON data."); } }
        // Integers(value) decodes decimals to long only for integral values, exactly and recursively.
        private static object Integers(object value)
        {
            // Fractional values and values outside the long range throw. Through Decode, JsonCheck
            // has already rejected fractions, exponents and out-of-range integers.
            if (value is decimal) { var number = (decimal)value; if (decimal.Truncate(number) != number || number < long.MinValue || number > long.MaxValue) throw new FormatException(); return (long)number; }
            var map = value as Dictionary<string, object>;
            // Maps and lists are rebuilt rather than changed in place; other values are returned
            // as they are.
            if (map != null) { var mapped = new Dictionary<string, object>(StringComparer.Ordinal); foreach (var pair in map) mapped[pair.Key] = Integers(pair.Value); return mapped; }
            var list = value as List<object>;
            if (list != null) { var mapped = new List<object>(); foreach (var item in list) mapped.Add(Integers(item)); return mapped; }
            return value;
        }
        // JsonCheck(text) is a strict duplicate-key syntax checker run on JSON text before it is parsed.
        private sealed class JsonCheck
        {
            /// <summary>
            /// The cursor at is shared by all the reading methods, and nodes counts values across
            /// the whole text under the same limit as Encode.
            /// </summary>
            private readonly string text; private int at; private int nodes;
            internal JsonCheck(string value) { text = value; }
            private void Space() { while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++; }
            private bool Take(char c) { Space(); if (at < text.Length && text[at] == c) { at++; return true; } return false; }
            private void Need(char c) { if (!Take(c)) throw new FormatException(); }
            /// <summary>
            /// The top level must be an object, and anything other than whitespace after it throws.
            /// </summary>
            internal void Read() { Space(); if (at == text.Length || text[at] != '{') throw new FormatException(); Value(0); Space(); if (at != text.Length) throw new FormatException(); }
            // One pass validates JSON escapes before reusing MiniJson only for a known one-token string.
            private string Str() {
                // The start index points at the opening quote, so the substring handed to MiniJson
                // is the whole quoted token.
                Space(); var start = at; Need('"'); var escape = false;
                while (at < text.Length) { var c = text[at++]; if (c < 0x20) throw new FormatException(); if (escape) { if (c == 'u') { if (at + 4 > text.Length) throw new FormatException(); for (var i = 0; i < 4; i++) if (!Uri.IsHexDigit(text[at++])) throw new FormatException(); } else if ("\"\\/bfnrt".IndexOf(c) < 0) throw new FormatException(); escape = false; } else if (c == '\\') escape = true; else if (c == '"') return (string)MiniJson.Parse(text.Substring(start, at - start)); }
                // Reaching the end of the text without a closing quote throws.
                throw new FormatException();
            }
            private void Value(int depth)
            {
                if (depth > 32 || ++nodes > MaximumNodes) throw new FormatException(); Space(); if (at >= text.Length) throw new FormatException();
                var c = text[at];
                // The key set is per object, so a key may repeat in different objects. A comma
                // followed by } fails in Str, which rejects trailing commas.
                if (c == '{') { at++; var keys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal); if (Take('}')) return; do { var key = Str(); if (!keys.Add(key)) throw new FormatException(); Need(':'); Value(depth + 1); } while (Take(',')); Need('}'); return; }
                // A trailing comma before ] fails because Value finds no valid token at ].
                if (c == '[') { at++; if (Take(']')) return; do Value(depth + 1); while (Take(',')); Need(']'); return; }
                if (c == '"') { Str(); return; }
                string[] words = { "true", "false", "null" };
                // Literals match by exact prefix. A following letter, as in "truex", fails at the
                // caller's next delimiter check.
                foreach (var word in words) if (at + word.Length <= text.Length && string.CompareOrdinal(text, at, word, 0, word.Length) == 0) { at += word.Length; return; }
                // Only an optional minus and integer digits are read, and a leading 0 stands
                // alone. In "012" the 1 is left for the caller and fails, and "1.5" and "1e3" fail
                // the same way. long.TryParse rejects integers outside the long range, such as
                // 9223372036854775808.
                var start = at; if (c == '-') at++; if (at >= text.Length || text[at] < '0' || text[at] > '9') throw new FormatException(); if (text[at] == '0') at++; else while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++; long unused; if (!long.TryParse(text.Substring(start, at - start), NumberStyles.AllowLeadingSign, VerifiedClaimsJson.IC, out unused)) throw new FormatException();
            }
        }
    }
}
