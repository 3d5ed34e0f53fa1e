using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using Pelralin.Core.Printing;

namespace Pelralin.App
{
    // Base print document that replays a DisplayList. Concrete documents set Layout/PaintLogo.
    public abstract class DisplayListPrintDocument : PrintDocument, IPageSetup
    {
        private DisplayListPainter _painter;
        private int _page;
        protected bool PreviewDevice;       // true while showing the preview; false when sending to printer
        protected byte[] PaintLogo;         // logo for the page header, if any
        protected IDictionary<string, byte[]> PaintImages; // key -> image bytes, for DlKind.Image items
        protected Tpl PageTemplate;         // so ApplyPage sees custom size/landscape

        public DisplayList Layout { get; protected set; }
        protected bool MatchPrinterPaper = true; // false = our own canvas (preview / PDF)

        protected void Use(TemplateJob job) { Layout = job.Layout; PaintLogo = job.Data.Logo; PaintImages = job.Data.Images; PageTemplate = job.Template; }

        public virtual void ApplyPage()
        {
            // Layout takes precedence over the template. If neither is set, the driver's page is
            // left untouched.
            var t = PageTemplate; var l = Layout;
            if (t == null && l == null) return;                                // nothing set the page: driver default
            bool roll = l?.Roll ?? t.Roll;
            // A roll is never landscape. Orientation comes from the template, or else from the
            // layout's shape.
            bool landscape = !roll && (t?.Landscape ?? (l.PageW > l.PageH));
            // Tenths of a millimetre / 2.54 gives hundredths of an inch, the PaperSize unit. For
            // example, 2100 (210 mm) gives 827.
            int wmm = (int)Math.Round((l?.PageW ?? TplPaper.Width(t.Paper)) / 2.54);
            // Roll height is at least 300 units from the layout, or 1000 from the template paper.
            int hmm = (int)Math.Round((l != null ? (roll ? Math.Max(l.PageH, 300) : l.PageH) : Math.Max(1000, TplPaper.Height(t.Paper))) / 2.54);
            // The paper is stated in portrait, and the Landscape flag rotates it.
            if (landscape) { int s = wmm; wmm = hmm; hmm = s; }
            PaperSize sel = null;
            // Match the printer's own paper entry only if the printer actually has one this close;
            // otherwise our canvas size, which is exactly what the DisplayList was laid out on.
            if (!roll && MatchPrinterPaper)
                try
                {
                    // The tolerance is 3 hundredths of an inch per side. If reading the printer's
                    // sizes throws, the custom canvas size is used.
                    foreach (PaperSize ps in PrinterSettings.PaperSizes)
                        if (Math.Abs(ps.Width - wmm) <= 3 && Math.Abs(ps.Height - hmm) <= 3) { sel = ps; break; }
                }
                catch (Exception) { }
            DefaultPageSettings.PaperSize = sel ?? new PaperSize(t != null ? t.Paper : "Template", wmm, hmm);
            DefaultPageSettings.Landscape = landscape;
            // Zero margins, because layouts are drawn in page coordinates from the paper edge.
            DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        }

        // Throws when the content reaches outside the printer's printable area.
        protected void CheckPrintableWidth(float hardX, float width, string what)
        {
            if (width <= 0 || Layout == null) return;
            var xs = Layout.All.Where(i => !i.Renderer && i.W > 0).ToList();
            if (xs.Count == 0) return;
            float x0 = xs.Min(i => i.X) / 2.54f, x1 = xs.Max(i => i.X + i.W) / 2.54f;
            if (x0 + 2 < hardX || x1 - 2 > hardX + width)
                throw new InvalidOperationException("printable area " + Math.Round(width * 0.254)
                    + " mm smaller than the " + what);
        }

        /// <summary>
        /// Resetting the page index lets the same document be printed again from page 1.
        /// </summary>
        protected override void OnBeginPrint(PrintEventArgs e)
        { _page = 0; PreviewDevice = e.PrintAction == PrintAction.PrintToPreview; base.OnBeginPrint(e); }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            var g = e.Graphics;
            var state = g.Save();
            try
            {
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = 0.1f;
                // Printer origins sit at the hard margin, so shift back by it (hundredths of an
                // inch × 2.54 in 0.1 mm units). The preview has no hard margin.
                if (!PreviewDevice && e.PageSettings != null)
                    g.TranslateTransform(-e.PageSettings.HardMarginX * 2.54f, -e.PageSettings.HardMarginY * 2.54f);
                if (_painter == null) _painter = new DisplayListPainter(PaintLogo, PaintImages);
                _painter.Paint(g, Layout.Pages[_page]);
            }
            finally { g.Restore(state); }
            _page++;
            // HasMorePages is set only after the page index is advanced.
            e.HasMorePages = _page < Layout.Pages.Count;
        }

        protected override void OnEndPrint(PrintEventArgs e)
        { DisposePainter(); base.OnEndPrint(e); }

        protected void DisposePainter() { if (_painter != null) { _painter.Dispose(); _painter = null; } }
        protected override void Dispose(bool disposing) { if (disposing) DisposePainter(); base.Dispose(disposing); }
    }

    // Shows a prebuilt DisplayList; preview only.
    public sealed class DisplayListDocument : DisplayListPrintDocument
    {
        public IDictionary<string, byte[]> Images { get { return PaintImages; } set { PaintImages = value; } }

        public DisplayListDocument(DisplayList dl, byte[] logo, string name)
        {
            Layout = dl; PaintLogo = logo; DocumentName = name;
            OriginAtMargins = false;   // template DisplayLists are drawn in page coordinates
            MatchPrinterPaper = false; // preview / PDF go through our own canvas
            // With MatchPrinterPaper off, the layout's own canvas size becomes the paper.
            ApplyPage();
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // Any action other than preview is refused.
            if (e.PrintAction != PrintAction.PrintToPreview)
                throw new Core.Domain.BusinessException(Core.Localization.L.T("err.tplPreviewOnly"));
            base.OnBeginPrint(e);
        }
    }
}
