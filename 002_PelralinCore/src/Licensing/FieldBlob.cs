using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Pelralin.Core.Licensing
{
    /// <summary>Minimal key=value document.
    /// Keys must not contain '=' or newlines; values are single-line.</summary>
    public sealed class Fields
    {
        /// <summary>
        /// Order and duplicate keys are kept. Get returns the first match.
        /// </summary>
        readonly List<KeyValuePair<string, string>> _l = new List<KeyValuePair<string, string>>();

        public Fields Add(string k, string v)
        {
            if (k.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0) throw new ArgumentException("key");
            // Line breaks in values become spaces so Bytes always emits one line per field.
            _l.Add(new KeyValuePair<string, string>(k, (v ?? "").Replace("\r", " ").Replace("\n", " ")));
            return this;
        }

        public string Get(string k)
        {
            foreach (var kv in _l) if (kv.Key == k) return kv.Value;
            return null;
        }

        public IEnumerable<KeyValuePair<string, string>> All { get { return _l; } }

        public byte[] Bytes()
        {
            var sb = new StringBuilder();
            foreach (var kv in _l) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        public static Fields Parse(byte[] b)
        {
            var f = new Fields();
            // Only the first '=' splits a line, so values may contain '='. Keys are not
            // revalidated here. Input with CRLF line endings keeps the '\r' at the end of each
            // value.
            foreach (var line in Encoding.UTF8.GetString(b).Split('\n'))
            {
                if (line.Length == 0) continue;
                int i = line.IndexOf('=');
                // A non-empty line with no key throws instead of being skipped.
                if (i <= 0) throw new FormatException("bad field");
                f._l.Add(new KeyValuePair<string, string>(line.Substring(0, i), line.Substring(i + 1)));
            }
            return f;
        }
    }

    /// <summary>Normalizes company names and registration numbers so the same company typed with different
    /// spelling variants or spacing maps to one key.</summary>
    public static class CompanyIdentity
    {
        /// <summary>Arabic names normalized: unify alef/ya/ta-marbuta variants, drop tatweel and diacritics, collapse spaces,
        /// uppercase the rest.</summary>
        public static string NormName(string s)
        {
            var sb = new StringBuilder();
            foreach (char c0 in (s ?? "").Trim())
            {
                char c = c0;
                if (c == 'أ' || c == 'إ' || c == 'آ') c = 'ا';
                else if (c == 'ة') c = 'ه';
                else if (c == 'ى') c = 'ي';
                // Runs of whitespace collapse to one space. For example, "شركة  الأمل" normalizes
                // to "شركه الامل".
                if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); continue; }
                if (c == 'ـ') continue;                       // tatweel
                if (c >= '\u064B' && c <= '\u0652') continue; // fatha/damma/kasra/fathatan/dammatan/kasratan/sukun...
                sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString().Trim();
        }

        /// <summary>Only the letters and digits of a registration number, uppercased, with Arabic-Indic digits converted.</summary>
        public static string NormId(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? ""))
            {
                // Only U+0660–U+0669 are converted. Other letter or digit characters pass through
                // unchanged apart from uppercasing.
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660'))); // Arabic-Indic digits
                else if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Do the two (name, id) pairs refer to the same company? Match on both, so a pasted number with a
        /// different name, or a copied name with a different number, is NOT treated as the same company.</summary>
        public static bool Same(string nameA, string idA, string nameB, string idB)
        {
            // An empty or symbol-only number never matches, even when both sides are empty.
            return NormId(idA) != "" && NormId(idA) == NormId(idB) && NormName(nameA) == NormName(nameB);
        }
    }
}
