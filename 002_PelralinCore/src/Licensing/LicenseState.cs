using System.Security;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Licensing
{
    /// <summary>حالة الترخيص مصنفة.</summary>
    public enum LicenseState
    {
        /// <summary>لا يوجد ملف ترخيص.</summary>
        Missing,
        /// <summary>الملف فاسد (ليس مفتاحاً).</summary>
        Corrupt,
        /// <summary>التوقيع غير صالح.</summary>
        BadSignature,
        /// <summary>مفتاح لمنتج آخر.</summary>
        WrongProduct,
        /// <summary>مرتبط بجهاز آخر.</summary>
        WrongDevice,
        /// <summary>مرتبط بمنشأة أخرى.</summary>
        WrongCompany,
        /// <summary>صالح.</summary>
        Valid,
        /// <summary>انتهت الصلاحية.</summary>
        Expired,
    }
}
