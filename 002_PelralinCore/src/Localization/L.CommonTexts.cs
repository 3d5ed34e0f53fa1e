/*
 * Supplies the core two-language text entries for L. LoadCore covers error, audit, status and
 * code-letter texts. LoadUi covers labels, report titles, column headers, permission names and
 * import messages, then calls a chain of further text loaders and the edition registry's text
 * loader. Each entry is one call that passes a dotted key, the Arabic text and the English text,
 * so the key is the only link between a caller and its wording. Numbered placeholders such as {0}
 * appear with the same numbers in both texts of a pair. LoadCore and LoadUi do not call each
 * other, and only LoadUi leads into the further loaders.
 */
using System;
using System.Threading;

namespace Pelralin.Core.Localization
{
    /// <summary>
    /// Very small localization layer. Arabic is the primary language of the
    /// product; English mirrors it.
    /// </summary>
    public static partial class L
    {
        // --- system / validation messages (parameterised with {0})
        private static void LoadCore()
        {
            // Error keys use the err prefix, and values to insert use numbered placeholders.
            // Arabic wraps the placeholder in «» and English wraps it in escaped double quotes, so
            // the caller passes the bare value. For example, the field name Code gives The field
            // "Code" is required.
            A("err.required", "الحقل «{0}» مطلوب.", "The field \"{0}\" is required.");
            A("err.missing", "«{0}» غير موجود.", "\"{0}\" is missing.");
            A("err.duplicateCode", "الرمز «{0}» مستخدم مسبقاً.", "The code \"{0}\" is already in use.");
            A("err.duplicateBarcode", "الباركود «{0}» مستخدم لصنف آخر.", "Barcode \"{0}\" is already used by another item.");
            // Here {0} follows a colon without quotes in either language, so the permission text
            // is shown exactly as passed.
            A("err.permission", "ليست لديك صلاحية: {0}", "You do not have permission: {0}");
            // This message takes two arguments in a fixed order, debit first. With 150 and 120 the
            // English reads The entry is not balanced: debit 150, credit 120. Passing them the
            // other way round swaps the figures in both languages, because the Arabic uses the
            // same numbering.
            A("err.unbalanced", "القيد غير متوازن: المدين {0} والدائن {1}.", "The entry is not balanced: debit {0}, credit {1}.");
            A("err.emptyDoc", "لا يمكن حفظ مستند بدون أسطر.", "A document cannot be saved without lines.");
            A("err.notDraft", "المستند ليس مسودة ولا يمكن تعديله. استخدم الإلغاء ثم النسخ للتصحيح.", "The document is not a draft and cannot be edited. Cancel it and copy it to correct it.");
            A("err.alreadyPosted", "تم ترحيل هذا المستند مسبقاً.", "This document has already been posted.");
            A("err.notPosted", "المستند غير مرحل.", "The document is not posted.");
            // {0} is the date the period is locked through and {1} is the date of the posting or
            // cancellation. The Arabic keeps this numbering, so one argument order, lock date then
            // document date, works for either language.
            A("err.periodLocked", "الفترة مقفلة حتى تاريخ {0}. لا يمكن الترحيل أو الإلغاء بتاريخ {1}.", "The period is locked through {0}. Posting or cancelling on {1} is not allowed.");
            // {0} takes a party noun. The lowercase English texts under party.C and party.S below
            // fit this sentence and give Please select a customer.
            A("err.noParty", "يجب اختيار {0}.", "Please select a {0}.");
            A("err.noWarehouse", "يجب اختيار المستودع.", "Please select a warehouse.");
            A("err.sameWarehouse", "مستودع المصدر والوجهة يجب أن يكونا مختلفين.", "Source and destination warehouses must differ.");
            A("err.noCashBank", "يجب اختيار الصندوق أو البنك.", "Please select a cash box or bank.");
            // Line-level messages put the line number in {0}. The text shows whatever number the
            // caller passes, so it does not decide whether lines count from zero or one.
            A("err.qtyPositive", "السطر {0}: الكمية يجب أن تكون أكبر من صفر.", "Line {0}: quantity must be greater than zero.");
            A("err.pricePositive", "السطر {0}: السعر لا يمكن أن يكون سالباً.", "Line {0}: price cannot be negative.");
            A("err.discount", "السطر {0}: الخصم أكبر من قيمة السطر.", "Line {0}: discount exceeds the line value.");
            A("err.noItem", "السطر {0}: يجب اختيار صنف.", "Line {0}: please select an item.");
            A("err.noAccount", "السطر {0}: يجب اختيار حساب فرعي.", "Line {0}: please select a posting (leaf) account.");
            A("err.groupAccount", "الحساب «{0}» حساب رئيسي ولا يقبل الترحيل.", "Account \"{0}\" is a group account and cannot be posted to.");
            A("err.lineAmount", "السطر {0}: أدخل مبلغاً مديناً أو دائناً واحداً فقط.", "Line {0}: enter either a debit or a credit amount.");
            // The four placeholders are, in order, item, warehouse, available quantity and
            // required quantity, and the numbering is the same in both languages. With 10
            // available and 12 required, the English ends Available 10, required 12.
            A("err.insufficientStock", "الكمية غير متوفرة للصنف «{0}» في المستودع «{1}». المتوفر {2} والمطلوب {3}.", "Insufficient stock for \"{0}\" in \"{1}\". Available {2}, required {3}.");
            A("err.returnExceeds", "السطر {0}: الكمية المرتجعة ({1}) تتجاوز الكمية المتاحة للإرجاع ({2}).", "Line {0}: returned quantity ({1}) exceeds the returnable quantity ({2}).");
            A("err.sourceDoc", "مستند المصدر غير صالح للإرجاع (يجب أن يكون مرحلاً ولنفس الطرف).", "The source document is not valid for a return (it must be posted and belong to the same party).");
            A("err.hasAllocations", "لا يمكن إلغاء المستند لوجود تسديدات مرتبطة به. ألغِ التخصيص أولاً.", "The document has payment allocations. Remove them first.");
            A("err.hasReturns", "لا يمكن إلغاء الفاتورة لوجود مرتجعات مرحلة مرتبطة بها.", "The invoice has posted returns linked to it.");
            A("err.allocExceeds", "مبلغ التخصيص يتجاوز المتبقي على الفاتورة أو السند.", "The allocation exceeds the open amount of the invoice or voucher.");
            A("err.allocParty", "يجب أن تكون الفاتورة والسند لنفس الطرف.", "The invoice and voucher must belong to the same party.");
            A("err.accountInUse", "لا يمكن حذف الحساب لوجود حركات أو حسابات فرعية أو ارتباطات.", "The account has movements, sub-accounts or links and cannot be deleted.");
            A("err.systemAccount", "لا يمكن حذف حساب نظامي يستخدم في الترحيل.", "A system posting account cannot be deleted.");
            A("err.inUse", "لا يمكن حذف السجل لأنه مستخدم في مستندات.", "The record is used in documents and cannot be deleted.");
            A("err.login", "اسم المستخدم أو كلمة المرور غير صحيحة.", "Invalid user name or password.");
            A("err.locked", "تم إيقاف الحساب مؤقتاً بعد محاولات دخول خاطئة متكررة. راجع مدير النظام.", "The account is locked after repeated failed logins. Contact the administrator.");
            // The 6 is fixed text, not a placeholder, so it does not follow any length check held
            // in other code. Changing that minimum means editing both texts here as well.
            A("err.pwdWeak", "كلمة المرور يجب أن تكون 6 أحرف على الأقل.", "The password must be at least 6 characters.");
            A("err.lastAdmin", "لا يمكن تعطيل أو تغيير صلاحية آخر مدير للنظام.", "The last administrator cannot be disabled or demoted.");
            A("err.cancelDate", "تاريخ الإلغاء يجب ألا يسبق تاريخ المستند.", "The cancellation date cannot precede the document date.");
            A("err.notReturnable", "هذا النوع من المستندات لا يقبل الإلغاء.", "This document type cannot be cancelled.");
            A("err.backupVerify", "فشل التحقق من النسخة الاحتياطية: {0}", "Backup verification failed: {0}");
            A("err.restoreSchema", "النسخة الاحتياطية من إصدار أحدث من البرنامج.", "The backup comes from a newer application version.");
            A("err.unitFactor", "معامل الوحدة يجب أن يكون أكبر من صفر.", "The unit factor must be greater than zero.");
            A("err.cycle", "لا يمكن جعل الحساب تابعاً لنفسه أو لأحد فروعه.", "An account cannot be placed under itself or one of its sub-accounts.");
            A("err.itemHasStock", "لا يمكن حذف صنف له حركات مخزنية.", "An item with stock movements cannot be deleted.");
            A("err.dateOutOfRange", "تاريخ المستند غير صالح.", "The document date is not valid.");
            A("err.templateName", "اسم النموذج لا يمكن أن يحتوي على نقطة.", "A layout name cannot contain a dot.");
            A("err.templateValues", "قيم الهوامش أو حجم الخط غير صالحة.", "Margin or font size values are not valid.");
            A("err.templateColumns", "يجب إظهار عمود واحد على الأقل.", "At least one column must be visible.");
            // As with the password message, the 2 MB limit is literal text in both languages and
            // does not change with any size check held in other code.
            A("err.logoTooLarge", "حجم ملف الشعار كبير جداً (الحد 2 ميجابايت).", "The logo file is too large (max 2 MB).");
            // {0} is the line number and {1} is the item text as the caller passes it, quoted in
            // each language so an unmatched entry stands out from the sentence.
            A("err.unknownItem", "السطر {0}: الصنف «{1}» غير معرّف. اختره من قائمة الاقتراحات أو احذف السطر.", "Line {0}: item \"{1}\" is not recognised. Pick it from the suggestions or remove the line.");
            A("err.notConvertible", "يمكن تحويل عروض الأسعار والطلبيات فقط.", "Only quotations and orders can be converted.");

            // The audit texts take no placeholders; each one is a short action name.
            A("audit.create", "إنشاء", "Create");
            A("audit.update", "تعديل", "Update");
            A("audit.delete", "حذف", "Delete");
            A("audit.post", "ترحيل", "Post");
            A("audit.cancel", "إلغاء", "Cancel");
            A("audit.login", "دخول", "Login");
            A("audit.loginFail", "محاولة دخول فاشلة", "Failed login");
            A("audit.backup", "نسخ احتياطي", "Backup");
            A("audit.restore", "استعادة", "Restore");
            A("audit.lock", "إقفال فترة", "Period lock");
            A("audit.import", "استيراد", "Import");
            A("audit.allocate", "تخصيص تسديد", "Allocation");

            // --- status / types
            A("status.D", "مسودة", "Draft");
            // The status texts are keyed by a single letter after the dot: D Draft, P Posted, C
            // Cancelled.
            A("status.P", "مرحل", "Posted");
            A("status.C", "ملغى", "Cancelled");
            // A letter only has meaning together with its prefix. C is Cancelled under status,
            // Cash under pay, customer under party and Cash box under cb, and S is supplier under
            // party but Stock under itype.
            A("pay.C", "نقدي", "Cash");
            A("pay.R", "آجل", "Credit");
            A("pay.K", "شبكة / بطاقة", "Card / network");
            A("pay.T", "تحويل بنكي", "Bank transfer");
            // Unlike lbl.customer and lbl.supplier, these English texts are lowercase nouns, which
            // fits their insertion in mid-sentence as in err.noParty.
            A("party.C", "العميل", "customer");
            A("party.S", "المورد", "supplier");
            A("nature.A", "أصول", "Assets");
            A("nature.L", "خصوم", "Liabilities");
            A("nature.E", "حقوق ملكية", "Equity");
            A("nature.R", "إيرادات", "Revenue");
            // Expenses takes X because E is already used by Equity in this family. Two entries
            // with the same key could not be told apart, so each letter has to stay distinct
            // within its prefix.
            A("nature.X", "مصروفات", "Expenses");
            // Cash box and bank share the cb prefix with letters C and B. A letter outside those
            // has no text under this prefix in this file.
            A("cb.C", "صندوق", "Cash box");
            A("cb.B", "بنك", "Bank");
            A("itype.S", "مخزني", "Stock");
            A("itype.V", "خدمة", "Service");
        }

        // --- UI labels
        private static void LoadUi()
        {
            // Both keys hold the same wording in each language. They stay separate keys, so either
            // can change without touching the other.
            A("app.name", "المحور المحاسبي", "Mehwar ERP");
            A("app.title", "المحور المحاسبي", "Mehwar ERP");

            // common labels
            A("lbl.code", "الرمز", "Code");
            A("lbl.name", "الاسم", "Name");
            A("lbl.nameAr", "الاسم العربي", "Arabic name");
            A("lbl.nameEn", "الاسم الإنجليزي", "English name");
            A("lbl.userName", "اسم المستخدم", "User name");
            A("lbl.password", "كلمة المرور", "Password");
            A("lbl.company", "الشركة", "Company");
            A("lbl.baseUnit", "الوحدة الأساسية", "Base unit");
            A("lbl.no", "رقم", "No.");
            A("lbl.from", "من", "From");
            A("lbl.to", "إلى", "To");
            A("lbl.total", "الإجمالي", "Total");
            A("lbl.totalPosted", "إجمالي المرحل", "Total posted");
            A("lbl.openingBalance", "الرصيد الافتتاحي", "Opening balance");
            A("lbl.closingBalance", "الرصيد الختامي", "Closing balance");
            // The same Arabic words for debit and credit appear under several keys that differ
            // only in English. Here they are lowercase words, next come the Dr/Cr abbreviations,
            // and lbl.debit, lbl.credit, col.debit and col.credit are capitalised. Choose the key
            // by the English form needed, because the Arabic gives no hint.
            A("lbl.debitWord", "مدين", "debit");
            A("lbl.creditWord", "دائن", "credit");
            A("lbl.dr", "مدين", "Dr");
            A("lbl.cr", "دائن", "Cr");
            A("lbl.asOf", "حتى تاريخ", "As of");
            // The trailing colon is part of both texts, so a caller adding the reversed document's
            // description after it should not add another colon.
            A("lbl.reversalOf", "عكس:", "Reversal:");
            A("lbl.vatOf", "القيمة المضافة من", "VAT of");
            A("lbl.priceVariance", "فرق سعر مرتجع الشراء عن التكلفة", "Purchase return price variance");
            A("lbl.openingDiff", "فرق الأرصدة الافتتاحية", "Opening balance difference");
            A("lbl.netProfit", "صافي الربح", "Net profit");
            A("lbl.netLoss", "صافي الخسارة", "Net loss");
            A("lbl.currentProfit", "أرباح (خسائر) الفترة الجارية", "Current period profit (loss)");
            A("lbl.liabEquity", "الخصوم وحقوق الملكية", "Liabilities & equity");
            A("lbl.totalAssets", "إجمالي الأصول", "Total assets");
            A("lbl.allWarehouses", "جميع المستودعات", "All warehouses");
            A("lbl.costMethod", "طريقة التكلفة: المتوسط المرجح المتحرك", "Costing method: moving weighted average");
            A("lbl.glInventory", "رصيد حساب المخزون في دفتر الأستاذ", "Inventory account balance in the ledger");
            A("lbl.outputVat", "ضريبة المخرجات (الصافي)", "Output VAT (net)");
            A("lbl.inputVat", "ضريبة المدخلات (الصافي)", "Input VAT (net)");
            A("lbl.vatPayable", "صافي الضريبة المستحقة", "Net VAT payable");
            A("lbl.vatRefundable", "صافي الضريبة القابلة للاسترداد", "Net VAT refundable");
            A("lbl.vatGl", "حركة حسابات الضريبة في الدفتر خلال الفترة", "VAT accounts movement in the ledger for the period");
            A("lbl.vatDisclaimer", "ملخص داخلي لأغراض المراجعة وليس إقراراً ضريبياً معتمداً.", "Internal summary for review; not an official VAT return.");
            A("lbl.date", "التاريخ", "Date");
            A("lbl.notes", "ملاحظات", "Notes");
            A("lbl.reference", "المرجع", "Reference");
            A("lbl.warehouse", "المستودع", "Warehouse");
            A("lbl.toWarehouse", "إلى المستودع", "To warehouse");
            A("lbl.payMode", "طريقة الدفع", "Payment");
            A("lbl.cashBank", "الصندوق / البنك", "Cash / bank");
            A("lbl.customer", "العميل", "Customer");
            A("lbl.supplier", "المورد", "Supplier");
            A("lbl.status", "الحالة", "Status");
            A("lbl.docNo", "رقم المستند", "Doc no.");
            // The key subTotal reads Net before VAT, and grandTotal below reads Total incl. VAT.
            // Go by the text, not the key, when matching a label to an amount.
            A("lbl.subTotal", "الصافي قبل الضريبة", "Net before VAT");
            A("lbl.discount", "الخصم", "Discount");
            A("lbl.vat", "الضريبة", "VAT");
            A("lbl.grandTotal", "الإجمالي شامل الضريبة", "Total incl. VAT");
            A("lbl.pricesIncVat", "الأسعار شاملة الضريبة", "Prices include VAT");
            A("lbl.sourceInvoice", "الفاتورة الأصلية", "Source invoice");
            A("lbl.search", "بحث", "Search");
            A("lbl.type", "النوع", "Type");
            A("lbl.parent", "الحساب الرئيسي", "Parent account");
            A("lbl.isGroup", "حساب رئيسي (تجميعي)", "Group (summary) account");
            A("lbl.nature", "طبيعة الحساب", "Nature");
            A("lbl.active", "نشط", "Active");
            A("lbl.phone", "الهاتف", "Phone");
            A("lbl.mobile", "الجوال", "Mobile");
            A("lbl.email", "البريد الإلكتروني", "Email");
            A("lbl.address", "العنوان", "Address");
            A("lbl.vatNo", "الرقم الضريبي", "VAT number");
            A("lbl.crNo", "السجل التجاري", "CR number");
            A("lbl.creditLimit", "حد الائتمان", "Credit limit");
            A("lbl.paymentDays", "مدة السداد (يوم)", "Payment terms (days)");
            A("lbl.balance", "الرصيد", "Balance");
            A("lbl.category", "التصنيف", "Category");
            A("lbl.itemType", "نوع الصنف", "Item type");
            // This sale price excludes VAT, the next key includes it, and col.salePrice further
            // down states neither.
            A("lbl.salePrice", "سعر البيع (قبل الضريبة)", "Sale price (excl. VAT)");
            A("lbl.salePriceInc", "سعر البيع بعد الضريبة", "Sale price incl. VAT");
            A("lbl.minSalePrice", "أدنى سعر بيع", "Minimum sale price");
            A("lbl.vatRate", "نسبة الضريبة %", "VAT rate %");
            A("lbl.minQty", "الحد الأدنى", "Minimum qty");
            A("lbl.maxQty", "الحد الأعلى", "Maximum qty");
            A("lbl.avgCost", "متوسط التكلفة", "Average cost");
            A("lbl.lastPurchase", "آخر سعر شراء", "Last purchase price");
            A("lbl.onHand", "الرصيد المتوفر", "On hand");
            A("lbl.units", "الوحدات المتاحة للمادة", "Item units");
            A("lbl.unit", "الوحدة", "Unit");
            A("lbl.factor", "المعامل (بالوحدة الأساسية)", "Factor (base units)");
            A("lbl.barcode", "الباركود", "Barcode");
            A("lbl.fiscalStart", "بداية السنة المالية", "Fiscal year start");
            A("lbl.lockDate", "إقفال الحركات حتى تاريخ", "Lock transactions through");
            A("lbl.allowNegative", "السماح بالبيع بدون رصيد", "Allow negative stock");
            A("lbl.currency", "العملة", "Currency");
            A("lbl.role", "الدور / الصلاحية", "Role");
            A("lbl.fullName", "الاسم الكامل", "Full name");
            A("lbl.newPassword", "كلمة المرور الجديدة", "New password");
            A("lbl.confirmPassword", "تأكيد كلمة المرور", "Confirm password");
            A("lbl.oldPassword", "كلمة المرور الحالية", "Current password");
            A("lbl.language", "اللغة", "Language");
            A("lbl.backupDir", "مجلد النسخ الاحتياطي", "Backup folder");
            A("lbl.keepBackups", "الاحتفاظ بآخر (نسخة)", "Keep last (backups)");
            A("lbl.backupOnExit", "نسخ احتياطي تلقائي عند الخروج", "Automatic backup on exit");
            A("lbl.counted", "الكمية الفعلية (المجرودة)", "Counted qty");
            A("lbl.systemQty", "رصيد النظام", "System qty");
            A("lbl.difference", "الفرق", "Difference");
            A("lbl.open", "المتبقي", "Open");
            A("lbl.allocate", "المبلغ المخصص", "Allocated");
            A("lbl.period", "الفترة", "Period");
            A("lbl.level", "المستوى", "Level");
            A("lbl.leavesOnly", "الحسابات الفرعية فقط", "Posting accounts only");
            A("lbl.includeZero", "إظهار الأصناف الصفرية", "Include zero items");
            A("lbl.account", "الحساب", "Account");
            A("lbl.item", "الصنف", "Item");
            A("lbl.user", "المستخدم", "User");
            A("lbl.branch", "الفرع", "Branch");
            A("lbl.mainBranch", "الفرع الرئيسي", "Main branch");
            A("lbl.cancelReason", "سبب الإلغاء", "Cancellation reason");
            A("lbl.cancelDate", "تاريخ الإلغاء (قيد العكس)", "Cancellation (reversal) date");
            A("lbl.version", "الإصدار", "Version");
            A("lbl.developer", "المطور", "Developer");
            A("lbl.support", "الدعم الفني", "Technical support");
            A("lbl.whatsapp", "واتساب", "WhatsApp");
            A("lbl.dataFolder", "مجلد البيانات", "Data folder");
            A("lbl.selectCompany", "اختر الشركة", "Select company");
            A("lbl.pageSize", "حجم الورق", "Paper size");
            A("lbl.created", "تم الإنشاء", "Created");
            A("lbl.rows", "عدد السجلات", "Rows");
            A("lbl.size", "الحجم", "Size");
            A("lbl.amount", "المبلغ", "Amount");
            A("lbl.description", "البيان", "Description");
            A("lbl.debit", "مدين", "Debit");
            A("lbl.credit", "دائن", "Credit");
            // Unlike lbl.difference, this text names the sign convention, debit minus credit. A
            // positive figure under it therefore means debit exceeds credit.
            A("lbl.difference2", "الفرق (مدين - دائن)", "Difference (Dr - Cr)");
            A("lbl.walkIn", "عميل نقدي", "Cash customer");
            A("lbl.paid", "مسدد", "Paid");
            A("lbl.items", "الأصناف", "Items");
            A("lbl.count", "العدد", "Count");
            // {0} is the current page and {1} the page count, in the same order in both languages.
            // 2 and 5 give Page 2 of 5.
            A("lbl.page", "صفحة {0} من {1}", "Page {0} of {1}");
            A("lbl.printedAt", "طبع في", "Printed");
            A("lbl.signature", "التوقيع", "Signature");
            A("lbl.receiver", "المستلم", "Receiver");
            A("lbl.taxInvoice", "فاتورة", "Invoice");

            // --- reports
            A("rpt.statement", "كشف حساب", "Account statement");
            // Report titles use the rpt prefix and take no placeholders, so any period or filter
            // has to be shown through other texts such as lbl.from, lbl.to and lbl.asOf.
            A("rpt.journal", "الحركة اليومية المفصلة (القيود)", "Detailed daily journal");
            A("rpt.trialBalance", "ميزان المراجعة (أرصدة ومجاميع)", "Trial balance (balances & totals)");
            A("rpt.income", "قائمة الدخل", "Income statement");
            A("rpt.balanceSheet", "الميزانية العمومية", "Balance sheet");
            A("rpt.customerBalances", "أرصدة العملاء", "Customer balances");
            A("rpt.supplierBalances", "أرصدة الموردين", "Supplier balances");
            A("rpt.customerAging", "أرصدة العملاء بحسب أعمارها", "Customer aging");
            A("rpt.supplierAging", "أرصدة الموردين بحسب أعمارها", "Supplier aging");
            A("rpt.stockBalance", "جرد المواد (أرصدة المخزون)", "Stock balances");
            A("rpt.valuation", "تقييم المخزون", "Inventory valuation");
            A("rpt.itemCard", "بطاقة مراقبة مخزون مادة", "Item stock card");
            A("rpt.belowMin", "المواد التي تجاوزت الحد الأدنى", "Items below minimum");
            A("rpt.aboveMax", "المواد التي تجاوزت الحد الأعلى", "Items above maximum");
            A("rpt.register", "سجل", "Register");
            A("rpt.dailySales", "تقرير إجماليات المبيعات اليومي", "Daily sales totals");
            A("rpt.vat", "ملخص ضريبة القيمة المضافة", "VAT summary");
            A("rpt.itemProfit", "أرباح المبيعات حسب الصنف", "Sales profit by item");
            A("rpt.audit", "قائمة حركات المستخدمين (سجل التدقيق)", "User activity (audit trail)");

            // Many column headers repeat the wording of an lbl entry, for example col.date and
            // lbl.date or col.balance and lbl.balance. Each is its own literal, so editing one
            // leaves the other unchanged.
            A("col.date", "التاريخ", "Date");
            A("col.docType", "نوع المستند", "Document");
            A("col.no", "الرقم", "No.");
            A("col.description", "البيان", "Description");
            A("col.debit", "مدين", "Debit");
            A("col.credit", "دائن", "Credit");
            A("col.balance", "الرصيد", "Balance");
            A("col.accountCode", "رمز الحساب", "Account code");
            A("col.account", "الحساب", "Account");
            // These six headers form opening, period and closing pairs of debit and credit,
            // matching the balances-and-totals layout named in rpt.trialBalance.
            A("col.openDr", "افتتاحي مدين", "Opening Dr");
            A("col.openCr", "افتتاحي دائن", "Opening Cr");
            A("col.periodDr", "حركة مدين", "Period Dr");
            A("col.periodCr", "حركة دائن", "Period Cr");
            A("col.closeDr", "رصيد مدين", "Closing Dr");
            A("col.closeCr", "رصيد دائن", "Closing Cr");
            A("col.amount", "المبلغ", "Amount");
            A("col.total", "الإجمالي", "Total");
            A("col.code", "الرمز", "Code");
            A("col.name", "الاسم", "Name");
            A("col.phone", "الهاتف", "Phone");
            A("col.item", "الصنف", "Item");
            A("col.unit", "الوحدة", "Unit");
            A("col.qty", "الكمية", "Qty");
            A("col.avgCost", "متوسط التكلفة", "Avg cost");
            A("col.value", "القيمة", "Value");
            A("col.qtyXavg", "الكمية × المتوسط", "Qty × avg");
            A("col.moveValue", "قيمة الحركات", "Movement value");
            A("col.warehouse", "المستودع", "Warehouse");
            A("col.in", "وارد", "In");
            A("col.out", "صادر", "Out");
            A("col.unitCost", "تكلفة الوحدة", "Unit cost");
            A("col.minQty", "الحد الأدنى", "Min qty");
            A("col.maxQty", "الحد الأعلى", "Max qty");
            A("col.party", "الطرف", "Party");
            A("col.payMode", "الدفع", "Payment");
            A("col.status", "الحالة", "Status");
            A("col.net", "الصافي", "Net");
            A("col.vat", "الضريبة", "VAT");
            A("col.open", "المتبقي", "Open");
            A("col.returns", "المرتجعات", "Returns");
            A("col.netSales", "صافي المبيعات", "Net sales");
            A("col.cost", "التكلفة", "Cost");
            A("col.profit", "الربح", "Profit");
            A("col.time", "الوقت", "Time");
            A("col.user", "المستخدم", "User");
            A("col.action", "العملية", "Action");
            A("col.entity", "الكائن", "Entity");
            A("col.id", "المعرف", "Id");
            A("col.details", "التفاصيل", "Details");
            A("col.price", "السعر", "Price");
            A("col.priceInc", "السعر شامل", "Price incl.");
            A("col.discount", "الخصم", "Discount");
            // This is a short form for a narrow column; lbl.vatRate carries the full wording for
            // the same idea.
            A("col.vatRate", "ض%", "VAT%");
            A("col.lineTotal", "الإجمالي", "Line total");
            A("col.barcode", "الباركود", "Barcode");
            A("col.factor", "المعامل", "Factor");
            A("col.counted", "المجرود", "Counted");
            A("col.nature", "الطبيعة", "Nature");
            A("col.level", "المستوى", "Level");
            A("col.type", "النوع", "Type");
            A("col.salePrice", "سعر البيع", "Sale price");
            A("col.onHand", "الرصيد", "On hand");
            A("col.active", "نشط", "Active");
            A("col.mobile", "الجوال", "Mobile");
            A("col.vatNo", "الرقم الضريبي", "VAT no.");
            A("col.allocate", "تخصيص", "Allocate");
            A("col.lastPurchase", "آخر شراء", "Last purchase");

            // --- permissions (labels shown in the user dialog)
            A("perm.op.create", "إنشاء وتعديل المسودات", "create / edit drafts");
            // The three operation texts are lowercase in English, unlike the other perm entries,
            // so they read as fragments rather than standalone labels.
            A("perm.op.post", "ترحيل", "post");
            A("perm.op.cancel", "إلغاء (عكس)", "cancel (reverse)");
            // The remaining permission texts are capitalised, self-contained labels, and their
            // keys follow an area.action pattern.
            A("perm.accounts.view", "عرض دليل الحسابات", "View chart of accounts");
            A("perm.accounts.edit", "تعديل دليل الحسابات", "Edit chart of accounts");
            A("perm.parties.edit", "إدارة العملاء والموردين", "Manage customers & suppliers");
            A("perm.items.edit", "إدارة المواد", "Manage items");
            A("perm.masters.edit", "إدارة المدخلات الأساسية", "Manage basic lists");
            A("perm.reports.view", "عرض التقارير", "View reports");
            A("perm.reports.financial", "عرض التقارير المالية", "View financial reports");
            A("perm.backup.run", "النسخ الاحتياطي", "Run backups");
            A("perm.backup.restore", "استعادة النسخ الاحتياطية", "Restore backups");
            A("perm.users.manage", "إدارة المستخدمين والصلاحيات", "Manage users & permissions");
            A("perm.settings.edit", "تعديل خيارات البرنامج", "Edit settings");
            A("perm.period.lock", "إقفال الفترات", "Lock periods");
            A("perm.import.run", "استيراد البيانات", "Import data");
            A("perm.audit.view", "عرض سجل حركات المستخدمين", "View audit trail");

            // --- import
            A("imp.dupInFile", "الرمز «{0}» مكرر داخل الملف.", "Code \"{0}\" is duplicated in the file.");
            // In the import texts, {0} is a code, a column or a unit name depending on the key,
            // and it is quoted where it is a user value.
            A("imp.exists", "الرمز «{0}» موجود مسبقاً ولن يتم استبداله.", "Code \"{0}\" already exists and will not be overwritten.");
            A("imp.badNumber", "قيمة رقمية غير صحيحة في العمود {0}.", "Invalid number in column {0}.");
            A("imp.newUnit", "سيتم إنشاء وحدة جديدة «{0}».", "A new unit \"{0}\" will be created.");
            // The opening-balance note has no placeholder, so every imported opening entry shares
            // this exact wording.
            A("imp.openingNote", "أرصدة افتتاحية مستوردة", "Imported opening balances");

            // After its own entries, LoadUi runs the remaining text groups in this fixed order.
            // Every entry above has already been passed on before the first of these runs.
            LoadMenuAndFormTexts();
            LoadInvoicePrintingAndLabelTexts();
            LoadPartyCardTexts();
            LoadActivityAndNoteTexts();
            LoadChequeAssetFatooraAndDeviceTexts();
            LoadShiftAndPermissionTexts();
            LoadOwnerModeTexts();
            LoadCostCentreAndAdvanceTexts();
            LoadRibbonTexts();
            LoadVoucherTemplateTexts();
            LoadImportVatTexts();
            LoadBankReconAndSettlementTexts();
            LoadItemFormAndPriceChangeTexts();
            LoadSalesRepTexts();
            LoadUpdateTexts();
            LoadSignInAndSalesScreenTexts();
            LoadLineMenuTexts();
            LoadItemAlternativeTexts();
            LoadSalesTableTexts();
            LoadStartupUpdateTexts();
            LoadVatVoucherTexts();
            LoadHeldInvoiceTexts();
            LoadVatReturnTexts();
            LoadReprintAndIssueCheckTexts();
            LoadTemplateGalleryTexts();
            LoadTemplateDesignerTexts();
            LoadGalleryFamilyAndFallbackTexts();
            LoadDesignerSavingTexts();
            LoadTemplateImageTexts();
            LoadReportFrameTexts();
            LoadSupplierEvidenceTexts();
            LoadWebsiteAndSetupTexts();
            // The edition registry's texts come last, after every core text group in this chain.
            Pelralin.Core.EditionModules.EditionRegistry.LoadTexts();
        }
    }
}
