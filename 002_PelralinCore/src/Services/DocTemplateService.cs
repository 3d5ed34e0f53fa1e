/*
 * Plain data holders for a quick template: a header with type, name, notes, optional cash/bank id
 * and creator stamp, owning its lines of accounts, party, cost center, project and amounts.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Header snapshot for a quick template.</summary>
    public sealed class DocTemplate
    {
        public int Id;
        public string DocType;
        public string Name;
        public string Notes;
        public int? CashBankId;
        public int? CreatedBy;
        public DateTime? CreatedAt;
        /// <summary>
        /// Starts empty, so lines can be added without a null check.
        /// </summary>
        public List<DocTemplateLine> Lines = new List<DocTemplateLine>();
        public override string ToString() { return Name; }
    }

    /// <summary>Line snapshot for a quick template.</summary>
    public sealed class DocTemplateLine
    {
        public int? AccountId;
        public int? PartyId;
        public int? CostCenterId;
        public int? ProjectId;
        public decimal Debit;
        public decimal Credit;
        public string Description;
    }
}
