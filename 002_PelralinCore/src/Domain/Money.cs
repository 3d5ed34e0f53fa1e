/*
 * Shared constants and helpers: rounding and invariant formatting of amounts and quantities, and a
 * date string wrapped for right-to-left text. It also holds string code sets with checks for
 * account nature, order types, cash and bank kinds, import VAT modes and tax categories. DocType
 * keeps a fixed table of document types with flags for line kind, stock effect, party kind,
 * payment mode, posting and VAT. DocType.Get looks a code up in that table and throws on an
 * unknown one.
 */
namespace Pelralin.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public static class Money
    {
        /// <summary>
        /// The F and Q format strings hard-code the same two and four decimal places, so changing
        /// these constants does not change the printed form.
        /// </summary>
        public const int MoneyDp = 2;
        public const int QtyDp = 4;

        /// <summary>
        /// Rounds midpoints away from zero rather than to even: R2(2.345) is 2.35 and R2(-2.345) is
        /// -2.35, where banker's rounding would give 2.34.
        /// </summary>
        public static decimal R2(decimal v) { return Math.Round(v, MoneyDp, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// For example, R4(1.23445) is 1.2345.
        /// </summary>
        public static decimal R4(decimal v) { return Math.Round(v, QtyDp, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Always two decimals with a comma thousands separator, whatever the machine culture:
        /// 1234.5 gives "1,234.50".
        /// </summary>
        public static string F(decimal v) { return v.ToString("#,##0.00", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Drops trailing zeros and shows up to four decimals: 3 gives "3", 2.50 gives "2.5", and
        /// 1.23456 gives "1.2346".
        /// </summary>
        public static string Q(decimal v) { return v.ToString("#,##0.####", CultureInfo.InvariantCulture); }

        /// <summary>A date rendered in string context, wrapped in left-to-right embedding marks.</summary>
        public static string Dt(this DateTime d)
        {
            // Inside right-to-left Arabic text the embedding marks keep the digits and dashes of
            // yyyy-MM-dd in left-to-right order. The date pattern uses the invariant culture's
            // Gregorian calendar, whatever the machine locale.
            return "\x202A" + d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "\x202C";
        }
    }

    public static class Nature
    {
        public const string Asset = "A";
        public const string Liability = "L";
        public const string Equity = "E";
        public const string Revenue = "R";
        public const string Expense = "X";

        /// <summary>
        /// True only for A, L and E. Revenue, Expense, null or any unknown code give false.
        /// </summary>
        public static bool IsBalanceSheet(string n) { return n == Asset || n == Liability || n == Equity; }
        /// <summary>
        /// True only for Asset and Expense. Liability, Equity, Revenue and any unknown code give
        /// false.
        /// </summary>
        public static bool DebitNormal(string n) { return n == Asset || n == Expense; }
    }

    public static class OrderTypes
    {
        public const string DineIn = "D";
        public const string Takeaway = "T";
        public const string Delivery = "L";
        /// <summary>
        /// Null and "" are rejected.
        /// </summary>
        public static bool Valid(string t) { return t == DineIn || t == Takeaway || t == Delivery; }
    }

    public static class CashBankKind
    {
        public const string Cash = "C";
        public const string Bank = "B";
        public const string ChequesIn = "R";   // receivable instrument
        public const string ChequesOut = "P";  // payable instrument
        /// <summary>
        /// Only the two instrument kinds count; Cash and Bank give false.
        /// </summary>
        public static bool IsCheque(string k) { return k == ChequesIn || k == ChequesOut; }
    }

    /// <summary>The import treatment of a cost or an import line.</summary>
    public static class ImportVatMode
    {
        public const string None = "";          // ordinary purchase
        public const string Customs = "CUS";    // import VAT paid to customs
        public const string Deferred = "DEF";   // reverse charge deferred to the VAT return
        public const string ReverseCharge = "RCM"; // ordinary invoice, recover + charge together
        /// <summary>
        /// Accepts "" as None but rejects null.
        /// </summary>
        public static bool Valid(string m) { return m == None || m == Customs || m == Deferred || m == ReverseCharge; }
        /// <summary>
        /// Treats null and "" alike as non-import. Any other non-empty string counts as import,
        /// even one that Valid rejects.
        /// </summary>
        public static bool IsImport(string m) { return m != null && m.Length > 0; }
        /// <summary>The tax is returned on the VAT return — input AND output in one, net nil.</summary>
        public static bool SelfAssessed(string m) { return m == Deferred || m == ReverseCharge; }
    }

    // Tax category — the METHOD:
    // S standard, Z zero-rated (≠ exempt), E exempt, O out of scope.
    public static class TaxCat
    {
        public const string Standard = "S";
        public const string Zero = "Z";
        public const string Exempt = "E";
        public const string OutOfScope = "O";
        /// <summary>
        /// Unlike ImportVatMode.Valid, an empty string is not a valid category.
        /// </summary>
        public static bool Valid(string c) { return c == Standard || c == Zero || c == Exempt || c == OutOfScope; }
    }

    /// <summary>Document type codes of <see cref="DocType.All"/>, by code and by name.</summary>
    public static class DocTypes
    {
        public const string SI = "SI", SR = "SR", SD = "SD", PI = "PI", PR = "PR", RV = "RV", PV = "PV", TR = "TR";
        public const string Sales = SI, SalesReturn = SR, Purchase = PI, Receipt = RV, Payment = PV, Journal = "JV",
                            Quote = "QT", SalesOrder = "SO", PurchaseOrder = "PO", VatReturn = "VR";
    }

    public sealed class DocType
    {
        public string Code;          // 2-char DOC_TYPE key
        public string NameAr, NameEn;
        public int OrigTyp;          // ORIG_TYP: 1 buy · 2 sale · 5 sales return · 6 buy return ·
                                     // 7 opening · 8 transfer · 15/16 stock issue/receipt · 0 none
        public LineKind Lines;
        public StockEffect Stock;
        public string PartyKind;     // 'C','S' or null
        public bool HasPayMode;
        public bool Posts;           // false = pure service module (quotation/order)
        public bool HasVat;
        public bool IsReturn;
        public bool HasCashBank;
        public string Group;         // menu group
        /// <summary>
        /// Flags not set in an entry stay false. For example, HasCashBank is true only for RV and
        /// PV, and QT, SO and PO have Posts false and no HasPayMode. The field is readonly, but the
        /// list itself can still be added to.
        /// </summary>
        public static readonly List<DocType> All = new List<DocType>
        {
            new DocType { Code="SI", NameAr="فاتورة مبيعات", NameEn="Sales invoice",     OrigTyp=2, Lines=LineKind.Items,    Stock=StockEffect.Out,      PartyKind="C", HasPayMode=true,  Posts=true,  HasVat=true,  Group="sales" },
            new DocType { Code="SR", NameAr="مرتجع مبيعات",  NameEn="Sales return",      OrigTyp=5, Lines=LineKind.Items,    Stock=StockEffect.In,       PartyKind="C", HasPayMode=true,  Posts=true,  HasVat=true,  IsReturn=true, Group="sales" },
            new DocType { Code="SD", NameAr="إشعار مدين",   NameEn="Debit note",        OrigTyp=0, Lines=LineKind.Items,    Stock=StockEffect.None,     PartyKind="C", HasPayMode=true,  Posts=true,  HasVat=true,  Group="sales" },
            new DocType { Code="PI", NameAr="فاتورة مشتريات", NameEn="Purchase invoice", OrigTyp=1, Lines=LineKind.Items,    Stock=StockEffect.In,       PartyKind="S", HasPayMode=true,  Posts=true,  HasVat=true,  Group="purchases" },
            new DocType { Code="PR", NameAr="مرتجع مشتريات", NameEn="Purchase return",   OrigTyp=6, Lines=LineKind.Items,    Stock=StockEffect.Out,      PartyKind="S", HasPayMode=true,  Posts=true,  HasVat=true,  IsReturn=true, Group="purchases" },
            new DocType { Code="QT", NameAr="عرض سعر",      NameEn="Quotation",         OrigTyp=0, Lines=LineKind.Items,    Stock=StockEffect.None,     PartyKind="C", HasVat=true, Posts=false, Group="orders" },
            new DocType { Code="SO", NameAr="طلبية مبيع",    NameEn="Sales order",       OrigTyp=0, Lines=LineKind.Items,    Stock=StockEffect.None,     PartyKind="C", HasVat=true, Posts=false, Group="orders" },
            new DocType { Code="PO", NameAr="طلبية شراء",    NameEn="Purchase order",    OrigTyp=0, Lines=LineKind.Items,    Stock=StockEffect.None,     PartyKind="S", HasVat=true, Posts=false, Group="orders" },
            new DocType { Code="OS", NameAr="أرصدة أول المدة للمواد", NameEn="Opening stock", OrigTyp=7, Lines=LineKind.Items, Stock=StockEffect.In, Posts=true, Group="stock" },
            new DocType { Code="TR", NameAr="مناقلة بين المستودعات", NameEn="Warehouse transfer", OrigTyp=8, Lines=LineKind.Items, Stock=StockEffect.Transfer, Posts=true, Group="stock" },
            new DocType { Code="AI", NameAr="إدخال مواد بسند / تسوية", NameEn="Stock receipt / adjustment in", OrigTyp=16, Lines=LineKind.Items, Stock=StockEffect.In, Posts=true, Group="stock" },
            new DocType { Code="AO", NameAr="صرف مواد بسند / تالف",   NameEn="Stock issue / damage", OrigTyp=15, Lines=LineKind.Items, Stock=StockEffect.Out, Posts=true, Group="stock" },
            new DocType { Code="SC", NameAr="جرد وتسوية جردية",        NameEn="Stocktaking", OrigTyp=0, Lines=LineKind.Items, Stock=StockEffect.Count, Posts=true, Group="stock" },
            new DocType { Code="RV", NameAr="سند قبض",        NameEn="Receipt voucher",      OrigTyp=21, Lines=LineKind.Accounts, Posts=true, HasCashBank=true, Group="vouchers" },
            new DocType { Code="PV", NameAr="سند صرف",        NameEn="Payment voucher",      OrigTyp=20, Lines=LineKind.Accounts, Posts=true, HasCashBank=true, Group="vouchers" },
            new DocType { Code="JV", NameAr="سند قيد",        NameEn="Journal voucher",      OrigTyp=23, Lines=LineKind.Accounts, Posts=true, Group="vouchers" },
            new DocType { Code="OB", NameAr="قيد الأرصدة الافتتاحية", NameEn="Opening balances entry", OrigTyp=0, Lines=LineKind.Accounts, Posts=true, Group="vouchers" },
            new DocType { Code="YC", NameAr="قيد إقفال السنة المالية", NameEn="Year-end closing entry", OrigTyp=0, Lines=LineKind.Accounts, Posts=true, Group="system" },
            // VAT settlement against the tax authority.
            new DocType { Code="VR", NameAr="تسوية إقرار ضريبي", NameEn="VAT return settlement", OrigTyp=0, Lines=LineKind.Accounts, Posts=true, Group="system" },
        };

        /// <summary>
        /// A linear, case-sensitive scan that returns the first entry with the code, so "si" or
        /// null throws ArgumentException. Document.Type calls this, so reading Type on a document
        /// with an unknown DocType throws.
        /// </summary>
        public static DocType Get(string code)
        {
            foreach (DocType t in All) if (t.Code == code) return t;
            throw new ArgumentException("Unknown document type " + code);
        }

        /// <summary>
        /// Returns NameEn without any fallback to Arabic, unlike the entity Name methods.
        /// </summary>
        public string Name(bool ar) { return ar ? NameAr : NameEn; }
    }
}
