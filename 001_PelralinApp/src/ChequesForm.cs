/*
 * Lists the cheques of receipt (RV) or payment (PV) documents filtered by state, and lets the user
 * collect or bounce the selected one. The direction and state combos feed Reload, which fills the
 * grid and stores each row's document id in its Tag. Act reads that Tag together with the date,
 * cash/bank box and reason inputs, and passes them to ChequeService. It then reloads so the row
 * shows its new state or drops out of the filter.
 */
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// حافظة الشيكات — تعرض الشيكات الواردة والصادرة حسب الحالة، مع التحصيل والارتجاع.
    /// </summary>
    public sealed class ChequesForm : Form
    {
        Session S => AppState.Session;
        readonly DataGridView _grid = Ui.Grid();
        /// <summary>
        /// The direction and state combos filter the grid; the bank combo is only read when
        /// collecting.
        /// </summary>
        readonly ComboBox _dir = Ui.Combo(160), _state = Ui.Combo(160), _bank = Ui.Combo(240);
        readonly DateTimePicker _date = Ui.Date();
        readonly TextBox _reason = Ui.Txt(260);

        public ChequesForm()
        {
            Ui.Prepare(this, "frm.cheques");
            // The column order must match the value order passed to Rows.Add in Reload.
            _grid.Columns.Add(Ui.Col("no", "lbl.docNo", 0.6f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("date", "lbl.date", 0.8f, ColKind.Date, true));
            _grid.Columns.Add(Ui.Col("party", "col.name", 2.0f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("chq", "lbl.chequeNo", 0.9f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("bank", "lbl.chequeBank", 1.2f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("due", "lbl.chequeDue", 0.8f, ColKind.Date, true));
            _grid.Columns.Add(Ui.Col("amt", "col.amount", 0.9f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("st", "lbl.chequeState", 0.9f, ColKind.Text, true));

            Ui.Fill(_dir, new[] { new Ui.Opt("RV", L.T("lbl.chequesIn")), new Ui.Opt("PV", L.T("lbl.chequesOut")) }, false);
            // Only the state combo is filled with true as the third argument, which the direction
            // and bank combos do not get.
            Ui.Fill(_state, new[] { new Ui.Opt("O", L.T("chq.O")), new Ui.Opt("C", L.T("chq.C")), new Ui.Opt("B", L.T("chq.B")) }, true);
            // Cheque-kind boxes are excluded, so collection lands in an active cash or bank box;
            // each entry is labelled with its kind followed by its name.
            Ui.Fill(_bank, new MasterService(S).CashBanks().Where(c => c.IsActive && !CashBankKind.IsCheque(c.Kind))
                .Select(c => new Ui.Opt(c.Id, L.T("cb." + c.Kind) + ": " + c.Name(L.Arabic))), false);
            // Open cheques are shown first.
            Ui.Select(_state, "O");

            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.AddRange(new Control[] { Ui.Lbl("lbl.type", false), _dir, Ui.Lbl("lbl.chequeState", false), _state });
            _dir.SelectedIndexChanged += (s, e) => Reload();
            _state.SelectedIndexChanged += (s, e) => Reload();

            //  بيانات العملية تُدخَل قبل الضغط على الأزرار.
            var form = Ui.Form2(2);
            Ui.Add(form, "lbl.date", _date); Ui.Add(form, "lbl.cashBank", _bank); Ui.Add(form, "lbl.reason", _reason);

            var act = Ui.Bar(DockStyle.Bottom);
            var collect = Ui.Btn("btn.chequeCollect", (s, e) => Act(true), Keys.None);
            var bounce = Ui.Btn("btn.chequeBounce", (s, e) => Act(false), Keys.None);
            // Both actions depend on permission to post JV documents; without it the form is
            // read-only.
            collect.Enabled = bounce.Enabled = S.Can(Perm.DocPost("JV"));
            act.Controls.AddRange(new Control[] { collect, bounce, Ui.Btn("btn.close", (s, e) => Close(), Keys.None) });

            // The order of these adds sets the WinForms docking order among the grid, the input
            // panel, the bars and the header.
            Controls.Add(_grid); Controls.Add(form); Controls.Add(bar); Controls.Add(act);
            Controls.Add(Ui.Header(L.T("frm.cheques")));
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            Load += (s, e) => Reload();
        }

        void Reload()
        {
            _grid.Rows.Clear();
            // A missing direction falls back to incoming cheques.
            foreach (var r in new ChequeService(S).List(Ui.StrVal(_dir) ?? "RV", Ui.StrVal(_state)))
            {
                int i = _grid.Rows.Add(r.DocNo, r.DocDate, r.PartyName, r.ChequeNo, r.Bank, r.Due, r.Amount, L.T("chq." + r.State));
                _grid.Rows[i].Tag = r.DocId;
            }
        }

        void Act(bool collect)
        {
            int idx = Ui.SelectedRow(_grid);
            // Nothing is done when no row is selected.
            if (idx < 0) return;
            int id = (int)_grid.Rows[idx].Tag;
            Ui.Run(() =>
            {
                var svc = new ChequeService(S);
                if (collect)
                {
                    var box = Ui.IntVal(_bank);
                    // Thrown inside Ui.Run, so the message is reported there and no service call
                    // is made.
                    if (box == null) throw new BusinessException(L.T("err.chequeBankBox"));
                    // .Date strips the picker's time of day before the date reaches the service.
                    svc.Collect(id, _date.Value.Date, box.Value);
                }
                else svc.Bounce(id, _date.Value.Date, _reason.Text);
                // Reload sits inside the same delegate, so it is skipped when Collect or Bounce
                // throws.
                Reload();
            });
        }
    }
}
