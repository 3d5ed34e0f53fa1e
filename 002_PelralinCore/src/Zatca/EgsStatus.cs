using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Zatca
{
    /// <summary>حالات جهاز EGS لدى ZATCA.</summary>
    public static class EgsStatus
    {
        /// <summary>جديد</summary>
        public const string New = "NEW";
        /// <summary>مرحلة الامتثال</summary>
        public const string Compliance = "COMPLIANCE";
        /// <summary>نشط</summary>
        public const string Active = "ACTIVE";
        /// <summary>متقاعد</summary>
        public const string Retired = "RETIRED";
    }
}
