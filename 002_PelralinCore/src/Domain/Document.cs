namespace Pelralin.Core.Domain
{
    public class DocPayment
    {
        public string PayMode;
        public int CashBankId;
        public decimal Amount;
    }

    public class DocAdvance
    {
        public int AdvanceDocId;
        public string TaxCategory;
        public decimal VatRate;
        public decimal NetAmount;
        public decimal VatAmount;
        /// <summary>
        /// Gross is computed each time, never stored: a net of 100 with a VAT of 15 gives 115.
        /// </summary>
        public decimal Gross { get { return NetAmount + VatAmount; } }
    }

    public class DocLine
    {
        public int Id;
        public int LineNum;
        public int? ItemId;
        public int? UnitId;
        public int? AccountId;
        public int? PartyId;
        public int? SourceLineId;     // return lines point at the source document line.
        public int? CostCenterId;
        public int? ProjectId;
        public int? AllocRuleId; public string AllocBasis;
        public decimal Qty;
        public decimal BaseQty;
        public decimal Factor = 1;
        public decimal GrossPrice;
        public decimal DiscountPct;
        public decimal UnitPrice;
        public decimal NetAmount;
        public decimal DiscountAmt;
        public decimal VatRate;
        public decimal VatAmount;
        public decimal LineTotal;
        public decimal UnitCost;
        public decimal CostAmount;
        public string TaxCategory;                   // per-line method (S/Z/E/O)
        public bool VatNonRecoverable;               // ATTACHED expense
        public decimal? VatBase;  // amount the VAT is charged on.
        public int? VatBox;       // VAT return box override.
        public string PriceEntry;
        /// <summary>
        /// True only when the user entered the line total rather than a unit price; prices are then
        /// presumably derived from it.
        /// </summary>
        public bool TotalEntered => PriceEntry == EntryLineTotal;
        public const string EntryLineTotal = "T";
        public decimal Debit;
        public decimal Credit;
        public decimal CountedQty;
        public string Description;
        public string BatchNo;
        public System.DateTime? ExpiryDate;
        public string LineKey;        // stable per-document key
        public string ParentKey;      // component → its parent's line key
        public string KitchenNote;    // note sent to the kitchen
        public string LineNote;  // free line note; not sent to the kitchen.

        /// <summary>
        /// A shallow copy: value fields are duplicated and references are shared.
        /// </summary>
        internal DocLine CopyForCheck() { return (DocLine)MemberwiseClone(); }
    }

    public class Document
    {
        public int Id;
        public string DocType;     // one of the documented values
        public int DocNo;
        public System.DateTime DocDate = System.DateTime.Today;
        public int? PartyId;
        public int? WarehouseId;
        public int? ToWarehouseId;
        public int? CashBankId;
        public string PayMode;     // 'C' | 'B' | null
        public string ImportVat = "";
        public int? SourceDocId;
        public string Reference;
        public string Notes;
        public string CancelReason;
        public string NoteReason;
        public int? CostCenterId;
        public int? ProjectId;
        public string ZeroReason;
        public string ExemptReason;
        internal bool CarriesAnalytics;
        public string ChequeNo;
        public string ChequeBank;
        public string ChequeState;
        public System.DateTime? ChequeDue;
        public int? ChequeSettleDocId;
        // Imported value vs landed cost, and import VAT.
        public decimal LandedCost;              // portion payable to the FORWARDER
        public int? LandedAccountId;            // and WHICH account it is credited to
        public string CustomsDeclNo;
        public System.DateTime? CustomsDeclDate, CustomsPaidDate;
        public int? ImportVatAccountId;
        public bool ValueOnly;
        public decimal ImportVatBase;
        public decimal ImportVatRate;
        public decimal ImportVatAmount;
        public System.Collections.Generic.List<DocAdvance> Advances = new System.Collections.Generic.List<DocAdvance>();
        public decimal SubTotal;
        public decimal DiscountTotal;
        public decimal VatTotal;
        public bool VatNonRecoverable;          // the whole invoice is one attached expense
        public decimal Total;
        // Sales-side modes (Restaurants edition).
        public int? TableId;
        public int? DriverId;      // the delivery driver
        public int? WaiterId;
        public string OrderType;   // one of OrderTypes.DineIn/Takeaway/Delivery.
        public int GuestCount;
        public int? OrderSeq;      // daily order counter
        public System.DateTime? OrderSeqDate;

        public bool PricesIncVat;
        public bool IsAdvance;     // receipt on account
        public System.Collections.Generic.List<DocPayment> Payments = new System.Collections.Generic.List<DocPayment>();
        public string Status = "D";
        public System.DateTime? PostedAt;
        public System.DateTime? CancelledAt;
        public System.DateTime? CancelDate;
        public int? CreatedBy;
        public int? PostedBy;
        public System.Collections.Generic.List<DocLine> Lines = new System.Collections.Generic.List<DocLine>();

        // --- جسم المستند: مندوب المبيعات ---
        public int? SalesRepId;            // who ran the sale
        public bool SalesRepChosen;        // the user picked it; a later customer change keeps it unless asked
        public string CustomerPoNo;        // customer PO no.
        public System.DateTime? DueDate;            // جدول استحقاق الدفعات

        public decimal Prepaid;

        // --- Supplier paper evidence (buyer-issued substitutes: self-billing, import RCM) ---
        public string EvidenceKind = "";
        /// <summary>
        /// The paid-in-advance amount is added back, so a Total of 850 with a Prepaid of 150 shows
        /// an invoice total of 1,000.
        /// </summary>
        public decimal InvoiceTotal { get { return Total + this.Prepaid; } }

        public string SupplierName;        // legal name of the counterparty carrying the evidence
        public string SupplierVatNo;
        public string SupplierInvNo;       // the supplier's own invoice number
        // Normalized form of SupplierInvNo used for the duplicate check.
        public string SupplierInvNoKey;
        public string EvidenceNote;        // free text
        public string EvidencePayRef;      // how a self-billing deal is actually settled
        public string SupplierNoteNo;      // DEBIT / CREDIT note number
        public System.DateTime? SupplierInvDate;    // their date, not DOC_DATE
        public System.DateTime? SupplierSupplyDate;
        public System.DateTime? SupplierNoteDate;
        public decimal SupplierInvVat;
        public System.DateTime? EvidenceCompletedAt;       // NULL = incomplete
        public int? EvidenceCompletedBy;
        public bool EvidenceDuplicateConfirmed;            // the accountant looked, and is sure

        // Quotation fields.
        public string QtAttention;         // Attention To
        public string QtPhone, QtEmail;
        public string QtSubject;           // Subject / Project
        public System.DateTime? ValidUntil;         // Quotation valid until
        public System.DateTime? DeliveryDate;       // Delivery / T.O.P timeline
        public decimal TermsSignPct;       // Payment terms: % on signing
        public decimal TermsSupplyPct;     // Payment terms: % on supply
        public decimal TermsDeliveryPct;   // Payment terms: % on delivery / handover
        public int? ConvertedFromId;       // the quote/order this one came from, for the trace

        /// <summary>
        /// A shallow copy, so the Lines, Payments and Advances lists stay shared with the original.
        /// </summary>
        internal Document CopyForCheck() { return (Document)MemberwiseClone(); }

        /// <summary>
        /// Resolved on every read. Null or an unknown DocType makes this property throw.
        /// </summary>
        public DocType Type => Pelralin.Core.Domain.DocType.Get(this.DocType);
        /// <summary>
        /// A new document starts as a draft, because Status defaults to "D".
        /// </summary>
        public bool IsDraft => Status == "D";
    }
}
