/*
 * Shows one report definition's results in a grid, with a parameter bar built from the
 * definition's Params flags, a viewer bar for search, filter, sort, column choice and look, and
 * buttons for preview, print, frame choice and export. Run reads the inputs through Params, asks
 * the definition for a ReportResult, rebuilds the grid columns, and remaps the saved sort, filter
 * and find columns to the new result by column id before calling Render. Render fills the rows
 * from _result through the sort and filter in _view, and stores each row's RowLink in its Tag so
 * OpenRow can drill into a document or another report. Per-user view preferences are loaded once
 * in the constructor and saved after each look or column change. Preview, print and export all
 * take ViewResult, so they follow what the grid currently shows.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App {
    /// <summary>شاشة التقرير: معطيات + عرض في الشبكة + طباعة + تصدير كل الصيغ.</summary>
    public sealed class ReportForm : Form {
        /// <summary>
        /// The report definition: its Params bits decide which inputs appear and which are
        /// required, and its Run produces the result.
        /// </summary>
        readonly ReportDef _def;
        /// <summary>
        /// Last generated result. It is null until the first successful Run, and every viewer
        /// action returns early while it is null.
        /// </summary>
        Core.Services.ReportResult _result;
        /// <summary>
        /// Sort, filter and column choice that Render and ViewResult apply. It outlives
        /// regeneration because Run remaps its column positions to the new result.
        /// </summary>
        readonly Core.Services.ReportViewState _view;
        /// <summary>
        /// Per-user preferences for this report. The look handlers write into it, then call
        /// ApplyLook and SavePrefs.
        /// </summary>
        Core.Services.ReportViewPrefs _prefs;
        readonly DataGridView _grid;
        readonly DateTimePicker _from, _to;
        /// <summary>
        /// Parameter inputs. Each one is added to the bar only when its bit is set in def.Params,
        /// but Params reads every one of them, including those never added.
        /// </summary>
        readonly ComboBox _account, _item, _wh, _party, _cc, _pj, _rep, _seller, _pay, _shift, _kind;
        readonly CheckBox _byDue;
        readonly NumericUpDown _level;
        readonly CheckBox _leaves, _zero;
        readonly Label _title, _footer;
        readonly ComboBox _findCol;
        readonly ComboBox _font;
        readonly ComboBox _fontSize;
        readonly TextBox _findText;
        readonly CheckBox _lines;
        /// <summary>
        /// Indexes into _result.Rows of the rows shown, in display order. Grid row i shows
        /// _result.Rows[_rows[i]], and the totals row, when present, comes after them.
        /// </summary>
        System.Collections.Generic.List<int> _rows = new System.Collections.Generic.List<int>();
        /// <summary>
        /// _findPos is the grid row of the last find hit, or -1 to search from the start; Render
        /// resets it. _applying blocks the look handlers while LoadPrefs sets the controls, so
        /// loading does not save again.
        /// </summary>
        int _findPos = -1; bool _applying;
        /// <summary>
        /// Font this form created in ApplyLook. It is held so it can be disposed when replaced and
        /// in Dispose. It is null while the grid uses the base font.
        /// </summary>
        Font _customFont;
        /// <summary>
        /// Grid row indexes selected before a right-click. SelectionChanged does not update it
        /// while the right button is down, so CopySelection can still use the multi-row selection
        /// that SelectRow replaces with a single current cell.
        /// </summary>
        System.Collections.Generic.List<int> _sel = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Column ids of the previous result, by position. Run uses them to carry the find, sort
        /// and filter columns over to the new result's columns.
        /// </summary>
        System.Collections.Generic.List<string> _lastColumns;

        /// <summary>
        /// Every service and permission check in this form goes through this session.
        /// </summary>
        Session S { get { return AppState.Session; } }

        public ReportForm(ReportDef def) {
            _def = def;
            _grid = Ui.Grid();
            _from = Ui.Date(); _to = Ui.Date();
            _account = Ui.SearchCombo(320); _item = Ui.SearchCombo(300);
            _wh = Ui.Combo(180); _party = Ui.SearchCombo(260);
            _cc = Ui.Combo(220); _pj = Ui.Combo(200);
            _rep = Ui.SearchCombo(260); _seller = Ui.Combo(170); _pay = Ui.Combo(150);
            _shift = Ui.Combo(230); _kind = Ui.Combo(250);
            _byDue = new CheckBox { Text = L.T("chk.byDueDate"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            _level = new NumericUpDown { Minimum = 1, Maximum = 6, Value = 4, Width = 60, Margin = new Padding(3) };
            _leaves = new CheckBox { Text = L.T("lbl.leavesOnly"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            _zero = new CheckBox { Text = L.T("lbl.includeZero"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
            _title = new Label { UseMnemonic = false, Dock = DockStyle.Top, Height = 30, Font = Ui.BoldFont,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter };
            _footer = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 4, 8, 4), Font = Ui.BoldFont };
            _findCol = Ui.Combo(170); _font = Ui.Combo(150); _fontSize = Ui.Combo(60);
            _findText = new TextBox { Width = 170, Margin = new Padding(3, 5, 3, 3) };
            _lines = new CheckBox { Text = L.T("chk.vLines"), AutoSize = true, Checked = true, Margin = new Padding(3, 6, 3, 3) };
            _view = new Core.Services.ReportViewState();
            Ui.Prepare(this, def.TitleKey);
            RP p = def.Params;

            FlowLayoutPanel top = Ui.Bar(DockStyle.Top);
            // Date defaults: a month-default report starts on the first of the current month.
            // Otherwise it starts on the fiscal-year start's month and day in the current year
            // when a fiscal start is set (year above 1900), or on January 1 when it is not.
            _to.Value = DateTime.Today;
            _from.Value = def.MonthDefault ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
                : (S.Company.FiscalYearStart.Year > 1900
                    ? new DateTime(DateTime.Today.Year, S.Company.FiscalYearStart.Month, S.Company.FiscalYearStart.Day)
                    : new DateTime(DateTime.Today.Year, 1, 1));
            // A start after today moves back one year. For example, with a July fiscal start and
            // today in March, July of this year lies ahead, so the start becomes July of last
            // year.
            if (_from.Value > DateTime.Today) _from.Value = _from.Value.AddYears(-1);

            // Each block below adds its label and input to the top bar only when its bit is set in
            // def.Params.
            if ((p & RP.Account) != 0) {
                top.Controls.Add(Ui.Lbl("lbl.account"));
                top.Controls.Add(_account);
                Ui.Fill(_account, new AccountService(S).All().Select(a =>
                    new Ui.Opt(a.Id, a.Code + " - " + a.Name(L.Arabic))), false);
            }
            if ((p & RP.Item) != 0) {
                top.Controls.Add(Ui.Lbl("lbl.item")); top.Controls.Add(_item);
                Ui.Fill(_item, new ItemService(S).List(false).Select(i =>
                    new Ui.Opt(i.Id, i.Code + " - " + i.Name(L.Arabic))), false);
            }
            if ((p & (RP.Customer | RP.Supplier)) != 0) {
                // Customer and supplier share _party. If both bits are set, the customer label and
                // the "C" list are used.
                top.Controls.Add(Ui.Lbl((p & RP.Customer) != 0 ? "lbl.customer" : "lbl.supplier")); top.Controls.Add(_party);
                Ui.Fill(_party, new PartyService(S).List((p & RP.Customer) != 0 ? "C" : "S").Select(x =>
                    new Ui.Opt(x.Id, x.Name(L.Arabic) + "  (" + x.Code + ")")), true);
            }
            if ((p & (RP.Rep | RP.RepReq)) != 0) {
                top.Controls.Add(Ui.Lbl("lbl.rep")); top.Controls.Add(_rep);
                Ui.Fill(_rep, new SalesRepService(S).List(false).Select(x =>
                    new Ui.Opt(x.Id, x.Code + " - " + x.Name(L.Arabic))), (p & RP.Rep) != 0);
                // A required rep is preselected to the first entry so the report can run at once.
                // Params still throws if none is chosen.
                if ((p & RP.RepReq) != 0 && _rep.Items.Count > 0) _rep.SelectedIndex = 0;
            }
            if ((p & RP.Dates) != 0) { top.Controls.Add(Ui.Lbl("lbl.from")); top.Controls.Add(_from); top.Controls.Add(Ui.Lbl("lbl.to")); top.Controls.Add(_to); }
            // As-of reports show only _to. _from keeps its default and is still passed in
            // ReportParams.From.
            if ((p & RP.AsOf) != 0) { top.Controls.Add(Ui.Lbl("lbl.asOf")); top.Controls.Add(_to); }
            if ((p & RP.SalesTable) != 0) AddSalesOptions(top);
            if ((p & RP.Warehouse) != 0) { top.Controls.Add(Ui.Lbl("lbl.warehouse")); top.Controls.Add(_wh);
                // The first warehouse option has a null id, which the label marks as all
                // warehouses, so Params passes no warehouse filter by default.
                Ui.Fill(_wh, new[] { new Ui.Opt(null, L.T("lbl.allWarehouses")) }.Concat(new MasterService(S).Warehouses()
                    .Select(w => new Ui.Opt(w.Id, w.Name(L.Arabic)))), false); _wh.SelectedIndex = 0;
            }
            if ((p & RP.CostCenter) != 0) { top.Controls.Add(Ui.Lbl("lbl.costCenter")); top.Controls.Add(_cc);
                Ui.Fill(_cc, new[] {
                    new Ui.Opt(0, L.T("lbl.noCostCenter"))
                }.Concat(new MasterService(S).CostCenters().Select(x =>
                    new Ui.Opt(x.Id, x.Code + " " + x.Name(L.Arabic)))), false);
                // الافتراضي أول مركز تكلفة لا «بلا مركز»، وإلا فالخيار الأول
                _cc.SelectedIndex = _cc.Items.Count > 1 ? 1 : 0;
            }
            // The cost center filter appears only when cost centers exist. Names are indented two
            // spaces per level below the first, so a level-3 center gets four leading spaces.
            if ((p & RP.CcFilter) != 0 && new CostCenterService(S).List().Count > 0) {
                top.Controls.Add(Ui.Lbl("lbl.costCenter")); top.Controls.Add(_cc);
                Ui.Fill(_cc, new CostCenterService(S).List().Select(x =>
                    new Ui.Opt(x.Id, new string(' ', (x.Level - 1) * 2) + x.Code + " " + x.Name(L.Arabic))), true);
            }
            // Because && binds tighter than ||, Project always shows the project list, while
            // PjFilter shows it only when at least one project exists.
            if ((p & RP.Project) != 0 || (p & RP.PjFilter) != 0 && new ProjectService(S).List().Count > 0) {
                top.Controls.Add(Ui.Lbl("lbl.project")); top.Controls.Add(_pj);
                Ui.Fill(_pj, new ProjectService(S).List().Select(x =>
                    new Ui.Opt(x.Id, x.Code + " " + x.Name(L.Arabic))), (p & RP.PjFilter) != 0);
                // A required project is preselected to the first entry, matching the check in
                // Params.
                if ((p & RP.Project) != 0 && _pj.Items.Count > 0) _pj.SelectedIndex = 0;
            }
            if ((p & RP.Level) != 0) { top.Controls.Add(Ui.Lbl("lbl.level")); top.Controls.Add(_level); }
            if ((p & RP.Leaves) != 0) top.Controls.Add(_leaves);
            if ((p & RP.Zero) != 0) top.Controls.Add(_zero);

            // Runs the report with the current inputs. Any BusinessException from Params stops the
            // run before _result is replaced.
            Button b = Ui.Btn("btn.show", delegate { Ui.Busy(null, Run); }); b.Font = Ui.BoldFont; top.Controls.Add(b);

            FlowLayoutPanel viewer = BuildViewerBar();
            FlowLayoutPanel bottom = Ui.Bar(DockStyle.Bottom);
            // Without these rights the preview, print and export buttons are disabled, and Out
            // checks the rights again through Session.Demand.
            bool canPrint = AppState.Session.Can("reports.print");
            bool canExport = AppState.Session.Can("reports.export");
            bottom.Controls.Add(Ui.Btn("btn.preview", delegate { Out(0); }));
            // Disables the button just added, which is the last control in the bar.
            bottom.Controls[bottom.Controls.Count - 1].Enabled = canPrint;
            bottom.Controls.Add(Ui.Btn("btn.print", delegate { Out(1); }));
            bottom.Controls[bottom.Controls.Count - 1].Enabled = canPrint;
            if (canPrint) {
                // The frame button is added only for users who may print; it is named so it can be
                // found in the bar by name.
                var frame = Ui.Btn("btn.reportFrame", delegate { ChooseFrame(); });
                frame.Name = "reportFrame";
                bottom.Controls.Add(frame);
            }
            bottom.Controls.Add(Ui.Btn("btn.exportExcel", delegate { Out(2); })); bottom.Controls[bottom.Controls.Count - 1].Enabled = canExport;
            bottom.Controls.Add(Ui.Btn("btn.exportCsv", delegate { Out(3); })); bottom.Controls[bottom.Controls.Count - 1].Enabled = canExport;
            bottom.Controls.Add(Ui.Btn("btn.exportPdf", delegate { Out(4); })); bottom.Controls[bottom.Controls.Count - 1].Enabled = canExport;
            bottom.Controls.Add(Ui.Btn("btn.close", delegate { Close(); }));

            _grid.MultiSelect = true; // تحديد عدة سطور
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { OpenRow(e.RowIndex); };
            // A right-press on a data row makes that row current before the context menu opens,
            // because the menu reads its row from the current selection.
            _grid.CellMouseDown += delegate(object s, DataGridViewCellMouseEventArgs e) {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0) SelectRow(e.RowIndex);
            };
            _grid.KeyDown += delegate(object s, KeyEventArgs e) {
                // Enter without Ctrl or Alt opens the selected row's link and is marked handled,
                // so the form's Enter handler does not regenerate the report.
                if (e.KeyCode == Keys.Return && !e.Control && !e.Alt) { OpenRow(Ui.SelectedRow(_grid)); e.Handled = true; }
            };
            // النقر على عنوان عمود = فرز (الثاني يعكس الترتيب)
            _grid.ColumnHeaderMouseClick += delegate(object s, DataGridViewCellMouseEventArgs e) {
                // A click on the column already sorted ascending sorts it descending; any other
                // click sorts ascending. For example, clicking column 2 three times gives
                // ascending, descending, then ascending again.
                if (e.Button == MouseButtons.Left && e.ColumnIndex >= 0)
                    SortBy(e.ColumnIndex, _view.SortColumn == e.ColumnIndex && !_view.SortDescending);
            };
            // قائمة السطر: فتح المستند/الحساب... + نسخ
            var cm = new ContextMenuStrip();
            var open = cm.Items.Add(L.T("btn.openDocument"), null, delegate { OpenRow(Ui.SelectedRow(_grid)); });
            // Before showing, the first item's text is set to match the selected row's link kind,
            // and the item is disabled for rows with no link, such as the totals row, whose Tag is
            // RowLink.None.
            cm.Opening += delegate {
                var k = LinkAt(Ui.SelectedRow(_grid)).Kind;
                open.Text = L.T(OpenTextKey(k));
                open.Enabled = k != RowLinkKind.None;
            };
            cm.Items.Add(L.T("btn.copyRow"), null, delegate {
                // Copies one row as tab-separated displayed text, with no header.
                int r = Ui.SelectedRow(_grid); if (r >= 0) Clipboard.SetText(RowText(_grid.Rows[r])); });
            cm.Items.Add(L.T("btn.selectAll"), null, delegate { _grid.SelectAll(); });
            cm.Items.Add(L.T("btn.copySelection"), null, delegate { CopySelection(); });
            _grid.ContextMenuStrip = cm;
            // The right button is checked so that the right-click row change does not overwrite
            // the stored multi-row selection.
            _grid.SelectionChanged += delegate { if (MouseButtons != MouseButtons.Right)
                _sel = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).ToList(); };
            // Docked controls are laid out from the last added to the first, so the grid, added
            // first, fills the space the bars and labels leave.
            Controls.Add(_grid); Controls.Add(_title); Controls.Add(viewer); Controls.Add(_footer); Controls.Add(top); Controls.Add(bottom);
            Controls.Add(Ui.Header(L.T(def.TitleKey)));
            // The order of tests matters. Enter in the find box searches before the general Enter
            // test can regenerate the report, and Enter in the grid or in the viewer combos and
            // check box does not regenerate.
            KeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Control && e.KeyCode == Keys.F) { _findText.Select(); _findText.SelectAll(); e.Handled = true; }
                else if (e.KeyCode == Keys.Return && ActiveControl == _findText) { FindNext(); e.SuppressKeyPress = true; e.Handled = true; }
                else if (e.KeyCode == Keys.F5 || (e.KeyCode == Keys.Return && !(ActiveControl is DataGridView)
                         && ActiveControl != _findCol && ActiveControl != _font && ActiveControl != _fontSize && ActiveControl != _lines)) { Ui.Busy(null, Run); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) Close();
                else if (e.Control && e.KeyCode == Keys.P) Out(1);
            };
            // Runs after BuildViewerBar has filled the font and size combos, so the saved choices
            // can be selected in them.
            LoadPrefs();
            // On first show, reports that need an account or item wait for a selection; all others
            // generate at once.
            Shown += delegate { if ((p & (RP.Account | RP.Item)) == 0) Ui.Busy(null, Run); };
        }

        /// <summary>معطيات جدول المبيعات: العميل والمستودع والبائع والمندوب وطريقة الدفع ومركز التكلفة والوردية والنوع.</summary>
        void AddSalesOptions(FlowLayoutPanel top) {
            // The sales table uses its own customer, warehouse, rep and cost center lists. Each of
            // the last three starts with a null "any" option, so no choice means no filter.
            top.Controls.Add(Ui.Lbl("lbl.customer")); top.Controls.Add(_party);
            Ui.Fill(_party, new PartyService(S).List("C").Select(x =>
                new Ui.Opt(x.Id, x.Name(L.Arabic) + "  (" + x.Code + ")")), true);
            top.Controls.Add(Ui.Lbl("lbl.warehouse")); top.Controls.Add(_wh);
            Ui.Fill(_wh, new[] { new Ui.Opt(null, L.T("lbl.allWarehouses")) }
                .Concat(new MasterService(S).Warehouses().Select(w => new Ui.Opt(w.Id, w.Name(L.Arabic)))), false);
            _wh.SelectedIndex = 0;
            top.Controls.Add(Ui.Lbl("lbl.seller")); top.Controls.Add(_seller);
            // Sellers come straight from the Users table, shown by full name, or by user name when
            // the full name is empty. The null first option means any user.
            Ui.Fill(_seller, new[] { new Ui.Opt(null, L.T("lbl.anyUser")) }.Concat(S.Db.Query("SELECT Id, UserName, FullName FROM Users ORDER BY UserName", x =>
                new Ui.Opt(Db.I(x, "Id"), Db.S(x, "FullName") != "" ? Db.S(x, "FullName") : Db.S(x, "UserName")))), false);
            _seller.SelectedIndex = 0;
            top.Controls.Add(Ui.Lbl("lbl.rep")); top.Controls.Add(_rep);
            Ui.Fill(_rep, new[] { new Ui.Opt(null, L.T("lbl.anyRep")) }.Concat(new SalesRepService(S).List(false)
                .Select(x => new Ui.Opt(x.Id, x.Code + " - " + x.Name(L.Arabic)))), false);
            _rep.SelectedIndex = 0;
            top.Controls.Add(Ui.Lbl("col.payMode")); top.Controls.Add(_pay);
            // Each pay-mode code is passed through unchanged as the value, and its label comes
            // from the "pay." plus code key.
            Ui.Fill(_pay, new[] { new Ui.Opt(null, L.T("lbl.payModeAny")) }.Concat(new[] { "C", "K", "T", "R", "M" }
                .Select(m => new Ui.Opt(m, L.T("pay." + m)))), false);
            _pay.SelectedIndex = 0;
            top.Controls.Add(Ui.Lbl("lbl.costCenter")); top.Controls.Add(_cc);
            Ui.Fill(_cc, new[] { new Ui.Opt(null, L.T("lbl.anyCostCenter")) }.Concat(new CostCenterService(S).List()
                .Select(x => new Ui.Opt(x.Id, new string(' ', (x.Level - 1) * 2) + x.Code + " " + x.Name(L.Arabic)))), false);
            _cc.SelectedIndex = 0;
            top.Controls.Add(Ui.Lbl("lbl.shift")); top.Controls.Add(_shift);
            FillShifts();
            // The shift list depends on the period, so it is refilled whenever either date
            // changes.
            _from.ValueChanged += delegate { FillShifts(); };
            _to.ValueChanged += delegate { FillShifts(); };
            top.Controls.Add(Ui.Lbl("lbl.kind")); top.Controls.Add(_kind);
            // Kinds are stored as their int values, and Params casts the selected value back to
            // SalesTableKind.
            Ui.Fill(_kind, new[] { SalesTableKind.All, SalesTableKind.Sales, SalesTableKind.Returns, SalesTableKind.DebitNotes }
                .Select(k => new Ui.Opt((int)k, L.T("st.kind." + k))), false);
            _kind.SelectedIndex = 0;
            top.Controls.Add(_byDue);
        }

        /// <summary>الورديات داخل فترة التقرير (من اليوم السابق لبدايتها)، مع إبقاء المختارة إن بقيت.</summary>
        void FillShifts() {
            // Run calls this for every report, so non-sales reports return here.
            if ((_def.Params & RP.SalesTable) == 0) return;
            // The current shift id is remembered so a refill keeps the selection when that shift
            // is still in range.
            int? keep = Ui.IntVal(_shift);
            var opts = new System.Collections.Generic.List<Ui.Opt> { new Ui.Opt(null, L.T("lbl.anyShift")) };
            // Shifts are listed only for users who may view or open shifts; for other users only
            // the "any shift" option remains. The range starts a day before From, so a shift
            // opened the evening before the period is included.
            if (S.Can("shift.view") || S.Can("shift.open"))
                foreach (CashierShift sh in new ShiftService(S).List(_from.Value.Date.AddDays(-1), _to.Value.Date))
                    opts.Add(new Ui.Opt(sh.Id, "#" + sh.Id + " " + sh.UserName + " "
                        + sh.OpenedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)));
            Ui.Fill(_shift, opts, false);
            Ui.Select(_shift, keep);
            if (_shift.SelectedIndex < 0) _shift.SelectedIndex = 0; // «كل الورديات» عند تغيّر الفترة
        }

        /// <summary>شريط العرض: فرز وبحث وفلترة وتنسيق — لكل تقرير معروض.</summary>
        FlowLayoutPanel BuildViewerBar() {
            // These controls work on the loaded result and do not regenerate the report.
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Lbl("lbl.vSearchIn"));
            bar.Controls.Add(_findCol);
            bar.Controls.Add(_findText);
            bar.Controls.Add(Ui.Btn("btn.vFind", delegate { FindNext(); }));
            bar.Controls.Add(Ui.Btn("btn.vFilter", delegate { ApplyFilter(); }));
            bar.Controls.Add(Ui.Btn("btn.vClear", delegate { ClearFilter(); }));
            // Both sort buttons use the column chosen in the search combo, or the current cell's
            // column when all columns is chosen.
            bar.Controls.Add(Ui.Btn("btn.vSortAsc", delegate { SortBy(SortColumnChosen(), false); }));
            bar.Controls.Add(Ui.Btn("btn.vSortDesc", delegate { SortBy(SortColumnChosen(), true); }));
            bar.Controls.Add(Ui.Btn("btn.vColumns", delegate { ChooseColumns(); }));
            // Row height changes by 4 units per click, within the 18 to 60 limits in
            // ChangeRowHeight.
            bar.Controls.Add(Ui.Btn("btn.vRowUp", delegate { ChangeRowHeight(4); }));
            bar.Controls.Add(Ui.Btn("btn.vRowDown", delegate { ChangeRowHeight(-4); }));
            bar.Controls.Add(_lines);
            bar.Controls.Add(Ui.Lbl("lbl.vFont"));
            bar.Controls.Add(_font);
            bar.Controls.Add(_fontSize);
            // Until Run refills it with the result's headers, the search column list holds only
            // all columns, with value -1.
            Ui.Fill(_findCol, new[] { new Ui.Opt(-1, L.T("lbl.vAllColumns")) }, false); _findCol.SelectedIndex = 0;
            Ui.Fill(_font, new[] { new Ui.Opt("", L.T("lbl.vFontDefault")) }
                .Concat(ReportViewPrefs.Fonts.Select(f => new Ui.Opt(f, f))), false);
            // Sizes are 9 through 16, from Range(9, 8). The first entry, 0, means the size follows
            // the base font.
            Ui.Fill(_fontSize, new[] { new Ui.Opt(0f, "—") }
                .Concat(Enumerable.Range(9, 8).Select(n => new Ui.Opt((float)n, n.ToString()))), false);
            // Each look handler updates _prefs, reapplies the look and saves, unless LoadPrefs is
            // setting the controls.
            _lines.CheckedChanged += delegate { if (_applying) return; _prefs.GridLines = _lines.Checked; ApplyLook(); SavePrefs(); };
            _font.SelectedIndexChanged += delegate { if (_applying) return; _prefs.FontName = Ui.StrVal(_font) ?? ""; ApplyLook(); SavePrefs(); };
            _fontSize.SelectedIndexChanged += delegate { if (_applying) return;
                _prefs.FontSize = Ui.Val(_fontSize) == null ? 0f : (float)Ui.Val(_fontSize); ApplyLook(); SavePrefs(); };
            return bar;
        }

        /// <summary>تفضيلات هذا التقرير لهذا المستخدم (الأعمدة والمظهر).</summary>
        void LoadPrefs() {
            // Loads the preferences for this user and this report id; the saved column list
            // becomes the view's column choice.
            _prefs = ReportViewPrefs.Load(S.Db, S.User.Id, _def.Id);
            _view.Columns = _prefs.Columns;
            // The guard stops the handlers from writing the values being loaded straight back.
            _applying = true;
            try {
                _lines.Checked = _prefs.GridLines;
                Ui.Select(_font, _prefs.FontName ?? "");
                // A saved font or size that is no longer listed falls back to the first, default
                // entry.
                if (_font.SelectedIndex < 0) _font.SelectedIndex = 0;
                Ui.Select(_fontSize, _prefs.FontSize);
                if (_fontSize.SelectedIndex < 0) _fontSize.SelectedIndex = 0;
            } finally { _applying = false; }
            ApplyLook();
        }

        void SavePrefs() {
            // The current column choice is copied into _prefs before saving. A failed save is
            // logged and does not interrupt the user.
            try { _prefs.Columns = _view.Columns; _prefs.Save(S, _def.Id); }
            catch (Exception ex) { Ui.LogError(ex); }
        }

        /// <summary>
        /// The fallback row height is 1.7 times the base font's line height.
        /// </summary>
        int DefaultRowHeight { get { return (int)(Ui.BaseFont.GetHeight() * 1.7f); } }

        /// <summary>يطبّق تفضيلات المظهر على الشبكة: خطوط الشبكة والخط وارتفاع الصفوف — يدوم
        /// عبر إعادة التوليد لأن الصفوف تُنشأ من قالب الشبكة والخط مربوط بهما.</summary>
        void ApplyLook() {
            _grid.CellBorderStyle = _prefs.GridLines ? DataGridViewCellBorderStyle.Single
                : DataGridViewCellBorderStyle.None;
            // A stored height of 0 means none was chosen, so the default is used. Existing rows
            // are resized too, because the template affects only rows added later.
            int rh = _prefs.RowHeight > 0 ? Ui.Px(_prefs.RowHeight) : DefaultRowHeight;
            _grid.RowTemplate.Height = rh;
            foreach (DataGridViewRow row in _grid.Rows) row.Height = rh;
            // A saved size is multiplied by Ui.Scale before use; with no saved size the base
            // font's size is kept.
            float size = _prefs.FontSize > 0 ? _prefs.FontSize * Ui.Scale : Ui.BaseFont.Size;
            // With neither a font name nor a size saved, the shared base font is used and no new
            // Font is created.
            bool def = string.IsNullOrEmpty(_prefs.FontName) && _prefs.FontSize <= 0;
            Font nf = def ? Ui.BaseFont
                : new Font(string.IsNullOrEmpty(_prefs.FontName) ? Ui.BaseFont.FontFamily.Name : _prefs.FontName, size);
            Font old = _customFont;
            // Only fonts this form created are tracked, so the shared base font is never disposed
            // here.
            _customFont = (nf == Ui.BaseFont) ? null : nf;
            _grid.DefaultCellStyle.Font = nf;
            foreach (DataGridViewColumn col in _grid.Columns)
                if (col.DefaultCellStyle.Font != null) col.DefaultCellStyle.Font = nf; // قالب العمود يطغى على DefaultCellStyle
            // The replaced font is disposed only after the grid and its columns point at the new
            // one.
            if (old != null && old != nf) old.Dispose();
        }

        void ChangeRowHeight(int delta) {
            // With no stored height, the start is the default height divided by Ui.Factor and
            // rounded. The result is clamped to 18 to 60, so 58 + 4 gives 60 and 20 - 4 gives 18.
            int baseHeight = _prefs.RowHeight > 0 ? _prefs.RowHeight : (int)Math.Round(DefaultRowHeight / Ui.Factor);
            _prefs.RowHeight = Math.Max(18, Math.Min(60, baseHeight + delta));
            ApplyLook();
            SavePrefs();
        }

        /// <summary>عمود الفرز: المختار في «بحث في»، وإلا عمود الخلية الحالية.</summary>
        int SortColumnChosen() {
            // The search combo's all columns entry has value -1, which falls back to the current
            // cell's column. With no current cell the result stays -1, and SortBy ignores it.
            object v = Ui.Val(_findCol);
            int col = v != null ? Convert.ToInt32(v) : -1;
            if (col < 0 && _grid.CurrentCell != null) col = _grid.CurrentCell.ColumnIndex;
            return col;
        }

        /// <summary>فرز العرض بعمود (يُحفظ وينطبق عند إعادة التوليد).</summary>
        void SortBy(int column, bool descending) {
            // Out-of-range columns are ignored. The sort is stored in _view, so it is kept when
            // the report is regenerated.
            if (_result == null || column < 0 || column >= _result.Columns.Count) return;
            _view.SortColumn = column; _view.SortDescending = descending; Render();
        }

        void ApplyFilter() {
            if (_result == null) return;
            object v = Ui.Val(_findCol);
            // A filter column of -1 comes from the all columns entry. The text is trimmed before
            // it is stored.
            _view.FilterColumn = v != null ? Convert.ToInt32(v) : -1;
            _view.FilterText = _findText.Text.Trim();
            Render();
        }

        void ClearFilter() {
            // Only the text is cleared; FilterColumn keeps its value for the next filter.
            _view.FilterText = ""; _findText.Text = "";
            Render();
        }

        void FindNext() {
            if (_result == null) return;
            object v = Ui.Val(_findCol);
            // Passing _findPos makes each call continue from the last hit. Render resets it, so a
            // new filter or sort starts the search over.
            int found = ReportView.Find(_result, _rows, v != null ? Convert.ToInt32(v) : -1, _findText.Text, _findPos);
            if (found < 0) { Ui.Info(L.T("msg.vNotFound", _findText.Text.Trim())); return; }
            _findPos = found;
            _grid.ClearSelection();
            SelectRow(found);
            // ClearSelection removed the old rows, so the hit becomes the only selected row.
            _grid.Rows[found].Selected = true;
            // Scrolls so the hit sits up to three rows below the top. This is skipped when the
            // grid has no room below its header, and an InvalidOperationException from the scroll
            // is ignored so the find still completes.
            try { if (_grid.DisplayRectangle.Height > _grid.ColumnHeadersHeight)
                      _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, found - 3); } catch (InvalidOperationException) { }
        }

        /// <summary>تحديد الأعمدة المعروضة وحفظها للمستخدم.</summary>
        public void SetColumns(System.Collections.Generic.List<string> ids) {
            // A null or empty list is stored as null, the value passed to VisibleColumns for the
            // default column set. Otherwise the list is copied before storing.
            _view.Columns = ids == null || ids.Count == 0 ? null : new System.Collections.Generic.List<string>(ids);
            SavePrefs();
            ApplyColumns();
        }

        /// <summary>مربع الأعمدة: يُغلق بـX أو Esc فيبقى الإعداد الحالي كما هو.</summary>
        void ChooseColumns() {
            if (_result == null) return;
            var ids = ColumnsDialog.Ask(this, _result, ReportView.VisibleColumns(_result, _view.Columns));
            // Null from the dialog means it was dismissed, and the current setting is kept.
            if (ids != null) SetColumns(ids.Count == 0 ? null : ids);
        }

        /// <summary>يُظهر الأعمدة المختارة بترتيبها ويُبقي الباقي في الشبكة مخفياً.</summary>
        void ApplyColumns() {
            if (_result == null) return;
            System.Collections.Generic.List<int> visible = ReportView.VisibleColumns(_result, _view.Columns);
            // Every grid column stays in the grid; the ones not listed are hidden, and the listed
            // ones are placed in list order through DisplayIndex.
            for (int c = 0; c < _grid.Columns.Count; c++) _grid.Columns[c].Visible = visible.Contains(c);
            for (int position = 0; position < visible.Count; position++)
                _grid.Columns[visible[position]].DisplayIndex = position;
        }

        /// <summary>سطور الطباعة والتصدير كما تظهر الآن: الفلتر والفرز والأعمدة المختارة
        /// والمجموع المعاد حسابه على المعروض فقط.</summary>
        public Core.Services.ReportResult ViewResult {
            // Null until a report has been generated. Out generates first, so it never passes null
            // to printing.
            get { return _result != null ? ReportView.Apply(_result, _view) : null; }
        }

        /// <summary>سطر معروض واحد كما يُنسخ: قيم خلاياه بنص ما يراه المستخدم.</summary>
        static string RowText(DataGridViewRow r) {
            // Hidden cells are left out, and cells follow display order, so the copy matches the
            // screen layout after column changes.
            return string.Join("\t", r.Cells.Cast<DataGridViewCell>().Where(c => c.Visible)
                .OrderBy(c => c.OwningColumn.DisplayIndex).Select(c => Convert.ToString(c.FormattedValue)));
        }

        /// <summary>نسخ السطور المحدّدة مع الترويسة بأعمدة العرض الحالية.</summary>
        void CopySelection() {
            // التحديد المخزّن قبل النقر اليمين يُعتمد إن زاد عن سطر، وإلا التحديد الحالي
            var rows = ((_sel.Count > 1 ? _sel.Where(i => i < _grid.Rows.Count).Select(i => _grid.Rows[i])
                : _grid.SelectedRows.Cast<DataGridViewRow>())).OrderBy(r => r.Index).ToList();
            if (rows.Count == 0) return;
            // Indexes in _sel that no longer exist after a re-render are dropped above. The header
            // uses the same visible columns and order as RowText.
            string header = string.Join("\t", _grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex).Select(c => c.HeaderText));
            Clipboard.SetText(header + Environment.NewLine + string.Join(Environment.NewLine, rows.Select(RowText)));
        }

        /// <summary>تحديد حساب ثم توليد.</summary>
        public void SetAccount(int accountId) {
            // Selecting the id and generating at once makes these public setters usable from
            // OpenRow's callbacks in another ReportForm.
            Ui.Select(_account, accountId);
            Ui.Busy(null, Run);
        }

        /// <summary>تحديد صنف ثم توليد.</summary>
        public void SetItem(int itemId) {
            Ui.Select(_item, itemId);
            Ui.Busy(null, Run);
        }

        /// <summary>النتيجة المعروضة.</summary>
        public Core.Services.ReportResult Result { get { return _result; } }
        public ReportDef Def { get { return _def; } }

        /// <summary>تحديد حساب مع فترة ثم توليد — للفتح من صف التقرير.</summary>
        public void SetAccount(int accountId, DateTime from, DateTime to) {
            SetDates(from, to);
            SetAccount(accountId);
        }

        /// <summary>تحديد صنف مع فترة ومستودع ثم توليد — للفتح من صف التقرير.</summary>
        public void SetItem(int itemId, DateTime from, DateTime to, int? warehouseId) {
            SetDates(from, to);
            // The warehouse is set only when the warehouse list was filled for this report.
            if (_wh.Items.Count > 0) Ui.Select(_wh, warehouseId);
            if (_wh.Items.Count > 0 && _wh.SelectedIndex < 0) _wh.SelectedIndex = 0; // بلا مستودع مثلاً — ليبقى «كل المستودعات»
            SetItem(itemId);
        }

        public void SetCostCenter(int costCenterId, DateTime from, DateTime to) {
            SetDates(from, to);
            // Selects the cost center, then regenerates with the new period.
            Ui.Select(_cc, costCenterId);
            Ui.Busy(null, Run);
        }

        /// <summary>تحديد فترة ثم توليد.</summary>
        public void SetPeriod(DateTime from, DateTime to) {
            SetDates(from, to);
            Ui.Busy(null, Run);
        }

        public void SetRep(int repId) {
            Ui.Select(_rep, repId);
            Ui.Busy(null, Run);
        }

        void SetDates(DateTime from, DateTime to) {
            // Times are dropped so the pickers hold whole days.
            _from.Value = from.Date;
            _to.Value = to.Date;
        }

        /// <summary>يجعل في الصف خلية حالية (عمود الخلية الحالية أو أول عمود ظاهر) — النقر اليمين
        /// لا يضعها والقائمة تقرأ الصف منها.</summary>
        void SelectRow(int row) {
            if (row < 0 || row >= _grid.Rows.Count || _grid.Columns.Count == 0) return;
            // Keeps the current column when it is still visible; otherwise uses the leftmost
            // visible column. When no column is visible, the current cell is left unchanged.
            int col = _grid.CurrentCell != null ? _grid.CurrentCell.ColumnIndex : -1;
            if (col < 0 || col >= _grid.Columns.Count || !_grid.Columns[col].Visible)
                col = _grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible)
                    .OrderBy(c => c.DisplayIndex).Select(c => c.Index).DefaultIfEmpty(-1).First();
            if (col >= 0) _grid.CurrentCell = _grid.Rows[row].Cells[col];
        }

        /// <summary>وصلة الصف المخفية — نوع الوصلة والمعرّف.</summary>
        public RowLink LinkAt(int row) {
            // Any index outside the grid, such as -1, or a row without a RowLink tag, gives
            // RowLink.None.
            return row >= 0 && row < _grid.Rows.Count && _grid.Rows[row].Tag is RowLink
                ? (RowLink)_grid.Rows[row].Tag : RowLink.None;
        }

        /// <summary>نص زر فتح الصف بحسب نوع الوصلة (افتح المستند / الحساب / بطاقة الصنف).</summary>
        static string OpenTextKey(RowLinkKind k) {
            // Documents and any unlisted kind use the open document text.
            switch (k) {
                case RowLinkKind.Account: return "btn.openStatement";
                case RowLinkKind.Item: return "btn.openItemCard";
                case RowLinkKind.CostCenter: return "btn.openCostCenterIncome";
                case RowLinkKind.SalesDay: return "btn.openDaySales";
                default: return "btn.openDocument";
            }
        }

        /// <summary>فترة الدخول إلى حركة الصف: فترة التقرير إن وُجدت وإلا السنة المالية المعتمدة.</summary>
        void DrillPeriod(out DateTime from, out DateTime to) {
            // Reports with a date range keep their own from and to when the range is valid.
            // Others, such as as-of reports, use the fiscal year that contains the to date.
            to = _to.Value.Date;
            from = _from.Value.Date;
            if ((_def.Params & RP.Dates) != 0 && from <= to) return;
            DateTime fy = S.Company.FiscalYearStart;
            // The fiscal day is clamped to the month's length, so a February 29 start becomes the
            // 28th in a non-leap year.
            from = fy.Year > 1900
                ? new DateTime(to.Year, fy.Month, Math.Min(fy.Day, DateTime.DaysInMonth(to.Year, fy.Month)))
                : new DateTime(to.Year, 1, 1);
            // With a July fiscal start and a to date in March, July of the same year is later than
            // to, so from moves back to July of the previous year.
            if (from > to) from = from.AddYears(-1);
        }

        /// <summary>يفتح ما يشير إليه الصف: المستند، أو كشف الحساب أو بطاقة الصنف أو دخل مركز التكلفة
        /// أو مبيعات اليوم — ويعيد false إن لم يكن للصف وصلة.</summary>
        public bool OpenRow(int row) {
            RowLink link = LinkAt(row);
            var owner = MdiParent as MainForm;
            // Drilling needs a row link and a MainForm as the MDI parent; when either is missing
            // the method returns false and nothing opens.
            if (link.Kind == RowLinkKind.None || owner == null) return false;
            // The period and warehouse are read here, before the delegate runs, so the new report
            // gets this form's values.
            DateTime from, to; DrillPeriod(out from, out to);
            // The warehouse is passed only when this report filled the warehouse list; otherwise
            // it is null.
            int? wh = _wh.Items.Count > 0 ? Ui.IntVal(_wh) : null;
            return Ui.Run(delegate {
                switch (link.Kind) {
                    case RowLinkKind.Document: owner.OpenDoc(link.Id); break;
                    case RowLinkKind.Account: owner.Report(ReportDefs.Statement, delegate(ReportForm f) { f.SetAccount(link.Id, from, to); }); break;
                    case RowLinkKind.Item: owner.Report(ReportDefs.ItemCard, delegate(ReportForm f) { f.SetItem(link.Id, from, to, wh); }); break;
                    case RowLinkKind.CostCenter: owner.Report(ReportDefs.IncomeByCostCenter, delegate(ReportForm f) { f.SetCostCenter(link.Id, from, to); }); break;
                    // A sales-day link opens the sales table for that single day, as both from and
                    // to.
                    case RowLinkKind.SalesDay: owner.Report(ReportDefs.SalesTable, delegate(ReportForm f) { f.SetPeriod(link.Day, link.Day); }); break;
                }
            });
        }

        ReportParams Params() {
            // Every input is read for every report; those never added to the bar just keep their
            // unset values.
            var prm = new ReportParams {
                From = _from.Value.Date, To = _to.Value.Date,
                WarehouseId = Ui.IntVal(_wh), PartyId = Ui.IntVal(_party), CostCenterId = Ui.IntVal(_cc),
                ProjectId = Ui.IntVal(_pj), RepId = Ui.IntVal(_rep), Level = (int)_level.Value,
                LeavesOnly = _leaves.Checked, IncludeZero = _zero.Checked
            };
            // Required inputs throw a BusinessException that names the missing field, and the run
            // stops before _result changes.
            if ((_def.Params & RP.Account) != 0) {
                int? id = Ui.IntVal(_account);
                if (id == null) throw new BusinessException(L.T("err.required", L.T("lbl.account")));
                prm.AccountId = id.Value;
            }
            if ((_def.Params & RP.RepReq) != 0 && prm.RepId == null) throw new BusinessException(L.T("err.required", L.T("lbl.rep")));
            if ((_def.Params & RP.Project) != 0 && prm.ProjectId == null) throw new BusinessException(L.T("err.required", L.T("lbl.project")));
            if ((_def.Params & RP.Item) != 0) {
                int? id = Ui.IntVal(_item);
                if (id == null) throw new BusinessException(L.T("err.required", L.T("lbl.item")));
                prm.ItemId = id.Value;
            }
            // A date-range report with from after to is rejected; as-of reports skip this check.
            if ((_def.Params & RP.Dates) != 0 && prm.From > prm.To) throw new BusinessException(L.T("msg.badRange"));
            object kind = Ui.Val(_kind);
            // The sales filter is built for every report from the same party, warehouse, rep and
            // cost center values as the main parameters.
            prm.Sales = new SalesTableFilter {
                From = prm.From, To = prm.To, ByDueDate = _byDue.Checked,
                Kind = kind != null ? (SalesTableKind)Convert.ToInt32(kind) : SalesTableKind.All,
                PartyId = prm.PartyId, WarehouseId = prm.WarehouseId, SellerUserId = Ui.IntVal(_seller),
                SalesRepId = prm.RepId, CostCenterId = prm.CostCenterId, ShiftId = Ui.IntVal(_shift),
                PayMode = Ui.StrVal(_pay)
            };
            return prm;
        }

        void Run() {
            // If Params or the definition throws, _result and the grid keep the previous report.
            _result = _def.Run(new ReportService(S), Params());
            _title.Text = _result.Title + (string.IsNullOrEmpty(_result.Subtitle) ? "" : "   —   " + _result.Subtitle);
            _grid.SuspendLayout();
            // The columns are rebuilt because each result carries its own column set.
            _grid.Rows.Clear(); _grid.Columns.Clear();
            for (int c = 0; c < _result.Columns.Count; c++) {
                Core.Services.ReportColumn col = _result.Columns[c];
                // Columns are named c0, c1 and so on by position; the header text comes from the
                // result.
                var gc = Ui.Col("c" + c, "x", col.Weight, col.Kind);
                gc.HeaderText = col.Header;
                // Programmatic sort mode stops the grid from sorting by itself; header clicks go
                // through SortBy, so _rows stays in step with the rows shown.
                gc.SortMode = DataGridViewColumnSortMode.Programmatic;
                // Minimum widths are 88 for text, 80 for money, 66 for quantities and 58 for
                // integers. Other kinds get 70 times their weight, with a weight of at least 1, so
                // a weight of 1.5 gives 105.
                gc.MinimumWidth = Ui.Px(col.Kind == Core.Services.ColKind.Text ? 88
                    : col.Kind == Core.Services.ColKind.Money ? 80 : col.Kind == Core.Services.ColKind.Qty ? 66
                    : col.Kind == Core.Services.ColKind.Int ? 58 : (int)(70f * Math.Max(1f, col.Weight)));
                _grid.Columns.Add(gc);
            }
            _grid.ResumeLayout();
            // The chosen search column is remembered by its id in the previous result, so it
            // survives a regeneration that reorders the columns.
            string keep = null; object findPrev = Ui.Val(_findCol);
            int prev = findPrev != null ? Convert.ToInt32(findPrev) : -1;
            if (_lastColumns != null && prev >= 0 && prev < _lastColumns.Count) keep = _lastColumns[prev];
            Ui.Fill(_findCol, new[] { new Ui.Opt(-1, L.T("lbl.vAllColumns")) }
                .Concat(_result.Columns.Select((c, i) => new Ui.Opt(i, c.Header))), false);
            int want = keep != null ? _result.ColIndex(keep) : -1;
            Ui.Select(_findCol, want);
            if (_findCol.SelectedIndex < 0) _findCol.SelectedIndex = 0;
            // Maps an old column position to the new one through its id. For example, if sort
            // column 2 had id X and X is now at 4, sorting moves to 4; if X is gone, it becomes
            // -1.
            Func<int, int> id = i => _lastColumns == null || i < 0 || i >= _lastColumns.Count ? -1 : _result.ColIndex(_lastColumns[i]);
            // This must run before _lastColumns is replaced on the next line, since the mapping
            // reads the previous ids.
            _view.SortColumn = id(_view.SortColumn); _view.FilterColumn = id(_view.FilterColumn);
            _lastColumns = _result.Columns.Select(c => c.Id).ToList();
            FillShifts();
            // The new columns need the current font, so the look is applied before rendering.
            ApplyLook();
            Render();
        }

        protected override void Dispose(bool disposing) {
            // Releases the font this form created; the base font is never held in _customFont.
            if (disposing && _customFont != null) { _customFont.Dispose(); _customFont = null; }
            base.Dispose(disposing);
        }

        /// <summary>تعبئة الشبكة من النتيجة مع تطبيق الفلتر والفرز والأعمدة — مجموع السطور
        /// يُعاد حسابه حين تصفية السطور. يسري أيضاً عند إعادة توليد التقرير.</summary>
        void Render() {
            if (_result == null) return;
            // The _rows list is rebuilt each time, so grid row indexes match positions in _rows.
            _rows = ReportView.Rows(_result, _view);
            _findPos = -1;
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (int r in _rows) {
                int row = _grid.Rows.Add(_result.Rows[r]);
                // A result with fewer links than rows gives the remaining rows RowLink.None, so
                // they cannot be opened.
                _grid.Rows[row].Tag = _result.Links.Count > r ? _result.Links[r] : RowLink.None;
                // Rows listed in NoTotalRows are shown in gray.
                if (_result.NoTotalRows.Contains(r)) _grid.Rows[row].DefaultCellStyle.ForeColor = Color.Gray;
            }
            // When filtered, totals are recalculated over the shown rows; otherwise the result's
            // own totals are used. A null total adds no row.
            object[] tot = _view.Filtered ? ReportView.Totals(_result, _rows) : _result.Totals;
            if (tot != null) {
                int row = _grid.Rows.Add(tot);
                _grid.Rows[row].DefaultCellStyle.Font = Ui.BoldFont;
                _grid.Rows[row].DefaultCellStyle.BackColor = Ui.AccentLight;
                // The totals row gets RowLink.None, so OpenRow and the menu treat it as having no
                // link.
                _grid.Rows[row].Tag = RowLink.None;
            }
            // Only the sorted column shows a glyph, in its current direction.
            foreach (DataGridViewColumn col in _grid.Columns)
                col.HeaderCell.SortGlyphDirection = col.Index == _view.SortColumn
                    ? (_view.SortDescending ? SortOrder.Descending : SortOrder.Ascending) : SortOrder.None;
            _grid.ResumeLayout();
            // Applied after the rows are added, so the hidden columns and their order apply to the
            // new rows.
            ApplyColumns();
            var lines = new System.Collections.Generic.List<string>();
            // The first footer line gives the shown row count; when a filter is active it also
            // shows the filter text and the shown count against the total row count.
            lines.Add(L.T("rpt.vRowCount") + ": " + _rows.Count
                + (_view.Filtered ? "   (" + L.T("rpt.vFiltered") + ": «" + _view.FilterText + "» — "
                    + L.T("rpt.vRows", _rows.Count, _result.Rows.Count) + ")" : ""));
            lines.AddRange(_result.FooterLines);
            _footer.Text = LatinDigits(string.Join(Environment.NewLine, lines));
        }

        /// <summary>يحيط الأرقام في الملخص بعلامة LRM كي لا ينعكس ترتيبها تحت RTL
        /// (8/1/2026 ← 2026/1/8).</summary>
        static string LatinDigits(string s) {
            // Each run that starts with a digit and continues with digits or , . : - / is wrapped
            // in left-to-right marks, so "Rows: 12" becomes "Rows: " followed by 12 between two
            // marks.
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", @"[0-9][0-9,.:\-/]*",
                m => "\u200E" + m.Value + "\u200E");
        }

        void ChooseFrame() {
            Ui.Run(delegate {
                // The second argument is true only for the account statement report.
                using (var dlg = new ReportFrameDialog(_def.Id, _def.Id == ReportDefs.Statement.Id))
                    dlg.ShowDialog(this);
            });
        }

        /// <summary>mode: 0 معاينة 1 طباعة 2 Excel 3 CSV 4 PDF</summary>
        void Out(int mode) {
            // With no result yet, the report is generated first. If that run fails and leaves
            // _result null, nothing is output.
            if (_result == null) { Ui.Busy(null, Run); if (_result == null) return; }
            Ui.Run(delegate {
                // Preview and print (modes 0 and 1) need the print right; modes 2 to 4 need the
                // export right.
                AppState.Session.Demand(mode <= 1 ? "reports.print" : "reports.export");
                Core.Services.ReportResult rep = ViewResult;
                if (mode == 0) ReportPrint.Preview(rep, _def.Id, this);
                else if (mode == 1) ReportPrint.Print(rep, _def.Id, this);
                else {
                    string ext = mode == 2 ? "xlsx" : mode == 3 ? "csv" : "pdf";
                    using (var sv = new SaveFileDialog {
                        Filter = ext.ToUpperInvariant() + "|*." + ext,
                        FileName = AppPaths.SafeFileName(rep.Title) + "_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "." + ext
                    }) {
                        // Cancelling the dialog ends the export without writing a file or showing
                        // a message.
                        if (sv.ShowDialog(this) != DialogResult.OK) return;
                        if (mode == 2) Exporter.ToXlsx(rep, sv.FileName);
                        else if (mode == 3) Exporter.ToCsv(rep, sv.FileName);
                        else ReportPrint.ToPdf(rep, _def.Id, sv.FileName);
                        Ui.Info(L.T("msg.exported", sv.FileName));
                    }
                }
            });
        }
    }
}
