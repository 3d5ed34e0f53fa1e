/*
 * A single form edits whichever master table is named by the string passed in, with its grid
 * columns and input rows chosen per table. Reload fills the grid from MasterService and puts each
 * row's entity in the row's Tag. Selecting a row passes that entity to Show, which copies it into
 * the inputs and keeps it in _cur. Save and Delete write _cur back through the service and then
 * call Reload. Phrases are plain strings wrapped in entities, with their text in NameAr.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Shared editor for the simple master tables (units, categories, warehouses, cost centers,
    /// cash and banks, phrases): a grid of one kind and the fields of the selected entry.
    /// </summary>
    public sealed class MastersForm : Form
    {
        /// <summary>
        /// Read from AppState on every access rather than stored.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly string _table;
        private readonly DataGridView _grid;
        private readonly TextBox _code, _nameAr, _nameEn, _addr;
        private readonly ComboBox _kind;
        private readonly CheckBox _active;
        /// <summary>
        /// The entry being edited, set only by Show. Save writes the input values into this same
        /// object before handing it to the service.
        /// </summary>
        private SimpleEntity _cur;

        /// <summary>
        /// Decides both the code column here and the code cell in Reload, so the two stay aligned.
        /// </summary>
        private bool HasCode { get { return _table == "Warehouses" || _table == "Categories" || _table == "CostCenters"; } }

        public MastersForm(string table)
        {
            _table = table;
            string title = "frm.masters." + table;
            Ui.Prepare(this, title);
            S.Demand("masters.view");

            _grid = Ui.Grid();
            _code = Ui.Txt(120); _nameAr = Ui.Txt(260); _nameEn = Ui.Txt(260); _addr = Ui.Txt(260);
            _kind = Ui.Combo(160);
            _active = new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true };

            TableLayoutPanel form = Ui.Form2(1);

            // Phrases have one column, and their text is edited in the Arabic-name box.
            if (table == "Phrases")
            {
                _grid.Columns.Add(Ui.Col("t", "lbl.description", 3, ColKind.Text));
                Ui.Add(form, "lbl.description", _nameAr);
            }
            else
            {
                if (HasCode) { _grid.Columns.Add(Ui.Col("code", "col.code", 0.6f, ColKind.Text)); Ui.Add(form, "lbl.code", _code); }
                _grid.Columns.Add(Ui.Col("ar", "lbl.nameAr", 2, ColKind.Text));
                _grid.Columns.Add(Ui.Col("en", "lbl.nameEn", 2, ColKind.Text));
                Ui.Add(form, "lbl.nameAr", _nameAr);
                Ui.Add(form, "lbl.nameEn", _nameEn);
                if (table == "CashBanks")
                {
                    _grid.Columns.Add(Ui.Col("kind", "lbl.type", 0.8f, ColKind.Text));
                    _grid.Columns.Add(Ui.Col("acc", "col.accountCode", 1, ColKind.Text));
                    // Reload builds the kind cell from the same "cb." keys, so grid text matches
                    // these options.
                    Ui.Fill(_kind, new Ui.Opt("C", L.T("cb.C")), new Ui.Opt("B", L.T("cb.B")), new Ui.Opt("R", L.T("cb.R")), new Ui.Opt("P", L.T("cb.P")));
                    Ui.Add(form, "lbl.type", _kind);
                }
                if (table == "Warehouses") Ui.Add(form, "lbl.address", _addr);
                if (table == "Warehouses" || table == "CashBanks" || table == "CostCenters")
                { form.Controls.Add(new Label()); form.Controls.Add(_active); }
            }

            // Show returns at once when a row's Tag is null.
            _grid.SelectionChanged += delegate { int i = Ui.SelectedRow(_grid); if (i >= 0) Show(_grid.Rows[i].Tag as SimpleEntity); };

            // Read once: it enables the three editing buttons and the F9 shortcut. Close and
            // Escape do not depend on it.
            bool can = S.Can("masters.edit");
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button btnNew = Ui.Btn("btn.new", delegate { New(); }); btnNew.Enabled = can;
            Button btnSave = Ui.Btn("btn.saveF9", delegate { Save(); }); btnSave.Enabled = can;
            Button btnDelete = Ui.Btn("btn.delete", delegate { Delete(); }); btnDelete.Enabled = can;
            bar.Controls.AddRange(new Control[]
            { btnNew, btnSave,
              btnDelete, Ui.Btn("btn.close", delegate { Close(); }) });

            Controls.Add(_grid); Controls.Add(form); Controls.Add(bar);
            Controls.Add(Ui.Header(L.T(title)));

            Load += delegate { Reload(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            { if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; } if (e.KeyCode == Keys.Escape) Close(); };
        }

        private void Reload()
        {
            MasterService svc = new MasterService(S);
            _grid.Rows.Clear();
            if (_table == "Phrases")
            {
                // Each phrase row gets an entity with Id 0. New then clears the selection and
                // inputs, ready for another phrase.
                foreach (string p in svc.Phrases()) { int r = _grid.Rows.Add(p); _grid.Rows[r].Tag = new SimpleEntity { NameAr = p }; }
                New(); return;
            }
            // Any table name not matched earlier falls through to the cash and bank list.
            List<SimpleEntity> list = _table == "Units" ? svc.Units() : _table == "Categories" ? svc.Categories() : _table == "Warehouses" ? svc.Warehouses() : _table == "CostCenters" ? svc.CostCenters(false) : svc.CashBanks();
            // Built only for cash and banks. It maps account Id to account code so each row can
            // show a code instead of an Id.
            Dictionary<int, string> accCodes = _table == "CashBanks"
                ? S.Db.Query("SELECT Id, Code FROM Accounts", r => new { Id = Pelralin.Core.Infrastructure.Db.I(r, "Id"), C = Pelralin.Core.Infrastructure.Db.S(r, "Code") }).ToDictionary(x => x.Id, x => x.C)
                : null;
            foreach (SimpleEntity e in list)
            {
                var cells = new List<object>();
                if (HasCode) cells.Add(e.Code);
                cells.Add(e.NameAr); cells.Add(e.NameEn);
                // Cells follow the constructor's column order: code if present, Arabic, English,
                // kind, account. An AccountId missing from the map shows as an empty cell.
                if (_table == "CashBanks") { cells.Add(L.T("cb." + e.Kind)); cells.Add(accCodes.ContainsKey(e.AccountId) ? accCodes[e.AccountId] : ""); }
                int row = _grid.Rows.Add(cells.ToArray());
                _grid.Rows[row].Tag = e;
            }
        }

        private void Show(SimpleEntity e)
        {
            if (e == null) return;
            _cur = e;
            _code.Text = e.Code; _nameAr.Text = e.NameAr; _nameEn.Text = e.NameEn; _addr.Text = e.Address;
            _active.Checked = e.IsActive;
            // A null kind shows as "C". Kind can be changed only while Id is 0, and Save copies it
            // only then, so it is fixed after the first save.
            Ui.Select(_kind, e.Kind ?? "C");
            _kind.Enabled = e.Id == 0;
        }

        private void New()
        {
            _grid.ClearSelection();
            Show(new SimpleEntity { Kind = "C" });
            _nameAr.Focus();
        }

        private void Save()
        {
            // Nothing is saved until a row or New has set _cur.
            if (_cur == null) return;
            Ui.Run(() =>
            {
                MasterService svc = new MasterService(S);
                // Phrases are only added: the box text is passed to AddPhrase whichever row is
                // selected.
                if (_table == "Phrases") { svc.AddPhrase(_nameAr.Text); Reload(); return; }
                // Every input is copied, including those hidden for this table.
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text; _cur.Address = _addr.Text;
                _cur.IsActive = _active.Checked;
                if (_table == "CashBanks" && _cur.Id == 0) _cur.Kind = Ui.StrVal(_kind);
                svc.SaveSimple(_table, _cur);
                Reload();
            });
        }

        private void Delete()
        {
            // Unsaved entries (Id 0) cannot be deleted. Phrases are the exception: they always
            // have Id 0 and are deleted by their text.
            if (_cur == null || (_cur.Id == 0 && _table != "Phrases")) return;
            if (!Ui.Confirm(L.T("msg.confirmDelete", _cur.NameAr))) return;
            Ui.Run(() =>
            {
                MasterService svc = new MasterService(S);
                if (_table == "Phrases") svc.DeletePhrase(_cur.NameAr); else svc.DeleteSimple(_table, _cur.Id);
                Reload();
            });
        }
    }
}
