/*
 * A Windows Forms screen for keeping fixed-asset records, running depreciation up to a month end
 * and disposing of assets. The constructor builds the asset grid and two tabs of fields, fills the
 * account and cash/bank pickers, and wires the buttons and keys. Load then calls Reload to fill
 * the grid and shows a blank asset. Picking a grid row loads that asset by the id kept in the
 * row's Tag and copies it into the fields through Show, which sets _cur. Save, Depreciate and
 * DisposeAsset each call FixedAssetService inside Ui.Run and then Reload, so the grid's
 * accumulated and book values follow the latest postings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class FixedAssetsForm : Form
    {
        readonly DataGridView _grid;
        readonly TextBox _code, _nameAr, _nameEn, _cost, _salvage, _life, _proceeds;
        readonly ComboBox _assetAcc, _accumAcc, _expAcc, _resultAcc, _cb;
        readonly DateTimePicker _start, _runTo, _dispDate;
        /// <summary>
        /// The asset being edited, set only by Show; Save writes the field values back into this
        /// same object, which is a fresh FixedAsset with Id 0 after New.
        /// </summary>
        FixedAsset _cur;
        Session S { get { return AppState.Session; } }

        public FixedAssetsForm()
        {
            _grid = Ui.Grid();
            _code = Ui.Txt(120); _nameAr = Ui.Txt(260); _nameEn = Ui.Txt(260);
            _cost = Ui.Num(110); _salvage = Ui.Num(110); _life = Ui.Num(110); _proceeds = Ui.Num(110);
            _assetAcc = Ui.SearchCombo(300); _accumAcc = Ui.SearchCombo(300);
            _expAcc = Ui.SearchCombo(300); _resultAcc = Ui.SearchCombo(300);
            _cb = Ui.Combo(220); _start = Ui.Date(); _runTo = Ui.Date(); _dispDate = Ui.Date();
            Ui.Prepare(this, "frm.fixedAssets");

            _grid.Columns.Add(Ui.Col("code", "col.code", 0.6f));
            _grid.Columns.Add(Ui.Col("name", "col.name", 2f));
            _grid.Columns.Add(Ui.Col("start", "lbl.startDate", 0.9f, ColKind.Date));
            _grid.Columns.Add(Ui.Col("cost", "lbl.assetCost", 1f, ColKind.Money));
            _grid.Columns.Add(Ui.Col("acc", "lbl.accumDep", 1f, ColKind.Money));
            _grid.Columns.Add(Ui.Col("nbv", "lbl.bookValue", 1f, ColKind.Money));

            var leaves = new AccountService(S).Leaves();
            // Builds picker options from leaf accounts of one Nature; a null nature lets every
            // leaf through, so the result account can be any leaf while asset and accumulated
            // accounts take "A" and expense takes "X".
            Func<string, Ui.Opt[]> leafOf = n => leaves.Where(a => n == null || a.Nature == n).Select(a => new Ui.Opt(a.Id, a.Code + " " + a.Name(L.Arabic))).ToArray();
            Ui.Fill(_assetAcc, leafOf("A"), false); Ui.Fill(_accumAcc, leafOf("A"), false);
            Ui.Fill(_expAcc, leafOf("X"), false); Ui.Fill(_resultAcc, leafOf(null), false);
            // Only active cash/bank entries that are not cheque kinds are offered, each labelled
            // with its localized kind before the name.
            Ui.Fill(_cb, new MasterService(S).CashBanks().Where(c => c.IsActive && !CashBankKind.IsCheque(c.Kind))
                .Select(c => new Ui.Opt(c.Id, L.T("cb." + c.Kind) + ": " + c.Name(L.Arabic))), true);

            var r1 = Ui.Form2(2);
            Ui.Add(r1, "lbl.code", _code); Ui.Add(r1, "lbl.nameAr", _nameAr); Ui.Add(r1, "lbl.nameEn", _nameEn);
            Ui.Add(r1, "lbl.startDate", _start); Ui.Add(r1, "lbl.assetCost", _cost); Ui.Add(r1, "lbl.salvage", _salvage);
            Ui.Add(r1, "lbl.lifeMonths", _life); Ui.Add(r1, "lbl.assetAccount", _assetAcc);
            Ui.Add(r1, "lbl.accumAccount", _accumAcc); Ui.Add(r1, "lbl.expenseAccount", _expAcc);
            var r2 = Ui.Form2(2);
            Ui.Add(r2, "lbl.date", _runTo);
            r2.Controls.Add(new Label());
            r2.Controls.Add(Ui.Btn("btn.depreciate", (s, e) => Depreciate()));
            Ui.Add(r2, "lbl.date", _dispDate); Ui.Add(r2, "lbl.proceeds", _proceeds);
            Ui.Add(r2, "lbl.cashBank", _cb); Ui.Add(r2, "lbl.resultAccount", _resultAcc);
            r2.Controls.Add(new Label());
            r2.Controls.Add(Ui.Btn("btn.dispose", (s, e) => DisposeAsset()));

            var bar = Ui.Bar(DockStyle.Bottom);
            // Read once here; it enables New and Save and also gates the F9 shortcut below.
            bool can = S.Can("accounts.edit");
            var bNew = Ui.Btn("btn.new", (s, e) => Show(new FixedAsset()));
            var bSave = Ui.Btn("btn.saveF9", (s, e) => Save());
            bNew.Enabled = bSave.Enabled = can;
            bar.Controls.AddRange(new Control[] { bNew, bSave, Ui.Btn("btn.close", (s, e) => Close()) });

            var tabs = new TabControl { Dock = DockStyle.Top, Height = 260, RightToLeftLayout = true };
            var tb1 = new TabPage(L.T("frm.fixedAssets")) { Controls = { r1 } };
            var tb2 = new TabPage(L.T("btn.depreciate") + " / " + L.T("btn.dispose")) { Controls = { r2 } };
            tabs.TabPages.Add(tb1); tabs.TabPages.Add(tb2);
            // Reload stores each asset's id in its row Tag, so rows without a Tag are skipped and
            // a valid row fetches the stored asset before showing it.
            _grid.SelectionChanged += (s, e) => { int r = Ui.SelectedRow(_grid); if (r >= 0 && _grid.Rows[r].Tag != null) Show(new FixedAssetService(S).Get((int)_grid.Rows[r].Tag)); };
            Controls.Add(_grid); Controls.Add(tabs); Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.fixedAssets")));
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) Close();
            };
            Load += (s, e) => { Reload(); Show(new FixedAsset()); };
        }

        void Reload()
        {
            _grid.Rows.Clear();
            var svc = new FixedAssetService(S);
            foreach (var a in svc.List())
            {
                // The book value column is cost minus this amount, e.g. a cost of 12000 with 3000
                // accumulated shows 9000.
                decimal acc = svc.Accumulated(a.Id, null);
                // Disposed assets get a suffix with the disposal date, formatted with the
                // invariant culture so it reads yyyy-MM-dd whatever the user's locale.
                int rr = _grid.Rows.Add(a.Code,
                    a.Name(L.Arabic) + (a.DisposedOn.HasValue ? " (" + L.T("lbl.assetDisposal") + " " + a.DisposedOn.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ")" : ""),
                    a.StartDate, a.Cost, acc, a.Cost - acc);
                _grid.Rows[rr].Tag = a.Id;
            }
        }

        void Show(FixedAsset a)
        {
            if (a == null) return;
            _cur = a;
            _code.Text = a.Code; _nameAr.Text = a.NameAr; _nameEn.Text = a.NameEn; _start.Value = a.StartDate;
            _cost.Text = a.Cost.ToString(); _salvage.Text = a.Salvage.ToString(); _life.Text = a.LifeMonths.ToString();
            // Account pickers are set only for saved assets, so a new asset keeps whatever
            // accounts were last selected.
            if (a.Id != 0) { Ui.Select(_assetAcc, a.AssetAccountId); Ui.Select(_accumAcc, a.AccumAccountId); Ui.Select(_expAcc, a.ExpenseAccountId); }
        }

        void Save()
        {
            if (_cur == null) return;
            Ui.Run(() =>
            {
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text;
                _cur.StartDate = _start.Value.Date;
                _cur.Cost = Ui.ParseDec(_cost.Text); _cur.Salvage = Ui.ParseDec(_salvage.Text);
                // Life is parsed as a decimal and truncated, so "36.7" stores 36 months.
                _cur.LifeMonths = (int)Ui.ParseDec(_life.Text);
                // An empty picker selection is stored as account id 0.
                _cur.AssetAccountId = Ui.IntVal(_assetAcc) ?? 0;
                _cur.AccumAccountId = Ui.IntVal(_accumAcc) ?? 0;
                _cur.ExpenseAccountId = Ui.IntVal(_expAcc) ?? 0;
                new FixedAssetService(S).Save(_cur);
                Reload();
            });
        }

        void Depreciate()
        {
            Ui.Run(() =>
            {
                DateTime t = _runTo.Value.Date;
                // Moves the chosen day to the last day of its month: first of the month, plus one
                // month, minus one day, so day 14 of a 30-day month gives day 30.
                DateTime monthEnd = new DateTime(t.Year, t.Month, 1).AddMonths(1).AddDays(-1);
                int done = new FixedAssetService(S).Depreciate(monthEnd);
                // A zero count from the service only shows a notice; the grid is still reloaded.
                if (done == 0) Ui.Info(L.T("msg.nothingToDepreciate"));
                Reload();
            });
        }

        void DisposeAsset()
        {
            // Only an asset that is already saved can be disposed.
            if (_cur == null || _cur.Id == 0) return;
            Ui.Run(() =>
            {
                // The cash/bank id is passed as nullable, while a missing result account becomes
                // 0.
                new FixedAssetService(S).Dispose(_cur.Id, _dispDate.Value.Date, Ui.ParseDec(_proceeds.Text),
                    Ui.IntVal(_cb), Ui.IntVal(_resultAcc) ?? 0);
                Reload();
            });
        }
    }
}
