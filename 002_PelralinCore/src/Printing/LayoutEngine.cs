/*
 * Turns a print template (Tpl) and its bound data (PrintData) into a DisplayList: pages of
 * positioned text, image, QR, barcode, line and rectangle items, with every text height measured
 * through IPrintMeasurer. Lay builds an engine whose constructor caches direction, roll, language,
 * digit and minimum-font settings, then Run walks the template's band types in a fixed order. Each
 * band goes through LayBand, which renders its elements with Render and shifts lower elements by
 * however much those above grew or shrank. The lines table is built by Table, TableHeader and
 * TableRow and placed row by row, with page breaks on paper and one ever-growing page on a roll.
 * Put, ColumnFrames and TableFrame record per-page frames, and ClampTag runs last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Pelralin.Core;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    #region Layout

    /// <summary>Lays a template and its data out into pages of display
    /// items. Heights are measured as the content is placed, never assumed.</summary>
    public sealed class LayoutEngine
    {
        /// <summary>
        /// The inputs of one layout. Only Lay calls the private constructor, so a fresh engine
        /// serves each call and these fields never carry state from one layout into the next.
        /// </summary>
        private readonly Tpl _t; private readonly PrintData _d;
        private readonly IPrintMeasurer _m; private readonly LayoutOptions _o;
        /// <summary>
        /// _rtl is true for any Direction other than "Ltr", including null or empty. _en turns on
        /// the English half of captions. _hindi makes H convert digits.
        /// </summary>
        private readonly bool _rtl, _roll, _en, _hindi;
        /// <summary>
        /// The floor that the size steps in FitLine, ExpandReport and the smaller caption sizes
        /// never go below. PrintRules takes it from the roll flag.
        /// </summary>
        private readonly int _minFont;

        /// <summary>The synthetic binding the lines table places a whole
        /// result in. The engine gives it the real columns.</summary>
        public const string ReportColumns = "Report.Columns";

        /// <summary>
        /// Prefix for frame ids that cover a whole band, as in "band:" plus the band id. TableFrame
        /// keeps its combined table frame under "band:#table".
        /// </summary>
        public const string BandKey = "band:";

        /// <summary>
        /// A null options object is replaced by a default one, so later reads such as _o.CopyNo,
        /// _o.Preview and _o.ReserveMarker need no null checks.
        /// </summary>
        private LayoutEngine(Tpl t, PrintData d, IPrintMeasurer m, LayoutOptions o)
        {
            _t = t; _d = d; _m = m; _o = o ?? new LayoutOptions();
            _rtl = t.Direction != "Ltr";
            _roll = t.Roll;
            _en = t.Language == "ArEn";
            _minFont = PrintRules.MinFont(_roll);
            _hindi = t.Digits == "Hindi";
        }

        /// <summary>
        /// The only entry point. It builds the engine and runs a single layout.
        /// </summary>
        public static DisplayList Lay(Tpl t, PrintData d, IPrintMeasurer m, LayoutOptions o)
        {
            return new LayoutEngine(t, d, m, o).Run();
        }

        // ----------------------------------------------------------- style

        private string Color(string c) { return c == "accent" ? _t.Accent : string.IsNullOrEmpty(c) ? "#000000" : c; }
        /// <summary>
        /// Unlike Color, which falls back to "#000000", a null fill becomes the empty string, which
        /// the items treat as no fill. "accent" resolves to the template accent in both methods.
        /// </summary>
        private string FillOf(string c) { return c == "accent" ? _t.Accent : (c ?? ""); }

        /// <summary>
        /// Style fallbacks: a missing style or font name takes the template family, and a size of
        /// zero or less takes the template BaseSize.
        /// </summary>
        private string Font(TplStyle s) { return s == null || string.IsNullOrEmpty(s.Font) ? _t.FontFamily : s.Font; }
        private int Size(TplStyle s) { return s != null && s.Size > 0 ? s.Size : _t.BaseSize; }

        /// <summary>Start/End resolved against the reading order.</summary>
        private string Abs(string a)
        {
            // Maps Start and End to a physical edge. With _rtl true, "Start" gives startLeft true,
            // which equals _rtl, so it returns "Right". "End" gives "Left". In LTR the result is
            // the other way round. Null or empty alignment counts as Start.
            if (a == "Center") return "Center";
            // In an RTL layout "Start" is the right edge.
            bool startLeft = a != "End";
            if (startLeft == _rtl) return "Right"; else return "Left";
        }

        // ------------------------------------------------------------ text

        private bool Locked(string binding) { return PrintRules.ConditionOf(_t.Family, binding) != null; }
        /// <summary>
        /// The ids of the print rules attached to a binding in the template's family. Every text
        /// item carries them in its Rules array.
        /// </summary>
        private string[] RulesOf(string binding) { return PrintRules.RulesOf(_t.Family, binding).Select(r => r.Id).ToArray(); }

        /// <summary>
        /// Money, quantity and percent fields all count as money here. Table cells with such a
        /// binding must fit on one line, and the item's Money flag is set. A binding the catalogue
        /// does not know gives false.
        /// </summary>
        private static bool IsMoney(string binding)
        {
            PrintField f = PrintCatalogue.Get(binding);
            return f != null && (f.Type == PrintFieldType.Money || f.Type == PrintFieldType.Qty || f.Type == PrintFieldType.Percent);
        }

        /// <summary>
        /// True only for catalogue fields flagged Ltr. Such values are kept as one unbroken line
        /// and embedded when they sit inside RTL text.
        /// </summary>
        private static bool IsLtr(string binding)
        {
            PrintField f = PrintCatalogue.Get(binding);
            return f != null && f.Ltr;
        }

        /// <summary>Bilingual caption text, one or two languages, Arabic
        /// first.</summary>
        private string Cap(string ar, string en, string sep)
        {
            // Example with _en on: Arabic "X", English "Y" and separator " / " give "X / Y". When
            // English is off, or its text is empty, only the Arabic is returned, even if that is
            // empty. If only the Arabic is empty, the English stands alone.
            if (!_en || string.IsNullOrEmpty(en)) return ar ?? "";
            if (!string.IsNullOrEmpty(ar)) return ar + sep + en;
            return en;
        }

        /// <summary>An LTR value inside RTL text is embedded, or the Arabic
        /// reorders its digits.</summary>
        private static string Embed(string v, string binding)
        {
            // Wraps the value in U+202A (left-to-right embedding) and U+202C (pop directional
            // formatting). An empty value, or a binding not flagged LTR, is returned unchanged, so
            // no stray marks are added.
            if (!IsLtr(binding) || v.Length == 0) return v;
            return "\u202A" + v + "\u202C";
        }

        /// <summary>True when the text holds a character of the Arabic
        /// block.</summary>
        private static bool HasArabic(string s)
        {
            // Scans for any code unit in U+0600–U+06FF. Null is treated as empty and gives false.
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c >= '\u0600' && c <= '\u06FF') return true;
            }
            return false;
        }

        /// <summary>
        /// Converts digits with TplDigits.ToHindi when the template asks for Hindi digits, and
        /// leaves the text untouched otherwise.
        /// </summary>
        private string H(string s) { return _hindi ? TplDigits.ToHindi(s) : s; }

        /// <summary>
        /// The single factory for text items. It resolves font, color and alignment, and attaches
        /// rules and the money flag from the binding. Callers set the height afterwards from WrapH
        /// or FitLine.
        /// </summary>
        private DlItem Txt(string text, int x, int y, int w, int h, TplStyle st, int size, bool bold, string align,
                           bool rtl, string binding, bool wrap)
        {
            // A line with no Arabic character is laid LTR even in an RTL template, so Latin-only
            // or digit-only text keeps its natural order.
            if (rtl && !HasArabic(text)) rtl = false;
            // Bindings ending in "Email" skip digit conversion. Every other text, captions
            // included, passes through H.
            if (!(binding ?? "").EndsWith("Email", StringComparison.Ordinal)) text = H(text);
            DlItem it = new DlItem();
            it.Kind = DlKind.Text; it.Text = text; it.X = x; it.Y = y; it.W = w; it.H = h;
            it.Font = Font(st); it.Size = size; it.Bold = bold; it.Align = Abs(align); it.Rtl = rtl;
            it.Color = Color(st != null ? st.Color : null);
            it.Binding = binding ?? "";
            it.Rules = RulesOf(binding);
            it.Money = IsMoney(binding);
            it.Wrap = wrap;
            return it;
        }

        /// <summary>A one-line text that must fit its width. Step down the size,
        /// not below the minimum font, until it does; mark clipping when it
        /// runs out.</summary>
        private int FitLine(DlItem it, bool mustFit)
        {
            // Measures the text unwrapped (width 0) and returns its height when it already fits
            // the item width.
            TextSize ts = _m.Measure(it.Text, it.Font, it.Size, it.Bold, 0);
            if (ts.W <= it.W) return ts.H;
            if (mustFit)
            {
                int size = it.Size;
                // Steps down by 5 at a time. Example: size 40 with a minimum of 20 tries 35, 30,
                // 25 and 20, then stops because 15 < 20. The first size that fits is kept.
                while (size - 5 >= _minFont)
                {
                    size -= 5;
                    ts = _m.Measure(it.Text, it.Font, size, it.Bold, 0);
                    if (ts.W <= it.W) { it.Size = size; return ts.H; }
                }
                // When nothing fits, the size ends at the minimum, here 20. If the item started
                // below the minimum, say 18, the loop never ran and Math.Min keeps 18, so the size
                // is never raised. The item is flagged Clipped.
                it.Size = Math.Min(it.Size, Math.Max(_minFont, size));
                it.Clipped = true;
                return _m.Measure(it.Text, it.Font, it.Size, it.Bold, 0).H;
            }
            // When mustFit is false, an overlong line keeps its size and returns its height
            // unwrapped, with no clipping mark.
            return ts.H;
        }

        /// <summary>
        /// Sets Wrap so the item is drawn wrapped as it was measured. The width floor of 10 keeps a
        /// zero or negative width from being passed to the measurer.
        /// </summary>
        private int WrapH(DlItem it)
        {
            it.Wrap = true;
            return _m.Measure(it.Text, it.Font, it.Size, it.Bold, Math.Max(10, it.W)).H;
        }

        // ----------------------------------------------------- conditions

        private bool ElementVisible(TplElement e, bool copy)
        {
            // Block and Text elements use their own VisibleWhen. Every other type prefers the
            // family rule condition for its binding and uses VisibleWhen only when the family has
            // none.
            string w = e.Type == "Block" || e.Type == "Text"
                ? e.VisibleWhen : (PrintRules.ConditionOf(_t.Family, e.Binding) ?? e.VisibleWhen);
            // Page-based conditions pass here. LayBand then hides the element by page number or
            // last-page flag.
            if (w == "FirstPage" || w == "LastPage") return true; // handled positionally
            // An unbound block tests its condition against the binding of its first visible row,
            // or "" when no row is visible.
            string b = (e.Type == "Block" && string.IsNullOrEmpty(e.Binding))
                ? (e.Rows.Where(r => r.Visible).Select(r => r.Binding).FirstOrDefault() ?? "")
                : e.Binding;
            return _d.Cond(w, b, copy);
        }

        // ------------------------------------------------------- rendering

        private sealed class Rendered
        {
            /// <summary>
            /// Bottom of the content in element coordinates. For blocks this includes the padding,
            /// so LayBand compares it directly with the element height.
            /// </summary>
            public int Need;                        // height the content wants
            public List<DlItem> Items = new List<DlItem>();
        }

        /// <summary>Render one element to its natural size. Shrink-to-fit,
        /// truncation and growth are decided outside, at the band.</summary>
        private Rendered Render(TplElement e)
        {
            // Items are laid at element-relative coordinates, with the origin at the element's
            // top-left. LayBand adds the band and element offsets later. An unknown Type yields no
            // items and a Need of 0.
            Rendered r = new Rendered();
            TplStyle st = e.Style ?? new TplStyle();

            switch (e.Type)
            {
                case "Block":
                    RenderBlock(e, r);
                    break;

                case "Field":
                {
                    // A lone field is laid as a one-row block, so it gets the same caption,
                    // embedding and fitting rules as block rows. The format defaults to "List".
                    TplRow row = new TplRow { Binding = e.Binding, CaptionAr = e.CaptionAr,
                        CaptionEn = e.CaptionEn, Bold = st.Bold, Size = st.Size };
                    RenderRows(e, new List<TplRow> { row },
                               !string.IsNullOrEmpty(e.Format) ? e.Format : "List", 0, e.W, r, 0);
                    break;
                }

                case "Text":
                {
                    // An empty text yields nothing and Need 0, so LayBand can shrink the element
                    // on a roll.
                    if (string.IsNullOrEmpty(e.Text)) break;
                    DlItem it = Txt(e.Text, 0, 0, e.W, e.H, st, Size(st), st.Bold, st.Align, _rtl, "", true);
                    // With CanGrow the item takes the taller of its declared and wrapped heights.
                    // Otherwise it keeps the declared height, and LayBand marks it clipped if the
                    // content needs more.
                    it.H = e.CanGrow ? Math.Max(e.H, WrapH(it)) : e.H;
                    r.Items.Add(it);
                    r.Need = it.H;
                    break;
                }

                case "QR":
                    RenderQr(e, r);
                    break;

                case "Barcode":
                {
                    // An empty barcode value draws nothing. Need stays 0, and LayBand reads that
                    // as content shorter than the element.
                    string content = _d.Text(e.Binding);
                    if (content.Length == 0) break;
                    // The payload travels; the host draws the bars. The human
                    // line is text and therefore measurable here.
                    bool readable = (e.Format ?? "").Contains("text");
                    // The human-readable line is measured only when the element's Format contains
                    // "text". The bars take the element height minus that line.
                    int textH = readable ? _m.Measure(content, Font(st), Size(st), false, 0).H : 0;
                    DlItem bc = new DlItem();
                    bc.Kind = DlKind.Barcode; bc.X = 0; bc.Y = 0; bc.W = e.W; bc.H = e.H - textH;
                    bc.Payload = content; bc.Binding = ""; bc.Rules = new string[0];
                    r.Items.Add(bc);
                    if (readable)
                    {
                        // The readable line sits under the bars, centered and LTR. It is bound to
                        // the element's binding, so its rules and money flag apply.
                        DlItem hr = Txt(content, 0, e.H - textH, e.W, textH, st, Size(st), false, "Center", false, e.Binding, false);
                        // Txt has already passed the text through H, so this assignment puts back
                        // the raw content.
                        hr.Text = content; // a barcode line is Latin, never Hindi
                        r.Items.Add(hr);
                    }
                    r.Need = e.H;
                    break;
                }

                case "Image":
                    // An image with a stored hash carries it as payload. The company logo instead
                    // carries no payload, only the Company.Logo binding, and only when logo bytes
                    // are present. Either way the declared height is the need.
                    if (!string.IsNullOrEmpty(e.ImageHash))
                    {
                        DlItem im = new DlItem();
                        im.Kind = DlKind.Image; im.X = 0; im.Y = 0; im.W = e.W; im.H = e.H;
                        im.Payload = e.ImageHash; im.Binding = ""; im.Align = Abs(st.Align);
                        r.Items.Add(im);
                    }
                    else if (e.Binding == "Company.Logo" && _d.Logo != null && _d.Logo.Length > 0)
                    {
                        DlItem im = new DlItem();
                        im.Kind = DlKind.Image; im.X = 0; im.Y = 0; im.W = e.W; im.H = e.H;
                        im.Binding = e.Binding; im.Align = Abs(st.Align);
                        r.Items.Add(im);
                    }
                    r.Need = e.H;
                    break;

                case "Line":
                    r.Items.Add(new DlItem { Kind = DlKind.Line, X = 0, Y = 0, W = e.W, H = e.H,
                        Stroke = Math.Max(1, st.Border), Color = Color(st.Color) });
                    r.Need = e.H;
                    break;

                case "Box":
                    // A box keeps the style border as its stroke, 0 included, with a fill that
                    // resolves "accent".
                    r.Items.Add(new DlItem { Kind = DlKind.Rect, X = 0, Y = 0, W = e.W, H = e.H,
                        Stroke = st.Border, Color = Color(st.Color), Fill = FillOf(st.Fill) });
                    r.Need = e.H;
                    break;

                case "PageNumber":
                {
                    // Carries the "{page}" token. Run replaces it once the page count is known,
                    // with "1 of 1" wording on a roll.
                    DlItem it = Txt("{page}", 0, 0, e.W, e.H, st, Size(st), false, st.Align, _rtl, "", false);
                    it.Renderer = false;
                    r.Items.Add(it);
                    r.Need = e.H;
                    break;
                }
            }

            // Stamps the element's id and Z order on every item, including those built by
            // RenderBlock and RenderRows.
            foreach (DlItem i in r.Items) { i.ElementId = e.Id; i.Z = e.Z; }
            return r;
        }

        private void RenderQr(TplElement e, Rendered r)
        {
            TplStyle st = e.Style ?? new TplStyle();
            // The code is square, using the smaller side. Example: W 300, H 200 and Center
            // alignment give side 200 and x 50. Right alignment gives x 100, and Left gives 0.
            int side = Math.Min(e.W, e.H);
            string a = Abs(st.Align);
            int x = a == "Center" ? (e.W - side) / 2 : (a == "Left" ? 0 : e.W - side);

            // A QR code item carries the payload from the data and the rules of Tax.QrPayload.
            if (_d.Qr == QrState.Code)
            {
                r.Items.Add(new DlItem { Kind = DlKind.Qr, X = x, Y = 0, W = side, H = side,
                    Payload = _d.QrPayload, Binding = "Tax.QrPayload", Rules = RulesOf("Tax.QrPayload"),
                    Color = Color(st.Color), Fill = FillOf(st.Fill) });
                r.Need = Math.Max(e.H, side);
                return;
            }

            // Omitted / failed: a visible word, never a half-written code.
            if (_d.Qr != QrState.None && _d.QrText.Length > 0)
            {
                DlItem it = Txt(_d.QrText, 0, 0, e.W, e.H, st,
                    Math.Max(_minFont, Size(st) - 10), false, "Center", true, "Tax.QrPayload", true);
                it.Color = "#555555";
                it.H = Math.Max(e.H, WrapH(it));
                r.Items.Add(it);
                r.Need = it.H;
            }
        }

        // ------------------------------------------------------- blocks

        private static int Pad(TplStyle s) { return s.Border > 0 || !string.IsNullOrEmpty(s.Fill) ? 15 : 0; }

        /// <summary>
        /// Lays the block top-down with a running y that starts at the padding: 15 when the block
        /// has a border or fill, otherwise 0. The inner width leaves that padding on both sides.
        /// </summary>
        private void RenderBlock(TplElement e, Rendered r)
        {
            TplStyle st = e.Style ?? new TplStyle();
            int pad = Pad(st);
            int y = pad;
            int iw = e.W - 2 * pad;
            List<DlItem> content = new List<DlItem>();

            // The lines table draws nothing here. Run builds it through Table, TableHeader and
            // TableRow, and LayBand skips such elements entirely.
            if (e.BlockKind == "LinesTable") { return; } // own surface

            // A logo block fills the element box, and only when logo bytes exist. Its need is
            // always the declared height.
            if (e.BlockKind == "Logo")
            {
                if (_d.Logo != null && _d.Logo.Length > 0)
                    r.Items.Add(new DlItem { Kind = DlKind.Image, X = 0, Y = 0, W = e.W, H = e.H,
                        Binding = "Company.Logo", Align = Abs(st.Align) });
                r.Need = e.H; return;
            }

            if (e.BlockKind == "QR")
            {
                // A temporary element with the fixed Tax.QrPayload binding lets a QR block reuse
                // RenderQr. It copies the id, size and style of the block.
                TplElement q = new TplElement { Id = e.Id, W = e.W, H = e.H, Style = st, Binding = "Tax.QrPayload" };
                RenderQr(q, r);
                return;
            }

            string capText = Cap(e.CaptionAr, e.CaptionEn, " / ");
            if (capText.Length > 0)
            {
                bool colored = st.Fill == "accent";
                DlItem cap = Txt(capText, pad, y, iw, 0, st, Size(st), true, "Center", _rtl, "", true);
                // The caption band is the wrapped caption height plus 12. A rectangle of the same
                // height lies behind it, filled with the accent or a neutral tint, and the caption
                // text is white on the accent.
                cap.H = WrapH(cap) + 12;
                cap.Color = colored ? "#FFFFFF" : Color(st.Color);
                content.Add(new DlItem { Kind = DlKind.Rect, X = pad, Y = y, W = iw, H = cap.H,
                    Fill = colored ? _t.Accent : "#E6E9EF" });
                content.Add(cap);
                // Leaves an 8-unit gap between the caption band and what follows.
                y += cap.H + 4 + 4;
            }

            if (!string.IsNullOrEmpty(e.Text))
            {
                // Free text is printed only for Terms, FooterText and Notes blocks. Any other kind
                // ignores its Text.
                if (e.BlockKind == "Terms" || e.BlockKind == "FooterText" || e.BlockKind == "Notes")
                {
                    DlItem t = Txt(e.Text, pad, y, iw, 0, st, Size(st), st.Bold, st.Align, _rtl, "", true);
                    t.H = WrapH(t);
                    content.Add(t);
                    y += t.H + 6;
                }
            }

            if (e.BlockKind == "TaxSummary")
            {
                // The tax summary replaces the rows entirely for this kind. It returns the y below
                // its last row.
                y = RenderTaxSummary(e, pad, y, iw, content);
            }
            else
            {
                // A block's own Format picks its rendering; otherwise the kind
                // decides.
                string fmt;
                // Example: a Totals block with no Format is laid as "Pairs". A Title block is laid
                // as "Stack", and any other kind as "List". An explicit Format such as "Grid:3"
                // overrides all of these.
                if (!string.IsNullOrEmpty(e.Format))
                    fmt = e.Format;
                else if (e.BlockKind == "Totals" || e.BlockKind == "Payment")
                    fmt = "Pairs";
                else if (e.BlockKind == "Title")
                    fmt = "Stack";
                else
                    fmt = "List";
                // Only visible rows are kept, sorted by Order.
                List<TplRow> rows = e.Rows.Where(x => x.Visible).OrderBy(x => x.Order).ToList();
                Rendered rr = new Rendered();
                // The rows render into their own Rendered starting at y. Its Need is an absolute
                // bottom, so taking the maximum keeps y from moving up when no row has a value.
                RenderRows(e, rows, fmt, pad, iw, rr, y);
                content.AddRange(rr.Items);
                y = Math.Max(y, rr.Need);
            }

            // Bottom padding, equal to the top padding.
            y += pad;

            // Frame.
            if (st.Border > 0 || !string.IsNullOrEmpty(st.Fill))
                content.Insert(0, new DlItem { Kind = DlKind.Rect, X = 0, Y = 0, W = e.W, H = Math.Max(y, e.H),
                    Stroke = st.Border, Color = "#555555", Fill = st.Fill == "accent" ? "" : FillOf(st.Fill) });

            // r arrived from Render with no items, so after this AddRange the frame, when present,
            // is r.Items[0].
            r.Items.AddRange(content);
            r.Need = y;
            if (st.Border > 0 || !string.IsNullOrEmpty(st.Fill))
                r.Items[0].H = Math.Max(r.Need, e.H);
        }

        /// <summary>Caption and value rows, laid as a grid, a phrase, pairs or
        /// lines; RTL mirrors the columns.</summary>
        private void RenderRows(TplElement e, List<TplRow> rows, string fmt, int x0, int w, Rendered r, int y0)
        {
            TplStyle st = e.Style ?? new TplStyle();
            int y = y0;

            // Pairs put the English caption on its own line under the Arabic. The other formats
            // join the two with " / ".
            string capSep = fmt == "Pairs" ? "\n" : " / ";
            List<KeyValuePair<TplRow, string[]>> cells = new List<KeyValuePair<TplRow, string[]>>();
            foreach (TplRow row in rows)
            {
                string cap = Cap(row.CaptionAr, row.CaptionEn, capSep);
                // One row per tax rate, the rate added to the caption.
                if (row.Binding == "Totals.TaxableByRate")
                {
                    // Each tax rate becomes its own cell. Category "S" appends its rate, so 15
                    // gives " 15%" and 0.5 gives " 0.5%" under the "0.##" format. Any other
                    // category appends its category text in parentheses. The amount is the rate's
                    // taxable base.
                    foreach (TaxRow tr in _d.TaxRows)
                    {
                        string rate = tr.Category == "S"
                            ? " " + tr.Rate.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                            : " (" + PrintData.CategoryText(tr.Category, tr.Rate) + ")";
                        cells.Add(new KeyValuePair<TplRow, string[]>(row,
                            new string[] { Cap(row.CaptionAr + rate, row.CaptionEn, capSep), PrintData.Format(tr.Taxable, row.Binding) }));
                    }
                    continue;
                }
                // One row per tender method.
                if (row.Binding == "Pay.Tenders")
                {
                    // Each tender becomes a cell with its key as the caption, not bilingual, and
                    // the amount formatted as Pay.Total.
                    foreach (KeyValuePair<string, decimal> kv in _d.Tenders)
                        cells.Add(new KeyValuePair<TplRow, string[]>(row,
                            new string[] { kv.Key, PrintData.Format(kv.Value, "Pay.Total") }));
                    continue;
                }
                string value = _d.Text(row.Binding);
                // The document title rows print without their caption.
                if (row.Binding == "Doc.KindTitle" || row.Binding == "Doc.KindTitleEn") cap = "";
                // Only an empty value hides its row.
                if (value.Length == 0) continue;
                cells.Add(new KeyValuePair<TplRow, string[]>(row, new string[] { cap, value }));
            }

            // "Grid:N" gives N equal columns. Example: "Grid:3" on width 900 gives cw 300. A
            // non-number or a value under 1 falls back to 2 columns.
            if (fmt.StartsWith("Grid:"))
            {
                int nc;
                if (!int.TryParse(fmt.Substring(5), out nc) || nc < 1) nc = 2;
                int cw = w / nc;
                int col = 0, ry = y0, rTop = 0;
                List<DlItem> grid = new List<DlItem>();
                foreach (KeyValuePair<TplRow, string[]> c in cells)
                {
                    // When a row is full, the next row starts below the tallest cell of the
                    // previous one, and the tallest-cell tracker resets.
                    if (col == nc) { y = ry + rTop; ry = y; rTop = 0; col = 0; }
                    // In RTL the first cell is at the right. With x0 0, w 900 and 3 columns, cells
                    // 0, 1 and 2 start at x 600, 300 and 0.
                    int cx = _rtl ? x0 + w - (col + 1) * cw : x0 + col * cw;
                    int fsize = c.Key.Size > 0 ? c.Key.Size : Size(st);
                    // Each cell is inset 10 on both sides and 6 from the top. Its caption is 10
                    // smaller (never below the minimum), grey and wrapped. An empty caption takes
                    // no height.
                    DlItem cap = Txt(c.Value[0], cx + 10, ry + 6, cw - 20, 0, st, Math.Max(_minFont, fsize - 10),
                                     false, "Start", _rtl, "", true);
                    cap.Color = "#555555";
                    cap.H = c.Value[0].Length > 0 ? WrapH(cap) : 0;
                    cap.Rules = RulesOf(c.Key.Binding);
                    // The value sits under the caption with a 4-unit gap, or at the cell top when
                    // there is no caption. It is bold at the row or style size, and marked RTL
                    // only when the field is not LTR.
                    DlItem val = Txt(c.Value[1], cx + 10, ry + 6 + cap.H + (cap.H > 0 ? 4 : 0), cw - 20, 0,
                                     st, fsize, true, "Start", (!IsLtr(c.Key.Binding) && _rtl), c.Key.Binding, false);
                    val.Caption = c.Key.CaptionAr ?? "";
                    // An LTR value stays one unbroken line.
                    if (IsLtr(c.Key.Binding)) val.H = FitLine(val, true);
                    else val.H = WrapH(val);
                    if (IsLtr(c.Key.Binding)) val.Align = _rtl ? "Right" : "Left";
                    // Cell height is caption plus gap plus value plus 12 of padding. Example:
                    // caption 30 and value 40 give 30 + 4 + 40 + 12 = 86.
                    int cbot = cap.H + (cap.H > 0 ? 4 : 0) + val.H + 12;
                    rTop = Math.Max(rTop, cbot);
                    if (cap.H > 0) grid.Add(cap);
                    grid.Add(val);
                    col++;
                }
                // The row is as tall as its tallest cell.
                if (cells.Count > 0) y = ry + rTop;
                // Ceiling division: 5 cells in 2 columns give 3 rows.
                int rows2 = (cells.Count + nc - 1) / nc;

                // With a border, an outer rectangle covers the whole grid, and one vertical
                // divider is drawn at each column boundary after the first.
                if (rows2 > 0 && st.Border > 0)
                {
                    r.Items.Add(new DlItem { Kind = DlKind.Rect, X = x0, Y = y0, W = w, H = y - y0,
                        Stroke = Math.Max(2, st.Border), Color = "#888888" });
                    for (int gc = 1; gc < nc; gc++)
                        r.Items.Add(new DlItem { Kind = DlKind.Line, X = x0 + gc * cw, Y = y0, W = 0, H = y - y0,
                            Stroke = 2, Color = "#AAAAAA" });
                }

                // The frame and dividers are added before the cells, so they come first in the
                // item list.
                r.Items.AddRange(grid);
                r.Need = y;
                return;
            }

            if (fmt == "Phrase")
            {
                // With no cells the need is the starting y, so the block keeps its padding only.
                if (cells.Count == 0) { r.Need = y; return; }
                TplRow first = cells[0].Key;
                // All cells join into one centered paragraph, separated by a padded middle dot.
                // Each value is embedded so LTR values keep their order inside Arabic text.
                string phrase = string.Join("   ·   ", cells.Select(x => (x.Value[0].Length > 0 ? x.Value[0] + " " : "")
                                                                         + Embed(x.Value[1], x.Key.Binding)).ToArray());
                // The binding, and with it the rules and money flag, is attached only when the
                // phrase holds a single cell, since a joined phrase has no single binding.
                DlItem it = Txt(phrase, x0, y, w, 0, st, Size(st), st.Bold, string.IsNullOrEmpty(st.Align) ? "Center" : st.Align, _rtl,
                                cells.Count == 1 ? first.Binding : "", true);
                it.H = WrapH(it) + 6;
                r.Items.Add(it); r.Need = y + it.H;
                return;
            }

            foreach (KeyValuePair<TplRow, string[]> cell in cells)
            {
                TplRow row = cell.Key;
                string cap = cell.Value[0], value = cell.Value[1];
                int size = row.Size > 0 ? row.Size : Size(st);
                bool bold = row.Bold;

                // Pairs give the caption 62% of the width. With w 1000, the caption gets 620 and
                // the value 380. In RTL the caption goes to the right, at x0 + 380, and the value
                // to the left.
                if (fmt == "Pairs")
                {
                    int capW = (int)(w * 0.62);
                    int valW = w - capW;
                    DlItem c = Txt(cap, _rtl ? x0 + valW : x0, y, capW, 0, st, size, bold, "Start", _rtl, "", true);
                    c.H = cap.Length == 0 ? 0 : WrapH(c);
                    c.Rules = RulesOf(row.Binding);
                    DlItem v = Txt(value, _rtl ? x0 : x0 + capW, y, valW, 0, st, size, bold, "End",
                                   (!IsLtr(row.Binding) && _rtl), row.Binding, (!IsLtr(row.Binding)));
                    v.Caption = row.CaptionAr ?? "";
                    // The value sits on the outer edge of its column.
                    v.Align = _rtl ? "Left" : "Right";
                    // An LTR value is fitted to one line and any other value wraps. Both cells
                    // take the taller height plus 8, so their baselines and rules line up.
                    int vh = IsLtr(row.Binding) ? FitLine(v, true) : WrapH(v);
                    int th = Math.Max(c.H, vh) + 8;
                    c.H = th; v.H = th;
                    if (cap.Length > 0) r.Items.Add(c);
                    r.Items.Add(v);
                    y += th;
                    continue;
                }

                bool stack = fmt == "Stack";
                // The document title prints at the template's title size, bold.
                if (stack && row.Binding == "Doc.KindTitle")
                {
                    // A title row without its own size uses the template's title size.
                    size = row.Size > 0 ? row.Size : _t.TitleSize;
                    bold = true;
                }
                // A captioned row reads "caption: value", with the value embedded. An uncaptioned
                // row is the bare value.
                string s = (cap.Length > 0 ? cap + ": " + Embed(value, row.Binding) : (IsLtr(row.Binding) ? value : value));
                // An uncaptioned LTR value is set as one line at the reading
                // start.
                bool esc = cap.Length == 0 && IsLtr(row.Binding);
                DlItem it = Txt(s, x0, y, w, 0, st, size, bold,
                                stack ? st.Align : (esc ? "Start" : "Start"),
                                !esc && _rtl, row.Binding, true);
                // Stacked rows are centered unless the style names an alignment.
                if (stack) it.Align = Abs(string.IsNullOrEmpty(st.Align) ? "Center" : st.Align);
                if (esc && !stack) it.Align = _rtl ? "Right" : "Left";
                it.Caption = row.CaptionAr ?? "";
                // Every list row adds 6 of spacing below its text.
                it.H = esc ? FitLine(it, true) + 6 : WrapH(it) + 6;
                r.Items.Add(it);
                y += it.H;
            }

            r.Need = y;
        }

        /// <summary>The per-rate analysis: code and rate, amount without tax,
        /// tax, and amount with tax, one row per rate and a total row.</summary>
        private int RenderTaxSummary(TplElement e, int x0, int y, int w, List<DlItem> items)
        {
            // Headers use the style size minus 5, never below the minimum. The cells use the full
            // size.
            TplStyle st = e.Style ?? new TplStyle();
            int size = Size(st);
            int sz = Math.Max(_minFont, size - 5);
            string[] hd = { Cap("الرمز / النسبة", "Code", "\n"),
                            Cap("بدون الضريبة", "Ex VAT", "\n"),
                            Cap("الضريبة", "VAT", "\n"),
                            Cap("شامل الضريبة", "Inc VAT", "\n") };
            // Narrow paper shows only the first three columns.
            int nc = w < 1000 ? 3 : 4;
            int cw = w / nc;
            // Column x mirrors in RTL, so column 0, the code, is at the right edge.
            Func<int, int> X = i => _rtl ? x0 + w - (i + 1) * cw : x0 + i * cw;

            int ch = 0;
            var hds = new List<DlItem>();
            for (int i = 0; i < nc; i++)
            {
                DlItem h = Txt(hd[i], X(i) + 6, y, cw - 12, 0, st, sz, true, "Center", _rtl, "", true);
                // Each header is wrapped with 8 of padding. All headers take the tallest height,
                // over a tinted band of the same height.
                h.H = WrapH(h) + 8; ch = Math.Max(ch, h.H); hds.Add(h);
            }
            items.Add(new DlItem { Kind = DlKind.Rect, X = x0, Y = y, W = w, H = ch, Fill = "#E6E9EF" });
            foreach (DlItem h in hds) { h.H = ch; items.Add(h); }
            y += ch;

            // Lays one row at the captured y and advances it. The code cell wraps; the amount
            // cells must fit one line. The row height is the tallest cell plus 8, and a rule is
            // drawn at its foot.
            Action<string, decimal?, decimal, decimal, decimal, bool> row = (code, rate, ex, vat, inc, bold) =>
            {
                string[] cells = { code, PrintData.Format(ex, "Totals.TaxSummary"),
                                   PrintData.Format(vat, "Totals.TaxSummary"),
                                   PrintData.Format(inc, "Totals.TaxSummary") };
                int rh = 0;
                var rowItems = new List<DlItem>();
                for (int i = 0; i < nc; i++)
                {
                    DlItem cell = Txt(cells[i], X(i) + 6, y, cw - 12, 0, st, size, bold, "Center",
                                      i == 0 && _rtl, "Totals.TaxSummary", false);
                    // The code cell shares the Totals.TaxSummary binding but is not treated as
                    // money.
                    if (i == 0) cell.Money = false;
                    cell.H = i == 0 ? WrapH(cell) : FitLine(cell, true);
                    rh = Math.Max(rh, cell.H + 8);
                    rowItems.Add(cell);
                }
                foreach (DlItem c in rowItems) { c.H = rh; items.Add(c); }
                // A rule at every row's foot.
                items.Add(new DlItem { Kind = DlKind.Line, X = x0, Y = y + rh, W = w, H = 0,
                    Stroke = 2, Color = "#BBBBBB" });
                y += rh;
            };

            // One row per tax rate. The code cell is the category in quotes, followed by the rate
            // for "S" or the category text otherwise.
            foreach (TaxRow tr in _d.TaxRows)
                row("\"" + tr.Category + "\" " + (tr.Category == "S"
                        ? tr.Rate.ToString("0.##", CultureInfo.InvariantCulture) + "%"
                        : PrintData.CategoryText(tr.Category, tr.Rate)),
                    tr.Rate, tr.Taxable, tr.Vat, tr.Gross, false);
            // The total row is added only when subtotal, VAT total and total are all decimals. Its
            // label comes from localisation, and it is bold.
            object stTot = _d.Get("Totals.SubTotal"), vtTot = _d.Get("Totals.VatTotal"), gt = _d.Get("Totals.Total");
            if (stTot is decimal && vtTot is decimal && gt is decimal)
                row(L.In(true, "prt2.total"), null, (decimal)stTot, (decimal)vtTot, (decimal)gt, true);

            return y;
        }

        // ---------------------------------------------------------- table

        private sealed class Tbl
        {
            /// <summary>
            /// E is the table element. Cols are the shown columns after report expansion, with
            /// matching Xs and Ws in element coordinates. RowH is a minimum row height from Format,
            /// and FontSize is 0 unless report fitting changed the size.
            /// </summary>
            public TplElement E;
            public List<TplColumn> Cols;
            public int[] Xs, Ws;
            public bool Stacked, Grid, Zebra;
            public int RowH, FontSize;
            /// <summary>The zebra fill, a "#RRGGBB" from the table's own
            /// Format.</summary>
            public string ZFill = "#F4F6F9";
        }

        private Tbl Table(TplElement e)
        {
            int fs;
            // Columns are kept when visible and passed by their rule condition, sorted by Order,
            // then a report placeholder is expanded into real columns.
            List<TplColumn> cols = ExpandReport(
                e.Columns.Where(c => c.Visible && ColumnShown(c)).OrderBy(c => c.Order).ToList(), e, out fs);
            Tbl t = new Tbl { E = e, Cols = cols, FontSize = fs };
            string fmt = e.Format ?? "";
            // Flags are plain substring tests on Format. Example: "grid;zebra;rowh:80" turns on
            // grid lines and zebra rows and sets RowH to 80.
            t.Stacked = fmt.Contains("stacked");
            t.Grid = fmt.Contains("grid");
            t.Zebra = fmt.Contains("zebra");
            foreach (string k in fmt.Split(';'))
            {
                int v;
                // rowh is clamped to 0–300, so "rowh:500" gives 300. zfill is accepted only as '#'
                // with six hex digits and is stored upper-cased; anything else keeps the default
                // tint.
                if (k.StartsWith("rowh:") && int.TryParse(k.Substring(5), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    t.RowH = Math.Max(0, Math.Min(300, v));
                else if (k.StartsWith("zfill:") && System.Text.RegularExpressions.Regex.IsMatch(k.Substring(6), "^#[0-9A-Fa-f]{6}$"))
                    t.ZFill = k.Substring(6).ToUpperInvariant();
            }

            // Fixed widths are kept, and flexible columns (width 0 or less) share the rest
            // equally. Example: W 1000 with widths 200, 300, 0, 0 gives 250 to each flexible
            // column.
            int total = cols.Where(c => c.Width > 0).Sum(c => c.Width);
            int flex = cols.Count(c => c.Width <= 0);
            int rest = Math.Max(0, e.W - total);
            int[] w = cols.Select(c => c.Width > 0 ? c.Width : (flex > 0 ? rest / flex : 0)).ToArray();
            int sum = w.Sum();
            // When fixed widths overrun the element, all are scaled down proportionally. Widths
            // 600 and 600 on W 1000 become 500 and 500. Integer division can leave a few units
            // unused.
            if (sum > e.W && sum > 0) for (int i = 0; i < w.Length; i++) w[i] = w[i] * e.W / sum;

            t.Ws = w;
            t.Xs = new int[w.Length];
            // In RTL the first column takes the right edge. Widths 200, 300 and 500 on W 1000 give
            // Xs 800, 500 and 0. In LTR they give 0, 200 and 500.
            int x = _rtl ? e.W : 0;
            for (int i = 0; i < w.Length; i++)
            {
                if (_rtl) { x -= w[i]; t.Xs[i] = x; }
                else { t.Xs[i] = x; x += w[i]; }
            }
            return t;
        }

        /// <summary>A column bound to the report becomes one column per result
        /// column. Each is measured to fit its cells; the font steps down when
        /// they do not fit, and what is left over goes to the text columns by
        /// weight.</summary>
        private List<TplColumn> ExpandReport(List<TplColumn> cols, TplElement e, out int fontSize)
        {
            // fontSize stays 0 unless the report forced a smaller size.
            fontSize = 0;
            // Without a report result, or without a Report.Columns placeholder, the list is
            // returned unchanged.
            if (_d.Report == null || _d.Report.Report == null
                || !cols.Any(c => c.Binding == ReportColumns)) return cols;

            ReportResult rr = _d.Report.Report;
            int n = rr.Columns.Count;
            // The columns this element already owns keep their widths.
            int owned = cols.Where(c => c.Binding != ReportColumns).Sum(c => Math.Max(0, c.Width));
            int room = Math.Max(0, e.W - owned);
            TplStyle st = e.Style ?? new TplStyle();
            string font = Font(st);

            // Non-text columns are measured on their three longest values and
            // a sample of their kind.
            List<string>[] cand = new List<string>[n];
            for (int i = 0; i < n; i++)
            {
                if (rr.Columns[i].Kind == ColKind.Text) continue;
                string key = "Rpt." + i.ToString(CultureInfo.InvariantCulture);
                cand[i] = _d.Lines.Select(x => _d.LineText(x, key)).Where(x => x.Length > 0)
                    .Distinct().OrderByDescending(x => x.Length).Take(3).ToList();
                ColKind k = rr.Columns[i].Kind;
                cand[i].Add(k == ColKind.Date ? "2026-12-31" : k == ColKind.Money ? "00,000.00" : "0000");
            }

            // The natural width of a column at a given size is its widest candidate, measured bold
            // after digit conversion, plus 22 of padding.
            Func<int, int[]> natural = sz =>
            {
                int[] n2 = new int[n];
                // Measured bold, the strongest face a cell uses.
                for (int i = 0; i < n; i++) if (cand[i] != null)
                    n2[i] = cand[i].Count == 0 ? 0 : cand[i].Max(x => _m.Measure(H(x), font, sz, true, 0).W) + 12 + 10;
                return n2;
            };

            int text = rr.Columns.Count(x => x.Kind == ColKind.Text);
            // Each text column reserves 120 units on a roll or 180 on paper before the font starts
            // shrinking.
            int split = text * (_roll ? 120 : 180);
            int size = st.Size > 0 ? st.Size : _t.BaseSize;
            int[] nat = natural(size);
            // Steps the font down by 5 while the natural widths and the reserve overrun the room.
            // It stops at the minimum font.
            while (nat.Sum() + split > room && size - 5 >= _minFont)
            {
                size -= 5;
                nat = natural(size);
            }
            if (size != (st.Size > 0 ? st.Size : _t.BaseSize)) fontSize = size;
            int sum = nat.Sum();
            int[] ws = new int[n];
            // When the columns still overrun, every width is scaled down. Example: natural 300 and
            // 200 in room 400 give 240 and 160. Text columns, with natural width 0, get 0 here,
            // and Math.Max later makes them 1.
            if (sum > room && sum > 0)
                for (int i = 0; i < n; i++) ws[i] = nat[i] * room / sum;
            else
            {
                for (int i = 0; i < n; i++) ws[i] = nat[i];
                // Otherwise the space left over goes to the text columns by their weight, with a
                // floor of 0.1. Example: room 1000, natural 300 and 200, and one text column give
                // that column 500.
                int extra = room - sum;
                float tw = rr.Columns.Where(x => x.Kind == ColKind.Text).Sum(x => Math.Max(0.1f, x.Weight));
                if (text > 0)
                {
                    for (int i = 0; i < n; i++)
                        if (rr.Columns[i].Kind == ColKind.Text)
                            ws[i] = (int)(extra * Math.Max(0.1f, rr.Columns[i].Weight) / tw);
                }
                else if (sum > 0)
                {
                    // With no text columns, the space left over is spread in proportion to natural
                    // width. Widths 300 and 200 in room 1000 become 600 and 400.
                    for (int i = 0; i < n; i++) ws[i] += extra * nat[i] / sum;
                }
            }

            List<TplColumn> expanded = new List<TplColumn>();
            foreach (TplColumn c in cols)
            {
                // The placeholder is replaced in place by one column per result column. Each is
                // bound "Rpt.i", headed by the report header, and at least 1 unit wide. Text
                // columns align Start, numeric ones End, and the rest Center.
                if (c.Binding != ReportColumns) { expanded.Add(c); continue; }
                for (int i = 0; i < n; i++)
                {
                    ReportColumn rc = rr.Columns[i];
                    string a = rc.Kind == ColKind.Text ? "Start" : (ReportCells.Numeric(rc.Kind) ? "End" : "Center");
                    expanded.Add(new TplColumn
                    {
                        Binding = "Rpt." + i.ToString(CultureInfo.InvariantCulture),
                        CaptionAr = rc.Header ?? "",
                        Width = Math.Max(1, ws[i]),
                        Align = a, Visible = true,
                        Order = expanded.Count + 1
                    });
                }
            }
            return expanded;
        }

        /// <summary>
        /// Resolves a "Rpt.N" binding to result column N. It gives null when there is no report,
        /// for other bindings, or when N is not an integer in range.
        /// </summary>
        private ReportColumn ReportCol(string binding)
        {
            int i;
            if (_d.Report == null || _d.Report.Report == null || binding == null
                || !binding.StartsWith("Rpt.", StringComparison.Ordinal)
                || !int.TryParse(binding.Substring(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                return null;
            return i < 0 || i >= _d.Report.Report.Columns.Count ? null : _d.Report.Report.Columns[i];
        }

        /// <summary>
        /// A column with no family condition, or with "Always", is shown. Otherwise the data
        /// decides, evaluated as for the original, with copy false.
        /// </summary>
        private bool ColumnShown(TplColumn c)
        {
            string w = PrintRules.ConditionOf(_t.Family, c.Binding);
            return w == null || w == "Always" || _d.Cond(w, c.Binding, false);
        }

        /// <summary>
        /// The free-text line columns. In horizontal rows they wrap, while all other columns are
        /// fitted to one line.
        /// </summary>
        private static bool WrapCol(string b)
        {
            return b == "Line.Description" || b == "Line.ItemCell"
                || b == "Line.NameEn" || b == "Line.Unit"
                || b == "Line.Note" || b == "Line.AccountName"
                || b == "Line.Memo" || b == "Line.PartyName";
        }

        /// <summary>
        /// Builds the header row in table coordinates. "nohead" and stacked tables get none, with
        /// height 0.
        /// </summary>
        private List<DlItem> TableHeader(Tbl t, out int h)
        {
            TplStyle st = t.E.Style ?? new TplStyle();
            List<DlItem> items = new List<DlItem>();
            h = 0;
            if ((t.E.Format ?? "").Contains("nohead") || t.Stacked)
            {
                h = 0; return items;
            }
            bool colored = st.Fill == "accent";
            List<DlItem> heads = new List<DlItem>();
            for (int i = 0; i < t.Cols.Count; i++)
            {
                TplColumn c = t.Cols[i];
                // Header captions are bilingual on two lines, bold and centered. They are 5
                // smaller than the table font, never below the minimum, and inset 6 on each side
                // of the column.
                DlItem it = Txt(Cap(c.CaptionAr, c.CaptionEn, "\n"), t.Xs[i] + 6, 0, t.Ws[i] - 12, 0, st,
                                Math.Max(_minFont, (t.FontSize > 0 ? t.FontSize : Size(st)) - 5), true, "Center", _rtl, "", true);
                it.Color = colored ? "#FFFFFF" : "#000000";
                it.Caption = c.CaptionAr ?? "";
                it.Binding = ""; // the caption is the header's own
                it.Rules = RulesOf(c.Binding);
                // Each header adds 10 of padding. The band is as tall as the tallest header.
                it.H = WrapH(it) + 10;
                h = Math.Max(h, it.H);
                heads.Add(it);
            }
            // The band first, so its fill lies under the header text.
            items.Add(new DlItem { Kind = DlKind.Rect, X = 0, Y = 0, W = t.E.W, H = h,
                Fill = colored ? _t.Accent
                    : (string.IsNullOrEmpty(st.Fill) ? "#E6E9EF" : FillOf(st.Fill)),
                Stroke = 2, Color = "#888888" });
            // Every header cell is stretched to the band height, so their frames line up.
            foreach (DlItem id in heads) { id.H = h; items.Add(id); }
            return items;
        }

        private List<DlItem> TableRow(Tbl t, Dictionary<string, object> line, int index, out int h)
        {
            TplStyle st = t.E.Style ?? new TplStyle();
            List<DlItem> items = new List<DlItem>();
            h = 0;
            // The reduced report font, when there is one, applies to every cell.
            int size = t.FontSize > 0 ? t.FontSize : Size(st);

            // ---- Stacked: the description on its own line, then
            //      "qty × price" side by side, then the other columns from the
            //      opposite edge.
            if (t.Stacked)
            {
                // The description, or item cell, takes a full-width first line. When the table has
                // neither, the row starts directly with the value runs.
                TplColumn descCol = t.Cols.FirstOrDefault(c => c.Binding == "Line.Description" || c.Binding == "Line.ItemCell");
                int y = 0;
                if (descCol != null)
                {
                    string dtext = _d.LineText(line, descCol.Binding);
                    string en = _d.LineText(line, "Line.NameEn");
                    // The English name is appended on a new line only when captions are bilingual
                    // and the description does not already contain it.
                    if (_en && en.Length > 0 && !dtext.Contains(en)) dtext = dtext + "\n" + en;
                    DlItem d = Txt(dtext, 0, 0, t.E.W, 0, st, size, false, "Start", _rtl, descCol.Binding, true);
                    d.Caption = descCol.CaptionAr ?? "";
                    d.H = WrapH(d);
                    items.Add(d);
                    y = d.H + 2;
                }

                List<TplColumn> rest = t.Cols.Where(c2 => !ReferenceEquals(c2, descCol)).ToList();
                // lineH is one digit's height plus 4. It is the height of every run on the value
                // lines.
                int lineH = _m.Measure("0", Font(st), size, false, 0).H + 4;

                TplColumn qty = rest.FirstOrDefault(c2 => c2.Binding == "Line.Qty");
                TplColumn price = rest.FirstOrDefault(c2 => c2.Binding == "Line.Price" || c2.Binding == "Line.GrossPrice");
                // startX is a cursor from the reading-start edge. pair places each run next to the
                // previous one and moves the cursor by its width.
                int startX = _rtl ? t.E.W : 0;
                int g = 0;
                Func<string, string, int, DlItem> pair = (b, text, wd) =>
                {
                    DlItem it = Txt(text, 0, y, wd, lineH, st, size, false, "Center", false, b, false);
                    if (_rtl) { startX -= wd; it.X = startX; }
                    else { it.X = startX; startX += wd; }
                    return it;
                };
                if (qty != null)
                {
                    string v = _d.LineText(line, qty.Binding);
                    // Quantity prints as "value ×" and then price, each as wide as its text plus
                    // 20, so the two read as "qty × price".
                    DlItem d = pair(qty.Binding, v + " ×", _m.Measure(v + " ×", Font(st), size, false, 0).W + 20);
                    d.Caption = qty.CaptionAr ?? "";
                    items.Add(d); g = Math.Max(g, FitLine(d, true));
                }
                if (price != null)
                {
                    string v = _d.LineText(line, price.Binding);
                    DlItem d = pair(price.Binding, v, _m.Measure(v, Font(st), size, false, 0).W + 20);
                    d.Caption = price.CaptionAr ?? "";
                    items.Add(d); g = Math.Max(g, FitLine(d, true));
                }

                // used is how much of the width the quantity and price runs took from the
                // reading-start edge.
                int used = _rtl ? t.E.W - startX : startX;
                List<TplColumn> restQt = rest.Where(c2 => c2 != qty && !ReferenceEquals(c2, price)).ToList();
                // Every other column is measured at no less than its declared width. The Total
                // column is measured bold because it prints bold.
                var mq = restQt.Select(c2 =>
                {
                    string v2 = _d.LineText(line, c2.Binding);
                    return new { C = c2, V = v2, W = Math.Max(c2.Width, _m.Measure(H(v2), Font(st), size, c2.Binding == "Line.Total", 0).W + 20) };
                }).ToList();
                int reqQ = mq.Sum(x => x.W);
                int y2 = y;
                // When the remaining runs do not fit beside quantity and price, and something was
                // placed there, they drop to a second line.
                if (used + reqQ > t.E.W && used > 0) y2 = y + Math.Max(g, lineH) + 2;
                // qx is a cursor from the opposite edge. In LTR it starts at the full width and
                // moves left; in RTL it starts at 0 and moves right.
                int qx = _rtl ? 0 : t.E.W;
                int restH = 0;
                foreach (var m in mq)
                {
                    DlItem d = Txt(m.V, 0, y2, m.W, lineH, st, size, m.C.Binding == "Line.Total", "Center", false,
                                   m.C.Binding, false);
                    if (_rtl) { d.X = qx; qx += m.W; } else { qx -= m.W; d.X = qx; }
                    d.Caption = m.C.CaptionAr ?? "";
                    items.Add(d); restH = Math.Max(restH, FitLine(d, true));
                }
                // A cursor outside the table, or runs crossing on a shared line, marks every item
                // on those lines clipped.
                if (startX < 0 || startX > t.E.W || qx < 0 || qx > t.E.W
                    || (y2 == y && (_rtl ? qx > startX : startX > qx)))
                {
                    // The runs overran the line: mark them clipped.
                    foreach (DlItem i in items.Where(x => x.Y == y || x.Y == y2)) i.Clipped = true;
                }
                // Row height is the bottom of the last value line, at least lineH, plus 6.
                // Example: description 50 gives y 52, and a single line of height 40 gives h 52 +
                // 40 + 6 = 98.
                h = (y2 == y ? y + Math.Max(Math.Max(g, restH), lineH) : y2 + Math.Max(restH, lineH)) + 6;
                // A light separator sits 2 above the row foot.
                items.Add(new DlItem { Kind = DlKind.Line, X = 0, Y = h - 2, W = t.E.W, H = 0,
                    Stroke = 1, Color = "#CCCCCC" });
                return items;
            }

            // ---- Horizontal (the default): one cell per column,
            //      laid out in reading order.
            List<DlItem> cells = new List<DlItem>();
            // A report's total row is bold on a tinted band.
            bool isTotal = line.ContainsKey("Rpt.IsTotal");
            // A report row marked grey prints its report cells in grey.
            bool customerColumn = line.ContainsKey("Rpt.Grey");
            for (int i = 0; i < t.Cols.Count; i++)
            {
                TplColumn c = t.Cols[i];
                string v = _d.LineText(line, c.Binding);
                // The English name is added under the description unless the
                // line already holds it.
                if (c.Binding == "Line.ItemCell" || c.Binding == "Line.Description")
                {
                    // Holds the line's English name, which is appended under the Arabic on its own
                    // line.
                    string ar = _d.LineText(line, "Line.NameEn");
                    if (_en && ar.Length > 0 && !v.Contains(ar)) v = v + "\n" + ar;
                }
                ReportColumn rc = ReportCol(c.Binding);
                // Free-text columns and text report columns wrap. Every other cell is fitted to
                // one line.
                bool wrap = WrapCol(c.Binding) || (rc != null && rc.Kind == ColKind.Text);
                // A non-text report cell keeps the LTR direction, as does an
                // LTR field.
                bool ltr = IsLtr(c.Binding) || (rc != null && rc.Kind != ColKind.Text);
                // Without a column alignment, wrapping cells align Start and the others Center.
                string align = !string.IsNullOrEmpty(c.Align) ? c.Align : (wrap ? "Start" : "Center");
                // Cells are bold only on a report total row.
                DlItem it = Txt(v, t.Xs[i] + 6, 0, t.Ws[i] - 12, 0, st, size, isTotal, align, !ltr && _rtl, c.Binding, wrap);
                it.Caption = c.CaptionAr ?? "";
                if (rc != null)
                {
                    it.Binding = ReportColumns; // carried verbatim, never retyped
                    it.Rules = RulesOf(ReportColumns);
                    it.Money = ReportCells.Numeric(rc.Kind);
                    if (customerColumn && !isTotal) it.Color = "#5F5F5F";
                }
                // Wrapped text may grow; a money line must fit.
                it.H = wrap ? WrapH(it) : FitLine(it, IsMoney(c.Binding) || Locked(c.Binding)
                    || rc != null);
                // The row is its tallest cell plus 10, and never less than RowH.
                h = Math.Max(h, it.H + 10);
                cells.Add(it);
            }
            h = Math.Max(h, t.RowH);

            // The tinted band and the heavy top line go before the cells, so they precede them in
            // the item list.
            if (isTotal)
            {
                items.Add(new DlItem { Kind = DlKind.Rect, X = 0, Y = 0, W = t.E.W, H = h, Fill = "#E9EEF5" });
                // A heavy line above the total row.
                items.Add(new DlItem { Kind = DlKind.Line, X = 0, Y = 0, W = t.E.W, H = 0,
                    Stroke = 4, Color = "#444444" });
            }
            else if (t.Zebra && index % 2 == 1)
                items.Add(new DlItem { Kind = DlKind.Rect, X = 0, Y = 0, W = t.E.W, H = h, Fill = t.ZFill });

            // Every cell is stretched to the row height.
            foreach (DlItem c in cells) { c.H = h; items.Add(c); }
            // A thin rule at every row's foot.
            items.Add(new DlItem { Kind = DlKind.Line, X = 0, Y = h, W = t.E.W, H = 0,
                Stroke = 2, Color = "#BBBBBB" });
            {
                // In RTL column i ends at Xs[i] + Ws[i], which is where column i - 1 begins.
                // Either way each divider sits on the boundary between column i - 1 and column i.
                if (t.Grid)
                    for (int i = 1; i < t.Cols.Count; i++)
                        items.Add(new DlItem { Kind = DlKind.Line,
                            X = _rtl ? t.Xs[i] + t.Ws[i] : t.Xs[i], Y = 0, W = 0, H = h, Stroke = 1,
                            Color = "#CCCCCC" });
            }
            return items;
        }

        // ----------------------------------------------------- pagination

        private static void Put(DisplayList dl, DlPage page, BandOut bo)
        {
            // The page must already be in dl.Pages, because frames record its index.
            page.Items.AddRange(bo.Items);
            int pg = dl.Pages.IndexOf(page);
            foreach (DlFrame f in bo.Frames)
            {
                // One frame per element per page, even for a band repeated on
                // the page.
                if (dl.Frames.Any(x => x.Page == pg && x.ElementId == f.ElementId)) continue;
                // The first frame recorded for an element on a page wins. A repeated band does not
                // overwrite it.
                f.Page = pg; dl.Frames.Add(f);
            }
        }

        private static void ColumnFrames(DisplayList dl, DlPage page, Tbl t, int x, int y, int h)
        {
            // Column frames are recorded once per table per page. Later calls on the same page
            // return at once.
            int pg = dl.Pages.IndexOf(page);
            // Once per page; a report's generated columns get no frame.
            if (dl.Columns.Any(c => c.Page == pg && c.ElementId == t.E.Id)) return;
            for (int i = 0; i < t.Cols.Count; i++)
                if (!t.Cols[i].Binding.StartsWith("Rpt.", StringComparison.Ordinal))
                    dl.Columns.Add(new DlColumn { Page = pg, ElementId = t.E.Id, Binding = t.Cols[i].Binding,
                        X = x + t.Xs[i], Y = y, W = t.Ws[i], H = Math.Max(h, 40) });
        }

        private static void TableFrame(DisplayList dl, DlPage page, string id, int x, int y, int w, int h)
        {
            int pg = dl.Pages.IndexOf(page);
            // The first call on a page creates the frame, and later calls extend its height to the
            // row's bottom. Example: a frame at Y 500 with H 60 and a row at 560 with height 40
            // give H 100.
            DlFrame f = dl.Frames.FirstOrDefault(q => q.Page == pg && q.ElementId == id);
            if (f == null) dl.Frames.Add(new DlFrame { Page = pg, ElementId = id, X = x, Y = y, W = w, H = h });
            else f.H = Math.Max(f.H, (y + h) - f.Y);
            // The same growth applies to the shared "band:#table" frame, found by prefix on each
            // page.
            DlFrame g = dl.Frames.FirstOrDefault(q => q.Page == pg && q.ElementId.StartsWith("band:#table"));
            if (g == null) dl.Frames.Add(new DlFrame { Page = pg, ElementId = "band:#table", X = x, Y = y, W = w, H = h });
            else g.H = Math.Max(g.H, (y + h) - g.Y);
        }

        /// <summary>
        /// Bands of one type, in template order.
        /// </summary>
        private List<TplBand> Bands(string type) { return _t.Bands.Where(b => b.Type == type).ToList(); }

        private sealed class BandOut
        {
            /// <summary>
            /// H is the laid height the caller advances by. Items and Frames are in page
            /// coordinates.
            /// </summary>
            public int H;
            public List<DlItem> Items = new List<DlItem>();
            public List<DlFrame> Frames = new List<DlFrame>();
        }

        /// <summary>Lay one band at (x0,y0). Returns its height and items.</summary>
        private BandOut LayBand(TplBand b, int x0, int y0, int page, bool lastPage, bool copy)
        {
            BandOut bo = new BandOut();
            // Elements are taken top to bottom, then left to right. The shift pass below depends
            // on this order. The lines table is laid by Run instead.
            List<TplElement> els = _t.Elements.Where(e => e.BandId == b.Id
                && !(e.Type == "Block" && e.BlockKind == "LinesTable"))
                .OrderBy(e => e.Y).ThenBy(e => e.X).ToList();
            // A band with no elements keeps its declared height and gets only its band frame.
            if (els.Count == 0) { bo.H = b.Height; bo.Frames.Add(new DlFrame { ElementId = BandKey + b.Id,
                X = x0, Y = y0, W = ContentW, H = Math.Max(1, bo.H) }); return bo; }

            Dictionary<TplElement, int> gap = new Dictionary<TplElement, int>();
            Dictionary<TplElement, int> shift = new Dictionary<TplElement, int>();
            Dictionary<TplElement, Rendered> rend = new Dictionary<TplElement, Rendered>();
            foreach (TplElement e in els)
            {
                // Page-based conditions are applied here: FirstPage shows only on page 1, and
                // LastPage only when lastPage is set.
                bool vis = ElementVisible(e, copy);
                string w = e.VisibleWhen;
                if (w == "FirstPage" && page != 1) vis = false;
                if (w == "LastPage" && !lastPage) vis = false;
                Rendered r = vis ? Render(e) : new Rendered();
                rend[e] = r;
                int need = vis ? r.Need : 0;

                int grow;
                // Growth per element. Hidden gives -H, collapsing it. CanGrow with need 180 on H
                // 120 gives +60. On a roll, a Block, Field or Text needing 80 on H 120 gives -40.
                // Anything else keeps 0.
                if (!vis) grow = -e.H;
                else if (need > e.H && e.CanGrow) grow = need - e.H;
                else if (_roll && need < e.H && (e.Type == "Block" || e.Type == "Field"
                    || e.Type == "Text")) grow = need - e.H;
                else grow = 0;

                // An element that may not grow marks its overflowing text
                // clipped.
                if (need > e.H && !e.CanGrow)
                    foreach (DlItem i in r.Items.Where(x => x.Kind == DlKind.Text && x.Y + x.H > e.H)) i.Clipped = true;

                gap[e] = grow;
            }

            // An element moves by as much as the elements wholly above it
            // grew or shrank; the band height follows the lowest bottom.
            int deepest = 0, hard = 0;
            // An element is shifted only by earlier elements that end above its top. Example: A at
            // Y 0, H 100, grew 50; B at Y 120 has top 100 and laid bottom 150, so it moves down
            // 50. An element beside A does not move.
            for (int i = 0; i < els.Count; i++)
            {
                TplElement e = els[i];
                int top = int.MinValue, topAt = int.MinValue;
                for (int j = 0; j < i; j++)
                {
                    TplElement o = els[j];
                    if (o.Y + o.H <= e.Y)
                    {
                        top = Math.Max(top, o.Y + o.H);
                        topAt = Math.Max(topAt, o.Y + shift[o] + o.H + gap[o]);
                    }
                }
                shift[e] = top == int.MinValue ? 0 : topAt - top;
                // deepest is the lowest declared bottom and hard the lowest laid bottom. Their
                // difference carries the band's trailing space.
                deepest = Math.Max(deepest, e.Y + e.H);
                hard = Math.Max(hard, e.Y + shift[e] + e.H + gap[e]);

                foreach (DlItem it in rend[e].Items)
                {
                    it.X += x0 + e.X; it.Y += y0 + e.Y + shift[e];
                    bo.Items.Add(it);
                }
                // A hidden, empty element keeps a frame of its declared height flagged Hidden. A
                // visible one gets its laid height, at least 1.
                bool collapsed = gap[e] == -e.H && rend[e].Items.Count == 0;
                bo.Frames.Add(new DlFrame { ElementId = e.Id, X = x0 + e.X, Y = y0 + e.Y + shift[e],
                    W = e.W, H = collapsed ? e.H : Math.Max(1, e.H + gap[e]), Hidden = collapsed });
            }
            // The declared height is the floor on paper; a roll takes the
            // laid height.
            bo.H = Math.Max(0, Math.Max(_roll ? 0 : b.Height, hard + Math.Max(0, b.Height - deepest)));
            // A roll keeps the laid height plus trailing space even when that is less than the
            // declared height.
            if (_roll) bo.H = hard + Math.Max(0, b.Height - deepest);
            bo.Frames.Add(new DlFrame { ElementId = BandKey + b.Id, X = x0, Y = y0, W = ContentW, H = Math.Max(1, bo.H) });
            return bo;
        }

        private int ContentW { get {
            // On landscape paper the page width is the paper height. A roll is never turned.
            int pw = _t.Landscape && !_roll ? TplPaper.Height(_t.Paper) : TplPaper.Width(_t.Paper);
            return pw - _t.MarginL - _t.MarginR;
        } }

        // ----------------------------------------------------------- run

        private DisplayList Run()
        {
            // Landscape swaps the page dimensions on paper only.
            int pw = TplPaper.Width(_t.Paper), ph = TplPaper.Height(_t.Paper);
            if (_t.Landscape && !_roll) { int tmp = pw; pw = ph; ph = tmp; }
            DisplayList dl = new DisplayList { Roll = _roll, MarginT = _t.MarginT, MarginR = _t.MarginR, MarginB = _t.MarginB, MarginL = _t.MarginL, PageW = pw, PageH = ph };
            int left = _t.MarginL, right = pw - _t.MarginR;
            int contentW = right - left;
            // Any copy number above 0 makes this a copy print. Copy conditions and the copy mark
            // depend on this flag.
            bool copy = _o.CopyNo > 0;

            // The lines table is the first LinesTable block that lies in a "Line" band. Without
            // one, no table is printed.
            TplElement linesEl = _t.Elements.FirstOrDefault(e => e.Type == "Block" && e.BlockKind == "LinesTable"
                                                            && Bands("Line").Any(b => b.Id == e.BandId));
            Tbl tbl = linesEl != null ? Table(linesEl) : null;

            // Reserved band above the content for the draft, cancelled and
            // copy marks.
            const int markH = 55;

            // A roll is one page whose height is set to the content height at the end.
            if (_roll)
            {
                DlPage page = new DlPage(); dl.Pages.Add(page);
                int y = _t.MarginT;
                // The mark band is reserved when asked for, or when a copy, draft or cancelled
                // mark applies. Marker draws nothing when none of these apply.
                if (_o.ReserveMarker || copy || _d.IsDraft || _d.IsCancelled)
                {
                    Marker(page, left, y, contentW, markH);
                    y += markH;
                }
                // Lays every band of a type one after another, as page 1 and the last page,
                // advancing y.
                Action<string> flat = type =>
                {
                    foreach (TplBand b in Bands(type))
                    {
                        BandOut bo = LayBand(b, left, y, 1, true, copy);
                        Put(dl, page, bo); y += bo.H;
                    }
                };
                flat("ReportHeader");
                flat("PageHeader");
                flat("LinesHeader");
                if (tbl != null)
                {
                    // The Line band is found, since Table was only built for an element in one of
                    // them.
                    TplBand lb = Bands("Line").First(b => b.Id == tbl.E.BandId);
                    // The table sits at its element offset within the band.
                    int x0 = left + tbl.E.X; y += tbl.E.Y;
                    int hh; List<DlItem> head = TableHeader(tbl, out hh);
                    Offset(head, x0, y); page.Items.AddRange(head);
                    ColumnFrames(dl, page, tbl, x0, y, hh);
                    int tableY = y; y += hh;
                    for (int i = 0; i < _d.Lines.Count; i++)
                    {
                        int rh; List<DlItem> row = TableRow(tbl, _d.Lines[i], i, out rh);
                        Offset(row, x0, y); page.Items.AddRange(row); y += rh;
                    }
                    // The table frame spans header and rows, at least the element's declared
                    // height.
                    TableFrame(dl, page, tbl.E.Id, x0, tableY, tbl.E.W, Math.Max(tbl.E.H, y - tableY));
                    // Space in the Line band below the table element is kept after the rows.
                    y += Math.Max(0, lb.Height - tbl.E.Y - tbl.E.H);
                }
                flat("LinesFooter");
                flat("Summary");
                flat("PageFooter");
                // The roll page ends at the content plus the bottom margin.
                dl.PageH = y + _t.MarginB;
                if (_o.Preview) PreviewMark(page, 0, 0, pw, dl.PageH);
                // A roll carries one page, so the page token reads as page 1
                // of 1.
                foreach (DlItem i in page.Items)
                    if (i.Kind == DlKind.Text && i.Text.Contains("{page}"))
                        i.Text = i.Text.Replace("{page}", H(L.In(true, "prt2.page").Replace("{0}", "1").Replace("{1}", "1")));
                ClampTag(dl);
                return dl;
            }

            // Physical: pages, a header and a footer on every one.
            int footH = Math.Max(Bands("PageFooter").Sum(b => LayBand(b, 0, 0, 1, false, copy).H),
                                 Math.Max(Bands("PageFooter").Sum(b => LayBand(b, 0, 0, 2, false, copy).H),
                                          Bands("PageFooter").Sum(b => LayBand(b, 0, 0, 2, true, copy).H)));
            // Content must end at usable, above the footer area.
            int usable = ph - _t.MarginB - footH;
            DlPage cur = null; int cy = 0; int pageNo = 0;
            // Opens a page, resets y to the top margin and lays the page headers with the new page
            // number. Each new page starts this way.
            Action newPage = () =>
            {
                cur = new DlPage(); dl.Pages.Add(cur); pageNo++;
                cy = _t.MarginT;
                foreach (TplBand b in Bands("PageHeader"))
                {
                    BandOut bo = LayBand(b, left, cy, pageNo, false, copy);
                    Put(dl, cur, bo); cy += bo.H;
                }
            };
            newPage();

            // The report header is laid once, on the first page.
            foreach (TplBand b in Bands("ReportHeader"))
            {
                BandOut bo = LayBand(b, left, cy, 1, false, copy);
                Put(dl, cur, bo); cy += bo.H;
            }
            // The lines header bands and the table header repeat at the top of every table page.
            Action lineHeader = () =>
            {
                foreach (TplBand b in Bands("LinesHeader"))
                {
                    BandOut bo = LayBand(b, left, cy, pageNo, false, copy);
                    Put(dl, cur, bo); cy += bo.H;
                }
                if (tbl != null)
                {
                    cy += tbl.E.Y;
                    int hh; List<DlItem> head = TableHeader(tbl, out hh);
                    Offset(head, left + tbl.E.X, cy);
                    cur.Items.AddRange(head);
                    ColumnFrames(dl, cur, tbl, left + tbl.E.X, cy, hh);
                    TableFrame(dl, cur, tbl.E.Id, left + tbl.E.X, cy, tbl.E.W, Math.Max(hh, tbl.E.H));
                    cy += hh;
                }
            };
            lineHeader();

            if (tbl != null)
            {
                // printed counts the rows on the current page.
                int printed = 0;
                for (int i = 0; i < _d.Lines.Count; i++)
                {
                    int rh; List<DlItem> row = TableRow(tbl, _d.Lines[i], i, out rh);
                    // A row that overruns breaks the page. On a later page that holds no row yet,
                    // it stays where it is rather than opening more empty pages.
                    if (cy + rh > usable)
                    {
                        // A new page only once this page holds a row, or
                        // from the first page.
                        if (printed > 0 || pageNo == 1) { newPage(); lineHeader(); printed = 0; }
                    }
                    // A row that still overruns is placed anyway and reported as a problem.
                    if (cy + rh > usable)
                        dl.Problems.Add("a table line taller than the page");
                    Offset(row, left + tbl.E.X, cy);
                    cur.Items.AddRange(row);
                    // Each row extends the table frames on its page.
                    TableFrame(dl, cur, tbl.E.Id, left + tbl.E.X, cy, tbl.E.W, rh);
                    cy += rh; printed++;
                }
                TplBand lb = Bands("Line").First(b => b.Id == tbl.E.BandId);
                // The trailing space of the Line band is added after the last row.
                cy += Math.Max(0, lb.Height - tbl.E.Y - tbl.E.H);
            }

            // Line footers and the summary are measured together as the last page, with the
            // current page number.
            List<TplBand> tails = Bands("LinesFooter").Concat(Bands("Summary")).ToList();
            int tailH = tails.Sum(b => LayBand(b, 0, 0, pageNo, true, copy).H);
            // Footers, totals and signatures start on a fresh page when they
            // no longer fit beneath the last row.
            if (cy + tailH > usable && cy > _t.MarginT + 1) newPage();
            // Tails still too tall after the page break are laid anyway and reported.
            if (cy + tailH > usable)
                dl.Problems.Add("summary taller than the page");
            foreach (TplBand b in tails)
            {
                BandOut bo = LayBand(b, left, cy, pageNo, true, copy);
                Put(dl, cur, bo); cy += bo.H;
            }

            // Page footers, page numbers and marks on every page.
            for (int pi = 0, count = dl.Pages.Count; pi < count; pi++)
            {
                DlPage p = dl.Pages[pi];
                int fy = ph - _t.MarginB - footH;
                foreach (TplBand b in Bands("PageFooter"))
                {
                    BandOut bo = LayBand(b, left, fy, pi + 1, pi == count - 1, copy);
                    Put(dl, p, bo); fy += bo.H;
                }
                // The localized "page" text fills {0} with the page number and {1} with the count,
                // for example 2 and 3, with digits converted. It replaces the "{page}" token on
                // that page.
                string of = H(L.In(true, "prt2.page").Replace("{0}", (pi + 1).ToString(CultureInfo.InvariantCulture))
                                                     .Replace("{1}", count.ToString(CultureInfo.InvariantCulture)));
                foreach (DlItem i in p.Items)
                    if (i.Kind == DlKind.Text && i.Text.Contains("{page}")) i.Text = i.Text.Replace("{page}", of);
                // A fiscal document of several pages names itself and the
                // page under the bottom margin of each one.
                if (count > 1 && _d.Fiscal)
                    p.Items.Add(new DlItem { Kind = DlKind.Text, Renderer = true, Z = 10000,
                        X = left, Y = ph - _t.MarginB + 15, W = contentW, H = 45, Size = 75, Font = _t.FontFamily,
                        Align = "Center", Rtl = _rtl, Color = "#444444",
                        Text = _d.Text("Doc.KindTitle") + "  \u202A" + H(_d.Text("Doc.No")) + "\u202C  —  " + of });
                // The copy mark appears on the first page only, while draft and cancelled marks
                // appear on every page. The band sits above the top margin. Example: MarginT 100
                // gives y 40, and anything that would land above 10 is held at 10.
                if ((pi == 0 && copy) || _d.IsDraft || _d.IsCancelled)
                    Marker(p, left, Math.Max(10, _t.MarginT - markH - 5), contentW, markH);
                // The preview mark covers the whole page.
                if (_o.Preview) PreviewMark(p, 0, 0, pw, ph);
            }
            ClampTag(dl);
            return dl;
        }

        /// <summary>Translate item coordinates — a table's items are laid at
        /// (0,0) and moved to where its band put it.</summary>
        private void Offset(List<DlItem> items, int x, int y)
        {
            // Items built by TableHeader and TableRow have no element id. They take the id and Z
            // of the template's first LinesTable block, and items that already carry an id keep
            // it.
            string id = _t.Elements.Where(e => e.Type == "Block" && e.BlockKind == "LinesTable")
                                   .Select(e => e.Id).FirstOrDefault() ?? "";
            int z = _t.Elements.Where(e => e.Id == id).Select(e => e.Z).FirstOrDefault();
            foreach (DlItem i in items)
            {
                i.X += x; i.Y += y;
                if (i.ElementId.Length == 0) { i.ElementId = id; i.Z = z; }
            }
        }

        // The cancelled, draft or copy band.
        private void Marker(DlPage page, int x, int y, int w, int h)
        {
            // Precedence is cancelled, then draft, then copy. The cancel text gets its reason,
            // then loses trailing spaces, dashes and colons, so an empty reason leaves no dangling
            // separator.
            string c = _d.IsCancelled ? L.In(true, "prt2.cancelledBand").Replace("{0}", _d.CancelReason ?? "").TrimEnd(' ', '—', ':')
                     : _d.IsDraft ? L.In(true, _d.Fiscal ? "prt2.draftBand" : "prt2.draftBandNf")
                     : _o.CopyNo > 0 ? L.In(true, "prt2.copy").Replace("{0}", _o.CopyNo.ToString(CultureInfo.InvariantCulture)) : "";
            // Nothing is drawn when no mark applies, even if the band was reserved.
            if (c.Length == 0) return;
            c = H(c);
            // The mark is drawn above content at Z 10000. Draft and cancelled are centered, while
            // a copy mark sits at the end edge of the reading order.
            page.Items.Add(new DlItem { Kind = DlKind.Text, Renderer = true, Z = 10000, X = x, Y = y, W = w, H = h,
                Size = _roll ? 85 : 90, Bold = true, Font = _t.FontFamily, Align = _d.IsDraft || _d.IsCancelled ? "Center" : (_rtl ? "Left" : "Right"), Rtl = _rtl,
                Color = "#B00000", Text = c });
        }

        private void PreviewMark(DlPage page, int x, int y, int w, int h)
        {
            // A large centered word, 400 high, at the page's vertical middle, at Z 10001, above
            // the markers.
            page.Items.Add(new DlItem { Kind = DlKind.Text, Renderer = true, Z = 10001, X = x, Y = y + h / 2 - 200, W = w, H = 400,
                Size = 600, Bold = true, Font = _t.FontFamily, Align = "Center", Rtl = _rtl, Color = "#D8D8D8",
                Text = L.In(true, "prt2.preview") });
        }

        // Every item leaves with a rules array, never null.
        private static void ClampTag(DisplayList dl)
        {
            // Covers the items of every page, through dl.All, including items built outside Txt
            // that never set Rules.
            foreach (DlItem i in dl.All) if (i.Rules == null) i.Rules = new string[0];
        }
    }

    #endregion
}
