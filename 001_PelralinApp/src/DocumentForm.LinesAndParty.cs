/*
 * Manages the line grid and party fields of a document form: it turns typed codes, barcodes or
 * names into items or accounts and fills each item row's unit, price, tax rate and discount. It
 * also keeps the party, sales rep and cash/bank choices in step with each other. Cell writes made
 * by the code are wrapped in _loading = true … false, and RefreshSystemQty returns early while
 * that flag is set. Each item row holds an ItemRow in its Tag and each account row an AccRow; the
 * code replaces these rather than editing them, carrying over only SourceLineId. A typical item
 * path is ResolveTyped or Lookup, then SetItem, then ApplyDefaultPrice and ApplyAutoDiscount, then
 * Recalc and Dirty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        /// <summary>
        /// Tries matches in this order: blank text clears the row, and text matching the current
        /// item only rewrites its cells. Next comes a code or barcode lookup, then a name search of
        /// up to 20 hits. With hits "Milk" and "Milk Powder", typing "milk" finds one exact name
        /// match and picks it. If two hits match exactly, nothing is picked unless there was only
        /// one hit in all.
        /// </summary>
        void ResolveTyped(DataGridViewRow row, string col, string raw)
        {
            string code = Core.Services.ItemService.StripMarks(raw ?? "").Trim();
            var cur = row.Tag as ItemRow;
            Item it0 = cur == null ? null : cur.Item;
            if (code == "")
            {
                // Clears only when the row already carried an ItemRow, so an empty new row is left
                // untouched.
                if (it0 != null || cur != null)
                    ClearItem(row);
                return;
            }

            // Text that still names the current item only restores the stored code and Arabic
            // name; units, price and discount are not reloaded, so retyping the name keeps the
            // user's values.
            if (it0 != null
                && (string.Equals(code, it0.Code, StringComparison.OrdinalIgnoreCase)
                    || code == it0.NameAr || code == it0.NameEn || code == it0.Name(L.Arabic)))
            {
                _loading = true;
                row.Cells["code"].Value = it0.Code;
                row.Cells["item"].Value = it0.Name(L.Arabic);
                _loading = false;
                return;
            }

            var svc = new ItemService(S);
            ItemUnit u;
            // The unit returned with the item is passed to SetItem so the row can preselect it.
            var it = svc.FindByCodeOrBarcode(code, out u);
            if (it == null)
            {
                var hits = svc.Search(code, 20, null);
                var exact = hits.Where(x => string.Equals(x.NameAr, code, StringComparison.OrdinalIgnoreCase) || string.Equals(x.NameEn, code, StringComparison.OrdinalIgnoreCase)).ToList();
                var pick = exact.Count == 1 ? exact[0] : (hits.Count == 1 ? hits[0] : null);
                // Search hits are used only for their Id and names; the full item is reloaded by
                // Id before it is set.
                if (pick != null) it = svc.Get(pick.Id);
            }
            if (it != null) { SetItem(row, it, u); return; }

            _loading = true;
            // Unresolved text is kept as PendingText with no item, and the row's SourceLineId
            // survives. The other lookup cell is blanked and the typed cell shows a not-found
            // error.
            row.Tag = new ItemRow { Item = null, SourceLineId = cur == null ? (int?)null : cur.SourceLineId, PendingText = code };
            row.Cells[col == "code" ? "item" : "code"].Value = null;
            row.Cells[col].Value = code;
            row.Cells[col].ErrorText = L.T("msg.itemNotFound", code);
            _loading = false;
        }

        /// <summary>
        /// Empties every cell and its error text and clears combo box lists. SourceLineId is kept
        /// so the row still maps to its saved line.
        /// </summary>
        void ClearItem(DataGridViewRow row)
        {
            _loading = true;
            var cur = row.Tag as ItemRow;
            row.Tag = new ItemRow { Item = null, SourceLineId = cur == null ? (int?)null : cur.SourceLineId };
            foreach (DataGridViewCell c in row.Cells)
            {
                var cb = c as DataGridViewComboBoxCell;
                if (cb != null) cb.Items.Clear();
                c.Value = null;
                c.ErrorText = "";
            }
            _loading = false;
        }

        private void SetItem(DataGridViewRow row, Item it, ItemUnit unit)
        {
            _loading = true;
            // A fresh ItemRow drops every pricing and discount flag from the previous item. The
            // tax category comes from the item.
            row.Tag = new ItemRow { Item = it, SourceLineId = row.Tag is ItemRow ? ((ItemRow)row.Tag).SourceLineId : (int?)null, Category = it.TaxCategory };
            row.Cells["code"].Value = it.Code;
            row.Cells["item"].Value = it.Name(L.Arabic);
            row.Cells["code"].ErrorText = "";
            row.Cells["item"].ErrorText = "";
            SetUnits(row, it, unit == null ? (int?)null : unit.UnitId);
            // Quantity defaults to 1 only when the cell reads as zero, so a quantity the user
            // typed before choosing the item is kept.
            if (_grid.Columns.Contains("qty") && D(row.Cells["qty"].Value) == 0) row.Cells["qty"].Value = 1m;
            if (_grid.Columns.Contains("rate")) row.Cells["rate"].Value = it.VatRate;
            RowStock(row);
            // The flag is lowered before pricing because ApplyDefaultPrice brackets its own
            // writes, and RefreshSystemQty would return at once while it is set.
            _loading = false;
            ApplyDefaultPrice(row);
            if (_dt.Stock == StockEffect.Count) RefreshSystemQty();
            Recalc();
            Dirty();
            DataGridViewCell next = _grid.Columns.Contains("qty") ? row.Cells["qty"]
                : (_grid.Columns.Contains("counted") ? row.Cells["counted"] : null);
            // BeginInvoke moves focus only after the current grid event finishes. The check skips
            // the move if the form was closed or the row removed (Index below zero) in the
            // meantime.
            if (next != null)
                BeginInvoke((Action)(() => { if (!IsDisposed && row.Index >= 0) _grid.CurrentCell = next; }));
        }

        void OnUnitChanged(int rowIndex)
        {
            var row = _grid.Rows[rowIndex];
            ApplyDefaultPrice(row);
            Recalc();
            Dirty();
        }

        /// <summary>
        /// The price source depends on the document. Sales use PriceService with the party card's
        /// price basis, and with promotions also the line quantity and date, which may flag an
        /// offer. Other sides without price visibility get 0, documents with codes PI, PR and PO
        /// get the purchase default times the unit factor, and the rest get the stock default times
        /// the factor.
        /// </summary>
        void ApplyDefaultPrice(DataGridViewRow row)
        {
            if (!_grid.Columns.Contains("price")) return;
            var data = row.Tag as ItemRow;
            var u = RowUnit(row);
            if (data == null || data.Item == null || u == null) return;
            // Clearing TotalEntered makes the line price-driven again, so Reprice will revisit it.
            data.TotalEntered = false;
            var it = data.Item;
            decimal price;
            bool offer = false;
            var basis = S.SaleBasisFor(_partyCard == null ? null : _partyCard.PriceBasis);
            if (IsSalesSide)
                price = UsesItemPromotions ? Core.Services.PriceService.SalePrice(it, u, basis, LineQty(row), _date.Value, out offer)
                    : Core.Services.PriceService.SalePrice(it, u, basis);
            else if (!CanSeeDefaultPrice) price = 0m;
            else if (_dt.Code == "PI" || _dt.Code == "PR" || _dt.Code == "PO") price = it.PurchaseDefault * u.Factor;
            else price = it.StockDefault * u.Factor;
            // With VAT-inclusive entry the price is grossed up and rounded to 2 places: 10 at 15%
            // becomes 11.50. Otherwise it is rounded to 4 places.
            decimal val = _dt.HasVat && _inc.Checked ? Money.R2(price * (100 + it.VatRate) / 100m) : Money.R4(price);
            _loading = true;
            row.Cells["price"].Value = val;
            _loading = false;
            // AutoPrice marks rows whose price depends on quantity or date through an item offer
            // quantity; RepriceAll only touches these rows.
            data.AutoPrice = UsesItemPromotions && it.OfferQty > 0;
            data.Offer = offer;
            if (IsSalesSide)
            {
                // A missing party card counts as a 0% customer discount.
                decimal cust = _partyCard == null ? 0m : _partyCard.DiscountPct;
                data.AutoPct = UsesItemPromotions
                    ? Core.Services.PriceService.LineDiscountPct(it, cust, offer)
                    : Math.Max(0m, cust);
                // A positive automatic percent takes over the discount cell and clears any
                // user-entered flag. If the percent drops to zero, only a discount that was
                // automatic is reset to 0, and a user's own discount stays.
                if (data.AutoPct > 0)
                {
                    data.AutoDisc = true;
                    data.UserDisc = false;
                    ApplyAutoDiscount(row);
                }
                else if (data.AutoDisc)
                {
                    data.AutoDisc = false;
                    if (_grid.Columns.Contains("disc")) { _loading = true; row.Cells["disc"].Value = 0m; _loading = false; }
                }
            }
        }

        /// <summary>
        /// Runs only for draft documents with promotions. It recalculates once at the end rather
        /// than once per row.
        /// </summary>
        void RepriceAll()
        {
            if (!UsesItemPromotions || _doc == null || !_doc.IsDraft) return;
            bool changed = false;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var data = row.Tag as ItemRow;
                if (data != null && data.AutoPrice && data.Item != null) { Reprice(row); changed = true; }
            }
            if (changed) Recalc();
        }

        /// <summary>
        /// Falls back to 1 when there is no quantity column or the quantity is zero or negative, so
        /// tiered pricing always gets a positive quantity.
        /// </summary>
        decimal LineQty(DataGridViewRow row)
        {
            decimal q = _grid.Columns.Contains("qty") ? D(row.Cells["qty"].Value) : 0m;
            return q > 0 ? q : 1m;
        }

        /// <summary>
        /// Rows whose total was typed by the user are skipped. A discount the user entered is saved
        /// first and written back after repricing, because ApplyDefaultPrice may replace it with an
        /// automatic one and clear UserDisc.
        /// </summary>
        void Reprice(DataGridViewRow row)
        {
            var data = row.Tag as ItemRow;
            if (!UsesItemPromotions || data == null || data.Item == null || !data.AutoPrice || data.TotalEntered) return;
            bool kept = data.UserDisc && _grid.Columns.Contains("disc");
            decimal disc = kept ? D(row.Cells["disc"].Value) : 0m;
            ApplyDefaultPrice(row);
            if (kept)
            {
                data.AutoDisc = false;
                data.UserDisc = true;
                _loading = true;
                row.Cells["disc"].Value = disc;
                _loading = false;
            }
        }

        /// <summary>
        /// Discount is the rounded percent of quantity times price: 3 × 20 at 5% gives 3.00.
        /// </summary>
        void ApplyAutoDiscount(DataGridViewRow row)
        {
            var data = row.Tag as ItemRow;
            if (data == null || !data.AutoDisc || !_grid.Columns.Contains("disc")) return;
            decimal gross = D(row.Cells["qty"].Value) * D(row.Cells["price"].Value);
            _loading = true;
            row.Cells["disc"].Value = Money.R2(gross * data.AutoPct / 100m);
            _loading = false;
        }

        /// <summary>
        /// Compares the tax-exclusive unit price with the minimum scaled by the unit factor. At 15%
        /// VAT an entered 115 becomes 100, which passes a minimum of 50 with factor 2. A lower
        /// price only raises an error message; the price is not changed.
        /// </summary>
        void CheckMinPrice(DataGridViewRow row)
        {
            var data = row.Tag as ItemRow;
            var u = RowUnit(row);
            if (data == null || data.Item == null || u == null || data.Item.MinSalePrice <= 0) return;
            decimal p = D(row.Cells["price"].Value);
            decimal pTax = _inc.Checked ? p * 100m / (100m + data.Item.VatRate) : p;
            if (pTax < data.Item.MinSalePrice * u.Factor)
                Ui.Error(L.T("msg.belowMinPrice", Money.F(data.Item.MinSalePrice * u.Factor)));
        }

        /// <summary>
        /// Used only for count documents. Each item row's "sys" cell gets the on-hand quantity in
        /// the selected warehouse; with no warehouse chosen, no cell is written.
        /// </summary>
        void RefreshSystemQty()
        {
            if (_dt.Stock != StockEffect.Count || _loading) return;
            int? w = Ui.IntVal(_wh);
            var inv = new InventoryService(S);
            _loading = true;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var data = row.Tag as ItemRow;
                if (row.IsNewRow || data == null || data.Item == null || !w.HasValue) continue;
                row.Cells["sys"].Value = inv.OnHand(data.Item.Id, w.Value);
            }
            _loading = false;
            Recalc();
        }

        /// <summary>
        /// Matches the trimmed code exactly against the account list. If nothing matches, the
        /// picker opens with the typed text as its filter.
        /// </summary>
        void ResolveAccount(DataGridViewRow row, string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            var a = _leaves.FirstOrDefault(x => x.Code == code.Trim());
            if (a == null) Lookup(row.Index, code);
            else SetAccount(row, a);
        }

        /// <summary>
        /// Links the party whose account this is, if one exists, so party-level handling can use
        /// the line. Focus then moves to the description cell.
        /// </summary>
        void SetAccount(DataGridViewRow row, Account a)
        {
            var pt = new PartyService(S).ByAccount(a.Id);
            _loading = true;
            row.Tag = new AccRow { AccountId = a.Id, PartyId = pt == null ? (int?)null : pt.Id };
            row.Cells["acode"].Value = a.Code;
            row.Cells["aname"].Value = a.Name(L.Arabic);
            _loading = false;
            Recalc();
            Dirty();
            DataGridViewCell next = row.Cells["desc"];
            BeginInvoke((Action)(() => { if (!IsDisposed && row.Index >= 0) _grid.CurrentCell = next; }));
        }

        /// <summary>يفتح نافذة الاختيار للسطر المحدد، ويضيف سطرًا جديدًا إن كان المحدد سطر الإدخال الجديد.</summary>
        void Lookup(int rowIndex, string initial = null)
        {
            // Does nothing on a read-only grid. Any pending edit is committed first so the grid is
            // not mid-edit when a row is added or the picker opens.
            if (rowIndex < 0 || _grid.ReadOnly) return;
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            if (rowIndex >= _grid.Rows.Count || _grid.Rows[rowIndex].IsNewRow)
                rowIndex = _grid.Rows.Add();
            var row = _grid.Rows[rowIndex];
            if (_dt.Lines == LineKind.Items)
            {
                // رصيد الصنف من حركات المستودعات.
                var qty = S.Db.Query("SELECT ItemId, SUM(QtyIn-QtyOut) AS Q FROM StockMoves GROUP BY ItemId",
                    r => new KeyValuePair<int, decimal>(Db.I(r, "ItemId"), Db.D(r, "Q"))).ToDictionary(x => x.Key, x => x.Value);
                var items = new ItemService(S).List(true);
                var rows = items.Select(i => new object[] { i.Id, i.Code, i.Name(L.Arabic),
                    string.Join(" ", i.Units.Where(u => !string.IsNullOrEmpty(u.Barcode)).Select(u => u.Barcode)),
                    i.SalePrice, qty.ContainsKey(i.Id) ? qty[i.Id] : 0m }).ToList();
                int id = LookupDialog.Pick(this, L.T("frm.pickItem"),
                    new[] { "col.code", "col.item", "col.barcode", "col.salePrice", "col.onHand" },
                    new[] { ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Money, ColKind.Qty }, rows, initial);
                // An Id of zero or less is treated as a cancelled pick. The item is set with no
                // preferred unit.
                if (id > 0)
                    SetItem(row, new ItemService(S).Get(id), null);
            }
            else
            {
                // Account nature is shown through its localization key "nature." plus the stored
                // value.
                var rows = _leaves.Select(a => new object[] { a.Id, a.Code, a.Name(L.Arabic), L.T("nature." + a.Nature) }).ToList();
                int id = LookupDialog.Pick(this, L.T("frm.pickAccount"),
                    new[] { "col.accountCode", "col.account", "col.nature" }, new[] { ColKind.Text, ColKind.Text, ColKind.Text }, rows, initial);
                if (id > 0) SetAccount(row, _leaves.First(a => a.Id == id));
            }
        }

        void PickParty()
        {
            // Only active parties of the document's party kind are offered. Each balance is debit
            // minus credit on the party's account, with 0 when no entries exist.
            var list = new PartyService(S).List(_dt.PartyKind).Where(p => p.IsActive).ToList();
            var bal = S.Db.Query("SELECT AccountId, SUM(Debit-Credit) AS B FROM JournalEntries GROUP BY AccountId",
                r => new KeyValuePair<int, decimal>(Db.I(r, "AccountId"), Db.D(r, "B"))).ToDictionary(x => x.Key, x => x.Value);
            var rows = list.Select(p => new object[] { p.Id, p.Code, p.Name(L.Arabic), p.Mobile, p.VatNo, bal.ContainsKey(p.AccountId) ? bal[p.AccountId] : 0m }).ToList();
            int id = LookupDialog.Pick(this, L.T(_dt.PartyKind == "C" ? "frm.customers" : "frm.suppliers"),
                new[] { "col.code", "col.name", "col.mobile", "col.vatNo", "col.balance" },
                new[] { ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Money }, rows, _party.SelectedId == null ? _party.Box.Text.Trim() : "");
            if (id > 0) _party.SelectedId = id;
        }

        void AddParty()
        {
            // Opens a blank party card prefilled with the typed text. The new party is selected
            // only if the card was saved with an Id.
            using (var f = new PartyCardForm(_dt.PartyKind, 0, _party.SelectedId == null ? _party.Box.Text.Trim() : "", null))
            {
                if (f.ShowDialog(this) == DialogResult.OK && f.SavedId > 0)
                    _party.SelectedId = f.SavedId;
            }
        }

        void ShowRep(Document d)
        {
            int? v = d.SalesRepId;
            // A new, unsaved document with no rep takes the rep assigned to its party.
            if (v == null && d.Id == 0 && d.PartyId != null) v = SalesRepService.OfParty(S.Db, d.PartyId.Value);
            Ui.Select(_repb, v);
            // A rep missing from the list, such as an inactive one, is added with a stopped label,
            // or as "#" plus its Id if the record is gone, so a saved document still shows its
            // rep.
            if (v == null || _repb.Items.Cast<Ui.Opt>().Any(o => Equals(o.Value, v.Value))) return;
            var r = new SalesRepService(S).Get(v.Value);
            _repb.Items.Add(new Ui.Opt(v.Value, (r == null ? "#" + v.Value : r.Code + " - " + r.Name(L.Arabic))
                + " (" + L.T("status.stopped") + ")"));
            Ui.Select(_repb, v.Value);
        }

        void RepFromParty()
        {
            // Only a draft document using reps, with the rep box enabled and a party chosen,
            // follows the party's rep.
            if (!_useRep || !_doc.IsDraft || !_repb.Enabled || _party.SelectedId == null) return;
            Ui.Select(_repb, SalesRepService.OfParty(S.Db, _party.SelectedId.Value));
        }

        void LoadPartyCard()
        {
            // The cached party card supplies the price basis and customer discount that
            // ApplyDefaultPrice uses.
            _partyCard = _party.SelectedId == null ? null : new PartyService(S).Get(_party.SelectedId.Value);
        }

        void UpdatePartyInfo()
        {
            int? id = _party.SelectedId;
            if (id == null || _dt.PartyKind == null)
            {
                // With no party, customer documents that have a pay mode show the walk-in label
                // and others show nothing.
                _partyInfo.Text = _dt.PartyKind == "C" && _dt.HasPayMode ? L.T("lbl.walkIn") : "";
                ShowInvoiceKind();
                return;
            }
            var p = new PartyService(S).Get(id.Value);
            decimal b = new PartyService(S).Balance(p.Id);
            // The balance is shown as a magnitude with a debit label when zero or positive and a
            // credit label when negative.
            _partyInfo.Text = L.T("lbl.balance") + ": " + Money.F(Math.Abs(b))
                + " " + (b >= 0 ? L.T("lbl.dr") : L.T("lbl.cr"))
                + (string.IsNullOrEmpty(p.VatNo) ? "" : "    " + L.T("lbl.vatNo") + ": " + p.VatNo)
                + (p.CreditLimit > 0 ? "    " + L.T("lbl.creditLimit") + ": " + Money.F(p.CreditLimit) : "");
            // Warning colour appears only when a positive credit limit is exceeded: a limit of
            // 1000 and a balance of 1200 warns.
            _partyInfo.ForeColor = p.CreditLimit > 0 && b > p.CreditLimit ? Ui.Warn : Color.DimGray;
            ShowInvoiceKind();
        }

        void OnPayChanged()
        {
            if (!_dt.HasPayMode) return;
            string p = Ui.StrVal(_pay);
            // The cash/bank box is locked for pay mode "R" and for documents that are no longer
            // drafts.
            _cb.Enabled = p != "R" && (_doc == null || _doc.IsDraft);
            SalesPayChanged();
            // While loading, the stored cash/bank choice is kept; only the enabled state and the
            // sales handler are updated.
            if (_loading) return;
            // نوع الدفع يختار الصندوق أو البنك المناسب له إن لم يناسبه المختار حاليًا.
            var all = new MasterService(S).CashBanks();
            // Modes "K" and "T" prefer the first entry of kind "B", and other modes the first of
            // kind "C". Sales in mode "K" prefer the clearing default box when it exists.
            var keep = p == "K" || p == "T"
                ? all.FirstOrDefault(c => c.Kind == "B") : all.FirstOrDefault(c => c.Kind == "C");
            int? clr = p == "K" && _dt.Group == "sales" ? ClearingService.DefaultBox(S.Db, "K") : null;
            if (clr != null)
            {
                var pref = all.FirstOrDefault(c => c.Id == clr.Value);
                if (pref != null) keep = pref;
            }
            var cur = all.FirstOrDefault(c => c.Id == Ui.IntVal(_cb));
            // The current choice is replaced only when nothing valid is selected, or when its
            // being kind "C" does not agree with the mode being "C".
            if (keep != null && (cur == null || (p == "C") != (cur.Kind == "C")))
                Ui.Select(_cb, keep.Id);
        }
    }
}
