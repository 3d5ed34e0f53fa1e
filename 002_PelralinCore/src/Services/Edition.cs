using System;

namespace Pelralin.Core.Services
{
    /// <summary>هوية المنتج، في ملف واحد حتى لا تتبعثر في الشاشات.</summary>
    public static class Edition
    {
        public const string ProductId = "PELRALIN";
        /// <summary>
        /// Product identity constants. RegistryKey and FolderName feed the registry lookups and
        /// folder paths in AppPaths, so changing them moves where data is found.
        /// </summary>
        public const string EditionId = "SQLSERVER-1C1D";
        public const string RegistryKey = @"Software\PelralinSQL";
        public const string FolderName = "PelralinSQL";

        /// <summary>تخزين Jet بدل SQL، يُختار بمتغيّر البيئة PELRALIN_STORAGE=jet.</summary>
        public static bool UseJet => string.Equals(Environment.GetEnvironmentVariable("PELRALIN_STORAGE"), "jet", StringComparison.OrdinalIgnoreCase);
    }
}
