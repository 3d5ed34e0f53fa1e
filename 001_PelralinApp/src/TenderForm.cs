/*
 * Splits an amount due between cash and bank payment and shows the change owed against the cash
 * part. Typing in either payment box rewrites the other one with the rest of the due. UpdateChange
 * refreshes the change line from the cash and received boxes. Confirm requires the rounded parts
 * to add up exactly to the due before it stores Cash and Card.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// <summary>إدخال مدفوع الفاتورة نقدًا وبنكًا + المتبقي للعميل.</summary>
    public sealed class TenderForm : Form
    {
        private readonly decimal _due;
        private readonly TextBox _cash, _card, _received;
        private readonly Label _change, _err;
        public decimal Cash, Card;
        /// <summary>
        /// True while one handler writes into the other box, so that write's TextChanged does not
        /// sync back.
        /// </summary>
        private bool _sync;

        /// <summary>
        /// Empty box names leave out the caption row that names the cash box and the bank.
        /// </summary>
        public TenderForm(decimal due, string payMode) : this(due, payMode, "", "")
        {
        }

        /// <param name="payMode">K: المبلغ المستحق كاملًا في خانة البنك؛ غير ذلك: في خانة النقد.</param>
        /// <param name="cashBox">اسم الصندوق يُعرض نصًّا، فراغٌ إن لم يُمرَّر.</param>
        /// <param name="cardBox">اسم البنك يُعرض نصًّا، فراغٌ إن لم يُمرَّر.</param>
        public TenderForm(decimal due, string payMode, string cashBox, string cardBox)
        {
            _due = due;
            _cash = Ui.Num(140);
            _card = Ui.Num(140);
            _received = Ui.Num(140);
            _change = new Label { AutoSize = true, Font = new Font("Segoe UI", 16 * Ui.Scale, FontStyle.Bold), ForeColor = Ui.BrandNavy, Name = "change", UseMnemonic = false };
            _err = new Label { AutoSize = true, ForeColor = Ui.Warn, Name = "err", UseMnemonic = false, MaximumSize = new Size(360, 0) };
            Ui.Prepare(this, "frm.tender");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _cash.Name = "cash"; _card.Name = "card"; _received.Name = "received";
            // Pay mode "K" puts the whole due in the bank box and any other mode puts it in the
            // cash box; a due of 100 gives card "100.00" and cash "0".
            if (payMode == "K")
            {
                _cash.Text = "0"; _card.Text = due.ToString("0.00", CultureInfo.InvariantCulture);
            }
            else
            {
                _cash.Text = due.ToString("0.00", CultureInfo.InvariantCulture); _card.Text = "0";
            }
            _received.Text = "";
            var fp = Ui.Form2();
            var lblDue = new Label { Text = Money.F(due), AutoSize = true, Font = new Font("Segoe UI", 18 * Ui.Scale, FontStyle.Bold), ForeColor = Ui.BrandNavy, Name = "due", UseMnemonic = false };
            fp.Controls.Add(Ui.Lbl("lbl.amountDue")); fp.Controls.Add(lblDue);
            Ui.Add(fp, "lbl.payCash", _cash);
            Ui.Add(fp, "lbl.payCard", _card);
            if (cashBox != "" || cardBox != "")
            {
                var lblBoxes = new Label { AutoSize = true, ForeColor = Color.DimGray, UseMnemonic = false, Name = "tenderBoxes",
                    MaximumSize = new Size(360, 0),
                    Text = L.T("lbl.tenderBoxes", cashBox == "" ? "—" : cashBox, cardBox == "" ? "—" : cardBox) };
                fp.Controls.Add(new Label()); fp.Controls.Add(lblBoxes);
            }
            Ui.Add(fp, "lbl.cashReceived", _received);
            fp.Controls.Add(Ui.Lbl("lbl.changeDue")); fp.Controls.Add(_change);
            fp.Controls.Add(new Label()); fp.Controls.Add(_err);
            _card.TextChanged += delegate
            {
                // التزامن يعمل من الكتابة في الحقل نفسه فقط
                if (_sync || !_card.Focused)
                {
                    return;
                }
                decimal v;
                // Only a parsable value from 0 up to the due rewrites cash. With a due of 100,
                // typing 30 sets cash to "70.00", while 120 or -5 leaves cash unchanged but still
                // refreshes the change line.
                if (TryDec(_card.Text, out v) && v >= 0 && v <= _due)
                {
                    _sync = true; _cash.Text = (_due - v).ToString("0.00", CultureInfo.InvariantCulture); _sync = false;
                }
                UpdateChange();
            };
            _cash.TextChanged += delegate
            {
                if (_sync || !_cash.Focused)
                {
                    return;
                }
                decimal v;
                if (TryDec(_cash.Text, out v) && v >= 0 && v <= _due)
                {
                    // This mirrors the bank handler: cash of 40 against a due of 100 sets the bank
                    // box to "60.00".
                    _sync = true; _card.Text = (_due - v).ToString("0.00", CultureInfo.InvariantCulture); _sync = false;
                }
                UpdateChange();
            };
            _received.TextChanged += delegate
            {
                UpdateChange();
            };
            var bar = Ui.Bar();
            var ok = Ui.Btn("btn.confirmPay", delegate
                {
                    Confirm();
                });
            ok.Font = Ui.BoldFont; ok.Name = "confirmPay";
            var cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("frm.tender")), fp, bar, new Size(440, 280));
            Shown += delegate
            {
                // The change line is computed on show because the constructor fills cash without
                // triggering UpdateChange through focus.
                _received.Select(); UpdateChange();
            };
        }

        /// <summary>
        /// Turns a BusinessException from Ui.ParseDec into a false result with v set to 0, for live
        /// checks that must not throw.
        /// </summary>
        private static bool TryDec(string s, out decimal v)
        {
            try
            {
                v = Ui.ParseDec(s);
                return true;
            }
            catch (BusinessException)
            {
                v = 0;
                return false;
            }
        }

        private void UpdateChange()
        {
            decimal c, re;
            // A blank or unparsable received box, or an unparsable cash box, clears the change
            // line instead of showing a figure.
            if (!TryDec(_cash.Text, out c) || !TryDec(_received.Text, out re) || _received.Text.Trim() == "")
            {
                _change.Text = "";
                return;
            }
            // Change is received minus the cash part only, and the bank part is ignored. Cash 70
            // with received 100 shows 30.00; received 50 shows the short message for 20.00 in the
            // warning colour.
            _change.Text = re >= c ? Money.F(re - c) : L.T("lbl.receivedShort", Money.F(c - re));
            _change.ForeColor = re >= c ? Ui.BrandNavy : Ui.Warn;
        }

        /// <returns>صحّة المدخل.</returns>
        public bool Confirm()
        {
            decimal c, d;
            if (!TryDec(_cash.Text, out c) || !TryDec(_card.Text, out d))
            {
                _err.Text = L.T("msg.badNumber", "");
                return false;
            }
            // Rounding to two places before the exact comparison turns typed 33.333 and 66.667
            // into 33.33 and 66.67, which sum to a due of 100.00.
            c = Money.R2(c); d = Money.R2(d);
            if (c < 0 || d < 0 || c + d != _due)
            {
                _err.Text = L.T("err.tenderSum", Money.F(c + d), Money.F(_due));
                return false;
            }
            decimal rcvd;
            // The received amount is checked only when it is filled in and parsable, so a blank
            // box is accepted as exact cash.
            if (_received.Text.Trim() != "" && TryDec(_received.Text, out rcvd) && rcvd < c)
            {
                _err.Text = L.T("lbl.receivedShort", Money.F(c - rcvd));
                return false;
            }
            // Cash and Card are assigned only on this success path, so after a cancel they keep
            // their previous values.
            Cash = c; Card = d;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>ضبط الخانات برمجيًّا.</summary>
        public void SetAmounts(string cash, string card, string received)
        {
            _cash.Text = cash; _card.Text = card; _received.Text = received;
            UpdateChange();
        }

        /// <summary>نصّ سطر المتبقي كما يُعرض.</summary>
        public string ChangeText
        {
            get
            {
                return _change.Text;
            }
        }
    }
}
