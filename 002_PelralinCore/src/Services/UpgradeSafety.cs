using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// The checks that sit around a schema upgrade:
    ///
    ///  - a database left in a restricted access mode (e.g. SINGLE_USER) is put back to MULTI_USER.
    ///
    ///  - the pre-upgrade backup of a database is remembered by a marker file, honoured for
    ///    MaxMarkerAge, and old safety copies are pruned.
    /// </summary>
    public static class UpgradeSafety
    {
        /// <summary>
        /// Puts a database whose access mode is not MULTI_USER back to MULTI_USER.
        /// Returns true when the mode was changed.
        /// </summary>
        public static bool EnsureMultiUser(string database, Action<string> log)
        {
            // A null or empty name means there is nothing to look up, so the call reports no
            // change.
            if (string.IsNullOrEmpty(database)) return false;
            using (var m = SqlCompany.OpenMaster())
            {
                // The name is embedded as an N'' literal, so each single quote is doubled to keep
                // it inside the string.
                string mode = Convert.ToString(m.ScalarRaw(
                    "SELECT user_access_desc FROM sys.databases WHERE name=N'" + database.Replace("'", "''") + "'"));
                // An empty result means no database of that name exists; it is left alone, like
                // one already in MULTI_USER.
                if (string.IsNullOrEmpty(mode) || mode == "MULTI_USER") return false;
                // Inside the bracketed identifier a closing bracket is doubled, the T-SQL escape
                // for ].
                m.ExecuteRaw("ALTER DATABASE [" + database.Replace("]", "]]") + "] SET MULTI_USER");
                if (log != null) log("opened again for every device (" + mode + " left by an interrupted update): " + database);
                return true;
            }
        }

        /// <summary>Max age of a pending marker worth honouring.</summary>
        public static readonly TimeSpan MaxMarkerAge = TimeSpan.FromDays(3);

        /// <summary>Marker file for a database's kept pre-upgrade backup.</summary>
        public static string MarkerFile(string preUpgradeDir, string database)
        {
            // Characters other than letters, digits, '_' and '-' become '_', so "a.b c" maps to
            // "pending-a_b_c.txt". Distinct names can therefore share one marker.
            var safe = new System.Text.StringBuilder();
            foreach (char c in database)
                safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            return Path.Combine(preUpgradeDir, "pending-" + safe + ".txt");
        }

        public static void MarkPending(string preUpgradeDir, string database, string backupFile)
        {
            Directory.CreateDirectory(preUpgradeDir);
            // Written without a byte-order mark, so the marker holds just the backup path.
            File.WriteAllText(MarkerFile(preUpgradeDir, database), backupFile, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// The kept pre-upgrade backup of a database, if one is pending AND still within
        /// MaxMarkerAge and the backup file still exists. Touches nothing.
        /// </summary>
        public static string PendingBackup(string preUpgradeDir, string database)
        {
            try
            {
                string marker = MarkerFile(preUpgradeDir, database);
                if (!File.Exists(marker)) return null;
                // Age is taken from the file's last write time, so rewriting a marker restarts its
                // MaxMarkerAge window.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) > MaxMarkerAge) return null;
                string file = File.ReadAllText(marker, System.Text.Encoding.UTF8).Trim();
                // The path is trimmed first; an empty marker or one whose backup is gone counts as
                // no pending backup.
                return file.Length > 0 && File.Exists(file) ? file : null;
            }
            catch (IOException) { return null; }
        }

        public static void ClearPending(string preUpgradeDir, string database)
        {
            // Deleting a marker that does not exist does not throw, so clearing twice is harmless.
            try { File.Delete(MarkerFile(preUpgradeDir, database)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Removes OLD safety copies from PreUpgrade.
        ///
        /// Grouped by filename prefix (everything before the last two underscore-separated
        /// parts, the timestamp), newest `keep` (at least one) kept per group, so each company
        /// keeps its own history. pending-*.txt files are never touched.
        /// </summary>
        public static int Prune(string preUpgradeDir, int keep, Action<string> log)
        {
            if (!Directory.Exists(preUpgradeDir)) return 0;
            // A backup a pending marker still points at is never deleted, whatever its age.
            var pinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string m in Directory.GetFiles(preUpgradeDir, "pending-*.txt"))
                try { pinned.Add(Path.GetFullPath(File.ReadAllText(m).Trim())); } catch { }
            int removed = 0;
            var groups = new Dictionary<string, List<FileInfo>>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in new DirectoryInfo(preUpgradeDir).GetFiles("*.amsbak"))
            {
                // For "Acme_20240101_120000.amsbak" this finds the underscore before the time
                // part.
                int hhmmss = f.Name.LastIndexOf('_');
                int ymd = hhmmss > 0 ? f.Name.LastIndexOf('_', hhmmss - 1) : -1;
                // With fewer than two underscores, or one only at the start, the whole name is its
                // own group and always survives.
                string prefix = ymd > 0 ? f.Name.Substring(0, ymd) : f.Name;
                List<FileInfo> g;
                if (!groups.TryGetValue(prefix, out g)) groups[prefix] = g = new List<FileInfo>();
                g.Add(f);
            }
            foreach (var g in groups.Values)
                foreach (var old in g.OrderByDescending(f => f.LastWriteTimeUtc).Skip(Math.Max(1, keep)))
                {
                    if (pinned.Contains(old.FullName)) continue;
                    // A file that cannot be deleted is skipped and not counted.
                    try { old.Delete(); removed++; } catch { }
                }
            if (removed > 0 && log != null)
                log("old safety backups removed from PreUpgrade: " + removed + " (newest " + keep + " per company kept)");
            return removed;
        }
    }
}
