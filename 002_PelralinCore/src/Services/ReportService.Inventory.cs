/*
 * Builds inventory and register reports as ReportResult tables: stock balance, inventory
 * valuation, a per-item movement card, batch expiry, min/max stock limits and a document register.
 * Each method first demands a permission from _s, then declares its columns with relative widths.
 * It then fills rows from StockMoves and Documents queries or from the item and document services.
 * Totals is a positional array with one cell per declared column. Cost columns are dropped at the
 * end when the user lacks the view.cost right.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed partial class ReportService
    {
        /// <summary>
        /// Quantity is the signed sum of moves up to asOf, across all warehouses or just one. Value
        /// is the quantity times the item's current AvgCost, rounded to 2 places; for example 12.5
        /// × 4.20 gives 52.50.
        /// </summary>
        public ReportResult StockBalance(int? warehouseId, DateTime asOf, bool includeZero)
        {
            _s.Demand("reports.view");
            string wh = warehouseId.HasValue ? Convert.ToString(Db.Scalar("SELECT NameAr FROM Warehouses WHERE Id=?", warehouseId.Value)) : L.T("lbl.allWarehouses");
            var r = new ReportResult { Title = L.T("rpt.stockBalance") + " - " + wh, Subtitle = L.T("lbl.asOf") + " " + Money.Dt(asOf) };
            r.Col(L.T("col.code"), ColKind.Text, 1).Col(L.T("col.item"), ColKind.Text, 3).Col(L.T("col.unit"), ColKind.Text, .8f)
             .Col(L.T("col.qty"), ColKind.Qty, 1).Col(L.T("col.avgCost"), ColKind.Money, 1).Col(L.T("col.value"), ColKind.Money, 1.2f);
            decimal tV = 0;
            // The warehouse filter is appended as an integer literal, while the date is a bound
            // parameter compared against asOf.Date.
            var bal = Db.Query(@"SELECT ItemId, SUM(QtyIn-QtyOut) AS Q, SUM(IIF(QtyIn>0,CostAmount,-CostAmount)) AS V
                FROM StockMoves WHERE MoveDate<=?" + (warehouseId.HasValue ? " AND WarehouseId=" + warehouseId.Value : "") + " GROUP BY ItemId", x => new { I = Db.I(x, "ItemId"), Q = Db.D(x, "Q"), V = Db.D(x, "V") }, asOf.Date).ToDictionary(x => x.I);
            var units = new MasterService(_s).Units().ToDictionary(u => u.Id);
            foreach (var it in new ItemService(_s).List(false).Where(i => i.IsStock))
            {
                // Items with no moves count as zero and are skipped unless includeZero is set;
                // negative balances always appear.
                decimal q = bal.ContainsKey(it.Id) ? bal[it.Id].Q : 0;
                if (q == 0 && !includeZero) continue;
                decimal v = Money.R2(q * it.AvgCost);
                tV += v;
                r.Add(RowLink.ToItem(it.Id), it.Code, it.Name(L.Arabic), units.ContainsKey(it.BaseUnitId) ? units[it.BaseUnitId].Name(L.Arabic) : "", q, it.AvgCost, v);
            }
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, tV };
            // Columns 4 and 5 are average cost and value; without view.cost they are removed after
            // the totals are set.
            if (!_s.Can("view.cost")) r.DropColumns(4, 5);
            return r;
        }

        /// <summary>
        /// Compares two valuations of all stock: quantity times current average cost, and the
        /// signed sum of recorded move cost amounts. The footer checks the second against the
        /// ledger balance of the INVENTORY system account.
        /// </summary>
        public ReportResult InventoryValuation()
        {
            _s.Demand("reports.financial"); _s.Demand("view.cost");
            var r = new ReportResult { Title = L.T("rpt.valuation"), Subtitle = L.T("lbl.costMethod") };
            r.Col(L.T("col.code"), ColKind.Text, 1).Col(L.T("col.item"), ColKind.Text, 3).Col(L.T("col.qty"), ColKind.Qty, 1)
             .Col(L.T("col.avgCost"), ColKind.Money, 1).Col(L.T("col.qtyXavg"), ColKind.Money, 1.2f).Col(L.T("col.moveValue"), ColKind.Money, 1.2f);
            // No date filter, so this covers all moves. CostAmount is added when QtyIn > 0 and
            // subtracted otherwise; in 10 at 50 then out 4 at 20 gives V = 30.
            var bal = Db.Query(@"SELECT ItemId, SUM(QtyIn-QtyOut) AS Q, SUM(IIF(QtyIn>0,CostAmount,-CostAmount)) AS V
                FROM StockMoves GROUP BY ItemId", x => new { I = Db.I(x, "ItemId"), Q = Db.D(x, "Q"), V = Db.D(x, "V") }).ToDictionary(x => x.I);
            decimal tv = 0, mv = 0;
            foreach (var it in new ItemService(_s).List(false).Where(i => i.IsStock))
            {
                // Stock items that never had a move are left out entirely.
                if (!bal.ContainsKey(it.Id)) continue;
                var b = bal[it.Id];
                decimal qv = Money.R2(b.Q * it.AvgCost);
                tv += qv; mv += b.V;
                r.Add(RowLink.ToItem(it.Id), it.Code, it.Name(L.Arabic), b.Q, it.AvgCost, qv, b.V);
            }
            decimal gl = new AccountService(_s).Balance(new AccountService(_s).BySystemKey("INVENTORY").Id, null);
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, tv, mv };
            // The check mark needs exact decimal equality between the ledger balance and the
            // summed move value; any difference shows ≠.
            r.FooterLines.Add(L.T("lbl.glInventory") + ": " + Money.F(gl) + (gl == mv ? "  ✓" : "  ≠"));
            return r;
        }

        /// <summary>
        /// Lists one item's moves in date order with a running quantity and value. It starts from
        /// an opening row built from everything before the from date.
        /// </summary>
        public ReportResult ItemCard(int itemId, int? warehouseId, DateTime from, DateTime to)
        {
            _s.Demand("reports.view");
            var it = new ItemService(_s).Get(itemId) ?? throw new BusinessException(L.T("err.notFound"));
            var r = new ReportResult { Title = L.T("rpt.itemCard") + ": " + it.Code + " - " + it.Name(L.Arabic), Subtitle = Range(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, .9f).Col(L.T("col.docType"), ColKind.Text, 1.2f).Col(L.T("col.no"), ColKind.Int, .55f)
             .Col(L.T("col.party"), ColKind.Text, 1.7f).Col(L.T("col.warehouse"), ColKind.Text, 1.1f)
             .Col(L.T("col.in"), ColKind.Qty, .75f).Col(L.T("col.out"), ColKind.Qty, .75f).Col(L.T("col.balance"), ColKind.Qty, .85f)
             .Col(L.T("col.movePrice"), ColKind.Money, .9f).Col(L.T("col.unitCost"), ColKind.Money, .9f)
             .Col(L.T("col.value"), ColKind.Money, 1).Col(L.T("col.balanceValue"), ColKind.Money, 1.05f);
            // Columns 7 and 11 hold running balances, so they are marked non-additive rather than
            // summed like the in/out columns.
            r.Columns[7].Additive = false; r.Columns[11].Additive = false;
            string wh = warehouseId.HasValue ? " AND m.WarehouseId=" + warehouseId.Value : "";
            // The opening quantity and value use moves strictly before from.Date and the same
            // warehouse filter as the move list.
            decimal ob = Db.ScalarDec("SELECT SUM(m.QtyIn-m.QtyOut) FROM StockMoves m WHERE m.ItemId=? AND m.MoveDate<?" + wh, itemId, from.Date);
            decimal ov = Db.ScalarDec("SELECT SUM(IIF(m.QtyIn>0,m.CostAmount,-m.CostAmount)) FROM StockMoves m WHERE m.ItemId=? AND m.MoveDate<?" + wh, itemId, from.Date);
            // The opening row uses link 0 and fills only the date, label, balance (index 8 in the
            // call) and balance value; the other cells stay empty.
            r.Add(0, from.Date, L.T("lbl.openingBalance"), null, "", "", null, null, ob, null, null, null, ov);
            decimal bal = ob, val = ov, tin = 0, tout = 0;
            // Party and document line are left-joined, so moves without them still appear with
            // empty party and line fields.
            var moves = Db.Query(@"SELECT m.MoveDate, m.ItemId, m.QtyIn, m.QtyOut, m.UnitCost, m.CostAmount, m.IsReversal, d.DocType, d.DocNo, d.Id AS DId, w.NameAr, w.NameEn, p.NameAr AS PAr, p.NameEn AS PEn,
                l.ItemId AS LItem, l.BaseQty AS LBase, l.NetAmount AS LNet FROM (((StockMoves m INNER JOIN Documents d ON d.Id=m.DocumentId)
                INNER JOIN Warehouses w ON w.Id=m.WarehouseId) LEFT JOIN Parties p ON p.Id=d.PartyId)
                LEFT JOIN DocLines l ON l.Id=m.LineId
                WHERE m.ItemId=? AND m.MoveDate>=? AND m.MoveDate<=?" + wh + " ORDER BY m.MoveDate, m.Id",
                x => new
                {
                    D = Db.T(x, "MoveDate"),
                    Rev = Db.B(x, "IsReversal"),
                    In = Db.D(x, "QtyIn"),
                    Out = Db.D(x, "QtyOut"),
                    C = Db.D(x, "UnitCost"),
                    A = Db.D(x, "CostAmount"),
                    T = Db.S(x, "DocType"),
                    N = Db.I(x, "DocNo"),
                    Id = Db.I(x, "DId"),
                    W = AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")),
                    P = AccName(Db.S(x, "PAr"), Db.S(x, "PEn")),
                    LItem = Db.NI(x, "LItem"), LBase = Db.D(x, "LBase"), LNet = Db.D(x, "LNet")
                }, itemId, from.Date, to.Date);
            // Caches, per document type, whether this user may see amounts, so the permission
            // lookup runs once per type.
            var seeAmt = new Dictionary<string, bool>();
            foreach (var m in moves)
            {
                bal += (m.In - m.Out);
                tin += m.In; tout += m.Out;
                // Applies the same sign rule as the SQL IIF, so the running value stays consistent
                // with the opening value.
                decimal ac = m.In > 0 ? m.A : -m.A;
                val += ac;
                // A move with no quantity in or out is labelled a cost adjustment. Its movement
                // price is blanked, and its value column shows the signed amount instead of the
                // raw CostAmount.
                bool zeroLine = m.In == 0 && m.Out == 0;
                string docTxt = DocTypeName(m.T) + (m.Rev ? " — " + L.T("lbl.moveReversal") : zeroLine ? " — " + L.T("lbl.moveCostAdjust") : "");
                bool seeAmounts;
                if (!seeAmt.TryGetValue(m.T, out seeAmounts)) { string rt = Perm.PriceRightFor(m.T); seeAmounts = rt == null || _s.Can(rt); seeAmt[m.T] = seeAmounts; }
                // Movement price is |net| / |base qty| from the document line, to 4 decimals. It
                // is shown only when the line belongs to this item and both figures are non-zero;
                // net 150 over 12 units gives 12.5.
                object unitCost = seeAmounts && m.LItem == itemId && m.LBase != 0 && m.LNet != 0
                    ? (object)Money.R4(Math.Abs(m.LNet) / Math.Abs(m.LBase)) : null;
                r.Add(m.Id, m.D, docTxt, m.N, m.P, m.W, m.In, m.Out, bal, zeroLine ? (object)null : unitCost, m.C,
                      zeroLine ? ac : m.A, val);
            }
            // The final running balance and value go into the total row under their own columns.
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, tin, tout, bal, null, null, null, val };
            r.FooterLines.Add(L.T("rpt.itemCardPriceNote"));
            // Without view.cost, unit cost, value and balance value (indexes 9–11) are removed.
            // With a warehouse filter, only the running balance value is removed and an
            // explanatory note is added.
            if (!_s.Can("view.cost")) r.DropColumns(9, 10, 11);
            else if (warehouseId.HasValue) { r.DropColumns(11); r.FooterLines.Add(L.T("rpt.itemCardWarehouseNote")); }
            return r;
        }

        /// <summary>
        /// For each expiry-tracked item in each warehouse, splits the quantity remaining at asOf
        /// across posted, non-reversal receipts, latest expiry first.
        /// </summary>
        public ReportResult ExpiryReport(DateTime asOf, int warnDays)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T("rpt.expiry"), Subtitle = L.T("lbl.asOf") + " " + asOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) };
            r.Col(L.T("col.code"), ColKind.Text, .9f).Col(L.T("col.item"), ColKind.Text, 2.4f).Col(L.T("lbl.warehouse"), ColKind.Text, 1.2f)
             .Col(L.T("lbl.batchNo"), ColKind.Text, 1).Col(L.T("lbl.expiryDate"), ColKind.Date, 1).Col(L.T("col.qty"), ColKind.Qty, .8f)
             .Col(L.T("lbl.daysLeft"), ColKind.Int, .7f).Col(L.T("lbl.state"), ColKind.Text, 1);
            var items = Db.Query("SELECT Id, Code, NameAr, NameEn FROM Items WHERE TrackExpiry=? ORDER BY Code",
                x => new { Id = Db.I(x, "Id"), Code = Db.S(x, "Code"), Name = AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")) }, true);
            var whs = Db.Query("SELECT Id, NameAr, NameEn FROM Warehouses ORDER BY Code", x => new { Id = Db.I(x, "Id"), Name = AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")) });
            decimal total = 0;
            foreach (var it in items)
                foreach (var wh in whs)
                {
                    // Runs one balance query per item and warehouse pair; pairs with nothing
                    // remaining are skipped.
                    decimal rem = Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=? AND WarehouseId=? AND MoveDate<=?", it.Id, wh.Id, asOf.Date);
                    if (rem <= 0) continue;
                    var batches = Db.Query(@"SELECT m.BatchNo, m.ExpiryDate, m.QtyIn FROM StockMoves m
                        INNER JOIN Documents d ON d.Id=m.DocumentId
                        WHERE m.ItemId=? AND m.WarehouseId=? AND m.QtyIn>0 AND m.IsReversal=? AND d.Status=?
                        AND m.MoveDate<=? ORDER BY m.ExpiryDate DESC, m.Id DESC",
                        x => new { B = Db.S(x, "BatchNo"), E = Db.NT(x, "ExpiryDate"), Q = Db.D(x, "QtyIn") }, it.Id, wh.Id, false, "P", asOf.Date);
                    // Dated receipts come first and undated ones last, regardless of how the
                    // database orders null dates.
                    foreach (var b in batches.Where(x => x.E.HasValue).Concat(batches.Where(x => !x.E.HasValue)))
                    {
                        if (rem <= 0) break;
                        // Each receipt absorbs up to its received quantity. With 30 remaining, a
                        // 20-unit June batch and a 25-unit March batch, it shows 20 June and 10
                        // March.
                        decimal take = Math.Min(rem, b.Q); rem -= take; total += take;
                        // days is negative once expired; a value between 0 and warnDays inclusive
                        // counts as expiring soon.
                        int? days = b.E.HasValue ? (int)(b.E.Value.Date - asOf.Date).TotalDays : (int?)null;
                        string state = !days.HasValue ? L.T("lbl.expiryUnknown")
                            : days < 0 ? L.T("lbl.expired") : days <= warnDays ? L.T("lbl.expiringSoon") : L.T("lbl.valid");
                        r.Add(RowLink.ToItem(it.Id), it.Code, it.Name, wh.Name, b.B, b.E, take, days, state);
                    }
                    // Stock that no dated or undated receipt accounts for is reported as one row
                    // with unknown expiry.
                    if (rem > 0) { r.Add(RowLink.ToItem(it.Id), it.Code, it.Name, wh.Name, "", null, rem, null, L.T("lbl.expiryUnknown")); total += rem; }
                }
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, total, null, null };
            return r;
        }

        /// <summary>
        /// Lists stock items whose on-hand quantity across all warehouses is below MinQty, or above
        /// MaxQty. A limit of zero or less means no limit.
        /// </summary>
        public ReportResult StockLimits(bool belowMin)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T(belowMin ? "rpt.belowMin" : "rpt.aboveMax") };
            r.Col(L.T("col.code"), ColKind.Text, 1).Col(L.T("col.item"), ColKind.Text, 3).Col(L.T("col.qty"), ColKind.Qty, 1)
             .Col(belowMin ? L.T("col.minQty") : L.T("col.maxQty"), ColKind.Qty, 1);
            var inv = new InventoryService(_s);
            foreach (var it in new ItemService(_s).List(true).Where(i => i.IsStock))
            {
                decimal q = inv.OnHand(it.Id, null);
                bool hit = belowMin ? (it.MinQty > 0 && q < it.MinQty) : (it.MaxQty > 0 && q > it.MaxQty);
                if (hit) r.Add(RowLink.ToItem(it.Id), it.Code, it.Name(L.Arabic), q, belowMin ? it.MinQty : it.MaxQty);
            }
            return r;
        }

        /// <summary>
        /// Lists documents of one type in the date range, optionally for one party. Purchase
        /// invoices and returns get four extra supplier-evidence columns.
        /// </summary>
        public ReportResult InvoiceRegister(string docType, DateTime from, DateTime to, int? partyId)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T("rpt.register") + ": " + DocTypeName(docType), Subtitle = Range(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.no"), ColKind.Int, .6f).Col(L.T("col.party"), ColKind.Text, 2.5f)
             .Col(L.T("col.payMode"), ColKind.Text, 1).Col(L.T("col.status"), ColKind.Text, .8f)
             .Col(L.T("col.net"), ColKind.Money, 1.1f).Col(L.T("col.vat"), ColKind.Money, 1).Col(L.T("col.total"), ColKind.Money, 1.1f).Col(L.T("col.open"), ColKind.Money, 1);
            bool purch = docType == "PI" || docType == "PR";
            if (purch) r.Col("supVat", L.T("col.supVat"), ColKind.Text, 1.3f, false)
                       .Col("evKind", L.T("col.evKind"), ColKind.Text, .9f, false)
                       .Col("supInvNo", L.T(docType == "PI" ? "col.supInvNo" : "col.supNoteNo"), ColKind.Text, 1, false)
                       .Col("supInvDate", L.T(docType == "PI" ? "col.supInvDate" : "col.supNoteDate"), ColKind.Date, 1, false);
            var ds = new DocumentService(_s);
            decimal tn = 0, tv = 0, tg = 0, to_ = 0, pp = 0;
            // When the document type has a price right, it is demanded for the whole report, not
            // checked row by row.
            if (Perm.PriceRightFor(docType) != null) _s.Demand(Perm.PriceRightFor(docType));
            foreach (var h in ds.List(new DocFilter { DocType = docType, From = from, To = to, PartyId = partyId }).OrderBy(x => x.DocDate).ThenBy(x => x.DocNo))
            {
                // Documents with status D are skipped; every other status is listed.
                if (h.Status == "D") continue;
                object[] ev = null; // tax evidence carried on the row (keeps rows rectangular with headers)
                // The row mapper also fills ev as a side effect, and [0] takes the single row for
                // this document Id.
                var q = Db.Query("SELECT SubTotal, VatTotal, Prepaid, SupplierVatNo, EvidenceKind, SupplierInvNo, SupplierInvDate, SupplierNoteNo, SupplierNoteDate FROM Documents WHERE Id=?", x =>
                {
                    if (purch) ev = new object[] { Db.S(x, "SupplierVatNo"), Db.S(x, "EvidenceKind") == "" ? "" : L.T("ev.kind." + Db.S(x, "EvidenceKind")),
                        docType == "PI" ? Db.S(x, "SupplierInvNo") : Db.S(x, "SupplierNoteNo"),
                        docType == "PI" ? (object)Db.NT(x, "SupplierInvDate") : Db.NT(x, "SupplierNoteDate") };
                    return new decimal[] { Db.D(x, "SubTotal"), Db.D(x, "VatTotal"), Db.D(x, "Prepaid") };
                }, h.Id)[0];
                bool posted = h.Status == "P";
                // The cash column is the total plus prepaid, so 800 with 200 prepaid shows 1000.
                // It is zero when the document's amounts are hidden.
                decimal cash = h.AmountsHidden ? 0 : h.Total + q[2];
                if (posted)
                {
                    tn += q[0]; tv += q[1]; tg += cash; to_ += h.Open; pp += q[2];
                }
                // The row count is taken before Add, so it equals the index of the row about to be
                // added.
                if (!posted) r.NoTotalRows.Add(r.Rows.Count); // unposted rows are listed but don't count toward period totals
                var cells = new object[] { h.DocDate, h.DocNo, h.PartyName, h.PayMode == "" ? "" : L.T("pay." + h.PayMode), L.T("status." + h.Status), q[0], q[1], cash, h.Open };
                r.Add(h.Id, purch ? cells.Concat(ev).ToArray() : cells);
            }
            // For purchase types, four nulls pad the totals to match the extra evidence columns.
            r.Totals = new object[] { null, null, L.T("lbl.totalPosted"), null, null, tn, tv, tg, to_ }
                       .Concat(purch ? new object[] { null, null, null, null } : new object[0]).ToArray();
            if (pp != 0) r.FooterLines.Add(L.T("rpt.prepaidNote") + " " + Money.F(pp));
            // The advance note appears only for SI when at least one posted advance SI falls in
            // the period.
            if (docType == "SI" && Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE DocType='SI' AND IsAdvance=? AND Status=? AND DocDate>=? AND DocDate<=?",
                true, "P", from.Date, to.Date) > 0) r.FooterLines.Add(L.T("rpt.advanceRegisterNote"));
            return r;
        }
    }
}
