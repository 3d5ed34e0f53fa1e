/*
 * Two Windows Forms editors for master records: cost centers, which form a tree through parent
 * ids, and projects, which are a flat list. Each form fills a grid from its service and tags every
 * row with its record object. Selecting a row loads that record into an edit panel and into the
 * single current-record field. Save copies the panel back into that object, passes it to the
 * service and rebuilds the grid; delete asks for confirmation, calls the service and rebuilds.
 * Opening needs the masters.view permission, and add, save, delete and F9 need masters.edit.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Services;
using T = Pelralin.Core.Localization.L;

namespace Pelralin.App
{
    /// <summary>Cost centers (hierarchical).</summary>
    public sealed class CostCentersForm : Form
    {
        private Session S => AppState.Session;
        private readonly DataGridView _grid = Ui.Grid();
        private readonly TextBox _code = Ui.Txt(120), _nameAr = Ui.Txt(260), _nameEn = Ui.Txt(260), _notes = Ui.Txt(260);
        private readonly ComboBox _parent = Ui.Combo(260);
        private readonly CheckBox _active = new CheckBox { Text = T.T("lbl.active"), AutoSize = true, Checked = true };
        private readonly CheckBox _default = new CheckBox { Text = T.T("lbl.defaultCenter"), AutoSize = true };
        /// <summary>
        /// The record being edited is either a grid row's tagged object or a fresh unsaved one with
        /// Id 0. Save writes the panel into it in place.
        /// </summary>
        private CostCenter _cur;

        public CostCentersForm()
        {
            Ui.Prepare(this, "frm.costCenters");
            S.Demand("masters.view");

            _grid.Columns.Add(Ui.Col("code", "col.code", 0.7f, mandatory: true));
            _grid.Columns.Add(Ui.Col("name", "lbl.nameAr", 2.6f, mandatory: true));
            _grid.Columns.Add(Ui.Col("type", "lbl.type", 0.8f, mandatory: true));
            _grid.Columns.Add(Ui.Col("state", "lbl.active", 0.7f, mandatory: true));
            var f = Ui.Form2();
            Ui.Add(f, "lbl.code", _code); Ui.Add(f, "lbl.nameAr", _nameAr); Ui.Add(f, "lbl.nameEn", _nameEn);
            Ui.Add(f, "lbl.parentCenter", _parent); Ui.Add(f, "lbl.notes", _notes);
            f.Controls.Add(new Label()); f.Controls.Add(_active); f.Controls.Add(new Label()); f.Controls.Add(_default);
            // A negative index means no row is selected, so the panel keeps whatever it shows.
            _grid.SelectionChanged += (s, e) => { int r = Ui.SelectedRow(_grid); if (r >= 0) Show(_grid.Rows[r].Tag as CostCenter); };

            bool can = S.Can("masters.edit");
            var bar = Ui.Bar();
            // Add-sub uses the current center as parent only once it has been saved (Id not 0).
            // For an unsaved center it falls back to a top-level one, the same as add-top.
            var addTop = Ui.Btn("btn.addTop", (s, e) => New(null)); var addSub = Ui.Btn("btn.addSub", (s, e) => New(_cur != null && _cur.Id != 0 ? (int?)_cur.Id : null));
            var save = Ui.Btn("btn.saveF9", (s, e) => Save()); var del = Ui.Btn("btn.delete", (s, e) => Delete());
            // Without edit rights these four buttons are disabled; Close stays enabled.
            foreach (var x in new[] { addTop, addSub, save, del }) x.Enabled = can;
            bar.Controls.AddRange(new Control[] { addTop, addSub, save, del, Ui.Btn("btn.close", (s, e) => Close()) });

            Controls.Add(_grid);
            Controls.Add(f);
            Controls.Add(bar);
            Controls.Add(Ui.Header(T.T("frm.costCenters")));
            KeyDown += (s, e) =>
            {
                // F9 checks the same permission itself, because disabling the save button does not
                // stop the key.
                if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; }
                if (e.KeyCode == Keys.Escape) Close();
            };
            Load += (s, e) => Reload();
        }

        /// <summary>
        /// select is the id of the center to reselect after rebuilding. When it is null or not in
        /// the list, the panel switches to a new top-level center.
        /// </summary>
        private void Reload(int? select = null)
        {
            var all = new CostCenterService(S).List(false);
            _grid.Rows.Clear();
            foreach (var c in all)
            {
                // Level 1 gets no prefix and deeper levels get 6 spaces per level beyond 2, then
                // "↳ ". For example, level 3 gives (3-2)*6 = 6 spaces. The default center is
                // marked with a star.
                int r = _grid.Rows.Add(c.Code, (c.Level > 1 ? new string(' ', (c.Level - 2) * 6) + "↳ " : "") + c.Name(T.Arabic) + (c.IsDefault ? "  ★" : ""),
                    c.IsGroup ? T.T("lbl.groupCenter") : "", c.IsActive ? "✓" : "—");
                _grid.Rows[r].Tag = c;
                if (!c.IsActive) _grid.Rows[r].DefaultCellStyle.ForeColor = Color.Gray;
            }
            // Option 0 stands for top level, followed by every listed center indented 3 spaces per
            // level beyond the first.
            Ui.Fill(_parent, new[] { new Ui.Opt(0, T.T("lbl.topLevel")) }
                .Concat(all.Select(c => new Ui.Opt(c.Id, new string(' ', (c.Level - 1) * 3) + c.Code + " - " + c.Name(T.Arabic)))));
            // A list index equals a grid row index because the rows were added in list order.
            int idx = select.HasValue ? all.FindIndex(x => x.Id == select.Value) : -1;
            if (idx >= 0) { _grid.ClearSelection(); _grid.Rows[idx].Selected = true; _grid.CurrentCell = _grid.Rows[idx].Cells[0]; Show(all[idx]); }
            else New(null);
        }

        private void Show(CostCenter c)
        {
            if (c == null) return;
            _cur = c;
            _code.Text = c.Code; _nameAr.Text = c.NameAr; _nameEn.Text = c.NameEn; _notes.Text = c.Notes;
            _active.Checked = c.IsActive; _default.Checked = c.IsDefault;
            // A null parent selects option 0, the top-level entry.
            Ui.Select(_parent, c.ParentId.HasValue ? c.ParentId.Value : 0);
        }

        private void New(int? parent)
        {
            _grid.ClearSelection();
            // Delete treats this unsaved record's Id of 0 as nothing to delete.
            Show(new CostCenter { ParentId = parent });
            _nameAr.Focus();
        }

        private void Save()
        {
            if (_cur == null) return;
            Ui.Run(() =>
            {
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text; _cur.Notes = _notes.Text;
                _cur.IsActive = _active.Checked; _cur.IsDefault = _default.Checked;
                // Choosing top level or leaving no value gives pid 0, which is stored as a null
                // parent; any other option id becomes the parent.
                int pid = Ui.IntVal(_parent) ?? 0; _cur.ParentId = pid == 0 ? (int?)null : pid;
                // The service returns the saved id, and Reload reselects it so the panel keeps
                // showing the stored record, including a newly created one.
                int id = new CostCenterService(S).Save(_cur);
                Reload(id);
            });
        }

        private void Delete()
        {
            // Unsaved records have no stored row, so there is nothing to delete.
            if (_cur == null || _cur.Id == 0) return;
            if (!Ui.Confirm(T.T("msg.confirmDelete", _cur.NameAr))) return;
            // Reload without an id ends on a new top-level center, clearing the deleted one from
            // the panel.
            Ui.Run(() => { new CostCenterService(S).Delete(_cur.Id); Reload(); });
        }
    }

    /// <summary>Projects.</summary>
    public sealed class ProjectsForm : Form
    {
        private Session S => AppState.Session;
        private readonly DataGridView _grid = Ui.Grid();
        private readonly TextBox _code = Ui.Txt(120), _nameAr = Ui.Txt(260), _nameEn = Ui.Txt(260), _notes = Ui.Txt(260);
        private readonly CheckBox _active = new CheckBox { Text = T.T("lbl.active"), AutoSize = true, Checked = true };
        /// <summary>
        /// Either the selected row's tagged project or a new one with Id 0. Save mutates it
        /// directly.
        /// </summary>
        private Project _cur;

        public ProjectsForm()
        {
            Ui.Prepare(this, "frm.projects");
            S.Demand("masters.view");

            _grid.Columns.Add(Ui.Col("code", "col.code", 0.7f, mandatory: true));
            _grid.Columns.Add(Ui.Col("ar", "lbl.nameAr", 2.2f, mandatory: true));
            _grid.Columns.Add(Ui.Col("en", "lbl.nameEn", 2.0f, mandatory: true));
            _grid.Columns.Add(Ui.Col("state", "lbl.active", 0.6f, mandatory: true));
            var f = Ui.Form2();
            Ui.Add(f, "lbl.code", _code); Ui.Add(f, "lbl.nameAr", _nameAr); Ui.Add(f, "lbl.nameEn", _nameEn);
            Ui.Add(f, "lbl.notes", _notes); f.Controls.Add(new Label()); f.Controls.Add(_active);
            _grid.SelectionChanged += (s, e) => { int r = Ui.SelectedRow(_grid); if (r >= 0) Show(_grid.Rows[r].Tag as Project); };

            bool can = S.Can("masters.edit");
            var bar = Ui.Bar();
            var neu = Ui.Btn("btn.new", (s, e) => New()); var save = Ui.Btn("btn.saveF9", (s, e) => Save()); var del = Ui.Btn("btn.delete", (s, e) => Delete());
            foreach (var x in new[] { neu, save, del }) x.Enabled = can;
            bar.Controls.AddRange(new Control[] { neu, save, del, Ui.Btn("btn.close", (s, e) => Close()) });

            Controls.Add(_grid);
            Controls.Add(f);
            Controls.Add(bar);
            Controls.Add(Ui.Header(T.T("frm.projects")));
            KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F9 && can) { Save(); e.Handled = true; }
                if (e.KeyCode == Keys.Escape) Close();
            };
            Load += (s, e) => Reload();
        }

        /// <summary>
        /// Unlike the cost-center version, this always ends with a blank new project. After a save
        /// or delete, the panel is therefore cleared instead of reselecting a row.
        /// </summary>
        private void Reload()
        {
            _grid.Rows.Clear();
            foreach (var p in new ProjectService(S).List(false))
            {
                int r = _grid.Rows.Add(p.Code, p.NameAr, p.NameEn, p.IsActive ? "✓" : "—");
                _grid.Rows[r].Tag = p;
            }
            New();
        }

        private void Show(Project p)
        {
            // The null check covers a row whose Tag is not a Project.
            if (p == null) return;
            _cur = p;
            _code.Text = p.Code; _nameAr.Text = p.NameAr; _nameEn.Text = p.NameEn; _notes.Text = p.Notes;
            _active.Checked = p.IsActive;
        }

        private void New()
        {
            _grid.ClearSelection();
            Show(new Project());
            _nameAr.Focus();
        }

        private void Save()
        {
            if (_cur == null) return;
            Ui.Run(() =>
            {
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text; _cur.Notes = _notes.Text;
                _cur.IsActive = _active.Checked;
                // Any id returned by the service is ignored, since Reload selects nothing.
                new ProjectService(S).Save(_cur);
                Reload();
            });
        }

        private void Delete()
        {
            // A project that was never saved (Id 0) is skipped, with no confirmation shown.
            if (_cur == null || _cur.Id == 0) return;
            if (!Ui.Confirm(T.T("msg.confirmDelete", _cur.NameAr))) return;
            Ui.Run(() => { new ProjectService(S).Delete(_cur.Id); Reload(); });
        }
    }
}
