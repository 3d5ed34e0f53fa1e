/*
 * Keeps the item catalogue: it turns Items and ItemUnits rows into Item and ItemUnit objects,
 * loads and searches items, saves an item with its unit lines, assigns internal barcodes and
 * deletes items that have no history. All database access goes through the Session held in _s,
 * which also supplies the user for audit entries and the permission checks. Save runs every
 * validation before opening its transaction. Inside the transaction it first restores values the
 * user may not see, then writes the Items row, then upserts the unit lines, and last removes unit
 * lines that were dropped. Search and FindByCodeOrBarcode both pass input through StripMarks
 * before matching.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed class ItemService
    {
        /// <summary>
        /// Settings key read by AutoBarcode. The default is "1", so automatic barcodes stay on
        /// unless the stored value is exactly "0".
        /// </summary>
        public const string AutoBarcodeKey = "items.autoBarcode";

        /// <summary>
        /// Session that supplies the database through the Db property, and the user and permission
        /// checks used by Save, AssignMissingBarcodes and Delete.
        /// </summary>
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public ItemService(Session s) { _s = s; }

        /// <summary>
        /// Builds an Item from one Items row for List and Get. A TaxCategory that fails
        /// TaxCat.Valid is read as "S". Units are not filled here; List and Get attach them
        /// afterwards.
        /// </summary>
        public static Item Map(System.Data.IDataRecord r)
        {
            return new Item {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                CategoryId = Db.NI(r, "CategoryId"), BaseUnitId = Db.I(r, "BaseUnitId"), ItemType = Db.S(r, "ItemType"),
                TaxCategory = TaxCat.Valid(Db.S(r, "TaxCategory")) ? Db.S(r, "TaxCategory") : "S",
                VatRate = Db.D(r, "VatRate"), SalePrice = Db.D(r, "SalePrice"), MinSalePrice = Db.D(r, "MinSalePrice"),
                LastPurchasePrice = Db.D(r, "LastPurchasePrice"), AvgCost = Db.D(r, "AvgCost"),
                MinQty = Db.D(r, "MinQty"), MaxQty = Db.D(r, "MaxQty"),
                IsActive = Db.B(r, "IsActive"), Notes = Db.S(r, "Notes"),
                StdCost = Db.D(r, "StdCost"), IsAddon = Db.B(r, "IsAddon"),
                ShelfLocation = Db.S(r, "ShelfLocation"), Manufacturer = Db.S(r, "Manufacturer"),
                Origin = Db.S(r, "Origin"), Warranty = Db.S(r, "Warranty"), Weight = Db.D(r, "Weight"),
                DiscountPct = Db.D(r, "DiscountPct"), OfferQty = Db.D(r, "OfferQty"), OfferPrice = Db.D(r, "OfferPrice"),
                OfferFrom = Db.NT(r, "OfferFrom"), OfferTo = Db.NT(r, "OfferTo"),
                TrackExpiry = Db.B(r, "TrackExpiry")
            };
        }

        public List<string> UsedValues(string field)
        {
            // The field name is concatenated into the SQL text, so it is limited to these four
            // column names. Any other value throws ArgumentException carrying the name.
            if (Array.IndexOf(new[] { "Manufacturer", "Origin", "Warranty", "ShelfLocation" }, field) < 0)
                throw new ArgumentException(field);
            // Returns the distinct non-null, non-empty values of that column, sorted by the
            // column.
            return Db.Query("SELECT DISTINCT " + field + " AS V FROM Items WHERE " + field + " IS NOT NULL AND " + field
                + "<>'' ORDER BY " + field, r => Db.S(r, "V"));
        }

        /// <summary>
        /// Offer rules: DiscountPct must lie in [0, 100), and quantity and price must not be
        /// negative. For example, DiscountPct 100 fails, while 99.99 passes.
        /// </summary>
        public static void ValidateOffer(Item it)
        {
            if (it.DiscountPct < 0 || it.DiscountPct >= 100)
                throw new BusinessException(L.T("err.itemDiscount"));
            if (it.OfferQty < 0 || it.OfferPrice < 0)
                throw new BusinessException(L.T("err.pricePositive", 1));
            // Offer quantity and offer price must be set together. OfferQty 3 with OfferPrice 0
            // fails, and so does 0 with 5.
            if ((it.OfferQty > 0) != (it.OfferPrice > 0))
                throw new BusinessException(L.T("err.offerBoth"));
            // Dates are only allowed when there is an offer quantity. Without one, either date
            // alone is rejected.
            if (it.OfferQty == 0 && (it.OfferFrom.HasValue || it.OfferTo.HasValue))
                throw new BusinessException(L.T("err.offerBoth"));
            // Only the date parts are compared, so From and To on the same day pass whatever their
            // times.
            if (it.OfferFrom.HasValue && it.OfferTo.HasValue && it.OfferFrom.Value.Date > it.OfferTo.Value.Date)
                throw new BusinessException(L.T("err.offerDates"));
            // A MinSalePrice of 0 means no floor. With a floor of 10, an offer price of 9.5 is
            // rejected.
            if (it.OfferPrice > 0 && it.MinSalePrice > 0 && it.OfferPrice < it.MinSalePrice)
                throw new BusinessException(L.T("err.offerBelowMin", Money.F(it.MinSalePrice)));
        }

        public List<Item> List(bool activeOnly)
        {
            // Loads items ordered by Code, optionally only the active ones.
            var items = Db.Query("SELECT * FROM Items" + (activeOnly ? " WHERE IsActive=True" : "") + " ORDER BY Code", Map);
            // Loads every unit line regardless of activeOnly. Lines whose item was filtered out
            // are dropped by the lookup below.
            var units = Db.Query("SELECT iu.*, u.NameAr AS UName, u.NameEn AS UNameEn FROM ItemUnits iu INNER JOIN Units u ON u.Id=iu.UnitId ORDER BY iu.Factor", MapUnit);
            var byId = new Dictionary<int, Item>();
            foreach (var it in items) byId[it.Id] = it;
            // Units are added in the query's Factor order, so each item's list runs from the
            // smallest factor upward.
            foreach (var u in units) { Item it; if (byId.TryGetValue(u.ItemId, out it)) it.Units.Add(u); }
            return items;
        }

        private static ItemUnit MapUnit(System.Data.IDataRecord r)
        {
            // UnitName comes from UName or UNameEn depending on L.Arabic.
            return new ItemUnit {
                Id = Db.I(r, "Id"), ItemId = Db.I(r, "ItemId"), UnitId = Db.I(r, "UnitId"), Factor = Db.D(r, "Factor"),
                Barcode = Db.S(r, "Barcode"), SalePrice = Db.D(r, "SalePrice"), Price2 = Db.D(r, "Price2"),
                Price3 = Db.D(r, "Price3"), Price4 = Db.D(r, "Price4"), Price5 = Db.D(r, "Price5"),
                IsBase = Db.B(r, "IsBase"), UnitName = L.Arabic ? Db.S(r, "UName") : Db.S(r, "UNameEn")
            };
        }

        public Item Get(int id)
        {
            // Returns null when no row has that Id.
            var list = Db.Query("SELECT * FROM Items WHERE Id=?", Map, id);
            if (list.Count == 0) return null;
            var it = list[0];
            // Units are attached in ascending Factor order, the same order that List uses.
            it.Units = Db.Query("SELECT iu.*, u.NameAr AS UName, u.NameEn AS UNameEn FROM ItemUnits iu INNER JOIN Units u ON u.Id=iu.UnitId WHERE iu.ItemId=? ORDER BY iu.Factor", MapUnit, id);
            return it;
        }

        public static string StripMarks(string s)
        {
            // Removes invisible direction marks and the BOM, so text copied from right-to-left
            // content compares equal to stored codes and barcodes. Null stays null.
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
            {
                if (ch == 0x200E || ch == 0x200F) continue;                        // LRM/RLM
                if (ch >= 0x202A && ch <= 0x202E) continue;                        // embedding/override
                if (ch == 0x2066 || ch == 0x2067 || ch == 0x2068 || ch == 0x2069) continue; // isolates
                if (ch == 0xFEFF) continue;                                        // BOM / ZWNBSP
                sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Wraps [, % and _ in brackets so they match literally inside LIKE. "[" must be replaced
        /// first; otherwise the brackets added for % and _ would be escaped again. Example:
        /// "50%_off" becomes "50[%][_]off".
        /// </summary>
        private static string LikeEscape(string s)
        {
            // escape for [ ]-bracket ranges syntax
            return s.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
        }

        /// <summary>Search items by name / code / barcode; returns ranked matches.</summary>
        public List<ItemMatch> Search(string text, int max, int? warehouseId)
        {
            var hits = new List<ItemMatch>();
            // Null input becomes empty. Input that is empty, or contains only marks and spaces,
            // returns an empty list without querying.
            text = (StripMarks(text) ?? "").Trim();
            if (text.Length == 0) return hits;
            // Each word is a separate condition, and all of them must hold. A word may match the
            // Arabic name, English name, code or any unit barcode of the item, so for "red pen"
            // both words must appear but can be in different fields.
            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var where = new List<string>();
            var args = new List<object>();
            foreach (var w in words)
            {
                string like = "%" + LikeEscape(w) + "%";
                where.Add("(i.NameAr LIKE ? OR i.NameEn LIKE ? OR i.Code LIKE ? OR i.Id IN (SELECT ItemId FROM ItemUnits WHERE Barcode LIKE ?))");
                args.Add(like); args.Add(like); args.Add(like); args.Add(like);
            }

            // Only active items are searched. The database returns at most 200 rows, and ranking
            // and the max limit apply only to those rows.
            string sql = "SELECT TOP 200 i.Id, i.Code, i.NameAr, i.NameEn, i.BaseUnitId, i.ItemType, i.SalePrice, "
                + "i.LastPurchasePrice, i.AvgCost, i.StdCost, i.VatRate, u.NameAr AS UAr, u.NameEn AS UEn "
                + "FROM Items i LEFT JOIN Units u ON u.Id=i.BaseUnitId WHERE i.IsActive=True AND " + string.Join(" AND ", where);
            // The English unit name is used only when L.Arabic is false and that name is
            // non-empty; otherwise the Arabic name is used.
            hits = Db.Query(sql, r => new ItemMatch {
                Id = Db.I(r, "Id"), Code = Db.S(r, "Code"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                BaseUnitId = Db.I(r, "BaseUnitId"), ItemType = Db.S(r, "ItemType"), SalePrice = Db.D(r, "SalePrice"),
                LastPurchasePrice = Db.D(r, "LastPurchasePrice"), AvgCost = Db.D(r, "AvgCost"), StdCost = Db.D(r, "StdCost"),
                VatRate = Db.D(r, "VatRate"),
                UnitName = L.Arabic || Db.S(r, "UEn") == "" ? Db.S(r, "UAr") : Db.S(r, "UEn")
            }, args.ToArray());

            // barcode matches are ranked 0
            var barcodes = Db.Query("SELECT ItemId, UnitId FROM ItemUnits WHERE Barcode=?", r => new[] { Db.I(r, "ItemId"), Db.I(r, "UnitId") }, text);
            // Lowercased once so the rank-3 containment test compares both sides in invariant
            // lowercase.
            string low = text.ToLowerInvariant();
            foreach (var m in hits)
            {
                // The barcode test uses the whole trimmed text, not single words. On a hit, the
                // item ranks 0 and the matched unit is recorded. If several of the item's units
                // carry that barcode, the first found is used.
                var bc = barcodes.Find(x => x[0] == m.Id);
                if (bc != null) { m.Rank = 0; m.BarcodeUnitId = bc[1]; m.MatchedBarcode = text; continue; }
                // Ranks: 0 for an exact code, 1 for a code prefix, 2 for a name prefix, 3 for a
                // name containing the full text, and 4 for items that matched only word by word.
                // For text "12", code "12" ranks 0 and code "123" ranks 1.
                if (string.Equals(m.Code, text, StringComparison.OrdinalIgnoreCase)) m.Rank = 0;
                else if (m.Code.StartsWith(text, StringComparison.OrdinalIgnoreCase)) m.Rank = 1;
                else if (m.NameAr.StartsWith(text, StringComparison.OrdinalIgnoreCase) || m.NameEn.StartsWith(text, StringComparison.OrdinalIgnoreCase)) m.Rank = 2;
                else if (m.NameAr.ToLowerInvariant().Contains(low) || m.NameEn.ToLowerInvariant().Contains(low)) m.Rank = 3;
                else m.Rank = 4;
            }
            // Lower rank comes first. Ties are ordered by code, ignoring case.
            hits.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : string.Compare(a.Code, b.Code, StringComparison.OrdinalIgnoreCase));
            // When max is at least the count, the list is kept whole.
            if (hits.Count > max) hits = hits.GetRange(0, max);

            // Stock is loaded only for the trimmed list, using one grouped query per call.
            if (warehouseId.HasValue && hits.Count > 0)
            {
                // load avail for all shown
                var ids = string.Join(",", hits.ConvertAll(x => x.Id.ToString()).ToArray());
                // The ids are integers and are joined directly into the IN list. The warehouse id
                // is passed as a parameter.
                var avails = Db.Query("SELECT ItemId, SUM(QtyIn-QtyOut) AS Q FROM StockMoves WHERE WarehouseId=? AND ItemId IN ("
                    + ids + ") GROUP BY ItemId", r => new ItemQtyRow<int, decimal>(Db.I(r, "ItemId"), Db.D(r, "Q")), warehouseId.Value);
                foreach (var m in hits)
                {
                    var found = avails.Find(z => z.I == m.Id);
                    // An item with no moves in that warehouse shows 0 on hand.
                    m.OnHand = found == null ? 0 : found.Q;
                }
            }
            return hits;
        }

        public Item FindByCodeOrBarcode(string text, out ItemUnit unit)
        {
            // unit stays null unless the match came from a barcode.
            unit = null;
            text = StripMarks(text);
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            // The barcode is checked first, so a text that is both one item's barcode and another
            // item's code resolves to the barcode owner. Unlike Search, inactive items are found.
            var us = Db.Query("SELECT iu.*, u.NameAr AS UName, u.NameEn AS UNameEn FROM ItemUnits iu INNER JOIN Units u ON u.Id=iu.UnitId WHERE iu.Barcode=?", MapUnit, text);
            if (us.Count > 0) { unit = us[0]; return Get(us[0].ItemId); }
            // A result of 0 is treated as no item with that code.
            int id = Db.ScalarInt("SELECT Id FROM Items WHERE Code=?", text);
            return id != 0 ? Get(id) : null;
        }

        public string NextCode()
        {
            // Starts at 1, so an empty catalogue yields "1".
            long max = 1;
            foreach (var s in Db.Query("SELECT Code FROM Items", r => Db.S(r, "Code")))
            {
                // Non-numeric codes are skipped. For codes "7", "A12" and "0009", max goes 8 then
                // 10, and "10" is returned.
                long v; if (long.TryParse(s, out v) && v >= max) max = v + 1;
            }
            return max.ToString();
        }

        public int Save(Item it)
        {
            // Checked before any validation or write.
            _s.Demand("items.edit");
            if (string.IsNullOrWhiteSpace(it.NameAr)) throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            // A blank code is filled before the duplicate check, so the generated code is also
            // checked.
            if (string.IsNullOrWhiteSpace(it.Code)) it.Code = NextCode();
            if (it.BaseUnitId == 0) throw new BusinessException(L.T("err.required", L.T("lbl.baseUnit")));
            // The trimmed code is compared against every other item, excluding this item's own
            // row.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Code=? AND Id<>?", it.Code.Trim(), it.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", it.Code));
            // Item and unit prices must not be negative.
            if (it.SalePrice < 0 || it.MinSalePrice < 0 || it.StdCost < 0) throw new BusinessException(L.T("err.pricePositive", 1));
            foreach (var uu in it.Units)
                if (uu.SalePrice < 0 || uu.Price2 < 0 || uu.Price3 < 0 || uu.Price4 < 0 || uu.Price5 < 0)
                    throw new BusinessException(L.T("err.pricePositive", 1));
            ValidateOffer(it);

            // ensure a base-unit line exists
            bool baseFound = false;
            // The line for the base unit is forced to factor 1 and marked as base. All other lines
            // lose IsBase, so exactly one line is the base.
            foreach (var u in it.Units)
            {
                if (u.UnitId == it.BaseUnitId) { u.Factor = 1; u.IsBase = true; baseFound = true; }
                else u.IsBase = false;
            }
            // If no line uses the base unit, one is added first, priced at the item's SalePrice.
            if (!baseFound) it.Units.Insert(0, new ItemUnit { UnitId = it.BaseUnitId, Factor = 1, IsBase = true, SalePrice = it.SalePrice });

            var seen = new HashSet<int>();
            foreach (var u in it.Units)
            {
                // Each unit needs a positive factor and may appear once per item. Its non-blank
                // barcode must not belong to another item's unit.
                if (u.Factor <= 0) throw new BusinessException(L.T("err.unitFactor"));
                if (!seen.Add(u.UnitId)) throw new BusinessException(L.T("err.duplicateCode", u.UnitName ?? u.UnitId.ToString()));
                if (!string.IsNullOrWhiteSpace(u.Barcode) && Db.ScalarInt("SELECT COUNT(*) FROM ItemUnits WHERE Barcode=? AND ItemId<>?", u.Barcode.Trim(), it.Id) > 0)
                    throw new BusinessException(L.T("err.duplicateBarcode", u.Barcode));
            }
            // barcodes unique within the item's own units too
            var own = new HashSet<string>();
            // Comparison uses trimmed values, so "ABC " and "ABC" on two units of the same item
            // are rejected.
            foreach (var u in it.Units)
                if (!string.IsNullOrWhiteSpace(u.Barcode) && !own.Add(u.Barcode.Trim())) throw new BusinessException(L.T("err.duplicateBarcode", u.Barcode));

            return Db.InTransaction(() =>
            {
                // never insert by omission: values a role cannot SEE must keep what was there.
                if (it.Id != 0 && !_s.Can("view.cost"))
                    it.StdCost = Db.ScalarDec("SELECT StdCost FROM Items WHERE Id=?", it.Id);
                if (it.Id != 0 && !_s.Can("view.levelPrices"))
                    foreach (var uu in it.Units)
                    {
                        // When the user cannot see level prices, an existing unit line keeps its
                        // stored Price2–Price5. A line not stored yet gets 0.
                        var pr = Db.Query("SELECT Price2, Price3, Price4, Price5 FROM ItemUnits WHERE ItemId=? AND UnitId=?",
                            r => new[] { Db.D(r, "Price2"), Db.D(r, "Price3"), Db.D(r, "Price4"), Db.D(r, "Price5") }, it.Id, uu.UnitId);
                        if (pr.Count > 0) { uu.Price2 = pr[0][0]; uu.Price3 = pr[0][1]; uu.Price4 = pr[0][2]; uu.Price5 = pr[0][3]; }
                        else uu.Price2 = uu.Price3 = uu.Price4 = uu.Price5 = 0;
                    }
                // For a new item, hidden values start at 0 instead of taking what was submitted.
                if (it.Id == 0 && !_s.Can("view.cost")) it.StdCost = 0;
                if (it.Id == 0 && !_s.Can("view.levelPrices"))
                    foreach (var uu in it.Units) uu.Price2 = uu.Price3 = uu.Price4 = uu.Price5 = 0;
                // VatRate is stored as 0 whenever the category is valid and not "S". TrackExpiry
                // is kept only for ItemType "S". Free-text fields are clipped. A negative weight
                // becomes 0, and weights are capped at 1,000,000.
                var row = new Row()
                    .Set("Code", it.Code.Trim()).Set("NameAr", it.NameAr.Trim()).Set("NameEn", it.NameEn ?? "")
                    .Set("CategoryId", Db.N(it.CategoryId)).Set("BaseUnitId", it.BaseUnitId)
                    .Set("ItemType", it.ItemType)
                    .Set("TaxCategory", TaxCat.Valid(it.TaxCategory) ? it.TaxCategory : "S")
                    .Set("VatRate", TaxCat.Valid(it.TaxCategory) && it.TaxCategory != "S" ? 0 : it.VatRate)
                    .Set("SalePrice", Money.R4(it.SalePrice)).Set("MinSalePrice", Money.R4(it.MinSalePrice))
                    .Set("MinQty", it.MinQty).Set("MaxQty", it.MaxQty)
                    .Set("IsActive", it.IsActive).Set("Notes", it.Notes ?? "")
                    .Set("TrackExpiry", it.TrackExpiry && it.ItemType == "S")
                    .Set("StdCost", Money.R4(it.StdCost)).Set("IsAddon", it.IsAddon)
                    .Set("ShelfLocation", Clip(it.ShelfLocation, 40)).Set("Manufacturer", Clip(it.Manufacturer, 80))
                    .Set("Origin", Clip(it.Origin, 60)).Set("Warranty", Clip(it.Warranty, 60))
                    .Set("Weight", it.Weight < 0 ? 0 : Money.R4(Math.Min(it.Weight, 1000000)))
                    .Set("DiscountPct", Money.R2(it.DiscountPct))
                    .Set("OfferQty", it.OfferQty).Set("OfferPrice", Money.R4(it.OfferPrice))
                    // an offer with no quantity has no period — stale dates in the old fields would be ignored, not stored
                    .Set("OfferFrom", Db.N(it.OfferQty > 0 && it.OfferFrom.HasValue ? it.OfferFrom.Value.Date : (DateTime?)null))
                    .Set("OfferTo", Db.N(it.OfferQty > 0 && it.OfferTo.HasValue ? it.OfferTo.Value.Date : (DateTime?)null));
                if (it.Id == 0)
                {
                    // LastPurchasePrice and AvgCost are written only on insert, so updates leave
                    // the stored values untouched.
                    row.Set("LastPurchasePrice", 0).Set("AvgCost", Money.R4(it.AvgCost));
                    it.Id = Db.Insert("Items", row);
                    new AuditService(Db).Log(_s.User, "create", "Item", it.Id, it.Code);
                }
                else
                {
                    // Changing the base unit is refused once the item has any stock move.
                    if (it.BaseUnitId != Db.ScalarInt("SELECT BaseUnitId FROM Items WHERE Id=?", it.Id))
                    {
                        int usedFirst = Db.ScalarInt("SELECT COUNT(*) FROM StockMoves WHERE ItemId=?", it.Id);
                        if (usedFirst > 0) throw new BusinessException(L.T("err.itemHasStock"));
                    }
                    // Runs only for updates, after the base-unit check and before the row is
                    // written.
                    Pelralin.Core.EditionModules.EditionRegistry.BeforeItemSave(Db, it);
                    Db.Update("Items", row, "Id=?", it.Id);
                    new AuditService(Db).Log(_s.User, "update", "Item", it.Id, it.Code);
                }

                // units
                var keep = new List<int>();
                // Read once per save and used for every unit line.
                bool autoBarcode = AutoBarcode(Db);
                var pending = new HashSet<string>();
                foreach (var u in it.Units)
                {
                    // pending collects the barcodes generated during this save and is handed to
                    // each later generator call.
                    if (autoBarcode && string.IsNullOrWhiteSpace(u.Barcode)
                        && Db.ScalarInt("SELECT COUNT(*) FROM ItemUnits WHERE ItemId=? AND UnitId=?", it.Id, u.UnitId) == 0)
                    {
                        // only when the line is new — an existing one keeps whatever it had
                        u.Barcode = BarcodeRules.NextInternalEan13(Db, pending);
                        pending.Add(u.Barcode);
                    }
                    var ur = new Row().Set("ItemId", it.Id).Set("UnitId", u.UnitId).Set("Factor", u.Factor)
                        .Set("Barcode", string.IsNullOrWhiteSpace(u.Barcode) ? (object)DBNull.Value : u.Barcode.Trim())
                        .Set("SalePrice", Money.R4(u.IsBase && u.SalePrice == 0 ? it.SalePrice : u.SalePrice))
                        .Set("IsBase", u.IsBase)
                        .Set("Price2", Money.R4(u.Price2)).Set("Price3", Money.R4(u.Price3)).Set("Price4", Money.R4(u.Price4)).Set("Price5", Money.R4(u.Price5));
                    // Lines are matched by item and unit, not by u.Id, so re-saving updates the
                    // existing row.
                    int existing = Db.ScalarInt("SELECT Id FROM ItemUnits WHERE ItemId=? AND UnitId=?", it.Id, u.UnitId);
                    if (existing == 0)
                    {
                        u.Id = Db.Insert("ItemUnits", ur);
                    }
                    else { Db.Update("ItemUnits", ur, "Id=?", existing); u.Id = existing; }
                    // keep holds every row id written in this save. Stored lines not in it are
                    // removed below.
                    keep.Add(u.Id);
                }
                foreach (var pr in Db.Query("SELECT Id, UnitId FROM ItemUnits WHERE ItemId=?", r => new[] { Db.I(r, "Id"), Db.I(r, "UnitId") }, it.Id))
                {
                    if (keep.Contains(pr[0])) continue;
                    // removing a unit that was used would corrupt history
                    if (Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE ItemId=? AND UnitId=?", it.Id, pr[1]) > 0)
                        throw new BusinessException(L.T("err.inUse"));
                    Db.Execute("DELETE FROM ItemUnits WHERE Id=?", pr[0]);
                }
                return it.Id;
            });
        }

        /// <summary>
        /// Null becomes empty, and the value is trimmed before truncating. A 45-character shelf
        /// location keeps its first 40.
        /// </summary>
        private static string Clip(string s, int n) { s = (s ?? "").Trim(); return s.Length <= n ? s : s.Substring(0, n); }

        /// <summary>The setup toggle.</summary>
        public static bool AutoBarcode(Db db)
        {
            // A missing setting counts as "1", so the feature is on unless the setting is "0".
            return CompanyService.GetSetting(db, AutoBarcodeKey, "1") != "0";
        }

        /// <summary>One-off action — every unit that has no barcode gets an internal EAN‑13. No schema change:
        ///  the value lives in the existing Barcode column.</summary>
        public int AssignMissingBarcodes()
        {
            _s.Demand("items.edit");
            return Db.InTransaction(() =>
            {
                // Picks up NULL or empty barcodes, ordered by item and then line, so generated
                // numbers follow that order.
                var ids = Db.Query("SELECT Id FROM ItemUnits WHERE Barcode IS NULL OR Barcode='' ORDER BY ItemId, Id", r => Db.I(r, "Id"));
                var pending = new HashSet<string>();
                foreach (var id in ids)
                {
                    string bc = BarcodeRules.NextInternalEan13(Db, pending);
                    // Added so later calls in this loop receive the barcodes already generated.
                    pending.Add(bc);
                    Db.Execute("UPDATE ItemUnits SET Barcode=? WHERE Id=?", bc, id);
                }
                // The audit entry is written only when at least one line changed. The count is
                // returned.
                if (ids.Count > 0)
                    new AuditService(Db).Log(_s.User, "update", "Item", null, "automatic barcodes for " + ids.Count + " unit(s)");
                return ids.Count;
            });
        }

        public void Delete(int id)
        {
            _s.Demand("items.edit");
            // Any stock move or document line blocks deletion, before anything else runs.
            int moves = Db.ScalarInt("SELECT COUNT(*) FROM StockMoves WHERE ItemId=?", id);
            int lines = Db.ScalarInt("SELECT COUNT(*) FROM DocLines WHERE ItemId=?", id);
            if (moves > 0 || lines > 0) throw new BusinessException(L.T("err.itemHasStock"));
            // Called outside the transaction. OnItemDeleted runs inside it, before the item's
            // dependent rows go.
            Pelralin.Core.EditionModules.EditionRegistry.BeforeItemDelete(Db, id);
            Db.InTransaction(delegate()
            {
                Pelralin.Core.EditionModules.EditionRegistry.OnItemDeleted(Db, id);
                Db.Execute("DELETE FROM ItemImages WHERE ItemId=?", id);
                // Alternative links are removed in both directions.
                Db.Execute("DELETE FROM ItemAlternatives WHERE ItemId=? OR AltItemId=?", id, id);
                Db.Execute("DELETE FROM PriceBatchLines WHERE ItemId=?", id);
                Db.Execute("DELETE FROM ItemUnits WHERE ItemId=?", id);
                // The Items row goes last, after every table that references it.
                Db.Execute("DELETE FROM Items WHERE Id=?", id);
                new AuditService(Db).Log(_s.User, "delete", "Item", id, null);
            });
        }

        public decimal OnHand(int itemId, int? warehouseId)
        {
            // A null warehouse sums QtyIn minus QtyOut over all warehouses. Otherwise only that
            // warehouse's moves count.
            return warehouseId == null
                ? Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=?", itemId)
                : Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=? AND WarehouseId=?", itemId, warehouseId.Value);
        }
    }
}
