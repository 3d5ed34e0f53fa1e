/*
 * Describes a backup: the manifest records what it holds and when, and the info record pairs the
 * backup file's path with that manifest, size and verify level.
 */
using System.Collections.Generic;

namespace Pelralin.Core.Services
{
    public sealed class BackupManifest
    {
        public string App = "Pelralin";
        public string AppVersion;
        public int SchemaVersion;
        public string CompanyCode;
        public string CompanyName;
        public Dictionary<string, int> RowCounts = new Dictionary<string, int>();
        /// <summary>
        /// Compared as ordinal text when picking the newest backup per company, so its text must
        /// sort in time order.
        /// </summary>
        public string CreatedAt;
        public string Sha256;
        public string CreatedBy;
        // The company's identity at the moment of the backup.
        public string LegalId;
    }

    public sealed class BackupInfo
    {
        public string Path;
        public BackupManifest Manifest;
        public long Size;
        public string VerifyLevel;
    }
}
