// Clearing settlements: one editable screen (proposed gross/fee/VAT/net, always overridable), posts
//   a journal voucher through the document engine, opens it in the document workspace, shows pending clearing money per box and cancels settlements.

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Screen for clearing settlements on a chosen cash or bank box. Picking a box fetches proposed
    /// amounts from ClearingService and reloads that box's settlement list. Editing the gross
    /// recomputes the fee and its VAT from the box's setup rates, and the net is shown as gross
    /// minus fee minus fee VAT. The _busy flag stops these TextChanged handlers from re-triggering
    /// each other. Settling parses the amounts, asks for confirmation, posts them, then proposes
    /// fresh amounts and reloads; cancelling a posted row goes through DocumentService.
    /// </summary>
    public sealed class SettlementsForm : Form
    {
        private readonly ComboBox _box;
        private readonly DateTimePicker _date;
        private readonly TextBox _gross, _fee, _feeVat, _net, _inv, _notes;
        private readonly Label _pending;
        private readonly DataGridView _grid;
        /// <summary>
        /// Set while code writes the amount boxes, so the gross and fee handlers skip their
        /// rate-based recomputation and leave the written values in place.
        /// </summary>
        private bool _busy;

        private Session S { get { return AppState.Session; } }
        /// <summary>
        /// Builds a new ClearingService on each access against the current session, so no service
        /// state carries over between calls.
        /// </summary>
        private ClearingService Svc { get { return new ClearingService(S); } }

        public SettlementsForm()
        {
            _box = Ui.Combo(280);
            _date = Ui.Date();
            _gross = Ui.Num(150);
            _fee = Ui.Num(150);
            _feeVat = Ui.Num(150);
            _net = Ui.Num(150);
            // Net is only ever derived in ShowNet, so it is read-only.
            _net.ReadOnly = true;
            _inv = Ui.Txt(220);
            _notes = Ui.Txt(360);
            _date.Value = DateTime.Today;
            _pending = new Label { AutoSize = true, UseMnemonic = false, Font = Ui.BoldFont, Margin = new Padding(8, 8, 6, 4) };

            _grid = Ui.Grid();
            Ui.Prepare(this, "frm.settlements");
            _grid.Columns.Add(Ui.Col("date", "col.date", 0.8f, ColKind.Date, true));
            _grid.Columns.Add(Ui.Col("no", "col.no", 0.5f, ColKind.Int, true));
            _grid.Columns.Add(Ui.Col("box", "lbl.cashBank", 1.6f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("g", "stl.gross", 1.0f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("f", "stl.fee", 1.0f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("v", "stl.feeVat", 1.0f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("n", "stl.net", 1.0f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("i", "stl.invoiceNo", 1.0f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("st", "col.status", 0.7f, ColKind.Text, true));
            // Opens the row's document only when this form is an MDI child of MainForm; a click on
            // the header row (index -1) is ignored.
            _grid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex < 0) return;
                var r = _grid.Rows[e.RowIndex].Tag as SettlementRow;
                var mf = MdiParent as MainForm;
                if (r != null && mf != null) mf.OpenDoc(r.DocumentId);
            };

            var top = Ui.Bar(DockStyle.Top);
            var setup = Ui.Btn("btn.clearingSetup", (s, e) => { ClearingSetupDialog.Edit(this, Ui.IntVal(_box)); FillBoxes(); });
            setup.Enabled = S.Can("masters.edit");
            top.Controls.AddRange(new Control[] { Ui.Lbl("lbl.clearingBox", false), _box, setup, _pending });

            var form = Ui.Form2(2);
            Ui.Add(form, "col.date", _date);
            Ui.Add(form, "stl.gross", _gross);
            Ui.Add(form, "stl.fee", _fee);
            Ui.Add(form, "stl.feeVat", _feeVat);
            Ui.Add(form, "stl.net", _net);
            Ui.Add(form, "stl.invoiceNo", _inv);
            Ui.Add(form, "lbl.notes", _notes);
            var hint = new Label
            {
                Text = L.T("msg.settleHint"), AutoSize = true, MaximumSize = new Size(Ui.Px(900), 0),
                ForeColor = Color.DimGray, Margin = new Padding(6, 4, 6, 6), UseMnemonic = false
            };
            Ui.MakeRoom(form, 4);
            form.Controls.Add(hint); form.SetColumnSpan(hint, 4);

            var bar = Ui.Bar(DockStyle.Bottom);
            var propose = Ui.Btn("btn.propose", (s, e) => Propose());
            var settle = Ui.Btn("btn.settle", (s, e) => Settle());
            settle.Font = Ui.BoldFont;
            var cancel = Ui.Btn("btn.cancelDoc", (s, e) => CancelSelected());
            settle.Enabled = S.Can(Perm.DocPost("JV"));
            cancel.Enabled = S.Can(Perm.DocCancel("JV"));
            bar.Controls.AddRange(new Control[] { propose, settle, cancel, Ui.Btn("btn.settlementsReport", (s, e) =>
            { var mf = MdiParent as MainForm; if (mf != null) mf.Report(ReportDefs.Settlements); }), Ui.Btn("btn.close", (s, e) => Close()) });

            Controls.Add(_grid);
            Controls.Add(form);
            Controls.Add(top);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.settlements")));

            // A box change re-proposes the amounts and reloads the grid, but a date change only
            // refreshes the pending figure and leaves the entered amounts as they are.
            _box.SelectedIndexChanged += (s, e) => { Propose(); Reload(); };
            _date.ValueChanged += (s, e) => ShowPending();
            _gross.TextChanged += (s, e) => FromGross();
            // Editing the fee recomputes only its VAT from FeeVatRate, for example a fee of 12.50
            // at rate 15 gives Money.R2(1.875). When FromGross or Propose writes the fee, _busy
            // skips this step so their VAT stands, but the net is still refreshed.
            _fee.TextChanged += (s, e) => { if (!_busy) { _busy = true; try { var cs0 = Setup(); if (cs0 != null) _feeVat.Text = Money.F(Money.R2(Dec(_fee) * cs0.FeeVatRate / 100)); } finally { _busy = false; } } ShowNet(); };
            _feeVat.TextChanged += (s, e) => ShowNet();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            Load += (s, e) => FillBoxes();
        }

        /// <summary>fills the clearing boxes, keeping the current selection when it is still listed.</summary>
        private void FillBoxes()
        {
            // Remembers the current selection before the list is rebuilt.
            int? keep = Ui.IntVal(_box);
            var names = new MasterService(S).CashBanks().ToDictionary(c => c.Id);
            // Lists only setups whose CashBankId is among the known cash/bank records; each label
            // joins the localized kind with the box name.
            Ui.Fill(_box, new ClearingService(S).List().Where(c => names.ContainsKey(c.CashBankId))
                .Select(c => new Ui.Opt(c.CashBankId, L.T("clr." + c.Kind) + ": " + names[c.CashBankId].Name(L.Arabic))), false);
            if (keep.HasValue) Ui.Select(_box, keep.Value);
            // Falls back to the first box when the remembered one is gone or nothing was selected.
            if (_box.SelectedIndex < 0 && _box.Items.Count > 0) _box.SelectedIndex = 0;
            // With no boxes left, Reload clears the grid and returns at once because no id is
            // selected.
            if (_box.Items.Count == 0) { _pending.Text = L.T("msg.noClearing"); Reload(); }
        }

        /// <summary>
        /// Returns null when no box is selected; callers then skip the rate-based recomputation.
        /// </summary>
        private ClearingSetup Setup()
        {
            int? id = Ui.IntVal(_box);
            return id.HasValue ? Svc.Get(id.Value) : null;
        }

        /// <summary>
        /// Unparsable text counts as 0, so the live net display does not throw while the user
        /// types. Settle parses with Ui.ParseDec directly, so bad input is reported there.
        /// </summary>
        private static decimal Dec(TextBox t)
        {
            try { return Ui.ParseDec(t.Text); } catch (BusinessException) { return 0; }
        }

        private void ShowPending()
        {
            int? id = Ui.IntVal(_box);
            // Pending clearing money is measured as of the picked date, not today.
            _pending.Text = id.HasValue ? L.T("stl.pending") + " " + Money.F(Svc.Open(id.Value, _date.Value.Date)) : "";
        }

        private void Propose()
        {
            int? id = Ui.IntVal(_box);
            if (!id.HasValue) return;
            Ui.Run(delegate
            {
                // The proposal is written under _busy so FromGross does not replace the proposed
                // fee and VAT with values computed from the rates.
                var p = Svc.Propose(id.Value, _date.Value.Date);
                _busy = true;
                try { _gross.Text = Money.F(p.Gross); _fee.Text = Money.F(p.Fee); _feeVat.Text = Money.F(p.FeeVat); }
                finally { _busy = false; }
                ShowNet();
                ShowPending();
            });
        }

        /// <summary>changing the gross recomputes fee and its VAT from the box's setup (manual overrides allowed after).</summary>
        private void FromGross()
        {
            if (_busy) return;
            var cs = Setup();
            if (cs == null) return;
            _busy = true;
            try
            {
                // Example: a gross of 1000 with FeeRate 2.5 gives a fee of 25.00; with FeeVatRate
                // 15 the VAT is 3.75, so ShowNet shows 971.25.
                var fee = Money.R2(Dec(_gross) * cs.FeeRate / 100);
                _fee.Text = Money.F(fee);
                _feeVat.Text = Money.F(Money.R2(fee * cs.FeeVatRate / 100));
            }
            finally { _busy = false; }
            ShowNet();
        }

        private void ShowNet()
        {
            // A negative net is only coloured as a warning here; nothing on this screen blocks
            // settling it.
            var net = Dec(_gross) - Dec(_fee) - Dec(_feeVat);
            _net.Text = Money.F(net);
            _net.ForeColor = net < 0 ? Ui.Warn : Color.Black;
        }

        private void Settle()
        {
            int? box = Ui.IntVal(_box);
            if (!box.HasValue) { Ui.Error(L.T("err.clearingNotSetup")); return; }
            var input = new SettlementInput { CashBankId = box.Value, Date = _date.Value.Date, SupplierInvoiceNo = _inv.Text, Notes = _notes.Text };
            // If any amount fails to parse, Ui.Run returns false and the method stops before the
            // confirmation.
            if (!Ui.Run(delegate
            {
                input.Gross = Ui.ParseDec(_gross.Text);
                input.Fee = Ui.ParseDec(_fee.Text);
                input.FeeVat = Ui.ParseDec(_feeVat.Text);
            })) return;
            // The confirmation shows input.Net as SettlementInput reports it after the three
            // amounts are set.
            if (!Ui.Confirm(L.T("msg.settleConfirm", Money.F(input.Gross), Money.F(input.Fee), Money.F(input.FeeVat), Money.F(input.Net)))) return;
            if (Ui.Run(delegate { Svc.Settle(input); }))
            {
                // After a successful post, the invoice number and notes are cleared, and new
                // amounts are proposed from what is still pending.
                _inv.Text = ""; _notes.Text = "";
                Propose();
                Reload();
            }
        }

        private void CancelSelected()
        {
            int idx = Ui.SelectedRow(_grid);
            if (idx < 0) return;
            var row = _grid.Rows[idx].Tag as SettlementRow;
            // Only rows with status "P" can be cancelled; any other row is ignored without a
            // message.
            if (row == null || row.Status != "P") return;
            // A document already matched in bank reconciliation needs an extra confirmation before
            // cancelling.
            if (BankReconService.IsReconciled(S.Db, row.DocumentId) && !Ui.Confirm(L.T("msg.cancelReconciled"))) return;
            DateTime when; string reason;
            // The dialog is seeded with the settlement's own date and returns the cancel date and
            // reason.
            if (!CancelDialog.Ask(this, row.Date, out when, out reason)) return;
            if (Ui.Run(delegate { new DocumentService(S).Cancel(row.DocumentId, when, reason); }))
            { Propose(); Reload(); }
        }

        private void Reload()
        {
            _grid.Rows.Clear();
            int? box = Ui.IntVal(_box);
            if (!box.HasValue) return;
            // The list covers two years before today to one year after, independent of the date
            // picker.
            foreach (var r in Svc.List(DateTime.Today.AddYears(-2), DateTime.Today.AddYears(1), box.Value))
            {
                int i = _grid.Rows.Add(r.Date, r.DocNo, r.BoxName, r.Gross, r.Fee, r.FeeVat, r.Net, r.SupplierInvoiceNo, L.T("status." + r.Status));
                _grid.Rows[i].Tag = r;
                // Rows not in status "P" are greyed out; their SettlementRow is still kept in Tag.
                if (r.Status != "P") _grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
            }
            ShowPending();
        }
    }
}
