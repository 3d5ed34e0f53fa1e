/*
 * Prints barcode labels as a PrintDocument, laying them out in a grid of rows and columns on each
 * page. The constructor expands each label passing the Printable filter by its Copies count and
 * sets the page size through ApplyPage. OnBeginPrint rewinds the shared cursor _next and clears
 * Problems. Each OnPrintPage call then fills cells row by row from _next until the page or the
 * list runs out. Draw gets each cell's geometry from Measure and collects any layout error into
 * Problems.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class LabelPrinter : PrintDocument, IPageSetup
    {
        private const float MmU = 3.937008f; // hundredths of an inch per millimeter
        /// <summary>
        /// Converts millimetres to hundredths of an inch, the unit used here for PaperSize and for
        /// every drawn coordinate; for example, 50 mm gives 196.85.
        /// </summary>
        static float U(float mm) { return mm * MmU; }

        private readonly LabelTemplate _t;
        private readonly List<LabelData> _labels = new List<LabelData>();
        /// <summary>
        /// Index of the next label to print, shared across OnPrintPage calls; OnBeginPrint resets
        /// it so that a second run, such as a print after a preview, starts again from the first
        /// label.
        /// </summary>
        private int _next;
        /// <summary>
        /// Holds each distinct layout error message from the last run, added by Draw.
        /// </summary>
        public readonly List<string> Problems = new List<string>();

        public int LabelCount { get { return _labels.Count; } }
        /// <summary>
        /// Ceiling division, so a partial last page counts; 7 labels at 3 per page gives (7 + 2) /
        /// 3 = 3 pages.
        /// </summary>
        public int PageCount { get { return (_labels.Count + _t.PerPage - 1) / _t.PerPage; } }

        public LabelPrinter(LabelTemplate t, IEnumerable<LabelData> data)
        {
            _t = t;
            foreach (LabelData d in data.Where(x => x.Printable))
                for (int i = 0; i < d.Copies; i++) _labels.Add(d);
            DocumentName = L.T("frm.labels");
            OriginAtMargins = false;
            ApplyPage();
        }

        public void ApplyPage()
        {
            // Rounded to whole hundredths of an inch; 100 mm gives 393.7, which rounds to 394.
            int w = (int)Math.Round(_t.PageWidthMm * MmU);
            int h = (int)Math.Round(_t.PageHeightMm * MmU);
            PaperSize paper = null;
            try
            {
                foreach (PaperSize p in PrinterSettings.PaperSizes)
                    if (Math.Abs(p.Width - w) <= 2 && Math.Abs(p.Height - h) <= 2) { paper = p; break; }
            }
            catch { /* The list of paper sizes can fail on a printer without a driver: use a custom size. */ }
            DefaultPageSettings.PaperSize = paper ?? new PaperSize("Label " + _t.PageWidthMm + "x" + _t.PageHeightMm, w, h);
            DefaultPageSettings.Landscape = _t.Landscape; // The driver itself rotates the page
            // With zero margins, cell positions are measured from the paper corner, which
            // OnPrintPage relies on when it shifts back by the hard margin.
            DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            _next = 0;
            Problems.Clear();
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // On a real printer the origin is the corner of the printable area: shift it back
            // to the paper corner. The preview already starts at the paper corner.
            if (!PrintController.IsPreview)
                g.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            // Never below 96; this resolution is passed to Codes.Fit when it fits the barcode.
            float dpi = Math.Max(96f, g.DpiX);
            // Rows and columns count as at least 1, so a template with zero still places one
            // label, and the loops stop mid-page once the labels run out.
            for (int row = 0; row < Math.Max(1, _t.Rows) && _next < _labels.Count; row++)
            {
                for (int col = 0; col < Math.Max(1, _t.Columns) && _next < _labels.Count; col++)
                {
                    // Cell origin in mm is margin plus index times (size plus gap); with a 2 mm
                    // left margin, 38 mm labels and 3 mm gaps, column 2 starts at 2 + 2 × 41 = 84
                    // mm.
                    var cell = new RectangleF(
                        U(_t.MarginLeftMm + col * (_t.LabelWidthMm + _t.HGapMm)),
                        U(_t.MarginTopMm + row * (_t.LabelHeightMm + _t.VGapMm)),
                        U(_t.LabelWidthMm), U(_t.LabelHeightMm));
                    Draw(g, cell, _labels[_next++], dpi);
                }
            }
            e.HasMorePages = _next < _labels.Count;
        }

        // The full geometry of one cell, without drawing. It is public, so a preview can
        // run the same computation on a bitmap Graphics and never drift from the print.
        public Layout Measure(Graphics g, RectangleF r, LabelData d, float dpi)
        {
            var l = new Layout();
            // Padding of 1.2 mm inside the cell and a 0.4 mm gap between stacked parts, both
            // converted to hundredths.
            float pad = U(1.2f), gap = U(0.4f);
            var inner = new RectangleF(r.X + pad, r.Y + pad, r.Width - pad * 2, r.Height - pad * 2);
            using (var fCompany = new Font(_t.FontFamily, _t.CompanyFontSize, FontStyle.Bold))
            using (var fDigits = new Font(_t.FontFamily, _t.DigitsFontSize))
            using (var fPrice = new Font(_t.FontFamily, _t.PriceFontSize, FontStyle.Bold))
            {
                bool showCompany = _t.ShowCompany && !string.IsNullOrWhiteSpace(d.Company);
                bool showName = _t.ShowName;
                bool showPrice = _t.ShowPrice;
                float companyH = showCompany ? fCompany.GetHeight(g) : 0;
                float digitsH = fDigits.GetHeight(g);
                float priceH = showPrice ? fPrice.GetHeight(g) : 0;
                Font fName = null;
                float nameH = 0;
                int lines = 2;
                // The name font shrinks in half-point steps, down to 70 % of its size,
                // until the name fits the allotted number of lines
                Func<int, bool> allot = l2 =>
                {
                    if (!showName) { nameH = 0; return true; }
                    // With a 10 pt name font this tries 10, 9.5 and so on down to 7 pt, and never
                    // goes below 4 pt.
                    for (float sz = _t.NameFontSize; sz >= Math.Max(4f, _t.NameFontSize * 0.7f); sz -= 0.5f)
                    {
                        if (fName != null) fName.Dispose();
                        fName = new Font(_t.FontFamily, sz, FontStyle.Bold);
                        float one = fName.GetHeight(g);
                        float need = g.MeasureString(d.Name, fName, new SizeF(inner.Width, 10000),
                            Printing.Fmt(StringAlignment.Center, true, true)).Height;
                        // The 0.5-unit tolerance keeps rounding in MeasureString from rejecting a
                        // name that fits exactly.
                        if (need <= one * l2 + 0.5f) { nameH = need; return true; }
                    }
                    // When no size fits, fName is the smallest size tried and Draw trims the text
                    // with an ellipsis.
                    nameH = fName.GetHeight(g) * l2;   // the reservation still holds: no overlap
                    return false;
                };
                allot(lines);
                // Height left for the barcode after the fixed parts and the four gaps between
                // them.
                Func<float> room = () => inner.Height - companyH - nameH - digitsH - priceH - gap * 4;
                // Space is given back in order: the name drops to one line first, and the company
                // line goes only if 5 mm are still missing.
                if (room() < U(5)) { if (showName) { lines = 1; allot(1); } }
                if (room() < U(5)) { if (showCompany) { showCompany = false; companyH = 0; } }
                // The barcode is never allotted above the barcode-height setting
                float barH = Math.Min(U(_t.BarcodeHeightMm), room());
                float y = inner.Top;
                if (showCompany) { l.Company = new RectangleF(inner.X, y, inner.Width, companyH); y += companyH + gap; }
                if (showName) { l.Name = new RectangleF(inner.X, y, inner.Width, nameH); l.NameFont = fName; y += nameH + gap; }
                // Centre the barcode and its digits in the space left between the name and the price
                float freeBelow = inner.Bottom - priceH - gap - y, usedAbove = barH + gap + digitsH;
                // Splits the spare height evenly above and below; 40 units free with 30 used moves
                // the barcode down by 5.
                if (freeBelow > usedAbove) y += (freeBelow - usedAbove) / 2;
                l.Bars = new RectangleF(inner.X, y, inner.Width, Math.Max(0, barH)); y += barH + gap;
                l.Digits = new RectangleF(inner.X, y, inner.Width, digitsH); y += digitsH + gap;
                // The price is pinned to the bottom of the inner area, whatever the barcode took.
                if (showPrice) l.Price = new RectangleF(inner.X, inner.Bottom - priceH, inner.Width, priceH);
                // The barcode is never drawn below the minimum readable height
                if (barH < U(5)) l.Error = L.T("err.labelTooSmall");
                else
                {
                    var sym = BarcodeRules.Choose(d.Barcode);
                    // Width is passed in mm; a null result means no module size fits, and
                    // narrowest feeds the error message.
                    l.Barcode = Codes.Fit(d.Barcode, sym, inner.Width / MmU, _t.ModuleMm, dpi, out float narrowest);
                    if (l.Barcode == null) l.Error = L.T("err.barcodeNoFit", d.Barcode, narrowest.ToString("0.0"), (inner.Width / MmU).ToString("0.0"));
                }
            }
            return l;
        }

        public sealed class Layout
        {
            public RectangleF Company, Name, Bars, Digits, Price;
            public Font NameFont;
            public string Error;
            public BarLayout Barcode;
        }

        private void Draw(Graphics g, RectangleF r, LabelData d, float dpi)
        {
            // Measure disposes its own fonts, so the same fonts are created again here to draw.
            Layout l = Measure(g, r, d, dpi);
            if (_t.PrintBorder)
            { using (var pen = new Pen(Color.Gray, U(0.15f))) g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height); }
            using (var fCompany = new Font(_t.FontFamily, _t.CompanyFontSize, FontStyle.Bold))
            using (var fDigits = new Font(_t.FontFamily, _t.DigitsFontSize))
            using (var fPrice = new Font(_t.FontFamily, _t.PriceFontSize, FontStyle.Bold))
            using (var fSmall = new Font(_t.FontFamily, Math.Max(4, _t.CompanyFontSize - 0.5f)))
            {
                StringFormat fmt = Printing.Fmt(StringAlignment.Center, true, false);
                // An empty rectangle means Measure left that part out.
                if (!l.Company.IsEmpty)
                    g.DrawString(d.Company, fCompany, Brushes.Black, l.Company, fmt);
                if (!l.Name.IsEmpty)
                {
                    StringFormat fn = Printing.Fmt(StringAlignment.Center, true, true);
                    fn.Trimming = StringTrimming.EllipsisWord;
                    g.DrawString(d.Name, l.NameFont, Brushes.Black, l.Name, fn);
                }
                if (l.Error != null)
                {
                    // Only the first occurrence of a message is kept, even when many labels hit
                    // it.
                    if (!Problems.Contains(l.Error)) Problems.Add(l.Error);
                    using (var br = new SolidBrush(Color.FromArgb(180, 0, 0)))
                        g.DrawString(l.Error, fSmall, br, RectangleF.Union(l.Bars, l.Digits), Printing.Fmt(StringAlignment.Center, true, true));
                }
                else
                {
                    Codes.DrawBars(g, l.Barcode, l.Bars.X, l.Bars.Width, l.Bars.Y, l.Bars.Height);
                    g.DrawString(d.Barcode, fDigits, Brushes.Black, l.Digits, Printing.Fmt(StringAlignment.Center, false, false));
                }
                if (!l.Price.IsEmpty)
                    DrawPrice(g, l.Price, d, fPrice, fSmall);
            }
        }

        // The VAT note goes before the price: when both fit the width they are centred
        // as a pair, otherwise the price is drawn alone.
        private void DrawPrice(Graphics g, RectangleF r, LabelData d, Font fPrice, Font fSmall)
        {
            string note = _t.ShowVatNote ? d.VatNote : "";
            float pw = g.MeasureString(d.PriceText, fPrice).Width;
            float nw = string.IsNullOrEmpty(note) ? 0 : g.MeasureString(note, fSmall).Width;
            // The pair is used only when a note exists and both widths plus a 1 mm space fit; for
            // a 150-unit width with an 80-unit price and a 40-unit note, x0 is r.X + (150 −
            // 123.94) / 2 ≈ r.X + 13.
            if (pw + nw + U(1) <= r.Width && nw > 0)
            {
                float x0 = r.X + (r.Width - pw - nw - U(1)) / 2;
                // Each rectangle is its measured width plus one unit, placed side by side from x0.
                g.DrawString(note, fSmall, Brushes.Black, new RectangleF(x0, r.Y, nw + 1, r.Height), Printing.Fmt(StringAlignment.Center, true, false));
                g.DrawString(d.PriceText, fPrice, Brushes.Black, new RectangleF(x0 + nw + U(1), r.Y, pw + 1, r.Height), Printing.Fmt(StringAlignment.Center, true, false));
            }
            else
                g.DrawString(d.PriceText, fPrice, Brushes.Black, r, Printing.Fmt(StringAlignment.Center, true, false));
        }
    }
}
