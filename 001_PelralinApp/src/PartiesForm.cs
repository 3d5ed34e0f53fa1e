/*
 * Shows the ledger's customers or suppliers in a grid that can be filtered, and opens the card,
 * statement, new-document and print actions for the selected row. The constructor builds the
 * columns, search bar, side buttons and totals strip, and hooks Load to Reload. Reload fetches the
 * summaries into _all, rebuilds the category list and calls Filter. Filter is the only place rows
 * are created: it rebuilds the grid from _all on each search, category or hide-zero change, tags
 * each row with its PartySummary and totals the rows it shows. The actions read the selected row's
 * tag through SelectedId, and most of them reload afterwards so the selection is kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Customers / Suppliers list. The debits, credits, running balance and
    /// account number of each row come from the ledger.
    /// </summary>
    public sealed class PartiesForm : Form
    {
        /// <summary>
        /// "C" selects customers; any other value gives the supplier captions and document types.
        /// </summary>
        private readonly string _kind;
        private readonly DataGridView _grid = Ui.Grid();
        private readonly TextBox _search = Ui.Txt(200);
        private readonly ComboBox _cat = Ui.Combo(180);
        private readonly CheckBox _hideZero = new CheckBox { AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        private readonly Label _totals = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(10, 6, 10, 6), UseMnemonic = false };
        private readonly Label _empty = new Label { AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.DimGray, Font = Ui.BoldFont, Visible = false, UseMnemonic = false };
        /// <summary>
        /// The unfiltered list from the last Reload; Filter reads only this list, so typing in the
        /// search box never calls the service again.
        /// </summary>
        private List<PartySummary> _all = new List<PartySummary>();
        /// <summary>
        /// MarkStale(false) sets this flag and the next Activated event clears it, so a change made
        /// elsewhere causes one reload when the user comes back to this form.
        /// </summary>
        private bool _needsReload;
        private Session S { get { return AppState.Session; } }
        private bool IsC { get { return _kind == "C"; } }

        public PartiesForm(string kind)
        {
            _kind = kind;
            Ui.Prepare(this, kind == "C" ? "frm.customers" : "frm.suppliers");
            S.Demand("parties.view");

            _grid.Name = "partyList";
            _grid.Columns.Add(Ui.Col("code", "col.code", 0.6f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("acc", "col.accountNo", 0.9f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("name", IsC ? "col.customerName" : "col.supplierName", 2.4f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("debit", "col.debit", 0.9f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("credit", "col.credit", 0.9f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("balance", "col.balance", 0.9f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("btype", "col.balanceType", 0.6f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("phone", "col.phone", 1.0f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("address", "col.address", 1.6f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("cr", "col.crNo", 0.9f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("vat", "col.vatNo", 1.1f, ColKind.Text, true));
            // The sales user and sales rep columns exist only for customers; Filter adds their two
            // cells under the same IsC test, so its cell order must match this column order.
            if (IsC)
            {
                _grid.Columns.Add(Ui.Col("seller", "col.salesUser", 0.7f, ColKind.Text, true));
                _grid.Columns.Add(Ui.Col("rep", "col.salesRep", 0.8f, ColKind.Text, true));
            }
            _grid.Columns.Add(Ui.Col("cat", "col.category", 0.8f, ColKind.Text, true));
            // Keys here match the column names above; seller and rep have no entry and keep their
            // default minimum width.
            foreach (var w in new Dictionary<string, int>
            {
                {"code",60},{"acc",95},{"name",230},{"debit",90},{"credit",90},{"balance",90},
                {"btype",55},{"phone",105},{"address",150},{"cr",105},{"vat",135},{"cat",90}})
                if (_grid.Columns.Contains(w.Key)) _grid.Columns[w.Key].MinimumWidth = Ui.Px(w.Value);
            // Columns keep their minimum widths and the grid scrolls sideways
            // instead of clipping them.
            _grid.ScrollBars = ScrollBars.Both;
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Edit(); };
            // Marking the key handled stops the grid from acting on Enter itself before the card
            // opens.
            _grid.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.Handled = true; Edit(); } };

            var menu = new ContextMenuStrip { RightToLeft = RightToLeft };
            menu.Items.Add(L.T("btn.edit"), null, (s, e) => Edit());
            menu.Items.Add(L.T("btn.statement"), null, (s, e) => Statement());
            menu.Items.Add(L.T(IsC ? "mnu.newSale" : "mnu.newPurchase"), null, (s, e) => NewDoc(IsC ? "SI" : "PI"));
            menu.Items.Add(L.T(IsC ? "mnu.newReceipt" : "mnu.newPayment"), null, (s, e) => NewDoc(IsC ? "RV" : "PV"));
            _grid.ContextMenuStrip = menu;

            _hideZero.Text = L.T("lbl.hideZeroBalance");

            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Lbl("lbl.search", false));
            bar.Controls.Add(_search);
            Ui.Cue(_search, "hint.partySearch");
            bar.Controls.Add(Ui.Lbl("lbl.category", false));
            bar.Controls.Add(_cat);
            bar.Controls.Add(_hideZero);
            _search.Name = "partySearch";
            _search.TextChanged += (s, e) => Filter();
            _cat.SelectedIndexChanged += (s, e) => Filter();
            _hideZero.CheckedChanged += (s, e) => Filter();
            _search.KeyDown += (s, e) =>
            {
                // Down moves focus into the grid only when there are rows; SuppressKeyPress keeps
                // the Enter key out of the search box, which opens the selected party instead.
                if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; }
                else if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Edit(); }
            };

            // This permission gates Add, Delete and F12, while Edit, Statement and the
            // new-document buttons stay enabled either way.
            var can = S.Can("parties.edit");
            var right = new FlowLayoutPanel { Dock = DockStyle.Right, Width = Ui.Px(190), FlowDirection = FlowDirection.TopDown,
                WrapContents = false, AutoScroll = true, Padding = new Padding(6), BackColor = Ui.Band };
            // Builds one side-panel button at a fixed size, with its enabled state supplied by the
            // caller.
            Func<string, Action, bool, Button> b = (key, a, enabled) =>
            {
                var bt = Ui.Btn(key, (s, e) => a(), Keys.None);
                bt.AutoSize = false; bt.Width = Ui.Px(172); bt.Height = Ui.Px(34); bt.Enabled = enabled;
                bt.TextImageRelation = TextImageRelation.ImageBeforeText;
                return bt;
            };
            // Add is the primary action and lives at the top, where it is seen first.
            var addBtn = b("btn.add", Add, can); addBtn.Font = Ui.BoldFont; addBtn.Name = "btnAdd";
            right.Controls.AddRange(new Control[] { addBtn,
                b("btn.edit", Edit, true),
                b("btn.delete", Delete, can),
                b("btn.statement", Statement, true),
                b(IsC ? "mnu.newReceipt" : "mnu.newPayment", () => NewDoc(IsC ? "RV" : "PV"), true),
                b(IsC ? "mnu.newSale" : "mnu.newPurchase", () => NewDoc(IsC ? "SI" : "PI"), true),
                b("btn.preview", PrintList, true),
                b("btn.refresh", () => Reload(SelectedId()), true),
                b("btn.close", Close, true) });
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F12 && can) { Add(); e.Handled = true; } else if (e.KeyCode == Keys.Escape) Close(); };

            var totals = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Ui.AccentLight };
            totals.Controls.Add(_totals);

            // _empty shares the host with the grid, and Filter shows only one of them at a time;
            // BringToFront sets the starting z-order so the grid is on top.
            var gridHost = new Panel { Dock = DockStyle.Fill };
            gridHost.Controls.Add(_grid);
            gridHost.Controls.Add(_empty);
            _empty.Dock = DockStyle.Fill;
            _grid.BringToFront();

            Controls.Add(gridHost);
            Controls.Add(totals);
            Controls.Add(bar);
            Controls.Add(right);
            Controls.Add(Ui.Header(L.T(IsC ? "frm.customers" : "frm.suppliers")));
            // Docking works in reverse z-order, so the fill host goes to the front to take only
            // the space left by the header, bar, totals strip and right panel.
            gridHost.BringToFront();

            // The first load passes 0, so no row is preselected.
            Load += (s, e) => Reload(0);
            Activated += (s, e) => { if (_needsReload) { _needsReload = false; Reload(SelectedId()); } };
        }

        /// <summary>
        /// With now set, the list reloads at once and keeps the current selection; otherwise the
        /// reload waits for the next activation.
        /// </summary>
        public void MarkStale(bool now)
        {
            if (now) Reload(SelectedId()); else _needsReload = true;
        }

        /// <summary>
        /// Returns 0 when no row is selected or the row has no PartySummary tag, and every caller
        /// treats 0 as no selection.
        /// </summary>
        private int SelectedId()
        {
            var i = Ui.SelectedRow(_grid);
            return (i >= 0 && _grid.Rows[i].Tag is PartySummary) ? ((PartySummary)_grid.Rows[i].Tag).Party.Id : 0;
        }

        public void Reload(int select)
        {
            _all = new PartyService(S).Summaries(_kind);
            // The chosen category is read before the combo is refilled and then chosen again; if
            // that leaves nothing selected, index 0 (the "All" entry, value null) is used.
            var cat = Ui.StrVal(_cat);
            // Blank categories are dropped and duplicates merged, so the list only offers
            // categories that some loaded party has.
            var cats = _all.Select(x => x.Party.Category).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().OrderBy(c => c).ToList();
            Ui.Fill(_cat, new[] { new Ui.Opt(null, L.T("lbl.all")) }.Concat(cats.Select(c => new Ui.Opt(c, c))), false);
            Ui.Select(_cat, cat);
            if (_cat.SelectedIndex < 0) _cat.SelectedIndex = 0;
            Filter();
            // Only rows that survived the filter are searched, so a party that is filtered out, or
            // a select of 0, leaves the selection as Filter left it.
            foreach (DataGridViewRow r in _grid.Rows)
                if (((PartySummary)r.Tag).Party.Id == select)
                {
                    _grid.ClearSelection(); r.Selected = true; _grid.CurrentCell = r.Cells["name"]; break;
                }
        }

        private void Filter()
        {
            var q = TextSearch.Normalize(_search.Text);
            var cat = Ui.StrVal(_cat);
            // An empty or all-space query gives no words, so Any is false and every row passes the
            // text test.
            var words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            // td and tc add up only the rows that are shown, so the totals strip follows the
            // filter.
            decimal td = 0, tc = 0; int shown = 0;
            foreach (var x in _all)
            {
                var p = x.Party;
                // Every word must appear somewhere in the folded row — code,
                // account, names, phones, VAT, CR, city or district.
                var hay = Fold(p.Code + " " + x.AccountCode + " " + p.NameAr + " " + p.NameEn + " " + p.Phone + " " + p.Mobile + " " + p.VatNo + " " + p.CrNo + " " + p.City + " " + p.District);
                // Each word and the row text are folded the same way; for example "ahmad 055"
                // keeps a row only if both words appear somewhere in it.
                if (words.Any(w => hay.IndexOf(Fold(w), StringComparison.OrdinalIgnoreCase) < 0)) continue;
                // A null category is the "All" entry.
                if (cat != null && p.Category != cat) continue;
                // Only an exact zero balance is hidden.
                if (_hideZero.Checked && x.Balance == 0) continue;
                // The running balance is |balance| plus an explicit Dr/Cr tag.
                var row = new List<object> { p.Code, x.AccountCode, p.Name(L.Arabic) + (p.IsActive ? "" : "  (" + L.T("lbl.blocked") + ")"),
                    x.Debit, x.Credit,
                    Math.Abs(x.Balance), x.Balance == 0 ? "" : L.T(x.Balance > 0 ? "lbl.dr" : "lbl.cr"),
                    string.IsNullOrEmpty(p.Mobile) ? p.Phone : p.Mobile, p.AddressLine, p.CrNo, p.VatNo };
                // These cells must come in the same order as the columns were added in the
                // constructor.
                if (IsC) { row.Add(x.SalesUser); row.Add(p.SalesRep); }
                row.Add(p.Category);
                // The tag holds the summary that SelectedId, Order and Reload read back.
                var n = _grid.Rows.Add(row.ToArray());
                _grid.Rows[n].Tag = x;
                // Inactive parties stay in the list, greyed and with the blocked suffix added to
                // the name.
                if (!p.IsActive)
                {
                    _grid.Rows[n].DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
                }
                td += x.Debit; tc += x.Credit; shown++;
            }
            _grid.ResumeLayout();
            // The net of the shown rows follows the same rule as each row's balance: debit 1,000
            // and credit 1,250 give -250, which is shown as 250 with the Cr label.
            var orig = td - tc;
            // Left-to-right marks around amounts and the count keep their digits in order inside
            // right-to-left text.
            Func<decimal, string> fmt = v => "\u200E" + Money.F(v) + "\u200E";
            _totals.Text = L.T(IsC ? "lbl.customersCount" : "lbl.suppliersCount", "\u200E" + shown + "\u200E")
                + "      " + L.T("col.debit") + ": " + fmt(td) + "      " + L.T("col.credit") + ": " + fmt(tc)
                + "      " + L.T("col.balance") + ": " + fmt(Math.Abs(orig)) + " " + (orig == 0 ? "" : L.T(orig > 0 ? "lbl.dr" : "lbl.cr"));
            // When nothing comes back the grid is replaced by a message.
            _empty.Text = _all.Count == 0 ? L.T(IsC ? "msg.noCustomersYet" : "msg.noSuppliersYet") : L.T(IsC ? "msg.noMatchingCustomers" : "msg.noMatchingSuppliers");
            // The message tells an empty ledger apart from a filter that matches nothing.
            _empty.Visible = shown == 0; _grid.Visible = shown > 0;
        }

        /// <summary>
        /// One spelling per letter for matching, so a name typed with different
        /// alef, yaa or taa marbuta forms still finds its row. Display is never touched.
        /// </summary>
        private static string Fold(string s)
        {
            // Null becomes an empty string, and the mapping replaces one character with one
            // character, so the length after Normalize is kept.
            var c = TextSearch.Normalize(s ?? "").ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                if (c[i] == '\u0623' || c[i] == '\u0625' || c[i] == '\u0622') c[i] = '\u0627';
                else if (c[i] == '\u0649') c[i] = '\u064A';
                else if (c[i] == '\u0629') c[i] = '\u0647';
            }
            return new string(c);
        }


        // --- The card steps through parties in the order shown in the grid ----

        private List<int> Order()
        {
            // Ids of the rows now shown, in grid order, so the card steps only through the
            // filtered list.
            return _grid.Rows.Cast<DataGridViewRow>().Select(r => ((PartySummary)r.Tag).Party.Id).ToList();
        }

        private void Add()
        {
            // Id 0 opens a blank card, and the list reloads on OK or whenever something was saved,
            // even if the card was then cancelled.
            using (var f = new PartyCardForm(_kind, 0, "", Order()))
                if (f.ShowDialog(this) == DialogResult.OK || f.SavedId > 0) Reload(f.SavedId);
        }

        private void Edit()
        {
            // The list always reloads after the card closes, selecting the saved id if there is
            // one and otherwise the party that was edited.
            var id = SelectedId(); if (id == 0) return;
            using (var f = new PartyCardForm(_kind, id, "", Order()))
            { f.ShowDialog(this); Reload(f.SavedId > 0 ? f.SavedId : id); }
        }

        private void Delete()
        {
            var id = SelectedId(); if (id == 0) return;
            // The party is loaded only to show its code and Arabic name in the confirmation.
            var p = new PartyService(S).Get(id);
            if (!Ui.Confirm(L.T("msg.confirmDelete", p.Code + " " + p.NameAr))) return;
            // Reload(0) runs after the delete, so no row stays selected.
            Ui.Run(() => { new PartyService(S).Delete(id); Reload(0); });
        }

        private void Statement()
        {
            var id = SelectedId(); if (id == 0) return;
            var p = new PartyService(S).Get(id);
            // Nothing happens when this form is not hosted inside MainForm.
            var main = MdiParent as MainForm;
            if (main != null) main.Report(ReportDefs.Statement, rf => rf.SetAccount(p.AccountId));
        }

        /// <summary>
        /// Opens a new document for the selected party, maximized inside the
        /// main window.
        /// </summary>
        private void NewDoc(string type)
        {
            var id = SelectedId(); if (id == 0) return;
            var main = MdiParent as MainForm; if (main == null) return;
            // The new document is created and shown inside Ui.Run, with the selected party id
            // passed to its constructor.
            Ui.Run(() =>
            {
                var f = new DocumentForm(type, 0, id);
                f.MdiParent = main;
                f.WindowState = FormWindowState.Maximized;
                f.Show();
            });
        }

        private void PrintList()
        {
            // The preview copies what the grid shows (header texts, filtered rows and cell
            // values), so the printout matches the screen.
            var r = new ReportResult { Title = L.T(IsC ? "frm.customers" : "frm.suppliers"), Landscape = true };
            foreach (DataGridViewColumn c in _grid.Columns)
                r.Col(c.HeaderText, c.ValueType == typeof(decimal) ? ColKind.Money : ColKind.Text, c.FillWeight / 100f);
            foreach (DataGridViewRow x in _grid.Rows)
                r.Rows.Add(x.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray());
            // The print permission is checked only when printing, not when the form opens.
            Ui.Run(() => { AppState.Session.Demand("reports.print"); ReportPrint.Preview(r, IsC ? "customers" : "suppliers", this); });
        }
    }
}
