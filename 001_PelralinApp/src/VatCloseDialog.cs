/*
 * Builds a modal confirmation for closing a VAT return period. It shows the period and the box 16
 * VAT figure, offers carry-forward or refund for a credit, and adds extra inputs only when the
 * figures or the user's permission call for them. The close button parses the numeric inputs and,
 * if that succeeds, stores a VatCloseRequest in Request and closes with OK. Back closes with
 * Cancel and leaves Request null.
 */
using System;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// Closing a return. Shows what is about to be saved and the credit choice.
    public sealed class VatCloseDialog : Form
    {
        private readonly VatReturnFigures _f;

        /// <summary>
        /// Set only by a successful close. It stays null when the user backs out or parsing fails.
        /// </summary>
        public VatCloseRequest Request { get; private set; }

        private readonly RadioButton _carry = new RadioButton { Text = L.T("vr.dlg.carry"), AutoSize = true };
        private readonly RadioButton _refund = new RadioButton { Text = L.T("vr.dlg.refund"), AutoSize = true };
        private readonly TextBox _override = Ui.Txt(360);
        private readonly TextBox _opening = Ui.Txt(140);
        private readonly TextBox _openingReason = Ui.Txt(360);
        private readonly TextBox _box15 = Ui.Txt(140);
        private readonly TextBox _box15Reason = Ui.Txt(360);

        public VatCloseDialog(VatReturnFigures f)
        {
            _f = f;
            Ui.Prepare(this, "vr.dlg.close");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            var layout = Ui.Form2();
            var info = new Label
            {
                Text = L.T("vr.dlg.closeAsk", Money.Dt(f.From) + " – " + Money.Dt(f.To), Money.F(f.Box[16].Vat)),
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(560, 0),
                UseMnemonic = false,
                Margin = new Padding(6, 4, 6, 10)
            };
            layout.Controls.Add(info);
            layout.SetColumnSpan(info, 2);

            var choice = new FlowLayoutPanel { AutoSize = true };
            choice.Controls.Add(new Label
            {
                Text = L.T("vr.dlg.creditNote"),
                AutoSize = true,
                Margin = new Padding(3, 6, 3, 3)
            });
            choice.Controls.Add(_carry);
            choice.Controls.Add(_refund);
            layout.Controls.Add(choice);
            layout.SetColumnSpan(choice, 2);

            // The override reason box appears only when some issue has Level 2 and is marked
            // Overridable. Otherwise its empty text still goes into the request.
            if (System.Linq.Enumerable.Any(f.Issues, i => i.Level == 2 && i.Overridable))
            {
                Ui.Add(layout, "vr.dlg.override", _override);
            }

            // Opening credit inputs are shown only for a first return. The box 15 inputs below are
            // never shown on a first return, so the two sets never appear together.
            if (f.FirstReturn)
            {
                Ui.Add(layout, "vr.dlg.opening", _opening);
                Ui.Add(layout, "vr.dlg.openingReason", _openingReason);
            }
            // Box 15 inputs need the vat.return.override permission in addition to not being a
            // first return.
            if (AppState.Session.Can("vat.return.override") && !f.FirstReturn)
            {
                Ui.Add(layout, "vr.dlg.box15", _box15);
                Ui.Add(layout, "vr.dlg.box15Reason", _box15Reason);
            }

            var bar = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("vr.btn.close", delegate
            {
                decimal op = 0;
                decimal? b15 = null;
                // When Ui.Run returns false, the dialog stays open and Request keeps its previous
                // value.
                if (!Ui.Run(delegate
                {
                    op = Ui.ParseDec(_opening.Text);
                    if (_box15.Text.Trim() != "")
                    {
                        b15 = Ui.ParseDec(_box15.Text);
                    }
                }))
                {
                    return;
                }
                // If neither radio button is checked, CreditChoice is null. OpeningCredit is kept
                // only when positive, so 0 or -50 becomes null. Box 15 is always stored as a
                // negative value: 250 and -250 both become -250, and an empty field leaves it
                // null.
                Request = new VatCloseRequest
                {
                    From = f.From,
                    To = f.To,
                    CreditChoice = _carry.Checked ? "Carry" : (_refund.Checked ? "Refund" : null),
                    OverrideReason = _override.Text,
                    OpeningCredit = op > 0 ? (decimal?)op : null,
                    OpeningReason = _openingReason.Text,
                    Box15Override = b15.HasValue ? (decimal?)-Math.Abs(b15.Value) : null,
                    Box15Reason = _box15Reason.Text
                };
                // Setting DialogResult before Close makes ShowDialog return OK to the caller.
                DialogResult = DialogResult.OK;
                Close();
            });
            var cancel = Ui.Btn("btn.back");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("vr.dlg.close")), layout, bar, new System.Drawing.Size(640, 420));
        }
    }
}
