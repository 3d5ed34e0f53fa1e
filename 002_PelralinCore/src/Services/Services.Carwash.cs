using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Laundry;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Printing;

namespace Pelralin.Core.Services
{
    /// <summary>أنواع الأعمدة وفقاً للبيانات.</summary>
    public enum ColKind
    {
        /// <summary>نص حر.</summary>
        Text = 0,
        /// <summary>مبلغ.</summary>
        Money = 1,
        /// <summary>كمية.</summary>
        Qty = 2,
        /// <summary>تاريخ.</summary>
        Date = 3,
        /// <summary>عدد صحيح.</summary>
        Int = 4
    }
}

namespace Pelralin.Core.Provisioning
{
}
