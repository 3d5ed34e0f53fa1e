/*
 * Declares string code constants, enums and two interfaces for the services layer. These cover
 * allocation bases, bank charges, send and statement states, fixed multi-device network settings,
 * and contracts for sending messages and driving payment terminals.
 */
using Pelralin.Core.Domain;


namespace Pelralin.Core.Services
{
    /// <summary>أساس التوزيع.</summary>
    public static class AllocBases
    {
        /// <summary>
        /// The stored letters differ from the constant names' initials (Rule is "P", Percent is
        /// "M"), so compare against these constants, not guessed literals.
        /// </summary>
        public const string Rule = "P";
        public const string Percent = "M";
        public const string Amount = "A";
    }

    /// <summary>نوع رسوم البنك.</summary>
    public static class BankChargeKind
    {
        public const string Settlement = "S";
        public const string Statement = "B";
    }

    /// <summary>مزوّد إرسال الرسائل.</summary>
    public interface IMessageProvider
    {
        string Name { get; }

        /// <summary>
        /// Sends the PDF at pdfFile under fileName with a caption to the given number digits; the
        /// returned string is defined by each implementing provider.
        /// </summary>
        string SendDocument(string toE164Digits, string pdfFile, string fileName, string caption);
    }

    /// <summary>محوّل جهاز الدفع.</summary>
    public interface ITerminalAdapter
    {
        string Provider { get; }
        bool IsSimulation { get; }
        /// <summary>
        /// Exposed beside Inquire so callers can check an adapter before asking it about an earlier
        /// attempt by its key.
        /// </summary>
        bool SupportsInquiry { get; }

        TerminalResult Purchase(TerminalRequest r);
        TerminalResult Inquire(string attemptKey);
    }

    /// <summary>حالة الوحدة.</summary>
    public enum ModuleStatus
    {
        /// <summary>
        /// Available is 0, the enum default, so an unset ModuleStatus reads as Available.
        /// </summary>
        Available = 0,
        Planned = 1,
    }

    /// <summary>إعدادات تشغيل عدة أجهزة على الشبكة.</summary>
    public static class MultiDevice
    {
        /// <summary>
        /// These settings are compile-time constants, so a changed value reaches only code rebuilt
        /// against this assembly.
        /// </summary>
        public const int Port = 14330;
        public const string FirewallRule = "Mehwar SQL (LAN)";
        public const string LoginPrefix = "mehwar_dev_";
    }

    /// <summary>نوع رابط السطر.</summary>
    public enum RowLinkKind
    {
        /// <summary>بلا ربط.</summary>
        None = 0,
        /// <summary>مستند.</summary>
        Document = 1,
        /// <summary>حساب (id = رقم الحساب).</summary>
        Account = 2,
        /// <summary>صنف (id = رقم الصنف).</summary>
        Item = 3,
        /// <summary>مركز تكلفة.</summary>
        CostCenter = 4,
        /// <summary>يوم مبيعات.</summary>
        SalesDay = 5,
    }

    /// <summary>جداول المبيعات.</summary>
    public enum SalesTableKind
    {
        /// <summary>
        /// All is 0, so a default-initialised SalesTableKind means All.
        /// </summary>
        All = 0,
        Sales = 1,
        Returns = 2,
        DebitNotes = 3,
    }

    /// <summary>حالة الإرسال.</summary>
    public static class SendState
    {
        /// <summary>
        /// These are upper-case words, and C# string equality is ordinal and case-sensitive, so
        /// "pending" does not match Pending.
        /// </summary>
        public const string ManualOpened = "MANUAL";
        public const string Pending = "PENDING";
        public const string Accepted = "ACCEPTED";
        public const string Delivered = "DELIVERED";
        public const string Read = "READ";
        public const string Failed = "FAILED";
        public const string Unknown = "UNKNOWN";
    }

    /// <summary>حالة الكشف.</summary>
    public static class StatementStatus
    {
        public const string Open = "O";
        public const string Closed = "C";
    }

    /// <summary>أنواع الباركود.</summary>
    public enum Symbology
    {
        /// <summary>
        /// Ean13 is 0, so a default Symbology value is Ean13.
        /// </summary>
        Ean13 = 0,
        Ean8 = 1,
        UpcA = 2,
        Code128 = 3,
    }
}
