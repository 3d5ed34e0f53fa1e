/*
 * Builds the pharmacy settings screen: a warning-days box, a status label for the VAT zero-rate
 * reason with a button that sets it, and a grid of items loaded from PharmacyService.Drugs(false).
 * The constructor checks the items.view right and the pharmacy activity, then builds every
 * control. Reload fills the grid, the days box and the status label when the form loads and again
 * after each change. _rows backs the grid so a selected row index maps straight to an item id, and
 * Edit uses it to open that item's DrugCardForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Pharmacy
{
    /// <summary>
    /// Pharmacy module settings: the near-expiry warning window, the VAT 0%
    /// reason for zero-rated medicine sales (one click, confirmed before
    /// replacing another reason), and the item list with valid and expired
    /// stock, leading into each drug's card.
    /// </summary>
    public sealed class PharmacySetupForm : Form
    {
        /// <summary>
        /// Reads the current session on every access instead of holding one.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly DataGridView _g;
        private readonly TextBox _warn;
        private readonly Label _vatex;
        /// <summary>
        /// Kept in the same order as the grid rows so Edit can index it by the selected row; it
        /// starts empty, so Edit does nothing before the first Reload.
        /// </summary>
        private List<DrugRow> _rows;

        public PharmacySetupForm()
        {
            Ui.Prepare(this, "frm.pharmacySetup");
            S.Demand("items.view");
            ActivityService.Require(S.Db, "pharmacy");
            Name = "pharmacySetupForm";
            _rows = new List<DrugRow>();
            _warn = Ui.Num(80);
            _warn.Name = "pharmWarnDays";
            _vatex = new Label { AutoSize = true, Margin = new Padding(3, 7, 3, 3), Name = "pharmVatexState" };

            _g = Ui.Grid();
            _g.Name = "pharmDrugsGrid";
            _g.Columns.Add(Ui.Col("c", "col.code", 0.8f, ColKind.Text, true));
            _g.Columns.Add(Ui.Col("n", "col.pharmDrug", 2.2f, ColKind.Text, true));
            _g.Columns.Add(Ui.Col("s", "col.pharmScientificShort", 1.6f, ColKind.Text, true));
            _g.Columns.Add(Ui.Col("st", "col.pharmStrength", 0.9f, ColKind.Text, true));
            _g.Columns.Add(Ui.Col("f", "col.pharmFlags", 1.2f, ColKind.Text, true));
            _g.Columns.Add(Ui.Col("v", "col.pharmValid", 0.7f, ColKind.Qty, true));
            _g.Columns.Add(Ui.Col("x", "col.pharmExpired", 0.7f, ColKind.Qty, true));
            // A double-click runs the same Edit as the card button below.
            _g.CellDoubleClick += (_, __) => Ui.Run(Edit);
            _g.Dock = DockStyle.Fill;

            TableLayoutPanel tools = Ui.Form2(2);
            Ui.Add(tools, "lbl.pharmWarnDays", _warn);
            Button saveW = Ui.Btn("btn.save", (_, __) => Ui.Run(() =>
            {
                // The typed text is parsed as a decimal and cast to int, which truncates, so
                // "14.7" is saved as 14.
                new PharmacyService(S).SaveWarnDays((int)Ui.ParseDec(_warn.Text));
                Ui.Info(L.T("msg.pharmSaved"));
            }), Keys.None);
            saveW.Name = "pharmSaveWarn";
            // Saving needs settings.edit even though opening the form needs only items.view.
            saveW.Enabled = S.Can("settings.edit");
            tools.Controls.Add(saveW);

            // The VAT exemption row: the current state on the label.
            tools.Controls.Add(new Label());
            tools.Controls.Add(Ui.Lbl("lbl.pharmVatex", false));
            tools.Controls.Add(_vatex);
            Button vat = Ui.Btn("btn.pharmSetVatex", (_, __) => Ui.Run(() =>
            {
                PharmacyService svc = new PharmacyService(S);
                string cur = svc.CurrentZeroReason;
                // Confirmation is asked only when a different, non-empty reason is already set;
                // with no reason, or the medicines reason already in place, the set goes ahead at
                // once, and declining leaves everything unchanged.
                if (cur != "" && cur != "VATEX-SA-35"
                    && !Ui.Confirm(L.T("msg.pharmVatexReplace", cur))) return;
                svc.SetZeroReasonMedicines();
                // Reload refreshes the status label's text and colour after the change.
                Reload();
            }), Keys.None);
            vat.Name = "pharmSetVatex";
            vat.Enabled = S.Can("settings.edit");
            tools.Controls.Add(vat);
            tools.Dock = DockStyle.Bottom;

            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button card = Ui.Btn("btn.pharmCard", (_, __) => Ui.Run(Edit), Keys.None);
            card.Name = "pharmEditCard";
            card.Font = Ui.BoldFont;
            bar.Controls.Add(card);
            bar.Controls.Add(Ui.Btn("btn.close", (_, __) => Close(), Keys.None));

            // WinForms docks from the last-added control backwards, so the header takes the top
            // first, then the bar and the tools stack at the bottom, and the grid, added first,
            // fills what is left.
            Controls.Add(_g);
            Controls.Add(tools);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.pharmacySetup")));
            Size = new Size(Ui.Px(980), Ui.Px(620));
            StartPosition = FormStartPosition.CenterParent;
            Load += (_, __) => Ui.Run(Reload);
        }

        private void Reload()
        {
            PharmacyService svc = new PharmacyService(S);
            // _rows and the grid are rebuilt together in one pass so row indices stay aligned.
            _rows = svc.Drugs(false);
            _g.Rows.Clear();
            // The controlled-drug flag replaces the Rx flag, and a "Z" tax category adds the zero
            // flag; empty parts are dropped before the join, so a controlled, zero-rated item
            // shows two flags and a plain item an empty cell; the expired column stays blank
            // unless the quantity is above zero.
            foreach (DrugRow r in _rows)
                _g.Rows.Add(r.Code, r.Name,
                    r.IsDrug ? r.Scientific : L.T("lbl.pharmNoCard"),
                    r.Strength,
                    string.Join(" · ", new[] {
                        r.Controlled ? L.T("flag.pharmCd") : (r.RxOnly ? L.T("flag.pharmRx") : ""),
                        r.TaxCategory == "Z" ? L.T("flag.pharmZero") : ""
                    }.Where(x => x != "").ToArray()),
                    Money.Q(r.Valid),
                    r.Expired > 0 ? Money.Q(r.Expired) : "");
            _warn.Text = svc.WarnDays.ToString();
            _vatex.Text = svc.ZeroReasonIsMedicines ? L.T("lbl.pharmVatexOk") : L.T("lbl.pharmVatexMissing");
            _vatex.ForeColor = svc.ZeroReasonIsMedicines ? Color.DarkGreen : Color.DarkRed;
        }

        private void Edit()
        {
            int r = Ui.SelectedRow(_g);
            // Covers both no selection (a negative index) and an index past the loaded rows.
            if (r < 0 || r >= _rows.Count) return;
            using (DrugCardForm f = new DrugCardForm(_rows[r].ItemId))
                f.ShowDialog(this);
            // Reloads after the card closes so edits made there show in the grid.
            Reload();
        }
    }
}
