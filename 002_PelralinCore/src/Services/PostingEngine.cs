using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // Posts a document to journal + stock — never financial columns
    // the user typed: the engine computes, the document records.
    internal sealed class PostingEngine
    {
        private readonly Session _s;
        private readonly Document _d;
        private readonly InventoryService _inv;
        private readonly AccountService _acc;
        /// <summary>
        /// Caches account ids by system key so each key is looked up through AccountService at most
        /// once per engine instance; Sys fills it lazily.
        /// </summary>
        private readonly Dictionary<string, int> _sys = new Dictionary<string, int>();
        /// <summary>
        /// Running line number for this document's journal rows; it grows only when JE actually
        /// inserts a row, so dropped zero rows leave no gaps.
        /// </summary>
        private int _ln;
        // Per-line cost-center / project override (vouchers)
        private int? _cc;
        private int? _pj;
        /// <summary>
        /// Allocation basis copied onto each journal row; when no line override is set it is stored
        /// as an empty string, not null.
        /// </summary>
        private string _ab;
        // item → [componentItem → net units per outer unit]
        internal Dictionary<int, List<KeyValuePair<int, decimal>>> Components;
        private Db Db { get { return _s.Db; } }

        /// <summary>
        /// The engine owns one InventoryService for the whole posting; Run reads the cost variance
        /// from that same instance, so every stock move must go through _inv for the variance to be
        /// caught.
        /// </summary>
        public PostingEngine(Session s, Document d) { _s = s; _d = d; _inv = new InventoryService(s); _acc = new AccountService(s); }

        /// <summary>
        /// Returns the account id for a system key, using the cache first; a missing key surfaces
        /// from AccountService.BySystemKey on first use.
        /// </summary>
        private int Sys(string key)
        {
            int id;
            if (!_sys.TryGetValue(key, out id)) { id = _acc.BySystemKey(key).Id; _sys[key] = id; }
            return id;
        }

        /// <summary>
        /// Writes one journal row with exactly one non-zero side; callers may pass negative or
        /// two-sided amounts and rely on this method to normalise them after rounding to two
        /// decimals.
        /// </summary>
        private void JE(int accountId, decimal dr, decimal cr, int? partyId, string desc)
        {
            dr = Money.R2(dr); cr = Money.R2(cr);
            // Rows that round to zero on both sides are dropped entirely, so callers can post
            // optional amounts (VAT, cost, prepaid) without checking them first.
            if (dr == 0 && cr == 0) return;
            // A negative column would flip the natural-side arithmetic
            // in the ledger (credit-positive accounts go negative) —
            // fold it to the opposite column instead.
            if (dr < 0) { cr -= dr; dr = 0; }
            if (cr < 0) { dr -= cr; cr = 0; }
            // Both sides still positive: only the net survives. Example: dr 10, cr 4 gives dr 6,
            // cr 0; dr 4, cr 4 nets to zero and nothing is inserted.
            if (dr != 0 && cr != 0)
            {
                decimal net = dr - cr;
                dr = net > 0 ? net : 0; cr = net < 0 ? -net : 0;
                if (dr == 0 && cr == 0) return;
            }
            // The row takes the document date without time, the line override for cost center and
            // project when set (vouchers and journals), otherwise the document header's values,
            // and Title when no description is given.
            Db.Insert("JournalEntries", new Row()
                .Set("DocumentId", _d.Id).Set("EntryDate", _d.DocDate.Date).Set("AccountId", accountId)
                .Set("PartyId", Db.N(partyId))
                .Set("Debit", dr).Set("Credit", cr)
                .Set("Description", desc ?? Title).Set("IsReversal", false)
                .Set("LineNum", ++_ln)
                .Set("CostCenterId", Db.N(_cc ?? _d.CostCenterId))
                .Set("ProjectId", Db.N(_pj ?? _d.ProjectId))
                .Set("AllocBasis", _ab ?? ""));
        }

        /// <summary>
        /// Default description for rows and the suffix of VAT and payment memos; the type name is
        /// always taken in Arabic, while the number label goes through L.T.
        /// </summary>
        private string Title { get { return _d.Type.Name(L.Arabic) + " " + L.T("lbl.no") + " " + _d.DocNo; } }
        private int PartyAccount(int partyId) { return Db.ScalarInt("SELECT AccountId FROM Parties WHERE Id=?", partyId); }

        private int CashBankAccount()
        {
            // Requires the document to carry a cash/bank id; Value throws
            // InvalidOperationException when it is null.
            return Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", _d.CashBankId.Value);
        }

        /// <summary>
        /// The settlement side of sales, purchases and debit notes: PayMode "R" settles through the
        /// party's own account, every other mode through the header cash/bank account.
        /// </summary>
        private int PayAccount()
        {
            if (_d.PayMode == "R") return PartyAccount(_d.PartyId.Value);
            return CashBankAccount();
        }

        /// <summary>
        /// Queried on every call with no caching; an item counts as stock only when its ItemType is
        /// "S", and a missing item yields false.
        /// </summary>
        private bool IsStock(int itemId)
        {
            return Convert.ToString(Db.Scalar("SELECT ItemType FROM Items WHERE Id=?", itemId))
                   == "S";
        }

        // An item's revenue posts to its category's revenue account —
        // without one, service revenue lands in merchandise sales.
        private int RevenueAccount(int itemId)
        {
            // The inner join returns nothing for an item without a category, which falls through
            // to the fallbacks below.
            object r = Db.Scalar(
                "SELECT c.RevenueAccountId FROM Items i INNER JOIN Categories c ON c.Id=i.CategoryId WHERE i.Id=?",
                itemId);
            if (r != null && Convert.ToInt32(r) > 0) return Convert.ToInt32(r);
            // No category revenue account — a service line falls back to
            // the service revenue account when one exists; stock lines
            // keep the primary Sales account.
            if (!IsStock(itemId))
            {
                // Looked up directly rather than through Sys, so a missing service revenue account
                // is tolerated instead of failing the posting.
                object fallback = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "SERVICE_REV");
                if (fallback != null) return Convert.ToInt32(fallback);
            }
            return Sys("SALES");
        }

        /// <summary>
        /// Only UnitCost, CostAmount and BaseQty are persisted, with UnitCost rounded to four
        /// places; any other in-memory line change made here is not saved.
        /// </summary>
        private void SaveLineCost(DocLine l)
        {
            Db.Execute("UPDATE DocLines SET UnitCost=?, CostAmount=?, BaseQty=? WHERE Id=?",
                       Money.R4(l.UnitCost), l.CostAmount, l.BaseQty, l.Id);
        }

        /// <summary>
        /// Dispatches on DocType, then posts any cost variance the inventory moves produced and
        /// checks the document balances; an unknown type throws before anything is posted.
        /// </summary>
        public void Run()
        {
            switch (_d.DocType)
            {
                case "SI": Sales(false); break;
                case "SR": Sales(true); break;
                case "SD": DebitNote(); break;
                case "PI": Purchase(false); break;
                case "PR": Purchase(true); break;
                case "OS":
                case "AI": StockIn(); break;
                case "AO": StockOut(); break;
                case "TR": Transfer(); break;
                case "SC": Stocktake(); break;
                case "RV":
                case "PV": Voucher(); break;
                case "JV":
                case "OB":
                case "YC":
                case "VR": Journal(); break;
                default: throw new InvalidOperationException("No posting rule for " + _d.DocType);
            }
            // Variance accumulated by _inv during this document's moves. A positive value debits
            // COGS and credits inventory; a negative one, say -3, is folded by JE into a COGS
            // credit of 3 and an inventory debit of 3.
            decimal v = _inv.TakeVariance();
            if (v != 0)
            {
                JE(Sys("COGS"), v, 0, null, L.T("lbl.costVariance"));
                JE(Sys("INVENTORY"), 0, v, null, L.T("lbl.costVariance"));
            }
            DocumentService.Fail("afterJournal");
            // Runs after the variance rows so the balance check covers every row this engine
            // wrote.
            new DocumentService(_s).AssertBalanced(_d.Id);
        }

        private void Sales(bool isReturn)
        {
            // Prepayment documents skip item costing entirely and post through Advance.
            if (_d.IsAdvance) { Advance(isReturn); return; }
            int? customer = _d.PartyId;
            decimal net = 0, vat = 0, cost = 0;
            // Revenue is grouped per account in a sorted map, so the credit rows come out in
            // ascending account-id order and one row per account.
            var revByAcct = new SortedDictionary<int, decimal>();
            DocumentService svcRefs = isReturn && _d.SourceDocId != null ? new DocumentService(_s) : null;
            // The source document is loaded only for a return that names one; it supplies the
            // original lines whose costs the return restores.
            Document original = isReturn && _d.SourceDocId != null ? svcRefs.Get(_d.SourceDocId.Value) : null;
            foreach (DocLine l in _d.Lines)
            {
                net += l.NetAmount;
                vat += l.VatAmount;
                // Returns do not split revenue by account; they debit SALES_RET with the summed
                // net below.
                if (!isReturn)
                {
                    int revenueAccount = RevenueAccount(l.ItemId.Value);
                    decimal cur;
                    revByAcct.TryGetValue(revenueAccount, out cur);
                    revByAcct[revenueAccount] = cur + l.NetAmount;
                }
                // Components of a built item, when known
                List<KeyValuePair<int, decimal>> pend = null;
                // pend stays null unless Components was assigned and lists this item.
                if (Components != null) Components.TryGetValue(l.ItemId.Value, out pend);
                if (isReturn && !_d.ValueOnly)
                {
                    // Restore the exact original cost, even after the
                    // same item was purchased again at a different
                    // price: the return credits the consumption layers
                    // the sale took, proportionally to the returned
                    // base quantity.
                    DocLine orig = (original != null && l.SourceLineId != null)
                        ? original.Lines.Find(delegate(DocLine x) { return x.Id == l.SourceLineId.Value; }) : null;
                    // Reads the stock moves the original sale made for that line on items other
                    // than the line's own item, which is how component consumption was recorded;
                    // the ternary keeps the query from running when no original line was found.
                    var consumed = orig == null ? null : Db.Query(
                        "SELECT ItemId, WarehouseId, QtyOut, UnitCost, CostAmount FROM StockMoves " +
                        "WHERE DocumentId=? AND LineId=? AND IsReversal=False AND QtyOut>0 AND ItemId<>?",
                        r => new { Item = Db.I(r, "ItemId"), Wh = Db.I(r, "WarehouseId"),
                                   Q = Db.D(r, "QtyOut"), Uc = Db.D(r, "UnitCost"), Amt = Db.D(r, "CostAmount") },
                        original.Id, orig.Id, orig.ItemId.Value);
                    if (consumed != null && consumed.Count > 0)
                    {
                        // Scales every consumed layer by the returned share. Example: original
                        // BaseQty 10, returned 4 gives ratio 0.4; a layer of 20 units costing 100
                        // comes back as 8 units costing 40 at the original unit cost.
                        decimal ratio = orig.BaseQty == 0 ? 0 : l.BaseQty / orig.BaseQty;
                        decimal lc = 0;
                        foreach (var c in consumed)
                            lc += _inv.In(_d.Id, l.Id, _d.DocDate, c.Item, c.Wh,
                                          Money.R4(c.Q * ratio), c.Uc, Money.R2(c.Amt * ratio));
                        l.CostAmount = lc;
                        l.UnitCost = l.BaseQty == 0 ? 0 : lc / l.BaseQty;
                        // continue skips the plain-item branch below, so the line is not costed
                        // twice.
                        cost += lc; SaveLineCost(l); continue;
                    }
                    // No original line: the components return to stock at
                    // their current average cost.
                    if (orig == null && pend != null && pend.Count > 0)
                    {
                        decimal lc = 0;
                        foreach (var comp in pend)
                            lc += _inv.In(_d.Id, l.Id, _d.DocDate, comp.Key, _d.WarehouseId.Value,
                                          Money.R4(comp.Value * l.BaseQty), _inv.AvgCost(comp.Key));
                        l.CostAmount = lc;
                        l.UnitCost = l.BaseQty == 0 ? 0 : lc / l.BaseQty;
                        cost += lc; SaveLineCost(l); continue;
                    }
                }
                // A built item's sale moves the component stock and posts
                // COGS on the components, never on the item itself — which
                // does not go through its warehouse at all.
                if (!isReturn && pend != null && pend.Count > 0)
                {
                    decimal lc = 0;
                    foreach (KeyValuePair<int, decimal> comp in pend)
                    {
                        decimal unitCost;
                        lc += _inv.Out(_d.Id, l.Id, _d.DocDate, comp.Key, _d.WarehouseId.Value,
                                       Money.R4(comp.Value * l.BaseQty), out unitCost);
                    }
                    l.CostAmount = lc;
                    l.UnitCost = l.BaseQty == 0 ? 0 : lc / l.BaseQty;
                    cost += lc; SaveLineCost(l); continue;
                }
                if (IsStock(l.ItemId.Value))
                {
                    // A value-only return moves no stock.
                    if (isReturn && _d.ValueOnly) continue;
                    if (!isReturn)
                    {
                        decimal uc;
                        l.CostAmount = _inv.Out(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, l.BaseQty, out uc);
                        l.UnitCost = uc;
                    }
                    else
                    {
                        // The return's cost is the original line's unit cost,
                        // or today's average when there is no original line.
                        DocLine orig = (original != null && l.SourceLineId != null)
                            ? original.Lines.Find(delegate(DocLine x) { return x.Id == l.SourceLineId.Value; }) : null;
                        // A return line linked to the original sale reuses its unit cost; an
                        // unlinked one comes back at the item's current average cost.
                        l.UnitCost = orig != null ? orig.UnitCost : _inv.AvgCost(l.ItemId.Value);
                        l.CostAmount = _inv.In(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value,
                            l.BaseQty, l.UnitCost);
                    }
                    cost += l.CostAmount;
                    SaveLineCost(l);
                }
            }
            // Evaluated for every sale, including PayMode "M", so the header must still resolve a
            // settlement account.
            int paySide = PayAccount();
            // A store sale's cash/card takings go to the drawer, not the party.
            int? cash = (_d.PayMode == "R") ? customer : (int?)null;
            if (!isReturn)
            {
                // With PayMode "M" the single settlement row is replaced by one row per payment,
                // each hitting the account of its own cash/bank box.
                if (_d.PayMode == "M")
                {
                    // Each leg lands in its own box — the cashier's per-drawer
                    // handover depends on the takings going to the drawer they
                    // were taken from, not to whichever box carries the doc header.
                    foreach (DocPayment p in _d.Payments)
                    {
                        int bankAccount = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", p.CashBankId);
                        JE(bankAccount, p.Amount, 0, null, L.T("pay." + p.PayMode) + " — " + Title);
                    }
                }
                else
                    JE(paySide, _d.Total, 0, cash, null);
                // JE drops zero rows, so a sale with no stock lines writes no COGS or inventory
                // rows and a VAT-free sale writes no VAT row.
                foreach (KeyValuePair<int, decimal> kv in revByAcct) JE(kv.Key, 0, kv.Value, null, null);
                JE(Sys("VAT_OUT"), 0, vat, null, L.T("lbl.vatOf") + " " + Title);
                JE(Sys("COGS"), cost, 0, null, null);
                JE(Sys("INVENTORY"), 0, cost, null, null);
                // Prepayments deducted on this invoice are released from the advance liability
                // only on sales, never on returns.
                DeductAdvances();
            }
            else
            {
                // The return debits SALES_RET with the total net of all lines and VAT_OUT with the
                // VAT, then credits the settlement side mirroring the sale.
                JE(Sys("SALES_RET"), net, 0, null, null);
                JE(Sys("VAT_OUT"), vat, 0, null, L.T("lbl.vatOf") + " " + Title);
                if (_d.PayMode == "M")
                {
                    foreach (DocPayment p in _d.Payments)
                    {
                        int bankAccount = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", p.CashBankId);
                        JE(bankAccount, 0, p.Amount, null, L.T("pay." + p.PayMode) + " — " + Title);
                    }
                }
                else
                    JE(paySide, 0, _d.Total, cash, null);
                // A prepaid amount on the return is credited back to the customer's own account
                // with the customer attached.
                if (_d.Prepaid != 0)
                    JE(PartyAccount(_d.PartyId.Value), 0, _d.Prepaid, _d.PartyId,
                       L.T("lbl.advanceCredited") + " " + Title);
                // The restored cost reverses the sale's pair: inventory debited, COGS credited.
                JE(Sys("INVENTORY"), cost, 0, null, null);
                JE(Sys("COGS"), 0, cost, null, null);
            }
        }

        // A prepayment takes its own side of the entry: the money is a
        // liability to the customer, never revenue or a cost.
        private void Advance(bool isReturn)
        {
            // Net and VAT are summed over all lines; no line is costed and no stock moves.
            decimal net = Enumerable.Sum(_d.Lines, l => l.NetAmount);
            decimal vat = Enumerable.Sum(_d.Lines, l => l.VatAmount);
            // The liability account comes from AdvanceService, not from a system key.
            int advAccount = new AdvanceService(_s).Account();
            int paySide = PayAccount();
            int? cash = (_d.PayMode == "R") ? _d.PartyId : (int?)null;
            string memo = L.T("lbl.advanceOf") + " " + Title;
            if (!isReturn)
            {
                if (_d.PayMode == "M")
                {
                    // A customer prepayment lands in each tender's own drawer,
                    // so the handover reconciles per box like every other leg.
                    foreach (DocPayment p in _d.Payments)
                    {
                        int bankAccount = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", p.CashBankId);
                        JE(bankAccount, p.Amount, 0, null, L.T("pay." + p.PayMode) + " — " + Title);
                    }
                }
                else
                    JE(paySide, _d.Total, 0, cash, null);
                // The receipt credits the advance liability with the net and VAT_OUT with the VAT,
                // against the settlement debit of the full Total.
                JE(advAccount, 0, net, null, memo);
                JE(Sys("VAT_OUT"), 0, vat, null, L.T("lbl.vatOf") + " " + Title);
                return;
            }
            // A prepayment return reverses the same three sides: liability and VAT debited,
            // settlement credited.
            JE(advAccount, net, 0, null, memo);
            JE(Sys("VAT_OUT"), vat, 0, null, L.T("lbl.vatOf") + " " + Title);
            if (_d.PayMode == "M")
            {
                foreach (DocPayment p in _d.Payments)
                {
                    int bankAccount = Db.ScalarInt("SELECT AccountId FROM CashBanks WHERE Id=?", p.CashBankId);
                    JE(bankAccount, 0, p.Amount, null, L.T("pay." + p.PayMode) + " — " + Title);
                }
            }
            else
                JE(paySide, 0, _d.Total, cash, null);
        }

        // A deducted prepayment releases the customer liability and its
        // output VAT, grouped by the prepayment document.
        private void DeductAdvances()
        {
            // Nothing to release when the invoice carries no deducted advances.
            if (_d.Advances == null || _d.Advances.Count == 0) return;
            int advAccount = new AdvanceService(_s).Account();
            // Rows sharing a prepayment document post as one pair. Example: two rows for the same
            // prepayment with nets 100 and 50 and VAT 15 and 7.5 debit the liability 150 and
            // VAT_OUT 22.5 once.
            foreach (var grp in _d.Advances.GroupBy(delegate(DocAdvance a) { return a.AdvanceDocId; }))
            {
                string memo = L.T("lbl.advanceDeducted") + " " + L.T("lbl.no") + " " +
                              Db.ScalarInt("SELECT DocNo FROM Documents WHERE Id=?", grp.Key);
                JE(advAccount, Enumerable.Sum(grp, delegate(DocAdvance a) { return a.NetAmount; }),
                   0, null, memo);
                JE(Sys("VAT_OUT"), Enumerable.Sum(grp, delegate(DocAdvance a) { return a.VatAmount; }),
                   0, null, L.T("lbl.vatOf") + " " + memo);
            }
        }

        // A debit note: the total debits the pay side; each line's revenue
        // account and the output VAT are credited.
        private void DebitNote()
        {
            // Unlike a sale, no line is costed or moves stock; only revenue and VAT are credited.
            decimal vat = 0;
            var byAcct = new SortedDictionary<int, decimal>();
            foreach (DocLine l in _d.Lines)
            {
                vat += l.VatAmount;
                // Each line credits the item's revenue account — its
                // category's account when one is set, sales otherwise.
                int acct = RevenueAccount(l.ItemId.Value);
                decimal cur;
                byAcct.TryGetValue(acct, out cur);
                byAcct[acct] = cur + l.NetAmount;
            }
            // The whole Total is debited to the settlement side, with the party attached only when
            // it is the party's own account.
            JE(PayAccount(), _d.Total, 0, _d.PayMode == "R" ? _d.PartyId : (int?)null, null);
            foreach (KeyValuePair<int, decimal> kv in byAcct)
                JE(kv.Key, 0, kv.Value, null, null);
            JE(Sys("VAT_OUT"), 0, vat, null, L.T("lbl.vatOf") + " " + Title);
        }

        private void Purchase(bool isReturn)
        {
            int? supplier = _d.PartyId;
            decimal stockValue = 0, expense = 0, vatIn = 0, inventoryCost = 0;
            // Import VAT counts only on documents DocumentService classes as imports.
            decimal importVat = DocumentService.IsImportDoc(_d) ? _d.ImportVatAmount : 0;
            // Non-recoverable import VAT is capitalised into cost instead of being claimed as
            // input VAT.
            bool noRecover = importVat != 0 && _d.VatNonRecoverable;
            // Used both to split customs VAT and, on returns, to choose where non-recoverable
            // import VAT reverses.
            bool stockPresent = _d.Lines.Any(delegate(DocLine x) { return IsStock(x.ItemId.Value); });
            // Landed cost (freight/insurance) and the stock's share of
            // unrecoverable customs VAT are spread over the stock lines
            // by their value.
            var allocated = new Dictionary<DocLine, decimal>();
            // Landed cost and customs capitalisation apply to purchases only; returns take stock
            // out at issued cost instead.
            decimal landed = (!isReturn && _d.LandedCost > 0) ? _d.LandedCost : 0;
            decimal customsVat = (!isReturn && noRecover) ? importVat : 0;
            decimal customsStock = 0;
            // The stock share of customs VAT follows the same value basis as the lines. Example:
            // customs VAT 90, stock basis 200, total basis 300 gives 60 to stock and 30 to
            // expense; if every line is stock or the basis is zero, all 90 go to stock.
            if (customsVat != 0 && stockPresent)
            {
                Func<DocLine, decimal> basisOf = delegate(DocLine x) { return x.NetAmount + (x.VatNonRecoverable ? x.VatAmount : 0); };
                decimal stockBasis = _d.Lines.Where(delegate(DocLine x) { return IsStock(x.ItemId.Value); }).Sum(basisOf);
                decimal allBasis = _d.Lines.Sum(basisOf);
                customsStock = allBasis == 0 || stockBasis == allBasis
                    ? customsVat
                    : Money.R2(customsVat * stockBasis / allBasis);
            }
            decimal customsExpense = customsVat - customsStock;
            decimal extra = landed + customsStock;
            // The last stock line takes the remainder so the shares sum exactly to extra. Example:
            // 100 over three equal lines gives 33.33, 33.33, 33.34; with zero basis it splits
            // evenly by line count.
            if (extra > 0)
            {
                var stockLines = _d.Lines.Where(delegate(DocLine x) { return IsStock(x.ItemId.Value); }).ToList();
                decimal basisTotal = stockLines.Sum(delegate(DocLine x) { return x.NetAmount + (x.VatNonRecoverable ? x.VatAmount : 0); });
                decimal assigned = 0;
                for (int i = 0; i < stockLines.Count; i++)
                {
                    DocLine l = stockLines[i];
                    decimal basis = l.NetAmount + (l.VatNonRecoverable ? l.VatAmount : 0);
                    decimal share = i == stockLines.Count - 1 ? extra - assigned
                        : (basisTotal == 0 ? Money.R2(extra / stockLines.Count) : Money.R2(extra * basis / basisTotal));
                    allocated[l] = share;
                    assigned += share;
                }
            }
            foreach (DocLine l in _d.Lines)
            {
                // A line's acquisition value is its net, plus its VAT when that VAT is
                // non-recoverable, plus its allocated landed and customs share.
                decimal lineArr = l.NetAmount + (l.VatNonRecoverable ? l.VatAmount : 0);
                decimal share;
                if (allocated.TryGetValue(l, out share)) lineArr += share;
                // Only recoverable line VAT is claimed; non-recoverable VAT is already inside
                // lineArr.
                if (!l.VatNonRecoverable) vatIn += l.VatAmount;
                // Non-stock lines go to purchase expense in full and never touch inventory.
                if (!IsStock(l.ItemId.Value)) expense += lineArr;
                else
                {
                    stockValue += lineArr;
                    if (!isReturn)
                    {
                        // Unit cost is the full acquisition value per base unit; lineArr is also
                        // passed as the amount, keeping rounding of the unit cost out of the
                        // inventory total.
                        l.UnitCost = l.BaseQty == 0 ? 0 : Money.R4(lineArr / l.BaseQty);
                        l.CostAmount = _inv.In(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, l.BaseQty, l.UnitCost, lineArr);
                        // Must follow In, because it stamps the inbound moves In just wrote for
                        // this line.
                        StampBatch(l);
                        // Latest buy price per base unit.
                        Db.Execute("UPDATE Items SET LastPurchasePrice=? WHERE Id=?",
                                   Money.R4(l.UnitPrice / (l.Factor == 0 ? 1 : l.Factor)), l.ItemId.Value);
                    }
                    else
                    {
                        // A purchase return takes the stock out at its issued
                        // cost — never rewritten through the global average.
                        decimal uc;
                        l.CostAmount = _inv.Out(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, l.BaseQty, out uc);
                        l.UnitCost = uc;
                    }
                    // Inventory is posted with the moves' cost amounts; on returns these can
                    // differ from stockValue.
                    inventoryCost += l.CostAmount;
                    SaveLineCost(l);
                }
            }
            // The non-stock share of customs VAT is expensed together with the non-stock lines.
            expense += customsExpense;
            int paySide = PayAccount();
            int? pay = (_d.PayMode == "R") ? supplier : (int?)null;
            string impMemo = importVat == 0 ? null : L.T("imp.vatOf." + _d.ImportVat) + " — " + Title;
            if (!isReturn)
            {
                // Inventory, expense and recoverable VAT are debited against the settlement side
                // credited with the document Total.
                JE(Sys("INVENTORY"), inventoryCost, 0, null, null);
                JE(Sys("PURCH_EXP"), expense, 0, null, null);
                JE(Sys("VAT_IN"), vatIn, 0, null, L.T("lbl.vatOf") + " " + Title);
                JE(paySide, 0, _d.Total, pay, null);
                if (landed > 0)
                {
                    // The credit for landed cost goes to the header's landed-cost account, tagged
                    // with the party owning that account when one exists, otherwise no party.
                    int? fpParty = Db.Query("SELECT Id FROM Parties WHERE AccountId=?",
                        r => (int?)Db.I(r, "Id"), _d.LandedAccountId.Value).FirstOrDefault();
                    JE(_d.LandedAccountId.Value, 0, landed, fpParty, L.T("lbl.landedCost") + " — " + Title);
                }
                if (importVat != 0)
                {
                    // Recoverable import VAT is claimed here; non-recoverable import VAT is
                    // already inside inventory and expense.
                    if (!noRecover) JE(Sys("VAT_IN"), importVat, 0, null, impMemo);
                    if (_d.ImportVat == "CUS")
                    {
                        // The payable is the collector on file, never the
                        // importing supplier or the forwarder.
                        int? cusParty = Db.Query("SELECT Id FROM Parties WHERE AccountId=?",
                            r => (int?)Db.I(r, "Id"), _d.ImportVatAccountId.Value).FirstOrDefault();
                        // The offsetting credit goes to the header's import VAT account with its
                        // owning party; any other ImportVat mode credits VAT_OUT instead.
                        JE(_d.ImportVatAccountId.Value, 0, importVat, cusParty, impMemo);
                    }
                    else
                        JE(Sys("VAT_OUT"), 0, importVat, null, impMemo);
                }
            }
            else
            {
                // The return mirrors the purchase: settlement debited, VAT, inventory and expense
                // credited.
                JE(paySide, _d.Total, 0, pay, null);
                JE(Sys("VAT_IN"), 0, vatIn, null, L.T("lbl.vatOf") + " " + Title);
                JE(Sys("INVENTORY"), 0, inventoryCost, null, null);
                JE(Sys("PURCH_EXP"), 0, expense, null, null);
                // The difference between the returned stock's purchase value
                // and its issued cost goes to cost of sales.
                decimal v = stockValue - inventoryCost;
                // Example: returned stock worth 500 at purchase value but issued at 480 gives v
                // 20, credited to COGS; an issued cost above purchase value is debited instead.
                JE(Sys("COGS"), v < 0 ? -v : 0, v > 0 ? v : 0, null, L.T("lbl.priceVariance"));
                if (importVat != 0)
                {
                    // Import VAT reverses with VAT_OUT debited; the credit goes to VAT_IN when
                    // recoverable, otherwise to COGS when the document has stock lines or to
                    // purchase expense when it has none.
                    JE(Sys("VAT_OUT"), importVat, 0, null, impMemo);
                    JE(!noRecover ? Sys("VAT_IN") : Sys(stockPresent ? "COGS" : "PURCH_EXP"),
                       0, importVat, null, impMemo);
                }
            }
        }

        private void StampBatch(DocLine l)
        {
            // Lines with neither a batch number nor an expiry date are left untouched.
            if (l.ExpiryDate == null && string.IsNullOrWhiteSpace(l.BatchNo)) return;
            // Only this line's inbound moves are stamped; a null batch is written as an empty
            // string and a missing expiry as a database null.
            Db.Execute("UPDATE StockMoves SET BatchNo=?, ExpiryDate=? WHERE DocumentId=? AND LineId=? AND QtyIn>0",
                (l.BatchNo ?? "").Trim(), l.ExpiryDate.HasValue ? (object)l.ExpiryDate.Value.Date : DBNull.Value, _d.Id, l.Id);
        }

        private void StockIn()
        {
            decimal cost = 0;
            foreach (DocLine l in _d.Lines)
            {
                if (!IsStock(l.ItemId.Value)) continue;
                // Unit cost is the price per base unit; a zero factor uses the price as is, and a
                // non-positive result falls back to the item's average cost.
                decimal unit = l.Factor == 0 ? l.UnitPrice : l.UnitPrice / l.Factor;
                if (unit <= 0) unit = _inv.AvgCost(l.ItemId.Value);
                l.UnitCost = Money.R4(unit);
                l.CostAmount = _inv.In(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, l.BaseQty, l.UnitCost);
                StampBatch(l);
                cost += l.CostAmount;
                SaveLineCost(l);
            }
            JE(Sys("INVENTORY"), cost, 0, null, null);
            // Document type "OS" is offset against OPENING, every other stock-in against INV_ADJ.
            JE(Sys(_d.DocType == "OS" ? "OPENING" : "INV_ADJ"), 0, cost, null, null);
        }

        private void StockOut()
        {
            decimal cost = 0;
            foreach (DocLine l in _d.Lines)
            {
                if (!IsStock(l.ItemId.Value)) continue;
                decimal unitCost;
                // Stock leaves at the cost _inv reports for the issued layers; the line records
                // that cost rather than any typed price.
                l.CostAmount = _inv.Out(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, l.BaseQty, out unitCost);
                l.UnitCost = unitCost;
                cost += l.CostAmount;
                SaveLineCost(l);
            }
            // The issued cost is debited to INV_ADJ and credited to inventory.
            JE(Sys("INV_ADJ"), cost, 0, null, null);
            JE(Sys("INVENTORY"), 0, cost, null, null);
        }

        private void Transfer()
        {
            // Value-neutral: OUT at the source's own layer costs, IN
            // restoring that same value — zero journal postings.
            foreach (DocLine l in _d.Lines)
            {
                if (!IsStock(l.ItemId.Value)) continue;
                // The average is captured before the move so it can be put back if the two-leg
                // transfer shifts it.
                decimal avg = _inv.AvgCost(l.ItemId.Value);
                decimal uc;
                l.CostAmount = _inv.Out(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, l.BaseQty, out uc);
                l.UnitCost = uc;
                // The inbound leg is written straight into StockMoves rather than through _inv.In,
                // carrying the same unit cost and amount to ToWarehouseId.
                Db.Insert("StockMoves", new Row().Set("DocumentId", _d.Id).Set("LineId", l.Id).Set("MoveDate", _d.DocDate.Date)
                    .Set("ItemId", l.ItemId.Value).Set("WarehouseId", _d.ToWarehouseId.Value)
                    .Set("QtyIn", l.BaseQty).Set("QtyOut", 0.0m).Set("UnitCost", Money.R4(uc))
                    .Set("CostAmount", l.CostAmount).Set("IsReversal", false));
                // Transfers are meant to leave the item's average cost unchanged, so any drift is
                // overwritten with the value captured before the move.
                if (_inv.AvgCost(l.ItemId.Value) != avg)
                    Db.Execute("UPDATE Items SET AvgCost=? WHERE Id=?", avg, l.ItemId.Value);
                SaveLineCost(l);
            }
        }

        private void Stocktake()
        {
            decimal surplus = 0;
            foreach (DocLine l in _d.Lines)
            {
                if (!IsStock(l.ItemId.Value)) continue;
                // The counted quantity is converted to base units, with a zero factor treated as
                // 1, and rounded to four places.
                decimal counted = Money.R4(l.CountedQty * (l.Factor == 0 ? 1 : l.Factor));
                decimal onHand = _inv.OnHand(l.ItemId.Value, _d.WarehouseId.Value);
                decimal diff = counted - onHand;
                // BaseQty is overwritten with the signed difference and saved that way, so a
                // shortage line stores a negative quantity.
                l.BaseQty = diff;
                l.UnitCost = _inv.AvgCost(l.ItemId.Value);
                if (diff > 0)
                {
                    // A surplus enters at the current average cost.
                    l.CostAmount = _inv.In(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, diff, l.UnitCost);
                    surplus += l.CostAmount;
                }
                else if (diff < 0)
                {
                    decimal unitCost;
                    decimal cost = _inv.Out(_d.Id, l.Id, _d.DocDate, l.ItemId.Value, _d.WarehouseId.Value, -diff, out unitCost);
                    // A shortage leaves at its issued cost and is recorded as a negative cost
                    // amount. Example: on hand 10, counted 7 gives diff -3, three units issued,
                    // CostAmount -cost.
                    l.CostAmount = -cost;
                    surplus -= cost;
                }
                else
                {
                    l.CostAmount = 0;
                }
                SaveLineCost(l);
            }
            // Only the net of all lines is posted, as a single inventory/INV_ADJ pair in whichever
            // direction it falls; a zero net posts nothing.
            if (surplus > 0)
            {
                JE(Sys("INVENTORY"), surplus, 0, null, null);
                JE(Sys("INV_ADJ"), 0, surplus, null, null);
            }
            else if (surplus < 0)
            {
                JE(Sys("INV_ADJ"), -surplus, 0, null, null);
                JE(Sys("INVENTORY"), 0, -surplus, null, null);
            }
        }

        private void Voucher()
        {
            int cashBank = CashBankAccount();
            decimal total = 0;
            foreach (DocLine l in _d.Lines)
            {
                // A line with a party posts to that party's account; otherwise it needs an
                // explicit AccountId.
                int acct = l.PartyId.HasValue ? PartyAccount(l.PartyId.Value) : l.AccountId.Value;
                // The overrides are set before JE so each line row carries its own cost center,
                // project and allocation basis.
                _cc = l.CostCenterId; _pj = l.ProjectId; _ab = l.AllocBasis;
                string desc = string.IsNullOrEmpty(l.Description) ? Title : l.Description;
                // "RV" credits each line with its Credit and ignores Debit; any other voucher
                // debits each line with its Debit.
                if (_d.DocType == "RV") { JE(acct, 0, l.Credit, l.PartyId, desc); total += l.Credit; }
                else { JE(acct, l.Debit, 0, l.PartyId, desc); total += l.Debit; }
            }
            // Cleared before the cash/bank row so that row takes the document header's cost center
            // and project.
            _cc = null; _pj = null; _ab = null;
            // The cash/bank account takes the opposite side for the summed total of the lines.
            if (_d.DocType == "RV") JE(cashBank, total, 0, null, null);
            else JE(cashBank, 0, total, null, null);
        }

        private void Journal()
        {
            decimal debit = 0, credit = 0;
            foreach (DocLine l in _d.Lines)
            {
                int acct = l.PartyId.HasValue ? PartyAccount(l.PartyId.Value) : l.AccountId.Value;
                _cc = l.CostCenterId; _pj = l.ProjectId; _ab = l.AllocBasis;
                // Each line may carry both columns; JE nets them into one side before inserting.
                JE(acct, l.Debit, l.Credit, l.PartyId, string.IsNullOrEmpty(l.Description) ? Title : l.Description);
                debit += l.Debit; credit += l.Credit;
            }
            _cc = null; _pj = null; _ab = null;
            // Only opening-balance documents are balanced automatically. Example: debits 1000 and
            // credits 800 post an OPENING credit of 200; other journal types are left to the
            // balance check in Run.
            if (_d.DocType == "OB" && debit != credit)
                JE(Sys("OPENING"), credit > debit ? credit - debit : 0,
                   debit > credit ? debit - credit : 0, null, L.T("lbl.openingDiff"));
        }
    }
}
