namespace Pelralin.Core.Domain
{
    using System;

    /// <summary>
    /// The base for rule violations that are meant to be shown to the user rather than treated as
    /// crashes.
    /// </summary>
    public class BusinessException : Exception
    {
        public BusinessException(string message) : base(message) { }
    }

    // Supplier paper evidence kinds.
    public static class EvidenceKinds
    {
        public const string Tax = "T";         // invoice on the supplier's own letterhead
        public const string Simplified = "S";  // supplier's simplified tax invoice — no VAT no
        public const string Other = "O";       // anything else — the user writes which
        /// <summary>
        /// The empty string is accepted to mean that no evidence kind has been chosen; null is not
        /// accepted.
        /// </summary>
        public static bool Valid(string k) { return k == "" || k == Tax || k == Simplified || k == Other; }
    }
    public sealed class SupplierEvidence
    {
        public string Name;
        public string Kind;
        public string VatNo;
        public string InvNo;
        public string Note;
        public string PayRef;          // how a self-billing deal is actually settled
        public DateTime? InvDate;
        public DateTime? SupplyDate;
        public decimal InvVat;
    }
    // Typed so a caller can decide to continue (a WARNING is not a reason to discard the
    // whole save and re-enter fifty fields).
    public sealed class EvidenceMissingException : BusinessException
    {
        public EvidenceMissingException(string message) : base(message) { }
    }
    public sealed class EvidenceDuplicateException : BusinessException
    {
        public string OtherDocs;       // doc numbers already carrying this supplier invoice
        /// <summary>
        /// OtherDocs carries the clashing document numbers, so the caller can show them and ask for
        /// a confirmation.
        /// </summary>
        public EvidenceDuplicateException(string message, string others) : base(message) { OtherDocs = others; }
    }

    // A permission denial: a business rule the user may be allowed to continue past.
    public class PermissionDeniedException : BusinessException
    {
        public PermissionDeniedException(string message) : base(message) { }
    }

    /// <summary>The permission denial that means the password must be changed.</summary>
    public sealed class PasswordChangeRequiredException : PermissionDeniedException
    {
        /// <summary>
        /// Derives from PermissionDeniedException, so a handler for permission denials also catches
        /// this case unless it checks for it first.
        /// </summary>
        public PasswordChangeRequiredException(string message) : base(message) { }
    }
}
