/*
 * Tests a company's life cycle on the database server. It covers creation at the current schema
 * version and posting a sales invoice whose journal balances to the exact decimal total. It also
 * checks backup with verification, and restore as a view-only copy, which works only under a
 * licence for the same company. Restoring over the live company must be reversible through its
 * safety backup, and creation must leave nothing behind when it fails part-way or repeats a name
 * or code. The Company collection makes these tests run one at a time.
 */
using System.IO;
using System.IO.Compression;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    [Collection("Company")]
    public class CompanyTests
    {
        [Fact]
        public void Company_is_created_posts_exactly_backs_up_restores_as_new_and_drops()
        {
            Session s = TestEnv.NewCompany();
            Db db = s.Db;
            Assert.Equal(Schema.CurrentVersion, Schema.GetVersion(db));
            Assert.False(Schema.NeedsUpgrade(db));

            // Amounts whose binary fractions drift when summed as floating point.
            int item = DocumentTests.Stocked(s, 100, 0.1m);
            Document si = DocumentTests.Doc(s, "SI", null, DocumentTests.Line(s, item, 7, 0.1m), DocumentTests.Line(s, item, 3, 0.7m),
                DocumentTests.Line(s, item, 11, 1.01m), DocumentTests.Line(s, item, 1, 33.33m), DocumentTests.Line(s, item, 13, 0.3m));
            int id = new DocumentService(s).SaveAndPost(si);
            // Each line's two numbers multiplied and summed give 0.7 + 2.1 + 11.11 + 33.33 + 3.9 =
            // 51.14, which must come out exactly with no floating-point drift.
            Assert.Equal(51.14m, si.Total);
            // Across all journal entries, debits must equal credits.
            Assert.Equal(db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries"), db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries"));
            // The cash account is debited with the whole total for this document.
            Assert.Equal(si.Total, db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE DocumentId=? AND AccountId=?", id, new AccountService(s).BySystemKey("CASH").Id));
            // The credits to the sales and output VAT accounts, reversals excluded, must add back
            // up to the same total.
            Assert.Equal(si.Total, db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE DocumentId=? AND IsReversal=? AND AccountId IN (SELECT Id FROM Accounts WHERE SystemKey IN ('SALES','VAT_OUT'))", id, false));

            string dest = Path.Combine(TestEnv.Root, "backups");
            BackupInfo b = SqlBackup.Create(db, dest, "admin", "1.0");
            Assert.True(File.Exists(b.Path));
            // Verification must reach the level that checks both the SHA-256 hash and the database
            // itself.
            Assert.Equal("sha256+sqlverify", SqlBackup.Verify(b.Path, db).VerifyLevel);

            // Another company's licence restores nothing.
            TestEnv.LicenseFor("شركة أخرى", "300000000000011");
            // A licence for a different name and legal id must block the restore; the next line
            // reinstates the company's own licence.
            Assert.Throws<Pelralin.Core.Licensing.LicenseRequiredException>(() => SqlBackup.RestoreAsNew(b.Path, AppPaths.CompaniesDir));
            TestEnv.LicenseFor(s.Company.NameAr, "300000000000003");
            string copy = SqlBackup.RestoreAsNew(b.Path, AppPaths.CompaniesDir);
            string name = SqlCompany.ReadPointer(copy).Database;
            // The copy gets its own database, so restoring it never touches the live one.
            Assert.NotEqual(db.Database, name);
            using (Db c = CompanyService.OpenCompany(copy))
            {
                Assert.Equal(si.Total, c.ScalarDec("SELECT Total FROM Documents WHERE DocType=? AND DocNo=? AND Status=?", "SI", si.DocNo, "P"));
                Assert.True(c.ArchiveCopy); // the company itself is still here: its restored copy is view-only
            }
            Assert.True(CompanyService.ListCompanies(AppPaths.CompaniesDir).Find(x => x.Path == copy).IsRestoredCopy);
            SqlCompany.DropDatabase(name);
            // The pointer file still exists but its database has been dropped, so opening it must
            // fail.
            var gone = Assert.Throws<DatabaseUnavailableException>(() => SqlCompany.Open(copy));
            Assert.StartsWith("تعذّر فتح قاعدة بيانات الشركة", gone.Message); // SQL error 4060 as SqlCompany.Describe words it

            // A backup whose database no longer matches its fingerprint is refused.
            using (ZipArchive z = ZipFile.Open(b.Path, ZipArchiveMode.Update))
            using (Stream e = z.GetEntry("database.bak").Open()) { e.Seek(0, SeekOrigin.End); e.WriteByte(1); }
            // Appending a single byte to database.bak inside the zip is enough to change its hash.
            Assert.Throws<BusinessException>(() => SqlBackup.Verify(b.Path, db));
        }

        [Fact]
        public void Restore_over_the_live_company_keeps_a_safety_backup_that_rolls_it_back()
        {
            Session s = TestEnv.NewCompany();
            string ptr = s.Db.FilePath;
            DocumentTests.Stocked(s, 10, 1m);
            // The backup holds one document; the second one is stocked after it, so the live
            // company has two.
            BackupInfo b = SqlBackup.Create(s.Db, Path.Combine(TestEnv.Root, "backups"), "admin", "1.0");
            DocumentTests.Stocked(s, 5, 1m);
            // The session's connection is closed before RestoreReplace replaces the database under
            // it.
            s.Db.Dispose();
            string safety = SqlBackup.RestoreReplace(b.Path, ptr, Path.Combine(TestEnv.Root, "safety"), "admin", "1.0");
            // After the restore only the backed-up document remains; the safety backup then brings
            // back both.
            using (Db c = CompanyService.OpenCompany(ptr)) Assert.Equal(1, c.ScalarInt("SELECT COUNT(*) FROM Documents"));
            SqlBackup.RestoreSafetyBackup(safety, SqlCompany.ReadPointer(ptr).Database);
            using (Db c = CompanyService.OpenCompany(ptr)) Assert.Equal(2, c.ScalarInt("SELECT COUNT(*) FROM Documents"));
        }

        [Fact]
        public void Failed_creation_leaves_nothing_and_the_same_company_or_code_is_not_created_twice()
        {
            var req = new NewCompanyRequest
            {
                Code = "F" + System.Guid.NewGuid().ToString("N").Substring(0, 8), NameAr = "شركة فاشلة " + TestEnv.Root, VatNo = "300000000000003",
                City = "الرياض", District = "العليا", Street = "العليا", BuildingNo = "1234", PostalCode = "12345", AdminUser = "admin", AdminPassword = "secret123",
            };
            TestEnv.LicenseFor(req.NameAr, req.VatNo);
            // FailurePoint is static, so the finally block resets it even if the assertion fails;
            // otherwise later creations in other tests would fail too.
            CompanyService.FailurePoint = "create.afterActivity";
            try { Assert.Throws<System.InvalidOperationException>(() => CompanyService.Create(AppPaths.CompaniesDir, req)); }
            finally { CompanyService.FailurePoint = null; }
            // Neither the pointer file nor the database may survive the failed creation.
            Assert.False(File.Exists(Path.Combine(AppPaths.CompaniesDir, req.Code + AppPaths.CompanyExt)));
            using (Db master = SqlCompany.OpenMaster())
                Assert.False(SqlCompany.DatabaseExists(master, SqlCompany.DatabaseNameFor(req.Code)));

            string path = CompanyService.Create(AppPaths.CompaniesDir, req);
            using (Db db = CompanyService.OpenCompany(path)) Assert.Equal(req.Code, CompanyService.Load(db).Code);
            string code = req.Code;
            req.Code = "G" + code;
            // Same name under a new code: the error must name the company.
            Assert.Contains(req.NameAr, Assert.Throws<BusinessException>(() => CompanyService.Create(AppPaths.CompaniesDir, req)).Message);
            req.Code = code;
            req.NameAr += " 2";
            // The licence is renewed for the changed name, so only the repeated code can cause the
            // refusal.
            TestEnv.LicenseFor(req.NameAr, req.VatNo);
            Assert.Contains(req.Code, Assert.Throws<BusinessException>(() => CompanyService.Create(AppPaths.CompaniesDir, req)).Message);
        }
    }
}
