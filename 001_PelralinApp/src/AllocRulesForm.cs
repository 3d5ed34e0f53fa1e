/*
 * Edits cost-center split rules and allocates a single document line across cost centers.
 * AllocRulesForm lists the rules from CostCenterService, with each row's Tag holding its
 * AllocRule. Selecting a row copies that rule into the editor and its percentage grid, and Save
 * writes the fields back into the same object before reloading. AllocLines builds, fills and reads
 * the cost-center/value grid that both forms use. AllocateDialog lets the user pick a rule or
 * enter a split by percent or by amount, and on OK stores the lines returned by the service in
 * Result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // 📁 Cost center split rules.
    public sealed class AllocRulesForm : Form
    {
        /// <summary>
        /// Read from AppState on every access rather than kept in a field.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly DataGridView _grid = Ui.Grid(), _lines = Ui.Grid();
        private readonly TextBox _code = Ui.Txt(120), _nameAr = Ui.Txt(260), _nameEn = Ui.Txt(260), _notes = Ui.Txt(260);
        private readonly CheckBox _active = new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true };
        private readonly Label _total = new Label { AutoSize = true };
        /// <summary>
        /// The rule being edited; New sets it to a fresh AllocRule, and Save and Delete act on
        /// whatever it holds.
        /// </summary>
        private AllocRule _cur;

        public AllocRulesForm()
        {
            Ui.Prepare(this, "frm.allocRules");
            // The view permission is demanded before any control is built.
            S.Demand("masters.view");

            _grid.Columns.Add(Ui.Col("code", "col.code", .7f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("ar", "lbl.nameAr", 2.2f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("state", "lbl.active", .6f, ColKind.Text, true));

            // Passing false makes the value column a percentage, which ShowTotal sums.
            AllocLines.Setup(_lines, S, false);
            // Combo edits are committed immediately by AllocLines, so picking a cost center also
            // refreshes the total.
            _lines.CellValueChanged += delegate { ShowTotal(); };

            var panel = Ui.Form2(1);
            Ui.Add(panel, "lbl.code", _code);
            Ui.Add(panel, "lbl.nameAr", _nameAr);
            Ui.Add(panel, "lbl.nameEn", _nameEn);
            Ui.Add(panel, "lbl.notes", _notes);
            panel.Controls.Add(new Label());
            panel.Controls.Add(_active);
            panel.Controls.Add(new Label()); panel.Controls.Add(_total);

            _lines.Dock = DockStyle.Bottom; _lines.Height = Ui.Px(170);
            _grid.SelectionChanged += delegate
            {
                // The index check and Show's null check together ignore selection changes that
                // leave no rule row selected.
                var i = Ui.SelectedRow(_grid);
                if (i >= 0) Show(_grid.Rows[i].Tag as AllocRule);
            };

            // Edit permission is read once; it locks the line grid and the buttons here, and the
            // F9 handler checks it again.
            bool can = S.Can("masters.edit"); _lines.ReadOnly = !can;
            var bar = Ui.Bar(DockStyle.Bottom);
            var b1 = Ui.Btn("btn.new", delegate { New(); });
            var b2 = Ui.Btn("btn.saveF9", delegate { Save(); });
            var b3 = Ui.Btn("btn.delete", delegate { Delete(); });
            foreach (var b in new Button[] { b1, b2, b3 }) b.Enabled = can;
            bar.Controls.AddRange(new Control[] { b1, b2, b3, Ui.Btn("btn.close", delegate { Close(); }) });

            Controls.Add(_grid);
            Controls.Add(_lines);
            Controls.Add(panel);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.allocRules")));
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) Close();
            };
            Load += delegate { Reload(); };
        }

        private void Reload()
        {
            // Rebuilds every row from the service and then calls New, so after each save or delete
            // the editor is left on a blank rule.
            _grid.Rows.Clear();
            foreach (var r in new CostCenterService(S).Rules(false))
            {
                int i = _grid.Rows.Add(r.Code, r.NameAr, r.IsActive ? "✓" : "—");
                _grid.Rows[i].Tag = r;
            }
            New();
        }

        private void Show(AllocRule r)
        {
            if (r == null) return;
            _cur = r;
            _code.Text = r.Code; _nameAr.Text = r.NameAr; _nameEn.Text = r.NameEn;
            _notes.Text = r.Notes; _active.Checked = r.IsActive;
            AllocLines.Load(_lines, r.Lines, false);
            ShowTotal();
        }

        private void ShowTotal()
        {
            // Sums only rows that have a cost center, e.g. 60 and 40 give 100 in the OK colour,
            // while 60 and 30 give 90 as a warning.
            decimal t = AllocLines.Read(_lines, false).Sum(delegate(AllocShare x) { return x.Pct; });
            // The "0.####" format drops trailing zeros, so 33.3300 shows as 33.33.
            _total.Text = L.T("lbl.total") + ": " + t.ToString("0.####") + " %";
            _total.ForeColor = t == 100 ? Ui.Ok : Ui.Warn;
        }

        /// <summary>
        /// Selection is cleared first so the grid does not keep highlighting the previous rule
        /// while a new one is shown.
        /// </summary>
        private void New() { _grid.ClearSelection(); Show(new AllocRule()); _nameAr.Focus(); }

        private void Save()
        {
            if (_cur == null) return;
            // Commits any cell still being edited so the Read below sees the typed value.
            _lines.EndEdit();
            Ui.Run(delegate
            {
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text;
                _cur.Notes = _notes.Text; _cur.IsActive = _active.Checked;
                // The rule's lines are replaced by what the grid holds; a total other than 100
                // does not stop the save here.
                _cur.Lines = AllocLines.Read(_lines, false);
                new CostCenterService(S).SaveRule(_cur);
                Reload();
            });
        }

        private void Delete()
        {
            // A rule with Id 0, such as one made by New and not yet saved, cannot be deleted.
            if (_cur == null || _cur.Id == 0 || !Ui.Confirm(L.T("msg.confirmDelete", _cur.NameAr))) return;
            Ui.Run(delegate
            {
                new CostCenterService(S).DeleteRule(_cur.Id);
                Reload();
            });
        }
    }

    // 🔤 Small name/id pair so grid combo cells bind by value_member.
    public sealed class GridOpt
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public GridOpt(int? id, string name) { Id = id; Name = name; }

        /// <summary>
        /// Converts option values to nullable ints, e.g. Opt(5, "A") becomes GridOpt(5, "A"); with
        /// withEmpty a blank entry with a null Id comes first.
        /// </summary>
        public static List<GridOpt> From(IEnumerable<Ui.Opt> items, bool withEmpty)
        {
            var r = new List<GridOpt>();
            if (withEmpty) r.Add(new GridOpt(null, ""));
            foreach (var i in items) r.Add(new GridOpt(i.Value == null ? (int?)null : Convert.ToInt32(i.Value), i.Text));
            return r;
        }
    }

    // 🧱 Shared line grid for both allocation percentages and amounts.
    internal static class AllocLines
    {
        public static void Setup(DataGridView g, Session s, bool amounts)
        {
            g.ReadOnly = false; g.AllowUserToAddRows = true; g.AllowUserToDeleteRows = true;
            g.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // Group cost centers are left out, and inactive ones stay selectable but are marked
            // with the stopped label.
            var ccs = GridOpt.From(new CostCenterService(s).List(false)
                .Where(delegate(CostCenter c) { return !c.IsGroup; })
                .Select(delegate(CostCenter c) { return new Ui.Opt(c.Id, c.Code + " - " + c.Name(L.Arabic) + (c.IsActive ? "" : " (" + L.T("status.stopped") + ")")); }), false);
            g.Columns.Add(new DataGridViewComboBoxColumn
            {
                Name = "cc", HeaderText = L.T("col.costCenter"), FillWeight = 260,
                FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                DataSource = ccs, ValueMember = "Id", DisplayMember = "Name"
            });
            g.Columns.Add(Ui.Col("v", amounts ? "col.amount" : "col.pct", 1f, ColKind.Qty, false));
            // Grid data errors, such as a cell value that is missing from the combo's list, are
            // swallowed instead of thrown.
            g.DataError += delegate(object o, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            g.CurrentCellDirtyStateChanged += delegate
            {
                // Commits a combo choice at once so CellValueChanged fires without the user
                // leaving the cell.
                if (g.CurrentCell is DataGridViewComboBoxCell && g.IsCurrentCellDirty)
                    g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
        }

        public static void Load(DataGridView g, IEnumerable<AllocShare> shares, bool amounts)
        {
            // Rows are cleared first, so loading replaces the grid rather than appending to it.
            g.Rows.Clear();
            foreach (var x in shares) g.Rows.Add(x.CostCenterId, amounts ? (object)x.Amount : x.Pct);
        }

        public static List<AllocShare> Read(DataGridView g, bool amounts)
        {
            var r = new List<AllocShare>();
            foreach (DataGridViewRow row in g.Rows)
            {
                // Skips the placeholder new row and rows with no cost center chosen, so a value
                // typed without a center is dropped.
                if (row.IsNewRow || row.Cells["cc"].Value == null) continue;
                decimal v = Ui.ParseDec(Convert.ToString(row.Cells["v"].Value));
                // The amounts flag tells AllocShare whether the value is an amount or a
                // percentage.
                r.Add(new AllocShare(Convert.ToInt32(row.Cells["cc"].Value), v, amounts));
            }
            return r;
        }
    }

    // 🔧 Allocate one document line over cost centers: rule or manual split.
    public sealed class AllocateDialog : Form
    {
        private Session S { get { return AppState.Session; } }
        /// <summary>
        /// The line's debit if it is nonzero, otherwise its credit; Debit 0 and Credit 250 gives
        /// 250.
        /// </summary>
        private readonly decimal _amount;
        private readonly ComboBox _rule = Ui.Combo(300);
        private readonly RadioButton _byPct = new RadioButton { Text = L.T("lbl.byPercent"), AutoSize = true, Checked = true };
        private readonly RadioButton _byAmt = new RadioButton { Text = L.T("lbl.byAmount"), AutoSize = true };
        /// <summary>
        /// _lines holds percentages and _lines2 holds amounts, and only one of them is shown at a
        /// time.
        /// </summary>
        private readonly DataGridView _lines = Ui.Grid(), _lines2 = Ui.Grid();
        private readonly Label _info = new Label { AutoSize = true };
        /// <summary>
        /// Stays null unless OK finishes.
        /// </summary>
        public List<Core.Domain.DocLine> Result;

        public AllocateDialog(Core.Domain.DocLine line)
        {
            Ui.Prepare(this, "frm.allocate");
            _amount = line.Debit != 0 ? line.Debit : line.Credit;
            Ui.Fill(_rule, new CostCenterService(S).Rules(true).Select(delegate(AllocRule r) { return new Ui.Opt(r.Id, r.Code + " - " + r.Name(L.Arabic)); }), true);
            AllocLines.Setup(_lines, S, false);
            AllocLines.Setup(_lines2, S, true);
            _lines2.Visible = false;

            var panel = Ui.Form2(1);
            Ui.Add(panel, "lbl.lineAmount", new Label { AutoSize = true, Text = Core.Domain.Money.F(_amount), Font = Ui.BoldFont });
            Ui.Add(panel, "lbl.allocRule", _rule);
            var by = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            by.Controls.Add(_byPct); by.Controls.Add(_byAmt);
            Ui.Add(panel, "lbl.allocBy", by);
            panel.Controls.Add(new Label());
            panel.Controls.Add(_info);

            var box = new Panel { Height = Ui.Px(220), Dock = DockStyle.Top };
            _lines.Dock = DockStyle.Fill; _lines2.Dock = DockStyle.Fill;
            box.Controls.Add(_lines); box.Controls.Add(_lines2);

            var content = new Panel { AutoSize = true };
            panel.Dock = DockStyle.Top; box.Dock = DockStyle.Top;
            content.Controls.Add(box); content.Controls.Add(panel);

            _rule.SelectedIndexChanged += delegate
            {
                // An empty rule choice leaves both grids as they are.
                var id = Ui.IntVal(_rule);
                if (id == null) return;
                var r = new CostCenterService(S).GetRule(id.Value);
                // A rule is always a percentage split, so percent mode is switched on before its
                // lines are loaded.
                _byPct.Checked = true;
                AllocLines.Load(_lines, r.Lines, false);
                ShowInfo();
            };
            // One handler is enough, because checking _byAmt also unchecks _byPct and raises this
            // event.
            _byPct.CheckedChanged += delegate { _lines.Visible = _byPct.Checked; _lines2.Visible = !_byPct.Checked; ShowInfo(); };
            _lines.CellValueChanged += delegate { ShowInfo(); };
            _lines2.CellValueChanged += delegate { ShowInfo(); };

            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.AddRange(new Control[] { Ui.Btn("btn.ok", delegate { Ok(line); }), Ui.Btn("btn.cancel", delegate { DialogResult = DialogResult.Cancel; Close(); }) });

            Ui.Dialog(this, Ui.Header(L.T("frm.allocate")), content, bar, new Size(560, 420));
            ShowInfo();
        }

        private void ShowInfo()
        {
            bool pct = _byPct.Checked;
            decimal used = pct ? AllocLines.Read(_lines, false).Sum(delegate(AllocShare x) { return x.Pct; })
                : AllocLines.Read(_lines2, true).Sum(delegate(AllocShare x) { return x.Amount; });
            // Remaining is measured against 100 percent or against the line amount; for an amount
            // of 1000 split 600 and 300, 100 is left and shown as a warning.
            decimal remain = pct ? 100 - used : _amount - used;
            _info.Text = L.T("lbl.remaining") + ": " + (pct ? remain.ToString("0.####") + " %" : Core.Domain.Money.F(remain));
            _info.ForeColor = remain == 0 ? Ui.Ok : Ui.Warn;
        }

        private void Ok(Core.Domain.DocLine line)
        {
            // Both grids commit their pending edits, because either one may be read below.
            _lines.EndEdit(); _lines2.EndEdit();
            Ui.Run(delegate
            {
                var svc = new CostCenterService(S);
                var ruleId = Ui.IntVal(_rule);
                var rows = AllocLines.Read(_lines, false);
                // The rule counts as unchanged only if the percent rows match its lines in the
                // same order, compared as "id:pct" strings; any edit, reordering or extra row
                // makes the split manual.
                bool matches = ruleId != null && _byPct.Checked &&
                    svc.GetRule(ruleId.Value).Lines.Select(delegate(AllocShare x) { return x.CostCenterId + ":" + x.Pct; })
                        .SequenceEqual(rows.Select(delegate(AllocShare x) { return x.CostCenterId + ":" + x.Pct; }));
                // An unchanged rule goes through ApplyRule; otherwise the visible grid is sent to
                // AllocateLine with the mode code for percent or amount.
                Result = matches ? svc.ApplyRule(line, ruleId.Value)
                    : (_byPct.Checked ? svc.AllocateLine(line, rows, "M", null)
                                      : svc.AllocateLine(line, AllocLines.Read(_lines2, true), "A", null));
                // DialogResult is set only after Result has been filled.
                DialogResult = DialogResult.OK; Close();
            });
        }
    }
}
