/*
 * A filtered document browser: the constructor turns a group key into a set of document type
 * codes, keeps only those the session may view, and builds the filter bar, grid and action
 * buttons. Reload asks DocumentService for each selected type with the shared date, status and
 * search filters, fills the grid and stores each document's id in its row Tag. OpenSel and
 * PreviewSel read that Tag back, handing opening to the MDI parent MainForm and checking print
 * permission before a preview. The form reloads on every activation, so the list is current after
 * returning from an entry form.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>Lists documents of one or more types with filters; opens the selected document.</summary>
    public sealed class DocumentListForm : Form
    {
        readonly string[] _types;
        readonly DataGridView _grid;
        readonly ComboBox _type, _status;
        readonly DateTimePicker _from, _to;
        readonly TextBox _q;
        readonly Label _sum;
        /// <summary>
        /// Reads AppState.Session on each access instead of keeping its own copy.
        /// </summary>
        Session S { get { return AppState.Session; } }

        public DocumentListForm(string group)
        {
            // Any group key other than the three named groups is used as a single type code, so
            // "SO" gives { "SO" }.
            _types = group == "vouchers" ? new[] { "RV", "PV", "JV", "OB" }
                : group == "stock" ? new[] { "OS", "TR", "AI", "AO", "SC" }
                : group == "orders" ? new[] { "QT", "SO", "PO" } : new[] { group };
            var allowed = _types.Where(t => S.Can(Perm.DocView(t))).ToArray();
            // Demand is only reached when the session may view none of the types, and it checks
            // the first type's view permission before _types is narrowed to the allowed list.
            if (allowed.Length == 0) S.Demand(Perm.DocView(_types[0]));
            _types = allowed;
            Ui.Prepare(this);
            Text = L.T("frm.docList") + ": " + string.Join(" / ", _types.Select(t => DocType.Get(t).Name(L.Arabic)));
            _grid = Ui.Grid();
            _grid.Columns.Add(Ui.Col("type", "col.docType", 1.3f));
            _grid.Columns.Add(Ui.Col("no", "col.no", 0.6f, ColKind.Int));
            _grid.Columns.Add(Ui.Col("date", "col.date", 0.9f, ColKind.Date));
            _grid.Columns.Add(Ui.Col("party", "col.party", 2.2f));
            _grid.Columns.Add(Ui.Col("pay", "col.payMode", 0.9f));
            _grid.Columns.Add(Ui.Col("status", "col.status", 0.8f));
            _grid.Columns.Add(Ui.Col("ref", "lbl.reference", 1f));
            _grid.Columns.Add(Ui.Col("total", "col.total", 1f, ColKind.Money));
            _grid.Columns.Add(Ui.Col("open", "col.open", 0.9f, ColKind.Money));
            // The leading option has a null value, which Reload reads as "all of _types".
            _type = Ui.Combo(220); Ui.Fill(_type, new[] { new Ui.Opt(null, L.T("lbl.all")) }.Concat(_types.Select(t => new Ui.Opt(t, DocType.Get(t).Name(L.Arabic)))));
            _type.SelectedIndex = 0;
            _status = Ui.Combo(130); Ui.Fill(_status, new[] { new Ui.Opt(null, L.T("lbl.all")), new Ui.Opt("D", L.T("status.D")), new Ui.Opt("P", L.T("status.P")), new Ui.Opt("C", L.T("status.C")) });
            _status.SelectedIndex = 0;
            _from = Ui.Date(); _from.Value = new DateTime(DateTime.Today.Year, 1, 1);
            _to = Ui.Date(); _to.Value = DateTime.Today;
            _q = Ui.Txt(180);
            var f = Ui.Bar(DockStyle.Top);
            // The type filter is only shown when more than one type is listed, since a single type
            // needs no choice.
            if (_types.Length > 1) { f.Controls.Add(Ui.Lbl("lbl.type", false)); f.Controls.Add(_type); }
            f.Controls.Add(Ui.Lbl("lbl.from", false)); f.Controls.Add(_from);
            f.Controls.Add(Ui.Lbl("lbl.to", false)); f.Controls.Add(_to);
            f.Controls.Add(Ui.Lbl("lbl.status", false)); f.Controls.Add(_status);
            f.Controls.Add(Ui.Lbl("lbl.search", false)); f.Controls.Add(_q);
            f.Controls.Add(Ui.Btn("btn.show", delegate { Reload(); }));
            var bt = Ui.Bar(DockStyle.Bottom);
            bt.Controls.Add(Ui.Btn("btn.open", delegate { OpenSel(); }));
            foreach (var t in _types) if (S.Can(Perm.DocCreate(t)))
                {
                    // The button is added and then fetched back as the last control to attach its
                    // click handler; tt holds this iteration's type code for that handler.
                    var tt = t; bt.Controls.Add(new Button { Text = L.T("btn.new") + ": " + DocType.Get(t).Name(L.Arabic), AutoSize = true, Margin = new Padding(3) });
                    bt.Controls[bt.Controls.Count - 1].Click += delegate
                    {
                        var m = MdiParent as MainForm;
                        // A new document can only be started when the form is hosted inside a
                        // MainForm.
                        if (m != null) Ui.Run(() => m.NewDoc(tt));
                    };
                }
            bt.Controls.Add(Ui.Btn("btn.refresh", delegate { Reload(); }));
            _sum = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(10, 8, 10, 4) };
            bt.Controls.Add(_sum);
            bt.Controls.Add(Ui.Btn("btn.close", delegate { Close(); }));
            var m2 = new ContextMenuStrip();
            m2.Items.Add(L.T("btn.open"), null, delegate { OpenSel(); });
            m2.Items.Add(L.T("btn.previewA4"), null, delegate { PreviewSel(); });
            _grid.ContextMenuStrip = m2;
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) OpenSel(); };
            _grid.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { OpenSel(); e.Handled = true; } };
            _q.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { Reload(); e.SuppressKeyPress = true; } };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Close();
                if (e.KeyCode == Keys.F5) Reload();
            };
            Controls.Add(_grid); Controls.Add(f); Controls.Add(bt);
            Controls.Add(Ui.Header(Text));
            Activated += delegate { Reload(); }; // fresh when returning from entry
        }

        void Reload() { Ui.Run(delegate
        {
            var ds = new DocumentService(S);
            var only = Ui.StrVal(_type);
            _grid.Rows.Clear();
            decimal sum = 0; var n = 0;
            // With no type chosen, one query runs per allowed type, and their rows are appended in
            // type order.
            foreach (var t in only != null ? new[] { only } : _types)
                foreach (var r in ds.List(new DocFilter { DocType = t, From = _from.Value.Date, To = _to.Value.Date, Status = Ui.StrVal(_status), Text = _q.Text }))
                {
                    // Positive numbers are stored as objects so the Int column can use them, other
                    // numbers go through NoText, and hidden amounts show as a dash.
                    var i = _grid.Rows.Add(DocType.Get(r.DocType).Name(L.Arabic),
                        r.DocNo > 0 ? (object)r.DocNo : DocumentService.NoText(r.DocNo), r.DocDate, r.PartyName,
                        r.PayMode == "" ? "" : L.T("pay." + r.PayMode), L.T("status." + r.Status), r.Reference,
                        r.AmountsHidden ? "—" : (object)r.Total, r.AmountsHidden ? "—" : (object)r.Open);
                    // The Tag id is what OpenSel and PreviewSel cast back to open or print the
                    // document.
                    _grid.Rows[i].Tag = r.Id;
                    // Status "C" rows turn gray and "D" rows amber, and neither adds to sum. For
                    // example, rows P 100, D 50 and C 30 give n = 3 but sum = 100.
                    if (r.Status == "C") _grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
                    else if (r.Status == "D") _grid.Rows[i].DefaultCellStyle.ForeColor = Color.FromArgb(160, 100, 0);
                    else sum += r.Total;
                    n++;
                }
            // The count covers every listed row, while the total covers only the rows summed
            // above.
            _sum.Text = L.T("lbl.count") + ": " + n + "    " + L.T("lbl.totalPosted") + ": " + Money.F(sum);
        }); }
        void OpenSel()
        {
            var i = Ui.SelectedRow(_grid);
            // A negative index means no row is selected, so nothing happens.
            if (i < 0) return;
            var m = MdiParent as MainForm;
            if (m != null) Ui.Run(() => m.OpenDoc((int)_grid.Rows[i].Tag));
        }
        void PreviewSel()
        {
            var i = Ui.SelectedRow(_grid);
            if (i < 0) return;
            // The document is loaded again by its id, so the print permission is checked against
            // its stored type rather than the grid text.
            Ui.Run(delegate { var d = new DocumentService(S).Get((int)_grid.Rows[i].Tag); S.Demand(Perm.DocPrint(d.DocType)); Printing.Preview(DocPrint.Create(d, false), this); });
        }
    }
}
