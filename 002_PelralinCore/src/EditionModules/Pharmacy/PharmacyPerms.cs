using Pelralin.Core.Domain;
using Pelralin.Core.VendorLink;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.EditionModules.Pharmacy
{
    /// <summary>صلاحيات وحدة الصيدلية.</summary>
    public static class PharmacyPerms
    {
        /// <summary>استخدام وحدة الصيدلية</summary>
        public const string Use               = "pharm.use";

        /// <summary>صرف الوصفات</summary>
        public const string Dispense          = "pharm.rx";
    }
}
