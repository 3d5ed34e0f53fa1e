/*
 * Keeps per-report print-frame preferences, picks the frame template for a report, and turns it
 * into a working copy for one print. ReportFramePrefs packs template, orientation and printer into
 * one semicolon-separated company setting for each scope, and Load lays the user's choices over
 * the company's. ReportFrames.Resolve takes those prefs and tries the chosen template first, then
 * a Statement template when the subject is a statement, then the ReportFrame family. Prepare
 * copies that template, sets its orientation through Orient and puts the viewer's font and row
 * height on the lines table. ReportSubject carries the report, decides whether it is a statement
 * and builds the report part of setting keys, and ReportCells formats table cell text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>Per-report print preferences. Stored as company settings keyed
    /// per user or per company, and per report id up to ':'.</summary>
    public sealed class ReportFramePrefs
    {
        /// <summary>
        /// Default (0) means no choice, so the other scope or the assignment lookup decides;
        /// Classic (-1) is kept as a real choice and makes Resolve return null.
        /// </summary>
        public const int Default = 0, Classic = -1;
        public const string Auto = "", Portrait = "P", Landscape = "L";
        public const string ScopeUser = "U", ScopeCompany = "C";

        public int TemplateId;
        public string Orientation = "";
        public string Printer = "";

        public bool IsEmpty { get { return TemplateId == 0 && string.IsNullOrEmpty(Orientation) && string.IsNullOrEmpty(Printer); } }

        private static string Key(string scope, int userId, string reportId)
        {
            // Key example: user scope, user 7, report "aging:12" gives "rframe.u7.aging"; company
            // scope ignores the user and gives "rframe.c.aging".
            return "rframe." + (scope == ScopeCompany ? "c" : "u" + userId.ToString(CultureInfo.InvariantCulture))
                   + "." + ReportSubject.KeyOf(reportId);
        }

        public static ReportFramePrefs LoadScope(Db db, string scope, int userId, string reportId)
        {
            ReportFramePrefs p = new ReportFramePrefs();
            string v = CompanyService.GetSetting(db, Key(scope, userId, reportId), "");
            // A null or empty setting gives no usable pairs, so every field keeps its empty
            // default.
            foreach (string a in (v ?? "").Split(';'))
            {
                int eq = a.IndexOf('=');
                // Skips pairs with no '=' or an empty key; unknown keys such as the "v" version
                // that Save writes are ignored below.
                if (eq <= 0) continue;
                string k = a.Substring(0, eq), val = a.Substring(eq + 1);
                int n;
                // Example: "t=5;o=L;p=Office%20Laser" gives template 5, landscape and printer
                // "Office Laser"; t=-3 becomes Default, while t=-1 stays Classic.
                if (k == "t" && int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    p.TemplateId = n < -1 ? Default : n;
                else if (k == "o") p.Orientation = val == Portrait || val == Landscape ? val : Auto;
                else if (k == "p") { try { p.Printer = Uri.UnescapeDataString(val); } catch (Exception) { p.Printer = ""; } }
            }
            return p;
        }

        // Effective prefs for a report: each set user choice overrides the
        // company's; an unset one falls through.
        public static ReportFramePrefs Load(Db db, int userId, string reportId)
        {
            // Each field is overridden on its own: a user Classic (-1) beats a company template
            // because only 0 counts as unset.
            ReportFramePrefs u = LoadScope(db, ScopeUser, userId, reportId);
            ReportFramePrefs c = LoadScope(db, ScopeCompany, userId, reportId);
            return new ReportFramePrefs
            {
                TemplateId = u.TemplateId != 0 ? u.TemplateId : c.TemplateId,
                Orientation = !string.IsNullOrEmpty(u.Orientation) ? u.Orientation : c.Orientation,
                Printer = !string.IsNullOrEmpty(u.Printer) ? u.Printer : c.Printer,
            };
        }

        public void Save(Session s, string reportId, string scope)
        {
            // Company-wide choices need the "print.default" right; user choices need no check.
            if (scope != ScopeUser && scope != ScopeCompany) throw new ArgumentException("scope");
            if (scope == ScopeCompany) s.Demand("print.default");
            // Only positive ids are checked; 0 and Classic name no stored template.
            if (TemplateId > 0)
            { // must still exist, be unarchived, a frame, and published
                TplInfo it = TemplateStore.Get(s.Db, TemplateId);
                if (it == null || it.IsArchived || !TplFamily.IsFrame(it.Family) || TemplateStore.LatestPublished(s.Db, TemplateId) == null)
                    throw new BusinessException(L.T("err.rfNotFrame"));
            }
            if (Orientation != Auto && Orientation != Portrait && Orientation != Landscape) Orientation = Auto;
            // An empty prefs object writes "", which LoadScope reads back as all defaults. Ids
            // below -1 are written as Classic, e.g. -5 saves "t=-1". The printer is trimmed and
            // escaped so ';' or '=' in its name cannot break the pairs.
            string v = IsEmpty ? "" : "v=1;t=" + Math.Max(Classic, TemplateId).ToString(CultureInfo.InvariantCulture)
                       + ";o=" + Orientation + ";p=" + Uri.EscapeDataString((Printer ?? "").Trim());
            CompanyService.SetSetting(s.Db, Key(scope, s.User.Id, reportId), v);
            // A failed audit write is swallowed, so the saved setting stands either way.
            if (scope == ScopeCompany)
            { try { new AuditService(s.Db).Log(s.User, "reportFrame", "PrintTemplate", Math.Max(0, TemplateId),
                    ReportSubject.KeyOf(reportId) + ": " + (v.Length == 0 ? "default" : v)); } catch (Exception) { } }
        }
    }

    /// <summary>The report frame: template-driven page bands around the number-free
    /// ReportResult body. Never mutates the stored template.</summary>
    public static class ReportFrames
    {
        public static ResolvedTpl Resolve(Db db, ReportSubject subj, ReportFramePrefs prefs, string channel,
                                          int userId, IPrintMeasurer m, List<string> skipped)
        {
            // With no list supplied, skip reasons go to a local list and the caller sees none.
            skipped = skipped ?? new List<string>();
            // Null means no frame was resolved; that happens without the PrintAssignments table,
            // with a Classic choice, or when no step below finds a template.
            if (!db.TableExists("PrintAssignments")) return null;
            prefs = prefs ?? new ReportFramePrefs();
            if (prefs.TemplateId == ReportFramePrefs.Classic) return null; // belt-and-braces
            if (prefs.TemplateId > 0)
            {
                TplVersion v = TemplateStore.LatestPublished(db, prefs.TemplateId);
                TplInfo it = TemplateStore.Get(db, prefs.TemplateId);
                // A chosen template that is missing, archived or unpublished is passed over
                // without a skip reason.
                if (v != null && it != null && !it.IsArchived)
                {
                    Tpl t = v.Template;
                    // A usable choice must be a frame, must not be a Statement frame for a
                    // non-statement report, and must pass the verdict; each refusal records a
                    // reason and falls through.
                    if (!TplFamily.IsFrame(t.Family)) skipped.Add("report choice: " + t.Name + " is not a frame");
                    else if (t.Family == "Statement" && !subj.IsStatement)
                        skipped.Add("report choice: " + t.Name + " prints statements only");
                    else if (!TemplateStore.Verdict(db, v, m).Ok) skipped.Add("report choice: " + t.Name + " needs review");
                    else return new ResolvedTpl { Info = it, Version = v, Source = "report" };
                }
            }
            // Statements first try the Statement family on the Doc channel, then fall back to a
            // generic report frame.
            if (subj.IsStatement)
            {
                ResolvedTpl st = TemplateStore.Resolve(db, new ResolveContext
                { Family = "Statement", DocType = "STM", Channel = "Doc", UserId = userId }, m, skipped);
                if (st != null) return st;
            }
            return TemplateStore.Resolve(db, new ResolveContext
            { Family = "ReportFrame", DocType = "RPT", Channel = channel ?? "Doc", UserId = userId }, m, skipped);
        }

        /// <summary>Working copy for one print: orientation per pref/template, viewer
        /// font and row height onto the printed lines table.</summary>
        public static Tpl Prepare(Tpl stored, ReportSubject subj, string orientation, ReportViewPrefs view)
        {
            // Writing and re-reading through TemplateJson gives a separate working copy, so the
            // changes below never reach the stored template.
            Tpl t = TemplateJson.Read(TemplateJson.Write(stored));
            // Roll templates keep their orientation; row height is also skipped for them below.
            if (!t.Roll)
            {
                // An explicit "L" or "P" wins; Auto goes landscape if either the template or the
                // report asks for it.
                bool land = orientation == ReportFramePrefs.Landscape
                            || (orientation != ReportFramePrefs.Portrait && (t.Landscape || (subj.Report != null && subj.Report.Landscape)));
                if (land != t.Landscape) Orient(t, land);
            }
            // Only the first LinesTable block gets the viewer's settings.
            TplElement tb = t.Elements.FirstOrDefault(e => e.Type == "Block" && e.BlockKind == "LinesTable");
            if (tb != null && view != null)
            {
                if (tb.Style == null) tb.Style = new TplStyle();
                // Fonts that TemplateLinter.Fonts does not list are ignored, and the template's
                // own font stays.
                if (!string.IsNullOrEmpty(view.FontName) && TemplateLinter.Fonts.Contains(view.FontName)) tb.Style.Font = view.FontName;
                if (view.FontSize > 0)
                    tb.Style.Size = Math.Max(PrintRules.MinFont(t.Roll) + 5,
                        Math.Min(140, (int)Math.Round(view.FontSize * 10) - 5));
                if (view.RowHeight > 0 && !t.Roll)
                {
                    // Converts a 96-per-inch value to 254-per-inch units, clamped to 0..300; e.g.
                    // 24 gives 63.5, which Math.Round makes 64.
                    int rh = Math.Max(0, Math.Min(300, (int)Math.Round(view.RowHeight * 254d / 96d)));
                    // Drops empty entries and any old "rowh:" entry so only one remains, e.g.
                    // "a;rowh:40;;b" becomes "a;b;rowh:64".
                    List<string> f = (tb.Format ?? "").Split(';').Where(x => x.Length > 0 && !x.StartsWith("rowh:", StringComparison.Ordinal)).ToList();
                    f.Add("rowh:" + rh.ToString(CultureInfo.InvariantCulture));
                    tb.Format = string.Join(";", f.ToArray());
                }
            }
            return t;
        }

        // Designer live preview: prepare a frame template against the sample report.
        public static Tpl ForSample(Tpl t, PrintData sample)
        {
            // Non-frame templates, or a sample with no report, come back as the same instance with
            // no copy made.
            if (!TplFamily.IsFrame(t.Family) || sample == null || sample.Report == null) return t;
            return Prepare(t, sample.Report, null, null);
        }

        // Switch a template's orientation: scale element x and width to the new
        // printable width; images, QR codes, barcodes and logos keep their width
        // and stay anchored to their nearer edge.
        public static void Orient(Tpl t, bool landscape)
        {
            // The old width must be read before Landscape is flipped; width is paper size minus
            // both margins.
            int ow = (t.Landscape ? TplPaper.Height(t.Paper) : TplPaper.Width(t.Paper)) - t.MarginL - t.MarginR;
            t.Landscape = landscape;
            int nw = (t.Landscape ? TplPaper.Height(t.Paper) : TplPaper.Width(t.Paper)) - t.MarginL - t.MarginR;
            // A zero or negative width, or no change in width, leaves all elements where they are.
            if (ow <= 0 || nw <= 0 || ow == nw) return;
            double r = (double)nw / ow;
            foreach (TplElement e in t.Elements)
            {
                bool light = e.Type == "Image" || e.Type == "QR" || e.Type == "Barcode"
                             || (e.Type == "Block" && (e.BlockKind == "Logo" || e.BlockKind == "QR"));
                if (light)
                {
                    // The test uses the old width. Example with old width 1000, new 1500 (r =
                    // 1.5): a logo at X 100, W 100 is on the left and moves to 150; one at X 800
                    // is on the right, (900 * 1.5) - 100 gives 1250, and its width stays 100.
                    bool onLeft = e.X + e.W / 2 < ow / 2;
                    e.X = onLeft ? (int)Math.Round(e.X * r) : Math.Max(0, (int)Math.Round((e.X + e.W) * r) - e.W);
                }
                else
                {
                    // Both edges are scaled and the width is clamped to at least 1 and to the
                    // page; X 200, W 300 at r = 1.5 becomes X 300, W 450.
                    int nr = (int)Math.Round((e.X + e.W) * r);
                    e.X = (int)Math.Round(e.X * r);
                    e.W = Math.Max(1, Math.Min(nw - e.X, nr - e.X));
                }
            }
        }
    }

    public static class ReportCells
    {
        // Cell text for the lines table: ISO dates, money/quantity formatting, invariant culture.
        public static string Text(object v, ColKind k)
        {
            if (v == null) return "";
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Quantity columns use Money.Q; every other decimal uses Money.F.
            if (v is decimal) return k == ColKind.Qty ? Money.Q((decimal)v) : Money.F((decimal)v);
            // Other values use invariant culture, so numbers do not follow the user's locale.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        public static bool Numeric(ColKind k) { return k == ColKind.Money || k == ColKind.Qty; }
    }

    /// <summary>The report being printed in a frame; it is a statement when it has
    /// a party and carries the statement figures.</summary>
    public sealed class ReportSubject
    {
        public ReportResult Report;
        public string ReportId = "";
        public int? PartyId;
        public string PrintedBy = "";
        /// <summary>
        /// Set when the subject is built, in local time.
        /// </summary>
        public DateTime PrintedAt = DateTime.Now;
        /// <summary>
        /// Aging figures for a statement; this file never reads them.
        /// </summary>
        public decimal[] Aging;

        /// <summary>
        /// A null report id becomes "" so KeyOf and prefs lookups still work.
        /// </summary>
        public static ReportSubject Of(ReportResult view, string reportId) { return new ReportSubject { Report = view, ReportId = reportId ?? "" }; }

        // True when the report carries opening, closing, debit and credit figures.
        public bool HasStatementFigures
        {
            get { var f = Report == null ? null : Report.Figures;
                  return f != null && f.ContainsKey("Opening") && f.ContainsKey("Closing") && f.ContainsKey("Debit") && f.ContainsKey("Credit"); }
        }

        /// <summary>
        /// A party alone is not enough; the report also needs all four statement figures.
        /// </summary>
        public bool IsStatement { get { return PartyId.HasValue && HasStatementFigures; } }

        // Bounded sanitized key for a report id (statement ids carry ':' + keys).
        public static string KeyOf(string reportId)
        {
            string r = reportId ?? "";
            int colon = r.IndexOf(':');
            // Cuts at the first ':' only when it is not the first character, so every statement
            // for one report shares a key; e.g. "cust stmt:42" keys as "cust_stmt".
            if (colon > 0) r = r.Substring(0, colon);
            System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Any character that is not a letter or digit becomes '_', and the result is cut to 60
            // characters.
            foreach (char ch in r) b.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return b.Length > 60 ? b.ToString(0, 60) : b.ToString();
        }
    }
}
