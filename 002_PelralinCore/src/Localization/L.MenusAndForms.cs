/*
 * Supplies the user-interface texts for menus, toolbar buttons, window titles, buttons, labels,
 * messages, hints, file-dialog filters and print-layout settings. Every entry is one A call with a
 * dotted key, an Arabic text and an English text, in that order. The key prefix names the kind of
 * text: mnu, tb, frm, btn, lbl, msg, err, hint, flt, tab, col, align, paper, tpl or pcol. Some
 * texts carry numbered markers such as {0} for values supplied elsewhere, or embed shortcut-key
 * names.
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        #region Ui strings (menus, toolbar, forms, buttons, labels)

        /// <summary>
        /// The method is private, so only code inside L can call it. It takes no input and returns
        /// nothing. Its whole body is a flat run of A calls with literal arguments, with no
        /// branching, so edits are local to the line being changed. The blank lines only separate
        /// groups of related keys.
        /// </summary>
        private static void LoadMenuAndFormTexts()
        {
            // File menu group. On every line in this method the second argument holds the Arabic
            // text and the third the English text. Keep that order when adding entries, or the two
            // languages end up swapped for that key.
            A("mnu.file", "ملف", "File");
            A("mnu.logout", "تسجيل خروج", "Log out");
            A("mnu.openOther", "فتح ملف شركة آخر", "Open another company");
            A("mnu.printSetup", "إعداد الطباعة (الصفحة والنماذج)", "Print setup (page & layouts)");
            // Each language-switch item shows both language names in both variants. Whichever
            // language is active, the user can still recognise the option that leads to the other
            // one.
            A("mnu.toEnglish", "English / الإنجليزية", "English");
            A("mnu.toArabic", "العربية", "العربية / Arabic");
            A("mnu.exit", "إنهاء البرنامج", "Exit");

            // Accounts menu group: chart of accounts, opening balances, detailed journal and
            // ledger statement. The leading mnu.accounts key is the group's own caption; the
            // following keys are its entries.
            A("mnu.accounts", "الحسابات", "Accounts");
            A("mnu.chart", "دليل الحسابات", "Chart of accounts");
            A("mnu.openingEntry", "قيد الأرصدة الافتتاحية", "Opening balances entry");
            A("mnu.journalDetail", "حركة القيود اليومية المفصلة", "Detailed journal entries");
            A("mnu.statement", "حساب الأستاذ / كشف حساب", "Ledger / account statement");

            // Final-accounts group with two reports, balance sheet and income statement, under one
            // caption key.
            A("mnu.finalAccounts", "الحسابات الختامية", "Final accounts");
            A("mnu.balanceSheet", "الميزانية العمومية", "Balance sheet");
            A("mnu.incomeStatement", "قائمة الدخل", "Income statement");

            // mnu.trialBalances, the plural key, is the group caption "Monthly reports & trial
            // balances". The singular mnu.trialBalance is one of its entries. The two keys differ
            // by a single letter, so check which one is meant when editing.
            A("mnu.trialBalances", "التقارير الشهرية وموازين المراجعة", "Monthly reports & trial balances");
            A("mnu.trialMonthly", "ميزان المراجعة الشهري", "Monthly trial balance");
            A("mnu.trialBalance", "ميزان المراجعة / أرصدة ومجاميع", "Trial balance / balances & totals");

            // Voucher group. The three voucher kinds (receipt, payment, journal) each appear
            // twice: as a new-document entry (mnu.new*) and as a report entry (mnu.rpt*). A new
            // voucher kind would need both keys.
            A("mnu.vouchers", "السندات", "Vouchers");
            A("mnu.newReceipt", "سند قبض جديد", "New receipt voucher");
            A("mnu.newPayment", "سند صرف جديد", "New payment voucher");
            A("mnu.newJournal", "سند قيد جديد", "New journal voucher");
            A("mnu.browseVouchers", "استعراض وتعديل السندات", "Browse vouchers");
            A("mnu.voucherReports", "تقارير السندات", "Voucher reports");
            A("mnu.rptReceipts", "سندات القبض", "Receipt vouchers");
            A("mnu.rptPayments", "سندات الصرف", "Payment vouchers");
            A("mnu.rptJournals", "سندات القيد", "Journal vouchers");

            // Inventory group. Master data, stock movement documents (transfer, opening, receipt,
            // issue, stocktake), a browser for those documents, and reports (stock count, item
            // lists, stock card, valuation).
            A("mnu.stock", "المخزون", "Inventory");
            A("mnu.items", "دليل المواد العام", "Items master");
            A("mnu.transfer", "مناقلة المواد بين المستودعات", "Warehouse transfer");
            A("mnu.openingStock", "أرصدة أول المدة للمواد", "Opening stock");
            A("mnu.stockIn", "إدخال مواد بسند", "Stock receipt voucher");
            A("mnu.stockOut", "صرف مواد بسند / تالف", "Stock issue / damage voucher");
            A("mnu.stocktake", "عملية التسوية الجردية", "Stocktaking adjustment");
            A("mnu.browseStockDocs", "استعراض المستندات المخزنية", "Browse stock documents");
            A("mnu.stockBalance", "جرد المواد", "Stock count report");
            // mnu.itemLists is a caption that groups the three list reports after it.
            // mnu.itemList, without the s, is one of those lists.
            A("mnu.itemLists", "قوائم المواد", "Item lists");
            A("mnu.itemList", "قائمة المواد", "Item list");
            A("mnu.belowMin", "قائمة المواد التي تجاوزت الحد الأدنى", "Items below minimum");
            A("mnu.aboveMax", "قائمة المواد التي تجاوزت الحد الأعلى", "Items above maximum");
            A("mnu.itemCard", "بطاقة مراقبة مخزون مادة", "Item stock card");
            A("mnu.valuation", "تقييم المخزون", "Inventory valuation");

            // Invoice group with supplier and customer sub-groups. mnu.suppliersMenu and
            // mnu.supplierList share the same Arabic text but differ in English. The same holds
            // for mnu.customersMenu and mnu.customerList. Keeping separate keys lets the caption
            // and the entry be worded differently later.
            A("mnu.invoices", "الفواتير", "Invoices");
            A("mnu.suppliersMenu", "قائمة الموردين", "Suppliers");
            A("mnu.supplierList", "قائمة الموردين", "Supplier list");
            A("mnu.supplierBalances", "أرصدة الموردين", "Supplier balances");
            A("mnu.supplierAging", "أرصدة الموردين بحسب أعمارها", "Supplier aging");
            A("mnu.customersMenu", "قائمة الزبائن", "Customers");
            A("mnu.customerList", "قائمة الزبائن", "Customer list");
            A("mnu.customerBalances", "أرصدة الزبائن", "Customer balances");
            A("mnu.customerAging", "أرصدة الزبائن بحسب أعمارها", "Customer aging");
            // Purchases, purchase returns, sales and sales returns each follow the same three-key
            // pattern: caption, new document and browse list.
            A("mnu.purchases", "المشتريات", "Purchases");
            A("mnu.newPurchase", "فاتورة مشتريات جديدة", "New purchase invoice");
            A("mnu.browsePurchases", "عرض فواتير المشتريات", "Browse purchase invoices");
            A("mnu.purchaseReturns", "مردودات المشتريات", "Purchase returns");
            A("mnu.newPurchaseReturn", "فاتورة مرتجع مشتريات جديدة", "New purchase return");
            A("mnu.browsePurchaseReturns", "عرض مرتجعات المشتريات", "Browse purchase returns");
            A("mnu.sales", "المبيعات", "Sales");
            A("mnu.newSale", "فاتورة مبيعات جديدة", "New sales invoice");
            A("mnu.browseSales", "عرض فواتير المبيعات", "Browse sales invoices");
            A("mnu.salesReturns", "مردود المبيعات", "Sales returns");
            A("mnu.newSaleReturn", "فاتورة مرتجع مبيعات جديدة", "New sales return");
            A("mnu.browseSaleReturns", "عرض مرتجعات المبيعات", "Browse sales returns");
            // Invoice reports: two invoice registers, daily sales totals and profit per item.
            A("mnu.invoiceReports", "تقارير الفواتير", "Invoice reports");
            A("mnu.rptPurchases", "فواتير الشراء", "Purchase invoice register");
            A("mnu.rptSales", "فواتير المبيع", "Sales invoice register");
            A("mnu.rptDailySales", "تقرير إجماليات المبيعات اليومي", "Daily sales totals");
            A("mnu.rptItemProfit", "أرباح المبيعات حسب الصنف", "Sales profit by item");

            // Quotations and orders group. The mnu.newQuotation text covers both a quotation and a
            // sales order. A separate mnu.newSalesOrder key with its own text appears near the end
            // of this method.
            A("mnu.orders", "العروض والطلبيات", "Quotations & orders");
            A("mnu.newQuotation", "طلبية مبيع / عرض سعر جديد", "New quotation / sales order");
            A("mnu.newPurchaseOrder", "طلبية شراء جديدة", "New purchase order");
            A("mnu.browseOrders", "دليل طلبيات المبيع والشراء", "Browse orders & quotations");

            // System-services group: VAT summary, the basic master lists, and maintenance entries
            // (options, users, audit log, backup, import).
            A("mnu.services", "خدمات النظام", "System services");
            A("mnu.vatSummary", "ملخص ضريبة القيمة المضافة", "VAT summary");
            A("mnu.basicLists", "المدخلات الأساسية", "Basic lists");
            A("mnu.units", "دليل الوحدات", "Units");
            A("mnu.categories", "تصنيفات المواد", "Item categories");
            A("mnu.cashBanks", "قائمة البنوك والصناديق", "Banks & cash boxes");
            A("mnu.warehouses", "دليل المستودعات", "Warehouses");
            A("mnu.phrases", "العبارات والملاحظات الشائعة", "Common phrases");
            A("mnu.maintenance", "صيانة النظام", "System maintenance");
            A("mnu.settings", "خيارات البرنامج وبيانات الشركة", "Options & company data");
            A("mnu.usersMenu", "المستخدمين وكلمات المرور", "Users & passwords");
            A("mnu.users", "صلاحيات المستخدمين", "User permissions");
            A("mnu.changePwd", "تغيير كلمة المرور", "Change password");
            A("mnu.audit", "قائمة حركات المستخدمين", "User activity log");
            A("mnu.backup", "النسخ الاحتياطي والاستعادة", "Backup & restore");
            A("mnu.import", "نسخ البيانات من ملف خارجي", "Import from external file");

            // Window-management entries. The related mnu.closeWindow and mnu.closeOthers keys are
            // defined after the toolbar texts rather than here; their position in the method does
            // not change their key.
            A("mnu.windows", "نوافذ", "Windows");
            A("mnu.closeAll", "إغلاق جميع النوافذ", "Close all windows");
            A("mnu.cascade", "ترتيب متتالي", "Cascade");
            A("mnu.tile", "ترتيب متجاور", "Tile");

            A("mnu.help", "تعليمات", "Help");
            A("mnu.quickStart", "دليل البدء السريع", "Quick-start guide");
            A("mnu.about", "حول البرنامج والدعم الفني", "About & support");

            // Toolbar texts use the tb prefix and are shorter than the menu texts for the same
            // targets. tb.reports reads "Trial balance", while tb.reportsMenu is the general
            // "Reports" caption, so the two are not interchangeable.
            A("tb.exit", "إنهاء", "Exit");
            A("tb.customers", "قائمة العملاء", "Customers");
            A("tb.suppliers", "الموردين", "Suppliers");
            A("tb.chart", "دليل الحسابات", "Accounts");
            A("tb.items", "المواد", "Items");
            A("tb.statement", "كشف حساب", "Statement");
            A("tb.vouchers", "السندات", "Vouchers");
            A("tb.sales", "المبيعات", "Sales");
            A("tb.purchases", "المشتريات", "Purchases");
            A("tb.reports", "ميزان المراجعة", "Trial balance");
            A("tb.support", "الدعم الفني", "Support");
            A("tb.logout", "تسجيل خروج", "Log out");

            A("tb.orders", "الطلبيات", "Orders");
            A("tb.stock", "المخزون", "Stock");
            A("tb.reportsMenu", "التقارير", "Reports");
            A("tb.backup", "نسخ احتياطي", "Backup");
            A("tb.settings", "الإعدادات", "Settings");
            A("mnu.closeWindow", "إغلاق النافذة", "Close window");
            A("mnu.closeOthers", "إغلاق النوافذ الأخرى", "Close other windows");
            // The hint lists shortcut keys separated by spaced middle dots. Key names such as F6
            // and Ctrl+Tab are written the same in both languages. This is display text only, so
            // if a shortcut changes, this string must be edited by hand to match. The call
            // continues on the next source line with the English text.
            A("lbl.homeHint", "F6 فاتورة مبيعات   ·   F5 فاتورة مشتريات   ·   F2 المواد   ·   F3 كشف حساب   ·   Ctrl+D عرض سعر   ·   Ctrl+Tab التنقل بين النوافذ",
                "F6 sales invoice   ·   F5 purchase invoice   ·   F2 items   ·   F3 statement   ·   Ctrl+D quotation   ·   Ctrl+Tab switch windows");

            // Window titles use the frm prefix. Several repeat the menu text that opens the same
            // window, such as the chart of accounts and the items master, under their own key.
            A("frm.login", "شاشة دخول المستخدمين", "Sign in");
            A("frm.newCompany", "إنشاء شركة جديدة", "New company");
            A("frm.accounts", "دليل الحسابات", "Chart of accounts");
            A("frm.customers", "قائمة العملاء", "Customers");
            A("frm.suppliers", "قائمة الموردين", "Suppliers");
            A("frm.items", "دليل المواد العام", "Items master");
            // The five frm.masters keys end in a capitalised word, unlike the camel-case keys
            // around them; the align and paper keys follow the same pattern. Keep that spelling
            // exact when referring to them.
            A("frm.masters.Units", "دليل الوحدات", "Units");
            A("frm.masters.Categories", "تصنيفات المواد", "Item categories");
            A("frm.masters.Warehouses", "دليل المستودعات", "Warehouses");
            A("frm.masters.CashBanks", "قائمة البنوك والصناديق", "Banks & cash boxes");
            A("frm.masters.Phrases", "العبارات والملاحظات الشائعة", "Common phrases");
            A("frm.docList", "استعراض المستندات", "Documents");
            A("frm.pickItem", "اختيار صنف", "Select item");
            A("frm.pickAccount", "اختيار حساب", "Select account");
            // frm.pickInvoice titles the picker for the invoice a return is based on.
            // frm.cancelDoc and frm.allocation title the reversal and payment-allocation windows
            // opened by the matching btn keys further down.
            A("frm.pickInvoice", "اختيار الفاتورة الأصلية", "Select source invoice");
            A("frm.cancelDoc", "إلغاء مستند مرحل (قيد عكسي)", "Cancel posted document (reversal)");
            A("frm.allocation", "تخصيص السداد على الفواتير", "Allocate payment to invoices");
            A("frm.users", "المستخدمين والصلاحيات", "Users & permissions");
            A("frm.changePwd", "تغيير كلمة المرور", "Change password");
            A("frm.settings", "خيارات البرنامج", "Options");
            A("frm.backup", "النسخ الاحتياطي والاستعادة", "Backup & restore");
            A("frm.import", "استيراد البيانات من ملف خارجي", "Import data");
            A("frm.about", "حول البرنامج", "About");

            // Button captions use the btn prefix. Where a shortcut is part of the caption, as in
            // "Save F9" or "New Ctrl+N", the key name is written into both texts. Changing a
            // shortcut therefore means editing both language variants.
            A("btn.login", "دخول", "Sign in");
            A("btn.newCompany", "شركة جديدة", "New company");
            A("btn.demoCompany", "شركة تجريبية", "Demo company");
            A("btn.restoreAsNew", "استعادة كشركة جديدة", "Restore as new company");
            // These two captions are identical in both variants. Each names its language in its
            // own script, so it reads the same whichever language is active.
            A("btn.english", "English", "English");
            A("btn.arabic", "العربية", "العربية");
            A("btn.exit", "خروج", "Exit");
            A("btn.create", "إنشاء", "Create");
            A("btn.cancel", "إلغاء", "Cancel");
            // btn.close and btn.exit are separate keys with the same Arabic text but different
            // English texts ("Close" and "Exit").
            A("btn.close", "خروج", "Close");
            A("btn.new", "جديد", "New");
            A("btn.newF12", "جديد F12", "New F12");
            A("btn.newItemF12", "إضافة صنف F12", "New item F12");
            // "Posting account" and "group account" are the English wording for the two account
            // levels. Posting accounts are created under a group, as msg.selectGroup further down
            // asks the user to pick a group first.
            A("btn.newSub", "حساب فرعي جديد", "New posting account");
            A("btn.newGroup", "حساب رئيسي جديد", "New group account");
            A("btn.save", "حفظ", "Save");
            A("btn.saveF9", "حفظ F9", "Save F9");
            A("btn.delete", "حذف", "Delete");
            A("btn.refresh", "تحديث", "Refresh");
            A("btn.find", "بحث", "Find");
            A("btn.statement", "كشف حساب", "Statement");
            A("btn.newDoc", "جديد Ctrl+N", "New Ctrl+N");
            // Draft save (F9) and save-and-post (F10) are two distinct actions. msg.confirmPost
            // and msg.docReadOnly further down describe what posting locks.
            A("btn.saveDraftF9", "حفظ كمسودة F9", "Save draft F9");
            A("btn.postF10", "حفظ وترحيل F10", "Save & post F10");
            A("btn.print", "طباعة", "Print");
            A("btn.fromInvoice", "من فاتورة…", "From invoice…");
            A("btn.makeReturn", "إنشاء مرتجع", "Create return");
            A("btn.convertToInvoice", "تحويل إلى فاتورة", "Convert to invoice");
            A("btn.allocate", "تخصيص على الفواتير", "Allocate to invoices");
            A("btn.cancelDoc", "إلغاء المستند (عكس)", "Cancel document (reverse)");
            A("btn.copyAsNew", "نسخ كمستند جديد", "Copy as new");
            A("btn.deleteDraft", "حذف المسودة", "Delete draft");
            A("btn.prev", "السابق PgUp", "Previous PgUp");
            A("btn.next", "التالي PgDn", "Next PgDn");
            A("btn.lookupF2", "بحث F2", "Search F2");
            A("btn.deleteLine", "حذف السطر Ctrl+Del", "Delete line Ctrl+Del");
            // Two print paths: A4 pages and 80 mm receipts, each with preview and print. The
            // paper.Roll80 key below names the same receipt width.
            A("btn.previewA4", "معاينة A4", "Preview A4");
            A("btn.printA4", "طباعة A4", "Print A4");
            A("btn.preview80", "معاينة إيصال 80مم", "Preview 80 mm receipt");
            A("btn.print80", "طباعة إيصال 80مم", "Print 80 mm receipt");
            A("btn.exportPdf", "تصدير PDF", "Export PDF");
            A("btn.exportExcel", "تصدير Excel", "Export Excel");
            A("btn.exportCsv", "تصدير CSV", "Export CSV");
            A("btn.preview", "معاينة", "Preview");
            A("btn.show", "عرض", "Show");
            A("btn.openDocument", "فتح المستند", "Open document");
            A("btn.copyRow", "نسخ السطر", "Copy row");
            A("btn.select", "اختيار", "Select");
            A("btn.open", "فتح", "Open");
            A("btn.back", "رجوع", "Back");
            A("btn.confirmCancel", "تأكيد الإلغاء", "Confirm cancellation");
            // The caption itself states the auto-allocation order, oldest first. If that order
            // changes, this text should change with it.
            A("btn.autoAllocate", "تخصيص تلقائي (الأقدم أولاً)", "Auto allocate (oldest first)");
            A("btn.saveAllocation", "حفظ التخصيص", "Save allocation");
            A("btn.removeAllocations", "إلغاء جميع التخصيصات", "Remove all allocations");
            A("btn.addUser", "مستخدم جديد", "New user");
            A("btn.saveUser", "حفظ المستخدم", "Save user");
            A("btn.resetPassword", "تعيين كلمة المرور", "Set password");
            A("btn.addRole", "دور جديد", "New role");
            A("btn.savePermissions", "حفظ الصلاحيات", "Save permissions");
            A("btn.selectAll", "تحديد الكل", "Select all");
            A("btn.selectNone", "إلغاء التحديد", "Select none");
            A("btn.browse", "استعراض…", "Browse…");
            A("btn.backupNow", "نسخ احتياطي الآن", "Back up now");
            A("btn.verify", "التحقق من النسخة", "Verify backup");
            A("btn.restoreReplace", "استعادة واستبدال البيانات الحالية", "Restore over current data");
            A("btn.openFolder", "فتح المجلد", "Open folder");
            A("btn.saveTemplate", "حفظ نموذج CSV", "Save CSV template");
            A("btn.import", "استيراد", "Import");
            A("btn.copyPhone", "نسخ رقم الدعم", "Copy support number");
            A("btn.whatsapp", "تواصل عبر واتساب", "Contact via WhatsApp");

            // Labels use the lbl prefix. lbl.isAdminRole says an administrator role holds all
            // permissions.
            A("lbl.admin", "مدير النظام", "Administrator");
            A("lbl.all", "الكل", "All");
            A("lbl.allCategories", "جميع التصنيفات", "All categories");
            A("lbl.backupOptions", "خيارات النسخ الاحتياطي", "Backup options");
            A("lbl.companyData", "بيانات الشركة والضريبة", "Company & tax data");
            A("lbl.currencyEn", "العملة (إنجليزي)", "Currency (English)");
            A("lbl.file", "الملف", "File");
            A("lbl.isAdminRole", "دور مدير (جميع الصلاحيات)", "Administrator role (all permissions)");
            A("lbl.newDocument", "(جديد)", "(new)");
            // The same em dash stands for "none" in both languages, so it reads the same in
            // right-to-left and left-to-right layouts.
            A("lbl.none", "—", "—");
            A("lbl.openingDate", "تاريخ الأرصدة الافتتاحية", "Opening balance date");
            A("lbl.periodLock", "إقفال الفترة", "Period lock");
            A("lbl.rolesPerms", "الأدوار والصلاحيات", "Roles & permissions");
            A("lbl.unallocated", "غير مخصص", "Unallocated");
            A("lbl.users", "المستخدمون", "Users");
            // flt.backup holds the filter description for backup files. The product name in it
            // differs per language: an Arabic name in the Arabic text and "Mehwar ERP" in the
            // English one.
            A("flt.backup", "نسخ المحور المحاسبي الاحتياطية", "Mehwar ERP backups");

            // Message texts. Markers such as {0} and {1} hold values passed in at use; the same
            // numbers appear in both variants. Keep them matched when editing either translation,
            // so neither language drops or invents a value.
            A("msg.unexpected", "حدث خطأ غير متوقع. تم تسجيله في ملف السجل.", "An unexpected error occurred. It has been written to the log file.");
            A("msg.alreadyRunning", "البرنامج يعمل بالفعل.", "The application is already running.");
            A("msg.noCompanies", "لا توجد شركات بعد. أنشئ شركة جديدة أو شركة تجريبية.", "No companies yet. Create a new company or a demo company.");
            // In both demo messages, {0} is the admin password. The user name "admin" is literal
            // text inside the string, not a marker.
            A("msg.demoConfirm", "سيتم إنشاء شركة تجريبية ببيانات وهمية. كلمة مرور المستخدم admin هي: {0}", "A demo company with fictitious data will be created. The password of user admin is: {0}");
            A("msg.demoCreated", "تم إنشاء الشركة التجريبية. ادخل بالمستخدم admin وكلمة المرور {0}", "Demo company created. Sign in as admin with password {0}");
            A("msg.restoredAsNew", "تمت الاستعادة كشركة جديدة: {0}", "Restored as a new company: {0}");
            A("msg.pwdMismatch", "كلمتا المرور غير متطابقتين.", "The passwords do not match.");
            // {0} is the field name and {1} the maximum length. The Arabic text quotes the field
            // name with guillemets, and the English text uses escaped double quotes in the C#
            // literal.
            A("err.tooLong", "الحقل «{0}» يجب ألا يزيد عن {1} حرفاً.", "The field \"{0}\" must not exceed {1} characters.");
            // The 0 to 100 VAT range is stated as plain text here. Nothing in this method checks
            // it.
            A("err.vatRange", "نسبة الضريبة يجب أن تكون بين 0 و 100.", "The VAT rate must be between 0 and 100.");
            A("msg.companyCreated", "تم إنشاء الشركة «{0}». ادخل بالمستخدم {1}.", "Company \"{0}\" was created. Sign in as {1}.");
            A("msg.fixFields", "يرجى تصحيح الحقول المعلَّمة.", "Please correct the highlighted fields.");
            // The 20-character code limit and the 6-character password minimum are written into
            // these hint texts. Changing either rule means updating both language variants here.
            A("hint.companyCode", "اختياري، حتى 20 حرفاً. يُنشأ تلقائياً إذا تُرك فارغاً.", "Optional, up to 20 characters. Generated automatically when empty.");
            A("hint.password", "6 أحرف على الأقل.", "At least 6 characters.");
            A("lbl.companyGroup", "بيانات الشركة", "Company details");
            A("lbl.taxGroup", "الضريبة والسنة المالية", "Tax and fiscal year");
            A("lbl.adminGroup", "مدير النظام (أول مستخدم)", "Administrator (first user)");
            A("msg.badNumber", "قيمة رقمية غير صحيحة: {0}", "Invalid number: {0}");
            A("msg.badRange", "تاريخ البداية بعد تاريخ النهاية.", "The start date is after the end date.");
            A("msg.confirmDelete", "هل تريد حذف «{0}»؟", "Delete \"{0}\"?");
            A("msg.confirmExit", "هل تريد إنهاء البرنامج؟", "Exit the application?");
            // {0} is the document description and {1} its total. The text warns that a posted
            // document cannot be edited, which msg.docReadOnly repeats when editing is attempted.
            A("msg.confirmPost", "ترحيل {0} بإجمالي {1}؟ لا يمكن تعديل المستند بعد الترحيل.", "Post {0} with total {1}? A posted document cannot be edited.");
            A("msg.discardChanges", "توجد تعديلات غير محفوظة. هل تريد تجاهلها؟", "There are unsaved changes. Discard them?");
            A("msg.saved", "تم الحفظ.", "Saved.");
            A("msg.notFound", "لم يتم العثور على نتائج.", "No match found.");
            A("msg.selectGroup", "اختر حساباً رئيسياً أولاً.", "Select a group account first.");
            A("msg.systemAccount", "حساب نظامي يستخدم في الترحيل التلقائي.", "System account used by automatic posting.");
            A("msg.belowMinPrice", "تنبيه: السعر أقل من أدنى سعر بيع ({0}).", "Warning: the price is below the minimum sale price ({0}).");
            // Cancellation is described as reversal, not deletion. Reversing entries are dated on
            // the cancellation day, and the document stays visible as cancelled. "Copy as new" is
            // named as the way to correct it, matching btn.copyAsNew.
            A("msg.cancelExplain", "لن يتم حذف المستند. سيُنشأ قيد عكسي بتاريخ الإلغاء لكل القيود والحركات المخزنية، ويبقى المستند ظاهراً بحالة «ملغى». للتصحيح استخدم «نسخ كمستند جديد».", "The document is not deleted. Reversing entries are posted on the cancellation date for all ledger and stock effects, and the document stays visible as Cancelled. To correct it, use \"Copy as new\".");
            A("msg.nothingToReturn", "لا توجد كميات متبقية قابلة للإرجاع في هذه الفاتورة.", "Nothing is left to return on this invoice.");
            A("msg.saveBeforePrint", "احفظ المستند قبل الطباعة.", "Save the document before printing.");
            A("msg.exported", "تم الحفظ في: {0}", "Saved to: {0}");
            A("msg.noPdfPrinter", "طابعة «Microsoft Print to PDF» غير مثبتة على هذا الجهاز. فعّلها من ميزات ويندوز أو استخدم التصدير إلى Excel.", "The \"Microsoft Print to PDF\" printer is not installed. Enable it in Windows features or export to Excel.");
            A("msg.noQuickStart", "ملف دليل البدء السريع غير موجود.", "The quick-start guide file was not found.");
            A("msg.restartForLanguage", "سيتم تسجيل الخروج لتطبيق اللغة الجديدة. متابعة؟", "You will be signed out to apply the new language. Continue?");
            A("msg.autoBackupFailed", "تعذر إنشاء النسخة الاحتياطية التلقائية.", "The automatic backup could not be created.");
            // In the Arabic text, the .ambak extension is wrapped in U+200E left-to-right marks.
            // These keep the Latin extension and its dot in the right order inside right-to-left
            // text; removing them can display the dot on the wrong side. The English text needs no
            // marks.
            A("msg.backupExplain", "النسخة الاحتياطية ملف \u200E.ambak\u200E يحتوي على قاعدة بيانات الشركة مضغوطة مع بيان للتحقق (SHA-256 وعدد السجلات). يتم التحقق من كل نسخة بعد إنشائها. الاستعادة «كشركة جديدة» لا تمس البيانات الحالية، والاستعادة بالاستبدال تنشئ نسخة أمان أولاً.", "A backup is an .ambak file holding the compacted company database with a verification manifest (SHA-256 and row counts). Every backup is verified after it is written. \"Restore as new company\" never touches current data; \"restore over current data\" writes a safety backup first.");
            // The \n escapes put the file path on its own line. msg.backupValid uses the same
            // device for company, creation date and document count, which are {0} to {2}.
            A("msg.backupDone", "تم إنشاء النسخة الاحتياطية والتحقق منها:\n{0}", "Backup created and verified:\n{0}");
            A("msg.backupValid", "النسخة سليمة.\nالشركة: {0}\nتاريخ الإنشاء: {1}\nعدد المستندات: {2}", "The backup is valid.\nCompany: {0}\nCreated: {1}\nDocuments: {2}");
            // Both variants state that a safety backup is written before replacing data.
            // msg.restoredReplace then shows that backup's path as {0} and announces sign-out.
            A("msg.confirmReplace", "سيتم استبدال بيانات الشركة الحالية بمحتوى النسخة الاحتياطية بعد إنشاء نسخة أمان. هل تريد المتابعة؟", "The current company data will be replaced by the backup after a safety backup is created. Continue?");
            A("msg.restoredReplace", "تمت الاستعادة. نسخة الأمان للبيانات السابقة:\n{0}\nسيتم تسجيل الخروج.", "Restore completed. Safety backup of the previous data:\n{0}\nYou will be signed out.");
            A("msg.confirmRemoveAlloc", "إلغاء جميع تخصيصات هذا السند؟", "Remove all allocations of this voucher?");
            // The lock applies "on or before" the lock date. A document dated exactly on the lock
            // date is covered too.
            A("msg.lockExplain", "لا يمكن ترحيل أو إلغاء أي مستند بتاريخ يساوي أو يسبق تاريخ الإقفال.", "No document can be posted or cancelled on or before the lock date.");
            // Import rules given to the user: rows with errors are skipped, existing codes are not
            // overwritten, and opening values go into one opening document. msg.importSummary
            // below reports rows, valid rows, rejected rows and opening value as {0} to {3}.
            A("msg.importExplain", "الأعمدة المطلوبة موضحة في النموذج. الأسطر التي بها أخطاء (باللون الأحمر) لن تُستورد، والرموز الموجودة مسبقاً لا تُستبدل. تُرحّل الأرصدة والكميات الافتتاحية في مستند افتتاحي واحد.", "The required columns are in the template. Rows with errors (red) are skipped and existing codes are never overwritten. Opening balances and quantities are posted in a single opening document.");
            A("msg.importSummary", "الأسطر: {0}   صالحة: {1}   مرفوضة: {2}   قيمة الافتتاحي: {3}", "Rows: {0}   valid: {1}   rejected: {2}   opening value: {3}");
            // msg.previewFirst, msg.confirmImport and msg.imported follow the import order:
            // preview, then confirm the count of valid rows, then report the count imported.
            A("msg.previewFirst", "اعرض المعاينة أولاً.", "Run the preview first.");
            A("msg.confirmImport", "استيراد {0} سجلاً صالحاً؟", "Import {0} valid rows?");
            A("msg.imported", "تم استيراد {0} سجلاً.", "{0} rows imported.");
            A("msg.copied", "تم نسخ {0}", "Copied {0}");

            // Print-layout designer texts. The frm and mnu keys share one text, and the btn keys
            // cover layout file actions, logo handling, column ordering and zoom.
            A("frm.printLayout", "تصميم نماذج الطباعة", "Print layout designer");
            A("mnu.printLayout", "تصميم نماذج الطباعة", "Print layout designer");
            A("btn.chooseLayout", "اختيار نموذج الطباعة", "Choose print layout");
            A("btn.designLayout", "تصميم نموذج الطباعة…", "Design print layout…");
            A("btn.saveAs", "حفظ باسم…", "Save as…");
            A("btn.setDefault", "تعيين كافتراضي", "Set as default");
            A("btn.restoreDefault", "استعادة التصميم الافتراضي", "Restore default layout");
            A("btn.chooseLogo", "اختيار شعار الشركة…", "Choose company logo…");
            A("btn.removeLogo", "إزالة الشعار", "Remove logo");
            A("btn.moveUp", "تحريك للأعلى", "Move up");
            A("btn.moveDown", "تحريك للأسفل", "Move down");
            A("btn.zoomIn", "تكبير", "Zoom in");
            A("btn.zoomOut", "تصغير", "Zoom out");
            A("btn.previewFull", "معاينة كاملة", "Full preview");
            A("btn.ok", "موافق", "OK");
            A("lbl.docType", "نوع المستند", "Document type");
            A("lbl.templateName", "اسم النموذج", "Layout name");
            // Margin and logo-height labels name millimetres as the unit in both languages.
            A("lbl.landscape", "أفقي (عرضي)", "Landscape");
            A("lbl.marginTop", "الهامش العلوي (مم)", "Top margin (mm)");
            A("lbl.marginBottom", "الهامش السفلي (مم)", "Bottom margin (mm)");
            A("lbl.marginRight", "الهامش الأيمن (مم)", "Right margin (mm)");
            A("lbl.marginLeft", "الهامش الأيسر (مم)", "Left margin (mm)");
            A("lbl.font", "الخط", "Font");
            A("lbl.fontSize", "حجم الخط", "Font size");
            A("lbl.titleSize", "حجم خط العنوان", "Title size");
            A("lbl.companyLogo", "شعار الشركة (للفواتير)", "Company logo (for invoices)");
            A("lbl.logoPosition", "موضع الشعار", "Logo position");
            A("lbl.logoHeight", "ارتفاع الشعار (مم)", "Logo height (mm)");
            A("lbl.headerAlign", "محاذاة بيانات الشركة", "Company details alignment");
            A("lbl.titleOverride", "عنوان المستند (اختياري)", "Document title (optional)");
            A("lbl.headerNote", "ملاحظة الترويسة", "Header note");
            A("lbl.signRight", "نص التوقيع الأول", "First signature label");
            A("lbl.signLeft", "نص التوقيع الثاني", "Second signature label");
            A("lbl.footerText", "نص التذييل", "Footer text");
            A("lbl.previewPage", "صفحة المعاينة", "Preview page");
            A("lbl.noLogo", "لا يوجد شعار", "No logo");
            // {0} is the logo size in kilobytes, abbreviated "ك.ب" in Arabic and "KB" in English.
            A("lbl.logoSet", "شعار محفوظ ({0} ك.ب)", "Logo saved ({0} KB)");
            A("lbl.paymentTerms", "شروط الدفع", "Payment terms");
            A("lbl.days", "يوم", "days");
            A("lbl.dueDate", "تاريخ الاستحقاق", "Due date");
            // Designer tabs (page, header, columns, footer) and the column-grid headings.
            // col.headerAr and col.headerEn label the per-language headings of a printed column.
            A("tab.page", "الصفحة", "Page");
            A("tab.header", "الترويسة", "Header");
            A("tab.columns", "الأعمدة", "Columns");
            A("tab.footer", "التذييل", "Footer");
            A("col.visible", "ظاهر", "Visible");
            A("col.column", "العمود", "Column");
            A("col.headerAr", "العنوان العربي", "Arabic heading");
            A("col.headerEn", "العنوان الإنجليزي", "English heading");
            A("col.width", "العرض", "Width");
            A("col.align", "المحاذاة", "Alignment");
            // Four alignment choices keyed by a capitalised name. Auto is listed alongside the
            // three fixed alignments.
            A("align.Auto", "تلقائي", "Auto");
            A("align.Right", "يمين", "Right");
            A("align.Center", "وسط", "Center");
            A("align.Left", "يسار", "Left");
            // Paper-size names. A4, A5 and Letter read the same in both languages; only the 80 mm
            // roll is translated.
            A("paper.A4", "A4", "A4");
            A("paper.A5", "A5", "A5");
            A("paper.Letter", "Letter", "Letter");
            A("paper.Roll80", "إيصال 80 مم", "80 mm roll");
            // Show/hide options for printed parts, under the tpl prefix. tpl.showWatermark covers
            // both the draft and the cancelled states in one option.
            A("tpl.showLogo", "إظهار شعار الشركة", "Show company logo");
            A("tpl.showCompanyName", "إظهار اسم الشركة", "Show company name");
            A("tpl.showAddress", "إظهار العنوان", "Show address");
            A("tpl.showVatNo", "إظهار الرقم الضريبي", "Show VAT number");
            A("tpl.showCrNo", "إظهار السجل التجاري", "Show CR number");
            A("tpl.showPhone", "إظهار الهاتف", "Show phone");
            A("tpl.showParty", "إظهار بيانات العميل / المورد", "Show customer / supplier");
            A("tpl.showPartyVat", "إظهار الرقم الضريبي للطرف", "Show party VAT number");
            A("tpl.showPartyAddress", "إظهار عنوان الطرف", "Show party address");
            A("tpl.showPartyPhone", "إظهار هاتف الطرف", "Show party phone");
            A("tpl.showWarehouse", "إظهار المستودع", "Show warehouse");
            A("tpl.showPayment", "إظهار طريقة الدفع", "Show payment method");
            A("tpl.showReference", "إظهار المرجع", "Show reference");
            A("tpl.showNotes", "إظهار الملاحظات", "Show notes");
            A("tpl.showPaymentTerms", "إظهار شروط الدفع والاستحقاق", "Show payment terms / due date");
            A("tpl.showSignatures", "إظهار التوقيعات", "Show signatures");
            A("tpl.showPageNumbers", "ترقيم الصفحات", "Page numbers");
            A("tpl.showWatermark", "علامة «مسودة / ملغى»", "Draft / cancelled watermark");
            A("tpl.sampleNote", "نموذج معاينة", "Preview sample");
            // Printed column headings. The first group (number to total) fits item lines of
            // invoices and stock documents. The last four (account code, account, description,
            // debit, credit) fit voucher lines. pcol.num is "#" in English and a one-letter
            // heading in Arabic.
            A("pcol.num", "م", "#");
            A("pcol.code", "رمز الصنف", "Item code");
            A("pcol.item", "الصنف / الوصف", "Item / description");
            A("pcol.unit", "الوحدة", "Unit");
            A("pcol.qty", "الكمية", "Qty");
            A("pcol.price", "السعر", "Price");
            A("pcol.discount", "الخصم", "Discount");
            A("pcol.net", "الصافي", "Net");
            A("pcol.vatRate", "نسبة الضريبة", "VAT %");
            A("pcol.vat", "الضريبة", "VAT");
            A("pcol.total", "الإجمالي", "Total");
            A("pcol.acode", "رمز الحساب", "Account code");
            A("pcol.account", "الحساب", "Account");
            A("pcol.desc", "البيان", "Description");
            A("pcol.debit", "مدين", "Debit");
            A("pcol.credit", "دائن", "Credit");
            // {0} is the layout name in the save, default and restore messages. The built-in
            // layout cannot be deleted, only restored.
            A("msg.templateSaved", "تم حفظ النموذج «{0}».", "Layout \"{0}\" saved.");
            A("msg.templateDefault", "أصبح «{0}» النموذج الافتراضي.", "\"{0}\" is now the default layout.");
            A("msg.cannotDeleteBuiltIn", "لا يمكن حذف النموذج الافتراضي المدمج. يمكنك استعادة تصميمه.", "The built-in layout cannot be deleted; you can restore it.");
            A("msg.confirmRestoreTemplate", "استعادة التصميم الافتراضي للنموذج «{0}»؟ ستفقد تعديلاته.", "Restore the default design for \"{0}\"? Its changes will be lost.");
            A("flt.images", "صور", "Images");

            // Messages for editing document lines. msg.docReadOnly gives the correction path as
            // two steps, reverse and then copy as new, naming the same captions as btn.cancelDoc
            // and btn.copyAsNew.
            A("msg.noMatchingItems", "لا توجد أصناف مطابقة", "No matching items");
            A("msg.docReadOnly", "المستند مرحّل أو ملغى ولا يمكن تعديل أسطره. للتصحيح استخدم «إلغاء المستند (عكس)» ثم «نسخ كمستند جديد».",
                "The document is posted or cancelled and its lines cannot be changed. To correct it, use \"Cancel document (reverse)\" then \"Copy as new\".");
            A("msg.selectLine", "اختر السطر المراد حذفه أولاً.", "Select the line to remove first.");
            // {0} is the selected line's text. The note in parentheses states that removing a line
            // leaves the catalogue item untouched.
            A("msg.confirmRemoveLine", "هل تريد حذف السطر المحدد «{0}» من المستند؟ (لن يُحذف الصنف من دليل المواد)",
                "Remove the selected line \"{0}\" from the document? (The item stays in the catalogue.)");
            // {0} is what the user typed. The text points to the F2 search, matching btn.lookupF2.
            A("msg.itemNotFound", "الصنف «{0}» غير موجود. اكتب جزءاً من الاسم أو الرمز واختر من القائمة، أو اضغط F2.",
                "Item \"{0}\" was not found. Type part of the name or code and pick from the list, or press F2.");
            // btn.removeLine shares its Arabic text and the Ctrl+Del shortcut with btn.deleteLine.
            // The English texts differ only in "Remove" versus "Delete".
            A("btn.removeLine", "حذف السطر Ctrl+Del", "Remove line Ctrl+Del");
            A("mnu.newSalesOrder", "طلبية مبيع جديدة", "New sales order");
            // The about notice gives the product name in both scripts in each variant, with the
            // current language's name placed first.
            A("msg.aboutNotice", "المحور المحاسبي — Mehwar ERP: نظام للمحاسبة والمخزون وضريبة القيمة المضافة.", "Mehwar ERP — المحور المحاسبي: an accounting, inventory and VAT system.");
        }
        #endregion
    }
}
