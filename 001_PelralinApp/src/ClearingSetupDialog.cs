/*
 * Edits the clearing setup of one active bank-kind ("B") cash/bank box: the kind, fee rate, fee
 * VAT rate, settle-to box, fee account and default flag. Picking a box runs LoadBox, which fills
 * the inputs from ClearingService.Get or resets them to defaults when the box has no setup. Save
 * builds a ClearingSetup and sends it to ClearingService.Save. Remove deletes the selected box's
 * setup. The constructor is private, so callers open the dialog through Edit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// تعريف التسوية لصندوق: ماذا يُسوَّى إليه، رسم الدفعة، الحساب المدين، وقيمة ض.ق.م.
    /// </summary>
    public sealed class ClearingSetupDialog : Form
    {
        Session S => AppState.Session;

        /// <summary>
        /// The box being set up and the settle-to target (_to) come from the same list of active
        /// "B" boxes.
        /// </summary>
        readonly ComboBox _box = Ui.Combo(300);
        readonly ComboBox _kind = Ui.Combo(220);
        readonly ComboBox _to = Ui.Combo(300);
        readonly ComboBox _feeAcc = Ui.SearchCombo(320);
        readonly TextBox _rate = Ui.Num(110);
        readonly TextBox _vatRate = Ui.Num(110);
        readonly CheckBox _default = new CheckBox { AutoSize = true };

        ClearingSetupDialog(int? boxId)
        {
            Ui.Prepare(this, "frm.clearingSetup");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _default.Text = L.T("lbl.clearingDefault");

            var boxes = new MasterService(S).CashBanks().Where(c => c.Kind == "B" && c.IsActive).ToList();
            Ui.Fill(_box, boxes.Select(c => new Ui.Opt(c.Id, c.Name(L.Arabic))), false);
            Ui.Fill(_to, boxes.Select(c => new Ui.Opt(c.Id, c.Name(L.Arabic))), false);
            Ui.Fill(_kind, new[] { new Ui.Opt("K", L.T("clr.K")), new Ui.Opt("D", L.T("clr.D")) }, false);
            _kind.SelectedIndex = 0;
            // Option value 0 stands for an automatic fee account; the other options are active
            // non-group accounts of nature "X".
            Ui.Fill(_feeAcc, new[] { new Ui.Opt(0, L.T("lbl.feeAccountAuto")) }
                .Concat(new AccountService(S).All().Where(a => !a.IsGroup && a.IsActive && a.Nature == "X").Select(a => new Ui.Opt(a.Id, a.Code + " - " + a.Name(L.Arabic)))), false);
            _feeAcc.SelectedIndex = 0;

            var form = Ui.Form2(1);
            var hint = new Label { Text = L.T("msg.clearingHint"), AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(600), 0),
                ForeColor = System.Drawing.Color.DimGray, Margin = new Padding(6, 4, 6, 10), UseMnemonic = false };
            form.Controls.Add(hint);
            form.SetColumnSpan(hint, 2);
            Ui.Add(form, "lbl.clearingBox", _box);
            Ui.Add(form, "lbl.clearingKind", _kind);
            Ui.Add(form, "lbl.feeRate", _rate);
            Ui.Add(form, "lbl.feeVatRate", _vatRate);
            Ui.Add(form, "lbl.settleTo", _to);
            Ui.Add(form, "lbl.feeAccount", _feeAcc);
            // The empty label takes the caption cell so the checkbox lines up with the other
            // inputs.
            form.Controls.Add(new Label());
            form.Controls.Add(_default);

            //  اختيار الصندوق يملأ النموذج بما هو محفوظ مسبقًا — حتى لا يبدأ التحرير من صفر فيعيد الكتابة فوقه.
            _box.SelectedIndexChanged += (s, e) => LoadBox();

            var bar = Ui.Bar(DockStyle.Bottom);
            var save = Ui.Btn("btn.save", (s, e) => Save(), Keys.None);
            var remove = Ui.Btn("btn.clearingRemove", (s, e) =>
            {
                var id = Ui.IntVal(_box); if (id == null) return;
                // The dialog closes with OK only when the user confirms and the removal runs
                // without error.
                if (Ui.Confirm(L.T("msg.clearingRemove")) && Ui.Run(() => { new ClearingService(S).Remove(id.Value); }))
                { DialogResult = DialogResult.OK; Close(); }
            }, Keys.None);
            var close = Ui.Btn("btn.close", null, Keys.None);
            // Closing returns Cancel, and CancelButton lets Escape do the same.
            close.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(save);
            bar.Controls.Add(remove);
            bar.Controls.Add(close);
            CancelButton = close;

            Ui.Dialog(this, Ui.Header(L.T("frm.clearingSetup")), form, bar, new System.Drawing.Size(660, 420));
            if (boxId != null) Ui.Select(_box, boxId.Value);
            // With no given box, or a given box not in the list, the last box is chosen.
            if (_box.SelectedIndex < 0 && _box.Items.Count > 0) _box.SelectedIndex = _box.Items.Count - 1;
            // Called directly because the selection above may not raise SelectedIndexChanged, for
            // example when the list is empty; the inputs then still get defaults.
            LoadBox();
        }

        void LoadBox()
        {
            var id = Ui.IntVal(_box);
            var c = id == null ? null : new ClearingService(S).Get(id.Value);
            // No saved setup, or no box selected: the inputs are reset so stale values from a
            // previously chosen box are not saved with this one.
            if (c == null)
            {
                _rate.Text = "0"; _vatRate.Text = "0"; _default.Checked = false; _feeAcc.SelectedIndex = 0;
                //  أول صندوق مختلف عن الصندوق نفسه.
                foreach (Ui.Opt o in _to.Items) if (!Equals(o.Value, id)) { _to.SelectedItem = o; break; }
                return;
            }
            Ui.Select(_kind, c.Kind);
            // The "0.####" format shows at most four decimals without trailing zeros, for example
            // 2.50 shows as "2.5".
            _rate.Text = c.FeeRate.ToString("0.####"); _vatRate.Text = c.FeeVatRate.ToString("0.####");
            Ui.Select(_to, c.SettleToId); Ui.Select(_feeAcc, c.FeeAccountId);
            _default.Checked = c.IsDefault;
        }

        void Save()
        {
            var b = Ui.IntVal(_box); var to = Ui.IntVal(_to);
            // Both a box and a settle-to target are required.
            if (b == null || to == null) { Ui.Error(L.T("err.clearingSettleTo")); return; }
            var c = new ClearingSetup
            {
                CashBankId = b.Value, Kind = Ui.StrVal(_kind), SettleToId = to.Value,
                FeeAccountId = Ui.IntVal(_feeAcc) ?? 0, IsDefault = _default.Checked,
            };
            // Parsing runs inside Ui.Run, so a bad rate is reported there and the dialog stays
            // open without saving.
            if (!Ui.Run(() => { c.FeeRate = Ui.ParseDec(_rate.Text); c.FeeVatRate = Ui.ParseDec(_vatRate.Text); new ClearingService(S).Save(c); })) return;
            DialogResult = DialogResult.OK; Close();
        }

        public static void Edit(IWin32Window owner, int? boxId)
        {
            // The using block disposes the dialog once ShowDialog returns.
            using (var d = new ClearingSetupDialog(boxId)) d.ShowDialog(owner);
        }
    }
}
