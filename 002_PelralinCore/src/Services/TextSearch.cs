using System;
using System.Text;

namespace Pelralin.Core.Services
{
    // Matching of typed Arabic text against stored text.
    public static class TextSearch
    {
        // Canonical form for search: strips marks and folds Arabic-Indic and Extended Arabic-Indic
        // digits to Western digits.
        public static string Normalize(string s)
        {
            // Null and empty both give an empty string, so callers can split the result without a
            // check.
            if (string.IsNullOrEmpty(s)) return "";
            char[] c = ItemService.StripMarks(s).ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                char ch = c[i];
                // Digit folding lets a number typed in Arabic-Indic digits match codes and phone
                // numbers stored in Western digits.
                if (ch >= '\u0660' && ch <= '\u0669') c[i] = (char)('0' + (ch - '\u0660'));      // ٠-٩
                else if (ch >= '\u06F0' && ch <= '\u06F9') c[i] = (char)('0' + (ch - '\u06F0')); // ۰-۹
            }
            return new string(c).Trim();
        }

        // Turns a word into a LIKE pattern: wildcard characters are escaped, and each alef, yaa and
        // ha/ta marbuta variant matches all of its forms.
        public static string LikePattern(string w)
        {
            // Room for about three output characters per input character, since escapes take
            // three.
            var sb = new StringBuilder(w.Length * 3);
            foreach (char ch in w)
            {
                switch (ch)
                {
                    // These are the LIKE special characters; square brackets make each one
                    // literal.
                    case '#': case '[': case '%': case '_':
                        sb.Append('[').Append(ch).Append(']');
                        break;
                    // Any alef form matches all four, so a name typed with or without hamza still
                    // matches.
                    case '\u0627': case '\u0623': case '\u0625': case '\u0622': sb.Append("[اأإآ]"); break;
                    case '\u064A': case '\u0649': sb.Append("[يى]"); break;
                    case '\u0629': case '\u0647': sb.Append("[هة]"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }
    }
}
