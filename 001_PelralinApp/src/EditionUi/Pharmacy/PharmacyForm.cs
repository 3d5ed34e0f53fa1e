/*
 * Runs a pharmacy sales counter: a search fills the results grid, picked drugs go into a cart, and
 * the cart is paid in cash, by card or split between the two. Search results pass through Show,
 * which keeps _rows in the same order as the rows of _found and records each drug in _known. Every
 * change to the cart edits _lines and then calls Recalc, which asks the service for a priced quote
 * and rebuilds the cart grid, the total and the visibility of the prescription box. Pay copies
 * _lines into a sale, posts it, clears the counter and then prints the receipt and, when there is
 * a prescription number, a prescription slip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using System.Windows.Forms;
using Pelralin.Core;

namespace Pelralin.App.EditionUi.Pharmacy
{
    /// <summary>Counter of the drug dispensary: medicine name/scientific-name search,
    /// stock and expiry dates, alternatives, add-to-cart, and the sale with prescription details.</summary>
    public sealed class PharmacyForm : Form
    {
        /// <summary>
        /// Both the Find button (DoSearch) and the Enter key (SearchOrAdd) read this text.
        /// </summary>
        readonly TextBox _search;
        readonly DataGridView _found, _cart;
        readonly Label _foundTitle;
        readonly Label _total;
        readonly ComboBox _pay;
        readonly TextBox _cashPart;
        readonly TextBox _rxNo, _doctor, _facility, _patient, _patientPhone;
        readonly DateTimePicker _rxDate;
        readonly GroupBox _rxBox;
        /// <summary>
        /// A grid row's index in _found is its index here, so SelectedFound can map a selection
        /// straight to a DrugRow.
        /// </summary>
        List<DrugRow> _rows = new List<DrugRow>();     // the results currently shown in `_found`
        readonly List<PharmLine> _lines = new List<PharmLine>();   // the cart, parallel to `_cart`
        /// <summary>
        /// Entries are never removed, so a cart line keeps its name after its drug drops out of the
        /// shown results; a missing entry shows as "#" plus the item id.
        /// </summary>
        readonly Dictionary<int, DrugRow> _known = new Dictionary<int, DrugRow>();   // last drug view seen per item (for cart names)
        /// <summary>
        /// Null while the cart is empty; Pay sends its Total as the expected total and uses it to
        /// split a mixed payment.
        /// </summary>
        Document _quote;   // last priced quote of the cart

        /// <summary>The signed-in session.</summary>
        Pelralin.Core.Services.Session S { get { return AppState.Session; } }
        /// <summary>The pharmacy service of the signed-in session.</summary>
        PharmacyService Ps { get { return new PharmacyService(S); } }
        /// <summary>Wraps a Latin value in left-to-right marks for an Arabic sentence.</summary>
        static string N(string s) { return "\u200E" + s + "\u200E"; }

        /// <summary>
        /// The controls are created first, then the form is prepared and the "pharm.use" permission
        /// and "pharmacy" activity checks run before any layout is built.
        /// </summary>
        public PharmacyForm()
        {
            _search = Ui.Txt(320);
            _found = Ui.Grid();
            _cart = Ui.Grid();
            _foundTitle = new Label { AutoSize = true, Font = Ui.BoldFont,
                Margin = new Padding(6, 6, 6, 3), Name = "pharmFoundTitle" };
            _total = new Label { AutoSize = true, Font = new System.Drawing.Font("Segoe UI", 15, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(16, 44, 84), Name = "pharmTotal",
                Margin = new Padding(6, 4, 6, 4) };
            _pay = Ui.Combo(180);
            _cashPart = Ui.Num(90);
            _rxNo = Ui.Txt(140); _doctor = Ui.Txt(200); _facility = Ui.Txt(200);
            _patient = Ui.Txt(200); _patientPhone = Ui.Txt(140);
            _rxDate = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Width = 130, RightToLeft = RightToLeft.No, Name = "pharmRxDate" };
            _rxBox = new GroupBox { Dock = DockStyle.Bottom, AutoSize = true, Name = "pharmRxBox", Padding = new Padding(6) };

            Ui.Prepare(this, "frm.pharmacy");
            S.Demand("pharm.use");
            ActivityService.Require(S.Db, "pharmacy");
            Name = "pharmacyForm";
            // The search box follows the interface language's direction, while the prescription
            // number and phone boxes below always stay left-to-right.
            _search.Name = "pharmSearch"; _search.RightToLeft = L.Arabic ? RightToLeft.Yes : RightToLeft.No;
            Ui.Cue(_search, "cue.pharmSearch");
            _pay.Name = "pharmPay"; _cashPart.Name = "pharmCashPart";
            _rxNo.Name = "pharmRxNo"; _doctor.Name = "pharmDoctor"; _facility.Name = "pharmFacility";
            _patient.Name = "pharmPatient"; _patientPhone.Name = "pharmPatientPhone";
            _rxNo.RightToLeft = _patientPhone.RightToLeft = RightToLeft.No;

            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Lbl("lbl.pharmSearch"));
            bar.Controls.Add(_search);
            var find = Ui.Btn("btn.pharmFind", delegate { Ui.Run(DoSearch); });
            find.Name = "pharmFind";
            bar.Controls.Add(find);
            _search.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // The key is marked handled and its KeyPress is suppressed, so Enter does nothing
                // beyond SearchOrAdd.
                if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; Ui.Run(SearchOrAdd); }
            };

            _found.Name = "pharmFound";
            _found.Dock = DockStyle.Fill;
            // Show fills cells by position in this column order, and it colours cell index 5, the
            // expired-quantity column.
            _found.Columns.Add(Ui.Col("n", "col.pharmDrug", 2.2f));
            _found.Columns.Add(Ui.Col("sc", "col.pharmScientificShort", 1.6f));
            _found.Columns.Add(Ui.Col("st", "col.pharmStrength", 0.9f));
            _found.Columns.Add(Ui.Col("p", "col.price", 0.8f, ColKind.Money));
            _found.Columns.Add(Ui.Col("v", "col.pharmValid", 0.7f, ColKind.Qty));
            _found.Columns.Add(Ui.Col("x", "col.pharmExpired", 0.7f, ColKind.Qty));
            _found.Columns.Add(Ui.Col("e", "col.pharmNearest", 1.35f));
            _found.Columns.Add(Ui.Col("f", "col.pharmFlags", 1.1f));
            _found.Columns.Add(Ui.Col("sh", "col.pharmShelf", 0.7f));
            // A double-click on a result adds it to the cart, like the Add button.
            _found.CellDoubleClick += delegate { Ui.Run(AddSelected); };
            var fbar = Ui.Bar(DockStyle.Bottom);
            // Each button runs its action through Ui.Run and is named "pharm." plus its text key.
            Action<string, Action> fb = delegate(string k, Action a)
            { var b = Ui.Btn(k, delegate { Ui.Run(a); }); b.Name = "pharm." + k; fbar.Controls.Add(b); };
            fb("btn.pharmAdd", AddSelected);
            fb("btn.pharmAlternatives", ShowAlternatives);
            fb("btn.pharmCard", EditCard);   // the drug card, without leaving the counter
            var left = new Panel { Dock = DockStyle.Fill };
            // _found is added before the bar and title so its Fill takes only the space left by
            // the bottom bar and the top title.
            left.Controls.Add(_found);
            left.Controls.Add(fbar);
            left.Controls.Add(_foundTitle);
            _foundTitle.Dock = DockStyle.Top;

            _cart.Name = "pharmCart";
            _cart.Dock = DockStyle.Fill;
            _cart.Columns.Add(Ui.Col("n", "col.pharmDrug", 2.2f));
            _cart.Columns.Add(Ui.Col("q", "col.qty", 0.6f, ColKind.Qty));
            _cart.Columns.Add(Ui.Col("p", "col.price", 0.8f, ColKind.Money));
            _cart.Columns.Add(Ui.Col("t", "col.total", 0.9f, ColKind.Money));
            _cart.Columns.Add(Ui.Col("f", "col.pharmFlags", 1f));
            var cbar = Ui.Bar(DockStyle.Bottom);
            Action<string, Action> cb = delegate(string k, Action a)
            { var b = Ui.Btn(k, delegate { Ui.Run(a); }); b.Name = "pharm." + k; cbar.Controls.Add(b); };
            // Plus and minus change the selected line by one; minus at quantity 1 removes the
            // line.
            cb("btn.pharmPlus", delegate { ChangeQty(1); });
            cb("btn.pharmMinus", delegate { ChangeQty(-1); });
            cb("btn.pharmQty", SetQty);
            cb("btn.pharmRemove", RemoveLine);
            var right = new Panel { Dock = DockStyle.Fill };
            right.Controls.Add(_cart);
            right.Controls.Add(cbar);

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                Name = "pharmSplit" };
            split.Panel1.Controls.Add(left);
            split.Panel2.Controls.Add(right);
            // The splitter is placed at 11/20 of the width, e.g. a 1100-pixel split gives the
            // results side 605 pixels.
            Ui.SplitWhenShown(this, split, delegate { return split.Width * 11 / 20; });

            // prescription details for medicines that need one
            _rxBox.Text = L.T("lbl.pharmRxBox");
            var rx = Ui.Form2(3);
            Ui.Add(rx, "col.pharmRxNo", _rxNo);
            Ui.Add(rx, "lbl.pharmRxDate", _rxDate);
            Ui.Add(rx, "col.pharmDoctor", _doctor);
            Ui.Add(rx, "lbl.pharmFacility", _facility);
            Ui.Add(rx, "col.pharmPatient", _patient);
            Ui.Add(rx, "col.phone", _patientPhone);
            rx.Dock = DockStyle.Fill;
            _rxBox.Controls.Add(rx);
            // Hidden until Recalc finds a cart item that needs a prescription.
            _rxBox.Visible = false;

            var payBar = Ui.Bar(DockStyle.Bottom);
            // F9 also reaches Pay through the form's KeyDown handler below.
            var payBtn = Ui.Btn("btn.pharmPay", delegate { Ui.Run(delegate { Pay(); }); }, Keys.F9);
            payBtn.Name = "pharmPayBtn"; payBtn.Font = Ui.BoldFont;
            var clr = Ui.Btn("btn.new", delegate { Clear(); });
            clr.Name = "pharmNew";
            payBar.Controls.Add(payBtn);
            payBar.Controls.Add(clr);
            payBar.Controls.Add(Ui.Lbl("lbl.laundryPayment"));
            payBar.Controls.Add(_pay);
            payBar.Controls.Add(Ui.Lbl("lbl.pharmCashPart"));
            payBar.Controls.Add(_cashPart);
            payBar.Controls.Add(_total);
            // The cash-part box is only usable for the mixed mode "M"; for "C" and "K" the whole
            // total goes to one box.
            _pay.SelectedIndexChanged += delegate { _cashPart.Enabled = Ui.StrVal(_pay) == "M"; };

            // Docked controls added later claim their edges first, so the split added first fills
            // what the Rx box, pay bar, search bar and header leave.
            Controls.Add(split);
            Controls.Add(_rxBox);
            Controls.Add(payBar);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.pharmacy")));
            Size = new System.Drawing.Size(Ui.Px(1150), Ui.Px(720));
            StartPosition = FormStartPosition.CenterParent;
            // KeyPreview lets the form see F9 even while a grid or text box has focus.
            KeyPreview = true;
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.F9) { e.Handled = true; Ui.Run(delegate { Pay(); }); }
            };
            Load += delegate
            {
                Ui.Run(delegate
                {
                    // The three pay modes are cash "C", card "K" and mixed "M"; "C" is selected
                    // and the cash part disabled before Clear resets the cart and focuses the
                    // search box.
                    Ui.Fill(_pay, new[] { new Ui.Opt("C", L.T("pay.C")), new Ui.Opt("K", L.T("pay.K")),
                        new Ui.Opt("M", L.T("lbl.laundryCashCard")) }, false);
                    Ui.Select(_pay, "C");
                    _cashPart.Enabled = false;
                    Clear();
                });
            };
        }

        /// <summary>Print records for the self-test: <i>receipt:N</i> for each sale and
        /// <i>rxslip:N</i> when the sale also produced a prescription slip.</summary>
        public static readonly List<string> TestPrinted = new List<string>();

        // ---- search & results ----
        /// <summary>Shows <paramref name="rows"/> in the results grid under <paramref name="title"/>.</summary>
        void Show(List<DrugRow> rows, string title)
        {
            // The list is replaced, not merged, so later selections refer to these rows.
            _rows = rows;
            _foundTitle.Text = title;
            _found.Rows.Clear();
            foreach (var d in rows)
            {
                _known[d.ItemId] = d;
                // Expired stock shows blank when zero, and the nearest expiry uses invariant
                // yyyy-MM-dd wrapped in left-to-right marks.
                int i = _found.Rows.Add(d.Name, d.Scientific, d.Strength, Money.F(d.Price), Money.Q(d.Valid),
                    d.Expired > 0 ? Money.Q(d.Expired) : "",
                    d.NearestExpiry.HasValue ? N(d.NearestExpiry.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) : "",
                    Flags(d), d.Shelf);
                var row = _found.Rows[i];
                // No valid stock greys the row; otherwise stock expiring soon gives a pale amber
                // background; expired stock reddens its own cell either way.
                if (d.Valid <= 0) row.DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
                else if (d.Soon > 0) row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(255, 244, 214);
                if (d.Expired > 0) row.Cells[5].Style.ForeColor = System.Drawing.Color.DarkRed;
            }
        }

        /// <summary>The short flags of a drug: controlled or prescription-only, refrigerated, zero-rated.</summary>
        static string Flags(DrugRow d)
        {
            var f = new List<string>();
            // Controlled takes precedence over prescription-only, so a drug that is both gets only
            // the controlled flag.
            if (d.Controlled) f.Add(L.T("flag.pharmCd"));
            else if (d.RxOnly) f.Add(L.T("flag.pharmRx"));
            if (d.Refrigerated) f.Add(L.T("flag.pharmFridge"));
            // Only tax category "Z" gets the zero-rated flag.
            if (d.TaxCategory == "Z") f.Add(L.T("flag.pharmZero"));
            return string.Join(" · ", f.ToArray());
        }

        /// <summary>Searches by code, scientific name or medicine name.</summary>
        public void DoSearch()
        {
            // At most 60 results are requested.
            Show(Ps.Search(_search.Text, 60), L.T("lbl.pharmResults", _search.Text.Trim()));
        }

        /// <summary>Enter in the search box: add the only result, or show the list to choose from.</summary>
        public void SearchOrAdd()
        {
            // A direct add happens only when the text matches an item by code or barcode and that
            // item is also the single search result; the barcode's unit, if any, becomes the
            // line's unit.
            var r = Ps.Search(_search.Text, 60);
            ItemUnit unit;
            var byCode = new ItemService(S).FindByCodeOrBarcode(_search.Text, out unit);
            // After a direct add the box is emptied and refocused, ready for the next scan.
            if (byCode != null && r.Count == 1 && r[0].ItemId == byCode.Id) { Add(r[0], unit == null ? (int?)null : unit.UnitId); _search.Text = ""; _search.Select(); return; }
            Show(r, L.T("lbl.pharmResults", _search.Text.Trim()));
        }

        /// <summary>The drug row selected in the search results, or null.</summary>
        DrugRow SelectedFound()
        {
            int i = Ui.SelectedRow(_found);
            // Returns null when nothing is selected or the grid row lies beyond _rows.
            return i < 0 || i >= _rows.Count ? null : _rows[i];
        }

        /// <summary>Adds the selected search result to the cart.</summary>
        void AddSelected()
        {
            var d = SelectedFound();
            if (d == null) { Ui.Info(L.T("msg.pharmSelect")); return; }
            // The line gets no unit, so it merges only with other unit-less lines of the same
            // drug.
            Add(d, null);
        }

        /// <summary>Adds a drug (and its unit) to the cart, collapsing repeated lines.</summary>
        public void Add(DrugRow d, int? unitId)
        {
            _known[d.ItemId] = d;
            // Lines merge on item and unit together, e.g. the same drug scanned by a unit barcode
            // and then picked from the list makes two lines.
            var l = _lines.FirstOrDefault(x => x.ItemId == d.ItemId && x.UnitId == unitId);
            if (l != null) l.Qty++;
            else _lines.Add(new PharmLine { ItemId = d.ItemId, UnitId = unitId, Qty = 1 });
            // The line is already added when this runs: no valid stock of an expiry-tracked drug
            // shows an error, otherwise stock expiring soon shows a notice.
            if (d.Valid <= 0 && d.TrackExpiry) Ui.Error(L.T("msg.pharmNoValid", d.Name));
            else if (d.Soon > 0 && d.NearestExpiry.HasValue) Ui.Info(L.T("msg.pharmSoon", d.Name, N(d.NearestExpiry.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))));
            Recalc();
        }

        /// <summary>Test/helper hook: find a drug by item id and add it.</summary>
        public void AddItem(int itemId) { Add(Ps.Row(itemId), null); }

        /// <summary>Shows in-stock medicines of the same scientific-name group.</summary>
        void ShowAlternatives()
        {
            var d = SelectedFound();
            if (d == null) { Ui.Info(L.T("msg.pharmSelect")); return; }
            // Alternatives replace the shown results, so Add and Card then act on an alternative.
            var a = Ps.Alternatives(d.ItemId);
            if (a.Count == 0) { Ui.Info(L.T("msg.pharmNoAlternatives", d.Name)); return; }
            Show(a, L.T("lbl.pharmAlternativesOf", d.Name, d.Scientific));
        }

        // ---- the drug card ----
        /// <summary>Opens the drug card for the selected result and refreshes the search (a
        /// medicine saved there, e.g. a new alternative, then shows up).</summary>
        void EditCard()
        {
            var d = SelectedFound();
            if (d == null) { Ui.Info(L.T("msg.pharmSelect")); return; }
            // The card opens modally and is disposed; DoSearch then reruns the current search
            // text, which replaces an alternatives list.
            using (var f = new DrugCardForm(d.ItemId)) f.ShowDialog(this);
            DoSearch();
        }

        // ---- cart ----
        int Current { get { int i = Ui.SelectedRow(_cart); return i < 0 || i >= _lines.Count ? -1 : i; } }
        /// <summary>Selects cart row <paramref name="i"/> (keeps keyboard focus in the grid).</summary>
        void SelectLine(int i) { if (i >= 0 && i < _cart.Rows.Count) { _cart.ClearSelection(); _cart.Rows[i].Selected = true; _cart.CurrentCell = _cart.Rows[i].Cells[0]; } }

        /// <summary>Changes the selected cart line's quantity (<paramref name="delta"/> ±1; removes at 0).</summary>
        void ChangeQty(int delta)
        {
            // A negative Current means no valid cart line is selected.
            int i = Current;
            if (i < 0) return;
            _lines[i].Qty += delta;
            // A quantity reaching zero or less removes the line.
            if (_lines[i].Qty <= 0) _lines.RemoveAt(i);
            Recalc();
            // The selection stays at the same row or moves to the new last one, e.g. removing row
            // 2 of 3 selects row 1; an empty cart gives -1, which SelectLine ignores.
            SelectLine(Math.Min(i, _lines.Count - 1));
        }

        /// <summary>Removes the selected cart line.</summary>
        void RemoveLine()
        {
            int i = Current;
            if (i < 0) return;
            _lines.RemoveAt(i);
            Recalc();
            SelectLine(Math.Min(i, _lines.Count - 1));
        }

        /// <summary>Asks for a new quantity for the selected cart line.</summary>
        void SetQty()
        {
            int i = Current;
            if (i < 0) return;
            // The prompt starts with the current quantity; a null answer means the cashier
            // cancelled.
            var v = InputBox.Ask(this, "btn.pharmQty", L.T("msg.pharmQtyAsk"), Money.Q(_lines[i].Qty), true);
            if (v == null) return;
            decimal q = Ui.ParseDec(v);
            // The error names the 1-based row, e.g. the first line is row 1.
            if (q <= 0) throw new BusinessException(L.T("err.qtyPositive", i + 1));
            _lines[i].Qty = q;
            Recalc();
            SelectLine(i);
        }

        /// <summary>Re-prices the cart and refreshes the cart grid, the total and the Rx box.</summary>
        void Recalc()
        {
            _cart.Rows.Clear();
            // With an empty cart the quote stays null and the loop below does not run, so nothing
            // reads it.
            _quote = _lines.Count == 0 ? null : Ps.Quote(new PharmSale { Lines = _lines });
            for (int i = 0; i < _lines.Count; i++)
            {
                // Quote lines are read by the same index as _lines, so this relies on the quote
                // keeping the cart's line order and count.
                var l = _quote.Lines[i];
                DrugRow d; _known.TryGetValue(_lines[i].ItemId, out d);
                _cart.Rows.Add(d == null ? "#" + _lines[i].ItemId : d.Name, Money.Q(_lines[i].Qty),
                    Money.F(_quote.PricesIncVat ? l.GrossPrice : l.UnitPrice), Money.F(l.LineTotal),
                    d == null ? "" : Flags(d));
            }
            // An empty cart shows a total of zero.
            _total.Text = L.T("lbl.total") + ": " + N(Money.F(_quote == null ? 0 : _quote.Total));
            // The Rx box appears when any cart item, by the service's rule, needs a prescription.
            _rxBox.Visible = _lines.Count > 0 && Ps.NeedsPrescription(_lines.Select(l => l.ItemId));
        }

        /// <summary>Empties the cart and the prescription fields, ready for the next customer.</summary>
        public void Clear()
        {
            _lines.Clear();
            _rxNo.Text = _doctor.Text = _facility.Text = _patient.Text = _patientPhone.Text = "";
            // Recalc afterwards hides the Rx box and zeroes the total.
            _rxDate.Value = DateTime.Today;
            _cashPart.Text = "";
            Recalc();
            _search.Select();
        }

        /// <summary>A cash box of the given kind (for a bank box, the default card box first).</summary>
        int Box(string kind)
        {
            // A bank box first tries the default clearing box of kind "K"; otherwise, and for
            // cash, the first cash/bank of the matching kind is used, and none found is an error.
            var d = kind == "B" ? ClearingService.DefaultBox(S.Db, "K") : null;
            if (d != null) return d.Value;
            var cb = new MasterService(S).CashBanks().FirstOrDefault(c => c.Kind == kind);
            if (cb == null) throw new BusinessException(L.T("err.payBox"));
            return cb.Id;
        }

        /// <summary>Posts the sale with its payment; a sale that needs a prescription, or has a
        /// prescription number, carries the prescription details; a Rx slip prints after
        /// the receipt when the sale has a prescription number. Returns the document id.</summary>
        public int Pay()
        {
            if (_lines.Count == 0) throw new BusinessException(L.T("err.pharmNoLines"));
            // With no mode selected the sale is treated as cash.
            string pm = Ui.StrVal(_pay) ?? "C";
            var sale = new PharmSale
            {
                Lines = _lines.Select(l => new PharmLine { ItemId = l.ItemId, UnitId = l.UnitId, Qty = l.Qty }).ToList(),
                PayMode = pm, ExpectedTotal = _quote == null ? (decimal?)null : _quote.Total
            };
            if (pm == "M")
            {
                // The cash part must lie strictly between zero and the quoted total, e.g. total
                // 100 and part 30 gives 30 cash and 70 card; a part of 0 or 100 is rejected.
                decimal part = Ui.ParseDec(_cashPart.Text);
                if (part <= 0 || _quote == null || part >= _quote.Total) throw new BusinessException(L.T("err.laundryCashPart"));
                sale.Parts = new List<DocPayment>
                {
                    new DocPayment { PayMode = "C", CashBankId = Box("C"), Amount = part },
                    new DocPayment { PayMode = "K", CashBankId = Box("B"), Amount = _quote.Total - part }
                };
            }
            else sale.CashBankId = Box(pm == "C" ? "C" : "B");
            // Details are attached when the cart needs a prescription, or when a prescription
            // number was typed even though none is required.
            if (_rxBox.Visible || _rxNo.Text.Trim() != "")
                sale.Rx = new Prescription
                {
                    RxNo = _rxNo.Text, RxDate = _rxDate.Value.Date, Doctor = _doctor.Text,
                    Facility = _facility.Text, Patient = _patient.Text, PatientPhone = _patientPhone.Text
                };
            int id = Ps.Sell(sale);
            // The counter is cleared as soon as Sell returns, before printing, so the cart is
            // already empty whatever printing does.
            Clear();
            Ui.Run(delegate
            {
                // one receipt copy
                S.Demand(Perm.DocPrint("SI"));
                // The record is added before printing, so it is kept even when the print step
                // fails.
                TestPrinted.Add("receipt:" + id);
                var inv = new DocumentService(S).Get(id);
                Printing.PrintDirect(DocPrint.Create(inv, true), this, true);
                // sale.Rx still holds the typed details after Clear, since they were copied into
                // the sale.
                if (sale.Rx != null && !string.IsNullOrWhiteSpace(sale.Rx.RxNo))
                {
                    var slip = SlipPrint.Create(inv, "Slip.pharmacy", null);
                    if (slip != null)
                    {
                        TestPrinted.Add("rxslip:" + id);
                        // In test mode the slip is recorded but not printed; otherwise it is
                        // printed and disposed.
                        if (!Ui.TestMode) using (slip) SlipPrint.Print(slip, null, inv, this);
                    }
                }
            });
            // The id returned is the one from Sell, which was also used to fetch the printed
            // document.
            return id;
        }
    }
}
