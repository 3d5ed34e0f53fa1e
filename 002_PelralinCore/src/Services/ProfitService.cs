/*
 * Estimates a document's profit from its lines after demanding both the view.profit and view.cost
 * permissions. Net adds up every line's NetAmount. Cost is collected per line using a rule chosen
 * by whether the document is posted (Status other than "D") and by the item's kind. Component
 * lists for all referenced items are loaded in one call up front. Profit and Percent are
 * calculated from the totals at the end.
 */
using System;
using System.Linq;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Services
{
    public sealed class ProfitResult
    {
        public decimal Net;         // صافي الأسطر
        public decimal Cost;        // إجمالي التكلفة
        public decimal Profit;      // الربح = الصافي - التكلفة
        public decimal Percent;     // الربح على الصافي٪
        /// <summary>
        /// This becomes true as soon as any line's cost is taken from the item's StdCost.
        /// </summary>
        public bool ServiceCostEstimated;   // تكلفة مقدَّرة من التكلفة المعيارية
    }

    /// <summary>تقدير ربح المستند.</summary>
    public static class ProfitEstimate
    {
        /// <summary>حساب الربح لوثيقة مبيعات من أسطرها.</summary>
        public static ProfitResult Of(Session s, Document d)
        {
            s.Demand("view.profit");
            s.Demand("view.cost");
            var result = new ProfitResult();
            var items = new ItemService(s);
            var engine = new InventoryService(s);
            bool posted = d.Status != "D";
            var itemIds = d.Lines.Where(l => l.ItemId.HasValue).Select(l => l.ItemId.Value).Distinct().ToList();

            var comps = EditionModules.EditionRegistry.Components(s.Db, itemIds);
            foreach (var l in d.Lines)
            {
                // Net is added before lines are skipped, so a line without an item, or with an
                // item that cannot be found, adds to Net but adds no cost.
                result.Net += l.NetAmount;
                if (!l.ItemId.HasValue) continue;
                var it = items.Get(l.ItemId.Value);
                if (it == null) continue;
                var hasComps = comps.TryGetValue(it.Id, out var components) && components.Count > 0;

                // المستند المعتمد: تكلفة السطر المسجلة للصنف المخزوني أو لأي سطر له تكلفة.
                if (posted && (it.IsStock || l.CostAmount != 0))
                {
                    // A posted document uses the cost recorded on the line for stock items, and
                    // for any line whose recorded cost is nonzero.
                    result.Cost += l.CostAmount;
                    continue;
                }
                // معتمد بلا تكلفة مسجلة: تقدير من التكلفة المعيارية عدا SD والمستندات القيمية.
                if (posted)
                {
                    // SD documents and value-only documents leave such lines at zero cost.
                    if (it.StdCost > 0 && d.DocType != "SD" && !d.ValueOnly)
                    {
                        result.Cost += Money.R2(l.BaseQty * it.StdCost);
                        result.ServiceCostEstimated = true;
                    }
                    continue;
                }
                // مسودة: تُحسب التكلفة بما ستكون عليه عند الاعتماد.
                if (it.IsStock)
                {
                    // A draft stock line is costed at the item's current issue unit cost. For
                    // example, a BaseQty of 3 at a cost of 4.00 gives 12.00.
                    result.Cost += Money.R2(l.BaseQty * engine.IssueUnitCost(it.Id));
                    continue;
                }

                if (hasComps)
                {
                    foreach (var kv in components)
                    {
                        var comp = kv.Key;
                        var per = kv.Value;
                        // The component quantity is rounded to 4 places before costing. For
                        // example, 0.5 per unit × BaseQty 3 = 1.5 units, and 1.5 × a cost of 4.00
                        // = 6.00.
                        result.Cost += Money.R2(Money.R4(per * l.BaseQty) * engine.IssueUnitCost(comp));
                    }
                    continue;
                }
                if (it.StdCost > 0)
                {
                    result.Cost += Money.R2(l.BaseQty * it.StdCost);
                    result.ServiceCostEstimated = true;
                }
            }

            result.Profit = Money.R2(result.Net - result.Cost);
            // A zero Net gives 0% instead of dividing by zero. For example, Net 200 and Cost 150
            // give Profit 50 and Percent 25.0.
            result.Percent = result.Net == 0 ? 0 : Math.Round(result.Profit * 100 / result.Net, 1);
            return result;
        }
    }
}
