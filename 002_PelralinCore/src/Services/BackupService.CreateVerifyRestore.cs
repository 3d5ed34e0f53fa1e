using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Backup / verify / restore. A backup is a ZIP with a snapshot copy of the company database
    /// and a manifest (row counts, SHA-256). Restore verifies the source, snapshots the current
    /// company first, then swaps the file in one atomic replace - the company stays where it is.
    ///
    /// Remote pointers: a device opening a remote *.amsql pointer cannot back up from here -
    /// the backup is taken on the main device.
    /// </summary>
    public static class BackupService
    {
        public const string Ext = ".ambak"; // native format: a ZIP in disguise
        public static string AppVersion = "1.0.0";

        // ---------------------------------------------------------------- create

        private static string Sha256(string file)
        {
            using (var fs = File.OpenRead(file))
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        private static void CopyConsistent(string src, string dest)
        {
            // Short retries cover the rare moment another instance is mid-write on the live file.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The source opens with FileShare.Read, so the copy fails and retries while
                    // another handle holds the file open for writing.
                    using (var inS = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var outS = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                        inS.CopyTo(outS);
                    return;
                }
                catch (IOException) { if (attempt >= 20) throw; System.Threading.Thread.Sleep(150); }
            }
        }

        private static Dictionary<string, int> Counts(Db db)
        {
            var d = new Dictionary<string, int>();
            // Table names are bracketed into the SQL text as they come from the database itself; a
            // name holding "]" would break the statement.
            foreach (var t in db.TableNames()) d[t] = db.ScalarInt("SELECT COUNT(*) FROM [" + t + "]");
            return d;
        }

        /// <summary>Back up the company the device is currently using. Local only.</summary>
        public static BackupInfo Create(string companyFile, string destDir, string userName)
        {
            if (IsSqlCompany(companyFile))
            {
                if (SqlCompany.ReadPointer(companyFile).IsRemote) // the network branch
                    throw new BusinessException(Localization.L.T("msg.backupOnMain"));
                using (var db = Db.Open(companyFile)) return SqlBackup.Create(db, destDir, userName, AppVersion);
            }
            Directory.CreateDirectory(destDir);
            // Each call works in its own GUID-named temp folder, so concurrent backups never share
            // snapshot files.
            string tmp = Path.Combine(Path.GetTempPath(), "almo_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                var man = new BackupManifest { AppVersion = AppVersion, CreatedAt = DateTime.Now.ToString("s"), CreatedBy = userName ?? "" };

                // 1) consistent snapshot (a copy of the file itself, not a dump), then compact it
                //    so the zip stays small. Compacting creates a second file - take counts from the
                //    compacted copy since compaction preserves every row.
                string snap = Path.Combine(tmp, "snap.amdb");
                // The live database is opened only to read the company identity and schema
                // version; the snapshot is a raw file copy taken after this block disposes it.
                using (var live = Db.Open(companyFile, keepAlive: true))
                {
                    var co = CompanyService.Load(live);
                    man.CompanyCode = co.Code; man.CompanyName = co.NameAr;
                    // The manifest identity falls back from LegalId to VatNo to CrNo, and to an
                    // empty string when all three are empty.
                    man.LegalId = !string.IsNullOrEmpty(co.LegalId) ? co.LegalId : (!string.IsNullOrEmpty(co.VatNo) ? co.VatNo : (co.CrNo ?? ""));
                    man.SchemaVersion = Schema.GetVersion(live);
                }
                CopyConsistent(companyFile, snap);
                string packed = Path.Combine(tmp, "company.amdb");
                Db.Compact(snap, packed);

                using (var pdb = Db.Open(packed, keepAlive: false, readOnly: true))
                    man.RowCounts = Counts(pdb);
                // The hash covers the compacted file, which is exactly what Verify extracts and
                // rehashes.
                man.Sha256 = Sha256(packed);

                // 2) zip it safely (temp file then rename, so an interrupted backup never
                //    leaves a half-written file in the backup folder)
                string name = AppPaths.SafeFileName(string.IsNullOrEmpty(man.CompanyCode) ? "company" : man.CompanyCode)
                              + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + Ext;
                string final = Path.Combine(destDir, name);
                // A name clash within the same second gets a suffix, e.g.
                // X_20240101_120000_1.ambak, then _2.
                int n = 1;
                while (File.Exists(final)) final = Path.Combine(destDir, Path.GetFileNameWithoutExtension(name) + "_" + (n++) + Ext);
                string temp = final + ".partial";
                // CreateNew throws if a .partial file of that name is already there rather than
                // overwriting it.
                using (var fs = new FileStream(temp, FileMode.CreateNew))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(packed, "company.amdb", CompressionLevel.Optimal);
                    var e = zip.CreateEntry("manifest.json");
                    using (var w = new StreamWriter(e.Open(), new UTF8Encoding(false)))
                        w.Write(new JavaScriptSerializer().Serialize(man));
                }
                // The rename only happens after the zip is closed, so a finished backup name
                // always points at a complete archive.
                File.Move(temp, final);
                // Every new backup is reopened and fully verified before it is returned, so Create
                // fails if the written file does not check out.
                return Verify(final);
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        private static bool IsSqlCompany(string f) => f != null && f.EndsWith(".amsql", StringComparison.OrdinalIgnoreCase);
        private static bool IsSqlBackup(string f) => f != null && f.EndsWith(".amsbak", StringComparison.OrdinalIgnoreCase);

        // ---------------------------------------------------------------- verify

        /// <summary>Opens the backup read-only, checks the hash, the schema version and the row counts.</summary>
        public static BackupInfo Verify(string backupFile)
        {
            if (IsSqlBackup(backupFile))
            {
                // The source database may be unavailable - we still verify the dump itself
                // (hash, integrity, manifest) just without the cross-check against it.
                Db live = null;
                // Failing to open the master is swallowed on purpose; a null is passed so the dump
                // is still checked on its own.
                try { live = SqlCompany.OpenMaster(); } catch { live = null; }
                using (live) return SqlBackup.Verify(backupFile, live);
            }
            string tmp = Path.Combine(Path.GetTempPath(), "almo_v_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                var man = Extract(backupFile, tmp);
                string db = Path.Combine(tmp, "company.amdb");
                // The hash is compared before the file is opened as a database, so a damaged copy
                // is never opened.
                if (Sha256(db) != man.Sha256) throw new BusinessException(Localization.L.T("err.backupVerify", "SHA-256"));
                using (var d = Db.Open(db, keepAlive: false, readOnly: true))
                {
                    if (Schema.GetVersion(d) != man.SchemaVersion) throw new BusinessException(Localization.L.T("err.backupVerify", "schema"));
                    var counts = Counts(d);
                    // Only tables named in the manifest are checked; extra tables in the backup do
                    // not fail verification.
                    foreach (var kv in man.RowCounts)
                        if (!counts.ContainsKey(kv.Key) || counts[kv.Key] != kv.Value)
                            throw new BusinessException(Localization.L.T("err.backupVerify", kv.Key));
                }
                return new BackupInfo { Path = backupFile, Manifest = man, Size = new FileInfo(backupFile).Length };
            }
            catch (BusinessException) { throw; }
            catch (Exception ex) { throw new BusinessException(Localization.L.T("err.backupVerify", ex.Message)); }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        private static BackupManifest Extract(string backupFile, string dir)
        {
            using (var zip = ZipFile.OpenRead(backupFile))
            {
                var me = zip.GetEntry("manifest.json");
                var de = zip.GetEntry("company.amdb");
                if (me == null || de == null) throw new BusinessException(Localization.L.T("err.backupVerify", "format"));
                BackupManifest man;
                using (var r = new StreamReader(me.Open(), Encoding.UTF8))
                    man = new JavaScriptSerializer().Deserialize<BackupManifest>(r.ReadToEnd());
                // The App field must equal "Pelralin", so a zip with an unrelated manifest.json is
                // rejected.
                if (man == null || man.App != "Pelralin") throw new BusinessException(Localization.L.T("err.backupVerify", "manifest"));
                de.ExtractToFile(Path.Combine(dir, "company.amdb"));
                return man;
            }
        }

        /// <summary>Manifest only - cheap enough to list every backup in the folder.</summary>
        public static BackupInfo Peek(string f)
        {
            try
            {
                if (IsSqlBackup(f))
                {
                    var m = SqlBackup.ReadManifest(f);
                    return new BackupInfo
                    {
                        Path = f, Size = new FileInfo(f).Length,
                        Manifest = new BackupManifest
                        {
                            App = m.App, AppVersion = m.AppVersion, CompanyCode = m.CompanyCode, CompanyName = m.CompanyName,
                            LegalId = m.LegalId, CreatedAt = m.CreatedAt, CreatedBy = m.CreatedBy, Sha256 = m.Sha256,
                            SchemaVersion = m.SchemaVersion, RowCounts = m.RowCounts,
                        },
                    };
                }
                using (var zip = ZipFile.OpenRead(f))
                {
                    var me = zip.GetEntry("manifest.json");
                    if (me == null) return null;
                    using (var r = new StreamReader(me.Open(), Encoding.UTF8))
                    {
                        var man = new JavaScriptSerializer().Deserialize<BackupManifest>(r.ReadToEnd());
                        return man == null ? null : new BackupInfo { Path = f, Manifest = man, Size = new FileInfo(f).Length };
                    }
                }
            }
            catch { return null; }
        }

        public static List<BackupInfo> List(string dir)
        {
            var l = new List<BackupInfo>();
            if (!Directory.Exists(dir)) return l;
            foreach (var f in Directory.GetFiles(dir, "*.amsbak").Concat(Directory.GetFiles(dir, "*.ambak")))
            { var b = Peek(f); if (b != null) l.Add(b); }
            // Newest first by comparing CreatedAt strings ordinally; the "s" format sorts
            // chronologically as text.
            l.Sort((a, b) => string.Compare(b.Manifest.CreatedAt, a.Manifest.CreatedAt, StringComparison.Ordinal));
            return l;
        }

        /// <summary>Keep only the newest <paramref name="keep"/> backups per company. 0 = keep all.</summary>
        public static int Prune(string dir, string companyCode, int keep)
        {
            // A keep of zero or less means keep everything and delete nothing.
            if (keep <= 0) return 0;
            var each = List(dir).FindAll(b => b.Manifest.CompanyCode == companyCode);
            int deleted = 0;
            // List is newest first, so the entries from index keep onward are the oldest; a file
            // that cannot be deleted is skipped and not counted.
            for (int i = keep; i < each.Count; i++)
                try { File.Delete(each[i].Path); deleted++; } catch { }
            return deleted;
        }

        // ---------------------------------------------------------------- restore

        /// <summary>Restore as a brand-new company file (copy-client uses this so data is never overwritten).</summary>
        public static string RestoreAsNew(string backupFile, string companiesDir)
        {
            LicenseGate.RequireMainDevice(); // a branch restoring over the live company is the big "business halted" scenario
            if (!Edition.UseJet) return SqlBackup.RestoreAsNew(backupFile, companiesDir);
            var info = Verify(backupFile);
            // Backups whose schema is newer than 36 are refused, since this build cannot migrate
            // them down.
            if (info.Manifest.SchemaVersion > Schema.CurrentVersion)
                throw new BusinessException(Localization.L.T("err.restoreSchema"));
            Directory.CreateDirectory(companiesDir);
            string baseCode = info.Manifest.CompanyCode ?? "C";
            // The code is cut to 6 characters before the "-R" and timestamp suffix is added.
            if (baseCode.Length > 6) baseCode = baseCode.Substring(0, 6);
            string stem = AppPaths.SafeFileName(baseCode + "-R" + DateTime.Now.ToString("yyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture));
            string dest = Path.Combine(companiesDir, stem + AppPaths.CompanyExt);
            int n = 2;
            while (File.Exists(dest)) dest = Path.Combine(companiesDir, stem + "_" + (n++) + AppPaths.CompanyExt);
            ExtractDb(backupFile, dest);
            // never a copy of a copy: certified -> open, and the code no longer lies
            using (var d = Db.Open(dest, keepAlive: true))
            {
                Schema.Migrate(d);
                Zatca.ZatcaIssuer.AfterRestore(d);
                // The new company gets the file stem as its code, so it cannot share a code with
                // the company it was backed up from.
                d.Execute("UPDATE Company SET Code=?", stem);
                new AuditService(d).Log(null, "restore", "Company", default(int?), Path.GetFileName(backupFile) + " restored as new " + stem);
                CompanyCopies.Decide(d, dest, companiesDir, "restored as new from " + Path.GetFileName(backupFile));
            }
            return dest;
        }

        /// <summary>
        /// Replace this company with a backup. Preflights the source, snapshots the current
        /// company to the safety folder first, replaces atomically, then audits. Returns the
        /// safety snapshot path.
        /// </summary>
        public static string RestoreReplace(string backupFile, string companyFile, string safetyDir, string userName)
        {
            if (IsSqlCompany(companyFile))
                return SqlBackup.RestoreReplace(backupFile, companyFile, safetyDir, userName, AppVersion);
            var info = Verify(backupFile);
            if (info.Manifest.SchemaVersion > Schema.CurrentVersion) throw new BusinessException(Localization.L.T("err.restoreSchema"));
            bool kind;
            // The archive flag of the current company is read before the file is replaced, so it
            // can be put back afterwards.
            using (var dArc = Db.Open(companyFile, keepAlive: false, readOnly: true)) kind = CompanyCopies.IsArchive(dArc);
            // The safety backup is taken before anything touches the live file; if it throws, the
            // restore stops there.
            var safety = Create(companyFile, safetyDir, userName); // may throw with the live file untouched
            string ready = companyFile + ".restoring";
            // A .restoring file left over from an earlier interrupted run is removed, because
            // ExtractToFile will not overwrite it.
            if (File.Exists(ready)) File.Delete(ready);
            ExtractDb(backupFile, ready);
            // incoming db may be from an older build: migrate it on the ready file before the swap
            using (var d = Db.Open(ready, keepAlive: true))
            {
                Schema.Migrate(d);
                Zatca.ZatcaIssuer.AfterRestore(d);
            }
            // The swap happens only after migration succeeds on the side file; no backup of the
            // replaced file is kept here because the safety copy already holds it.
            File.Replace(ready, companyFile, null);
            // the company keeps its own archive state, whatever the restored file carried
            using (var d = Db.Open(companyFile, keepAlive: false, readOnly: false))
            {
                new AuditService(d).Log(null, "restore", "Company", default(int?), Path.GetFileName(backupFile) + " by " + userName + "; safety=" + Path.GetFileName(safety.Path));
                CompanyCopies.SetArchive(d, kind, "restored over: the company keeps its own state");
            }
            return safety.Path;
        }

        private static void ExtractDb(string backupFile, string dest)
        {
            using (var zip = ZipFile.OpenRead(backupFile))
                zip.GetEntry("company.amdb").ExtractToFile(dest);
        }
    }
}
