/*
 * Keeps each e-invoicing unit's key, secrets, token and pending certificate as one JSON object
 * encrypted with machine-scoped DPAPI, in one file per company, unit and environment. Save and
 * Load both derive the file name and the DPAPI entropy from those same three values, so a file
 * decrypts only for the triple it was written under and only on the machine that wrote it. Save
 * also resets the folder's permissions before each write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// أسرار الربط مع فاتورة لوحدة فوترة واحدة — في ملف مشفّر
    /// (DPAPI على مستوى الجهاز) داخل مجلد بيانات الترخيص:
    /// مفتاح ECC، سرّا الامتثال والإنتاج، توكن الإنتاج، وشهادة الإنتاج المؤقتة.
    ///
    /// اسم الملف يحمل معرّف الشركة + معرّف الوحدة + البيئة.
    /// </summary>
    public static class ZatcaSecrets
    {
        public sealed class Bag
        {
            public string Key = "";                // EC PRIVATE KEY، base64 (SEC1 DER)
            public string ComplianceSecret = "";   // سرّ الامتثال
            public string ProductionSecret = "";   // سرّ الإنتاج
            public string ProductionToken = "";    // توكن الإنتاج
            public string PendingProductionCert = ""; // شهادة الإنتاج المؤقتة لحين التفعيل
        }

        public static string Folder { get { return Path.Combine(AppPaths.LicenseDir, "Zatca"); } }

        /// <summary>
        /// Example: company "ab-12", unit 3 and env "PRODUCTION" give "egs-ab_12-3-production.key".
        /// </summary>
        public static string FileName(string companyUid, int egsId, string env)
        {
            return "egs-" + Safe(companyUid) + "-" + egsId.ToString(CultureInfo.InvariantCulture)
                 + "-" + env.ToLowerInvariant() + ".key";
        }

        /// <summary>
        /// Every character that is not an ASCII letter or digit becomes '_', so the uid cannot add
        /// path separators; a null or empty uid gives "company".
        /// </summary>
        static string Safe(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
                sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
            return sb.Length == 0 ? "company" : sb.ToString();
        }

        /// <summary>
        /// This uses the raw company uid, not the Safe form, so two uids that map to the same file
        /// name still encrypt differently.
        /// </summary>
        static byte[] Entropy(string companyUid, int egsId, string env)
        {
            return Encoding.UTF8.GetBytes("Mehwar-ZATCA-EGS|" + companyUid + "|"
                + egsId.ToString(CultureInfo.InvariantCulture) + "|" + env);
        }

        public static void Save(string companyUid, int egsId, string env, Bag bag)
        {
            Directory.CreateDirectory(Folder);
            Protect(Folder);
            var plain = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(bag));
            byte[] enc = ProtectedData.Protect(plain, Entropy(companyUid, egsId, env), DataProtectionScope.LocalMachine);
            // Only the plaintext JSON buffer is cleared here, right after encryption.
            Array.Clear(plain, 0, plain.Length);
            string path = Path.Combine(Folder, FileName(companyUid, egsId, env));
            // Writing to a .tmp file and then replacing or moving it means a write that fails
            // partway leaves any existing key file intact.
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, enc);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static Bag Load(string companyUid, int egsId, string env)
        {
            string path = Path.Combine(Folder, FileName(companyUid, egsId, env));
            // A missing file is reported as needing a new link rather than yielding an empty Bag.
            if (!File.Exists(path))
                throw new BusinessException("مفتاح وحدة الفوترة الإلكترونية غير موجود على هذا الجهاز. "
                    + "يلزم إعادة الربط (تجديد الشهادة) من شاشة الربط مع فاتورة.");
            try
            {
                // Wrong entropy, a different machine or a damaged file all surface as
                // CryptographicException and become the re-link message; other failures, such as
                // malformed JSON, propagate unchanged.
                byte[] plain = ProtectedData.Unprotect(
                    File.ReadAllBytes(path), Entropy(companyUid, egsId, env), DataProtectionScope.LocalMachine);
                return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Bag>(Encoding.UTF8.GetString(plain));
            }
            catch (CryptographicException)
            {
                throw new BusinessException("تعذّر فتح مفتاح وحدة الفوترة الإلكترونية على هذا الجهاز "
                    + "(نُسخ من جهاز آخر أو تلف). يلزم إعادة الربط.");
            }
        }

        public static bool Exists(string companyUid, int egsId, string env)
        {
            return File.Exists(Path.Combine(Folder, FileName(companyUid, egsId, env)));
        }

        public static void Delete(string companyUid, int egsId, string env)
        {
            string path = Path.Combine(Folder, FileName(companyUid, egsId, env));
            // A missing file is not an error.
            if (File.Exists(path)) File.Delete(path);
        }

        // الوصول إلى المجلد: النظام المحلي والمشرفون والمستخدم الحالي فقط، لا وراثة من المجلد الأب.
        public static void Protect(string folder)
        {
            try
            {
                var dsec = new DirectorySecurity();
                // This breaks inheritance from the parent and drops inherited rules, leaving only
                // the three full-control rules below, which pass down to subfolders and files.
                dsec.SetAccessRuleProtection(true, false);
                InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                foreach (IdentityReference who in new IdentityReference[] {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                    WindowsIdentity.GetCurrent().User })
                    dsec.AddAccessRule(new FileSystemAccessRule(who, FileSystemRights.FullControl,
                        inh, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(folder, dsec);
            }
            catch (Exception) { }
        }
    }
}
