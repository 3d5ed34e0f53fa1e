/*
 * Lets the user pick one of the caller's open advance documents and an amount to deduct from the
 * given invoice. Propose fills in a suggested amount whenever the selection changes. Ok copies the
 * chosen document id and amount into the public fields AdvanceDocId and Amount, which the caller
 * reads after DialogResult.OK.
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
    public sealed class AdvanceDialog : Form
    {
        private readonly List<OpenAdvance> _open;
        private readonly ComboBox _adv = Ui.Combo(420);
        private readonly TextBox _amt = Ui.Num(140);
        private readonly Label _info = new Label { AutoSize = true };
        private readonly Document _doc;
        /// <summary>
        /// These fields are set only by Ok and keep their defaults when the dialog is cancelled.
        /// </summary>
        public int AdvanceDocId;
        public decimal Amount;

        public AdvanceDialog(List<OpenAdvance> open, Document doc)
        {
            Ui.Prepare(this, "btn.deductAdvance");
            _open = open; _doc = doc;
            Ui.Fill(_adv, open.Select(o => new Ui.Opt(o.DocId,
                L.T("lbl.no") + " " + o.DocNo + "  —  " + o.DocDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                + "  —  " + L.T("col.remaining") + ": " + Money.F(o.Remaining))));
            var layout = Ui.Form2(1);
            Ui.Add(layout, "mnu.advanceInvoice", _adv);
            Ui.Add(layout, "lbl.advanceAmount", _amt);
            layout.Controls.Add(new Label());
            layout.Controls.Add(_info);
            _adv.SelectedIndexChanged += (s, e) => Propose();

            var bar = Ui.Bar();
            bar.Controls.AddRange(new Control[] { Ui.Btn("btn.ok", (s, e) => Ok()),
                Ui.Btn("btn.cancel", (s, e) => { DialogResult = DialogResult.Cancel; Close(); }) });
            Ui.Dialog(this, Ui.Header(L.T("btn.deductAdvance")), layout, bar, new Size(620, 220));
            // With no open advances nothing is selected, so Propose returns early and the amount
            // box stays empty.
            if (_adv.Items.Count > 0) _adv.SelectedIndex = 0;
            Propose();
        }

        private void Propose()
        {
            var id = Ui.IntVal(_adv);
            if (id == null) return;
            var o = _open.First(x => x.DocId == id.Value);
            // Cap by the advance's remaining balance and by what is still payable on the invoice
            decimal already = _doc.Advances.Where(a => a.AdvanceDocId == id.Value).Sum(a => a.Gross);
            decimal room = _doc.Total + already;
            _amt.Text = Math.Max(0, Math.Min(o.Remaining, room)).ToString("0.00");
            _info.Text = L.T("lbl.invoiceValue") + ": " + Money.F(_doc.InvoiceTotal)
                + "     " + L.T("lbl.payable") + ": " + Money.F(_doc.Total);
        }

        private void Ok()
        {
            var id = Ui.IntVal(_adv);
            if (id == null) return;
            AdvanceDocId = id.Value;
            Amount = Ui.ParseDec(_amt.Text);
            // A negative amount flags the box and keeps the dialog open, while zero is accepted as
            // a result.
            if (Amount < 0) { Ui.MarkError(_amt, true); return; }
            DialogResult = DialogResult.OK; Close();
        }
    }
}
