/*
 * Lets the user choose a customer or supplier by typing in a text box, with live search results
 * shown in a drop-down below it. Each edit clears any committed id and restarts a short timer.
 * When the timer fires, RunSearch queries PartyService and hands the matches to a borderless popup
 * window that never takes focus. That popup hosts a custom-painted list. A pick by mouse, Enter or
 * Tab goes through SetSelected, which reloads the party and writes its display text. Leaving the
 * box with uncommitted text makes one more attempt to resolve it, and otherwise tints the box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // اختيار عميل أو مورد: صندوق نص واحد + قائمة منسدلة أسفله بنتائج البحث.
    // الزر «…» يطلب البحث التفصيلي، والزر «+» يطلب إضافة طرف جديد.
    public sealed class PartyPicker : UserControl
    {
        public readonly TextBox Box = new TextBox { Name = "partyPicker", Margin = new Padding(0) };
        readonly Button _browse = new Button { Text = "…", Name = "partyBrowse", UseVisualStyleBackColor = true, Margin = new Padding(2, 0, 0, 0) };
        readonly Button _add = new Button { Text = "+", Name = "partyAdd", UseVisualStyleBackColor = true, Margin = new Padding(2, 0, 0, 0) };
        readonly PartyPopup _popup = new PartyPopup();
        /// <summary>
        /// Debounce timer: every text change stops and restarts it, so the search runs only 90 ms
        /// after the last keystroke.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 90 };
        int? _id;
        /// <summary>
        /// True while SetSelected writes Box.Text, so the TextChanged handler does not mistake that
        /// write for typing and clear the id.
        /// </summary>
        bool _setting;
        /// <summary>
        /// Search generation counter: RunSearch increments it and discards results once a newer
        /// search has started.
        /// </summary>
        int _gen;
        public event EventHandler SelectedChanged, BrowseRequested, AddRequested;
        /// <summary>
        /// Passed to the search and to the list; the list treats "S" as supplier and any other
        /// value as customer when choosing labels.
        /// </summary>
        public string Kind = "C";

        public bool PopupOpen { get { return _popup.Visible; } }
        public List<Party> Results { get { return _popup.Items; } }
        /// <summary>
        /// Set by RunSearch even when the popup is not shown because the box lacks focus.
        /// </summary>
        public int ResultCount { get; private set; }

        public PartyPicker()
        {
            Height = Box.PreferredHeight;
            Margin = new Padding(3);

            var row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1,
                Margin = new Padding(0), Padding = new Padding(0),
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Box.Dock = DockStyle.Fill;
            _browse.Size = _add.Size = new Size(30, Box.PreferredHeight);
            // الزران بأيقونتين، والاسم المقروء عبر AccessibleName.
            _browse.Text = ""; _browse.Image = Icons.Get("search", Ui.Px(16));
            _add.Text = ""; _add.Image = Icons.Get("new", Ui.Px(16));
            _browse.AccessibleName = L.T("tip.partyBrowse");
            _add.AccessibleName = L.T("tip.partyAdd");
            row.Controls.Add(Box, 0, 0); row.Controls.Add(_browse, 1, 0); row.Controls.Add(_add, 2, 0);
            Controls.Add(row);
            var tt = new ToolTip();
            tt.SetToolTip(_browse, L.T("tip.partyBrowse"));
            tt.SetToolTip(_add, L.T("tip.partyAdd"));

            Box.TextChanged += delegate
            {
                if (_setting) return;
                // Editing text after a selection invalidates it: the id is dropped and
                // SelectedChanged is raised once, before the debounced search.
                if (_id.HasValue) { _id = null; Raise(SelectedChanged); }
                // Clears the warning tint that OnLeave may have applied.
                Box.BackColor = SystemColors.Window;
                _timer.Stop(); _timer.Start();
            };
            _timer.Tick += delegate { _timer.Stop(); RunSearch(); };
            Box.KeyDown += OnKey;
            Box.PreviewKeyDown += delegate(object s, PreviewKeyDownEventArgs e)
            {
                // Tab would normally move focus before KeyDown fires; marking it an input key
                // while the list is open lets OnKey handle it.
                if (e.KeyCode == Keys.Tab && _popup.Visible) e.IsInputKey = true;
            };
            // Deferred so that focus has settled by the time OnLeave checks ContainsFocus, for
            // example after a click on the browse or add button.
            Box.Leave += delegate { BeginInvoke(new Action(OnLeave)); };
            _browse.Click += delegate { Raise(BrowseRequested); };
            _add.Click += delegate { Raise(AddRequested); };
            _popup.Picked += Pick;
            // المؤقت والقائمة المنبثقة يُحرَّران مع اللاقط.
            Disposed += delegate { _timer.Dispose(); _popup.Dispose(); };
        }
        void Raise(EventHandler h) { if (h != null) h(this, EventArgs.Empty); }
        Session S { get { return AppState.Session; } }

        public int? SelectedId
        {
            get { return _id; }
            set { SetSelected(value); }
        }

        // نص غير محسوم = ما كتبه المستخدم ولم يختر به بندًا من القائمة.
        public bool HasUnresolvedText { get { return !_id.HasValue && Box.Text.Trim().Length > 0; } }

        public void SetSelected(int? id)
        {
            // When the id is null or Get returns null, the picker ends with empty text and no id.
            var p = id.HasValue ? new PartyService(S).Get(id.Value) : null;
            _setting = true;
            Box.Text = p == null ? "" : Display(p);
            _setting = false;
            Box.BackColor = SystemColors.Window;
            // Compares the old and new id. Re-selecting id 5 while 5 is current rewrites the text
            // but raises no event.
            bool changed = _id != (p == null ? (int?)null : p.Id);
            _id = p == null ? (int?)null : p.Id;
            _popup.CloseList();
            if (changed) Raise(SelectedChanged);
        }

        public static string Display(Party p)
        {
            // For example a name, two spaces, then the code in parentheses; the name language
            // follows L.Arabic.
            return p.Name(L.Arabic) + "  (" + p.Code + ")";
        }

        // يبحث عن النص المكتوب ويعرض النتائج في القائمة المنسدلة.
        public void RunSearch()
        {
            // Captured before the service call so a later search can supersede this one.
            int gen = ++_gen;
            string q = Box.Text.Trim();
            // Nothing is searched for an empty query or once an id is committed; the list closes
            // and the count is zeroed.
            if (q.Length == 0 || _id.HasValue) { _popup.CloseList(); ResultCount = 0; return; }
            List<Party> items;
            // At most 30 matches. On failure the error is logged and the popup and ResultCount are
            // left unchanged.
            try { items = new PartyService(S).Search(Kind, q, 30, false); }
            catch (Exception ex) { Ui.LogError(ex); return; }
            // Drops stale results if a newer RunSearch started while this one ran.
            if (gen != _gen) return;
            ResultCount = items.Count;
            // في الوضع التجريبي تُعرض القائمة وإن لم يكن التركيز في الصندوق.
            if (!Box.Focused && !Ui.TestMode) return;

            var anchor = Box.RectangleToScreen(Box.ClientRectangle);
            var owner = FindForm();
            while (owner != null && owner.MdiParent != null) owner = owner.MdiParent;
            _popup.ShowParties(owner, anchor, items, Kind);
        }

        void Pick(Party p)
        {
            SetSelected(p.Id);
            Box.Focus();
            // Places the caret at the end of the new display text.
            Box.SelectionStart = Box.Text.Length;
        }

        // يختار البند المحدد في القائمة المفتوحة إن وجد.
        public bool PickHighlighted()
        {
            // Selected is null when the list is empty, so Enter on a "no match" popup picks
            // nothing.
            if (_popup.Visible && _popup.Selected != null) { Pick(_popup.Selected); return true; }
            return false;
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Down:
                    // Down on a closed list skips the debounce and searches at once.
                    if (!_popup.Visible) { _timer.Stop(); RunSearch(); }
                    else _popup.MoveSelection(1);
                    e.Handled = true;
                    break;
                case Keys.Up:
                    if (_popup.Visible) { _popup.MoveSelection(-1); e.Handled = true; }
                    break;
                case Keys.Return:
                    _timer.Stop();
                    // نص لم يُبحث عنه بعد يُبحث عنه فورًا قبل الاختيار.
                    if (!_popup.Visible && HasUnresolvedText) RunSearch();
                    // Enter is swallowed when something was picked or the list is still open (for
                    // example with no results). Otherwise it reaches the form, such as its default
                    // button.
                    if (PickHighlighted() || _popup.Visible) { e.Handled = true; e.SuppressKeyPress = true; }
                    break;
                case Keys.Tab:
                    // مع القائمة المفتوحة يختار Tab البند المحدد ثم ينتقل للحقل التالي.
                    if (_popup.Visible) { PickHighlighted(); e.Handled = true; e.SuppressKeyPress = true;
                        var f = FindForm();
                        // Moves focus onward from the picker, backward when Shift is held.
                        if (f != null) f.SelectNextControl(this, !e.Shift, true, true, true);
                    }
                    break;
                case Keys.Escape:
                    if (_popup.Visible)
                    {
                        _popup.CloseList();
                        e.Handled = true; e.SuppressKeyPress = true;
                    }
                    break;
                case Keys.F2:
                    // F2 acts like the browse button.
                    Raise(BrowseRequested); e.Handled = true; break;
                case Keys.Right:
                    break;
            }
        }

        // عند مغادرة الحقل بنص غير محسوم: نتيجة وحيدة أو مطابقة تامة وحيدة تُختار،
        // وإلا يبقى النص ويُلوَّن الحقل للتنبيه.
        void OnLeave()
        {
            // Focus still inside the picker, for example on one of its buttons, means the user has
            // not left.
            if (IsDisposed || ContainsFocus) return;
            _popup.CloseList();
            if (!HasUnresolvedText) return;
            var svc = new PartyService(S);
            // Only two hits are fetched: enough to tell one match from several.
            var hits = svc.Search(Kind, Box.Text.Trim(), 2, false);
            var text = TextSearch.Normalize(Box.Text);
            // An exact match is a case-insensitive code match or a normalized Arabic or English
            // name match, checked only among the fetched hits.
            var exact = hits.Where(p => string.Equals(p.Code, text, StringComparison.OrdinalIgnoreCase)
                || TextSearch.Normalize(p.NameAr) == text || TextSearch.Normalize(p.NameEn) == text).ToList();
            // With hits A and B where only B's code equals the text, B is chosen. With a single
            // hit, that hit is chosen even if it is not exact.
            if (hits.Count == 1 || exact.Count == 1) { SetSelected((exact.Count == 1 ? exact[0] : hits[0]).Id); return; }
            // Light red tint stays until the next edit or SetSelected resets it.
            Box.BackColor = Color.FromArgb(255, 228, 225);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // A disabled picker must not leave its list floating.
            if (!Enabled) _popup.CloseList();
        }
    }

    // قائمة النتائج — نافذة بلا إطار لا تسرق التركيز من الصندوق.
    public sealed class PartyPopup : Form
    {
        readonly PartyList _list = new PartyList();
        public event Action<Party> Picked;
        public PartyPopup()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(150, 165, 185);
            Padding = new Padding(1);
            _list.Dock = DockStyle.Fill;
            // Relays the list's pick to the picker.
            _list.Picked += delegate(Party p) { if (Picked != null) Picked(p); };
            Controls.Add(_list);
            RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;
        }
        /// <summary>
        /// Shown without activation so keyboard focus stays in the text box.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // NOACTIVATE keeps the window from ever becoming active; TOOLWINDOW keeps it out
                // of the taskbar and Alt-Tab.
                cp.ExStyle |= 0x8000000 /*WS_EX_NOACTIVATE*/ | 0x80 /*WS_EX_TOOLWINDOW*/;
                return cp;
            }
        }
        protected override void WndProc(ref Message m)
        {
            // Answering WM_MOUSEACTIVATE with MA_NOACTIVATE (3) lets clicks reach the list without
            // activating the popup.
            if (m.Msg == 0x21 /*WM_MOUSEACTIVATE*/) { m.Result = (IntPtr)3; return; }
            base.WndProc(ref m);
        }
        public void ShowParties(Form owner, Rectangle anchor, List<Party> items, string kind)
        {
            _list.Kind = kind;
            _list.SetItems(items);
            // Between 1 and 10 item rows plus one header row. For example, 25 items give h = 11 ×
            // RowHeight + 4; no items still leave room for the no-match message.
            int rows = Math.Max(1, Math.Min(10, items.Count));
            // At least as wide as the box and at least 620 scaled pixels.
            int w = Math.Max(anchor.Width, Ui.Px(620));
            int h = (rows + 1) * _list.RowHeight + 4;
            var scr = System.Windows.Forms.Screen.FromRectangle(anchor).WorkingArea;
            // In Arabic the right edges align. Either way, x is then clamped so the popup stays
            // inside the screen's working area.
            int x = L.Arabic ? anchor.Right - w : anchor.Left;
            x = Math.Max(scr.Left, Math.Min(x, scr.Right - w));
            int y = anchor.Bottom;
            // Flips above the box when it would run past the bottom, but never above the top of
            // the working area.
            if (y + h > scr.Bottom) y = Math.Max(scr.Top, anchor.Top - h);
            Bounds = new Rectangle(x, y, w, h);
            // Show runs only the first time; later calls just move, resize and repaint.
            if (!Visible && owner != null)
            {
                if (!ReferenceEquals(Owner, owner)) Owner = owner;
                Show(owner);
            }
            _list.Invalidate();
        }
        public void MoveSelection(int d) { _list.MoveSelection(d); }
        public List<Party> Items { get { return _list.Items; } }
        public Party Selected
        {
            get { return _list.SelectedIndex >= 0 && _list.SelectedIndex < _list.Items.Count ? _list.Items[_list.SelectedIndex] : null; }
        }
        public void CloseList() { if (Visible) Hide(); }
    }

    public sealed class PartyList : Control
    {
        public readonly List<Party> Items = new List<Party>();
        /// <summary>
        /// -1 means no selection, which happens only when Items is empty after SetItems.
        /// </summary>
        public int SelectedIndex = -1;
        public string Kind = "C";
        /// <summary>
        /// Index of the item drawn in the first row below the header (the scroll offset).
        /// </summary>
        public int Top;
        /// <summary>
        /// Row height is 1.75 times the font's line height; the header uses the same height.
        /// </summary>
        public int RowHeight { get { return (int)(Font.GetHeight() * 1.75f); } }
        public event Action<Party> Picked;

        public PartyList()
        {
            // Not selectable, so clicks do not pull focus from the text box.
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Font = Ui.BaseFont;
        }
        public void SetItems(List<Party> items)
        {
            Items.Clear(); Items.AddRange(items);
            // New results always start with the first item selected and scrolled to the top.
            SelectedIndex = Items.Count > 0 ? 0 : -1; Top = 0;
            Invalidate();
        }
        public void MoveSelection(int d)
        {
            if (Items.Count == 0) return;
            // Clamped to the list bounds: with 5 items, selection 3 and d = +3 gives 4.
            SelectedIndex = Math.Max(0, Math.Min(Items.Count - 1, SelectedIndex + d));
            // Visible item rows, excluding the header. A height of 11 × RowHeight + 4 gives 10.
            int vis = Math.Max(1, (Height - RowHeight) / RowHeight);
            // Scrolls just enough to keep the selection in view, upward or downward.
            if (SelectedIndex < Top) Top = SelectedIndex;
            if (SelectedIndex >= Top + vis) Top = SelectedIndex - vis + 1;
            Invalidate();
        }

        /// <summary>
        /// Relative column weights for code, name, mobile and VAT number; they total 7.1, so the
        /// name gets about 48% of the width.
        /// </summary>
        static readonly float[] _widths = { 0.9f, 3.4f, 1.3f, 1.5f };

        void DrawRow(Graphics g, int y, string[] cells, bool header, bool selected)
        {
            float total = 0; foreach (var w in _widths) total += w;
            bool ar = L.Arabic;
            // In Arabic drawing starts at the right edge and x moves left by each column width.
            float x = ar ? Width : 0;
            using (var bg = new SolidBrush(header ? Ui.AccentLight : selected ? Ui.SelBack : Color.White))
                g.FillRectangle(bg, 0, y, Width, RowHeight);
            Color fg = selected && !header ? Color.White : Color.Black;
            for (int c = 0; c < cells.Length; c++)
            {
                // Column width is this column's share of the weights times the control width.
                float w = Width * _widths[c] / total;
                // في RTL تُرسم الأعمدة من اليمين إلى اليسار؛ الأعمدة غير الاسم
                // (الكود والهاتف والرقم الضريبي) تُسبق بعلامة اتجاه يساري.
                var r = ar ? new Rectangle((int)(x - w) + 4, y, (int)w - 8, RowHeight)
                           : new Rectangle((int)x + 4, y, (int)w - 8, RowHeight);
                var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
                // Arabic text is right-aligned; only the name column reads right-to-left.
                if (ar) flags |= TextFormatFlags.Right | (c == 1 ? TextFormatFlags.RightToLeft : TextFormatFlags.Left);
                TextRenderer.DrawText(g, c != 1 ? "\u200E" + cells[c] : cells[c], header ? Ui.BoldFont : Font, r, fg, flags);
                x += ar ? -w : w;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Header row at y = 0, labelled for suppliers or customers by Kind.
            DrawRow(e.Graphics, 0, new[] { L.T("col.code"), L.T(Kind == "S" ? "party.S" : "party.C"),
                L.T("col.mobile"), L.T("col.vatNo") }, true, false);
            if (Items.Count == 0)
            {
                TextRenderer.DrawText(e.Graphics, L.T(Kind == "S" ? "msg.noMatchingSuppliers" : "msg.noMatchingCustomers"), Font,
                    new Rectangle(0, RowHeight, Width, RowHeight), Color.DimGray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // i is the row's y and k the item index, starting from Top and stopping at the last
            // item or the bottom edge.
            for (int i = RowHeight, k = Top; k < Items.Count && i < Height; k++, i += RowHeight)
            {
                var p = Items[k];
                string name = p.Name(L.Arabic);
                string other = L.Arabic ? p.NameEn : p.NameAr;
                // Appends the other-language name when present and different.
                if (!string.IsNullOrEmpty(other) && other != name) name += "  —  " + other;
                // Falls back to the phone number when the mobile is empty.
                string mobile = !string.IsNullOrEmpty(p.Mobile) ? p.Mobile : p.Phone;
                DrawRow(e.Graphics, i, new[] { p.Code, name, mobile ?? "", p.VatNo ?? "" }, false, k == SelectedIndex);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Maps y to an item under the header. With RowHeight 20, Top 2 and y 45, row = 2 + 25
            // / 20 = 3.
            int row = Top + (e.Y - RowHeight) / RowHeight;
            if (e.Y >= RowHeight && row >= 0 && row < Items.Count && row != SelectedIndex)
            { SelectedIndex = row; Invalidate(); }
            base.OnMouseMove(e);
        }
        /// <summary>
        /// One wheel notch moves the selection three rows, upward for a positive delta.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { MoveSelection(e.Delta > 0 ? -3 : 3); }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            int row = Top + (e.Y - RowHeight) / RowHeight;
            // A left click on an item row raises Picked, which the popup relays to the picker's
            // Pick.
            if (e.Button == MouseButtons.Left && e.Y >= RowHeight && row >= 0 && row < Items.Count)
            {
                SelectedIndex = row;
                if (Picked != null) Picked(Items[row]);
            }
        }
    }

}
