/*
 * Imports customers, suppliers or items from a CSV file in two steps: preview, then commit.
 * Preview parses the file through ImportService and keeps the result in _preview. It fills the
 * grid with one column per template field plus the issues found in each row. Commit sends that
 * stored preview with the chosen opening date and warehouse, then clears it. Blank CSV templates
 * for each kind can also be saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class ImportForm : Form
    {
        private Session S { get { return AppState.Session; } }
        private readonly ComboBox _kind = Ui.Combo(200);
        private readonly ComboBox _wh = Ui.Combo(200);
        private readonly TextBox _file = Ui.Txt(380);
        private readonly DateTimePicker _date = Ui.Date();
        private readonly DataGridView _grid = Ui.Grid();
        private readonly Label _sum = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(8) };
        /// <summary>
        /// Holds the latest preview result. It is null before any preview and again after a commit,
        /// which is how Commit knows a preview is needed first.
        /// </summary>
        private ImportPreview _preview;

        public ImportForm()
        {
            Ui.Prepare(this, "frm.import");
            // The permission check runs while the form is being built, so a user without it never
            // gets a working import window.
            S.Demand("import.run");
            Ui.Fill(_kind, new[] { new Ui.Opt("C", L.T("frm.customers")), new Ui.Opt("S", L.T("frm.suppliers")), new Ui.Opt("I", L.T("frm.items")) }, false);
            _kind.SelectedIndex = 0;
            Ui.Fill(_wh, new MasterService(S).Warehouses().Select(w => new Ui.Opt(w.Id, w.Name(L.Arabic))), false);
            if (_wh.Items.Count > 0) _wh.SelectedIndex = 0;
            // A fiscal year start with a year of 1900 or earlier is treated as unset, and today's
            // date is used instead.
            _date.Value = S.Company.FiscalYearStart.Year > 1900 ? S.Company.FiscalYearStart : DateTime.Today;

            var frm = Ui.Form2(2);
            Ui.Add(frm, "lbl.type", _kind);
            Ui.Add(frm, "lbl.file", _file);
            Ui.Add(frm, "lbl.openingDate", _date);
            Ui.Add(frm, "lbl.warehouse", _wh);

            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Btn("btn.browse", (s, e) =>
            {
                using (var f = new OpenFileDialog { Filter = "CSV|*.csv" })
                    if (f.ShowDialog(this) == DialogResult.OK) _file.Text = f.FileName;
            }));
            bar.Controls.Add(Ui.Btn("btn.saveTemplate", (s, e) => SaveTemplate()));
            bar.Controls.Add(Ui.Btn("btn.preview", (s, e) => Ui.Busy(s as Control, Preview)));
            var go = Ui.Btn("btn.import", (s, e) => Ui.Busy(s as Control, Commit));
            go.Font = Ui.BoldFont;
            bar.Controls.Add(go);
            bar.Controls.Add(_sum);
            var bottom = Ui.Bar(DockStyle.Bottom);
            bottom.Controls.Add(Ui.Btn("btn.close", (s, e) => Close()));
            var expl = new Label
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8),
                ForeColor = System.Drawing.Color.DimGray,
                Text = L.T("msg.importExplain")
            };
            Controls.Add(_grid);
            Controls.Add(expl);
            Controls.Add(bar);
            Controls.Add(frm);
            Controls.Add(bottom);
            Controls.Add(Ui.Header(L.T("frm.import")));
        }

        private void SaveTemplate()
        {
            var kind = Ui.StrVal(_kind);
            using (var f = new SaveFileDialog
            {
                Filter = "CSV|*.csv",
                FileName = "pelralin-template-" + (kind == "I" ? "items" : kind == "C" ? "customers" : "suppliers") + ".csv"
            })
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    // Writes the template's header line followed by a line break, using
                    // Encoding.UTF8, which adds a byte order mark.
                    File.WriteAllText(f.FileName, ImportService.Template(kind) + Environment.NewLine, System.Text.Encoding.UTF8);
                    Ui.Info(L.T("msg.exported", f.FileName));
                }
        }

        private void Preview()
        {
            // A missing file is reported as a business error naming the file field, before any
            // parsing starts.
            if (!File.Exists(_file.Text)) throw new Pelralin.Core.Domain.BusinessException(L.T("err.required", L.T("lbl.file")));
            var kind = Ui.StrVal(_kind);
            _preview = new ImportService(S).Preview(kind, _file.Text);
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            _grid.Columns.Add(Ui.Col("row", "col.no", 0.4f, ColKind.Int, true));
            // Columns are rebuilt on every preview because each kind has its own template fields.
            // The header shows the raw field name, since "x" is not a real label key.
            foreach (var h in ImportService.Template(kind).Split(','))
            {
                var c = Ui.Col(h, "x", 1f, ColKind.Text, true);
                c.HeaderText = h;
                _grid.Columns.Add(c);
            }
            _grid.Columns.Add(Ui.Col("issues", "col.details", 2.5f, ColKind.Text, true));
            // Used to cap each row at the template's field count, so any extra CSV fields do not
            // spill into the details column.
            var width = ImportService.Template(kind).Split(',').Length;
            for (int i = 0; i < _preview.Rows.Count; i++)
            {
                // Issues are matched by the row's number in the file rather than by its position
                // in the list.
                var rn = _preview.RowNumbers[i];
                var issues = _preview.Issues.Where(x => x.Row == rn).ToList();
                var vals = new List<object> { rn };
                vals.AddRange(_preview.Rows[i].Take(width));
                vals.Add(string.Join(" | ", issues.Select(x => x.Message)));
                var ri = _grid.Rows.Add(vals.ToArray());
                // Rows with any error use the warning colour, and rows with only non-error issues
                // are shown in amber.
                if (issues.Any(x => x.IsError)) _grid.Rows[ri].DefaultCellStyle.ForeColor = Ui.Warn;
                else if (issues.Count > 0) _grid.Rows[ri].DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(160, 100, 0);
            }
            // The invalid count is total minus valid, so 10 rows with 7 valid shows 3 invalid,
            // along with the formatted opening balance total.
            _sum.Text = L.T("msg.importSummary", _preview.Rows.Count, _preview.Valid, _preview.Rows.Count - _preview.Valid,
                Pelralin.Core.Domain.Money.F(_preview.OpeningTotal));
        }

        /// <summary>Imports the valid rows of the last preview with the form's opening date and warehouse.</summary>
        private void Commit()
        {
            if (_preview == null) { Ui.Info(L.T("msg.previewFirst")); return; }
            if (!Ui.Confirm(L.T("msg.confirmImport", _preview.Valid))) return;
            // When no warehouse is selected, 0 is passed as the warehouse id; the return value is
            // the number of records imported.
            int n = new ImportService(S).Commit(_preview, _date.Value.Date, Ui.IntVal(_wh) ?? 0);
            // One preview imports once; a second import needs a fresh preview.
            _preview = null;
            Ui.Info(L.T("msg.imported", n));
        }
    }
}
