/*
 * Builds a two-row command bar: a strip of section tabs on top and, below it, a body that shows
 * the groups of buttons for the selected section. Sections, groups and commands are registered
 * first through AddSection, G, B and D. Build then turns each visible section into a hidden
 * FlowLayoutPanel of GroupPanels, each holding RibbonButtons, and selects one section. On every
 * resize, LayoutTabs shrinks the tab font and padding and moves tabs that still don't fit into a
 * chevron menu. Fit then compacts the current section's groups, and folds them into single buttons
 * if needed, until they fit. SetActive highlights the buttons whose commands match a selected key
 * and marks their tabs with a dot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
namespace Pelralin.App {
    /// <summary>شريط أقسام: صفّ علوي لعناوين الأقسام، وشريحة القسم المختار بيضاء
    /// تذوب في جسم الشريط السفلي حيث صفّ مجموعاته.
    /// </summary>
    public sealed class SectionRibbon : Panel {
        public static readonly Color TabBack = Color.FromArgb(16, 44, 84);
        public static readonly Color TabText = Color.FromArgb(225, 233, 245);
        public static readonly Color BodyBack = Color.FromArgb(249, 251, 253);
        public static readonly Color Line = Color.FromArgb(205, 214, 226);
        public static readonly Color Hover = Color.FromArgb(222, 235, 250);
        public static readonly Color CaptionText = Color.FromArgb(96, 108, 124);
        public static readonly Color ActiveBack = Color.FromArgb(198, 221, 246);
        public static readonly Color ActiveLine = Color.FromArgb(11, 83, 148);

        /// <summary>
        /// Shared by every ribbon instance and never emptied, so callers of F must not dispose the
        /// fonts it returns.
        /// </summary>
        static readonly Dictionary<string, Font> FontCache = new Dictionary<string, Font>();
        /// <summary>
        /// Returns a cached bold or regular font at the given size multiplied by Ui.Scale. The key
        /// is the scaled size to two decimals plus "b" for bold, so with a scale of 1.5, F(9.5f,
        /// true) is stored under "14.25b".
        /// </summary>
        internal static Font F(float size, bool bold) {
            float s = size * Ui.Scale;
            var key = s.ToString("0.00", CultureInfo.InvariantCulture) + (bold ? "b" : "");
            if (!FontCache.TryGetValue(key, out Font f)) {
                f = new Font("Segoe UI", s, bold ? FontStyle.Bold : FontStyle.Regular);
                FontCache[key] = f;
            }
            return f;
        }

        public readonly List<Section> Sections = new List<Section>();
        /// <summary>
        /// Every command added through AddSection, kept so that Dispose can release their menu
        /// items even when Build dropped their section or group.
        /// </summary>
        readonly List<Cmd> _allCmds = new List<Cmd>();

        Section _current;
        bool _collapsed;
        /// <summary>
        /// Collapsed state as it was at the last single click on a tab, read by the double-click
        /// branch in OnMouseDown.
        /// </summary>
        bool _downCollapsed;
        readonly ToolTip _tip = new ToolTip { ShowAlways = true };
        readonly Panel _host = new Panel { Dock = DockStyle.Bottom };
        ContextMenuStrip _chevronMenu;
        string _activeKey;
        /// <summary>
        /// Hit areas for the collapse toggle and the overflow chevron. LayoutTabs recomputes them,
        /// and _chevron is Rectangle.Empty when no tab overflows.
        /// </summary>
        Rectangle _toggle, _chevron;
        /// <summary>
        /// Current tab font size and horizontal padding, chosen by LayoutTabs from its table of
        /// steps.
        /// </summary>
        float _tabSize = 9.5f;
        int _tabPad = 22;

        public SectionRibbon() {
            Name = "sectionRibbon";
            Dock = DockStyle.Top;
            DoubleBuffered = true;
            BackColor = TabBack;
            Controls.Add(_host);
            _host.BackColor = BodyBack;
            // خطّ فاصل لطيف أسفل جسم الشريط.
            _host.Paint += (s, e) => {
                using (var p = new Pen(Line))
                    e.Graphics.DrawLine(p, 0, _host.Height - 1, _host.Width, _host.Height - 1);
            };
            // Tab placement depends on the full width and group folding on the body width, so both
            // are redone on each resize.
            Resize += (s, e) => { LayoutTabs(); Fit(); };
        }

        public int TabHeight => Ui.Px(30);
        public int BodyHeight => Ui.Px(98);
        public Section Current => _current;

        public string ActiveKey => _activeKey;

        /// <summary>تمييز الأزرار التي تعمل على العنصر المختار في الشجرة: خلفية
        /// وإطار مع شريط ذهبي.</summary>
        public void SetActive(string key) {
            // Repeated calls with the same key do nothing, which avoids repainting every button.
            if (key == _activeKey) return;
            _activeKey = key;
            foreach (var gr in Sections.SelectMany(x => x.Groups))
                if (gr.Panel != null) {
                    // Also records whether any button matched, so a group that is folded into one
                    // button can still show the match on that button.
                    bool any = false; // المجموعة المطابقة تبقى واضحةً عند الطيّ
                    foreach (var c in gr.Items) {
                        bool on = c.Runs(key);
                        if (on) any = true;
                        if (c.Button != null) c.Button.Active = on;
                    }
                    gr.Panel.SetFoldActive(any);
                }
            // Repaints the tab strip because the dot under each tab depends on _activeKey.
            Invalidate();
        }

        /// <summary>الأوامر العاملة حالياً للعنصر المختار.</summary>
        public IEnumerable<Cmd> ActiveCommands =>
            Sections.SelectMany(x => x.Groups).SelectMany(g => g.Items)
                .Where(c => c.Button != null && c.Button.Active);

        public bool Collapsed => _collapsed;

        /// <summary>هل كل الأقسام ظاهرةٌ على شريطيها؟ لا → تظهر القائمة الزائدة.</summary>
        public bool TabsFit {
            get {
                // Lays out the tabs first so the answer matches the current width.
                LayoutTabs();
                var shown = Sections.Where(x => x.TabShown).ToList();
                bool fits = shown.All(x => x.TabRect.Left >= 0 && x.TabRect.Right <= Width
                    && !x.TabRect.IntersectsWith(_toggle)
                    && (_chevron.IsEmpty || !x.TabRect.IntersectsWith(_chevron)));
                // Either every section has a tab, or the hidden ones are reachable through the
                // chevron.
                return fits && (shown.Count == Sections.Count || !_chevron.IsEmpty);
            }
        }

        /// <summary>الأقسام التي لم تجد موضعاً على شريطيها.</summary>
        public IEnumerable<Section> OverflowSections {
            // A section counts as overflowing when LayoutTabs left its TabRect empty.
            get { LayoutTabs(); return Sections.Where(x => !x.TabShown); }
        }

        /// <summary>قسمٌ جديد بمجموعاته.</summary>
        public Section AddSection(string key, string title, params Group[] groups) {
            // Must be called before Build, because only Build creates the bodies and panels for
            // sections.
            var s = new Section { Key = key, Title = title };
            s.Groups.AddRange(groups.Where(g => g != null));
            // Commands are recorded here even if their group is hidden later, so the ribbon still
            // owns them at disposal.
            foreach (var g in s.Groups) _allCmds.AddRange(g.Items);
            Sections.Add(s);
            return s;
        }

        /// <summary>مجموعةٌ بمفتاحها وعنوانها.</summary>
        public static Group G(string key, string title, params Cmd[] items) {
            var g = new Group { Key = key, Title = title };
            // Null entries are dropped, so callers may pass conditional commands that turned out
            // null.
            g.Items.AddRange(items.Where(i => i != null));
            return g;
        }

        /// <summary>زرّ يشغّل أمراً من القوائم الموجودة — مفتاح L لنصّه إن وُجد.</summary>
        public static Cmd B(string icon, ToolStripMenuItem command) {
            // The command's Tag is the key for both the button and the "rb.c." localized label.
            // Without that label the menu text is used with doubled "&&" turned back into "&".
            string k = Convert.ToString(command.Tag);
            string text = L.Has("rb.c." + k) ? L.T("rb.c." + k)
                : command.Text.Replace("&&", "&");
            return new Cmd { Key = k, Icon = icon, Text = text, Command = command };
        }

        /// <summary>زرّ يفتح قائمة.</summary>
        public static Cmd D(string key, string icon, params ToolStripItem[] menu) =>
            new Cmd { Key = key, Icon = icon, Text = L.T(key), Menu = menu };

        /// <summary>
        /// Sections with no visible group are removed from Sections permanently, not just hidden.
        /// Groups that are not visible get no Panel, and other members skip groups whose Panel is
        /// null.
        /// </summary>
        public void Build(string selectKey) {
            SuspendLayout();
            foreach (var s in Sections.ToList()) {
                if (!s.Visible) { Sections.Remove(s); continue; }
                // Each body starts hidden; Select shows only one at a time inside _host.
                var body = new FlowLayoutPanel {
                    Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true,
                    BackColor = BodyBack, Padding = new Padding(Ui.Px(4), Ui.Px(3), Ui.Px(4), 0),
                    Visible = false, Name = "rbBody_" + s.Key
                };
                foreach (var g in s.Groups) {
                    if (!g.Visible) continue;
                    g.Panel = new GroupPanel(this, g);
                    body.Controls.Add(g.Panel);
                }
                s.Body = body;
                _host.Controls.Add(body);
            }
            _host.Height = BodyHeight;
            Height = TabHeight + BodyHeight;
            ResumeLayout(true);
            // Falls back to the first remaining section when selectKey is unknown, and selects
            // nothing if every section was removed.
            var first = Sections.FirstOrDefault(x => x.Key == selectKey) ?? Sections.FirstOrDefault();
            if (first != null) Select(first);
        }

        public void Select(Section s) {
            // Ignores null and sections that Build did not give a body.
            if (s == null || s.Body == null) return;
            if (_current != null && _current.Body != null) _current.Body.Visible = false;
            _current = s;
            s.Body.Visible = true;
            if (_collapsed) SetCollapsed(false); // اختيار القسم يفتح الشريط
            // Groups were fitted for the previous section's body, so the new section is fitted
            // again before painting.
            Fit();
            Invalidate();
        }

        public void Select(string key) => Select(Sections.FirstOrDefault(s => s.Key == key));

        public void SetCollapsed(bool c) {
            _collapsed = c;
            _host.Visible = !c;
            // Collapsed, the control is only the tab strip's height; expanded, it also includes
            // the body.
            Height = TabHeight + (c ? 0 : BodyHeight);
            Invalidate();
        }

        /// <summary>ملاءمة العرض: في الضيق تُضغط المجموعات ثم تُطوى إلى زرٍّ
        /// يفتح محتواها.</summary>
        void Fit() {
            // Nothing is fitted before Build has selected a section or while the host has no
            // width.
            if (_current == null || _current.Body == null || _host.Width <= 0) return;
            var groups = _current.Groups.Where(g => g.Panel != null).ToList();
            // Every pass starts from full-size groups, so widening the window can undo earlier
            // compaction and folding.
            foreach (var g in groups) g.Panel.SetLevel(0);
            int budget = _host.ClientSize.Width - Ui.Px(12);
            Func<int> width = () => groups.Sum(g => g.Panel.Width + g.Panel.Margin.Horizontal);
            // Compacts one group per pass: the compactable group with the most buttons, and on a
            // tie the later one. SetLevel(1) makes CanCompact false, so each group is compacted at
            // most once and the loop ends. For groups with 5, 3 and 1 buttons, the 5-button group
            // goes first, then the 3-button group; the 1-button group never compacts.
            while (width() > budget) {
                var g = groups.Where(x => x.Panel.CanCompact)
                    .OrderByDescending(x => x.Panel.ButtonCount)
                    .ThenByDescending(x => groups.IndexOf(x)).FirstOrDefault();
                if (g == null) break;
                g.Panel.SetLevel(1);
            }
            // If compacting is not enough, groups are folded into single buttons from the last
            // group backwards until the width fits or every group is folded.
            for (int i = groups.Count - 1; i >= 0 && width() > budget; i--)
                groups[i].Panel.SetLevel(2); // المجموعة زرٌّ يفتح محتواها
            _current.Body.PerformLayout();
        }

        Font TabFont => F(_tabSize, true);

        void LayoutTabs() {
            bool rtl = RightToLeft == RightToLeft.Yes; int th = TabHeight;
            int tw = Ui.Px(28), ch = Ui.Px(30);
            // The collapse toggle sits at the leading corner in right-to-left layout and at the
            // trailing corner otherwise.
            _toggle = rtl ? new Rectangle(Ui.Px(4), Ui.Px(3), tw, th - Ui.Px(6))
                : new Rectangle(Width - tw - Ui.Px(4), Ui.Px(3), tw, th - Ui.Px(6));
            // Tries each size and padding pair in order and keeps the first whose total tab width,
            // including a gap of Ui.Px(2) per tab, fits the budget. If none fits, the last and
            // smallest pair is used.
            int budget = Width - Ui.Px(44);
            // تدرّج المقاس بحسب العرض: قبل فتح قائمة «المزيد» يُنفق الفراغ
            // تدريجياً على المقاس وهوامش الأقسام، ولا تظهر القائمة إلا حين تصغّر
            // كل درجاتهما ومع ذلك لا تجد الأقسام كلّها موضعاً.
            float[] sizes = { 9.5f, 9f, 8.5f, 8f, 7.5f };
            int[] pads = { 22, 16, 12, 10, 8 };
            int pick = sizes.Length - 1;
            for (int i = 0; i < sizes.Length; i++) {
                int need = Sections.Sum(s => TextRenderer.MeasureText(s.Title, F(sizes[i], true), Size.Empty,
                    TextFormatFlags.NoPrefix).Width + Ui.Px(pads[i]) + Ui.Px(2));
                if (need <= budget) { pick = i; break; }
            }
            _tabSize = sizes[pick]; _tabPad = pads[pick];
            // Tabs are placed from Ui.Px(8) and must end before the limit minus the chevron width,
            // so there is always room for the chevron.
            int x = Ui.Px(8), limit = Width - Ui.Px(40);
            bool overflow = false;
            foreach (var s in Sections) {
                int w = TextRenderer.MeasureText(s.Title, TabFont, Size.Empty,
                    TextFormatFlags.NoPrefix).Width + Ui.Px(_tabPad);
                // Once one tab fails to fit, every later tab is hidden as well, so the shown tabs
                // always form a prefix of Sections.
                if (overflow || x + w > limit - ch) {
                    overflow = true;
                    s.TabRect = Rectangle.Empty;
                } else {
                    // In right-to-left layout, the same running x is mirrored from the right edge.
                    s.TabRect = rtl ? new Rectangle(Width - x - w, 0, w, th)
                        : new Rectangle(x, 0, w, th);
                    x += w + Ui.Px(2);
                }
            }
            // The chevron goes directly after the last shown tab, and only when some tab
            // overflowed.
            _chevron = !overflow ? Rectangle.Empty
                : rtl ? new Rectangle(Width - x - ch, Ui.Px(3), ch, th - Ui.Px(6))
                : new Rectangle(x, Ui.Px(3), ch, th - Ui.Px(6));
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // Tabs are laid out again here so painting never uses rectangles from an older width.
            LayoutTabs();
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var tabFont = TabFont;
            foreach (var s in Sections) {
                if (!s.TabShown) continue;
                // When the body is collapsed, no tab is drawn as selected.
                bool on = (s == _current) && !_collapsed;
                var r = s.TabRect;
                if (on) {
                    // الشريحة البيضاء نفسها التي تحتها، تذوب في جسم الشريط بلا فاصل.
                    var sheet = new Rectangle(r.X, r.Y + Ui.Px(4), r.Width, r.Height - Ui.Px(4) + 1);
                    using (var b = new SolidBrush(BodyBack)) {
                        using (var p = Ui.RoundRect(sheet, Ui.Px(5)))
                            g.FillPath(b, p);
                        // Covers the rounded bottom corners with a square strip so the sheet joins
                        // the body without a visible notch.
                        g.FillRectangle(b, sheet.X, sheet.Bottom - Ui.Px(6), sheet.Width, Ui.Px(6));
                    }
                    using (var brand = new SolidBrush(Ui.BrandGold))
                        g.FillRectangle(brand, sheet.X + Ui.Px(6), sheet.Y + Ui.Px(1), sheet.Width - Ui.Px(12), Ui.Px(2));
                } else if (s == _hot) {
                    // The hovered tab gets a translucent white fill instead of the full sheet.
                    using (var b = new SolidBrush(Color.FromArgb(40, 255, 255, 255)))
                        g.FillRectangle(b, r.X, r.Y + Ui.Px(4), r.Width, r.Height - Ui.Px(4));
                }
                TextRenderer.DrawText(g, s.Title, tabFont,
                    new Rectangle(r.X, r.Y + Ui.Px(3), r.Width, r.Height - Ui.Px(3)), on ? Ui.BrandNavy : TabText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix
                    | (RightToLeft == RightToLeft.Yes ? TextFormatFlags.RightToLeft : 0));
                // نقطة العنصر المختار: زرّ من أزرار هذا القسم يشتغل عليه.
                if (_activeKey != null && s.Groups.Any(gr => gr.Panel != null
                    && gr.Items.Any(c => c.Button != null && c.Runs(_activeKey)))) {
                    using (var dot = new SolidBrush(Ui.BrandGold)) {
                        int d = Ui.Px(6);
                        g.FillEllipse(dot, r.X + (r.Width - d) / 2, r.Bottom - d - Ui.Px(2), d, d);
                    }
                }
            }
            if (!_chevron.IsEmpty) {
                // Underlines the chevron when the current section is one of the hidden ones, since
                // its tab cannot show the selection.
                bool pick = _current != null && !_current.TabShown;
                if (pick) using (var b = new SolidBrush(Ui.BrandGold))
                    g.FillRectangle(b, _chevron.X + Ui.Px(4), _chevron.Bottom - Ui.Px(2), _chevron.Width - Ui.Px(8), Ui.Px(2));
                TextRenderer.DrawText(g, RightToLeft == RightToLeft.Yes ? "«" : "»", F(11, true), _chevron,
                    TabText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The arrow points down when collapsed, inviting expansion, and up when expanded.
            TextRenderer.DrawText(g, _collapsed ? "▼" : "▲", F(9, false), _toggle, TabText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        Section TabAt(Point p) =>
            Sections.FirstOrDefault(s => s.TabShown && s.TabRect.Contains(p));

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            var s = TabAt(e.Location);
            // الحالة المحومة تُرسم فوراً لا عند التحويم الموالي للتلميح.
            if (s != _hot) { _hot = s; Invalidate(); }
            // The control's own tooltip covers only the toggle and the chevron; button tooltips
            // are set on the buttons and group panels.
            string tip = _toggle.Contains(e.Location) ? L.T(_collapsed ? "rb.expand" : "rb.collapse")
                : (!_chevron.IsEmpty && _chevron.Contains(e.Location)) ? L.T("rb.moreSections") : null;
            // SetToolTip is called only when the text changes, so the tooltip is not set again on
            // every mouse move.
            if (_tip.GetToolTip(this) != (tip ?? "")) _tip.SetToolTip(this, tip ?? "");
        }
        Section _hot;

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (_hot != null) { _hot = null; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // The checks run in order: toggle, then chevron, then tabs. Only the left button is
            // handled.
            if (e.Button != MouseButtons.Left) return;
            if (_toggle.Contains(e.Location)) { SetCollapsed(!_collapsed); return; }
            if (!_chevron.IsEmpty && _chevron.Contains(e.Location)) { ShowChevron(); return; }
            var s = TabAt(e.Location);
            if (s == null) return;
            // النقر المزدوج على شريحة مختارة يطوي الشريط: «أقصى حيّز للعمل».
            // المعوّل هنا هو هل كان الشريط مطوياً قبل النقر (بند Clicks فقط يفوّت
            // النقر المزدوج: يحوّل أول نقرتيه استدعاءات Select التي تفتح الشريط).
            if (e.Clicks == 2) { SetCollapsed(!_downCollapsed); return; }
            _downCollapsed = _collapsed;
            Select(s);
        }

        /// <summary>قائمة على الشريط تسمّي كل قسمٍ وتفتحه.</summary>
        public void ShowChevron() {
            // Created on first use with the ribbon's RightToLeft setting at that time.
            if (_chevronMenu == null)
                _chevronMenu = new ContextMenuStrip { Font = Ui.BaseFont, RightToLeft = RightToLeft };
            // Items from the last showing are disposed before the list is rebuilt, so each showing
            // gets fresh items.
            foreach (var it in _chevronMenu.Items.Cast<ToolStripItem>().ToList()) it.Dispose();
            _chevronMenu.Items.Clear();
            // Lists every section, not only the hidden ones, and checks the current one.
            // Ampersands are doubled so titles show them literally instead of as mnemonics.
            foreach (var s in Sections) {
                var sec = s;
                _chevronMenu.Items.Add(new ToolStripMenuItem(s.Title.Replace("&", "&&"), null,
                    (o, a) => Select(sec)) { Checked = s == _current });
            }
            // Opens just below the tab strip at the chevron's x, which is 0 when no chevron is
            // laid out.
            _chevronMenu.Show(this, new Point(_chevron.X, TabHeight));
        }

        internal void SetTip(Control c, string text) => _tip.SetToolTip(c, text);

        protected override void Dispose(bool disposing) {
            if (disposing) {
                _tip.Dispose();
                if (_chevronMenu != null) _chevronMenu.Dispose();
                // أوامر الأزرار وقوائمها يملكها هذا الشريط.
                foreach (var c in _allCmds) {
                    if (c.Command != null) c.Command.Dispose();
                    if (c.Menu != null) foreach (var m in c.Menu) m.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        // =====================================================================
        public sealed class Section {
            public string Key, Title;
            public Panel Body { get; internal set; }
            public readonly List<Group> Groups = new List<Group>();
            internal Rectangle TabRect;
            /// <summary>
            /// A section counts as visible when any of its groups is visible, and Build removes
            /// sections that are not.
            /// </summary>
            public bool Visible => Groups.Any(g => g.Visible);
            /// <summary>
            /// Depends on the last LayoutTabs run, which sets TabRect.
            /// </summary>
            public bool TabShown => !TabRect.IsEmpty;
        }

        public sealed class Group {
            public string Key, Title;
            internal GroupPanel Panel;
            public Control View => Panel;
            public readonly List<Cmd> Items = new List<Cmd>();
            /// <summary>
            /// A group needs at least one command that is both visible and enabled, so a group of
            /// only disabled commands is not built.
            /// </summary>
            public bool Visible => Items.Any(i => i.Visible && i.Enabled);
            /// <summary>مستوى الطيّ: 0 بكامل الأزرار، 1 مضغوطة، 2 زرّ يفتح محتواها.</summary>
            public int Level => Panel == null ? -1 : Panel.Level;
            /// <summary>قائمةٌ تحوي كل أوامر المجموعة، يفتحها زرّها إذا طُوي.</summary>
            public ToolStripItem[] FoldedMenu() =>
                Panel != null ? Panel.FoldMenu() : new ToolStripItem[0];
        }

        public sealed class Cmd {
            public string Key, Icon, Text;
            public ToolStripMenuItem Command;
            public ToolStripItem[] Menu;
            /// <summary>للقوائم المتبدّلة: تُولَّد عند كل فتح.</summary>
            internal Func<ToolStripItem[]> MenuFactory;
            internal RibbonButton Button;
            public Button View => Button;
            /// <summary>
            /// Separators and other non-menu items don't count. A command with only a MenuFactory
            /// is always visible and enabled, and a command with none of the three is neither.
            /// </summary>
            public bool Visible => Command != null ? Command.Available
                : Menu != null ? Menu.Any(m => m is ToolStripMenuItem && m.Available)
                : MenuFactory != null;
            public bool Enabled => Command != null ? Command.Enabled
                : Menu != null ? Menu.Any(m => m is ToolStripMenuItem && m.Available && m.Enabled)
                : MenuFactory != null;
            /// <summary>هل يُشغّل هذا الزرّ العنصر المفتاحيّ (عنصر قائمة فيه)؟</summary>
            public bool Runs(string key) => key != null && (Key == key ||
                (Menu != null && Menu.Any(m => Convert.ToString(m.Tag) == key ||
                    (m is ToolStripMenuItem mi && mi.DropDownItems.Cast<ToolStripItem>()
                        .Any(x => Convert.ToString(x.Tag) == key)))));

            /// <summary>تلميح أداة للزرّ: الاسم ومفتاح الاختصار. أمرٌ معطَّلٌ يُدلي
            /// بتلميحه إن وُجد بدل النقر عليه هباءً.</summary>
            public string Tip {
                get {
                    if (Command == null) return Text;
                    // A disabled command with its own tooltip text shows that text in place of the
                    // name and shortcut.
                    if (!Command.Enabled && !string.IsNullOrEmpty(Command.ToolTipText))
                        return Command.ToolTipText;
                    string sc = Command.ShortcutKeyDisplayString;
                    // The shortcut display string is added in parentheses after two spaces, giving
                    // for example "Save  (Ctrl+S)".
                    return Text + (string.IsNullOrEmpty(sc) ? "" : "  (" + sc + ")");
                }
            }
        }

        /// <summary>مجموعةٌ بأزرارها وعنوانها؛ وإذا طُويت يعوّضها زرٌّ واحدٌ
        /// يفتح ما بداخلها.</summary>
        internal sealed class GroupPanel : Panel {
            readonly SectionRibbon _r;
            readonly FlowLayoutPanel _flow = new FlowLayoutPanel {
                WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty, Padding = Padding.Empty, BackColor = BodyBack
            };
            readonly Label _cap = new Label {
                AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = CaptionText, BackColor = BodyBack, UseMnemonic = false
            };
            readonly List<RibbonButton> _buttons = new List<RibbonButton>();
            /// <summary>
            /// One submenu per menu command, reused each time the folded group's menu is rebuilt.
            /// </summary>
            readonly Dictionary<Cmd, ToolStripMenuItem> _foldSubs = new Dictionary<Cmd, ToolStripMenuItem>();
            bool _compact;
            int _level;
            /// <summary>
            /// Stands in for the whole group at level 2. It is hidden otherwise.
            /// </summary>
            readonly RibbonButton _fold;

            public int Level => _level;
            public int ButtonCount => _buttons.Count;

            public GroupPanel(SectionRibbon r, Group g) {
                _r = r;
                Name = "rbGroup_" + g.Key;
                BackColor = BodyBack;
                Margin = new Padding(0, 0, Ui.Px(2), 0);
                Padding = new Padding(Ui.Px(4), 0, Ui.Px(6), 0);
                _cap.Text = g.Title;
                _cap.Font = F(8.5f, false);
                Controls.Add(_flow);
                Controls.Add(_cap);
                // Buttons are made only for commands visible at build time. Setting c.Button is
                // how SetActive and the tab dots find them later.
                foreach (var c in g.Items) {
                    if (!c.Visible) continue;
                    var b = new RibbonButton(r, c);
                    c.Button = b;
                    _buttons.Add(b);
                    _flow.Controls.Add(b);
                }
                // Disabled buttons receive no mouse input, so the flow panel sees moves over them
                // and shows the disabled command's Tip.
                _flow.MouseMove += (s, e) => {
                    var hit = _flow.GetChildAtPoint(e.Location) as RibbonButton;
                    string tipText = hit != null && !hit.Enabled ? hit.Cmd.Tip : "";
                    if (_r._tip.GetToolTip(_flow) != tipText) _r._tip.SetToolTip(_flow, tipText);
                };
                Height = r.BodyHeight - Ui.Px(4);
                // زرّ المجموعة المطوية: أيقونة أوّل أمر فيها وعنوانها، وقائمةٌ
                // عند الفتح بما فيها.
                Cmd first = _buttons.Count > 0 ? _buttons[0].Cmd : null;
                // The fold button takes the first command's icon, or "star" when there are no
                // buttons, and the group title. Its menu comes from FoldMenu and is rebuilt on
                // each opening.
                _fold = new RibbonButton(r, new Cmd {
                    Key = "fold_" + g.Key, Icon = first == null ? "star" : first.Icon,
                    Text = g.Title, MenuFactory = FoldMenu
                });
                // The fold button is enabled when any button in the group is enabled, using the
                // states at build time.
                _fold.Enabled = _buttons.Any(b => b.Enabled);
                _fold.Visible = false;
                Controls.Add(_fold);
                // Gives the panel its initial full-size layout and width before Fit measures it.
                SetCompact(false);
            }

            public void SetLevel(int level) {
                // A group with no buttons would fold into an empty menu, so level 2 is reduced to
                // 1.
                if (level == 2 && _buttons.Count == 0) level = 1;
                _level = level;
                bool folded = level == 2;
                _flow.Visible = !folded;
                _fold.Visible = folded;
                if (folded) {
                    _fold.ApplyStyle(true);
                    // When folded, the panel is only as wide as the fold button plus padding, and
                    // the caption is hidden because the button already shows the title.
                    Width = _fold.Width + Padding.Horizontal;
                    _fold.Location = new Point(Padding.Left, Ui.Px(2));
                    _cap.Visible = false;
                    Invalidate();
                    return;
                }
                _cap.Visible = true;
                SetCompact(level == 1);
            }

            /// <summary>قائمة المجموعة كلها: كل أمر منفصل، والأزرار التي تفتح
            /// قوائم تُعرَض مجموعةً فرعيةً تحوي أوامرها.</summary>
            public ToolStripItem[] FoldMenu() {
                var items = new List<ToolStripItem>();
                foreach (var b in _buttons) {
                    var c = b.Cmd;
                    // A plain command contributes its own menu item, given an icon first if it had
                    // none.
                    if (c.Command != null) {
                        if (c.Command.Image == null)
                            c.Command.Image = Icons.Get(c.Icon, Ui.Px(16));
                        items.Add(c.Command);
                    } else {
                        ToolStripMenuItem sub;
                        if (!_foldSubs.TryGetValue(c, out sub)) {
                            sub = new ToolStripMenuItem(c.Text.Replace("&", "&&"),
                                Icons.Get(c.Icon, Ui.Px(16)));
                            _foldSubs[c] = sub;
                        }
                        // The submenu's enabled state is refreshed on every build because command
                        // states can change after the ribbon is built.
                        sub.Enabled = c.Enabled;
                        sub.DropDownItems.AddRange(c.Menu);
                        items.Add(sub);
                    }
                }
                return items.ToArray();
            }

            /// <summary>
            /// Only full-size groups with at least two buttons can be compacted, which is what ends
            /// Fit's compaction loop.
            /// </summary>
            public bool CanCompact => _level == 0 && _buttons.Count > 1;

            public void SetFoldActive(bool on) => _fold.Active = on;

            public void SetCompact(bool compact) {
                _compact = compact;
                _flow.SuspendLayout();
                // Large style when not compact, small side-by-side style when compact.
                foreach (var b in _buttons) b.ApplyStyle(!compact);
                // مضغوطاً: أعمدةٌ من ثلاثة أزرار من الأعلى إلى الأسفل.
                _flow.FlowDirection = compact ? FlowDirection.TopDown : FlowDirection.LeftToRight;
                _flow.WrapContents = compact;
                // AutoSize is turned off in compact mode so the fixed column size set below holds.
                _flow.AutoSize = !compact;
                if (compact) {
                    // التدفّق لا يوحّد عرض أعمدته، فقياسٌ مسبقٌ يوحّد عرض
                    // أزرار كل عمود.
                    const int per = 3;
                    // Rounds up to whole columns; for 7 buttons, cols is (7 + 2) / 3 = 3, holding
                    // 3, 3 and 1 buttons.
                    int cols = (_buttons.Count + per - 1) / per, w = 0;
                    for (int c = 0; c < cols; c++) {
                        int cw = 0;
                        for (int i = c * per; i < Math.Min(_buttons.Count, (c + 1) * per); i++)
                            cw = Math.Max(cw, _buttons[i].Width);
                        w += cw + Ui.Px(2);
                        // Every button in a column takes the widest width in that column, so each
                        // column lines up.
                        foreach (var b in _buttons.Skip(c * per).Take(per)) b.Width = cw;
                    }
                    _flow.Size = new Size(w, per * Ui.Px(24) + Ui.Px(1));
                }
                _flow.ResumeLayout(true);
                LayoutInside();
            }

            void LayoutInside() {
                // Uses the fixed size in compact mode and the flow's preferred size otherwise.
                var inner = _compact ? _flow.Size : _flow.GetPreferredSize(Size.Empty);
                int capH = Ui.Px(18);
                int textW = TextRenderer.MeasureText(_cap.Text, _cap.Font, Size.Empty,
                    TextFormatFlags.NoPrefix).Width + Ui.Px(8);
                // The panel is as wide as its buttons or its caption plus Ui.Px(8), whichever is
                // wider, plus padding, so a long title is never cut.
                Width = Math.Max(inner.Width, textW) + Padding.Horizontal;
                // Centres the buttons horizontally within the padded width, which matters when the
                // caption is the wider part.
                _flow.Location = new Point(Padding.Left + (Width - Padding.Horizontal - inner.Width) / 2, Ui.Px(2));
                if (_compact) _flow.Size = inner;
                // The caption spans the full width along the bottom of the panel.
                _cap.SetBounds(0, Height - capH - Ui.Px(2), Width, capH);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                // خطّ فاصل خفيف على الجانب الخارجي من المجموعة.
                int x = RightToLeft == RightToLeft.Yes ? 0 : Width - 1;
                using (var p = new Pen(Line))
                    e.Graphics.DrawLine(p, x, Ui.Px(6), x, Height - Ui.Px(6));
            }

            protected override void Dispose(bool disposing) {
                if (disposing)
                    foreach (var sub in _foldSubs.Values) { sub.DropDownItems.Clear(); sub.Dispose(); }
                base.Dispose(disposing);
            }
        }

        /// <summary>زرّ رأسيٌّ: أيقونة علامية أعلى نصّه (أو أفقياً مضغوطاً).</summary>
        internal sealed class RibbonButton : Button {
            readonly SectionRibbon _r;
            public readonly Cmd Cmd;
            ContextMenuStrip _menu;
            bool _active;
            /// <summary>الأداة الجاري العمل عليها (نقطة العنصر المختار).</summary>
            public bool Active {
                get => _active;
                // Setting the same value does nothing. The hover colour follows the state so that
                // hovering does not hide an active button.
                set { if (_active == value) return; _active = value;
                    BackColor = value ? ActiveBack : BodyBack;
                    FlatAppearance.MouseOverBackColor = value ? ActiveBack : Hover;
                    Invalidate(); }
            }
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                if (!_active) return;
                // The border is at least 2 pixels wide, and a gold bar runs along the bottom edge.
                using (var p = new Pen(ActiveLine, Math.Max(2, Ui.Px(2))))
                    e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                using (var b = new SolidBrush(Ui.BrandGold))
                    e.Graphics.FillRectangle(b, Ui.Px(6), Height - Ui.Px(3), Width - Ui.Px(12), Ui.Px(3));
            }

            public RibbonButton(SectionRibbon r, Cmd c) {
                _r = r;
                Cmd = c;
                Name = "rb_" + c.Key;
                FlatStyle = FlatStyle.Flat;
                FlatAppearance.BorderSize = 0;
                FlatAppearance.MouseOverBackColor = Hover;
                FlatAppearance.MouseDownBackColor = Color.FromArgb(200, 222, 246);
                BackColor = BodyBack;
                ForeColor = Color.FromArgb(30, 40, 52);
                UseMnemonic = false;
                TabStop = false;
                Margin = new Padding(Ui.Px(1), 0, Ui.Px(1), 0);
                // Enabled is copied from the command once here. The tooltip uses the ribbon's
                // shared ToolTip.
                Enabled = c.Enabled;
                r.SetTip(this, c.Tip);
                Click += (s, e) => Run();
            }

            /// <summary>كبيراً: أيقونةٌ أعلى النصّ بعرض نصّه مع سقفٍ معقول، فالنصّ
            /// كاملاً لا مقتطعاً. مضغوطاً: صفٌّ واحد أيقونةٌ ونصٌّ جنباً لجنب.</summary>
            public void ApplyStyle(bool large) {
                Font = F(large ? 8.75f : 8.5f, false);
                // Buttons that open a menu get a trailing " ▾".
                string t = Cmd.Text + ((Cmd.Menu != null || Cmd.MenuFactory != null) ? " ▾" : "");
                Text = t;
                int tw = TextRenderer.MeasureText(t, Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
                if (large) {
                    Image = Icons.Get(Cmd.Icon, Ui.Px(32));
                    TextImageRelation = TextImageRelation.ImageAboveText;
                    ImageAlign = ContentAlignment.TopCenter;
                    TextAlign = ContentAlignment.TopCenter;
                    Padding = new Padding(Ui.Px(2), Ui.Px(3), Ui.Px(2), 0);
                    // The width is at least Ui.Px(60) and leaves Ui.Px(20) beside the text on one
                    // line.
                    int w = Math.Max(Ui.Px(60), tw + Ui.Px(20));
                    // أسماءٌ طويلة: يُلفّ نصّها حتى سقفٍ معقول، فلا يُقتطع الاسم،
                    // وإلّا تُرك للتقليم آخر الصف.
                    if (w > Ui.Px(96)) {
                        // Measures the height of one line of text for the two-line check below.
                        int lineH = TextRenderer.MeasureText("أg", Font, Size.Empty,
                            TextFormatFlags.NoPrefix).Height;
                        int longest = t.Split(' ').Max(x => TextRenderer.MeasureText(x, Font,
                            Size.Empty, TextFormatFlags.NoPrefix).Width);
                        // Starts wrapping at about half the text width, or at the longest word if
                        // that is wider, then grows by Ui.Px(4) steps until the text fits in two
                        // lines or the width reaches Ui.Px(150). Anything left over is trimmed by
                        // AutoEllipsis.
                        w = Math.Max(Ui.Px(60), Math.Max(tw / 2, longest) + Ui.Px(26));
                        while (w < Ui.Px(150) && TextRenderer.MeasureText(t, Font,
                            new Size(w - Ui.Px(24), 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height > 2 * lineH) w += Ui.Px(4);
                    }
                    // Large buttons take the body height minus Ui.Px(26), which leaves room for
                    // the group caption.
                    Size = new Size(w, _r.BodyHeight - Ui.Px(26));
                    AutoEllipsis = true;
                } else {
                    Image = Icons.Get(Cmd.Icon, Ui.Px(16));
                    TextImageRelation = TextImageRelation.ImageBeforeText;
                    ImageAlign = ContentAlignment.MiddleLeft;
                    TextAlign = ContentAlignment.MiddleLeft;
                    Padding = new Padding(Ui.Px(2), 0, Ui.Px(2), 0);
                    // A compact button is a single row Ui.Px(24) high, three of which make the
                    // column height used in SetCompact.
                    Size = new Size(tw + Ui.Px(30), Ui.Px(24));
                    AutoEllipsis = false;
                }
            }

            public void Run() {
                // Commands run through their menu item's click so they behave the same as in the
                // menus.
                if (Cmd.Command != null) { Cmd.Command.PerformClick(); return; }
                // A factory builds a new set of items on each press, while a static Menu is
                // reused.
                var menu = Cmd.MenuFactory != null ? Cmd.MenuFactory() : Cmd.Menu;
                if (menu == null) return;
                if (_menu == null)
                    _menu = new ContextMenuStrip { Font = Ui.BaseFont, RightToLeft = RightToLeft, ShowImageMargin = true };
                // The menu's items are replaced on every press.
                _menu.Items.Clear();
                _menu.Items.AddRange(menu);
                // Opens under the button, anchored at its right edge and growing leftward in
                // right-to-left layout, and at its left edge growing rightward otherwise.
                _menu.Show(this, new Point(RightToLeft == RightToLeft.Yes ? Width : 0, Height),
                    RightToLeft == RightToLeft.Yes ? ToolStripDropDownDirection.BelowLeft : ToolStripDropDownDirection.BelowRight);
            }

            protected override void Dispose(bool disposing) {
                // Items are cleared before disposal so the command's menu items, which the ribbon
                // owns, are not disposed here.
                if (disposing && _menu != null) { _menu.Items.Clear(); _menu.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
