/*
 * Draws DisplayList pages onto a GDI+ Graphics, in whatever page units the caller has set. The
 * constructor decodes the logo and keyed images once, and they live alongside a font cache across
 * Paint calls until Dispose. Paint draws items by ascending Z, keeping list order on ties. It
 * hands text to the GdiMeasurer helpers so fonts, wrapping and bidi handling match measurement,
 * and QR codes go through DrawQrSnapped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelralin.Core.Printing;

namespace Pelralin.App
{
    // Replays a DisplayList page on a Graphics, items in Z order. Same units the
    // GdiMeasurer measured with, so what fits on screen fits on paper.
    public sealed class DisplayListPainter : IDisposable
    {
        private readonly Dictionary<string, Font> _fonts = new Dictionary<string, Font>();
        private readonly Image _logo;
        private readonly Dictionary<string, Image> _images =
            new Dictionary<string, Image>(StringComparer.Ordinal);

        public DisplayListPainter(byte[] logo) : this(logo, null) { }

        public DisplayListPainter(byte[] logo, IDictionary<string, byte[]> images)
        {
            // Bytes that fail to decode are dropped rather than thrown: a bad logo leaves _logo
            // null, and a bad keyed image is simply absent from _images.
            if (logo != null && logo.Length > 0) { try { _logo = Image.FromStream(new MemoryStream(logo)); } catch (Exception) { _logo = null; } }
            if (images != null)
                foreach (var kv in images)
                    try { _images[kv.Key] = Image.FromStream(new MemoryStream(kv.Value)); } catch (Exception) { }
        }

        /// <summary>
        /// Accepts only "#RRGGBB", and anything else returns def; e.g. "#FF8000" gives R 255, G
        /// 128, B 0, always fully opaque.
        /// </summary>
        public static Color ColorOf(string hex, Color def)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#') return def;
            int v;
            if (!int.TryParse(hex.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return def;
            return Color.FromArgb(255, (v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
        }

        public void Paint(Graphics g, DlPage page)
        {
            var hint = g.TextRenderingHint;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            // Pairing each item with its index keeps equal Z in list order: Z 1, 0, 1 paints the
            // second item, then the first, then the third.
            foreach (var it in page.Items.Select((x, i) => new { x, i })
                                         .OrderBy(p => p.x.Z).ThenBy(p => p.i).Select(p => p.x))
            {
                switch (it.Kind)
                {
                    case DlKind.Rect:
                        if (!string.IsNullOrEmpty(it.Fill)) using (var b = new SolidBrush(ColorOf(it.Fill, Color.White))) g.FillRectangle(b, it.X, it.Y, it.W, it.H);
                        if (it.Stroke > 0) using (var p = new Pen(ColorOf(it.Color, Color.Gray), it.Stroke)) g.DrawRectangle(p, it.X, it.Y, it.W, it.H);
                        break;
                    case DlKind.Line:
                        using (var p = new Pen(ColorOf(it.Color, Color.Gray), Math.Max(1, it.Stroke)))
                            g.DrawLine(p, it.X, it.Y, it.X + it.W, it.Y + it.H);
                        break;
                    case DlKind.Text:
                        if (!string.IsNullOrEmpty(it.Text))
                        {
                            var f = GdiMeasurer.FontOf(_fonts, it.Font, it.Size, it.Bold);
                            // Near and Far swap sides under a right-to-left format, so this
                            // comparison puts "Right" on the right, and any value other than
                            // Center or Right on the left, in both directions.
                            StringAlignment h = it.Align == "Center" ? StringAlignment.Center
                                : ((it.Align == "Right") == it.Rtl ? StringAlignment.Near : StringAlignment.Far);
                            using (var fmt = GdiMeasurer.Format(it.Wrap, it.Rtl, h))
                            using (var b = new SolidBrush(ColorOf(it.Color, Color.Black)))
                                g.DrawString(GdiMeasurer.ForGdi(it.Text), f, b,
                                    new RectangleF(it.X, it.Y, Math.Max(1, it.W), Math.Max(1, it.H)), fmt);
                        }
                        break;
                    case DlKind.Qr:
                        DrawQrSnapped(g, it.Payload, it.X, it.Y, it.W);
                        break;
                    case DlKind.Barcode:
                    {
                        var bars = Codes.Bars(it.Payload, Core.Services.Symbology.Code128);
                        Codes.QuietZones(Core.Services.Symbology.Code128, out int left, out int right);
                        // Bars and both quiet zones share the width in equal modules; e.g. W 400,
                        // 100 bar modules and 10-module quiet zones give 400/120 ≈ 3.33 per
                        // module, with bars starting 33.3 in.
                        float unit = (float)it.W / (bars.Length + left + right);
                        float left0 = it.X + left * unit;
                        var smode = g.SmoothingMode;
                        g.SmoothingMode = SmoothingMode.None;
                        for (int k = 0; k < bars.Length; k++)
                            if (bars[k]) g.FillRectangle(Brushes.Black, left0 + k * unit, it.Y, unit + 0.05f, it.H);
                        g.SmoothingMode = smode;
                        break;
                    }
                    case DlKind.Image:
                    {
                        Image img = null;
                        // An empty payload selects the logo; an unknown key leaves img null and
                        // the item is skipped.
                        if (!string.IsNullOrEmpty(it.Payload)) _images.TryGetValue(it.Payload, out img);
                        else img = _logo;
                        if (img != null)
                        {
                            // Uniform fit inside W by H: a 600 by 400 image in a 300 by 100 box
                            // gets s 0.25 and draws 150 by 100 at the top, centred at X + 75.
                            float s = Math.Min((float)it.W / Math.Max(1, img.Width), (float)it.H / Math.Max(1, img.Height));
                            float wmm = img.Width * s, hmm = img.Height * s;
                            // Any Align other than Center or Left means right-aligned.
                            float x = it.Align == "Center" ? it.X + (it.W - wmm) / 2
                                : it.Align == "Left" ? it.X : it.X + it.W - wmm;
                            g.DrawImage(img, x, it.Y, wmm, hmm);
                        }
                        break;
                    }
                }
            }
            g.TextRenderingHint = hint;
        }

        // The module size must be a whole number of device pixels; quiet zone included.
        public static void DrawQrSnapped(Graphics g, string payload, float x, float y, float side)
        {
            // The square is measured in device pixels so that module size can be a whole pixel
            // count; the smaller extent sets the box.
            var dev = new[] { new PointF(x, y), new PointF(x + side, y + side) };
            g.TransformPoints(CoordinateSpace.Device, CoordinateSpace.World, dev);
            float pix = Math.Min(Math.Abs(dev[1].X - dev[0].X), Math.Abs(dev[1].Y - dev[0].Y));
            var m = Codes.QrMatrix(payload);
            int mods = m.Width;
            int total = mods + 2 * 4;
            int cell = (int)Math.Floor(pix / total);
            // Modules plus four quiet modules per side must each get at least two pixels and fill
            // at least 85% of the box, else Codes.DrawQr draws in page units; e.g. 300 px for 25
            // modules gives total 33, cell 9 and 297 px, which passes.
            if (cell < 2 || cell * total < pix * 0.85f) { Codes.DrawQr(g, payload, x, y, side); return; } // too coarse: smoothed path
            var state = g.Save();
            try
            {
                // Switches to raw device pixels so every module lands on whole pixel boundaries;
                // the saved state brings the caller's transform and units back.
                g.ResetTransform();
                g.PageUnit = GraphicsUnit.Pixel; g.PageScale = 1;
                g.SmoothingMode = SmoothingMode.None;
                g.PixelOffsetMode = PixelOffsetMode.None;
                int ox = (int)Math.Round(Math.Min(dev[0].X, dev[1].X)), oy = (int)Math.Round(Math.Min(dev[0].Y, dev[1].Y));
                int box = (int)Math.Floor(pix);
                g.FillRectangle(Brushes.White, ox, oy, box, box);
                // Centres the grid in the box, then skips the quiet zone; in the 300 px example
                // off is 1 + 36 = 37.
                int off = (box - total * cell) / 2 + 4 * cell;
                int px = ox + off, py = oy + off;
                for (int yy = 0; yy < mods; yy++)
                {
                    int xx = 0;
                    while (xx < mods)
                    {
                        if (!m[xx, yy]) { xx++; continue; }
                        // Each run of dark modules in a row becomes one rectangle.
                        int start = xx; while (xx < mods && m[xx, yy]) xx++;
                        g.FillRectangle(Brushes.Black, px + start * cell, py + yy * cell, (xx - start) * cell, cell);
                    }
                }
            }
            finally { g.Restore(state); }
        }

        public void Dispose()
        {
            foreach (var f in _fonts.Values) f.Dispose();
            _fonts.Clear();
            if (_logo != null) _logo.Dispose();
            foreach (var i in _images.Values) i.Dispose();
            _images.Clear();
        }
    }
}
