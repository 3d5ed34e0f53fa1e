/*
 * Works out how much of each tracked drug item in a warehouse sits in each expiry batch, then uses
 * that split to check and record batch consumption when a sales invoice is posted. PharmStock.Of
 * starts from non-reversal inflows of status "P" documents grouped by expiry date. It subtracts
 * per-document batch usage from PharmBatchUse, net of sales returns against that document, and
 * then reconciles the batches with the true net quantity in StockMoves. BeforePost calls Drugs and
 * then Of, and writes new PharmBatchUse rows that later calls to Of read back. ExpiryStock answers
 * expired and valid quantities as of a given day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.EditionModules.Pharmacy
{
    /// <summary>
    /// المخزون الصالح والمنتهي لصنف دوائي في مستودع — مبنيّ من دفعات الوارد بصلاحيتها
    /// ناقصاً الصادر المسجّل بدفعته.
    /// </summary>
    public sealed class ExpiryStock
    {
        /// <summary>إجمالي الكمية المتبقية (يشمل غير المعلوم الصلاحية).</summary>
        public decimal OnHand;

        /// <summary><see cref="Batches"/>: مفتاح الصلاحية null = غير معلومة.</summary>
        public List<KeyValuePair<DateTime?, decimal>> Batches = new List<KeyValuePair<DateTime?, decimal>>();

        /// <summary>المنتهي كما في يوم معيّن.</summary>
        public decimal ExpiredAt(DateTime day)
        {
            // A batch expiring on the day itself is not expired, matching ValidAt's >= test, and
            // unknown-expiry quantity is never counted as expired.
            return Batches.Where(b => b.Key.HasValue && b.Key.Value < day).Sum(b => b.Value);
        }

        /// <summary>
        /// Non-zero only when Of adds a null-key batch because the real balance exceeds what the
        /// dated batches account for.
        /// </summary>
        public decimal Unknown { get { return Batches.Where(b => !b.Key.HasValue).Sum(b => b.Value); } }

        /// <summary>الصالح للصرف كما في يوم معيّن (غير المعلوم الصلاحية وغير المنتهي، بما لا يتجاوز الرصيد).</summary>
        public decimal ValidAt(DateTime day)
        {
            // Adds unexpired and unknown-expiry batches, then caps the sum at OnHand and floors it
            // at zero. For example, batches of 5 expired and 8 valid with OnHand 10 give min(10,
            // 8) = 8.
            return Math.Max(0, Math.Min(OnHand, Batches.Where(b => !b.Key.HasValue || b.Key.Value >= day).Sum(b => b.Value)));
        }
    }

    /// <summary>
    /// Each method inlines the item ids into its SQL rather than passing them as parameters.
    /// </summary>
    internal static class PharmStock
    {
        /// <summary>رصيد كل صنف في المستودع موزّعاً على دفعات الصلاحية.</summary>
        public static Dictionary<int, ExpiryStock> Of(Db db, ICollection<int> itemIds, int wh)
        {
            Dictionary<int, ExpiryStock> R = new Dictionary<int, ExpiryStock>();
            // Returning early also keeps an empty IN () list out of the SQL.
            if (itemIds.Count == 0) return R;
            // The ids are ints formatted with the invariant culture, so the inlined list holds
            // only digits, minus signs and commas.
            string idsCsv = string.Join(",", itemIds.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            // Net balance over all moves in the warehouse, with no status or expiry filter. An
            // item with no moves is missing here and ends up with OnHand 0.
            Dictionary<int, decimal> onHand = db.Query("SELECT ItemId, SUM(QtyIn-QtyOut) AS Q FROM StockMoves WHERE WarehouseId=? AND ItemId IN (" + idsCsv + ") GROUP BY ItemId",
                r => new KeyValuePair<int, decimal>(Db.I(r, "ItemId"), Db.D(r, "Q")), wh).ToDictionary(x => x.Key, x => x.Value);
            // الوارد غير العكسي من مستندات مرحّلة، مجمّعاً حسب الصلاحية.
            var inflow = db.Query("SELECT m.ItemId, m.ExpiryDate, SUM(m.QtyIn) AS Q FROM StockMoves m " +
                "INNER JOIN Documents d ON d.Id=m.DocumentId WHERE m.WarehouseId=? AND m.ItemId IN (" + idsCsv + ") AND m.QtyIn>0 AND m.IsReversal=? AND d.Status=? AND m.ExpiryDate IS NOT NULL GROUP BY m.ItemId, m.ExpiryDate",
                r => new KeyValuePair<int, KeyValuePair<DateTime, decimal>>(Db.I(r, "ItemId"), new KeyValuePair<DateTime, decimal>(Db.NT(r, "ExpiryDate").Value.Date, Db.D(r, "Q"))), wh, false, "P");
            // الصادر مسجّل بدفعته في PharmBatchUse لكل مستند مرحّل.
            var uses = db.Query("SELECT u.ItemId, u.DocumentId, u.ExpiryDate, SUM(u.Qty) AS Q FROM PharmBatchUse u " +
                "INNER JOIN Documents d ON d.Id=u.DocumentId WHERE u.WarehouseId=? AND u.ItemId IN (" + idsCsv + ") AND d.Status=? AND u.ExpiryDate IS NOT NULL GROUP BY u.ItemId, u.DocumentId, u.ExpiryDate",
                r => new KeyValuePair<int, KeyValuePair<int, KeyValuePair<DateTime, decimal>>>(Db.I(r, "ItemId"),
                    new KeyValuePair<int, KeyValuePair<DateTime, decimal>>(Db.I(r, "DocumentId"), new KeyValuePair<DateTime, decimal>(Db.NT(r, "ExpiryDate").Value.Date, Db.D(r, "Q")))), wh, "P");
            // كميات مرتجعات البيع المرحّلة حسب مستند البيع المصدر.
            var retQtyByPair = db.Query("SELECT l.ItemId, r.SourceDocId, SUM(l.Qty*l.Factor) AS Q FROM Documents r INNER JOIN DocLines l ON l.DocumentId=r.Id " +
                "WHERE r.DocType='SR' AND r.Status=? AND r.SourceDocId IS NOT NULL AND l.ItemId IN (" + idsCsv + ") GROUP BY l.ItemId, r.SourceDocId",
                r => new KeyValuePair<int, KeyValuePair<int, decimal>>(Db.I(r, "ItemId"), new KeyValuePair<int, decimal>(Db.I(r, "SourceDocId"), Db.D(r, "Q"))), "P");

            // Distinct stops a duplicated id from being computed twice. Each id gets an entry,
            // even with no moves or batches.
            foreach (int id in itemIds.Distinct())
            {
                ExpiryStock s = new ExpiryStock();
                decimal onH;
                onHand.TryGetValue(id, out onH);
                s.OnHand = onH;
                // The pool maps each expiry date to the quantity received; usages below reduce it
                // in place.
                var pool = inflow.Where(x => x.Key == id).ToDictionary(x => x.Value.Key, x => x.Value.Value);
                var docUses = uses.Where(x => x.Key == id).GroupBy(x => x.Value.Key, x => x.Value.Value);
                // صادر كل مستند يُخصم من دفعاته، الأحدث صلاحيةً أوّلاً، بعد طرح ما أُرجع منه.
                foreach (var doc in docUses)
                {
                    // Returns recorded against this sale document cancel part of its usage, so the
                    // stock they bring back counts toward its batches again.
                    decimal retQty = retQtyByPair.Where(x => x.Key == id && x.Value.Key == doc.Key).Sum(x => x.Value.Value);
                    // Returns offset the latest-expiry usage first. For example, a document that
                    // used 4 of a March batch and 6 of a June batch, with 7 returned, cancels all
                    // 6 June units and 1 March unit, so March drops by 3 and June by 0.
                    foreach (var u in doc.OrderByDescending(x => x.Key))
                    {
                        decimal qt = u.Value;
                        decimal take = Math.Min(retQty, qt);
                        qt -= take;
                        retQty -= take;
                        decimal prev;
                        // Usage of an expiry date with no recorded inflow starts from 0 and goes
                        // negative.
                        pool.TryGetValue(u.Key, out prev);
                        pool[u.Key] = prev - qt; // قد يهبط تحت صفر، ويُقصّ إلى صفر أدناه
                    }
                }
                // Batches are ordered from earliest expiry, and negative pools are clipped to zero
                // before reconciling.
                s.Batches = pool.OrderBy(kv => kv.Key).Select(kv => new KeyValuePair<DateTime?, decimal>(kv.Key, Math.Max(0, kv.Value))).ToList();
                // A negative real balance is treated as zero. With batches of 5 and 8 and a
                // balance of 10, the remainder is 3, so the oldest batch becomes 2.
                decimal remainder = s.Batches.Sum(x => x.Value) - Math.Max(0, onH); // المتجاوز عن الرصيد الحقيقي: يُخصم من أقدم الدفعات أوّلاً
                for (int k = 0; k < s.Batches.Count && remainder > 0; k++)
                {
                    decimal take = Math.Min(remainder, s.Batches[k].Value);
                    s.Batches[k] = new KeyValuePair<DateTime?, decimal>(s.Batches[k].Key, s.Batches[k].Value - take);
                    remainder -= take;
                }
                // A negative remainder means the balance exceeds the batch total. For example,
                // batches summing to 6 with a balance of 10 add 4 of unknown expiry.
                if (remainder < 0)
                    s.Batches.Add(new KeyValuePair<DateTime?, decimal>(null, -remainder)); // متبقي الرصيد الحقيقي بلا دفعة مسجّلة → غير معلومة
                // Drops batches emptied by clipping or trimming.
                s.Batches = s.Batches.Where(x => x.Value > 0).ToList();
                R[id] = s;
            }
            return R;
        }

        /// <summary>صنف دوائي = مسجّل في PharmDrugs وتتبّع صلاحيته مفعّل؛ القيمة: يتطلّب صرفاً صيدلياً.</summary>
        public static Dictionary<int, bool> Drugs(Db db, ICollection<int> itemIds)
        {
            // Items missing from the result are not treated as drugs by BeforePost. Only items
            // listed in PharmDrugs with TrackExpiry set appear.
            if (itemIds.Count == 0) return new Dictionary<int, bool>();
            string idsCsv = string.Join(",", itemIds.Distinct().Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            // RxOnly أو IsControlled: كلاهما متطلّب صيدلية (الصرف والصلاحية) — المراقب خاضع لقيود الصيدلية دائماً.
            return db.Query("SELECT p.ItemId, p.RxOnly, p.IsControlled FROM PharmDrugs p INNER JOIN Items i ON i.Id=p.ItemId WHERE p.ItemId IN (" + idsCsv + ") AND i.TrackExpiry=True",
                r => new KeyValuePair<int, bool>(Db.I(r, "ItemId"), Db.B(r, "RxOnly") || Db.B(r, "IsControlled"))).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>فحص الصلاحية وتسجيل صرف الدفعات عند ترحيل فاتورة البيع.</summary>
        public static void BeforePost(Db db, Document d, string caller)
        {
            // Only sales invoices bound to a warehouse are checked; every other document passes
            // through untouched.
            if (d.DocType != "SI" || !d.WarehouseId.HasValue) return;
            List<int> ids = d.Lines.Where(l => l.ItemId.HasValue).Select(l => l.ItemId.Value).Distinct().ToList();
            Dictionary<int, bool> drugs = Drugs(db, ids);
            // An invoice with no tracked drug items needs no expiry check or batch recording.
            if (drugs.Count == 0) return;
            // الأصناف المقيّدة لا تُباع إلا عبر الصيدلية.
            if (caller != "pharmacy")
            {
                // Non-pharmacy callers may still sell tracked items that are neither RxOnly nor
                // controlled. A single restricted item blocks the whole invoice.
                if (drugs.Values.Any(rx => rx))
                    throw new BusinessException(L.T("err.pharmCounterOnly"));
            }
            Dictionary<int, ExpiryStock> stock = Of(db, drugs.Keys, d.WarehouseId.Value);
            DateTime today = DateTime.Today;
            // Sorting by id fixes the order of checks and inserts, so the lowest-id failing item
            // is the one reported.
            foreach (int id in drugs.Keys.OrderBy(x => x))
            {
                ExpiryStock s = stock[id];
                // Need is in base units (Qty × Factor), summed over every line of the item.
                decimal need = d.Lines.Where(l => l.ItemId == id).Sum(l => l.Qty * l.Factor);
                if (need <= 0) continue;
                decimal valid = s.ValidAt(today);
                if (need > valid)
                {
                    string nm = Convert.ToString(db.Scalar("SELECT " + (Localization.L.Arabic ? "NameAr" : "NameEn") + " FROM Items WHERE Id=?", id));
                    // The message says whether expired stock accounts for part of the shortfall.
                    decimal expired = s.ExpiredAt(today);
                    throw new BusinessException(expired > 0
                        ? L.T("err.pharmExpiredStock", nm, Money.Q(valid), Money.Q(expired))
                        : L.T("err.pharmShortStock", nm, Money.Q(valid)));
                }
                // Dated batches come first, earliest expiry first, and unknown-expiry stock last.
                // Each batch drawn gets one row, with DBNull for unknown expiry. For example, a
                // need of 7 from March 5 and June 4 writes 5 March and 2 June.
                foreach (var batch in s.Batches.Where(z => !z.Key.HasValue || z.Key.Value >= today).OrderBy(z => z.Key.HasValue ? 0 : 1).ThenBy(z => z.Key))
                {
                    // Stops once the need is covered, so later batches get no rows.
                    if (need <= 0) break;
                    decimal take = Math.Min(need, batch.Value);
                    need -= take;
                    db.Insert("PharmBatchUse", new Row().Set("DocumentId", d.Id).Set("ItemId", id).Set("WarehouseId", d.WarehouseId.Value)
                        .Set("ExpiryDate", batch.Key.HasValue ? (object)batch.Key.Value : DBNull.Value).Set("Qty", take));
                }
            }
        }
    }
}
