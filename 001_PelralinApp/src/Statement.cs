/*
 * Three modal dialogs used to work with bank statements: one edits a statement's header dates,
 * balances and notes, one adds an extra line inside a statement's period, and one picks the
 * account a statement line is posted to. Each dialog builds its controls in a private constructor
 * and is opened through a static Ask method. Ask fills the controls, shows the dialog, then reads
 * the values back while the dialog is still inside its using block. The OK handlers run the same
 * Ui.ParseDec calls that Ask later repeats, so Ask's parsing cannot fail once OK has closed the
 * dialog.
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
    /// A statement's header. From can only be changed when adding a statement;
    /// the first statement carries the opening balance.
    /// </summary>
    public sealed class StatementDialog : Form
    {
        private readonly DateTimePicker _from = Ui.Date();
        private readonly DateTimePicker _to = Ui.Date();
        private readonly TextBox _opening = Ui.Num(160);
        private readonly TextBox _closing = Ui.Num(160);
        private readonly TextBox _notes = Ui.Txt(360);

        private StatementDialog(bool isNew, bool first)
        {
            // The form key depends on whether a statement is being added or edited; the same key
            // is reused for the header text further down.
            Ui.Prepare(this, isNew ? "frm.stmtNew" : "frm.stmtEdit");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            var grid = Ui.Form2(1);
            // A MaximumSize height of 0 with AutoSize lets the label wrap at the given width and
            // grow downward; UseMnemonic off keeps any ampersand in the text visible.
            var hint = new Label
            {
                Text = L.T(first ? "msg.stmtFirst" : "msg.stmtNext"),
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(Ui.Px(540), 0),
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(6, 4, 6, 10),
                UseMnemonic = false
            };
            grid.Controls.Add(hint);
            // The hint spans both grid columns, so it sits above the label and field pairs.
            grid.SetColumnSpan(hint, 2);

            Ui.Add(grid, "lbl.from", _from);
            Ui.Add(grid, "lbl.to", _to);
            Ui.Add(grid, "lbl.stmtOpening", _opening);
            Ui.Add(grid, "lbl.stmtClosing", _closing);
            Ui.Add(grid, "lbl.notes", _notes);

            _from.Enabled = isNew;          // the continuous-period rule: Add Statement only
            // For later statements the opening box only shows the value passed into Ask, and the
            // user cannot edit it.
            _opening.ReadOnly = !first;

            var bar = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.ok", delegate
            {
                // Both amounts are parsed only to validate them and the results are discarded. On
                // a parse error the message is shown and the handler returns without setting
                // DialogResult, so the dialog stays open.
                try
                {
                    Ui.ParseDec(_opening.Text);
                    Ui.ParseDec(_closing.Text);
                }
                catch (BusinessException ex) { Ui.Error(ex.Message); return; }
                DialogResult = DialogResult.OK;
                Close();
            });
            var cancel = Ui.Btn("btn.back");
            // The Cancel button closes the modal dialog through its DialogResult alone, without a
            // click handler.
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            Ui.Dialog(this, Ui.Header(L.T(isNew ? "frm.stmtNew" : "frm.stmtEdit")), grid, bar,
                new System.Drawing.Size(560, 320));
        }

        /// <summary>Returns true and fills the ref on OK.</summary>
        public static bool Ask(IWin32Window owner, bool isNew, bool first,
                               ref DateTime from, ref DateTime to,
                               ref decimal opening, ref decimal closing, ref string notes)
        {
            using (var dialog = new StatementDialog(isNew, first))
            {
                // The ref inputs seed the controls after construction and before the dialog is
                // shown.
                dialog._from.Value = from;
                dialog._to.Value = to;
                dialog._opening.Text = Money.F(opening);
                dialog._closing.Text = Money.F(closing);
                dialog._notes.Text = notes ?? "";
                // On cancel every ref argument keeps its incoming value.
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                // .Date drops any time part from the picker values.
                from = dialog._from.Value.Date;
                to = dialog._to.Value.Date;
                opening = Ui.ParseDec(dialog._opening.Text);
                closing = Ui.ParseDec(dialog._closing.Text);
                // A null notes value goes in as an empty string and comes back trimmed.
                notes = dialog._notes.Text.Trim();
                return true;
            }
        }
    }

    /// <summary>An extra line — a bank charge or a deposit not taken in the system.</summary>
    public sealed class StatementLineDialog : Form
    {
        private readonly DateTimePicker _date = Ui.Date();
        private readonly TextBox _desc = Ui.Txt(360);
        private readonly TextBox _ref = Ui.Txt(200);
        private readonly TextBox _amt = Ui.Num(160);
        private readonly ComboBox _dir = Ui.Combo(200);

        private StatementLineDialog(BankStatement st)
        {
            Ui.Prepare(this, "frm.stmtLine");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            // The option values "+" and "-" are what Ask later reads to choose the sign of the
            // amount.
            Ui.Fill(_dir, new[] { new Ui.Opt("+", L.T("lbl.deposit")), new Ui.Opt("-", L.T("lbl.withdrawal")) }, false);
            _dir.SelectedIndex = 1;          // most extra lines are bank charges
            // The date is limited to the statement period.
            _date.MinDate = st.FromDate;
            _date.MaxDate = st.ToDate;
            // Today's date is clamped into the period, because WinForms throws when Value falls
            // outside MinDate and MaxDate. If today is after ToDate the picker starts at ToDate,
            // and if it is before FromDate it starts at FromDate.
            _date.Value = DateTime.Today < st.FromDate ? st.FromDate
                        : DateTime.Today > st.ToDate ? st.ToDate : DateTime.Today;

            var grid = Ui.Form2(1);
            Ui.Add(grid, "col.date", _date);
            Ui.Add(grid, "col.description", _desc);
            Ui.Add(grid, "lbl.reference", _ref);
            Ui.Add(grid, "lbl.direction", _dir);
            Ui.Add(grid, "col.amount", _amt);

            var bar = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.ok", delegate
            {
                decimal v;
                try { v = Ui.ParseDec(_amt.Text); }
                catch (BusinessException ex) { Ui.Error(ex.Message); return; }
                // Zero and negative amounts are rejected, because the sign comes from the
                // direction box and not from the typed value.
                if (v <= 0) { Ui.MarkError(_amt, true); Ui.Error(L.T("err.stmtLineAmount")); return; }
                DialogResult = DialogResult.OK;
                Close();
            });
            var cancel = Ui.Btn("btn.back");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            Ui.Dialog(this, Ui.Header(L.T("frm.stmtLine")), grid, bar, new System.Drawing.Size(560, 300));
        }

        public static bool Ask(IWin32Window owner, BankStatement st,
                               out DateTime date, out string desc, out string reference,
                               out decimal amount)
        {
            using (var dialog = new StatementLineDialog(st))
            {
                // Out parameters must be assigned on every path, so they are filled even when the
                // user cancels.
                bool ok = dialog.ShowDialog(owner) == DialogResult.OK;
                date = dialog._date.Value.Date;
                desc = dialog._desc.Text.Trim();
                reference = dialog._ref.Text.Trim();
                // The amount is parsed only when OK was pressed, since that text has not been
                // validated after a cancel, and it is 0 otherwise. For example, 25 with "-"
                // selected yields -25, and 25 with "+" yields 25.
                amount = ok ? Math.Abs(Ui.ParseDec(dialog._amt.Text)) * (Ui.StrVal(dialog._dir) == "-" ? -1 : 1) : 0;
                return ok;
            }
        }
    }

    /// <summary>Categorize one statement line. A withdrawal can also carry the VAT on the
    /// fee and its invoice number.</summary>
    public sealed class LineEntryDialog : Form
    {
        /// <summary>
        /// A searchable list of postable accounts for the line.
        /// </summary>
        private readonly ComboBox _acc = Ui.SearchCombo(360);
        private readonly TextBox _vat = Ui.Num(140);
        private readonly TextBox _inv = Ui.Txt(200);
        private readonly TextBox _desc = Ui.Txt(360);

        private LineEntryDialog(StatementLine line, int bankBox)
        {
            Ui.Prepare(this, "frm.lineEntry");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            var s = AppState.Session;
            // The bank box's own ledger account is looked up so it can be left out of the list,
            // keeping a line from being posted against the bank account itself.
            int boxAcc = s.Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", bankBox);
            var skip = new System.Collections.Generic.HashSet<string> { "VAT_IN", "VAT_OUT", "INVENTORY" };
            // Only active, non-group accounts are listed, and accounts carrying one of the skipped
            // system keys are dropped. Accounts without a system key stay in the list.
            Ui.Fill(_acc, new AccountService(s).All()
                .Where(a => !a.IsGroup && a.IsActive && a.Id != boxAcc && !skip.Contains(a.SystemKey ?? ""))
                .Select(a => new Ui.Opt(a.Id, a.Code + " - " + a.Name(L.Arabic))), false);

            // Withdrawals default to the card-fee account.
            if (line.Amount < 0)
            {
                // The account is counted first, so the Id lookup only runs when a CARD_FEES
                // account exists. Otherwise whatever selection Fill left stays in place.
                int cards = Convert.ToInt32(s.Db.Scalar("SELECT COUNT(*) FROM Accounts WHERE SystemKey=?", "CARD_FEES"));
                if (cards > 0) Ui.Select(_acc, s.Db.ScalarInt("SELECT Id FROM Accounts WHERE SystemKey=?", "CARD_FEES"));
            }

            _desc.Text = line.Description;

            var grid = Ui.Form2(1);
            var hint = new Label
            {
                Text = L.T("msg.lineEntry", Money.Dt(line.Date), L.T(line.Amount < 0 ? "lbl.withdrawal" : "lbl.deposit"),
                           Money.F(Math.Abs(line.Amount))),
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(Ui.Px(560), 0),
                ForeColor = System.Drawing.Color.DimGray,
                Margin = new Padding(6, 4, 6, 10),
                UseMnemonic = false
            };
            grid.Controls.Add(hint);
            grid.SetColumnSpan(hint, 2);

            Ui.Add(grid, "lbl.account", _acc);
            Ui.Add(grid, "col.description", _desc);
            // The VAT and invoice fields appear only for withdrawals, but their controls exist for
            // every line and are still read by the OK handler and by Ask.
            if (line.Amount < 0)
            {
                Ui.Add(grid, "stl.feeVat", _vat);
                Ui.Add(grid, "stl.invoiceNo", _inv);
            }

            var bar = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.postF10", delegate
            {
                // The VAT text is checked before the account, so a bad number is reported first
                // even when no account is chosen.
                try { Ui.ParseDec(_vat.Text); }
                catch (BusinessException ex) { Ui.Error(ex.Message); return; }
                // A null IntVal means nothing is selected in the account list, and the dialog
                // stays open.
                if (Ui.IntVal(_acc) == null) { Ui.MarkError(_acc, true); Ui.Error(L.T("err.entryAccount")); return; }
                DialogResult = DialogResult.OK;
                Close();
            });
            var cancel = Ui.Btn("btn.back");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            CancelButton = cancel;

            Ui.Dialog(this, Ui.Header(L.T("frm.lineEntry")), grid, bar, new System.Drawing.Size(620, 320));
        }

        public static bool Ask(IWin32Window owner, StatementLine line, int bankBox,
                               out int account, out decimal vat, out string invoice, out string desc)
        {
            using (var dialog = new LineEntryDialog(line, bankBox))
            {
                bool ok = dialog.ShowDialog(owner) == DialogResult.OK;
                // When no account is selected, the account comes back as 0. The VAT is parsed only
                // after OK, when the handler has already validated it.
                account = Ui.IntVal(dialog._acc) ?? 0;
                vat = ok ? Ui.ParseDec(dialog._vat.Text) : 0;
                // The invoice text is read even for deposits, where its field is not shown on the
                // form.
                invoice = dialog._inv.Text.Trim();
                desc = dialog._desc.Text.Trim();
                return ok;
            }
        }
    }
}
