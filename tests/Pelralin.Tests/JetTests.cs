/*
 * Creates companies stored in the Jet format, posts a small set of documents, backs them up, and
 * migrates the file or the backup into SQL Server, comparing both copies query by query. Make
 * switches storage through the process-wide PELRALIN_STORAGE variable only around creation and
 * backup, and first licenses each company by name and VAT number. The refusal tests check that
 * migration stops without a matching licence, on a sub-device licence, or with an unreadable
 * source.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    /// <summary>PELRALIN_STORAGE is process-wide: these tests run on their own.</summary>
    [CollectionDefinition("Jet", DisableParallelization = true)]
    public class JetCollection { }

    /// <summary>A company kept in a Jet file (the Jet stand-in), and its migration into SQL Server.</summary>
    [Collection("Jet")]
    public class JetTests
    {
        const string Pwd = "secret123", Vat = "300000000000003";

        /// <summary>
        /// Holds the code, name and paths of one created company, with the id of its posted
        /// invoice.
        /// </summary>
        sealed class JetCompany { public string Code, Name, Path, Backup; public int Invoice; }

        /// <summary>With PELRALIN_STORAGE=jet: a licensed new company, opening stock and a posted credit invoice,
        /// then a .ambak backup (Create verifies it).</summary>
        static JetCompany Make()
        {
            // A random tag keeps company codes and names distinct between tests.
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            var c = new JetCompany { Code = "J" + tag, Name = "شركة جت " + tag };
            // The licence names this company, which the refusal test below shows migration
            // requires.
            TestEnv.LicenseFor(c.Name, Vat);
            Environment.SetEnvironmentVariable("PELRALIN_STORAGE", "jet");
            try
            {
                c.Path = CompanyService.Create(Path.Combine(TestEnv.Root, "jet"), new NewCompanyRequest
                {
                    Code = c.Code, NameAr = c.Name, VatNo = Vat, City = "الرياض", District = "العليا",
                    Street = "طريق الملك فهد", BuildingNo = "1234", PostalCode = "12211", AdminPassword = Pwd
                });
                using (Db db = CompanyService.OpenCompany(c.Path))
                {
                    Session s = new UserService(db).Login("admin", Pwd, CompanyService.Load(db));
                    int piece = new MasterService(s).Units().First().Id;
                    int item = new ItemService(s).Save(new Item { Code = "1001", NameAr = "قلم", NameEn = "Pen", BaseUnitId = piece, ItemType = "S",
                        VatRate = 15m, SalePrice = 2.5m, Units = { new ItemUnit { UnitId = piece, Factor = 1, IsBase = true, SalePrice = 2.5m } } });
                    int cust = new PartyService(s).Save(new Party { Kind = "C", NameAr = "عميل", NameEn = "Customer", Mobile = "0500000001" });
                    var d = new DocumentService(s);
                    Document os = d.NewDraft("OS");
                    // Opening stock of 100 at 1.2 gives the item quantity and a cost before the
                    // sale.
                    os.Lines.Add(new DocLine { ItemId = item, UnitId = piece, Factor = 1, Qty = 100, UnitPrice = 1.2m });
                    d.SaveAndPost(os);
                    Document si = d.NewDraft("SI"); si.PartyId = cust; si.PayMode = "R";
                    // A PayMode R sale of 3 at 2.875, whose posted total is checked as 8.63: 3 ×
                    // 2.875 = 8.625.
                    si.Lines.Add(new DocLine { ItemId = item, UnitId = piece, Factor = 1, Qty = 3, GrossPrice = 2.875m, VatRate = 15 });
                    c.Invoice = d.SaveAndPost(si);
                }
                c.Backup = BackupService.Create(c.Path, Path.Combine(TestEnv.Root, "jet-backups"), "admin").Path;
            }
            finally { Environment.SetEnvironmentVariable("PELRALIN_STORAGE", null); }
            return c;
        }

        static List<string> Rows(Db db, string sql)
        {
            return db.Query(sql, delegate(IDataRecord r)
            {
                var v = new string[r.FieldCount];
                for (int i = 0; i < v.Length; i++)
                    v[i] = r[i] is decimal ? ((decimal)r[i]).ToString("0.####", CultureInfo.InvariantCulture) : Convert.ToString(r[i], CultureInfo.InvariantCulture);
                // Each row becomes one pipe-joined string, and the rows keep the order set by the
                // query's ORDER BY.
                return string.Join("|", v);
            });
        }

        /// <summary>Migrates the source and checks the new SQL company against the Jet file: ledger, parties, items, documents.</summary>
        static void MigratesAndMatches(JetCompany c, string source)
        {
            MigrationService.Result r = MigrationService.Run(source, Path.Combine(TestEnv.Root, "migrated"), Path.Combine(TestEnv.Root, "reports"));
            // The migration's own lines become the failure message.
            Assert.True(r.Ok, string.Join(Environment.NewLine, r.Lines));
            Assert.Equal(0, r.Problems);
            Assert.True(File.Exists(r.ReportFile));
            using (Db jet = Db.Open(c.Path, true, true, false))
            using (Db sql = SqlCompany.Open(r.Pointer))
                foreach (string q in new[] {
                    "SELECT AccountId, SUM(Debit) AS D, SUM(Credit) AS C FROM JournalEntries GROUP BY AccountId ORDER BY AccountId",
                    "SELECT Id, Kind, Code, NameAr, AccountId FROM Parties ORDER BY Id",
                    "SELECT Id, Code, NameAr, SalePrice, AvgCost FROM Items ORDER BY Id",
                    "SELECT Id, DocType, DocNo, Status, Total, VatTotal FROM Documents ORDER BY Id" })
                    Assert.Equal(Rows(jet, q), Rows(sql, q));
        }

        static bool Migrated(string code)
        {
            // Checks the master database for a database whose name is derived from the company
            // code with _MIG.
            using (Db m = SqlCompany.OpenMaster()) return SqlCompany.DatabaseExists(m, SqlCompany.DatabaseNameFor(code + "_MIG"));
        }

        [Fact]
        public void Jet_company_is_created_posted_and_backed_up()
        {
            JetCompany c = Make();
            Assert.EndsWith(".amdb", c.Path);
            using (Db db = Db.Open(c.Path, true, true, false))
            {
                Assert.False(db.IsSql);
                Assert.Equal("P", Convert.ToString(db.Scalar("SELECT Status FROM Documents WHERE Id=?", c.Invoice)));
                // The total is 3 × 2.875 = 8.625, stored as 8.63.
                Assert.Equal(8.63m, db.ScalarDec("SELECT Total FROM Documents WHERE Id=?", c.Invoice));
            }
            BackupInfo b = BackupService.Verify(c.Backup);
            // The backup holds two documents: the opening stock and the invoice.
            Assert.Equal(2, b.Manifest.RowCounts["Documents"]);
        }

        [Fact]
        public void Jet_company_file_migrates_to_sql()
        {
            JetCompany c = Make();
            MigratesAndMatches(c, c.Path);
        }

        [Fact]
        public void Jet_backup_migrates_to_sql()
        {
            JetCompany c = Make();
            MigratesAndMatches(c, c.Backup);
        }

        [Fact]
        public void Migration_refuses_a_company_the_licence_does_not_name()
        {
            JetCompany c = Make();
            // Replaces the licence with one for a different name and VAT number before migrating.
            TestEnv.LicenseFor("منشأة أخرى", "399999999999993");
            Assert.Throws<LicenseRequiredException>(delegate { MigrationService.Run(c.Path, Path.Combine(TestEnv.Root, "migrated"), Path.Combine(TestEnv.Root, "reports")); });
            // The refusal leaves no migrated database behind.
            Assert.False(Migrated(c.Code));
        }

        [Fact]
        public void Migration_refuses_on_a_sub_device()
        {
            TestEnv.LicenseFor("شركة فرعية", Vat, LicenseFile.RoleSub);
            // The source path is never created, so the expected error is the licence refusal, not
            // a file error.
            Assert.Throws<LicenseRequiredException>(delegate { MigrationService.Run(Path.Combine(TestEnv.Root, "absent.amdb"), Path.Combine(TestEnv.Root, "migrated"), Path.Combine(TestEnv.Root, "reports")); });
        }

        [Fact]
        public void Migration_refuses_an_unreadable_source()
        {
            TestEnv.LicenseFor("شركة", Vat);
            string dir = Path.Combine(TestEnv.Root, "junk");
            Directory.CreateDirectory(dir);
            string amdb = Path.Combine(dir, "junk.amdb"), ambak = Path.Combine(dir, "junk.ambak");
            File.WriteAllText(amdb, "not a company file");
            File.WriteAllText(ambak, "not a backup");
            // Garbage in the company file surfaces as some DbException subclass, hence ThrowsAny;
            // garbage in the backup surfaces as a BusinessException.
            Assert.ThrowsAny<DbException>(delegate { MigrationService.Run(amdb, Path.Combine(TestEnv.Root, "migrated"), Path.Combine(TestEnv.Root, "reports")); });
            Assert.Throws<BusinessException>(delegate { MigrationService.Run(ambak, Path.Combine(TestEnv.Root, "migrated"), Path.Combine(TestEnv.Root, "reports")); });
        }
    }
}
