/*
 * Keeps a per-item list of alternative items in the ItemAlternatives table and reads it back for
 * display. Ids gives the stored order. List turns those ids into AltRow values with price and
 * stock, drops missing or inactive items and moves available ones first. Save replaces the whole
 * list in one transaction and, in two-way mode, also mirrors the links on the alternatives
 * themselves. Lists are capped at MaxPerItem, both on the edited item and on any alternative that
 * gains a reverse link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Display row for one alternative; it carries sale price and on-hand quantity but no cost
    /// figures.
    /// </summary>
    public sealed class AltRow
    {
        public int ItemId;
        public string Code, Name;
        public decimal Price, OnHand;
        public bool IsActive, IsStock;
    }

    /// <summary>الأصناف البديلة (جدول ItemAlternatives) — حتى MaxPerItem بديلاً لكل صنف.
    /// واجهة محدودة (الأسماء/الأسعار/المتاح فقط) ولا أرقام تكلفة.</summary>
    public sealed class ItemAlternativeService
    {
        /// <summary>
        /// Save checks this against the submitted list and, in two-way mode, against each
        /// alternative's own list before adding a reverse link.
        /// </summary>
        public const int MaxPerItem = 20;
        private readonly Session _s; private Db Db { get { return _s.Db; } }
        public ItemAlternativeService(Session s) { _s = s; }

        public List<int> Ids(int itemId)
        {
            // Rows come back by SortOrder with Id breaking ties, which is the order Save writes as
            // 1..n.
            return Db.Query<int>("SELECT AltItemId FROM ItemAlternatives WHERE ItemId=? ORDER BY SortOrder, Id", r => Db.I(r, "AltItemId"), itemId);
        }

        public List<AltRow> List(int itemId, int? warehouseId = null)
        {
            var ids = Ids(itemId);
            var inv = new InventoryService(_s);
            var raw = new List<AltRow>();
            foreach (var aid in ids)
            {
                var rs = Db.Query("SELECT Id, Code, NameAr, NameEn, SalePrice, IsActive, ItemType FROM Items WHERE Id=?", x => new AltRow
                {
                    ItemId = Db.I(x, "Id"), Code = Convert.ToString(x["Code"]),
                    Name = new Item { NameAr = Convert.ToString(x["NameAr"]), NameEn = x["NameEn"] is DBNull ? "" : Convert.ToString(x["NameEn"]) }.Name(L.Arabic),
                    Price = Db.D(x, "SalePrice"), IsActive = !(x["IsActive"] is DBNull) && Convert.ToBoolean(x["IsActive"]),
                    IsStock = Convert.ToString(x["ItemType"]) == "S"
                }, aid);
                // Ids whose item row is gone or inactive are dropped without error, so List can
                // return fewer rows than Ids.
                if (rs.Count == 0 || !rs[0].IsActive) continue;
                // Only stock items (ItemType "S") query inventory; other types report zero on hand
                // but still count as available in the sort below.
                rs[0].OnHand = rs[0].IsStock ? inv.OnHand(aid, warehouseId) : 0m;
                // raw keeps the stored order. The return puts rows with stock above zero or of
                // non-stock type first, and the original index keeps the stored order inside each
                // group: stored [A stock 0, B non-stock, C stock 5] comes back as [B, C, A].
                raw.Add(rs[0]);
            }
            /* المتوفر أولاً — هو المقصود عند النفاد */
            return raw.Select((x, i) => new { x, i }).OrderByDescending(z => z.x.OnHand > 0 || !z.x.IsStock).ThenBy(z => z.i).Select(z => z.x).ToList();
        }

        /// <summary>حفظ القائمة كاملة (استبدال) مرة واحدة.
        /// twoWay: كل بديل يربط الصنف أيضاً كبديل له، وإزالته تزيل العكس.</summary>
        public void Save(int itemId, IList<int> altIds, bool twoWay)
        {
            _s.Demand("items.edit");
            // A null list is treated as empty, so saving null clears every alternative of the
            // item.
            var ids = (altIds ?? new List<int>()).ToList();
            if (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=?", itemId) == 0) throw new BusinessException(L.T("err.notFound"));
            if (ids.Contains(itemId)) throw new BusinessException(L.T("err.altSelf"));
            // Duplicates are rejected rather than merged, so the count checked next is the real
            // number of distinct links.
            if (ids.Distinct().Count() != ids.Count) throw new BusinessException(L.T("err.altDuplicate"));
            if (ids.Count > MaxPerItem) throw new BusinessException(L.T("err.altTooMany", MaxPerItem));
            foreach (var a in ids)
                if (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=?", a) == 0) throw new BusinessException(L.T("err.notFound"));
            Db.InTransaction(() =>
            {
                var inv = new InventoryService(_s);
                // In two-way mode the new alternatives and the current ones are locked along with
                // the item, because reverse links are added to the former and removed from the
                // latter.
                inv.LockItems(new[] { itemId }.Concat(twoWay ? ids.Concat(Ids(itemId)) : System.Linq.Enumerable.Empty<int>()));
                // Captured before the delete below, because the two-way pass needs it to find
                // alternatives that were dropped.
                var before = Ids(itemId);
                Db.Execute("DELETE FROM ItemAlternatives WHERE ItemId=?", itemId);
                int order = 0;
                // Example: item 10 saved with [12, 13] gets rows 12 with SortOrder 1 and 13 with
                // SortOrder 2, whatever order it had before.
                foreach (var a in ids) Insert(itemId, a, ++order);
                if (twoWay)
                {
                    // Only alternatives removed from the list lose their reverse link to this
                    // item; ones kept in the list keep theirs.
                    foreach (var old in before.Where(x => !ids.Contains(x)))
                        Db.Execute("DELETE FROM ItemAlternatives WHERE ItemId=? AND AltItemId=?", old, itemId);
                    foreach (var a in ids)
                        if (Db.ScalarInt("SELECT COUNT(*) FROM ItemAlternatives WHERE ItemId=? AND AltItemId=?", a, itemId) <= 0)
                        {
                            int n = Db.ScalarInt("SELECT COUNT(*) FROM ItemAlternatives WHERE ItemId=?", a);
                            // An alternative already at MaxPerItem throws inside the transaction,
                            // after the item's own rows have been replaced within it.
                            if (n >= MaxPerItem) throw new BusinessException(L.T("err.altTooManyOn", Convert.ToString(Db.Scalar("SELECT Code FROM Items WHERE Id=?", a)), MaxPerItem));
                            // The reverse link is appended after the alternative's highest
                            // existing SortOrder, so its current order is kept.
                            Insert(a, itemId, Db.ScalarInt("SELECT MAX(SortOrder) FROM ItemAlternatives WHERE ItemId=?", a) + 1);
                        }
                }
                // The audit text lists item codes in saved order, or "-" when the list was
                // cleared.
                string names = ids.Count == 0 ? "-" : string.Join(", ", ids.Select(id => Convert.ToString(Db.Scalar("SELECT Code FROM Items WHERE Id=?", id))));
                new AuditService(Db).Log(_s.User, "update", "Item", itemId, "alternatives" + (twoWay ? " (two way)" : "") + ": " + names);
            });
        }

        private void Insert(int itemId, int altId, int order)
        {
            // Stamps the creator and the local time on each link row.
            Db.Insert("ItemAlternatives", new Row().Set("ItemId", itemId).Set("AltItemId", altId)
                .Set("SortOrder", order).Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
        }
    }
}
