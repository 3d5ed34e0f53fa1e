/*
 * Shows a modal dialog that completes supplier-invoice evidence from a document and an optional
 * party, then passes the collected SupplierEvidence to a save function supplied by the caller. The
 * kind combo decides which extra rows appear: only kind "O" shows the note and payment-reference
 * rows. Pressing save closes the dialog with OK only when that function reports success.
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
    /// أدلّة المورّد — نافذة إكمال بيانات فاتورة المورّد عند الحفظ.
    /// </summary>
    public sealed class EvidenceDialog : Form
    {
        public static Action<EvidenceDialog> TestFill;

        private readonly TextBox _name = Ui.Txt(260), _vat = Ui.Txt(160), _no = Ui.Txt(160),
            _invVat = Ui.Num(110), _note = Ui.Txt(300), _pay = Ui.Txt(200);
        private readonly ComboBox _kind = Ui.Combo(240);
        private readonly DateTimePicker _date = Ui.Date(), _supply = Ui.Date();
        private readonly bool _hasParty;
        private readonly Func<SupplierEvidence, bool> _save;
        private Label _lName, _lNote, _lPay;

        public EvidenceDialog(Document d, Party party, Func<SupplierEvidence, bool> save)
        {
            _save = save;
            Ui.Prepare(this, "ttl.evidence");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // This is set from the document, not from the party argument: a document with a
            // PartyId hides the name row and makes Evidence send a null Name.
            _hasParty = d.PartyId != null;
            var fp = Ui.Form2(1);
            var hint = new Label { Text = L.T("ev.completeHint") + Environment.NewLine + L.T("ev.required"),
                AutoSize = true, MaximumSize = new System.Drawing.Size((int)(560f * Ui.Scale), 0), ForeColor = System.Drawing.SystemColors.GrayText,
                Margin = new Padding(6, 4, 6, 10), UseMnemonic = false };
            fp.Controls.Add(hint); fp.SetColumnSpan(hint, 2);
            _name.Text = d.SupplierName ?? ""; _name.MaxLength = 150;
            string flat = party == null ? "" : DocumentService.LatinVatNo(party.VatNo);
            // A non-empty Latin VAT number from the party wins and makes the box read-only;
            // otherwise the document's own supplier VAT number, or an empty string, stays
            // editable.
            _vat.Text = flat != "" ? flat : d.SupplierVatNo ?? ""; _vat.ReadOnly = flat != ""; // ثابت الطرف لا يُغيَّر هنا
            _vat.MaxLength = 15; _no.MaxLength = 50; _note.MaxLength = 200; _pay.MaxLength = 100;
            _vat.RightToLeft = _no.RightToLeft = _pay.RightToLeft = RightToLeft.No;
            Ui.Fill(_kind, new[] { "T", "S", "O" }.Select(k => new Ui.Opt(k, L.T("ev.kind." + k))), true);
            // DateTimePicker rejects a Value below its MinDate, so an older or default DocDate
            // falls back to today.
            _date.Value = d.DocDate < _date.MinDate ? DateTime.Today : d.DocDate;
            _date.ShowCheckBox = true; _date.Checked = false;
            _supply.ShowCheckBox = true; _supply.Checked = false;
            _invVat.Text = "";
            Func<string, Control, Label> add = (key, c) =>
            {
                Ui.Add(fp, key, c);
                // This relies on Ui.Add appending a label followed by the control, which leaves
                // the label second from the end; the cast throws if that order changes.
                return (Label)fp.Controls[fp.Controls.Count - 2];
            };
            _lName = add("lbl.supName", _name);
            add("lbl.supVat", _vat);
            add("lbl.evKind", _kind);
            add("lbl.supInvNo", _no);
            add("lbl.supInvDate", _date);
            add("lbl.supSupplyDate", _supply);
            add("lbl.supInvVat", _invVat);
            _lNote = add("lbl.evNote", _note);
            _lPay = add("lbl.evPayRef", _pay);
            _lName.Visible = _name.Visible = !_hasParty; // الطرف المختار هو اسم الفاتورة
            _kind.SelectedIndexChanged += (s, e) => ShowKind();
            ShowKind();
            var bar = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.save", (s, e) =>
            {
                if (TrySave())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            });
            var cancel = Ui.Btn("btn.back");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("ttl.evidence")), fp, bar, new System.Drawing.Size(620, 520));
        }

        private void ShowKind()
        {
            bool other = Kind == "O";
            _lNote.Visible = _note.Visible = other;
            _lPay.Visible = _pay.Visible = other;
        }

        /// <summary>يحفظ الأدلّة ويعيد نجاح الحفظ.</summary>
        public bool TrySave()
        {
            bool ok = false;
            // ok stays false unless the delegate passed to Ui.Run finishes and _save returns true,
            // and only then does the save button close the dialog.
            Ui.Run(delegate { ok = _save(Evidence()); });
            return ok;
        }

        /// <summary>
        /// The setter calls ShowKind itself, so the note and payment rows match the new kind
        /// without depending on the change event.
        /// </summary>
        public string Kind { get => Ui.StrVal(_kind); set { Ui.Select(_kind, value); ShowKind(); } }
        public string InvNo { get => _no.Text.Trim(); set => _no.Text = value ?? ""; }
        /// <summary>
        /// Checked is set before Value, and a null value only unticks the picker, leaving its
        /// previous Value in place.
        /// </summary>
        public DateTime? InvDate { get => _date.Checked ? (DateTime?)_date.Value.Date : null; set { _date.Checked = value != null; if (value != null) _date.Value = (DateTime)value; } }
        /// <summary>
        /// Writes are ignored while the box is read-only, so a party's VAT number cannot be
        /// overwritten through this property.
        /// </summary>
        public string VatNo { get => _vat.Text.Trim(); set { if (!_vat.ReadOnly) _vat.Text = value ?? ""; } }
        public string SupplierName { get => _name.Text.Trim(); set => _name.Text = value ?? ""; }

        /// <summary>
        /// A blank invoice-VAT box gives 0 without calling Ui.ParseDec, and an unticked date gives
        /// null. Note and payment reference are sent empty unless the kind is "O", even if text was
        /// typed before switching kinds.
        /// </summary>
        public SupplierEvidence Evidence() => new SupplierEvidence
        {
            Name = _hasParty ? null : _name.Text.Trim(), Kind = Kind ?? "", VatNo = VatNo, InvNo = InvNo, InvDate = InvDate,
            SupplyDate = _supply.Checked ? (DateTime?)_supply.Value.Date : null,
            InvVat = _invVat.Text.Trim() == "" ? 0 : Ui.ParseDec(_invVat.Text),
            Note = Kind == "O" ? _note.Text.Trim() : "",
            PayRef = Kind == "O" ? _pay.Text.Trim() : ""
        };
    }
}
