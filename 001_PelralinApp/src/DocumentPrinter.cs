/*
 * Prints one document with System.Drawing printing, laid out from a print template. The
 * constructor sets the page from the template. OnBeginPrint settles the template copy with its
 * forced fields, the print data, the bound columns and the fonts. It then runs a counting pass so
 * the page total is known before page 1. Each OnPrintPage calls DrawPage, which draws the head on
 * page 1 (a one-line title on later pages), the column header, as many rows as fit from the shared
 * _row cursor, and finally the closing block. A counted printer or PDF send reserves a print-event
 * entry on its first page, and OnEndPrint closes it as finished or cancelled. DrawPage, Put, Cell,
 * Head and End only measure when draw is false and paint when it is true, so the counting pass and
 * the printed pages follow the same layout rules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// The classic document print-out, laid out by a parametric <see cref="PrintTemplate"/>: the
    /// company header, title, party and document fields, the lines table with the template's
    /// columns, then totals, QR, notes, terms and signatures. Also the fallback of the template
    /// engine. Counted outputs (printer, PDF) are logged in the print-event log as engine "legacy".
    /// </summary>
    public sealed class DocumentPrinter : PrintDocument, IPageSetup, IPrintIntent
    {
        /// <summary>
        /// Column keys treated as figures: under Auto alignment they are centred, and they use _fn,
        /// which is the bold font when the template asks for a bold table.
        /// </summary>
        private static readonly string[] NumKeys = { "num", "qty", "price", "discount", "net", "vatRate", "vat", "total", "debit", "credit" };
        private readonly Document _d;
        private readonly bool _roll;
        /// <summary>
        /// Read once from L.Arabic when the object is built. It sets the text direction, mirrors
        /// the column order and puts the party box on the right.
        /// </summary>
        private readonly bool _rtl = L.Arabic;
        /// <summary>
        /// Starts as the constructor's template and is replaced in each OnBeginPrint by the result
        /// of ApplyForcedSet.
        /// </summary>
        private PrintTemplate _t;
        private PrintData _p;
        private List<PrintColumn> _cols;
        private Image _logo, _wm;
        /// <summary>
        /// _f body, _fb body bold, _fh header, _fhb header bold, _ft title. _fn is not its own font
        /// but points at _f or _fb, which is why Dispose leaves it out.
        /// </summary>
        private Font _f, _fb, _fh, _fhb, _fn, _ft;
        /// <summary>
        /// _row is the next line to draw; it is shared across DrawPage calls and set to
        /// int.MaxValue once the closing block is drawn. _page counts pages in the current pass,
        /// _pages is the total found by Paginate, and _eventId is the open print-event entry, or 0
        /// for none.
        /// </summary>
        private int _row, _page, _pages, _eventId;
        private bool _done;
        /// <summary>
        /// _pending holds the output kind to log until Reserve takes it. _copy is the copy-mark
        /// text that Backdrop draws when the reservation reports a copy.
        /// </summary>
        private string _pending, _copy;

        /// <summary>
        /// When set before printing, this names the output to log in place of the one taken from
        /// PrintAction and the printer. OnEndPrint clears it and ReOriginalReason, so both must be
        /// set again for each job.
        /// </summary>
        public string OutputIntent { get; set; }
        public string ReOriginalReason { get; set; }

        /// <summary>The document type's default layout; roll prints it on an 80 mm receipt.</summary>
        public DocumentPrinter(Document d, bool roll)
            : this(d, AppState.Session == null ? PrintTemplateService.BuiltIn(d.DocType) : PrintTemplateService.Default(AppState.Session.Db, d.DocType), roll) { }

        /// <summary>A named layout; a Roll80 layout prints on the receipt roll.</summary>
        public DocumentPrinter(Document d, PrintTemplate legacyTemplate) : this(d, legacyTemplate, false) { }

        /// <summary>
        /// Roll mode is on when the caller asks for it or when the template's paper is Roll80. It
        /// brings the 80 mm paper, fixed narrow margins, capped font sizes, one column of head
        /// fields, no logo and no signatures.
        /// </summary>
        private DocumentPrinter(Document d, PrintTemplate t, bool roll)
        {
            _d = d; _t = t; _roll = roll || t.Paper == "Roll80";
            DocumentName = d.Type.Name(L.Arabic) + " " + DocumentService.NoText(d.DocNo);
            ApplyPage();
            OriginAtMargins = false;
        }

        /// <summary>
        /// The roll page is 315 wide and 700 + 45 per line long. For example, 10 lines give 1150,
        /// which is 11.5 inches. A paper name other than Roll80, A5 or Letter falls back to A4.
        /// Landscape is ignored on the roll.
        /// </summary>
        public void ApplyPage()
        {
            // Sizes are in hundredths of an inch; the roll page is long enough for the usual ticket.
            DefaultPageSettings.PaperSize = _roll ? new PaperSize("Roll80", 315, Math.Max(600, 700 + 45 * _d.Lines.Count))
                : _t.Paper == "A5" ? new PaperSize("A5", 583, 827) : _t.Paper == "Letter" ? new PaperSize("Letter", 850, 1100) : new PaperSize("A4", 827, 1169);
            DefaultPageSettings.Landscape = !_roll && _t.Landscape;
            // Template margins are in millimetres and are converted by Printing.Mm. The roll uses
            // a fixed 8 on every side.
            DefaultPageSettings.Margins = _roll ? new Margins(8, 8, 8, 8)
                : new Margins(Printing.Mm(_t.MarginLeft), Printing.Mm(_t.MarginRight), Printing.Mm(_t.MarginTop), Printing.Mm(_t.MarginBottom));
        }

        // Let a wrapper (the template document falling back to this one) drive the lifecycle.
        internal void ForwardBegin(PrintEventArgs e) { OnBeginPrint(e); }
        internal void ForwardPage(PrintPageEventArgs e) { OnPrintPage(e); }
        internal void ForwardEnd(PrintEventArgs e) { OnEndPrint(e); }

        /// <summary>
        /// Runs at the start of every preview or print job. AppState.Session is used without a null
        /// check, so a company must be open.
        /// </summary>
        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            Session s = AppState.Session;
            // A tax invoice forces its mandatory fields on (a copy of) the layout.
            FiscalPrintFacts facts = FiscalPrintFacts.For(s.Db, _d, null, _t.ShowQr);
            // The adjusted copy replaces _t, so the column, QR and font steps below read the
            // layout with the forced fields applied.
            _t = PrintTemplateService.ApplyForcedSet(facts, _t);
            DocLabels lab = null;
            // Labels are optional: if PrintLabels.Get throws, the data is built with null labels
            // and printing goes on.
            try { lab = PrintLabels.Get(s.Db, _d, false); }
            catch (Exception) { lab = null; }
            _p = PrintData.For(s.Db, _d, facts, lab, Perm.CanSeeAmounts(s, _d.DocType));
            // Only visible columns whose key has a binding in TemplateConvert are kept. Columns
            // with unknown keys are dropped without notice.
            _cols = _t.Columns.Where(c => c.Visible && TemplateConvert.BindingOf(c.Key) != null).ToList();
            // Images and fonts are made on the first run and kept for later runs (preview, then print).
            if (_f == null)
            {
                _logo = Img(_p.Logo);
                // A source of "Custom" takes the company's stored watermark, and any other value
                // reuses the logo. Img gives null for missing or unreadable bytes, and then no
                // watermark is drawn.
                _wm = _t.WatermarkEnabled ? Img(_t.WatermarkSource == "Custom" ? CompanyService.GetWatermark(s.Db) : _p.Logo) : null;
                // On the roll the sizes are capped: body 8 pt, header 8.5 pt, title 11 pt. A 10 pt
                // template prints its body at 8 pt there, while a 7 pt template keeps 7 pt.
                float size = _roll ? Math.Min(_t.FontSize, 8f) : _t.FontSize;
                _f = new Font(_t.FontFamily, size);
                _fb = new Font(_t.FontFamily, size, FontStyle.Bold);
                _fn = _t.BoldTable ? _fb : _f;
                _fh = new Font(_t.FontFamily, _roll ? Math.Min(_t.HeaderFontSize, 8.5f) : _t.HeaderFontSize);
                _fhb = new Font(_fh, FontStyle.Bold);
                _ft = new Font(_t.FontFamily, _roll ? Math.Min(_t.TitleSize, 11f) : _t.TitleSize, FontStyle.Bold);
            }

            // Only a printer or PDF send of a saved posting document counts; preview never does.
            string output = OutputIntent;
            // OutputIntent wins when it is set. Otherwise a preview gives null, PrintToFile gives
            // the PDF kind, and a printer send takes whatever kind Printing.OutputOf reports for
            // the printer name.
            if (output == null && e.PrintAction != PrintAction.PrintToPreview)
                output = e.PrintAction == PrintAction.PrintToFile ? PrintEventLog.Pdf : Printing.OutputOf(PrinterSettings.PrinterName);
            // All of these must hold for the job to count: a counted output kind, a saved document
            // (Id > 0), a type that posts, a status other than "D", and a database that is not an
            // archive copy. If any fails, nothing is logged.
            _pending = output != null && PrintEventLog.Counts(output) && _d.Id > 0 && _d.Type.Posts && _d.Status != "D" && !s.Db.ArchiveCopy ? output : null;
            // Reset on every job so an event id, finish flag or copy mark from an earlier run does
            // not carry over.
            _eventId = 0; _done = false; _copy = null;
            // Must come after _p, _cols and the fonts are ready, because DrawPage reads them. It
            // leaves _row and _page at 0 for the real pages.
            Paginate();
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            // Reserved on the first page, so a job cancelled before it leaves no log entry.
            if (_pending != null) Reserve();
            e.Graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // DrawPage returns true while rows or the closing block remain. _done is set only when
            // the last page is reached and the page was not cancelled.
            e.HasMorePages = DrawPage(e.Graphics, e.MarginBounds, true);
            if (!e.HasMorePages && !e.Cancel) _done = true;
        }

        protected override void OnEndPrint(PrintEventArgs e)
        {
            // The entry closes as successful only when the last page was drawn and the job was not
            // cancelled; otherwise it closes with the failure note. Any error while closing is
            // swallowed so the finally block always runs.
            try { if (_eventId > 0) PrintEventLog.End(AppState.Session.Db, _eventId, _done && !e.Cancel, "cancelled or failed before the last page"); }
            catch (Exception) { }
            finally { _eventId = 0; _pending = null; OutputIntent = null; ReOriginalReason = null; base.OnEndPrint(e); }
        }

        protected override void Dispose(bool disposing)
        {
            // _fn is skipped because it is the same object as _f or _fb.
            if (disposing) foreach (IDisposable x in new IDisposable[] { _logo, _wm, _f, _fb, _fh, _fhb, _ft }) if (x != null) x.Dispose();
            base.Dispose(disposing);
        }

        private void Reserve()
        {
            Session s = AppState.Session;
            string output = _pending;
            // Cleared before Begin is called, so a job tries at most one reservation. A failed
            // Begin is not retried on the pages that follow.
            _pending = null;
            try
            {
                PrintReservation res = PrintEventLog.Begin(s, _d.Id, output, PrintEventLog.EngineLegacy, null, PrinterSettings.PrinterName, ReOriginalReason);
                _eventId = res.EventId;
                TplFamilyDef fam = TplFamily.Def(TplFamily.Of(_d.DocType));
                // A copy mark appears only when the log reports this send as a copy and the
                // document's template family turns CopyMarker on. The text carries the copy's
                // ordinal from the reservation.
                if (res.IsCopy && fam != null && fam.CopyMarker) _copy = L.T("prt2.copy", res.Ordinal);
            }
            // A refused permission or a refused re-original reaches the user; anything else is
            // only audited and the page still prints.
            catch (Exception ex) when (!(ex is PermissionDeniedException) && ReOriginalReason == null) { PrintEventLog.AuditFailure(s.Db, s.User, _d.Id, ex); }
        }

        /// <summary>
        /// The decoded image is copied into a new Bitmap so it stays usable after the stream and
        /// source image are disposed. Null, empty or undecodable bytes give null.
        /// </summary>
        internal static Image Img(byte[] b)
        {
            if (b == null || b.Length == 0) return null;
            try { using (MemoryStream ms = new MemoryStream(b)) using (Image i = Image.FromStream(ms)) return new Bitmap(i); }
            catch (Exception) { return null; }
        }

        // A counting pass on a bitmap in the printer's units gives "page x of y" before page 1.
        private void Paginate()
        {
            _row = 0; _page = 0;
            using (Bitmap bmp = new Bitmap(10, 10)) using (Graphics g = Graphics.FromImage(bmp))
            {
                // With the unit set to inches at a scale of 1/100, one unit is a hundredth of an
                // inch. That is the same unit PaperSize and Margins use, so the counting pass
                // measures like the printer.
                g.PageUnit = GraphicsUnit.Inch; g.PageScale = 1f / 100f;
                PageSettings ps = DefaultPageSettings;
                // Landscape swaps the paper's width and height.
                int pw = ps.Landscape ? ps.PaperSize.Height : ps.PaperSize.Width, ph = ps.Landscape ? ps.PaperSize.Width : ps.PaperSize.Height;
                Rectangle mb = new Rectangle(ps.Margins.Left, ps.Margins.Top, pw - ps.Margins.Left - ps.Margins.Right, ph - ps.Margins.Top - ps.Margins.Bottom);
                // Runs DrawPage without drawing until it reports no more pages, with a stop at
                // 1000 pages.
                while (_page < 1000 && DrawPage(g, mb, false)) { }
            }
            // Keeps the page total, then resets the cursors so the real pass starts from the first
            // line.
            _pages = _page; _row = 0; _page = 0;
        }

        private string Title
        {
            get
            {
                // A template title wins. Otherwise the title is the Arabic kind title followed by
                // the English one when headers are bilingual and the English differs. Failing
                // that, it uses the screen language, falling back to Arabic when there is no
                // English.
                if (!string.IsNullOrWhiteSpace(_t.Title)) return _t.Title;
                string ar = _p.Text("Doc.KindTitle"), en = _p.Text("Doc.KindTitleEn");
                return _t.BilingualHeaders && en != "" && en != ar ? ar + "  " + en : (L.Arabic || en == "" ? ar : en);
            }
        }

        private string V(string key) { return _p.Text(key); }
        /// <summary>
        /// English is used only when not asked for Arabic and the English value is non-empty;
        /// otherwise the Arabic key is used.
        /// </summary>
        private string Pick(bool ar, string arKey, string enKey) { return ar || V(enKey) == "" ? V(arKey) : V(enKey); }
        /// <summary>
        /// Blank values add nothing. The label is written in the language asked for, which may
        /// differ from the screen language.
        /// </summary>
        private void Add(List<string> to, bool ar, string label, string value) { if (!string.IsNullOrWhiteSpace(value)) to.Add(L.In(ar, label) + ": " + value); }
        /// <summary>
        /// A QR is drawn only when the template shows it, the data's QR state is Code, and there is
        /// a payload.
        /// </summary>
        private bool QrOn { get { return _t.ShowQr && _p.Qr == QrState.Code && !string.IsNullOrEmpty(_p.QrPayload); } }

        // Wrapped text in the reading direction unless rtl says otherwise; returns the height used.
        private float Put(Graphics g, string s, Font f, RectangleF r, StringAlignment a, bool draw, bool? rtl = null)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            using (StringFormat sf = Printing.Fmt(a, rtl ?? _rtl, true))
            {
                sf.LineAlignment = StringAlignment.Near;
                // Measures with a width of at least 10 and a very tall box, so the returned height
                // is the full wrapped height.
                float h = g.MeasureString(s, f, new SizeF(Math.Max(10, r.Width), 10000), sf).Height;
                // A given height clips (a table cell); none lets the text take what it needs.
                if (draw) g.DrawString(s, f, Brushes.Black, new RectangleF(r.X, r.Y, r.Width, r.Height > 0 ? Math.Min(h + 2, r.Height) : h + 2), sf);
                // Returns the measured height without the 2-unit slack used when drawing. With
                // draw false, this measuring is what layout and pagination rely on.
                return h;
            }
        }

        private bool DrawPage(Graphics g, Rectangle mb, bool draw)
        {
            _page++;
            // Row height is the body font's line height plus 6; it is also the minimum height of a
            // row and of the header band.
            float lh = _f.GetHeight(g) + 6;
            // When page numbers are shown, one line is kept free at the bottom for them.
            float bottom = mb.Bottom - (_t.ShowPageNumbers ? lh : 0);
            if (draw) Backdrop(g, mb);
            // Page 1 gets the full head. Later pages repeat only the title and document number on
            // one centred line.
            float y = _page == 1 ? Head(g, mb, draw)
                : mb.Top + Put(g, Title + "  " + V("Doc.No"), _fh, new RectangleF(mb.Left, mb.Top, mb.Width, lh), StringAlignment.Center, draw) + 6;

            // Column widths follow the template weights; right-to-left puts the first column on the right.
            float total = Math.Max(0.01f, _cols.Sum(c => c.Width));
            float[] xs = new float[_cols.Count], ws = new float[_cols.Count];
            float x = mb.Left;
            // Worked case, right-to-left with weights 1, 2, 1 across 400 units: column 2 is placed
            // first at the left with width 100, column 1 comes next with width 200, and column 0
            // lands at the right with width 100.
            for (int i = 0; i < _cols.Count; i++) { int ci = _rtl ? _cols.Count - 1 - i : i; ws[ci] = mb.Width * _cols[ci].Width / total; xs[ci] = x; x += ws[ci]; }
            float hh = lh;
            // The header band is as tall as the tallest column heading. Bilingual headings take
            // two lines.
            for (int i = 0; i < _cols.Count; i++) hh = Math.Max(hh, Put(g, ColHead(_cols[i]), _fb, new RectangleF(0, 0, ws[i] - 4, 0), StringAlignment.Center, false) + 6);
            // Any style other than "Classic" boxes each cell and shades the header band; Classic
            // draws only rules.
            bool boxed = _t.Style != "Classic";
            if (draw && _cols.Count > 0)
            {
                if (boxed) using (SolidBrush b = new SolidBrush(Color.FromArgb(230, 230, 230))) g.FillRectangle(b, mb.Left, y, mb.Width, hh);
                for (int i = 0; i < _cols.Count; i++)
                {
                    Put(g, ColHead(_cols[i]), _fb, new RectangleF(xs[i] + 2, y + 3, ws[i] - 4, hh), StringAlignment.Center, true);
                    if (boxed) g.DrawRectangle(Pens.Gray, xs[i], y, ws[i], hh);
                }
                if (!boxed) g.DrawLine(Pens.Black, mb.Left, y + hh, mb.Right, y + hh);
            }
            y += hh;

            // Stays true until a row is placed on this page. The first row on a page is always
            // placed even if it overflows, so the loop always moves forward.
            bool top = true;
            while (_row < _p.Lines.Count)
            {
                Dictionary<string, object> line = _p.Lines[_row];
                float rh = lh;
                // A row is as tall as its tallest cell but no more than four body lines. Longer
                // cell text is clipped when drawn.
                for (int i = 0; i < _cols.Count; i++) rh = Math.Max(rh, Math.Min(lh * 4, Cell(g, line, i, xs[i], ws[i], 0, 0, false) + 6));
                // Stops when the row would cross the bottom, leaving _row at that row for the next
                // page.
                if (y + rh > bottom && !top) break;
                if (draw) for (int i = 0; i < _cols.Count; i++)
                    {
                        Cell(g, line, i, xs[i], ws[i], y, rh, true);
                        if (boxed) g.DrawRectangle(Pens.Gray, xs[i], y, ws[i], rh);
                    }
                if (draw && !boxed) g.DrawLine(Pens.Gainsboro, mb.Left, y + rh, mb.Right, y + rh);
                y += rh; _row++; top = false;
            }

            bool more = _row < _p.Lines.Count;
            if (!more)
            {
                // The closing block stays in one piece: when it does not fit under the last row it
                // goes to a page of its own (drawn there even if it overflows).
                float need = End(g, mb, y + 8, false);
                // The closing block is drawn where it fits, or where no row was placed on this
                // page. That second case is a page holding only the block, which is then drawn
                // even if it overflows. If the block does not fit after the rows, the next page
                // draws no rows, so top stays true there and the block is drawn.
                if (y + 8 + need <= bottom || top) { End(g, mb, y + 8, draw); _row = int.MaxValue; }
                else more = true;
            }
            if (draw && _t.ShowPageNumbers)
                Put(g, L.T("prt.pageOf", _page, Math.Max(_page, _pages)) + (more ? "   " + L.T("prt.continued") : ""), _fh,
                    new RectangleF(mb.Left, mb.Bottom - lh + 4, mb.Width, lh), StringAlignment.Center, true);
            return more;
        }

        private string ColHead(PrintColumn c)
        {
            // With bilingual headers, Arabic sits above English. Each falls back to the localized
            // "prt.col." text for its key when the column has no header of its own.
            if (!_t.BilingualHeaders) return c.Header(L.Arabic);
            string ar = string.IsNullOrEmpty(c.HeaderAr) ? L.In(true, "prt.col." + c.Key) : c.HeaderAr;
            string en = string.IsNullOrEmpty(c.HeaderEn) ? L.In(false, "prt.col." + c.Key) : c.HeaderEn;
            return ar + "\n" + en;
        }

        private float Cell(Graphics g, Dictionary<string, object> line, int i, float x, float w, float y, float h, bool draw)
        {
            PrintColumn c = _cols[i];
            bool num = NumKeys.Contains(c.Key);
            // Auto centres figures and starts text at the reading side; Right / Left are the page's sides.
            StringAlignment a = c.Align == "Right" ? StringAlignment.Far : c.Align == "Left" ? StringAlignment.Near
                : c.Align == "Center" || num ? StringAlignment.Center : StringAlignment.Near;
            // "Right" and "Left" force left-to-right formatting, so Far and Near mean the page's
            // right and left sides. Auto and Center keep the reading direction. For example, Auto
            // on a text column in Arabic gives Near with right-to-left text, which starts at the
            // right edge.
            bool? rtl = c.Align == "Right" || c.Align == "Left" ? false : (bool?)null;
            // When measuring, h is 0, so h - 3 is negative and Put treats it as no height limit.
            // When drawing, the row height clips the cell.
            return Put(g, _p.LineText(line, TemplateConvert.BindingOf(c.Key)), num ? _fn : _f, new RectangleF(x + 2, y + 3, w - 4, h - 3), a, draw, rtl);
        }

        // Logo, company block, title, then the party and document fields; returns the y below them.
        private float Head(Graphics g, Rectangle mb, bool draw)
        {
            float y = mb.Top, side = 0, logoW = 0, logoH = 0;
            if (_t.ShowLogo && _logo != null && !_roll)
            {
                // The logo height comes from the template in millimetres, and its width keeps the
                // image's aspect ratio. The logo goes at the left only for "Left", otherwise at
                // the right.
                logoH = Printing.Mm(_t.LogoHeightMm); logoW = logoH * _logo.Width / Math.Max(1, _logo.Height);
                if (draw) g.DrawImage(_logo, _t.LogoPosition == "Left" ? mb.Left : mb.Right - logoW, y, logoW, logoH);
            }
            if (QrOn && !_roll && _t.QrPosition.StartsWith("Top"))
            {
                side = Printing.Mm(_t.QrSizeMm);
                // "TopLeft" puts the QR at the left; any other Top position puts it at the right.
                if (draw) Codes.DrawQr(g, _p.QrPayload, _t.QrPosition == "TopLeft" ? mb.Left : mb.Right - side, y, side);
            }
            // The company text keeps clear of the logo and QR by the wider of the two plus 8. For
            // example, a 100 wide logo and an 80 wide QR give an inset of 108.
            float inset = Math.Max(logoW, side) + (logoW + side > 0 ? 8 : 0);
            float th = 0;
            // Center: one block in the screen language; Split: Arabic on the right, English on the left.
            bool split = _t.HeaderAlign == "Split" && !_roll;
            // In Split mode there are two passes, Arabic in the right half and English in the left
            // half. Otherwise there is one centred block in the screen language. th keeps the
            // taller of the blocks.
            foreach (bool ar in split ? new[] { true, false } : new[] { L.Arabic })
            {
                RectangleF r = split ? new RectangleF(ar ? mb.Left + mb.Width / 2f : mb.Left + inset, y, mb.Width / 2f - inset, 0)
                                     : new RectangleF(mb.Left + inset, y, mb.Width - 2 * inset, 0);
                StringAlignment a = split ? StringAlignment.Near : StringAlignment.Center;
                // Passing ar as the direction makes each language's block flow in its own reading
                // direction.
                float h = _t.ShowCompanyName ? Put(g, Pick(ar, "Company.NameAr", "Company.NameEn"), _fhb, r, a, draw, ar) : 0;
                List<string> ls = new List<string>();
                if (_t.ShowAddress) ls.Add(Pick(ar, "Company.Address", "Company.AddressEn"));
                if (_t.ShowVatNo) Add(ls, ar, "prt.vatNo", V("Company.VatNo"));
                if (_t.ShowCrNo) Add(ls, ar, "prt.crNo", V("Company.CrNo"));
                if (_t.ShowPhone) Add(ls, ar, "prt.phone", V("Company.Phone"));
                // Blank entries, such as a missing address, are dropped before the lines are
                // joined.
                h += Put(g, string.Join("\n", ls.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray()), _fh, new RectangleF(r.X, y + h, r.Width, 0), a, draw, ar);
                th = Math.Max(th, h);
            }
            // The header band is as tall as the tallest of the company text, the logo and the QR.
            y += Math.Max(th, Math.Max(logoH, side)) + 4;
            y += Put(g, _t.HeaderNote, _fh, new RectangleF(mb.Left, y, mb.Width, 0), StringAlignment.Center, draw);
            y += 6 + Put(g, Title, _ft, new RectangleF(mb.Left, y + 6, mb.Width, 0), StringAlignment.Center, draw) + 8;

            List<string> party = new List<string>(), doc = new List<string>();
            bool ui = L.Arabic;
            // Party kind "S" is labelled as supplier and anything else as customer. For the VAT
            // label, only kind "C" gets the customer-VAT wording.
            if (_t.ShowParty) Add(party, ui, _d.Type.PartyKind == "S" ? "prt.supplier" : "prt.customer", Pick(ui, "Party.Name", "Party.NameEn"));
            if (_t.ShowPartyVat) Add(party, ui, _d.Type.PartyKind == "C" ? "prt.customerVat" : "prt.vatNo", V("Party.VatNo"));
            if (_t.ShowPartyAddress) Add(party, ui, "prt.address", V("Party.Address"));
            if (_t.ShowPartyPhone) Add(party, ui, "prt.mobile", V("Party.Phone"));
            // The quote and document fields below are always tried, but Add drops any that have no
            // value, so they appear only when the data has them.
            Add(party, ui, "prt.attention", V("Quote.Attention"));
            Add(party, ui, "prt.subject", V("Quote.Subject"));
            // The number label is quote number for type "QT", invoice number for fiscal documents,
            // and document number otherwise.
            Add(doc, ui, _d.DocType == "QT" ? "prt.quoteNo" : _p.Fiscal ? "prt.invoiceNo" : "prt.docNo", V("Doc.No"));
            Add(doc, ui, _p.Fiscal ? "prt.invoiceDate" : "prt.date", V("Doc.IssueDate"));
            Add(doc, ui, "prt.supplyDate", V("Doc.SupplyDate"));
            Add(doc, ui, "prt.originalInvoice", V("Doc.SourceNo"));
            Add(doc, ui, "prt.noteReason", V("Doc.NoteReason"));
            if (_t.ShowPayment) Add(doc, ui, "prt.payment", V("Doc.PayMode"));
            if (_t.ShowPaymentTerms) Add(doc, ui, "lbl.dueDate", V("Doc.DueDate"));
            if (_t.ShowWarehouse) Add(doc, ui, "lbl.warehouse", V("Doc.Warehouse"));
            if (_t.ShowReference) { Add(doc, ui, "prt.reference", V("Doc.Reference")); Add(doc, ui, "prt.customerPo", V("Doc.CustomerPoNo")); }
            Add(doc, ui, "prt.salesman", V("Doc.SalesRep"));
            Add(doc, ui, "prt.deliveryDate", V("Quote.DeliveryDate"));
            if (V("Quote.ValidUntil") != "") Add(doc, ui, "prt.validity", L.T("prt.validUntil", V("Quote.ValidUntil")));
            // Party fields on the reading side, document fields opposite; one column on the roll.
            if (_roll) { party.AddRange(doc); doc.Clear(); }
            float half = _roll ? mb.Width : mb.Width / 2f - 4;
            // The party box goes at the right for right-to-left or roll, and the document box at
            // the opposite side. On the roll the empty document list measures 0 and gets no frame.
            RectangleF pr = new RectangleF(_rtl || _roll ? mb.Right - half : mb.Left, y, half, 0);
            RectangleF dr = new RectangleF(_rtl ? mb.Left : mb.Right - half, y, half, 0);
            float ph = Put(g, string.Join("\n", party.ToArray()), _fh, new RectangleF(pr.X + 4, y + 4, half - 8, 0), StringAlignment.Near, draw);
            float dh = Put(g, string.Join("\n", doc.ToArray()), _fh, new RectangleF(dr.X + 4, y + 4, half - 8, 0), StringAlignment.Near, draw);
            float bh = Math.Max(ph, dh) + 8;
            if (draw && _t.Style != "Classic")
            {
                if (party.Count > 0) g.DrawRectangle(Pens.Gray, pr.X, y, half, bh);
                if (doc.Count > 0) g.DrawRectangle(Pens.Gray, dr.X, y, half, bh);
            }
            // Returns the y below the two boxes plus a gap of 8, which is where the lines table
            // starts.
            return y + bh + 8;
        }

        // Totals, QR, amount in words, notes, terms, footer and signatures; returns the height used.
        private float End(Graphics g, Rectangle mb, float y, bool draw)
        {
            float y0 = y, lh = _fh.GetHeight(g) + 4;
            List<string[]> tot = new List<string[]>();
            // Each pair holds a label key and a data key, listed in the order the totals print.
            string[][] keys = {
                new[] { "prt.discount", "Totals.DiscountTotal" }, new[] { "prt.taxable", "Totals.SubTotal" }, new[] { "prt.vat", "Totals.VatTotal" },
                new[] { _d.Type.HasVat ? "lbl.grandTotal" : "prt.total", "Totals.Total" }, new[] { "lbl.prepaid", "Totals.AdvanceDeducted" },
                new[] { "lbl.payable", "Totals.AmountDue" }, new[] { "prt.col.debit", "Totals.DebitTotal" }, new[] { "prt.col.credit", "Totals.CreditTotal" } };
            foreach (string[] k in keys)
            {
                // Totals with no value are skipped, and the taxable subtotal is skipped for types
                // without VAT.
                if (_p.Get(k[1]) == null || (k[1] == "Totals.SubTotal" && !_d.Type.HasVat)) continue;
                // A single VAT rate is named in the label, e.g. "VAT 15%".
                string label = k[1] == "Totals.VatTotal" && _p.TaxRows.Count == 1 && _p.TaxRows[0].Rate > 0
                    ? L.T("prt.vatPct", _p.TaxRows[0].Rate.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)) : L.T(k[0]);
                tot.Add(new[] { label, V(k[1]) });
            }
            // side is set for a QR at a bottom position, or for any QR on the roll, where it
            // always goes under the totals. Top QRs were already drawn by Head.
            float side = QrOn && !_t.QrPosition.StartsWith("Top") || QrOn && _roll ? Printing.Mm(_t.QrSizeMm) : 0;
            // Every position except "BottomRight" counts as left here.
            bool qrLeft = _t.QrPosition != "BottomRight";
            float bw = _roll ? mb.Width : mb.Width * 0.45f;
            // The totals sit at the end of the reading direction, or opposite a bottom QR.
            float bx = _roll ? mb.Left : side > 0 ? (qrLeft ? mb.Right - bw : mb.Left) : (_rtl ? mb.Left : mb.Right - bw);
            for (int i = 0; i < tot.Count; i++)
            {
                RectangleF r = new RectangleF(bx + 4, y + i * lh + 2, bw - 8, lh);
                Put(g, tot[i][0], _fh, r, StringAlignment.Near, draw);
                Put(g, tot[i][1], _fb, r, StringAlignment.Far, draw);
                if (draw && _t.Style != "Classic") g.DrawRectangle(Pens.Gray, bx, y + i * lh, bw, lh);
            }
            float th = tot.Count * lh;
            // On the roll the QR is centred below the totals and its height is added to th. On a
            // page it sits beside the totals, starting at their top.
            if (side > 0 && _roll) { if (draw) Codes.DrawQr(g, _p.QrPayload, mb.Left + (mb.Width - side) / 2, y + th + 6, side); th += side + 6; }
            else if (side > 0 && draw) Codes.DrawQr(g, _p.QrPayload, qrLeft ? mb.Left : mb.Right - side, y, side);
            // On a page the block is as tall as the larger of the totals and the QR.
            y += Math.Max(th, _roll ? 0 : side) + 6;
            RectangleF full = new RectangleF(mb.Left, 0, mb.Width, 0);
            // The amount in words is drawn right-to-left whatever the screen language.
            if (_t.ShowAmountWords) { full.Y = y; y += Put(g, V("Totals.AmountWordsAr"), _fh, full, StringAlignment.Near, draw, true) + 4; }
            full.Y = y; y += Put(g, _p.QrText, _fh, full, StringAlignment.Near, draw) + 4;
            if (_t.ShowNotes && V("Doc.Notes").Trim() != "") { full.Y = y; y += Put(g, L.T("prt.notes") + ": " + V("Doc.Notes").Trim(), _fh, full, StringAlignment.Near, draw) + 4; }
            if (!string.IsNullOrWhiteSpace(_t.TermsText)) { full.Y = y; y += Put(g, L.T("prt.terms") + "\n" + _t.TermsText.Trim(), _fh, full, StringAlignment.Near, draw) + 4; }
            full.Y = y; y += Put(g, _t.FooterText, _fh, full, StringAlignment.Center, draw) + 4;
            if (_t.ShowSignatures && !_roll)
            {
                // Room to sign above each name: the right one at the page's right, the left one at its left.
                float w = mb.Width / 3f;
                if (draw)
                {
                    Put(g, _t.SignatureRight, _fh, new RectangleF(mb.Right - w, y + lh * 2, w, lh), StringAlignment.Center, true);
                    Put(g, _t.SignatureLeft, _fh, new RectangleF(mb.Left, y + lh * 2, w, lh), StringAlignment.Center, true);
                }
                y += lh * 3;
            }
            // Returns the block's height so DrawPage can decide whether it fits under the last
            // row.
            return y - y0;
        }

        // Behind the page: the watermark image, the draft / cancelled stamp and the copy mark.
        private void Backdrop(Graphics g, Rectangle mb)
        {
            if (_wm != null)
            {
                // The watermark width is a percentage of the margin width, and its height keeps
                // the image's aspect ratio. It is centred across the page and placed at the top,
                // at the bottom or in the middle.
                float w = mb.Width * _t.WatermarkSizePct / 100f, h = w * _wm.Height / Math.Max(1, _wm.Width);
                float y = _t.WatermarkPosition == "Top" ? mb.Top : _t.WatermarkPosition == "Bottom" ? mb.Bottom - h : mb.Top + (mb.Height - h) / 2;
                using (ImageAttributes ia = new ImageAttributes())
                {
                    // Matrix33 is the alpha factor. For example, an opacity of 20 draws the image
                    // at 0.2 alpha.
                    ia.SetColorMatrix(new ColorMatrix { Matrix33 = _t.WatermarkOpacity / 100f });
                    g.DrawImage(_wm, new Rectangle((int)(mb.Left + (mb.Width - w) / 2), (int)y, (int)w, (int)h), 0, 0, _wm.Width, _wm.Height, GraphicsUnit.Pixel, ia);
                }
            }
            // The stamp is rotated 35 degrees around the page centre, and cancelled wins over
            // draft. Save and Restore keep the rotation away from everything drawn after it.
            if (_t.ShowStatusWatermark && (_p.IsDraft || _p.IsCancelled))
            {
                var st = g.Save();
                g.TranslateTransform(mb.Left + mb.Width / 2f, mb.Top + mb.Height / 2f);
                g.RotateTransform(-35);
                using (Font f = new Font(_t.FontFamily, _roll ? 20f : 40f, FontStyle.Bold))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(60, Color.Gray)))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(L.T(_p.IsCancelled ? "prt.cancelled" : "prt.draft"), f, b, 0, 0, sf);
                g.Restore(st);
            }
            // The copy mark sits just above the top margin, at the far side of the reading
            // direction. Math.Max keeps it from going above the page edge when the margin is
            // small.
            if (_copy != null) Put(g, _copy, _fb, new RectangleF(mb.Left, Math.Max(0, mb.Top - _fb.GetHeight(g) - 2), mb.Width, 0), StringAlignment.Far, true);
        }
    }
}
