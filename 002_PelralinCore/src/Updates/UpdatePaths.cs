/*
 * Holds the update folder locations and the check applied to package-relative paths. UserDir is
 * per user under local application data, while ResultFile, ApplyResultFile and MachineStateDir sit
 * under ProtectedStore in Program Files (x86).
 */
using System;
using System.IO;

namespace Pelralin.Core.Updates
{
    /// <summary>مسارات التحديث وفحص المسارات النسبية داخل الحزمة.</summary>
    public static class UpdatePaths
    {
        public static bool IsSafeRelative(string p)
        {
            // Example: "bin/app.dll" passes, while "/bin", "a/../b", "a//b", "C:\x" and paths with
            // non-ASCII letters fail; the last need the c >= 128 test because IsLetterOrDigit
            // alone accepts them.
            if (string.IsNullOrEmpty(p) || p.Length > 200 || p.StartsWith("/") || p.Contains("..") || p.Contains("//"))
                return false;
            foreach (var c in p)
            {
                if (c >= 128 || !char.IsLetterOrDigit(c) && c != '.' && c != '-' && c != '_' && c != '/')
                    return false;
            }
            return true;
        }

        public static string UserDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelralinSQL", "Updates"); }
        }

        public static string ProtectedStore
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Pelralin SQL Update"); }
        }

        public static string ResultFile { get { return Path.Combine(ProtectedStore, "last-update.txt"); } }
        public static string ApplyResultFile { get { return Path.Combine(ProtectedStore, "apply-result.txt"); } }
        public static string MachineStateDir { get { return Path.Combine(ProtectedStore, "state"); } }
    }
}
