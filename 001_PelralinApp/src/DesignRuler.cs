/*
 * Draws a millimetre ruler strip along one edge of a design surface, kept aligned with the
 * surface's on-screen position and scale. Each paint maps the surface origin into the ruler's own
 * coordinates, shades the span of the first selected item, then draws ticks out to the page length
 * with centimetre labels. It keeps only the surface reference and its orientation.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pelralin.App
{
    /// <summary>شريطا مسطرة (أفقي/عمودي) بالمم، والتسميات بالسم.
    /// لا يُعدِّل الملف ولا يدخل الحفظ — رسم محض.</summary>
    public sealed class DesignRuler : Control
    {
        private static readonly Font RulerFont = new Font("Segoe UI", 6.5f);
        private readonly DesignSurface _s;
        private readonly bool _horizontal;

        public DesignRuler(DesignSurface s, bool horizontal)
        {
            _s = s;
            _horizontal = horizontal;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(244, 246, 249);
            RightToLeft = RightToLeft.No; // أحادي الاتجاه LTR
            TabStop = false;
            Name = horizontal ? "rulerTop" : "rulerSide";
            AccessibleName = Core.Localization.L.T("des.rulerTip");
            if (horizontal) { Height = Ui.Px(20); } else { Width = Ui.Px(22); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics gfx = e.Graphics;
            gfx.Clear(BackColor);
            // Until the surface has a layout and a parent, only the background is drawn.
            if (_s.Layout == null || _s.Parent == null) { return; }
            float ppu = _s.PxPerUnit;
            // Going through screen coordinates lets the ruler follow the surface even under a
            // different parent, so moving or scrolling the surface shifts the ticks.
            Point org = PointToClient(_s.Parent.PointToScreen(_s.Location));
            int org0 = _horizontal ? org.X : org.Y;
            int limit = _horizontal ? _s.Layout.PageW : _s.Layout.PageH;
            if (_s.Selected.Count > 0)
            {
                // Only the first selected item is banded, and nothing is shaded when FrameOf
                // returns null.
                Rectangle? frame = _s.FrameOf(_s.Selected[0]);
                if (frame != null)
                {
                    using (SolidBrush band = new SolidBrush(Color.FromArgb(205, 225, 245)))
                    {
                        if (_horizontal) { gfx.FillRectangle(band, org0 + frame.Value.X * ppu, 0f, frame.Value.Width * ppu, Height); }
                        else { gfx.FillRectangle(band, 0f, org0 + frame.Value.Y * ppu, Width, frame.Value.Height * ppu); }
                    }
                }
            }
            Font font = RulerFont;
            using (Pen pen = new Pen(Color.FromArgb(120, 130, 145)))
            using (SolidBrush txt = new SolidBrush(Color.FromArgb(70, 80, 95)))
            {
                // Coarsens ticks when they would crowd, for example at 0.25 px per mm 10 mm is 2.5
                // px, so the step becomes 50 mm.
                int step = ppu * 10f < 3f ? 50 : 10; // مم بين الاقتطاعات
                for (int mm = 0; mm <= limit; mm += step)
                {
                    float p = org0 + mm * ppu;
                    bool major = mm % 100 == 0, mid = mm % 50 == 0;
                    // With a thickness of 20 px, multiples of 100 mm get 13 px ticks, multiples of
                    // 50 mm get 10 px and the rest 5 px.
                    int len = major ? (_horizontal ? Height : Width) * 2 / 3 : (mid ? (_horizontal ? Height : Width) / 2 : (_horizontal ? Height : Width) / 4);
                    int full = _horizontal ? Height : Width;
                    if (_horizontal) { gfx.DrawLine(pen, p, full - len, p, full); }
                    else { gfx.DrawLine(pen, full - len, p, full, p); }
                    // Zero is left unlabelled; 100 mm prints "10" in centimetres.
                    if (major && mm > 0)
                    {
                        string label = (mm / 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        if (_horizontal) { gfx.DrawString(label, font, txt, p + 1f, 0f); }
                        else { gfx.DrawString(label, font, txt, 0f, p + 1f); }
                    }
                }
            }
        }
    }
}
