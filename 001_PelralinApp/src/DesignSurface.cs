/*
 * Shows a laid-out print template as an editable page and turns mouse, keyboard and palette drops
 * into template edits. Bind stores the editor and sample data, and Rebuild asks the layout engine
 * for a display list of pages, frames and table columns in tenths of a millimetre; painting and
 * hit-testing both read that list for the current page through PxPerUnit. A left press picks one
 * gesture, moves apply it through the editor while the button is held, and the release commits it.
 * Losing capture or focus, or pressing Escape, cancels the gesture.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;

namespace Pelralin.App
{
    /// <summary>Graphical page designer: lays the template out with the layout engine and paints the same pages that print. Every edit goes through <see cref="TplEditor"/>.</summary>
    public sealed class DesignSurface : Control
    {
        /// <summary>
        /// Static, so every surface shares it; only the band-strip labels in the pixel layer use
        /// it.
        /// </summary>
        static readonly Font BandFont = new Font("Segoe UI", 7.5f);

        /// <summary>
        /// Bind sets the editor together with the sample data; while either is null Rebuild does
        /// nothing, and the mouse and key handlers return early when the editor is missing.
        /// </summary>
        TplEditor _ed;
        PrintData _data;
        /// <summary>
        /// The last layout that succeeded; a failing Rebuild leaves it untouched, so the previous
        /// pages stay on screen.
        /// </summary>
        DisplayList _dl;
        /// <summary>
        /// Owned by the surface: Bind disposes the old painter before creating a new one, and
        /// Dispose releases the last.
        /// </summary>
        DisplayListPainter _painter;
        /// <summary>
        /// Zero-based index into the layout's pages; Rebuild resets it to 0 when it falls out of
        /// range, and Page Up/Down clamp it.
        /// </summary>
        public int PageIndex;

        // ---------- selection / status ----------

        public readonly List<string> Selected = new List<string>();
        public event Action<string> Status;
        public event Action SelectionChanged;
        public event Action ViewChanged;
        /// <summary>A right-click on the table surface: page point and the binding under it, if it landed on a column. The host builds the one menu the rulers and the tree share (<see cref="LayoutMenu"/>).</summary>
        public event Action<Point, string> MenuWanted;
        /// <summary>
        /// Scales PxPerUnit and the paint scale; the control resizes itself only in Rebuild, so a
        /// new zoom needs a Rebuild to change the surface size.
        /// </summary>
        public float Zoom = 1f;
        /// <summary>
        /// Paints a light grid every 100 units, that is every 10 mm.
        /// </summary>
        public bool ShowGrid = true;
        /// <summary>
        /// Passed straight to the editor's DragTo and DragResize.
        /// </summary>
        public bool SnapOn = true;

        /// <summary>
        /// Screen DPI read once in the constructor; the horizontal value is used for both axes.
        /// </summary>
        float _dpi = 96f;
        readonly ToolTip _hover = new ToolTip();

        /// <summary>
        /// _handle is an index into the Handles order (0 to 7) or -1; _colTargetX is the pixel x of
        /// the column insertion marker, or -1 when none is shown.
        /// </summary>
        int _handle = -1, _colTargetX = -1;
        /// <summary>
        /// Holds the editor's CopyJson text for Ctrl+V; this is a plain string field, not the
        /// system clipboard.
        /// </summary>
        string _clip;
        /// <summary>
        /// Element last under the idle mouse; the tooltip text is rebuilt only when this changes.
        /// </summary>
        string _hoverId;
        /// <summary>Double-clicked a table cell or element: the host opens the bound editor.</summary>
        public event Action<string, string> EditWanted;

        /// <summary>
        /// Pixel point of the left press; drag offsets and the marquee's fixed corner are measured
        /// from it.
        /// </summary>
        Point _down;
        /// <summary>
        /// _cancelled stays true after CancelDrag, so later moves are ignored until the button is
        /// released.
        /// </summary>
        bool _dragging, _cancelled;
        /// <summary>
        /// Non-null while a handle resize is in progress; mouse moves then resize this element
        /// instead of moving the selection.
        /// </summary>
        string _resizeId;
        bool _marquee;
        Point _marqueeTo;
        readonly List<int> _guideX = new List<int>(), _guideY = new List<int>();
        int _colMode;                 // 0 elements, 1 a border being dragged, 2 a column being moved
        string _colEl;
        string _colBinding;
        /// <summary>
        /// Column width at the press; each move applies the total offset to this fixed base rather
        /// than adding step by step.
        /// </summary>
        int _colStartW;
        /// <summary>
        /// Pixel top and height of the column being moved, used to draw the insertion marker at its
        /// full height.
        /// </summary>
        int _colTop, _colHeight;

        public DesignSurface()
        {
            // Double buffering with AllPaintingInWmPaint keeps repaints from flickering;
            // Selectable together with TabStop lets the surface take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Color.White;
            // Painting always uses left-to-right pixel coordinates; the template's own direction
            // is handled through Ltr.
            RightToLeft = RightToLeft.No;
            // Needed for OnDragOver and OnDragDrop to receive palette items.
            AllowDrop = true;
            Name = "surface";
            // the screen reader announces the designer by name
            AccessibleName = L.T("frm.designer");
            AccessibleRole = AccessibleRole.Grouping;
            try
            {
                // A Graphics for the null window handle reads the desktop's DPI.
                using (var g = Graphics.FromHwnd(IntPtr.Zero))
                    _dpi = g.DpiX;
            }
            catch (Exception) // headless / no display: fall back to 96 DPI
            {
                _dpi = 96f;
            }
        }

        // ---------- binding ----------

        public TplEditor Editor { get { return _ed; } }
        public DisplayList Layout { get { return _dl; } }
        public PrintData SampleData { get { return _data; } }

        public string Clipboard
        {
            get { return _clip; }
            set { _clip = value; }
        }

        /// <summary>
        /// Clears the selection because its ids belonged to the previous template, gives the new
        /// painter the logo and the data's images, then lays out again.
        /// </summary>
        public void Bind(TplEditor ed, PrintData data, byte[] logo)
        {
            _ed = ed;
            _data = data;
            if (_painter != null)
                _painter.Dispose();
            _painter = new DisplayListPainter(logo, data == null ? null : data.Images);
            Selected.Clear();
            Rebuild();
        }

        /// <summary>
        /// Keeps the existing painter, so it still draws with the images from the data passed to
        /// Bind.
        /// </summary>
        public void SetData(PrintData d) { _data = d; Rebuild(); }

        public void Rebuild()
        {
            if (_ed == null || _data == null)
                return;
            try
            {
                // Uses the same measurer as printing, so the designer's pages match the printed
                // ones.
                _dl = Pelralin.Core.Printing.LayoutEngine.Lay(_ed.T, _data, DocPrint.Measurer,
                    new LayoutOptions { ReserveMarker = true });
            }
            catch (Exception ex)
            {
                // a broken template does not take the designer down
                Ui.LogError(ex);
                Say(L.T("gal.noPreview", ex.Message));
            }
            // drop selections whose element no longer exists
            Selected.RemoveAll(id => !_ed.T.Elements.Any(e => e.Id == id));
            // A new layout may have fewer pages; the view falls back to the first page.
            if (_dl != null && PageIndex >= _dl.Pages.Count)
                PageIndex = 0;
            // Sizes the control to one page in pixels, at least 50 px each way; with no layout it
            // uses 2100 by 2970 units (210 by 297 mm). At 96 DPI and zoom 1: 2100 × 96 / 254 ≈
            // 793.7, so the width is 794 px.
            Size = new Size(Math.Max(50, ToPx(_dl == null ? 2100 : _dl.PageW)),
                Math.Max(50, ToPx(_dl == null ? 2970 : _dl.PageH)));
            Invalidate();
            // Raised after every Rebuild with both editor and data set, including one whose layout
            // failed.
            if (ViewChanged != null)
                ViewChanged();
        }

        // ---------- geometry ----------

        /// <summary>page units -> screen pixels at the current zoom; a page unit is a tenth of a millimetre, hence dpi/254.</summary>
        public float PxPerUnit { get { return _dpi / 254f * Zoom; } }

        /// <summary>
        /// Both round to nearest. At 96 DPI and zoom 1 a unit is about 0.378 px, so 10 px becomes
        /// 26 units and 26 units become 10 px.
        /// </summary>
        int ToPx(int units) { return (int)Math.Round(units * PxPerUnit); }
        int ToUnits(int px) { return (int)Math.Round(px / PxPerUnit); }

        /// <summary>Frame of an element in page units, preferring the current page; null if it was not laid out.</summary>
        public System.Drawing.Rectangle? FrameOf(string id)
        {
            if (_dl == null)
                return null;
            // When the element has no frame on the current page, the first frame on any page is
            // used, with that page's coordinates.
            var f = _dl.Frames.FirstOrDefault(x => x.Page == PageIndex && x.ElementId == id) ??
                _dl.Frames.FirstOrDefault(x => x.ElementId == id);
            if (f == null)
                return null;
            // Width and height are at least 1, so empty frames can still be hit and intersected.
            return new System.Drawing.Rectangle(f.X, f.Y, Math.Max(1, f.W), Math.Max(1, f.H));
        }

        /// <summary>
        /// Truncates and keeps at least 2 px, the same conversion OnPaint uses, so handle hit areas
        /// line up with the painted handles.
        /// </summary>
        public Rectangle? PixelFrameOf(string id)
        {
            var u = FrameOf(id);
            if (u == null)
                return null;
            float k = PxPerUnit;
            return new Rectangle((int)(u.Value.X * k), (int)(u.Value.Y * k),
                Math.Max(2, (int)(u.Value.Width * k)), Math.Max(2, (int)(u.Value.Height * k)));
        }

        IEnumerable<DlFrame> PageFrames
        {
            // Includes the band strips as well as element frames.
            get { return _dl != null ? _dl.Frames.Where(f => f.Page == PageIndex) : new DlFrame[0]; }
        }

        /// <summary>Frames of body elements (band strips excluded).</summary>
        IEnumerable<DlFrame> ElementFrames
        {
            // Also drops frames whose id matches no template element.
            get { return PageFrames.Where(f => !f.ElementId.StartsWith("band:") && _ed.T.Elements.Any(e => e.Id == f.ElementId)); }
        }

        /// <summary>Selects one element (or none) and scrolls it into view.</summary>
        public void Select(string id)
        {
            Selected.Clear();
            if (id != null)
                Selected.Add(id);
            Changed();
            EnsureVisible(id);
        }

        /// <summary>Selects every element whose frame intersects the given rectangle in page units.</summary>
        public void SelectIn(System.Drawing.Rectangle units)
        {
            Selected.Clear();
            foreach (var f in ElementFrames)
            {
                // Each frame counts as at least 1 unit wide and high, matching FrameOf.
                var r = new System.Drawing.Rectangle(f.X, f.Y, Math.Max(1, f.W), Math.Max(1, f.H));
                if (units.IntersectsWith(r) && !Selected.Contains(f.ElementId))
                    Selected.Add(f.ElementId);
            }
            Changed();
        }

        /// <summary>Scrolls the parent so the element's frame is in view.</summary>
        public void EnsureVisible(string id)
        {
            // Works only when the direct parent is a ScrollableControl.
            var u = id == null ? null : FrameOf(id);
            var sc = Parent as ScrollableControl;
            if (u == null || sc == null)
                return;

            float k = PxPerUnit;
            // page units -> pixels, offset by the surface's position inside the scroll host
            var sheet = new System.Drawing.Rectangle(Left + (int)(u.Value.X * k), Top + (int)(u.Value.Y * k),
                (int)(u.Value.Width * k), (int)(u.Value.Height * k));
            var view = sc.ClientRectangle;
            // Returns without scrolling when the top-left corner is visible, along with a point at
            // the frame's far corner, capped at half a view from the top-left; a large element
            // only needs to be partly in view.
            if (view.Contains(new Point(sheet.Left, sheet.Top)) && view.Contains(new Point(Math.Min(sheet.Right, sheet.Left + view.Width / 2), Math.Min(sheet.Bottom, sheet.Top + view.Height / 2))))
                return;
            var at = sc.AutoScrollPosition;
            // AutoScrollPosition reads back negative, so -at.X plus the sheet position gives a
            // content coordinate. The element's corner is placed a quarter view in. For example,
            // at.X = -300, sheet.Left = 900 and a view 800 wide give 300 + 900 - 200 = 1000.
            sc.AutoScrollPosition = new Point(Math.Max(0, -at.X + sheet.Left - view.Width / 4),
                Math.Max(0, -at.Y + sheet.Top - view.Height / 4));
        }


        /// <summary>Band strips of the current page.</summary>
        IEnumerable<DlFrame> BandFrames
        {
            get { return _dl != null ? _dl.Frames.Where(f => f.Page == PageIndex && f.ElementId.StartsWith("band:")) : new DlFrame[0]; }
        }

        /// <summary>
        /// Every selection change goes through here so the repaint and the host notification always
        /// happen together.
        /// </summary>
        void Changed()
        {
            Invalidate();
            if (SelectionChanged != null)
                SelectionChanged();
        }

        /// <summary>
        /// Status messages are dropped when nobody listens.
        /// </summary>
        void Say(string s) { if (Status != null) Status(s); }

        // =====================  painting  =====================

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.White);
            if (_dl == null || _dl.Pages.Count == 0) return;
            // k converts layout units to pixels for the overlay drawn after the page.
            float k = PxPerUnit;

            var gs = g.Save();
            try
            {
                // Millimetre page units at a scale of 0.1 × Zoom make one drawing unit one layout
                // unit, so the grid, the margins and the painter use layout coordinates directly.
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = 0.1f * Zoom;                 // tenths of a millimetre -> mm
                if (ShowGrid)
                {
                    using (var pen = new Pen(Color.FromArgb(236, 240, 246), 1f))
                    {
                        for (int x = 0; x <= _dl.PageW; x += 100)
                            g.DrawLine(pen, x, 0, x, _dl.PageH);
                        for (int y = 0; y <= _dl.PageH; y += 100)
                            g.DrawLine(pen, 0, y, _dl.PageW, y);
                    }
                }
                using (var pen = new Pen(Color.FromArgb(200, 210, 225)) { DashStyle = DashStyle.Dash })
                {
                    // Dashed printable area inside the layout's four margins.
                    g.DrawRectangle(pen, _dl.MarginL, _dl.MarginT,
                        _dl.PageW - _dl.MarginL - _dl.MarginR, _dl.PageH - _dl.MarginT - _dl.MarginB);
                }
                // Painter errors are logged, not rethrown, so the overlay below still draws.
                _painter.Paint(g, _dl.Pages[PageIndex]);
            }
            catch (Exception ex) { Ui.LogError(ex); }
            finally
            {
                // Restoring the state returns to pixel units for the overlay.
                g.Restore(gs);
            }

            // ---------- pixel layer on top: bands, selection, handles, lead lines ----------
            using (var bp = new Pen(Color.FromArgb(120, 140, 170)) { DashStyle = DashStyle.Dash })
            using (var bb = new SolidBrush(Color.FromArgb(70, 90, 120)))
            {
                foreach (var f in BandFrames)
                {
                    // Each band strip is marked by a dashed line across the full control width at
                    // its top.
                    int y = (int)(f.Y * k);
                    g.DrawLine(bp, 0, y, Width, y);
                    string bid = f.ElementId.Substring("band:".Length);
                    // the strip is labelled with the band's localized name
                    var bd = _ed.T.Bands.FirstOrDefault(b => b.Id == bid);
                    // The table strip gets the line-band label; a strip whose band id is not in
                    // the template gets an empty label.
                    var nm = bid == "#table" ? L.T("des.band.Line") : (bd == null ? "" : L.T("des.band." + bd.Type));
                    g.DrawString(nm, BandFont, bb, 2, y + 1);
                }

                foreach (var f in PageFrames)
                {
                    var r = new Rectangle((int)(f.X * k), (int)(f.Y * k),
                        Math.Max(2, (int)(f.W * k)), Math.Max(2, (int)(f.H * k)));
                    var el = _ed.T.Elements.FirstOrDefault(x => x.Id == f.ElementId);
                    if (el != null)
                    {
                        if (f.Hidden || el.VisibleWhen == "Never")
                        {
                            // hidden at print time: dimmed dashed outline
                            using (var pen = new Pen(Color.FromArgb(110, 110, 110)) { DashStyle = DashStyle.Dash })
                                g.DrawRectangle(pen, r);
                        }
                        if (_ed.HasLock(el))
                        {
                            // Padlock drawn in a box of 10 scaled px: a filled body in the lower
                            // three fifths and a half-ellipse shackle above it.
                            var lr = new Rectangle(r.Left + 1, r.Top + 1, Ui.Px(10), Ui.Px(10));
                            using (var br = new SolidBrush(Color.FromArgb(138, 90, 0)))
                                g.FillRectangle(br, lr.X, lr.Y + lr.Height * 2 / 5, lr.Width, lr.Height * 3 / 5);
                            using (var shackle = new Pen(Color.FromArgb(138, 90, 0), 1.5f))
                                g.DrawArc(shackle, lr.X + 2, lr.Y, lr.Width - 4, lr.Height * 4 / 5, 180, 180);
                        }
                        if (el.Pinned)
                        {
                            // pinned element: a small dot in the corner
                            int px = Ui.Px(8);
                            // The dot sits in the frame's top-right corner, opposite the lock.
                            using (var br = new SolidBrush(Color.FromArgb(70, 90, 130)))
                                g.FillEllipse(br, r.Right - px - 2, r.Top + 2, px, px);
                        }
                        if (Selected.Contains(f.ElementId))
                        {
                            using (var pen = new Pen(Color.FromArgb(31, 111, 178), 2f))
                                g.DrawRectangle(pen, r);
                            // These are the same three conditions OnMouseDown checks before
                            // starting a resize, so handles are drawn only where they can be
                            // grabbed.
                            if (Selected.Count == 1 && HandlesShown(r) && !el.Pinned)
                                foreach (var h in Handles(r))
                                {
                                    g.FillRectangle(Brushes.White, h);
                                    g.DrawRectangle(Pens.SteelBlue, h);
                                }
                        }
                    }
                }

                // a single selected table shows its column frames
                if (_dl != null && Selected.Count == 1)
                {
                    using (var p = new Pen(Color.FromArgb(31, 111, 178), 1f) { DashStyle = DashStyle.Dot })
                    {
                        // Dotted column frames appear only for the one selected table on this
                        // page.
                        foreach (var c in _dl.Columns.Where(c => c.Page == PageIndex && c.ElementId == Selected[0]))
                            g.DrawRectangle(p, (int)(c.X * k), (int)(c.Y * k),
                                Math.Max(2, (int)(c.W * k)), Math.Max(2, (int)(c.H * k)));
                    }
                }

                // guides: lines where edges align
                using (var gp = new Pen(Color.FromArgb(214, 0, 120), 1f))
                {
                    // Guide positions are in layout units and are drawn across the whole control.
                    foreach (int x in _guideX)
                        g.DrawLine(gp, (int)(x * k), 0, (int)(x * k), Height);
                    foreach (int y in _guideY)
                        g.DrawLine(gp, 0, (int)(y * k), Width, (int)(y * k));
                }

                // _colTargetX is already in pixels, as returned by InsertX.
                if (_colMode == 2 && _colTargetX >= 0)
                    using (var gp = new Pen(Color.FromArgb(214, 0, 120), 3f))
                        g.DrawLine(gp, _colTargetX, _colTop, _colTargetX, _colTop + _colHeight);

                if (_marquee)
                {
                    using (var pen = new Pen(Color.FromArgb(31, 111, 178), 1f) { DashStyle = DashStyle.Dash })
                    {
                        var r = MarqueeRect;
                        g.DrawRectangle(pen, r);
                        using (var br = new SolidBrush(Color.FromArgb(30, 31, 111, 178)))
                            g.FillRectangle(br, r);
                    }
                }

                if (Focused)
                    ControlPaint.DrawFocusRectangle(g, new Rectangle(0, 0, Width - 1, Height - 1));
            }
        }

        /// <summary>
        /// Frames smaller than 27 scaled px in either direction get no handles, so a press anywhere
        /// inside them moves the element.
        /// </summary>
        bool HandlesShown(Rectangle r) { return r.Width >= Ui.Px(27) && r.Height >= Ui.Px(27); }

        /// <summary>Eight resize handles: the corners, then the middles of the sides.</summary>
        IEnumerable<Rectangle> Handles(Rectangle r)
        {
            int s = Ui.Px(9);
            // Indices: 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right, 4 left middle, 5
            // right middle, 6 top middle, 7 bottom middle; OnMouseMove maps these indices to
            // edges.
            var pts = new[] {
                new Point(r.Left, r.Top), new Point(r.Right, r.Top), new Point(r.Left, r.Bottom), new Point(r.Right, r.Bottom),
                new Point(r.Left, r.Top + r.Height / 2), new Point(r.Right, r.Top + r.Height / 2),
                new Point(r.Left + r.Width / 2, r.Top), new Point(r.Left + r.Width / 2, r.Bottom) };
            foreach (var p in pts)
                yield return new Rectangle(p.X - s / 2, p.Y - s / 2, s, s);
        }

        Rectangle MarqueeRect
        {
            get
            {
                // Normalized from the two corners, so a drag up and to the left still gives a
                // positive size.
                return Rectangle.FromLTRB(Math.Min(_down.X, _marqueeTo.X), Math.Min(_down.Y, _marqueeTo.Y),
                    Math.Max(_down.X, _marqueeTo.X), Math.Max(_down.Y, _marqueeTo.Y));
            }
        }

        /// <summary>
        /// Only the exact value "Ltr" counts; any other direction, or no editor, is treated as
        /// right-to-left.
        /// </summary>
        bool Ltr { get { return _ed != null && _ed.T.Direction == "Ltr"; } }

        /// <summary>Table column under a pixel point on the current page.</summary>
        public DlColumn ColumnAt(Point px)
        {
            float k = PxPerUnit;
            // Edges are inclusive, and the first matching column wins.
            return _dl == null ? null : _dl.Columns.FirstOrDefault(c =>
                c.Page == PageIndex && px.X >= c.X * k && px.X <= (c.X + c.W) * k && px.Y >= c.Y * k && px.Y <= (c.Y + c.H) * k);
        }

        string HitTest(Point px)
        {
            float k = PxPerUnit;
            int tol = Ui.Px(4);
            // Frames are hit up to 4 scaled px outside their edges.
            var hits = ElementFrames.Where(f => px.X >= f.X * k - tol && px.X <= (f.X + f.W) * k + tol && px.Y >= f.Y * k - tol && px.Y <= (f.Y + f.H) * k + tol).ToList();
            if (hits.Count == 0)
                return null;
            // highest Z first, then the smallest frame
            return hits.Select(f => new { f, e = _ed.T.Elements.FirstOrDefault(x => x.Id == f.ElementId) })
                .Where(x => x.e != null).OrderByDescending(x => x.e.Z).ThenBy(x => x.f.W * x.f.H)
                .Select(x => x.f.ElementId).FirstOrDefault();
        }

        // =====================  mouse  =====================

        /// <summary>Column border near a pixel point.</summary>
        DlColumn BorderAt(Point px)
        {
            if (_dl == null)
                return null;
            float k = PxPerUnit;
            int tol = Ui.Px(3);
            // the right edge on an LTR page, the left edge otherwise
            return _dl.Columns.FirstOrDefault(c => c.Page == PageIndex && px.Y >= c.Y * k && px.Y <= (c.Y + c.H) * k
                && Math.Abs(px.X - (Ltr ? (c.X + c.W) * k : c.X * k)) <= tol);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus moves to the surface so the keyboard shortcuts apply after a click.
            Focus();
            if (_ed == null)
                return;
            // right click selects the element under the mouse and asks for the menu
            if (e.Button == MouseButtons.Right)
            {
                // A right-click on an already selected element keeps the whole multi-selection for
                // the menu.
                var rid = HitTest(e.Location);
                if (rid != null && !Selected.Contains(rid))
                {
                    Selected.Clear();
                    Selected.Add(rid);
                    Changed();
                }
                var rc = ColumnAt(e.Location);
                if (MenuWanted != null)
                    MenuWanted(e.Location, rc == null ? null : rc.Binding);
                return;
            }
            if (e.Button != MouseButtons.Left)
                return;
            // Every left press starts from clean gesture state.
            _down = e.Location;
            _dragging = false;
            _cancelled = false;
            _handle = -1;
            _resizeId = null;
            _colMode = 0;
            _marquee = false;

            // a column border starts a width drag
            var brd = BorderAt(e.Location);
            if (brd != null)
            {
                var host = _ed.T.Elements.FirstOrDefault(x => x.Id == brd.ElementId);
                var col = host == null ? null : host.Columns.FirstOrDefault(c => c.Binding == brd.Binding);
                if (col != null)
                {
                    _colMode = 1;
                    _colEl = brd.ElementId;
                    _colBinding = brd.Binding;
                    // A column with no set width starts from its laid-out width.
                    _colStartW = col.Width > 0 ? col.Width : brd.W;
                    Selected.Clear();
                    // Grabbing a border selects its table.
                    Selected.Add(brd.ElementId);
                    Changed();
                    return;
                }
            }

            // inside a column of the selected table: move that column
            if (Selected.Count == 1)
            {
                var hc = ColumnAt(e.Location);
                // A column moves only inside a table that is already the single selection; the
                // first click on a table just selects it.
                if (hc != null && hc.ElementId == Selected[0])
                {
                    _colMode = 2;
                    _colEl = hc.ElementId;
                    _colBinding = hc.Binding;
                    var kx = PxPerUnit;
                    _colTop = (int)(hc.Y * kx);
                    _colHeight = (int)(hc.H * kx);
                    return;
                }
            }

            if (Selected.Count == 1)
            {
                var pr = PixelFrameOf(Selected[0]);
                var ele = _ed.T.Elements.FirstOrDefault(x => x.Id == Selected[0]);
                // Pinned elements cannot be resized.
                if (pr != null && ele != null && !ele.Pinned)
                {
                    int i = 0;
                    // a handle of the single selected element starts a resize
                    if (HandlesShown(pr.Value))
                        foreach (var r in Handles(pr.Value))
                        {
                            var hit = r;
                            // Each handle's hit area extends 3 px beyond its painted square.
                            hit.Inflate(3, 3);
                            if (hit.Contains(e.Location))
                            {
                                // The selection is unchanged, so no Changed call is needed.
                                _handle = i;
                                _resizeId = Selected[0];
                                return;
                            }
                            i++;
                        }
                }
            }

            var id = HitTest(e.Location);
            // With Ctrl held, a hit toggles its element and empty space does nothing; no marquee
            // starts.
            if ((ModifierKeys & Keys.Control) != 0)
            {
                if (id != null)
                {
                    if (Selected.Contains(id)) Selected.Remove(id); else Selected.Add(id);
                }
            }
            else if (id == null)
            {
                // empty space: clear the selection and start a marquee
                Selected.Clear();
                // Selection is cleared at the press; a marquee too small to count leaves it empty.
                _marquee = true;
                _marqueeTo = e.Location;
            }
            else if (!Selected.Contains(id))
            {
                // Pressing an element that is already selected keeps the group, so the whole
                // selection drags together.
                Selected.Clear();
                Selected.Add(id);
            }
            Changed();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (_ed == null || e.Button != MouseButtons.Left)
                return;
            var col = ColumnAt(e.Location);
            // A column takes precedence, and its binding is passed so the host can open the
            // column's editor.
            var id = col != null ? col.ElementId : HitTest(e.Location);
            if (id == null)
                return;
            if (EditWanted != null)
                EditWanted(id, col == null ? null : col.Binding);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_ed == null)
                return;
            if (e.Button != MouseButtons.Left)
            {
                // The split cursor over a column border signals that a press will drag a width.
                if (BorderAt(e.Location) != null) { Cursor = Cursors.VSplit; return; }
                var hid = HitTest(e.Location);
                Cursor = hid != null ? Cursors.SizeAll : Cursors.Default;
                if (hid != _hoverId)
                {
                    _hoverId = hid;
                    var el = hid == null ? null : _ed.T.Elements.FirstOrDefault(x => x.Id == hid);
                    // the tooltip explains a lock or a pin
                    var tip = el == null ? "" : (_ed.HasLock(el) ? L.T(TplFamily.Fiscal(_ed.T.Family) ? "des.lockTip" : "des.lockTipNf",
                        L.T(el.Type == "Block" ? "gal.block." + el.BlockKind : "des.el." + el.Type)) : (el.Pinned ? L.T("des.pinned") : ""));
                    _hover.SetToolTip(this, tip);
                }
                return;
            }
            // After a cancel, moves are ignored until the button is released.
            if (_cancelled) return;

            if (_marquee)
            {
                _marqueeTo = e.Location;
                Invalidate();
                return;
            }
            // Until a drag has started, moves whose horizontal plus vertical distance is under 4
            // px are ignored, so a click does not nudge anything. Moving 2 px right and 1 px down
            // (3) is ignored.
            if (!_dragging && Math.Abs(e.X - _down.X) + Math.Abs(e.Y - _down.Y) < 4)
                return;

            if (_colMode == 1)
            {
                _dragging = true;
                // The offset is the total since the press, applied to _colStartW. On a
                // right-to-left page it is negated, so a rightward drag of +20 units there becomes
                // -20.
                int delta = ToUnits(e.X - _down.X);
                try { _ed.DragColumnWidth(_colEl, _colBinding, _colStartW, Ltr ? delta : -delta); }
                catch (Exception ex) { Say(ex.Message); }
                return;
            }

            if (_colMode == 2)
            {
                _dragging = true;
                // Only the marker moves here; the column is reordered on release.
                _colTargetX = InsertX(e.X);
                Invalidate();
                return;
            }

            if (Selected.Count == 0 && _resizeId == null) return;
            _dragging = true;
            // DragTo and DragResize get the total offset since the press on every move, not the
            // step since the last one.
            int dx = ToUnits(e.X - _down.X);
            int dy = ToUnits(e.Y - _down.Y);

            try
            {
                if (_resizeId != null)
                {
                    // Handles 0, 2 and 4 move the left edge, and 0, 1 and 6 the top edge; 6 and 7
                    // resize only vertically, 4 and 5 only horizontally. Handle 5 (right middle)
                    // therefore gives left false, top false and resizeY false.
                    bool left = _handle == 0 || _handle == 2 || _handle == 4;
                    bool top = _handle == 0 || _handle == 1 || _handle == 6;
                    bool resizeX = _handle != 6 && _handle != 7, resizeY = _handle != 4 && _handle != 5;
                    _ed.DragResize(_resizeId, resizeX ? dx : 0, resizeY ? dy : 0, left, top, SnapOn);
                }
                else
                    _ed.DragTo(Selected, dx, dy, SnapOn);
                // Guides are recomputed from the new layout frame after each step.
                FindGuides();
            }
            catch (Exception ex) { Say(ex.Message); }
        }

        void FindGuides()
        {
            _guideX.Clear();
            _guideY.Clear();
            // The lead is the element being resized or the first selected one; the other selected
            // elements are not used as guide targets.
            string lead = _resizeId ?? (Selected.Count > 0 ? Selected[0] : null);
            var f = lead == null ? null : FrameOf(lead);
            if (f == null)
                return;
            var others = ElementFrames.Where(o => !Selected.Contains(o.ElementId) && o.ElementId != lead)
                .Select(o => new TplBox { X = o.X, Y = o.Y, W = o.W, H = o.H });
            var g = TplEditor.Guides(new TplBox { X = f.Value.X, Y = f.Value.Y, W = f.Value.Width, H = f.Value.Height }, others, 10);
            // At most four guide lines are kept on each axis.
            _guideX.AddRange(g.Xs.Take(4));
            _guideY.AddRange(g.Ys.Take(4));
            Invalidate();
        }

        /// <summary>Nearest column edge of the dragged table, in pixels.</summary>
        int InsertX(int x)
        {
            float k = PxPerUnit;
            var ours = _dl.Columns.Where(c => c.Page == PageIndex && c.ElementId == _colEl).ToList();
            // Both edges of every column on this page, deduplicated; the nearest one to the mouse
            // wins, or -1 when the table has no columns here.
            var lines = ours.SelectMany(c => new[] { (int)(c.X * k), (int)((c.X + c.W) * k) }).Distinct().ToList();
            return lines.Count == 0 ? -1 : lines.OrderBy(v => Math.Abs(v - x)).First();
        }

        /// <summary>Binding of the column the dragged one lands before, or null for the end.</summary>
        string BeforeAt(int x)
        {
            float k = PxPerUnit;
            var others = _dl.Columns.Where(c => c.Page == PageIndex && c.ElementId == _colEl && c.Binding != _colBinding).ToList();
            // Columns are walked in reading order, so on a right-to-left page the rightmost comes
            // first.
            var ordered = Ltr ? others.OrderBy(c => c.X).ToList() : others.OrderByDescending(c => c.X).ToList();
            foreach (var c in ordered)
            {
                int mid = (int)((c.X + c.W / 2) * k);
                // In left-to-right order, with midpoints at 100, 200 and 300 px, a drop at 250
                // lands before the third column; a drop beyond every midpoint returns null,
                // meaning the end.
                if (Ltr ? x < mid : x > mid)
                    return c.Binding;
            }
            return null;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The flag is read and cleared together, so the next gesture starts uncancelled.
            bool cancelled = _cancelled;
            _cancelled = false;
            _guideX.Clear();
            _guideY.Clear();
            if (_marquee)
            {
                _marquee = false;
                var r = MarqueeRect;
                // A marquee no larger than 3 px in either direction counts as a click on empty
                // space.
                if (r.Width > 3 || r.Height > 3)
                    SelectIn(new System.Drawing.Rectangle(ToUnits(r.X), ToUnits(r.Y),
                        Math.Max(1, ToUnits(r.Width)), Math.Max(1, ToUnits(r.Height))));
                Invalidate();
                return;
            }
            if (_colMode == 2)
            {
                // The column is reordered only if the drag passed the dead zone and was not
                // cancelled.
                bool commit = _dragging && !cancelled;
                _colMode = 0;
                _colTargetX = -1;
                _dragging = false;
                if (commit)
                {
                    try
                    {
                        _ed.MoveColumnBefore(_colEl, _colBinding, BeforeAt(e.X));
                    }
                    catch (BusinessException ex) { Say(ex.Message); }
                }
                Invalidate();
                return;
            }
            // Clicks without movement and cancelled gestures only reset state; EndGesture is not
            // called for them.
            if (!_dragging || _ed == null || cancelled)
            {
                _dragging = false;
                _resizeId = null;
                _colMode = 0;
                Invalidate();
                return;
            }
            // a plain move of a single element ends in the band under its top edge
            bool lifted = _resizeId == null && _colMode == 0;
            _dragging = false;
            _resizeId = null;
            _colMode = 0;
            try
            {
                // Band reassignment happens only for a single element and while the editor reports
                // a gesture in progress.
                if (lifted && Selected.Count == 1 && _ed.InGesture)
                {
                    var fr = FrameOf(Selected[0]);
                    if (fr != null)
                    {
                        var band = BandAt(fr.Value.Y + 1);  // one unit below the top, so an edge on a border counts as inside
                        if (band != null)
                            _ed.DragToBand(Selected[0], band.ElementId.Substring("band:".Length), fr.Value.Y - band.Y);
                    }
                }
                // Called for every completed move, resize or column-width drag, after any band
                // change.
                _ed.EndGesture();
            }
            catch (BusinessException ex) { Say(ex.Message); }
            catch (Exception ex) { Ui.LogError(ex); Say(ex.Message); }
            Invalidate();
        }

        /// <summary>Band strip containing a page-unit y; the table strip does not count.</summary>
        DlFrame BandAt(int y)
        {
            // When strips overlap, the one starting lowest wins; if that one is the table strip
            // the result is null rather than another strip.
            var b = BandFrames.Where(x => y >= x.Y && y < x.Y + x.H).OrderByDescending(x => x.Y).FirstOrDefault();
            return b == null || b.ElementId.EndsWith("#table") ? null : b;
        }

        /// <summary>Losing the capture mid-drag without the button released cancels the gesture.</summary>
        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // The check on the current button state keeps a normal release, which also ends
            // capture, from counting as a cancel.
            if ((_dragging || _marquee) && !Capture && Control.MouseButtons != MouseButtons.Left)
                CancelDrag();
        }

        void CancelDrag()
        {
            // The editor is told to cancel only while it reports a gesture.
            if (_ed != null && _ed.InGesture)
                _ed.CancelGesture();
            _dragging = false;
            _resizeId = null;
            // The next mouse-up reads and clears this flag, so moves until then are ignored.
            _cancelled = true;
            _marquee = false;
            _colMode = 0;
            _colTargetX = -1;
            _guideX.Clear();
            _guideY.Clear();
            Invalidate();
        }

        // =====================  drag and drop from the palette  =====================

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            // Any string payload is accepted as a copy; its contents are checked only by the form
            // on drop.
            e.Effect = e.Data.GetDataPresent(typeof(string)) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            var item = e.Data.GetData(typeof(string)) as string;
            if (string.IsNullOrEmpty(item))
                return;
            // Drag event coordinates are screen coordinates.
            var pt = PointToClient(new Point(e.X, e.Y));
            var target = DropTarget(pt);
            // Drops do nothing unless the surface sits on a DesignerForm.
            var owner = FindForm() as DesignerForm;
            if (owner != null)
                owner.AddFromPalette(item, target.Key, target.Value);
        }

        /// <summary>Band and position inside it for a point under the mouse; without a band it falls back to the summary band.</summary>
        public KeyValuePair<string, Point> DropTarget(Point px)
        {
            // x is measured from the left margin and y from the band's top, both clamped at 0.
            // With MarginL 150, a point 400 units in lands 250 into the band.
            int x = ToUnits(px.X) - (_dl == null ? 0 : _dl.MarginL);
            int y = ToUnits(px.Y);
            var band = BandAt(y);
            if (band != null)
                return new KeyValuePair<string, Point>(band.ElementId.Substring("band:".Length),
                    new Point(Math.Max(0, x), Math.Max(0, y - band.Y)));
            // The fallback is the Summary band, otherwise the first band that is not a line band,
            // otherwise an empty id; y is then 0.
            var fallback = _ed.T.Bands.FirstOrDefault(b => b.Type == "Summary") ??
                _ed.T.Bands.FirstOrDefault(b => b.Type != "Line");
            return new KeyValuePair<string, Point>(fallback == null ? "" : fallback.Id, new Point(Math.Max(0, x), 0));
        }

        // =====================  the keyboard  =====================

        /// <summary>Arrows, and Tab while something is selected, stay with the surface.</summary>
        protected override bool IsInputKey(Keys k)
        {
            var code = k & Keys.KeyCode;
            // Ctrl+Tab is never claimed, and Tab only while something is selected, so otherwise
            // focus moves on as usual.
            bool tab = code == Keys.Tab && (k & Keys.Control) == 0 && Selected.Count > 0;
            bool arrow = code == Keys.Left || code == Keys.Right || code == Keys.Up || code == Keys.Down;
            return arrow || tab || base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // SuppressKeyPress also stops the matching KeyPress for keys the surface used.
            if (HandleKey(e.KeyData))
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>Keyboard editing: arrows nudge, Tab cycles, Delete, Escape, paging and the Ctrl shortcuts. Returns whether the key was used.</summary>
        public bool HandleKey(Keys k)
        {
            if (_ed == null)
                return false;
            var code = k & Keys.KeyCode;
            bool shift = (k & Keys.Shift) != 0, ctrl = (k & Keys.Control) != 0;
            try
            {
                if (code == Keys.Escape)
                {
                    // Escape first cancels a drag in progress; only when none is running does it
                    // clear the selection.
                    if (_ed.InGesture || _dragging || _marquee)
                        CancelDrag();
                    else
                    {
                        Selected.Clear();
                        Changed();
                    }
                    return true;
                }
                // keys are swallowed while a gesture is in progress
                if (_ed.InGesture)
                    return true;

                if (code == Keys.Tab && !ctrl)
                {
                    // With nothing selected, Tab starts at the first element and Shift+Tab at the
                    // last, through Cycle.
                    if (Selected.Count == 0 && !shift)
                    {
                        Cycle(1);
                        return true;
                    }
                    Cycle(shift ? -1 : 1);
                    return true;
                }
                // Page Down / Page Up move between pages
                if (code == Keys.Next || code == Keys.Prior)
                {
                    if (_dl != null)
                    {
                        // Clamped to the existing pages; the selection is cleared because frames
                        // belong to one page.
                        PageIndex = Math.Max(0, Math.Min(_dl.Pages.Count - 1, PageIndex + (code == Keys.Next ? 1 : -1)));
                        Selected.Clear();
                        Changed();
                        if (ViewChanged != null)
                            ViewChanged();
                    }
                    return true;
                }
                if (ctrl && code == Keys.Z) { _ed.Undo(); return true; }
                if (ctrl && code == Keys.Y) { _ed.Redo(); return true; }
                // The rectangle is large enough to cover the whole page, so Ctrl+A selects every
                // element frame on the current page.
                if (ctrl && code == Keys.A) { SelectIn(new System.Drawing.Rectangle(0, 0, 100000, 100000)); return true; }
                if (ctrl && code == Keys.C && Selected.Count > 0) { _clip = _ed.CopyJson(Selected); return true; }
                // The clipboard text goes to the editor with an offset of 50, 50.
                if (ctrl && code == Keys.V && _clip != null) { _ed.Paste(_clip, 50, 50); return true; }
                if (ctrl && code == Keys.D && Selected.Count > 0) { _ed.Duplicate(Selected); return true; }

                // The remaining keys act on the selection.
                if (Selected.Count == 0)
                    return false;
                if (code == Keys.Delete)
                {
                    // A copy of the list is passed because Selected is cleared right after.
                    _ed.Delete(Selected.ToList());
                    Selected.Clear();
                    Changed();
                    return true;
                }
                int dx = code == Keys.Right ? 1 : (code == Keys.Left ? -1 : 0);
                int dy = code == Keys.Down ? 1 : (code == Keys.Up ? -1 : 0);
                if (dx != 0 || dy != 0)
                {
                    // Shift is handed on to Nudge unchanged.
                    _ed.Nudge(Selected, dx, dy, shift);
                    return true;
                }
            }
            catch (BusinessException ex) { Say(ex.Message); return true; }
            catch (Exception ex) { Ui.LogError(ex); Say(ex.Message); return true; }
            return false;
        }

        /// <summary>Moves the selection to the next element in reading order.</summary>
        void Cycle(int dir)
        {
            // Reading order: top to bottom, then by x, left to right or right to left per Ltr.
            var order = ElementFrames.OrderBy(f => f.Y).ThenBy(f => Ltr ? f.X : -f.X).Select(f => f.ElementId).ToList();
            if (order.Count == 0)
                return;
            int at = Selected.Count == 1 ? order.IndexOf(Selected[0]) : -1;
            // With zero or several elements selected, forward starts at the first and backward at
            // the last; otherwise the index wraps. With 3 elements, at index 2 and dir 1: (2 + 1 +
            // 3) % 3 = 0.
            int next = at < 0 ? (dir > 0 ? 0 : order.Count - 1) : (at + dir + order.Count) % order.Count;
            Select(order[next]);
        }

        /// <summary>
        /// Repaints so the focus rectangle appears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // A drag cannot continue without focus, so it is cancelled.
            if (_dragging || _marquee)
                CancelDrag();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The painter created in Bind and the tooltip are the disposables this control
                // owns.
                if (_painter != null)
                {
                    _painter.Dispose();
                    _painter = null;
                }
                _hover.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
