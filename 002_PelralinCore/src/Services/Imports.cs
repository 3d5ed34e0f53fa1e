using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Minimal CSV reading for the import formats. RFC-4180 rules: comma
    /// (or semicolon, chosen from the first line) separated, double quotes opened
    /// with a double quote, "" inside a quoted field is a literal quote. UTF-8
    /// with or without a BOM.</summary>
    public static class Csv
    {
        public static List<string[]> Read(string path)
        {
            var rows = new List<string[]>();
            string text = File.ReadAllText(path, Encoding.UTF8);
            var row = new List<string>();
            var cur = new StringBuilder();
            bool inQ = false;
            // The separator is chosen once from the first line and used for the whole file.
            char sep = DetectSep(text);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (inQ)
                {
                    // Inside quotes, a doubled quote emits one literal quote and skips the second
                    // character. Any other quote closes the field. Newlines inside quotes stay
                    // part of the value.
                    if (ch == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cur.Append('"'); i++; } else inQ = false; }
                    else cur.Append(ch);
                }
                else if (ch == '"') inQ = true;
                else if (ch == sep) { row.Add(cur.ToString()); cur.Clear(); }
                else if (ch == '\n') { row.Add(cur.ToString().TrimEnd('\r')); cur.Clear(); if (row.Count > 1 || row[0] != "") rows.Add(row.ToArray()); row.Clear(); }
                else cur.Append(ch);
            }
            // The last row is kept even without a final newline.
            if (cur.Length > 0 || row.Count > 0) { row.Add(cur.ToString().TrimEnd('\r')); if (row.Count > 1 || row[0] != "") rows.Add(row.ToArray()); }
            return rows;
        }

        /// <summary>Use whichever of , or ; the header line has more of.</summary>
        private static char DetectSep(string text)
        {
            int nl = text.IndexOf('\n');
            string line = nl < 0 ? text : text.Substring(0, nl);
            // Ties, including a line with neither character, fall back to a comma.
            return line.Count(ch => ch == ';') > line.Count(ch => ch == ',') ? ';' : ',';
        }

        public static string Esc(string s)
        {
            s = s ?? "";
            // Only commas trigger quoting here, so output written this way assumes a comma
            // separator.
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }

    /// <summary>A row-level problem found during an import, carrying the line it is on.</summary>
    public sealed class ImportIssue
    {
        public int Row; public string Message; public bool IsError;
    }
}
