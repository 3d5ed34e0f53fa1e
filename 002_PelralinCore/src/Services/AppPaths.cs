/*
 * Works out where the program keeps its data, license, logs and backups, and which extension
 * company files use. The data root is taken from PELRALIN_DATA if set, then from a DataRoot value
 * under the edition's registry key, then from local application data. The companies and logs
 * folders sit under that root. The default backup folder follows a set PELRALIN_DATA, then a ready
 * fixed D: drive, then common application data. CompanyFile describes one listed company and
 * builds the text shown for it.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Pelralin.Core.Services
{
    /// <summary>مسارات البرنامج الثابتة.</summary>
    public static class AppPaths
    {
        /// <summary>
        /// The storage choice is read from the environment on every access, so the extension
        /// changes if that variable changes between calls.
        /// </summary>
        public static string CompanyExt { get { return Edition.UseJet ? ".amdb" : ".amsql"; } }
        public static string DataRoot
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("PELRALIN_DATA");
                if (!string.IsNullOrEmpty(env)) return env;
                // The machine hive is checked before the user hive, so a machine-wide value wins.
                // A registry error in one hive is swallowed and the next hive or the fallback is
                // tried.
                foreach (var hive in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                    try { using (var k = hive.OpenSubKey(Edition.RegistryKey)) { var dir = k == null ? null : k.GetValue("DataRoot") as string; if (!string.IsNullOrEmpty(dir)) return dir; } }
                    catch { }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Edition.FolderName);
            }
        }
        public static string LicenseDir
        {
            get { var env = Environment.GetEnvironmentVariable("PELRALIN_LICENSE_DIR"); return string.IsNullOrEmpty(env) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Edition.FolderName, "License") : env; }
        }
        public static string CompaniesDir { get { return Path.Combine(DataRoot, "Data"); } }
        public static string LogsDir { get { return Path.Combine(DataRoot, "Logs"); } }

        /// <summary>المجلد الافتراضي للنسخ الاحتياطية: تحت جذر البيانات إن عُيّن PELRALIN_DATA، وإلا على القرص D: إن كان قرصاً ثابتاً جاهزاً، وإلا في بيانات البرنامج المشتركة.</summary>
        public static string DefaultBackupDir()
        {
            // Whenever PELRALIN_DATA is set, backups follow the data root, even if a D: drive
            // exists.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELRALIN_DATA"))) return Path.Combine(DataRoot, "Backups");
            // Any error while querying D: falls through to the common application data folder.
            try { var d = new DriveInfo("D"); if (d.IsReady && d.DriveType == DriveType.Fixed) return @"D:\" + Edition.FolderName + "-Backup"; } catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Edition.FolderName, "Backups");
        }

        public static string SafeFileName(string s)
        {
            // Each invalid file-name character becomes '_' before trimming, e.g. "A/B:C " becomes
            // "A_B_C".
            foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }
    }

    public sealed class CompanyFile
    {
        public string Path, NameAr, NameEn, Code, Note = "";
        public DateTime Created;
        public bool ArchiveCopy;
        public bool Remote;
        public string Server;   // الحاسوب المضيف، لملف في مجلد مشارك

        /// <summary>
        /// Only codes ending in "-R" plus exactly twelve digits match, e.g. "C01-R123456789012". A
        /// null code is never a restored copy.
        /// </summary>
        public bool IsRestoredCopy { get { return Code != null && System.Text.RegularExpressions.Regex.IsMatch(Code, "-R\\d{12}$"); } }

        public override string ToString()
        {
            // The English name is used only when the interface is not Arabic and NameEn is
            // non-empty.
            var s = Localization.L.Arabic || string.IsNullOrEmpty(NameEn) ? NameAr : NameEn;
            if (!string.IsNullOrEmpty(Note)) s += " — " + Note;
            // A remote file gets a localized label naming its host from Server.
            return Remote ? s + " — " + Localization.L.T("lbl.onMainPc", new object[]{Server}) : s;
        }
    }
}
