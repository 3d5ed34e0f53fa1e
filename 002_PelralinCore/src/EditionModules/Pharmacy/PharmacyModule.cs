/*
 * Plugs the pharmacy edition into the core through overrides of EditionModule. It declares the
 * licence, permission codes, print fields and templates, and the schema. It fills print values for
 * sales invoices only. It hooks item save and delete so that drug cards stay consistent with their
 * items, delegates pre-posting checks to PharmStock, and swaps the standard demo data for the
 * pharmacy seed.
 */
using System; using System.Collections.Generic; using System.Linq; using Pelralin.Core.Domain; using Pelralin.Core.Infrastructure; using Pelralin.Core.Localization; using Pelralin.Core.Printing; using Pelralin.Core.Services;
namespace Pelralin.Core.EditionModules.Pharmacy {
/// <summary>
/// The Pharmacy edition module.
/// </summary>
public sealed class PharmacyModule : EditionModule
{
    public override string EditionId { get { return "pharmacy"; } }
    public override string Version { get { return "1.0.0"; } }
    public override string RequiredCore { get { return "3.9.0"; } }
    public override string[] LicensedModules { get { return new[] { "pharmacy" }; } }
    public override string[] PermissionCodes { get { return new[] { "pharm.use", "pharm.rx" }; } }
    /// <summary>
    /// Every field appears on the "SalesDoc" family. The prescription fields also appear on the
    /// pharmacy slip. Batch, expiry and pharmacist appear on sales documents only, and prescription
    /// notes appear on the slip only.
    /// </summary>
    public override IEnumerable<PrintField> PrintFields() {
        const string sales = "SalesDoc"; const string pharmacySlip = "Slip.pharmacy";
        return new[] {
            PrintField.Of("Pharm.Batch", "التشغيلة", "Batch", PrintFieldType.Code, sales),
            PrintField.Of("Pharm.Expiry", "تاريخ الانتهاء", "Expiry", PrintFieldType.Date, sales),
            PrintField.Of("Pharm.Pharmacist", "الصيدلي", "Pharmacist", PrintFieldType.Text, sales),
            PrintField.Of("Pharm.RxNo", "رقم الوصفة", "Prescription no.", PrintFieldType.Code, sales, pharmacySlip),
            PrintField.Of("Pharm.RxDate", "تاريخ الوصفة", "Prescription date", PrintFieldType.Date, sales, pharmacySlip),
            PrintField.Of("Pharm.Doctor", "الطبيب", "Doctor", PrintFieldType.Text, sales, pharmacySlip),
            PrintField.Of("Pharm.Facility", "المنشأة الصحية", "Facility", PrintFieldType.Text, sales, pharmacySlip),
            PrintField.Of("Pharm.Patient", "المريض", "Patient", PrintFieldType.Text, sales, pharmacySlip),
            PrintField.Of("Pharm.PatientPhone", "جوال المريض", "Patient mobile", PrintFieldType.Code, sales, pharmacySlip),
            PrintField.Of("Pharm.RxNotes", "تعليمات الوصفة", "Prescription notes", PrintFieldType.Text, pharmacySlip),
        };
    }
    public override IEnumerable<TplFamilyDef> PrintFamilies() { return new[] { PharmacyPrint.Def() }; }
    public override IEnumerable<GalleryEntry> GalleryTemplates() { return PharmacyPrint.Gallery(); }
    /// <summary>
    /// Values are added only for documents of type "SI". Other document types leave the bag as the
    /// core filled it.
    /// </summary>
    public override void FillPrintData(Db db, Document d, IDictionary<string, object> bag) {
        if (d.DocType == "SI") PharmacyPrint.Values(db, d, bag);
    }
    public override IEnumerable<PermMatrix.Row> MatrixRows() {
        return new[] {
            PermMatrix.Make("scr.pharmacy", "pharm.use", null),
            PermMatrix.Make("scr.pharmDispense", null, "pharm.rx")
        };
    }
    /// <summary>
    /// Sales clerks get "pharm.use" by default, the same permission the schema step grants to
    /// existing roles that can create sales invoices.
    /// </summary>
    public override IEnumerable<string> SalesClerkPermissions() { return new[] { "pharm.use" }; }
    public override SchemaTrack Schema { get { return PharmacySchema.Track; } }
    public override void LoadTexts() { L.LoadPharmacyTexts(); }
    public override void BeforeItemSave(Db db, Item it) {
        // The check is skipped for a new item (Id 0) and for any item without a row in PharmDrugs.
        // A card can only be added once the item has an id, so only edits to existing drugs are
        // checked. For example, unticking expiry tracking on D004 throws, while editing C002 does
        // not.
        if (it.Id == 0 || db.ScalarInt("SELECT COUNT(*) FROM PharmDrugs WHERE ItemId=?", it.Id) == 0) return;
        // A registered drug must stay a stock item that tracks expiry.
        if (it.ItemType != "S" || !it.TrackExpiry)
            throw new BusinessException(L.T("err.pharmDrugStock"));
    }
    public override void OnItemDeleted(Db db, int itemId) {
        // Removes the item's drug card, if it has one. For a non-drug item this deletes no rows.
        db.Execute("DELETE FROM PharmDrugs WHERE ItemId=?", itemId);
    }
    public override void BeforePost(Db db, Document d, string caller) { PharmStock.BeforePost(db, d, caller); }
    /// <summary>
    /// Returning false leaves demo seeding to SeedDemo below instead of the standard trading
    /// sample.
    /// </summary>
    public override bool DemoUsesTradingSample { get { return false; } }
    /// <summary>Replaces the trading sample with pharmacy demo data.</summary>
    public override void SeedDemo(Session s) { PharmacyDemo.Seed(s); }
    /// <summary>
    /// Each triple names a pharmacy table, its key column and the core table it references,
    /// matching the schema's three foreign keys.
    /// </summary>
    public override IEnumerable<string[]> CopyOrderKeys() {
        return new[] {
            new[] { "PharmDrugs", "ItemId", "Items" },
            new[] { "PharmPrescriptions", "DocumentId", "Documents" },
            new[] { "PharmBatchUse", "DocumentId", "Documents" }
        };
    }
}
}
