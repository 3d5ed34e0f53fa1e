using System;
using System.Collections.Generic;

namespace Pelralin.Core.Services
{
    /// <summary>طلب تغيير أسعار — يصف الدفعة ولا يفعل شيئاً بنفسه.</summary>
    public sealed class PriceChangeRequest
    {
        public int? SectionId;
        public List<int> ItemIds = new List<int>();
        /// <summary>
        /// This is the percentage change to apply.
        /// </summary>
        public decimal Pct;
        /// <summary>
        /// These flags choose which price field the change applies to. Retail defaults to on and
        /// Minimum to off.
        /// </summary>
        public bool Retail = true, Minimum;         // السعر القياسي / الحد الأدنى
        public bool Levels;
        /// <summary>
        /// This is the rounding step for the new prices.
        /// </summary>
        public decimal RoundStep;
        public string Description = "";
    }

    /// <summary>سطر تغيير سعر: قيمته القديمة والجديدة.</summary>
    public sealed class PriceChangeLine
    {
        public int ItemId;
        /// <summary>
        /// Null when the line targets the item itself rather than one of its units.
        /// </summary>
        public int? ItemUnitId;
        public string Code, Name, Unit, Field;
        public decimal OldValue, NewValue;
    }

    public sealed class PriceChangePlan
    {
        public List<PriceChangeLine> Lines = new List<PriceChangeLine>();
        public List<string> Skipped = new List<string>();
    }

    /// <summary>دفعة تغيير أسعار.</summary>
    public sealed class PriceBatch
    {
        public int Id, Lines;
        public decimal Pct;
        public string Description;
        /// <summary>
        /// Set when the batch has been undone.
        /// </summary>
        public bool Undone;
        public DateTime CreatedAt;
    }
}
