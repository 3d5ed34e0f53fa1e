using System; using System.Collections.Generic; using Pelralin.Core.Domain; using Pelralin.Core.Infrastructure; using Pelralin.Core.Services;
namespace Pelralin.Core.EditionModules.Pharmacy {
public static class PharmacySchema
{
    public const string Key = "edition.pharmacy.schema";
    /// <summary>
    /// Each inner array is one schema version; its statements run in order, so the tables exist
    /// before their indexes and foreign keys.
    /// </summary>
    public static readonly SchemaTrack Track = new SchemaTrack { Key = Key, Steps = new List<string[]>
    {
        new[]
        {
            // One card per drug: the item itself is a normal unit-aware stock item (box/pack pricing and
            // barcodes all work); the card carries what general stock doesn't — scientific identity,
            // form/strength, prescription status and the shelf.
            "CREATE TABLE PharmDrugs (Id COUNTER PRIMARY KEY, ItemId LONG NOT NULL, ScientificName TEXT(120) NOT NULL, " +
            "Strength TEXT(40), DosageForm TEXT(40), Manufacturer TEXT(80), RegNo TEXT(40), RxOnly BIT, IsControlled BIT, Refrigerated BIT, Shelf TEXT(30))",
            "CREATE UNIQUE INDEX UX_PharmDrugs_Item ON PharmDrugs (ItemId)",
            "CREATE INDEX IX_PharmDrugs_Scientific ON PharmDrugs (ScientificName)",
            "ALTER TABLE PharmDrugs ADD CONSTRAINT FK_PharmDrugs_ItemId FOREIGN KEY (ItemId) REFERENCES Items (Id)",
            // Prescription header, one per sales document.
            "CREATE TABLE PharmPrescriptions (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, RxNo TEXT(40) NOT NULL, " +
            "RxDate DATETIME, DoctorName TEXT(80) NOT NULL, Facility TEXT(80), PatientName TEXT(80) NOT NULL, PatientPhone TEXT(30), RxNotes TEXT(200), " +
            "CreatedAt DATETIME NOT NULL, CreatedBy LONG)",
            "CREATE UNIQUE INDEX UX_PharmPrescriptions_Doc ON PharmPrescriptions (DocumentId)",
            "ALTER TABLE PharmPrescriptions ADD CONSTRAINT FK_PharmPrescriptions_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
            // Batch quantities used per document, item and warehouse, by expiry date.
            "CREATE TABLE PharmBatchUse (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, ItemId LONG NOT NULL, WarehouseId LONG NOT NULL, " +
            "ExpiryDate DATETIME, Qty CURRENCY NOT NULL)",
            "CREATE INDEX IX_PharmBatchUse_Item ON PharmBatchUse (ItemId, WarehouseId)",
            "ALTER TABLE PharmBatchUse ADD CONSTRAINT FK_PharmBatchUse_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)"
        }
    },
    AfterStep = (db, version) => { if (version == 1) GrantUse(db); } };
    /// <summary>Existing non-admin roles that can create sales invoices gain the pharmacy use permission too.</summary>
    static void GrantUse(Db db) {
        // Skipped when the role tables are absent, so nothing is inserted into them.
        if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
        // A null IsAdmin is treated as non-admin.
        var roleIds = db.Query("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0]));
        foreach (var roleId in roleIds) {
            var grants = db.Query("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), roleId);
            // The contains check stops a second pharm.use row from being added to a role that
            // already has it.
            if (grants.Contains(Perm.DocCreate("SI")) && !grants.Contains("pharm.use"))
                db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", roleId, "pharm.use");
        }
    }
}
}
