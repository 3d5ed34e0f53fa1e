using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelralin.Core.Services
{
    /// <summary>One filing-layout box, summed over the filing period.</summary>
    public sealed class VatBoxRow
    {
        public int No;
        public decimal Amount;        // taxable amount
        public decimal Adjust;        // adjustments
        public decimal Vat;           // VAT
        public decimal PortalVat;     // the layout's own VAT column
        public bool HasVatColumn;
        public bool HasPortal;
        /// <summary>
        /// Positive when the summed VAT is above the layout's own VAT column.
        /// </summary>
        public decimal Diff { get { return Vat - PortalVat; } }
        public List<int> DocIds = new List<int>();
        public List<string> Notes = new List<string>();
    }

    public sealed class VatIssue
    {
        public string Code;
        public string Text;
        /// <summary>0 = check, 1 = error, 2 = blocks filing.</summary>
        public int Level;
        /// <summary>
        /// Only HasHardBlock treats an issue that is not overridable as blocking filing outright.
        /// </summary>
        public bool Overridable;      // a level-2 that can be ticked past with a reason
        public List<int> DocIds = new List<int>();
    }

    public sealed class VatCheck
    {
        public string Id;
        public string Text;
        public bool Ok;
        public decimal Expected;
        public decimal Actual;
    }

    /// <summary>
    /// A correction of an already closed period, carried on a return.
    /// </summary>
    public sealed class VatCorrection
    {
        public int Id;
        public int? ReturnId;         // the return period this correction carries
        public DateTime ForFrom;
        public DateTime ForTo;
        public DateTime DiscoveredOn;
        public decimal OutputDiff;
        public decimal InputDiff;
        public string Source = "Manual";
        public string Reason;
        public int? ContraAccountId;
        /// <summary>
        /// Output minus input: a positive Net adds tax payable, a negative one reduces it.
        /// </summary>
        public decimal Net { get { return OutputDiff - InputDiff; } }
        public List<int> DocIds = new List<int>();
    }

    /// <summary>
    /// A closed VAT period's own record, one row per period.
    /// </summary>
    public sealed class VatReturnRecord
    {
        public int Id;
        public DateTime From;
        public DateTime To;
        public string Kind;      // Monthly / Quarterly / Yearly
        public string Status;    // Closed (or Reopened)
        public string CreditChoice;
        public string ZatcaRef;
        public string OverrideReason;
        public string OpeningReason;
        public string Box15Reason;
        public string ReopenReason;
        public string SnapshotJson;
        public string SnapshotHash;
        public bool NeedsReclose;
        public decimal OutputVat;
        public decimal InputVat;
        public decimal Box13;
        public decimal Box14;
        public decimal Box15;
        public decimal Box16;
        public decimal OpeningCredit;
        public decimal Paid;
        public decimal Refunded;
        public decimal Box15Booked;
        public decimal AmendedNet;
        public decimal LedgerDiff;
        public int? SettlementDocId;
        public DateTime? FiledDate;
        /// <summary>
        /// Filed is derived only from FiledDate; setting a date marks the return filed.
        /// </summary>
        public bool Filed { get { return FiledDate.HasValue; } }
        public DateTime? ClosedAt;
        public DateTime? RefundRequestedOn;

        /// <summary>A reopened return is not active.</summary>
        public bool Active { get { return Status != "Reopened"; } }
    }

    /// <summary>
    /// Everything a VAT Return box/row is built from.
    /// </summary>
    public sealed class VatReturnFigures
    {
        public DateTime From;
        public DateTime To;
        public DateTime Deadline;
        public string Kind;   // Monthly/Quarterly/Yearly
        public decimal MemoOutNet, MemoOutVat, MemoInNet, MemoInVat;
        public decimal NonDedNet, NonDedVat;
        public decimal OutOfScopeSales, OutOfScopePurchases;
        public decimal ZeroNoReasonNet;
        public decimal OutputVat, InputVat;
        public decimal CustomsTiming;
        public decimal LedgerDiff;
        /// <summary>
        /// Seventeen slots so boxes are indexed by their number 1–16; slot 0 stays null.
        /// </summary>
        public VatBoxRow[] Box = new VatBoxRow[17];
        public List<int> ImpliedJvNos = new List<int>();
        public List<VatIssue> Issues = new List<VatIssue>();
        public List<VatCheck> Checks = new List<VatCheck>();
        public List<VatCorrection> Corrections = new List<VatCorrection>();
        public List<VatCorrection> Suggestions = new List<VatCorrection>();
        /// <summary>The period's record, once the period is closed.</summary>
        public VatReturnRecord Record;
        /// <summary>Box 15's figure is the operator's own entry, not the computed one.</summary>
        public bool Box15Overridden;
        public decimal Box15Computed;
        public bool FirstReturn;
        /// <summary>
        /// A record that exists but was reopened leaves the period open again.
        /// </summary>
        public bool IsClosed { get { return Record != null && Record.Active; } }
        /// <summary>Any level-2 issue.</summary>
        public bool HasBlocking { get { return Issues.Any(i => i.Level == 2); } }
        public bool HasHardBlock { get { return Issues.Any(i => i.Level == 2 && !i.Overridable); } }

        public VatReturnFigures()
        {
            for (int n = 1; n <= 16; n++)
                Box[n] = new VatBoxRow
                {
                    No = n,
                    HasVatColumn = n == 1 || n == 6 || (n >= 7 && n <= 9) || n >= 12,
                    HasPortal = n == 1 || (n >= 7 && n <= 9)
                };
        }
    }
}
