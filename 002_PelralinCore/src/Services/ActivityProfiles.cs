/*
 * Defines the workspace identifiers with their Arabic or English labels, and an activity profile
 * that bundles module ids with defaults such as the start workspace, VAT-inclusive pricing and a
 * quotation validity period. The profile splits its module ids into available and planned ones by
 * looking each one up in the module catalogue.
 */
using System.Collections.Generic; using System.Linq;

namespace Pelralin.Core.Services
{
    // المُعرّفات: القيم المخزنة — لا تُترجم مطلقاً.
    public static class Workspaces
    {
        public const string Home = "home";
        public const string NewSale = "new-sale";
        public const string SalesList = "sales-list";
        public const string Quotations = "quotations";
        public const string Restaurant = "restaurant";
        public const string Laundry = "laundry";
        public const string Pharmacy = "pharmacy";

        /// <summary>
        /// Holds all seven workspace ids in a fixed order, with Home first.
        /// </summary>
        public static readonly string[] All = { Home, NewSale, SalesList, Quotations, Restaurant, Laundry, Pharmacy };
        public static string Name(string id, bool ar)
        {
            // Home has no case of its own and falls to the default branch. Any unknown or null id
            // does the same, so a stale stored value still gets the home label instead of an
            // error.
            switch (id)
            {
                case NewSale: return ar ? "فاتورة مبيعات جديدة (بيع سريع)" : "New sales invoice (quick sale)";
                case SalesList: return ar ? "قائمة فواتير المبيعات" : "Sales invoice list";
                case Quotations: return ar ? "عروض الأسعار والطلبيات" : "Quotations & orders";
                case Restaurant: return ar ? "شاشة المطعم (الطاولات والطلبات)" : "Restaurant screen (tables and orders)";
                case Laundry: return ar ? "شاشة المغسلة (الاستلام والتسليم)" : "Laundry screen (intake and delivery)";
                case Pharmacy: return ar ? "كاشير الصيدلية" : "Pharmacy counter";
                default: return ar ? "الشاشة الرئيسية (المحاسبة الكاملة)" : "Home (full accounting workspace)";
            }
        }
    }

    // ملف النشاط: الوحدات المفعّلة والإعدادات الافتراضية للنشاط.
    public sealed class ActivityProfile
    {
        public int ConfigVersion = 1;
        public string Id, NameAr, NameEn, SummaryAr, SummaryEn;
        /// <summary>
        /// Holds the profile's module ids. An id missing from the catalogue is dropped by both
        /// AvailableModules and PlannedModules, so it appears in neither.
        /// </summary>
        public string[] Modules = new string[0];
        public string Workspace = Workspaces.Home;        // ما يُفتح بعد الدخول
        public string[] Priority = new string[0];
        public bool PricesIncludeVat = true;
        public Dictionary<string, string> Papers = new Dictionary<string, string>();
        public int QuotationValidityDays = 7;
        public string[][] ChartAdditions = new string[0][];
        public string[][] Categories = new string[0][];
        /// <summary>
        /// Returns the field as set, so a name missing in one language yields null.
        /// </summary>
        public string Name(bool ar) { return ar ? NameAr : NameEn; }
        public string Summary(bool ar) { return ar ? SummaryAr : SummaryEn; }
        /// <summary>
        /// Keeps the order of Modules and any duplicates. Get runs twice per id, and each call is a
        /// linear search of the catalogue.
        /// </summary>
        public IEnumerable<string> AvailableModules { get { return Modules.Where(m => Pelralin.Core.Services.Modules.Get(m) != null && Pelralin.Core.Services.Modules.Get(m).Available); } }
        public IEnumerable<string> PlannedModules { get { return Modules.Where(m => Pelralin.Core.Services.Modules.Get(m) != null && !Pelralin.Core.Services.Modules.Get(m).Available); } }
    }
}
