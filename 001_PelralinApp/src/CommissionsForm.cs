/*
 * Runs a salesman's commission cycle: the operator picks a salesman and a period, previews the
 * commissionable lines through CommissionService.Preview, posts the previewed total as a run, and
 * can cancel an earlier run. The last preview is kept in _calc. Any change of salesman or dates
 * clears it and disables posting. The _loading flag silences the change handlers while the code
 * itself fills the salesman list or sets the dates. Load fills the list first, then defaults the
 * period, reloads the runs and clears the preview, the same order used after every salesman
 * change, post or cancel.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Commissions: pick a salesman and a period, preview every commissionable line,
    /// post a run, cancel a run, and go from a run or a line to its document.
    /// </summary>
    public sealed class CommissionsForm : Form
    {
        private readonly ComboBox _rep = Ui.Combo(280), _ccb = Ui.Combo(220);
        private readonly DateTimePicker _from = Ui.Date(), _to = Ui.Date(), _runDate = Ui.Date();
        private readonly TextBox _notes = Ui.Txt(360);
        private readonly Label _summary = new Label
        {
            AutoSize = true, UseMnemonic = false, Font = Ui.BoldFont,
            Margin = new Padding(8, 8, 6, 4), MaximumSize = new System.Drawing.Size(Ui.Px(1100), 0)
        };
        private readonly DataGridView _lines = Ui.Grid(), _runs = Ui.Grid();
        private readonly Button _bPost, _bCancel;
        /// <summary>
        /// The last preview, or null after Clear. Post uses it only while its salesman, from date
        /// and to date still match the inputs.
        /// </summary>
        private CommissionCalc _calc;
        /// <summary>
        /// While true, the salesman handler, Clear and the run-date sync on _to do nothing, so
        /// assignments made in code do not trigger reloads or wipe state halfway through.
        /// </summary>
        private bool _loading;

        private Session S { get { return AppState.Session; } }
        /// <summary>
        /// A new CommissionService over the current session is built on every access.
        /// </summary>
        private CommissionService Svc { get { return new CommissionService(S); } }

        public CommissionsForm()
        {
            Ui.Prepare(this, "frm.commissions");
            S.Demand("comm.run");
            bool cost = S.Can("view.profit");

            // ----------------------------------------------------------------- period grid
            _lines.Columns.Add(Ui.Col("date", "col.date", 0.8f, ColKind.Date));
            _lines.Columns.Add(Ui.Col("type", "col.docType", 1.1f));
            _lines.Columns.Add(Ui.Col("no", "col.no", 0.5f, ColKind.Int));
            _lines.Columns.Add(Ui.Col("party", "lbl.customer", 1.6f));
            _lines.Columns.Add(Ui.Col("sales", "col.salesNet", 1f, ColKind.Money));
            _lines.Columns.Add(Ui.Col("cost", "col.cost", 1f, ColKind.Money));
            _lines.Columns.Add(Ui.Col("base", "col.commBase", 1f, ColKind.Money));
            _lines.Columns.Add(Ui.Col("comm", "col.commission", 1f, ColKind.Money));
            _lines.Columns.Add(Ui.Col("note", "col.lineNote", 1.2f));
            // The cost column depends on view.profit; the summary in Calc masks the cost figure by
            // the same test.
            _lines.Columns["cost"].Visible = cost;
            _lines.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Header clicks give RowIndex -1, and only rows tagged with a CommissionLine lead
                // to a document.
                if (e.RowIndex >= 0 && _lines.Rows[e.RowIndex].Tag is CommissionLine) OpenDoc(((CommissionLine)_lines.Rows[e.RowIndex].Tag).DocumentId);
            };

            // ----------------------------------------------------------------- runs grid
            _runs.Columns.Add(Ui.Col("id", "col.runNo", 0.6f, ColKind.Int));
            _runs.Columns.Add(Ui.Col("date", "col.date", 0.8f, ColKind.Date));
            _runs.Columns.Add(Ui.Col("period", "lbl.period", 1.6f));
            _runs.Columns.Add(Ui.Col("basis", "lbl.commBasis", 1.4f));
            _runs.Columns.Add(Ui.Col("rate", "col.ratePct", 0.6f, ColKind.Money));
            _runs.Columns.Add(Ui.Col("base", "col.commBase", 1f, ColKind.Money));
            _runs.Columns.Add(Ui.Col("comm", "col.commission", 1f, ColKind.Money));
            _runs.Columns.Add(Ui.Col("jv", "col.jvNo", 0.6f, ColKind.Int));
            _runs.Columns.Add(Ui.Col("st", "col.status", 0.7f));
            _runs.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && _runs.Rows[e.RowIndex].Tag is CommissionRun) OpenDoc(((CommissionRun)_runs.Rows[e.RowIndex].Tag).DocumentId);
            };

            // ----------------------------------------------------------------- head
            var head = Ui.Form2(3);
            Ui.Add(head, "lbl.rep", _rep);
            Ui.Add(head, "lbl.from", _from);
            Ui.Add(head, "lbl.to", _to);
            Ui.Add(head, "lbl.runDate", _runDate);
            var ccs = new CostCenterService(S).List(false);
            // The cost-center field is added only when the service lists at least one cost center;
            // Post sends a cost center only when this combo has items.
            if (ccs.Count > 0)
            {
                Ui.Add(head, "lbl.costCenter", _ccb);
                Ui.Fill(_ccb, new MasterService(S).CostCenters(true).Select(delegate(SimpleEntity x) { return new Ui.Opt(x.Id, x.Code + " - " + x.Name(L.Arabic)); }), true);
            }
            Ui.Add(head, "lbl.notes", _notes);
            Ui.MakeRoom(head, 6);
            head.Controls.Add(_summary);
            head.SetColumnSpan(_summary, 6);

            var bar = Ui.Bar(DockStyle.Top);
            var bCalc = Ui.Btn("btn.calcComm", delegate(object s, EventArgs e) { Calc(); });
            bCalc.Font = Ui.BoldFont;
            _bPost = Ui.Btn("btn.postRun", delegate(object s, EventArgs e) { Post(); });
            _bPost.Font = Ui.BoldFont;
            // Stays off until Calc finds lines with a nonzero total.
            _bPost.Enabled = false;
            bar.Controls.AddRange(new Control[] { bCalc, _bPost });

            // ----------------------------------------------------------------- bottom bar
            var bot = Ui.Bar(DockStyle.Bottom);
            _bCancel = Ui.Btn("btn.cancelRun", delegate(object s, EventArgs e) { CancelRun(); });
            bot.Controls.AddRange(new Control[] { _bCancel,
                Ui.Btn("btn.openJournal", delegate(object s, EventArgs e) { var r = SelectedRun(); if (r != null) OpenDoc(r.DocumentId); }),
                Ui.Btn("btn.repStatement", delegate(object s, EventArgs e) { Report(ReportDefs.RepStatement); }),
                Ui.Btn("mnu.rptCommRuns", delegate(object s, EventArgs e) { Report(ReportDefs.CommRuns); }),
                Ui.Btn("btn.close", delegate(object s, EventArgs e) { Close(); }) });

            var runsLabel = Ui.Lbl("lbl.runsOfRep");
            runsLabel.Dock = DockStyle.Bottom;
            _runs.Dock = DockStyle.Bottom;
            _runs.Height = Ui.Px(190);
            // WinForms docks controls from the last added to the first, so the header, bottom bar,
            // head and button bar claim their edges before the runs grid and its label, and the
            // lines grid gets whatever space remains.
            Controls.Add(_lines);
            Controls.Add(runsLabel);
            Controls.Add(_runs);
            Controls.Add(bar);
            Controls.Add(head);
            Controls.Add(bot);
            Controls.Add(Ui.Header(L.T("frm.commissions")));

            _rep.SelectedIndexChanged += delegate
            {
                // During Load, setting SelectedIndex to 0 fires this handler, but Load runs the
                // same three steps itself once _loading is cleared.
                if (_loading) return;
                DefaultPeriod();
                ReloadRuns();
                Clear();
            };
            _from.ValueChanged += delegate { Clear(); };
            // The run date follows the to date on user edits; DefaultPeriod sets both itself while
            // _loading is true.
            _to.ValueChanged += delegate { if (!_loading) _runDate.Value = _to.Value; Clear(); };
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F5) { Calc(); e.Handled = true; }
                else if (e.KeyCode == Keys.Escape) Close();
            };

            Load += delegate
            {
                _loading = true;
                Ui.Fill(_rep, new SalesRepService(S).List(false).Select(delegate(SalesRep r)
                {
                    // A salesman with rate 2.5 is labelled "code - name  (2.5% basis)", and a rate
                    // of 3 shows as "3%". Inactive salesmen stay in the list but get a stopped
                    // suffix.
                    return new Ui.Opt(r.Id, r.Code + " - " + r.Name(L.Arabic) + "  (" + r.Rate.ToString("0.##") + "% "
                        + L.T("basis." + r.Basis) + ")" + (r.IsActive ? "" : " — " + L.T("status.stopped")));
                }), false);
                if (_rep.Items.Count > 0) _rep.SelectedIndex = 0;
                _loading = false;
                DefaultPeriod();
                ReloadRuns();
                Clear();
            };
        }

        /// <summary>Selects the given salesman.</summary>
        public void SelectRep(int repId) { Ui.Select(_rep, repId); }

        /// <summary>
        /// Default the period: from the salesman's next unposted date (or the first day
        /// of the current month) through the end of that month, or through today
        /// when that month has not ended yet.
        /// </summary>
        private void DefaultPeriod()
        {
            int? id = Ui.IntVal(_rep);
            _loading = true;
            try
            {
                // NextFrom may return null. With no salesman selected, or a null result, the
                // period starts on the first of the current month.
                DateTime next = (id != null ? Svc.NextFrom(id.Value) : null) ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime monthEnd = new DateTime(next.Year, next.Month, 1).AddMonths(1).AddDays(-1);
                _from.Value = next;
                // A start in a past month ends at that month's end. A start earlier in the current
                // month ends today. A start after today makes the period that single day.
                _to.Value = monthEnd < DateTime.Today ? monthEnd : (next <= DateTime.Today ? DateTime.Today : next);
                _runDate.Value = _to.Value;
            }
            finally { _loading = false; }
        }

        private void Clear()
        {
            // Calls made while _loading is true leave the preview untouched.
            if (_loading) return;
            _calc = null; _lines.Rows.Clear(); _bPost.Enabled = false;
            _summary.Text = L.T("lbl.commNoPreview");
        }

        private void Calc()
        {
            int? rep = Ui.IntVal(_rep);
            if (rep == null) return;
            Ui.Run(delegate
            {
                CommissionCalc c = Svc.Preview(rep.Value, _from.Value.Date, _to.Value.Date);
                _lines.Rows.Clear();
                foreach (CommissionLine l in c.Lines)
                {
                    // Lines of kind "X" are noted as cancelled. Lines flagged Earlier get their
                    // own note, and Post asks an extra confirmation for them.
                    string note = l.Kind == "X" ? L.T("lbl.lineCancelled") : (l.Earlier ? L.T("lbl.lineEarlier") : "");
                    int i = _lines.Rows.Add(l.DocDate, DocType.Get(l.DocType).Name(L.Arabic), l.DocNo, l.PartyName,
                        l.Sales, l.Cost, l.Base, l.Commission, note);
                    _lines.Rows[i].Tag = l;
                    // Cancelled lines and lines with a negative commission are shown in dark red.
                    if (l.Kind == "X" || l.Commission < 0) _lines.Rows[i].DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(170, 0, 0);
                }
                _calc = c;
                _summary.Text = L.T("lbl.commSummary", c.Lines.Count, Money.F(c.Sales),
                    S.Can("view.profit") ? Money.F(c.Cost) : "—", Money.F(c.Base), c.Rep.Rate.ToString("0.####"), Money.F(c.Commission));
                // Posting needs the permission, at least one line and a nonzero total, so a
                // preview that nets to zero cannot be posted.
                _bPost.Enabled = S.Can("comm.run") && c.Lines.Count > 0 && c.Commission != 0;
            });
        }

        private void Post()
        {
            int? rep = Ui.IntVal(_rep);
            // A missing preview, or one made for another salesman or other dates, is redone
            // instead of posted, so the operator sees the figures before posting them.
            if (_calc == null || rep == null || _calc.Rep.Id != rep.Value || _calc.From != _from.Value.Date || _calc.To != _to.Value.Date)
            {
                Calc(); // re-preview; post the figures the operator just saw
                return;
            }
            int earlier = _calc.Lines.Count(delegate(CommissionLine l) { return l.Earlier; });
            // Declining either confirmation leaves the preview in place and posts nothing.
            if (earlier > 0 && !Ui.Confirm(L.T("msg.commEarlier", earlier, Money.Dt(_calc.From)))) return;
            if (!Ui.Confirm(L.T("msg.confirmRun", _calc.Rep.Name(L.Arabic), Money.F(_calc.Commission), Money.Dt(_runDate.Value)))) return;
            // The delegate works from this local copy of the confirmed preview.
            CommissionCalc c = _calc;
            Ui.Run(delegate
            {
                // The run gets the preview's period and total, with the run date from the picker;
                // the cost center is null when the combo has no items or nothing is selected.
                int id = Svc.Post(rep.Value, c.From, c.To, _runDate.Value.Date, c.Commission, _notes.Text, _ccb.Items.Count > 0 ? Ui.IntVal(_ccb) : null);
                CommissionRun r = Svc.GetRun(id);
                Ui.Info(L.T("msg.runPosted", id, r.DocNo));
                _notes.Text = "";
                // After posting, the period is defaulted again from the salesman's next unposted
                // date, and the runs list is refreshed to include the new run.
                DefaultPeriod();
                ReloadRuns();
                Clear();
            });
        }

        private CommissionRun SelectedRun()
        {
            int r = Ui.SelectedRow(_runs);
            // SelectedRow gives a negative value when no row is selected.
            return r < 0 ? null : _runs.Rows[r].Tag as CommissionRun;
        }

        private void CancelRun()
        {
            CommissionRun r = SelectedRun();
            // Only runs in status "P" can be cancelled; any other run, or no selection, returns
            // silently.
            if (r == null || r.Status != "P") return;
            if (!Ui.Confirm(L.T("msg.confirmCancelRun", r.Id))) return;
            DateTime cd; string reason;
            // The dialog is given the run date as its starting value and yields the cancel date
            // and reason; declining it aborts the cancel.
            if (!CancelDialog.Ask(this, r.RunDate, out cd, out reason)) return;
            Ui.Run(delegate
            {
                Svc.Cancel(r.Id, cd, reason);
                DefaultPeriod();
                ReloadRuns();
                Clear();
            });
        }

        private void ReloadRuns()
        {
            _runs.Rows.Clear();
            int? id = Ui.IntVal(_rep);
            if (id == null) return;
            // The widest date bounds make this list every run of the salesman.
            foreach (CommissionRun r in Svc.Runs(id.Value, new DateTime(1900, 1, 1), new DateTime(9999, 12, 31)))
            {
                // Runs on basis "P" hide their base total from users without view.profit.
                bool hideBase = r.Basis == "P" && !S.Can("view.profit");
                int i = _runs.Rows.Add(r.Id, r.RunDate, Money.Dt(r.From) + " – " + Money.Dt(r.To), L.T("basis." + r.Basis),
                    r.Rate, hideBase ? null : (object)r.BaseTotal, r.Commission, r.DocNo, L.T("status." + r.Status));
                _runs.Rows[i].Tag = r;
                // Runs not in status "P" are greyed.
                if (r.Status != "P") _runs.Rows[i].DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
            }
            // Both permissions and at least one listed run are needed; the status of the chosen
            // run is checked later in CancelRun.
            _bCancel.Enabled = S.Can("comm.run") && S.Can(Perm.DocCancel("JV")) && _runs.Rows.Count > 0;
        }

        private void OpenDoc(int id)
        {
            // Documents open only when the form is hosted in a MainForm; otherwise nothing
            // happens.
            MainForm mf = MdiParent as MainForm;
            if (mf != null) mf.OpenDoc(id);
        }

        private void Report(ReportDef def)
        {
            MainForm mf = MdiParent as MainForm;
            if (mf == null) return;
            int? rep = Ui.IntVal(_rep);
            // Only the salesman statement is pre-filtered to the selected salesman through the
            // callback; other reports, or no selection, open unfiltered.
            if (rep != null && def == ReportDefs.RepStatement) mf.Report(def, delegate(ReportForm rf) { rf.SetRep(rep.Value); });
            else mf.Report(def);
        }
    }
}
