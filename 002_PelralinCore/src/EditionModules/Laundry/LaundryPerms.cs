using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Laundry
{
    /// <summary>صلاحيات وحدة المغسلة.</summary>
    public static class LaundryPerms
    {
        /// <summary>استخدام وحدة المغسلة</summary>
        public const string Use        = "laundry.use";
        /// <summary>تسليم غير مدفوع</summary>
        public const string DeliverUnpaid = "laundry.unpaid";
        /// <summary>إلغاء فاتورة خدمة محفوظة</summary>
        public const string Cancel     = "laundry.cancel";
    }
}
