/*
 * Collects one positive invoice discount, entered either as an amount or as a percentage, and
 * exposes it through Value and IsPercent once the dialog closes with OK. A grey caption under the
 * input states whether the basis includes VAT.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// <summary>خصم الفاتورة — مبلغٌ أو نسبةٌ، مع بيان أساس الخصم.</summary>
    public sealed class InvoiceDiscountForm : Form
    {
        private readonly TextBox _value;
        private readonly RadioButton _amount, _pct;
        /// <summary>
        /// The caller reads these after DialogResult.OK. They are written before validation, so a
        /// rejected entry still leaves its parsed value here.
        /// </summary>
        public decimal Value;
        public bool IsPercent;

        /// <summary>
        /// Passing false selects the caption for the VAT-exclusive basis.
        /// </summary>
        public InvoiceDiscountForm() : this(false)
        {
        }

        /// <summary>الأساسُ مُسمّى: المبلغُ أو النسبةُ تُحسب من فاتورة الصنف (شامل الضريبة أو غير شاملها).</summary>
        public InvoiceDiscountForm(bool pricesIncVat)
        {
            _value = Ui.Num(120);
            _amount = new RadioButton { Text = L.T("lbl.discountAmount"), AutoSize = true, Checked = true, Name = "discAmount" };
            _pct = new RadioButton { Text = L.T("lbl.discountPercent"), AutoSize = true, Name = "discPercent" };
            Ui.Prepare(this, "frm.invoiceDiscount");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _value.Name = "discValue"; _value.Text = "";
            var fp = Ui.Form2();
            Ui.Add(fp, "lbl.discountValue", _value);
            var opts = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            opts.Controls.Add(_amount); opts.Controls.Add(_pct);
            // This blank label fills the label column so the radio buttons sit under the value
            // box; the same pattern places the basis caption below.
            fp.Controls.Add(new Label());
            fp.Controls.Add(opts);
            // الأساس مُسمّى دائمًا: المبلغ أو النسبة تُحسب من فاتورة الصنف (شامل/غير شامل ضريبة القيمة المضافة)
            var basis = new Label { Text = L.T(pricesIncVat ? "lbl.discountBasisInc" : "lbl.discountBasisEx")
                + System.Environment.NewLine + L.T("lbl.invoiceDiscountHint"), AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(380, 0), UseMnemonic = false };
            fp.Controls.Add(new Label()); fp.Controls.Add(basis);
            var bar = Ui.Bar();
            var ok = Ui.Btn("btn.ok", delegate
                {
                    try
                    {
                        // A BusinessException from Ui.ParseDec is caught below in the same way as
                        // the zero-or-negative check: the message is shown and the dialog stays
                        // open.
                        Value = Ui.ParseDec(_value.Text);
                        IsPercent = _pct.Checked;
                        // Only zero and negative values are rejected; a percentage above 100
                        // passes this check.
                        if (Value <= 0)
                        {
                            throw new BusinessException(L.T("err.discountValue"));
                        }
                        DialogResult = DialogResult.OK;
                        Close();
                    }
                    catch (BusinessException ex)
                    {
                        Ui.Error(ex.Message);
                    }
                });
            var cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("frm.invoiceDiscount")), fp, bar, new Size(440, 200));
            // Puts the caret in the value box as soon as the dialog appears.
            Shown += delegate
            {
                _value.Select();
            };
        }
    }
}
