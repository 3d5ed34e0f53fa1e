using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>What a commission rate multiplies: sales or profit.</summary>
    public static class RepBasis
    {
        public const string Sales = "S";
        public const string Profit = "P";

        /// <summary>
        /// Only "S" and "P" are valid; null or any other code fails.
        /// </summary>
        public static bool Valid(string b) => b == Sales || b == Profit;
    }

    /// <summary>
    /// مندوب مبيعات — a sales representative who earns commission.
    /// </summary>
    public sealed class SalesRep
    {
        public int Id;
        public string Code = "", NameAr = "", NameEn = "", Phone = "", Area = "";
        /// <summary>Commission rate.</summary>
        public decimal Rate;
        public string Notes = "";
        public bool IsActive = true;
        /// <summary>
        /// A new rep earns commission on sales unless set otherwise.
        /// </summary>
        public string Basis = RepBasis.Sales;
        /// <summary>The rep's own account, if any.</summary>
        public int? AccountId;
        /// <summary>
        /// The Arabic name is used when asked for, or when there is no English name.
        /// </summary>
        public string Name(bool ar) => ar || string.IsNullOrEmpty(NameEn) ? NameAr : NameEn;
    }
}
