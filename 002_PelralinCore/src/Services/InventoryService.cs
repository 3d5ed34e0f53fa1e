/*
 * Keeps a weighted-average perpetual inventory by writing rows to StockMoves and keeping
 * Items.AvgCost in step with them. Receipts (In, ReverseOut) add quantity and either blend the
 * average or restart it. Issues (Out, ReverseIn) remove quantity after a dated availability check.
 * When a receipt starts a fresh layer, or a reversal empties stock, the gap between ledger value
 * and target value is posted as a zero-quantity variance row. Those variances accumulate in a
 * field until TakeVariance reads and clears it.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services {
    public sealed class InventoryService {
        private readonly Session _s;
        public InventoryService(Session s) { _s = s; }
        private Db Db { get { return _s.Db; } }

        /// <summary>
        /// With no warehouse the sum spans all warehouses. Cost logic uses that company-wide
        /// quantity, while availability checks pass a warehouse.
        /// </summary>
        public decimal OnHand(int itemId, int? whId) {
            if (!whId.HasValue) return Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=?", itemId);
            return Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=? AND WarehouseId=?", itemId, whId.Value);
        }
        public decimal AvgCost(int itemId) { return Db.ScalarDec("SELECT AvgCost FROM Items WHERE Id=?", itemId); }
        /// <summary>
        /// The standard cost is used only when the last purchase price is zero or negative.
        /// </summary>
        public decimal EstimatedUnitCost(int itemId) {
            decimal estimate = Db.ScalarDec("SELECT LastPurchasePrice FROM Items WHERE Id=?", itemId);
            return estimate > 0 ? estimate : Db.ScalarDec("SELECT StdCost FROM Items WHERE Id=?", itemId);
        }
        /// <summary>
        /// Picks the same issue cost that Out would, without writing anything. For example, an
        /// average of 0 with nothing on hand and a last price of 12.34567 gives 12.3457.
        /// </summary>
        public decimal IssueUnitCost(int itemId) {
            var average = AvgCost(itemId);
            if (average != 0m || OnHand(itemId, null) > 0m) return average;
            return Money.R4(EstimatedUnitCost(itemId));
        }
        /// <summary>
        /// Duplicates are dropped and ids are sorted, so the no-op updates touch item rows in
        /// ascending id order on every call.
        /// </summary>
        public void LockItems(IEnumerable<int> itemIds) {
            var ids = new List<int>();
            foreach (var id in itemIds) if (!ids.Contains(id)) ids.Add(id);
            ids.Sort();
            foreach (var id in ids) Db.Execute("UPDATE Items SET AvgCost=AvgCost WHERE Id=?", id);
        }
        /// <summary>
        /// Negative averages are clamped to zero, and the result is stored rounded to four places.
        /// </summary>
        private void SetAvg(int itemId, decimal avg) {
            Db.Execute("UPDATE Items SET AvgCost=? WHERE Id=?", Money.R4(Math.Max(0m, avg)), itemId);
        }
        /// <summary>
        /// Only the date part is stored. The unit cost is rounded, but the amount is stored exactly
        /// as passed.
        /// </summary>
        private void Insert(int docId, int? lineId, DateTime date, int itemId, int whId, decimal qin, decimal qout, decimal unitCost, decimal amount, bool reversal) {
            Db.Insert("StockMoves", new Row().Set("DocumentId", docId).Set("LineId", Db.N(lineId))
                .Set("MoveDate", date.Date).Set("ItemId", itemId).Set("WarehouseId", whId)
                .Set("QtyIn", qin).Set("QtyOut", qout).Set("UnitCost", Money.R4(unitCost))
                .Set("CostAmount", amount).Set("IsReversal", reversal));
        }

        /// <summary>
        /// Rows with QtyIn &gt; 0 add their amount and all others subtract it. A positive variance
        /// row therefore lowers the value.
        /// </summary>
        public decimal LedgerValue(int itemId) {
            return Db.ScalarDec("SELECT SUM(IIF(QtyIn>0,CostAmount,-CostAmount)) FROM StockMoves WHERE ItemId=?", itemId);
        }
        private decimal _variance;
        /// <summary>
        /// Returns the variance total since the last call and resets it.
        /// </summary>
        public decimal TakeVariance() { var v = _variance; _variance = 0m; return v; }
        /// <summary>
        /// The variance row has zero quantities, so on-hand is unchanged and only ledger value
        /// moves.
        /// </summary>
        private void Variance(int docId, DateTime date, int itemId, int whId, decimal v, bool reversal) {
            v = Money.R2(v);
            if (v == 0m) return;
            Insert(docId, null, date, itemId, whId, 0m, 0m, 0m, v, reversal);
            _variance += v;
        }
        // Receipt into stock: recompute the weighted-average cost (capitalised amount may differ from qty*cost).
        public decimal In(int docId, int? lineId, DateTime date, int itemId, int whId, decimal qty, decimal unitCost, decimal? exactAmount = null) {
            // exactAmount lets the capitalised amount differ from qty*unitCost.
            decimal amount = exactAmount.HasValue ? exactAmount.Value : Money.R2(qty * unitCost);
            decimal onHand = OnHand(itemId, null), oldAvg = AvgCost(itemId);
            decimal after = onHand + qty;
            // Example: 10 on hand at avg 5, receiving 10 for 70, gives (50+70)/20 = 6.
            if (onHand > 0 && after > 0) {
                Insert(docId, lineId, date, itemId, whId, qty, 0m, unitCost, amount, false);
                SetAvg(itemId, (onHand * oldAvg + amount) / after);
                return amount;
            }
            // Fresh layer (no on-hand stock or net negative on-hand): the average restarts at the new unit cost and the
            // difference between the ledger value and the target value is booked as a variance.
            decimal before = LedgerValue(itemId);
            Insert(docId, lineId, date, itemId, whId, qty, 0m, unitCost, amount, false);
            SetAvg(itemId, unitCost);
            // Example: on-hand -4 with ledger -20, receiving 10 for 60. Then after = 6, target =
            // 60*6/10 = 36 and the variance is -20+60-36 = 4, leaving the ledger at 36.
            decimal target = after > 0 && qty > 0 ? Money.R2(amount * after / qty) : Money.R2(after * unitCost);
            Variance(docId, date, itemId, whId, before + amount - target, false);
            return amount;
        }
        // Shipment/issue out of stock at the item's average cost. Returns the extended cost.
        public decimal Out(int docId, int? lineId, DateTime date, int itemId, int whId, decimal qty, out decimal unitCost) {
            // Checks the date-aware balance before the cost is taken.
            CheckAvailable(itemId, whId, qty, date);
            unitCost = AvgCost(itemId);
            // With a zero average and no positive stock, the estimate is used. The new average is
            // then the post-issue ledger value divided by the negative remaining quantity. For
            // example, issuing 3 at 10 from 0 gives -30/-3 = 10.
            if (unitCost == 0m && OnHand(itemId, null) <= 0m) { decimal estimate = EstimatedUnitCost(itemId); if (estimate > 0m) { unitCost = Money.R4(estimate); decimal left = OnHand(itemId, null) - qty, ledger = LedgerValue(itemId) - Money.R2(qty * unitCost); SetAvg(itemId, left < 0m ? ledger / left : unitCost); } }
            decimal amount = Money.R2(qty * unitCost);
            Insert(docId, lineId, date, itemId, whId, 0m, qty, unitCost, amount, false);
            return amount;
        }
        public void CheckAvailable(int itemId, int whId, decimal qty) { CheckAvailable(itemId, whId, qty, null); }
        public void CheckAvailable(int itemId, int whId, decimal qty, DateTime? asOf) {
            // The check is skipped only when the company setting and the user permission both
            // allow negative stock.
            if (CompanyService.Load(Db).AllowNegativeStock && _s.Can("stock.negative")) return;
            var have = OnHand(itemId, whId);
            if (have < qty) throw new BusinessException(L.T("err.insufficientStock", ItemName(itemId), WarehouseName(whId), Money.Q(have), Money.Q(qty)));
            if (!asOf.HasValue) return;
            // Dated outflow: the warehouse balance must stay non-negative from the document date through every later movement.
            var cutoff = Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=? AND WarehouseId=? AND MoveDate<=?", itemId, whId, asOf.Value.Date);
            var minimum = cutoff; var minimumAt = asOf.Value.Date;
            foreach (var point in Db.Query("SELECT MoveDate, SUM(QtyIn-QtyOut) AS Q FROM StockMoves WHERE ItemId=? AND WarehouseId=? AND MoveDate>? GROUP BY MoveDate ORDER BY MoveDate", r => new { At = Db.T(r, "MoveDate"), Q = Db.D(r, "Q") }, itemId, whId, asOf.Value.Date)) {
                cutoff += point.Q;
                if (cutoff < minimum) { minimum = cutoff; minimumAt = point.At; }
            }
            if (minimum < qty) throw new BusinessException(L.T("err.insufficientStockDated", ItemName(itemId), WarehouseName(whId), asOf.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Money.Q(minimum), minimumAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), Money.Q(qty)));
        }
        /// <summary>
        /// In Arabic mode the Arabic name is used. Otherwise the English name is used, falling back
        /// to Arabic when it is empty.
        /// </summary>
        private string ItemName(int itemId) { return Convert.ToString(Db.Scalar("SELECT " + (L.Arabic ? "NameAr" : "IIF(NameEn='',NameAr,NameEn)") + " FROM Items WHERE Id=?", itemId)); }
        private string WarehouseName(int whId) { return Convert.ToString(Db.Scalar("SELECT " + (L.Arabic ? "NameAr" : "IIF(NameEn='',NameAr,NameEn)") + " FROM Warehouses WHERE Id=?", whId)); }

        /// <summary>
        /// Backs the receipt's amount out of the average. If stock lands exactly at zero, whatever
        /// ledger value remains after the outflow row is written off as a variance. Below zero, the
        /// average is left as it was.
        /// </summary>
        public void ReverseIn(int docId, int? lineId, DateTime date, int itemId, int whId, decimal qty, decimal unitCost, decimal amount) {
            CheckAvailable(itemId, whId, qty, date);
            decimal onHand = OnHand(itemId, null), oldAvg = AvgCost(itemId), after = onHand - qty;
            Insert(docId, lineId, date, itemId, whId, 0m, qty, unitCost, amount, true);
            if (after > 0) SetAvg(itemId, (onHand * oldAvg - amount) / after);
            else if (after == 0m) Variance(docId, date, itemId, whId, LedgerValue(itemId), true);
        }
        /// <summary>
        /// Negates an earlier variance amount but does not change the running variance total.
        /// </summary>
        public void ReverseVariance(int docId, DateTime date, int itemId, int whId, decimal amount) {
            Insert(docId, null, date, itemId, whId, 0m, 0m, 0m, -amount, true);
        }
        /// <summary>
        /// Adds stock back. If prior stock or the result is not positive, the average restarts at
        /// the reversed unit cost; otherwise it blends as in In.
        /// </summary>
        public void ReverseOut(int docId, int? lineId, DateTime date, int itemId, int whId, decimal qty, decimal unitCost, decimal amount) {
            decimal onHand = OnHand(itemId, null), oldAvg = AvgCost(itemId), after = onHand + qty;
            Insert(docId, lineId, date, itemId, whId, qty, 0m, unitCost, amount, true);
            SetAvg(itemId, onHand <= 0 || after <= 0 ? unitCost : (onHand * oldAvg + amount) / after);
        }
    }
}
