using Pelralin.Core.Domain;

namespace Pelralin.Core.Services
{
    /// <summary>حالات إقرار ضريبة القيمة المضافة.</summary>
    public static class VatReturnStatus
    {
        /// <summary>مغلق</summary>
        public const string Closed = "Closed";
        /// <summary>مُقدَّم</summary>
        public const string Filed = "Filed";
        /// <summary>مدفوع</summary>
        public const string Paid = "Paid";
        /// <summary>مسترد</summary>
        public const string Refunded = "Refunded";
        /// <summary>أُعيد فتحه</summary>
        public const string Reopened = "Reopened";
    }

    /// <summary>معالجة رصيد الضريبة الدائن.</summary>
    public static class VatCredit
    {
        /// <summary>ترحيل للإقرار التالي</summary>
        public const string Carry = "Carry";
        /// <summary>مطالبة برد نقدي</summary>
        public const string Refund = "Refund";
    }

    /// <summary>مصدر تصحيح الضريبة.</summary>
    public static class VatCorrSource
    {
        /// <summary>يدوي</summary>
        public const string Manual = "Manual";
        /// <summary>تلقائي</summary>
        public const string Auto = "Auto";
        /// <summary>مرفوض</summary>
        public const string Rejected = "Rejected";
        /// <summary>معدّل</summary>
        public const string Amended = "Amended";
    }

    /// <summary>مستويات ملاحظات الإقرار.</summary>
    public static class VatIssueLevel
    {
        /// <summary>معلومة</summary>
        public const int Info = 0;
        /// <summary>تنبيه</summary>
        public const int Warning = 1;
        /// <summary>حاجب: يمنع الإقرار</summary>
        public const int Blocking = 2;
    }
}
