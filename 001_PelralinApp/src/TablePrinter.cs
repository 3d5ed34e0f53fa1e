using System;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Printing;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Plain business print-out: the company line and a centred heading at the top of every page,
    /// the result as the screen computed it (same columns/weights/totals), then the screen's
    /// footer lines and an optional end block, then page numbers and the printed date.
    /// </summary>
    public class TablePrinter : PrintDocument, IPageSetup
    {
        protected readonly ReportResult R;
        /// <summary>
        /// Fonts are measured in page units on both the counting bitmap and the printer, so counted
        /// and printed pages break at the same rows.
        /// </summary>
        protected Font F = new Font("Segoe UI", 8.5f);
        protected Font FB = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        protected Font FT = new Font("Segoe UI", 13f, FontStyle.Bold);
        protected Font FS = new Font("Segoe UI", 9f);
        protected bool Rtl = L.Arabic;
        protected bool PageNumbers = true;
        protected StringAlignment?[] ColAlign;
        protected bool[] ColWrap;
        protected PaperSize WantPaper;
        protected Margins WantMargins = new Margins(50, 50, 50, 50);
        protected bool WantLandscape;
        private int _row, _page, _pages; private bool _counting;
        private float[] _xs = new float[0], _ws = new float[0];

        public TablePrinter(ReportResult r)
        {
            R = r; DocumentName = r.Title;
            WantLandscape = r.Landscape;
            WantPaper = new PaperSize("A4", 827, 1169);
            ApplyPage();
            OriginAtMargins = false;
        }

        /// <summary>
        /// Applies the page size / orientation / margins as defaults for this document — used by
        /// both the live preview and the printer, so what the user sees in Preview is what prints.
        /// Set these fields BEFORE calling this (constructor, or right after the constructor in subclasses).
        /// </summary>
        public void ApplyPage()
        {
            PaperSize match = null;
            // A printer paper within 3 hundredths of an inch of the wanted size is used so the
            // driver gets its own entry; any failure listing papers (no printer installed, for
            // example) falls back to the custom size.
            try { foreach (PaperSize s in PrinterSettings.PaperSizes) if (Math.Abs(s.Width - WantPaper.Width) <= 3 && Math.Abs(s.Height - WantPaper.Height) <= 3) { match = s; break; } } catch { }
            DefaultPageSettings.PaperSize = match ?? WantPaper;
            DefaultPageSettings.Landscape = WantLandscape;
            // A fresh Margins copy keeps later changes to the page settings from altering
            // WantMargins.
            DefaultPageSettings.Margins = new Margins(WantMargins.Left, WantMargins.Right, WantMargins.Top, WantMargins.Bottom);
        }

        protected Rectangle CountingBounds()
        {
            // Margin bounds are rebuilt from the page settings because no PrintPageEventArgs
            // exists during counting; landscape swaps the paper's width and height.
            PageSettings ps = DefaultPageSettings; // reflects any UI setup dialog the user chose
            int pw = ps.Landscape ? ps.PaperSize.Height : ps.PaperSize.Width;
            int ph = ps.Landscape ? ps.PaperSize.Width : ps.PaperSize.Height;
            return new Rectangle(ps.Margins.Left, ps.Margins.Top, pw - ps.Margins.Left - ps.Margins.Right, ph - ps.Margins.Top - ps.Margins.Bottom);
        }

        protected override void OnBeginPrint(PrintEventArgs e) { base.OnBeginPrint(e); Paginate(); }

        // Let a wrapper (e.g. a preview harness) drive this document's lifecycle as its own.
        internal void ForwardBegin(PrintEventArgs e) { OnBeginPrint(e); }
        internal void ForwardPage(PrintPageEventArgs e) { OnPrintPage(e); }
        internal void ForwardEnd(PrintEventArgs e) { OnEndPrint(e); }

        // Paginate up-front (a pass drawing nothing, but running the same fit logic as the real
        // render) so Page x of y is known before page 1 is drawn.
        protected virtual void Paginate()
        {
            // The counting pass shares _row and _page with the real render, so both are reset
            // before and after it; leaving them set would make the first printed page start
            // mid-table.
            _counting = true; _row = 0; _page = 0;
            using (Bitmap bmp = new Bitmap(10, 10)) using (Graphics g = Graphics.FromImage(bmp))
            {
                // Hundredths of an inch match the PrintPageEventArgs page units, so the bitmap's
                // measurements agree with the printer's.
                g.PageUnit = GraphicsUnit.Inch; g.PageScale = 1f / 100f;
                Rectangle mb0 = CountingBounds();
                bool more = true;
                while (more && _page < 10000) more = DrawPage(g, mb0);
            }
            // _pages keeps the counted total for the "page x of y" line.
            _pages = _page; _counting = false; _row = 0; _page = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            e.Graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            e.HasMorePages = RenderPage(e.Graphics, e.MarginBounds);
        }

        /// <summary>
        /// One printed page. Default is the table page used by most screens; a subclass
        /// overrides this for a free-form layout while keeping the same preview/print plumbing.
        /// </summary>
        protected virtual bool RenderPage(Graphics g, Rectangle marginBounds) { return DrawPage(g, marginBounds); }

        /// <summary>Page-1-only block above the title (a centered logo, for example); returns its height used.</summary>
        protected virtual float DrawHeaderBlock(Graphics g, RectangleF area, bool measureOnly) { return 0; }

        /// <summary>Last-page block placed after the totals + footer lines, before the page-footer line.</summary>
        protected virtual float DrawEndBlock(Graphics g, RectangleF area, bool measureOnly) { return 0; }
        protected virtual float EndBlockHeight(Graphics g, float width) { return 0; }

        /// <summary>Heading printed on pages 2+ — defaults to the report title, overridden where the subclass's own first line is the right one.</summary>
        protected virtual string RunningTitle { get { return R.Title; } }
        protected virtual bool CompanyLine { get { return true; } }

        private float RowHeight(Graphics g, object[] row, float lh, Font f)
        {
            float maxH = lh;
            if (ColWrap == null) return maxH;
            for (int i = 0; i < R.Columns.Count && i < row.Length; i++)
            {
                if (!ColWrap[i]) continue;
                string s = Printing.Cell(row[i], R.Columns[i].Kind);
                if (s.Length == 0) continue;
                SizeF sz = g.MeasureString(s, f, new SizeF(Math.Max(10, _ws[i] - 4), 10000), Printing.Fmt(StringAlignment.Near, Rtl, true));
                // A wrapped cell's height is capped at six lines; longer text is clipped.
                maxH = Math.Max(maxH, Math.Min(sz.Height + 6, lh * 6));
            }
            return maxH;
        }

        private bool DrawPage(Graphics g, Rectangle mb)
        {
            // _row carries across pages; _page is the number of the page being drawn.
            _page++; // _row is carried across pages; _page is this page's number

            bool draw = !_counting;

            float y = mb.Top;
            float lh = F.GetHeight(g) + 6;
            StringFormat cen = Printing.Fmt(StringAlignment.Center, Rtl, false);

            if (CompanyLine) { CompanyInfo co = AppState.Session == null ? null : AppState.Session.Company; string cn = co == null ? "" : (L.Arabic || string.IsNullOrEmpty(co.NameEn) ? co.NameAr : co.NameEn); if (draw) g.DrawString(cn, FB, Brushes.Black, new RectangleF(mb.Left, y, mb.Width, lh), cen); y += lh; }
            if (_page == 1)
            {
                float hh = DrawHeaderBlock(g, new RectangleF(mb.Left, y, mb.Width, mb.Height), _counting);
                y += hh;
                if (hh == 0) { float fth = FT.GetHeight(g) + 6; if (draw) g.DrawString(R.Title, FT, Brushes.Black, new RectangleF(mb.Left, y, mb.Width, fth), cen); y += fth; if (!string.IsNullOrEmpty(R.Subtitle)) { if (draw) g.DrawString(R.Subtitle, FS, Brushes.DimGray, new RectangleF(mb.Left, y, mb.Width, lh), cen); y += lh; } }
            }
            else { if (draw) g.DrawString(RunningTitle, FS, Brushes.DimGray, new RectangleF(mb.Left, y, mb.Width, lh), cen); y += lh; }
            y += 4;

            float total = R.Columns.Sum(c => c.Weight);
            // Column positions are recomputed on every page so RowHeight and DrawRow use this
            // page's widths.
            _xs = new float[R.Columns.Count]; _ws = new float[R.Columns.Count];
            float x = mb.Left;
            for (int i = 0; i < R.Columns.Count; i++)
            {
                // For right-to-left the columns are laid out from the last one, so column 0 ends
                // up rightmost. Example: weights 1,3 on an 800-wide area give widths 200 and 600.
                int ci = Rtl ? R.Columns.Count - 1 - i : i; // mirror the column order for right-to-left
                _ws[ci] = mb.Width * R.Columns[ci].Weight / total; _xs[ci] = x; x += _ws[ci];
            }

            // Header height: the tallest header text, capped at three lines.
            float headH = lh + 2;
            for (int i = 0; i < R.Columns.Count; i++)
                headH = Math.Max(headH, Math.Min(lh * 3, g.MeasureString(R.Columns[i].Header, FB, new SizeF(Math.Max(10, _ws[i] - 4), 1000), Printing.Fmt(StringAlignment.Center, Rtl, true)).Height + 6));
            if (draw)
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(225, 234, 245)), mb.Left, y, mb.Width, headH);
                for (int i = 0; i < R.Columns.Count; i++) g.DrawString(R.Columns[i].Header, FB, Brushes.Black, new RectangleF(_xs[i] + 2, y, _ws[i] - 4, headH), Printing.Fmt(StringAlignment.Center, Rtl, true));
                g.DrawRectangle(Pens.Gray, mb.Left, y, mb.Width, headH);
            }
            y += headH;

            float footReserve = PageNumbers ? lh * 2 : lh * .5f;
            float bottom = mb.Bottom - footReserve;
            bool topSlot = true;
            // Height needed after the last row: a totals row, one line per footer line, and the
            // end block.
            float endExtra = ((R.Totals != null) ? lh + 2 : 0) + (R.FooterLines.Count) * lh + EndBlockHeight(g, mb.Width);

            while (_row < R.Rows.Count)
            {
                float rh = RowHeight(g, R.Rows[_row], lh, F); // may grow for wrapped cells
                if ((y + rh > bottom) && !topSlot) break;
                // On the last row of a later page, stop early when the totals, footer lines and
                // end block would not fit after it, so that row moves to the next page with them;
                // skipped when that end material plus one row and the header could not fit on any
                // page.
                if (_row == R.Rows.Count - 1 && !topSlot && y + rh + endExtra > bottom && endExtra < bottom - mb.Top - headH - rh) break;
                // The first row of a page is drawn even if it overflows, unless the page already
                // carries a large header block (more than four lines below the table header);
                // without this a tall row would never be placed and pagination would not end.
                if (y + rh > bottom && topSlot && y > mb.Top + headH + lh * 4) break;
                if (draw) DrawRow(g, R.Rows[_row], y, rh, F, _row % 2 == 1);
                y += rh; _row++; topSlot = false;
            }

            bool lastPage = _row >= R.Rows.Count;
            if (lastPage)
            {
                float endNeed = (R.Totals != null ? lh + 2 : 0) + R.FooterLines.Count * lh + EndBlockHeight(g, mb.Width);
                // When the end material does not fit below the last row, a further page is
                // produced that holds only the header and the end material; if it could not fit on
                // an empty page either, it is drawn here and allowed to overflow.
                if (y + endNeed > bottom && endNeed < bottom - mb.Top && !topSlot) lastPage = false;
                else
                {
                    if (R.Totals != null) { if (draw) { g.DrawLine(Pens.Black, mb.Left, y, mb.Right, y); DrawRow(g, R.Totals, y, lh + 2, FB, false); } y += lh + 2; }
                    foreach (string eng in R.FooterLines) { if (draw) g.DrawString(eng, FS, Brushes.Black, new RectangleF(mb.Left, y, mb.Width, lh), Printing.Fmt(Rtl ? StringAlignment.Far : StringAlignment.Near, Rtl, false)); y += lh; }
                    DrawEndBlock(g, new RectangleF(mb.Left, y + 6, mb.Width, bottom - y), _counting);
                    // Marks the end material as drawn so the next check ends the document even
                    // though lastPage may have been reset.
                    _row = int.MaxValue;
                }
            }

            if (draw && PageNumbers)
            {
                // Math.Max guards a page count lower than the current page, as happens if
                // rendering runs without a prior counting pass.
                string pg = L.T("lbl.page", _page, Math.Max(_pages, _page));
                g.DrawLine(Pens.LightGray, mb.Left, mb.Bottom - lh, mb.Right, mb.Bottom - lh);
                g.DrawString(pg, FS, Brushes.DimGray, new RectangleF(mb.Left, mb.Bottom - lh, mb.Width, lh), Printing.Fmt(StringAlignment.Center, Rtl, false));
                // The date is wrapped in left-to-right embedding marks so it stays in order inside
                // right-to-left text, and it is placed opposite the page number's reading side.
                g.DrawString(L.T("lbl.printedAt") + " \u202A" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "\u202C", FS, Brushes.DimGray, new RectangleF(mb.Left, mb.Bottom - lh, mb.Width, lh), Printing.Fmt(Rtl ? StringAlignment.Near : StringAlignment.Far, false, false));
            }

            if (_row == int.MaxValue) return false;
            return !lastPage || _row < R.Rows.Count;
        }

        private void DrawRow(Graphics g, object[] row, float y, float h, Font f, bool alt)
        {
            // Shading and the row line span all columns, whatever the column order.
            float L0 = _xs.Min(), W0 = _ws.Sum();
            if (alt) g.FillRectangle(new SolidBrush(Color.FromArgb(247, 249, 252)), L0, y, W0, h);
            for (int i = 0; i < R.Columns.Count && i < row.Length; i++)
            {
                ColKind k = R.Columns[i].Kind;
                string s = Printing.Cell(row[i], k);
                bool num = k == ColKind.Money || k == ColKind.Qty;
                bool wrapThis = ColWrap != null && ColWrap[i];
                StringAlignment al = ColAlign != null && ColAlign[i].HasValue ? ColAlign[i].Value : (num ? (Rtl ? StringAlignment.Near : StringAlignment.Far) : (k == ColKind.Date ? StringAlignment.Center : StringAlignment.Near));
                bool dir = k == ColKind.Text && Rtl;
                // For numbers in right-to-left, Near and Far are swapped and direction is left
                // off, so numbers keep the same side as the chosen alignment.
                StringFormat fmt = (!num) ? Printing.Fmt(al, dir, wrapThis) : Printing.Fmt(Rtl ? (al == StringAlignment.Far ? StringAlignment.Near : (al == StringAlignment.Near ? StringAlignment.Far : al)) : al, false, false);
                // Leading double spaces on name cells mark indentation: each space shifts the text
                // 3 units, only on the left-to-right side.
                if (k == ColKind.Text && s.StartsWith("  "))
                {
                    int ind = s.Length - s.TrimStart().Length; s = s.TrimStart();
                    g.DrawString(s, f, Brushes.Black, new RectangleF(_xs[i] + 2 + (Rtl ? 0 : ind * 3), y, _ws[i] - 4 - ind * 3, h), fmt);
                }
                else g.DrawString(s, f, Brushes.Black, new RectangleF(_xs[i] + 2, y, _ws[i] - 4, h), fmt);
            }
            g.DrawLine(Pens.Gainsboro, L0, y + h, L0 + W0, y + h);
        }
    }
}
