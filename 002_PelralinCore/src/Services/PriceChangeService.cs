using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Update the price list by percentage ("5 %"). Applies to the selected items or to a
    /// category with its children (or to all). The new price is rounded to a multiple of the
    /// rounding step, removing the VAT. There is a preview, and the application is recorded in
    /// PriceBatches/PriceBatchLines, from which it can be fully undone.
    ///
    /// Each price field (retail, minimum, each position level of each unit) is updated
    /// separately:
    ///   new = round( old * (100 + pct) / 100 * (100 + VAT) / 100 ) per the rounding step, divided by (100 + VAT).
    /// Items without a price in the given field are skipped — a 0 does not become a negative value
    /// due to the increase. A negative percentage lowers the prices.
    /// In addition, each item reports the reasons why it was skipped (rounding moves the value
    /// against the percentage, it falls outside the allowed range between minimum and retail,
    /// or the minimum exceeds the offer price), so that it does not seem as if "the change had no effect".
    /// </summary>
    public sealed class PriceChangeService
    {
        /// <summary>
        /// Settings row updated at the start of each batch/undo transaction: only one price batch
        /// at a time (the percentage of each batch is relative to the price at its start — two
        /// concurrent changes over the same item are never valid), and the undo of the last batch
        /// (below) is atomic.
        /// </summary>
        public const string LockKey = "items.priceBatchLock";

        private readonly Session _s;
        private Db Db => _s.Db;

        public PriceChangeService(Session s) { _s = s; }

        /// <summary>The new value of a field after the percentage and the rounding. The result
        /// excludes VAT.</summary>
        public static decimal NewPrice(decimal old, decimal pct, decimal vatRate, decimal step)
        {
            var raw = old * (100 + pct) / 100;
            if (step <= 0) return Money.R2(raw);                     // no rounding: two decimal places
            // The VAT-including price is quantized to the rounding step (away from zero), then the
            // VAT is removed again.
            var rounded = Math.Round(raw * (100 + vatRate) / 100 / step, 0, MidpointRounding.AwayFromZero) * step;
            // A non-positive rounded value falls back to the unrounded price at two places, so a
            // tiny price is never quantized to zero. Example: old 100, pct 5, VAT 15, step 0.5
            // gives raw 105, then 120.75 with VAT, then 241.5 steps rounded to 242, so 121 with
            // VAT, and 121 / 1.15 ≈ 105.2174 without VAT.
            return rounded <= 0 ? Money.R2(raw) : Money.R4(rounded * 100 / (100 + vatRate));
        }

        /// <summary>Validation: the permission, a non-zero percentage between -90 and 500, at least
        /// one field, and a rounding step that is not negative (zero means no rounding).</summary>
        private void Check(PriceChangeRequest r)
        {
            _s.Demand("items.edit");
            if (r.Pct == 0 || r.Pct < -90 || r.Pct > 500) throw new BusinessException(L.T("err.pricePct"));
            if (!r.Retail && !r.Minimum && !r.Levels) throw new BusinessException(L.T("err.priceFields"));
            if (r.Levels) _s.Demand("view.levelPrices");     // you cannot change the levels without being able to see them
            if (r.RoundStep < 0) throw new BusinessException(L.T("err.pricePositive", 1));
        }

        /// <summary>Calculation only (the preview): the changes, and the items where at least one
        /// field was skipped — with the reason why.</summary>
        public PriceChangePlan Preview(PriceChangeRequest r)
        {
            Check(r);
            var plan = new PriceChangePlan();
            var specific = r.ItemIds != null && r.ItemIds.Count > 0;
            // The list is requested with the flag negated when specific ids are given. The ids are
            // then filtered here, so an id that is not in the returned list is silently ignored.
            var items = new ItemService(_s).List(!specific);
            if (specific)
            {
                var ids = new HashSet<int>(r.ItemIds);
                items = items.Where(i => ids.Contains(i.Id)).ToList();
            }
            else if (r.SectionId.HasValue)
            {
                var sec = new ItemSections(_s).WithDescendants(r.SectionId.Value);
                // Items without a category are never matched when a section is chosen. With
                // neither ids nor a section, every listed item is included.
                items = items.Where(i => i.CategoryId.HasValue && sec.Contains(i.CategoryId.Value)).ToList();
            }

            // Whether a realized value says the percentage is wrong in the other direction
            // (a + that lowered the price / a − that raised it) — only warnings for the fields
            // that the adjustment wanted to change, not for the untouched ones.
            Func<decimal, decimal, bool> outOfDirection = (old, nv) =>
                (r.Pct < 0 && nv > old) || (r.Pct > 0 && nv < old);

            foreach (var it in items)
            {
                // The VAT is taken as zero when the tax category is valid and is not "S", so the
                // rounding step then applies to the price without VAT.
                var vat = TaxCat.Valid(it.TaxCategory) && it.TaxCategory != "S" ? 0m : it.VatRate;
                var name = it.Name(L.Arabic);                        // the item name in the UI language
                var ident = it.Code + " " + name;
                Func<decimal, decimal> calc = old => NewPrice(old, r.Pct, vat, r.RoundStep);

                // The retail and minimum prices of the item get the same percentage in the same
                // operation, each rounded to the step.
                decimal newSale = r.Retail && it.SalePrice > 0 ? calc(it.SalePrice) : it.SalePrice;
                decimal newMin = r.Minimum && it.MinSalePrice > 0 ? calc(it.MinSalePrice) : it.MinSalePrice;

                // Both flags start true even for fields that were not requested. The request flags
                // are checked again before any line is added.
                bool doRetail = true, doMin = true;
                if (r.Retail && it.SalePrice > 0 && outOfDirection(it.SalePrice, newSale))
                {
                    doRetail = false;
                    plan.Skipped.Add(ident + " — " + L.T("lbl.skipRound"));   // rounding went against the percentage
                }
                if (r.Minimum && it.MinSalePrice > 0 && outOfDirection(it.MinSalePrice, newMin))
                {
                    doMin = false;
                    plan.Skipped.Add(ident + " — " + L.T("lbl.skipRound"));
                }

                // A minimum above the realized retail price is caught even if only one of the two
                // changed: first the retail change is dropped, and if the range is still broken,
                // the minimum change too.
                var finalSale = doRetail ? newSale : it.SalePrice;
                var finalMin = doMin ? newMin : it.MinSalePrice;
                // This runs after the rounding checks, so it compares the values that would
                // actually be written. A zero minimum or zero retail price means there is no range
                // to keep.
                if (finalMin > 0 && finalSale > 0 && finalSale < finalMin)
                {
                    if (r.Retail)
                    {
                        // The retail change is dropped only if it actually moved the price. If the
                        // range was already broken before the change, retail is left alone and the
                        // check moves on to the minimum.
                        if (doRetail && finalSale != it.SalePrice)
                        { doRetail = false; finalSale = it.SalePrice; plan.Skipped.Add(ident + " — " + L.T("lbl.skipBelowMin")); }
                    }
                    if (finalSale < finalMin && r.Minimum)
                    {
                        if (doMin && finalMin != it.MinSalePrice)
                        { doMin = false; finalMin = it.MinSalePrice; plan.Skipped.Add(ident + " — " + L.T("lbl.skipAboveSale")); }
                    }
                }

                if (r.Minimum)
                {
                    // A minimum whose change would exceed the offer price is skipped — it would
                    // break the item's integrity.
                    if (doMin && it.OfferPrice > 0 && finalMin > it.OfferPrice && finalMin != it.MinSalePrice)
                    {
                        doMin = false; finalMin = it.MinSalePrice; plan.Skipped.Add(ident + " — " + L.T("lbl.skipAboveOffer"));
                    }
                }

                // Adding a preview line — only if the field was positive and its value has
                // changed.
                Action<int?, string, string, decimal, decimal> add = (unitId, unit, field, old, nv) =>
                {
                    // Because nothing is added when the new value equals the old one, the line
                    // count in the batch matches the number of real changes.
                    if (old > 0 && nv != old)
                        plan.Lines.Add(new PriceChangeLine { ItemId = it.Id, ItemUnitId = unitId,
                            Code = it.Code, Name = name, Unit = unit, Field = field, OldValue = old, NewValue = nv });
                };

                if (r.Retail)
                {
                    if (doRetail)
                    {
                        add(null, "", "S", it.SalePrice, finalSale);
                        foreach (var u in it.Units)                                       // the prices per unit are independent
                        {
                            if (u.SalePrice <= 0) continue;
                            // Unit prices are compared against the item minimum times the unit
                            // factor, using the minimum that will actually be written, not the
                            // stored one.
                            var nv = calc(u.SalePrice);
                            // A per-unit retail price the change would take below the item's minimum × the
                            // unit factor is skipped.
                            if (outOfDirection(u.SalePrice, nv) || (finalMin > 0 && nv < finalMin * u.Factor))
                            {
                                plan.Skipped.Add(ident + " (" + u.UnitName + ") — " + L.T(outOfDirection(u.SalePrice, nv) ? "lbl.skipRound" : "lbl.skipBelowMin"));
                                continue;
                            }
                            add(u.Id, u.UnitName, "S", u.SalePrice, nv);
                        }
                    }
                    // When the item line is skipped, the per-unit ones are skipped too.
                }
                if (r.Minimum)
                {
                    if (doMin) add(null, "", "M", it.MinSalePrice, finalMin);
                }
                if (r.Levels)
                {
                    foreach (var u in it.Units)
                        foreach (int lvl in new[] { 2, 3, 4, 5 })
                        {
                            var old = u.LevelPrice(lvl);
                            if (old <= 0) continue;
                            var nv = calc(old);
                            if (outOfDirection(old, nv))
                            {
                                plan.Skipped.Add(ident + " (" + u.UnitName + ") — " + L.T("lbl.skipRound"));
                                continue;
                            }
                            add(u.Id, u.UnitName, "L" + lvl, old, nv);
                        }
                }
            }
            return plan;
        }

        // ---- Application ----

        private static readonly string[] Fields = { "S", "M", "L2", "L3", "L4", "L5" };

        private static string Column(PriceChangeLine l, out string table)
        {
            // An unknown field code is rejected before any SQL is built. The table and column
            // names come only from the fixed lists below.
            if (Array.IndexOf(Fields, l.Field) < 0) throw new BusinessException(L.T("err.notFound"));
            if (l.ItemUnitId != null)
            {
                // A line with a unit id always targets the unit table. "M" exists only on the
                // item, so for a unit it maps to null, and Write rejects that.
                table = "ItemUnits";
                switch (l.Field)
                {
                    case "S": return "SalePrice";
                    case "L2": return "Price2";
                    case "L3": return "Price3";
                    case "L4": return "Price4";
                    case "L5": return "Price5";
                    default: return null;
                }
            }
            table = "Items";
            switch (l.Field)
            {
                case "M": return "MinSalePrice";
                case "S": return "SalePrice";
                default: return null;
            }
        }

        /// <summary>Writes the value, only if it is still expected — otherwise the price has been changed since,
        /// and the change must not be overwritten.
        ///
        /// Row lock: the conditional UPDATE needs no SERIALIZABLE — each UPDATE statement takes
        /// its own row lock and the WHERE CAS decides.</summary>
        private bool Write(PriceChangeLine l, decimal expected, decimal v)
        {
            var column = Column(l, out var table);
            if (column == null) throw new BusinessException(L.T("err.notFound"));
            // Exactly one row must match. A missing row or a changed value both count as "changed
            // since".
            return Db.Execute("UPDATE " + table + " SET " + column + "=? WHERE Id=? AND " + column + "=?",
                v, l.ItemUnitId ?? l.ItemId, expected) == 1;
        }

        /// <summary>The lock row is created in its own transaction, like the serial counters: two
        /// concurrent first-ever batches would otherwise exit the callback with a duplicate primary
        /// key, and the locking read of the batch would never see the row again — a permanently
        /// missing lock.</summary>
        private void EnsureLockRow()
        {
            // This check runs outside the batch transaction, so the lock row always exists before
            // TakeLock updates it.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Settings WHERE SKey=?", LockKey) > 0) return;
            // A failed insert is treated as success if the row now exists, which is the case when
            // another caller inserted it first. Any other failure is rethrown.
            try { Db.Execute("INSERT INTO Settings (SKey, SVal) VALUES (?, ?)", LockKey, ""); }
            catch (Exception) { if (Db.ScalarInt("SELECT COUNT(*) FROM Settings WHERE SKey=?", LockKey) == 0) throw; }
        }

        /// <summary>The lock: a write to the lock row — every second caller of a batch
        /// apply / undo waits, sees the first one's records and rejoins (no concurrent "duplicate
        /// undo of the last batch" being possible).</summary>
        private void TakeLock() =>
            Db.Execute("UPDATE Settings SET SVal=? WHERE SKey=?",
                DateTime.Now.ToString("s"), LockKey);

        /// <summary>Application: the batch + the lines + the update of the prices, in one transaction —
        /// if one fails, everything is rolled back.</summary>
        public PriceBatch Apply(PriceChangeRequest r)
        {
            Check(r);
            EnsureLockRow();
            return Db.InTransaction(() =>
            {
                TakeLock();
                // The plan is recalculated inside the transaction after the lock is taken. That
                // way it reflects prices no other batch can change before the writes, and it can
                // differ from an earlier preview shown to the user.
                var plan = Preview(r);
                // When there is nothing to change, no batch row is recorded, and the caller gets
                // null rather than a batch.
                if (plan.Lines.Count == 0) return null;

                var desc = r.Description ?? "";
                // The description is cut to 255 characters before it is stored.
                var batchId = Db.Insert("PriceBatches", new Row()
                    .Set("Description", desc.Length > 255 ? desc.Substring(0, 255) : desc)
                    .Set("Pct", r.Pct).Set("Lines", plan.Lines.Count)
                    .Set("Undone", false).Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
                foreach (var l in plan.Lines)
                {
                    // Any line whose price no longer equals its previewed old value aborts the
                    // whole batch. The exception rolls back the batch row and every price written
                    // before it.
                    if (!Write(l, l.OldValue, l.NewValue))
                        throw new BusinessException(L.T("err.priceChanged", l.Code + " " + l.Name));
                    Db.Insert("PriceBatchLines", new Row()
                        .Set("BatchId", batchId).Set("ItemId", l.ItemId).Set("ItemUnitId", Db.N(l.ItemUnitId))
                        .Set("Field", l.Field).Set("OldValue", l.OldValue).Set("NewValue", l.NewValue));
                }
                new AuditService(Db).Log(_s.User, "update", "PriceBatch", batchId,
                    r.Pct.ToString("0.##") + " % — " + plan.Lines.Count + " prices" + (desc == "" ? "" : " — " + desc));
                // The batch just written, read back.
                return Last();
            });
        }

        /// <summary>The last application (none — null).</summary>
        public PriceBatch Last() =>
            Db.Query("SELECT TOP 1 * FROM PriceBatches ORDER BY Id DESC",
                x => new PriceBatch { Id = Db.I(x, "Id"), Lines = Db.I(x, "Lines"), Pct = Db.D(x, "Pct"),
                    Description = Db.S(x, "Description"), Undone = Db.B(x, "Undone"),
                    CreatedAt = Db.T(x, "CreatedAt") }).FirstOrDefault();

        /// <summary>Undoes the last application: restores the old values of its lines, in one
        /// transaction under the lock. Returns the number of records restored; the prices changed
        /// since the application are not overwritten (their count is in kept and in the audit).</summary>
        public int UndoLast(out int kept)
        {
            _s.Demand("items.edit");
            EnsureLockRow();
            int restored = 0, k = 0;
            // The transaction result is the restored count, which is also returned.
            var n = Db.InTransaction(() =>
            {
                TakeLock();
                var b = Last();
                // Only the newest batch can be undone, and only once. An older batch behind an
                // undone one cannot be reached, because Last always returns the highest Id.
                if (b == null || b.Undone) throw new BusinessException(L.T("err.priceNoUndo"));
                var lines = Db.Query("SELECT * FROM PriceBatchLines WHERE BatchId=? ORDER BY Id",
                    x => new PriceChangeLine { ItemId = Db.I(x, "ItemId"), ItemUnitId = Db.NI(x, "ItemUnitId"),
                        Field = Db.S(x, "Field"), OldValue = Db.D(x, "OldValue"), NewValue = Db.D(x, "NewValue") }, b.Id);
                // The older levels are restored only with the "view.levelPrices" permission — as when applying.
                if (lines.Any(l => l.Field.StartsWith("L"))) _s.Demand("view.levelPrices");
                foreach (var l in lines)
                {
                    // The undo compares against the value the batch wrote. A price edited after
                    // the batch stays as it is and only adds to the kept count.
                    if (Write(l, l.NewValue, l.OldValue)) restored++;          // else changed since
                    else k++;
                }
                Db.Execute("UPDATE PriceBatches SET Undone=?, UndoneBy=?, UndoneAt=? WHERE Id=?",
                    true, _s.User.Id, DateTime.Now, b.Id);
                new AuditService(Db).Log(_s.User, "update", "PriceBatch", b.Id,
                    "undo: " + restored + " restored, " + k + " kept (changed since)");
                return restored;
            });
            // The kept count is copied out after the transaction returns, so an exception leaves
            // kept unassigned from the caller's view, because the out value is never set.
            kept = k;
            return n;
        }
    }
}
