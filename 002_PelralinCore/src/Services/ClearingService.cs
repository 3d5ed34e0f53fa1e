using System;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Clearing channel kinds: K for card clearing, D for delivery platforms.</summary>
    public static class ClearingKind
    {
        public const string Card = "K";
        public const string Delivery = "D";

        /// <summary>
        /// The check is case-sensitive, so "k" or "d" are not valid kinds.
        /// </summary>
        public static bool Valid(string k) => k == "K" || k == "D";
    }

    /// <summary>
    /// One shape, two business lives: a <b>card clearing</b> collection and a <b>delivery clearing</b>
    /// sale. Either is settled minus the platform's commission and the VAT on it.
    /// </summary>
    public sealed class ClearingSetup
    {
        public int Id;
        /// <summary>K for cards, D for delivery platforms.</summary>
        public string Kind = ClearingKind.Card;
        public int CashBankId;
        /// <summary>Where it lands when it clears.</summary>
        public int SettleToId;
        public int FeeAccountId;
        /// <summary>
        /// Commission rate applied to the gross of a clearing transaction.
        /// </summary>
        public decimal FeeRate;
        /// <summary>
        /// VAT rate applied to the commission, not to the gross.
        /// </summary>
        public decimal FeeVatRate;
        public bool IsDefault;

        public ClearingSetup() { }
    }

    /// <summary>One clearing transaction awaiting settlement: the gross taken, what the platform kept, and when it lands.</summary>
    public sealed class SettlementInput
    {
        public int CashBankId;
        public DateTime Date;
        /// <summary>What the platform took from the customers.</summary>
        public decimal Gross;
        /// <summary>The platform's commission, pre-VAT.</summary>
        public decimal Fee;
        /// <summary>The VAT on the commission.</summary>
        public decimal FeeVat;
        public string SupplierInvoiceNo;
        public string Notes;
        public int? CostCenterId;
        /// <summary>
        /// Net is the gross less the commission and its VAT, e.g. 1000 - 20 - 3 = 977. It can go
        /// negative if the fees exceed the gross.
        /// </summary>
        public decimal Net => Gross - Fee - FeeVat;

        public SettlementInput() { }
    }

    /// <summary>What the clearing ledger shows per transaction.</summary>
    public sealed class SettlementRow
    {
        public int Id;          // clearing row, or 0 while only waiting
        public int DocumentId;
        public int DocNo;
        public int CashBankId;
        public string Kind;     // ClearingKind.Card / Delivery
        public string Status;   // pending, settled
        public string BoxName;
        public string SupplierInvoiceNo;
        public DateTime Date;
        public decimal Gross, Fee, FeeVat, Net;
    }
}
