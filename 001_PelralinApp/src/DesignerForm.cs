/*
 * Edits one print template in a Windows Forms window: the draft, or else the latest published
 * version, is loaded into a TplEditor and drawn on a DesignSurface between a property panel and a
 * palette. Edits run through Cmd, which turns exceptions into a status message. The editor's
 * Changed event drives OnModelChanged, which redraws the surface and refreshes the inspector,
 * format bar and state line. _baseHash and _basePublished record the stored draft and published
 * version the session started from, and are passed to every TemplateStore save, restore and
 * discard. On close, unsaved work is saved as a draft, or else as a separate kept copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class DesignerForm : Form
    {
        /// <summary>
        /// Shortcut to the current session; its Db, User and permission checks are used throughout.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        /// <summary>
        /// The measurer handed to TemplateStore saves and to the linter so that text sizes are
        /// measured the same way as at print time.
        /// </summary>
        private GdiMeasurer M { get { return DocPrint.Measurer; } }

        /// <summary>
        /// When Ui.TestMode is set, Save takes the publish scope from this field instead of opening
        /// AssignDialog.
        /// </summary>
        public static string TestScope;
        /// <summary>
        /// When Ui.TestMode is set, SaveAs uses this name instead of prompting; null or blank
        /// cancels the copy.
        /// </summary>
        public static string TestName;
        /// <summary>
        /// When Ui.TestMode is set, AddPicture calls this for the picture bytes instead of opening
        /// a file dialog; if it is null, nothing is added.
        /// </summary>
        public static Func<byte[]> TestImageBytes;

        private int _id;
        private TplInfo _info;
        private TplEditor _ed;
        /// <summary>
        /// Hash of the stored draft this session is based on, or null when there is no draft. A
        /// save that only keeps a draft replaces it, a publish clears it, and DiscardDraft needs
        /// it.
        /// </summary>
        private string _baseHash;
        /// <summary>
        /// Id of the latest published version when the model was loaded. LoadModel stores 0, not
        /// null, when nothing is published yet, and UpdateState and the More menu treat null and 0
        /// the same way.
        /// </summary>
        private int? _basePublished;
        private readonly Core.Domain.Document _realDoc;
        /// <summary>
        /// Print data for the real document. SampleData builds it on first use and reuses it
        /// afterwards.
        /// </summary>
        private PrintData _realData;
        /// <summary>
        /// Becomes true after a save publishes, so later saves in this session pass a null scope
        /// and do not ask again.
        /// </summary>
        private bool _askedScope;
        /// <summary>
        /// The scope chosen in AssignDialog, kept along with _hasPendingScope so that a failed save
        /// does not ask again.
        /// </summary>
        private string _pendingScope;
        private bool _hasPendingScope;

        private readonly DesignSurface _surface = new DesignSurface();
        private readonly Panel _canvas = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.FromArgb(200, 205, 212),
            Name = "canvas"
        };
        private readonly Panel _props = new Panel
        {
            Dock = DockStyle.Left,
            AutoScroll = true,
            Name = "props",
            BackColor = SystemColors.Control
        };
        private readonly Panel _palettePanel = new Panel { Dock = DockStyle.Right, Name = "palette" };
        private readonly ListBox _palette = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            Name = "paletteList"
        };
        private readonly ListBox _results = new ListBox
        {
            Dock = DockStyle.Fill,
            IntegralHeight = false,
            Name = "results",
            HorizontalScrollbar = true
        };
        private DesignRuler _rulerTop;
        private DesignRuler _rulerSide;
        private ToolStripMenuItem _miGrid;
        private ToolStripMenuItem _miSnap;
        private ToolStripMenuItem _miDiscard;
        private readonly ComboBox _zoom = Ui.Combo(90);
        private readonly ComboBox _sample = Ui.Combo(170);
        private readonly CheckBox _adv = new CheckBox { AutoSize = true, Name = "advanced" };
        private readonly TextBox _status = new TextBox
        {
            Dock = DockStyle.Bottom,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Info,
            Name = "status",
            TabStop = false,
            Multiline = true
        };
        private Button _save;
        private Button _undo;
        private Button _redo;
        private Button _more;
        private ContextMenuStrip _moreMenu;
        private ContextMenuStrip _menu;
        private readonly List<LintIssue> _issues = new List<LintIssue>();
        private readonly Label _state = new Label
        {
            AutoSize = true,
            Name = "state",
            ForeColor = Color.FromArgb(40, 60, 90),
            Margin = new Padding(8, 9, 3, 3)
        };
        /// <summary>
        /// Set while LoadProps fills the inspector, so the ValueChanged and ItemCheck handlers do
        /// not write the values back into the model.
        /// </summary>
        private bool _loadingProps;
        /// <summary>
        /// Id of the element the inspector currently shows. ApplyProps writes to this element, and
        /// LoadProps compares against it to keep the row selection and scroll position.
        /// </summary>
        private string _loadedId;
        /// <summary>
        /// True when the status line holds an error. OnModelChanged clears the status only in that
        /// case, so informational messages stay visible after an edit.
        /// </summary>
        private bool _statusError;

        private readonly Label _xLabel = Ui.Lbl("des.x");
        private readonly FlowLayoutPanel _fmt = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Name = "formatBar",
            BackColor = Color.FromArgb(236, 240, 245),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(4, 2, 4, 2)
        };
        private readonly ComboBox _fFont = Ui.Combo(140);
        private readonly ComboBox _fSize = new ComboBox
        {
            Width = 60,
            Name = "fmtSize",
            DropDownStyle = ComboBoxStyle.DropDown
        };
        private CheckBox _fBold;
        /// <summary>
        /// Set while LoadFormat fills the format bar, so the font and size handlers do not call
        /// Format for values that are only being displayed.
        /// </summary>
        private bool _loadingFmt;
        /// <summary>
        /// Whether the template had a LinesTable at the last refresh. OnModelChanged rebuilds the
        /// palette only when this changes, because the palette offers LinesTable only while none
        /// exists.
        /// </summary>
        private bool _hadTable;

        private readonly Label _what = new Label
        {
            AutoSize = true,
            Font = Ui.BoldFont,
            Name = "what",
            MaximumSize = new Size(10, 0)
        };
        /// <summary>
        /// Position and size boxes in displayed units, one decimal each; Mm and Units convert to
        /// and from the model's integer values.
        /// </summary>
        private readonly NumericUpDown _x = MmBox();
        private readonly NumericUpDown _y = MmBox();
        private readonly NumericUpDown _w = MmBox();
        private readonly NumericUpDown _h = MmBox();
        private readonly TextBox _capAr = Ui.Txt(160);
        private readonly TextBox _capEn = Ui.Txt(160);
        private readonly TextBox _text = new TextBox { Multiline = true, Height = 60, Width = 160, ScrollBars = ScrollBars.Vertical };
        private readonly ComboBox _cond = Ui.Combo(150);
        private readonly CheckedListBox _rows = new CheckedListBox
        {
            Height = 160,
            Width = 160,
            CheckOnClick = true,
            IntegralHeight = false,
            Name = "rows"
        };
        /// <summary>
        /// Bindings in the same order as the _rows items, so a check box index maps back to the row
        /// or column it toggles.
        /// </summary>
        private readonly List<string> _rowKeys = new List<string>();

        /// <summary>
        /// Shared setup for the four geometry boxes: range 0 to 3000, one decimal place, step 0.1.
        /// This matches the range that Mm clamps to.
        /// </summary>
        private static NumericUpDown MmBox()
        {
            return new NumericUpDown
            {
                Minimum = 0,
                Maximum = 3000,
                DecimalPlaces = 1,
                Increment = 0.1M,
                Width = 90
            };
        }

        public TplEditor Editor { get { return _ed; } }
        public DesignSurface Surface { get { return _surface; } }
        public string StatusText { get { return _status.Text; } }
        public ListBox Results { get { return _results; } }
        public int TemplateId { get { return _id; } }
        /// <summary>
        /// True only when a real document was given and the "real" entry is selected in the sample
        /// combo.
        /// </summary>
        public bool RealDocument { get { return _realDoc != null && Ui.StrVal(_sample) == "real"; } }

        private readonly ToolTip _tip = new ToolTip();

        public DesignerForm(int templateId) : this(templateId, null) { }

        public DesignerForm(int templateId, Document realDoc)
        {
            // Checks the design permission before anything is loaded or built.
            S.Demand("print.design");
            _realDoc = realDoc;
            // LoadModel must run before Build, because Build reads _info for the family and the
            // title and wires handlers that use _ed.
            LoadModel(templateId);
            Ui.Prepare(this, "frm.designer");
            Text = L.T("frm.designer") + " — " + _info.Name;
            Build();

            // Surface messages are shown as errors. A selection change refreshes the inspector,
            // the format bar and the rulers.
            _surface.Status += s => Say(s, true);
            _surface.SelectionChanged += () => { LoadProps(); LoadFormat(); RulersRepaint(); };
            _surface.ViewChanged += RulersRepaint;
            _surface.MenuWanted += ShowMenu;
            _surface.EditWanted += EditOnPage;
            Rebind();
            // A real document takes precedence in the opening message; otherwise the message notes
            // that an existing draft was loaded.
            if (_realDoc != null) Say(L.T("des.realDoc", DocumentService.NoText(_realDoc.DocNo)), false);
            else if (_baseHash != null) Say(L.T("des.statusSaved"), false);
        }

        // ---------------- data ----------------

        private void LoadModel(int templateId)
        {
            // Reads the template header and then chooses the model: the draft if there is one,
            // else the latest published version. A missing or archived template, or one with
            // neither, raises BusinessException, which stops the constructor.
            TplInfo info = TemplateStore.Get(S.Db, templateId);
            if (info == null || info.IsArchived) throw new BusinessException(L.T("err.tplNotFound"));
            var latest = TemplateStore.LatestPublished(S.Db, templateId);
            var draft = TemplateStore.DraftOf(S.Db, templateId);
            Tpl model = draft != null ? draft.Template : latest != null ? latest.Template : null;
            if (model == null) throw new BusinessException(L.T("err.tplNotFound"));
            _id = templateId;
            _info = info;
            _basePublished = latest == null ? 0 : (int?)latest.Id;
            _baseHash = draft == null ? null : draft.Hash;
            // When the model is reloaded after SaveAs, Restore or DiscardKept, the handler is
            // detached from the old editor so the discarded instance no longer reports changes.
            if (_ed != null) _ed.Changed -= OnModelChanged;
            // The editor starts in simple mode unless Advanced is ticked; the last argument comes
            // from PrintRules.Phase2On for this database.
            _ed = new TplEditor(model, _adv == null || !_adv.Checked, PrintRules.Phase2On(S.Db));
            _ed.Changed += OnModelChanged;
        }

        /// <summary>
        /// Points every view at the current editor after LoadModel: title and header (the name
        /// changes after SaveAs), the surface with fresh sample data and logo, the palette, the
        /// state line, the inspector and the format bar.
        /// </summary>
        private void Rebind()
        {
            Text = L.T("frm.designer") + " — " + _info.Name;
            var head = Controls.Find("header", false).FirstOrDefault();
            if (head != null) head.Text = L.T("frm.designer") + " — " + _info.Name;
            _surface.Bind(_ed, SampleData(), Logo());
            _hadTable = _ed.T.Elements.Any(e => e.BlockKind == "LinesTable");
            FillPalette();
            UpdateState();
            LoadProps();
            LoadFormat();
        }

        /// <summary>
        /// Writes the status line. A message counts as an error only when error is set and the text
        /// is non-empty, so clearing with an empty string also resets the error flag.
        /// </summary>
        private void Say(string text, bool error)
        {
            _status.Text = text ?? "";
            _statusError = error && !string.IsNullOrEmpty(text);
            _status.ForeColor = _statusError ? Color.FromArgb(150, 0, 0) : SystemColors.ControlText;
        }

        // ---------------- UI ----------------

        private void Build()
        {
            var bar = Ui.Bar(DockStyle.Top);
            bar.Name = "toolbar";
            _save = Ui.Btn("des.save", (s, e) => Save());
            _save.Name = "save";
            _save.Font = Ui.BoldFont;
            var saveAs = Ui.Btn("des.saveAs", (s, e) => SaveAs());
            saveAs.Name = "saveAs";
            var history = Ui.Btn("des.history", (s, e) => History());
            history.Name = "history";
            var pre = Ui.Btn("des.preview", (s, e) => Preview());
            pre.Name = "preview";
            // Undo and redo go through Cmd, so an editor failure appears in the status line
            // instead of escaping the click handler.
            _undo = Ui.Btn("des.undo", (s, e) => Cmd(_ed.Undo));
            _undo.Name = "undo";
            _redo = Ui.Btn("des.redo", (s, e) => Cmd(_ed.Redo));
            _redo.Name = "redo";
            _adv.Text = L.T("des.advanced");
            // Turning Advanced on switches the editor out of simple mode and rebuilds the palette,
            // which then adds images, barcodes and data fields.
            _adv.CheckedChanged += (s, e) => { _ed.Simple = !_adv.Checked; FillPalette(); };
            _tip.SetToolTip(_adv, L.T("des.advancedTip"));
            Ui.Fill(_zoom, new[] { 50, 75, 100, 125, 150, 200 }.Select(z => new Ui.Opt(z, z + "%")), false);
            _zoom.Name = "zoom";
            Ui.Select(_zoom, 100);
            // Selecting a zoom level sets the surface scale as a fraction (125 becomes 1.25) and
            // rebuilds the layout at that scale.
            _zoom.SelectedIndexChanged += (s, e) =>
            {
                int? z = Ui.IntVal(_zoom);
                if (z.HasValue) { _surface.Zoom = z.Value / 100f; _surface.Rebuild(); }
            };
            // The sample list depends on the family: fiscal families offer standard, simplified,
            // note and long samples; others offer short and long. A real document, when given, is
            // listed first, so index 0 selects it.
            bool fiscal = TplFamily.Fiscal(_info.Family);
            var samples = new List<Ui.Opt>();
            if (_realDoc != null)
                samples.Add(new Ui.Opt("real", L.T("des.realDocSample") + " " +
                    DocumentService.NoText(_realDoc.DocNo)));
            samples.AddRange(fiscal
                ? new[] { new Ui.Opt("std", L.T("gal.sampleStandard")), new Ui.Opt("simp", L.T("gal.sampleSimplified")),
                    new Ui.Opt("note", L.T("gal.sampleNote")), new Ui.Opt("long", L.T("gal.sampleLong")) }
                : new[] { new Ui.Opt("short", L.T("gal.sampleShort")), new Ui.Opt("long", L.T("gal.sampleLong")) });
            Ui.Fill(_sample, samples, false);
            _sample.SelectedIndex = 0;
            _sample.Name = "sample";
            // Switching the sample rebuilds the print data and gives it to the surface.
            _sample.SelectedIndexChanged += (s, e) => _surface.SetData(SampleData());
            _moreMenu = new ContextMenuStrip { RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No };
            _moreMenu.Items.Add(new ToolStripMenuItem(L.T("des.settings"), null, (s, e) => TemplateSettings()) { Name = "settings" });
            _miDiscard = new ToolStripMenuItem(L.T("des.discardKept"), null, (s, e) => DiscardKept()) { Name = "discard" };
            _moreMenu.Items.Add(_miDiscard);
            _moreMenu.Items.Add(new ToolStripSeparator());
            _miGrid = new ToolStripMenuItem(L.T("des.grid")) { Checked = true, CheckOnClick = true, Name = "grid" };
            _miGrid.CheckedChanged += (s, e) => { _surface.ShowGrid = _miGrid.Checked; _surface.Invalidate(); };
            _miSnap = new ToolStripMenuItem(L.T("des.snap")) { Checked = true, CheckOnClick = true, Name = "snap" };
            _miSnap.CheckedChanged += (s, e) => _surface.SnapOn = _miSnap.Checked;
            _moreMenu.Items.Add(_miGrid);
            _moreMenu.Items.Add(_miSnap);
            _more = Ui.Btn("des.more");
            _more.Name = "more";
            // The discard entry is shown only when there are unsaved edits or a stored draft, and
            // a published version exists to fall back to.
            _more.Click += (s, e) =>
            {
                _miDiscard.Visible = (_ed.Dirty || _baseHash != null) && (_basePublished ?? 0) > 0;
                _moreMenu.Show(_more, new Point(0, _more.Height));
            };
            foreach (var c in new Control[] { _save, saveAs, history, pre, _undo, _redo })
                bar.Controls.Add(c);
            _adv.Margin = new Padding(6, 9, 6, 3);
            bar.Controls.Add(_adv);
            bar.Controls.Add(Ui.Lbl("des.zoom"));
            bar.Controls.Add(_zoom);
            bar.Controls.Add(Ui.Lbl("des.sample"));
            bar.Controls.Add(_sample);
            bar.Controls.Add(_more);
            bar.Controls.Add(Ui.Btn("btn.close", (s, e) => Close()));
            bar.Controls.Add(_state);
            BuildFormatBar();

            _canvas.Controls.Add(_surface);
            _surface.Location = new Point(Ui.Px(16), Ui.Px(16));
            // Centres the page when it fits with Px(32) to spare. For example, a 1000-wide canvas
            // and an 800-wide surface give a left edge of 100. Otherwise the page sits Px(16) in
            // from the scrolled origin, and AutoScrollPosition.X is negative once scrolled.
            EventHandler place = (s, e) =>
            {
                int clientW = _canvas.ClientSize.Width;
                int surfW = _surface.Width;
                int want = surfW + Ui.Px(32) <= clientW
                    ? (clientW - surfW) / 2
                    : Ui.Px(16) + _canvas.AutoScrollPosition.X;
                if (_surface.Left != want) _surface.Left = want;
                RulersRepaint();
            };
            _canvas.Resize += place;
            _surface.SizeChanged += place;
            _canvas.Scroll += (s, e) => RulersRepaint();
            _canvas.MouseWheel += (s, e) => RulersRepaint();
            _surface.LocationChanged += (s, e) => RulersRepaint();
            // The rulers are bound to the surface and redrawn on scroll, wheel, move and resize,
            // so their marks follow the page.
            _rulerTop = new DesignRuler(_surface, true) { Dock = DockStyle.Top };
            _rulerSide = new DesignRuler(_surface, false) { Dock = DockStyle.Left };
            // The host holds the canvas and both rulers. Docked controls are laid out from the
            // last added inward, so the top ruler spans the full width and the side ruler sits
            // below it.
            var host = new Panel { Dock = DockStyle.Fill, Name = "canvasHost" };
            var corner = new Panel
            {
                Dock = DockStyle.Top,
                Height = _rulerTop.Height,
                BackColor = _rulerTop.BackColor
            };
            host.Controls.Add(_canvas);
            host.Controls.Add(_rulerSide);
            host.Controls.Add(_rulerTop);
            BuildProps();

            var palTitle = new Label
            {
                Text = L.T("des.palette"),
                Dock = DockStyle.Top,
                Font = Ui.BoldFont,
                Height = Ui.Px(26),
                TextAlign = ContentAlignment.MiddleCenter
            };
            var paletteHint = new TextBox
            {
                Text = L.T("des.paletteHint") + Environment.NewLine + L.T("des.legend"),
                Dock = DockStyle.Bottom,
                ForeColor = Color.FromArgb(70, 70, 70),
                Height = Ui.Px(120),
                Name = "paletteHint",
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Control,
                ScrollBars = ScrollBars.Vertical,
                TabStop = false
            };
            var add = Ui.Btn("des.add", (s, e) => AddSelectedPalette());
            add.Dock = DockStyle.Bottom;
            add.Name = "add";
            _palettePanel.Controls.Add(_palette);
            _palettePanel.Controls.Add(palTitle);
            _palettePanel.Controls.Add(add);
            _palettePanel.Controls.Add(paletteHint);
            _palette.DoubleClick += (s, e) => AddSelectedPalette();
            // Return adds the highlighted palette entry, the same as a double-click or the Add
            // button.
            _palette.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { AddSelectedPalette(); e.Handled = true; }
            };
            // Drag-to-place: the item carries its key.
            Point downAt = Point.Empty;
            int downIdx = -1;
            // Only a left press over an item arms a drag; any other button clears the index.
            _palette.MouseDown += (s, e) =>
            {
                downIdx = e.Button == MouseButtons.Left ? _palette.IndexFromPoint(e.Location) : -1;
                downAt = e.Location;
            };
            // The drag starts once the pointer has moved at least the system drag distance. The
            // index is reset first, so one press starts at most one drag, and the payload is the
            // entry's key string, the same key that AddFromPalette reads.
            _palette.MouseMove += (s, e) =>
            {
                if (downIdx < 0 || e.Button != MouseButtons.Left) return;
                Size drag = SystemInformation.DragSize;
                if (Math.Abs(e.X - downAt.X) < drag.Width &&
                    Math.Abs(e.Y - downAt.Y) < drag.Height) return;
                var o = _palette.Items[downIdx] as Ui.Opt;
                downIdx = -1;
                if (o != null) _palette.DoDragDrop(Convert.ToString(o.Value), DragDropEffects.Copy);
            };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = Ui.Px(84), Name = "bottom" };
            var resTitle = new Label { Text = L.T("des.results"), Dock = DockStyle.Top, Font = Ui.BoldFont, Height = Ui.Px(22) };
            bottom.Controls.Add(_results);
            bottom.Controls.Add(resTitle);
            // Selecting a result selects its element, but only when the issue names one and that
            // element still exists in the model.
            _results.SelectedIndexChanged += (s, e) =>
            {
                int i = _results.SelectedIndex;
                if (i >= 0 && i < _issues.Count && _issues[i].ElementId.Length > 0 &&
                    _ed.T.Elements.Any(x => x.Id == _issues[i].ElementId))
                    _surface.Select(_issues[i].ElementId);
            };
            _status.Height = Ui.Px(34);

            var header = Ui.Header(L.T("frm.designer") + " — " + _info.Name);
            header.Name = "header";
            // Docked controls are added in this order so the header, toolbar, format bar, status
            // and bottom panel claim their edges before the side panels, and the canvas host fills
            // what remains.
            Controls.Add(host);
            Controls.Add(_props);
            Controls.Add(_palettePanel);
            Controls.Add(bottom);
            Controls.Add(_status);
            Controls.Add(_fmt);
            Controls.Add(bar);
            Controls.Add(header);
            // Side panels take a share of the window, within fixed bounds.
            Action fit = () =>
            {
                int w = ClientSize.Width;
                if (w <= 0) return;
                _props.Width = Math.Max(Ui.Px(170), Math.Min(Ui.Px(250), w * 24 / 100));
                _palettePanel.Width = Math.Max(Ui.Px(120), Math.Min(Ui.Px(190), w * 16 / 100));
            };
            Load += (s, e) =>
            {
                // On Load, the format bar's minimum height fits the taller of the font combo and
                // the bold toggle, plus padding and Px(8), so it does not collapse to nothing.
                _fmt.MinimumSize = new Size(0, Math.Max(_fFont.Height, _fBold.Height) +
                    _fmt.Padding.Vertical + Ui.Px(8));
                fit();
                FitZoom();
            };
            Resize += (s, e) => fit();
            fit();

            KeyPreview = true;
            KeyDown += (s, e) =>
            {
                // Form shortcuts are ignored while the inline editor is open, so Return and Escape
                // reach that text box.
                if (_inline != null) return;
                if (e.KeyCode == Keys.F9 || (e.KeyCode == Keys.S && e.Control))
                { e.Handled = e.SuppressKeyPress = true; Save(); return; }
                // Ctrl+B toggles bold only while the surface holds the focus.
                if (e.KeyCode == Keys.B && e.Control && _surface.ContainsFocus)
                { e.Handled = e.SuppressKeyPress = true; Format("bold"); return; }
                if (e.KeyCode == Keys.F5)
                { e.Handled = true; Preview(); return; }
                // F6 moves forward through the panes and Shift+F6 moves back; see NextPane.
                if (e.KeyCode == Keys.F6)
                { e.Handled = true; NextPane(e.Shift ? -1 : 1); }
            };
            FormClosed += (s, e) =>
            {
                _tip.Dispose();
                _moreMenu.Dispose();
                if (_menu != null) _menu.Dispose();
            };
            FormClosing += (s, e) =>
            {
                // Open inline text is committed and any half-done gesture cancelled before the
                // dirty check, so both count as saved work.
                CommitInline(true);
                if (_ed.InGesture) _ed.CancelGesture();
                if (!_ed.Dirty) return;
                try
                {
                    // Unsaved edits become a draft on close. The returned hash replaces _baseHash,
                    // and MarkSaved clears the dirty flag.
                    _baseHash = TemplateStore.SaveDraft(S, _id, _ed.T, _baseHash, _basePublished);
                    _ed.MarkSaved();
                }
                catch (BusinessException)
                {
                    // Never silently drop work: keep a copy instead of discarding it.
                    try
                    {
                        // If the draft save raises BusinessException, the model is cloned under a
                        // name built from the kept-copy text and cut to 80 characters, then stored
                        // as a new draft together with its lint result.
                        var clone = TemplateJson.Clone(_ed.T);
                        clone.Name = L.T("des.keptCopyName", _info.Name);
                        if (clone.Name.Length > 80) clone.Name = clone.Name.Substring(0, 80);
                        TemplateStore.CreateDraft(S, clone,
                            TemplateLinter.Lint(clone, M, Editions.Current.Id, PrintRules.Phase2On(S.Db)),
                            "kept on close");
                        _ed.MarkSaved();
                        if (!Ui.TestMode) Ui.Info(L.T("des.keptCopy", clone.Name));
                    }
                    catch (Exception ex)
                    {
                        Ui.LogError(ex);
                        // If the kept copy also fails, the error is logged and the user may agree
                        // to lose the changes. Declining cancels the close. In test mode the close
                        // goes ahead.
                        if (!Ui.TestMode && !Ui.Confirm(ex.Message + Environment.NewLine + L.T("msg.discardChanges"))) e.Cancel = true;
                    }
                }
                catch (Exception ex)
                {
                    Ui.LogError(ex);
                    if (!Ui.TestMode && !Ui.Confirm(ex.Message + Environment.NewLine + L.T("msg.discardChanges"))) e.Cancel = true;
                }
            };
        }

        private void BuildFormatBar()
        {
            // Fills the format bar: font list, preset sizes (the combo also accepts typed values),
            // a bold toggle, and buttons for colour, fill, alignment and border.
            Ui.Fill(_fFont, TemplateLinter.Fonts.Select(x => new Ui.Opt(x, x)));
            _fFont.Name = "fmtFont";
            foreach (string a in new[] { "7", "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "36" }) _fSize.Items.Add(a);
            _fSize.RightToLeft = RightToLeft.No;
            _fBold = new CheckBox
            {
                Appearance = Appearance.Button,
                Text = "B",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Width = Ui.Px(30),
                Height = Ui.Px(26),
                TextAlign = ContentAlignment.MiddleCenter,
                Name = "fmtBold"
            };
            Func<string, string, EventHandler, Button> btn = (name, text, click) =>
            {
                var b = new Button
                {
                    Text = text,
                    Name = name,
                    AutoSize = true,
                    MinimumSize = new Size(Ui.Px(30), Ui.Px(26)),
                    FlatStyle = FlatStyle.System
                };
                b.Click += click;
                return b;
            };
            Button colour = btn("fmtColor", "A ▾", (s, e) => PickColour(false));
            Button fill = btn("fmtFill", "▨ ▾", (s, e) => PickColour(true));
            // The arrows are mapped to logical ends. In Arabic layout the right-hand button means
            // Start and the left-hand one means End, so each button acts on the edge it points to
            // on screen.
            Button right = btn("fmtRight", "⇥", (s, e) => Format(L.Arabic ? "Start" : "End"));
            Button center = btn("fmtCenter", "↔", (s, e) => Format("Center"));
            Button left = btn("fmtLeft", "⇤", (s, e) => Format(L.Arabic ? "End" : "Start"));
            Button border = btn("fmtBorder", "▢", (s, e) => Format("border"));
            colour.AccessibleName = L.T("des.fmtColor");
            fill.AccessibleName = L.T("des.fmtFill");
            right.AccessibleName = L.T("des.fmtRight");
            center.AccessibleName = L.T("des.fmtCenter");
            left.AccessibleName = L.T("des.fmtLeft");
            border.AccessibleName = L.T("des.fmtBorder");
            _fBold.AccessibleName = L.T("des.fmtBold");
            // The bold toggle's own Font object is disposed when the form closes.
            FormClosed += (s, e) => _fBold.Font.Dispose();
            _tip.SetToolTip(_fFont, L.T("des.fmtFont"));
            _tip.SetToolTip(_fSize, L.T("des.fmtSize"));
            _tip.SetToolTip(_fBold, L.T("des.fmtBold"));
            _tip.SetToolTip(colour, L.T("des.fmtColor"));
            _tip.SetToolTip(fill, L.T("des.fmtFill"));
            _tip.SetToolTip(right, L.T("des.fmtRight"));
            _tip.SetToolTip(center, L.T("des.fmtCenter"));
            _tip.SetToolTip(left, L.T("des.fmtLeft"));
            _tip.SetToolTip(border, L.T("des.fmtBorder"));
            _fFont.AccessibleName = L.T("des.fmtFont");
            _fSize.AccessibleName = L.T("des.fmtSize");
            _fFont.SelectedIndexChanged += (s, e) => { if (!_loadingFmt) Format("font"); };
            _fSize.SelectedIndexChanged += (s, e) => { if (!_loadingFmt) Format("size"); };
            // Return in the size box applies a typed size immediately. Picking from the list goes
            // through SelectedIndexChanged.
            _fSize.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; Format("size"); }
            };
            _fBold.Click += (s, e) => { if (!_loadingFmt) Format("bold"); };
            foreach (var c in new Control[] { _fFont, _fSize, _fBold, colour, fill, right, center, left, border })
            {
                c.Margin = new Padding(2, 2, 2, 2);
                _fmt.Controls.Add(c);
            }
        }

        private void BuildProps()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Padding = new Padding(6),
                Name = "propsGrid"
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Adds an optional caption label and then the control to the single-column grid, so
            // each label sits above its field.
            Action<string, Control> add = (key, c) =>
            {
                if (key != null)
                {
                    var l = Ui.Lbl(key);
                    l.Margin = new Padding(3, 6, 3, 0);
                    grid.Controls.Add(l);
                }
                c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                c.Margin = new Padding(3, 1, 3, 2);
                grid.Controls.Add(c);
            };
            _what.Margin = new Padding(3, 3, 3, 6);
            grid.Controls.Add(_what);
            // X is added by hand instead of through add because its label object is kept in
            // _xLabel; LoadProps switches it between left-based and right-based wording.
            _xLabel.Margin = new Padding(3, 6, 3, 0);
            grid.Controls.Add(_xLabel);
            _x.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _x.Margin = new Padding(3, 1, 3, 2);
            grid.Controls.Add(_x);
            add("des.y", _y);
            add("des.w", _w);
            add("des.h", _h);
            add("des.captionAr", _capAr);
            add("des.captionEn", _capEn);
            add("des.text", _text);
            // Conditions IsCopy, IsDraft and Never are not offered here; hiding is done through
            // the context menu.
            Ui.Fill(_cond, TplCond.All.Where(c => c != "IsCopy" && c != "IsDraft" && c != "Never")
                .Select(c => new Ui.Opt(c, L.T("cond." + c))));
            add("des.condition", _cond);
            add("des.rows", _rows);
            _rows.ItemCheck += OnRowCheck;
            // Number boxes and the condition apply on every change. The caption and text boxes
            // apply when they lose focus, and the single-line ones also on Return. Multi-line text
            // keeps Return for new lines.
            foreach (var b in new[] { _x, _y, _w, _h })
                b.ValueChanged += (s, e) => { if (!_loadingProps) ApplyProps(); };
            _cond.SelectedIndexChanged += (s, e) => { if (!_loadingProps) ApplyProps(); };
            foreach (var b in new Control[] { _capAr, _capEn, _text })
            {
                b.Leave += (s, e) => { if (!_loadingProps) ApplyProps(); };
                if (b != _text) b.KeyDown += (s, e) =>
                {
                    if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; ApplyProps(); }
                };
            }
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Name = "propsScroll" };
            scroll.Controls.Add(grid);
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(4),
                BackColor = Ui.Band,
                Name = "propsButtons"
            };
            buttons.Controls.Add(Ui.Btn("des.rowUp", (s, e) => MoveRow(-1)));
            buttons.Controls.Add(Ui.Btn("des.rowDown", (s, e) => MoveRow(1)));
            // The inner panel scrolls the grid; the buttons stay put.
            _props.AutoScroll = false;
            _props.Controls.Add(scroll);
            _props.Controls.Add(buttons);
            // The grid width is fixed to the scroll panel's client width minus a scroll bar, at
            // least Px(120), so fields stretch without a horizontal scroll bar. The heading label
            // is limited to slightly less so long names wrap.
            scroll.Resize += (s, e) =>
            {
                int fit = Math.Max(Ui.Px(120),
                    scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                grid.MaximumSize = new Size(fit, 0);
                grid.MinimumSize = new Size(fit, 0);
                _what.MaximumSize = new Size(Math.Max(60, fit - Ui.Px(16)), 0);
            };
        }

        private void RulersRepaint()
        {
            if (_rulerTop != null) { _rulerTop.Invalidate(); _rulerSide.Invalidate(); }
        }

        /// <summary>
        /// Rebuilds the palette entries. Keys start with B: for blocks, E: for elements, P: for
        /// picture roles and F: for data fields. The family's blocks come first, with LinesTable
        /// added only when the template has none.
        /// </summary>
        private void FillPalette()
        {
            _palette.BeginUpdate();
            _palette.Items.Clear();
            bool hasTable = _ed.T.Elements.Any(e => e.BlockKind == "LinesTable");
            var def = TplFamily.Def(_ed.T.Family);
            foreach (string b in (def == null ? new string[0] : def.Palette.ToArray())
                .Concat(hasTable ? new string[0] : new[] { "LinesTable" }))
                _palette.Items.Add(new Ui.Opt("B:" + b, "▣ " + L.T("gal.block." + b)));
            string[] extra = { "Text", "Line", "Box", "PageNumber" };
            foreach (string t in extra) _palette.Items.Add(new Ui.Opt("E:" + t, "◇ " + L.T("des.el." + t)));
            _palette.Items.Add(new Ui.Opt("E:Stamp", "◇ " + L.T("des.el.Stamp")));
            foreach (string role in new[] { "stamp", "signature", "logo2" })
                _palette.Items.Add(new Ui.Opt("P:" + role,
                    "◇ " + L.T("des.addImage") + " — " + L.T("des.role." + role)));
            // Advanced mode also lists images, barcodes and catalogue fields. Image fields, the QR
            // payload and Line.* keys are left out, fiscal-only fields appear only for fiscal
            // families, and duplicates are dropped.
            if (!_ed.Simple)
            {
                foreach (string t in new[] { "Image", "Barcode" })
                    _palette.Items.Add(new Ui.Opt("E:" + t, "◆ " + L.T("des.el." + t)));
                string[] groups = def == null || def.FieldGroups == null ? new string[0] : def.FieldGroups;
                // Ranks a key by the first field group it starts with. With groups ["Doc.",
                // "Customer."], "Customer.Name" ranks 1 and an unmatched key ranks 2. The stable
                // OrderBy and ThenBy on the catalogue index keep catalogue order within each
                // group.
                Func<string, int> rank = k =>
                {
                    for (int i = 0; i < groups.Length; i++)
                        if (k.StartsWith(groups[i], StringComparison.Ordinal)) return i;
                    return groups.Length;
                };
                foreach (var f in PrintCatalogue.For(_ed.T.Family, Editions.Current.Id)
                    .Where(x => x.Type != PrintFieldType.Image && x.Key != "Tax.QrPayload" &&
                        !PrintCatalogue.FiscalOnly(x.Key) ||
                        (TplFamily.Fiscal(_ed.T.Family) && x.Key != "Tax.QrPayload" &&
                        x.Type != PrintFieldType.Image))
                    .Where(x => !x.Key.StartsWith("Line.", StringComparison.Ordinal))
                    .Distinct()
                    .Select((x, i) => new { x, i })
                    .OrderBy(z => rank(z.x.Key)).ThenBy(z => z.i).Select(z => z.x))
                    _palette.Items.Add(new Ui.Opt("F:" + f.Key, "• " + (L.Arabic ? f.CaptionAr : f.CaptionEn)));
            }
            _palette.EndUpdate();
        }

        /// <summary>
        /// Chooses where a palette entry goes: the selected element's band unless it is a Line
        /// band, else the Summary band, else the first non-Line band. The entry is placed at that
        /// band's current height, at x 0 for Ltr or at ContentWidth otherwise.
        /// </summary>
        private void AddSelectedPalette()
        {
            var o = _palette.SelectedItem as Ui.Opt;
            if (o == null) return;
            string band = null;
            var sel = Sel.Count > 0 ? _ed.T.Elements.FirstOrDefault(e => e.Id == Sel[0]) : null;
            if (sel != null && !_ed.T.Bands.Any(b => b.Id == sel.BandId && b.Type == "Line")) band = sel.BandId;
            if (band == null)
                band = (_ed.T.Bands.FirstOrDefault(b => b.Type == "Summary") ??
                    _ed.T.Bands.FirstOrDefault(b => b.Type != "Line"))?.Id;
            if (band == null) return;
            int at = _ed.T.Bands.First(b => b.Id == band).Height;
            AddFromPalette(Convert.ToString(o.Value), band,
                new Point(_ed.T.Direction == "Ltr" ? 0 : _ed.ContentWidth, at));
        }

        public void AddFromPalette(string what, string band, Point at)
        {
            // Keys shorter than three characters cannot hold a prefix and a name, and are ignored
            // along with an empty band.
            if (string.IsNullOrEmpty(band) || what == null || what.Length < 3) return;
            // A picture row adds a picture carrying its own role.
            if (what.StartsWith("P:"))
            {
                string role = what.Substring(2);
                // A picture row asks for a file and places the picture itself; band and position
                // are not used.
                Cmd(() => AddPicture(role, null));
                return;
            }
            string kind = what.Substring(2);
            string id = null;
            Cmd(() =>
            {
                // "E:Stamp" is tested before the general E: prefix, so a stamp is built by
                // AddStamp instead of AddElement. F: keys add a Field bound to the key after the
                // prefix.
                if (what == "E:Stamp") id = _ed.AddStamp(band, at.X, at.Y);
                else if (what.StartsWith("B:")) id = _ed.AddBlock(kind, band, at.X, at.Y);
                else if (what.StartsWith("E:")) id = _ed.AddElement(kind, band, at.X, at.Y, "");
                else if (what.StartsWith("F:")) id = _ed.AddElement("Field", band, at.X, at.Y, kind);
            });
            // A null id means the add failed (Cmd has already shown why). On success the palette
            // is refreshed, since an added LinesTable leaves it, and the new element is selected
            // and focused.
            if (id != null)
            {
                FillPalette();
                _surface.Select(id);
                _surface.Focus();
            }
        }

        // ---------------- properties ----------------

        private List<string> Sel { get { return _surface.Selected; } }

        /// <summary>
        /// The single selected element, or null when nothing or more than one element is selected;
        /// the inspector edits only this element.
        /// </summary>
        private TplElement Cur
        {
            get
            {
                if (Sel.Count != 1) return null;
                return _ed.T.Elements.FirstOrDefault(e => e.Id == Sel[0]);
            }
        }

        /// <summary>
        /// Converts a model integer to the displayed decimal, clamped to the number boxes' range:
        /// 125 shows as 12.5, and negative values show as 0.
        /// </summary>
        private static decimal Mm(int units)
        {
            return Math.Max(0, Math.Min(3000, (decimal)units / 10M));
        }

        /// <summary>
        /// Inverse of Mm, rounded: 12.46 becomes 125.
        /// </summary>
        private static int Units(decimal mm)
        {
            return (int)Math.Round(mm * 10M);
        }

        /// <summary>
        /// Shows the Arabic caption when set, otherwise the localised name of the block kind or
        /// element type.
        /// </summary>
        private string NameOf(TplElement e)
        {
            if (!string.IsNullOrEmpty(e.CaptionAr)) return e.CaptionAr;
            return e.Type == "Block"
                ? L.T("gal.block." + e.BlockKind)
                : L.T("des.el." + e.Type);
        }

        private void LoadProps()
        {
            _loadingProps = true;
            try
            {
                var e = Cur;
                // Every inspector control is enabled only when exactly one element is selected.
                foreach (Control c in new Control[] { _x, _y, _w, _h, _capAr, _capEn, _text, _cond, _rows })
                    c.Enabled = e != null;
                // The list rebuilds on every selection; keep the selected row
                // and the scroll position when the same element is reloaded.
                int keepRow = e != null && e.Id == _loadedId ? _rows.SelectedIndex : -1;
                int top = e != null && e.Id == _loadedId ? _rows.TopIndex : 0;
                _loadedId = e == null ? null : e.Id;
                _xLabel.Text = L.T(_ed.T.Direction == "Ltr" ? "des.x" : "des.xRight");
                _rows.Items.Clear();
                _rowKeys.Clear();
                if (e == null)
                {
                    // With no single element, the heading shows either the number of selected
                    // elements or the nothing-selected text, and the lists stay empty.
                    _what.Text = Sel.Count > 1 ? Sel.Count + " ×" : L.T("des.nothing");
                    return;
                }
                var band = _ed.T.Bands.FirstOrDefault(b => b.Id == e.BandId);
                bool locked = _ed.HasLock(e);
                _what.Text = (locked ? "🔒 " : "") + (e.Pinned ? "📌 " : "") + NameOf(e) +
                    (band == null ? "" : "  ·  " + L.T("des.band." + band.Type));
                _tip.SetToolTip(_what, locked ? L.T("des.lockTip", string.Join(", ", LockIds(e).ToArray())) : "");
                // In right-to-left templates X is shown as the distance from the right edge. With
                // ContentWidth 1900, X 1500 and W 300, the box shows Mm(100), which is 10.0.
                _x.Value = Mm(_ed.T.Direction == "Ltr" ? e.X : Math.Max(0, _ed.ContentWidth - e.X - e.W));
                _y.Value = Mm(e.Y);
                _w.Value = Mm(e.W);
                _h.Value = Mm(e.H);
                // Roll templates and pinned elements do not allow X or width edits, and pinned
                // elements also do not allow Y or height edits. ApplyProps follows the same rules.
                _x.Enabled = _w.Enabled = !_ed.T.Roll && !e.Pinned;
                _y.Enabled = _h.Enabled = !e.Pinned;
                _capAr.Text = e.CaptionAr;
                _capEn.Text = e.CaptionEn;
                _text.Text = e.Text;
                _text.Enabled = TextEditable(e);
                Ui.Select(_cond, e.VisibleWhen);
                // Never is not in the combo, so a hidden element shows no condition instead of a
                // wrong one.
                if (e.VisibleWhen == "Never") _cond.SelectedIndex = -1;
                // The condition cannot be changed on a data element whose binding (the QR payload
                // for QR) has locks. Blocks and text are never held this way.
                bool fixedCol = e.Type != "Block" && e.Type != "Text" &&
                    _ed.LocksOf(e.Type == "QR" ? "Tax.QrPayload" : e.Binding).Count > 0;
                _cond.Enabled = !fixedCol;
                // Block rows and then table columns are listed in their Order; AddRow keeps
                // _rowKeys in step with the items.
                foreach (var r in e.Rows.OrderBy(x => x.Order))
                    AddRow(r.Binding, r.CaptionAr, r.Visible);
                foreach (var c in e.Columns.OrderBy(x => x.Order))
                    AddRow(c.Binding, c.CaptionAr, c.Visible);
                if (keepRow >= 0 && keepRow < _rows.Items.Count) _rows.SelectedIndex = keepRow;
                if (top > 0 && top < _rows.Items.Count) _rows.TopIndex = top;
            }
            finally { _loadingProps = false; }
        }

        private static bool TextEditable(TplElement e)
        {
            return e.Type == "Text" || e.BlockKind == "Terms" ||
                e.BlockKind == "FooterText";
        }

        /// <summary>
        /// Collects the rule names of locks on the element's binding, on the QR payload for QR
        /// elements, and on its visible rows and columns, without duplicates; used for the heading
        /// tooltip.
        /// </summary>
        private IEnumerable<string> LockIds(TplElement e)
        {
            var ids = new List<string>();
            if (!string.IsNullOrEmpty(e.Binding)) ids.Add(e.Binding);
            if (e.Type == "QR" || e.BlockKind == "QR") ids.Add("Tax.QrPayload");
            ids.AddRange(e.Rows.Where(r => r.Visible).Select(r => r.Binding));
            ids.AddRange(e.Columns.Where(c => c.Visible).Select(c => c.Binding));
            return ids.SelectMany(x => _ed.LocksOf(x)).Select(n => n.Rule).Distinct();
        }

        private void AddRow(string binding, string caption, bool visible)
        {
            var field = PrintCatalogue.Get(binding);
            // The label is the row's own caption, else the catalogue caption in the current
            // language, else the raw binding. A lock mark is prefixed when the binding has locks.
            string name = !string.IsNullOrEmpty(caption) ? caption
                : field != null ? (L.Arabic ? field.CaptionAr : field.CaptionEn) : binding;
            _rows.Items.Add((_ed.LocksOf(binding).Count > 0 ? "🔒 " : "") + name, visible);
            _rowKeys.Add(binding);
        }

        private void OnRowCheck(object sender, ItemCheckEventArgs e)
        {
            if (_loadingProps) return;
            var el = Cur;
            // Ignored while the list is filling, with no single element, or for an index past the
            // stored keys.
            if (el == null || e.Index >= _rowKeys.Count) return;
            string key = _rowKeys[e.Index];
            bool on = e.NewValue == CheckState.Checked;
            try
            {
                // A binding that is one of the element's rows toggles a row; any other binding
                // toggles a column.
                if (el.Rows.Any(r => r.Binding == key)) _ed.SetRowVisible(el.Id, key, on);
                else _ed.SetColumnVisible(el.Id, key, on);
            }
            catch (BusinessException ex) { e.NewValue = e.CurrentValue; Say(ex.Message, true); }
            catch (Exception ex) { e.NewValue = e.CurrentValue; Ui.LogError(ex); Say(ex.Message, true); }
        }

        private void MoveRow(int d)
        {
            var el = Cur;
            int i = _rows.SelectedIndex;
            if (el == null || i < 0 || i >= _rowKeys.Count) return;
            string key = _rowKeys[i];
            // After the move the list has been rebuilt, so the binding is looked up again to keep
            // the same row selected at its new place.
            Cmd(() => _ed.MoveRow(el.Id, key, d));
            int j = _rowKeys.IndexOf(key);
            if (j >= 0) _rows.SelectedIndex = j;
        }

        private void ApplyProps()
        {
            string id = _loadedId;
            // Writes to the element the inspector was loaded for, not the current selection.
            // Nothing is done during a drag gesture or when that element no longer exists.
            if (id == null || _ed.InGesture ||
                !_ed.T.Elements.Any(q => q.Id == id)) return;
            Cmd(() => _ed.Do("properties", t =>
            {
                var e = t.Elements.First(q => q.Id == id);
                // Pinned elements keep their geometry, and roll templates keep X and width. In
                // right-to-left templates the displayed right distance is turned back into a
                // left-based X: display 10.0 with W 300 and ContentWidth 1900 gives 1900 - 100 -
                // 300 = 1500.
                if (!e.Pinned)
                {
                    if (!t.Roll)
                    {
                        e.W = Units(_w.Value);
                        e.X = t.Direction == "Ltr" ? Units(_x.Value) :
                            Math.Max(0, _ed.ContentWidth - Units(_x.Value) - e.W);
                    }
                    e.Y = Units(_y.Value);
                    e.H = Units(_h.Value);
                }
                e.CaptionAr = _capAr.Text.Trim();
                e.CaptionEn = _capEn.Text.Trim();
                // Text is written only for elements whose text is editable. The condition is
                // written only when it can be changed and an entry is chosen, falling back to
                // Always.
                if (_text.Enabled) e.Text = _text.Text;
                if (_cond.Enabled && _cond.SelectedIndex >= 0) e.VisibleWhen = Ui.StrVal(_cond) ?? "Always";
            }));
        }

        // ---------------- formatting ----------------

        private void LoadFormat()
        {
            _loadingFmt = true;
            try
            {
                // The format bar reflects the first selected element. Empty font and zero size
                // mean the template defaults, so those are shown instead. For example, a BaseSize
                // of 95 displays as "9.5".
                var e = Sel.Count > 0 ? _ed.T.Elements.FirstOrDefault(x => x.Id == Sel[0]) : null;
                var s = e == null ? null : e.Style ?? new TplStyle();
                Ui.Select(_fFont, s == null || string.IsNullOrEmpty(s.Font) ? _ed.T.FontFamily : s.Font);
                _fSize.Text = ((s == null || s.Size <= 0 ? _ed.T.BaseSize : s.Size) / 10M)
                    .ToString("0.#", CultureInfo.InvariantCulture);
                _fBold.Checked = s != null && s.Bold;
            }
            finally { _loadingFmt = false; }
        }

        private void Format(string what)
        {
            Format(what, null);
        }

        private void Format(string what, string colour)
        {
            if (Sel.Count == 0) { Say(L.T("des.fmtNone"), false); LoadFormat(); return; }
            var ids = Sel.ToList();
            string font = Ui.StrVal(_fFont);
            decimal pt;
            // A size is accepted only as an invariant-culture number from 6 to 60; otherwise a
            // size request shows the range as an error and reloads the bar.
            bool sizeOk = decimal.TryParse((_fSize.Text ?? "").Trim(), System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture, out pt) && pt >= 6 && pt <= 60;
            if (what == "size" && !sizeOk) { Say(L.T("des.fmtSize") + ": 6 – 60", true); LoadFormat(); return; }
            // A dark fill under the lines table would lose its dark text.
            if (what == "fill" && colour != null && colour.StartsWith("#") &&
                TemplateLinter.Contrast("#000000", colour) < 7 &&
                _ed.T.Elements.Any(x => ids.Contains(x.Id) && x.BlockKind == "LinesTable"))
            { Say(L.T("des.fillDarkTable"), true); return; }
            var first = _ed.T.Elements.FirstOrDefault(x => x.Id == ids[0]);
            // Bold and border are toggles decided by the first selected element. If it is not
            // bold, every selected element becomes bold; if it is, every one becomes plain. Border
            // works the same way, between 0 and 3.
            bool bold = first == null || first.Style == null || !first.Style.Bold;
            bool border = first == null || first.Style == null || first.Style.Border == 0;
            Cmd(() => _ed.Do("format", t =>
            {
                foreach (var e in t.Elements.Where(x => ids.Contains(x.Id)))
                {
                    var s = e.Style ?? (e.Style = new TplStyle());
                    switch (what)
                    {
                        // A font or size equal to the template default is stored as empty or 0, so
                        // the element follows later changes to the template default. For example,
                        // 10.5 pt becomes 105, and becomes 0 when BaseSize is 105.
                        case "font": s.Font = font == t.FontFamily ? "" : font ?? ""; break;
                        case "size":
                            int v = (int)Math.Round(pt * 10M);
                            s.Size = v == t.BaseSize ? 0 : v;
                            break;
                        case "bold": s.Bold = bold; break;
                        case "Start": case "Center": case "End": s.Align = what; break;
                        case "border": s.Border = border ? 3 : 0; break;
                        case "color": s.Color = colour; break;
                        case "fill":
                            s.Fill = colour ?? "";
                            // A dark fill takes light ink with it, and
                            // going back to none restores dark ink.
                            if (!string.IsNullOrEmpty(colour) && colour.StartsWith("#") &&
                                TemplateLinter.Contrast("#000000", colour) < 4.5)
                                s.Color = "#FFFFFF";
                            else if (!string.IsNullOrEmpty(s.Color) &&
                                s.Color.ToUpperInvariant() == "#FFFFFF") s.Color = "#000000";
                            break;
                    }
                }
            }));
            // Reloads the bar from the model, so a rejected or partial change does not leave stale
            // values shown.
            LoadFormat();
        }

        private void PickColour(bool fill)
        {
            if (Sel.Count == 0) { Say(L.T("des.fmtNone"), false); return; }
            // The fill choices open as a menu anchored under the fill button: none, the accent, or
            // a picked colour. The menu disposes itself after closing, and in test mode nothing is
            // shown.
            if (fill && Ui.TestMode) return;
            if (fill)
            {
                var menu = new ContextMenuStrip { RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No };
                menu.Items.Add(L.T("des.fmtNoFill"), null, (s, e) => Format("fill", ""));
                menu.Items.Add(L.T("des.accent"), null, (s, e) => Format("fill", "accent"));
                menu.Items.Add(L.T("des.fmtFill") + "…", null, (s, e) =>
                {
                    string picked = AskColour();
                    if (picked != null) Format("fill", picked);
                });
                // Disposal is posted with BeginInvoke so it runs after the click handler that
                // closed the menu has finished.
                menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
                var anchor = _fmt.Controls["fmtFill"];
                menu.Show(anchor, new Point(0, anchor.Height));
                return;
            }
            string colour = AskColour();
            if (colour != null) Format("color", colour);
        }

        private string AskColour()
        {
            if (Ui.TestMode) return null;
            using (var cd = new ColorDialog { FullOpen = true })
            {
                if (cd.ShowDialog(this) != DialogResult.OK) return null;
                // Returns the chosen colour as #RRGGBB in upper-case hex, or null when cancelled
                // or in test mode.
                return "#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2");
            }
        }

        /// <summary>Shows the surface's context menu; the previous one is disposed
        /// on the next request or on close.</summary>
        private void ShowMenu(Point at, string column)
        {
            if (_menu != null) _menu.Dispose();
            _menu = BuildMenu(column);
            _menu.Show(_surface, at);
        }

        /// <summary>Builds the same menu the surface raises.</summary>
        public ContextMenuStrip SurfaceMenu()
        {
            return BuildMenu(null);
        }

        /// <summary>
        /// Builds the context menu for the current selection. Each entry runs through Cmd. Copy,
        /// duplicate, delete, ordering, alignment, lock and hide appear only with a selection;
        /// paste appears when the clipboard holds something or an element is selected.
        /// </summary>
        private ContextMenuStrip BuildMenu(string column)
        {
            var m = new ContextMenuStrip { RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No };
            var sel = Sel.ToList();
            var els = _ed.T.Elements.Where(e => sel.Contains(e.Id)).ToList();
            bool any = els.Count > 0;
            Func<string, string, Action, ToolStripMenuItem> item = (name, key, a) =>
            {
                var it = new ToolStripMenuItem(L.T(key), null, (s, e) => Cmd(a)) { Name = name };
                m.Items.Add(it);
                return it;
            };
            if (any && els.Count == 1 && TextEditable(els[0]))
                item("editText", "des.mEditText", () => EditOnPage(els[0].Id, null));
            if (any)
                item("copy", "des.mCopy", () => _surface.Clipboard = _ed.CopyJson(sel));
            var paste = item("paste", "des.mPaste", () =>
            {
                // Pasted elements go to 50, 50.
                if (_surface.Clipboard != null) _ed.Paste(_surface.Clipboard, 50, 50);
            });
            paste.Visible = _surface.Clipboard != null || any;
            if (any) item("duplicate", "des.mDuplicate", () => _ed.Duplicate(sel));
            if (any)
                item("delete", "des.mDelete", () =>
                {
                    // Never a dangling selection: the now-invisible handles
                    // would otherwise nudge a ghost on the next arrow key.
                    _ed.Delete(sel);
                    _surface.Selected.Clear();
                });
            if (any)
            {
                m.Items.Add(new ToolStripSeparator());
                item("front", "des.mFront", () => _ed.BringToFront(sel));
                item("back", "des.mBack", () => _ed.SendToBack(sel));
                // The align and distribute submenu is built every time but shown only when two or
                // more elements are selected.
                var align = new ToolStripMenuItem(L.T("des.mAlign")) { Name = "align" };
                Action<string, Action> al = (key, a) =>
                    align.DropDownItems.Add(L.T(key), null, (s, e) => Cmd(a));
                al("des.alignRight", () => _ed.Align(sel, "Right"));
                al("des.alignLeft", () => _ed.Align(sel, "Left"));
                al("des.alignCenterH", () => _ed.Align(sel, "CenterH"));
                al("des.alignTop", () => _ed.Align(sel, "Top"));
                al("des.alignBottom", () => _ed.Align(sel, "Bottom"));
                al("des.alignCenterV", () => _ed.Align(sel, "CenterV"));
                al("des.sameSize", () => _ed.SameSize(sel));
                al("des.distributeH", () => _ed.Distribute(sel, true));
                al("des.distributeV", () => _ed.Distribute(sel, false));
                align.Visible = sel.Count > 1;
                m.Items.Add(align);
                // Lock and hide act as toggles over the whole selection: the label reads Unlock or
                // Show only when every selected element is already pinned or hidden.
                bool pinned = els.All(e => e.Pinned);
                item("lock", pinned ? "des.mUnlock" : "des.mLock", () => _ed.SetPinned(sel, !pinned));
                bool hidden = els.All(e => e.VisibleWhen == "Never");
                var hi = item("hide", hidden ? "des.mShow" : "des.mHide",
                    () => { if (hidden) _ed.Unhide(sel); else _ed.Hide(sel); });
                // Locked elements cannot be hidden.
                hi.Visible = hidden || !els.Any(e => _ed.HasLock(e));
            }
            var table = els.Count == 1 && els[0].BlockKind == "LinesTable" ? els[0] : null;
            if (table != null)
            {
                m.Items.Add(new ToolStripSeparator());
                var cols = new ToolStripMenuItem(L.T("des.mColumns")) { Name = "columns" };
                foreach (var c in table.Columns.OrderBy(x => x.Order))
                {
                    // The loop variable is copied into cc for the click handler. Each column entry
                    // flips that column's visibility and shows a lock mark when its binding is
                    // locked.
                    var cc = c;
                    bool fixedCol = _ed.LocksOf(c.Binding).Count > 0;
                    var f = PrintCatalogue.Get(c.Binding);
                    string name = (fixedCol ? "🔒 " : "") + (!string.IsNullOrEmpty(c.CaptionAr)
                        ? c.CaptionAr : f == null ? c.Binding : L.Arabic ? f.CaptionAr : f.CaptionEn);
                    var ci = new ToolStripMenuItem(name) { Checked = c.Visible, Name = "col:" + c.Binding };
                    ci.Click += (s, e) => Cmd(() => _ed.SetColumnVisible(table.Id, cc.Binding, !cc.Visible));
                    cols.DropDownItems.Add(ci);
                }
                m.Items.Add(cols);
                // The column the click landed on, or the first one.
                string act = column ?? table.Columns.OrderBy(x => x.Order).Select(c => c.Binding).FirstOrDefault();
                var col = table.Columns.FirstOrDefault(c => c.Binding == act);
                if (col != null)
                    item("colCaption", "des.mColCaption", () => ColumnCaption(table.Id, col.Binding))
                        .Text = L.T("des.mColCaption",
                            string.IsNullOrEmpty(col.CaptionAr) ? col.Binding : col.CaptionAr);
                item("tableLook", "des.mTableLook", () => TableLook(table.Id));
            }
            m.Items.Add(new ToolStripSeparator());
            var addImg = new ToolStripMenuItem(L.T("des.addImage")) { Name = "addImage" };
            foreach (string role in new[] { "stamp", "signature", "logo2" })
            {
                string r = role;
                addImg.DropDownItems.Add(new ToolStripMenuItem(L.T("des.role." + r), null,
                    (s, e) => Cmd(() => AddPicture(r, null))) { Name = "addImage:" + r });
            }
            m.Items.Add(addImg);
            // A stamp picture goes into the selected box, or the box around the selected text.
            var box = els.Count == 1 && els[0].Type == "Box" ? els[0] :
                els.Count == 1 && els[0].Type == "Text" ? _ed.T.Elements.FirstOrDefault(b =>
                    b.Type == "Box" && b.BandId == els[0].BandId &&
                    els[0].X >= b.X && els[0].X + els[0].W <= b.X + b.W &&
                    els[0].Y >= b.Y && els[0].Y < b.Y + b.H) : null;
            if (box != null)
            {
                string bid = box.Id;
                item("addImageStamp", "des.addImageStamp", () => AddPicture("stamp", bid));
            }
            return m;
        }

        // ---------------- editing on the page ----------------

        private void EditOnPage(string id, string column)
        {
            // Double-click editing: a LinesTable column opens its caption dialog. Other elements
            // without editable text, apart from fields, move focus to the Arabic caption box. Text
            // and fields open the inline editor.
            var e = _ed.T.Elements.FirstOrDefault(x => x.Id == id);
            if (e == null) return;
            // A column's caption belongs to that column.
            if (column != null && e.BlockKind == "LinesTable")
            { ColumnCaption(id, column); return; }
            if (!TextEditable(e) && e.Type != "Field")
            { _surface.Select(id); _capAr.Focus(); return; }
            BeginInline(id);
        }

        private TextBox _inline;
        private string _inlineId;

        private void BeginInline(string id)
        {
            // Any inline editor already open is committed first, so only one exists at a time.
            // Nothing opens when the element or its pixel frame is missing.
            CommitInline(true);
            var e = _ed.T.Elements.FirstOrDefault(x => x.Id == id);
            var loc = _surface.PixelFrameOf(id);
            if (e == null || loc == null) return;
            _surface.Select(id);
            // Editable text is edited as text; a data field edits its caption.
            bool multi = TextEditable(e);
            _inlineId = id;
            _inline = new TextBox
            {
                Multiline = multi,
                Text = multi ? e.Text : e.CaptionAr,
                Bounds = new Rectangle(loc.Value.X, loc.Value.Y,
                    Math.Max(Ui.Px(120), loc.Value.Width), Math.Max(Ui.Px(24), loc.Value.Height)),
                Name = "inlineEdit",
                RightToLeft = _ed.T.Direction == "Ltr" ? RightToLeft.No : RightToLeft.Yes,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(255, 253, 231)
            };
            _inline.KeyDown += (s, ev) =>
            {
                // Escape drops the edit. Return commits a single-line box; a multi-line box needs
                // Ctrl+Return, so plain Return adds a line.
                if (ev.KeyCode == Keys.Escape) { ev.Handled = ev.SuppressKeyPress = true; CommitInline(false); }
                else if (ev.KeyCode == Keys.Return && (!_inline.Multiline || ev.Control))
                { ev.Handled = ev.SuppressKeyPress = true; CommitInline(true); }
            };
            // Leaving commits later through BeginInvoke and does not refocus the surface, so focus
            // moving to another control stays there.
            _inline.Leave += (s, ev) => BeginInvoke(new Action(() => CommitInline(true, false)));
            _surface.Controls.Add(_inline);
            _inline.BringToFront();
            _inline.Focus();
            _inline.SelectAll();
        }

        private void CommitInline(bool apply)
        {
            CommitInline(apply, true);
        }

        private void CommitInline(bool apply, bool refocus)
        {
            var box = _inline;
            string id = _inlineId;
            if (box == null) return;
            // The fields are cleared before the box is removed and disposed, so the deferred call
            // that its Leave event posts finds nothing open and returns.
            _inline = null;
            _inlineId = null;
            string v = box.Text;
            bool multi = box.Multiline;
            _surface.Controls.Remove(box);
            box.Dispose();
            // The value is applied only if the element still exists. Multi-line boxes set the
            // text; single-line boxes set the Arabic caption and keep the English one.
            if (apply && id != null && _ed.T.Elements.Any(x => x.Id == id))
                Cmd(() =>
                {
                    if (multi) _ed.SetText(id, v);
                    else
                    {
                        var el = _ed.T.Elements.First(x => x.Id == id);
                        _ed.SetCaption(id, v, el.CaptionEn);
                    }
                });
            if (refocus && !_surface.IsDisposed) _surface.Focus();
        }

        /// <summary>Edits the Arabic and English captions of one table column.</summary>
        private void ColumnCaption(string id, string binding)
        {
            var el = _ed.T.Elements.FirstOrDefault(x => x.Id == id);
            if (el == null) return;
            var col = el.Columns.FirstOrDefault(c => c.Binding == binding);
            if (col == null) return;
            using (var d = new Form())
            {
                Ui.Prepare(d, "des.colCaptionTitle");
                var ar = Ui.Txt(260); ar.Text = col.CaptionAr;
                var en = Ui.Txt(260); en.Text = col.CaptionEn;
                en.RightToLeft = RightToLeft.No;
                var form = Ui.Form2(1);
                Ui.Add(form, "des.captionAr", ar);
                Ui.Add(form, "des.captionEn", en);
                var buttons = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok", null);
                ok.DialogResult = DialogResult.OK;
                ok.Font = Ui.BoldFont;
                var cancel = Ui.Btn("btn.cancel", null);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                d.AcceptButton = ok;
                d.CancelButton = cancel;
                Ui.Dialog(d, Ui.Header(L.T("des.colCaptionTitle")), form, buttons, new Size(460, 200));
                // In test mode the dialog is built but not shown, and nothing changes. Otherwise
                // both captions are written when OK is pressed.
                if (Ui.TestMode || d.ShowDialog(this) != DialogResult.OK) return;
                string a = ar.Text, e = en.Text;
                Cmd(() => _ed.SetRowCaption(id, binding, a, e));
            }
        }

        /// <summary>Row height and stripe colour for one table, kept in the
        /// table's own Format.</summary>
        private void TableLook(string id)
        {
            var el = _ed.T.Elements.FirstOrDefault(x => x.Id == id);
            if (el == null) return;
            int rowH = 0; string zfill = "";
            // Reads the table's Format as semicolon-separated parts. For example,
            // "rowh:45;zfill:#EEEEEE" gives row height 45, shown as 4.5 (capped at 30), and stripe
            // "#EEEEEE". Unknown parts are ignored.
            foreach (string p in (el.Format ?? "").Split(';'))
            {
                int v;
                if (p.StartsWith("rowh:") && int.TryParse(p.Substring(5),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) rowH = v;
                else if (p.StartsWith("zfill:")) zfill = p.Substring(6);
            }
            using (var d = new Form())
            {
                Ui.Prepare(d, "des.tableLookTitle");
                var rows = new NumericUpDown
                {
                    Minimum = 0,
                    Maximum = 30,
                    DecimalPlaces = 1,
                    Increment = 0.5M,
                    Value = Math.Min(30, rowH / 10M),
                    Width = 80,
                    RightToLeft = RightToLeft.No
                };
                var col = Ui.Txt(100);
                col.Text = zfill;
                col.RightToLeft = RightToLeft.No;
                var pick = Ui.Btn("des.pickColour", (s, e) =>
                {
                    string picked = AskColour();
                    if (picked != null) col.Text = picked;
                });
                var stripeRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0), WrapContents = false };
                stripeRow.Controls.Add(col);
                stripeRow.Controls.Add(pick);
                var form = Ui.Form2(1);
                Ui.Add(form, "des.rowHeight", rows);
                Ui.Add(form, "des.stripe", stripeRow);
                var buttons = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok", null);
                ok.DialogResult = DialogResult.OK;
                ok.Font = Ui.BoldFont;
                var cancel = Ui.Btn("btn.cancel", null);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                d.AcceptButton = ok;
                d.CancelButton = cancel;
                Ui.Dialog(d, Ui.Header(L.T("des.tableLookTitle")), form, buttons, new Size(460, 200));
                if (Ui.TestMode || d.ShowDialog(this) != DialogResult.OK) return;
                // The row height is stored back as an integer ten times the box value, so 4.5
                // becomes 45. The stripe text is passed as typed.
                int rh = (int)Math.Round(rows.Value * 10M);
                string st = col.Text;
                Cmd(() => _ed.SetTableLook(id, rh, st));
            }
        }

        /// <summary>
        /// Runs an edit or store call and reports whether it succeeded. A BusinessException is
        /// shown as a status error; any other exception is also logged. Callers use the result to
        /// stop follow-up steps.
        /// </summary>
        private bool Cmd(Action a)
        {
            try { a(); return true; }
            catch (BusinessException ex) { Say(ex.Message, true); }
            catch (Exception ex) { Ui.LogError(ex); Say(ex.Message, true); }
            return false;
        }

        // ---------------- template-level appearance ----------------

        private void TemplateSettings()
        {
            var t = _ed.T;
            using (var d = new Form())
            {
                Ui.Prepare(d, "des.settings");
                var font = Ui.Combo(200);
                Ui.Fill(font, TemplateLinter.Fonts.Select(x => new Ui.Opt(x, x)));
                Ui.Select(font, t.FontFamily);
                var size = new NumericUpDown
                {
                    Minimum = 6.5M,
                    Maximum = 12,
                    DecimalPlaces = 1,
                    Increment = 0.5M,
                    Value = Math.Max(6.5M, Math.Min(12, (decimal)t.BaseSize / 10M)),
                    Width = 80,
                    RightToLeft = RightToLeft.No
                };
                var accent = Ui.Txt(100);
                accent.Text = t.Accent;
                accent.RightToLeft = RightToLeft.No;
                var pick = Ui.Btn("des.pickColour", (s, e) =>
                {
                    using (var cd = new ColorDialog { FullOpen = true })
                    {
                        // Text that cannot be parsed as a colour leaves the picker at its default.
                        try { cd.Color = ColorTranslator.FromHtml(accent.Text); }
                        catch (Exception) { }
                        if (cd.ShowDialog(d) == DialogResult.OK)
                            accent.Text = "#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2");
                    }
                });
                var accentRow = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0), WrapContents = false };
                accentRow.Controls.Add(accent);
                accentRow.Controls.Add(pick);
                var err = new Label { AutoSize = true, ForeColor = Color.Firebrick, Text = "" };
                var lang = Ui.Combo(200);
                Ui.Fill(lang, new[] { new Ui.Opt("Ar", L.T("des.langAr")), new Ui.Opt("ArEn", L.T("des.langArEn")) });
                Ui.Select(lang, t.Language);
                var digits = Ui.Combo(200);
                Ui.Fill(digits, new[] { new Ui.Opt("Latin", L.T("des.digitsLatin")), new Ui.Opt("Hindi", L.T("des.digitsHindi")) });
                Ui.Select(digits, t.Digits);
                digits.Name = "digits";
                var form = Ui.Form2(1);
                Ui.Add(form, "des.font", font);
                Ui.Add(form, "des.baseSize", size);
                Ui.Add(form, "des.accent", accentRow);
                Ui.Add(form, "des.language", lang);
                Ui.Add(form, "des.digits", digits);
                form.Controls.Add(new Label());
                form.Controls.Add(err);
                var buttons = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok", null);
                ok.DialogResult = DialogResult.OK;
                ok.Font = Ui.BoldFont;
                var cancel = Ui.Btn("btn.cancel", null);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                d.AcceptButton = ok;
                d.CancelButton = cancel;
                // Validated before the dialog closes, so nothing typed is lost.
                d.FormClosing += (s, e) =>
                {
                    // When OK is pressed, an accent that is not exactly # followed by six hex
                    // digits keeps the dialog open with a message, so the other entries are not
                    // lost.
                    if (d.DialogResult == DialogResult.OK &&
                        !Regex.IsMatch((accent.Text ?? "").Trim(), "^#[0-9A-Fa-f]{6}$"))
                    { e.Cancel = true; err.Text = L.T("des.accentInvalid"); accent.Focus(); }
                };
                Ui.Dialog(d, Ui.Header(L.T("des.settings")), form, buttons, new Size(480, 320));
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string acc = (accent.Text ?? "").Trim();
                string fn = Ui.StrVal(font) ?? t.FontFamily;
                string lg = Ui.StrVal(lang) ?? t.Language;
                string dg = Ui.StrVal(digits) ?? t.Digits;
                int bs = (int)Math.Round(size.Value * 10M);
                // All template settings change in one SetTemplate call, with the accent in upper
                // case.
                Cmd(() => _ed.SetTemplate(x =>
                {
                    x.FontFamily = fn;
                    x.BaseSize = bs;
                    x.Accent = acc.ToUpperInvariant();
                    x.Language = lg;
                    x.Digits = dg;
                }));
            }
        }

        public void SayInfo(string text)
        {
            Say(text, false);
        }

        public void TestTemplateSettings(Action<Tpl> change)
        {
            Cmd(() => _ed.SetTemplate(change));
        }

        // ---------------- state ----------------

        private void OnModelChanged()
        {
            // The surface redraws on every change, including while a gesture runs. Inspector,
            // format bar, state and palette refreshes wait until the gesture ends.
            _surface.Rebuild();
            if (_ed.InGesture) return;
            if (_statusError) Say("", false);
            LoadProps();
            LoadFormat();
            UpdateState();
            bool table = _ed.T.Elements.Any(e => e.BlockKind == "LinesTable");
            if (table != _hadTable) { _hadTable = table; FillPalette(); }
        }

        /// <summary>
        /// Updates the undo and redo buttons, a star in the title for unsaved edits, and the state
        /// line: the published version number or none, plus a draft mark when a draft is stored
        /// with no newer edits, or a dirty mark.
        /// </summary>
        private void UpdateState()
        {
            _undo.Enabled = _ed.CanUndo;
            _redo.Enabled = _ed.CanRedo;
            Text = L.T("frm.designer") + " — " + _info.Name + (_ed.Dirty ? " *" : "");
            // A null or 0 base version means nothing has been published, so no version is looked
            // up.
            var pub = _basePublished == null || _basePublished.Value <= 0 ? null
                : TemplateStore.Version(S.Db, _basePublished.Value);
            _state.Text = L.T("des.stateLine",
                pub == null ? L.T("des.stateNone") : L.T("des.statePublished", pub.VersionNo)) +
                (_baseHash != null && !_ed.Dirty ? L.T("des.stateDraft") : "") +
                (_ed.Dirty ? L.T("des.stateDirty") : "");
        }

        /// <summary>
        /// Cycles focus through palette, surface, inspector and results. The inspector entry is X,
        /// or the Arabic caption when X is disabled. With no pane focused the surface is chosen;
        /// from the palette, Shift+F6 wraps round to the results: (0 - 1 + 4) % 4 = 3.
        /// </summary>
        private void NextPane(int dir)
        {
            var panes = new Control[] { _palette, _surface,
                !_x.Enabled ? (Control)_capAr : _x, _results };
            int at = Array.FindIndex(panes, p => p.ContainsFocus);
            int to = (at < 0 ? 1 : at + dir + panes.Length) % panes.Length;
            panes[to].Focus();
        }

        private void FitZoom()
        {
            if (_surface.Layout == null) return;
            // Treats PageW as tenths of a millimetre at 96 pixels per inch: 2100 becomes about 794
            // before Ui.Factor. When the page is wider than the room, the largest of 50% and 75%
            // that fits is chosen, and 50% if neither fits.
            float page = _surface.Layout.PageW * 96f / 254f * Ui.Factor;
            float room = _canvas.ClientSize.Width - Ui.Px(32);
            if (page <= room || room <= 0) return;
            int pick = 50;
            foreach (int z in new[] { 50, 75 })
                if (page * z / 100f <= room) pick = z;
            Ui.Select(_zoom, pick);
        }

        // ---------------- file ----------------

        private bool Save()
        {
            // Inline text and inspector edits still in progress are settled before the dirty
            // check, so they are part of what is saved.
            CommitInline(true);
            // An open gesture would be cancelled by the rebuild the save triggers.
            if (_ed.InGesture) _ed.CancelGesture();
            // Settle any inspector edit still focused first.
            if (_loadedId != null && ContainsFocus && !_surface.Focused) ApplyProps();
            // With no edits and no stored draft there is nothing to publish, and the call reports
            // success.
            if (!_ed.Dirty && _baseHash == null)
            {
                Say(L.T("des.noChange"), false);
                return true;
            }
            // Users allowed to both publish and set defaults are asked once for the scope the
            // template will serve. The answer is kept until a save publishes, and a cancelled
            // dialog stops the save.
            if (!_askedScope && !_hasPendingScope && S.Can("print.publish") && S.Can("print.default"))
            {
                string current = TemplateStore.CurrentScope(S.Db, _id, S.User.Id);
                if (Ui.TestMode) _pendingScope = TestScope;
                else using (var ad = new AssignDialog(_ed.T, true, current, true))
                {
                    if (ad.ShowDialog(this) != DialogResult.OK) return false;
                    _pendingScope = ad.ScopeValue;
                }
                _hasPendingScope = true;
            }
            // The scope is passed only until a save in this session has published; after that,
            // null is sent.
            string scope = _askedScope ? null : _pendingScope;
            TplSaveResult r = null;
            bool ok = Cmd(() => r = TemplateStore.Save(S, _id, _ed.T, _baseHash, _basePublished,
                scope, M));
            if (!ok || r == null) { UpdateState(); return false; }
            _ed.MarkSaved();
            // A publish makes the new version the base, drops the draft hash and clears the
            // results list. The message then lists where the template is assigned: document type,
            // then device, user or company.
            if (r.Published)
            {
                _askedScope = true;
                _hasPendingScope = false;
                _pendingScope = null;
                _basePublished = r.VersionId;
                _baseHash = null;
                ShowLint(new LintResult(), false);
                var uses = TemplateStore.Assignments(S.Db).Where(a => a.TemplateId == _id).ToList();
                string uo = string.Join("، ", uses.Select(a =>
                    (a.DocType == "*" ? L.T("gal.docsAll") : DocType.Get(a.DocType).Name(L.Arabic)) + " / " +
                    (a.Scope == "W" ? L.T("des.useDevice") : a.Scope == "U" ? L.T("des.useUser", UserNameOf(a.ScopeKey)) : L.T("des.useCompany"))).Distinct().ToArray());
                Say(uses.Count > 0 ? L.T("des.savedUsed", r.VersionNo, uo) : L.T("des.savedNotUsed", r.VersionNo), false);
            }
            else
            {
                // A save that does not publish keeps a draft; the new hash becomes the base and
                // the lint results are listed when they fail.
                _baseHash = r.Hash;
                if (!r.Lint.Ok) { ShowLint(r.Lint, true); Say(L.T("des.savedKeptCheck"), true); }
                else Say(L.T("des.savedKeptRight"), false);
            }
            UpdateState();
            return true;
        }

        /// <summary>
        /// Looks up a user's name for the assignment message; if the id cannot be parsed or the
        /// query fails, the id itself is returned.
        /// </summary>
        private string UserNameOf(string id)
        {
            try
            {
                object o = S.Db.Scalar("SELECT UserName FROM Users WHERE Id=?",
                    int.Parse(id, CultureInfo.InvariantCulture));
                return o == null ? id : o.ToString();
            }
            catch (Exception) { return id; }
        }

        /// <summary>
        /// Fills _issues and the results list in step, errors first with their rule tag and then
        /// warnings, so a list index maps to its issue for the selection handler. Passing false
        /// only clears both.
        /// </summary>
        private void ShowLint(LintResult r, bool show)
        {
            _issues.Clear();
            _results.Items.Clear();
            if (!show) return;
            foreach (var e in r.Errors)
            { _issues.Add(e); _results.Items.Add("✖ " + e.Message + (e.Rule.Length > 0 ? "  [" + e.Rule + "]" : "")); }
            foreach (var w in r.Warnings)
            { _issues.Add(w); _results.Items.Add("⚠ " + w.Message); }
        }

        private void SaveAs()
        {
            CommitInline(true);
            if (_ed.InGesture) _ed.CancelGesture();
            // The copy's name defaults to the current name followed by " 2"; a blank answer
            // cancels.
            string name = Ui.TestMode ? TestName : Prompt.Ask(this, L.T("des.saveAsName"), _info.Name + " 2");
            if (string.IsNullOrWhiteSpace(name)) return;
            TplSaveResult r = null;
            if (!Cmd(() => r = TemplateStore.SaveAs(S, _ed.T, name, M)) || r == null) return;
            var win = MdiParent as MainForm;
            // Inside the main MDI window, the Tag is set to the new template id.
            if (win != null) Tag = "designer" + r.TemplateId;
            // The form switches to the new template, and its first save asks the scope question
            // again.
            LoadModel(r.TemplateId);
            // The copy asks its own publish question on its first save.
            _askedScope = false; _hasPendingScope = false; _pendingScope = null;
            Rebind();
            if (!r.Lint.Ok) ShowLint(r.Lint, true);
            Say(L.T("des.savedAs", _info.Name), false);
        }

        private void History()
        {
            var versions = TemplateStore.History(S.Db, _id);
            if (versions.Count == 0)
            {
                Say(L.T("des.stateNone"), false);
                return;
            }
            using (var d = new Form())
            {
                Ui.Prepare(d, "des.historyTitle");
                var list = new ListBox
                {
                    Dock = DockStyle.Fill,
                    IntegralHeight = false,
                    Name = "versions"
                };
                foreach (var v in versions)
                    list.Items.Add(L.T("des.historyRow", v.VersionNo,
                        v.At == null ? "" : v.At.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        v.By) + (v.Id == (_basePublished ?? 0) ? L.T("des.historyNow") : ""));
                // The second row is preselected when there is more than one version. Restore is
                // offered only to users who can publish.
                list.SelectedIndex = versions.Count > 1 ? 1 : 0;
                var buttons = Ui.Bar(DockStyle.Bottom);
                var restore = Ui.Btn("des.restore", null);
                restore.DialogResult = DialogResult.OK;
                restore.Font = Ui.BoldFont;
                var close = Ui.Btn("btn.close", null);
                close.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(restore);
                buttons.Controls.Add(close);
                d.CancelButton = close;
                restore.Visible = S.Can("print.publish");
                var box = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
                box.Controls.Add(list);
                Ui.Dialog(d, Ui.Header(L.T("des.historyTitle")), box, buttons, new Size(520, 360));
                if (d.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
                Restore(versions[list.SelectedIndex].Id, true);
            }
        }

        private void Restore(int versionId, bool ask)
        {
            var row = TemplateStore.History(S.Db, _id).FirstOrDefault(v => v.Id == versionId);
            if (row == null) return;
            // Unsaved edits or a stored draft add a warning to the confirmation that they will be
            // lost.
            bool dirty = _ed.Dirty || _baseHash != null;
            if (ask && !Ui.TestMode && !Ui.Confirm(L.T("des.restoreAsk", row.VersionNo,
                dirty ? L.T("des.restoreDropsEdits") : ""))) return;
            int no = 0;
            string known = _baseHash;
            if (_ed.Dirty)
            {
                var cur = TemplateStore.DraftOf(S.Db, _id);
                if (cur != null && cur.Hash == known) known = cur.Hash;
            }
            // The restore goes to TemplateStore with the known draft hash. The form then reloads
            // the model and reports the restored version and the number it returns.
            if (!Cmd(() => no = TemplateStore.RestoreVersion(S, _id, versionId, M, known, true)))
                return;
            LoadModel(_id);
            Rebind();
            Say(L.T("des.restored", row.VersionNo, no), false);
        }

        private void DiscardKept()
        {
            if (!Ui.TestMode && !Ui.Confirm(L.T("msg.discardChanges"))) return;
            if (!Cmd(() =>
            {
                // The stored draft, if any, is discarded by its hash.
                if (_baseHash != null) TemplateStore.DiscardDraft(S, _id, _baseHash);
            })) return;
            // When no published version remains to reload, the form is marked saved before
            // closing, so FormClosing does not store the work again as a draft.
            if (TemplateStore.LatestPublished(S.Db, _id) == null)
            {
                _ed.MarkSaved();
                Close();
                return;
            }
            LoadModel(_id);
            Rebind();
            Say("", false);
        }

        private void Preview()
        {
            var dl = _surface.Layout;
            if (dl == null) return;
            if (Ui.TestMode) return;
            // Previews the surface's current layout with the logo and the sample pictures. The
            // first item of each non-empty tool strip in the preview window is hidden. Test mode
            // shows nothing.
            using (var doc = new DisplayListDocument(dl, Logo(), _info.Name))
            {
                doc.Images = _surface.SampleData == null ? null : _surface.SampleData.Images;
                using (var pv = new PrintPreviewDialog { Document = doc, UseAntiAlias = true, WindowState = FormWindowState.Maximized, ShowIcon = false })
                {
                    foreach (Control c in pv.Controls)
                    {
                        var strip = c as ToolStrip;
                        if (strip != null && strip.Items.Count > 0) strip.Items[0].Visible = false;
                    }
                    pv.RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;
                    pv.RightToLeftLayout = L.Arabic;
                    pv.ShowDialog(this);
                }
            }
        }

        /// <summary>
        /// A failure reading the company logo gives null, so the preview and the proof draw without
        /// it.
        /// </summary>
        private byte[] Logo()
        {
            try { return CompanyService.GetLogo(S.Db); }
            catch (Exception) { return null; }
        }

        private PrintData SampleData()
        {
            string kind = Ui.StrVal(_sample) ?? "std";
            var tpl = _ed.T;
            // The company's own header on the proof, and the template's own pictures.
            Action<PrintData> dress = d =>
            {
                try
                {
                    var h = CompanyHeader.Current(S.Db);
                    d.Values["Company.NameAr"] = h.NameAr;
                    d.Values["Company.NameEn"] = h.NameEn;
                    d.Values["Company.Address"] = h.AddressAr;
                    d.Values["Company.VatNo"] = h.VatNo;
                    d.Values["Company.CrNo"] = h.CrNo;
                    d.Values["Company.Phone"] = h.Phone;
                    d.Logo = Logo();
                }
                catch (Exception) { }
                try
                {
                    foreach (var kv in TemplateImages.Load(S.Db, TemplateImages.HashesOf(_ed.T)))
                        d.Images[kv.Key] = kv.Value;
                }
                catch (Exception) { }
            };
            if (kind == "real" && _realDoc != null)
            {
                // The real document's data is built on first use and reused. Template pictures are
                // reloaded each time, so newly added artwork appears.
                if (_realData == null) _realData = PrintEdit.RealData(S, _realDoc);
                try
                {
                    foreach (var kv in TemplateImages.Load(S.Db, TemplateImages.HashesOf(_ed.T)))
                        _realData.Images[kv.Key] = kv.Value;
                }
                catch (Exception) { }
                return _realData;
            }
            if (TplFamily.Fiscal(tpl.Family))
            {
                // Chooses a standard sample when the standard entry is picked and the template
                // serves Standard, or when it does not serve Simplified. For example, Kinds
                // {Standard} with the simplified entry still gives Standard.
                bool standard = kind == "std" && tpl.Kinds.Contains("Standard") || !tpl.Kinds.Contains("Simplified");
                string dt;
                // The note sample uses SR when the template serves it. Otherwise SI is used if
                // listed, then the first listed type, then SI. The sample mode is long60 for the
                // long entry, note for SR or SD, and short otherwise.
                if (kind == "note" && tpl.DocTypes.Contains("SR")) dt = "SR";
                else if (tpl.DocTypes.Contains("SI")) dt = "SI";
                else { dt = tpl.DocTypes.FirstOrDefault() ?? "SI"; }
                var data = PrintSamples.Make(standard ? "Standard" : "Simplified", dt,
                    kind == "long" ? "long60" : dt == "SR" || dt == "SD" ? "note" : "short", PrintRules.Phase2On(S.Db));
                dress(data);
                return data;
            }
            else
            {
                // Non-fiscal samples use the first document type of the template or the family,
                // with a "roll." mode prefix for roll templates in frame families.
                var data = PrintSamples.Make(tpl.Family, "", tpl.DocTypes.FirstOrDefault() ?? TplFamily.DocTypes(tpl.Family)[0],
                    (tpl.Roll && TplFamily.IsFrame(tpl.Family) ? "roll." : "") + (kind == "long" ? "long60" : "short"), false);
                dress(data);
                return data;
            }
        }

        // ---------------- artwork ----------------

        /// <summary>
        /// Adds a picture from a file; the role sets the default size and position.
        /// With a box id, the picture goes into that box as its stamp.
        /// </summary>
        private void AddPicture(string role, string boxId)
        {
            byte[] png = null;
            if (Ui.TestMode) png = TestImageBytes == null ? null : TestImageBytes();
            else using (var od = new OpenFileDialog { Filter = L.T("des.imageFilter"), Title = L.T("des.addImage") })
                if (od.ShowDialog(this) == DialogResult.OK)
                    png = TemplateImageTools.ReadFile(od.FileName);
            // Nothing happens when no file was chosen. The bytes are re-encoded and stored by
            // content hash, and the element refers to that hash.
            if (png == null) return;
            png = TemplateImageTools.Reencode(png);
            string hash = TemplateImages.Put(S, png);
            if (boxId != null)
            {
                string pid = _ed.PutStampImage(boxId, hash);
                var stamp = _surface.SampleData;
                if (stamp != null) stamp.Images[hash] = png;
                _surface.Bind(_ed, stamp, Logo());
                _surface.Select(pid);
                Say(L.T("des.imageAdded") + " " + L.T("des.imageHint"), false);
                return;
            }
            var sel = Sel.Count > 0 ? _ed.T.Elements.FirstOrDefault(e => e.Id == Sel[0]) : null;
            // Picture band: the selected element's band unless it is a Line band, else Summary,
            // else the first non-Line band. There is no other fallback, so a template without such
            // a band raises an exception, which the caller's Cmd shows.
            string band = sel != null && _ed.T.Bands.Any(b => b.Id == sel.BandId && b.Type != "Line") ? sel.BandId :
                (_ed.T.Bands.FirstOrDefault(b => b.Type == "Summary") ??
                    _ed.T.Bands.First(b => b.Type != "Line")).Id;
            // Default size per role: background is content width by 600, signature 400 by 150,
            // stamp 300 by 300, anything else 350 by 220.
            int w = role == "background" ? _ed.ContentWidth : role == "signature" ? 400 :
                role == "stamp" ? 300 : 350;
            int h = role == "background" ? 600 : role == "signature" ? 150 :
                role == "stamp" ? 300 : 220;
            int y = _ed.T.Bands.First(b => b.Id == band).Height;
            // The picture goes to the trailing side at the band's bottom. For Ltr with
            // ContentWidth 1900 and a 400-wide signature, x is 1500; other directions use x 0. The
            // width is capped at ContentWidth.
            int x = _ed.T.Direction == "Ltr" ? Math.Max(0, _ed.ContentWidth - Math.Min(w, _ed.ContentWidth)) : 0;
            string id = _ed.AddImage(band, x, y, Math.Min(w, _ed.ContentWidth), h, hash, role);
            // What was just added is drawn in this proof too.
            var data = _surface.SampleData;
            // The bytes are added to the current sample data and the surface is rebound, so the
            // new picture is drawn straight away.
            if (data != null) data.Images[hash] = png;
            _surface.Bind(_ed, data, Logo());
            _surface.Select(id);
            Say(L.T("des.imageAdded") + " " + L.T("des.imageHint"), false);
        }

        // ---------------- test entry points ----------------

        public List<string> PaletteKeys()
        {
            return _palette.Items.OfType<Ui.Opt>().Select(o => Convert.ToString(o.Value)).ToList();
        }

        /// <summary>Dispatches a key the way the form's shortcuts do.</summary>
        public void TestKey(Keys k)
        {
            // Applies the same mapping as the form's KeyDown: F9 or Ctrl+S saves and F5 previews.
            // Every other key goes to the surface's own handler.
            var basic = k & Keys.KeyCode;
            if (basic == Keys.F9 || (basic == Keys.S && (k & Keys.Control) != 0)) { Save(); return; }
            if (basic == Keys.F5) { Preview(); return; }
            _surface.HandleKey(k);
        }

        public void TestSave() { Save(); }
        public void TestPublish() { Save(); }
        public void TestSaveAs() { SaveAs(); }
        public void TestRestore(int versionId) { Restore(versionId, false); }
        public void TestFormat(string what) { Format(what); }

        /// <summary>Drives the whole inline-edit sequence — open on the target,
        /// write the text, settle it — through the same code the keyboard uses.</summary>
        public void TestInlineEdit(string id, string text)
        {
            BeginInline(id);
            if (_inline == null) return;
            _inline.Text = text;
            CommitInline(true);
        }

        /// <summary>Runs the marquee's selection pass over a rectangle in units.</summary>
        public void TestMarquee(Rectangle units)
        {
            _surface.SelectIn(units);
        }

        /// <summary>Drags one table column's divider by a delta through the
        /// same gesture the surface runs.</summary>
        public void TestColumnDrag(string id, string binding, int dw)
        {
            var el = _ed.T.Elements.First(x => x.Id == id);
            var col = el.Columns.First(x => x.Binding == binding);
            // Without a stored width, the drawn width is the starting point.
            var frame = _surface.Layout == null ? null :
                _surface.Layout.Columns.FirstOrDefault(x => x.ElementId == id && x.Binding == binding);
            Cmd(() =>
            {
                _ed.DragColumnWidth(id, binding, col.Width > 0 ? col.Width : frame == null ? 300 : frame.W, dw);
                _ed.EndGesture();
            });
        }
    }
}
