/*
 * Describes each optional package by id, bilingual name and description, status, the packages it
 * depends on and the document type codes it owns, and keeps one ordered catalogue of them. Lookups
 * go through that catalogue: Get finds a definition by id, and ForDocType maps a document type
 * code back to the module that owns it, falling back to accounting. ActivityProfile asks Get about
 * each of its module ids to decide whether it counts as available or planned.
 */
using System.Collections.Generic; using System.Linq;

namespace Pelralin.Core.Services
{
    // الوحدات: حزم اختيارية، لكل منها أنواع المستندات التي تخصها والحزم التي تتطلبها.
    public sealed class ModuleDef
    {
        /// <summary>
        /// Id must equal one of the constants in Modules for Get to find this entry.
        /// </summary>
        public string Id, NameAr, NameEn, DescAr, DescEn;
        /// <summary>
        /// Available is true only when this equals ModuleStatus.Available. Entries that do not set
        /// Status keep the enum's default value.
        /// </summary>
        public ModuleStatus Status;
        /// <summary>
        /// Only the accounting entry in the catalogue sets this to true.
        /// </summary>
        public bool Core;
        /// <summary>
        /// Lists direct dependencies only. Kitchen lists Pos but not Sales, and WorkOrders lists
        /// ServiceBilling, which in turn lists Sales, so finding the full set means following the
        /// chain.
        /// </summary>
        public string[] Requires = new string[0];   // حزم يتوقف عمل هذه الحزمة عليها
        /// <summary>
        /// Holds the document type codes owned by this module, which ForDocType reads. The
        /// catalogue gives each code to a single module, and modules such as Labels leave this
        /// empty.
        /// </summary>
        public string[] DocTypes = new string[0];
        /// <summary>
        /// Derived from Status on every read, not stored.
        /// </summary>
        public bool Available { get { return Status == ModuleStatus.Available; } }
        public string Name(bool ar) { return ar ? NameAr : NameEn; }
        public string Desc(bool ar) { return ar ? DescAr : DescEn; }
    }

    public static class Modules
    {
        /// <summary>
        /// These strings are the keys Get compares against ModuleDef.Id and the values kept in
        /// ActivityProfile.Modules. Changing one breaks lookups of ids already stored under the old
        /// value.
        /// </summary>
        public const string Accounting = "accounting";
        public const string Sales = "sales";
        public const string Purchases = "purchases";
        public const string Inventory = "inventory";
        public const string Labels = "labels";
        public const string ServiceBilling = "service-billing";
        public const string WhatsApp = "whatsapp";
        public const string Terminals = "payment-terminals";
        public const string Pos = "touch-pos";
        public const string Kitchen = "kitchen-routing";
        public const string Recipes = "recipes";
        public const string WorkOrders = "work-orders";
        public const string Projects = "projects";
        /// <summary>
        /// Laundry and Pharmacy share their string values with the workspace ids of the same name,
        /// although the two sets are separate constants.
        /// </summary>
        public const string Laundry = "laundry";
        public const string Pharmacy = "pharmacy";

        /// <summary>
        /// Order matters here. Get and ForDocType both scan from the top and return the first
        /// match, so a duplicate id or document code would resolve to the earlier entry.
        /// </summary>
        public static readonly List<ModuleDef> All = new List<ModuleDef>
        {
            new ModuleDef { Id = Accounting, Core = true,
                NameAr = "المحاسبة العامة", NameEn = "General accounting",
                DescAr = "دليل الحسابات، سندات القبض والصرف والقيود، الأرصدة الافتتاحية، التقارير المالية وإقفال السنة.",
                DescEn = "Chart of accounts, receipts, payments, journals, opening balances, financial reports and year-end.",
                DocTypes = new[] { "RV", "PV", "JV", "OB", "YC", "VR" } },
            new ModuleDef { Id = Sales,
                NameAr = "المبيعات وعروض الأسعار",  NameEn = "Sales & quotations",
                DescAr = "فواتير المبيعات ومرتجعاتها، عروض الأسعار وطلبيات البيع، العملاء.", DescEn = "Sales invoices and returns, quotations, sales orders, customers.",
                DocTypes = new[] { "SI", "SR", "SD", "QT", "SO" } },
            new ModuleDef { Id = Purchases,
                NameAr = "المشتريات", NameEn = "Purchases",
                DescAr = "فواتير المشتريات ومرتجعاتها وطلبيات الشراء، الموردون.", DescEn = "Purchase invoices and returns, purchase orders, suppliers.",
                DocTypes = new[] { "PI", "PR", "PO" } },
            new ModuleDef { Id = Inventory,
                NameAr = "المخزون والمستودعات", NameEn = "Inventory & warehouses",
                DescAr = "أرصدة أول المدة، المناقلات، الإدخال والصرف، الجرد وتقارير المخزون.", DescEn = "Opening stock, transfers, receipts and issues, stocktaking and stock reports.",
                DocTypes = new[] { "OS", "TR", "AI", "AO", "SC" } },
            new ModuleDef { Id = Labels,
                NameAr = "ملصقات الباركود", NameEn = "Barcode labels",
                DescAr = "طباعة ملصقات الأصناف بالباركود والسعر.", DescEn = "Item labels with barcode and price." },
            new ModuleDef { Id = ServiceBilling, Requires = new[] { Sales },
                NameAr = "فوترة الخدمات", NameEn = "Service billing",
                DescAr = "أصناف خدمية بلا حركة مخزون وحساب مستقل لإيرادات الخدمات؛ قطع الغيار تتبع قواعد المخزون.",
                DescEn = "Service items without stock movements and a separate service revenue account; parts follow the inventory rules." },
            new ModuleDef { Id = WhatsApp, Requires = new[] { Sales },
                NameAr = "إرسال المستندات عبر واتساب", NameEn = "WhatsApp document sending",
                DescAr = "مشاركة يدوية لملف PDF، وربط WhatsApp Cloud API عند توفر بيانات الحساب.",
                DescEn = "Manual PDF sharing; WhatsApp Cloud API when account credentials are configured." },
            new ModuleDef { Id = Terminals, Requires = new[] { Sales },
                NameAr = "أجهزة الدفع (إطار)", NameEn = "Payment terminals (framework)",
                DescAr = "تسجيل محاولات الدفع وحالتها؛ لا يوجد بعد محوّل لجهاز حقيقي.",
                DescEn = "Payment attempt tracking; no real device adapter yet." },
            new ModuleDef { Id = Pos, Requires = new[] { Sales },
                NameAr = "نقاط البيع اللمسية (المطاعم)", NameEn = "Touch POS (restaurant)",
                DescAr = "شاشة كاشير لمسية: الصالات والطاولات، محلي/سفري/توصيل، الإضافات والملاحظات، تعليق الطلبات ونقلها ودمجها، الشيك المبدئي، الورديات.",
                DescEn = "Touch cashier: areas and tables, dine-in/takeaway/delivery, add-ons and notes, hold/move/merge orders, pre-bill, shifts." },
            new ModuleDef { Id = Kitchen, Requires = new[] { Pos },
                NameAr = "توجيه طلبات المطبخ/البار", NameEn = "Kitchen/bar routing",
                DescAr = "طباعة الطلبات على طابعات المطبخ والبار حسب فئة الصنف؛ الجديد فقط، بلا تكرار.",
                DescEn = "Kitchen and bar tickets by item category; only new lines, never twice." },
            new ModuleDef { Id = Recipes, Status = ModuleStatus.Available, Requires = new[] { Inventory },
                NameAr = "الوصفات ومكونات الأصناف", NameEn = "Recipes & ingredients",
                DescAr = "مكونات كل وجبة وكمياتها؛ تُصرف من المخزون تلقائياً عند ترحيل الفاتورة (مرة واحدة)، مع تكلفة الوجبة الفعلية وربحها.",
                DescEn = "Each meal's components and quantities; issued from stock automatically when the invoice is posted (once), with the meal's actual cost and profit." },
            new ModuleDef { Id = Laundry, Status = ModuleStatus.Available, Requires = new[] { Sales },
                NameAr = "المغسلة (استلام وتسليم الملابس)", NameEn = "Laundry (garment intake and delivery)",
                DescAr = "إيصال استلام بالقطع والخدمة (غسيل وكي، كي، تنظيف جاف…) وتاريخ التسليم والاستعجال، حالة الطلب حتى التسليم، الدفع عند الاستلام أو التسليم أو عربون، ملصقات القطع، وتقارير المغسلة.",
                DescEn = "Intake receipt by piece and service (wash & iron, iron, dry-clean…) with promised date and express, order status up to delivery, pay at intake, at delivery or a deposit, piece tags, laundry reports." },
            new ModuleDef { Id = Pharmacy, Status = ModuleStatus.Available, Requires = new[] { Sales, Inventory },
                NameAr = "الصيدلية (كاشير الأدوية والوصفات)", NameEn = "Pharmacy (drug counter and prescriptions)",
                DescAr = "بطاقة الدواء (الاسم العلمي، التركيز، الشكل، صرف بوصفة، دواء مراقب)، البدائل بالاسم العلمي، كاشير يمنع بيع الكميات المنتهية الصلاحية، تسجيل الوصفة، سجل الأدوية المراقبة وتقارير الصلاحية.",
                DescEn = "Drug card (scientific name, strength, form, prescription-only, controlled), alternatives by scientific name, a counter that never sells expired quantities, prescription record, controlled-drug register and expiry reports." },
            new ModuleDef { Id = WorkOrders, Status = ModuleStatus.Planned, Requires = new[] { ServiceBilling },
                NameAr = "أوامر الصيانة والعمل", NameEn = "Service work orders",
                DescAr = "استلام الأجهزة، حالة أمر العمل، سجل العميل. غير متوفرة في هذا الإصدار.",
                DescEn = "Device intake, work-order status, customer history. Not available in this version." },
            new ModuleDef { Id = Projects, Status = ModuleStatus.Planned, Requires = new[] { Sales, Purchases },
                NameAr = "المشروعات والمقاولات", NameEn = "Projects & contracting",
                DescAr = "المشروعات والمواقع، جداول الكميات، الموازنات، المستخلصات، المحتجزات ومقاولو الباطن. غير متوفرة في هذا الإصدار.",
                DescEn = "Projects and sites, BOQs, budgets, progress claims, retention and subcontractors. Not available in this version." },
        };

        /// <summary>
        /// Does a linear, case-sensitive search by id. Returns null for an unknown or null id,
        /// which ActivityProfile tests before it reads Available.
        /// </summary>
        public static ModuleDef Get(string id) { return All.FirstOrDefault(m => m.Id == id); }
        /// <summary>
        /// Matches document codes exactly. For example, SR resolves to sales and PO to purchases,
        /// while an unknown or null code falls through to accounting.
        /// </summary>
        public static string ForDocType(string docType)
        {
            foreach (var m in All) if (m.DocTypes.Contains(docType)) return m.Id;
            // Accounting also owns RV, PV, JV, OB, YC and VR, so for those codes the fallback and
            // a real match give the same answer.
            return Accounting;
        }
    }
}
