using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Updates
{
    /// <summary>أعمال التثبيت خارج نافذة البرنامج (UpdateCli): القفل، المجلد المحمي، التحقق والنسخ.</summary>
    public static class UpdateApply
    {
        /// <summary>
        /// The machine-wide update lock: an exclusive handle on the history file. Null while
        /// another process holds it.
        /// </summary>
        public static FileStream TryLockUpdates()
        {
            Directory.CreateDirectory(UpdatePaths.MachineStateDir);
            try { return new FileStream(Path.Combine(UpdatePaths.MachineStateDir, "history.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { return null; }
        }

        // A fresh folder for this run inside the machine-held store.
        public static string PrepareProtectedFolder(string dir)
        {
            string box = Path.Combine(dir, "run-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(box);
            return box;
        }

        /// <summary>
        /// The same checks as a download (signature, revocation, product, version order and
        /// upgrade barrier). ignoreExpiry judges the manifest at its own expiry time.
        /// </summary>
        public static UpdateCheckResult VerifyForInstall(string text, Version running, bool ignoreExpiry, bool subDeviceGrace)
        {
            DateTime now = DateTime.UtcNow;
            if (ignoreExpiry)
            {
                var a = UpdateVerifier.Authentic(text, now, true);
                if (!a.Ok) return a;
                if (now > a.Manifest.ExpiresUtc) now = a.Manifest.ExpiresUtc;
            }
            return UpdateVerifier.Installable(text, now, running, subDeviceGrace);
        }

        /// <summary>
        /// Copies the package and checks its size and hash through a handle that stays open with
        /// read sharing only, so the checked file cannot change before the installer starts. Null
        /// (and the copy deleted) on a mismatch.
        /// </summary>
        public static FileStream CopyVerified(string source, string destination, UpdateManifest m)
        {
            File.Copy(source, destination, true);
            var held = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read);
            string hash;
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(held)).Replace("-", "");
            if (held.Length == m.PackageSize && hash == m.PackageSha256) { held.Position = 0; return held; }
            held.Dispose();
            File.Delete(destination);
            return null;
        }

        // Computers other than this one with sessions on the given company databases.
        public static List<string> OtherSessionHosts(List<string> databases)
        {
            var hosts = new List<string>();
            if (databases.Count == 0) return hosts;
            using (Db master = SqlCompany.OpenMaster())
                foreach (var name in databases)
                    foreach (var h in master.Query("SELECT DISTINCT host_name FROM sys.dm_exec_sessions WHERE database_id=DB_ID(?) AND host_name<>HOST_NAME()",
                                 r => Convert.ToString(r[0]), name))
                        if (h.Length > 0 && !hosts.Contains(h, StringComparer.OrdinalIgnoreCase)) hosts.Add(h);
            return hosts;
        }

        // A process that is already gone ends the wait at once.
        public static void WaitForExit(int pid, int seconds)
        {
            try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(seconds * 1000); }
            catch (ArgumentException) { }
        }

        // One line, no BOM; a failure to write never hides the outcome being reported.
        public static void WriteResult(string file, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, text, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    /// <summary>تنزيل الجهاز نفسه (مهمة SYSTEM): البيان والحزمة من موقع النشر إلى المجلد المحمي.</summary>
    public static class MachineUpdate
    {
        /// <summary>
        /// Checked again here as a download is (signature, pause, ring, setup). The lease holds the
        /// verified package; null with the reason in tag when there is nothing to install.
        /// </summary>
        public static ReadyUpdate Fetch(string box, out FileStream lease, out string tag)
        {
            lease = null;
            // Unlicensed copies never contact the update server.
            if (UpdateClient.LicensedId() == null) { tag = "unlicensed"; return null; }
            var baseUri = new Uri(UpdateClient.ManifestUrl);
            string text = Encoding.UTF8.GetString(UpdateClient.GetBytes(baseUri, 65536));
            var check = UpdateVerifier.Check(text, DateTime.UtcNow, UpdateVersion.Installed, 0, UpdateClient.LicensedId());
            if (!check.Ok) { tag = check.Message; return null; }
            string part = Path.Combine(box, "package.part");
            string pkg = Path.Combine(box, "package.exe");
            UpdateClient.GetToFile(new Uri(baseUri, check.Manifest.PackagePath), check.Manifest.PackageSize, part);
            lease = UpdateApply.CopyVerified(part, pkg, check.Manifest);
            File.Delete(part);
            if (lease == null) { tag = "package hash"; return null; }
            string mf = Path.Combine(box, "manifest.txt");
            File.WriteAllText(mf, text, new UTF8Encoding(false));
            tag = null;
            return new ReadyUpdate { Manifest = check.Manifest, ManifestText = text, ManifestFile = mf, PackageFile = pkg };
        }
    }

    /// <summary>حالة التحديث على مستوى الجهاز.</summary>
    public static class MachineUpdateState
    {
        static string LastRunFile { get { return Path.Combine(UpdatePaths.MachineStateDir, "last-run.txt"); } }

        // UTC ticks; a missing or unreadable file gives MinValue.
        public static DateTime LastRunUtc
        {
            get
            {
                try
                {
                    long t;
                    return File.Exists(LastRunFile) && long.TryParse(File.ReadAllText(LastRunFile).Trim(), out t) ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue;
                }
                catch { return DateTime.MinValue; }
            }
            set
            {
                Directory.CreateDirectory(UpdatePaths.MachineStateDir);
                File.WriteAllText(LastRunFile, value.Ticks.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
