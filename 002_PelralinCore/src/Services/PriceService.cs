using System;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// تسعير الأصناف: سعر البيع والسعر الأدنى ومستويات الأسعار
    /// (مستوى 2..5) والعروض الترويجية ذات الصلاحية.
    /// </summary>
    public static class PriceService
    {
        /// <summary>القواعد المسموحة.</summary>
        public static readonly string[] Bases = { "Sale", "Min", "L2", "L3", "L4", "L5" };

        /// <summary>
        /// Any basis outside Bases, including null, falls back to "Sale", so callers never get an
        /// unknown basis back.
        /// </summary>
        public static string Normalize(string basis)
        {
            return Array.IndexOf(Bases, basis) >= 0 ? basis : "Sale";
        }

        /// <summary>مستوى السعر (2..5) أو 1 لغير المستويات.</summary>
        public static int Level(string basis)
        {
            // Only "L2" to "L5" give a level; "Sale", "Min", null and anything else give 1, which
            // SalePrice treats as no level price.
            return basis != null && basis.Length == 2 && basis[0] == 'L'
                && basis[1] >= '2' && basis[1] <= '5' ? basis[1] - '0' : 1;
        }

        /// <summary>السعر المرجعي للوحدة حسب القاعدة.
        /// عند غياب سعر المستوى أو الحد الأدنى يُستعمل سعر البيع.</summary>
        public static decimal SalePrice(Item it, ItemUnit u, string basis)
        {
            int lv = Level(basis);
            if (lv >= 2)
            {
                // A level price is taken as already per this unit, so it is not multiplied by
                // Factor, unlike the item-wide fallbacks below.
                decimal p = u.LevelPrice(lv);
                if (p > 0) return p;
            }
            // Item-level prices are per base unit, so they scale by Factor; for example
            // MinSalePrice 2.5 with Factor 12 gives 30.
            if (basis == "Min" && it.MinSalePrice > 0) return it.MinSalePrice * u.Factor;
            return u.SalePrice > 0 ? u.SalePrice : it.SalePrice * u.Factor;
        }

        /// <summary>هل العرض الترويجي سارٍ في التاريخ؟</summary>
        public static bool OfferActive(Item it, DateTime date)
        {
            return it.OfferQty > 0 && it.OfferPrice > 0
                && (!it.OfferFrom.HasValue || date.Date >= it.OfferFrom.Value.Date)
                && (!it.OfferTo.HasValue || date.Date <= it.OfferTo.Value.Date);
        }

        /// <summary>سعر العرض للكمية، أو صفر إن لم تنطبق الشروط.</summary>
        public static decimal OfferPrice(Item it, ItemUnit u, decimal qty, DateTime date)
        {
            // The threshold compares base quantity: 3 units of Factor 12 give 36, which meets an
            // OfferQty of 36.
            return OfferActive(it, date) && qty * u.Factor >= it.OfferQty
                ? Money.R4(it.OfferPrice * u.Factor) : 0;
        }

        /// <summary>السعر النهائي: يُطبَّق العرض إن كان أقل من سعر الفئة
        /// (لا يرفع سعرًا خفضته القاعدة).</summary>
        public static decimal SalePrice(Item it, ItemUnit u, string basis,
            decimal qty, DateTime date, out bool offer)
        {
            decimal p = SalePrice(it, u, basis);
            decimal o = OfferPrice(it, u, qty, date);
            // An offer that is not below the basis price is ignored, so an offer never raises a
            // level or minimum price.
            offer = o > 0 && o < p;
            return offer ? o : p;
        }

        /// <summary>نسبة خصم السطر: الأكبر من خصم الصنف (صفر مع العرض) وخصم العميل.</summary>
        public static decimal LineDiscountPct(Item it, decimal customerPct, bool offer)
        {
            // The item discount is dropped on offer lines so it does not stack on the offer price;
            // a negative customer percentage counts as zero.
            return Math.Max(offer ? 0 : it.DiscountPct, Math.Max(0, customerPct));
        }
    }
}
