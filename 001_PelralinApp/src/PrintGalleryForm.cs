/*
 * Lets the user browse print templates one family tab at a time: a fixed "original" settings node,
 * ready-made gallery entries, and the company's own stored templates. Picking a node sets three
 * shared fields (_orig, _curId, _cur) in OnPick. RefreshPreview then lays out sample data for _cur
 * into the preview control, and UpdateState derives the visible buttons and status text from those
 * fields and the session permissions. Design/convert turns a gallery entry or the original
 * settings into a stored template and opens the designer, Use assigns a published template through
 * AssignDialog, and export/import move templates through files. LeaveOriginal guards tab changes,
 * node changes and closing, so unsaved edits in the embedded original-settings form are saved or
 * discarded first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>معرض القوالب: النماذج الجاهزة ومسوّدات المنشأة.</summary>
    public sealed class PrintGalleryForm : Form
    {
        /// <summary>
        /// Both properties read the shared application state on every access rather than caching
        /// it, so they follow whatever session and measurer are current when a method runs.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private GdiMeasurer M { get { return DocPrint.Measurer; } }

        private readonly TabControl _tabs;
        private readonly TreeView _list;
        private readonly PrintPreviewControl _preview;
        private readonly ComboBox _sample;
        private FlowLayoutPanel _pbar;
        /// <summary>
        /// Read-only multiline box under the list. UpdateState rewrites it, and several action
        /// handlers prepend a result line to whatever it already holds.
        /// </summary>
        private readonly TextBox _status = new TextBox
        {
            Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
            BackColor = System.Drawing.SystemColors.Control, Height = 64, ForeColor = System.Drawing.Color.DimGray,
            Name = "status", TabStop = false, ScrollBars = ScrollBars.Vertical,
        };
        private readonly ToolTip _tip = new ToolTip();
        private Button _design, _use, _remove, _convert, _big, _more;
        private ContextMenuStrip _moreMenu;
        private ToolStripMenuItem _miExport, _miImport, _miCompare, _miIgnore;
        private readonly ComboBox _paperBox = Ui.Combo(110);
        private Label _paperLbl;
        /// <summary>
        /// _right hosts _previewPanel and, once created, the embedded PrintLayoutForm. ShowOriginal
        /// and ShowPreviewPanel switch which of the two is visible.
        /// </summary>
        private readonly Panel _right = new Panel { Dock = DockStyle.Fill, Name = "right" },
            _previewPanel = new Panel { Dock = DockStyle.Fill, Name = "previewPanel" };

        /// <summary>
        /// Embedded original-settings editor. It is created on the first pick of a document-family
        /// original node and reused afterwards; LeaveOriginal checks its Dirty flag.
        /// </summary>
        private PrintLayoutForm _layout;
        /// <summary>
        /// Template being previewed: a fresh build of a gallery entry (possibly converted to
        /// another paper) or a clone of a stored version. It is null when the original node or a
        /// header node is selected.
        /// </summary>
        private Tpl _cur;
        /// <summary>
        /// Zero means the current template is not stored (a gallery entry or the original); a
        /// positive value is a stored template id used by publishing, assignment, export and
        /// stop-using.
        /// </summary>
        private int _curId;           // للمسودة المنشأة
        /// <summary>
        /// When true, OnPick has also cleared _curId to 0 and _cur to null.
        /// </summary>
        private bool _orig;           // النموذج الأصلي
        /// <summary>
        /// Family id matching a tab's Name; gallery entries and stored templates are filtered by
        /// it.
        /// </summary>
        private string _family = "SalesDoc";

        /// <summary>
        /// When Ui.TestMode is on and this is set, UseSelected passes the dialog here instead of
        /// showing it, and carries on as if OK had been pressed.
        /// </summary>
        public static Action<AssignDialog> TestAssign; // للاختبار

        public PrintGalleryForm()
        {
            Ui.Prepare(this, "frm.printGallery");
            _tabs = new TabControl { Dock = DockStyle.Top, Name = "familyTabs", RightToLeftLayout = L.Arabic };
            _list = new TreeView { Dock = DockStyle.Fill, HideSelection = false, ShowLines = false, FullRowSelect = true, Name = "list" };
            _preview = new PrintPreviewControl { Dock = DockStyle.Fill, UseAntiAlias = true, AutoZoom = true, BackColor = System.Drawing.Color.FromArgb(200, 205, 212), Name = "preview" };
            _sample = Ui.Combo(170);
            // The keys std/simp/note/long are read by SampleData; FillSamples refills this same
            // list for non-frame families.
            Ui.Fill(_sample, new[] { new Ui.Opt("std", L.T("gal.sampleStandard")), new Ui.Opt("simp", L.T("gal.sampleSimplified")), new Ui.Opt("note", L.T("gal.sampleNote")), new Ui.Opt("long", L.T("gal.sampleLong")) }, false);
            _sample.SelectedIndex = 0;
            _sample.Name = "sample";
            _sample.SelectedIndexChanged += (s, e) => RefreshPreview();
            var bar = Ui.Bar();
            bar.Name = "toolbar";
            // Design and convert both call OpenSelected, which branches on _orig. UpdateState
            // shows _convert only for the original node and _design only for gallery or stored
            // templates, so the two never appear together.
            _design = Ui.Btn("gal.design", (s, e) => OpenSelected()); _design.Name = "design"; _design.Font = Ui.BoldFont;
            _convert = Ui.Btn("gal.convert", (s, e) => OpenSelected()); _convert.Name = "convert"; _convert.Font = Ui.BoldFont;
            _tip.SetToolTip(_convert, L.T("lay.convertTip"));
            _use = Ui.Btn("gal.use", (s, e) => UseSelected()); _use.Name = "use";
            _remove = Ui.Btn("gal.removeDefault", (s, e) => StopUsing()); _remove.Name = "removeDefault";
            // Lays the current template out again and shows it in a maximised preview dialog. Lay
            // returns null when nothing is selected, and then nothing opens.
            _big = Ui.Btn("gal.preview", (s, e) => Ui.Run(() =>
            {
                var dl = Lay();
                if (dl != null)
                    ShowPreviewOnly(new DisplayListDocument(dl, Logo(), _cur.Name) { Images = Images() });
            })); _big.Name = "bigPreview";
            _moreMenu = new ContextMenuStrip { RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No };
            _miExport = new ToolStripMenuItem(L.T("gal.export"), null, (s, e) => Export()) { Name = "export" };
            _miImport = new ToolStripMenuItem(L.T("gal.import"), null, (s, e) => Import()) { Name = "import" };
            _miCompare = new ToolStripMenuItem(L.T("gal.compare"), null, (s, e) => Compare()) { Name = "compare" };
            // Marks the gallery update for the current stored template as ignored, then recomputes
            // the buttons and status.
            _miIgnore = new ToolStripMenuItem(L.T("gal.ignore"), null, (s, e) => Ui.Run(() => { PrintGallery.IgnoreUpdate(S, _curId); UpdateState(); })) { Name = "ignore" };
            _moreMenu.Items.AddRange(new ToolStripItem[] { _miExport, _miImport, _miCompare, _miIgnore });
            _more = Ui.Btn("gal.more", null); _more.Name = "more";
            // Item availability is recomputed right before the menu opens below the button,
            // because selection or permissions may have changed since the last UpdateState.
            _more.Click += (s, e) => { SetMoreItems(); _moreMenu.Show(_more, new System.Drawing.Point(0, _more.Height)); };
            _paperBox.Name = "paper";
            _paperLbl = Ui.Lbl("gal.paper", false);
            _paperLbl.Name = "paperLabel";
            _paperBox.AccessibleName = L.T("gal.paper");
            foreach (Control b in new Control[] { _convert, _design, _use, _remove, _paperLbl, _paperBox, _more })
                bar.Controls.Add(b);
            bar.Controls.Add(Ui.Btn("btn.close", (s, e) => Close()));

            var sampleBar = Ui.Bar();
            _pbar = sampleBar;
            sampleBar.Name = "sampleBar";
            sampleBar.Controls.Add(Ui.Lbl("gal.sample", false));
            sampleBar.Controls.Add(_sample);
            sampleBar.Controls.Add(_big);

            // One tab per family allowed in the current edition. The tab Name is the family id
            // that _family, ShowFamily and the SelectedIndexChanged handler compare against.
            foreach (var f in TplFamily.ForEdition(Editions.Current.Id))
                _tabs.TabPages.Add(new TabPage(L.T("gal.tab." + f.Id)) { Name = f.Id });
            // The pages hold no controls, so the tab control is sized to just its header strip.
            _tabs.Height = _tabs.ItemSize.Height + Ui.Px(6);
            // Selecting fires before the change, so cancelling here keeps the user on the current
            // tab when they cancel the save prompt.
            _tabs.Selecting += (s, e) => { if (!LeaveOriginal()) e.Cancel = true; };
            _tabs.SelectedIndexChanged += (s, e) =>
            {
                var tab = _tabs.SelectedTab;
                // The name check stops a refill when _family already matches the tab, e.g. when
                // ShowFamily has switched it itself.
                if (tab == null || tab.Name == _family) return;
                _family = tab.Name;
                FillSamples();
                FillList(null);
            };
            // A paper change applies only to gallery entries (not original, _curId 0). The entry
            // is rebuilt each time, so conversions never stack: an A4 entry switched to Letter
            // runs ToPaper(fresh A4, "Letter"), and switching back to A4 uses the fresh build
            // directly.
            _paperBox.SelectedIndexChanged += (s, e) =>
            {
                var ge = _cur != null && _curId == 0 && !_orig ? PrintGallery.Get(_cur.SystemKey) : null;
                var pp = Ui.StrVal(_paperBox);
                if (ge == null || pp == null) return;
                Ui.Run(() =>
                {
                    var fresh = ge.Build();
                    _cur = pp == fresh.Paper ? fresh : PrintGallery.ToPaper(fresh, pp);
                    RefreshPreview();
                });
            };
            var hint = new TextBox
            {
                Dock = DockStyle.Top, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.SystemColors.Control, Height = Ui.Px(36), Text = L.T("gal.hint"),
                ForeColor = System.Drawing.Color.FromArgb(40, 60, 90), TabStop = false,
                Name = "hint",
            };
            // Inside the left panel the tree fills the space and the status box docks to the
            // bottom.
            Control leftSide = new Panel { Dock = DockStyle.Fill };
            leftSide.Controls.Add(_list);
            leftSide.Controls.Add(_status);
            // Panel1 keeps its width while the form resizes, and the fit action below then sets it
            // explicitly.
            var split = new SplitContainer { Dock = DockStyle.Fill, Name = "split", FixedPanel = FixedPanel.Panel1 };
            _previewPanel.Controls.Add(_preview);
            _previewPanel.Controls.Add(sampleBar);
            _right.Controls.Add(_previewPanel);
            split.Panel1.Controls.Add(leftSide);
            split.Panel2.Controls.Add(_right);
            _preview.RightToLeft = RightToLeft.No;
            // WinForms docks later-added controls at the outer edge, so from the top the order is:
            // header, toolbar, tabs, hint, and the split fills the rest.
            Controls.Add(split); Controls.Add(hint); Controls.Add(_tabs); Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.printGallery")));

            // List width is 30% of the split, clamped between Ui.Px(200) and Ui.Px(320). If Ui.Px
            // returns its argument: 800 gives 240, 1500 gives 450 capped to 320, 500 gives 150
            // raised to 200. The change is skipped when it would squeeze Panel2 below its minimum
            // or differs by 2 px or less.
            Action fit = () =>
            {
                if (split.Width <= 0) return;
                int want = Math.Max(Ui.Px(200), Math.Min(Ui.Px(320), split.Width * 30 / 100));
                if (want < split.Width - split.Panel2MinSize && Math.Abs(split.SplitterDistance - want) > 2)
                    split.SplitterDistance = want;
            };
            Load += (s, e) => fit();
            Resize += (s, e) => fit();
            // Same unsaved-original guard as tab selection and closing.
            _list.BeforeSelect += (s, e) => { if (!LeaveOriginal()) e.Cancel = true; };
            // Only picked nodes carry a Tag; the "ready" and "mine" headers do not, so selecting
            // one clears the current state and blanks the preview.
            _list.AfterSelect += (s, e) =>
            {
                if (e.Node != null && e.Node.Tag != null) OnPick(e.Node.Tag);
                else { _orig = false; _curId = 0; _cur = null; ShowPreviewPanel(); _preview.Document = null; UpdateState(); }
            };
            FormClosing += (s, e) => { if (!LeaveOriginal()) e.Cancel = true; };
            // Double-click and Enter open only tagged nodes, never the headers.
            _list.NodeMouseDoubleClick += (s, e) => { if (e.Node != null && e.Node.Tag != null) OpenSelected(); };
            _list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return && _list.SelectedNode != null && _list.SelectedNode.Tag != null) { e.Handled = true; OpenSelected(); } };
            // The tooltip and the context menu are not in Controls, so they are disposed here when
            // the form closes.
            FormClosed += (s, e) => { _tip.Dispose(); _moreMenu.Dispose(); };
            // F5 acts only while the big-preview button is visible, i.e. when a gallery or stored
            // template is selected.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } else if (e.KeyCode == Keys.F5 && _big.Visible) { e.Handled = true; _big.PerformClick(); } };
            FillList(null);
        }

        /// <summary>
        /// Rebuilds the tree from scratch. select may be an int template id, a string node Name
        /// (gallery key, "orig", "tpl" + id), or null. Anything unmatched selects the original
        /// node. Node tags are "orig", a GalleryEntry or an int id, and OnPick dispatches on
        /// exactly these.
        /// </summary>
        private void FillList(object select)
        {
            _list.BeginUpdate();
            _list.Nodes.Clear();
            var orig = new TreeNode(L.T("gal.originalNode"))
            {
                Name = "orig", Tag = "orig", NodeFont = Ui.BoldFont,
                ToolTipText = L.T(OriginalDescKey),
            };
            _list.Nodes.Add(orig);
            var ready = _list.Nodes.Add("ready", L.T("gal.ready"));
            ready.NodeFont = Ui.BoldFont;
            // Gallery entries are filtered by edition and current family; the node Name is the
            // entry key, so a string selection or Compare can find it with Nodes.Find.
            foreach (var e in PrintGallery.ForEdition(Editions.Current.Id).Where(x => x.Family == _family))
                ready.Nodes.Add(new TreeNode(e.NameAr + "  (" + PaperText(e.Paper) + ")") { Tag = e, ToolTipText = e.DescriptionAr, Name = e.Key });
            var mine = _list.Nodes.Add("mine", L.T("gal.mine"));
            mine.NodeFont = Ui.BoldFont;
            TreeNode sel = null;
            // A database failure here is logged and leaves "mine" empty, while the original and
            // gallery nodes still show.
            try
            {
                // Ids of templates with at least one Published version. A template with only a
                // draft, e.g. id 7, gets the " · " draft-only suffix in its label.
                var published = new HashSet<int>(S.Db.Query(
                    "SELECT DISTINCT TemplateId FROM PrintTemplateVersions WHERE Status=?",
                    r => Db.I(r, "TemplateId"), "Published"));
                foreach (var t in TemplateStore.List(S.Db, _family))
                {
                    var draftOnly = !published.Contains(t.Id);
                    var n = new TreeNode(t.Name + "  (" + PaperText(t.Paper) + (draftOnly ? " · " + L.T("gal.draftOnly") : "") + ")")
                        { Tag = t.Id, Name = "tpl" + t.Id };
                    mine.Nodes.Add(n);
                    // An int selection is matched while the nodes are built.
                    if (select is int && (int)select == t.Id) sel = n;
                }
            }
            catch (Exception ex) { Ui.LogError(ex); }
            // A string selection is searched by node Name through the whole tree, including child
            // nodes.
            if (select is string) sel = _list.Nodes.Find((string)select, true).FirstOrDefault();
            _list.ExpandAll();
            _list.EndUpdate();
            _list.ShowNodeToolTips = true;
            // Assigning SelectedNode goes through the tree's select events once it has a handle,
            // so a refill normally ends in OnPick for the chosen node.
            _list.SelectedNode = sel ?? orig;
        }

        // عنصر التحكم ذو الاتجاه الثابت من اليمين إلى اليسار يرسم الصفر
        // الزائد بعد الصفيحة بسبب أنه لا يعرف أن نص كل عنصر منعزل.
        // الغلاف يتكفل بالصفيحة نفسها، فلا يلزم لفٌّ آخر.
        public static string PaperText(string p)
        {
            // Only the two roll sizes are translated and wrapped in left-to-right marks. Any other
            // value, e.g. "A4", or null, passes through unchanged.
            return p == "Roll80" ? "\u200E" + L.T("gal.roll80") + "\u200E"
                 : p == "Roll58" ? "\u200E" + L.T("gal.roll58") + "\u200E"
                 : p;
        }

        /// <summary>
        /// Dispatches on the tag type set by FillList. The paper box is cleared first, so it only
        /// ever lists options for a gallery entry. For an A4 entry, A5 and Letter are added when
        /// the family allows them. Any other paper gets a single option, which UpdateState then
        /// hides.
        /// </summary>
        private void OnPick(object tag)
        {
            _orig = Equals(tag, "orig");
            _paperBox.Items.Clear();
            if (_orig)
            {
                _curId = 0; _cur = null;
                ShowOriginal();
                UpdateState();
                return;
            }
            ShowPreviewPanel();
            if (tag is GalleryEntry)
            {
                var e = (GalleryEntry)tag;
                _curId = 0;
                _cur = e.Build();
                var opts = new List<Ui.Opt> { new Ui.Opt(e.Paper, PaperText(e.Paper)) };
                if (e.Paper == "A4")
                    foreach (var p in new[] { "A5", "Letter" })
                        if (TplFamily.Def(e.Family).AllowsPaper(p)) opts.Add(new Ui.Opt(p, p));
                Ui.Fill(_paperBox, opts, false);
                _paperBox.SelectedIndex = 0;
                RefreshPreview();
                UpdateState();
            }
            else Show((int)tag);
        }

        // قالب المنشأة: المنشور الحالي إن وُجد، وإلا المسودة.
        private void Show(int templateId)
        {
            // The version is cloned so that previews and later edits work on this form's own copy.
            // With neither a published version nor a draft, _cur stays null and the preview is
            // blanked.
            Ui.Run(() =>
            {
                _curId = templateId;
                var v = TemplateStore.LatestPublished(S.Db, templateId) ?? TemplateStore.DraftOf(S.Db, templateId);
                _cur = v == null ? null : TemplateJson.Clone(v.Template);
                RefreshPreview();
                UpdateState();
            });
        }

        private bool LeaveOriginal()
        {
            // Returns true when leaving is allowed. The prompt appears only while the original
            // node is shown and the embedded form exists and is dirty. In test mode it returns
            // true without saving or discarding.
            if (!_orig || _layout == null || _layout.IsDisposed || !_layout.Dirty) return true;
            if (Ui.TestMode) return true;
            var r = MessageBox.Show(this, L.T("gal.saveOriginal"), L.T("app.name"),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1,
                L.Arabic ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);
            if (r == DialogResult.Cancel) return false;
            // Yes saves, No discards; Cancel has already returned false, so the user stays where
            // they are.
            if (r == DialogResult.Yes) _layout.SaveCurrent(); else _layout.DiscardChanges();
            return true;
        }

        // الفرع الذي ليس من نوع المستند لا يُحوَّل إلى قالب مستند، إذ ليس
        // عليه مستند يُنسخ.
        private bool NotDocument { get { var d = TplFamily.Def(_family); return d != null && d.Kind != "Document"; } }

        // النص الموصوف بالنموذج الأصلي يتبع الفرع: فَصْل وقبض لا يشاركان
        // نص إذن الصرف في الوصف نفسه.
        private string OriginalDescKey
        {
            get
            {
                // The frame check runs before the slip check, so a family matching both gets the
                // frame text.
                return TplFamily.IsFrame(_family) ? "gal.originalDescFrame"
                     : TplFamily.IsSlip(_family) ? "gal.originalDescSlip" : "gal.originalDesc";
            }
        }

        private void ShowOriginal()
        {
            // "SI" is used only when the family lists no document types.
            var first = TplFamily.DocTypes(_family).FirstOrDefault() ?? "SI";
            // Without settings.edit or print.design, the original node shows only an empty
            // preview.
            if (!S.Can("settings.edit") && !S.Can("print.design"))
            {
                ShowPreviewPanel();
                _preview.Document = null;
                return;
            }
            if (TplFamily.IsFrame(_family))
            {
                ShowPreviewPanel();
                // The frame preview always uses the fixed "short" report sample, so the sample bar
                // is hidden; it would have no effect.
                _pbar.Visible = false;
                try
                {
                    var sd = PrintSamples.Report(_family, "short");
                    _preview.Document = new TablePrinter(sd.Report.Report)
                        { PrintController = new System.Drawing.Printing.PreviewPrintController() };
                    _preview.InvalidatePreview();
                }
                catch (Exception ex) { Ui.LogError(ex); _preview.Document = null; }
                return;
            }
            if (NotDocument)
            {
                // من دون هذا يبقى محرّر الإعدادات المعروض لنمط فاتورة آخر.
                ShowPreviewPanel();
                _preview.Document = null;
                _pbar.Visible = false;
                return;
            }
            // Created once as a non-top-level child filling _right. Later picks only narrow its
            // document types and switch to the family's first type.
            if (_layout == null || _layout.IsDisposed)
            {
                _layout = new PrintLayoutForm(first, true, TplFamily.DocTypes(_family)) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill, Name = "originalSettings" };
                _right.Controls.Add(_layout);
                _layout.Show();
            }
            else { _layout.LimitDocTypes(TplFamily.DocTypes(_family)); _layout.ShowDocType(first); }
            _previewPanel.Visible = false;     // معاينته ملك للنموذج لا للعيّنة
            _layout.Visible = true; _layout.BringToFront();
        }

        /// <summary>
        /// Counterpart of the last ShowOriginal branch. It also re-shows the sample bar that the
        /// frame and non-document branches hide.
        /// </summary>
        private void ShowPreviewPanel()
        {
            if (_layout != null && !_layout.IsDisposed) _layout.Visible = false;
            _previewPanel.Visible = true;
            if (_pbar != null) _pbar.Visible = true;
        }

        /// <summary>
        /// Frame families get two report samples, others four. The previous key is reselected when
        /// it still exists (e.g. "long" survives a switch), otherwise the first item is taken.
        /// </summary>
        private void FillSamples()
        {
            var cur = Ui.StrVal(_sample);
            if (TplFamily.IsFrame(_family))
                Ui.Fill(_sample, new[] { new Ui.Opt("std", L.T("gal.sampleReport")), new Ui.Opt("long", L.T("gal.sampleReportLong")) }, false);
            else
                Ui.Fill(_sample, new[] { new Ui.Opt("std", L.T("gal.sampleStandard")), new Ui.Opt("simp", L.T("gal.sampleSimplified")), new Ui.Opt("note", L.T("gal.sampleNote")), new Ui.Opt("long", L.T("gal.sampleLong")) }, false);
            Ui.Select(_sample, cur);
            if (_sample.SelectedIndex < 0) _sample.SelectedIndex = 0;
        }
        private string SampleKind { get { return Ui.StrVal(_sample) ?? "std"; } }

        /// <summary>
        /// Must only run with _cur set; Lay checks that first. Fiscal families: "std" becomes
        /// Standard only if the template's Kinds include it; "note" uses type SR with the note
        /// sample; "long" uses long60. Example: Kinds without Standard and sample std gives
        /// Make("Simplified", "SI", "short", phase2). Non-fiscal roll frame templates with "long"
        /// get the variant "roll.long60".
        /// </summary>
        private PrintData SampleData()
        {
            var kind = SampleKind;
            bool standard = kind == "std" && _cur.Kinds.Contains("Standard");
            var d = TplFamily.Fiscal(_cur.Family)
                ? PrintSamples.Make(standard ? "Standard" : "Simplified", kind == "note" ? "SR" : "SI",
                    kind == "long" ? "long60" : kind == "note" ? "note" : "short",
                    PrintRules.Phase2On(S.Db))
                : PrintSamples.Make(_cur.Family, "", _cur.DocTypes.FirstOrDefault() ?? TplFamily.DocTypes(_cur.Family)[0],
                    (_cur.Roll && TplFamily.IsFrame(_cur.Family) ? "roll." : "") + (kind == "long" ? "long60" : "short"), false);
            try
            {
                // Template images, keyed by hash, overwrite same-key sample images. A load failure
                // is swallowed, so the preview still renders without them.
                foreach (var kv in TemplateImages.Load(S.Db, TemplateImages.HashesOf(_cur)))
                    d.Images[kv.Key] = kv.Value;
            }
            catch (Exception) { }
            try
            {
                var head = CompanyHeader.Current(S.Db);
                d.Values["Company.NameAr"] = head.NameAr;
                d.Values["Company.NameEn"] = head.NameEn;
                d.Values["Company.Address"] = head.AddressAr;
                d.Values["Company.VatNo"] = head.VatNo;
                d.Values["Company.CrNo"] = head.CrNo;
                d.Values["Company.Phone"] = head.Phone;
                d.Logo = Logo();
            }
            catch (Exception) { }           // بيانات ناقصة: تظهر خانات فارغة، لا تعطّل المعاينة
            return d;
        }

        private byte[] Logo()
        {
            // Any failure yields null, so previews simply run without a logo.
            try { return CompanyService.GetLogo(S.Db); } catch (Exception) { return null; }
        }

        private Dictionary<string, byte[]> Images()
        {
            // Null when no template is selected or loading fails; the result goes straight to
            // DisplayListDocument.Images.
            try { return _cur == null ? null : TemplateImages.Load(S.Db, TemplateImages.HashesOf(_cur)); }
            catch (Exception) { return null; }
        }

        // معاينة القالب المعروض: البيانات التجريبية + شرائط المجموعات الفعلية.
        private DisplayList Lay()
        {
            if (_cur == null) return null;
            var data = SampleData();
            // Only a null _cur makes this return null. Layout exceptions propagate: RefreshPreview
            // catches them, and the big preview runs through Ui.Run.
            return Pelralin.Core.Printing.LayoutEngine.Lay(ReportFrames.ForSample(_cur, data), data, M,
                new LayoutOptions { ReserveMarker = true });
        }

        /// <summary>
        /// Failures are logged and their message goes to the status box instead of propagating, so
        /// sample, paper or selection changes do not throw out of their event handlers.
        /// </summary>
        private void RefreshPreview()
        {
            try
            {
                var dl = Lay();
                if (dl == null) { _preview.Document = null; return; }
                var prev = new DisplayListDocument(dl, Logo(), _cur.Name)
                    { PrintController = new System.Drawing.Printing.PreviewPrintController(), Images = Images() };
                _preview.Document = prev;
                _preview.InvalidatePreview();
            }
            catch (Exception ex) { Ui.LogError(ex); _status.Text = L.T("gal.noPreview", ex.Message); }
        }

        /// <summary>
        /// Queries the database on every read.
        /// </summary>
        private bool Published { get { return _curId > 0 && TemplateStore.LatestPublished(S.Db, _curId) != null; } }
        private bool Assigned { get { return _curId > 0 && TemplateStore.Assignments(S.Db).Any(a => a.TemplateId == _curId); } }

        /// <summary>
        /// Three modes: original (_orig), gallery (_curId 0 with _cur) and stored (_curId &gt; 0
        /// with _cur). Example: Use on a gallery entry needs print.default, print.design and
        /// print.publish; on a stored template it needs print.default and an existing published
        /// version.
        /// </summary>
        private void UpdateState()
        {
            var galleryMode = !_orig && _curId == 0 && _cur != null;
            var mineMode = !_orig && _curId > 0 && _cur != null;
            var canDesign = S.Can("print.design");
            var canPublish = S.Can("print.publish");
            var canDef = S.Can("print.default");
            _convert.Visible = _orig && canDesign && !NotDocument;
            _design.Visible = (galleryMode || mineMode) && canDesign;
            _use.Visible = canDef && (galleryMode && canDesign && canPublish || mineMode && Published);
            _remove.Visible = mineMode && canDef && TemplateStore.Removable(S, _curId).Count > 0;
            _big.Visible = galleryMode || mineMode;
            // خيار الصفيحة للمعرض؛ حين لا يمكن اختيار بديل (لوحات/استعلام)
            // لا يظهر خيار من عنصر واحد.
            _paperLbl.Visible = _paperBox.Visible = galleryMode && _paperBox.Items.Count > 1;
            // SetMoreItems also refreshes item availability, and More is hidden when no item is
            // available.
            _more.Visible = SetMoreItems();
            foreach (Control b in new Control[] { _convert, _design, _use, _remove, _big, _more, _paperBox })
                b.Enabled = true;   // تظهر الزرّ فقط إن كان متاحاً لك
            if (_orig)
            {
                _status.Text = L.T(OriginalDescKey);
                return;
            }
            // A header node, or a stored template with no version, leaves the status empty.
            if (_cur == null) { _status.Text = ""; return; }
            if (galleryMode)
            {
                var e = PrintGallery.Get(_cur.SystemKey);
                _status.Text = e == null ? "" : e.DescriptionAr;
                return;
            }
            var pub = TemplateStore.LatestPublished(S.Db, _curId);
            var asg = TemplateStore.Assignments(S.Db).Where(a => a.TemplateId == _curId).ToList();
            // When the gallery reports a newer version for this stored template, a star line
            // naming that entry is appended.
            var upd = PrintGallery.UpdateAvailable(S.Db, _curId);
            var pubText = pub != null ? L.T("gal.published", pub.VersionNo) : L.T("gal.draftOnly");
            var asgText = asg.Count == 0 ? L.T("gal.notAssigned")
                : L.T("gal.assigned", string.Join("، ", asg.Select(a => AssignText(a)).ToArray()));
            _status.Text = pubText + Environment.NewLine + asgText
                + (upd != null ? Environment.NewLine + "★ " + L.T("gal.updateAvailable") + " (" + upd.NameAr + ")" : "");
        }

        /// <summary>
        /// Export needs a stored template and print.transfer. Import needs print.transfer and
        /// print.design whatever is selected. Compare and ignore appear only when the gallery has
        /// an update for the stored template, and ignore also needs print.design.
        /// </summary>
        private bool SetMoreItems()
        {
            var mine = !_orig && _curId > 0 && _cur != null;
            var upd = mine ? PrintGallery.UpdateAvailable(S.Db, _curId) : null;
            _miExport.Available = mine && S.Can("print.transfer");
            _miImport.Available = S.Can("print.transfer") && S.Can("print.design");
            _miCompare.Available = upd != null;
            _miIgnore.Available = upd != null && S.Can("print.design");
            return _miExport.Available || _miImport.Available || _miCompare.Available || _miIgnore.Available;
        }

        private string AssignText(TplAssignment a)
        {
            // Scope "W" shows the device key, "U" looks up the user name, and any other value
            // reads as company-wide.
            var scope = a.Scope == "W" ? L.T("gal.scopeDevice") + " (" + a.ScopeKey + ")"
                : a.Scope == "U" ? L.T("gal.scopeUserOf", UserName(a.ScopeKey))
                : L.T("gal.scopeCompany");
            // Slip and frame families are named by their tab text; a frame on the Receipt channel
            // is also marked as cashier reports.
            if (TplFamily.IsSlip(a.Family) || TplFamily.IsFrame(a.Family))
                return L.T("gal.tab." + a.Family) + (TplFamily.IsFrame(a.Family) && a.Channel == "Receipt" ? " (" + L.T("rf.cashierReports") + ")" : "") + " / " + scope;
            // Example: DocType "*" with scope "U" and key "5" reads as all-documents / kind text /
            // user-of with the name of user 5.
            var doc = a.DocType == "*" ? L.T("gal.docsAll") : DocType.Get(a.DocType).Name(L.Arabic);
            return doc + " / " + TemplateStore.KindText(a.Kind) + " / " + scope;
        }

        private string UserName(string id)
        {
            try
            {
                // The key is parsed with the invariant culture. A bad number, a failed query or a
                // missing row all fall back to showing the raw id.
                var n = S.Db.Scalar("SELECT UserName FROM Users WHERE Id=?", int.Parse(id, System.Globalization.CultureInfo.InvariantCulture));
                return n == null ? id : n.ToString();
            }
            catch (Exception) { return id; }
        }

        private void OpenSelected()
        {
            // Every branch below needs print.design.
            if (!S.Can("print.design")) return;
            if (_orig)
            {
                if (NotDocument || _layout == null || _layout.IsDisposed) return;
                Ui.Run(() =>
                {
                    // Turns the embedded original settings into a new stored template, then
                    // refills the list to select it before opening it.
                    var id = _layout.CreateConvertedTemplate();
                    var t = TemplateStore.Get(S.Db, id);
                    FillList(id);
                    OpenDesigner(id, L.T("lay.converted", t == null ? "" : t.Name));
                });
                return;
            }
            if (_cur == null) return;
            // A stored template opens directly; a gallery entry is copied first, and if a copy
            // already exists the message says it was opened instead.
            if (_curId > 0) { OpenDesigner(_curId, null); return; }
            Ui.Run(() =>
            {
                bool existing;
                var id = CopyGallery(out existing);
                FillList(id);
                OpenDesigner(id, L.T(existing ? "gal.openedExisting" : "gal.copied", TemplateStore.Get(S.Db, id).Name));
            });
        }

        private int CopyGallery(out bool existing)
        {
            // A paper is passed only while the picker is visible, i.e. it offers more than one
            // paper; null keeps the entry's own paper.
            var pp = _paperBox.Visible ? Ui.StrVal(_paperBox) : null;
            return TemplateStore.CopyFromGallery(S, _cur.SystemKey, pp, M, out existing);
        }

        /// <summary>
        /// Inside the main MDI window the designer is opened through main.Open under the key
        /// "designer" + id; fresh becomes true only if main.Open calls the factory. Outside MDI a
        /// new designer is always created, owned by this form.
        /// </summary>
        private void OpenDesigner(int id, string message)
        {
            Ui.Run(() =>
            {
                var main = MdiParent as MainForm;
                var fresh = false;
                Form f;
                if (main != null)
                    f = main.Open("designer" + id, () => { fresh = true; return new DesignerForm(id); });
                else { f = new DesignerForm(id); fresh = true; f.Show(this); }
                if (fresh)
                    f.FormClosed += (s, e) => { if (!IsDisposed) FillList(id); };
                var d = f as DesignerForm;
                if (d != null && message != null) d.SayInfo(message);
            });
        }

        /// <summary>
        /// Gallery entries are copied before assigning. If the template has no published version,
        /// nothing is assigned: the list is refreshed and the status says it was not used.
        /// </summary>
        private void UseSelected()
        {
            if (_cur == null || _orig) return;
            using (var dlg = new AssignDialog(_cur, true))
            {
                // In test mode with the hook set, the hook replaces ShowDialog and the OK check is
                // skipped.
                if (Ui.TestMode && TestAssign != null) TestAssign(dlg);
                else if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() =>
                {
                    bool existing;
                    var id = _curId > 0 ? _curId : CopyGallery(out existing);
                    if (TemplateStore.LatestPublished(S.Db, id) == null)
                    {
                        FillList(id);
                        _status.Text = L.T("gal.usedNot", TemplateStore.Get(S.Db, id).Name);
                        return;
                    }
                    // Roll templates are assigned on the Receipt channel, all others on Doc.
                    var channel = _cur.Roll ? "Receipt" : "Doc";
                    // "*" for both document type and kind hands the whole scope to UseFor; any
                    // narrower choice goes through Holder and Assign below.
                    if (dlg.DocTypeValue == "*" && dlg.KindValue == "*")
                        TemplateStore.UseFor(S, id, dlg.ScopeValue);
                    else
                    {
                        var fam = TemplateStore.Get(S.Db, id).Family;
                        var replaced = TemplateStore.Holder(S.Db, fam, dlg.DocTypeValue, dlg.KindValue, channel, dlg.ScopeValue, S.User.Id);
                        // Holder returns the template currently filling that slot. A positive id
                        // different from this one means another template is replaced, and the user
                        // must confirm outside test mode.
                        var old = replaced > 0 && replaced != id ? TemplateStore.Get(S.Db, replaced) : null;
                        if (old != null && !Ui.TestMode && !Ui.Confirm(L.T("gal.replaces", old.Name))) return;
                        TemplateStore.Assign(S, dlg.DocTypeValue, dlg.KindValue, channel, dlg.ScopeValue, id, replaced);
                    }
                    FillList(id);
                    // The success line is prepended above the status that FillList just produced.
                    _status.Text = L.T("gal.used", TemplateStore.Get(S.Db, id).Name, dlg.ScopeText) + Environment.NewLine + _status.Text;
                });
            }
        }

        private void StopUsing()
        {
            // Only stored templates can stop being used; gallery entries and the original have
            // _curId 0.
            if (_curId == 0) return;
            Ui.Run(() =>
            {
                var n = TemplateStore.StopUsing(S, _curId);
                FillList(_curId);
                // The removed message appears only when StopUsing reports a positive count.
                if (n > 0) _status.Text = L.T("gal.removedOk") + Environment.NewLine + _status.Text;
            });
        }

        private void ShowPreviewOnly(System.Drawing.Printing.PrintDocument doc)
        {
            using (var dlg = new PrintPreviewDialog { Document = doc, UseAntiAlias = true, WindowState = FormWindowState.Maximized, ShowIcon = false })
            {
                try
                {
                    // Hides the first item of every tool strip directly inside the dialog before
                    // it is shown.
                    foreach (Control c in dlg.Controls)
                    {
                        var ts = c as ToolStrip;
                        if (ts != null && ts.Items.Count > 0) ts.Items[0].Visible = false;
                    }
                    dlg.RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;
                    dlg.RightToLeftLayout = L.Arabic;
                    if (Ui.TestMode) return;   // قبل فتح النافذة، وإلا بقي كيان حيّ في وقت الاختبار
                    dlg.ShowDialog(this);
                }
                finally { dlg.Dispose(); }
            }
        }

        private void Export()
        {
            // Only stored templates export. The file name is the template name with characters
            // invalid in file names replaced by underscores, plus .mhtpl.
            if (_curId == 0) return;
            var name = AppPathsSafe(_cur.Name) + ".mhtpl";
            if (Ui.TestMode) return;
            System.Action act = null;
            using (var sd = new SaveFileDialog { Filter = L.T("gal.fileFilter"), FileName = name })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                act = () =>
                {
                    var json = TemplateTransfer.Export(S, _curId);
                    // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                    File.WriteAllText(sd.FileName, json, new System.Text.UTF8Encoding(false));
                    _status.Text = L.T("gal.exported", sd.FileName);
                };
                Ui.Run(act);
            }
        }

        private static string AppPathsSafe(string n)
        {
            // Example on Windows: "A/B:C" becomes "A_B_C".
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n;
        }

        private void Import()
        {
            if (Ui.TestMode) return;
            System.Action act = null;
            using (var od = new OpenFileDialog { Filter = L.T("gal.fileFilter") })
            {
                if (od.ShowDialog(this) != DialogResult.OK) return;
                act = () =>
                {
                    // Oversized files are rejected before the file is read, with a
                    // BusinessException.
                    if (new FileInfo(od.FileName).Length > 25165824L)
                        throw new BusinessException(L.T("err.tplFile"));
                    var json = File.ReadAllText(od.FileName, System.Text.Encoding.UTF8);
                    LintResult lint;
                    // Reencode is passed to the importer as a delegate; lint receives problems
                    // found in the imported template.
                    var id = TemplateTransfer.Import(S, json, M, TemplateImageTools.Reencode, out lint);
                    var t = TemplateStore.Get(S.Db, id);
                    // If the template belongs to another family, that tab is selected first so
                    // FillList can find its node.
                    if (t != null && t.Family != _family) ShowFamily(t.Family);
                    FillList(id);
                    _status.Text = L.T("gal.importedDraft", t == null ? "" : t.Name)
                        + (lint.Ok ? "" : Environment.NewLine + L.T("gal.importedLint") + Environment.NewLine
                            + string.Join(Environment.NewLine, lint.Errors.Take(6).Select(x => "• " + x.Message).ToArray()));
                };
                Ui.Run(act);
            }
        }

        private void Compare()
        {
            // Selecting the gallery entry by its key puts the newer gallery version in the
            // preview.
            var e = _curId > 0 ? PrintGallery.UpdateAvailable(S.Db, _curId) : null;
            if (e == null) return;
            FillList(e.Key);
        }

        // ---------- اختبار ----------
        public string StatusText { get { return _status.Text; } }
        public Tpl Current { get { return _cur; } }
        public TreeView List { get { return _list; } }
        public TabControl FamilyTabs { get { return _tabs; } }
        public bool IsOriginal { get { return _orig; } }
        /// <summary>
        /// An unknown family name (no tab with that Name) is ignored.
        /// </summary>
        public void ShowFamily(string family)
        {
            var tab = _tabs.TabPages[family];
            if (tab != null)
            {
                _tabs.SelectedTab = tab;
                // Normally the tab event has already switched _family and refilled the list; this
                // covers the case where it did not, without filling twice.
                if (_family != family) { _family = family; FillList(null); }
            }
        }
        /// <summary>
        /// Keys are "tpl" + id, "orig" or a gallery key. The owning family's tab is selected first
        /// so the node exists; a non-numeric "tpl" suffix makes int.Parse throw.
        /// </summary>
        public void SelectKey(string key)
        {
            if (key.StartsWith("tpl"))
            {
                var t = TemplateStore.Get(S.Db, int.Parse(key.Substring(3), System.Globalization.CultureInfo.InvariantCulture));
                if (t != null) ShowFamily(t.Family);
            }
            else if (key != "orig")
            {
                var e = PrintGallery.Get(key);
                if (e != null) ShowFamily(e.Family);
            }
            var n = _list.Nodes.Find(key, true).FirstOrDefault();
            if (n != null)
            {
                // عند تغيير العنصر يرقّيه الحدث (ويفجّر النموذج Dirty أحياناً)؛
                // الانتقال إلى العنصر عينه يعيد العرض مباشرة.
                if (ReferenceEquals(_list.SelectedNode, n)) OnPick(n.Tag);
                else _list.SelectedNode = n;
            }
        }
        /// <summary>
        /// Maps the name of each visible button to its Enabled state; menu items count only while
        /// More is visible and the item is available. The paper picker is not included.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, bool> ButtonStates()
        {
            var map = new System.Collections.Generic.Dictionary<string, bool>();
            foreach (Control b in new Control[] { _convert, _design, _use, _remove, _big, _more })
                if (b.Visible) map[b.Name] = b.Enabled;
            foreach (var mi in new[] { _miExport, _miImport, _miCompare, _miIgnore })
                if (_more.Visible && mi.Available) map[mi.Name] = mi.Enabled;
            return map;
        }
        public System.Collections.Generic.List<string> VisibleButtons()
        {
            return new System.Collections.Generic.List<string>(ButtonStates().Keys);
        }
        /// <summary>
        /// False for hidden buttons and for unknown names.
        /// </summary>
        public bool ButtonEnabled(string name) { bool e; return ButtonStates().TryGetValue(name, out e) && e; }
        public void TestOpen() { OpenSelected(); }
        public void TestUse() { UseSelected(); }
        public void TestStopUsing() { StopUsing(); }
    }
}
