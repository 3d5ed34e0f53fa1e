using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Updates
{
    /// <summary>
    /// تحديث الأجهزة الفرعية: الجهاز الرئيسي يحفظ البيان الموقّع والحزمة في قاعدة الشركة،
    /// والجهاز الفرعي يأخذهما منها ويتحقق منهما كتنزيل.
    /// </summary>
    public static class SubDeviceUpdates
    {
        // hashes of the manifests this sub-device took from its main computer
        static string TakenFile { get { return Path.Combine(UpdatePaths.UserDir, "from-main.txt"); } }

        static string TextHash(string text) { return UpdateVerifier.Sha256(Encoding.UTF8.GetBytes(text)); }

        // Main computer: keeps the update for its sub-devices; false when the company has none.
        public static bool Store(Db db, string text, byte[] package)
        {
            if (!db.TableExists("AppUpdates") || !db.TableExists("Devices")
                || db.ScalarInt("SELECT COUNT(*) FROM Devices WHERE RevokedAt IS NULL") == 0) return false;
            // only a manifest signed by the publisher is kept, as UpdateFloor.Raise does
            var a = UpdateVerifier.Authentic(text, DateTime.UtcNow, true);
            if (!a.Ok) throw new Domain.BusinessException(a.Message);
            string version = UpdateVersion.Text(a.Manifest.Version);
            db.InTransaction(() =>
            {
                // only the newest update is kept
                db.Execute("DELETE FROM AppUpdates");
                db.Execute("INSERT INTO AppUpdates (PkgVersion, Manifest, Package, Sha256, StoredAt) VALUES (?, ?, ?, ?, ?)",
                    version, text, package, UpdateVerifier.Sha256(package), DateTime.Now);
            });
            return true;
        }

        /// <summary>
        /// Sub-device: the main computer's update, checked with the sub-device grace and placed
        /// where UpdateClient.Ready finds it. Null when none is stored or it does not pass.
        /// </summary>
        public static ReadyUpdate Take(Db db)
        {
            if (!db.TableExists("AppUpdates")) return null;
            var rows = db.Query("SELECT TOP 1 Manifest, Package FROM AppUpdates ORDER BY Id DESC",
                r => new KeyValuePair<string, byte[]>(Convert.ToString(r[0]), r[1] as byte[]));
            if (rows.Count == 0 || rows[0].Value == null) return null;
            string text = rows[0].Key;
            var c = UpdateVerifier.Installable(text, DateTime.UtcNow, UpdateVersion.Installed, true);
            if (!c.Ok) return null;
            var dir = Path.Combine(UpdatePaths.UserDir, UpdateVersion.Text(c.Manifest.Version));
            Directory.CreateDirectory(dir);
            var pkg = Path.Combine(dir, "package.exe");
            if (!UpdateVerifier.PackageMatches(c.Manifest, pkg)) File.WriteAllBytes(pkg, rows[0].Value);
            File.WriteAllText(Path.Combine(dir, "manifest.txt"), text, new UTF8Encoding(false));
            if (!IsMainDeviceUpdate(text)) File.AppendAllText(TakenFile, TextHash(text) + Environment.NewLine);
            return UpdateClient.Ready();
        }

        // true for a manifest this sub-device took from its main computer
        public static bool IsMainDeviceUpdate(string text)
        {
            try { return File.Exists(TakenFile) && File.ReadAllLines(TakenFile).Contains(TextHash(text)); }
            catch { return false; }
        }
    }

    /// <summary>
    /// تنبيه الصيانة: إصدار ينتظر على الجهاز الرئيسي إغلاق البرنامج على الأجهزة الفرعية.
    /// </summary>
    public static class MaintenanceNotice
    {
        const string Key = "update.maintenance";

        public static void Post(Db db, string version) { CompanyService.SetSetting(db, Key, version); }

        // the waiting version, or null
        public static string Get(Db db)
        {
            if (!db.TableExists("Settings")) return null;
            string v = CompanyService.GetSetting(db, Key, "");
            return v.Length == 0 ? null : v;
        }

        public static void Clear(Db db) { db.Execute("DELETE FROM Settings WHERE SKey=?", Key); }
    }
}
