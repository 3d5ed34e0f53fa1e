using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Microsoft.Win32.SafeHandles;

namespace Pelralin.Core.Services
{
    /// <summary>Where a protected backup was written, and whether it is worth your while.</summary>
    public sealed class DestinationCheck
    {
        public string Folder;
        public bool SameDiskAsData;      // the only placement that protects against disk failure
        public bool Network, Removable, Unknown;
        public string Message;
        /// <summary>An automatic copy must never silently land on the data disk.</summary>
        public bool Safe { get { return !SameDiskAsData; } }
    }

    public sealed class ProtectedBackupResult
    {
        public BackupInfo Backup;
        public string SecondCopy;
        public string RecoveryCard;
        public DestinationCheck Destination;
        public List<string> Warnings = new List<string>();
    }

    public static class BackupProtection
    {
        public const string KeyEveryHours   = "backup.everyHours";
        public const string KeyLastAt        = "backup.lastAt";
        public const string KeySecondDir     = "backup.dir2";
        public const string KeySecondLastAt  = "backup.dir2.lastAt";
        public const int    DefaultEveryHours = 2;
        public const int    MaxEveryHours    = 12;          // exactly the 2/4/8/12 choices we offer
        public const string CardSuffix       = "_RECOVERY.txt";
        public const string FolderName       = "PelralinSQL-Backup";

        // FILE_SHARE_READ | FILE_SHARE_WRITE = 3. 0 asks for no access rights at all — enough to
        // address the volume itself, which is what the stats query needs.
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle h, uint code, IntPtr inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);
        // metadata-only volume-extents IOCTL
        const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;

        // ---------------------------------------------------------------- Schedule

        public static int EveryHours(Db db)
        {
            int h;
            // A missing or non-numeric setting falls back to the default.
            if (!int.TryParse(CompanyService.GetSetting(db, KeyEveryHours, ""), out h)) h = DefaultEveryHours;
            // Stored values are clamped to 1..MaxEveryHours, so a hand-edited 0 or 100 still gives
            // a usable interval.
            return Math.Max(1, Math.Min(MaxEveryHours, h));
        }

        public static DateTime? LastBackupAt(Db db)
        {
            DateTime t;
            // The value is stored in round-trip "o" format with the invariant culture, so it
            // parses back regardless of the machine's culture. An unparsable value counts as no
            // backup yet.
            return DateTime.TryParse(CompanyService.GetSetting(db, KeyLastAt, ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? (DateTime?)t : null;
        }

        public static bool Due(Db db, DateTime now)
        {
            var last = LastBackupAt(db);
            // With no recorded backup, a backup is always due. Otherwise it is due once the
            // elapsed hours reach the interval, for example 2.0 hours since the last backup with
            // an interval of 2.
            return last == null || (now - last.Value).TotalHours >= EveryHours(db);
        }

        public static void SaveSchedule(Session s, int everyHours, string secondDir)
        {
            s.Demand("settings.edit");
            // Unlike EveryHours, this rejects values outside the range instead of clamping them.
            if (everyHours < 1 || everyHours > MaxEveryHours)
                throw new BusinessException(L.T("err.backupEveryHours", 1, MaxEveryHours));
            CompanyService.SetSetting(s.Db, KeyEveryHours, everyHours.ToString());
            // An empty string after trimming means no second copy is made in Run.
            CompanyService.SetSetting(s.Db, KeySecondDir, (secondDir ?? "").Trim());
            new AuditService(s.Db).Log(s.User, "settings", "BackupProtection", null, "everyHours=" + everyHours + " dir2=" + (secondDir ?? ""));
        }

        /// <summary>Physical disk numbers behind a path, or empty when it cannot be resolved
        /// (network share, offline virtual disk, unusual drive letter layout).</summary>
        public static HashSet<int> PhysicalDisks(string path)
        {
            var disks = new HashSet<int>();
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                // UNC paths have no local volume to open, so they always resolve to no disks.
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\")) return disks;  // UNC
                // The volume device name is the drive root without its trailing backslash, so
                // "D:\" becomes \\.\D:.
                string volume = @"\\.\" + root.TrimEnd('\\');
                using (SafeFileHandle h = CreateFile(volume, 0, 3 /*FILE_SHARE_READ|FILE_SHARE_WRITE*/,
                                                     IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero))
                {
                    // An invalid handle, for example a drive letter with no volume behind it,
                    // gives an empty set and is not treated as an error.
                    if (h.IsInvalid) return disks;
                    var buf = new byte[4096];
                    int ret;
                    // A failed query returns the empty set, and CheckDestination then reports the
                    // destination as unknown rather than guessing.
                    if (!DeviceIoControl(h, IoctlVolumeGetVolumeDiskExtents, IntPtr.Zero, 0, buf, buf.Length, out ret, IntPtr.Zero)) return disks;
                    int n = BitConverter.ToInt32(buf, 0);
                    // The buffer starts with the extent count, padded to 8 bytes, followed by
                    // 24-byte extents whose first four bytes are the disk number. The bound on ret
                    // stops the loop at what the call actually filled in. For example, two extents
                    // need 8 + 24 + 4 = 36 bytes for the second disk number.
                    for (int i = 0; i < n && 8 + i * 24 + 4 <= ret; i++) disks.Add(BitConverter.ToInt32(buf, 8 + i * 24));
                }
            }
            catch { /* leave empty — the caller treats a volume it cannot resolve as unverifiable */ }
            return disks;
        }

        /// <summary>The database's data files. For SQL, from sys.database_files; for AMS, the file.</summary>
        public static List<string> DataFiles(Db db)
        {
            if (db.IsSql)
            {
                // A failed query is treated the same as having no data files, so the destination
                // becomes unknown instead of the backup failing.
                try { return db.Query("SELECT physical_name FROM sys.database_files", r => Convert.ToString(r[0])); }
                catch { return new List<string>(); }
            }
            return string.IsNullOrEmpty(db.FilePath) ? new List<string>() : new List<string> { db.FilePath };
        }

        public static DestinationCheck CheckDestination(Db db, string folder)
        {
            var d = new DestinationCheck { Folder = folder };
            string root = null;
            try { root = Path.GetPathRoot(Path.GetFullPath(folder)); } catch { }

            // A network share returns before the disk lookup, so its SameDiskAsData stays false
            // and Unknown is never set.
            if (root != null && root.StartsWith(@"\\")) { d.Network = true; d.Message = L.T("msg.backupDestNetwork"); return d; }
            // Removable is informational only. A drive whose type cannot be read is left as not
            // removable.
            try { if (root != null && new DriveInfo(root).DriveType == DriveType.Removable) d.Removable = true; } catch { }

            var backupDisk = PhysicalDisks(folder);
            var dataDisks = new HashSet<int>();
            // Every data file contributes its disks. An empty file list leaves dataDisks empty and
            // leads to the unknown result below.
            foreach (string f in DataFiles(db)) dataDisks.UnionWith(PhysicalDisks(f));

            // Cannot be sure — say so, and never presume "different disk".
            if (backupDisk.Count == 0 || dataDisks.Count == 0)
            {
                d.Unknown = true;
                d.Message = L.T("msg.backupDestUnknown");
                return d;
            }
            // Overlaps is true when any data file shares any physical disk with the backup. A data
            // file spread over several disks therefore counts if even one of them matches.
            d.SameDiskAsData = backupDisk.Overlaps(dataDisks);
            d.Message = d.SameDiskAsData ? L.T("msg.backupDestSameDisk", folder) : L.T("msg.backupDestOk");
            return d;
        }

        /// <summary>One protected backup pass: the backup here; then the same file,
        /// copied to the second directory and verified; then a recovery card refreshed at
        /// both places. The two copies are independent — failing the second one never fails the
        /// first.</summary>
        public static ProtectedBackupResult Run(string companyFile, string dir, string userName, int keep)
        {
            var r = new ProtectedBackupResult();
            r.Backup = BackupService.Create(companyFile, dir, userName);
            // The local prune happens before anything that can throw below, so it always runs once
            // Create succeeds.
            BackupService.Prune(dir, r.Backup.Manifest.CompanyCode, keep);
            using (var db = Db.Open(companyFile))
            {
                r.Destination = CheckDestination(db, dir);
                if (r.Destination.SameDiskAsData) r.Warnings.Add(r.Destination.Message);

                // State first, and whatever else goes wrong afterwards must not undo the local copy.
                CompanyService.SetSetting(db, KeyLastAt, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));

                string dir2 = CompanyService.GetSetting(db, KeySecondDir, "");
                if (!string.IsNullOrWhiteSpace(dir2))
                {
                    try
                    {
                        // Any failure here, including a missing drive or a hash mismatch, becomes
                        // a warning. The second timestamp is only updated after both the copy and
                        // the prune succeed.
                        r.SecondCopy = CopyVerified(r.Backup.Path, dir2);
                        BackupService.Prune(dir2, r.Backup.Manifest.CompanyCode, keep);
                        CompanyService.SetSetting(db, KeySecondLastAt, DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex) { r.Warnings.Add(L.T("msg.backupSecondFailed", dir2, ex.Message)); }
                }

                try
                {
                    r.RecoveryCard = WriteRecoveryCard(db, dir, r.Backup);
                    // The second card is written only when the copy succeeded. If the first card
                    // throws, the second is not attempted.
                    if (r.SecondCopy != null) WriteRecoveryCard(db, Path.GetDirectoryName(r.SecondCopy), r.Backup);
                }
                catch (Exception ex) { r.Warnings.Add(L.T("msg.recoveryCardFailed", ex.Message)); }
            }
            return r;
        }

        /// <summary>Copy a backup to a second directory and prove the copy is whole.</summary>
        public static string CopyVerified(string backupFile, string destDir)
        {
            // A missing drive root fails fast with a readable message, instead of CreateDirectory
            // failing on a path that cannot exist.
            if (!Directory.Exists(Path.GetPathRoot(Path.GetFullPath(destDir))))   // unplugged USB drive
                throw new BusinessException(L.T("err.backupDriveMissing", destDir));
            Directory.CreateDirectory(destDir);
            string target = Path.Combine(destDir, Path.GetFileName(backupFile));
            // The copy lands under a temporary name first, so an interrupted copy never leaves a
            // file with the real backup name.
            string partial = target + ".partial";
            File.Copy(backupFile, partial, true);
            // Both files are hashed in full, so the copy is compared against the source actually
            // on disk.
            if (FileSha(partial) != FileSha(backupFile))
            {
                File.Delete(partial);
                throw new BusinessException(L.T("err.backupVerify", "copy SHA-256"));
            }
            // File.Move will not overwrite an existing file, so any earlier copy with the same
            // name is removed first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(partial, target);
            return target;
        }

        static string FileSha(string f)
        {
            using (var fs = File.OpenRead(f))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
        }

        // ---------------------------------------------------------------- Recovery card

        /// <summary>A plain-language card to print and keep OUTSIDE the computer: what can be restored,
        /// what produces the activation request, and what that can — and cannot — give back. It
        /// contains no password hashes, no licence file and no machine-locked key.</summary>
        public static string WriteRecoveryCard(Db db, string dir, BackupInfo latest)
        {
            var co = CompanyService.Load(db);
            var lic = LicenseVerifier.Current();
            var m = latest.Manifest;
            // Tables missing from the manifest, or a null count map, print as 0 instead of
            // throwing.
            Func<string, int> ct = t => (m.RowCounts != null && m.RowCounts.ContainsKey(t)) ? m.RowCounts[t] : 0;

            var card = new StringBuilder();
            card.AppendLine("بطاقة استعادة — المحور المحاسبي / Mehwar ERP recovery card");
            card.AppendLine("==========================================================");
            card.AppendLine("الشركة / Company      : " + co.NameAr + (string.IsNullOrEmpty(co.NameEn) ? "" : " / " + co.NameEn));
            card.AppendLine("كود الشركة / Code     : " + co.Code);
            card.AppendLine("الرقم الضريبي / VAT   : " + (co.VatNo ?? ""));
            card.AppendLine("السجل التجاري / CR    : " + (co.CrNo ?? ""));
            // Without a licence, a dash is printed in place of the licence id. The state is still
            // shown.
            card.AppendLine("رقم الترخيص / Licence : " + (lic.License != null ? lic.License.LicenseId : "—") + "   (حالة الترخيص: " + lic.State + ")");
            card.AppendLine("آخر نسخة سليمة / Latest verified backup:");
            card.AppendLine("   " + Path.GetFileName(latest.Path) + "   " + m.CreatedAt + "   schema " + m.SchemaVersion + "   app " + m.AppVersion);
            card.AppendLine("   SHA-256: " + m.Sha256);
            card.AppendLine("   مستندات/Documents " + ct("Documents") + " · أسطر/Lines " + ct("DocLines")
                + " · قيود/Journal " + ct("JournalEntries") + " · أصناف/Items " + ct("Items")
                + " · عملاء وموردون/Parties " + ct("Parties") + " · فواتير صادرة/Issued " + ct("IssuedInvoices"));
            card.AppendLine();
            card.AppendLine("عند تعطل الجهاز أو القرص / After a computer or disk failure:");
            card.AppendLine(" 1. ثبّت المحور المحاسبي على الجهاز السليم ولا تحذف هذا المجلد.");
            card.AppendLine(" 2. من شاشة الدخول: «استعادة كشركة جديدة» واختر أحدث ملف .amsbak من هذا المجلد.");
            card.AppendLine(" 3. إعادة التفعيل تتم عن طريق مالك البرنامج فقط: أرسل له «رمز طلب التفعيل» من شاشة التفعيل مع رقم الترخيص أعلاه،");
            card.AppendLine("    فيُصدر ترخيصًا بديلًا لنفس المنشأة. لا يوجد في هذا المجلد ملف ترخيص، ولا يمكن التفعيل بدون المالك.");
            card.AppendLine(" 4. حتى وصول الترخيص يعمل البرنامج للعرض والتقارير والنسخ الاحتياطي فقط، ولا يُحذف أي شيء.");
            card.AppendLine();
            card.AppendLine("Written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " — this card contains no licence file, password or key.");

            Directory.CreateDirectory(dir);
            // A company with no code gets the name "company". Each run overwrites the previous
            // card for that company in the folder.
            string file = Path.Combine(dir, AppPaths.SafeFileName(string.IsNullOrEmpty(co.Code) ? "company" : co.Code) + CardSuffix);
            // The UTF-8 byte order mark helps editors that rely on it detect the Arabic text
            // correctly.
            File.WriteAllText(file, card.ToString(), new UTF8Encoding(true));
            return file;
        }

        /// <summary>Every place a recovery backup can plausibly be found: the configured default, every
        /// fixed and removable drive, and any extra folder the user points at (a network share).
        /// PURE FILESYSTEM — safe to call before any company is opened, which is why it has no
        /// notion of this database or of the UI.</summary>
        public static List<BackupInfo> FindRecoveryCandidates(IEnumerable<string> extraFolders)
        {
            return FindRecoveryCandidates(extraFolders, true);
        }

        /// <summary>As above. The drive scan can take seconds on a machine whose drives are slow
        /// to answer, so it can be skipped (<paramref name="scanDrives"/> false) and the user's
        /// own folder still answers instantly.</summary>
        public static List<BackupInfo> FindRecoveryCandidates(IEnumerable<string> extraFolders, bool scanDrives)
        {
            var all = new List<BackupInfo>();
            foreach (var dir in RecoveryFolders(extraFolders, scanDrives))
            {
                // A folder that throws is skipped, so one bad drive never hides the others.
                try { if (Directory.Exists(dir)) all.AddRange(BackupService.List(dir)); }
                catch { /* unreachable, removed or not readable — simply not a candidate */ }
            }
            // The same backup can be found in more than one folder; newest backup wins per code.
            return all.Where(b => b.Manifest != null && !string.IsNullOrEmpty(b.Manifest.CompanyCode) && !string.IsNullOrEmpty(b.Manifest.CreatedAt))
                      .GroupBy(b => b.Manifest.CompanyCode, StringComparer.OrdinalIgnoreCase)
                      .Select(g => g.OrderByDescending(b => b.Manifest.CreatedAt, StringComparer.Ordinal).First())
                      .OrderByDescending(b => b.Manifest.CreatedAt, StringComparer.Ordinal)
                      .ToList();
        }

        /// <summary>What the automatic scan covers: the configured default folder, then every
        /// fixed and removable drive's <c>PelralinSQL-Backup</c> folder (for a backup carried
        /// to another machine on a USB stick), then whatever the user named.</summary>
        public static List<string> RecoveryFolders(IEnumerable<string> extraFolders, bool scanDrives)
        {
            var dirs = new List<string>();
            // If the default folder cannot be determined, the drive scan and extra folders still
            // run.
            try { dirs.Add(AppPaths.DefaultBackupDir()); } catch { }
            if (scanDrives)
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Drives that are not ready are skipped without touching RootDirectory, which
                    // would throw.
                    if (!d.IsReady) continue;
                    if (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)
                        dirs.Add(Path.Combine(d.RootDirectory.FullName, FolderName));
                }
                catch { /* unready optical drive / unreachable share */ }
            }
            // Blank entries are ignored, and a null list is allowed.
            if (extraFolders != null) dirs.AddRange(extraFolders.Where(x => !string.IsNullOrWhiteSpace(x)));
            // Folders are de-duplicated ignoring case, so the default folder found again during
            // the drive scan is listed only once.
            return dirs.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>True when there is no valid licence, or when the given company's identity
        /// differs from the one the licence belongs to.</summary>
        public static bool NeedsActivation(CompanyInfo company, LicenseStatus status)
        {
            // A missing status, a status that is not Ok, or no licence always needs activation.
            if (status == null || !status.Ok || status.License == null) return true;
            // With a valid licence and no company to compare against, no activation is required.
            if (company == null) return false;
            return !CompanyIdentity.Same(company.NameAr, company.LegalId, status.License.CompanyName, status.License.CompanyLegalId);
        }

        /// <summary>The company a recovery backup contains, as far as its manifest says. Name and
        /// legal id are the identity the activation screen prints and the activation request is
        /// made of.</summary>
        public static CompanyInfo BackupCompany(BackupInfo backup)
        {
            // Both the legal id and the name are required because they form the identity. A
            // missing code alone does not stop this.
            if (backup == null || backup.Manifest == null
                || string.IsNullOrEmpty(backup.Manifest.LegalId) || string.IsNullOrEmpty(backup.Manifest.CompanyName))
                return null;
            return new CompanyInfo { NameAr = backup.Manifest.CompanyName, LegalId = backup.Manifest.LegalId, Code = backup.Manifest.CompanyCode };
        }
    }
}
