using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Moves an existing customer's company from the earlier version into
    /// SQL Server and proves by reconciliation that the numbers match.
    /// Two ways in: the company's .amdb file or a .ambak backup written by
    /// the earlier version. The licence check happens before anything is
    /// written, a leftover database from an unfinished attempt is removed,
    /// and a second run on the same source does not migrate it twice.
    /// </summary>
    public sealed class MigrationService
    {
        /// <summary>
        /// Outcome of one migration run. Ok is set only when reconciliation found no problems, or
        /// when the same source had already been migrated; Problems counts every mismatch and
        /// unknown table or column.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Pointer;
            public string Database;
            public string ReportFile;
            public int Problems;
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Hex of the SHA-256 of the whole file, e.g. 64 upper-case characters with no dashes. It
        /// is stored in the target as "migration.source" and compared on later runs, so the format
        /// must not change.
        /// </summary>
        static string Sha256(string file)
        {
            using (var fs = File.OpenRead(file))
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "");
        }

        /// <summary>
        /// sourceFile may be a .amdb (the company's live file) or a .ambak
        /// backup written by the earlier version.
        /// </summary>
        public static Result Run(string sourceFile, string companiesDir, string reportDir)
        {
            // Checked before any temporary folder or database exists, so a refused device leaves
            // nothing behind.
            LicenseGate.RequireMainDevice();
            var res = new Result();
            var log = new Action<string>(s => res.Lines.Add(s));

            // Work on a copy: copy first, stamp the copy, convert the copy.
            var work = Path.Combine(Path.GetTempPath(), "almo_mig_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var srcCopy = Path.Combine(work, "source.amdb");
                // Only a .ambak suffix, in any case, is taken as a backup; every other name is
                // treated as a live company file.
                if (sourceFile.EndsWith(".ambak", StringComparison.OrdinalIgnoreCase))
                {
                    // The backup is verified before its company.amdb entry is extracted. If the
                    // entry is missing, GetEntry returns null and the extraction throws.
                    var info = BackupService.Verify(sourceFile);
                    using (var zip = ZipFile.OpenRead(sourceFile))
                        zip.GetEntry("company.amdb").ExtractToFile(srcCopy);
                    log("المصدر: نسخة احتياطية من الإصدار السابق " + Path.GetFileName(sourceFile)
                        + " (تم التحقق منها، " + info.Manifest.CreatedAt + ")");
                }
                else
                {
                    // A .ldb lock file means the earlier program has the
                    // company open; a consistent copy needs it closed.
                    if (File.Exists(Path.ChangeExtension(sourceFile, ".ldb")))
                        throw new BusinessException("ملف الشركة مفتوح حالياً في برنامج المتحدون الأصلي. أغلق البرنامج الأصلي ثم أعد المحاولة (لضمان نسخة متسقة).");
                    // FileShare.Read lets other readers continue but refuses a writer, so the copy
                    // cannot change while it is being made.
                    using (var fsIn = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var fsOut = File.Create(srcCopy)) fsIn.CopyTo(fsOut);
                    log("المصدر: ملف الشركة " + sourceFile + " (قُرئ نسخة فقط؛ لم يُعدَّل الأصل)");
                }
                // The hash is of the working copy as extracted or copied, before the schema
                // upgrade, so the same source always gives the same hash.
                var srcHash = Sha256(srcCopy);
                log("بصمة النسخة المصدر SHA-256: " + srcHash);

                // Bring the temporary copy up to the current schema first, so
                // its shape matches the target.
                int oldv;
                // The copy is opened for writing here because Migrate changes it; the source file
                // itself is never opened for writing.
                using (var old = Db.Open(srcCopy, true, false))
                {
                    oldv = Schema.GetVersion(old);
                    Schema.Migrate(old);
                }
                // The number 36 is written into the log literally and is not read from Schema.
                log("إصدار مخطط المصدر: " + oldv + " → تم ترقيته في النسخة المؤقتة إلى " + 36);

                // Identity comes from the file. Check it against the licence
                // BEFORE writing anything.
                CompanyInfo src;
                using (var source = Db.Open(srcCopy, false, true)) src = CompanyService.Load(source);
                // Licence identity falls back from LegalId to VatNo to CrNo. The first one that is
                // not an empty string is used, and CrNo is used even when it is empty.
                var legal = src.LegalId != "" ? src.LegalId : (src.VatNo != "" ? src.VatNo : src.CrNo);
                LicenseGate.RequireCompany(src.NameAr, legal);
                log("المنشأة: " + src.NameAr + " (" + legal + ") — مطابقة للترخيص ✔");

                // The database name depends only on the company code, or "C" when there is none,
                // so every migration of one company targets the same database.
                var dbName = SqlCompany.DatabaseNameFor((src.Code ?? "C") + "_MIG");

                // Re-entrancy guard — the "click migrate twice" that duplicates.
                using (var master = SqlCompany.OpenMaster())
                {
                    if (SqlCompany.DatabaseExists(master, dbName))
                    {
                        string prior = null;
                        try
                        {
                            using (var d0 = Db.OpenSql(SqlCompany.ConnectionString(dbName), dbName))
                                prior = CompanyService.GetSetting(d0, "migration.source", "");
                        }
                        catch { }
                        // Same source hash plus an existing pointer file means this exact source
                        // was already migrated. The run returns success without copying anything.
                        if (prior == srcHash &&
                            File.Exists(Path.Combine(companiesDir, (src.Code ?? "C") + "_MIG.amsql")))
                        {
                            res.Ok = true;
                            res.Database = dbName;
                            res.Pointer = Path.Combine(companiesDir, (src.Code ?? "C") + "_MIG.amsql");
                            using (var existing = SqlCompany.Open(res.Pointer))
                                CompanyCopies.Decide(existing, res.Pointer, companiesDir, "migrated (already)");
                            log("هذه النسخة المصدر مُرحَّلة مسبقاً إلى " + dbName + " — لا شيء لتكراره.");
                            return Finish(res, reportDir, src);
                        }
                        // A database that has a company pointer, or was stamped as a finished
                        // migration and holds posted documents, is real work and is never dropped
                        // here; one that cannot be read is treated the same way.
                        int posted = 0;
                        try
                        {
                            using (var d = Db.OpenSql(SqlCompany.ConnectionString(dbName), dbName))
                                posted = prior != "" && d.TableExists("Documents")
                                    ? d.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status='P'") : 0;
                        }
                        catch { posted = 1; /* unreadable ≠ expendable */ }
                        // Either a pointer file or a posted document blocks the run. Only a
                        // database with neither is dropped and rebuilt.
                        if (File.Exists(Path.Combine(companiesDir, (src.Code ?? "C") + "_MIG.amsql")) || posted > 0)
                            throw new BusinessException("هذه الشركة رُحّلت من قبل وقاعدة بياناتها " + dbName +
                                " مستخدمة؛ لا يُعاد الترحيل فوقها ولا تُحذف. إن كانت الحاجة لبيانات أحدث من الإصدار السابق فاستشر الدعم الفني.");
                        log("وُجدت قاعدة ترحيل غير مكتملة (" + dbName + ") بلا مستندات مرحّلة — ستُحذف ويُعاد الترحيل.");
                        // No posted work and no pointer: left over from an
                        // earlier attempt.
                        master.ExecuteRaw("ALTER DATABASE [" + dbName.Replace("]", "]]") + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; " +
                                          "DROP DATABASE [" + dbName.Replace("]", "]]") + "]");
                    }
                }

                // Build, copy, verify.
                SqlCompany.CreateDatabase(dbName);
                using (var dst = Db.OpenSql(SqlCompany.ConnectionString(dbName), dbName))
                using (var farSrc = Db.Open(srcCopy, false, true))
                {
                    // The new database is brought to the current schema before copying, so both
                    // sides have the same tables.
                    Schema.Migrate(dst);

                    var conn = dst.SqlConn;
                    // Parents first, so the foreign keys in the target are satisfied.
                    var toCopy = Schema.ParentFirst(farSrc.TableNames().Where(t => t != "SchemaInfo" && !t.StartsWith("MSys")));
                    foreach (var t in toCopy)
                    {
                        // A table that exists only in the source counts as a problem, and its rows
                        // are not copied.
                        if (!dst.TableExists(t)) { log("✖ جدول غير معروف في المصدر: " + t + " (لم يُنسخ)"); res.Problems++; continue; }
                        var dstCols = new HashSet<string>(dst.Query("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=?",
                            r => r.GetString(0), t), StringComparer.OrdinalIgnoreCase);
                        var data = farSrc.Query("SELECT * FROM [" + t + "]");
                        foreach (DataColumn c in data.Columns)
                            if (!dstCols.Contains(c.ColumnName)) { log("✖ عمود غير معروف " + t + "." + c.ColumnName); res.Problems++; }
                        // The rows Schema.Migrate seeded into the new database (settings) give way
                        // to the source's own, which its upgrade wrote too.
                        dst.Execute("DELETE FROM [" + t + "]");
                        // Empty tables skip the bulk copy but still get a row-count check in
                        // Reconcile.
                        if (data.Rows.Count == 0) continue;

                        // KeepIdentity preserves the legacy ids, which every
                        // reference depends on. CheckConstraints re-proves the
                        // ordinary parent-child links.
                        using (var bc = new SqlBulkCopy(conn, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.CheckConstraints, null)
                        { DestinationTableName = "[" + t + "]", BulkCopyTimeout = 600 })
                        {
                            foreach (DataColumn c in data.Columns)
                                if (dstCols.Contains(c.ColumnName)) bc.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                            bc.WriteToServer(data);
                        }
                    }

                    Reconcile(farSrc, dst, res, log);
                    // The source hash is stamped only after a clean reconciliation, so a failed
                    // attempt never looks like a finished one to the re-entrancy check.
                    if (res.Problems == 0)
                    {
                        CompanyService.SetSetting(dst, "migration.source", srcHash);
                        CompanyService.SetSetting(dst, "migration.at", DateTime.Now.ToString("s"));
                        new AuditService(dst).Log(null, "migrate", "Company", null,
                            "from " + Path.GetFileName(sourceFile) + " sha256=" + srcHash);
                    }
                }

                res.Database = dbName;
                // With problems, no pointer is written. The database stays for inspection and,
                // having no source stamp, may be dropped on the next run.
                if (res.Problems == 0)
                {
                    var code = (src.Code ?? "C") + "_MIG";
                    res.Pointer = Path.Combine(companiesDir, code + ".amsql");
                    using (var fresh = Db.OpenSql(SqlCompany.ConnectionString(dbName), dbName))
                        CompanyCopies.Decide(fresh, null, companiesDir,
                            "migrated from " + Path.GetFileName(sourceFile));
                    // The pointer is written last; the re-entrancy check treats its existence as
                    // proof of a real, used migration.
                    SqlCompany.WritePointer(res.Pointer, dbName, code);
                    res.Ok = true;
                    log("✔ اكتمل الترحيل وتمت المطابقة. الشركة متاحة باسم الرمز " + code + ".");
                }
                else
                {
                    log("✖ لم يتم التحويل إلى البيانات المرحّلة بسبب " + res.Problems + " ملاحظة. " +
                        "قاعدة البيانات " + dbName + " محفوظة للفحص فقط؛ بياناتك الأصلية لم تتغير.");
                }
                return Finish(res, reportDir, src);
            }
            finally { try { OleDbConnection.ReleaseObjectPool(); Directory.Delete(work, true); } catch { } }
        }

        /// <summary>The numbers an accountant reconciles with — by comparison, not trust.</summary>
        static void Reconcile(Db src, Db dst, Result res, Action<string> log)
        {
            log("— المطابقة —");
            // Only tables present on both sides are counted; unknown tables were already counted
            // as problems during the copy.
            foreach (var t in src.TableNames().Where(x => x != "SchemaInfo" && !x.StartsWith("MSys") && dst.TableExists(x)))
            {
                int a = src.ScalarInt("SELECT COUNT(*) FROM [" + t + "]");
                int b = dst.ScalarInt("SELECT COUNT(*) FROM [" + t + "]");
                log((a == b ? "✔ " : "✖ ") + "عدد السجلات " + t + ": المصدر " + a + " / الهدف " + b);
                if (a != b) res.Problems++;
            }
            Compare("مجموع المدين في القيود", "SELECT SUM(Debit) FROM JournalEntries", src, dst, res, log);
            Compare("مجموع الدائن في القيود", "SELECT SUM(Credit) FROM JournalEntries", src, dst, res, log);
            Compare("إجماليات المستندات", "SELECT SUM(Total) FROM Documents", src, dst, res, log);
            Compare("ضريبة المستندات", "SELECT SUM(VatTotal) FROM Documents", src, dst, res, log);
            Compare("كميات المخزون (وارد-صادر)", "SELECT SUM(QtyIn-QtyOut) FROM StockMoves", src, dst, res, log);
            Compare("قيمة حركات المخزون", "SELECT SUM(CostAmount) FROM StockMoves", src, dst, res, log);
            // Balance per account is the sum of Debit minus Credit, e.g. 500 debit and 200 credit
            // gives 300.
            var srcBal = src.Query("SELECT AccountId, SUM(Debit-Credit) AS B FROM JournalEntries GROUP BY AccountId",
                r => new { Id = Db.I(r, "AccountId"), B = Db.D(r, "B") }).ToDictionary(x => x.Id, x => x.B);
            var dstBal = dst.Query("SELECT AccountId, SUM(Debit-Credit) AS B FROM JournalEntries GROUP BY AccountId",
                r => new { Id = Db.I(r, "AccountId"), B = Db.D(r, "B") }).ToDictionary(x => x.Id, x => x.B);
            // Only source accounts are checked: an account missing from the target or with a
            // different balance counts, while accounts only in the target are not counted.
            var diffs = srcBal.Where(kv => !dstBal.ContainsKey(kv.Key) || dstBal[kv.Key] != kv.Value).Count();
            log((diffs == 0 ? "✔ " : "✖ ") + "أرصدة " + srcBal.Count + " حساباً متطابقة" + (diffs == 0 ? "" : " — مختلفة: " + diffs));
            // All differing accounts together add one problem, not one per account.
            if (diffs != 0) res.Problems++;

            // Source-side structural facts the accountant must see; they are
            // reported only, not refused or repaired.
            Find("قيود بلا مستند", "SELECT COUNT(*) FROM JournalEntries WHERE DocumentId NOT IN (SELECT Id FROM Documents)", src, log);
            Find("قيود على حساب غير موجود", "SELECT COUNT(*) FROM JournalEntries WHERE AccountId NOT IN (SELECT Id FROM Accounts)", src, log);
            Find("سطور مستندات يتيمة", "SELECT COUNT(*) FROM DocLines WHERE DocumentId NOT IN (SELECT Id FROM Documents)", src, log);
            Find("عملاء/موردون بلا حساب", "SELECT COUNT(*) FROM Parties WHERE AccountId NOT IN (SELECT Id FROM Accounts)", src, log);
            // Posted documents of the types listed here are excluded because they are not expected
            // to have journal entries.
            Find("مستندات مرحّلة بلا قيود (فجوة في السجل المحاسبي)",
                "SELECT COUNT(*) FROM Documents WHERE Status='P' AND DocType NOT IN ('QT','SO','PO','SC','TR') AND Id NOT IN (SELECT DocumentId FROM JournalEntries)", src, log);
            Find("أصناف بأرقام مكررة", "SELECT COUNT(*) FROM (SELECT Code FROM Items GROUP BY Code HAVING COUNT(*)>1) AS x", src, log);
        }

        static void Compare(string what, string sql, Db src, Db dst, Result res, Action<string> log)
        {
            // Both sides run the same SQL text, so it has to be valid on both the OleDb and the
            // SQL Server side.
            decimal a = src.ScalarDec(sql), b = dst.ScalarDec(sql);
            log((a == b ? "✔ " : "✖ ") + what + ": " + Money.F(a) + " / " + Money.F(b));
            if (a != b) res.Problems++;
        }

        static void Find(string what, string sql, Db src, Action<string> log)
        {
            int n;
            // A query that fails on the source is treated as a column it lacks and reports
            // nothing. These findings never add to Problems.
            try { n = src.ScalarInt(sql); } catch { return; /* a column the source lacks; nothing to report */ }
            log((n == 0 ? "✔ لا يوجد: " : "⚠ في المصدر: ") + what +
                (n == 0 ? "" : " = " + n + " (نُقلت كما هي دون تعديل؛ تتطلب قراراً من المحاسب)"));
        }

        static Result Finish(Result res, string reportDir, CompanyInfo c)
        {
            Directory.CreateDirectory(reportDir);
            // The timestamp down to the second keeps reports from separate runs from overwriting
            // each other.
            res.ReportFile = Path.Combine(reportDir, "تقرير-الترحيل-" + AppPaths.SafeFileName(c.Code ?? "company")
                           + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt");
            File.WriteAllText(res.ReportFile,
                "تقرير ترحيل المتحدون إلى SQL Server\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) +
                "\r\n\r\n" + string.Join("\r\n", res.Lines) +
                "\r\n\r\nملاحظة: الإصداران لا يتزامنان تلقائياً؛ أي عمليات تُسجَّل في الإصدار السابق بعد هذه النسخة " +
                "لا تنتقل إلا بترحيل جديد.\r\n", new UTF8Encoding(true));
            return res;
        }
    }
}
