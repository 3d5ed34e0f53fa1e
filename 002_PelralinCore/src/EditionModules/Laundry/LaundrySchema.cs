/*
 * Declares the Laundry module's schema track: a key, a list of versions given as arrays of DDL
 * statements, and an AfterStep callback that receives the database and a version number. Version 1
 * creates the services catalog, per-item prices, orders, order lines and the status log, each with
 * its indexes and foreign keys. After version 1, AfterStep grants laundry.use to qualifying roles
 * and then seeds the ticket counter. Both helpers check what is already there before inserting, so
 * running them again adds no duplicate rows.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Laundry
{
    // Schema track owned by the Laundry edition module. Each entry below is one database
    // version: its DDL statements; AfterStep runs once a version has been applied.
    public static class LaundrySchema
    {
        /// <summary>
        /// The same constant is assigned to Track.Key below, so the two cannot differ.
        /// </summary>
        public const string Key = "edition.laundry.schema";

        /// <summary>
        /// Inside v1 each CREATE TABLE comes before the indexes and foreign keys that use it, and
        /// LaundryServices and LaundryOrders come before the tables that reference them. The Items
        /// and Documents tables must already exist when these statements run.
        /// </summary>
        public static readonly SchemaTrack Track = new SchemaTrack {
            Key = Key,
            Steps = new List<string[]> {
                // v1 — LAUNDRY: services catalog, price per item and service, and the order
                // header + pieces + status log. AfterStep adds the laundry.use grant and the
                // one-time-default tickets counter.
                new[] {
                    "CREATE TABLE LaundryServices (Id COUNTER PRIMARY KEY, NameAr TEXT(60) NOT NULL, NameEn TEXT(60), SortNo INTEGER, IsActive BIT)",
                    "CREATE TABLE LaundryPrices (Id COUNTER PRIMARY KEY, ItemId LONG NOT NULL, ServiceId LONG NOT NULL, NetPrice CURRENCY NOT NULL)",
                    "CREATE UNIQUE INDEX UX_LaundryPrices ON LaundryPrices (ItemId, ServiceId)",
                    "ALTER TABLE LaundryPrices ADD CONSTRAINT FK_LaundryPrices_ItemId FOREIGN KEY (ItemId) REFERENCES Items (Id)",
                    "ALTER TABLE LaundryPrices ADD CONSTRAINT FK_LaundryPrices_ServiceId FOREIGN KEY (ServiceId) REFERENCES LaundryServices (Id)",
                    "CREATE TABLE LaundryOrders (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, TicketNo LONG NOT NULL, PartyId LONG, CustomerName TEXT(80), Phone TEXT(30), ReceivedAt DATETIME NOT NULL, PromisedAt DATETIME NOT NULL, IsExpress BIT, Pieces INTEGER NOT NULL, Status TEXT(1) NOT NULL, StatusAt DATETIME NOT NULL, DeliveredAt DATETIME, DeliveredBy LONG, Notes TEXT(200), CreatedBy LONG)",
                    "CREATE UNIQUE INDEX UX_LaundryOrders_Doc ON LaundryOrders (DocumentId)",
                    "CREATE UNIQUE INDEX UX_LaundryOrders_Ticket ON LaundryOrders (TicketNo)",
                    "CREATE INDEX IX_LaundryOrders_Status ON LaundryOrders (Status, PromisedAt)",
                    "CREATE INDEX IX_LaundryOrders_Phone ON LaundryOrders (Phone)",
                    "ALTER TABLE LaundryOrders ADD CONSTRAINT FK_LaundryOrders_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                    "CREATE TABLE LaundryOrderLines (Id COUNTER PRIMARY KEY, OrderId LONG NOT NULL, LineNum INTEGER NOT NULL, ItemId LONG NOT NULL, ServiceId LONG NOT NULL, Qty CURRENCY NOT NULL, LineNote TEXT(120))",
                    "CREATE INDEX IX_LaundryOrderLines_Order ON LaundryOrderLines (OrderId)",
                    "ALTER TABLE LaundryOrderLines ADD CONSTRAINT FK_LaundryOrderLines_OrderId FOREIGN KEY (OrderId) REFERENCES LaundryOrders (Id)",
                    "ALTER TABLE LaundryOrderLines ADD CONSTRAINT FK_LaundryOrderLines_ServiceId FOREIGN KEY (ServiceId) REFERENCES LaundryServices (Id)",
                    "CREATE TABLE LaundryStatusLog (Id COUNTER PRIMARY KEY, OrderId LONG NOT NULL, Status TEXT(1) NOT NULL, LoggedAt DATETIME NOT NULL, UserId LONG, LogNote TEXT(120))",
                    "CREATE INDEX IX_LaundryStatusLog_Order ON LaundryStatusLog (OrderId)",
                    "ALTER TABLE LaundryStatusLog ADD CONSTRAINT FK_LaundryStatusLog_OrderId FOREIGN KEY (OrderId) REFERENCES LaundryOrders (Id)"
                }
            },
            AfterStep = (db, version) => {
                // Only version 1 has follow-up work; any other version number passes through with
                // nothing done.
                if (version == 1) {
                    GrantUse(db);
                    // The Settings table must exist here, because the count query runs without
                    // first checking that it does.
                    SeedCounter(db);
                }
            }
        };

        /// <summary>
        /// SVal is written as the text "0" rather than as a number.
        /// </summary>
        private static void SeedCounter(Db db) {
            // One-time default: seed only when absent.
            if (db.ScalarInt("SELECT COUNT(*) FROM Settings WHERE SKey=?", "laundry.lastTicket") == 0)
                db.Execute("INSERT INTO Settings (SKey, SVal) VALUES (?, ?)", "laundry.lastTicket", "0");
        }

        /// <summary>
        /// Returns quietly if either Roles or RolePermissions is missing, so a database without
        /// role tables skips the grant and raises no error.
        /// </summary>
        private static void GrantUse(Db db) {
            // laundry.use lands on every existing non-admin role that can create sales
            // invoices, so deployments don't need a manual permission click.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            // A role whose IsAdmin is NULL is treated as non-admin and can receive the grant.
            var roleIds = db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0]));
            foreach (var roleId in roleIds) {
                // Each role's permissions are loaded with a separate query.
                var perms = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), roleId);
                // A role holding the "SI" create permission but not laundry.use gets one row. A
                // role that already has laundry.use, or lacks the "SI" permission, gets nothing.
                if (perms.Contains(Perm.DocCreate("SI")) && !perms.Contains("laundry.use"))
                    db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", roleId, "laundry.use");
            }
        }
    }
}
