using Pelralin.Core.Domain;

namespace Pelralin.Core.EditionModules.Restaurant
{
    /// <summary>سطر مكوّن في طبق (تكلفة الطبق = مجموع سطوره).</summary>
    public sealed class RecipeLine
    {
        public int ComponentId;
        public decimal Qty;
        public string Code, Name, Unit;
        public decimal UnitCost;
        public int Version;           // row version read with the line (0: none kept)
        /// <summary>
        /// Each line's cost is rounded on its own, so the dish total is a sum of rounded values.
        /// </summary>
        public decimal Cost { get { return Money.R2(Qty * UnitCost); } }
    }
}
