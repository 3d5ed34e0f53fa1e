/*
 * Plain data shapes for the laundry module: status codes and which of them count as open, service
 * definitions, garments with a price per service, the intake request a counter screen fills in,
 * and the order and order-line records read back for screens. Only LaundryStatus.IsOpen,
 * LaundryServiceDef.Name and LaundryOrder.Late hold any logic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;

namespace Pelralin.Core.EditionModules.Laundry
{
    public static class LaundryStatus
    {
        public const string Received = "R";
        public const string InProcess = "P";
        public const string Ready = "Y";
        public const string Delivered = "D";
        public const string Cancelled = "C";

        /// <summary>
        /// Received, in process and ready are open. Delivered, cancelled and any other code,
        /// including null, make IsOpen return false.
        /// </summary>
        public static readonly string[] Open = { Received, InProcess, Ready };
        public static bool IsOpen(string s) { return Open.Contains(s); }
    }

    public sealed class LaundryServiceDef
    {
        public int Id;
        public string NameAr;
        public string NameEn;
        public int SortNo;
        /// <summary>
        /// New definitions start active.
        /// </summary>
        public bool IsActive = true;
        /// <summary>
        /// Falls back to the Arabic name when ar is true or the English name is null or empty; e.g.
        /// ar=false with NameEn="" returns NameAr.
        /// </summary>
        public string Name(bool ar) { return ar || string.IsNullOrEmpty(NameEn) ? NameAr : NameEn; }
    }

    public sealed class LaundryGarment
    {
        public int ItemId;
        public int? CategoryId;
        public string Code;
        public string Name;
        /// <summary>
        /// Keyed by service id. A service absent from the map has no price for this garment.
        /// </summary>
        public Dictionary<int, decimal> Prices = new Dictionary<int, decimal>();
    }

    public sealed class IntakeLine
    {
        public int ItemId;
        public int ServiceId;
        public decimal Qty = 1m;
        public string Note;
    }

    public sealed class Intake
    {
        public string Phone;
        public string CustomerName;
        public int? PartyId;
        public bool Express;
        public DateTime? PromisedAt;
        public string Notes;
        public List<DocPayment> Parts;
        public int? CashBankId;
        public decimal Deposit;
        /// <summary>
        /// Both payment and deposit modes default to "C". ExpectedTotal, when set, is compared with
        /// the freshly priced total before anything is saved.
        /// </summary>
        public string PayMode = "C";
        public string DepositMode = "C";
        public int? DepositBoxId;
        public decimal? ExpectedTotal;
        public List<IntakeLine> Lines = new List<IntakeLine>();
    }

    public sealed class LaundryOrder
    {
        public int Id, DocumentId;
        public int TicketNo, DocNo;
        public int Pieces;
        public int? PartyId;
        public string Customer, Phone;
        public string Status;
        public string Notes;
        public string PayMode;
        public bool Express;
        public DateTime ReceivedAt, PromisedAt, StatusAt;
        public DateTime? DeliveredAt;
        public decimal Total, Paid, Open, Returned;
        /// <summary>
        /// Set when a full-value return found while reading forces Status to "C" in memory, so that
        /// the change can be written back.
        /// </summary>
        internal bool CreditedElsewhere;

        /// <summary>
        /// Only open orders can be late. A delivered or cancelled order is never late, however far
        /// past its promise.
        /// </summary>
        public bool Late { get { return LaundryStatus.IsOpen(Status) && PromisedAt < DateTime.Now; } }
        public List<LaundryOrderLine> Lines = new List<LaundryOrderLine>();
    }

    public sealed class LaundryOrderLine
    {
        public int ItemId;
        public int ServiceId;
        public decimal Qty;
        public string Garment;
        public string Service;
        public string Note;
    }
}
