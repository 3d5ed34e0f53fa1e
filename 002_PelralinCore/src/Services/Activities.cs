/*
 * Defines the business-activity presets a company can start from, plus holders for a company's
 * resolved activity and for a proposed change of activity. ActivityProfiles keeps a fixed list of
 * profiles. Each profile bundles module ids, a start workspace, an ordered Priority list of tb.
 * entries, VAT-inclusive pricing, paper settings, extra chart-of-accounts rows and item
 * categories. Get turns a stored id into one of these profiles, or into a legacy profile built
 * from every available non-core module. CompanyActivity pairs the chosen profile with the
 * enabled-module set that Has answers from, and ActivityChangePreview collects what a switch would
 * enable, disable or block.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelralin.Core.Services
{
    // Company activity profiles: a company chooses what kind of business it runs and the
    // product starts with only the modules that fit it.
    public static class ActivityProfiles
    {
        /// <summary>
        /// These ids are what Get matches using ordinal, case-sensitive equality, so a stored value
        /// must match exactly: Get("cafe") finds the Café profile, while Get("Cafe") falls back to
        /// LegacyProfile.
        /// </summary>
        public const string Trading = "trading-retail";
        public const string Services = "services-maintenance";
        /// <summary>
        /// Also serves as the workspace name for both the Restaurant and the Cafe profiles. Those
        /// two share the module list, priority list, paper map and the 41003 account codes, and
        /// differ in names, summaries, account names and category labels.
        /// </summary>
        public const string Restaurant = "restaurant";
        public const string Cafe = "cafe";
        /// <summary>
        /// Contracting is the only preset whose chart rows go beyond the 41 parent, adding branches
        /// under 12, 23 and 31 as well.
        /// </summary>
        public const string Contracting = "contracting-projects";
        public const string Custom = "custom";
        /// <summary>
        /// Laundry reuses this constant as a module id in its Modules list and as its workspace;
        /// Pharmacy does the same with its own constant.
        /// </summary>
        public const string Laundry = "laundry";
        public const string Pharmacy = "pharmacy";
        /// <summary>
        /// Legacy has no entry in All; Get answers it, like an empty id, with LegacyProfile.
        /// </summary>
        public const string Legacy = "legacy";    // every company before the picker

        /// <summary>
        /// Each ChartAdditions row holds seven strings: an account code, its parent code (41002001
        /// sits under 41002, which sits under 41), an Arabic name, an English name, a one-letter
        /// class, a G marker present only on the parent rows, and a final tag that is empty except
        /// for SERVICE_REV on the service revenue leaf. Each Categories row holds an id, Arabic and
        /// English names, and an account code that matches a leaf added by the same profile, so
        /// categories and chart rows must be edited together.
        /// </summary>
        public static readonly List<ActivityProfile> All = new List<ActivityProfile>
        {
            new ActivityProfile {
                // Trading and Custom set no ChartAdditions, Categories, Papers or
                // QuotationValidityDays, so they take whatever defaults ActivityProfile gives
                // those members. Of the eight presets, only Services and Contracting set
                // PricesIncludeVat to false. They are also the only two that set a quotation
                // validity, 15 and 30 days respectively.
                Id = Trading, NameAr = "تجارة عامة وتجزئة", NameEn = "General Trading & Retail",
                SummaryAr = "تبدأ بالمبيعات والمشتريات والأصناف بالباركود والمخزون والعملاء والموردين والصندوق والبنك، مع ملصقات الأصناف وتقارير المبيعات. الطباعة الافتراضية: فاتورة A4 المعتمدة.",
                SummaryEn = "Starts with sales, purchases, barcoded items, inventory, customers and suppliers, cash and bank, item labels and sales reports. Default printing: the approved A4 invoice.",
                Modules = new string[] { "sales", "purchases", "inventory", "labels", "whatsapp" },
                Workspace = "home",
                Priority = new string[] { "tb.sales", "tb.purchases", "tb.items", "tb.stock", "tb.customers", "tb.suppliers" },
                PricesIncludeVat = true
            },
            new ActivityProfile {
                Id = Services, NameAr = "خدمات وصيانة", NameEn = "Services & Maintenance",
                SummaryAr = "تبدأ بعروض الأسعار وفوترة الخدمات مع حساب مستقل لإيرادات الخدمات؛ الأصناف الخدمية لا تحرك المخزون وقطع الغيار تتبع قواعد المخزون. أوامر الصيانة وتتبع حالة الجهاز غير متوفرة بعد في هذا الإصدار.",
                SummaryEn = "Starts with quotations and service billing with a separate service revenue account; service items do not move stock and parts follow the inventory rules. Work orders and device status tracking are not available yet in this version.",
                Modules = new string[] { "sales", "service-billing", "purchases", "inventory", "whatsapp", "work-orders" },
                Workspace = "quotations",
                Priority = new string[] { "tb.orders", "tb.sales", "tb.customers", "tb.items" },
                PricesIncludeVat = false, QuotationValidityDays = 15,
                ChartAdditions = new string[][] {
                    new string[] { "41002", "41", "إيرادات الخدمات", "Service revenue", "R", "G", "" },
                    new string[] { "41002001", "41002", "إيرادات الخدمات والصيانة", "Service & maintenance revenue", "R", "", "SERVICE_REV" }
                }
            },
            new ActivityProfile {
                Id = Restaurant, NameAr = "مطعم", NameEn = "Restaurant",
                SummaryAr = "شاشة المطعم اللمسية متاحة: الصالات والطاولات، محلي/سفري/توصيل، الإضافات والملاحظات، تعليق الطلبات ونقلها ودمجها، طابعات المطبخ والبار حسب الفئة، الشيك المبدئي والورديات؛ مع إيصال 80 مم وحسابات إيرادات للمأكولات والمشروبات. والوصفات: صرف المكونات تلقائيًا عند الدفع وحساب تكلفة الوجبة وربحها.",
                SummaryEn = "The restaurant touch screen is available: areas and tables, dine-in/takeaway/delivery, add-ons and notes, hold/move/merge orders, kitchen and bar printers by category, pre-bill and shifts; 80 mm receipt and separate food and beverage revenue accounts. Recipes: ingredients issued automatically at payment, with each meal's cost and profit.",
                Modules = new string[] { "sales", "purchases", "inventory", "payment-terminals", "touch-pos", "kitchen-routing", "recipes" },
                Workspace = ActivityProfiles.Restaurant,
                Priority = new string[] { "tb.restaurant", "tb.sales", "tb.items", "tb.purchases", "tb.stock" },
                PricesIncludeVat = true,
                Papers = new System.Collections.Generic.Dictionary<string, string> { { "SI", "Roll80" }, { "SR", "Roll80" } },
                ChartAdditions = new string[][] {
                    new string[] { "41003", "41", "مبيعات المطعم", "Restaurant sales", "R", "G", "" },
                    new string[] { "41003001", "41003", "مبيعات المأكولات", "Food sales", "R", "", "" },
                    new string[] { "41003002", "41003", "مبيعات المشروبات", "Beverage sales", "R", "", "" }
                },
                Categories = new string[][] {
                    new string[] { "2", "مأكولات", "Food", "41003001" },
                    new string[] { "3", "مشروبات", "Beverages", "41003002" }
                }
            },
            new ActivityProfile {
                Id = Cafe, NameAr = "كافيه", NameEn = "Café",
                SummaryAr = "شاشة الكاشير اللمسية متاحة مع الإضافات والملاحظات وطابعة البار حسب الفئة والسفري والورديات؛ إيصال 80 مم وحسابات إيرادات للمشروبات والمخبوزات. والوصفات مع صرف المكونات تلقائيًا وتكلفة الصنف وربحه.",
                SummaryEn = "The touch cashier is available with add-ons and notes, bar printer by category, takeaway and shifts; 80 mm receipt and separate beverage and bakery revenue accounts. Recipes with automatic ingredient issue, item cost and profit.",
                Modules = new string[] { "sales", "purchases", "inventory", "payment-terminals", "touch-pos", "kitchen-routing", "recipes" },
                Workspace = ActivityProfiles.Restaurant,
                Priority = new string[] { "tb.restaurant", "tb.sales", "tb.items", "tb.purchases", "tb.stock" },
                PricesIncludeVat = true,
                Papers = new System.Collections.Generic.Dictionary<string, string> { { "SI", "Roll80" }, { "SR", "Roll80" } },
                ChartAdditions = new string[][] {
                    new string[] { "41003", "41", "مبيعات الكافيه", "Café sales", "R", "G", "" },
                    new string[] { "41003001", "41003", "مبيعات المشروبات", "Beverage sales", "R", "", "" },
                    new string[] { "41003002", "41003", "مبيعات المخبوزات والحلويات", "Bakery & dessert sales", "R", "", "" }
                },
                Categories = new string[][] {
                    new string[] { "2", "مشروبات", "Beverages", "41003001" },
                    new string[] { "3", "مخبوزات وحلويات", "Bakery & desserts", "41003002" }
                }
            },
            new ActivityProfile {
                Id = Laundry, NameAr = "مغسلة ملابس ومفروشات", NameEn = "Laundry & dry cleaning",
                SummaryAr = "شاشة المغسلة متاحة: إيصال استلام بالقطع والخدمة وتاريخ التسليم والاستعجال، العميل برقم الجوال، الدفع عند الاستلام أو التسليم أو عربون، حالة الطلب (مستلم، تحت التشغيل، جاهز، مُسلَّم)، ملصقات القطع وتقارير المغسلة؛ مع إيصال 80 مم وحساب إيرادات للمغسلة.",
                SummaryEn = "The laundry screen is available: intake receipt by piece and service with promised date and express, customer by mobile number, pay at intake, at delivery or a deposit, order status (received, in process, ready, delivered), piece tags and laundry reports; 80 mm receipt and a laundry revenue account.",
                Modules = new string[] { "sales", Laundry, "purchases", "inventory", "whatsapp" },
                Workspace = Laundry,
                Priority = new string[] { "tb.laundry", "tb.sales", "tb.customers", "tb.items", "tb.purchases" },
                PricesIncludeVat = true,
                Papers = new System.Collections.Generic.Dictionary<string, string> { { "SI", "Roll80" }, { "SR", "Roll80" } },
                ChartAdditions = new string[][] {
                    new string[] { "41005", "41", "إيرادات المغسلة", "Laundry revenue", "R", "G", "" },
                    new string[] { "41005001", "41005", "إيرادات الغسيل والكي", "Washing & ironing revenue", "R", "", "" },
                    new string[] { "41005002", "41005", "إيرادات المفروشات والسجاد", "Furnishings & carpet revenue", "R", "", "" }
                },
                Categories = new string[][] {
                    new string[] { "2", "ملابس رجالية", "Men's garments", "41005001" },
                    new string[] { "3", "ملابس نسائية وأطفال", "Women's & children's garments", "41005001" },
                    new string[] { "4", "مفروشات وسجاد", "Furnishings & carpets", "41005002" }
                }
            },
            new ActivityProfile {
                Id = Pharmacy, NameAr = "صيدلية", NameEn = "Pharmacy",
                SummaryAr = "كاشير الصيدلية متاح: البحث بالباركود أو الاسم التجاري أو العلمي، البدائل، منع بيع المنتهي، تسجيل الوصفة للأدوية التي تُصرف بوصفة والمراقبة، الدفع نقداً أو شبكة أو الاثنين؛ مع تواريخ الصلاحية عند الشراء، تقارير الصلاحية وسجل الأدوية المراقبة، وإيصال 80 مم.",
                SummaryEn = "The pharmacy counter is available: search by barcode, trade or scientific name, alternatives, expired stock never sold, prescription record for prescription-only and controlled drugs, cash / card / both; with expiry dates at purchase, expiry reports, controlled-drug register and an 80 mm receipt.",
                Modules = new string[] { "sales", "inventory", "purchases", Pharmacy, "labels" },
                Workspace = Pharmacy,
                Priority = new string[] { "tb.pharmacy", "tb.sales", "tb.items", "tb.purchases", "tb.stock" },
                PricesIncludeVat = true,
                Papers = new System.Collections.Generic.Dictionary<string, string> { { "SI", "Roll80" }, { "SR", "Roll80" } },
                ChartAdditions = new string[][] {
                    new string[] { "41006", "41", "مبيعات الصيدلية", "Pharmacy sales", "R", "G", "" },
                    new string[] { "41006001", "41006", "مبيعات الأدوية", "Medicine sales", "R", "", "" },
                    new string[] { "41006002", "41006", "مبيعات مستحضرات التجميل والعناية", "Cosmetics & care sales", "R", "", "" }
                },
                Categories = new string[][] {
                    new string[] { "2", "أدوية", "Medicines", "41006001" },
                    new string[] { "3", "مستحضرات تجميل وعناية", "Cosmetics & care", "41006002" },
                    new string[] { "4", "مستلزمات طبية", "Medical supplies", "41006001" }
                }
            },
            new ActivityProfile {
                Id = Contracting, NameAr = "مقاولات ومشروعات", NameEn = "Contracting & Projects",
                SummaryAr = "تبدأ بعروض الأسعار (صلاحية 30 يوماً) وفواتير المبيعات والمشتريات مع حسابات إيرادات العقود والمحتجزات والدفعات المقدمة وتكاليف المشاريع. إدارة المشروعات وجداول الكميات والمستخلصات ومقاولي الباطن غير متوفرة بعد في هذا الإصدار.",
                SummaryEn = "Starts with quotations (30-day validity), sales and purchase invoices, with contract revenue, retention, customer advances and project cost accounts. Project management, BOQs, progress claims and subcontractors are not available yet in this version.",
                Modules = new string[] { "sales", "purchases", "inventory", "projects" },
                Workspace = "quotations",
                Priority = new string[] { "tb.orders", "tb.sales", "tb.purchases", "tb.customers", "tb.suppliers" },
                PricesIncludeVat = false, QuotationValidityDays = 30,
                ChartAdditions = new string[][] {
                    new string[] { "12013", "12", "محتجزات لدى العملاء", "Retention receivable", "A", "G", "" },
                    new string[] { "12013001", "12013", "محتجزات ضمان الأعمال", "Retention held by customers", "A", "", "" },
                    new string[] { "23008", "23", "دفعات مقدمة من العملاء", "Customer advances", "L", "G", "" },
                    new string[] { "23008001", "23008", "دفعات مقدمة على العقود", "Advances on contracts", "L", "", "" },
                    new string[] { "31002", "31", "تكاليف المشروعات", "Project costs", "X", "G", "" },
                    new string[] { "31002001", "31002", "مواد المشروعات", "Project materials", "X", "", "" },
                    new string[] { "31002002", "31002", "مقاولو الباطن", "Subcontractors", "X", "", "" },
                    new string[] { "31002003", "31002", "عمالة مباشرة للمشروعات", "Direct project labour", "X", "", "" },
                    new string[] { "41004", "41", "إيرادات العقود", "Contract revenue", "R", "G", "" },
                    new string[] { "41004001", "41004", "إيرادات عقود المقاولات", "Contracting revenue", "R", "", "" }
                }
            },
            new ActivityProfile {
                Id = Custom, NameAr = "نشاط مختلط / مخصص", NameEn = "Mixed / Custom",
                SummaryAr = "يختار المدير الوحدات المناسبة (مثل التجزئة مع فوترة الخدمات). تبدأ بالمبيعات والمشتريات والمخزون، ويمكن إضافة وحدات أخرى متوفرة.",
                SummaryEn = "The administrator combines the modules needed (for example retail with service billing). Starts with sales, purchases and inventory; other available modules can be added.",
                Modules = new string[] { "sales", "purchases", "inventory" },
                Workspace = "home",
                Priority = new string[0],
                PricesIncludeVat = true
            }
        };

        // Companies that never used the picker keep every available module as before the upgrade.
        public static readonly ActivityProfile LegacyProfile = new ActivityProfile {
            Id = Legacy, NameAr = "غير محدد (إعداد ما قبل الإصدار 2.1)", NameEn = "Not set (pre-2.1 company)",
            SummaryAr = "الشركة تعمل بكل الوحدات المتاحة كما كانت قبل التحديث. يمكن للمدير اختيار نوع النشاط في أي وقت.",
            SummaryEn = "The company keeps every available module as before the upgrade. An administrator can choose an activity at any time.",
            Modules = Modules.All.Where(m => m.Available && !m.Core).Select(m => m.Id).ToArray()
        };

        /// <summary>
        /// Resolves a stored activity id to a profile and never returns null, because every path
        /// ends in either a match from All or LegacyProfile; callers can use the result without a
        /// null check.
        /// </summary>
        public static ActivityProfile Get(string id)
        {
            // Null, empty and the legacy id are answered before any search, so a company that
            // never picked an activity gets the legacy profile with every available non-core
            // module.
            if (string.IsNullOrEmpty(id) || id == Legacy) return LegacyProfile;
            // FirstOrDefault takes the first profile whose id matches, so if All held two entries
            // with the same id, the later one would never be returned. Any id not found in All
            // also lands on LegacyProfile instead of failing.
            return All.FirstOrDefault(p => p.Id == id) ?? LegacyProfile;
        }
    }

    // Resolved activity for one company/branch: the profile plus per-company/branch overrides.
    public sealed class CompanyActivity
    {
        /// <summary>
        /// IsLegacy reads Profile.Id, so Profile has to be assigned before IsLegacy is used; Has
        /// never looks at the profile's own module list.
        /// </summary>
        public ActivityProfile Profile;
        /// <summary>
        /// Starts as an empty map rather than null, so lookups work on a fresh instance. Nothing in
        /// this class reads it, so any effect an override should have on Has must already be
        /// reflected in Enabled.
        /// </summary>
        public Dictionary<string, bool> Overrides = new Dictionary<string, bool>();
        /// <summary>
        /// The set that Has answers from. It starts empty, so a new CompanyActivity reports every
        /// module as off until the resolved modules are added. Lookups use the default ordinal
        /// string comparer, so "touch-pos" and "Touch-Pos" count as different modules.
        /// </summary>
        public HashSet<string> Enabled = new HashSet<string>();
        /// <summary>
        /// Holds 0 until assigned; no member of this class reads or changes it.
        /// </summary>
        public int ConfigVersion;

        /// <summary>
        /// True only when the profile id equals the legacy constant exactly, which no profile in
        /// All does.
        /// </summary>
        public bool IsLegacy { get { return Profile.Id == ActivityProfiles.Legacy; } }
        /// <summary>
        /// Example: if Enabled holds sales and inventory, Has("sales") is true and Has("recipes")
        /// is false, even when Profile lists recipes, because only Enabled is checked.
        /// </summary>
        public bool Has(string module) { return Enabled.Contains(module); }
    }

    /// <summary>
    /// Describes the outcome of moving a company to another activity before it is applied: entries
    /// that would be enabled and disabled, notes, and entries that forbid the switch.
    /// </summary>
    public sealed class ActivityChangePreview
    {
        public List<string> Enabling = new List<string>();
        public List<string> Disabling = new List<string>();
        /// <summary>
        /// Notes never affect CanApply, however many there are.
        /// </summary>
        public List<string> Notes = new List<string>();
        public List<string> Blocking = new List<string>();
        /// <summary>
        /// Only Blocking decides the result. A preview with three Disabling entries and no Blocking
        /// entry gives true, while a single Blocking entry gives false whatever else is listed. A
        /// fresh preview, with every list empty, can be applied.
        /// </summary>
        public bool CanApply { get { return Blocking.Count == 0; } }
    }
}
