using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Printing
{
    /// <summary>The legality gate for print templates. Declarative and offline - inspects only the
    /// template, its samples and the rule table.
    /// E (error)   - blocks: the document would not print or could not be trusted.
    /// W (warning) - advisory: reported, the document was judged printable.</summary>
    public static class TemplateLinter
    {
        public static readonly string[] Fonts = { "Segoe UI", "Tahoma", "Arial", "Times New Roman", "Traditional Arabic", "Simplified Arabic", "Calibri" };
        public static readonly string[] SalesDocTypes = { "SI", "SR", "SD" };
        /// <summary>
        /// Three alternatives: a percentage ("15 %"), a figure grouped in thousands ("1,250.00"),
        /// or a figure with exactly two decimals ("12.50"). The lookahead keeps "12.500" from
        /// matching as "12.50". Callers pass text through Latin() first, so Arabic-Indic digits and
        /// separators are caught too.
        /// </summary>
        private static readonly Regex RateOrAmount = new Regex(@"\d+([.,]\d+)?\s*%|\d{1,3}(,\d{3})+([.]\d+)?|\d+[.]\d{2}(?!\d)", RegexOptions.CultureInvariant);
        /// <summary>Static markers that must resolve to typed values. Deliberately literal: a static
        /// amount or total caption with a figure is never legal.</summary>
        private static readonly Regex TypedFigure = new Regex(
            @"\d{15,}|\d[\d\s.,٫٬]*\s*(ريال|ر\.?\s?س|SAR|SR\b)|(ريال|SAR|الإجمالي|الاجمالي|المجموع|الضريبة|ضريبة|VAT|Total)\s*[:：=]?\s*\d",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.CultureInvariant);
        /// <summary>
        /// Only the six-digit #RRGGBB form passes. Short "#FFF" and named colours fail, and Lum()
        /// reads any string that fails here as white.
        /// </summary>
        private static readonly Regex Hex = new Regex("^#[0-9A-Fa-f]{6}$", RegexOptions.CultureInvariant);

        /// <summary>Approved wording: an author may describe the document's business purpose; a fixed
        /// caption that asserts tax/QR conformance is refused. One list, so EN and AR writers meet the
        /// same gate.</summary>
        private static readonly string[] ApprovalWords = {
            "معتمد", "معتمدة", "متوافق", "متوافقة", "مطابق", "مطابقة", "هيئة الزكاة", "الزكاة والضريبة",
            "زاتكا", "بوابة فاتورة", "ZATCA", "approved", "certified", "compliant",
        };

        /// <summary>Statements that type a legal document kind as a fixed caption. Deliberately only
        /// the title phrases, so ordinary cell text that happens to mention "فاتورة" stays loose. The
        /// scan reads the normalised text (Norm).</summary>
        private static readonly string[] FiscalWords = {
            "فاتورة ضريبية", "فاتورة ضريبة", "إشعار دائن", "إشعار مدين",
            "Tax Invoice", "VAT Invoice", "Credit Note", "Debit Note",
        };

        /// <summary>Words that title a quote or slip as an invoice.</summary>
        private static readonly string[] QuoteWords = { "فاتورة", "invoice" };
        /// <summary>Frames are never titled as an invoice or a tax receipt.</summary>
        private static readonly string[] FrameWords = { "فاتورة", "invoice", "إيصال ضريبي", "سند ضريبي", "tax receipt", "vat receipt" };
        private static readonly string[] SlipWords = { "ضريبي", "ضريبية", "إيصال ضريبي", "tax receipt", "vat receipt", "tax invoice", "سند ضريبي" };
        private static readonly string[] InvoiceNoWords = { "رقم الفاتورة", "رقم فاتورة", "invoice no", "invoice number" };
        private static readonly string[] InvoiceNoBindings = { "Doc.No", "Doc.SourceNo", "Doc.SourceDate" };

        /// <summary>The one normalisation the gate uses for captions and bindings: Arabic letter forms
        /// unified (alef variants, alef maqsurah, teh marbutah; harakat and tatweel dropped), invisible
        /// direction marks and separators to spaces, Latin case-folded, and a leading article stripped.
        /// Without it "رقم الفاتورة " and "رقم الفاتوره" were different rows to the gate.</summary>
        public static string Norm(string s)
        {
            var o = new StringBuilder();
            // A null input is read as empty, so the result is a single space.
            foreach (var ch0 in s ?? "")
            {
                var ch = ch0;
                switch (ch)
                {
                    // The folding lets spellings that differ only in hamza, alef maqsurah or teh
                    // marbutah compare equal.
                    case '\u0622': case '\u0623': case '\u0625': case '\u0671': ch = '\u0627'; break;      // أ إ آ ٱ -> ا
                    case '\u0649': ch = '\u064A'; break;                                                   // ى -> ي
                    case '\u0629': ch = '\u0647'; break;                                                   // ة -> ه
                    case '\u0640': case '\u064B': case '\u064C': case '\u064D': case '\u064E':
                    case '\u064F': case '\u0650': case '\u0651': case '\u0652': case '\u0653':
                    case '\u0654': case '\u0655': case '\u0656': case '\u0657': case '\u0658':
                    case '\u0659': case '\u065A': case '\u065B': case '\u065C': case '\u065D':
                    case '\u065E': case '\u065F': case '\u0670': case '\uFEFF':
                        continue;                                                                          // tatweel, harakat, bom
                    default:
                        // Zero-width and bidi embedding/isolate marks become spaces rather than
                        // being dropped. A mark between two words then still separates them.
                        if ((ch >= '\u200B' && ch <= '\u200F') || (ch >= '\u202A' && ch <= '\u202E') ||
                            (ch >= '\u2066' && ch <= '\u2069'))
                            ch = ' ';
                        break;
                }
                switch (ch)
                {
                    // Hyphens, underscores and slashes split words, so "Tax-Invoice" matches the
                    // phrase "tax invoice".
                    case '-': case '_': case '/': case '\\':
                        ch = ' '; break;
                }
                if (char.IsWhiteSpace(ch)) ch = ' ';
                o.Append(char.ToLowerInvariant(ch));
            }
            // Splitting with RemoveEmptyEntries collapses runs of spaces to one. Trailing or
            // doubled blanks therefore never change a match.
            var words = o.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The length guards keep short words intact. "الف" (3 letters) is not cut down to one
            // letter; "الفاتوره" becomes "فاتوره".
            var stripped = words.Select(w =>
                w.StartsWith("وال") && w.Length > 4 ? w.Substring(3) :      // "والفاتورة" is the one token,
                w.StartsWith("ال") && w.Length > 3 ? w.Substring(2) : w);   //  "الفاتورة" likewise
            // Padding with a space on both sides makes Contains match whole words only. For
            // example, " فاتوره " is found in " رقم فاتوره " but not inside a longer word that
            // merely contains those letters.
            return " " + string.Join(" ", stripped.ToArray()) + " ";
        }

        /// <summary>True when normalised text contains a normalised phrase - so wording reads every
        /// spelling Norm unifies.</summary>
        private static bool HasPhrase(string text, IEnumerable<string> phrases)
        {
            var n = Norm(text);
            // Each phrase goes through Norm too, so phrase tables may be written in any spelling.
            // Normalising the phrase also strips "ال", so "الفاتورة" in a list matches "فاتوره" in
            // the text.
            return phrases.Any(p => n.Contains(Norm(p)));
        }

        public static LintResult Lint(Tpl t, IPrintMeasurer m, string edition, bool phase2)
        {
            var r = new LintResult { RulesVersion = PrintRules.RulesVersion, Phase2 = phase2 };
            Static(t, edition, r);
            // Layout needs a known family, a known paper and valid bands and elements. Any of
            // these errors stops the run before the sample loop, so the report then holds
            // template-only findings.
            if (r.Errors.Any(e => e.Code == "structure" || e.Code == "family" || e.Code == "paper"))
                return r;   // the layout engine cannot run on a malformed template
            // the kind axis exists only on fiscal families
            foreach (var kind in TplFamily.Fiscal(t.Family) ? t.Kinds.Distinct().ToList() : new List<string> { "" })
                foreach (var dt in t.DocTypes.Distinct())
                    foreach (var v in PrintSamples.VariantsFor(t, kind, dt))
                    {
                        // Every kind × document type × variant combination is laid out from its
                        // own sample data. A rule that holds only for some data is therefore
                        // tested against each case.
                        var d = PrintSamples.Make(t.Family, kind, dt, v, phase2);
                        var f = ReportFrames.ForSample(t, d);
                        DisplayList dl;
                        // ReserveMarker keeps space for the preview marker that the renderer
                        // draws. Layout() filters that marker out of each page by its text, so it
                        // never counts as covering a field.
                        try { dl = LayoutEngine.Lay(f, d, m, new LayoutOptions { ReserveMarker = true }); }
                        catch (Exception x) { Err(r, "layout", "", "", L.T("lint.layout", x.Message)); continue; }
                        Layout(f, d, dl, kind + "/" + dt + "/" + v, r);
                    }
            // A defect lying inside a repeatable band acts once per printed row: dedupe so one
            // authoring slip is one line, not 30.
            Dedupe(r.Errors); Dedupe(r.Warnings);
            return r;
        }

        /// <summary>Collapse repeated findings - by code, rule and element.</summary>
        private static void Dedupe(List<LintIssue> l)
        {
            var seen = new HashSet<string>();
            var kept = new List<LintIssue>();
            // The first occurrence wins and order is kept. Findings with the same code and element
            // but a different rule stay separate lines.
            foreach (var i in l) if (seen.Add(i.Code + "|" + i.Rule + "|" + i.ElementId)) kept.Add(i);
            l.Clear(); l.AddRange(kept);
        }

        private static void Err(LintResult r, string code, string rule, string el, string msg)
        { r.Errors.Add(new LintIssue { Code = code, Rule = rule ?? "", ElementId = el ?? "", Message = msg }); }
        private static void Warn(LintResult r, string code, string el, string msg)
        { r.Warnings.Add(new LintIssue { Code = code, ElementId = el ?? "", Message = msg }); }

        private static bool HasArabic(string s)
        { foreach (var ch in s ?? "") if (ch >= 0x0600 && ch <= 0x06FF) return true; return false; }

        private static string Latin(string s)
        {
            var o = new StringBuilder();
            foreach (var ch in s ?? "")
                o.Append(ch >= 0x0660 && ch <= 0x0669 ? (char)('0' + ch - 0x0660)
                       : ch >= 0x06F0 && ch <= 0x06F9 ? (char)('0' + ch - 0x06F0)
                       : ch == 0x066B ? '.' : ch == 0x066C ? ',' : ch == 0x066A ? '%' : ch);
            return o.ToString();
        }

        #region template-only checks

        private static void Static(Tpl t, string edition, LintResult r)
        {
            var fiscal = TplFamily.Fiscal(t.Family);
            // Only when the family is supported is its definition read. An edition-bound family is
            // refused under any other edition, with the same error code.
            if (!TplFamily.Supported(t.Family))
                Err(r, "family", "", "", L.T("lint.family", t.Family));
            else if (TplFamily.Def(t.Family).Edition != null && TplFamily.Def(t.Family).Edition != edition)
                Err(r, "family", "", "", L.T("lint.family", t.Family));
            // AllowsPaper is consulted only for a supported family, since Def() is not called
            // otherwise.
            if (!TplPaper.Supported(t.Paper) || (TplFamily.Supported(t.Family) && !TplFamily.Def(t.Family).AllowsPaper(t.Paper)))
                Err(r, "paper", "", "", L.T("lint.paper", t.Paper));
            if (fiscal)
            {
                // A fiscal template needs at least one kind, and each kind must be "Standard" or
                // "Simplified". A non-fiscal template must declare none.
                if (t.Kinds.Count == 0 || t.Kinds.Any(k => k != "Standard" && k != "Simplified"))
                    Err(r, "structure", "", "", L.T("lint.kinds"));
            }
            else if (t.Kinds.Count > 0)
                Err(r, "structure", "", "", L.T("lint.kindsNonFiscal"));
            var famTypes = TplFamily.DocTypes(t.Family);
            if (t.DocTypes.Count == 0 || t.DocTypes.Any(d => !famTypes.Contains(d)))
                Err(r, "structure", "", "", L.T("lint.docTypes"));
            if (t.Language != "Ar" && t.Language != "ArEn") Err(r, "language", "", "", L.T("lint.language"));
            if (t.Digits != "Latin" && t.Digits != "Hindi") Err(r, "digits", "", "", L.T("lint.digits"));
            if (!Fonts.Contains(t.FontFamily)) Err(r, "font", "", "", L.T("lint.font", t.FontFamily));
            if (!Hex.IsMatch(t.Accent ?? "")) Err(r, "colour", "", "", L.T("lint.colour", t.Accent));
            // The top and bottom margin minimum of 70 applies to sheets only; rolls have no fixed
            // page height.
            if (!t.Roll && (t.MarginT < 70 || t.MarginB < 70))
                Err(r, "margins", "", "", L.T("lint.margins"));
            // a roll template may not be wider than the printing stack accepts
            if (t.Roll && TplPaper.Width(t.Paper) - t.MarginL - t.MarginR > 720)
                Err(r, "rollWidth", "", "", L.T("lint.rollWidth"));
            foreach (var b in t.Bands)
                if (!TplBandType.All.Contains(b.Type))
                    Err(r, "structure", "", b.Id, L.T("lint.bandType", b.Type));
            if (t.Bands.Select(b => b.Id).Distinct().Count() != t.Bands.Count) Err(r, "structure", "", "", L.T("lint.bandIds"));
            // An empty or null Id is flagged even when only one element has it, because the group
            // key is "".
            foreach (var dup in t.Elements.GroupBy(e => e.Id ?? "").Where(g => g.Count() > 1 || g.Key.Length == 0))
                Err(r, "structure", "", dup.Key, L.T("lint.elementIds", dup.Key));
            var fonts = new HashSet<string> { t.FontFamily };
            int tables = 0;
            foreach (var e in t.Elements)
            {
                var band = t.Bands.FirstOrDefault(b => b.Id == e.BandId);
                // Every check below needs the element's band and type, so an element that fails
                // here reports only this one error.
                if (band == null) { Err(r, "structure", "", e.Id, L.T("lint.noBand", e.Id)); continue; }
                if (!TplElementType.All.Contains(e.Type)) { Err(r, "elementType", "", e.Id, L.T("lint.elementType", e.Type)); continue; }
                if (e.Type == "Block" && !TplBlock.All.Contains(e.BlockKind)) { Err(r, "elementType", "", e.Id, L.T("lint.blockKind", e.BlockKind)); continue; }
                // Frame families accept only the LinesTable plus the blocks in their own palette.
                if (e.Type == "Block" && TplFamily.IsFrame(t.Family) && e.BlockKind != "LinesTable" && !TplFamily.Def(t.Family).Palette.Contains(e.BlockKind))
                { Err(r, "elementType", "", e.Id, L.T("lint.blockKind", e.BlockKind)); continue; }
                var isTable = e.Type == "Block" && e.BlockKind == "LinesTable";
                // The lines table is the only element allowed in a Line band, and it may sit
                // nowhere else. The count feeds the one-table check at the end.
                if (isTable) { tables++; if (band.Type != "Line") Err(r, "structure", "", e.Id, L.T("lint.tableBand")); }
                else if (band.Type == "Line") Err(r, "structure", "", e.Id, L.T("lint.lineBandOnly"));
                var s = e.Style ?? new TplStyle();
                if (!string.IsNullOrEmpty(s.Font))
                {
                    // Each explicit element font is collected, even an unknown one. The warning at
                    // the end counts distinct fonts, including the template font.
                    fonts.Add(s.Font);
                    if (!Fonts.Contains(s.Font)) Err(r, "font", "", e.Id, L.T("lint.font", s.Font));
                }
                // Fill may be empty, meaning none, but text colour may not. "accent" is accepted
                // for both.
                if (!ColourOk(s.Color, false) || !ColourOk(s.Fill, true))
                    Err(r, "colour", "", e.Id, L.T("lint.colour", s.Color + " / " + s.Fill));
                if (e.W < 0 || e.H < 0 || e.X < 0 || e.Y < 0)
                    Err(r, "geometry", "", e.Id, L.T("lint.geometry", e.Id));
                if (!TplCond.All.Contains(e.VisibleWhen ?? "")) Err(r, "structure", "", e.Id, L.T("lint.condition", e.VisibleWhen));

                var bindings = new List<string>();
                if (!string.IsNullOrEmpty(e.Binding)) bindings.Add(e.Binding);
                bindings.AddRange(e.Rows.Select(x => x.Binding));
                bindings.AddRange(e.Columns.Select(x => x.Binding));
                foreach (var b in bindings.Where(x => !string.IsNullOrEmpty(x)))
                {
                    // A fiscal-only binding on a non-fiscal family is reported as such and is not
                    // checked for existence as well.
                    if (!fiscal && PrintCatalogue.FiscalOnly(b))
                        Err(r, "fiscalBinding", "", e.Id, L.T("lint.fiscalBinding", b));
                    else if (!PrintCatalogue.Exists(b, t.Family, edition))
                    {
                        // The message tells apart a binding that exists only in another edition
                        // from one that exists nowhere.
                        var fms = EditionModules.EditionRegistry.PrintFields();
                        var exists = fms.Any(f => f.Key == b);
                        Err(r, "binding", "", e.Id, L.T(exists ? "lint.otherEdition" : "lint.binding", b));
                    }
                }
                // Apart from the company logo, an image must be unbound, carry a 64-character hash
                // and use a known role.
                if (e.Type == "Image" && e.Binding != "Company.Logo"
                    && (!string.IsNullOrEmpty(e.Binding)
                        || (e.ImageHash ?? "").Length != 64 || !TemplateImages.Roles.Contains(e.Format)))
                    Err(r, "binding", "", e.Id, L.T("lint.image"));
                if ((e.Type == "Line" || e.Type == "Box" || e.Type == "Text" || e.Type == "PageNumber") && !string.IsNullOrEmpty(e.Binding))
                    Err(r, "structure", "", e.Id, L.T("lint.noBinding", e.Type));
                if (e.Type == "Block" && (e.BlockKind == "Logo" || e.BlockKind == "QR" || e.BlockKind == "TaxSummary" || e.BlockKind == "LinesTable") && e.Rows.Count > 0)
                    Err(r, "structure", "", e.Id, L.T("lint.noRows", e.BlockKind));
                // columns only on the LinesTable.
                if (!(e.Type == "Block" && e.BlockKind == "LinesTable") && e.Columns.Count > 0)
                    Err(r, "structure", "", e.Id, L.T("lint.noRows", e.BlockKind + e.Type));
                var isQr = e.Type == "QR" || (e.Type == "Block" && e.BlockKind == "QR");
                // Only a QR element may carry the QR payload, whether as its own binding, a row or
                // a column.
                if (!isQr && bindings.Contains("Tax.QrPayload"))
                    Err(r, "qrBinding", "L-QR", e.Id, L.T("lint.qrBinding"));
                if (isQr && !fiscal)
                    Err(r, "fiscalBinding", "", e.Id, L.T("lint.fiscalBinding", "QR"));
                if (e.Type == "Barcode" && e.Binding != "Doc.No")
                    Err(r, "binding", "", e.Id, L.T("lint.barcode"));
                if (isQr)
                {
                    // The smaller side must reach 250. The message reports the limit as 25, one
                    // tenth of the layout units.
                    if (Math.Min(e.W, e.H) < 250)
                        Err(r, "qrSize", "L-QR", e.Id, L.T("lint.qrSize", 25));
                    // A QR must be plain black on white; colouring either one is refused. The
                    // colour is compared case-sensitively and the fill case-insensitively.
                    if ((!string.IsNullOrEmpty(s.Color) && s.Color != "#000000") ||
                        (!string.IsNullOrEmpty(s.Fill) && !s.Fill.Equals("#FFFFFF", StringComparison.OrdinalIgnoreCase)))
                        Err(r, "qrStyle", "L-QR", e.Id, L.T("lint.qrStyle"));
                }

                // fixed wording that asserts amounts, document kinds or approval
                var words = new List<string> { e.Text, e.CaptionAr, e.CaptionEn };
                words.AddRange(e.Rows.SelectMany(x => new[] { x.CaptionAr, x.CaptionEn }));
                words.AddRange(e.Columns.SelectMany(x => new[] { x.CaptionAr, x.CaptionEn }));
                foreach (var w in words) if (!string.IsNullOrEmpty(w))
                {
                    // Each text is checked in its Latin-digit form, so Arabic-Indic figures are
                    // caught.
                    if (RateOrAmount.IsMatch(Latin(w)) || TypedFigure.IsMatch(Latin(w)))
                        Err(r, "staticAmount", "", e.Id, L.T("lint.staticAmount", w));
                    // the title phrases are legal-document words; printed on the wrong family they
                    // assert more than the document is.
                    if (HasPhrase(w, FiscalWords) || ((t.Family == "Quote" || TplFamily.IsSlip(t.Family)) && HasPhrase(w, QuoteWords))
                        || (TplFamily.IsSlip(t.Family) && HasPhrase(w, SlipWords)) || (TplFamily.IsFrame(t.Family) && HasPhrase(w, FrameWords)))
                        Err(r, "typedTitle", "L-TITLE", e.Id, L.T("lint.typedTitle", w));
                    if (HasPhrase(w, ApprovalWords))
                        Err(r, "approvalClaim", "", e.Id, L.T("lint.approvalClaim", w));
                }
                if (fiscal)
                {
                    // A caption may only name an invoice number where the cell prints one.
                    Action<string, string> numCaption = (caption, binding) =>
                    {
                        if (!string.IsNullOrEmpty(caption) && !InvoiceNoBindings.Contains(binding) && HasPhrase(caption, InvoiceNoWords))
                            Err(r, "misleadingCaption", "L-NO", e.Id, L.T("lint.misleadingCaption", caption));
                    };
                    // Row and column captions are judged against their own binding. A caption may
                    // say "invoice no" only over Doc.No, Doc.SourceNo or Doc.SourceDate.
                    foreach (var x in e.Rows) { numCaption(x.CaptionAr, x.Binding); numCaption(x.CaptionEn, x.Binding); }
                    foreach (var x in e.Columns) { numCaption(x.CaptionAr, x.Binding); numCaption(x.CaptionEn, x.Binding); }
                    // the element's own captions count only where it prints no invoice number itself
                    var tagged = PrintRules.PrintedBindings(e).Any(x => InvoiceNoBindings.Contains(x));
                    // Element captions are checked only when the element prints no invoice-number
                    // binding anywhere. A non-Field element is checked against an empty binding,
                    // so any invoice-number wording on it is refused.
                    if (!tagged)
                    {
                        numCaption(e.CaptionAr, e.Type == "Field" ? e.Binding : "");
                        numCaption(e.CaptionEn, e.Type == "Field" ? e.Binding : "");
                    }
                }
                // A visibility condition may not hide a printed characteristic the rules require.
                foreach (var b in PrintRules.PrintedBindings(e).Distinct())
                    if (!PrintRules.ConditionKeeps(t.Family, e.VisibleWhen, b))
                    { Err(r, "conditionalLock", PrintRules.RulesOf(t.Family, b).Select(x => x.Id).FirstOrDefault() ?? "", e.Id, L.T("lint.conditionalLock", e.VisibleWhen)); break; }
                if (fiscal)
                {
                    // fiscal elements are never conditioned on the copy or draft state
                    if (e.VisibleWhen == "IsCopy" || e.VisibleWhen == "IsDraft")
                        Err(r, "copyCondition", "", e.Id, L.T("lint.copyCondition"));
                    // a bound cell whose binding carries fixed captions must say exactly what it
                    // prints.
                    Action<string, string> expect = (binding, ar) =>
                    {
                        // A null caption list means the binding has no fixed caption, so it is not
                        // checked.
                        var cs = PrintRules.CaptionsOf(binding);
                        if (cs == null) return;
                        var got = (ar ?? "").Trim();
                        // The comparison is exact after trimming. An empty caption fails unless
                        // the list contains "", which is left out of the message.
                        if (!cs.Contains(got))
                            Err(r, "caption", PrintRules.RulesOf(binding).First().Id, e.Id,
                                L.T(got.Length == 0 ? "lint.captionMissing" : "lint.caption", binding, got,
                                    string.Join(" / ", cs.Where(x => x.Length > 0).ToArray())));
                    };
                    if (e.Type == "Field") expect(e.Binding, e.CaptionAr);
                    // the kind title rows are exempt
                    foreach (var x in e.Rows.Where(x => x.Visible))
                        if (x.Binding != "Doc.KindTitle" && x.Binding != "Doc.KindTitleEn") expect(x.Binding, x.CaptionAr);
                    foreach (var x in e.Columns.Where(x => x.Visible)) expect(x.Binding, x.CaptionAr);
                }
            }
            if (tables > 1) Err(r, "structure", "", "", L.T("lint.oneTable"));
            // This is a warning, not an error: up to two distinct fonts pass silently.
            if (fonts.Count > 2) Warn(r, "fonts", "", L.T("lint.fontsMany"));
        }

        private static bool ColourOk(string c, bool fill)
        { return (fill && string.IsNullOrEmpty(c)) || c == "accent" || Hex.IsMatch(c ?? ""); }

        #endregion

        #region display-list checks

        /// <summary>Whether an item lies on the page (a roll has no bottom edge).</summary>
        private static bool Inside(DisplayList dl, DlItem i)
        {
            // A one-unit tolerance absorbs rounding at the right and bottom edges. A roll skips
            // the bottom check.
            return i.X >= 0 && i.Y >= 0 && i.X + i.W <= dl.PageW + 1 &&
                   (dl.Roll || i.Y + i.H <= dl.PageH + 1);
        }

        /// <summary>Lint over a layout that already happened. Same Layout() the author's Lint uses:
        /// identical judgements, one gate.</summary>
        public static LintResult CheckLayout(Tpl t, PrintData d, DisplayList dl, string sample)
        {
            var r = new LintResult { RulesVersion = PrintRules.RulesVersion, Phase2 = d.Phase2 };
            Layout(t, d, dl, sample, r);
            return r;
        }

        private static void Layout(Tpl t, PrintData d, DisplayList dl, string sample, LintResult r)
        {
            var minFont = PrintRules.MinFont(t.Roll);
            // Renderer-drawn items are not authored content. They still take part in overlap
            // checks through onPage.
            var items = dl.All.Where(i => !i.Renderer).ToList();
            foreach (var p in dl.Problems) Err(r, "layout", "", "", L.T("lint.layout", p) + " (" + sample + ")");

            foreach (var req in PrintRules.Required(d, t.Family))
            {
                var needs = req.Split('|');
                // A requirement "A|B" is met when any one of its alternative rules is satisfied.
                if (!needs.Any(id => Satisfied(PrintRules.Get(id), d, dl, items, minFont)))
                    Err(r, "missing", req, "", L.T("lint.missing", req, sample));
            }

            var pageOf = new Dictionary<DlItem, int>();
            var order = new Dictionary<DlItem, int>();
            for (var pg = 0; pg < dl.Pages.Count; pg++)
            {
                // The order index restarts at zero on each page. Only items on the same page are
                // compared, which the per-page lists ensure.
                FillPageOrder(dl.Pages[pg], pg, pageOf, order);
            }

            var previewText = L.In(true, "prt2.preview");
            var perPage = new Dictionary<int, List<DlItem>>();
            foreach (var i in items)
            {
                var bad = i.Rules.Length > 0;
                // Each page's item list is built once and cached. It keeps renderer items other
                // than the preview marker.
                if (!perPage.TryGetValue(pageOf[i], out var onPage))
                    perPage[pageOf[i]] = onPage = dl.Pages[pageOf[i]].Items
                        .Where(o => !(o.Renderer && o.Text == previewText)).ToList();

                // Clipping is an error only for rule-bearing or money items; other clipped text is
                // a warning.
                if (i.Clipped && (bad || i.Money))
                    Err(r, "clipped", i.Rules.FirstOrDefault() ?? "", i.ElementId, L.T("lint.clipped", i.Binding, sample));
                else if (i.Clipped)
                    Warn(r, "clippedText", i.ElementId, L.T("lint.clipped", i.Binding, sample));

                // This check runs on every item, rule-bearing or not. It allows 5 units beyond the
                // right margin.
                if (t.Roll && i.X + i.W > dl.PageW - t.MarginR + 5)
                    Err(r, "rollWidth", "", i.ElementId, L.T("lint.rollWidth"));

                // The font, page, overlap and contrast checks below apply only to items bound to a
                // rule, and cite the first rule.
                if (!bad) continue;
                if (i.Kind == DlKind.Text && i.Size < minFont)
                    Err(r, "minFont", i.Rules[0], i.ElementId, L.T("lint.minFont", i.Binding, minFont / 10.0));
                if (!Inside(dl, i)) Err(r, "offPage", i.Rules[0], i.ElementId, L.T("lint.offPage", i.Binding));

                // Overlap: text must not sit under anything another element draws after it.
                foreach (var o in onPage)
                {
                    // Only items drawn at the same time or later can cover this text. Other parts
                    // of the same authored element do not count.
                    if (o == i || !o.Overlaps(i) || order[o] < order[i]) continue;
                    if (!o.Renderer && o.ElementId == i.ElementId) continue;
                    // An outline graphic covers the text only where an authored line or box strokes
                    // through it.
                    if (o.Kind == DlKind.Line || (o.Kind == DlKind.Rect && String.IsNullOrEmpty(o.Fill)))
                    {
                        // An unfilled rectangle or a line from the renderer, or from a
                        // non-Line/Box element, never covers the text. Neither does a zero stroke
                        // or a stroke that only grazes the edge.
                        var graphicEl = o.Renderer ? null : t.Elements.FirstOrDefault(x => x.Id == o.ElementId);
                        if (graphicEl == null || (graphicEl.Type != "Line" && graphicEl.Type != "Box")
                            || o.Stroke <= 0 || !StrokeCrosses(o, i)) continue;
                    }
                    Err(r, "covered", i.Rules[0], i.ElementId, L.T("lint.covered", i.Binding, o.Renderer ? "renderer" : o.ElementId));
                    // One covering item is enough to report; further overlaps are not listed.
                    break;
                }

                // Contrast against what the text sits on: the fill of the last graphic drawn beneath its
                // centre, else white.
                if (i.Kind == DlKind.Text)
                {
                    var mx = i.X + i.W / 2;
                    var my = i.Y + i.H / 2;
                    // Only filled rectangles and images drawn earlier, under the text's centre
                    // point, count as its background. The last one drawn wins.
                    var under = onPage.Where(o => o != i && order[o] < order[i] &&
                        (o.Kind == DlKind.Image || (o.Kind == DlKind.Rect && !String.IsNullOrEmpty(o.Fill))) &&
                        mx >= o.X && mx <= o.X + o.W && my >= o.Y && my <= o.Y + o.H)
                        .OrderBy(o => order[o]).LastOrDefault();
                    // Text on an image is always refused, because its contrast cannot be measured.
                    if (under != null && under.Kind == DlKind.Image)
                        Err(r, "contrast", i.Rules[0], i.ElementId, L.T("lint.contrastImage", i.Binding));
                    else if (Contrast(i.Color, under == null ? "#FFFFFF" : under.Fill) < 4.5)
                        Err(r, "contrast", i.Rules[0], i.ElementId, L.T("lint.contrast", i.Binding));
                }
            }

            // QR quiet zone, and a graphic nearby that could read as a second code
            foreach (var q in items.Where(i => i.Kind == DlKind.Qr))
            {
                if (q.W < 250) Err(r, "qrSize", "L-QR", q.ElementId, L.T("lint.qrSize", 25));
                // A quiet-zone violation is an error, not a warning.
                var intruder = items.FirstOrDefault(o => pageOf[o] == pageOf[q] && o != q && o.ElementId != q.ElementId && o.Overlaps(q) &&
                        (o.Kind != DlKind.Rect || !String.IsNullOrEmpty(o.Fill) || o.Stroke != 0));
                if (intruder != null)
                    Err(r, "qrQuiet", "L-QR", q.ElementId, L.T("lint.qrQuiet", intruder.ElementId));
                foreach (var o in items.Where(o => pageOf[o] == pageOf[q] && (o.Kind == DlKind.Image || o.Kind == DlKind.Barcode) && o.ElementId != q.ElementId && !o.Overlaps(q)))
                    if (o.X < q.X + q.W + 100 && q.X < o.X + o.W + 100 && o.Y < q.Y + q.H + 100 && q.Y < o.Y + o.H + 100)
                        Warn(r, "qrNear", o.ElementId, L.T("lint.qrNear"));
            }

            // A lines table narrower than 6/10 of the usable width is a readability warning.
            var tableEl = t.Elements.FirstOrDefault(e => e.Type == "Block" && e.BlockKind == "LinesTable");
            var usable = TplPaper.Width(t.Paper) - t.MarginL - t.MarginR;
            // Integer arithmetic: for a usable width of 1900, a table narrower than 1140 is
            // warned. Rolls are exempt.
            if (tableEl != null && !t.Roll && tableEl.W < usable * 6 / 10)
                Warn(r, "narrowTable", tableEl.Id, L.T("lint.narrowTable"));
        }

        private static void FillPageOrder(DlPage page, int pg, Dictionary<DlItem, int> pageOf, Dictionary<DlItem, int> order)
        {
            var n = 0;
            // The sort is stable: items are ordered by Z, and ties keep their list order. The
            // result is the drawing order.
            foreach (var i in page.Items.Select((x, k) => new { x, k }).OrderBy(p => p.x.Z).ThenBy(p => p.k).Select(p => p.x))
            { pageOf[i] = pg; order[i] = n++; }
        }

        /// <summary>Each named condition, with the data that exercises it - a money row is not
        /// satisfied by the QR merely existing.</summary>
        private static bool Satisfied(LockRuleDef rule, PrintData d, DisplayList dl, List<DlItem> items, int minFont)
        {
            // An unknown rule fails closed.
            if (rule == null) return false; // defence: an unknown rule fails closed
            foreach (var need in PrintRules.NeedFor(rule, d))
            {
                var ok = false;
                foreach (var b in need)
                {
                    bool qr = b == "Tax.QrPayload" && d.Qr == QrState.Code;
                    // A QR binding is met only by a drawn QR of width at least 250. Any other
                    // binding needs unclipped on-page text at or above the minimum font.
                    var hits = items.Where(i => i.Binding == b && !i.Clipped && Inside(dl, i) &&
                                                (qr ? i.Kind == DlKind.Qr && i.W >= 250
                                                    : i.Kind == DlKind.Text && i.Size >= minFont)).ToList();
                    // Data-conditional truths must be testable: a line table is satisfied only by EVERY
                    // filled slot's value, and a rate column by EVERY rate in the sample.
                    int needed = b.StartsWith("Line.") ? d.Lines.Count : b == "Totals.TaxableByRate" ? d.TaxRows.Count : 1;
                    if (hits.Count >= Math.Max(1, needed)) { ok = true; break; }
                }
                if (!ok) return false;
            }
            return true;
        }

        /// <summary>Whether a graphic's stroke passes through the inside of a text box, not merely
        /// touching its edge.</summary>
        private static bool StrokeCrosses(DlItem o, DlItem i)
        {
            // The text box is inset by 5 units on each side. A box 10 units or narrower in either
            // direction can never be crossed.
            int x0 = i.X + 5, x1 = i.X + i.W - 5, y0 = i.Y + 5, y1 = i.Y + i.H - 5;
            if (x1 <= x0 || y1 <= y0) return false;
            // Horizontal and vertical segments must pass strictly through the inset box. A
            // diagonal line is judged by its bounding box only.
            Func<int, int, int, int, bool> seg = (ax, ay, bx, by) =>
                ay == by ? ay > y0 && ay < y1 && Math.Max(ax, bx) > x0 && Math.Min(ax, bx) < x1
                : ax == bx ? ax > x0 && ax < x1 && Math.Max(ay, by) > y0 && Math.Min(ay, by) < y1
                : Math.Max(ax, bx) > x0 && Math.Min(ax, bx) < x1 && Math.Max(ay, by) > y0 && Math.Min(ay, by) < y1;
            if (o.Kind == DlKind.Line) return seg(o.X, o.Y, o.X + o.W, o.Y + o.H);
            // A rectangle is tested edge by edge, so text lying wholly inside an outline box is
            // not crossed.
            return seg(o.X, o.Y, o.X + o.W, o.Y) || seg(o.X, o.Y + o.H, o.X + o.W, o.Y + o.H)
                || seg(o.X, o.Y, o.X, o.Y + o.H) || seg(o.X + o.W, o.Y, o.X + o.W, o.Y + o.H);
        }

        public static double Contrast(string a, string b)
        {
            double la = Lum(a), lb = Lum(b);
            // The ratio runs from 1 to 21 and is the same whichever argument is the lighter.
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        private static double Lum(string hex)
        {
            // A colour that is not #RRGGBB, including "accent", is treated as white, with
            // luminance 1.
            if (!Hex.IsMatch(hex ?? "")) return 1;
            Func<int, double> f = i =>
            {
                var c = int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255.0;
                // This is the sRGB linearisation and luminance weighting used by the WCAG contrast
                // formula.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            };
            return 0.2126 * f(1) + 0.7152 * f(3) + 0.0722 * f(5);
        }

        #endregion
    }
}
