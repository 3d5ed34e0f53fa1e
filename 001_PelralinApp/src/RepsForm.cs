/*
 * Lists sales reps and edits one at a time. The grid shows each rep returned by
 * SalesRepService.List(false), plus a count of the parties that reference it. Selecting a row
 * loads that rep into the edit fields through Show. _cur holds the rep being edited: New replaces
 * it with a fresh SalesRep, and Save copies the fields back into it, passes it to the service and
 * calls Reload to rebuild the grid. Opening the form demands "parties.view", while the edit
 * buttons and F9 depend on "parties.edit". A separate action links past documents over the date
 * range chosen in the bottom bar.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class RepsForm : Form
    {
        private readonly DataGridView _grid;
        private readonly TextBox _code, _nameAr, _nameEn, _phone, _area, _rate, _notes, _account;
        private readonly ComboBox _basis;
        private readonly CheckBox _active;
        private readonly DateTimePicker _linkFrom, _linkTo;
        /// <summary>
        /// Null until the form loads; after that it holds the selected rep or a new one, and Delete
        /// and Statement treat an Id of 0 as not yet saved.
        /// </summary>
        private SalesRep _cur;

        private Session S { get { return AppState.Session; } }

        public RepsForm()
        {
            Ui.Prepare(this, "frm.salesReps");
            // Checked before any control is built.
            S.Demand("parties.view");
            _grid = Ui.Grid();
            _code = Ui.Txt(120); _nameAr = Ui.Txt(260); _nameEn = Ui.Txt(260);
            _phone = Ui.Txt(160); _area = Ui.Txt(200); _rate = Ui.Num(110);
            _notes = Ui.Txt(360); _account = Ui.Txt(300);
            _code.MaxLength = 20; _nameAr.MaxLength = 100; _nameEn.MaxLength = 100;
            _phone.MaxLength = 30; _area.MaxLength = 60; _notes.MaxLength = 255;
            // Show fills the account box from the Accounts table, and Save never reads it back.
            _account.ReadOnly = true;
            _basis = Ui.Combo(260);
            // Each label comes from the key "basis.<code>", the same key Reload uses to show the
            // basis column.
            Ui.Fill(_basis, new[] { "S", "P" }.Select(b => new Ui.Opt(b, L.T("basis." + b))), false);
            _active = new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true };
            _linkFrom = Ui.Date();
            _linkTo = Ui.Date();

            _grid.Columns.Add(Ui.Col("code", "col.code", 0.6f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("ar", "lbl.nameAr", 1.8f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("phone", "lbl.phone", 1.0f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("area", "lbl.area", 1.0f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("rate", "lbl.repRate", 0.7f, ColKind.Qty));
            _grid.Columns.Add(Ui.Col("basis", "lbl.commBasis", 1.4f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("cust", "col.customers", 0.6f, ColKind.Int));
            _grid.Columns.Add(Ui.Col("state", "lbl.active", 0.5f, ColKind.Text));
            // Each row carries its SalesRep in Tag, so selection shows that object without a
            // query; a negative index means no row is selected.
            _grid.SelectionChanged += (s, e) => { int r = Ui.SelectedRow(_grid); if (r >= 0) Show(_grid.Rows[r].Tag as SalesRep); };

            var form = Ui.Form2(2);
            Ui.Add(form, "lbl.code", _code); Ui.Add(form, "lbl.nameAr", _nameAr);
            Ui.Add(form, "lbl.nameEn", _nameEn); Ui.Add(form, "lbl.phone", _phone);
            Ui.Add(form, "lbl.area", _area); Ui.Add(form, "lbl.repRate", _rate);
            Ui.Add(form, "lbl.commBasis", _basis); Ui.Add(form, "lbl.repAccount", _account);
            Ui.Add(form, "lbl.notes", _notes);
            form.Controls.Add(new Label()); form.Controls.Add(_active);

            bool can = S.Can("parties.edit");
            var bottom = Ui.Bar(DockStyle.Bottom);
            var rf = Ui.Btn("btn.new", (s, e) => New(), Keys.None);
            var save = Ui.Btn("btn.saveF9", (s, e) => Save(), Keys.None);
            var del = Ui.Btn("btn.delete", (s, e) => Delete(), Keys.None);
            var link = Ui.Btn("btn.linkPastDocs", (s, e) => LinkPast(), Keys.None);
            // Only these four buttons follow the edit permission, so the statement and close
            // buttons stay enabled.
            foreach (Button b in new[] { rf, save, del, link }) b.Enabled = can;
            // The link runs over a chosen period, defaulting to the fiscal-year start through today.
            _linkFrom.Value = S.Company.FiscalYearStart.Year > 1900 ? S.Company.FiscalYearStart
                : new DateTime(DateTime.Today.Year, 1, 1);
            _linkTo.Value = DateTime.Today;
            bottom.Controls.AddRange(new Control[] { rf, save, del,
                Ui.Btn("btn.repStatement", (s, e) => Statement(), Keys.None),
                link, Ui.Lbl("lbl.linkFrom", false), _linkFrom, Ui.Lbl("lbl.to", false), _linkTo,
                Ui.Btn("btn.close", (s, e) => Close(), Keys.None) });
            Controls.Add(_grid); Controls.Add(form); Controls.Add(bottom);
            Controls.Add(Ui.Header(L.T("frm.salesReps")));
            KeyDown += (s, e) =>
            {
                // F9 saves only with edit rights, while Escape closes regardless.
                if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) Close();
            };
            // The first Reload waits for the Load event rather than running in the constructor.
            Load += (s, e) => Reload(null);
        }

        private void Reload(int? select)
        {
            _grid.Rows.Clear();
            // One grouped query counts the parties per rep; a rep with no parties is absent from
            // the dictionary and shows 0.
            var counts = S.Db.Query("SELECT SalesRepId, COUNT(*) AS K FROM Parties WHERE SalesRepId IS NOT NULL GROUP BY SalesRepId",
                r => new System.Collections.Generic.KeyValuePair<int, int>(Pelralin.Core.Infrastructure.Db.I(r, "SalesRepId"), Pelralin.Core.Infrastructure.Db.I(r, "K")))
                .ToDictionary(x => x.Key, x => x.Value);
            foreach (var x in new SalesRepService(S).List(false))
            {
                int i = _grid.Rows.Add(x.Code, x.NameAr, x.Phone, x.Area, x.Rate,
                    L.T("basis." + x.Basis), counts.ContainsKey(x.Id) ? counts[x.Id] : 0, x.IsActive ? "✓" : "—");
                _grid.Rows[i].Tag = x;
            }
            // New runs before the reselect, so if no row matches, the fields are left blank for a
            // new rep.
            New();
            if (select.HasValue) foreach (DataGridViewRow row in _grid.Rows)
                if (row.Tag is SalesRep && ((SalesRep)row.Tag).Id == select.Value) { _grid.CurrentCell = row.Cells[0]; Show((SalesRep)row.Tag); }
        }

        /// <summary>
        /// A null rep leaves the fields and _cur unchanged.
        /// </summary>
        private void Show(SalesRep r)
        {
            if (r == null) return;
            _cur = r;
            _code.Text = r.Code; _nameAr.Text = r.NameAr; _nameEn.Text = r.NameEn;
            // "0.####" keeps up to four decimals and drops trailing zeros, so 2.5000 shows as 2.5
            // and 1.23456 as 1.2346.
            _phone.Text = r.Phone; _area.Text = r.Area; _rate.Text = r.Rate.ToString("0.####");
            Ui.Select(_basis, r.Basis); _notes.Text = r.Notes; _active.Checked = r.IsActive;
            // Two scalar queries fetch the account code and Arabic name, shown as "code - name";
            // without an AccountId a localized placeholder appears.
            _account.Text = r.AccountId.HasValue
                ? Convert.ToString(S.Db.Scalar("SELECT Code FROM Accounts WHERE Id=?", r.AccountId.Value)) + " - " +
                  Convert.ToString(S.Db.Scalar("SELECT NameAr FROM Accounts WHERE Id=?", r.AccountId.Value))
                : L.T("lbl.repAccountLater");
        }

        /// <summary>
        /// The code box is blanked after Show whatever the new SalesRep holds, and focus moves to
        /// the Arabic name.
        /// </summary>
        private void New() { _grid.ClearSelection(); Show(new SalesRep()); _code.Text = ""; _nameAr.Focus(); }

        private void Save()
        {
            if (_cur == null) return;
            // The fields are copied into _cur inside the delegate, so if the service call fails,
            // _cur still holds the edited values.
            Ui.Run(delegate
            {
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text;
                _cur.Phone = _phone.Text; _cur.Area = _area.Text; _cur.Notes = _notes.Text;
                _cur.IsActive = _active.Checked;
                // A blank or whitespace-only rate saves as 0.
                _cur.Rate = _rate.Text.Trim().Length == 0 ? 0 : Ui.ParseDec(_rate.Text);
                // With no basis selected, "S" is stored.
                _cur.Basis = Ui.StrVal(_basis) ?? "S";
                new SalesRepService(S).Save(_cur);
                // Passing _cur.Id makes Reload reselect the saved rep.
                Reload(_cur.Id);
            });
        }

        private void Delete()
        {
            // A rep that was never saved cannot be deleted, and the confirmation shows the rep's
            // Arabic name.
            if (_cur == null || _cur.Id == 0) return;
            if (!Ui.Confirm(L.T("msg.confirmDelete", _cur.NameAr))) return;
            Ui.Run(delegate { new SalesRepService(S).Delete(_cur.Id); Reload(null); });
        }

        private void Statement()
        {
            if (_cur == null || _cur.Id == 0) return;
            // The statement opens only when this form is an MDI child of a MainForm; otherwise
            // nothing happens.
            var parent = MdiParent as MainForm;
            if (parent == null) return;
            // Copying the Id makes the callback use this rep even if _cur changes before it runs.
            int id = _cur.Id;
            parent.Report(ReportDefs.RepStatement, delegate(ReportForm rf) { rf.SetRep(id); });
        }

        private void LinkPast()
        {
            if (!Ui.Confirm(L.T("msg.linkPastDocs", Money.Dt(_linkFrom.Value), Money.Dt(_linkTo.Value)))) return;
            Ui.Run(delegate
            {
                // Only the date parts of the chosen period are passed, and the count the service
                // returns is reported.
                int n = new SalesRepService(S).LinkPastDocuments(_linkFrom.Value.Date, _linkTo.Value.Date);
                Ui.Info(L.T("msg.linkedDocs", n));
            });
        }
    }
}
