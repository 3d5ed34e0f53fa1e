/*
 * Collects item/unit label requests in a grid, lets the user edit a label layout template,
 * previews the labels and sends them to a printer or a PDF file. Each grid row carries its
 * LabelRequest in Tag, and the copies cell is the editable copy count that Requests() writes back
 * into those objects. Every user edit goes through Changed(), which restarts a 350 ms timer; its
 * tick calls RefreshAll, which builds a template from the screen with Read, resolves label data
 * through LabelService, refills the grid's read-only cells and redraws the preview. _loading is
 * raised while the code itself writes controls, so those writes neither schedule refreshes nor
 * reload templates. Printing and PDF export call the same Build path as the preview, so they use
 * the settings currently on screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class LabelPrintForm : Form
    {
        /// <summary>
        /// One row per item/unit pair; Tag holds the LabelRequest, and every column except copies
        /// is rewritten by RefreshAll.
        /// </summary>
        readonly DataGridView _grid;
        readonly ComboBox _tpl, _kind, _priceType, _font;
        readonly NumericUpDown _pw, _ph, _lw, _lh, _cols, _rows, _mt, _mb, _ml, _mr, _hg, _vg;
        readonly NumericUpDown _fCompany, _fName, _fPrice, _fDigits, _barH, _module;
        readonly CheckBox _land, _showCompany, _showName, _showPrice, _showVat, _incVat, _border;
        readonly PrintPreviewControl _preview;
        readonly NumericUpDown _page;
        readonly Label _status;
        /// <summary>
        /// Debounce timer: each Changed restarts it, so a burst of edits within 350 ms leads to a
        /// single RefreshAll.
        /// </summary>
        readonly System.Windows.Forms.Timer _refresh = new System.Windows.Forms.Timer { Interval = 350 };
        /// <summary>
        /// Template last loaded from the database; Read clones it and overlays the screen values,
        /// so fields the form does not edit, such as Name and PrinterName, come from here; it is
        /// null until the first LoadTemplate.
        /// </summary>
        LabelTemplate _cur;
        /// <summary>
        /// Raised while code fills controls, so their change events neither schedule a refresh nor
        /// trigger a template reload.
        /// </summary>
        bool _loading;
        readonly TextBox _scan;
        readonly NumericUpDown _scanCopies;

        /// <summary>
        /// Reads AppState.Session on every access rather than caching it.
        /// </summary>
        Pelralin.Core.Services.Session S { get { return AppState.Session; } }

        /// <summary>
        /// The step follows the decimal places: 0 decimals step by 1, 1 decimal by 0.5, 2 decimals
        /// by 0.01; for example N(0.13m, 1, 2) for the module width steps by 0.01.
        /// </summary>
        static NumericUpDown N(decimal min, decimal max, int dec)
        {
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, DecimalPlaces = dec,
                Increment = dec == 0 ? 1m : dec == 1 ? 0.5m : 0.01m,
                Width = 80, RightToLeft = RightToLeft.No, Margin = new Padding(3), Anchor = AnchorStyles.Left
            };
        }
        /// <summary>
        /// Checkbox whose caption is L.T(key).
        /// </summary>
        static CheckBox C(string key)
        {
            return new CheckBox
            {
                Text = global::Pelralin.Core.Localization.L.T(key),
                AutoSize = true, Margin = new Padding(3, 4, 3, 2)
            };
        }

        public LabelPrintForm()
        {
            Ui.Prepare(this, "frm.labels");
            S.Demand("items.print");

            #region top bar — template
            _tpl = Ui.Combo(230);
            _kind = Ui.Combo(170);
            Ui.Fill(_kind, new[] { "Thermal", "Sheet" }.Select(k => new Ui.Opt(k, L.T("lbl.labelKind." + k))), false);
            _priceType = Ui.Combo(150);
            // Sale and Min are always offered; the other price bases appear only when the session
            // Can("view.levelPrices").
            Ui.Fill(_priceType, PriceService.Bases.Where(k => k == "Sale" || k == "Min" || AppState.Session.Can("view.levelPrices"))
                .Select(k => new Ui.Opt(k, L.T("lbl.priceType." + k))), false);
            _font = Ui.Combo(150);
            // Offers only those of the six listed families that are installed; the font collection
            // is disposed once the names are copied out.
            using (var ff = new System.Drawing.Text.InstalledFontCollection())
                Ui.Fill(_font, ff.Families.Select(ff2 => ff2.Name)
                    .Where(n => n == "Segoe UI" || n == "Tahoma" || n == "Arial" || n == "Calibri"
                              || n == "Traditional Arabic" || n == "Simplified Arabic")
                    .Select(n => new Ui.Opt(n, n)), false);

            var top = Ui.Bar(DockStyle.Top);
            top.Controls.Add(Ui.Lbl("lbl.labelTemplate", false));
            top.Controls.Add(_tpl);
            // Without "settings.edit" the four template buttons are disabled, while item editing,
            // preview and printing stay available.
            var canEdit = S.Can("settings.edit");
            foreach (var d in new[] {
                Ui.Btn("btn.save", (s, e) => SaveTpl(false)),
                Ui.Btn("btn.saveAs", (s, e) => SaveTpl(true)),
                Ui.Btn("btn.setDefault", (s, e) => SetDefault()),
                Ui.Btn("btn.delete", (s, e) => DeleteTpl())})
            { d.Enabled = canEdit; top.Controls.Add(d); }
            #endregion

            #region item list
            _grid = new DataGridView();
            Ui.StyleGrid(_grid);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.Name = "labelItems";
            _grid.Columns.Add(Ui.Col("code", "col.code", 0.8f));
            _grid.Columns.Add(Ui.Col("name", "col.name", 2.2f));
            _grid.Columns.Add(Ui.Col("unit", "col.unit", 0.7f));
            _grid.Columns.Add(Ui.Col("barcode", "lbl.barcode2", 1.3f));
            _grid.Columns.Add(Ui.Col("price", "col.price", 0.8f));
            _grid.Columns.Add(Ui.Col("copies", "lbl.copies", 0.6f, ColKind.Int, false));
            _grid.Columns.Add(Ui.Col("status", "lbl.labelStatus", 1.6f));
            // Only copies edits schedule a refresh, and not while _loading, because RefreshAll
            // writes the other cells itself.
            _grid.CellValueChanged += (s, e) => { if (!_loading && e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "copies") Changed(); };
            // The copies text has its digits normalized and marks stripped before parsing; a
            // number is clamped to 0..999 and unparsable text becomes 1, so "1500" gives 999, "-3"
            // gives 0 and "abc" gives 1.
            _grid.CellParsing += (s, e) =>
            {
                if (_grid.Columns[e.ColumnIndex].Name != "copies") return;
                int n;
                e.Value = int.TryParse(Ui.NormalizeDigits(ItemService.StripMarks(Convert.ToString(e.Value))), out n) ? Math.Max(0, Math.Min(999, n)) : 1;
                e.ParsingApplied = true;
            };
            // Stops a bad cell value from raising an exception out of the grid.
            _grid.DataError += (s, e) => e.ThrowException = false;

            var bottomL = Ui.Bar(DockStyle.Bottom);
            var pickInv = Ui.Btn("btn.labelsFromInvoice", (s, e) => PickInvoice());
            pickInv.Font = Ui.BoldFont;
            bottomL.Controls.Add(pickInv);
            bottomL.Controls.Add(Ui.Btn("btn.addItems", (s, e) => PickItems()));
            bottomL.Controls.Add(Ui.Btn("btn.removeRow", (s, e) => { int i = Ui.SelectedRow(_grid); if (i >= 0) { _grid.Rows.RemoveAt(i); Changed(); } }));
            bottomL.Controls.Add(Ui.Btn("btn.assignBarcode", (s, e) => AssignBarcode()));

            var scanBar = Ui.Bar(DockStyle.Top);
            _scan = Ui.Txt(220);
            _scan.Name = "scan";
            _scan.RightToLeft = RightToLeft.No;
            // Enter adds the scanned code; SuppressKeyPress keeps the key from reaching the text
            // box.
            _scan.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; AddScanned(); } };
            _scanCopies = N(1, 999, 0);
            scanBar.Controls.Add(Ui.Lbl("lbl.scanOrCode", false));
            scanBar.Controls.Add(_scan);
            scanBar.Controls.Add(Ui.Lbl("lbl.copies", false));
            scanBar.Controls.Add(_scanCopies);

            var leftP = new Panel { Dock = DockStyle.Fill };
            leftP.Controls.Add(_grid);
            leftP.Controls.Add(scanBar);
            leftP.Controls.Add(bottomL);
            // Moving the grid to the front makes it dock last, so the scan bar and the bottom bar
            // take their edges first and the grid fills what is left.
            _grid.BringToFront();
            #endregion

            #region template editor
            var setBox = Ui.Form2(2);
            Ui.Add(setBox, "lbl.labelKind", _kind);
            #endregion

            #region size fields
            // Limits in millimetres: page 10–400, label width 15–300, label height 10–300, margins
            // and gaps 0–50; columns 1–20 and rows 1–40.
            _pw = N(10, 400, 1); _ph = N(10, 400, 1);
            _lw = N(15, 300, 1); _lh = N(10, 300, 1);
            _cols = N(1, 20, 0); _rows = N(1, 40, 0);
            _mt = N(0, 50, 1); _mb = N(0, 50, 1); _ml = N(0, 50, 1); _mr = N(0, 50, 1);
            _hg = N(0, 50, 1); _vg = N(0, 50, 1);

            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_land = C("lbl.landscape"));
            Ui.Add(setBox, "lbl.pageSizeMm", Pair(_pw, _ph));
            Ui.Add(setBox, "lbl.labelSizeMm", Pair(_lw, _lh));
            Ui.Add(setBox, "lbl.columnsRows", Pair(_cols, _rows));
            Ui.Add(setBox, "lbl.gapsMm", Pair(_hg, _vg));
            // The margin spinners are laid out in the order top, right, bottom, left.
            Ui.Add(setBox, "lbl.marginsMm", Quad(_mt, _mr, _mb, _ml));
            #endregion

            #region what to show / print
            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_border = C("lbl.printBorder"));
            Ui.Add(setBox, "lbl.priceType", _priceType);
            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_incVat = C("lbl.priceIncludesVat"));
            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_showCompany = C("lbl.showCompanyName"));
            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_showName = C("lbl.showItemName"));
            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_showPrice = C("lbl.showPrice"));
            setBox.Controls.Add(new Label());
            setBox.Controls.Add(_showVat = C("lbl.showVatNote"));
            Ui.Add(setBox, "lbl.font", _font);
            _fCompany = N(4, 30, 1); _fName = N(4, 30, 1); _fPrice = N(4, 30, 1); _fDigits = N(4, 30, 1);
            // The four font sizes are laid out in the order company, name, price, digits, each
            // between 4 and 30.
            Ui.Add(setBox, "lbl.fontSize", Quad(_fCompany, _fName, _fPrice, _fDigits));
            _barH = N(5, 60, 1); _module = N(0.13m, 1, 2);
            Ui.Add(setBox, "lbl.barcodeHeight", _barH);
            Ui.Add(setBox, "lbl.moduleMm", _module);
            #endregion

            #region preview
            _preview = new PrintPreviewControl
            {
                Dock = DockStyle.Fill, UseAntiAlias = true, Zoom = 1.5,
                BackColor = Color.FromArgb(200, 205, 212)
            };
            _page = N(1, 9999, 0);
            var pageBar = Ui.Bar(DockStyle.Top);
            pageBar.Controls.Add(Ui.Lbl("lbl.previewPage", false));
            pageBar.Controls.Add(_page);
            // Each zoom step multiplies or divides by 1.25, held between 0.2 and 6.
            pageBar.Controls.Add(Ui.Btn("btn.zoomIn", (s, e) => _preview.Zoom = Math.Min(6, _preview.Zoom * 1.25)));
            pageBar.Controls.Add(Ui.Btn("btn.zoomOut", (s, e) => _preview.Zoom = Math.Max(0.2, _preview.Zoom / 1.25)));
            // The spinner counts pages from 1, while StartPage counts from 0.
            _page.ValueChanged += (s, e) => _preview.StartPage = (int)_page.Value - 1;
            _preview.RightToLeft = RightToLeft.No;

            _status = new Label { AutoSize = true, Margin = new Padding(8, 8, 8, 4), Font = Ui.BoldFont, UseMnemonic = false };
            var rightP = new Panel { Dock = DockStyle.Fill };
            rightP.Controls.Add(_preview);
            rightP.Controls.Add(pageBar);
            #endregion

            var tabs = new TabControl { Dock = DockStyle.Fill, RightToLeftLayout = L.Arabic };
            var tabItems = new TabPage(L.T("tb.items")) { Padding = new Padding(4) };
            tabItems.Controls.Add(leftP);
            var tabTpl = new TabPage(L.T("lbl.labelTemplate")) { Padding = new Padding(4), AutoScroll = true };
            tabTpl.Controls.Add(setBox);
            setBox.Dock = DockStyle.Top;
            tabs.TabPages.Add(tabItems);
            tabs.TabPages.Add(tabTpl);

            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(tabs);
            split.Panel2.Controls.Add(rightP);

            var actions = Ui.Bar(DockStyle.Bottom);
            var printBtn = Ui.Btn("btn.print", (s, e) => DoPrint());
            printBtn.Font = Ui.BoldFont;
            actions.Controls.Add(printBtn);
            actions.Controls.Add(Ui.Btn("btn.printOtherPrinter", (s, e) => DoPrint(chooser: true)));
            actions.Controls.Add(Ui.Btn("btn.exportPdf", (s, e) => DoPdf()));
            actions.Controls.Add(Ui.Btn("btn.close", (s, e) => Close()));
            actions.Controls.Add(_status);

            // The last control added docks first, so the header sits topmost, the template bar
            // under it, the actions along the bottom, and the split fills the rest.
            Controls.Add(split);
            Controls.Add(actions);
            Controls.Add(top);
            Controls.Add(Ui.Header(L.T("frm.labels")));

            // The splitter position is at least 480 pixels, or half the split's width when that is
            // larger.
            Ui.SplitWhenShown(this, split, () => Math.Max(480, split.Width / 2));

            // Any layout or font change, and the checkbox and combo changes below, schedule a
            // debounced refresh.
            foreach (var n in new[] { _pw, _ph, _lw, _lh, _cols, _rows, _mt, _mb, _ml, _mr, _hg, _vg,
                                      _fCompany, _fName, _fPrice, _fDigits, _barH, _module })
                n.ValueChanged += (s, e) => Changed();
            foreach (var c in new[] { _land, _showCompany, _showName, _showPrice, _showVat, _incVat, _border })
                c.CheckedChanged += (s, e) => Changed();
            foreach (var cb in new[] { _kind, _priceType, _font })
                cb.SelectedIndexChanged += (s, e) => Changed();
            // Skipped while LoadNames refills the list, because LoadNames loads the chosen
            // template itself afterwards.
            _tpl.SelectedIndexChanged += (s, e) => { if (!_loading) LoadTemplate(Ui.StrVal(_tpl)); };
            // Stopping first turns the timer into a one-shot, so RefreshAll runs once per burst of
            // edits.
            _refresh.Tick += (s, e) => { _refresh.Stop(); RefreshAll(); };
            FormClosed += (s, e) => _refresh.Dispose();

            // On first show, the list is filled and the default template is selected and loaded.
            Load += (s, e) => LoadNames(null);
        }

        /// <summary>
        /// Two controls with "×" between them, kept left-to-right so width × height reads the same
        /// way in an Arabic layout.
        /// </summary>
        static FlowLayoutPanel Pair(Control a, Control b)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0), RightToLeft = RightToLeft.No };
            p.Controls.Add(a);
            p.Controls.Add(new Label { Text = "×", AutoSize = true, Margin = new Padding(2, 7, 2, 0) });
            p.Controls.Add(b);
            return p;
        }

        /// <summary>
        /// Narrows every control to 62 pixels and lets the row wrap if space runs out.
        /// </summary>
        static FlowLayoutPanel Quad(params Control[] cs)
        {
            var p = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0), RightToLeft = RightToLeft.No };
            foreach (var c in cs)
            {
                c.Width = 62;
                p.Controls.Add(c);
            }
            return p;
        }

        // ================= 物品 =================
        public void AddItem(int itemId, int copies = 1)
        {
            // An unknown id adds nothing, and no refresh is scheduled.
            var it = new ItemService(S).Get(itemId);
            if (it == null) return;
            // One row per unit of the item, or the base unit alone when the item lists no units; a
            // pair already in the grid is skipped and keeps its copies. For example, an item with
            // three units, one of which is already listed, adds two rows.
            List<int> uids = it.Units.Count > 0 ? it.Units.Select(u => u.UnitId).ToList() : new List<int> { it.BaseUnitId };
            foreach (int uid in uids)
            {
                bool dup = false;
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    var rq = (LabelRequest)row.Tag;
                    if (rq.ItemId == itemId && rq.UnitId == uid) dup = true;
                }
                if (dup) continue;
                int i = _grid.Rows.Add();
                _grid.Rows[i].Tag = new LabelRequest { ItemId = itemId, UnitId = uid, Copies = copies };
                _grid.Rows[i].Cells["copies"].Value = copies;
            }
            Changed();
        }

        /// <summary>
        /// Unlike AddItem, an existing row for the pair has its copies overwritten instead of being
        /// left alone.
        /// </summary>
        public void AddItemUnit(int itemId, int unitId, int copies)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var rq = (LabelRequest)row.Tag;
                if (rq.ItemId == itemId && rq.UnitId == unitId) { rq.Copies = copies; row.Cells["copies"].Value = copies; Changed(); return; }
            }
            int i = _grid.Rows.Add();
            _grid.Rows[i].Tag = new LabelRequest { ItemId = itemId, UnitId = unitId, Copies = copies };
            _grid.Rows[i].Cells["copies"].Value = copies;
            Changed();
        }

        public void AddDocument(int documentId)
        {
            Ui.Run(() =>
            {
                // Inside Ui.Run, an empty result throws a BusinessException; a pair already in the
                // grid gets the document's copy count, and a new row takes the returned request
                // object itself as its Tag.
                var list = LabelService.FromDocument(S, documentId);
                if (list.Count == 0) throw new BusinessException(L.T("err.labelsNoItems"));
                foreach (var q in list)
                {
                    DataGridViewRow dup = null;
                    foreach (DataGridViewRow row in _grid.Rows)
                    {
                        var rq = (LabelRequest)row.Tag;
                        if (rq.ItemId == q.ItemId && rq.UnitId == q.UnitId) dup = row;
                    }
                    if (dup != null) { dup.Cells["copies"].Value = q.Copies; ((LabelRequest)dup.Tag).Copies = q.Copies; }
                    else { int i = _grid.Rows.Add(); _grid.Rows[i].Tag = q; _grid.Rows[i].Cells["copies"].Value = q.Copies; }
                }
                Changed();
            });
        }

        void PickInvoice()
        {
            var svc = new DocumentService(S);
            // Candidates are documents matching DocType "PI" and Status "P"; each row array starts
            // with the Id, followed by the four values under the four headers.
            var invs = svc.List(new DocFilter { DocType = "PI", Status = "P" });
            int id = LookupDialog.Pick(this, L.T("btn.labelsFromInvoice"),
                new[] { "col.no", "col.date", "col.party", "col.total" },
                new[] { ColKind.Int, ColKind.Date, ColKind.Text, ColKind.Money },
                invs.Select(x => new object[] { x.Id, x.DocNo, x.DocDate, x.PartyName, x.Total }).ToList(), null);
            // Only a positive id adds the document.
            if (id > 0) AddDocument(id);
        }

        /// <summary>
        /// Empty text after trimming is ignored; otherwise the box is cleared and refocused after
        /// the lookup, whether or not an item was found.
        /// </summary>
        void AddScanned()
        {
            string code = (_scan.Text ?? "").Trim();
            if (code.Length == 0) return;
            Ui.Run(() =>
            {
                ItemUnit u;
                var it = new ItemService(S).FindByCodeOrBarcode(code, out u);
                if (it == null) throw new BusinessException(L.T("err.itemNotFound", code));
                // The unit matched by the code wins; a code that only matched the item falls back
                // to its base unit.
                int uid = u != null ? u.UnitId : it.BaseUnitId;
                int cp = (int)_scanCopies.Value;
                DataGridViewRow dup = null;
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    var rq = (LabelRequest)row.Tag;
                    if (rq.ItemId == it.Id && rq.UnitId == uid) dup = row;
                }
                // Scanning a listed pair adds to its copies cell, with unparsable text counting as
                // 0, so 2 in the cell plus 3 on the spinner gives 5; the Tag is brought in line
                // later by Requests.
                if (dup != null) { int c0; int.TryParse(Convert.ToString(dup.Cells["copies"].Value), out c0); dup.Cells["copies"].Value = c0 + cp; }
                else { int i = _grid.Rows.Add(); _grid.Rows[i].Tag = new LabelRequest { ItemId = it.Id, UnitId = uid, Copies = cp }; _grid.Rows[i].Cells["copies"].Value = cp; }
                Changed();
            });
            _scan.Clear();
            _scan.Focus();
        }

        void PickItems()
        {
            var svc = new ItemService(S);
            var items = svc.List(true).Select(i => new object[] { i.Id, i.Code, i.Name(L.Arabic) }).ToList();
            int id = LookupDialog.Pick(this, L.T("btn.addItems"), new[] { "col.code", "col.name" }, new ColKind[2], items, "");
            // Only a positive id is added, through AddItem, so every unit of the picked item gets
            // a row.
            if (id > 0) AddItem(id);
        }

        /// <summary>
        /// The copies cell is the source of truth: its value is written into each Tag's Copies,
        /// with negatives raised to 0 and unparsable text set to 1, and the same objects are
        /// returned.
        /// </summary>
        List<LabelRequest> Requests()
        {
            var list = new List<LabelRequest>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var r = (LabelRequest)row.Tag;
                int c; r.Copies = int.TryParse(Convert.ToString(row.Cells["copies"].Value), out c) ? Math.Max(0, c) : 1;
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Works only on a selected row whose unit appears in the item's Units list; other rows
        /// return without a prompt.
        /// </summary>
        void AssignBarcode()
        {
            int i = Ui.SelectedRow(_grid);
            if (i < 0) return;
            var q = (LabelRequest)_grid.Rows[i].Tag;
            var svc = new ItemService(S);
            var it = svc.Get(q.ItemId);
            ItemUnit unit = it.Units.FirstOrDefault(u => u.UnitId == q.UnitId);
            if (unit == null) return;
            string v = BarcodeDialog.Ask(this, L.T("msg.assignBarcodePrompt", it.NameAr,
                Convert.ToString(_grid.Rows[i].Cells["unit"].Value)), unit.Barcode ?? "");
            // A null answer from the dialog means cancel.
            if (v == null) return;
            // Inside Ui.Run, the items.edit demand and BarcodeRules.Choose on the trimmed value
            // come before the unit is changed and saved; a refresh is scheduled only when Ui.Run
            // returns true.
            if (Ui.Run(() => { S.Demand("items.edit"); BarcodeRules.Choose(v.Trim()); unit.Barcode = v.Trim(); svc.Save(it); }))
                Changed();
        }

        // ================= テンプレート =================
        void LoadNames(string select)
        {
            _loading = true;
            var names = LabelService.Names(S.Db);
            var def = LabelService.DefaultName(S.Db);
            Ui.Fill(_tpl, names.Select(n => new Ui.Opt(n, n + (n == def ? "  ★" : ""))), false);
            Ui.Select(_tpl, select ?? def);
            if (_tpl.SelectedIndex < 0 && _tpl.Items.Count > 0) _tpl.SelectedIndex = 0;
            // _loading is lowered before the explicit LoadTemplate, so that call is the only load
            // even though the refill changed the selection.
            _loading = false;
            LoadTemplate(Ui.StrVal(_tpl));
        }

        /// <summary>
        /// All control writes happen under _loading, and RefreshAll is then called directly, so the
        /// preview updates at once instead of waiting for the timer.
        /// </summary>
        void LoadTemplate(string name)
        {
            _cur = LabelService.Get(S.Db, name);
            var t = _cur;
            _loading = true;
            Ui.Select(_kind, t.Kind);
            _land.Checked = t.Landscape;
            Set(_pw, t.PageWidthMm); Set(_ph, t.PageHeightMm);
            Set(_lw, t.LabelWidthMm); Set(_lh, t.LabelHeightMm);
            Set(_cols, t.Columns); Set(_rows, t.Rows);
            Set(_mt, t.MarginTopMm); Set(_mb, t.MarginBottomMm); Set(_ml, t.MarginLeftMm); Set(_mr, t.MarginRightMm);
            Set(_hg, t.HGapMm); Set(_vg, t.VGapMm);
            Ui.Select(_priceType, t.PriceType);
            _incVat.Checked = t.PriceIncludesVat;
            _showCompany.Checked = t.ShowCompany; _showName.Checked = t.ShowName;
            _showPrice.Checked = t.ShowPrice; _showVat.Checked = t.ShowVatNote; _border.Checked = t.PrintBorder;
            Ui.Select(_font, t.FontFamily);
            if (_font.SelectedIndex < 0 && _font.Items.Count > 0) _font.SelectedIndex = 0;
            Set(_fCompany, t.CompanyFontSize); Set(_fName, t.NameFontSize); Set(_fPrice, t.PriceFontSize); Set(_fDigits, t.DigitsFontSize);
            Set(_barH, t.BarcodeHeightMm); Set(_module, t.ModuleMm);
            _loading = false;
            RefreshAll();
        }

        /// <summary>
        /// Rounds to the spinner's decimals and clamps to its range, so a stored value outside the
        /// range cannot make the assignment throw; for example, 0.1 for the module becomes 0.13.
        /// </summary>
        static void Set(NumericUpDown n, float v) { n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)Math.Round(v, n.DecimalPlaces))); }

        /// <summary>画面からテンプレートを組み立て（見ているものが印刷される）。</summary>
        public LabelTemplate Read()
        {
            var t = _cur.Clone();
            t.Kind = Ui.StrVal(_kind) ?? "Thermal";
            t.Landscape = _land.Checked;
            t.PageWidthMm = (float)_pw.Value; t.PageHeightMm = (float)_ph.Value;
            t.LabelWidthMm = (float)_lw.Value; t.LabelHeightMm = (float)_lh.Value;
            t.Columns = (int)_cols.Value; t.Rows = (int)_rows.Value;
            t.MarginTopMm = (float)_mt.Value; t.MarginBottomMm = (float)_mb.Value;
            t.MarginLeftMm = (float)_ml.Value; t.MarginRightMm = (float)_mr.Value;
            t.HGapMm = (float)_hg.Value; t.VGapMm = (float)_vg.Value;
            t.PriceType = Ui.StrVal(_priceType) ?? "Sale";
            t.PriceIncludesVat = _incVat.Checked;
            t.ShowCompany = _showCompany.Checked; t.ShowName = _showName.Checked;
            t.ShowPrice = _showPrice.Checked; t.ShowVatNote = _showVat.Checked; t.PrintBorder = _border.Checked;
            t.FontFamily = Ui.StrVal(_font) ?? "Segoe UI";
            t.CompanyFontSize = (float)_fCompany.Value; t.NameFontSize = (float)_fName.Value;
            t.PriceFontSize = (float)_fPrice.Value; t.DigitsFontSize = (float)_fDigits.Value;
            t.BarcodeHeightMm = (float)_barH.Value; t.ModuleMm = (float)_module.Value;
            return t;
        }

        void SaveTpl(bool asNew)
        {
            Ui.Run(() =>
            {
                var t = Read();
                if (asNew)
                {
                    // Save As proposes the current name plus " 2"; a blank answer cancels without
                    // saving.
                    string nm = Prompt.Ask(this, L.T("lbl.templateName"), t.Name + " 2");
                    if (string.IsNullOrWhiteSpace(nm)) return;
                    t.Name = nm.Trim();
                }
                LabelService.Save(S, t);
                // Reloading the names with the saved name selects it and reloads it, star marks
                // included.
                LoadNames(t.Name);
                Ui.Info(L.T("msg.templateSaved", t.Name));
            });
        }

        void SetDefault()
        {
            var n = Ui.StrVal(_tpl);
            if (n == null) return;
            // Reloading the list afterwards moves the star to the new default.
            Ui.Run(() => { LabelService.SetDefault(S, n); LoadNames(n); });
        }

        void DeleteTpl()
        {
            var n = Ui.StrVal(_tpl);
            // Deletion needs a confirmation; afterwards the list is reloaded and the default
            // template is selected.
            if (n == null || !Ui.Confirm(L.T("msg.confirmDelete", n))) return;
            Ui.Run(() => { LabelService.Delete(S, n); LoadNames(null); });
        }

        /// <summary>
        /// Ignored while _loading; otherwise the timer restarts, pushing the refresh 350 ms past
        /// the latest change.
        /// </summary>
        void Changed()
        {
            if (_loading) return;
            _refresh.Stop();
            _refresh.Start();
        }

        public LabelPrinter Build(out List<LabelData> data)
        {
            var t = Read();
            // data is assigned before Validate runs, so the out value is already set even if
            // validation throws.
            data = LabelService.Resolve(S, Requests(), t);
            LabelService.Validate(t);
            return new LabelPrinter(t, data);
        }

        void RefreshAll()
        {
            Ui.Run(() =>
            {
                List<LabelData> data = null;
                LabelPrinter lp;
                // Only a BusinessException is handled here: its message goes to the status label
                // on one line and the preview is cleared; any other exception goes on to Ui.Run.
                try { lp = Build(out data); }
                catch (BusinessException ex)
                {
                    _status.ForeColor = Ui.Warn;
                    _status.Text = ex.Message.Replace("\r\n", "  ");
                    _preview.Document = null;
                    return;
                }
                _loading = true;
                // Rows and data entries are paired by position, stopping at the shorter of the
                // two, with _loading raised so these writes schedule nothing.
                for (int i = 0; i < _grid.Rows.Count && i < data.Count; i++)
                {
                    var d = data[i]; var row = _grid.Rows[i];
                    row.Cells["code"].Value = d.Code;
                    row.Cells["name"].Value = d.Name;
                    row.Cells["unit"].Value = d.UnitName;
                    row.Cells["barcode"].Value = d.Barcode;
                    row.Cells["price"].Value = d.PriceText;
                    // A printable label shows the symbology name chosen for its barcode; any other
                    // shows its problem text in the warning colour.
                    row.Cells["status"].Value = d.Printable ? Codes.SymbologyName(BarcodeRules.Choose(d.Barcode)) : d.Problem;
                    row.DefaultCellStyle.ForeColor = d.Printable ? Color.Black : Ui.Warn;
                }
                _loading = false;
                int warns = data.Count(x => !x.Printable);
                _status.ForeColor = warns > 0 ? Ui.Warn : Ui.Ok;
                _status.Text = L.T("msg.labelsReady", lp.LabelCount) + (warns > 0 ? "   " + L.T("msg.labelsSkipped", warns) : "");
                // The preview controller renders the pages for display without sending anything to
                // a printer.
                lp.PrintController = new PreviewPrintController();
                _preview.Document = lp;
                _preview.InvalidatePreview();
            });
        }

        void DoPrint() { DoPrint(false); }

        void DoPrint(bool chooser)
        {
            Ui.Run(() =>
            {
                List<LabelData> data;
                var lp = Build(out data);
                // An empty label count stops printing with a message before any printer is looked
                // up.
                if (lp.LabelCount == 0) throw new BusinessException(L.T("msg.nothingToPrint"));
                var t = Read(); // 画面上の設定をそのまま印刷
                var installed = new List<string>();
                foreach (string p in PrinterSettings.InstalledPrinters) installed.Add(p);

                if (chooser)
                {
                    // The template's printer is preselected only if it is still installed; the
                    // choice is remembered only when Printing.Print returns true.
                    if (installed.Contains(t.PrinterName)) lp.PrinterSettings.PrinterName = t.PrinterName;
                    if (Printing.Print(lp, this))
                    {
                        LabelService.RememberPrinter(S.Db, t, lp.PrinterSettings.PrinterName);
                        // This copies the printer just chosen into the loaded template.
                        _cur.PrinterName = lp.PrinterSettings.PrinterName;
                    }
                    return;
                }
                // この端末で決まったプリンタ > このテンプレート（PC間で一本化） > 名前の予測
                var fp = WorkstationForm.PrinterFor(S, "labelPrinter");
                // With no workstation printer and the template's printer not installed, target
                // stays null and the user is asked.
                string target = fp ?? (installed.Contains(t.PrinterName) ? t.PrinterName : null);
                if (target == null)
                {
                    target = Ui.TestMode && Printing.TestDialogChoice != null
                        ? Printing.TestDialogChoice()
                        : PrinterChoiceDialog.AskLabels(this, installed,
                            LabelService.SuggestLabelPrinter(installed)
                            ?? Printing.SuggestedPrinter(installed, new PrinterSettings().PrinterName));
                    // An empty answer means cancel; a chosen printer is saved on the template, on
                    // _cur and in the workstation preferences, so later prints go straight to it.
                    if (string.IsNullOrEmpty(target)) return; // キャンセル
                    LabelService.RememberPrinter(S.Db, t, target);
                    _cur.PrinterName = target;
                    WorkstationPrefs.Set(S, "labelPrinter", target);
                }
                lp.PrinterSettings.PrinterName = target;
                Printing.ApplyPage(lp);
                // In test mode a preview controller keeps the job from reaching a real printer.
                lp.PrintController = Ui.TestMode ? (PrintController)new PreviewPrintController() : new StandardPrintController();
                Printing.LastDirectPrinter = target;
                lp.Print();
                _status.Text = L.T("msg.labelsSent", lp.LabelCount, target);
            });
        }

        /// <summary>
        /// The file name is asked for first; an empty label list then raises the same
        /// nothing-to-print error as printing.
        /// </summary>
        void DoPdf()
        {
            using (var sd = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = "labels.pdf" })
                if (sd.ShowDialog(this) == DialogResult.OK)
                    Ui.Run(() =>
                    {
                        List<LabelData> data;
                        var lp = Build(out data);
                        if (lp.LabelCount == 0) throw new BusinessException(L.T("msg.nothingToPrint"));
                        Printing.ToPdf(lp, sd.FileName, false);
                        Ui.Info(L.T("msg.exported", sd.FileName));
                    });
        }
    }
}
