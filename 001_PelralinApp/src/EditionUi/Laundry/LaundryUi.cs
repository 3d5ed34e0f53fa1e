/*
 * Laundry edition screens: a setup form with three tabs, one each for service types, a garment
 * price grid and general timing settings, plus the module that registers the laundry menus,
 * toolbar button and reports. The form fills every tab in ReloadAll, which reads services,
 * garments, categories and settings through one LaundryService and then rebuilds the price grid.
 * The price grid has one editable column per active service, and each edit is saved right away
 * through CellEndEdit and SavePrice. The shared _loading flag stops saves while the grid is being
 * filled from code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Laundry;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Laundry
{
    public sealed class LaundrySetupForm : Form
    {
        /// <summary>
        /// Reads AppState.Session on every access, so the form always uses whatever session is
        /// current.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        /// <summary>
        /// A new LaundryService is built on each access; ReloadAll copies it into a local so all of
        /// one reload's reads go through a single instance.
        /// </summary>
        private LaundryService Ls { get { return new LaundryService(S); } }

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill, Name = "laundrySetupTabs" };
        private readonly DataGridView _gS = Ui.Grid();
        private readonly TextBox _sName = Ui.Txt(240), _sNameEn = Ui.Txt(240), _sSort = Ui.Num(80);
        private readonly CheckBox _sActive = new CheckBox { AutoSize = true, Checked = true };
        /// <summary>
        /// Id of the service being edited: selecting a grid row sets it to that row's Id, the New
        /// button sets it to 0, and Save passes it as the Id of the saved definition.
        /// </summary>
        private int _sId;

        /// <summary>
        /// Kept in the same order as the rows of _gS, because SelectionChanged maps a grid row
        /// index straight to an entry of this list.
        /// </summary>
        private List<LaundryServiceDef> _services = new List<LaundryServiceDef>();

        private readonly DataGridView _gP = Ui.Grid();
        private readonly TextBox _gName = Ui.Txt(220), _gNameEn = Ui.Txt(200);
        private readonly ComboBox _gCat = Ui.Combo(200);
        private List<LaundryGarment> _garments = new List<LaundryGarment>();
        /// <summary>
        /// True while the price grid is rebuilt or rewritten from code, so SavePrice ignores edit
        /// events raised during that time.
        /// </summary>
        private bool _loading;

        private readonly TextBox _pct = Ui.Num(80), _hours = Ui.Num(80), _xHours = Ui.Num(80);

        public LaundrySetupForm()
        {
            Ui.Prepare(this, "frm.laundrySetup");
            // Permission and module activity are checked before any controls are built.
            S.Demand("masters.view");
            ActivityService.Require(S.Db, "laundry");
            Name = "laundrySetupForm";
            _tabs.RightToLeftLayout = L.Arabic;
            _sActive.Text = L.T("lbl.active");
            _sName.Name = "laundrySvcName";
            _sNameEn.Name = "laundrySvcNameEn";
            _gName.Name = "laundryGarName";
            _gNameEn.Name = "laundryGarNameEn";
            _gCat.Name = "laundryGarCat";
            _pct.Name = "laundryExpressPct";
            _hours.Name = "laundryHours";
            _xHours.Name = "laundryExpressHours";
            _tabs.TabPages.Add(ServicesPage());
            _tabs.TabPages.Add(PricesPage());
            _tabs.TabPages.Add(GeneralPage());
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(Ui.Btn("btn.close", delegate { Close(); }));
            Controls.Add(_tabs);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.laundrySetup")));
            Size = new Size(Ui.Px(900), Ui.Px(620));
            StartPosition = FormStartPosition.CenterParent;
            // Data loads on Load, not in the constructor, so the controls exist before ReloadAll
            // fills them, and Ui.Run wraps the load.
            Load += delegate { Ui.Run(ReloadAll); };
        }

        private TabPage ServicesPage()
        {
            var t = new TabPage(L.T("tab.laundryServices")) { Name = "tab.laundryServices", Padding = new Padding(4) };
            _gS.Name = "laundrySvcGrid";
            _gS.Columns.Add(Ui.Col("n", "lbl.name", 2f));
            _gS.Columns.Add(Ui.Col("e", "lbl.nameEn", 2f));
            _gS.Columns.Add(Ui.Col("s", "lbl.sortNo", 0.8f, ColKind.Int));
            _gS.Columns.Add(Ui.Col("a", "col.active", 0.8f));
            _gS.SelectionChanged += delegate
            {
                int i = Ui.SelectedRow(_gS);
                // Selection can change while rows are cleared or added, so an index outside
                // _services is ignored.
                if (i < 0 || i >= _services.Count) return;
                LaundryServiceDef d = _services[i];
                _sId = d.Id;
                _sName.Text = d.NameAr;
                _sNameEn.Text = d.NameEn;
                _sSort.Text = d.SortNo.ToString();
                _sActive.Checked = d.IsActive;
            };
            TableLayoutPanel f = Ui.Form2(2);
            Ui.Add(f, "lbl.name", _sName);
            Ui.Add(f, "lbl.nameEn", _sNameEn);
            Ui.Add(f, "lbl.sortNo", _sSort);
            f.Controls.Add(new Label());
            f.Controls.Add(_sActive);
            f.Dock = DockStyle.Bottom;
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button save = Ui.Btn("btn.save", delegate
            {
                Ui.Run(delegate
                {
                    // SortNo goes through ParseDec and an int cast, which drops any fraction
                    // toward zero, so "3.7" is stored as 3.
                    Ls.SaveService(new LaundryServiceDef
                    {
                        Id = _sId,
                        NameAr = _sName.Text,
                        NameEn = _sNameEn.Text,
                        SortNo = (int)Ui.ParseDec(_sSort.Text),
                        IsActive = _sActive.Checked
                    });
                    // A reload follows each save because service names and the active flag decide
                    // the price grid's columns and headers.
                    ReloadAll();
                });
            });
            save.Name = "laundrySvcSave";
            save.Font = Ui.BoldFont;
            Button nu = Ui.Btn("btn.new", delegate
            {
                _sId = 0;
                // The chained assignment blanks all three text boxes at once.
                _sName.Text = _sNameEn.Text = _sSort.Text = "";
                _sActive.Checked = true;
                _sName.Select();
            });
            nu.Name = "laundrySvcNew";
            bar.Controls.Add(save);
            bar.Controls.Add(nu);
            t.Controls.Add(_gS);
            t.Controls.Add(f);
            t.Controls.Add(bar);
            return t;
        }

        private TabPage PricesPage()
        {
            var t = new TabPage(L.T("tab.laundryPrices")) { Name = "tab.laundryPrices", Padding = new Padding(4) };
            _gP.Name = "laundryPriceGrid";
            _gP.ReadOnly = false;
            _gP.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            // Each committed cell edit saves at once; SavePrice itself skips the garment column,
            // header rows and programmatic fills.
            _gP.CellEndEdit += delegate(object s, DataGridViewCellEventArgs e)
            {
                Ui.Run(delegate { SavePrice(e.RowIndex, e.ColumnIndex); });
            };
            var hint = new Label
            {
                Text = L.T(S.Company.PricesIncludeVat ? "lbl.laundryPricesIncVat" : "lbl.laundryPricesExVat"),
                AutoSize = true,
                ForeColor = Color.DimGray,
                Dock = DockStyle.Top,
                Padding = new Padding(3, 3, 3, 6)
            };
            TableLayoutPanel f = Ui.Form2(3);
            Ui.Add(f, "lbl.laundryGarment", _gName);
            Ui.Add(f, "lbl.nameEn", _gNameEn);
            Ui.Add(f, "col.category", _gCat);
            f.Dock = DockStyle.Bottom;
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button add = Ui.Btn("btn.laundryAddGarment", delegate
            {
                Ui.Run(delegate
                {
                    // A garment needs a name; the English name may be empty.
                    if (string.IsNullOrWhiteSpace(_gName.Text)) throw new BusinessException(L.T("err.required", L.T("lbl.laundryGarment")));
                    // The category id comes from the selected combo option, which ReloadAll fills
                    // from the master categories.
                    Ls.CreateGarment(_gName.Text, _gNameEn.Text, Ui.IntVal(_gCat));
                    _gName.Text = _gNameEn.Text = "";
                    ReloadAll();
                    _gName.Select();
                });
            });
            add.Name = "laundryAddGarment";
            add.Font = Ui.BoldFont;
            bar.Controls.Add(add);
            t.Controls.Add(_gP);
            t.Controls.Add(hint);
            t.Controls.Add(f);
            t.Controls.Add(bar);
            return t;
        }

        /// <summary>
        /// Rebuilds columns and rows from scratch. Column 0 is the read-only garment name, and each
        /// active service adds a column whose Tag is the service Id. Each row's Tag is the
        /// garment's ItemId. With active services 4 and 7 and a garment priced only for 7, the
        /// columns are g, s4 and s7 and the row reads name, blank, formatted price. Prices for
        /// inactive services get no column.
        /// </summary>
        private void FillPrices()
        {
            // Set before clearing so no edit event fired during the rebuild reaches SavePrice, and
            // reset in finally even if the fill throws.
            _loading = true;
            try
            {
                _gP.Columns.Clear();
                _gP.Rows.Clear();
                var c0 = Ui.Col("g", "col.laundryGarment", 2.2f);
                c0.ReadOnly = true;
                _gP.Columns.Add(c0);
                foreach (LaundryServiceDef v in _services.Where(x => x.IsActive))
                {
                    var c = new DataGridViewTextBoxColumn
                    {
                        Name = "s" + v.Id,
                        HeaderText = v.Name(L.Arabic),
                        FillWeight = 100f,
                        ReadOnly = false,
                        Tag = v.Id
                    };
                    c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                    _gP.Columns.Add(c);
                }
                foreach (LaundryGarment g in _garments)
                {
                    var vals = new List<object> { g.Name };
                    // This uses the same active filter and order as the column loop, so each value
                    // lands under its service's column.
                    foreach (LaundryServiceDef sv in _services.Where(x => x.IsActive))
                        vals.Add(g.Prices.ContainsKey(sv.Id) ? Money.F(g.Prices[sv.Id]) : "");
                    int row = _gP.Rows.Add(vals.ToArray());
                    _gP.Rows[row].Tag = g.ItemId;
                }
            }
            finally
            {
                _loading = false;
            }
        }

        private void SavePrice(int row, int col)
        {
            // Column 0 holds the garment name, and row -1 is the header, so neither is saved.
            if (_loading || row < 0 || col < 1) return;
            // Both Tags were set in FillPrices: the row carries the garment ItemId, the column the
            // service Id.
            int itemId = (int)_gP.Rows[row].Tag;
            int svcId = (int)_gP.Columns[col].Tag;
            string t = Convert.ToString(_gP.Rows[row].Cells[col].Value ?? "").Trim();
            // A blank cell becomes a null price, which is passed on to SetPrice as is.
            decimal? p = t == "" ? (decimal?)null : Ui.ParseDec(t);
            Ls.SetPrice(itemId, svcId, p);
            _loading = true;
            try
            {
                // The cell is rewritten in money format, and a zero or negative price shows blank,
                // so "12.5" shows as Money.F(12.5) and "0" shows empty. The flag keeps this write
                // from counting as a new edit.
                _gP.Rows[row].Cells[col].Value = p == null || p.Value <= 0 ? "" : Money.F(p.Value);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Fills one price cell from code, by garment name and by service header text (the
        /// localized name). Setting Value from code raises no CellEndEdit, so SavePrice is called
        /// directly. The row index comes from _garments, which matches grid order because
        /// FillPrices adds one row per garment in list order. An unknown garment gives index -1,
        /// and an unknown header makes First throw.
        /// </summary>
        public void TypePrice(string garment, string service, string value)
        {
            int row = _garments.FindIndex(x => x.Name == garment);
            int col = _gP.Columns.Cast<DataGridViewColumn>().First(x => x.HeaderText == service).Index;
            _gP.Rows[row].Cells[col].Value = value;
            SavePrice(row, col);
        }

        private TabPage GeneralPage()
        {
            var t = new TabPage(L.T("tab.laundryGeneral")) { Name = "tab.laundryGeneral", Padding = new Padding(4) };
            TableLayoutPanel f = Ui.Form2(1);
            Ui.Add(f, "lbl.laundryExpressPct", _pct);
            Ui.Add(f, "lbl.laundryHours", _hours);
            Ui.Add(f, "lbl.laundryExpressHours", _xHours);
            var hint = new Label
            {
                Text = L.T("lbl.laundryGeneralHint"),
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(760), 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(3, 8, 3, 3)
            };
            f.Controls.Add(hint);
            f.SetColumnSpan(hint, 2);
            f.Dock = DockStyle.Top;
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button save = Ui.Btn("btn.save", delegate
            {
                Ui.Run(delegate
                {
                    // Both hour fields are cast to int, so fractional hours are truncated.
                    Ls.SaveSettings(Ui.ParseDec(_pct.Text), (int)Ui.ParseDec(_hours.Text), (int)Ui.ParseDec(_xHours.Text));
                    Ui.Info(L.T("msg.laundrySaved"));
                });
            });
            save.Name = "laundryGeneralSave";
            save.Font = Ui.BoldFont;
            // Viewing the form needs masters.view, but saving these settings also needs
            // settings.edit.
            save.Enabled = S.Can("settings.edit");
            bar.Controls.Add(save);
            t.Controls.Add(f);
            t.Controls.Add(bar);
            return t;
        }

        /// <summary>
        /// This order matters: _services must be reloaded before FillPrices, which builds columns
        /// from it and from _garments.
        /// </summary>
        private void ReloadAll()
        {
            LaundryService svc = Ls;
            _services = svc.Services(false);
            _gS.Rows.Clear();
            foreach (LaundryServiceDef d in _services)
                _gS.Rows.Add(d.NameAr, d.NameEn, d.SortNo, d.IsActive ? L.T("lbl.laundryYes") : L.T("lbl.laundryNo"));
            _garments = svc.Garments(true);
            FillPrices();
            // The Arabic category name is shown when the UI is Arabic or the English name is
            // empty.
            Ui.Fill(_gCat, new MasterService(S).Categories().Select(c => new Ui.Opt(c.Id, L.Arabic || string.IsNullOrEmpty(c.NameEn) ? c.NameAr : c.NameEn)), true);
            // The invariant culture with "0.##" gives 12.5 as "12.5" and 15 as "15", whatever the
            // machine's locale.
            _pct.Text = svc.ExpressPct.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _hours.Text = svc.PromiseHours.ToString();
            _xHours.Text = svc.ExpressHours.ToString();
        }
    }

    /// <summary>
    /// Plugs the laundry edition into the main window: menus, toolbar, command-to-module mapping
    /// and the "laundry" workspace.
    /// </summary>
    public sealed class LaundryUi : AppEditionModule
    {
        private static Session S { get { return AppState.Session; } }
        public override string EditionId { get { return "laundry"; } }
        public static void OpenScreen(MainForm host) { host.Open("laundry", delegate { return new LaundryForm(); }); }

        public override IEnumerable<ToolStripItem> Menus(MainForm host)
        {
            ToolStripMenuItem g = host.CommandGroup("mnu.laundryMenu",
                host.Command("mnu.laundry", delegate { OpenScreen(host); }, Keys.Control | Keys.L, "laundry.use"),
                host.Command("mnu.laundrySetup", delegate { host.Open("laundrySetup", delegate { return new LaundrySetupForm(); }); }, Keys.None, "masters.view"),
                new ToolStripSeparator(),
                host.CommandGroup("mnu.laundryReports",
                    host.Command("rpt.laundryPending", delegate { host.Report(LaundryReports.Pending); }, Keys.None, "reports.view"),
                    host.Command("rpt.laundryDaily", delegate { host.Report(LaundryReports.Daily); }, Keys.None, "reports.view"),
                    host.Command("rpt.laundryByService", delegate { host.Report(LaundryReports.ByService); }, Keys.None, "reports.view")));
            // When the laundry module is off, the group is still returned but hidden and disabled.
            if (!host.ModuleOn("laundry"))
            {
                g.Visible = false;
                g.Enabled = false;
            }
            return new ToolStripItem[] { g };
        }

        public override IEnumerable<ToolStripItem> ToolbarButtons(MainForm host)
        {
            return new ToolStripItem[] { host.ToolCommand("tb.laundry", "orders", delegate { OpenScreen(host); }, Keys.Control | Keys.L, "laundry.use") };
        }

        /// <summary>
        /// Each laundry command key maps to the module id "laundry"; any other key gives null.
        /// </summary>
        public override string ModuleOfCommand(string key)
        {
            switch (key)
            {
                case "mnu.laundry":
                case "mnu.laundrySetup":
                case "tb.laundry":
                case "rpt.laundryPending":
                case "rpt.laundryDaily":
                case "rpt.laundryByService":
                    return "laundry";
            }
            return null;
        }

        /// <summary>
        /// Claims the "laundry" workspace even when it opens nothing. It prefers the laundry screen
        /// and falls back to a new "SI" document when sales is on and the user may create one.
        /// </summary>
        public override bool OpenWorkspace(MainForm host, string workspace)
        {
            if (workspace != "laundry") return false;
            if (host.ModuleOn("laundry") && S.Can("laundry.use")) OpenScreen(host);
            else if (host.ModuleOn("sales") && S.Can(Perm.DocCreate("SI"))) host.NewDoc("SI");
            return true;
        }
    }

    /// <summary>
    /// Each report builds a LaundryService from the session current when it runs, not when the
    /// definition was created.
    /// </summary>
    public static class LaundryReports
    {
        public static readonly ReportDef Pending = new ReportDef
        {
            Id = "laundryPending",
            TitleKey = "rpt.laundryPending",
            Params = RP.None,
            Run = delegate (ReportService r, ReportParams p) { return new LaundryService(AppState.Session).Pending(); }
        };

        /// <summary>
        /// Daily and ByService take a date range, which defaults to the month, while Pending takes
        /// no parameters.
        /// </summary>
        public static readonly ReportDef Daily = new ReportDef
        {
            Id = "laundryDaily",
            TitleKey = "rpt.laundryDaily",
            Params = RP.Dates,
            MonthDefault = true,
            Run = delegate (ReportService r, ReportParams p) { return new LaundryService(AppState.Session).Daily(p.From, p.To); }
        };

        public static readonly ReportDef ByService = new ReportDef
        {
            Id = "laundryService",
            TitleKey = "rpt.laundryByService",
            Params = RP.Dates,
            MonthDefault = true,
            Run = delegate (ReportService r, ReportParams p) { return new LaundryService(AppState.Session).ByService(p.From, p.To); }
        };
    }
}
