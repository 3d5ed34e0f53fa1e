using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    // The suggestion panel is an owned, borderless window over the main form.
    // Like Excel's list, it opens below the cell, or above it near the bottom
    // of the screen. WS_EX_NOACTIVATE keeps focus, and with it the invoice's
    // keyboard language, on the cell editor.
    public sealed class SuggestPopup : Form
    {
        /// <summary>
        /// The popup never selects or scrolls itself: the cell editor keeps focus and forwards keys
        /// through MoveSelection, Selected and Picked.
        /// </summary>
        private readonly SuggestList _list = new SuggestList();

        public event Action<ItemMatch> Picked;
        public bool IsOpen => Visible;
        public int Count => _list.Items.Count;
        /// <summary>
        /// Null when the list is empty, because SetItems then leaves SelectedIndex at -1.
        /// </summary>
        public ItemMatch Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _list.Items.Count ? _list.Items[_list.SelectedIndex] : null;
        // The live list of the suggestions shown
        public List<ItemMatch> Items => _list.Items;

        public SuggestPopup()
        {
            FormBorderStyle = FormBorderStyle.None;   // the 1-px frame is the padding over BackColor
            ShowInTaskbar = false;                    // no taskbar button
            StartPosition = FormStartPosition.Manual;
            TopMost = false;                          // stays above its owner only
            BackColor = Color.FromArgb(150, 165, 185);
            Padding = new Padding(1);
            _list.Dock = DockStyle.Fill;
            _list.Picked += m => Picked?.Invoke(m);
            Controls.Add(_list);
            // Mirror the panel header for the active language
            RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;
        }

        // Shown without activation, as a tool window (WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW):
        // the focus, and with it the keyboard layout, stays with the caller's editor.
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // 0x08000000 is WS_EX_NOACTIVATE and 0x80 is WS_EX_TOOLWINDOW; the tool-window
                // style also keeps the panel out of the Alt+Tab list.
                cp.ExStyle |= 0x08000000 | 0x80;
                return cp;
            }
        }

        // WM_MOUSEACTIVATE answered with MA_NOACTIVATE: a click does not activate the panel.
        protected override void WndProc(ref Message m)
        {
            // 0x21 is WM_MOUSEACTIVATE and 3 is MA_NOACTIVATE. Returning before the base call
            // keeps the default handler from activating the window, while the click itself is
            // still delivered to the list.
            if (m.Msg == 0x21) { m.Result = (IntPtr)3; return; }
            base.WndProc(ref m);
        }

        // Choose the direction (below, or above if it goes off screen) and the
        // width (at least 640 px, cell_width if it is larger) before showing it
        public void ShowItems(Form owner, Rectangle cellScreen, List<ItemMatch> items, Func<ItemMatch, decimal> price, bool showStock)
        {
            _list.Price = price;
            _list.ShowStock = showStock;
            _list.SetItems(items);
            // One to ten rows are shown; with no matches one row is still reserved for the "no
            // matching items" message.
            int rows = Math.Max(1, Math.Min(10, items.Count));
            int w = Math.Max(cellScreen.Width, 640);
            // The extra row is the header and 4 px covers the 1-px padding on each side plus
            // slack. With a 20-px row and 10 items: 10*20 + 20 + 4 = 224 px.
            int h = rows * _list.RowHeight + _list.RowHeight + 4;
            // Inside the work area of the monitor (screen coordinates, like cellScreen)
            Rectangle wa = Screen.FromRectangle(cellScreen).WorkingArea;
            // In Arabic the panel's right edge lines up with the cell's right edge, so a wide
            // panel grows to the left.
            int left = L.Arabic ? cellScreen.Right - w : cellScreen.Left;
            // The horizontal clamp is applied after the language choice, so a panel near either
            // screen edge is pushed back inside the work area.
            left = Math.Max(wa.Left, Math.Min(left, wa.Right - w));
            int top = cellScreen.Bottom;
            // The panel flips above the cell only when it would pass the work area bottom, and it
            // is still held under the work area top.
            if (top + h > wa.Bottom) top = Math.Max(wa.Top, cellScreen.Top - h);
            // Screen coordinates, exactly like the caller's cellScreen
            Bounds = new Rectangle(left, top, w, h);
            // The panel is owned by the caller's form. It stays above that form and is
            // hidden and closed together with it. The owner is set when the panel is
            // first shown, because the constructor runs before the main form exists.
            if (!Visible)
            {
                // Owner is assigned only when it differs, so reopening under the same form does
                // not reset the ownership.
                if (!ReferenceEquals(Owner, owner)) Owner = owner;
                Show(owner);
            }
            // The list may have changed while the panel stayed visible: repaint it
            _list.Invalidate();
        }

        public void MoveSelection(int delta) => _list.MoveSelection(delta);

        public void CloseList()
        {
            if (Visible) Hide();
        }
    }

    // Owner-drawn item list. Columns: code | item / matched barcode | unit | sale price |
    // on hand (optional). Hovering selects the row under the mouse; a left click picks it.
    public sealed class SuggestList : Control
    {
        public event Action<ItemMatch> Picked;
        /// <summary>
        /// The row height follows the font: a 16-px line gives 28-px rows. Every hit test and
        /// scroll step depends on this one value.
        /// </summary>
        public int RowHeight => (int)(Font.GetHeight() * 1.75f);
        public readonly List<ItemMatch> Items = new List<ItemMatch>();
        public int SelectedIndex = -1;
        /// <summary>
        /// Top is the first item row drawn under the header, and it changes only through SetItems
        /// and MoveSelection.
        /// </summary>
        public int Top;
        public Func<ItemMatch, decimal> Price;
        public bool ShowStock;

        public SuggestList()
        {
            SetStyle(ControlStyles.Selectable, false);                // Never takes focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = Ui.BaseFont;                                       // Explicit font (form base font), regardless of the parent.
        }

        public void SetItems(List<ItemMatch> items)
        {
            Items.Clear();
            Items.AddRange(items);
            // New items always restart at the first row, so a previous selection index never
            // points into a different list.
            SelectedIndex = Items.Count > 0 ? 0 : -1;
            Top = 0;
            Invalidate();
        }

        public void MoveSelection(int d)
        {
            if (Items.Count == 0) return;
            SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + d));
            // The header row is subtracted before counting visible rows. At least one row is kept,
            // so a very short control still scrolls.
            int visible = Math.Max(1, (Height - RowHeight) / RowHeight);
            if (SelectedIndex < Top) Top = SelectedIndex;
            // The list scrolls only as far as needed to bring the selection into view, on either
            // side.
            if (SelectedIndex >= Top + visible) Top = SelectedIndex - visible + 1;
            Invalidate();
        }

        private float[] Cols(int w)
        {
            // Code | item(s) | unit | price | on hand. Without stock the last column
            // gets no width; the weights are normalised to the control's width.
            float[] weights = ShowStock
                ? new[] { 1.1f, 3.4f, 0.9f, 1.1f, 0.9f }
                : new[] { 1.1f, 3.8f, 1.0f, 1.2f, 0.0f };
            float s = 0; foreach (float v in weights) s += v;
            float[] widths = new float[weights.Length];
            for (int i = 0; i < widths.Length; i++) widths[i] = w * weights[i] / s;
            return widths;
        }

        private void DrawRow(Graphics g, int y, string[] cells, bool header, bool selected)
        {
            float[] widths = Cols(Width);
            bool rtl = L.Arabic;
            // Column x: columns run to the right for English and to the left for Arabic
            float x = rtl ? Width : 0;
            Color back = header ? Ui.AccentLight : (selected ? Ui.SelBack : Color.White);
            using (var br = new SolidBrush(back)) g.FillRectangle(br, 0, y, Width, RowHeight);
            Color fore = selected && !header ? Color.White : Color.Black;
            for (int i = 0; i < cells.Length; i++)
            {
                // The hidden stock column gets a weight of 0, and skipping it also stops the -8
                // inset from making a negative width.
                if (widths[i] <= 0) continue; // an empty column is not a column: no gutter,
                // no bleed from the column next to it (the hidden stock column)
                Rectangle r = rtl
                    ? new Rectangle((int)(x - widths[i]) + 4, y, (int)widths[i] - 8, RowHeight)
                    : new Rectangle((int)x + 4, y, (int)widths[i] - 8, RowHeight);
                bool numeric = i >= 3; // Price and on hand align right in English, left in Arabic
                TextFormatFlags f = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                  | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                // In Arabic the numbers are left-aligned without the RightToLeft flag, so digits
                // stay in reading order at the outer edge.
                if (numeric) f |= (rtl ? 0 : TextFormatFlags.Right);
                else if (rtl) f |= TextFormatFlags.Right | TextFormatFlags.RightToLeft;
                // LRM (U+200E) before the code and the numbers: an LTR segment in an RTL
                // row would otherwise be reordered by the Unicode bidi algorithm
                string txt = i == 0 || numeric ? "\u200E" + cells[i] : cells[i];
                TextRenderer.DrawText(g, txt, header ? Ui.BoldFont : Font, r, fore, f);
                x += rtl ? -widths[i] : widths[i];
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            DrawRow(g, 0, new[] { L.T("col.code"), L.T("col.item"), L.T("col.unit"), L.T("col.price"), L.T("col.onHand") }, true, false);
            if (Items.Count == 0)
            {
                TextRenderer.DrawText(g, L.T("msg.noMatchingItems"), Font, new Rectangle(0, RowHeight, Width, RowHeight), Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            int y = RowHeight;
            for (int i = Top; i < Items.Count && y < Height; i++, y += RowHeight)
            {
                ItemMatch m = Items[i];
                string item = m.Name(L.Arabic);
                string other = L.Arabic ? m.NameEn : m.NameAr;
                if (!string.IsNullOrEmpty(other) && other != item) item += "  —  " + other; // Always both languages
                if (!string.IsNullOrEmpty(m.MatchedBarcode)) item += "  [" + m.MatchedBarcode + "]";
                // Price is an optional override; without it the item's own sale price is shown.
                // The stock cell stays empty so the column count matches the header.
                DrawRow(g, y, new[] { m.Code, item, m.UnitName ?? "", Money.F(Price == null ? m.SalePrice : Price(m)),
                    ShowStock ? Money.Q(m.OnHand) : "" }, false, i == SelectedIndex);
            }
        }

        // Hover marks the row under the cursor (like an Excel list); a left click picks it
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Rows are counted below the header. Points above the header give a negative or header
            // index, and the e.Y check rejects them.
            int i = Top + (e.Y - RowHeight) / RowHeight;
            if (e.Y >= RowHeight && i >= 0 && i < Items.Count && i != SelectedIndex)
            {
                SelectedIndex = i;
                Invalidate();
            }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// Each wheel notch moves three rows, up when Delta is positive, and uses the same clamping
        /// as the keyboard.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) => MoveSelection(e.Delta > 0 ? -3 : 3);
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int i = Top + (e.Y - RowHeight) / RowHeight;
            if (e.Button == MouseButtons.Left && e.Y >= RowHeight && i >= 0 && i < Items.Count)
            {
                SelectedIndex = i;
                Picked?.Invoke(Items[i]);
            }
        }
    }
}
