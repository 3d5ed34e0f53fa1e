namespace Pelralin.Core.Domain {
    /// <summary>نوع السطر في شبكة المستند:
    /// أصناف مخزنية / حسابات مالية.</summary>
    public enum LineKind { Items, Accounts }

    /// <summary>حالة الشيك. O = مفتوح، C = محصّل، B = مرتجع.</summary>
    public static class ChequeState
    {
        /// <summary>
        /// One-letter codes kept as strings. Stored values must match these letters exactly, so
        /// changing a letter breaks comparison with existing records.
        /// </summary>
        public const string Open = "O", Collected = "C", Bounced = "B";
    }

    /// <summary>حالة المستند.</summary>
    public static class DocStatus
    {
        /// <summary>مسودة.</summary>
        public const string Draft = "D";
        /// <summary>مرحّل.</summary>
        public const string Posted = "P";
        /// <summary>ملغى.</summary>
        public const string Cancelled = "C";
    }

    /// <summary>طريقة الدفع.</summary>
    public static class PayMode
    {
        /// <summary>نقداً.</summary>
        public const string Cash = "C";
        /// <summary>آجل.</summary>
        public const string Credit = "R";
        /// <summary>بطاقة.</summary>
        public const string Card = "K";
        /// <summary>تحويل.</summary>
        public const string Transfer = "T";
        /// <summary>مختلط.</summary>
        public const string Mixed = "M";
    }

    /// <summary>تصنيف سطر الصنف لحساب المخزون.</summary>
    public enum StockEffect
    {
        /// <summary>لا أثر مخزون (خدمة).</summary>
        None = 0,
        /// <summary>يدخل المخزن (شراء/مرتجع بيع).</summary>
        In = 1,
        /// <summary>يخرج من المخزن (بيع/مرتجع شراء).</summary>
        Out = 2,
        /// <summary>تحويل بين مخازن.</summary>
        Transfer = 3,
        /// <summary>جرد.</summary>
        Count = 4,
    }

    /// <summary>رموز حسابات النظام.</summary>
    public static class SysAcc
    {
        /// <summary>
        /// These are the system codes used to find accounts, not display names. Renaming a value
        /// breaks the link to accounts that already carry the old code.
        /// </summary>
        public const string Cash = "CASH";
        public const string Bank = "BANK";
        public const string Inventory = "INVENTORY";
        public const string Customers = "CUSTOMERS";
        public const string Suppliers = "SUPPLIERS";
        /// <summary>
        /// VatOut and VatIn are separate codes from VatDue and VatCorr. Each names its own account,
        /// so they must not be merged.
        /// </summary>
        public const string VatOut = "VAT_OUT";
        public const string VatIn = "VAT_IN";
        public const string Sales = "SALES";
        /// <summary>
        /// Several values differ from their member names, e.g. "SALES_RET", "PURCH_EXP",
        /// "ADV_CUST". Always use the constant rather than rebuilding the string from the name.
        /// </summary>
        public const string SalesReturns = "SALES_RET";
        public const string Cogs = "COGS";
        public const string InvAdjust = "INV_ADJ";
        public const string OpeningEquity = "OPENING";
        public const string Purchases = "PURCH_EXP";
        public const string RetainedEarnings = "RETAINED";
        public const string Discount = "DISC";
        public const string ServiceRevenue = "SERVICE_REV";
        public const string CashDiff = "CASH_DIFF";
        public const string CustAdvances = "ADV_CUST";
        public const string CardFees = "CARD_FEES";
        public const string DeliveryFees = "DELIVERY_FEES";
        public const string SalesCommissions = "SALES_COMM";
        public const string RepsDue = "REPS_DUE";
        public const string VatDue = "VAT_DUE";
        public const string VatCorr = "VAT_CORR";
    }
}
