/*
 * Brings a company database, on either Jet or SQL Server, up to the schema this build expects. The
 * core schema version is kept in SchemaInfo under the key 'version'. MigrateLocked reads that
 * version and runs each later entry of Migrations, skipping or un-prefixing statements according
 * to the engine. After each step it writes the new version and runs the data backfill tied to that
 * step, then advances every edition module's own version track the same way. Migrate wraps this in
 * an exclusive SQL Server application lock for local SQL databases, while sub devices on a remote
 * database only have their versions compared and refused on a mismatch. ParentFirst orders table
 * names so that referenced tables come before the tables that reference them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Infrastructure
{
    /// <summary>
    /// Schema migrations. Each entry is applied exactly once, in order, and the version is
    /// recorded in SchemaInfo.
    ///
    /// To change the schema: append a new migration and bump CurrentVersion. Never edit a
    /// migration that has already shipped.
    /// </summary>
    public static class Schema
    {
        /// <summary>
        /// Migrations holds 36 entries, and entry n-1 produces version n. MigrateLocked loops up to
        /// Migrations.Count, while CheckRemote, NeedsUpgrade and the refusals in MigrateLocked
        /// compare against this constant, so the list length and this value have to stay equal.
        /// Remote databases are accepted only when their stored version equals this value exactly.
        /// </summary>
        public const int CurrentVersion = 36;

        /// <summary>
        /// Marks a statement for SQL Server only. The SQL branch strips this prefix and runs the
        /// rest, and the Jet branch skips the whole statement. The literals use it for filtered and
        /// INCLUDE indexes and for several foreign keys declared only on SQL Server.
        /// </summary>
        private const string SqlOnly = "SQLONLY:";
        /// <summary>
        /// The Jet counterpart of SqlOnly: the Jet branch strips the prefix and the SQL branch
        /// skips the statement. In migration 33 the two prefixes together create
        /// UX_VatReturns_Active on both engines, with a WHERE filter on SQL Server and WITH IGNORE
        /// NULL on Jet. Either way many rows may have a null ActiveKey, but a non-null key may
        /// appear only once.
        /// </summary>
        private const string JetOnly = "JETONLY:";

        // One entry per schema version. Statements prefixed SQLONLY:/JETONLY: run on that engine only.
        private static readonly List<string[]> Migrations = new List<string[]>
        {
            new[]
            {
                "CREATE TABLE SchemaInfo (SKey TEXT(50) NOT NULL PRIMARY KEY, SVal MEMO)",
                "CREATE TABLE Company (Id COUNTER PRIMARY KEY, Code TEXT(20), NameAr TEXT(150) NOT NULL, NameEn TEXT(150), VatNo TEXT(30), CrNo TEXT(30), Address TEXT(255), Phone TEXT(50), CurrencyAr TEXT(30), CurrencyEn TEXT(30), VatRate CURRENCY NOT NULL, PricesIncludeVat BIT, FiscalYearStart DATETIME, LockDate DATETIME, AllowNegativeStock BIT, CreatedAt DATETIME)",
                "CREATE TABLE Settings (SKey TEXT(80) NOT NULL PRIMARY KEY, SVal MEMO)",
                "CREATE TABLE Accounts (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(150) NOT NULL, NameEn TEXT(150), ParentId LONG, AccLevel INTEGER NOT NULL, IsGroup BIT, Nature TEXT(1) NOT NULL, SystemKey TEXT(30), IsActive BIT, Notes TEXT(255))",
                "CREATE UNIQUE INDEX UX_Accounts_Code ON Accounts (Code)",
                "CREATE INDEX IX_Accounts_Parent ON Accounts (ParentId)",
                "CREATE TABLE Parties (Id COUNTER PRIMARY KEY, Kind TEXT(1) NOT NULL, Code TEXT(20) NOT NULL, NameAr TEXT(150) NOT NULL, NameEn TEXT(150), AccountId LONG NOT NULL, Phone TEXT(50), Mobile TEXT(50), Email TEXT(100), Address TEXT(255), VatNo TEXT(30), CrNo TEXT(30), CreditLimit CURRENCY, PaymentDays INTEGER, IsActive BIT, Notes TEXT(255))",
                "CREATE UNIQUE INDEX UX_Parties_Code ON Parties (Kind, Code)",
                "CREATE UNIQUE INDEX UX_Parties_Account ON Parties (AccountId)",
                "CREATE TABLE Categories (Id COUNTER PRIMARY KEY, Code TEXT(20), NameAr TEXT(100) NOT NULL, NameEn TEXT(100), ParentId LONG)",
                "CREATE TABLE Units (Id COUNTER PRIMARY KEY, NameAr TEXT(50) NOT NULL, NameEn TEXT(50))",
                "CREATE TABLE Warehouses (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(100) NOT NULL, NameEn TEXT(100), Address TEXT(255), IsActive BIT)",
                "CREATE UNIQUE INDEX UX_Warehouses_Code ON Warehouses (Code)",
                "CREATE TABLE CashBanks (Id COUNTER PRIMARY KEY, Kind TEXT(1) NOT NULL, NameAr TEXT(100) NOT NULL, NameEn TEXT(100), AccountId LONG NOT NULL, IsActive BIT)",
                "CREATE TABLE Items (Id COUNTER PRIMARY KEY, Code TEXT(30) NOT NULL, NameAr TEXT(200) NOT NULL, NameEn TEXT(200), CategoryId LONG, BaseUnitId LONG NOT NULL, ItemType TEXT(1) NOT NULL, VatRate CURRENCY, SalePrice CURRENCY, MinSalePrice CURRENCY, LastPurchasePrice CURRENCY, AvgCost CURRENCY, MinQty CURRENCY, MaxQty CURRENCY, IsActive BIT, Notes TEXT(255))",
                "CREATE UNIQUE INDEX UX_Items_Code ON Items (Code)",
                "CREATE TABLE ItemUnits (Id COUNTER PRIMARY KEY, ItemId LONG NOT NULL, UnitId LONG NOT NULL, Factor CURRENCY NOT NULL, Barcode TEXT(50), SalePrice CURRENCY, IsBase BIT)",
                "CREATE UNIQUE INDEX UX_ItemUnits ON ItemUnits (ItemId, UnitId)",
                "CREATE INDEX IX_ItemUnits_Barcode ON ItemUnits (Barcode)",
                "CREATE TABLE Documents (Id COUNTER PRIMARY KEY, DocType TEXT(4) NOT NULL, DocNo LONG NOT NULL, DocDate DATETIME NOT NULL, Status TEXT(1) NOT NULL, PartyId LONG, WarehouseId LONG, ToWarehouseId LONG, PayMode TEXT(1), CashBankId LONG, SourceDocId LONG, PricesIncVat BIT, Reference TEXT(60), Notes MEMO, SubTotal CURRENCY, DiscountTotal CURRENCY, VatTotal CURRENCY, Total CURRENCY, CreatedAt DATETIME, CreatedBy LONG, ModifiedAt DATETIME, ModifiedBy LONG, PostedAt DATETIME, PostedBy LONG, CancelledAt DATETIME, CancelledBy LONG, CancelDate DATETIME, CancelReason TEXT(255))",
                "CREATE UNIQUE INDEX UX_Documents_No ON Documents (DocType, DocNo)",
                "CREATE INDEX IX_Documents_Date ON Documents (DocDate)",
                "CREATE INDEX IX_Documents_Party ON Documents (PartyId)",
                "CREATE TABLE DocLines (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, LineNum INTEGER NOT NULL, ItemId LONG, UnitId LONG, Factor CURRENCY, Qty CURRENCY, BaseQty CURRENCY, GrossPrice CURRENCY, UnitPrice CURRENCY, DiscountAmt CURRENCY, NetAmount CURRENCY, VatRate CURRENCY, VatAmount CURRENCY, LineTotal CURRENCY, UnitCost CURRENCY, CostAmount CURRENCY, AccountId LONG, PartyId LONG, Debit CURRENCY, Credit CURRENCY, Description TEXT(255), SourceLineId LONG, CountedQty CURRENCY)",
                "CREATE INDEX IX_DocLines_Doc ON DocLines (DocumentId)",
                "CREATE TABLE JournalEntries (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, EntryDate DATETIME NOT NULL, AccountId LONG NOT NULL, PartyId LONG, Debit CURRENCY NOT NULL, Credit CURRENCY NOT NULL, Description TEXT(255), IsReversal BIT, LineNum INTEGER)",
                "CREATE INDEX IX_JE_Account ON JournalEntries (AccountId, EntryDate)",
                "CREATE INDEX IX_JE_Doc ON JournalEntries (DocumentId)",
                "CREATE TABLE StockMoves (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, LineId LONG, MoveDate DATETIME NOT NULL, ItemId LONG NOT NULL, WarehouseId LONG NOT NULL, QtyIn CURRENCY NOT NULL, QtyOut CURRENCY NOT NULL, UnitCost CURRENCY NOT NULL, CostAmount CURRENCY NOT NULL, IsReversal BIT)",
                "CREATE INDEX IX_SM_Item ON StockMoves (ItemId, WarehouseId, MoveDate)",
                "CREATE INDEX IX_SM_Doc ON StockMoves (DocumentId)",
                "CREATE TABLE Allocations (Id COUNTER PRIMARY KEY, PaymentDocId LONG NOT NULL, InvoiceDocId LONG NOT NULL, Amount CURRENCY NOT NULL, CreatedAt DATETIME, CreatedBy LONG)",
                "CREATE INDEX IX_Alloc_Inv ON Allocations (InvoiceDocId)",
                "CREATE INDEX IX_Alloc_Pay ON Allocations (PaymentDocId)",
                "CREATE TABLE Roles (Id COUNTER PRIMARY KEY, NameAr TEXT(60) NOT NULL, NameEn TEXT(60), IsAdmin BIT)",
                "CREATE TABLE RolePermissions (RoleId LONG NOT NULL, Perm TEXT(60) NOT NULL, CONSTRAINT PK_RolePerm PRIMARY KEY (RoleId, Perm))",
                "CREATE TABLE Users (Id COUNTER PRIMARY KEY, UserName TEXT(40) NOT NULL, FullName TEXT(100), PwdHash TEXT(100) NOT NULL, PwdSalt TEXT(60) NOT NULL, RoleId LONG NOT NULL, IsActive BIT, MustChangePwd BIT, LastLoginAt DATETIME, FailedLogins INTEGER)",
                "CREATE UNIQUE INDEX UX_Users_Name ON Users (UserName)",
                "CREATE TABLE AuditLog (Id COUNTER PRIMARY KEY, LoggedAt DATETIME NOT NULL, UserId LONG, UserName TEXT(40), ActionCode TEXT(40) NOT NULL, Entity TEXT(40), EntityId LONG, Details MEMO)",
                "CREATE INDEX IX_Audit_At ON AuditLog (LoggedAt)",
            },
            new[] { "CREATE TABLE Phrases (Id COUNTER PRIMARY KEY, TextValue TEXT(255) NOT NULL)" },
            new[] { "CREATE TABLE IssuedInvoices (DocumentId LONG NOT NULL PRIMARY KEY, InvoiceKind TEXT(12) NOT NULL, IssuedAtUtc DATETIME NOT NULL, IssuedAtLocal DATETIME NOT NULL, SellerName TEXT(255) NOT NULL, SellerVat TEXT(15) NOT NULL, TotalWithVat CURRENCY NOT NULL, VatTotal CURRENCY NOT NULL, QrPayload MEMO NOT NULL, SellerJson MEMO, CreatedAt DATETIME)" },
            new[]
            {
                "ALTER TABLE Parties ADD COLUMN Country TEXT(60)",
                "ALTER TABLE Parties ADD COLUMN Region TEXT(60)",
                "ALTER TABLE Parties ADD COLUMN City TEXT(60)",
                "ALTER TABLE Parties ADD COLUMN District TEXT(100)",
                "ALTER TABLE Parties ADD COLUMN Street TEXT(150)",
                "ALTER TABLE Parties ADD COLUMN BuildingNo TEXT(10)",
                "ALTER TABLE Parties ADD COLUMN AdditionalNo TEXT(10)",
                "ALTER TABLE Parties ADD COLUMN PostalCode TEXT(10)",
                "ALTER TABLE Parties ADD COLUMN IdType TEXT(20)",
                "ALTER TABLE Parties ADD COLUMN IdNumber TEXT(30)",
                "ALTER TABLE Parties ADD COLUMN Gln TEXT(20)",
                "ALTER TABLE Parties ADD COLUMN Iban TEXT(34)",
                "ALTER TABLE Parties ADD COLUMN Website TEXT(150)",
                "ALTER TABLE Parties ADD COLUMN Category TEXT(60)",
                "ALTER TABLE Parties ADD COLUMN SalesRep TEXT(60)",
                "ALTER TABLE Parties ADD COLUMN PartyType TEXT(20)",
                "ALTER TABLE Parties ADD COLUMN PriceBasis TEXT(10)",
                "ALTER TABLE Parties ADD COLUMN DiscountPct CURRENCY",
                "ALTER TABLE Parties ADD COLUMN OverdueDays INTEGER",
                "ALTER TABLE Parties ADD COLUMN IsTaxCustomer BIT",
                "ALTER TABLE Parties ADD COLUMN SalesUserId LONG",
                "CREATE INDEX IX_Parties_Name ON Parties (NameAr)",
            },
            new[] { "ALTER TABLE DocLines ADD COLUMN PriceEntry TEXT(1)" },
            new[]
            {
                "ALTER TABLE Accounts ADD COLUMN AccClass TEXT(4)",
                "ALTER TABLE Items ADD COLUMN TaxCategory TEXT(1)",
                "ALTER TABLE DocLines ADD COLUMN TaxCategory TEXT(1)",
                "ALTER TABLE DocLines ADD COLUMN VatNonRecoverable BIT",
                "ALTER TABLE Documents ADD COLUMN VatNonRecoverable BIT",
                "ALTER TABLE Categories ADD COLUMN RevenueAccountId LONG",
                "ALTER TABLE Company ADD COLUMN LegalId TEXT(30)",
                "ALTER TABLE Company ADD COLUMN CompanyUid TEXT(40)",
                "CREATE TABLE PaymentAttempts (Id COUNTER PRIMARY KEY, AttemptKey TEXT(40) NOT NULL, DocumentId LONG, Amount CURRENCY NOT NULL, CurrencyCode TEXT(3) NOT NULL, Provider TEXT(30) NOT NULL, TerminalId TEXT(40), State TEXT(12) NOT NULL, ProviderRef TEXT(80), ApprovalCode TEXT(20), MaskedCard TEXT(25), Message TEXT(255), CreatedAt DATETIME NOT NULL, CreatedBy LONG, UpdatedAt DATETIME, ReceiptDocId LONG, ResolvedBy LONG, ResolutionNote TEXT(255))",
                "CREATE UNIQUE INDEX UX_PayAttempt_Key ON PaymentAttempts (AttemptKey)",
                "CREATE INDEX IX_PayAttempt_Doc ON PaymentAttempts (DocumentId)",
                "CREATE TABLE PaymentAttemptLog (Id COUNTER PRIMARY KEY, AttemptId LONG NOT NULL, LoggedAt DATETIME NOT NULL, FromState TEXT(12), ToState TEXT(12) NOT NULL, Details TEXT(255))",
                "CREATE TABLE MessageSends (Id COUNTER PRIMARY KEY, SendKey TEXT(40) NOT NULL, DocumentId LONG NOT NULL, Channel TEXT(12) NOT NULL, Recipient TEXT(30) NOT NULL, FileName TEXT(150), State TEXT(12) NOT NULL, ProviderId TEXT(100), Message TEXT(255), CreatedAt DATETIME NOT NULL, CreatedBy LONG, UpdatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_MessageSends_Key ON MessageSends (SendKey)",
                "CREATE INDEX IX_MessageSends_Doc ON MessageSends (DocumentId)",
            },
            new[] { "ALTER TABLE Documents ADD COLUMN NoteReason TEXT(255)" },
            new string[0],
            new[]
            {
                "CREATE TABLE CostCenters (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(100) NOT NULL, NameEn TEXT(100), IsActive BIT)",
                "CREATE UNIQUE INDEX UX_CostCenters_Code ON CostCenters (Code)",
                "ALTER TABLE Documents ADD COLUMN CostCenterId LONG",
                "ALTER TABLE DocLines ADD COLUMN CostCenterId LONG",
                "ALTER TABLE JournalEntries ADD COLUMN CostCenterId LONG",
                "CREATE INDEX IX_JE_CostCenter ON JournalEntries (CostCenterId, EntryDate)",
                "ALTER TABLE Documents ADD CONSTRAINT FK_Documents_CostCenterId FOREIGN KEY (CostCenterId) REFERENCES CostCenters (Id)",
                "ALTER TABLE DocLines ADD CONSTRAINT FK_DocLines_CostCenterId FOREIGN KEY (CostCenterId) REFERENCES CostCenters (Id)",
                "ALTER TABLE JournalEntries ADD CONSTRAINT FK_JournalEntries_CostCenterId FOREIGN KEY (CostCenterId) REFERENCES CostCenters (Id)",
            },
            new[]
            {
                "ALTER TABLE Documents ADD COLUMN ChequeNo TEXT(30)",
                "ALTER TABLE Documents ADD COLUMN ChequeBank TEXT(60)",
                "ALTER TABLE Documents ADD COLUMN ChequeDue DATETIME",
                "ALTER TABLE Documents ADD COLUMN ChequeState TEXT(1)",
                "ALTER TABLE Documents ADD COLUMN ChequeSettleDocId LONG",
                "CREATE INDEX IX_Documents_Cheque ON Documents (ChequeState, ChequeDue)",
            },
            new[] { "ALTER TABLE Documents ADD COLUMN ValueOnly BIT" },
            new[]
            {
                "CREATE TABLE FixedAssets (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(150) NOT NULL, NameEn TEXT(150), AssetAccountId LONG NOT NULL, AccumAccountId LONG NOT NULL, ExpenseAccountId LONG NOT NULL, Cost CURRENCY NOT NULL, Salvage CURRENCY, StartDate DATETIME NOT NULL, LifeMonths INTEGER NOT NULL, DisposedOn DATETIME, DisposalDocId LONG, CostCenterId LONG, IsActive BIT, Notes TEXT(255))",
                "CREATE UNIQUE INDEX UX_FixedAssets_Code ON FixedAssets (Code)",
                "CREATE TABLE AssetDepreciation (Id COUNTER PRIMARY KEY, AssetId LONG NOT NULL, PeriodEnd DATETIME NOT NULL, Amount CURRENCY NOT NULL, DocumentId LONG NOT NULL)",
                "CREATE INDEX IX_AssetDep_Asset ON AssetDepreciation (AssetId, PeriodEnd)",
                "CREATE INDEX IX_AssetDep_Doc ON AssetDepreciation (DocumentId)",
                "ALTER TABLE FixedAssets ADD CONSTRAINT FK_FixedAssets_AssetAccountId FOREIGN KEY (AssetAccountId) REFERENCES Accounts (Id)",
                "ALTER TABLE FixedAssets ADD CONSTRAINT FK_FixedAssets_AccumAccountId FOREIGN KEY (AccumAccountId) REFERENCES Accounts (Id)",
                "ALTER TABLE FixedAssets ADD CONSTRAINT FK_FixedAssets_ExpenseAccountId FOREIGN KEY (ExpenseAccountId) REFERENCES Accounts (Id)",
                "ALTER TABLE AssetDepreciation ADD CONSTRAINT FK_AssetDepreciation_AssetId FOREIGN KEY (AssetId) REFERENCES FixedAssets (Id)",
                "ALTER TABLE AssetDepreciation ADD CONSTRAINT FK_AssetDepreciation_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
            },
            new[]
            {
                "ALTER TABLE ItemUnits ADD COLUMN Price2 CURRENCY",
                "ALTER TABLE ItemUnits ADD COLUMN Price3 CURRENCY",
                "ALTER TABLE ItemUnits ADD COLUMN Price4 CURRENCY",
                "ALTER TABLE ItemUnits ADD COLUMN Price5 CURRENCY",
                "ALTER TABLE Documents ADD COLUMN LandedCost CURRENCY",
                "ALTER TABLE Documents ADD COLUMN LandedAccountId LONG",
                "ALTER TABLE Items ADD COLUMN TrackExpiry BIT",
                "ALTER TABLE DocLines ADD COLUMN BatchNo TEXT(40)",
                "ALTER TABLE DocLines ADD COLUMN ExpiryDate DATETIME",
                "ALTER TABLE StockMoves ADD COLUMN BatchNo TEXT(40)",
                "ALTER TABLE StockMoves ADD COLUMN ExpiryDate DATETIME",
                "CREATE INDEX IX_SM_Expiry ON StockMoves (ExpiryDate)",
            },
            new[]
            {
                "CREATE TABLE Devices (Id COUNTER PRIMARY KEY, Name TEXT(60) NOT NULL, MachineName TEXT(60), Login TEXT(60), CreatedAt DATETIME, CreatedBy LONG, RevokedAt DATETIME, RevokedBy LONG, LastSeenAt DATETIME)",
                "CREATE UNIQUE INDEX UX_Devices_Name ON Devices (Name)",
                "ALTER TABLE Documents ADD COLUMN CreatedDevice TEXT(60)",
                "ALTER TABLE Documents ADD COLUMN PostedDevice TEXT(60)",
                "ALTER TABLE AuditLog ADD COLUMN Device TEXT(60)",
            },
            new[] { "ALTER TABLE IssuedInvoices ADD COLUMN BuyerJson MEMO" },
            new[]
            {
                "CREATE TABLE Phase2Auth (Id COUNTER PRIMARY KEY, Challenge TEXT(64) NOT NULL, Operation TEXT(30) NOT NULL, Environment TEXT(12) NOT NULL, RequestedAt DATETIME NOT NULL, RequestedBy LONG, AuthId TEXT(60), ConsumedAt DATETIME, ConsumedBy LONG, Status TEXT(1) NOT NULL)",
                "CREATE UNIQUE INDEX UX_Phase2Auth_Challenge ON Phase2Auth (Challenge)",
            },
            new[]
            {
                "ALTER TABLE Company ADD COLUMN Country TEXT(60)",
                "ALTER TABLE Company ADD COLUMN Region TEXT(60)",
                "ALTER TABLE Company ADD COLUMN City TEXT(60)",
                "ALTER TABLE Company ADD COLUMN District TEXT(60)",
                "ALTER TABLE Company ADD COLUMN Street TEXT(100)",
                "ALTER TABLE Company ADD COLUMN BuildingNo TEXT(10)",
                "ALTER TABLE Company ADD COLUMN AdditionalNo TEXT(10)",
                "ALTER TABLE Company ADD COLUMN PostalCode TEXT(10)",
                "ALTER TABLE Company ADD COLUMN Email TEXT(100)",
            },
            new[]
            {
                "CREATE TABLE ZatcaEgs (Id COUNTER PRIMARY KEY, Env TEXT(12) NOT NULL, Device TEXT(60) NOT NULL, Status TEXT(12) NOT NULL, CommonName TEXT(64) NOT NULL, SerialNumber TEXT(120) NOT NULL, OrgUnit TEXT(64), InvoiceTypes TEXT(4) NOT NULL, Location TEXT(120), Industry TEXT(60), Icv LONG NOT NULL, LastHash TEXT(100) NOT NULL, KeyFile TEXT(120), ComplianceRequestId TEXT(64), ComplianceCert MEMO, ProductionCert MEMO, CertExpires DATETIME, CreatedAt DATETIME, ActivatedAt DATETIME, CreatedBy LONG, AuthId TEXT(60))",
                "CREATE TABLE ZatcaDocs (DocumentId LONG NOT NULL PRIMARY KEY, EgsId LONG NOT NULL, Env TEXT(12) NOT NULL, Icv LONG NOT NULL, Uuid TEXT(36) NOT NULL, InvoiceHash TEXT(100) NOT NULL, Pih TEXT(100) NOT NULL, Kind TEXT(12) NOT NULL, SignedXml MEMO NOT NULL, Qr MEMO NOT NULL, Status TEXT(12) NOT NULL, Attempts LONG NOT NULL, NextAttemptAt DATETIME, LastAttemptAt DATETIME, LastHttp LONG, LastResponse MEMO, ClearedXml MEMO, CreatedAt DATETIME, SentAt DATETIME, LockedUntil DATETIME)",
                "CREATE UNIQUE INDEX UX_ZatcaDocs_EgsIcv ON ZatcaDocs (EgsId, Icv)",
                "CREATE UNIQUE INDEX UX_ZatcaDocs_Uuid ON ZatcaDocs (Uuid)",
                "CREATE INDEX IX_ZatcaDocs_Status ON ZatcaDocs (Status)",
            },
            new[] { "ALTER TABLE Items ADD COLUMN StdCost CURRENCY" },
            new[] { "ALTER TABLE Roles ADD COLUMN PriceBasis TEXT(4)" },
            new[]
            {
                "CREATE TABLE CashierShifts (Id COUNTER PRIMARY KEY, UserId LONG NOT NULL, UserName TEXT(40), Device TEXT(60) NOT NULL, CashBankId LONG NOT NULL, OpenedAt DATETIME NOT NULL, OpeningCash CURRENCY NOT NULL, ClosedAt DATETIME, ClosedBy LONG, ExpectedCash CURRENCY, CountedCash CURRENCY, Difference CURRENCY, Notes TEXT(255), Status TEXT(1) NOT NULL)",
                "CREATE INDEX IX_Shifts_User ON CashierShifts (UserId, Device, Status)",
                "CREATE INDEX IX_Shifts_Opened ON CashierShifts (OpenedAt)",
                "ALTER TABLE Documents ADD COLUMN ShiftId LONG",
                "CREATE INDEX IX_Docs_Shift ON Documents (ShiftId)",
                "ALTER TABLE CashierShifts ADD CONSTRAINT FK_CashierShifts_CashBankId FOREIGN KEY (CashBankId) REFERENCES CashBanks (Id)",
            },
            new[]
            {
                "CREATE TABLE RestAreas (Id COUNTER PRIMARY KEY, NameAr TEXT(60) NOT NULL, SortNo INTEGER, IsActive BIT)",
                "CREATE TABLE RestTables (Id COUNTER PRIMARY KEY, AreaId LONG NOT NULL, NameAr TEXT(30) NOT NULL, Seats INTEGER, SortNo INTEGER, IsActive BIT)",
                "ALTER TABLE RestTables ADD CONSTRAINT FK_RestTables_AreaId FOREIGN KEY (AreaId) REFERENCES RestAreas (Id)",
                "CREATE TABLE RestDrivers (Id COUNTER PRIMARY KEY, NameAr TEXT(60) NOT NULL, Phone TEXT(30), IsActive BIT)",
                "CREATE TABLE KitchenRoutes (Id COUNTER PRIMARY KEY, CategoryId LONG NOT NULL, PrinterName TEXT(120) NOT NULL)",
                "CREATE UNIQUE INDEX UX_KitchenRoutes_Cat ON KitchenRoutes (CategoryId)",
                "CREATE TABLE KitchenSent (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, LineKey TEXT(16) NOT NULL, QtySent CURRENCY NOT NULL, SentAt DATETIME NOT NULL, SentBy LONG)",
                "CREATE INDEX IX_KitchenSent_Doc ON KitchenSent (DocumentId, LineKey)",
                "ALTER TABLE Documents ADD COLUMN RestTableId LONG",
                "ALTER TABLE Documents ADD COLUMN DriverId LONG",
                "ALTER TABLE Documents ADD COLUMN WaiterId LONG",
                "ALTER TABLE Documents ADD COLUMN OrderType TEXT(1)",
                "ALTER TABLE Documents ADD COLUMN GuestCount INTEGER",
                "CREATE INDEX IX_Docs_Table ON Documents (RestTableId, Status)",
                "ALTER TABLE DocLines ADD COLUMN LineKey TEXT(16)",
                "ALTER TABLE DocLines ADD COLUMN ParentKey TEXT(16)",
                "ALTER TABLE DocLines ADD COLUMN KitchenNote TEXT(120)",
                "ALTER TABLE Items ADD COLUMN IsAddon BIT",
            },
            new[]
            {
                "ALTER TABLE DocLines ADD COLUMN DiscountPct CURRENCY",
                "CREATE TABLE DocPayments (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, PayMode TEXT(1) NOT NULL, CashBankId LONG NOT NULL, Amount CURRENCY NOT NULL)",
                "CREATE INDEX IX_DocPayments_Doc ON DocPayments (DocumentId)",
                "ALTER TABLE DocPayments ADD CONSTRAINT FK_DocPayments_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "ALTER TABLE DocPayments ADD CONSTRAINT FK_DocPayments_CashBankId FOREIGN KEY (CashBankId) REFERENCES CashBanks (Id)",
            },
            new[]
            {
                "ALTER TABLE CostCenters ADD COLUMN ParentId LONG",
                "ALTER TABLE CostCenters ADD COLUMN IsDefault BIT",
                "ALTER TABLE CostCenters ADD COLUMN Notes TEXT(255)",
                "CREATE INDEX IX_CostCenters_Parent ON CostCenters (ParentId)",
                "CREATE TABLE Projects (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(100) NOT NULL, NameEn TEXT(100), IsActive BIT, Notes TEXT(255))",
                "CREATE UNIQUE INDEX UX_Projects_Code ON Projects (Code)",
                "ALTER TABLE Documents ADD COLUMN ProjectId LONG",
                "ALTER TABLE DocLines ADD COLUMN ProjectId LONG",
                "ALTER TABLE JournalEntries ADD COLUMN ProjectId LONG",
                "CREATE INDEX IX_JE_Project ON JournalEntries (ProjectId, EntryDate)",
                "ALTER TABLE Documents ADD CONSTRAINT FK_Documents_ProjectId FOREIGN KEY (ProjectId) REFERENCES Projects (Id)",
                "ALTER TABLE DocLines ADD CONSTRAINT FK_DocLines_ProjectId FOREIGN KEY (ProjectId) REFERENCES Projects (Id)",
                "ALTER TABLE JournalEntries ADD CONSTRAINT FK_JournalEntries_ProjectId FOREIGN KEY (ProjectId) REFERENCES Projects (Id)",
                "CREATE TABLE CostAllocRules (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(100) NOT NULL, NameEn TEXT(100), IsActive BIT, Notes TEXT(255))",
                "CREATE UNIQUE INDEX UX_CostAllocRules_Code ON CostAllocRules (Code)",
                "CREATE TABLE CostAllocRuleLines (Id COUNTER PRIMARY KEY, RuleId LONG NOT NULL, LineNum INTEGER NOT NULL, CostCenterId LONG NOT NULL, Pct CURRENCY NOT NULL)",
                "CREATE INDEX IX_CostAllocRuleLines_Rule ON CostAllocRuleLines (RuleId)",
                "ALTER TABLE CostAllocRuleLines ADD CONSTRAINT FK_CostAllocRuleLines_RuleId FOREIGN KEY (RuleId) REFERENCES CostAllocRules (Id)",
                "ALTER TABLE CostAllocRuleLines ADD CONSTRAINT FK_CostAllocRuleLines_CostCenterId FOREIGN KEY (CostCenterId) REFERENCES CostCenters (Id)",
                "ALTER TABLE DocLines ADD COLUMN AllocRuleId LONG",
                "ALTER TABLE DocLines ADD COLUMN AllocBasis TEXT(1)",
                "ALTER TABLE JournalEntries ADD COLUMN AllocBasis TEXT(1)",
                "ALTER TABLE CashierShifts ADD COLUMN DiffDocId LONG",
                "ALTER TABLE Documents ADD COLUMN ZeroReason TEXT(20)",
                "ALTER TABLE Documents ADD COLUMN ExemptReason TEXT(20)",
                "ALTER TABLE Documents ADD COLUMN IsAdvance BIT",
                "ALTER TABLE Documents ADD COLUMN Prepaid CURRENCY",
                "CREATE TABLE DocAdvances (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, AdvanceDocId LONG NOT NULL, TaxCategory TEXT(1) NOT NULL, VatRate CURRENCY NOT NULL, NetAmount CURRENCY NOT NULL, VatAmount CURRENCY NOT NULL)",
                "CREATE INDEX IX_DocAdvances_Doc ON DocAdvances (DocumentId)",
                "CREATE INDEX IX_DocAdvances_Adv ON DocAdvances (AdvanceDocId)",
                "ALTER TABLE DocAdvances ADD CONSTRAINT FK_DocAdvances_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "ALTER TABLE DocAdvances ADD CONSTRAINT FK_DocAdvances_AdvanceDocId FOREIGN KEY (AdvanceDocId) REFERENCES Documents (Id)",
            },
            new[]
            {
                "CREATE TABLE DocTemplates (Id COUNTER PRIMARY KEY, DocType TEXT(2) NOT NULL, NameAr TEXT(100) NOT NULL, Notes TEXT(255), CashBankId LONG, CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_DocTemplates_Name ON DocTemplates (DocType, NameAr)",
                "CREATE TABLE DocTemplateLines (Id COUNTER PRIMARY KEY, TemplateId LONG NOT NULL, LineNum INTEGER NOT NULL, AccountId LONG, PartyId LONG, CostCenterId LONG, ProjectId LONG, Debit CURRENCY, Credit CURRENCY, Description TEXT(255))",
                "CREATE INDEX IX_DocTemplateLines_Tpl ON DocTemplateLines (TemplateId)",
                "ALTER TABLE DocTemplates ADD CONSTRAINT FK_DocTemplates_CashBankId FOREIGN KEY (CashBankId) REFERENCES CashBanks (Id)",
                "ALTER TABLE DocTemplateLines ADD CONSTRAINT FK_DocTemplateLines_TemplateId FOREIGN KEY (TemplateId) REFERENCES DocTemplates (Id)",
                "ALTER TABLE DocTemplateLines ADD CONSTRAINT FK_DocTemplateLines_AccountId FOREIGN KEY (AccountId) REFERENCES Accounts (Id)",
                "ALTER TABLE DocTemplateLines ADD CONSTRAINT FK_DocTemplateLines_PartyId FOREIGN KEY (PartyId) REFERENCES Parties (Id)",
                "ALTER TABLE DocTemplateLines ADD CONSTRAINT FK_DocTemplateLines_CostCenterId FOREIGN KEY (CostCenterId) REFERENCES CostCenters (Id)",
                "ALTER TABLE DocTemplateLines ADD CONSTRAINT FK_DocTemplateLines_ProjectId FOREIGN KEY (ProjectId) REFERENCES Projects (Id)",
            },
            new[]
            {
                "ALTER TABLE Documents ADD COLUMN ImportVat TEXT(3)",
                "ALTER TABLE Documents ADD COLUMN ImportVatBase CURRENCY",
                "ALTER TABLE Documents ADD COLUMN ImportVatRate CURRENCY",
                "ALTER TABLE Documents ADD COLUMN ImportVatAmount CURRENCY",
                "ALTER TABLE Documents ADD COLUMN CustomsDeclNo TEXT(50)",
                "ALTER TABLE Documents ADD COLUMN CustomsDeclDate DATETIME",
                "ALTER TABLE Documents ADD COLUMN ImportVatAccountId LONG",
                "ALTER TABLE Documents ADD CONSTRAINT FK_Documents_ImportVatAccountId FOREIGN KEY (ImportVatAccountId) REFERENCES Accounts (Id)",
            },
            new[]
            {
                "CREATE TABLE ClearingBoxes (Id COUNTER PRIMARY KEY, CashBankId LONG NOT NULL, Kind TEXT(1) NOT NULL, FeeRate CURRENCY NOT NULL, FeeVatRate CURRENCY NOT NULL, SettleToId LONG NOT NULL, FeeAccountId LONG NOT NULL, IsDefault BIT)",
                "CREATE UNIQUE INDEX UX_ClearingBoxes_Box ON ClearingBoxes (CashBankId)",
                "ALTER TABLE ClearingBoxes ADD CONSTRAINT FK_ClearingBoxes_CashBankId FOREIGN KEY (CashBankId) REFERENCES CashBanks (Id)",
                "ALTER TABLE ClearingBoxes ADD CONSTRAINT FK_ClearingBoxes_SettleToId FOREIGN KEY (SettleToId) REFERENCES CashBanks (Id)",
                "ALTER TABLE ClearingBoxes ADD CONSTRAINT FK_ClearingBoxes_FeeAccountId FOREIGN KEY (FeeAccountId) REFERENCES Accounts (Id)",
                "CREATE TABLE BankCharges (Id COUNTER PRIMARY KEY, Kind TEXT(1) NOT NULL, CashBankId LONG NOT NULL, DocumentId LONG NOT NULL, ChargeDate DATETIME NOT NULL, Gross CURRENCY NOT NULL, Fee CURRENCY NOT NULL, FeeVat CURRENCY NOT NULL, Net CURRENCY NOT NULL, ToCashBankId LONG, FeeAccountId LONG, SupplierInvoiceNo TEXT(50), CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_BankCharges_Doc ON BankCharges (DocumentId)",
                "ALTER TABLE BankCharges ADD CONSTRAINT FK_BankCharges_CashBankId FOREIGN KEY (CashBankId) REFERENCES CashBanks (Id)",
                "ALTER TABLE BankCharges ADD CONSTRAINT FK_BankCharges_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "ALTER TABLE BankCharges ADD CONSTRAINT FK_BankCharges_ToCashBankId FOREIGN KEY (ToCashBankId) REFERENCES CashBanks (Id)",
                "ALTER TABLE BankCharges ADD CONSTRAINT FK_BankCharges_FeeAccountId FOREIGN KEY (FeeAccountId) REFERENCES Accounts (Id)",
                "CREATE TABLE BankStatements (Id COUNTER PRIMARY KEY, CashBankId LONG NOT NULL, FromDate DATETIME NOT NULL, ToDate DATETIME NOT NULL, OpeningBalance CURRENCY NOT NULL, ClosingBalance CURRENCY NOT NULL, Status TEXT(1) NOT NULL, Notes TEXT(255), CreatedBy LONG, CreatedAt DATETIME, ClosedBy LONG, ClosedAt DATETIME)",
                "CREATE INDEX IX_BankStatements_Box ON BankStatements (CashBankId, ToDate)",
                "ALTER TABLE BankStatements ADD CONSTRAINT FK_BankStatements_CashBankId FOREIGN KEY (CashBankId) REFERENCES CashBanks (Id)",
                "CREATE TABLE BankMatches (Id COUNTER PRIMARY KEY, StatementId LONG NOT NULL, IsAuto BIT, MatchedBy LONG, MatchedAt DATETIME)",
                "CREATE INDEX IX_BankMatches_Stmt ON BankMatches (StatementId)",
                "ALTER TABLE BankMatches ADD CONSTRAINT FK_BankMatches_StatementId FOREIGN KEY (StatementId) REFERENCES BankStatements (Id)",
                "CREATE TABLE BankStatementLines (Id COUNTER PRIMARY KEY, StatementId LONG NOT NULL, LineNum INTEGER NOT NULL, LineDate DATETIME NOT NULL, Description TEXT(255), Reference TEXT(60), Amount CURRENCY NOT NULL, MatchId LONG)",
                "CREATE INDEX IX_BankStatementLines_Stmt ON BankStatementLines (StatementId)",
                "ALTER TABLE BankStatementLines ADD CONSTRAINT FK_BankStatementLines_StatementId FOREIGN KEY (StatementId) REFERENCES BankStatements (Id)",
                "ALTER TABLE BankStatementLines ADD CONSTRAINT FK_BankStatementLines_MatchId FOREIGN KEY (MatchId) REFERENCES BankMatches (Id)",
                "CREATE TABLE BankMatchEntries (Id COUNTER PRIMARY KEY, MatchId LONG NOT NULL, JournalEntryId LONG NOT NULL)",
                "CREATE UNIQUE INDEX UX_BankMatchEntries_JE ON BankMatchEntries (JournalEntryId)",
                "CREATE INDEX IX_BankMatchEntries_Match ON BankMatchEntries (MatchId)",
                "ALTER TABLE BankMatchEntries ADD CONSTRAINT FK_BankMatchEntries_MatchId FOREIGN KEY (MatchId) REFERENCES BankMatches (Id)",
                "ALTER TABLE BankMatchEntries ADD CONSTRAINT FK_BankMatchEntries_JournalEntryId FOREIGN KEY (JournalEntryId) REFERENCES JournalEntries (Id)",
            },
            new[]
            {
                "ALTER TABLE Items ADD COLUMN ShelfLocation TEXT(40)",
                "ALTER TABLE Items ADD COLUMN Manufacturer TEXT(80)",
                "ALTER TABLE Items ADD COLUMN Origin TEXT(60)",
                "ALTER TABLE Items ADD COLUMN Warranty TEXT(60)",
                "ALTER TABLE Items ADD COLUMN DiscountPct CURRENCY",
                "ALTER TABLE Items ADD COLUMN OfferQty CURRENCY",
                "ALTER TABLE Items ADD COLUMN OfferPrice CURRENCY",
                "ALTER TABLE Items ADD COLUMN OfferFrom DATETIME",
                "ALTER TABLE Items ADD COLUMN OfferTo DATETIME",
                "CREATE TABLE ItemImages (Id COUNTER PRIMARY KEY, ItemId LONG NOT NULL, ImageData LONGBINARY NOT NULL, UpdatedBy LONG, UpdatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_ItemImages_Item ON ItemImages (ItemId)",
                "ALTER TABLE ItemImages ADD CONSTRAINT FK_ItemImages_ItemId FOREIGN KEY (ItemId) REFERENCES Items (Id)",
                "CREATE TABLE PriceBatches (Id COUNTER PRIMARY KEY, Description TEXT(255), Pct CURRENCY NOT NULL, Lines LONG NOT NULL, Undone BIT, CreatedBy LONG, CreatedAt DATETIME, UndoneBy LONG, UndoneAt DATETIME)",
                "CREATE TABLE PriceBatchLines (Id COUNTER PRIMARY KEY, BatchId LONG NOT NULL, ItemId LONG NOT NULL, ItemUnitId LONG, Field TEXT(4) NOT NULL, OldValue CURRENCY NOT NULL, NewValue CURRENCY NOT NULL)",
                "CREATE INDEX IX_PriceBatchLines_Batch ON PriceBatchLines (BatchId)",
                "ALTER TABLE PriceBatchLines ADD CONSTRAINT FK_PriceBatchLines_BatchId FOREIGN KEY (BatchId) REFERENCES PriceBatches (Id)",
                "ALTER TABLE PriceBatchLines ADD CONSTRAINT FK_PriceBatchLines_ItemId FOREIGN KEY (ItemId) REFERENCES Items (Id)",
            },
            new[]
            {
                "CREATE TABLE SalesReps (Id COUNTER PRIMARY KEY, Code TEXT(20) NOT NULL, NameAr TEXT(100) NOT NULL, NameEn TEXT(100), Phone TEXT(30), Area TEXT(60), Rate CURRENCY NOT NULL, Basis TEXT(1) NOT NULL, AccountId LONG, IsActive BIT, Notes TEXT(255), CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_SalesReps_Code ON SalesReps (Code)",
                "ALTER TABLE SalesReps ADD CONSTRAINT FK_SalesReps_AccountId FOREIGN KEY (AccountId) REFERENCES Accounts (Id)",
                "ALTER TABLE Parties ADD COLUMN SalesRepId LONG",
                "ALTER TABLE Parties ADD CONSTRAINT FK_Parties_SalesRepId FOREIGN KEY (SalesRepId) REFERENCES SalesReps (Id)",
                "ALTER TABLE Documents ADD COLUMN SalesRepId LONG",
                "ALTER TABLE Documents ADD CONSTRAINT FK_Documents_SalesRepId FOREIGN KEY (SalesRepId) REFERENCES SalesReps (Id)",
                "CREATE INDEX IX_Documents_Rep ON Documents (SalesRepId, DocDate)",
                "CREATE TABLE CommissionRuns (Id COUNTER PRIMARY KEY, RepId LONG NOT NULL, FromDate DATETIME NOT NULL, ToDate DATETIME NOT NULL, RunDate DATETIME NOT NULL, Basis TEXT(1) NOT NULL, Rate CURRENCY NOT NULL, BaseTotal CURRENCY NOT NULL, Commission CURRENCY NOT NULL, DocumentId LONG NOT NULL, Status TEXT(1) NOT NULL, Notes TEXT(255), CreatedBy LONG, CreatedAt DATETIME, CancelledBy LONG, CancelledAt DATETIME)",
                "CREATE UNIQUE INDEX UX_CommissionRuns_Doc ON CommissionRuns (DocumentId)",
                "CREATE INDEX IX_CommissionRuns_Rep ON CommissionRuns (RepId, RunDate)",
                "ALTER TABLE CommissionRuns ADD CONSTRAINT FK_CommissionRuns_RepId FOREIGN KEY (RepId) REFERENCES SalesReps (Id)",
                "ALTER TABLE CommissionRuns ADD CONSTRAINT FK_CommissionRuns_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "CREATE TABLE CommissionRunLines (Id COUNTER PRIMARY KEY, RunId LONG NOT NULL, Kind TEXT(1) NOT NULL, DocumentId LONG NOT NULL, Sales CURRENCY NOT NULL, Cost CURRENCY NOT NULL, Base CURRENCY NOT NULL, Commission CURRENCY NOT NULL)",
                "CREATE INDEX IX_CommissionRunLines_Run ON CommissionRunLines (RunId)",
                "CREATE INDEX IX_CommissionRunLines_Doc ON CommissionRunLines (DocumentId)",
                "ALTER TABLE CommissionRunLines ADD CONSTRAINT FK_CommissionRunLines_RunId FOREIGN KEY (RunId) REFERENCES CommissionRuns (Id)",
                "ALTER TABLE CommissionRunLines ADD CONSTRAINT FK_CommissionRunLines_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
            },
            new[] { "CREATE TABLE AppUpdates (Id COUNTER PRIMARY KEY, PkgVersion TEXT(20) NOT NULL, Manifest MEMO NOT NULL, Package LONGBINARY, Sha256 TEXT(64) NOT NULL, StoredAt DATETIME)" },
            new[]
            {
                "ALTER TABLE Documents ADD COLUMN CustomerPoNo TEXT(40)",
                "ALTER TABLE Documents ADD COLUMN DueDate DATETIME",
                "ALTER TABLE Documents ADD COLUMN QtAttention TEXT(100)",
                "ALTER TABLE Documents ADD COLUMN QtPhone TEXT(30)",
                "ALTER TABLE Documents ADD COLUMN QtEmail TEXT(100)",
                "ALTER TABLE Documents ADD COLUMN QtSubject TEXT(200)",
                "ALTER TABLE Documents ADD COLUMN ValidUntil DATETIME",
                "ALTER TABLE Documents ADD COLUMN DeliveryDate DATETIME",
                "ALTER TABLE Documents ADD COLUMN TermsSignPct CURRENCY",
                "ALTER TABLE Documents ADD COLUMN TermsSupplyPct CURRENCY",
                "ALTER TABLE Documents ADD COLUMN TermsDeliveryPct CURRENCY",
                "ALTER TABLE Documents ADD COLUMN ConvertedFromId LONG",
                "CREATE INDEX IX_Documents_ConvertedFrom ON Documents (ConvertedFromId, Status)",
                "ALTER TABLE DocLines ADD COLUMN LineNote TEXT(255)",
                "ALTER TABLE Items ADD COLUMN Weight CURRENCY",
            },
            new[]
            {
                "CREATE TABLE ItemAlternatives (Id COUNTER PRIMARY KEY, ItemId LONG NOT NULL, AltItemId LONG NOT NULL, SortOrder LONG NOT NULL, CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_ItemAlternatives ON ItemAlternatives (ItemId, AltItemId)",
                "CREATE INDEX IX_ItemAlternatives_Alt ON ItemAlternatives (AltItemId)",
                "ALTER TABLE ItemAlternatives ADD CONSTRAINT FK_ItemAlternatives_ItemId FOREIGN KEY (ItemId) REFERENCES Items (Id)",
                "ALTER TABLE ItemAlternatives ADD CONSTRAINT FK_ItemAlternatives_AltItemId FOREIGN KEY (AltItemId) REFERENCES Items (Id)",
                "SQLONLY:CREATE INDEX IX_Documents_Source ON Documents (SourceDocId, DocType, Status)",
                "CREATE INDEX IX_DocLines_SourceLine ON DocLines (SourceLineId)",
            },
            new[]
            {
                "CREATE TABLE VatReturns (Id COUNTER PRIMARY KEY, PeriodFrom DATETIME NOT NULL, PeriodTo DATETIME NOT NULL, PeriodKind TEXT(1) NOT NULL, Status TEXT(10) NOT NULL, NeedsReclose BIT, ActiveKey TEXT(10), SnapshotJson MEMO, SnapshotHash TEXT(64), OutputVat CURRENCY NOT NULL, InputVat CURRENCY NOT NULL, Box13 CURRENCY NOT NULL, Box14 CURRENCY NOT NULL, Box15 CURRENCY NOT NULL, Box16 CURRENCY NOT NULL, Box15Booked CURRENCY, AmendedNet CURRENCY, LedgerDiff CURRENCY, CreditChoice TEXT(10), RefundRequestedOn DATETIME, SettlementDocId LONG, ZatcaRef TEXT(40), FiledDate DATETIME, FiledBy LONG, OpeningCredit CURRENCY, OpeningReason TEXT(255), Box15Reason TEXT(255), ClosedBy LONG, ClosedAt DATETIME, OverrideReason TEXT(255), ReopenedBy LONG, ReopenedAt DATETIME, ReopenReason TEXT(255), Notes MEMO)",
                "SQLONLY:CREATE UNIQUE INDEX UX_VatReturns_Active ON VatReturns (ActiveKey) WHERE ActiveKey IS NOT NULL",
                "JETONLY:CREATE UNIQUE INDEX UX_VatReturns_Active ON VatReturns (ActiveKey) WITH IGNORE NULL",
                "CREATE INDEX IX_VatReturns_Period ON VatReturns (PeriodFrom, PeriodTo)",
                "SQLONLY:ALTER TABLE VatReturns ADD CONSTRAINT FK_VatReturns_SettlementDocId FOREIGN KEY (SettlementDocId) REFERENCES Documents (Id)",
                "CREATE TABLE VatReturnCorrections (Id COUNTER PRIMARY KEY, ReturnId LONG, ForPeriodFrom DATETIME NOT NULL, ForPeriodTo DATETIME NOT NULL, OutputDiff CURRENCY NOT NULL, InputDiff CURRENCY NOT NULL, Reason TEXT(255) NOT NULL, DiscoveredOn DATETIME NOT NULL, Source TEXT(10) NOT NULL, ContraAccountId LONG, CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE INDEX IX_VatReturnCorrections_Return ON VatReturnCorrections (ReturnId)",
                "CREATE INDEX IX_VatReturnCorrections_For ON VatReturnCorrections (ForPeriodFrom)",
                "ALTER TABLE VatReturnCorrections ADD CONSTRAINT FK_VatReturnCorrections_ReturnId FOREIGN KEY (ReturnId) REFERENCES VatReturns (Id)",
                "ALTER TABLE VatReturnCorrections ADD CONSTRAINT FK_VatReturnCorrections_ContraAccountId FOREIGN KEY (ContraAccountId) REFERENCES Accounts (Id)",
                "CREATE TABLE VatReturnPayments (Id COUNTER PRIMARY KEY, ReturnId LONG NOT NULL, DocumentId LONG NOT NULL, Amount CURRENCY NOT NULL, Kind TEXT(10) NOT NULL, CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE INDEX IX_VatReturnPayments_Return ON VatReturnPayments (ReturnId)",
                "CREATE UNIQUE INDEX UX_VatReturnPayments_Doc ON VatReturnPayments (DocumentId)",
                "ALTER TABLE VatReturnPayments ADD CONSTRAINT FK_VatReturnPayments_ReturnId FOREIGN KEY (ReturnId) REFERENCES VatReturns (Id)",
                "SQLONLY:ALTER TABLE VatReturnPayments ADD CONSTRAINT FK_VatReturnPayments_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "CREATE TABLE VatDocReasons (DocumentId LONG NOT NULL PRIMARY KEY, ZeroReason TEXT(30) NOT NULL, SetBy LONG, SetAt DATETIME, SetNote TEXT(255))",
                "SQLONLY:ALTER TABLE VatDocReasons ADD CONSTRAINT FK_VatDocReasons_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "SQLONLY:CREATE INDEX IX_Documents_Cancel ON Documents (Status, CancelDate) INCLUDE (DocType, DocDate, SourceDocId, ImportVat)",
                "SQLONLY:CREATE INDEX IX_IssuedInvoices_Local ON IssuedInvoices (IssuedAtLocal)",
                "ALTER TABLE DocLines ADD COLUMN VatBase CURRENCY",
                "ALTER TABLE DocLines ADD COLUMN VatBox INTEGER",
                "ALTER TABLE Documents ADD COLUMN CustomsPaidDate DATETIME",
            },
            new[]
            {
                "CREATE TABLE PrintTemplates (Id COUNTER PRIMARY KEY, TplGuid TEXT(36) NOT NULL, Family TEXT(20) NOT NULL, Paper TEXT(10) NOT NULL, Name TEXT(80) NOT NULL, SystemKey TEXT(40), IsFavourite BIT, IsArchived BIT, CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_PrintTemplates_Guid ON PrintTemplates (TplGuid)",
                "CREATE TABLE PrintTemplateVersions (Id COUNTER PRIMARY KEY, TemplateId LONG NOT NULL, VersionNo LONG NOT NULL, Status TEXT(10) NOT NULL, TemplateJson MEMO NOT NULL, JsonHash TEXT(64) NOT NULL, LintJson MEMO, VersionNote TEXT(255), SavedBy LONG, SavedAt DATETIME, PublishedBy LONG, PublishedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_PrintTemplateVersions ON PrintTemplateVersions (TemplateId, VersionNo)",
                "ALTER TABLE PrintTemplateVersions ADD CONSTRAINT FK_PrintTemplateVersions_TemplateId FOREIGN KEY (TemplateId) REFERENCES PrintTemplates (Id)",
                "CREATE TABLE PrintAssignments (Id COUNTER PRIMARY KEY, Family TEXT(20) NOT NULL, DocType TEXT(3) NOT NULL, Kind TEXT(12) NOT NULL, Channel TEXT(8) NOT NULL, Scope TEXT(1) NOT NULL, ScopeKey TEXT(80) NOT NULL, TemplateId LONG NOT NULL, SetBy LONG, SetAt DATETIME)",
                "CREATE UNIQUE INDEX UX_PrintAssignments ON PrintAssignments (Family, DocType, Kind, Channel, Scope, ScopeKey)",
                "ALTER TABLE PrintAssignments ADD CONSTRAINT FK_PrintAssignments_TemplateId FOREIGN KEY (TemplateId) REFERENCES PrintTemplates (Id)",
                "CREATE TABLE DocPrintLabels (DocumentId LONG NOT NULL PRIMARY KEY, ModelVersion LONG NOT NULL, LabelsJson MEMO NOT NULL, Checksum TEXT(64) NOT NULL, BuiltAt DATETIME NOT NULL, Reconstructed BIT)",
                "SQLONLY:ALTER TABLE DocPrintLabels ADD CONSTRAINT FK_DocPrintLabels_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "CREATE TABLE PrintEvents (Id COUNTER PRIMARY KEY, DocumentId LONG NOT NULL, CopyNo LONG NOT NULL, Status TEXT(10) NOT NULL, Kind TEXT(12) NOT NULL, OutputKind TEXT(10) NOT NULL, Engine TEXT(10) NOT NULL, TemplateVersionId LONG, Printer TEXT(120), UserId LONG NOT NULL, Device TEXT(60) NOT NULL, StartedAt DATETIME NOT NULL, FinishedAt DATETIME, Reason TEXT(255))",
                "CREATE UNIQUE INDEX UX_PrintEvents_Copy ON PrintEvents (DocumentId, CopyNo)",
                "CREATE INDEX IX_PrintEvents_Tv ON PrintEvents (TemplateVersionId)",
                "SQLONLY:ALTER TABLE PrintEvents ADD CONSTRAINT FK_PrintEvents_DocumentId FOREIGN KEY (DocumentId) REFERENCES Documents (Id)",
                "ALTER TABLE PrintEvents ADD CONSTRAINT FK_PrintEvents_TemplateVersionId FOREIGN KEY (TemplateVersionId) REFERENCES PrintTemplateVersions (Id)",
            },
            new[]
            {
                "CREATE TABLE PrintTemplateImages (Id COUNTER PRIMARY KEY, ImgHash TEXT(64) NOT NULL, Mime TEXT(20) NOT NULL, WidthPx LONG NOT NULL, HeightPx LONG NOT NULL, SizeBytes LONG NOT NULL, ImageData LONGBINARY NOT NULL, CreatedBy LONG, CreatedAt DATETIME)",
                "CREATE UNIQUE INDEX UX_PrintTemplateImages_Hash ON PrintTemplateImages (ImgHash)",
                "CREATE TABLE DailyCounters (CounterKey TEXT(80) NOT NULL PRIMARY KEY, BizDay DATETIME NOT NULL, LastNo LONG NOT NULL)",
                "ALTER TABLE Documents ADD COLUMN OrderSeq LONG",
                "ALTER TABLE Documents ADD COLUMN OrderSeqDate DATETIME",
                "ALTER TABLE PrintTemplates ADD COLUMN ConvertedFrom TEXT(255)",
                "CREATE INDEX IX_PrintAssignments_Tpl ON PrintAssignments (TemplateId)",
            },
            new[]
            {
                "ALTER TABLE Documents ADD COLUMN SupplierName TEXT(150)",
                "ALTER TABLE Documents ADD COLUMN SupplierVatNo TEXT(15)",
                "ALTER TABLE Documents ADD COLUMN SupplierInvNo TEXT(50)",
                "ALTER TABLE Documents ADD COLUMN SupplierInvNoKey TEXT(50)",
                "ALTER TABLE Documents ADD COLUMN SupplierInvDate DATETIME",
                "ALTER TABLE Documents ADD COLUMN SupplierSupplyDate DATETIME",
                "ALTER TABLE Documents ADD COLUMN SupplierInvVat CURRENCY",
                "ALTER TABLE Documents ADD COLUMN EvidenceKind TEXT(1)",
                "ALTER TABLE Documents ADD COLUMN EvidenceNote TEXT(200)",
                "ALTER TABLE Documents ADD COLUMN EvidencePayRef TEXT(100)",
                "ALTER TABLE Documents ADD COLUMN SupplierNoteNo TEXT(50)",
                "ALTER TABLE Documents ADD COLUMN SupplierNoteDate DATETIME",
                "ALTER TABLE Documents ADD COLUMN EvidenceCompletedAt DATETIME",
                "ALTER TABLE Documents ADD COLUMN EvidenceCompletedBy LONG",
                "SQLONLY:CREATE INDEX IX_Documents_SupplierInv ON Documents (SupplierVatNo, SupplierInvNoKey) INCLUDE (DocType, Status, DocNo, VatTotal, SupplierInvVat, VatNonRecoverable, ImportVat)",
            },
        };

        // Relationships declared by later migrations. Used only for parent-first ordering.
        private static readonly string[][] LaterKeys =
        {
            new[] { "Documents", "CostCenterId", "CostCenters" },
            new[] { "DocLines", "CostCenterId", "CostCenters" },
            new[] { "JournalEntries", "CostCenterId", "CostCenters" },
            new[] { "FixedAssets", "AssetAccountId", "Accounts" },
            new[] { "AssetDepreciation", "AssetId", "FixedAssets" },
            new[] { "AssetDepreciation", "DocumentId", "Documents" },
            new[] { "ZatcaDocs", "DocumentId", "Documents" },
            new[] { "ZatcaDocs", "EgsId", "ZatcaEgs" },
            new[] { "CashierShifts", "CashBankId", "CashBanks" },
            new[] { "DocPayments", "DocumentId", "Documents" },
            new[] { "DocPayments", "CashBankId", "CashBanks" },
            new[] { "Documents", "ProjectId", "Projects" },
            new[] { "DocLines", "ProjectId", "Projects" },
            new[] { "JournalEntries", "ProjectId", "Projects" },
            new[] { "CostAllocRuleLines", "RuleId", "CostAllocRules" },
            new[] { "CostAllocRuleLines", "CostCenterId", "CostCenters" },
            new[] { "DocAdvances", "DocumentId", "Documents" },
            new[] { "DocAdvances", "AdvanceDocId", "Documents" },
            new[] { "DocTemplates", "CashBankId", "CashBanks" },
            new[] { "DocTemplateLines", "TemplateId", "DocTemplates" },
            new[] { "DocTemplateLines", "AccountId", "Accounts" },
            new[] { "DocTemplateLines", "PartyId", "Parties" },
            new[] { "DocTemplateLines", "CostCenterId", "CostCenters" },
            new[] { "DocTemplateLines", "ProjectId", "Projects" },
            new[] { "Documents", "ImportVatAccountId", "Accounts" },
            new[] { "ClearingBoxes", "CashBankId", "CashBanks" },
            new[] { "ClearingBoxes", "SettleToId", "CashBanks" },
            new[] { "ClearingBoxes", "FeeAccountId", "Accounts" },
            new[] { "BankCharges", "CashBankId", "CashBanks" },
            new[] { "BankCharges", "DocumentId", "Documents" },
            new[] { "BankCharges", "ToCashBankId", "CashBanks" },
            new[] { "BankCharges", "FeeAccountId", "Accounts" },
            new[] { "BankStatements", "CashBankId", "CashBanks" },
            new[] { "BankMatches", "StatementId", "BankStatements" },
            new[] { "BankStatementLines", "StatementId", "BankStatements" },
            new[] { "BankStatementLines", "MatchId", "BankMatches" },
            new[] { "BankMatchEntries", "MatchId", "BankMatches" },
            new[] { "BankMatchEntries", "JournalEntryId", "JournalEntries" },
            new[] { "ItemImages", "ItemId", "Items" },
            new[] { "PriceBatchLines", "BatchId", "PriceBatches" },
            new[] { "PriceBatchLines", "ItemId", "Items" },
            new[] { "SalesReps", "AccountId", "Accounts" },
            new[] { "Parties", "SalesRepId", "SalesReps" },
            new[] { "Documents", "SalesRepId", "SalesReps" },
            new[] { "CommissionRuns", "RepId", "SalesReps" },
            new[] { "CommissionRuns", "DocumentId", "Documents" },
            new[] { "CommissionRunLines", "RunId", "CommissionRuns" },
            new[] { "CommissionRunLines", "DocumentId", "Documents" },
            new[] { "ItemAlternatives", "ItemId", "Items" },
            new[] { "ItemAlternatives", "AltItemId", "Items" },
            new[] { "VatReturns", "SettlementDocId", "Documents" },
            new[] { "VatReturnCorrections", "ReturnId", "VatReturns" },
            new[] { "VatReturnCorrections", "ContraAccountId", "Accounts" },
            new[] { "VatReturnPayments", "ReturnId", "VatReturns" },
            new[] { "VatReturnPayments", "DocumentId", "Documents" },
            new[] { "VatDocReasons", "DocumentId", "Documents" },
            new[] { "PrintTemplateVersions", "TemplateId", "PrintTemplates" },
            new[] { "PrintAssignments", "TemplateId", "PrintTemplates" },
            new[] { "DocPrintLabels", "DocumentId", "Documents" },
            new[] { "PrintEvents", "DocumentId", "Documents" },
            new[] { "PrintEvents", "TemplateVersionId", "PrintTemplateVersions" },
        };

        // Relationships of the original tables, declared by migration 8.
        public static readonly string[][] ForeignKeys =
        {
            new[] { "Parties", "AccountId", "Accounts" },
            new[] { "CashBanks", "AccountId", "Accounts" },
            new[] { "ItemUnits", "ItemId", "Items" },
            new[] { "ItemUnits", "UnitId", "Units" },
            new[] { "Users", "RoleId", "Roles" },
            new[] { "Documents", "PartyId", "Parties" },
            new[] { "Documents", "WarehouseId", "Warehouses" },
            new[] { "Documents", "CashBankId", "CashBanks" },
            new[] { "DocLines", "DocumentId", "Documents" },
            new[] { "DocLines", "ItemId", "Items" },
            new[] { "DocLines", "AccountId", "Accounts" },
            new[] { "JournalEntries", "DocumentId", "Documents" },
            new[] { "JournalEntries", "AccountId", "Accounts" },
            new[] { "JournalEntries", "PartyId", "Parties" },
            new[] { "StockMoves", "DocumentId", "Documents" },
            new[] { "StockMoves", "ItemId", "Items" },
            new[] { "StockMoves", "WarehouseId", "Warehouses" },
            new[] { "Allocations", "PaymentDocId", "Documents" },
            new[] { "Allocations", "InvoiceDocId", "Documents" },
            new[] { "IssuedInvoices", "DocumentId", "Documents" },
        };

        /// <summary>
        /// Builds the constraint name for one [child, column, parent] triple as FK_child_column.
        /// For example, ["Documents","PartyId","Parties"] gives FK_Documents_PartyId. The
        /// constraint literals in later migrations follow the same pattern, so names made here
        /// match the names declared there.
        /// </summary>
        public static string FkName(string[] fk)
        {
            // The parent table is not part of the name, so a name stays unique only while each
            // child column references a single parent.
            return "FK_" + fk[0] + "_" + fk[1];
        }

        /// <summary>
        /// Orders table names so that each one follows the tables it references, using ForeignKeys,
        /// LaterKeys and the edition registry's CopyOrderKeys as [child, column, parent] triples.
        /// It works in passes: a table is placed once none of its parents is still waiting. Tables
        /// that never become free are appended at the end.
        /// </summary>
        public static List<string> ParentFirst(IEnumerable<string> tables)
        {
            // A copy of the input, so the caller's sequence is not modified. Tables are removed
            // from this list as they are placed.
            var remaining = new List<string>(tables);
            // Receives tables in placement order, so a parent always precedes its children unless
            // they form a cycle.
            var sorted    = new List<string>();
            // A pass places every table that is free at the moment it is checked. The loop stops
            // when nothing remains or after 100 passes, and the 100-pass bound also ends the loop
            // when a cycle leaves tables that can never become free.
            for (var guard = 0; remaining.Count > 0 && guard < 100; guard++)
            {
                // The loop walks a snapshot because placed tables are removed from remaining
                // during the pass. A table placed earlier in a pass already counts as gone for
                // tables checked later in that same pass. Example with input DocLines, Documents,
                // Parties, Accounts, assuming no registry keys for them: pass 1 places Accounts,
                // pass 2 places Parties, pass 3 places Documents and pass 4 places DocLines.
                foreach (var t in remaining.ToArray())
                {
                    // A table starts as free and is blocked by any declared parent that is still
                    // waiting.
                    var free = true;
                    // The three lists are scanned afresh for every table in every pass. A parent
                    // that is absent from the input never blocks anything, because only names
                    // still in remaining count, so the order is relative to the given tables only.
                    foreach (var fk in ForeignKeys.Concat(LaterKeys).Concat(Pelralin.Core.EditionModules.EditionRegistry.CopyOrderKeys))
                    {
                        // A triple whose parent equals its child is ignored, so a table cannot
                        // wait on itself. Names are compared with ordinal, case-sensitive string
                        // equality, so the spelling must match the lists exactly.
                        if (fk[0] == t && fk[2] != t && remaining.Contains(fk[2])) free = false;
                    }
                    // Remove drops only the first matching name. A name given twice is therefore
                    // placed twice, once for each copy.
                    if (free) { sorted.Add(t); remaining.Remove(t); }
                }
            }
            // Whatever is left after the passes belongs to a cycle or waits on one. It is appended
            // in its remaining order, so the result holds every input name as many times as it was
            // given.
            sorted.AddRange(remaining); // any cycle: finish it anyway
            return sorted;
        }

        // Declares the original relationships. A relationship whose tables are absent is
        // skipped; one with orphan rows is skipped and recorded at Settings.integrity.fkSkipped.
        public static void ApplyForeignKeys8(Db db)
        {
            // Collects the triples refused because of orphan rows, each as
            // "FK_child_column=count". For example, three Documents rows whose PartyId matches no
            // Parties.Id produce "FK_Documents_PartyId=3".
            var skipped = new List<string>();
            // Only the original relationships in ForeignKeys are handled here. LaterKeys only
            // feeds ParentFirst and is not declared by this method.
            foreach (var fk in ForeignKeys)
            {
                // If either the child or the parent table is missing, no constraint is added and
                // nothing is recorded in skipped.
                if (!db.TableExists(fk[0]) || !db.TableExists(fk[2])) continue;
                // Counts child rows whose column is not null yet matches no parent Id. Null
                // columns are optional links and never count as orphans. The table and column
                // names are joined into the SQL text straight from the static ForeignKeys list.
                var bad = db.ScalarInt(
                    "SELECT COUNT(*) FROM " + fk[0] + " c WHERE c." + fk[1] + " IS NOT NULL AND NOT EXISTS " +
                    "(SELECT 1 FROM " + fk[2] + " p WHERE p.Id=c." + fk[1] + ")");
                // The constraint is added only when the count is zero, because both engines refuse
                // a foreign key over rows that break it. Orphan rows are left in place.
                if (bad > 0) { skipped.Add(FkName(fk) + "=" + bad); continue; }
                // Uses the same FK_child_column name that FkName produces, and always references
                // the parent's Id column.
                var ddl = "ALTER TABLE " + fk[0] + " ADD CONSTRAINT " + FkName(fk) +
                          " FOREIGN KEY (" + fk[1] + ") REFERENCES " + fk[2] + " (Id)";
                // SQL Server receives the DDL through ExecuteRaw and Jet through Execute, which is
                // how each branch of MigrateLocked issues its own migration statements.
                if (db.IsSql) db.ExecuteRaw(ddl); else db.Execute(ddl);
            }
            // The marker is written only when Settings exists. On SQL Server this call sits inside
            // step 8's transaction.
            if (db.TableExists("Settings"))
            {
                // The previous result is deleted first, so the stored value reflects only this
                // run. When nothing was skipped, the key is absent rather than empty.
                db.Execute("DELETE FROM Settings WHERE SKey='integrity.fkSkipped'");
                // The entries are joined with semicolons, for example
                // "FK_Documents_PartyId=3;FK_DocLines_ItemId=1".
                if (skipped.Count > 0)
                    db.Execute("INSERT INTO Settings (SKey, SVal) VALUES ('integrity.fkSkipped', ?)",
                               string.Join(";", skipped));
            }
        }

        /// <summary>
        /// Reads the core schema version. A database without SchemaInfo, or without a 'version'
        /// row, counts as version 0. A brand-new file therefore runs every migration, starting with
        /// the one that creates SchemaInfo itself.
        /// </summary>
        public static int GetVersion(Db db)
        {
            // TableExists is checked first because querying SchemaInfo on an empty file would
            // fail.
            if (!db.TableExists("SchemaInfo")) return 0;
            // The key 'version' is shared with nothing else. Edition tracks use their own keys in
            // the same table.
            var v = db.Scalar("SELECT SVal FROM SchemaInfo WHERE SKey='version'");
            // SVal is stored as text, for example '24'. int.Parse throws FormatException when the
            // value is anything other than an integer, including an empty string.
            return v == null ? 0 : int.Parse(Convert.ToString(v));
        }

        /// <summary>The refusals a sub device gives when its version does not match the main
        /// device's database.</summary>
        public static void CheckRemote(Db db)
        {
            // Only compares versions and changes nothing, because a sub device never upgrades the
            // main device's database. The versions must match exactly.
            var v = GetVersion(db);
            // A stored version above this build raises SubDeviceOutdatedException. A version below
            // it raises BusinessException instead, so callers can tell from the exception type
            // which side is behind.
            if (v > CurrentVersion)
                throw new SubDeviceOutdatedException("تم تحديث قاعدة البيانات على الجهاز الرئيسي. حدّث البرنامج على هذا الجهاز (أغلقه وافتحه من جديد).");
            // Reached only when the stored version is lower than CurrentVersion.
            if (v < CurrentVersion)
                throw new BusinessException("البرنامج على هذا الجهاز أحدث من الجهاز الرئيسي. حدّث البرنامج على الجهاز الرئيسي أولًا.");
            // Every edition track must equal its Latest value exactly. A track that is either
            // ahead or behind raises SubDeviceOutdatedException, with the track key in the
            // message.
            foreach (var tr in Pelralin.Core.EditionModules.EditionRegistry.SchemaTracks)
                if (TrackVersion(db, tr.Key) != tr.Latest)
                    throw new SubDeviceOutdatedException("إصدار البرنامج على هذا الجهاز لا يطابق الجهاز الرئيسي (" + tr.Key + "). حدّث البرنامج.");
        }

        /// <summary>
        /// Applies anything newer than the database's current version. Returns the number of
        /// migrations applied (0 if already current). Throws if the database is ahead of this
        /// build.
        /// </summary>
        public static int Migrate(Db db)
        {
            // On a local SQL Server, concurrent upgrades serialize on an application lock.
            if (db.IsSql && !db.IsRemote && NeedsUpgrade(db))
            {
                // Session ownership keeps the lock across the separate transactions that
                // MigrateLocked opens, one for each step. LockTimeout is in milliseconds, so a
                // second upgrader waits up to 540000 ms, which is nine minutes. The fixed resource
                // name is what makes concurrent callers of Migrate on the same database exclusive
                // with each other.
                var l = db.ScalarRaw("DECLARE @r int; EXEC @r = sp_getapplock @Resource = N'Mehwar.Migrate', @LockMode = 'Exclusive', @LockOwner = 'Session', @LockTimeout = 540000; SELECT @r");
                // sp_getapplock returns 0 or 1 when it grants the lock and a negative code on
                // timeout, cancellation, deadlock or error. Any negative result stops the upgrade
                // with BusinessException before any schema work is done.
                if (Convert.ToInt32(l) < 0)
                    throw new BusinessException("تحديث قاعدة البيانات يجري من جهاز أو برنامج آخر الآن. انتظر قليلًا ثم أعد المحاولة.");
                // MigrateLocked re-reads the version under the lock, so a device that waited
                // behind another upgrader finds the work done and applies nothing. Afterwards,
                // four DENY statements restrict the almo_app principal on AppUpdates,
                // DocPrintLabels, PrintEvents and PrintTemplateImages, each only when both the
                // table and the principal exist. Each DENY has its own empty catch, so a failed
                // permission change neither stops the others nor fails the upgrade. They run only
                // on this locked path.
                try { var n = MigrateLocked(db); try { db.ExecuteRaw("IF OBJECT_ID(N'dbo.AppUpdates') IS NOT NULL AND DATABASE_PRINCIPAL_ID(N'almo_app') IS NOT NULL DENY INSERT, UPDATE, DELETE ON dbo.AppUpdates TO [almo_app]"); } catch { } try { db.ExecuteRaw("IF OBJECT_ID(N'dbo.DocPrintLabels') IS NOT NULL AND DATABASE_PRINCIPAL_ID(N'almo_app') IS NOT NULL DENY UPDATE, DELETE ON dbo.DocPrintLabels TO [almo_app]"); } catch { } try { db.ExecuteRaw("IF OBJECT_ID(N'dbo.PrintEvents') IS NOT NULL AND DATABASE_PRINCIPAL_ID(N'almo_app') IS NOT NULL DENY DELETE ON dbo.PrintEvents TO [almo_app]"); } catch { } try { db.ExecuteRaw("IF OBJECT_ID(N'dbo.PrintTemplateImages') IS NOT NULL AND DATABASE_PRINCIPAL_ID(N'almo_app') IS NOT NULL DENY UPDATE, DELETE ON dbo.PrintTemplateImages TO [almo_app]"); } catch { } return n; }
                finally { try { db.ScalarRaw("DECLARE @r int; EXEC @r = sp_releaseapplock @Resource = N'Mehwar.Migrate', @LockOwner = 'Session'; SELECT @r"); } catch { } }
            }
            // Jet files, remote databases and SQL databases that are already current skip the
            // lock. For a remote database MigrateLocked only compares versions and throws on a
            // mismatch. Because Migrations.Count equals CurrentVersion, no core or track step is
            // then left to run against the main device's database.
            return MigrateLocked(db);
        }

        /// <summary>
        /// Runs the upgrade with no locking of its own. It first refuses databases that are
        /// mismatched or too new, then applies Migrations from the stored version onward, and
        /// finally applies every edition track. It returns the number of steps applied, core and
        /// track together.
        /// </summary>
        private static int MigrateLocked(Db db)
        {
            // Read once. Each step then advances the stored version by exactly one, so the loop
            // index alone tracks progress.
            var current = GetVersion(db);
            // A remote database that is newer than this build raises SubDeviceOutdatedException,
            // and one that is older raises BusinessException. This is the same split that
            // CheckRemote makes.
            if (db.IsRemote && current > CurrentVersion)
                throw new SubDeviceOutdatedException("قاعدة البيانات على الجهاز الرئيسي من إصدار أحدث من البرنامج على هذا الجهاز. حدّث البرنامج على هذا الجهاز.");
            // The remote refusals come before the local newer-file check, so a sub device never
            // reaches the InvalidOperationException below.
            if (db.IsRemote && current < CurrentVersion)
                throw new BusinessException("البرنامج على هذا الجهاز أحدث من الجهاز الرئيسي. حدّث البرنامج على الجهاز الرئيسي أولًا ثم على الأجهزة الفرعية.");
            // A local file that is too new for this build stops with InvalidOperationException,
            // and the message includes the stored version.
            if (current > CurrentVersion)
                throw new InvalidOperationException("This company file was created by a newer Pelralin version (schema " + current + "). Please update the application.");
            // A database at version 23 must already contain DocPayments, which migration 23
            // creates. One that reports 23 without that table is refused with BusinessException
            // instead of being upgraded.
            if (current == 23 && !db.TableExists("DocPayments"))
                throw new Pelralin.Core.Domain.BusinessException(
                    "قاعدة البيانات من نسخة تطوير غير منشورة (3.7.1). استعد نسخة احتياطية من 3.7.0 أو أنشئ الشركة من جديد.");

            // Counts core steps here. Track steps are added after the loop.
            int applied = 0;
            // Migrations is indexed from zero, so entry i produces version i+1. A version-0 file
            // starts with the initial table set, while a version-34 file runs only entries 34 and
            // 35, reaching 35 and then 36. A current file skips the loop entirely.
            for (var i = current; i < Migrations.Count; i++)
            {
                // The version this step produces. It selects both the version write and the
                // backfill that belongs to this step.
                var target = i + 1;
                // The two branches differ in transaction use, prefix handling and the order of the
                // version write and the backfills.
                if (db.IsSql)
                {
                    // A for-loop variable is shared across iterations, so the lambda gets its own
                    // copy of the index to use when InTransaction invokes it.
                    var step = i;
                    // The DDL, the version write and the backfills of one step all go through a
                    // single InTransaction call. On SQL Server one step is therefore the unit of
                    // work.
                    db.InTransaction(() =>
                    {
                        // Statements run in list order, and that order matters: a table has to
                        // exist before its indexes, constraints and added columns.
                        foreach (var sql in Migrations[step])
                        {
                            // Statements marked JETONLY: are skipped here.
                            if (sql.StartsWith(JetOnly)) continue;
                            // Statements marked SQLONLY: lose their prefix. Every statement then
                            // passes through SqlDialect.Ddl, which receives text written in the
                            // literals' own type names such as COUNTER, MEMO and CURRENCY.
                            db.ExecuteRaw(SqlDialect.Ddl(sql.StartsWith(SqlOnly) ? sql.Substring(SqlOnly.Length) : sql));
                        }
                        // At version 1 there is no row yet, because step 1 has just created
                        // SchemaInfo, so the code inserts one. Every later step updates that row,
                        // storing the version as text.
                        if (target == 1) db.Execute("INSERT INTO SchemaInfo (SKey, SVal) VALUES ('version', '1')");
                        else db.Execute("UPDATE SchemaInfo SET SVal=? WHERE SKey='version'", target.ToString());
                        // In this branch the backfills run after the version write and inside the
                        // same transaction. Each belongs to the step that added what it fills:
                        // step 6 adds TaxCategory, AccClass and CompanyUid, and step 8 is an empty
                        // entry that exists so its original keys can be declared.
                        if (target == 6) Backfill6(db);
                        // Here db.IsSql is true, so ApplyForeignKeys8 sends its constraints
                        // through ExecuteRaw.
                        if (target == 8) ApplyForeignKeys8(db);
                        // Backfill20, Backfill21 and Backfill22 adjust roles for the price basis,
                        // cashier shift and restaurant features that steps 20 to 22 introduce.
                        if (target == 20) Backfill20(db);
                        if (target == 21) Backfill21(db);
                        if (target == 22) Backfill22(db);
                        // Backfill29 and Backfill31 relink existing data through the rep and
                        // conversion columns that steps 29 and 31 add.
                        if (target == 29) Backfill29(db);
                        if (target == 31) Backfill31(db);
                        // Backfill33 to Backfill35 seed settings, permissions and the one-draft
                        // index for the VAT return and print tables of steps 33 to 35.
                        if (target == 33) Backfill33(db);
                        if (target == 34) Backfill34(db);
                        if (target == 35) Backfill35(db);
                        // Backfill36 is keyed to CurrentVersion rather than to the literal 36.
                        // With CurrentVersion at 36 it runs right after the last step, and it
                        // follows the constant whenever that value changes.
                        if (target == CurrentVersion) Backfill36(db);
                    });
                }
                else
                {
                    // This code opens no transaction in the Jet branch, so each statement is
                    // executed on its own.
                    foreach (var sql in Migrations[i])
                    {
                        // SQLONLY: statements are skipped here, such as the filtered unique index
                        // and the INCLUDE indexes.
                        if (sql.StartsWith(SqlOnly)) continue;
                        // JETONLY: statements run with the prefix removed, and all others run as
                        // written, without SqlDialect.Ddl.
                        db.Execute(sql.StartsWith(JetOnly) ? sql.Substring(JetOnly.Length) : sql);
                    }
                    // In this branch the backfills for steps 20 to 36 run before the version
                    // write, while Backfill6 and ApplyForeignKeys8 run after it. Backfill35
                    // returns at once on Jet because it checks db.IsSql itself.
                    if (target == 20) Backfill20(db);
                    if (target == 21) Backfill21(db);
                    if (target == 22) Backfill22(db);
                    if (target == 29) Backfill29(db);
                    if (target == 31) Backfill31(db);
                    if (target == 33) Backfill33(db);
                    if (target == 34) Backfill34(db);
                    if (target == 35) Backfill35(db);
                    if (target == CurrentVersion) Backfill36(db);
                    // The same version write as in the SQL branch: an insert for version 1, an
                    // update for every later version.
                    if (target == 1) db.Execute("INSERT INTO SchemaInfo (SKey, SVal) VALUES ('version', '1')");
                    else db.Execute("UPDATE SchemaInfo SET SVal=? WHERE SKey='version'", target.ToString());
                    // Backfill6 and ApplyForeignKeys8 follow the version write on Jet, the same
                    // position they have in the SQL branch.
                    if (target == 6) Backfill6(db);
                    if (target == 8) ApplyForeignKeys8(db);
                }
                // Counts steps, not statements. An empty entry such as migration 8 still counts as
                // one.
                applied++;
            }
            // Edition modules keep their own version track.
            foreach (var track in Pelralin.Core.EditionModules.EditionRegistry.SchemaTracks)
                applied += MigrateTrack(db, track);
            // The total over core and track steps. A result of 0 means everything was already
            // current.
            return applied;
        }

        /// <summary>A module's own schema version, kept in SchemaInfo under its registry key.</summary>
        public static int TrackVersion(Db db, string key)
        {
            // A missing SchemaInfo gives 0. In practice the tracks run after the core loop has
            // created the table.
            if (!db.TableExists("SchemaInfo")) return 0;
            // The key is passed as a parameter. A key with no row yet reads as 0, so the track's
            // first step inserts that row.
            var v = db.Scalar("SELECT SVal FROM SchemaInfo WHERE SKey=?", key);
            // Parses the same way as GetVersion, so a value that is not an integer throws
            // FormatException.
            return v == null ? 0 : int.Parse(Convert.ToString(v));
        }

        /// <summary>
        /// Returns true when the core version or any edition track is behind. A database ahead of
        /// this build returns false, so Migrate takes the unlocked path and MigrateLocked raises
        /// the version error there.
        /// </summary>
        public static bool NeedsUpgrade(Db db)
        {
            // Each call reads SchemaInfo once for the core version and once for each track.
            return GetVersion(db) < CurrentVersion || Pelralin.Core.EditionModules.EditionRegistry.SchemaTracks.Any(t => TrackVersion(db, t.Key) < t.Latest);
        }

        /// <summary>
        /// Follows the same pattern as the core loop, but for one edition module. The module's
        /// version lives in SchemaInfo under t.Key, and its steps come from t.Steps, where index i
        /// produces version i+1 up to t.Latest.
        /// </summary>
        private static int MigrateTrack(Db db, Pelralin.Core.EditionModules.SchemaTrack t)
        {
            // Read once. The loop below advances the stored value by one per step.
            var current = TrackVersion(db, t.Key);
            // On a remote database, a track that is ahead of this build raises
            // SubDeviceOutdatedException.
            if (db.IsRemote && current > t.Latest) throw new SubDeviceOutdatedException("إصدار البرنامج على هذا الجهاز أقدم من الجهاز الرئيسي (" + t.Key + "). حدّث البرنامج على هذا الجهاز.");
            // Any remaining remote mismatch, which can only be a track that is behind, raises
            // BusinessException. No track DDL is sent to the main device.
            if (db.IsRemote && current != t.Latest) throw new Pelralin.Core.Domain.BusinessException("إصدار البرنامج على هذا الجهاز لا يطابق الجهاز الرئيسي (" + t.Key + "). حدّث البرنامج على الجهازين.");
            // Locally, a track that is ahead of this build stops with InvalidOperationException,
            // naming the key and the stored version.
            if (current > t.Latest)
                throw new InvalidOperationException("This company file was created by a newer Mehwar edition module (" + t.Key + " " + current + "). Please update the application.");
            var applied = 0;
            // Runs from the stored track version up to t.Latest. When the track is already at
            // t.Latest the loop does nothing.
            for (var i = current; i < t.Latest; i++)
            {
                // The track version this step produces. It is passed to AfterStep and written
                // afterwards.
                var target = i + 1;
                // Defined once so both branches write the version after AfterStep. Target 1
                // inserts the key's row, and later targets update it, storing the value as text.
                Action write = () =>
                {
                    if (target == 1) db.Execute("INSERT INTO SchemaInfo (SKey, SVal) VALUES (?, '1')", t.Key);
                    else db.Execute("UPDATE SchemaInfo SET SVal=? WHERE SKey=?", target.ToString(), t.Key);
                };
                // A copy of the index for the lambda, for the same reason as in the core loop.
                var step = i;
                if (db.IsSql)
                {
                    // The DDL, the callback and the version write of one track step share a single
                    // InTransaction call.
                    db.InTransaction(() =>
                    {
                        // Track statements get no SQLONLY: or JETONLY: handling. On SQL Server
                        // each one passes through SqlDialect.Ddl, and on Jet it runs as written,
                        // so a track's steps have to work on both engines exactly as given.
                        foreach (var sql in t.Steps[step]) db.ExecuteRaw(SqlDialect.Ddl(sql));
                        // The optional AfterStep callback receives the version just reached. It is
                        // the track counterpart of the core backfill calls.
                        if (t.AfterStep != null) t.AfterStep(db, target);
                        write();
                    });
                }
                else
                {
                    // On Jet there is no transaction here: the statements run first, then the
                    // callback, then the version write.
                    foreach (var sql in t.Steps[step]) db.Execute(sql);
                    if (t.AfterStep != null) t.AfterStep(db, target);
                    write();
                }
                // Counts track steps, which MigrateLocked adds to the core count.
                applied++;
            }
            return applied;

        }

        // Roles get the default price basis, and every non-admin role receives the
        // permissions its existing ones imply.
        public static void Backfill20(Db db)
        {
            // Backfills return quietly when the tables they touch are absent, so calling one on a
            // partial database changes nothing instead of failing.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            // Only roles with no basis yet are filled. 'Sale' is four characters, exactly the
            // width of Roles.PriceBasis TEXT(4) from step 20.
            db.Execute("UPDATE Roles SET PriceBasis='Sale' WHERE PriceBasis IS NULL");
            // Admin roles are skipped. A role whose IsAdmin is null counts as non-admin.
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])))
            {
                // Reads the role's current permission strings.
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                // The set starts with the role's current permissions, so Add returns false for
                // anything already held or already inserted in this loop. The (RoleId, Perm)
                // primary key of RolePermissions therefore never receives a duplicate insert.
                var set = new HashSet<string>(have);
                // Perm.AddedIn34 derives extra permissions from the list the role already holds,
                // and each new one is inserted once.
                foreach (var p in Services.Perm.AddedIn34(have)) if (set.Add(p))
                        db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, p);
            }
        }

        // A role that can create sales invoices also gets restaurant access.
        public static void Backfill22(Db db)
        {
            // Returns without changes unless both role tables exist.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            // Skips admin roles in the same way as the other permission backfills.
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])))
            {
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                // The sales-invoice create permission comes from Perm.DocCreate("SI") rather than
                // from a literal. rest.use is added only when missing, so the insert cannot
                // collide with the (RoleId, Perm) key.
                if (have.Contains(Services.Perm.DocCreate("SI")) && !have.Contains("rest.use"))
                    db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, "rest.use");
            }
        }

        // Existing quotations without a validity date get the configured validity period.
        // Existing quotations and sales orders are linked to the sales invoice whose
        // Reference names them: the oldest non-cancelled, not yet linked one.
        public static void Backfill31(Db db)
        {
            // Without a Documents table there is nothing to fill or link.
            if (!db.TableExists("Documents")) return;
            // Reads every quotation (QT) and sales order (SO). Each row carries the id, type,
            // number, date and validity date, and the validity date is null when the column holds
            // DBNull.
            var rows = db.Query("SELECT Id, DocType, DocNo, DocDate, ValidUntil FROM Documents WHERE (DocType='QT' OR DocType='SO')",
                r => new Record5<int, string, int, DateTime, DateTime?>(Convert.ToInt32(r[0]), Convert.ToString(r[1]), Convert.ToInt32(r[2]), Convert.ToDateTime(r[3]), r[4] is DBNull ? (DateTime?)null : Convert.ToDateTime(r[4])));
            // Read once for the whole loop, so every quotation uses the same period.
            int validityDays;
            // The period comes from the default QT print template. If fetching it throws for any
            // reason, 7 days is used.
            try { validityDays = Services.PrintTemplateService.Default(db, "QT").ValidityDays; }
            catch (Exception) { validityDays = 7; }
            // Each row may receive a validity date and a sales-invoice link, and the two are
            // independent of each other.
            foreach (var x in rows)
            {
                // Example: a quotation dated 14:30 on some day, with a 7-day period, gets
                // ValidUntil at midnight seven days later, because the time part is dropped first.
                // Quotations that already have a ValidUntil are not changed, and sales orders
                // never receive one here.
                if (x.T == "QT")
                {
                    // A configured positive period fills the gap; zero means no expiry.
                    if (x.V == null && validityDays > 0)
                        db.Execute("UPDATE Documents SET ValidUntil=? WHERE Id=?",
                                   x.D.Date.AddDays(validityDays), x.Id);
                }
                // Already converted: nothing to link.
                if (db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ConvertedFromId=?", x.Id) > 0) continue;
                // The expected Reference is the type and the number joined by a hyphen, so
                // quotation 15 looks for 'QT-15' and sales order 15 looks for 'SO-15'. Cancelled
                // invoices (Status 'C') and invoices already linked are excluded, and the lowest
                // Id wins.
                var candidate = db.ScalarInt(
                    "SELECT MIN(Id) FROM Documents WHERE DocType='SI' AND Reference=? AND Status<>'C' AND ConvertedFromId IS NULL",
                    x.T + "-" + x.No);
                // Once linked, the invoice has its ConvertedFromId set, so no later source in this
                // loop can pick it. If no positive id comes back, there is no match and nothing is
                // written.
                if (candidate > 0)
                    db.Execute("UPDATE Documents SET ConvertedFromId=? WHERE Id=?", x.Id, candidate);
            }
        }

        // Customers are linked to sales reps by their free-text rep name, and roles that can
        // post journal vouchers may run commissions.
        public static void Backfill29(Db db)
        {
            // One rep per distinct name (as typed, cut to 100 characters); empty names and
            // already-linked customers stay untouched.
            if (db.TableExists("SalesReps") && db.TableExists("Parties"))
            {
                // Only customers (Kind 'C') with no rep link are read. The typed rep name is
                // trimmed, and a null name reads as empty and is filtered out, so 'Rep A ' and
                // 'Rep A' fall into one group.
                var pending = db.Query("SELECT Id, SalesRep FROM Parties WHERE SalesRepId IS NULL AND Kind='C'",
                    r => new Record2<int, string>(Convert.ToInt32(r[0]), r[1] is DBNull ? "" : Convert.ToString(r[1]).Trim()))
                    .Where(x => x.N.Length > 0).ToList();
                // The grouping key is the trimmed name cut to 100 characters, the width of
                // SalesReps.NameAr. Two names that differ only after the 100th character therefore
                // share one rep.
                foreach (var grp in pending.GroupBy(x => x.N.Length > 100 ? x.N.Substring(0, 100) : x.N))
                {
                    // An existing rep whose NameAr equals the key is reused, lowest Id first,
                    // using the database's own text comparison.
                    var id = db.ScalarInt("SELECT MIN(Id) FROM SalesReps WHERE NameAr=?", grp.Key);
                    // A new rep gets the next code from SalesRepService.NextCode, a zero rate,
                    // basis 'S', active status, and empty strings for its optional text fields.
                    // Rate and Basis are NOT NULL columns. Each insert lands before the next
                    // NextCode call, so codes for later groups account for it.
                    if (id == 0)
                        id = db.Insert("SalesReps", new Row().Set("Code", Services.SalesRepService.NextCode(db)).Set("NameAr", grp.Key).Set("NameEn", "")
                            .Set("Phone", "").Set("Area", "").Set("Rate", 0m).Set("Basis", "S").Set("IsActive", true)
                            .Set("Notes", "").Set("CreatedAt", DateTime.Now));
                    // Every customer in the group is pointed at the same rep. The free-text
                    // SalesRep column keeps its value.
                    foreach (var x in grp)
                        db.Execute("UPDATE Parties SET SalesRepId=? WHERE Id=?", id, x.Id);
                }
            }

            // The permission part runs even when the rep tables are missing, as long as Roles and
            // RolePermissions exist.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])))
            {
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                // Commission runs are granted to roles that can post journal vouchers
                // (doc.JV.post) and do not yet hold comm.run.
                if (have.Contains("doc.JV.post") && !have.Contains("comm.run"))
                    db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, "comm.run");
            }
        }

        // VAT return permissions follow the financial-report and posting permissions a role
        // already has. The close lock setting is created switched off.
        public static void Backfill33(Db db)
        {
            // Returns before the settings part too when the role tables are missing, so
            // vat.closeLock is seeded only when they exist.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            // ToList reads all role ids before the loop starts issuing its own queries and
            // inserts.
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])).ToList())
            {
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                var grant = new List<string>();
                // Example: a role holding reports.financial and doc.JV.post receives
                // vat.return.view, vat.return.finalize and vat.return.pay. With only
                // reports.financial it receives just view, and period.lock on its own gives only
                // vat.return.override.
                if (have.Contains("reports.financial")) grant.Add("vat.return.view");
                if (have.Contains("reports.financial") && have.Contains("doc.JV.post")) { grant.Add("vat.return.finalize"); grant.Add("vat.return.pay"); }
                if (have.Contains("period.lock")) grant.Add("vat.return.override");
                // Checked against the role's original list. The grant list holds no repeats,
                // because each permission is added under exactly one condition.
                foreach (var p in grant) if (!have.Contains(p))
                        db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, p);
            }
            // Inserted only when the key is absent, so an existing value, switched on or off, is
            // kept.
            if (db.TableExists("Settings") && db.ScalarInt("SELECT COUNT(*) FROM Settings WHERE SKey='vat.closeLock'") == 0)
                db.Execute("INSERT INTO Settings (SKey, SVal) VALUES ('vat.closeLock', '0')");
        }

        // Roles that could print any document receive the separate reprint permission.
        public static void Backfill34(Db db)
        {
            // Returns without changes unless both role tables exist.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            // Admin roles are skipped, and the role ids are materialised before the inserts begin.
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])).ToList())
            {
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                // Any permission of the form doc.<type>.print qualifies, for example doc.SI.print.
                // A role holding several of them still gets print.reprint only once.
                if (have.Any(p => p.StartsWith("doc.") && p.EndsWith(".print")) && !have.Contains("print.reprint"))
                    db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, "print.reprint");
            }
        }

        // One draft per print template, enforced by a filtered unique index on SQL Server.
        // Refused when a template already holds two drafts: recorded at
        // integrity.oneDraftIndexSkipped, and nothing is deleted.
        public static void Backfill35(Db db)
        {
            // Jet files return at once, so the one-draft rule exists as an index only on SQL
            // Server.
            if (!db.IsSql || !db.TableExists("PrintTemplateVersions")) return;
            // Counts templates, not versions: two templates with three drafts each give 2.
            var dup = db.ScalarInt("SELECT COUNT(*) FROM (SELECT TemplateId FROM PrintTemplateVersions WHERE Status='Draft' GROUP BY TemplateId HAVING COUNT(*) > 1) x");
            // When duplicates exist, the marker row is replaced with the current local time in
            // invariant yyyy-MM-dd HH:mm form and the index is not created. The drafts are left as
            // they are.
            if (dup > 0)
            {
                db.Execute("DELETE FROM Settings WHERE SKey='integrity.oneDraftIndexSkipped'");
                db.Execute("INSERT INTO Settings (SKey, SVal) VALUES ('integrity.oneDraftIndexSkipped', ?)",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            // The check looks the name up in sys.indexes, so a repeated call leaves an existing
            // index untouched instead of failing on a duplicate name.
            if (db.ScalarInt("SELECT COUNT(*) FROM sys.indexes WHERE name='UX_PrintTemplateVersions_Draft'") > 0) return;
            // The filtered unique index keys on TemplateId only over rows with Status 'Draft'. A
            // template can keep any number of other versions but at most one draft.
            db.ExecuteRaw("CREATE UNIQUE INDEX UX_PrintTemplateVersions_Draft ON PrintTemplateVersions (TemplateId) WHERE Status='Draft'");
        }

        // Supplier invoice evidence: the evidence lock setting is created switched off, and a
        // role that can finalize VAT returns may also complete purchase evidence.
        public static void Backfill36(Db db)
        {
            // Seeded only when absent, so an existing value is kept. This part runs even when the
            // role tables are missing.
            if (db.TableExists("Settings") && db.ScalarInt("SELECT COUNT(*) FROM Settings WHERE SKey='a49.evidenceLock'") == 0)
                db.Execute("INSERT INTO Settings (SKey, SVal) VALUES ('a49.evidenceLock', '0')");
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            // This depends on vat.return.finalize, which Backfill33 grants at step 33. Within one
            // upgrade run step 33 runs before step 36, so roles granted finalize there also get
            // purchase.evidence.complete here.
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])).ToList())
            {
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                // Added only when missing, which keeps the (RoleId, Perm) key free of duplicates.
                if (have.Contains("vat.return.finalize") && !have.Contains("purchase.evidence.complete"))
                    db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, "purchase.evidence.complete");
            }
        }

        // A role that can create sales invoices can also open a cashier shift.
        public static void Backfill21(Db db)
        {
            // Returns without changes unless both role tables exist.
            if (!db.TableExists("Roles") || !db.TableExists("RolePermissions")) return;
            foreach (var rid in db.Query<int>("SELECT Id FROM Roles WHERE IsAdmin=False OR IsAdmin IS NULL", r => Convert.ToInt32(r[0])))
            {
                var have = db.Query<string>("SELECT Perm FROM RolePermissions WHERE RoleId=?", r => Convert.ToString(r[0]), rid);
                // Roles able to create sales invoices gain shift.open unless they already hold it.
                if (have.Contains(Services.Perm.DocCreate("SI")) && !have.Contains("shift.open"))
                    db.Execute("INSERT INTO RolePermissions (RoleId, Perm) VALUES (?, ?)", rid, "shift.open");
            }
        }

        /// <summary>
        /// Fills the columns that step 6 adds: tax categories, expense account classes and the
        /// company's unique id. Items with no category become 'S'. For the company, a single GUID
        /// in its 36-character "D" form fits the TEXT(40) column and is written to every Company
        /// row whose CompanyUid is null or empty.
        /// </summary>
        private static void Backfill6(Db db)
        {
            // Existing items and item lines get a tax category.
            db.Execute("UPDATE Items SET TaxCategory='S' WHERE TaxCategory IS NULL");
            // Item lines get 'S' when their VatRate is above zero and 'Z' otherwise. A rate of 15
            // gives 'S' and 0 gives 'Z'. A null rate makes the condition unknown, which IIF treats
            // as false, so it also gives 'Z'. Lines without an item stay null.
            db.Execute("UPDATE DocLines SET TaxCategory=IIF(VatRate>0,'S','Z') WHERE TaxCategory IS NULL AND ItemId IS NOT NULL");
            // Classify the default chart's COGS subtree.
            var cogs = db.Scalar("SELECT Id FROM Accounts WHERE SystemKey='COGS'");
            // Without a COGS system account, only the generic OPEX classification that follows is
            // applied.
            if (cogs != null)
            {
                // The walk starts at the COGS account itself.
                int node = Convert.ToInt32(cogs);
                // Walk up to the level-2 ancestor first.
                for (var guard = 0; guard < 20; guard++)
                {
                    // Each iteration moves up one level, for at most 20 steps. Example: a level-4
                    // COGS account under a level-3 parent under a level-2 grandparent ends with
                    // node on the grandparent.
                    var parent = db.Scalar("SELECT ParentId FROM Accounts WHERE Id=?", node);
                    if (parent == null) break;
                    var lvl = db.Scalar("SELECT AccLevel FROM Accounts WHERE Id=?", Convert.ToInt32(parent));
                    node = Convert.ToInt32(parent);
                    // The stop test uses the level of the account just reached. The walk therefore
                    // ends on the first ancestor whose AccLevel is 2 or less, and a null level
                    // keeps it climbing.
                    if (lvl != null && Convert.ToInt32(lvl) <= 2) break;
                }
                // Collects the subtree breadth-first. Pending grows while it is scanned, so each
                // account's children are appended and later scanned for their own children. The
                // 10000 bound caps how many entries are scanned.
                var pending = new List<int> { node };
                for (var i = 0; i < pending.Count && i < 10000; i++)
                    pending.AddRange(db.Query<int>("SELECT Id FROM Accounts WHERE ParentId=?", r => Convert.ToInt32(r[0]), pending[i]));
                // Every collected account with Nature 'X' becomes 'COS', whatever class it already
                // had, including the level-2 ancestor and the siblings of COGS beneath it. Because
                // COS is written first, the OPEX update that follows, which is limited to a null
                // AccClass, does not overwrite it.
                foreach (var id in pending)
                    db.Execute("UPDATE Accounts SET AccClass='COS' WHERE Id=? AND Nature='X'", id);
            }
            // Any other expense account gets the generic class.
            db.Execute("UPDATE Accounts SET AccClass='OPEX' WHERE Nature='X' AND AccClass IS NULL");
            // Give the company a unique id.
            if (db.TableExists("Company") && db.ScalarInt("SELECT COUNT(*) FROM Company WHERE CompanyUid IS NULL OR CompanyUid=''") > 0)
                db.Execute("UPDATE Company SET CompanyUid=? WHERE CompanyUid IS NULL OR CompanyUid=''", Guid.NewGuid().ToString("D"));
        }
    }
}
