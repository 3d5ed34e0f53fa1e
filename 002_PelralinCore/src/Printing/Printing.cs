using System.IO.Compression;
using System.Xml.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Printing
{
    /// <summary>أنواع الحقول في القماش.</summary>
    public enum PrintFieldType { Text, Money, Qty, Date, Time, Percent, Image, Code }

    /// <summary>أنواع عناصر الرسم.</summary>
    public enum DlKind { Text, Rect, Line, Qr, Barcode, Image }

    /// <summary>أسماء ثابتة لبنود القالب المقفلة.</summary>
    public static class LockRule
    {
        /// <summary>عنوان نوع المستند.</summary>
        public const string Title        = "L-TITLE";
        /// <summary>الرقم المسلسل.</summary>
        public const string No           = "L-NO";
        /// <summary>تاريخ الإصدار.</summary>
        public const string Date         = "L-DATE";

        /// <summary>اسم البائع.</summary>
        public const string SellerName   = "L-SELLER-NAME";
        /// <summary>عنوان البائع.</summary>
        public const string SellerAddr   = "L-SELLER-ADDR";
        /// <summary>الرقم الضريبي للبائع.</summary>
        public const string SellerVat    = "L-SELLER-VAT";

        /// <summary>اسم المشتري.</summary>
        public const string BuyerName    = "L-BUYER-NAME";
        /// <summary>عنوان المشتري.</summary>
        public const string BuyerAddr    = "L-BUYER-ADDR";
        /// <summary>الرقم الضريبي للمشتري.</summary>
        public const string BuyerVat     = "L-BUYER-VAT";

        /// <summary>وصف السطر.</summary>
        public const string LineDesc     = "L-LINE-DESC";
        /// <summary>سعر الوحدة.</summary>
        public const string LinePrice    = "L-LINE-PRICE";
        /// <summary>الكمية.</summary>
        public const string LineQty      = "L-LINE-QTY";
        /// <summary>خصم السطر.</summary>
        public const string LineDisc     = "L-LINE-DISC";
        /// <summary>نسبة الضريبة.</summary>
        public const string Rate         = "L-RATE";
        /// <summary>ضريبة السطر.</summary>
        public const string LineVat      = "L-LINE-VAT";

        /// <summary>المبلغ الخاضع للضريبة.</summary>
        public const string Taxable      = "L-TAXABLE";
        /// <summary>مجموع الضريبة.</summary>
        public const string VatTotal     = "L-VAT-TOTAL";
        /// <summary>الإجمالي شامل الضريبة.</summary>
        public const string Incl         = "L-INCL";
        /// <summary>الصافي/الإجمالي العام.</summary>
        public const string Gross        = "L-GROSS";
        /// <summary>الدفعة المقدمة.</summary>
        public const string Advance      = "L-ADVANCE";

        /// <summary>المعالجة الضريبية.</summary>
        public const string Treatment    = "L-TREATMENT";
        /// <summary>صورة QR.</summary>
        public const string Qr           = "L-QR";
        /// <summary>المرجع.</summary>
        public const string Ref          = "L-REF";
        /// <summary>سبب الإلغاء/الإشعار.</summary>
        public const string Reason       = "L-REASON";
    }

    /// <summary>
    /// حالة رمز QR للمستند.
    /// </summary>
    public enum QrState
    {
        /// <summary>
        /// The members carry no explicit values, so their numbers follow declaration order,
        /// starting at None = 0. Inserting or reordering members changes any stored integer values.
        /// </summary>
        None,
        Code,
        Pending,
        Legacy,
        Hold,
    }

    /// <summary>
    /// أنواع القوالب.
    /// </summary>
    public static class TplKind
    {
        /// <summary>قالب قياسي.</summary>
        public const string Standard   = "Standard";
        /// <summary>قالب مبسط.</summary>
        public const string Simplified = "Simplified";
    }

    /// <summary>
    /// عائلات القوالب.
    /// </summary>
    public static class TplFamilyKind
    {
        /// <summary>مستند.</summary>
        public const string Document = "Document";
        /// <summary>إيصال.</summary>
        public const string Slip     = "Slip";
        /// <summary>إطار.</summary>
        public const string Frame    = "Frame";
    }

    /// <summary>مستطيل في تصميم القالب.</summary>
    public struct TplBox
    {
        /// <summary>
        /// Integer position and size. Units and range are not checked here, and negative values are
        /// not rejected.
        /// </summary>
        public int X, Y, W, H;
    }
}

namespace Pelralin.Core.Printing
{
    /// <summary>قياس النص للطباعة.</summary>
    public interface IPrintMeasurer
    {
        /// <summary>أبعاد النص بالخط المحدد.</summary>
        TextSize Measure(string text, string font, int size, bool bold, int maxWidth);

        /// <summary>هل الخط متوفر؟</summary>
        bool FontExists(string font);
    }
}
