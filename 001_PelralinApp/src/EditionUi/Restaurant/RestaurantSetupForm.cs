/*
 * This form edits the restaurant module's setup: dining areas, tables, delivery drivers, which
 * kitchen printer each product category routes to, the delivery-fee item and a maximum discount.
 * The area, table and driver tabs each pair a grid with an editor panel. Selecting a grid row
 * copies the entity stored in the row's Tag into the editor and remembers its id, and Save sends
 * an entity carrying that id to RestaurantService. ReloadAll runs on Load and after every grid-tab
 * or kitchen save, and it rebuilds every grid and combo from the services.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Restaurant
{
    /// <summary>إعداد خريطة المطعم: مناطق وترابيزات (من–إلى دفعة واحدة) وسائقون.</summary>
    public sealed class RestaurantSetupForm : Form
    {
        private readonly TabControl _tabs;

        private readonly DataGridView _gA;
        private readonly TextBox _aName, _aSort;
        private readonly CheckBox _aActive;
        /// <summary>
        /// Id of the area loaded into the editor. The New button resets it to 0, PickArea sets it
        /// from the selected row, and SaveArea replaces it with the id that
        /// RestaurantService.SaveArea returns, so a second Save sends the same id again.
        /// </summary>
        private int _aId;

        private readonly DataGridView _gT;
        private readonly ComboBox _tArea;
        private readonly TextBox _tName, _tSeats, _tSort, _tFrom, _tTo;
        private readonly CheckBox _tActive;
        private int _tId;

        private readonly DataGridView _gD;
        private readonly TextBox _dName, _dPhone;
        private readonly CheckBox _dActive;
        private int _dId;

        private readonly DataGridView _gK;
        private readonly ComboBox _kDefault, _kCat, _kPrinter;

        private readonly ComboBox _feeItem;
        private readonly TextBox _maxDisc;

        /// <summary>
        /// Rs builds a new RestaurantService on every access, bound to the current AppState
        /// session. No service instance is kept between calls; AddRange, for example, creates one
        /// per table it saves.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private RestaurantService Rs { get { return new RestaurantService(S); } }

        /// <summary>
        /// Each editor gets its own checkbox, and it starts checked, so a fresh editor proposes an
        /// active record.
        /// </summary>
        private static CheckBox Active()
        {
            return new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true };
        }

        public RestaurantSetupForm()
        {
            _tabs = new TabControl { Dock = DockStyle.Fill, Name = "restSetupTabs" };
            _gA = Ui.Grid(); _aName = Ui.Txt(260); _aSort = Ui.Num(80); _aActive = Active();
            _gT = Ui.Grid(); _tArea = Ui.Combo(220); _tName = Ui.Txt(160); _tSeats = Ui.Num(80);
            _tSort = Ui.Num(80); _tFrom = Ui.Num(70); _tTo = Ui.Num(70); _tActive = Active();
            _gD = Ui.Grid(); _dName = Ui.Txt(260); _dPhone = Ui.Txt(160); _dActive = Active();
            _gK = Ui.Grid();
            _kDefault = Ui.Combo(320);
            _kCat = Ui.Combo(260);
            _kPrinter = Ui.Combo(320);
            _feeItem = Ui.SearchCombo(320);
            _maxDisc = Ui.Num(80);

            // S.Demand and ActivityService.Require are called before any tab, grid column or event
            // handler is set up.
            Ui.Prepare(this, "frm.restSetup");
            S.Demand("masters.view");
            ActivityService.Require(S.Db, "touch-pos");
            Name = "restSetupForm";
            _tName.RightToLeft = RightToLeft.No;
            _tName.Name = "tableName";
            _aName.Name = "areaName"; _dName.Name = "driverName"; _dPhone.RightToLeft = RightToLeft.No;
            _tabs.RightToLeftLayout = L.Arabic;

            // Each New delegate resets the editor's id field to 0, empties the text boxes,
            // re-checks Active and focuses the name box. The next Save then sends Id = 0 instead
            // of the last picked record's id.
            _tabs.TabPages.Add(Page("tab.restAreas", _gA, AreaEditor(), SaveArea, delegate { _aId = 0; _aName.Text = ""; _aSort.Text = ""; _aActive.Checked = true; _aName.Select(); }));
            _tabs.TabPages.Add(Page("tab.restTables", _gT, TableEditor(), SaveTable, delegate { _tId = 0; _tName.Text = ""; _tSeats.Text = ""; _tSort.Text = ""; _tActive.Checked = true; _tName.Select(); }));
            _tabs.TabPages.Add(Page("tab.restDrivers", _gD, DriverEditor(), SaveDriver, delegate { _dId = 0; _dName.Text = ""; _dPhone.Text = ""; _dActive.Checked = true; _dName.Select(); }));
            _tabs.TabPages.Add(KitchenPage());
            _tabs.TabPages.Add(GeneralPage());

            _gA.Columns.Add(Ui.Col("n", "lbl.name", 3)); _gA.Columns.Add(Ui.Col("s", "lbl.sortNo", 1, ColKind.Int));
            _gA.Columns.Add(Ui.Col("a", "col.active", 1));
            _gT.Columns.Add(Ui.Col("ar", "lbl.restArea", 2)); _gT.Columns.Add(Ui.Col("n", "lbl.restTable", 2));
            _gT.Columns.Add(Ui.Col("se", "col.seats", 1, ColKind.Int)); _gT.Columns.Add(Ui.Col("s", "lbl.sortNo", 1, ColKind.Int));
            _gT.Columns.Add(Ui.Col("a", "col.active", 1));
            _gD.Columns.Add(Ui.Col("n", "lbl.name", 3)); _gD.Columns.Add(Ui.Col("p", "lbl.phone", 2));
            _gD.Columns.Add(Ui.Col("a", "col.active", 1));

            // ReloadAll clears and refills these grids, which can raise SelectionChanged. The Pick
            // methods return early when there is no row or the Tag is not the expected type.
            _gA.SelectionChanged += (s, e) => PickArea();
            _gT.SelectionChanged += (s, e) => PickTable();
            _gD.SelectionChanged += (s, e) => PickDriver();

            _gK.Columns.Add(Ui.Col("c", "col.category", 2));
            _gK.Columns.Add(Ui.Col("p", "col.printer", 3));
            // Kitchen rows carry a category id in Tag. Selecting a row selects that category in
            // _kCat, and its SelectedIndexChanged handler, attached in ReloadAll, then shows that
            // category's printer.
            _gK.SelectionChanged += delegate
            {
                int r = Ui.SelectedRow(_gK);
                if (r >= 0) Ui.Select(_kCat, _gK.Rows[r].Tag);
            };

            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(Ui.Btn("btn.close", (s, e) => Close()));
            Controls.Add(_tabs);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.restSetup")));
            Size = new Size(Ui.Px(860), Ui.Px(620));
            StartPosition = FormStartPosition.CenterParent;
            // The first ReloadAll runs on Load inside Ui.Run, the same wrapper the save buttons
            // use.
            Load += (s, e) => Ui.Run(ReloadAll);
        }

        /// <summary>زر الحفظ يحفظ ثم يعيد التحميل.</summary>
        private TabPage Page(string key, DataGridView grid, TableLayoutPanel editor, Action save, Action clear)
        {
            // Controls are named from the key, so the save button of the areas tab is
            // "tab.restAreas.save".
            var p = new TabPage(L.T(key)) { Name = key, Padding = new Padding(4) };
            var bar = Ui.Bar(DockStyle.Bottom);
            // save and ReloadAll run in sequence inside one delegate, so if save throws, for
            // example a BusinessException from SaveTable's area check, the reload is skipped and
            // the editor keeps what the user typed.
            var sv = Ui.Btn("btn.save", (s, e) => Ui.Run(delegate { save(); ReloadAll(); }));
            sv.Name = key + ".save";
            sv.Font = Ui.BoldFont;
            var nw = Ui.Btn("btn.new", (s, e) => clear());
            nw.Name = key + ".new";
            bar.Controls.Add(sv);
            bar.Controls.Add(nw);
            editor.Dock = DockStyle.Bottom;
            p.Controls.Add(grid);
            p.Controls.Add(editor);
            p.Controls.Add(bar);
            return p;
        }

        private TableLayoutPanel AreaEditor()
        {
            var t = Ui.Form2(2);
            Ui.Add(t, "lbl.name", _aName);
            Ui.Add(t, "lbl.sortNo", _aSort);
            // An empty Label takes the caption cell so the Active checkbox lines up with the
            // fields added through Ui.Add.
            t.Controls.Add(new Label());
            t.Controls.Add(_aActive);
            return t;
        }

        private TableLayoutPanel DriverEditor()
        {
            var t = Ui.Form2(2);
            Ui.Add(t, "lbl.name", _dName);
            Ui.Add(t, "lbl.phone", _dPhone);
            t.Controls.Add(new Label());
            t.Controls.Add(_dActive);
            return t;
        }

        private TableLayoutPanel TableEditor()
        {
            var t = Ui.Form2(2);
            Ui.Add(t, "lbl.restArea", _tArea);
            Ui.Add(t, "lbl.restTable", _tName);
            Ui.Add(t, "lbl.seats", _tSeats);
            Ui.Add(t, "lbl.sortNo", _tSort);
            t.Controls.Add(new Label());
            t.Controls.Add(_tActive);
            // إنشاء دفعة: من ... إلى ...
            var batch = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
            var lf = Ui.Lbl("lbl.tablesFrom");
            var lt = Ui.Lbl("lbl.tablesTo");
            lf.Margin = lt.Margin = new Padding(3, 7, 3, 3);
            batch.Controls.Add(lf);
            batch.Controls.Add(_tFrom);
            batch.Controls.Add(lt);
            batch.Controls.Add(_tTo);
            // AddRange validates and saves, then ReloadAll shows the new rows; a validation
            // exception skips the reload.
            var add = Ui.Btn("btn.addTables", delegate { Ui.Run(delegate { AddRange(); ReloadAll(); }); });
            add.Name = "addTables";
            batch.Controls.Add(add);
            _tFrom.Name = "tablesFrom"; _tTo.Name = "tablesTo";
            _tFrom.Text = ""; _tTo.Text = "";
            Ui.MakeRoom(t, t.ColumnCount);
            t.Controls.Add(batch);
            t.SetColumnSpan(batch, t.ColumnCount);
            return t;
        }

        /// <summary>المطبخ: أي طابعة مطبخ تطبع الطلبات. فارغ = لا تذاكر مطبخ.</summary>
        private TabPage KitchenPage()
        {
            var p = new TabPage(L.T("tab.restKitchen")) { Name = "tab.restKitchen", Padding = new Padding(4) };
            var form = Ui.Form2(1);
            var note = new Label
            {
                Text = L.T("lbl.kitchenPrinterHint"),
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(760), 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 3, 3, 8)
            };
            form.Controls.Add(note);
            // The hint label spans two columns so it runs across both the caption and field cells.
            form.SetColumnSpan(note, 2);
            Ui.Add(form, "lbl.kitchenPrinter", _kDefault);
            Ui.Add(form, "col.category", _kCat);
            Ui.Add(form, "col.printer", _kPrinter);
            form.Dock = DockStyle.Bottom;
            _kDefault.Name = "kitchenDefault";
            _kCat.Name = "kitchenCat";
            _kPrinter.Name = "kitchenPrinter";
            var bar = Ui.Bar(DockStyle.Bottom);
            // ReloadAll after SaveKitchen refreshes the grid so the category's new route or
            // fallback text is visible.
            var sv = Ui.Btn("btn.save", (s, e) => Ui.Run(delegate { SaveKitchen(); ReloadAll(); }));
            sv.Name = "tab.restKitchen.save";
            sv.Font = Ui.BoldFont;
            bar.Controls.Add(sv);
            p.Controls.Add(_gK);
            p.Controls.Add(form);
            p.Controls.Add(bar);
            return p;
        }

        /// <summary>رسوم توصيل الطلبيات وحد التخفيض.</summary>
        private TabPage GeneralPage()
        {
            var p = new TabPage(L.T("tab.restGeneral")) { Name = "tab.restGeneral", Padding = new Padding(4) };
            _feeItem.Name = "deliveryFeeItem";
            _maxDisc.Name = "maxDiscount";
            var t = Ui.Form2(1);
            Ui.Section(t, "lbl.deliveryFeeSection");
            Ui.Add(t, "lbl.deliveryItem", _feeItem);
            var save = Ui.Btn("btn.save", delegate { Ui.Run(delegate { SaveFee(); Ui.Info(L.T("msg.restSaved")); }); });
            save.Name = "saveFee";
            // Enabled is decided once when the page is built: the fee button needs settings.edit
            // and the discount button needs users.manage.
            save.Enabled = S.Can("settings.edit");
            t.Controls.Add(new Label());
            t.Controls.Add(save);
            Ui.Section(t, "lbl.discountSection");
            Ui.Add(t, "lbl.maxDiscount", _maxDisc);
            var hint = new Label
            {
                Text = L.T("lbl.maxDiscountHint"),
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(560), 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 3, 3, 6)
            };
            t.Controls.Add(new Label());
            t.Controls.Add(hint);
            var saveD = Ui.Btn("btn.save", delegate { Ui.Run(delegate { SaveMaxDiscount(); Ui.Info(L.T("msg.restSaved")); }); });
            saveD.Name = "saveMaxDiscount";
            saveD.Enabled = S.Can("users.manage");
            t.Controls.Add(new Label());
            t.Controls.Add(saveD);
            t.Dock = DockStyle.Top;
            p.Controls.Add(t);
            return p;
        }

        public void SaveFee()
        {
            // Ui.IntVal yields a nullable id, and that value is passed on unchanged.
            Rs.SetDeliveryItem(Ui.IntVal(_feeItem));
        }

        public void SaveMaxDiscount()
        {
            Rs.SetMaxDiscount(Ui.ParseDec(_maxDisc.Text));
        }

        /// <summary>
        /// Rebuilds every tab in order: areas, table-area combo, tables, drivers, kitchen printers
        /// and routes, delivery-fee item, max discount.
        /// </summary>
        public void ReloadAll()
        {
            // الخيار يُبنى من المناطق النشطة فقط، ويُعاد تحديده بعد الإعادة.
            var areas = Rs.Areas(false);
            // The area grid lists every area that Areas(false) returns, with a check mark in the
            // active column for active ones.
            _gA.Rows.Clear();
            foreach (RestArea a in areas)
            {
                int i = _gA.Rows.Add(a.Name, a.SortNo, a.IsActive ? "✓" : "");
                _gA.Rows[i].Tag = a;
            }
            // The selected area id is read before the combo is refilled and reselected afterwards.
            // When nothing was selected, the first active area is chosen so the table editor is
            // not left without an area.
            int? tSel = Ui.IntVal(_tArea);
            Ui.Fill(_tArea, areas.Where(a => a.IsActive).Select(a => new Ui.Opt(a.Id, a.Name)), false);
            if (tSel.HasValue) Ui.Select(_tArea, tSel.Value);
            else if (_tArea.Items.Count > 0) _tArea.SelectedIndex = 0;
            // Maps area id to name for the table grid. A table whose AreaId is not in this map
            // shows an empty area cell.
            var areaNames = areas.ToDictionary(a => a.Id, a => a.Name);
            _gT.Rows.Clear();
            foreach (RestTable t in Rs.Tables(null, false))
            {
                int i = _gT.Rows.Add(areaNames.ContainsKey(t.AreaId) ? areaNames[t.AreaId] : "",
                    t.Name, t.Seats, t.SortNo, t.IsActive ? "✓" : "");
                _gT.Rows[i].Tag = t;
            }
            _gD.Rows.Clear();
            foreach (RestDriver d in Rs.Drivers(false))
            {
                int i = _gD.Rows.Add(d.Name, d.Phone, d.IsActive ? "✓" : "");
                _gD.Rows[i].Tag = d;
            }
            // Installed printers are listed, except in test mode. Then every printer named in a
            // route or as the default is appended if missing, so a saved printer that is not
            // installed still appears and stays selected. Example: a route to "Bar" with no
            // printer called Bar still yields a "Bar" option.
            var printers = new List<string>();
            if (!Ui.TestMode)
                foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) printers.Add(p);
            var routes = Rs.Routes();
            string pickedDefault = CompanyService.GetSetting(S.Db, "rest.kitchenPrinter", "");
            foreach (string p in routes.Values.Concat(new[] { pickedDefault }))
                if (!string.IsNullOrEmpty(p) && !printers.Contains(p)) printers.Add(p);
            // The first option carries the empty string, which is the value stored when no kitchen
            // ticket should print.
            var kOpts = new List<Ui.Opt> { new Ui.Opt("", L.T("lbl.noKitchenTicket")) };
            kOpts.AddRange(printers.Select(x => new Ui.Opt(x, x)));
            Ui.Fill(_kDefault, kOpts, false);
            Ui.Select(_kDefault, pickedDefault);
            // The category selection is captured before refilling so the kitchen editor stays on
            // the same category after a save.
            int? kCatSel = Ui.IntVal(_kCat);
            Ui.Fill(_kPrinter, kOpts, false);
            var cats = new MasterService(S).Categories();
            Ui.Fill(_kCat, cats.Select(c => new Ui.Opt(c.Id, c.Name(L.Arabic))), false);
            if (kCatSel.HasValue) Ui.Select(_kCat, kCatSel.Value);
            _gK.Rows.Clear();
            foreach (SimpleEntity c in cats)
            {
                // A category with a route shows its printer. Otherwise the cell shows the
                // default-printer caption followed by ": K1" when the default is "K1", or followed
                // by a space and the no-ticket label when the default is empty.
                int i = _gK.Rows.Add(c.Name(L.Arabic),
                    routes.ContainsKey(c.Id) ? routes[c.Id]
                        : L.T("lbl.kitchenPrinter") + (pickedDefault == "" ? " " + L.T("lbl.noKitchenTicket") : ": " + pickedDefault));
                _gK.Rows[i].Tag = c.Id;
            }
            // تحديث اختيار الطابعة عند اختيار التصنيف: إلغاء الاشتراك أولاً منع التراكم.
            _kCat.SelectedIndexChanged -= OnKitchenCat;
            _kCat.SelectedIndexChanged += OnKitchenCat;
            // Called directly once so _kPrinter matches the current category even if the refill
            // raised no selection change.
            OnKitchenCat(null, EventArgs.Empty);
            int sv = Rs.DeliveryItem();
            // Items with ItemType "S" are left out of the delivery-fee choices. A stored item id
            // is only reselected when it is greater than 0.
            Ui.Fill(_feeItem, new ItemService(S).List(true).Where(i => i.ItemType != "S")
                .Select(i => new Ui.Opt(i.Id, i.Code + " — " + i.Name(L.Arabic))), true);
            if (sv > 0) Ui.Select(_feeItem, sv);
            _maxDisc.Text = Money.Q(Rs.MaxDiscount());
        }

        private void OnKitchenCat(object sender, EventArgs e)
        {
            // Routes are read from the service again on each selection. A category with no route
            // selects the empty option, that is, no kitchen ticket.
            int? cat = Ui.IntVal(_kCat);
            var routes = Rs.Routes();
            Ui.Select(_kPrinter, cat.HasValue && routes.ContainsKey(cat.Value) ? routes[cat.Value] : "");
        }

        private void PickArea()
        {
            int r = Ui.SelectedRow(_gA);
            var a = r < 0 ? null : _gA.Rows[r].Tag as RestArea;
            if (a == null) return;
            _aId = a.Id; _aName.Text = a.Name; _aSort.Text = a.SortNo.ToString(); _aActive.Checked = a.IsActive;
        }

        private void PickTable()
        {
            int r = Ui.SelectedRow(_gT);
            var t = r < 0 ? null : _gT.Rows[r].Tag as RestTable;
            if (t == null) return;
            // Ui.Select gets the table's AreaId, but the area combo holds only active areas.
            _tId = t.Id; Ui.Select(_tArea, t.AreaId); _tName.Text = t.Name;
            _tSeats.Text = t.Seats.ToString(); _tSort.Text = t.SortNo.ToString(); _tActive.Checked = t.IsActive;
        }

        private void PickDriver()
        {
            int r = Ui.SelectedRow(_gD);
            var d = r < 0 ? null : _gD.Rows[r].Tag as RestDriver;
            if (d == null) return;
            _dId = d.Id; _dName.Text = d.Name; _dPhone.Text = d.Phone; _dActive.Checked = d.IsActive;
        }

        public void SaveArea()
        {
            // SortNo goes through ParseDec and an int cast, which truncates, so "7.9" is stored as
            // 7.
            _aId = Rs.SaveArea(new RestArea
            {
                Id = _aId,
                Name = _aName.Text,
                SortNo = (int)Ui.ParseDec(_aSort.Text),
                IsActive = _aActive.Checked
            });
        }

        public void SaveTable()
        {
            // An area is required. The combo is marked and a BusinessException is thrown before
            // anything is saved.
            int? area = Ui.IntVal(_tArea);
            if (area == null)
            {
                Ui.MarkError(_tArea, true);
                throw new BusinessException(L.T("err.required", L.T("lbl.restArea")));
            }
            _tId = Rs.SaveTable(new RestTable
            {
                Id = _tId,
                AreaId = area.Value,
                Name = _tName.Text,
                Seats = (int)Ui.ParseDec(_tSeats.Text),
                SortNo = (int)Ui.ParseDec(_tSort.Text),
                IsActive = _tActive.Checked
            });
        }

        /// <summary>«من –إلى–»: ترابيزات مرقّمة من–إلى دفعة واحدة (لمنطقة مختارة) بمقاعد موحدة.</summary>
        public void AddRange()
        {
            int? area = Ui.IntVal(_tArea);
            if (area == null)
            {
                Ui.MarkError(_tArea, true);
                throw new BusinessException(L.T("err.required", L.T("lbl.restArea")));
            }
            // Both bounds are parsed like the other numeric fields and truncated to int.
            int from = (int)Ui.ParseDec(_tFrom.Text);
            int to = (int)Ui.ParseDec(_tTo.Text);
            // Accepts from ≥ 1, to ≥ from and to − from ≤ 300. So 1 to 301 (301 tables) passes and
            // 1 to 302 is rejected, and the error is marked on the "to" box.
            if (from <= 0 || to < from || to - from > 300)
            {
                Ui.MarkError(_tTo, true);
                throw new BusinessException(L.T("err.required", L.T("lbl.tablesFrom")));
            }
            // Only table names in the chosen area are collected. Names are compared as plain
            // strings, so an existing "01" does not block table 1.
            HashSet<string> existing = new HashSet<string>(
                Rs.Tables(area.Value, false).Select(t => t.Name));
            int added = 0;
            for (int n = from; n <= to; n++)
            {
                // Existing numbers are skipped, not reported. With from 1, to 5 and tables "2" and
                // "4" already present, tables 1, 3 and 5 are added and added ends at 3.
                if (existing.Contains(n.ToString())) continue;
                // Each new table has no Id, a name and SortNo equal to its number, and the seat
                // count currently typed in the editor. The sort and active fields of the editor
                // are not used.
                Rs.SaveTable(new RestTable
                {
                    AreaId = area.Value,
                    Name = n.ToString(),
                    Seats = (int)Ui.ParseDec(_tSeats.Text),
                    SortNo = n
                });
                added++;
            }
            Ui.Info(L.T("msg.tablesAdded", added));
        }

        public void SaveDriver()
        {
            _dId = Rs.SaveDriver(new RestDriver
            {
                Id = _dId,
                Name = _dName.Text,
                Phone = _dPhone.Text,
                IsActive = _dActive.Checked
            });
        }

        public void SaveKitchen()
        {
            // settings.edit is demanded here even though the form itself only requires
            // masters.view.
            S.Demand("settings.edit");
            // The default printer is always written, and a null combo value is stored as the empty
            // string.
            CompanyService.SetSetting(S.Db, "rest.kitchenPrinter", Ui.StrVal(_kDefault) ?? "");
            int? cat = Ui.IntVal(_kCat);
            // Only the selected category's route is written, and only when a category is selected.
            if (cat.HasValue) Rs.SetRoute(cat.Value, Ui.StrVal(_kPrinter));
            // The audit entry records the default printer with entity id 0.
            new AuditService(S.Db).Log(S.User, "kitchenPrinters", "Settings", 0, Ui.StrVal(_kDefault));
        }
    }
}
