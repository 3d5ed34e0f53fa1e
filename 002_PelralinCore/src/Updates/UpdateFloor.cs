using System;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Updates
{
    /// <summary>
    /// أرضية منع الرجوع: أدنى إصدار يفرضه آخر بيان إلزامي موقّع محفوظ في
    /// جدول الإعدادات. الأرضية لا تنزل أبدًا، وتُفرض على الأجهزة البعيدة.
    /// </summary>
    public static class UpdateFloor
    {
        public const string Key = "update.minProgram.manifest";

        public static Version Get(Db db)
        {
            if (!db.TableExists("Settings")) return null;
            // The stored value is the full signed manifest text, not a bare version, so it is
            // verified again on every read.
            var rows = db.Query<string>("SELECT SVal FROM Settings WHERE SKey=?", r => Convert.ToString(r[0]), Key);
            if (rows.Count == 0 || string.IsNullOrEmpty(rows[0])) return null;
            // التوقيع والمنتج يُفحصان دون انتهاء الصلاحية.
            var probe = UpdateVerifier.Authentic(rows[0], DateTime.UtcNow, true);
            if (!probe.Ok || probe.Manifest.Policy != "mandatory") return null;   // الأرضية للبيان الإلزامي فقط
            return probe.Manifest.Version;
        }

        /// <summary>يرفع الأرضية إلى نسخة البيان إن كانت أعلى.</summary>
        public static void Raise(Db db, string manifestText)
        {
            if (!db.TableExists("Settings")) return;
            // لا يُقبل إلا بيان موقّع صالح بسياسة إلزامية.
            var a = UpdateVerifier.Authentic(manifestText, DateTime.UtcNow, true);
            if (!a.Ok || a.Manifest.Policy != "mandatory") return;
            var cur = Get(db);
            // Returns without writing unless the new version is strictly higher, so the floor
            // never goes down.
            if (cur != null && cur >= a.Manifest.Version) return;
            db.InTransaction(() =>
            {
                // Delete and insert run in one transaction so the key never has zero or two rows.
                db.Execute("DELETE FROM Settings WHERE SKey=?", Key);
                db.Execute("INSERT INTO Settings (SKey, SVal) VALUES (?, ?)", Key, manifestText);
            });
        }

        /// <summary>
        /// في قاعدة بعيدة: يمنع الدخول بإصدار أقدم من الأرضية.
        /// </summary>
        public static void Enforce(Db db, Version installed)
        {
            // Only remote databases are enforced; the local machine is where updates are
            // installed.
            if (!db.IsRemote) return;
            var min = Get(db);
            if (min == null || installed >= min) return;
            throw new SubDeviceOutdatedException(
                "يجب تحديث البرنامج على هذا الجهاز إلى الإصدار " + UpdateVersion.Text(min)
                + " على الأقل (تحديث إلزامي من المالك). حدّثه من الجهاز الرئيسي "
                + "ثم ادخل من جديد.");
        }
    }
}
