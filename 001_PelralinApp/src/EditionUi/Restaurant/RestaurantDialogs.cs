/*
 * Windows Forms dialogs for restaurant order work: entering a discount, paying part of an order by
 * item quantities, creating a kitchen-waste draft for a date range, setting delivery customer and
 * driver, and taking payment by mode. Each constructor builds its controls and buttons, and the
 * caller reads the public properties or fields once the dialog closes with DialogResult.OK.
 * SplitDialog, WasteForm, DeliveryDialog and PayDialog call services built on AppState.Session for
 * totals, drafts, driver lists and cash boxes. Validation failures throw BusinessException from
 * handlers that run inside Ui.Run; on failure the dialog stays open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Restaurant
{
    /// <summary>Order-level or line-level discount, showing the user's limit.</summary>
    public sealed class DiscountDialog : Form
    {
        /// <summary>
        /// Both radio buttons share the scope panel as parent, so WinForms keeps them mutually
        /// exclusive; WholeOrder reads only _order.
        /// </summary>
        private readonly RadioButton _line;
        private readonly RadioButton _order;
        private readonly TextBox _pct;
        private readonly TextBox _reason;

        public bool WholeOrder { get { return _order.Checked; } }
        /// <summary>
        /// Parsed from the text box on every read; the max passed to the constructor is only shown
        /// in a label, not compared here.
        /// </summary>
        public decimal Percent { get { return Ui.ParseDec(_pct.Text); } }
        public string Reason { get { return _reason.Text.Trim(); } }

        /// <summary>
        /// hasLine says whether a single line can be targeted; unlimited replaces the max amount
        /// with a no-limit text.
        /// </summary>
        public DiscountDialog(bool hasLine, decimal max, bool unlimited)
        {
            Ui.Prepare(this, "btn.discount");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            _line = new RadioButton { Text = L.T("lbl.discountLine"), AutoSize = true, Checked = true, Name="discLine" };
            _order = new RadioButton { Text = L.T("lbl.discountOrder"), AutoSize = true, Name="discOrder" };
            // The line option starts checked, so without a line it is disabled and the order
            // option is checked instead.
            if (!hasLine) { _line.Enabled = false; _order.Checked = true; }
            _pct = Ui.Num(100); _pct.Name = "discPct";
            _reason = Ui.Txt(320); _reason.Name = "discReason"; _reason.MaxLength = 100;

            var scope = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin=new Padding(0) };
            scope.Controls.Add(_line); scope.Controls.Add(_order);
            var tl = Ui.Form2(1);
            Ui.Add(tl, "lbl.discountScope", scope);
            Ui.Add(tl, "lbl.discountPct", _pct);
            Ui.Add(tl, "lbl.reason", _reason);
            // The U+200E left-to-right marks keep the formatted amount in order when the localized
            // text runs right to left.
            var limit = new Label { Text = unlimited ? L.T("lbl.discountNoLimit") : L.T("lbl.discountLimit", "\u200E" + Money.Q(max) + "\u200E"),
                AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 4, 3, 6) };
            // An empty label takes a cell so the limit text follows in the next cell, beside the
            // inputs rather than under the captions.
            tl.Controls.Add(new Label());
            tl.Controls.Add(limit);

            var bar = Ui.Bar();
            // OK sets the result and closes itself; Cancel closes through its DialogResult
            // property.
            var ok = Ui.Btn("btn.ok", (s, e) => { DialogResult = DialogResult.OK; Close(); });
            var cancel = Ui.Btn("btn.cancel"); cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok); bar.Controls.Add(cancel);
            AcceptButton = ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("btn.discount")), tl, bar, new Size(520, 200));
            Shown += (s, e) => _pct.Select();
        }
    }

    /// <summary>Pay each item by its own quantity (payment splitting by items).</summary>
    public sealed class SplitDialog : Form
    {
        /// <summary>
        /// After OK, Take maps each row's line key to the quantity to pay, and Total holds the
        /// price the service returns for it.
        /// </summary>
        private readonly DataGridView _grid = Ui.Grid();
        private readonly Label _total = new Label { AutoSize = true, Font = Ui.BoldFont, Name = "partTotal", Padding = new Padding(6) };
        private readonly int _orderId;
        public decimal Total;
        public System.Collections.Generic.Dictionary<string, decimal> Take = new System.Collections.Generic.Dictionary<string, decimal>();

        public SplitDialog(int orderId, Document d, System.Collections.Generic.Dictionary<int, MenuEntry> names)
        {
            Ui.Prepare(this, "frm.payPart");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            Name = "splitDialog";
            _orderId = orderId;
            _grid.Name = "splitGrid"; _grid.ReadOnly = false;
            _grid.Columns.Add(Ui.Col("item", "col.item", 3f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("qty", "col.qty", 0.8f, ColKind.Qty, true));
            _grid.Columns.Add(Ui.Col("pay", "col.payQty", 1f, ColKind.Qty, false));
            // Each document line becomes one row whose Tag keeps its LineKey; Recalc turns those
            // tags into the keys of Take.
            foreach (var l in d.Lines)
            {
                // Uses the menu name when ItemId is set and found in names, else the line
                // Description, else an empty string.
                string name = l.ItemId.HasValue && names.ContainsKey(l.ItemId.Value) ? names[l.ItemId.Value].Name : (l.Description ?? "");
                // Lines with a ParentKey get a "+ " prefix; the pay column starts at 0.
                int r = _grid.Rows.Add((string.IsNullOrEmpty(l.ParentKey) ? "" : "+ ") + name, l.Qty, 0m);
                _grid.Rows[r].Tag = l.LineKey;
                // Item and quantity cells are locked, so only the pay column can be edited.
                _grid.Rows[r].Cells["item"].ReadOnly = true;
                _grid.Rows[r].Cells["qty"].ReadOnly = true;
            }
            // Totals are refreshed after each finished cell edit, with the call wrapped in Ui.Run.
            _grid.CellEndEdit += (s, e) => Ui.Run(Recalc);

            var bar = Ui.Bar();
            var pay = Ui.Btn("btn.payOrder", (s, e) => Ui.Run(Accept)); pay.Font = Ui.BoldFont;
            var cancel = Ui.Btn("btn.cancel"); cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(pay); bar.Controls.Add(cancel); CancelButton = cancel;

            var hint = new Label { Text = L.T("lbl.payPartHint"), AutoSize = true, MaximumSize = new Size(Ui.Px(600), 0),
                ForeColor = Color.DimGray, Padding = new Padding(6), Dock = DockStyle.Top };
            _total.Dock = DockStyle.Bottom;
            Controls.Add(_grid); Controls.Add(hint); Controls.Add(_total);
            Controls.Add(bar); Controls.Add(Ui.Header(L.T("frm.payPart")));
            Size = new Size(Ui.Px(640), Ui.Px(480));
        }

        /// <summary>
        /// Sets a row's pay quantity from code and recalculates, with the same effect as a user
        /// edit.
        /// </summary>
        public void SetPay(int row, decimal qty)
        {
            _grid.Rows[row].Cells["pay"].Value = qty;
            Recalc();
        }

        /// <summary>
        /// Rebuilds Take from scratch: rows whose pay parses to zero or less are left out, and the
        /// service prices only the rows kept. Example: pay values 2, 0 and 1 give two entries in
        /// Take.
        /// </summary>
        private void Recalc()
        {
            Take.Clear();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                // Convert.ToString turns a null cell value into an empty string before parsing.
                decimal q = Ui.ParseDec(Convert.ToString(r.Cells["pay"].Value));
                if (q > 0) Take[(string)r.Tag] = q;
            }
            // With nothing taken, Total is 0 and the service is not called.
            Total = Take.Count == 0 ? 0 : new RestaurantService(AppState.Session).PartTotal(_orderId, Take);
            _total.Text = L.T("lbl.partTotal", "\u200E" + Money.F(Total) + "\u200E");
        }

        private void Accept()
        {
            // EndEdit commits a value still being typed, so Recalc counts it before the empty
            // check.
            _grid.EndEdit(); Recalc();
            if (Take.Count == 0) throw new BusinessException(L.T("err.splitNothing"));
            DialogResult = DialogResult.OK; Close();
        }
    }

    /// <summary>
    /// Creates a kitchen-waste draft for a date range (from the first of the
    /// month to today by default).
    /// </summary>
    public sealed class WasteForm : Form
    {
        /// <summary>
        /// Set by Create; 0 means no draft was made.
        /// </summary>
        public int CreatedId;
        private readonly DateTimePicker _from = Ui.Date(), _to = Ui.Date();

        public WasteForm()
        {
            Ui.Prepare(this, "mnu.kitchenWaste");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            Name = "wasteForm";
            // Checks the document-create permission for kind "AO" before the form is built.
            AppState.Session.Demand(Perm.DocCreate("AO"));
            // Subtracting Day - 1 days gives the first of the month: on the 17th, 16 days back is
            // the 1st.
            _from.Value = DateTime.Today.AddDays(-(DateTime.Today.Day - 1));
            _to.Value = DateTime.Today;

            var tl = Ui.Form2(1);
            var hint = new Label { Text = L.T("lbl.wasteHint"), AutoSize = true,
                MaximumSize = new Size(Ui.Px(520), 0), ForeColor = Color.DimGray,
                Margin = new Padding(3, 3, 3, 8) };
            tl.Controls.Add(hint); tl.SetColumnSpan(hint, 2);
            Ui.Add(tl, "lbl.from", _from);
            Ui.Add(tl, "lbl.to", _to);

            var bar = Ui.Bar();
            var go = Ui.Btn("btn.createWaste", (s, e) => Ui.Run(Create)); go.Font = Ui.BoldFont;
            var cancel = Ui.Btn("btn.close"); cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(go); bar.Controls.Add(cancel); CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("mnu.kitchenWaste")), tl, bar, new Size(560, 200));
        }

        /// <summary>
        /// A result of 0 only shows a message and leaves the form open so the range can be changed;
        /// any other id closes it with OK.
        /// </summary>
        public void Create()
        {
            CreatedId = new RestaurantService(AppState.Session).WasteDraft(_from.Value, _to.Value);
            if (CreatedId == 0)
                Ui.Info(L.T("msg.wasteNone"));
            else
            {
                Ui.Info(L.T("msg.wasteCreated"));
                DialogResult = DialogResult.OK; Close();
            }
        }
    }

    /// <summary>Delivery details (customer + driver).</summary>
    public sealed class DeliveryDialog : Form
    {
        private readonly PartyPicker _party = new PartyPicker { Kind = "C" };
        private readonly ComboBox _driver = Ui.Combo(260);
        public int? PartyId { get { return _party.SelectedId; } }
        /// <summary>
        /// The driver id comes from the selected combo option through Ui.IntVal.
        /// </summary>
        public int? DriverId { get { return Ui.IntVal(_driver); } }

        public DeliveryDialog(int? partyId, int? driverId)
        {
            Ui.Prepare(this, "btn.delivery");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            _party.Width = Ui.Px(340);
            _party.SelectedId = partyId;
            _driver.Name = "driver";
            // Each driver option shows the name, followed by two spaces and the phone when one is
            // set.
            Ui.Fill(_driver, Enumerable.Select(new RestaurantService(AppState.Session).Drivers(true),
                d => new Ui.Opt(d.Id, d.Name + (string.IsNullOrEmpty(d.Phone) ? "" : "  " + d.Phone))), true);
            // A driver is preselected only when an id is passed in.
            if (driverId != null) Ui.Select(_driver, driverId.Value);

            var tl = Ui.Form2(1);
            Ui.Add(tl, "lbl.customer", _party);
            Ui.Add(tl, "lbl.driver", _driver);
            var bar = Ui.Bar();
            var ok = Ui.Btn("btn.ok", (s, e) => { DialogResult = DialogResult.OK; Close(); });
            var cancel = Ui.Btn("btn.cancel"); cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(ok); bar.Controls.Add(cancel); AcceptButton = ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("btn.delivery")), tl, bar, new Size(520, 180));
        }
    }

    /// <summary>
    /// Tendered amount + payment mode: cash, card, mixed cash and card, or credit
    /// when the order has a customer.
    /// </summary>
    public sealed class PayDialog : Form
    {
        private readonly TextBox _tendered = Ui.Num(160);
        private readonly Label _change = new Label { AutoSize = true, Font = Ui.BoldFont, Name = "payChange" };
        private readonly decimal _due;
        /// <summary>
        /// PayMode defaults to "C"; Choose and ChooseMixed overwrite it, together with CashBankId,
        /// before closing with OK.
        /// </summary>
        public string PayMode = "C";
        public int? CashBankId;
        /// <summary>
        /// Filled only by ChooseMixed; the other modes leave it unset.
        /// </summary>
        public System.Collections.Generic.List<DocPayment> Parts;
        private readonly TextBox _cashPart = Ui.Num(160);

        public PayDialog(decimal due, bool hasParty)
        {
            Ui.Prepare(this, "frm.payOrder");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
            _due = due;
            _tendered.Name = "tendered";
            var total = new Label { Text = "\u200E" + Money.F(due) + "\u200E", AutoSize = true,
                Font = new Font("Segoe UI", 18 * Ui.Scale, FontStyle.Bold), ForeColor = Ui.Accent,
                Name = "payDue" };
            var tl = Ui.Form2(1);
            Ui.Add(tl, "lbl.amountDue", total);
            Ui.Add(tl, "lbl.tendered", _tendered);
            Ui.Add(tl, "lbl.changeDue", _change);
            _cashPart.Name = "cashPart";
            Ui.Add(tl, "lbl.mixedCashPart", _cashPart);
            // Change is recomputed on each keystroke in the tendered box.
            _tendered.TextChanged += (s, e) => ShowChange();

            var bar = Ui.Bar();
            var c = PayBtn("C"); c.BackColor = Ui.Ok; c.ForeColor = Color.White; bar.Controls.Add(c);
            bar.Controls.Add(PayBtn("K"));
            bar.Controls.Add(PayBtn("M"));
            // The credit button "R" is added only when the order has a customer.
            if (hasParty) bar.Controls.Add(PayBtn("R"));
            var cancel = Ui.Btn("btn.cancel"); cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(cancel);
            // Enter triggers the cash button, so the default action is a cash payment.
            CancelButton = cancel; AcceptButton = c;
            Ui.Dialog(this, Ui.Header(L.T("frm.payOrder")), tl, bar, new Size(460, 200));
            Shown += (s, e) => _tendered.Select();
        }

        /// <summary>
        /// Builds one payment button whose caption key is "pay." plus the mode; its click runs
        /// Choose inside Ui.Run.
        /// </summary>
        private Button PayBtn(string mode)
        {
            var b = new Button { Text = L.T("pay." + mode), Name = "pay" + mode, AutoSize = true,
                MinimumSize = new Size(Ui.Px(110), Ui.Px(44)), Font = Ui.BoldFont, Margin = new Padding(4) };
            b.Click += (s, e) => Ui.Run(() => Choose(mode));
            return b;
        }

        /// <summary>
        /// Change is tendered minus due, floored at 0, and blank when tendered is 0 or less.
        /// Example: due 37.50 with 50 tendered shows 12.50; with 30 tendered it shows 0.
        /// </summary>
        private void ShowChange()
        {
            decimal t = Ui.ParseDec(_tendered.Text);
            _change.Text = t > 0 ? Money.F(Math.Max(0, t - _due)) : "";
        }

        /// <summary>The cashier's till if one is open, else the default box; null for credit.</summary>
        public static int? BoxFor(string mode)
        {
            // Credit returns null before any lookup. For cash, the current shift's box is used
            // when it is in the box list, else the first active box of kind "C".
            var s = AppState.Session;
            if (mode == "R") return null;
            var banks = new MasterService(s).CashBanks();
            if (mode == "C")
            {
                CashierShift cs = null;
                // A permission denial when reading the shift counts as no shift, so the lookup
                // falls back to the default cash box.
                try { cs = new ShiftService(s).Current(); }
                catch (PermissionDeniedException) { }
                var mine = cs == null ? null : Enumerable.FirstOrDefault(banks, b0 => b0.Id == cs.CashBankId);
                if (mine == null)
                    mine = Enumerable.FirstOrDefault(banks, b0 => b0.Kind == "C" && b0.IsActive);
                return mine == null ? (int?)null : mine.Id;
            }
            // Card takings go to the clearing pool's default box first.
            var rc = ClearingService.DefaultBox(s.Db, "K");
            // Without a clearing default, the first active box of kind "B" is used; every mode
            // other than "R" and "C" goes down this path.
            if (rc != null) return rc;
            var bank = Enumerable.FirstOrDefault(banks, b0 => b0.Kind == "B" && b0.IsActive);
            return bank == null ? (int?)null : bank.Id;
        }

        /// <summary>Split the take between cash and card pool; each part posts its own box.</summary>
        public void ChooseMixed(decimal cashPart)
        {
            // The cash part must lie strictly between 0 and the amount due, so both parts are
            // positive. Example: with 80 due, cash 30 gives a card part of 50; 0 or 80 is
            // rejected.
            if (cashPart <= 0 || cashPart >= _due)
            {
                Ui.MarkError(_cashPart, true);
                throw new Pelralin.Core.Domain.BusinessException(L.T("err.mixedCashPart"));
            }
            // Both a cash box and a card box must resolve, or the payment is refused.
            var cash = BoxFor("C"); var card = BoxFor("K");
            if (cash == null || card == null) throw new BusinessException(L.T("err.payBox"));
            // The card amount is the amount due minus the same rounded cash value, so the two
            // parts add up to _due exactly.
            Parts = new System.Collections.Generic.List<DocPayment>
            {
                new DocPayment { PayMode = "C", CashBankId = cash.Value, Amount = Money.R2(cashPart) },
                new DocPayment { PayMode = "K", CashBankId = card.Value, Amount = _due - Money.R2(cashPart) }
            };
            // For mixed payment, CashBankId holds the cash box, while Parts carries both boxes.
            PayMode = "M"; CashBankId = cash; DialogResult = DialogResult.OK; Close();
        }

        /// <summary>Pays with the chosen mode and tender.</summary>
        public void Choose(string mode)
        {
            // Mixed payment reads only the cash-part box and ignores the tendered amount.
            if (mode == "M") { ChooseMixed(Ui.ParseDec(_cashPart.Text)); return; }
            // The shortfall check applies only to cash with a non-blank tendered box; a blank box
            // skips it, and other modes never check tender.
            if (mode == "C" && _tendered.Text.Trim().Length > 0 && Ui.ParseDec(_tendered.Text) < _due)
            {
                Ui.MarkError(_tendered, true);
                throw new BusinessException(L.T("err.amountShort"));
            }
            CashBankId = BoxFor(mode);
            PayMode = mode; DialogResult = DialogResult.OK; Close();
        }
    }
}
