/*
 * Builds a receipt-roll print job from a list of text rows, each with an optional second text,
 * bold, large, centered, indent or dashed-rule styling, and prints it on one tall page. Add and
 * Rule append rows fluently, ApplyPage sizes the paper from the row count, and PrintTo checks the
 * printer exists, re-sizes the page and prints silently. In test mode PrintTo only records the
 * slip in Last and Printed, and it can be made to throw through TestFail. Render lays rows out top
 * to bottom and mirrors the layout when the language is Arabic.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>A narrow receipt-roll document built from rows of text.</summary>
    public sealed class SlipPrinter : PrintDocument, IPageSetup
    {
        /// <summary>
        /// PaperSize takes hundredths of an inch, so 315 is about 3.15 inches.
        /// </summary>
        private const int Width80 = 315; // 80 mm ticket printer
        /// <summary>The last slip printed without a printer (tests).</summary>
        public static SlipPrinter Last;
        public string Printer;
        /// <summary>Tests simulate a printer that cannot be reached.</summary>
        public static Func<string, bool> TestFail;

        public sealed class Row
        {
            public string Text, Right;
            public bool Bold, Big, Center, Rule;
            public int Indent;
        }
        public readonly List<Row> Rows = new List<Row>();
        /// <summary>Every slip printed in test mode.</summary>
        public static readonly List<SlipPrinter> Printed = new List<SlipPrinter>();

        private readonly Font _f = new Font("Segoe UI", 9f);
        private readonly Font _fb = new Font("Segoe UI", 9f, FontStyle.Bold);
        private readonly Font _fbig = new Font("Segoe UI", 13f, FontStyle.Bold);

        public SlipPrinter(string title)
        {
            DocumentName = title;
            ApplyPage();
            OriginAtMargins = false;
        }

        public void ApplyPage()
        {
            // The height grows 26 units per row above a 300 floor: 5 rows give 60 + 130 = 190, so
            // 300 is used, while 20 rows give 580.
            var h = Math.Max(300, 60 + Rows.Count * 26);
            DefaultPageSettings.PaperSize = new PaperSize("Roll80", Width80, h);
            DefaultPageSettings.Margins = new Margins(8, 8, 8, 8);
            DefaultPageSettings.Landscape = false;
        }

        public SlipPrinter Add(string text, string right = null, bool bold = false, bool big = false,
            bool center = false, int indent = 0)
        {
            Rows.Add(new Row { Text = text ?? "", Right = right, Bold = bold, Big = big, Center = center, Indent = indent });
            return this;
        }

        public SlipPrinter Rule()
        {
            Rows.Add(new Row { Rule = true, Text = "" });
            return this;
        }

        /// <summary>All visible text.</summary>
        public string AllText
        {
            // Rule rows add empty lines, and any second text follows its row's text after a space.
            get { return string.Join("\n", Rows.ConvertAll(r => r.Text + (r.Right == null ? "" : " " + r.Right)).ToArray()); }
        }

        public static void PrintTo(SlipPrinter p, string printer)
        {
            p.Printer = printer;
            if (Ui.TestMode)
            {
                Last = p;
                Printed.Add(p);
                // The slip is recorded before the simulated failure, so failed attempts also
                // appear in Printed.
                if (TestFail != null && TestFail(printer)) throw new InvalidOperationException("test printer offline");
                return;
            }
            var found = false;
            foreach (string n in PrinterSettings.InstalledPrinters)
                if (string.Equals(n, printer, StringComparison.OrdinalIgnoreCase)) found = true;
            if (!found) throw new BusinessException(L.T("err.printerMissing", printer));
            p.PrinterSettings.PrinterName = printer;
            // Called again here because the constructor ran it before any rows existed and fixed
            // the height at 300.
            p.ApplyPage();
            // StandardPrintController prints without the progress dialog.
            p.PrintController = new StandardPrintController();
            p.Print();
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Render(e.Graphics, e.MarginBounds);
            // Everything goes on one page, which is why the paper height follows the row count.
            e.HasMorePages = false;
        }

        /// <summary>Lay the slip out on a graphics surface.</summary>
        public void Render(Graphics g, Rectangle b)
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            bool ar = L.Arabic;
            float y = b.Top;
            foreach (var r in Rows)
            {
                if (r.Rule)
                {
                    y += 3;
                    using (var pen = new Pen(Color.Black) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                        g.DrawLine(pen, b.Left, y, b.Right, y);
                    y += 5;
                    continue;
                }
                var fnt = r.Big ? _fbig : (r.Bold ? _fb : _f);
                // Each indent level shifts the text 14 units.
                int inset = r.Indent * 14;
                float rightW = 0;
                if (r.Right != null)
                {
                    // The second text is drawn first across the full width, using the opposite
                    // direction flag from the main text, and its measured width plus 4 is then
                    // reserved from the main text's rectangle.
                    rightW = g.MeasureString(r.Right, fnt).Width + 4;
                    using (var sf = Printing.Fmt(StringAlignment.Near, !ar, false))
                    {
                        sf.LineAlignment = StringAlignment.Near;
                        g.DrawString(r.Right, fnt, Brushes.Black, new RectangleF(b.Left, y, b.Width, fnt.GetHeight(g) + 2), sf);
                    }
                }
                // In Arabic the reserved width sits on the left and the text starts after it;
                // otherwise the indent is applied on the left.
                var rect = ar
                    ? new RectangleF(b.Left + rightW, y, b.Width - rightW - inset, 400)
                    : new RectangleF(b.Left + inset, y, b.Width - rightW - inset, 400);
                using (var sf = Printing.Fmt(r.Center ? StringAlignment.Center : StringAlignment.Near, ar, true))
                {
                    sf.LineAlignment = StringAlignment.Near;
                    var sz = g.MeasureString(r.Text, fnt, new SizeF(rect.Width, 400), sf);
                    g.DrawString(r.Text, fnt, Brushes.Black, new RectangleF(rect.X, y, rect.Width, sz.Height + 2), sf);
                    // Rows advance by their wrapped text height, but never by less than one font
                    // line, plus 2.
                    y += Math.Max(sz.Height, fnt.GetHeight(g)) + 2;
                }
            }
        }
    }
}
