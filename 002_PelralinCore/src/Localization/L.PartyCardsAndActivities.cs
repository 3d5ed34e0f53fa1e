/*
 * Holds two sets of bilingual strings in the partial class L: party-card, price-column, printing
 * and watermark texts, then business-activity, module, workstation, credit and debit note,
 * session-lock and backup texts. Each A call pairs a key with an Arabic and an English string. Key
 * prefixes group them: err. for errors, msg. for messages, lbl. for labels, btn. for buttons, mnu.
 * for menus, col. for columns, frm. for forms and prt. for print texts.
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Besides the party cards themselves, this set covers price columns, print retry prompts,
        /// the address and commercial sections, identification types and the logo and watermark
        /// settings.
        /// </summary>
        private static void LoadPartyCardTexts()
        {
            // prt.col.priceEx and col.unitPriceEx carry the same wording under two different keys.
            A("prt.col.priceEx", "سعر الوحدة قبل الضريبة", "Unit Price excl. VAT");
            // err.inventoryManual takes no placeholder. Its text sends inventory changes through
            // stock documents instead of manual journal lines.
            A("err.inventoryManual", "لا يُسمح بقيد يدوي على حساب المخزون: استخدم مستندات المخزون (أرصدة أول المدة، إدخال/صرف، جرد) حتى يبقى الأستاذ مطابقاً لحركات المخزون.", "Manual journal lines on the inventory account are not allowed: use stock documents so the ledger stays reconciled with stock movements.");
            A("lbl.costOfSales", "تكلفة المبيعات", "Cost of sales");
            A("lbl.grossProfit", "مجمل الربح", "Gross profit");
            // Activation texts; the form title refers to this computer, while the button and menu
            // texts are shorter.
            A("frm.activation", "تفعيل البرنامج على هذا الجهاز", "Activate on this computer");
            A("btn.activate", "تفعيل البرنامج", "Activate");
            A("btn.migrateOld", "ترحيل من الإصدار السابق", "Migrate from previous edition");
            // These two buttons send a document through a messaging app and collect on a payment
            // terminal, and mnu.integrations names the settings for both.
            A("btn.whatsapp", "إرسال عبر واتساب", "Send via WhatsApp");
            A("btn.terminalPay", "تحصيل بجهاز الدفع", "Collect on terminal");
            // Menu captions for the accounting controls, the posting account mapping,
            // reconciliation and year-end closing.
            A("mnu.accountingControls", "الضوابط المحاسبية", "Accounting controls");
            A("mnu.accountMapping", "ربط حسابات الترحيل", "Posting account mapping");
            A("mnu.reconciliation", "مطابقة الحسابات", "Reconciliation");
            A("mnu.yearEnd", "إقفال السنة المالية", "Year-end closing");
            A("mnu.integrations", "إعدادات أجهزة الدفع وواتساب", "Terminal & WhatsApp settings");
            A("mnu.activation", "تفعيل البرنامج", "Activation");
            // The three column labels separate the unit price before VAT, the unit price with VAT
            // and the line total with VAT.
            A("col.unitPriceEx", "سعر الوحدة قبل الضريبة", "Unit price excl. VAT");
            A("col.unitPriceInc", "سعر الوحدة شامل الضريبة", "Unit price incl. VAT");
            A("col.lineTotalInc", "إجمالي السطر شامل الضريبة", "Line total incl. VAT");
            // These three errors cover working out a unit price from a line total: a zero
            // quantity, a negative total, and a 100 % customer discount. In each case the division
            // cannot give a usable price.
            A("err.totalNoQty", "أدخل الكمية أولاً: لا يمكن حساب سعر الوحدة من إجمالي السطر والكمية صفر.", "Enter the quantity first: the unit price cannot be derived from the line total when the quantity is zero.");
            A("err.totalNegative", "إجمالي السطر لا يمكن أن يكون سالباً.", "The line total cannot be negative.");
            A("err.totalFullDiscount", "لا يمكن حساب سعر الوحدة من إجمالي السطر لأن خصم العميل 100%. عدّل الخصم أو أدخل سعر الوحدة.", "The unit price cannot be derived from the line total because the customer discount is 100%. Change the discount or enter the unit price.");
            // The F11 key name appears in both languages of both print buttons.
            A("btn.savePrintF11", "حفظ وطباعة F11", "Save and print F11");
            A("btn.printF11", "طباعة F11", "Print F11");
            // In msg.savedPrintFailed, {0} is the document kind and {1} its number, as the text
            // reads. The two messages after it report a failed print and offer a retry.
            A("msg.savedPrintFailed", "تم حفظ {0} رقم {1} بنجاح، لكن تعذرت الطباعة.", "{0} No. {1} was saved successfully, but printing failed.");
            A("msg.printFailed", "تعذرت الطباعة.", "Printing failed.");
            A("msg.retryPrint", "هل تريد إعادة محاولة الطباعة لنفس المستند؟", "Retry printing the same document?");
            // err.docMissing has no placeholder and asks the user to reopen the document from the
            // list.
            A("err.docMissing", "لم يعد المستند موجوداً في قاعدة البيانات. أغلق النافذة وافتح المستند من القائمة.", "The document no longer exists in the database. Close the window and open it from the list.");
            A("tip.partyBrowse", "القائمة الكاملة (F2)", "Full list (F2)");
            A("tip.partyAdd", "إضافة حساب جديد", "Add a new account");
            // Empty-list messages come in customer and supplier pairs: no match for a search, and
            // none created yet.
            A("msg.noMatchingCustomers", "لا يوجد عميل مطابق", "No matching customer");
            A("msg.noMatchingSuppliers", "لا يوجد مورد مطابق", "No matching supplier");
            A("msg.noCustomersYet", "لا يوجد عملاء بعد. اضغط «إضافة» لإنشاء أول عميل.", "No customers yet. Press \"Add\" to create the first one.");
            A("msg.noSuppliersYet", "لا يوجد موردون بعد. اضغط «إضافة» لإنشاء أول مورد.", "No suppliers yet. Press \"Add\" to create the first one.");
            // In both languages {1} is read before {0}: {0} is the field name and {1} the typed
            // text that matches no single account.
            A("err.partyNotSelected", "النص «{1}» في حقل {0} لا يطابق حساباً محدداً. اختر من القائمة أو أضف حساباً جديداً.", "\"{1}\" in the {0} field does not identify one account. Choose from the list or add a new account.");
            // err.partyBlocked takes the account name as {0}. LaundryService.CustomerByPhone
            // passes the card's name when a phone matches an inactive customer.
            A("err.partyBlocked", "حساب «{0}» موقوف الحركة ولا يمكن ترحيل مستندات عليه.", "Account \"{0}\" is blocked; documents cannot be posted to it.");
            // err.creditLimit fills {0} with the name, {1} with the limit, {2} with the current
            // balance and {3} with the invoice amount.
            A("err.creditLimit", "تجاوز الحد الأعلى لرصيد العميل «{0}»: الحد {1}، الرصيد الحالي {2}، والفاتورة {3}.", "Credit limit of \"{0}\" exceeded: limit {1}, current balance {2}, invoice {3}.");
            // err.overdueBlock uses {0} for the customer, {1} for the day count and {2} for the
            // invoice date. Both texts mention {2} before {1}.
            A("err.overdueBlock", "العميل «{0}» لديه فاتورة آجلة غير مسددة منذ {2} تجاوزت {1} يوماً. سدّد المتأخرات أو عدّل البطاقة.", "Customer \"{0}\" has an unpaid credit invoice from {2}, more than {1} days old. Collect it or change the card.");
            // Card field checks: the VAT number must be digits only, and a tax-invoice customer
            // needs a 15-digit one.
            A("err.partyVatDigits", "الرقم الضريبي «{0}» يجب أن يتكون من أرقام فقط.", "VAT number \"{0}\" must contain digits only.");
            A("err.partyVatRequired", "عميل الفاتورة الضريبية يحتاج رقماً ضريبياً من 15 رقماً.", "A tax-invoice customer needs a 15-digit VAT number.");
            // err.digitsExact takes the field name as {0} and the required digit count as {1}.
            // err.email and err.iban take the rejected value as {0}.
            A("err.digitsExact", "حقل «{0}» يجب أن يكون {1} أرقام.", "\"{0}\" must be {1} digits.");
            A("err.email", "البريد الإلكتروني «{0}» غير صحيح.", "E-mail \"{0}\" is not valid.");
            // The discount message states the accepted range of 0 to 100 %.
            A("err.discountPct", "نسبة الخصم يجب أن تكون بين 0 و100.", "The discount must be between 0 and 100 %.");
            A("err.iban", "رقم الآيبان «{0}» غير صحيح.", "IBAN \"{0}\" is not valid.");
            // Form titles and section captions for the customer and supplier cards.
            A("frm.customerCard", "بطاقة حساب عميل", "Customer account card");
            A("frm.supplierCard", "بطاقة حساب مورد", "Supplier account card");
            A("lbl.sectIdentity", "بيانات الحساب", "Account identity");
            A("lbl.sectContact", "معلومات الاتصال", "Contact");
            A("lbl.sectTax", "البيانات الضريبية والتعريفية", "Tax and identification");
            A("lbl.sectAddress", "العنوان الوطني", "National address");
            A("lbl.sectCommercial", "الإعدادات التجارية", "Commercial settings");
            A("lbl.accNo", "رقم الحساب (دليل الحسابات)", "Ledger account no.");
            // lbl.autoAccount states that the ledger account is created when the card is saved.
            A("lbl.autoAccount", "يُنشأ تلقائياً عند الحفظ", "Created on save");
            A("lbl.customerCode", "رمز العميل", "Customer code");
            A("lbl.supplierCode", "رمز المورد", "Supplier code");
            A("lbl.customerNameAr", "اسم العميل", "Customer name");
            A("lbl.supplierNameAr", "اسم المورد", "Supplier name");
            A("lbl.accCurrency", "عملة الحساب", "Account currency");
            A("lbl.customerType", "نوع العميل", "Customer type");
            A("lbl.supplierType", "نوع المورد", "Supplier type");
            // The ptype. keys are the party type choices: not specified, individual, business and
            // government.
            A("ptype.None", "غير محدد", "Not specified");
            A("ptype.Individual", "فرد", "Individual");
            A("ptype.Business", "منشأة", "Business");
            A("ptype.Government", "جهة حكومية", "Government");
            // lbl.accountBlocked is the card's option for blocking the account; lbl.blocked is the
            // short word for the same state.
            A("lbl.accountBlocked", "إيقاف حركة الحساب نهائياً", "Block the account");
            A("lbl.blocked", "موقوف", "blocked");
            A("lbl.taxCustomer", "عميل فاتورة ضريبية (فاتورة ضريبية قياسية)", "Tax-invoice customer (standard tax invoice)");
            A("lbl.taxSupplier", "مورد مسجل في ضريبة القيمة المضافة", "VAT-registered supplier");
            A("lbl.website", "الموقع الإلكتروني", "Website");
            A("lbl.salesUser", "البائع (المستخدم)", "Salesperson (user)");
            A("lbl.salesRep", "المندوب", "Representative");
            // The identification type label and number label are followed by GLN and IBAN fields.
            A("lbl.idType", "نوع الوثيقة التعريفية", "Identification type");
            A("lbl.idNumber", "رقم الوثيقة", "Identification no.");
            A("lbl.gln", "رقم الموقع العالمي GLN", "GLN");
            A("lbl.iban", "رقم الحساب البنكي (IBAN)", "Bank account (IBAN)");
            // The idtype. keys list identification document kinds, with suffixes that are mostly
            // three-letter codes plus 700 for the unified number; OTH covers anything else.
            A("idtype.CRN", "سجل تجاري", "Commercial registration");
            A("idtype.NAT", "هوية وطنية", "National ID");
            A("idtype.IQA", "إقامة", "Iqama");
            A("idtype.PAS", "جواز سفر", "Passport");
            A("idtype.GCC", "هوية خليجية", "GCC ID");
            A("idtype.MOM", "ترخيص الموارد البشرية", "MoHR licence");
            A("idtype.MLS", "ترخيص الشؤون البلدية", "MoMRA licence");
            A("idtype.SAG", "ترخيص الاستثمار", "MISA licence");
            A("idtype.700", "الرقم الموحد 700", "700 number");
            A("idtype.TIN", "الرقم المميز", "Tax identification no.");
            A("idtype.OTH", "أخرى", "Other");
            // National address fields, ending with a free-text line for other details;
            // lbl.saudiArabia supplies the country name.
            A("lbl.country", "الدولة", "Country");
            A("lbl.region", "المنطقة", "Region");
            A("lbl.city", "المدينة", "City");
            A("lbl.district", "الحي", "District");
            A("lbl.street", "اسم الشارع", "Street");
            A("lbl.buildingNo", "رقم المبنى", "Building no.");
            A("lbl.additionalNo", "الرقم الإضافي", "Additional no.");
            A("lbl.postalCode", "الرمز البريدي", "Postal code");
            A("lbl.addressOther", "عنوان آخر / تفاصيل", "Other address details");
            A("lbl.saudiArabia", "المملكة العربية السعودية", "Saudi Arabia");
            // Commercial settings: credit limit, a day limit for overdue credit sales, discount
            // percentage, price basis and supplier payment days.
            A("lbl.creditLimitMax", "الحد الأعلى للرصيد", "Credit limit");
            A("lbl.overdueDays", "منع البيع الآجل إذا تجاوزت المديونية (يوم)", "Block credit sales when overdue (days)");
            A("lbl.discountPct", "نسبة الخصم %", "Discount %");
            A("lbl.priceBasis", "المبيع بحسب", "Selling price basis");
            A("lbl.supplierPaymentDays", "مدة السداد للمورد (يوم)", "Supplier payment term (days)");
            // Navigation and editing buttons for the card screens.
            A("btn.saveNew", "حفظ وجديد", "Save and new");
            A("btn.first", "الأول", "First");
            A("btn.last", "الأخير", "Last");
            A("btn.add", "إضافة", "Add");
            A("btn.edit", "تعديل", "Edit");
            // List columns for the customer and supplier browse screens.
            A("col.accountNo", "رقم الحساب", "Account no.");
            A("col.customerName", "اسم العميل", "Customer name");
            A("col.supplierName", "اسم المورد", "Supplier name");
            A("col.balanceType", "نوع الرصيد", "Balance type");
            A("col.address", "العنوان", "Address");
            A("col.crNo", "رقم السجل", "C.R. no.");
            A("col.salesUser", "البائع", "Salesperson");
            A("col.salesRep", "المندوب", "Representative");
            A("col.category", "الفئة", "Category");
            // The filter option and the search hint for the party list; the hint names the
            // searchable fields as name, code, mobile and VAT number.
            A("lbl.hideZeroBalance", "إخفاء الحسابات بدون رصيد", "Hide accounts without balance");
            A("hint.partySearch", "الاسم، الرمز، الجوال أو الرقم الضريبي", "Name, code, mobile or VAT no.");
            // Logo and watermark settings. The explanation text gives the accepted formats, PNG
            // with transparency or JPEG, and a 2 MB limit, and says the logo is stored inside the
            // company file.
            A("lbl.brandingGroup", "شعار المنشأة والعلامة المائية للمستندات", "Company logo and document watermark");
            A("lbl.watermarkImage", "صورة العلامة المائية", "Watermark image");
            A("btn.chooseWatermark", "اختيار صورة علامة مائية", "Choose watermark image");
            A("btn.removeWatermark", "استخدام الشعار بدلاً منها", "Use the logo instead");
            A("lbl.watermarkUsesLogo", "تُستخدم صورة الشعار كعلامة مائية", "The logo is used as the watermark");
            A("lbl.watermarkCustom", "صورة علامة مائية مستقلة", "Separate watermark image");
            A("msg.brandingExplain", "الشعار يظهر في ترويسة فواتير وعروض أسعار هذه المنشأة ويُحفظ داخل ملف الشركة (ويُنسخ مع النسخ الاحتياطي). تفعيل العلامة المائية وشفافيتها وحجمها لكل نوع مستند من «تصميم نماذج الطباعة». صيغ مدعومة: PNG (مع الشفافية) وJPEG حتى 2 ميجابايت.", "The logo prints in this company's invoice and quotation headers and is stored inside the company file (and its backups). Turn the watermark on and set its opacity and size per document type in the print layout editor. PNG (with transparency) and JPEG up to 2 MB.");
            // Confirmation prompts for removing the logo, or for dropping a custom watermark image
            // in favour of the logo.
            A("msg.confirmRemoveLogo", "إزالة شعار المنشأة من المستندات؟", "Remove the company logo from documents?");
            A("msg.confirmRemoveWatermark", "إزالة صورة العلامة المائية واستخدام الشعار؟", "Remove the watermark image and use the logo?");
            // Image validation: only PNG or JPEG, watermark opacity from 2 to 40 % and size from
            // 10 to 100 %.
            A("err.imageFormat", "الصورة يجب أن تكون بصيغة PNG أو JPEG.", "The image must be PNG or JPEG.");
            A("err.watermarkValues", "شفافية العلامة المائية 2–40% وحجمها 10–100%.", "Watermark opacity must be 2–40 % and size 10–100 %.");
            A("lbl.watermarkSection", "العلامة المائية", "Watermark");
            A("lbl.headerFields", "حقول الترويسة", "Header fields");
            // Print-layout watermark options. The source is either the logo or a separate image,
            // and the position is centre, top or bottom.
            A("lbl.watermarkEnabled", "إظهار علامة مائية في منتصف المستند", "Show a centred watermark");
            A("lbl.watermarkSource", "مصدر العلامة المائية", "Watermark source");
            A("tpl.wm.Logo", "شعار المنشأة", "Company logo");
            A("tpl.wm.Custom", "صورة العلامة المائية", "Watermark image");
            A("lbl.watermarkOpacity", "الشفافية (%)", "Opacity (%)");
            A("lbl.watermarkSize", "الحجم (% من عرض الصفحة)", "Size (% of page width)");
            A("lbl.watermarkPosition", "الموضع", "Position");
            A("tpl.wmpos.Center", "المنتصف", "Centre");
            A("tpl.wmpos.Top", "أعلى", "Top");
            A("tpl.wmpos.Bottom", "أسفل", "Bottom");
            // Counter labels for the lists, with the number as {0}.
            A("lbl.customersCount", "عدد العملاء: {0}", "Customers: {0}");
            A("lbl.suppliersCount", "عدد الموردين: {0}", "Suppliers: {0}");
        }

        /// <summary>
        /// Covers the business-activity and module screen, workstation options, credit and debit
        /// notes, tax-treatment captions, the temporary password and idle lock, and backup
        /// destination checks.
        /// </summary>
        private static void LoadActivityAndNoteTexts()
        {
            // The same caption is used under lbl.activityGroup, frm.activitySettings and
            // mnu.activity.
            A("lbl.activity", "نوع النشاط", "Business Activity");
            A("lbl.activityGroup", "نوع النشاط والوحدات", "Business activity & modules");
            A("frm.activitySettings", "نوع النشاط والوحدات", "Business activity & modules");
            A("mnu.activity", "نوع النشاط والوحدات", "Business activity & modules");
            A("frm.workstation", "إعدادات هذا الجهاز", "This workstation");
            A("mnu.workstation", "إعدادات هذا الجهاز", "This workstation");
            // lbl.plannedTag marks modules that this version does not offer.
            A("lbl.modules", "الوحدات المفعّلة", "Enabled modules");
            A("lbl.plannedTag", "غير متوفرة في هذا الإصدار", "not available in this version");
            A("lbl.activitySuggested", "الإعدادات المقترحة", "Suggested settings");
            // The checkbox text offers to add the activity's suggested accounts to the chart of
            // accounts.
            A("chk.addActivityAccounts", "إضافة الحسابات المقترحة لهذا النشاط إلى دليل الحسابات", "Add this activity's suggested accounts to the chart of accounts");
            // Each of these four labels fills {0} with a suggestion: accounts, printing, opening
            // screen and price entry. lbl.pricesInc and lbl.pricesEx read as wording for that
            // price-entry value.
            A("lbl.activityAccounts", "حسابات مقترحة: {0}", "Suggested accounts: {0}");
            A("lbl.activityPrint", "الطباعة الافتراضية: {0}", "Default printing: {0}");
            A("lbl.activityHome", "شاشة البدء المقترحة: {0}", "Suggested opening screen: {0}");
            A("lbl.activityPrices", "إدخال الأسعار المقترح: {0}", "Suggested price entry: {0}");
            A("lbl.pricesInc", "شاملة الضريبة", "VAT inclusive");
            A("lbl.pricesEx", "قبل الضريبة", "before VAT");
            // Two printing choices: approved A4 documents, or an 80 mm receipt for sales invoices
            // with A4 still available.
            A("lbl.printA4", "فاتورة وعرض سعر A4 المعتمدين", "approved A4 invoice and quotation");
            A("lbl.printRoll80", "إيصال 80 مم لفواتير المبيعات (فاتورة A4 متاحة أيضاً)", "80 mm receipt for sales invoices (A4 invoice still available)");
            A("lbl.currentActivity", "النشاط الحالي: {0}", "Current activity: {0}");
            // Texts for previewing and applying an activity change. The will-enable and
            // will-disable labels take a list as {0}, and lbl.blocking introduces reasons the
            // change cannot be applied yet.
            A("btn.previewChange", "معاينة التغيير", "Preview change");
            A("btn.applyChange", "تطبيق التغيير", "Apply change");
            A("lbl.willEnable", "سيتم تفعيل: {0}", "Will be enabled: {0}");
            A("lbl.willDisable", "سيتم إيقاف: {0}", "Will be disabled: {0}");
            A("lbl.noModuleChange", "لا تغيير في الوحدات.", "No module changes.");
            A("lbl.blocking", "لا يمكن التطبيق الآن:", "Cannot apply yet:");
            // After applying, the text asks the user to reopen the company so the menus refresh.
            A("msg.activityApplied", "تم تطبيق نوع النشاط والوحدات. أعد فتح الشركة لتحديث القوائم.", "The activity and modules were applied. Re-open the company to refresh the menus.");
            // err.moduleDisabled takes the module name as {0} and points to where an administrator
            // enables it.
            A("err.moduleDisabled", "الوحدة \"{0}\" غير مفعّلة لهذه الشركة. يمكن للمدير تفعيلها من صيانة النظام ← نوع النشاط والوحدات.", "The module \"{0}\" is not enabled for this company. An administrator can enable it in Maintenance → Business activity & modules.");
            A("err.moduleUnknown", "وحدة غير معروفة: {0}", "Unknown module: {0}");
            // err.modulePlanned refuses to enable a module that this version does not offer.
            A("err.modulePlanned", "الوحدة \"{0}\" غير متوفرة في هذا الإصدار ولا يمكن تفعيلها.", "The module \"{0}\" is not available in this version and cannot be enabled.");
            A("err.activityRequired", "اختر نوع النشاط.", "Choose a business activity.");
            // msg.activityDrafts uses {0} for the module and {1} for the count of unposted drafts
            // that must be posted or deleted first.
            A("msg.activityDrafts", "توجد {1} مسودة لم تُرحَّل في \"{0}\": رحّلها أو احذفها قبل إيقاف الوحدة.", "There are {1} unposted drafts in \"{0}\": post or delete them before disabling the module.");
            // msg.activityKeepsHistory uses {0} for the module and {1} for its existing documents,
            // which stay viewable and printable.
            A("msg.activityKeepsHistory", "\"{0}\": {1} مستند سابق يبقى محفوظاً ويمكن عرضه وطباعته؛ يُمنع فقط إنشاء مستندات جديدة.", "\"{0}\": {1} existing documents stay saved and can be viewed and printed; only new documents are prevented.");
            A("msg.activityPlanned", "\"{0}\" جزء من هذا النشاط لكنها غير متوفرة في هذا الإصدار.", "\"{0}\" belongs to this activity but is not available in this version.");
            // msg.activityMissingMapping names the unmapped item as {0}, and its text says nothing
            // is changed automatically.
            A("msg.activityMissingMapping", "لا يوجد حساب مرتبط بـ \"{0}\": اربطه من الضوابط المحاسبية ← ربط حسابات الترحيل (لن يُغيَّر شيء تلقائياً).", "No account is mapped to \"{0}\": map it in Accounting controls → Posting account mapping (nothing is changed automatically).");
            // States that choosing an activity leaves tax settings, accounts, entries, issued
            // documents and existing print layouts unchanged.
            A("msg.activityNoFinancialChange", "لا يغيّر نوع النشاط الضريبة أو الحسابات أو القيود أو المستندات الصادرة أو قوالب الطباعة الحالية.", "The activity does not change tax settings, accounts, entries, issued documents or existing print layouts.");
            A("tpl.receipt80", "إيصال 80 مم", "80 mm receipt");
            // Workstation options covering the opening screen, receipt printer and touch mode. The
            // help and saved messages say they apply to this user on this computer only.
            A("lbl.homeScreen", "شاشة البدء على هذا الجهاز", "Opening screen on this computer");
            A("lbl.receiptPrinter", "طابعة الإيصالات (80 مم)", "Receipt printer (80 mm)");
            A("lbl.touchMode", "وضع اللمس (نقاط البيع)", "Touch mode (POS)");
            A("lbl.noPrinter", "(طابعة Windows الافتراضية)", "(Windows default printer)");
            A("msg.workstationSaved", "تم حفظ إعدادات هذا الجهاز لهذا المستخدم.", "This workstation's settings were saved for this user.");
            A("lbl.workstationHelp", "هذه الإعدادات خاصة بك على هذا الجهاز فقط، ولا تغيّر صلاحياتك ولا إعدادات الشركة.", "These settings apply to you on this computer only; they do not change your permissions or the company settings.");
            A("lbl.activityLegacyHint", "هذه الشركة أُنشئت قبل الإصدار 2.1 وتعمل بكل الوحدات كما كانت. اختيار النشاط اختياري.", "This company was created before 2.1 and keeps all modules as before. Choosing an activity is optional.");
            A("lbl.homeShortcuts", "اختصارات مقترحة لهذا النشاط: {0}", "Suggested shortcuts for this activity: {0}");

            // Credit and debit note captions and print labels for the original invoice and the
            // reason.
            A("doc.creditNote", "إشعار دائن", "Credit Note");
            A("doc.debitNote", "إشعار مدين", "Debit Note");
            A("prt.originalInvoice", "الفاتورة الأصلية", "Original invoice");
            A("prt.noteReason", "سبب الإصدار", "Reason");
            A("lbl.noteReason", "سبب الإصدار", "Reason for the note");
            // err.noteSource requires a note to point to the original issued tax invoice.
            // err.noteLineSource takes a line number as {0} and requires every credit-note line to
            // come from that invoice.
            A("err.noteSource", "يجب ربط الإشعار بالفاتورة الضريبية الأصلية الصادرة (المادة 54 من اللائحة التنفيذية).", "The note must refer to the original issued tax invoice (VAT IR Art. 54).");
            A("err.noteLineSource", "السطر {0}: كل أسطر الإشعار الدائن يجب أن تكون من الفاتورة الأصلية.", "Line {0}: every credit-note line must come from the original invoice.");
            A("err.noteReason", "اكتب سبب إصدار الإشعار.", "Enter the reason for issuing the note.");
            // The reason. keys are the choices offered for why a note is issued; reason.dataError
            // at the end of the set adds correction of invoice data.
            A("reason.goodsReturned", "ترجيع سلع أو خدمات وقبول المورد استرجاعها", "Goods or services returned and accepted by the supplier");
            A("reason.supplyCancelled", "إلغاء التوريد أو وقفه كليًا أو جزئيًا", "Supply cancelled or stopped, in whole or in part");
            A("reason.valueChanged", "تعديل قيمة التوريد المتفق عليها (مثل خصم بعد البيع)", "Agreed value of the supply changed (e.g. discount after sale)");
            A("reason.natureChanged", "تغيير جوهري في طبيعة التوريد", "Substantial change in the nature of the supply");
            A("mnu.newDebitNote", "إشعار مدين جديد", "New debit note");
            A("mnu.browseDebitNotes", "استعراض الإشعارات المدينة", "Browse debit notes");
            A("err.debitNoteAmount", "مبلغ الإشعار المدين يجب أن يكون أكبر من صفر.", "The debit note amount must be greater than zero.");
            // These texts state that an issued invoice is cancelled by a linked credit note, which
            // is the route LaundryService.Cancel takes through CancelByCreditNote. In
            // msg.cancelByCreditNote, {0} is the note date.
            A("err.issuedNoCancel", "لا يجوز إلغاء فاتورة ضريبية صادرة أو تعديلها. يتم «الإلغاء» بإصدار إشعار دائن مرتبط بالفاتورة، ثم فاتورة جديدة عند الحاجة.", "An issued tax invoice cannot be cancelled or changed. It is \"cancelled\" by issuing a linked credit note, then a new invoice if needed.");
            A("err.issuedNoteNoCancel", "لا يجوز إلغاء إشعار صادر. يُصحَّح بإشعار آخر (دائن أو مدين).", "An issued note cannot be cancelled. Correct it with another (credit or debit) note.");
            A("msg.cancelByCreditNote", "هذه فاتورة ضريبية صادرة؛ لا تُلغى بقيد عكسي. سيصدر إشعار دائن مرتبط بها بكامل الكميات المتبقية وبتاريخ {0}. هل تريد المتابعة؟", "This is an issued tax invoice; it is not reversed. A linked credit note for all remaining quantities will be issued, dated {0}. Continue?");
            A("prt.taxTreatment", "المعاملة الضريبية المطبقة على التوريد", "Tax treatment applied to the supply");
            // taxTreatment. suffixes Z, E and O name zero-rated, exempt and out-of-scope supplies.
            A("taxTreatment.Z", "توريد خاضع لنسبة الصفر", "zero-rated supply");
            A("taxTreatment.E", "توريد معفى من ضريبة القيمة المضافة", "VAT-exempt supply");
            A("taxTreatment.O", "توريد خارج نطاق ضريبة القيمة المضافة", "supply outside the scope of VAT");
            A("prt.supplyDate", "تاريخ التوريد", "Supply date");
            // Temporary-password and idle-lock texts. err.idleMinutes takes the minimum as {0} and
            // maximum as {1}, and the lock hint takes the minutes as {0} and the user name as {1}.
            A("err.mustChangePwd", "يجب تغيير كلمة المرور المؤقتة قبل استخدام البرنامج.", "Change the temporary password before using the program.");
            A("err.idleMinutes", "مدة القفل عند عدم الاستخدام يجب أن تكون بين {0} و {1} دقيقة.", "The idle lock time must be between {0} and {1} minutes.");
            A("frm.sessionLocked", "الجلسة مقفلة", "Session locked");
            A("lbl.sessionLockedHint", "قُفلت الجلسة بعد {0} دقيقة دون استخدام. أدخل كلمة مرور المستخدم «{1}» للمتابعة؛ العمل غير المحفوظ باقٍ كما هو.", "The session was locked after {0} minutes without use. Enter the password of user \"{1}\" to continue; unsaved work is kept.");
            A("btn.unlock", "متابعة", "Continue");
            A("msg.mustChangePwdFirst", "كلمة المرور الحالية مؤقتة (حدّدها مدير النظام). يجب تغييرها الآن للمتابعة.", "Your current password is temporary (set by the administrator). Change it now to continue.");
            // Backup interval and second-copy settings. err.backupEveryHours takes the lower bound
            // as {0} and upper bound as {1}, and err.backupDriveMissing takes the path.
            A("lbl.backupEveryHours", "نسخ احتياطي أثناء العمل كل (ساعات)", "Backup while working every (hours)");
            A("lbl.backupDir2", "نسخة ثانية في (قرص خارجي / فلاشة / شبكة)", "Second copy to (external disk / USB / network)");
            A("lbl.idleMinutes", "قفل الجلسة بعد عدم الاستخدام (دقائق)", "Lock the session after inactivity (minutes)");
            A("err.backupEveryHours", "مدة النسخ أثناء العمل يجب أن تكون بين {0} و {1} ساعة.", "The backup interval must be between {0} and {1} hours.");
            A("err.backupDriveMissing", "القرص أو المجلد غير متاح: {0}", "Drive or folder not available: {0}");
            // Four results of checking the backup folder: same physical disk as the data, a
            // different disk, a network location, or undetermined.
            A("msg.backupDestSameDisk", "تنبيه مهم: مجلد النسخ الاحتياطي «{0}» على نفس القرص الفعلي الذي عليه بيانات الشركة. إذا تلف هذا القرص تضيع البيانات والنسخ معًا. اختر مجلدًا على قرص آخر أو حدّد «نسخة ثانية» على قرص خارجي.", "Important: the backup folder \"{0}\" is on the same physical disk as the company data. If that disk fails, data and backups are lost together. Choose a folder on another disk or set a second copy on an external disk.");
            A("msg.backupDestOk", "مجلد النسخ الاحتياطي على قرص فعلي مختلف عن بيانات الشركة.", "The backup folder is on a different physical disk from the company data.");
            A("msg.backupDestNetwork", "مجلد النسخ الاحتياطي على الشبكة (خارج هذا الجهاز).", "The backup folder is on the network (outside this computer).");
            A("msg.backupDestUnknown", "تعذّر التحقق من القرص الفعلي لمجلد النسخ الاحتياطي.", "Could not determine the physical disk of the backup folder.");
            // msg.backupSecondFailed uses {0} for the folder and {1} for the error, and says the
            // main copy is unaffected. The recovery-card message takes the error as {0}.
            A("msg.backupSecondFailed", "تعذّر عمل النسخة الثانية في «{0}»: {1} (النسخة الأساسية سليمة).", "The second copy to \"{0}\" failed: {1} (the main backup is fine).");
            A("msg.recoveryCardFailed", "تعذّرت كتابة بطاقة الاستعادة: {0}", "Could not write the recovery card: {0}");
            A("reason.dataError", "تصحيح خطأ في بيانات الفاتورة", "Correction of an error in the invoice data");
        }
    }
}
