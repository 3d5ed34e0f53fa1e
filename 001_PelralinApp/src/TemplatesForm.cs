/*
 * Lists the saved document templates that the session may create vouchers for, shows the lines of
 * the selected one, and opens a new voucher from it or deletes it. Reload fills the upper grid and
 * keeps each full template in its row Tag. Current reads that Tag back, and ShowLines, NewVoucher
 * and Delete all act on it. Reload runs on load and on every activation, so the list is rebuilt
 * and the first row reselected whenever the form regains focus.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>Document templates: browse saved templates and create an editable voucher of that type from one.</summary>
    public sealed class TemplatesForm : Form
    {
        private readonly DataGridView _grid = Ui.Grid(), _lines = Ui.Grid();

        public TemplatesForm()
        {
            Ui.Prepare(this, "frm.docTemplates");
            _grid.Name = "templates";
            _lines.Name = "templateLines";
            _grid.Columns.Add(Ui.Col("type", "col.docType", 0.9f));
            _grid.Columns.Add(Ui.Col("name", "col.name", 2.2f));
            _grid.Columns.Add(Ui.Col("n", "col.lines", 0.5f));
            _grid.Columns.Add(Ui.Col("notes", "col.notes", 2.0f));
            _lines.Columns.Add(Ui.Col("acc", "col.account", 2.2f));
            _lines.Columns.Add(Ui.Col("cc", "col.costCenter", 1.1f));
            _lines.Columns.Add(Ui.Col("desc", "col.description", 1.8f));
            _lines.Columns.Add(Ui.Col("dr", "col.debit", 0.8f));
            _lines.Columns.Add(Ui.Col("cr", "col.credit", 0.8f));
            _lines.Height = Ui.Px(220);
            _lines.Dock = DockStyle.Bottom;
            // Reload's Rows.Clear and its selection of row 0 also raise this event, which keeps
            // the lines grid in step with the list.
            _grid.SelectionChanged += (s, e) => ShowLines();
            // Row index -1 is the header row, so double-clicking a column header opens nothing.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) NewVoucher(); };

            var bar = Ui.Bar(DockStyle.Bottom);
            var newVoucher = Ui.Btn("btn.tplNewVoucher", (s, e) => NewVoucher());
            newVoucher.Name = "tplNewVoucher"; newVoucher.Font = Ui.BoldFont;
            var del = Ui.Btn("btn.delete", (s, e) => Delete()); del.Name = "tplDelete";
            bar.Controls.AddRange(new Control[] { newVoucher, del, Ui.Btn("btn.close", (s, e) => Close()) });
            var hint = new Label
            {
                Text = L.T("lbl.tplHint"), AutoSize = true,
                ForeColor = Color.DimGray, Dock = DockStyle.Top, Padding = new Padding(Ui.Px(6)), Name = "tplHint"
            };
            // A height of 0 in MaximumSize leaves the height unbounded, so the auto-sized hint
            // wraps to the client width less Ui.Px(8), but never to less than Ui.Px(200).
            Action fitHint = () => hint.MaximumSize = new Size(Math.Max(Ui.Px(200), ClientSize.Width - Ui.Px(8)), 0);
            Resize += (s, e) => fitHint();
            Load += (s, e) => fitHint();
            // WinForms docks controls from the last added to the first, so this order decides
            // which strip sits outermost on each edge.
            Controls.Add(_grid);
            Controls.Add(_lines);
            Controls.Add(hint);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.docTemplates")));
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            Load += (s, e) => Reload();
            // The IsHandleCreated guard skips activation before the window exists.
            Activated += (s, e) => { if (IsHandleCreated) Reload(); };
        }

        private Session S => AppState.Session;

        /// <summary>Refresh the template list and select the first row.</summary>
        public void Reload()
        {
            _grid.Rows.Clear();
            var svc = new DocTemplateService(S);
            // Only templates whose document type the session may create are shown. The template
            // fetched by Get supplies the line count and is stored as the row Tag.
            foreach (var t0 in svc.List().Where(x => S.Can(Perm.DocCreate(x.DocType))))
            {
                var t = svc.Get(t0.Id);
                int i = _grid.Rows.Add(DocType.Get(t0.DocType).Name(L.Arabic), t0.Name, t.Lines.Count, t0.Notes);
                _grid.Rows[i].Tag = t;
            }
            if (_grid.Rows.Count > 0)
            {
                _grid.ClearSelection();
                _grid.Rows[0].Selected = true;
                // If setting CurrentCell fails, the exception is ignored and the row selection set
                // just above stays in place.
                try { _grid.CurrentCell = _grid.Rows[0].Cells[1]; } catch (InvalidOperationException) { }
            }
            // This is called even when there are no rows, so the lines grid empties along with the
            // list.
            ShowLines();
        }

        /// <summary>
        /// This is null when no row is selected or when the Tag holds no DocTemplate, and every
        /// action returns early on null.
        /// </summary>
        private DocTemplate Current { get { int i = Ui.SelectedRow(_grid); return i >= 0 ? _grid.Rows[i].Tag as DocTemplate : null; } }

        private void ShowLines()
        {
            _lines.Rows.Clear();
            var t = Current;
            if (t == null) return;
            var centers = new CostCenterService(S).List().ToDictionary(c => c.Id, c => c.Name(L.Arabic));
            foreach (var l in t.Lines)
            {
                // Party lines show the party name and other lines show the account code and name.
                // A null AccountId is queried as 0, and a null or DBNull result becomes an empty
                // string through Convert.ToString.
                string acc = l.PartyId == null
                    ? Convert.ToString(S.Db.Scalar("SELECT Code + ' - ' + NameAr FROM Accounts WHERE Id=?", l.AccountId ?? 0))
                    : Convert.ToString(S.Db.Scalar("SELECT NameAr FROM Parties WHERE Id=?", l.PartyId.Value));
                // A cost center that is unset or missing from the dictionary built above shows as
                // blank.
                _lines.Rows.Add(acc, l.CostCenterId.HasValue && centers.ContainsKey(l.CostCenterId.Value) ? centers[l.CostCenterId.Value] : "",
                    l.Description, Money.F(l.Debit), Money.F(l.Credit));
            }
        }

        private void NewVoucher()
        {
            var t = Current; if (t == null) return;
            Ui.Run(() =>
            {
                // Nothing happens unless the form is an MDI child of MainForm, which receives the
                // document type and the template id.
                if (MdiParent is MainForm m) m.NewFromTemplate(t.DocType, t.Id);
            });
        }

        private void Delete()
        {
            var t = Current; if (t == null) return;
            if (!Ui.Confirm(L.T("msg.tplConfirmDelete", t.Name))) return;
            // The Reload after the delete removes the row and selects the first remaining
            // template.
            Ui.Run(() => { new DocTemplateService(S).Delete(t.Id); Reload(); });
        }
    }
}
