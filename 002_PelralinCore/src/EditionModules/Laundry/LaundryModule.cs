/*
 * Plugs the laundry edition into the registry with its identity, required core version, licensed
 * module and permission codes. It also supplies print fields and templates, permission matrix
 * rows, a schema track, texts and demo seeding. Item deletion is blocked while laundry order lines
 * use the item, and the item's laundry prices are removed after it is deleted. Print values are
 * filled only for documents of type "SI".
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Laundry
{
    public sealed class LaundryModule : EditionModule
    {
        public override string EditionId { get { return "laundry"; } }
        public override string Version { get { return "1.0.0"; } }
        /// <summary>
        /// With the registry's numeric comparison, core "3.17.0" satisfies this because 17 is
        /// greater than 8.
        /// </summary>
        public override string RequiredCore { get { return "3.8.0"; } }

        public override string[] LicensedModules { get { return new[] { "laundry" }; } }
        public override string[] PermissionCodes { get { return new[] { "laundry.use", "laundry.unpaid", "laundry.cancel" }; } }

        /// <summary>
        /// These keys are the only ones the registry lets FillPrintData set, so a value stored
        /// under any other key is discarded. Deposit lists only "SalesDoc", while every other field
        /// also names "Slip.laundry".
        /// </summary>
        public override IEnumerable<PrintField> PrintFields()
        {
            return new[] {
                PrintField.Of("Laundry.ReceiptNo", "رقم الإيصال",   "Receipt no.", PrintFieldType.Code, "SalesDoc",           "Slip.laundry"),
                PrintField.Of("Laundry.DueAt",     "موعد التسليم",   "Ready at",    PrintFieldType.Code, "SalesDoc",           "Slip.laundry"),
                PrintField.Of("Laundry.ReceivedAt","وقت الاستلام",   "Received at", PrintFieldType.Code, "SalesDoc",           "Slip.laundry"),
                PrintField.Of("Laundry.Customer",  "العميل",          "Customer",    PrintFieldType.Text, "SalesDoc",           "Slip.laundry"),
                PrintField.Of("Laundry.Phone",     "الجوال",          "Mobile",      PrintFieldType.Code, "SalesDoc",           "Slip.laundry"),
                PrintField.Of("Laundry.Express",   "مستعجل",         "Express",     PrintFieldType.Text, "SalesDoc",           "Slip.laundry"),
                PrintField.Of("Laundry.Deposit",   "العربون",        "Deposit",     PrintFieldType.Money,"SalesDoc"),
                PrintField.Of("Laundry.Tags",      "عدد القطع",      "Pieces",      PrintFieldType.Qty,  "SalesDoc",           "Slip.laundry")
            };
        }
        public override IEnumerable<TplFamilyDef> PrintFamilies() { return new[] { LaundryPrint.Def() }; }
        public override IEnumerable<GalleryEntry> GalleryTemplates() { return LaundryPrint.Gallery(); }
        /// <summary>
        /// Other document types leave the bag empty, so the registry adds nothing.
        /// </summary>
        public override void FillPrintData(Db db, Document d, System.Collections.Generic.IDictionary<string, object> bag)
        { if (d.DocType == "SI") LaundryPrint.Values(db, d, bag); }

        /// <summary>
        /// "laundry.use" is passed as the second argument, while the unpaid and cancel codes are
        /// passed as the third.
        /// </summary>
        public override IEnumerable<PermMatrix.Row> MatrixRows()
        {
            return new[] {
                PermMatrix.Make("scr.laundry",       "laundry.use",    null),
                PermMatrix.Make("scr.laundryUnpaid", null,             "laundry.unpaid"),
                PermMatrix.Make("scr.laundryCancel", null,             "laundry.cancel")
            };
        }

        public override IEnumerable<string> SalesClerkPermissions() { return new[] { "laundry.use" }; }
        public override SchemaTrack Schema { get { return LaundrySchema.Track; } }

        public override void LoadTexts() { L.LoadLaundryTexts(); }

        /// <summary>
        /// Throws while any LaundryOrderLines row references the item, so OnItemDeleted only has
        /// price rows to remove.
        /// </summary>
        public override void BeforeItemDelete(Db db, int itemId)
        {
            if (db.ScalarInt("SELECT COUNT(*) FROM LaundryOrderLines WHERE ItemId=?", itemId) > 0)
                throw new BusinessException(L.T("err.laundryItemUsed"));
        }
        public override void OnItemDeleted(Db db, int itemId) { db.Execute("DELETE FROM LaundryPrices WHERE ItemId=?", itemId); }

        /// <summary>
        /// Makes the registry's DemoUsesTradingSample return false for this edition.
        /// </summary>
        public override bool DemoUsesTradingSample { get { return false; } }
        public override void SeedDemo(Session s) { LaundryDemo.Seed(s); }

        /// <summary>
        /// Each entry is a table, a column in it, and the table whose rows that column refers to,
        /// such as LaundryOrderLines.OrderId and LaundryOrders.
        /// </summary>
        public override System.Collections.Generic.IEnumerable<string[]> CopyOrderKeys()
        {
            return new[] {
                new[] { "LaundryPrices", "ItemId" , "Items" }, new[] { "LaundryPrices", "ServiceId" , "LaundryServices" },
                new[] { "LaundryOrders", "DocumentId" , "Documents" },
                new[] { "LaundryOrderLines", "OrderId" , "LaundryOrders" }, new[] { "LaundryOrderLines", "ServiceId" , "LaundryServices" },
                new[] { "LaundryStatusLog", "OrderId" , "LaundryOrders" } };
        }
    }
}
