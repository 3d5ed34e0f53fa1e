using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Read-only sorting & filtering of an ALREADY-BUILT result. The builder's headers, numbers and
    /// totals are carried as they are; a view only selects, orders and re-sums them.
    /// </summary>
    public static class ReportView
    {
        /// <summary>Display text for a cell, formatted exactly as the grid shows it.</summary>
        public static string Text(object v, ColKind k)
        {
            // A missing value shows as an empty cell, so it matches any search only through an
            // empty filter text.
            if (v == null) return "";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A decimal is rendered twice, grouped and plain, so that a search for "1,234.50" or
            // "1234.50" finds the same cell.
            if (v is decimal)
            {
                decimal d = (decimal)v;
                return (k == ColKind.Qty ? d.ToString("#,##0.####", CultureInfo.InvariantCulture) : Money.F(d))
                       + " " + d.ToString(k == ColKind.Qty ? "0.####" : "0.00", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>Case-insensitive "contains" over ONE column, or — column = -1 — over any column.</summary>
        static bool Match(ReportResult r, object[] row, int column, string text)
        {
            // A column index past the row's end counts as no match rather than throwing.
            if (column >= 0)
                return column < row.Length && Text(row[column], r.Columns[column].Kind).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
            // Only cells that have a matching column definition are searched, so extra row cells
            // are ignored.
            for (int i = 0; i < row.Length && i < r.Columns.Count; i++)
                if (Text(row[i], r.Columns[i].Kind).IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            return false;
        }

        static int Compare(object x, object y)
        {
            // Nulls and empty strings sort before every value in ascending order and tie with each
            // other.
            bool xn = x == null || (x is string && (string)x == ""), yn = y == null || (y is string && (string)y == "");
            if (xn) return yn ? 0 : -1;
            if (yn) return 1;
            if (x is decimal && y is decimal) { decimal a = (decimal)x; return a.CompareTo((decimal)y); }
            // An int and a decimal are compared as numbers, so 2 sorts before 10.5 rather than in
            // text order.
            if ((x is int || x is decimal) && (y is int || y is decimal))
                return Convert.ToDecimal(x).CompareTo(Convert.ToDecimal(y));
            if (x is DateTime && y is DateTime) return ((DateTime)x).CompareTo((DateTime)y);
            // Mixed or other types fall back to a culture-aware, case-insensitive text comparison.
            return string.Compare(Convert.ToString(x), Convert.ToString(y), StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>Indices of the builder's rows that survive the filter, in the view's order.</summary>
        public static List<int> Rows(ReportResult r, ReportViewState v)
        {
            var idx = Enumerable.Range(0, r.Rows.Count).ToList();
            if (v != null)
            {
                // Filtering runs before sorting, so only the surviving rows are ordered.
                if (v.Filtered)
                {
                    string t = v.FilterText.Trim();
                    idx = idx.Where(i => Match(r, r.Rows[i], v.FilterColumn, t)).ToList();
                }
                if (v.SortColumn >= 0 && v.SortColumn < r.Columns.Count)
                {
                    int c = v.SortColumn;
                    // Each row carries its position before the sort, because List.Sort is not
                    // stable.
                    var ordered = idx.Select((i, pos) => new { i, pos }).ToList();
                    ordered.Sort((p, q) =>
                    {
                        int k = Compare(c < r.Rows[p.i].Length ? r.Rows[p.i][c] : null,
                                        c < r.Rows[q.i].Length ? r.Rows[q.i][c] : null);
                        // Descending only negates the key comparison, so tied rows still keep
                        // their original order.
                        if (v.SortDescending) k = -k;
                        // An out-of-range sort column leaves the rows in the builder's order.
                        return k != 0 ? k : p.pos.CompareTo(q.pos);     // ties keep the original order (stable)
                    });
                    idx = ordered.Select(p => p.i).ToList();
                }
            }
            return idx;
        }

        /// <summary>Is this column an AMOUNT to be summed? Honours Additive; otherwise infers it from
        /// the builder's own total (a money/qty total that equals the column's own sum).</summary>
        public static bool IsAdditive(ReportResult r, int column)
        {
            ReportColumn col = r.Columns[column];
            // An explicit Additive setting always wins over the inference below.
            if (col.Additive.HasValue) return col.Additive.Value;
            if (r.Totals == null || column >= r.Totals.Length || !(r.Totals[column] is decimal)
                || (col.Kind != ColKind.Money && col.Kind != ColKind.Qty)) return false;
            // For example, rows of 10 and 5 with a builder total of 15 count as additive, but a
            // total of 7.5 (an average) does not. Rows in NoTotalRows are left out, as the builder
            // left them out.
            decimal sum = 0m;
            for (int i = 0; i < r.Rows.Count; i++)
                if (!r.NoTotalRows.Contains(i) && column < r.Rows[i].Length && r.Rows[i][column] is decimal)
                    sum += (decimal)r.Rows[i][column];
            return sum == (decimal)r.Totals[column];
        }

        /// <summary>The footer total for a set of rows — a re-sum over the given rows (a ratio/text
        /// column, or one whose sum disagrees with the builder's, is cleared rather than left wrong).</summary>
        public static object[] Totals(ReportResult r, IList<int> rows)
        {
            if (r.Totals == null) return null;
            object[] t = new object[r.Totals.Length];
            for (int c = 0; c < t.Length && c < r.Columns.Count; c++)
            {
                // A non-decimal total such as a label is carried only when it is a string;
                // anything else becomes blank.
                if (!(r.Totals[c] is decimal) && r.Columns[c].Additive != true)
                { t[c] = r.Totals[c] is string ? r.Totals[c] : null; continue; }
                if (!IsAdditive(r, c)) { t[c] = null; continue; }
                decimal s = 0m;
                // Only the rows passed in are summed, so the footer matches the filtered view.
                foreach (int i in rows)
                    if (!r.NoTotalRows.Contains(i) && c < r.Rows[i].Length && r.Rows[i][c] is decimal) s += (decimal)r.Rows[i][c];
                t[c] = s;
            }
            return t;
        }

        /// <summary>Incremental find: the next position (within <paramref name="rows"/>) whose cell in
        /// <paramref name="column"/> (-1 = any column) matches, after <paramref name="after"/>; wraps.</summary>
        public static int Find(ReportResult r, IList<int> rows, int column, string text, int after)
        {
            text = (text ?? "").Trim();
            if (text == "" || rows.Count == 0) return -1;
            for (int s = 1; s <= rows.Count; s++)
            {
                // The double modulo also wraps a negative start. With 5 rows, after = -1 starts at
                // position 0, and after = 4 wraps to position 0.
                int pos = ((after + s) % rows.Count + rows.Count) % rows.Count;
                if (Match(r, r.Rows[rows[pos]], column, text)) return pos;
            }
            return -1;
        }

        /// <summary>Chosen columns' positions, in the USER's order. Empty/unknown → the report's own
        /// DefaultHidden verdict.</summary>
        public static List<int> VisibleColumns(ReportResult r, List<string> chosen)
        {
            if (chosen != null)
            {
                var v = new List<int>();
                // Unknown keys and repeated keys are dropped, and the user's order is kept.
                foreach (string k in chosen) { int i = r.ColIndex(k); if (i >= 0 && !v.Contains(i)) v.Add(i); }
                // A list where no key is known falls back to the defaults rather than showing no
                // columns.
                if (v.Count > 0) return v;
            }
            return Enumerable.Range(0, r.Columns.Count).Where(i => !r.Columns[i].DefaultHidden).ToList();
        }

        /// <summary>
        /// The whole pipeline: a NEW result = <paramref name="r"/> minus hidden columns and
        /// filtered-out rows, with totals and the "shown — of — rows" footer fixed up. The builder's
        /// numbers are only summed and carried, never recomputed or edited.
        /// </summary>
        public static ReportResult Apply(ReportResult r, ReportViewState v)
        {
            v = v ?? new ReportViewState();
            var cols = VisibleColumns(r, v.Columns);
            var rows = Rows(r, v);
            var n = new ReportResult { Title = r.Title, Subtitle = r.Subtitle, Landscape = r.Landscape,
                AccountId = r.AccountId, PeriodTo = r.PeriodTo };
            foreach (int c in cols)
            {
                ReportColumn col = r.Columns[c];
                n.Columns.Add(new ReportColumn(col.Header, col.Kind, col.Weight) { Key = col.Key, Additive = col.Additive });
            }
            Func<object[], object[]> keep = row => row == null ? null
                : cols.Select(c => c < row.Length ? row[c] : null).ToArray();
            foreach (int i in rows)
            {
                // NoTotalRows are re-indexed to the rows' new positions in the result.
                if (r.NoTotalRows.Contains(i)) n.NoTotalRows.Add(n.Rows.Count);
                n.Add(i < r.Links.Count ? r.Links[i] : RowLink.None, keep(r.Rows[i]));
            }
            // An unfiltered view keeps the builder's totals unchanged. Only a filtered view
            // re-sums them.
            object[] src = v.Filtered ? Totals(r, rows) : r.Totals;
            n.Totals = keep(src);
            // The builder's totals label may sit in a hidden column — put it in the first free
            // non-amount column that is shown.
            if (n.Totals != null && cols.Count > 0 && r.Totals != null
                && !n.Totals.Any(x => x is string))
            {
                // Only the builder's first string total is used as the label.
                string lbl = r.Totals.OfType<string>().FirstOrDefault();
                if (lbl != null)
                    for (int i = 0; i < n.Totals.Length; i++)
                        if (n.Totals[i] == null && n.Columns[i].Kind != ColKind.Money && n.Columns[i].Kind != ColKind.Qty)
                        { n.Totals[i] = lbl; break; }
            }
            n.FooterLines.AddRange(r.FooterLines);
            // Figures describe every row, so they are dropped once a filter hides some of them.
            if (!v.Filtered) foreach (var kv in r.Figures) n.Figures[kv.Key] = kv.Value;
            if (v.Filtered)
                n.FooterLines.Insert(0, L.T("rpt.vFiltered") + ": «" + v.FilterText.Trim() + "» — "
                    + L.T("rpt.vRows", rows.Count, r.Rows.Count));
            return n;
        }
    }

    /// <summary>
    /// A user's own view of a report — row height, font, gridlines and the visible columns —
    /// remembered per (user, report) as a company setting.
    /// </summary>
    public sealed class ReportViewPrefs
    {
        public const int MinRowHeight = 18, MaxRowHeight = 60;
        public const float MinFont = 9f, MaxFont = 16f;

        static string Key(int userId, string reportId)
        {
            var sb = new System.Text.StringBuilder();
            // Every character that is not a letter or digit becomes '_', so the report id cannot
            // break the setting key's dot-separated form.
            foreach (char c in reportId ?? "") sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            return "rv." + userId.ToString(CultureInfo.InvariantCulture) + "." + sb;
        }

        public static ReportViewPrefs Load(Db db, int userId, string reportId)
        {
            var p = new ReportViewPrefs();
            string raw = CompanyService.GetSetting(db, Key(userId, reportId), "");
            foreach (string part in (raw ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                // Parts with no '=' or an empty key are skipped, so a damaged or empty setting
                // gives the defaults.
                if (eq <= 0) continue;
                string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                int n;
                if (k == "rh" && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    p.RowHeight = n == 0 ? 0 : Math.Max(MinRowHeight, Math.Min(MaxRowHeight, n));
                else if (k == "gl") p.GridLines = v != "0";
                else if (k == "fn") p.FontName = Fonts.Contains(v) ? v : "";
                else if (k == "fs" && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                    p.FontSize = f == 0f ? 0f : Math.Max(MinFont, Math.Min(MaxFont, f));
                else if (k == "cols" && v != "")
                    p.Columns = new List<string>(v.Split(',').Where(x => x != ""));
            }
            return p;
        }

        public void Save(Session s, string reportId)
        {
            // Separator characters are stripped from column keys so that Load can split them back
            // apart.
            Func<string, string> safe = x => new string((x ?? "").Where(ch => ch != ';' && ch != '=' && ch != ',').ToArray());
            // The same clamps as Load are applied here, so stored values always reload unchanged.
            int rh = RowHeight == 0 ? 0 : Math.Max(MinRowHeight, Math.Min(MaxRowHeight, RowHeight));
            float fs = FontSize == 0f ? 0f : Math.Max(MinFont, Math.Min(MaxFont, FontSize));
            string raw = "v=1;rh=" + rh.ToString(CultureInfo.InvariantCulture)
                + ";gl=" + (GridLines ? "1" : "0")
                + ";fn=" + (Fonts.Contains(FontName) ? FontName : "")
                + ";fs=" + fs.ToString(CultureInfo.InvariantCulture)
                + ";cols=" + (Columns == null ? "" : string.Join(",", Columns.Select(safe).Where(x => x != "")));
            CompanyService.SetSetting(s.Db, Key(s.User.Id, reportId), raw);
        }

        /// <summary>0 = the report's computed height.</summary>
        public int RowHeight;
        public string FontName = "";
        public float FontSize;
        public bool GridLines = true;
        /// <summary>Null = the report's own defaults (user order handled in ReportView.VisibleColumns).</summary>
        public List<string> Columns;
        /// <summary>Fonts that may be chosen.</summary>
        public static readonly string[] Fonts = { "Tahoma", "Segoe UI", "Arial", "Times New Roman" };
    }
}
