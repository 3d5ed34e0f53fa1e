/*
 * Windows Forms screen for reconciling one bank's statements against its posted book entries.
 * Choosing a bank refills the statement list, and choosing a statement or toggling the matched
 * filter calls Reload, which rebuilds both grids, the button states and the balance summary. Most
 * edits go through Act, which checks that a statement is selected, runs the work through Ui.Run
 * and reloads on success; New, Edit and Delete Statement call LoadStatements instead so the combo
 * is refilled. Svc and Cur are rebuilt on every access, so no service or statement object is held
 * between actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // Bank reconciliation. Statement lines on one side, posted cashbook entries on the
    // other; select one of each and match them. Matched pairs drop out of both lists, so what is
    // left visible is the difference - the only thing the accountant has to look at.
    public sealed class BankReconForm : Form
    {
        readonly ComboBox _bank, _stmt;
        readonly DataGridView _lines, _entries;
        readonly Label _info, _sel;
        readonly CheckBox _showMatched;
        readonly SplitContainer _split;
        /// <summary>
        /// Buttons that change data, registered by W; Reload walks this list to enable or disable
        /// them.
        /// </summary>
        readonly List<Button> _write = new List<Button>();
        /// <summary>
        /// Kept apart from _write because Close needs an open statement and Reopen a closed one,
        /// the opposite of the other write buttons.
        /// </summary>
        Button _bClose, _bReopen;

        Session S { get { return AppState.Session; } }
        /// <summary>
        /// Each access constructs a new service on the current session, so every Cur read is a
        /// fresh fetch.
        /// </summary>
        BankReconService Svc { get { return new BankReconService(S); } }

        public BankReconForm()
        {
            _bank = Ui.Combo(240); _stmt = Ui.Combo(380);
            _lines = Ui.Grid(); _entries = Ui.Grid();
            _info = new Label { AutoSize = true, UseMnemonic = false, Font = Ui.BoldFont, Margin = new Padding(6, 8, 6, 4) };
            _sel = new Label { AutoSize = true, UseMnemonic = false, Margin = new Padding(6, 8, 6, 4) };
            _showMatched = new CheckBox { AutoSize = true, Margin = new Padding(8, 7, 3, 3) };
            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };

            Ui.Prepare(this, "frm.bankRecon");
            _showMatched.Text = L.T("lbl.showMatched");
            // Multi-select lets several lines be matched against several entries in one call,
            // since Match sends lists of ids.
            foreach (var g in new[] { _lines, _entries }) { g.MultiSelect = true; g.Dock = DockStyle.Fill; }

            _lines.Columns.Add(Ui.Col("date", "col.date", 0.8f, ColKind.Date));
            _lines.Columns.Add(Ui.Col("desc", "col.description", 2.2f));
            _lines.Columns.Add(Ui.Col("ref", "lbl.reference", 0.9f));
            _lines.Columns.Add(Ui.Col("amt", "col.amount", 1f, ColKind.Money));
            _lines.Columns.Add(Ui.Col("m", "lbl.matched", 0.5f));
            _entries.Columns.Add(Ui.Col("date", "col.date", 0.8f, ColKind.Date));
            _entries.Columns.Add(Ui.Col("doc", "col.docType", 1.2f));
            _entries.Columns.Add(Ui.Col("desc", "col.description", 2f));
            _entries.Columns.Add(Ui.Col("amt", "col.amount", 1f, ColKind.Money));
            _entries.Columns.Add(Ui.Col("m", "lbl.matched", 0.5f));

            _lines.SelectionChanged += (s, e) => ShowSelection();
            _entries.SelectionChanged += (s, e) => ShowSelection();
            _entries.CellDoubleClick += (s, e) => OpenDoc(e.RowIndex);

            var left = new Panel { Dock = DockStyle.Fill };
            // Docking lays out the last-added control first, so the caption takes the top and the
            // grid fills what is left.
            left.Controls.Add(_lines); left.Controls.Add(Caption("lbl.statementLines"));
            var right = new Panel { Dock = DockStyle.Fill };
            right.Controls.Add(_entries); right.Controls.Add(Caption("lbl.bookEntries"));
            _split.Panel1.Controls.Add(left); _split.Panel2.Controls.Add(right);
            // The splitter position comes from the width at show time, giving each grid half the
            // form.
            Ui.SplitWhenShown(this, _split, () => _split.Width / 2);

            // Only active cash/bank records of kind "B" are listed, with the name in the language
            // chosen by L.Arabic.
            Ui.Fill(_bank, new MasterService(S).CashBanks().Where(c => c.Kind == "B" && c.IsActive)
                .Select(c => new Ui.Opt(c.Id, c.Name(L.Arabic))));

            var top = Ui.Bar(DockStyle.Top);
            top.Controls.AddRange(new Control[] {
                Ui.Lbl("lbl.bank"), _bank,
                Ui.Lbl("lbl.statement"), _stmt,
                W(Ui.Btn("btn.stmtNew", (s, e) => NewStatement())),
                W(Ui.Btn("btn.stmtEdit", (s, e) => EditStatement())),
                W(Ui.Btn("btn.stmtDelete", (s, e) => DeleteStatement())),
                _showMatched,
            });

            var upper = Ui.Bar(DockStyle.Top);
            upper.Controls.Add(_info);
            upper.Controls.Add(_sel);

            var bottom = Ui.Bar(DockStyle.Bottom);
            bottom.Controls.AddRange(new Control[] {
                W(Ui.Btn("btn.stmtAddLine", (s, e) => AddLine())),
                W(Ui.Btn("btn.stmtImport", (s, e) => Import())),
                W(Ui.Btn("btn.stmtDeleteLine", (s, e) => DeleteLine())),
                W(Ui.Btn("btn.autoMatch", (s, e) => Act(delegate { Ui.Info(L.T("msg.autoMatched", Svc.AutoMatch(Cur.Id))); }))),
                W(Ui.Btn("btn.match", (s, e) => Match())),
                W(Ui.Btn("btn.unmatch", (s, e) => Unmatch())),
                W(Ui.Btn("btn.lineEntry", (s, e) => LineEntry())),
                _bClose = W(Ui.Btn("btn.stmtClose", (s, e) => CloseStatement())),
                _bReopen = W(Ui.Btn("btn.stmtReopen", (s, e) => { if (Ui.Confirm(L.T("msg.stmtReopen"))) Act(delegate { Svc.Reopen(Cur.Id); }); })),
                Ui.Btn("btn.reconReport", (s, e) => Report()),
                Ui.Btn("btn.close", (s, e) => Close()),
            });

            // Added before the bars so it docks last and fills the space between header, toolbars
            // and bottom bar.
            Controls.Add(_split);
            Controls.Add(upper);
            Controls.Add(top);
            Controls.Add(bottom);
            Controls.Add(Ui.Header(L.T("frm.bankRecon")));

            // No id is passed, so LoadStatements selects the newest statement of the new bank.
            _bank.SelectedIndexChanged += (s, e) => LoadStatements(null);
            _stmt.SelectedIndexChanged += (s, e) => Reload();
            _showMatched.CheckedChanged += (s, e) => Reload();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // On first show the first bank is picked if none is, and statements are loaded even
            // when the list is empty.
            Load += delegate { if (_bank.Items.Count > 0 && _bank.SelectedIndex < 0) _bank.SelectedIndex = 0; LoadStatements(null); };
        }

        /// <summary>
        /// Sets the starting enabled state from permission to post "JV" documents and registers the
        /// button for Reload.
        /// </summary>
        Button W(Button b)
        {
            b.Enabled = S.Can(Perm.DocPost("JV"));
            _write.Add(b);
            return b;
        }

        static Label Caption(string key)
        {
            return new Label
            {
                Text = L.T(key), Dock = DockStyle.Top, Height = Ui.Px(26), Font = Ui.BoldFont,
                ForeColor = Ui.Accent, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
                Padding = new Padding(6, 0, 6, 0)
            };
        }

        /// <summary>
        /// Null when no statement is selected; otherwise re-read from the service on each access.
        /// </summary>
        BankStatement Cur
        {
            get { var id = Ui.IntVal(_stmt); return id == null ? null : Svc.Get(id.Value); }
        }

        /// <summary>
        /// Guard and refresh wrapper: without a statement it shows an error and does nothing; the
        /// grids reload only when Ui.Run reports success.
        /// </summary>
        void Act(Action a)
        {
            if (Cur == null) { Ui.Error(L.T("err.stmtMissing")); return; }
            if (Ui.Run(a)) Reload();
        }

        /// <summary>
        /// Fills the statement combo with "from → to (status)" labels and selects the given id or,
        /// if none is given, the last item, then always reloads.
        /// </summary>
        void LoadStatements(int? select)
        {
            var bank = Ui.IntVal(_bank);
            var all = bank == null ? new List<BankStatement>() : Svc.Statements(bank.Value);
            Ui.Fill(_stmt, all.Select(x => new Ui.Opt(x.Id,
                Money.Dt(x.FromDate) + " → " + Money.Dt(x.ToDate) + "  (" + L.T("stmt." + x.Status) + ")")));
            if (select != null) Ui.Select(_stmt, select.Value);
            else if (_stmt.Items.Count > 0) _stmt.SelectedIndex = _stmt.Items.Count - 1;
            Reload();
        }

        void Reload()
        {
            _lines.Rows.Clear(); _entries.Rows.Clear();
            var st = Cur;
            var open = st != null && st.IsOpen;
            var can = S.Can(Perm.DocPost("JV"));
            // With permission, the button whose Tag is "btn.stmtNew" is always on, and the others
            // need a statement that is open (Reopen only needs a statement). Example: closed
            // statement gives New and Reopen on, all others off.
            foreach (var b in _write)
                b.Enabled = can && (b.Tag as string == "btn.stmtNew" || (st != null && (open || b == _bReopen)));
            // These two override the loop: Reopen only for a closed statement, Close only for an
            // open one.
            _bReopen.Enabled = can && st != null && !open;
            _bClose.Enabled = can && open;

            // The grids were already cleared above, so an empty selection leaves both empty.
            if (st == null) { _info.Text = L.T("msg.noStatement"); _sel.Text = ""; return; }

            var lines = Svc.Lines(st.Id);
            var carried = Svc.OpenLines(st.Id);
            // Lines from other statements are marked carried. With the filter on, those are added
            // to all of this statement's own lines, so this statement's open lines are not listed
            // twice.
            var shown = _showMatched.Checked
                ? carried.Where(x => x.StatementId != st.Id).Concat(lines).ToList()
                : carried;
            foreach (var x in shown)
            {
                // The last column shows a check for matched lines, the carried label for lines of
                // another statement, or nothing.
                int r = _lines.Rows.Add(x.Date, x.Description, x.Reference, x.Amount,
                    x.MatchId != null ? "✓" : (x.StatementId != st.Id ? L.T("lbl.carried") : ""));
                // The row Tag holds the domain object; SelLines, SelEntries and OpenDoc read it
                // back.
                _lines.Rows[r].Tag = x;
                if (x.MatchId != null) _lines.Rows[r].DefaultCellStyle.ForeColor = Color.Gray;
                else if (x.StatementId != st.Id) _lines.Rows[r].DefaultCellStyle.ForeColor = Ui.Accent;
            }

            // The flag asks the service to include already matched entries when the filter is on.
            foreach (var x in Svc.Entries(st.Id, _showMatched.Checked))
            {
                int r = _entries.Rows.Add(x.Date, DocType.Get(x.DocType).Name(L.Arabic) + " " + x.DocNo, x.Description, x.Amount,
                    x.MatchId != null ? "✓" : "");
                _entries.Rows[r].Tag = x;
                if (x.MatchId != null) _entries.Rows[r].DefaultCellStyle.ForeColor = Color.Gray;
            }

            // Only this statement's own lines count toward its movement; carried lines do not.
            var sumLines = lines.Sum(x => x.Amount);
            var open2 = carried.Count;
            _info.Text = L.T("lbl.stmtInfo", Money.F(st.Opening), Money.F(st.Closing), Money.F(sumLines),
                Money.F((st.Closing - st.Opening) - sumLines), open2);
            // Green only when that difference is zero and no open lines remain.
            _info.ForeColor = (st.Closing - st.Opening) - sumLines == 0 && open2 == 0 ? Ui.Ok : Ui.Warn;
            // Rows are unselected after filling, so ShowSelection resets both sums to zero.
            _lines.ClearSelection(); _entries.ClearSelection();
            ShowSelection();
        }

        void CloseStatement()
        {
            var st = Cur;
            if (st == null) return;
            int op = Svc.OpenLines(st.Id).Count;
            // Lines left open need consent, and the close call is told whether to carry them
            // forward.
            if (op > 0 && !Ui.Confirm(L.T("msg.stmtCarry", op))) return;
            Act(delegate { Svc.Close(st.Id, op > 0); });
        }

        List<StatementLine> SelLines()
        {
            // Rows whose Tag is not a StatementLine are skipped.
            return _lines.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as StatementLine).Where(x => x != null).ToList();
        }

        List<BookEntry> SelEntries()
        {
            return _entries.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag as BookEntry).Where(x => x != null).ToList();
        }

        void ShowSelection()
        {
            var a = SelLines().Sum(x => x.Amount);
            var b = SelEntries().Sum(x => x.Amount);
            _sel.Text = L.T("lbl.selectedSums", Money.F(a), Money.F(b));
            // Equal sums, including both zero, show in the OK colour as a hint that the selection
            // can be matched.
            _sel.ForeColor = a == b ? Ui.Ok : Color.DimGray;
        }

        void NewStatement()
        {
            int? bank = Ui.IntVal(_bank);
            if (bank == null) { Ui.Error(L.T("err.stmtBox")); return; }
            var last = Svc.Last(bank.Value);
            // A new statement starts the day after the previous one ends, or on the first of the
            // current month if the bank has none.
            var from = last == null ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) : last.ToDate.AddDays(1);
            // The end defaults to the last day of the start's month, so a start on the 15th ends
            // that same month.
            var to = new DateTime(from.Year, from.Month, 1).AddMonths(1).AddDays(-1);
            // Opening carries the previous closing, or 0; closing starts equal to opening.
            decimal opening = last == null ? 0 : last.Closing, closing = opening;
            string notes = "";
            if (!StatementDialog.Ask(this, true, last == null, ref from, ref to, ref opening, ref closing, ref notes)) return;
            int id = 0;
            // The new id is set inside the delegate and used to select the new statement after a
            // successful create.
            if (Ui.Run(delegate { id = Svc.Create(bank.Value, from, to, opening, closing, notes); })) LoadStatements(id);
        }

        void EditStatement()
        {
            var st = Cur; if (st == null) return;
            var from = st.FromDate; var to = st.ToDate; var opening = st.Opening; var closing = st.Closing; var notes = st.Notes;
            if (!StatementDialog.Ask(this, false, false, ref from, ref to, ref opening, ref closing, ref notes)) return;
            // Only the end date, closing balance and notes are passed to Update; the start date
            // and opening from the dialog are not sent.
            if (Ui.Run(delegate { Svc.Update(st.Id, to, closing, notes); })) LoadStatements(st.Id);
        }

        void DeleteStatement()
        {
            var st = Cur; if (st == null) return;
            if (!Ui.Confirm(L.T("msg.stmtDelete"))) return;
            // With no id, the list selects the newest remaining statement.
            if (Ui.Run(delegate { Svc.Delete(st.Id); })) LoadStatements(null);
        }

        void AddLine()
        {
            var st = Cur; if (st == null) return;
            if (!StatementLineDialog.Ask(this, st, out var date, out var desc, out var reference, out var amt)) return;
            Act(delegate { Svc.AddLine(st.Id, date, desc, reference, amt); });
        }

        void Import()
        {
            var st = Cur; if (st == null) return;
            using (var dlg = new OpenFileDialog { Filter = L.T("lbl.csvFilter"), Title = L.T("btn.stmtImport") })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Act runs synchronously inside the using block, so the dialog's file name is
                // still available.
                Act(delegate { Ui.Info(L.T("msg.stmtImported", Svc.Import(st.Id, dlg.FileName))); });
            }
        }

        void DeleteLine()
        {
            var ids = SelLines();
            if (ids.Count == 0) return;
            // Lines are deleted one call at a time; an empty selection does nothing.
            Act(delegate { foreach (var x in ids) Svc.DeleteLine(x.Id); });
        }

        void Match()
        {
            var lines = SelLines();
            var entries = SelEntries();
            // The ids of both selections are sent as they stand; whether the pair is acceptable is
            // left to the service.
            Act(delegate { Svc.Match(Cur.Id, lines.Select(x => x.Id).ToList(), entries.Select(x => x.Id).ToList()); });
        }

        void Unmatch()
        {
            // Match ids are collected from both grids and de-duplicated, so selecting both sides
            // of one pair unmatches it once.
            var ids = SelLines().Where(x => x.MatchId != null).Select(x => x.MatchId.Value)
                .Concat(SelEntries().Where(x => x.MatchId != null).Select(x => x.MatchId.Value)).Distinct().ToList();
            if (ids.Count == 0) { Ui.Error(L.T("msg.selectMatched")); return; }
            Act(delegate { foreach (var x in ids) Svc.Unmatch(x); });
        }

        void LineEntry()
        {
            var sel = SelLines();
            // A ledger entry can only be created from exactly one unmatched line.
            if (sel.Count != 1 || sel[0].MatchId != null) { Ui.Error(L.T("msg.selectOneLine")); return; }
            // If no bank is selected, 0 is passed as the bank id.
            if (!LineEntryDialog.Ask(this, sel[0], Ui.IntVal(_bank) ?? 0, out int acc, out decimal vat, out string inv, out string desc)) return;
            Act(delegate { Svc.CreateEntry(Cur.Id, sel[0].Id, acc, vat, inv, desc, null); });
        }

        void Report()
        {
            var st = Cur; if (st == null) return;
            var main = MdiParent as MainForm;
            // The id is copied to a local so the report delegate, run later, uses this statement
            // even if the selection changes.
            int id = st.Id;
            // The Id includes the statement id, so reports for different statements get different
            // Ids.
            var def = new ReportDef { Id = "bankrec" + id, TitleKey = "rpt.bankRecon", Params = RP.None,
                Run = delegate { return new BankReconService(AppState.Session).Report(id); } };
            // Hosted inside MainForm the report opens there; otherwise it opens as its own form.
            if (main != null) main.Report(def); else new ReportForm(def).Show();
        }

        void OpenDoc(int row)
        {
            // A negative index means the header was double-clicked, not a data row.
            if (row < 0) return;
            var x = _entries.Rows[row].Tag as BookEntry;
            var main = MdiParent as MainForm;
            // Documents can only be opened when the form sits inside MainForm.
            if (x != null && main != null) main.OpenDoc(x.DocumentId);
        }
    }
}
