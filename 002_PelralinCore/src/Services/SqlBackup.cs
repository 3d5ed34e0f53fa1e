/*
 * Packs a SQL Server company database into a ZIP archive holding a native backup and a JSON
 * manifest, checks such archives, and restores them either as a new database or over the database
 * in use; a small helper also computes the deadline for sales notes. Create checks free space,
 * backs up into the staging folder, writes the manifest, zips under a .partial name, renames the
 * file and then re-reads it through Verify. Each restore path reads the manifest, extracts the
 * .bak into staging, compares its SHA-256 and runs RESTORE VERIFYONLY before RestoreInto or
 * ReplaceFromBak writes the data. RestoreReplace first calls Create for a safety backup and
 * returns that backup's path, which RestoreSafetyBackup can later roll back to.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Services
{
    /// <summary>SQL Server backup: a ZIP holding the native .bak (COPY_ONLY so we never break the
    /// customer's backup chain) plus a manifest.json with the SHA-256 and the current-company guard.</summary>
    public static class SqlBackup
    {
        /// <summary>
        /// Extension given to finished archives; the name-collision loop in Create appends it again
        /// after adding a numeric suffix.
        /// </summary>
        public const string Ext = ".amsbak";
        /// <summary>
        /// Written into the manifest as App, used as the native backup set NAME, and used as the
        /// ProgramData subfolder of the default staging path, so ReadManifest accepts only archives
        /// stamped with this value.
        /// </summary>
        public const string App = "PelralinSQL";

        /// <summary>Scratch area for .bak files. SQL Server's service account (LocalService or a
        /// gMSA) cannot touch %TEMP%, so we stage under ProgramData which it can write to - that is
        /// exactly what BACKUP DATABASE needs before it moves the file into place.</summary>
        public static string StagingOverride;

        public static string StagingDir
        {
            get
            {
                // The precedence is the in-process override, then the PELRALIN_SQL_STAGING
                // variable, then the ProgramData folder.
                if (!string.IsNullOrEmpty(StagingOverride)) return StagingOverride;
                // Any non-empty value of this environment variable replaces the ProgramData
                // default for every staging use: backup, verify, restore extraction and the
                // restore-time checks.
                var env = Environment.GetEnvironmentVariable("PELRALIN_SQL_STAGING");
                if (!string.IsNullOrEmpty(env)) return env;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), App, "BackupStaging");
            }
        }

        static string Bracket(string name)
        {
            // Quotes a SQL identifier by doubling each closing bracket, e.g. a]b becomes [a]]b];
            // null becomes [], which SQL Server rejects as an identifier.
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Produces 64 uppercase hex characters with no dashes; every integrity check compares
        /// strings produced by this same method, so the comparison is an exact string match.
        /// </summary>
        static string Sha256(string file)
        {
            using (var fs = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        static Dictionary<string, int> Counts(Db db)
        {
            var c = new Dictionary<string, int>();
            // One COUNT(*) per table name, keyed by name; a repeated name would overwrite the
            // earlier count rather than add a second entry.
            foreach (var t in db.TableNames()) c[t] = db.ScalarInt("SELECT COUNT(*) FROM " + Bracket(t));
            return c;
        }

        /// <summary>Checks that the destination is ready, writable and has enough free space.</summary>
        public static void CheckDestination(string destDir, long neededBytes)
        {
            // Fails fast on a blank path, before any drive lookup.
            if (string.IsNullOrWhiteSpace(destDir)) throw new BusinessException("لم يتم تحديد مجلد النسخ الاحتياطي.");
            var root = Path.GetPathRoot(Path.GetFullPath(destDir));
            DriveInfo di = null;
            // An invalid root makes the DriveInfo constructor throw; that is swallowed so it falls
            // into the same not-ready error as an unplugged drive.
            try { di = new DriveInfo(root); } catch { }
            if (di == null || !di.IsReady) throw new BusinessException("وحدة التخزين " + root + " غير متصلة أو غير جاهزة. وصّل القرص (مثل القرص الاحتياطي D:) أو اختر مجلداً آخر للنسخ الاحتياطي.");
            try
            {
                Directory.CreateDirectory(destDir);
                // A GUID-named probe file proves actual write permission, which the existence of
                // the folder alone does not; it is deleted right away.
                var probe = Path.Combine(destDir, ".almo_write_test_" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            }
            catch (UnauthorizedAccessException) { throw new BusinessException("لا توجد صلاحية للكتابة في " + destDir + ". اختر مجلداً آخر أو امنح صلاحية الكتابة."); }
            catch (IOException ex) { throw new BusinessException("تعذّرت الكتابة في " + destDir + ": " + ex.Message); }
            // di is non-null here because of the earlier throw; neededBytes of zero or less skips
            // the space check, otherwise 50 MB of headroom is added, e.g. 200 MB needed requires
            // at least 250 MB free.
            if (neededBytes > 0 && di.AvailableFreeSpace < neededBytes + 50L * 1024 * 1024)
                throw new BusinessException("المساحة المتاحة في " + root + " غير كافية (المتاح " + (di.AvailableFreeSpace / 1048576) + " م.ب، المطلوب تقريباً " + (neededBytes / 1048576 + 50) + " م.ب).");
        }

        /// <summary>
        /// Returns the result of Verify on the finished archive, so a successful return means the
        /// file on disk was re-read and its hash matched.
        /// </summary>
        public static BackupInfo Create(Db db, string destDir, string userName, string appVersion)
        {
            // Only SQL Server companies have a native BACKUP DATABASE to call.
            if (!db.IsSql) throw new InvalidOperationException("SQL Server company expected");
            var info = CompanyService.Load(db);
            // Rough size of the database (used ~= data files pages).
            var dbSize = Convert.ToInt64(db.ScalarRaw("SELECT CAST(SUM(size) AS bigint)*8192 FROM sys.database_files") ?? 0L);
            // When staging shares the destination drive, that drive holds the .bak and the archive at once.
            var sameDrive = string.Equals(Path.GetPathRoot(Path.GetFullPath(destDir)),
                Path.GetPathRoot(Path.GetFullPath(StagingDir)), StringComparison.OrdinalIgnoreCase);
            // When staging and destination share a drive, both the .bak and the archive sit there
            // at once, so the estimate is doubled: a 1 GB database needs 2 GB plus the 50 MB
            // headroom.
            CheckDestination(destDir, sameDrive ? dbSize * 2 : dbSize);
            // On separate drives, the staging drive only has to hold the .bak.
            if (!sameDrive) CheckDestination(StagingDir, dbSize);
            Directory.CreateDirectory(StagingDir);
            // A GUID in the name keeps concurrent backups of the same database from colliding in
            // the shared staging folder.
            var bak = Path.Combine(StagingDir, db.Database + "_" + Guid.NewGuid().ToString("N") + ".bak");
            try
            {
                // INIT and FORMAT overwrite any backup media already in the target file; CHECKSUM
                // makes SQL Server validate page checksums while writing; the disk path is passed
                // as a parameter, while the database name is inlined through Bracket.
                db.Execute("BACKUP DATABASE " + Bracket(db.Database) + " TO DISK=? WITH COPY_ONLY, CHECKSUM, INIT, FORMAT, NAME='" + App + "'", bak);

                // The hash and size are taken from the staged .bak itself; Verify and every
                // restore path later compare the extracted database.bak against this Sha256.
                var m = new Manifest
                {
                    AppVersion = appVersion,
                    CompanyCode = info.Code,
                    CompanyName = info.NameAr,
                    LegalId = info.LegalId,
                    CompanyUid = info.CompanyUid,
                    CreatedAt = DateTime.Now.ToString("s"),
                    CreatedBy = userName ?? "",
                    SchemaVersion = Schema.GetVersion(db),
                    RowCounts = Counts(db),
                    Database = db.Database,
                    SqlVersion = Convert.ToString(db.ScalarRaw("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(40))")),
                    Sha256 = Sha256(bak),
                    BakBytes = new FileInfo(bak).Length
                };
                // Re-check the destination now that the real .bak size is known.
                CheckDestination(destDir, m.BakBytes);

                // Readable name: CompanyCode_YYYYMMDD_HHmmss.
                var fileName = AppPaths.SafeFileName(string.IsNullOrEmpty(info.Code) ? "company" : info.Code)
                             + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + Ext;
                // Example of the loop: if CODE_stamp.amsbak exists, CODE_stamp_1.amsbak is tried
                // next, then CODE_stamp_2.amsbak, until a free name is found.
                var dir = destDir;
                var target = Path.Combine(dir, fileName);
                var n = 1;
                // Never clobber a backup made in the same second: pick a new name.
                while (File.Exists(target))
                {
                    target = Path.Combine(dir, Path.GetFileNameWithoutExtension(fileName) + "_" + n + Ext);
                    n++;
                }
                // Build under a sidecar name, rename on success: a process that dies mid-zip
                // leaves a visible .partial, never a half-file shaped like a real backup.
                var part = target + ".partial";
                try
                {
                    // CreateNew throws IOException if a .partial of that name already exists; the
                    // catch below then tries to delete it and reports the save as failed.
                    using (var fs = new FileStream(part, FileMode.CreateNew))
                    using (var arc = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        // The entry names database.bak and manifest.json are the ones
                        // ReadManifest, Verify and ExtractBak look up, so renaming either breaks
                        // reading.
                        arc.CreateEntryFromFile(bak, "database.bak", CompressionLevel.Optimal);
                        var e = arc.CreateEntry("manifest.json");
                        // UTF-8 without a byte-order mark; ReadManifest reads the entry back as
                        // UTF-8.
                        using (var sw = new StreamWriter(e.Open(), new System.Text.UTF8Encoding(false)))
                            sw.Write(new JavaScriptSerializer().Serialize(m));
                    }
                    // Move fails if the target name appeared after the collision loop ran; that
                    // IOException takes the same cleanup path as a zip failure.
                    File.Move(part, target);
                }
                catch (IOException ex) { try { File.Delete(part); } catch { } throw new BusinessException("فشل حفظ النسخة الاحتياطية في " + destDir + ": " + ex.Message + " — لم تُحفظ أي نسخة."); }
                // Round-trip check on the finished FILE (zip structure + bak SHA): proves
                // the disk content, not the bytes we passed in.
                return Verify(target, db);
            }
            finally
            {
                // The staged .bak is removed whether the backup succeeded or threw; a failed
                // delete is ignored so it cannot mask the real outcome.
                try { if (File.Exists(bak)) File.Delete(bak); } catch { }
            }
        }

        /// <summary>
        /// Checks run in order: manifest entry present, then the older-format marker, then App,
        /// Format and the database.bak entry; any miss becomes a BusinessException rather than a
        /// null return.
        /// </summary>
        public static Manifest ReadManifest(string file)
        {
            using (var arc = ZipFile.OpenRead(file))
            {
                var e = arc.GetEntry("manifest.json");
                if (e == null) throw new BusinessException("الملف ليس نسخة احتياطية للمتحدون.");
                string json;
                using (var sr = new StreamReader(e.Open(), System.Text.Encoding.UTF8)) json = sr.ReadToEnd();
                var m = new JavaScriptSerializer().Deserialize<Manifest>(json);
                // An archive stamped App Pelralin that carries company.amdb is rejected with its
                // own message before the general format check can reject it.
                if (m != null && m.App == "Pelralin" && arc.GetEntry("company.amdb") != null)
                    throw new BusinessException("هذه نسخة احتياطية من الإصدار السابق (ملف Jet). لا تُستعاد مباشرة؛ استخدم \"ترحيل بيانات من الإصدار السابق\" لتحويلها إلى قاعدة SQL Server.");
                // Format must equal the default written by Manifest, so changing one without the
                // other makes every archive unreadable.
                if (m == null || m.App != App || m.Format != "sqlbak1" || arc.GetEntry("database.bak") == null)
                    throw new BusinessException("صيغة النسخة الاحتياطية غير معروفة.");
                return m;
            }
        }

        /// <summary>
        /// Extracts database.bak to a GUID-named staging file, checks its hash, then optionally
        /// asks SQL Server to verify it; a null or non-SQL connection leaves the level at sha256.
        /// </summary>
        public static BackupInfo Verify(string file, Db anyConnection)
        {
            var m = ReadManifest(file);
            Directory.CreateDirectory(StagingDir);
            var tmp = Path.Combine(StagingDir, "verify_" + Guid.NewGuid().ToString("N") + ".bak");
            try
            {
                using (var arc = ZipFile.OpenRead(file))
                    arc.GetEntry("database.bak").ExtractToFile(tmp);
                // This check needs no server connection and runs first, so a corrupt archive never
                // reaches SQL Server.
                if (Sha256(tmp) != m.Sha256) throw new BusinessException("النسخة الاحتياطية تالفة (بصمة SHA-256 غير مطابقة).");
                // The resulting level is sha256, sha256+sqlverify, or sha256 (sql verify needs
                // admin).
                var level = "sha256";
                if (anyConnection != null && anyConnection.IsSql)
                {
                    // RESTORE VERIFYONLY is best-effort: it needs rights a company account may
                    // lack. The SHA-256 comparison above already checks the file we wrote, so
                    // degrade gracefully instead of aborting the backup.
                    try
                    {
                        anyConnection.Execute("RESTORE VERIFYONLY FROM DISK=? WITH CHECKSUM", tmp);
                        level = "sha256+sqlverify";
                    }
                    catch (SqlException ex)
                    {
                        // Only these error numbers are taken as missing rights and lower the
                        // level; any other SqlException becomes a BusinessException, and other
                        // exception types pass through unchanged.
                        if (ex.Number == 262 || ex.Number == 229 || ex.Number == 3110 ||
                            ex.Number == 916 || ex.Number == 3201) level = "sha256 (sql verify needs admin)";
                        else throw new BusinessException("فشل التحقق من النسخة الاحتياطية بواسطة SQL Server: " + ex.Message);
                    }
                }
                // Size is the length of the archive, not of the inner .bak; the manifest is copied
                // field by field into the public BackupManifest type.
                return new BackupInfo
                {
                    Path = file, Size = new FileInfo(file).Length, VerifyLevel = level,
                    Manifest = new BackupManifest { App = m.App, AppVersion = m.AppVersion, CompanyCode = m.CompanyCode,
                        CompanyName = m.CompanyName, CreatedAt = m.CreatedAt, CreatedBy = m.CreatedBy, Sha256 = m.Sha256,
                        SchemaVersion = m.SchemaVersion, RowCounts = m.RowCounts }
                };
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        /// <summary>Extracts the .bak out of the archive into the staging folder.</summary>
        static string ExtractBak(string file)
        {
            // The caller owns the returned file and must delete it; the GUID name keeps
            // ExtractToFile from finding an existing file and throwing.
            Directory.CreateDirectory(StagingDir);
            var tmp = Path.Combine(StagingDir, "restore_" + Guid.NewGuid().ToString("N") + ".bak");
            using (var arc = ZipFile.OpenRead(file)) arc.GetEntry("database.bak").ExtractToFile(tmp);
            return tmp;
        }

        /// <summary>Restores the .bak into a fresh database.</summary>
        static void RestoreInto(Db master, string bak, string targetDb, bool replace)
        {
            // Lists the backup's logical files in the order the backup records them, with Type L
            // marking log files.
            var logical = master.Query("RESTORE FILELISTONLY FROM DISK=?", r => new { Logical = Convert.ToString(r["LogicalName"]), Type = Convert.ToString(r["Type"]) }, bak);
            var dataDir = Convert.ToString(master.ScalarRaw("SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS nvarchar(400))"));
            var logDir = Convert.ToString(master.ScalarRaw("SELECT CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS nvarchar(400))"));
            var moves = new List<string>(); var args = new List<object> { bak };
            var i = 0;
            foreach (var f in logical)
            {
                // The counter i covers all files, not each type separately: for target X with a
                // data file then a log file, this gives X.mdf and X_log1.ldf, and a second data
                // file would become X_2.mdf.
                var path = Path.Combine(f.Type == "L" ? logDir : dataDir, targetDb + (f.Type == "L" ? "_log" + (i == 0 ? "" : i.ToString()) + ".ldf" : (i == 0 ? "" : "_" + i) + ".mdf"));
                moves.Add("MOVE ? TO ?"); args.Add(f.Logical); args.Add(path);
                i++;
            }
            // Without replace, the restore fails if the target database already exists;
            // RestoreAsNew relies on that after picking a free name.
            master.Execute("RESTORE DATABASE " + Bracket(targetDb) + " FROM DISK=? WITH CHECKSUM, " + string.Join(", ", moves)
                + (replace ? ", REPLACE" : "") + ", RECOVERY", args.ToArray());
        }

        /// <summary>Restore as a NEW database - never touches the one in use.</summary>
        public static string RestoreAsNew(string file, string companiesDir)
        {
            // The licence is checked twice: once against the manifest's name and legal id, and
            // again after restore against the Company row actually inside the data.
            var m = ReadManifest(file);
            if (m.SchemaVersion > Schema.CurrentVersion) throw new BusinessException("النسخة الاحتياطية من إصدار أحدث من البرنامج. حدّث البرنامج أولاً.");
            LicenseGate.RequireCompany(m.CompanyName, m.LegalId);
            var bak = ExtractBak(file);
            try
            {
                // Keeps at most six characters of the company code, e.g. ABCDEFGH becomes ABCDEF,
                // then adds -R and a timestamp to the second.
                var folder = m.CompanyCode ?? "C"; if (folder.Length > 6) folder = folder.Substring(0, 6);
                var code = AppPaths.SafeFileName(folder + "-R" + DateTime.Now.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
                string db;
                using (var master = SqlCompany.OpenMaster())
                {
                    db = SqlCompany.DatabaseNameFor(code); var n = 2;
                    // If the name is taken, suffixes _2, _3 and so on are tried until SQL Server
                    // reports no such database.
                    while (SqlCompany.DatabaseExists(master, db)) { db = SqlCompany.DatabaseNameFor(code) + "_" + n; n++; }
                    // The hash and VERIFYONLY checks run before anything is created, so a bad
                    // archive leaves no partial database behind.
                    if (Sha256(bak) != m.Sha256) throw new BusinessException("النسخة الاحتياطية تالفة (بصمة SHA-256 غير مطابقة).");
                    master.Execute("RESTORE VERIFYONLY FROM DISK=? WITH CHECKSUM", bak);
                    RestoreInto(master, bak, db, false);
                }
                // Access is granted only after the restore, since the database does not exist
                // before it.
                SqlCompany.GrantAppAccess(db);

                // The pointer file is written only after migration, the licence check and the
                // updates below have all succeeded.
                var ptr = Path.Combine(companiesDir, code + ".amsql");
                using (var dbx = Db.OpenSql(SqlCompany.ConnectionString(db), db, null))
                {
                    // Migration brings an older backup's schema up to the current version; newer
                    // schemas were already rejected above.
                    Schema.Migrate(dbx);
                    Zatca.ZatcaIssuer.AfterRestore(dbx);
                    var info = CompanyService.Load(dbx);
                    LicenseGate.RequireCompany(info.NameAr, info.LegalId);
                    // The UPDATE has no WHERE clause, so every Company row takes the new code.
                    dbx.Execute("UPDATE Company SET Code=?", code);
                    new AuditService(dbx).Log(null, "restore", "Company", null, Path.GetFileName(file) + " restored as new " + db);
                    CompanyCopies.Decide(dbx, null, companiesDir, "restored as new from " + Path.GetFileName(file));
                }
                SqlCompany.WritePointer(ptr, db, code);
                return ptr;
            }
            finally { try { File.Delete(bak); } catch { } }
        }

        /// <summary>Restore over the DATABASE IN USE. A safety backup is taken first - always.</summary>
        public static string RestoreReplace(string file, string pointerFile, string safetyDir, string userName, string appVersion)
        {
            // A newer-schema check on the manifest happens before anything is touched; the staging
            // copy is checked again below against the schema it actually contains.
            var m = ReadManifest(file);
            if (m.SchemaVersion > Schema.CurrentVersion) throw new BusinessException("النسخة الاحتياطية من إصدار أحدث من البرنامج. حدّث البرنامج أولاً.");
            LicenseGate.RequireCompany(m.CompanyName, m.LegalId);
            // A demo-only licence may not restore over a real company.
            bool isFork;
            // The archive flag is read from the live database before it is overwritten and
            // reapplied after the restore.
            using (var probe = SqlCompany.Open(pointerFile))
            {
                isFork = CompanyCopies.IsArchive(probe);
                var k = CompanyService.Load(probe);
                // Under OwnerMode, only the demo company may be restored over.
                if (OwnerMode.Active && !OwnerMode.IsDemoCompany(k.NameAr, k.LegalId))
                    throw new LicenseRequiredException("ترخيص هذا الجهاز للتجربة فقط ولا يعمل على هذه الشركة.");
            }

            var p = SqlCompany.ReadPointer(pointerFile);
            string safety;
            // The safety backup is a full Create, including its Verify, run before the live
            // database is touched; if it fails, no restore happens.
            using (var live = SqlCompany.Open(pointerFile))
                safety = Create(live, safetyDir, userName, appVersion).Path;
            var bak = ExtractBak(file);
            // The staging name is derived from the live database name; a leftover staging database
            // from an earlier run is dropped first.
            var stg = p.Database + "_staging";
            try
            {
                using (var master = SqlCompany.OpenMaster())
                {
                    if (Sha256(bak) != m.Sha256) throw new BusinessException("النسخة الاحتياطية تالفة (بصمة SHA-256 غير مطابقة).");
                    master.Execute("RESTORE VERIFYONLY FROM DISK=? WITH CHECKSUM", bak);
                    if (SqlCompany.DatabaseExists(master, stg)) master.ExecuteRaw("ALTER DATABASE " + Bracket(stg) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE " + Bracket(stg));
                    // Restoring to staging first lets the licence and schema versions of the real
                    // content be checked while the live database is still intact.
                    RestoreInto(master, bak, stg, false);
                }
                // Verify the staging copy before putting it in place.
                using (var ds = Db.OpenSql(SqlCompany.ConnectionString(stg), stg, null))
                {
                    var k = CompanyService.Load(ds);
                    LicenseGate.RequireCompany(k.NameAr, k.LegalId);
                    if (Schema.GetVersion(ds) > Schema.CurrentVersion) throw new BusinessException("النسخة الاحتياطية من إصدار أحدث من البرنامج.");
                    // Each edition schema track in the backup must be no newer than the latest
                    // version this build knows.
                    foreach (var tr in EditionModules.EditionRegistry.SchemaTracks)
                        if (Schema.TrackVersion(ds, tr.Key) > tr.Latest) throw new BusinessException("النسخة الاحتياطية من إصدار أحدث من البرنامج (" + tr.Key + ").");
                }
                // Pooled connections to the live database would otherwise stay open and block it
                // from going single-user.
                SqlConnection.ClearAllPools();
                using (var master = SqlCompany.OpenMaster())
                {
                    master.ExecuteRaw("ALTER DATABASE " + Bracket(stg) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE " + Bracket(stg));
                    // The same extracted .bak that passed the staging checks is what overwrites
                    // the live database.
                    ReplaceFromBak(master, bak, p.Database);
                }
                SqlCompany.GrantAppAccess(p.Database);
                using (var dbx = SqlCompany.Open(pointerFile))
                {
                    Schema.Migrate(dbx);
                    Zatca.ZatcaIssuer.AfterRestore(dbx);
                    new AuditService(dbx).Log(null, "restore", "Company", null, Path.GetFileName(file) + " by " + userName + "; safety=" + Path.GetFileName(safety));
                    // An archived copy stays archived after being restored over.
                    CompanyCopies.SetArchive(dbx, isFork, "restored over: the company keeps its own state");
                }
                // The safety archive's path is returned so the caller can roll back with
                // RestoreSafetyBackup.
                return safety;
            }
            finally { try { File.Delete(bak); } catch { } }
        }

        /// <summary>Overwrites a database in place from a .bak: each file of the backup is moved,
        /// in order, onto the live database's own data and log files, so WITH REPLACE keeps the
        /// existing file locations.</summary>
        static void ReplaceFromBak(Db master, string bak, string database)
        {
            // ROLLBACK IMMEDIATE disconnects every other session; the finally below always
            // attempts to return the database to MULTI_USER, even if the restore fails.
            master.ExecuteRaw("ALTER DATABASE " + Bracket(database) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE");
            try
            {
                // The live database's current physical files become the targets, so the data lands
                // where the existing files already are.
                var files = master.Query("SELECT name, physical_name FROM sys.master_files WHERE database_id=DB_ID(?)",
                    r => new { Name = Convert.ToString(r[0]), P = Convert.ToString(r[1]) }, database);
                var logical = master.Query("RESTORE FILELISTONLY FROM DISK=?", r => new { Logical = Convert.ToString(r["LogicalName"]), Type = Convert.ToString(r["Type"]) }, bak);
                var moves = new List<string>(); var args = new List<object> { bak };
                var di = 0; var li = 0;
                // Files are split into data and log only by the .ldf extension of their physical
                // path.
                var dataFiles = files.FindAll(f => !f.P.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase));
                var logFiles = files.FindAll(f => f.P.EndsWith(".ldf", StringComparison.OrdinalIgnoreCase));
                foreach (var f in logical)
                {
                    // Backup files are paired in order with live files of the same kind: a backup
                    // with one data and one log file onto a live database with one .mdf and one
                    // .ldf maps one-to-one, while a second backup data file with no live match
                    // gets null.
                    var target = f.Type == "L" ? (li < logFiles.Count ? logFiles[li++].P : null) : (di < dataFiles.Count ? dataFiles[di++].P : null);
                    if (target == null) throw new BusinessException("بنية ملفات النسخة لا تطابق قاعدة البيانات الحالية؛ استخدم \"استعادة كشركة جديدة\".");
                    moves.Add("MOVE ? TO ?"); args.Add(f.Logical); args.Add(target);
                }
                master.Execute("RESTORE DATABASE " + Bracket(database) + " FROM DISK=? WITH CHECKSUM, " + string.Join(", ", moves) + ", REPLACE, RECOVERY", args.ToArray());
            }
            finally { try { master.ExecuteRaw("ALTER DATABASE " + Bracket(database) + " SET MULTI_USER"); } catch { } }
        }

        /// <summary>Rolls a database back to a safety backup: verified, then overwritten in place.</summary>
        public static void RestoreSafetyBackup(string file, string database)
        {
            var m = ReadManifest(file);
            // The rollback .bak is extracted next to the safety archive rather than into staging,
            // so it needs room on that drive.
            var bak = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "rollback_" + Guid.NewGuid().ToString("N") + ".bak");
            using (var arc = ZipFile.OpenRead(file)) arc.GetEntry("database.bak").ExtractToFile(bak);
            try
            {
                // Close the app's pooled connections to `database` so the restore can take it
                // over and the next connection sees it in MULTI_USER again.
                System.Data.SqlClient.SqlConnection.ClearAllPools();
                using (var master = SqlCompany.OpenMaster())
                {
                    // The hash is compared before VERIFYONLY and before the database is taken
                    // single-user, so a damaged safety file leaves the database untouched.
                    if (Sha256(bak) != m.Sha256) throw new BusinessException("نسخة الأمان تالفة (بصمة SHA-256 غير مطابقة).");
                    master.Execute("RESTORE VERIFYONLY FROM DISK=? WITH CHECKSUM", bak);
                    ReplaceFromBak(master, bak, database);
                }
            }
            finally { try { File.Delete(bak); } catch { } }
        }

        /// <summary>
        /// Public fields are what JavaScriptSerializer writes and reads; App and Format default to
        /// the values ReadManifest requires, so every new manifest passes that check.
        /// </summary>
        public sealed class Manifest
        {
            public string App = SqlBackup.App;
            public string Format = "sqlbak1";
            public string AppVersion, CompanyCode, CompanyName, LegalId, CompanyUid, CreatedAt, CreatedBy, Sha256, SqlVersion, Database;
            public int SchemaVersion;
            /// <summary>
            /// Table name to row count at backup time; it defaults to empty so a manifest without
            /// counts still deserializes with a usable dictionary.
            /// </summary>
            public Dictionary<string, int> RowCounts = new Dictionary<string, int>();
            public long BakBytes;
        }
    }

    /// <summary>Deadline check for simplified sales notes: a note recorded after the 15th day of
    /// the month following the SUPPLY date is flagged late.</summary>
    public static class NoteDeadline
    {
        /// <summary>Last day a note may be recorded for an event dated <paramref name="eventDate"/>:
        /// the 15th day of the month following the supply.</summary>
        public static DateTime For(DateTime eventDate)
        {
            // Takes the first of the event's month, adds one month, then 14 days: an event on the
            // 31st of January gives the 1st of January, then the 1st of February, then the 15th of
            // February.
            return new DateTime(eventDate.Year, eventDate.Month, 1).AddMonths(1).AddDays(14);
        }

        /// <summary>
        /// Compares dates only, with times dropped; a note issued on the 15th itself is not late,
        /// one issued on the 16th is.
        /// </summary>
        public static bool IsLate(DateTime eventDate, DateTime issueDate)
        {
            return issueDate.Date > For(eventDate.Date);
        }

        /// <summary>
        /// Uses today as the issue date, so the warning reflects recording the note now rather than
        /// its stored date.
        /// </summary>
        public static string Warning(Db db, Document d, DateTime today)
        {
            // Returns null when there is no document, it is not a sales note, tax invoicing is
            // disabled, or the deadline has not passed.
            if (d == null || !DocumentService.IsSalesNote(d.DocType) || !TaxInvoiceService.Enabled(db)
                || !IsLate(d.DocDate, today)) return null;
            // The localized message gets the event date and the deadline, both in invariant
            // yyyy-MM-dd form.
            return Pelralin.Core.Localization.L.T("msg.noteLate",
                d.DocDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                For(d.DocDate).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
