using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Updates
{
    /// <summary>
    /// مفاتيح التحديث المُلغاة: المدمجة في البرنامج مع ما تعلّمه من بيانات
    /// موقّعة، محفوظة في ملف للمستخدم وملف للجهاز.
    /// </summary>
    public static class RevokedUpdateKeys
    {
        static string UserFile { get { return Path.Combine(UpdatePaths.UserDir, "revoked-keys.txt"); } }
        static string MachineFile { get { return Path.Combine(UpdatePaths.MachineStateDir, "revoked-keys.txt"); } }

        static string[] Read(string f)
        {
            // A missing or unreadable file counts as no revocations, so IsRevoked does not throw.
            try { return File.Exists(f) ? File.ReadAllText(f).Split(new[] { ',', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries) : new string[0]; }
            catch { return new string[0]; }
        }
        /// <summary>يُفحص بعد التوقيع مباشرة: مفتاح مُلغىً يُرفض فورًا.</summary>
        public static bool IsRevoked(string keyId)
        {
            if (string.IsNullOrEmpty(keyId)) return false;
            // The built-in list is checked first; the two learned files add to it and can never
            // remove entries.
            if (UpdateKeys.Revoked.Contains(keyId, StringComparer.OrdinalIgnoreCase)) return true;
            return Read(MachineFile).Contains(keyId, StringComparer.OrdinalIgnoreCase)
                || Read(UserFile).Contains(keyId, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// يحفظ مفاتيح الإلغاء من بيان موقّع صالح إن كانت مرتبة مفتاح
        /// موقّعه تعلو مرتبة كل منها (الأضعف لا يلغي قط).
        /// </summary>
        public static void Learn(UpdateManifest m)
        {
            if (!LearnEnabled) return;
            // Entries that outrank the signer are dropped silently, so a weaker key cannot revoke
            // a stronger one.
            var keys = m.Revoke.Where(r => UpdateKeyRank.MayRevoke(m.KeyId, r)).ToList();
            if (keys.Count == 0) return;
            foreach (var file in new[] { UserFile, MachineFile })
            {
                try
                {
                    // Union keeps existing entries and removes duplicates ignoring case, so
                    // learning the same key twice changes nothing.
                    var all = Read(file).Union(keys, StringComparer.OrdinalIgnoreCase).ToArray();
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, string.Join(",", all));
                }
                catch { }
            }
        }
        public static bool LearnEnabled = true;
    }
}
