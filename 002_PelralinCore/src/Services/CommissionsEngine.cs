/*
 * Declares the data shapes for sales-rep commissions: lines a rep may be paid on, a calculation
 * over a rep and date range whose totals come from its lines, and a stored run record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>One sale line the rep may be paid on.</summary>
    public sealed class CommissionLine
    {
        public const string Doc = "D", Cancelled = "X";
        public int DocumentId, DocNo;
        public string DocType, PartyName;
        public DateTime DocDate;
        public decimal Sales, Cost, Base, Commission;
        /// <summary>Doc or Cancelled.</summary>
        public string Kind = Doc;
        public bool Earlier;
    }

    public sealed class CommissionCalc
    {
        public SalesRep Rep;
        public DateTime From, To;
        public List<CommissionLine> Lines = new List<CommissionLine>();
        /// <summary>
        /// Each total is summed afresh from Lines on every read, so changes to Lines show at once
        /// and an empty list gives 0.
        /// </summary>
        public decimal Sales      { get { return Lines.Sum(l => l.Sales); } }
        public decimal Cost       { get { return Lines.Sum(l => l.Cost); } }
        public decimal Base       { get { return Lines.Sum(l => l.Base); } }
        public decimal Commission { get { return Lines.Sum(l => l.Commission); } }
    }

    public sealed class CommissionRun
    {
        public int Id, RepId, DocumentId, DocNo;
        public DateTime From, To, RunDate;
        public string Basis, Status, Notes;
        public string RepName;
        /// <summary>
        /// Unlike CommissionCalc, these totals are plain stored fields, not derived from any lines.
        /// </summary>
        public decimal Rate, BaseTotal, Commission;
    }
}
