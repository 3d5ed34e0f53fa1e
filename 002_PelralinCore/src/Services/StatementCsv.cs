using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Reads a bank-statement CSV/TSV file. Bank exports come in many shapes: a comma or a
    /// semicolon or a tab as separator, UTF-8 with or without BOM, dates in several formats, the
    /// amount in one column or split between Debit/Credit, amounts with thousand separators. This
    /// class hides that: you give it the file, it gives back clean lines.
    /// </summary>
    public static class StatementCsv
    {
        // ---- column headers ------------------------------------------------------------------
        static readonly string[] DateNames = { "date", "transaction date", "value date", "posting date",
                                               "التاريخ", "تاريخ", "تاريخ العملية", "تاريخ القيد", "تاريخ الحركة" };
        static readonly string[] DescNames = { "description", "details", "narrative", "particulars",
                                               "البيان", "الوصف", "التفاصيل", "الشرح" };
        static readonly string[] RefNames  = { "reference", "ref", "ref.", "reference no", "المرجع", "رقم المرجع", "الرقم المرجعي" };
        static readonly string[] AmountNames = { "amount", "المبلغ", "القيمة" };
        static readonly string[] DebitNames  = { "debit", "withdrawal", "withdrawals", "مدين", "سحب", "السحب", "المسحوبات", "خصم" };
        static readonly string[] CreditNames = { "credit", "deposit", "deposits", "دائن", "إيداع", "ايداع", "الإيداع", "الإيداعات", "إضافة" };

        /// <summary>UTF-8 with BOM, UTF-16 LE with BOM, strict UTF-8 without BOM, and failing
        /// that Windows-1256 (Arabic Windows).</summary>
        public static string ReadText(string path)
        {
            // The whole file is read as bytes so the BOM can be checked before any decoding;
            // File.ReadAllText would guess the encoding itself.
            byte[] b = File.ReadAllBytes(path);
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
                return Encoding.UTF8.GetString(b, 3, b.Length - 3);
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
                return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            // Strict UTF-8 throws on invalid byte sequences instead of inserting replacement
            // characters, so a non-UTF-8 file reaches the Windows-1256 branch.
            try { return new UTF8Encoding(false, true).GetString(b); }
            catch (DecoderFallbackException)
            {
                // Windows-1256 maps every byte, so this last fallback does not throw for encoding
                // reasons.
                return Encoding.GetEncoding(1256).GetString(b);
            }
        }

        public sealed class ParsedLine
        {
            public int      RowNo;
            public DateTime Date;
            public string   Description;
            public string   Reference;
            /// <summary>
            /// The sign carries the direction, so a single field holds both the Amount layout and
            /// the Debit/Credit layout.
            /// </summary>
            public decimal  Amount;   // + in, – out
        }

        /// <summary>Clean lines of a statement text. The header is the first line that names a date column
        /// and an amount (or debit and credit) column, under a tab, semicolon or comma separator; blank rows are skipped.</summary>
        public static List<ParsedLine> Parse(string text)
        {
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int h = -1, cDate = -1, cDesc = -1, cRef = -1, cAmt = -1, cDr = -1, cCr = -1;
            char sep = ',';
            for (int i = 0; i < lines.Length && h < 0; i++)
                foreach (char c in new[] { '\t', ';', ',' })
                {
                    List<string> f = Split(lines[i], c).ConvertAll(x => x.Trim().Trim('"').Trim().ToLowerInvariant());
                    cDate = Col(f, DateNames); cAmt = Col(f, AmountNames); cDr = Col(f, DebitNames); cCr = Col(f, CreditNames);
                    if (cDate >= 0 && (cAmt >= 0 || (cDr >= 0 && cCr >= 0)))
                    { h = i; sep = c; cDesc = Col(f, DescNames); cRef = Col(f, RefNames); break; }
                }
            if (h < 0) throw new BusinessException(L.T("err.csvColumns"));
            var r = new List<ParsedLine>();
            for (int i = h + 1; i < lines.Length; i++)
            {
                List<string> f = Split(lines[i], sep);
                if (f.All(x => x.Trim().Trim('"').Trim().Length == 0)) continue;
                string pre = L.T("err.csvRowPrefix", i + 1);
                var p = new ParsedLine { RowNo = i + 1, Description = Field(f, cDesc), Reference = Field(f, cRef) };
                if (!TryDate(Field(f, cDate), out p.Date)) throw new BusinessException(pre + L.T("err.csvDate", Field(f, cDate)));
                if (cAmt >= 0)
                {
                    if (!TryAmount(Field(f, cAmt), out p.Amount)) throw new BusinessException(pre + L.T("err.csvAmount", Field(f, cAmt)));
                }
                else
                {
                    // Credit is money in, debit money out; an empty cell is zero.
                    decimal dr = 0, cr = 0;
                    if (Field(f, cDr).Length > 0 && !TryAmount(Field(f, cDr), out dr)) throw new BusinessException(pre + L.T("err.csvAmount", Field(f, cDr)));
                    if (Field(f, cCr).Length > 0 && !TryAmount(Field(f, cCr), out cr)) throw new BusinessException(pre + L.T("err.csvAmount", Field(f, cCr)));
                    p.Amount = Math.Abs(cr) - Math.Abs(dr);
                }
                r.Add(p);
            }
            return r;
        }

        static int Col(List<string> header, string[] names)
        {
            return header.FindIndex(x => Array.IndexOf(names, x) >= 0);
        }

        static string Field(List<string> f, int col)
        {
            return col >= 0 && col < f.Count ? f[col].Trim().Trim('"').Trim() : "";
        }

        /// <summary>Split a CSV line honouring double quotes ("" is an escaped quote).</summary>
        static List<string> Split(string line, char sep)
        {
            var f = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    // Inside quotes, a doubled quote adds one literal quote and skips the second
                    // one. Outside quotes, a quote only toggles the quoted state and is not kept.
                    if (q && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else q = !q;
                }
                else if (c == sep && !q) { f.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(c);
            }
            // The last field is always added, so a line with no separator gives one field and a
            // trailing separator gives a final empty field.
            f.Add(sb.ToString());
            return f;
        }

        /// <summary>
        /// This maps Arabic-Indic and Persian digits to ASCII, for example "١٢٣" becomes "123".
        /// Null gives an empty string.
        /// </summary>
        static string Digits(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c >= '٠' && c <= '٩') sb.Append((char)('0' + (c - '٠')));   // Arabic-Indic digits
                else if (c >= '۰' && c <= '۹') sb.Append((char)('0' + (c - '۰'))); // Persian
                else if (c == '٫') sb.Append('.');                                  // Arabic decimal separator
                else if (c == '٬') { /* Arabic thousands separator: drop it */ }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Formats we recognize (dd/MM vs MM/dd: bank files always put the day first here).
        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy/MM/dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy",
            "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd HH:mm", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "d/M/yyyy H:mm",
            "d/M/yyyy h:mm:ss tt", "dd-MMM-yyyy", "d-MMM-yyyy", "d MMM yyyy", "dd MMM yyyy", "yyyyMMdd"
        };

        public static bool TryDate(string s, out DateTime d)
        {
            // Digits are converted before parsing, because TryParseExact with the invariant
            // culture accepts only ASCII digits.
            s = Digits(s).Trim().Trim('"');
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture,
                                       DateTimeStyles.AllowWhiteSpaces, out d))
            { d = d.Date; return d.Year >= 2000 && d.Year <= 2100; }
            return false;
        }

        public static bool TryAmount(string s, out decimal v)
        {
            v = 0;
            // Currency words and every space are stripped. Unicode minus becomes '-', so "1 234−"
            // parses as -1234.
            s = Digits(s).Trim().Trim('"').Replace('−', '-').Replace("SAR", "").Replace("ر.س", "")
                .Replace("ريال", "").Replace("\u00A0", "").Replace(" ", "").Replace("﷼", "");
            if (s.Length == 0) return false;
            bool neg = false;
            // Accounting brackets mean negative, for example "(50.00)" gives -50.00.
            if (s.StartsWith("(") && s.EndsWith(")")) { neg = true; s = s.Substring(1, s.Length - 2); }
            if (s.EndsWith("-")) { neg = true; s = s.Substring(0, s.Length - 1); }
            // A CR suffix keeps the sign and DR flips it, so "(10)DR" comes out positive.
            if (s.EndsWith("CR", StringComparison.OrdinalIgnoreCase)) s = s.Substring(0, s.Length - 2);
            else if (s.EndsWith("DR", StringComparison.OrdinalIgnoreCase)) { neg = !neg; s = s.Substring(0, s.Length - 2); }

            // "1,234.56" vs "1.234,56": the LAST separator decides which is the decimal point.
            int comma = s.IndexOf(',');
            // When both separators appear, the later one is the decimal point: "1.234,56" and
            // "1,234.56" both give 1234.56.
            int dot   = s.IndexOf('.');
            if (comma >= 0 && dot >= 0)
                s = (s.LastIndexOf(',') > s.LastIndexOf('.')) ? s.Replace(".", "").Replace(',', '.')
                                                              : s.Replace(",", "");
            else if (comma >= 0)
            {
                int from = s.LastIndexOf(',');
                // With only a comma, exactly three digits after the last one mean thousands
                // ("1,234" gives 1234). Any other count means decimals ("12,5" gives 12.5).
                if ((s.Length - from - 1) == 3) s = s.Replace(",", "");   // thousands, not decimals
                else s = s.Replace(',', '.');
            }

            decimal x;
            // No thousands or currency style is allowed, so any character left over makes the
            // parse fail.
            if (!decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                                  CultureInfo.InvariantCulture, out x))
                return false;
            // More than two decimals: reject rather than silently round.
            if (Money.R2(x) != x) return false;
            // The sign is applied after validation. Both a leading '-' and the suffix or bracket
            // markers can affect the result.
            v = neg ? -x : x;
            return true;
        }
    }
}
