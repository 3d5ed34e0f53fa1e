/*
 * Implements the restaurant edition as an EditionModule. It declares the edition's identity,
 * licensed modules, permissions and print fields, and fills order-specific print labels from the
 * document plus one lookup query. It decides which drafts belong to restaurant orders and supplies
 * recipe components per item. It also blocks item deletes or edits that would break recipes that
 * use the item. RestaurantSchema holds the schema track whose step groups create the recipe,
 * kitchen-notice and reservation tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Restaurant
{
    public sealed class RestaurantModule : EditionModule
    {
        /// <summary>
        /// Maps each row's K and N columns into a KeyNameRow. The aliases in FillPrintLabels' union
        /// query must stay K and N for this to work.
        /// </summary>
        private static readonly Func<System.Data.IDataRecord, KeyNameRow<string, string>> keyNameRow = rd => new KeyNameRow<string, string>(Db.S(rd, "K"), Db.S(rd, "N"));
        public override string EditionId { get { return "restaurant"; } }
        public override string Version { get { return "1.2.1"; } }
        public override string RequiredCore { get { return "3.7.3"; } }
        public override string[] LicensedModules { get { return new[] { "touch-pos", "kitchen-routing", "recipes" }; } }
        public override string[] PermissionCodes
        {
            get { return new[] { "rest.use", "rest.void", "rest.discount" }; }
        }
        /// <summary>
        /// Each field gives a key, Arabic and English labels, a type and one or more scope tags.
        /// Kitchen notes and the not-a-tax-invoice line carry only the Slip.restaurant tag, unlike
        /// the rest, which also carry SalesDoc.
        /// </summary>
        public override IEnumerable<PrintField> PrintFields()
        {
            return new[]
            {
                PrintField.Of("Rest.Table", "الطاولة", "Table", PrintFieldType.Text, "SalesDoc", "Slip.restaurant"),
                PrintField.Of("Rest.OrderType", "نوع الطلب", "Order type", PrintFieldType.Text, "SalesDoc", "Slip.restaurant"),
                PrintField.Of("Rest.Waiter", "الكابتن", "Waiter", PrintFieldType.Text, "SalesDoc", "Slip.restaurant"),
                PrintField.Of("Rest.Driver", "السائق", "Driver", PrintFieldType.Text, "SalesDoc", "Slip.restaurant"),
                PrintField.Of("Rest.Guests", "عدد الأشخاص", "Guests", PrintFieldType.Qty, "SalesDoc", "Slip.restaurant"),
                PrintField.Of("Rest.OrderNo", "رقم الطلب", "Order no.", PrintFieldType.Code, "SalesDoc", "Slip.restaurant"),
                PrintField.Of("Rest.KitchenNotes", "ملاحظات المطبخ", "Kitchen notes", PrintFieldType.Text, "Slip.restaurant"),
                PrintField.Of("Rest.DailyNo", "رقم الطلب اليومي", "Daily order no.", PrintFieldType.Code, "SalesDoc", "Slip.restaurant"),
                // صف إقرار «ليست فاتورة ضريبية» في إيصال المطعم
                PrintField.Of("Rest.NotTaxInvoice", "ليست فاتورة ضريبية", "Not a tax invoice", PrintFieldType.Text, "Slip.restaurant"),
            };
        }

        /// <summary>عائلة قوالب طباعة المطعم.</summary>
        public override System.Collections.Generic.IEnumerable<Printing.TplFamilyDef> PrintFamilies()
        {
            return new System.Collections.Generic.List<Printing.TplFamilyDef> { RestaurantPrint.Def() };
        }
        /// <summary>معرض قوالب إيصال المطاعم.</summary>
        public override System.Collections.Generic.IEnumerable<Printing.GalleryEntry> GalleryTemplates()
        {
            return RestaurantPrint.Gallery();
        }

        /// <summary>يملأ حقول الطباعة الخاصة بالطلب: الرقم اليومي ونوع الطلب وعدد الأشخاص والطاولة والكابتن والسائق.</summary>
        public override void FillPrintLabels(Db db, Document d, IDictionary<string, string> bag)
        {
            // Non-empty order-number text goes to both DailyNo and OrderNo. Empty text leaves both
            // keys unset.
            string on = RestaurantService.OrderNoText(d, db);
            if (on.Length > 0) bag["Rest.DailyNo"] = bag["Rest.OrderNo"] = on;

            // نوع الطلب كنص مترجم.
            if (OrderTypes.Valid(d.OrderType)) bag["Rest.OrderType"] = Localization.L.In(true, "ot." + d.OrderType);

            // A guest count of zero or less leaves the key unset, so the slip shows nothing
            // instead of 0.
            if (d.GuestCount > 0) bag["Rest.Guests"] = d.GuestCount.ToString(CultureInfo.InvariantCulture);
            // أسماء الطاولة والكابتن والسائق في استعلام واحد.
            List<string> parts = new List<string>();
            // Each present id adds one SELECT tagged with a one-letter key. For example, a table
            // and a driver but no waiter give two parts joined by UNION ALL. Ids are formatted
            // with the invariant culture so the number in the SQL text has no culture-specific
            // characters.
            if (d.TableId.HasValue) parts.Add("SELECT 'T' AS K, NameAr AS N FROM RestTables WHERE Id=" + d.TableId.Value.ToString(CultureInfo.InvariantCulture));
            // The waiter's name falls back to UserName when FullName is null or empty.
            if (d.WaiterId.HasValue) parts.Add("SELECT 'W' AS K, IIF(FullName IS NULL OR FullName='', UserName, FullName) AS N FROM Users WHERE Id=" + d.WaiterId.Value.ToString(CultureInfo.InvariantCulture));
            if (d.DriverId.HasValue) parts.Add("SELECT 'D' AS K, NameAr AS N FROM RestDrivers WHERE Id=" + d.DriverId.Value.ToString(CultureInfo.InvariantCulture));
            // With no table, waiter or driver set, no query is sent.
            if (parts.Count == 0) return;
            // K is mapped back to a bag key: T gives the table, W the waiter, and anything else
            // the driver. An id whose row no longer exists returns nothing, so its key stays
            // unset.
            foreach (KeyNameRow<string, string> p in db.Query<KeyNameRow<string, string>>(string.Join(" UNION ALL ", parts.ToArray()), keyNameRow))
                bag[p.K == "T" ? "Rest.Table" : (p.K == "W" ? "Rest.Waiter" : "Rest.Driver")] = p.N;
        }

        /// <summary>
        /// The main screen row passes rest.use in the second slot. The void and discount rows pass
        /// their codes in the third slot, matching PermissionCodes.
        /// </summary>
        public override IEnumerable<PermMatrix.Row> MatrixRows()
        {
            return new[]
            {
                PermMatrix.Make("scr.restaurant", "rest.use", null),
                PermMatrix.Make("scr.restVoid", null, "rest.void"),
                PermMatrix.Make("scr.restDiscount", null, "rest.discount"),
            };
        }

        /// <summary>
        /// Sales clerks get only rest.use, not the void or discount codes.
        /// </summary>
        public override IEnumerable<string> SalesClerkPermissions()
        {
            return new[] { "rest.use" };
        }

        public override SchemaTrack Schema { get { return RestaurantSchema.Track; } }

        public override void LoadTexts()
        {
            L.LoadRestaurantTexts();
        }

        /// <summary>
        /// Returns true only for a draft (status D) whose OrderType converts to non-empty text. A
        /// missing row or a null OrderType converts to an empty string, giving false. This matches
        /// the OrderType rule in OwnsNewDraft.
        /// </summary>
        public override bool OwnsDraft(Db db, int documentId)
        {
            return Convert.ToString(db.Scalar("SELECT OrderType FROM Documents WHERE Id=? AND Status=?",
                                              documentId, "D")) != "";
        }
        /// <summary>المسودة الجديدة تتبع المطعم متى كان لها نوع طلب.</summary>
        public override bool OwnsNewDraft(Domain.Document d) { return !string.IsNullOrEmpty(d.OrderType); }

        /// <summary>
        /// Only documents of type AO are handled. Kitchen notices pointing at them keep their rows
        /// but lose the WasteDocId link.
        /// </summary>
        public override void OnDraftDeleted(Db db, Domain.Document d)
        {
            // عند حذف مستند الهالك يُفكّ ارتباط إشعارات المطبخ به.
            if (d.DocType == "AO")
                db.Execute("UPDATE KitchenNotices SET WasteDocId=NULL WHERE WasteDocId=?", d.Id);
        }

        /// <summary>
        /// Distinct makes sure each item's recipe is read once. Items with no components get no
        /// entry in into. An item that has components replaces any existing entry for that id.
        /// </summary>
        public override void AddComponents(Db db, IList<int> itemIds, IDictionary<int, List<KeyValuePair<int, decimal>>> into)
        {
            foreach (int id in itemIds.Distinct())
            {
                List<KeyValuePair<int, decimal>> c = RecipeService.Components(db, id);
                if (c.Count > 0) into[id] = c;
            }
        }
        /// <summary>
        /// Refuses to delete an item used as a component in any recipe. The error lists the names
        /// of the items whose recipes use it, joined with an Arabic comma. Recipe rows where the
        /// item is the product are removed separately by OnItemDeleted.
        /// </summary>
        public override void BeforeItemDelete(Db db, int itemId)
        {
            List<string> used = db.Query<string>(
                "SELECT i.NameAr FROM Recipes r INNER JOIN Items i ON i.Id=r.ItemId WHERE r.ComponentId=?", r => Db.S(r, "NameAr"), itemId);
            if (used.Count > 0) throw new BusinessException(L.T("err.itemInRecipe", new object[] { string.Join("، ", used.ToArray()) }));
        }
        public override void OnItemDeleted(Db db, int itemId)
        {
            db.Execute("DELETE FROM Recipes WHERE ItemId=?", itemId);
        }
        public override void BeforeItemSave(Db db, Item it)
        {
            // New items (Id 0) and items not used as a component in any recipe skip the check.
            if (it.Id == 0 || db.ScalarInt("SELECT COUNT(*) FROM Recipes WHERE ComponentId=?", it.Id) == 0) return;
            // An item used as a component must keep ItemType S and the base unit stored in the
            // database. For example, a stored BaseUnitId of 3 edited to 5 sets changed and throws.
            bool changed = it.ItemType != "S" || it.BaseUnitId != db.ScalarInt("SELECT BaseUnitId FROM Items WHERE Id=?", it.Id);
            if (changed) throw new BusinessException(L.T("err.itemInRecipeChange"));
        }

        public override bool DemoUsesTradingSample { get { return false; } }
        public override void SeedDemo(Session s) { RestaurantDemo.Seed(s); }

        /// <summary>
        /// Each entry names a table, a column in it and the table its values refer to. Recipes
        /// appears twice because both ItemId and ComponentId refer to Items.
        /// </summary>
        public override IEnumerable<string[]> CopyOrderKeys()
        {
            return new[] { new[] { "RestTables", "AreaId", "RestAreas" },
                           new[] { "Recipes", "ItemId", "Items" }, new[] { "Recipes", "ComponentId", "Items" } };
        }
    }

    /// <summary>مسار تهيئة مستقلّ لقاعدة المطعم — بصمة edition.restaurant.schema.</summary>
    public static class RestaurantSchema
    {
        /// <summary>
        /// Key identifying this schema track, as exposed through Track.Key.
        /// </summary>
        public const string Key = "edition.restaurant.schema";

        /// <summary>
        /// Steps is a list of statement groups written in Access-style DDL. The first group creates
        /// Recipes, whose unique index on (ItemId, ComponentId) lets an item list each component at
        /// most once. That group also adds foreign keys to Items, creates KitchenNotices with an
        /// index on document and print time, and adds Printer and ItemId columns to KitchenSent.
        /// The second group creates RestReservations with indexes by time and by table.
        /// </summary>
        public static readonly SchemaTrack Track = new SchemaTrack
        {
            Key = Key,
            Steps = new List<string[]>
            {
                new[] {
                    @"CREATE TABLE Recipes (Id COUNTER PRIMARY KEY, ItemId LONG NOT NULL, ComponentId LONG NOT NULL, Qty CURRENCY NOT NULL, SortNo INTEGER)",
                    @"CREATE UNIQUE INDEX UX_Recipes_Item ON Recipes (ItemId, ComponentId)",
                    @"ALTER TABLE Recipes ADD CONSTRAINT FK_Recipes_ItemId FOREIGN KEY (ItemId) REFERENCES Items (Id)",
                    @"ALTER TABLE Recipes ADD CONSTRAINT FK_Recipes_ComponentId FOREIGN KEY (ComponentId) REFERENCES Items (Id)",

                    @"CREATE TABLE KitchenNotices (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, Printer TEXT(120) NOT NULL, Kind TEXT(1) NOT NULL, ItemId LONG, Qty CURRENCY, OrderLabel TEXT(80), NoticeText TEXT(255), CreatedAt DATETIME NOT NULL, CreatedBy LONG, PrintedAt DATETIME, ClaimedBy LONG, WasteDocId LONG)",
                    @"CREATE INDEX IX_KitchenNotices_Doc ON KitchenNotices (DocumentId, PrintedAt)",

                    @"ALTER TABLE KitchenSent ADD COLUMN Printer TEXT(120)",
                    @"ALTER TABLE KitchenSent ADD COLUMN ItemId LONG",
                },
                new[] {
                    @"CREATE TABLE RestReservations (Id COUNTER PRIMARY KEY, RestTableId LONG, PartyId LONG, CustomerName TEXT(80) NOT NULL, Phone TEXT(30), Guests INTEGER NOT NULL, ReserveAt DATETIME NOT NULL, DurationMin INTEGER NOT NULL, Notes TEXT(200), Status TEXT(1) NOT NULL, OrderId LONG, CreatedAt DATETIME NOT NULL, CreatedBy LONG)",
                    @"CREATE INDEX IX_RestReservations_At ON RestReservations (ReserveAt, Status)",
                    @"CREATE INDEX IX_RestReservations_Table ON RestReservations (RestTableId, Status)",
                },
            },
        };
    }
}
