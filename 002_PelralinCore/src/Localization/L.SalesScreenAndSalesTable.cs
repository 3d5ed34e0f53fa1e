/*
 * Holds the Arabic and English wording for the sign-in and first-run screens, the sales document
 * screen, the document-line right-click menu, the item-alternatives editor, the sales invoices and
 * returns table report and the start-up update prompts. The wording is split over five
 * parameterless private loaders of the partial class L. Each loader is nothing but a run of A
 * calls. Each call passes a dotted key, then the Arabic text, then the English text for that key.
 * The two texts of a key always carry the same {n} placeholders.
 */
using System;

namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Besides the sign-in and first-run wording, this loader also covers VAT categories, the
        /// validation errors of sales documents, quotation and order states, the side totals panel,
        /// printed labels, the document tools and the cash and card payment dialog. Keys group by
        /// prefix: lbl, btn, tip, err, msg, col, prt, frm and mnu.
        /// </summary>
        private static void LoadSignInAndSalesScreenTexts()
        {
            // Sign-in and first-run wording runs from here through the options tooltip. The two
            // "not activated" texts differ: one allows viewing and backup only, the other asks the
            // user to activate first, then create or restore the company.
            A("lbl.loginTitle", "تسجيل الدخول", "Sign in");
            A("lbl.loginSubtitle", "اختر الشركة وأدخل اسم المستخدم وكلمة المرور", "Choose the company and enter your user name and password");
            A("lbl.firstRunTitle", "مرحبًا بك في المحور المحاسبي", "Welcome to Mehwar ERP");
            A("lbl.firstRunHint", "لا توجد شركة على هذا الجهاز بعد. اختر طريقة البدء:", "There is no company on this computer yet. Choose how to start:");
            A("lbl.loginNotActivated", "البرنامج غير مفعّل على هذا الجهاز — يمكن الاطلاع على البيانات وأخذ نسخة احتياطية فقط.", "The program is not activated on this computer — you can view the data and take a backup only.");
            // The single slot follows "Licensed to:" in both languages, so the caller supplies one
            // value. lbl.versionN below works the same way, with one slot after "Version".
            A("lbl.licensedTo", "مفعّل باسم: {0}", "Licensed to: {0}");
            A("lbl.capsLock", "مفتاح الأحرف الكبيرة (Caps Lock) مفعّل", "Caps Lock is on");
            A("lbl.versionN", "الإصدار {0}", "Version {0}");
            A("btn.loginOptions", "خيارات", "Options");
            A("btn.activateLicence", "تفعيل البرنامج / الترخيص…", "Activation / licence…");
            A("tip.showPassword", "إظهار / إخفاء كلمة المرور", "Show / hide the password");
            A("lbl.firstRunHeading", "إعداد البرنامج على هذا الجهاز", "Set up this computer");
            A("lbl.firstRunNotActivated", "البرنامج غير مفعّل على هذا الجهاز — فعّله أولًا، ثم أنشئ الشركة أو استعدها.", "The program is not activated on this computer — activate it first, then create or restore the company.");
            // The tooltip names F10 and lists the setup and maintenance actions. If that shortcut
            // or the action list changes, both language texts need the same edit.
            A("tip.loginOptions", "الإعداد والصيانة (F10): التفعيل، شركة جديدة، الاستعادة، الترحيل، الربط بجهاز رئيسي، معلومات النظام", "Setup and maintenance (F10): activation, new company, restore, migration, link to a main PC, system information");
            // The four taxcat keys end in a single capital letter: S, Z, E and O. They pair with
            // standard-rated, zero-rated, exempt and out-of-scope wording. Keys are written
            // exactly as shown, so any key built from a category letter must use these same
            // capitals.
            A("taxcat.S", "خاضع للنسبة الأساسية", "Standard-rated");
            A("taxcat.Z", "خاضع لنسبة الصفر", "Zero-rated");
            A("taxcat.E", "معفى من الضريبة", "Exempt");
            A("taxcat.O", "خارج نطاق الضريبة", "Out of scope");
            A("lbl.taxCategory", "نوع الضريبة", "VAT category");
            A("lbl.weightKg", "الوزن (كجم)", "Weight (kg)");
            A("err.weightNegative", "الوزن لا يكون بالسالب.", "The weight cannot be negative.");
            // The \r\n pairs split this confirmation into three lines in both languages: the
            // warning, the advice to pick the right VAT category, and the closing question.
            A("msg.standardAtZero", "الصنف «خاضع للنسبة الأساسية» ونسبة الضريبة 0٪.\r\nلو الصنف معفى أو صفري اختر نوع الضريبة الصحيح (يحدد نوعه في الفاتورة الإلكترونية والإقرار).\r\nهل تريد الحفظ كما هو؟", "The item is standard-rated with a 0 % rate.\r\nIf it is exempt or zero-rated, choose that VAT category (it decides the e-invoice and return).\r\nSave as it is?");
            // These date checks share one rule: a due, validity or delivery date must not fall
            // before the document's own date. err.termsPct limits each payment-term share to 0
            // through 100.
            A("err.dueBeforeDate", "تاريخ الاستحقاق قبل تاريخ الفاتورة.", "The due date is before the invoice date.");
            A("err.validBeforeDate", "تاريخ انتهاء العرض قبل تاريخه.", "The validity date is before the quotation date.");
            A("err.deliveryBeforeDate", "تاريخ التسليم قبل تاريخ المستند.", "The delivery date is before the document date.");
            A("err.termsPct", "نسب شروط الدفع بين 0 و 100.", "Payment-term percentages are between 0 and 100.");
            // The slot takes the current sum of the payment-term percentages. For example, terms
            // of 30, 30 and 30 give "The payment terms total 90 % — they must total 100 %".
            // All-empty terms are named as the other accepted case.
            A("err.termsTotal", "مجموع نسب شروط الدفع {0}٪ — يجب أن يكون 100٪ (أو اتركها كلها فارغة).", "The payment terms total {0} % — they must total 100 % (or leave them all empty).");
            A("err.emailFormat", "البريد الإلكتروني غير صحيح.", "The e-mail address is not valid.");
            // These texts, together with err.alreadyConverted below, cover a quotation or order
            // that has become an invoice. It may not go to another customer, be deleted, be edited
            // or be converted a second time. Copying it as a new document is offered as the way
            // round the edit lock.
            A("err.convertOtherParty", "الفاتورة لعميل غير عميل العرض / الطلبية.", "The invoice is for another customer than the quotation / order.");
            A("err.quoteConverted", "لا يمكن حذف عرض سعر / طلبية صدرت منه فاتورة.", "A quotation / order an invoice was made from cannot be deleted.");
            A("err.quoteFrozen", "هذا العرض / الطلبية صدرت منه فاتورة، فلا يُعدَّل (انسخه كمستند جديد لو تحتاج عرضًا آخر).", "An invoice was made from this quotation / order, so it cannot be changed (copy it as new for another offer).");
            // There are two slots in order: {0} follows "Cash to:" and {1} follows "card to:".
            A("lbl.tenderBoxes", "النقدي إلى: {0} — الشبكة إلى: {1}", "Cash to: {0} — card to: {1}");
            // This pair describes where an invoice discount is taken from. With VAT-inclusive
            // prices it comes off the amount including VAT. With VAT-exclusive prices it comes off
            // before VAT, and VAT is computed on the result.
            A("lbl.discountBasisInc", "الأسعار شاملة الضريبة: الخصم من المبلغ شامل الضريبة.", "Prices include VAT: the discount is taken from the amount including VAT.");
            A("lbl.discountBasisEx", "الأسعار قبل الضريبة: الخصم من المبلغ قبل الضريبة، والضريبة تُحسب بعده.", "Prices exclude VAT: the discount is taken before VAT; VAT is computed after it.");
            A("lbl.profitEstimate", "(تقديري حتى الترحيل)", "(estimate until posted)");
            A("err.alreadyConverted", "هذا العرض / الطلبية تم تحويله إلى فاتورة من قبل.", "This quotation / order has already been made into an invoice.");
            // lbl.fromQuotation and lbl.fromOrder each take one document number, for an invoice
            // built from a quotation or from an order.
            A("lbl.fromQuotation", "من عرض سعر رقم {0}", "From quotation no. {0}");
            A("lbl.fromOrder", "من طلبية رقم {0}", "From order no. {0}");
            A("lbl.customerPoNo", "رقم أمر الطلب", "Customer PO no.");
            // The invoice kind label is followed by its two choices: a standard tax invoice and a
            // simplified tax invoice.
            A("lbl.invoiceKind", "نوع الفاتورة", "Invoice kind");
            A("lbl.kindStandard", "فاتورة ضريبية", "Tax invoice");
            A("lbl.kindSimplified", "فاتورة ضريبية مبسطة", "Simplified tax invoice");
            A("lbl.hijriDate", "الموافق / الوقت", "Hijri / time");
            A("lbl.qtAttention", "ملاحظات / المعني", "Attention");
            A("lbl.validUntil", "العرض ساري حتى", "Valid until");
            A("col.validUntil", "ساري حتى", "Valid until");
            A("lbl.deliveryDate", "تاريخ التسليم", "Delivery date");
            A("lbl.qtSubject", "الموضوع", "Subject");
            // These are the three payment-term stages (acceptance, supply and delivery). Their
            // percentages are the ones checked by err.termsPct and err.termsTotal.
            A("lbl.termsSign", "عند التعميد", "On acceptance");
            A("lbl.termsSupply", "عند التوريد", "On supply");
            A("lbl.termsDelivery", "عند التسليم", "On delivery");
            A("lbl.quoteStatus", "حالة العرض", "Status");
            // A quotation or order status shows one of these: converted, with the invoice number
            // in {0}; expired; still valid until the date in {0}; or an open order not yet
            // converted.
            A("lbl.quoteConverted", "تم تحويله إلى فاتورة رقم {0}", "Converted to invoice no. {0}");
            A("lbl.quoteExpired", "منتهي الصلاحية", "Expired");
            A("lbl.quoteOpenUntil", "ساري حتى {0}", "Valid until {0}");
            A("lbl.orderOpen", "مفتوحة (لم تُحوَّل)", "Open (not converted)");
            // These default subjects are kept apart for quotations and sales orders, so each
            // document type can get its own wording.
            A("lbl.qtSubjectDefault", "عرض سعر", "Quotation");
            A("lbl.soSubjectDefault", "طلبية مبيعات", "Sales order");
            A("btn.customerInvoices", "فواتير العميل", "Customer invoices");
            A("col.stock", "الرصيد", "Stock");
            // The side-panel labels share the prefix lbl.side. lbl.sideAmountDue is the amount
            // still due after advances, which sets it apart from the plain totals. lbl.kg is a
            // bare unit string kept apart from the weight label.
            A("lbl.sideAmountDue", "المطلوب بعد المقدم", "Due after advances");
            A("lbl.sidePrice", "سعر الصنف", "Item price");
            A("lbl.sideTotal", "الإجمالي", "Grand total");
            A("lbl.sideGross", "الإجمالي قبل الخصم", "Before discount");
            A("lbl.sideNet", "الصافي قبل الضريبة", "Net before VAT");
            A("lbl.sideGrand", "الإجمالي شامل الضريبة", "Total incl. VAT");
            A("lbl.sideLines", "عدد الأصناف", "Lines");
            A("lbl.sideQty", "إجمالي الكميات", "Total quantity");
            A("lbl.sideWeight", "إجمالي الوزن", "Total weight");
            A("lbl.kg", "كجم", "kg");
            // Both slots come after "In stock:" with only a space between them, in the same order
            // in both languages.
            A("lbl.sideStock", "الرصيد في المستودع: {0} {1}", "In stock: {0} {1}");
            A("btn.profit", "الربح", "Profit");
            // The amount goes in {0} and the percentage in {1}, with the percent sign already in
            // the text. For example, 250 and 12.5 give "Profit: 250 (12.5 %)".
            A("lbl.profitValue", "ربح الفاتورة: {0} ({1}٪)", "Profit: {0} ({1} %)");
            A("lbl.serviceCostEstimate", "(تكلفة الخدمات تقديرية من كارت الصنف)", "(service cost estimated from the item card)");
            // This note explains why a report's total cost can differ from the cost of sales
            // account. Service items are costed from the item card's cost price, and those costs
            // never reach the journal.
            A("rpt.serviceCostNote", "* تكلفة أصناف الخدمات تقديرية من «سعر التكلفة» في كارت الصنف، ولا تظهر في القيود (مصروفات الخدمة تُسجَّل عند صرفها)؛ لذلك قد لا يطابق إجمالي التكلفة هنا حساب تكلفة المبيعات.", "* The cost of service items is estimated from the item card's cost price and is not in the journal (service costs are expenses when incurred), so the total cost here may differ from the cost of sales account.");
            // The prt keys are printed-document labels, kept apart from the screen labels with
            // similar wording. So editing lbl.deliveryDate leaves prt.deliveryDate unchanged.
            // prt.validUntil has one slot after "until".
            A("prt.customerPo", "رقم أمر الطلب", "Customer PO");
            A("prt.attention", "عناية", "Attention");
            A("prt.phone", "الهاتف", "Phone");
            A("prt.email", "البريد الإلكتروني", "E-mail");
            A("prt.subject", "الموضوع", "Subject");
            A("prt.deliveryDate", "تاريخ التسليم", "Delivery date");
            A("prt.validUntil", "حتى {0}", "until {0}");
            // Toolbar buttons and their feedback follow. msg.saveFirst and err.openFromMain gate
            // commands that need a saved document or the main window.
            A("btn.moreTools", "المزيد ▾", "More ▾");
            A("btn.findDoc", "بحث", "Find");
            A("btn.invoiceDiscount", "خصم على الفاتورة", "Invoice discount");
            A("btn.openQuotes", "قائمة العروض", "Open quotations");
            A("btn.toQuotation", "تحويل لعرض سعر", "To quotation");
            A("btn.debitNote", "إشعار مدين", "Debit note");
            A("btn.fromPurchase", "من فاتورة مشتريات", "From purchase invoice");
            A("msg.saveFirst", "احفظ المستند أولاً.", "Save the document first.");
            A("msg.noOpenQuotes", "لا توجد عروض أسعار أو طلبيات مفتوحة.", "There are no open quotations or orders.");
            A("msg.nothingCopied", "لا توجد أصناف نشطة لنسخها.", "There are no active items to copy.");
            // The invoice-discount checks run from here through err.discountTooLarge. A discount
            // needs a discount column, at least one line, and a value above zero with a percentage
            // up to 100. It also may not exceed the lines' value, which is shown in {0}.
            A("err.noDiscountColumn", "هذا المستند لا يقبل الخصم.", "This document takes no discount.");
            A("err.noLinesToDiscount", "لا توجد أصناف يُوزَّع عليها الخصم.", "There are no lines to spread the discount over.");
            A("err.discountValue", "أدخل خصماً أكبر من صفر (والنسبة حتى 100٪).", "Enter a discount above zero (a percentage up to 100 %).");
            A("err.discountTooLarge", "الخصم أكبر من قيمة الأصناف ({0}).", "The discount is larger than the lines' value ({0}).");
            A("msg.printQuote", "هل تريد طباعة عرض السعر؟", "Print the quotation?");
            // {0} is the cash plus card sum and {1} is the amount due. For example, cash 60 and
            // card 30 against 100 due read "Cash + card = 90 is not the amount due 100."
            A("err.tenderSum", "النقدي + الشبكة = {0} لا يساوي المطلوب {1}.", "Cash + card = {0} is not the amount due {1}.");
            A("err.tenderBoxes", "لا يوجد صندوق نقدي أو حساب بنك/شبكة نشط لهذا الدفع.", "There is no active cash box or bank / card account for this payment.");
            A("frm.invoiceDiscount", "خصم على الفاتورة", "Invoice discount");
            A("lbl.discountValue", "الخصم", "Discount");
            A("lbl.discountAmount", "مبلغ", "Amount");
            A("lbl.discountPercent", "نسبة ٪", "Percent %");
            // This hint states how the invoice discount is applied. It is spread over the lines by
            // value and added to each line's own discount, and VAT is computed on the reduced
            // amount.
            A("lbl.invoiceDiscountHint", "يُوزَّع الخصم على الأصناف حسب قيمتها ويُضاف لخصم كل سطر، وتُحسب الضريبة على الصافي بعد الخصم.", "The discount is spread over the lines by value and added to each line's discount; VAT is computed on the reduced amount.");
            // The payment dialog texts run from here through lbl.receivedShort. The confirm button
            // both confirms and posts.
            A("frm.tender", "التحصيل", "Payment");
            A("lbl.amountDue", "المبلغ المطلوب", "Amount due");
            A("lbl.payCash", "دفع نقداً", "Cash");
            A("lbl.payCard", "دفع شبكة (مدى / بطاقة)", "Card (mada)");
            A("lbl.cashReceived", "المبلغ المستلم نقداً", "Cash received");
            A("lbl.changeDue", "الباقي للعميل", "Change");
            A("btn.confirmPay", "تأكيد وترحيل", "Confirm and post");
            // The slot takes the shortfall. For example, 80 received against a cash part of 100
            // reads "Received is 20 short".
            A("lbl.receivedShort", "المستلم أقل من النقدي بـ {0}", "Received is {0} short");
            A("mnu.systemInfo", "معلومات النظام", "System information");
            // There are four slots, each on its own line via \r\n: {0} comes first with no
            // caption, then version, data folder and computer name.
            A("msg.systemInfo", "{0}\r\nالإصدار: {1}\r\nمجلد البيانات: {2}\r\nاسم الجهاز: {3}", "{0}\r\nVersion: {1}\r\nData folder: {2}\r\nComputer name: {3}");
        }
        /// <summary>
        /// This loader holds the right-click menu of a document line and the item sales, purchases
        /// and movement report texts those entries lead to. It also holds the copy and paste
        /// messages.
        /// </summary>
        private static void LoadLineMenuTexts()
        {
            A("mnu.lineItemMoves", "كشف حركة الصنف", "Item movement");
            A("mnu.lineItemSales", "كشف مبيعات الصنف", "Item sales");
            A("mnu.lineItemPurchases", "كشف مشتريات الصنف", "Item purchases");
            A("mnu.lineItemCard", "عرض بيانات الصنف", "Show item card");
            A("mnu.lineStockCount", "تسوية / جرد الصنف", "Stock count of the item");
            A("mnu.linePrintDesc", "طباعة وصف الصنف", "Print item description");
            A("mnu.linePrintBarcode", "طباعة باركود الصنف", "Print item barcode");
            A("mnu.linePicture", "عرض صورة الصنف", "Show item picture");
            A("mnu.lineAllWarehouses", "الرصيد في كل المستودعات", "Balance in all warehouses");
            A("mnu.lineLocation", "عرض موقع الصنف", "Show item location");
            A("mnu.lineAlternatives", "عرض بدائل الصنف", "Show item alternatives");
            A("mnu.lineCopyAll", "نسخ الفاتورة كلها", "Copy all lines");
            A("mnu.linePaste", "لصق السطور", "Paste lines");
            // These report titles repeat the wording of the mnu.lineItemSales and
            // mnu.lineItemPurchases entries under separate keys, so each can be reworded on its
            // own.
            A("rpt.itemSales", "كشف مبيعات الصنف", "Item sales");
            A("rpt.itemPurchases", "كشف مشتريات الصنف", "Item purchases");
            // The note sets the scope of the item sales and purchases reports. Only posted
            // documents count, returns are negative, and value-only notes change value but not
            // quantity. It also sends the reader to the VAT summary for return figures.
            A("rpt.itemDocLinesNote", "المستندات المرحّلة فقط (الملغى لا يظهر) — المرتجعات بالسالب، وإشعار المدين والإشعار بالقيمة فقط يغيّران القيمة لا الكمية — السعر والصافي قبل الضريبة. للإقرار الضريبي استخدم ملخص الضريبة (يحسب الإلغاء في تاريخه والدفعات المقدمة).", "Posted documents only (cancelled ones left out) — returns negative; debit notes and value-only notes change value, not quantity — price and net before VAT. For the VAT return use the VAT summary (cancellations on their date, advances).");
            A("col.movePrice", "سعر الحركة", "Move price");
            A("col.balanceValue", "قيمة الرصيد", "Balance value");
            // Move price is defined per base unit, before VAT and after the line discount. Cost
            // and balance value come from the posted moving average.
            A("rpt.itemCardPriceNote", "سعر الحركة = سعر الوحدة الأساسية في المستند قبل الضريبة وبعد الخصم (يظهر لمن له صلاحية رؤية هذا السعر). التكلفة وقيمة الرصيد بالمتوسط المرجّح المرحّل في القيود.", "Move price = the document price per base unit before VAT, after the line discount (shown to users allowed to see that price). Cost and balance value: the posted moving average.");
            A("lbl.moveReversal", "عكس (إلغاء)", "reversal (cancelled)");
            A("lbl.moveCostAdjust", "تسوية تكلفة", "cost adjustment");
            // The balance value appears only when no warehouse is chosen, because one average cost
            // covers all warehouses.
            A("rpt.itemCardWarehouseNote", "قيمة الرصيد تظهر للشركة كلها فقط (متوسط التكلفة واحد لكل المستودعات) — اعرض الكشف بدون تحديد مستودع لرؤيتها.", "The balance value is shown for the whole company only (one average cost for all warehouses) — run the card without a warehouse to see it.");
            // col.baseQty and col.qtyBaseUnit carry the same wording under two keys. Rewording one
            // leaves the other as it is.
            A("col.baseQty", "الكمية بالوحدة الأساسية", "Qty (base unit)");
            A("col.unitPrice", "سعر الوحدة", "Unit price");
            A("col.qtyLineUnit", "الكمية بوحدة السطر", "Qty (line unit)");
            A("col.qtyBaseUnit", "الكمية بالوحدة الأساسية", "Qty (base unit)");
            A("err.openFromMain", "افتح المستند من الشاشة الرئيسية لاستخدام هذا الأمر.", "Open the document from the main window to use this command.");
            A("err.lineNotStock", "الصنف خدمة وليس له رصيد مخزون.", "This item is a service and has no stock.");
            // The prompt takes the item name in {0}. msg.lineLocation takes the item name in {0}
            // and its location in {1}.
            A("msg.lineDescPrompt", "النص الذي يُطبع مع الصنف «{0}» (الوصف / طريقة الاستخدام):", "Text printed with the item «{0}» (description / directions):");
            A("msg.lineNoPicture", "لا توجد صورة لهذا الصنف — أضفها من كارت الصنف.", "This item has no picture — add one on the item card.");
            A("msg.lineLocation", "موقع الصنف «{0}»: {1}", "Location of «{0}»: {1}");
            A("msg.lineNoAlternatives", "لا توجد بدائل مسجلة للصنف «{0}». أضفها من كارت الصنف ← بيانات إضافية ← بدائل الصنف.", "No alternatives recorded for «{0}». Add them on the item card → More → Item alternatives.");
            // {0} is the number of lines copied. The message tells the user to open the target
            // document and choose «Paste lines», which matches the mnu.linePaste wording.
            A("msg.linesCopied", "تم نسخ {0} سطر — افتح المستند المطلوب واختر «لصق السطور».", "{0} lines copied — open the target document and choose «Paste lines».");
            // The paste messages state the rules: no paste into a return or note; no item swap on
            // a line linked to its source document; a count of added lines and of lines skipped
            // for an inactive or deleted item; and prices follow the target document.
            A("msg.pasteNotOnReturn", "المرتجع والإشعار يُبنيان من الفاتورة الأصلية («من فاتورة…»): لا يُلصق فيهما.", "A return / note is built from its original invoice («From invoice»): no paste here.");
            A("msg.lineLinkedToSource", "السطر مرتبط بسطر المستند الأصلي (طلبية / فاتورة) فلا يُستبدل صنفه — احذفه وأضف البديل كسطر جديد.", "This line is linked to its source document line, so its item is not replaced — delete it and add the alternative as a new line.");
            A("msg.linesPasted", "تمت إضافة {0} سطر.", "{0} lines added.");
            A("msg.linesSkipped", "{0} سطر لم يُضف (صنف موقوف أو محذوف).", "{0} lines not added (item inactive or deleted).");
            A("msg.linesRepriced", "الأسعار حسب هذا المستند (نوع مستند مختلف أو طريقة أسعار مختلفة بالضريبة / بدون).", "Prices follow this document (different document side or VAT-inclusive basis).");
        }
        /// <summary>
        /// Wording for the item-alternatives editor on the item card. The return-quantity errors at
        /// the end of this loader are kept here as well.
        /// </summary>
        private static void LoadItemAlternativeTexts()
        {
            A("lbl.alternatives", "بدائل الصنف", "Item alternatives");
            // The hint fixes two rules: alternatives show items in stock first, and choosing one
            // changes no price, cost or stock.
            A("lbl.altHint", "تظهر البدائل في قائمة الكليك يمين على سطر الفاتورة «عرض بدائل الصنف» (الأصناف التي لها رصيد أولًا). البديل للعرض فقط: لا يغيّر سعرًا ولا تكلفة ولا مخزونًا.", "The alternatives appear in the right-click menu of a document line «Show item alternatives» (items in stock first). Information only: no price, cost or stock changes.");
            A("chk.altTwoWay", "تبادلي (أضف هذا الصنف كبديل في الأصناف المختارة أيضًا)", "Two way (also add this item to the chosen items)");
            A("btn.altAdd", "إضافة بديل…", "Add alternative…");
            A("btn.altRemove", "حذف البديل", "Remove alternative");
            A("btn.altUp", "لأعلى", "Up");
            A("btn.altSave", "حفظ البدائل", "Save alternatives");
            // The editor rejects an item listed as its own alternative and the same alternative
            // listed twice. err.altTooMany puts the per-item maximum in {0}.
            A("err.altSelf", "لا يمكن أن يكون الصنف بديلًا لنفسه.", "An item cannot be its own alternative.");
            A("err.altDuplicate", "البديل مكرر في القائمة.", "The same alternative appears twice.");
            A("err.altTooMany", "الحد الأقصى {0} بديلًا للصنف الواحد.", "At most {0} alternatives per item.");
            // {0} is the name of the other item and {1} is its alternative count, which equals the
            // maximum. For such an item a two-way link is refused.
            A("err.altTooManyOn", "الصنف «{0}» عنده {1} بديلًا (الحد الأقصى) — لا يمكن إضافته تبادليًا.", "Item «{0}» already has {1} alternatives (the maximum) — it cannot be added two way.");
            A("msg.altSaveFirst", "احفظ الصنف أولًا ثم أضف بدائله.", "Save the item first, then add its alternatives.");
            A("err.returnItemExceeds", "السطر {0}: المرتجع من «{1}» ({2}) أكبر من المتاح للإرجاع من الفاتورة المرتبطة ({3}).", "Line {0}: the return of «{1}» ({2}) is more than can still be returned from the linked invoice ({3}).");
            A("err.returnItemNotOnSource", "السطر {0}: الصنف «{1}» غير موجود في الفاتورة المرتبطة، فلا يُرجع عليها. أنشئ مرتجعًا مستقلًا أو اختر الفاتورة الصحيحة.", "Line {0}: item «{1}» is not on the linked invoice. Make a separate return or choose the right invoice.");
            A("msg.altSaved", "تم حفظ بدائل الصنف ({0}).", "Item alternatives saved ({0}).");
        }
        /// <summary>
        /// This loader holds the sales invoices and returns table report: its titles, column
        /// headers, e-invoice states, summary notes, filter choices and the wording of its grid
        /// viewer.
        /// </summary>
        private static void LoadSalesTableTexts()
        {
            // The menu entry and rpt.stTitleAll share the same wording. rpt.stTitleSales,
            // rpt.stTitleReturns and rpt.stTitleDebit narrow it to one document kind each.
            A("mnu.rptSalesTable", "جدول فواتير المبيعات ومرتجع المبيعات", "Sales invoices and returns table");
            A("rpt.stTitleAll", "جدول فواتير المبيعات ومرتجع المبيعات", "Sales invoices and returns");
            A("rpt.stTitleSales", "جدول فواتير المبيعات", "Sales invoices");
            A("rpt.stTitleReturns", "جدول فواتير مرتجع المبيعات", "Sales returns");
            A("rpt.stTitleDebit", "جدول الإشعارات المدينة", "Debit notes");
            A("rpt.stByDue", "حسب تاريخ الاستحقاق", "by due date");
            // Column headers use a second dotted level, rpt.stCol, followed by a short column
            // name.
            A("rpt.stCol.ref", "الرقم المستندي / المرجع", "Doc. ref.");
            A("rpt.stCol.no", "رقم الفاتورة", "Invoice no.");
            A("rpt.stCol.kind", "نوع المستند", "Document");
            A("rpt.stCol.zstate", "حالة الإرسال", "E-invoice state");
            A("rpt.stCol.date", "التاريخ", "Date");
            A("rpt.stCol.time", "الوقت", "Time");
            A("rpt.stCol.gross", "الإجمالي قبل الخصم", "Gross");
            A("rpt.stCol.disc", "الخصم", "Discount");
            A("rpt.stCol.net", "الصافي", "Net");
            A("rpt.stCol.profit", "الربح", "Profit");
            A("rpt.stCol.cost", "التكلفة", "Cost");
            A("rpt.stCol.pay", "طريقة البيع", "Payment");
            A("rpt.stCol.vat", "الضريبة", "VAT");
            A("rpt.stCol.total", "الإجمالي بالضريبة", "Total with VAT");
            A("rpt.stCol.paid", "المدفوع", "Paid");
            A("rpt.stCol.party", "العميل", "Customer");
            A("rpt.stCol.contact", "العنوان / الجوال", "Address / mobile");
            A("rpt.stCol.vatno", "الرقم الضريبي للعميل", "Customer VAT no.");
            A("rpt.stCol.notes", "البيان", "Description");
            A("rpt.stCol.seller", "البائع (المستخدم)", "Seller (user)");
            A("rpt.stCol.rep", "المندوب", "Sales rep");
            A("rpt.stCol.wh", "المستودع", "Warehouse");
            A("rpt.stCol.cc", "مركز التكلفة", "Cost centre");
            A("rpt.stCol.due", "تاريخ الاستحقاق", "Due date");
            A("rpt.stCol.srcinv", "مرتجع من فاتورة", "Of invoice");
            A("rpt.stCol.qty", "إجمالي الكميات", "Total quantity");
            A("rpt.stCol.uuid", "الرقم العالمي الموحد (UUID)", "UUID");
            A("rpt.stCol.status", "الحالة", "Status");
            A("rpt.stCol.open", "المتبقي", "Open");
            // The rpt.stZ suffixes are upper-case state names exactly as written, one for each
            // e-invoice sending state from pending to rejected.
            A("rpt.stZ.PENDING", "بانتظار الإرسال", "Waiting to send");
            A("rpt.stZ.REPORTED", "تم الإبلاغ", "Reported");
            A("rpt.stZ.CLEARED", "تم الاعتماد", "Cleared");
            A("rpt.stZ.WARNING", "مقبولة مع ملاحظات", "Accepted with warnings");
            A("rpt.stZ.REJECTED", "مرفوضة", "Rejected");
            // Summary lines come next. Cancelled documents are counted but kept out of the totals,
            // and returns are negative, so the totals are net of returns.
            A("rpt.stCount", "عدد المستندات المرحّلة", "Posted documents");
            A("rpt.stCancelledCount", "ملغاة (خارج الإجماليات)", "Cancelled (outside the totals)");
            A("rpt.stReturnsNegative", "المرتجعات بالسالب، والإجماليات صافية بعد المرتجعات.", "Returns are negative; the totals are net of returns.");
            A("rpt.stCashCustomer", "عميل نقدي", "Cash customer");
            A("rpt.stAdvance", "دفعة مقدمة", "advance");
            A("rpt.stFromDoc", "من {0} رقم {1}", "from {0} no. {1}");
            A("rpt.stOfInvoice", "على الفاتورة رقم {0}", "on invoice no. {0}");
            A("rpt.stValueOnly", "تخفيض قيمة", "value reduction");
            // {0} takes a value shown in brackets after "Test". rpt.stCancelledLater takes one
            // slot after "Cancelled on".
            A("rpt.stZTest", "تجريبي ({0}) — لم يُرسل للهيئة", "Test ({0}) — not sent to ZATCA");
            A("rpt.stCancelledLater", "ملغى في {0} (محسوب في هذه الفترة)", "Cancelled on {0} (counts in this period)");
            // Each of these two lines takes net in {0} and VAT in {1}. One covers advances
            // deducted on the listed invoices, the other covers earlier-period documents cancelled
            // in this period.
            A("rpt.stAdvDeducted", "دفعات مقدمة مخصومة في الفواتير المعروضة (أُقرّت مع فاتورة الدفعة): الصافي {0} — الضريبة {1}", "Advances deducted on the listed invoices (declared with the advance invoice): net {0} — VAT {1}");
            A("rpt.stCancelledEarlier", "مستندات فترات سابقة أُلغيت في هذه الفترة (قيد عكسي): الصافي {0} — الضريبة {1}", "Earlier documents cancelled in this period (reversal): net {0} — VAT {1}");
            // These lines tie the report to the VAT summary and to the ledger's sales revenue. The
            // revenue line notes that advance invoices are a liability, not revenue.
            A("rpt.stVatReconciled", "الصافي والضريبة كما في «ملخص الضريبة» لهذه الفترة (الضريبة = دفتر الأستاذ): {0} — {1}", "Net and VAT as in the «VAT summary» for this period (VAT = the ledger): {0} — {1}");
            A("rpt.stRevenue", "إيراد المبيعات في دفتر الأستاذ (فواتير الدفعات المقدمة التزام وليست إيرادًا): {0}", "Sales revenue in the ledger (advance invoices are a liability, not revenue): {0}");
            // The by-due-date view lists credit invoices only, because returns and notes have no
            // due date. Paid and open amounts are as of today, not as of the period end.
            A("rpt.stByDueNote", "حسب تاريخ الاستحقاق: الفواتير الآجلة فقط (المرتجعات والإشعارات ليس لها تاريخ استحقاق).", "By due date: credit invoices only (returns and notes have no due date).");
            A("rpt.stAsOfToday", "«المدفوع» و«المتبقي» حتى اليوم (تشمل التحصيلات والإشعارات بعد نهاية الفترة).", "«Paid» and «Open» are as of today (receipts and notes after the period are included).");
            A("rpt.stVatNote", "تقرير إداري داخلي. أرقام الإقرار الضريبي تؤخذ من «ملخص الضريبة».", "Internal management report. VAT return figures come from the «VAT summary».");
            // The commission is marked as an estimate. The payable amount comes from the
            // commission run, which leaves out documents already counted.
            A("rpt.stCommission", "عمولة المندوب التقديرية", "Estimated rep commission");
            A("rpt.stCommissionNote", "(تقديرية على المستندات المعروضة — المستحق الفعلي من تشغيل العمولات، الذي يستبعد ما سبق احتسابه)", "(estimate on the listed documents — the amount due comes from the commission run, which leaves out documents already counted)");
            A("lbl.seller", "البائع", "Seller");
            // The "any" entries are the unfiltered choices of the report's payment, user, rep,
            // shift and cost-centre filters.
            A("lbl.payModeAny", "كل طرق البيع", "Any payment");
            A("lbl.anyUser", "كل المستخدمين", "Any user");
            A("lbl.anyRep", "كل المناديب", "Any rep");
            A("lbl.anyShift", "كل الورديات", "Any shift");
            A("lbl.anyCostCenter", "كل مراكز التكلفة", "Any cost centre");
            A("lbl.kind", "النوع", "Kind");
            A("lbl.shift", "الوردية", "Shift");
            // The st.kind suffixes All, Sales, Returns and DebitNotes give the four document-kind
            // choices, matching the four rpt.stTitle variants.
            A("st.kind.All", "مبيعات ومرتجعات وإشعارات", "Sales, returns and notes");
            A("st.kind.Sales", "مبيعات فقط", "Sales only");
            A("st.kind.Returns", "مرتجعات فقط", "Returns only");
            A("st.kind.DebitNotes", "إشعارات مدينة فقط", "Debit notes only");
            A("chk.byDueDate", "حسب تاريخ الاستحقاق", "By due date");
            // The v-keys belong to the report grid viewer: row counts, search, filter, sort,
            // column choice, row height, grid lines and font.
            A("rpt.vFiltered", "مفلتر", "Filtered");
            // {0} is the number of rows shown and {1} the number of rows in all. For example, 12
            // and 40 read "12 of 40 rows".
            A("rpt.vRows", "{0} من {1} صف", "{0} of {1} rows");
            A("rpt.vRowCount", "عدد الصفوف", "Rows");
            A("lbl.vSearchIn", "بحث في", "Search in");
            A("lbl.vAllColumns", "كل الأعمدة", "All columns");
            A("btn.vFind", "بحث", "Find");
            A("btn.vFilter", "تصفية", "Filter");
            A("btn.vClear", "إلغاء التصفية", "Clear filter");
            A("btn.vSortAsc", "فرز تصاعدي", "Sort ascending");
            A("btn.vSortDesc", "فرز تنازلي", "Sort descending");
            A("btn.vColumns", "الأعمدة…", "Columns…");
            A("btn.vRowUp", "ارتفاع الصف +", "Row height +");
            A("btn.vRowDown", "ارتفاع الصف −", "Row height −");
            A("chk.vLines", "خطوط الجدول", "Grid lines");
            A("lbl.vFont", "الخط", "Font");
            A("lbl.vFontDefault", "(الافتراضي)", "(default)");
            A("btn.copySelection", "نسخ المحدد", "Copy selection");
            // The slot takes the text that was searched for and not found in the chosen column.
            A("msg.vNotFound", "لا يوجد «{0}» في العمود المختار.", "«{0}» was not found in the chosen column.");
            A("ttl.vColumns", "أعمدة التقرير", "Report columns");
            // The hint says the column choice and order are kept per user for this report.
            // btn.vDefault offers the way back.
            A("lbl.vColumnsHint", "علّم الأعمدة المطلوبة ورتّبها بالأزرار. الاختيار محفوظ لك في هذا التقرير.", "Tick the columns you want and order them with the buttons. Your choice is kept for this report.");
            A("btn.vDefault", "الافتراضي", "Default");
            // btn.up and btn.down are generic keys, kept apart from btn.altUp in the alternatives
            // editor, which has the same Arabic wording.
            A("btn.up", "لأعلى", "Up");
            A("btn.down", "لأسفل", "Down");
        }

        /// <summary>
        /// Wording for the update check made when the program opens: progress, the slow-network
        /// fallback, optional updates, the countdown before installing, and the device setting that
        /// turns it off.
        /// </summary>
        private static void LoadStartupUpdateTexts()
        {
            A("upd.startChecking", "جارٍ التحقق من التحديثات…", "Checking for updates…");
            // The slot takes the version being downloaded. upd.startOptional and
            // upd.startTriedBefore also take a version in {0}.
            A("upd.startDownloading", "جارٍ تنزيل التحديث (الإصدار {0})…", "Downloading the update (version {0})…");
            // This states the fallback: on a slow or missing network the program opens anyway and
            // the check goes on in the background after sign-in.
            A("upd.startSlow", "الشبكة بطيئة أو غير متاحة — فُتح البرنامج، والتحقق يكمل في الخلفية بعد الدخول", "The network is slow or unavailable — the program opened; the check continues in the background after sign-in");
            A("upd.startOptional", "تحديث اختياري {0}: يظهر في شريط الحالة ويُثبَّت عند إغلاق البرنامج", "Optional update {0}: shown in the status bar, installed when the program is closed");
            A("upd.startSettingOff", "التحديث التلقائي عند فتح البرنامج مُطفأ في إعدادات هذا الجهاز", "Automatic update at opening is off in this device's settings");
            // A version already tried automatically on this computer is not tried again at start.
            // It installs at close or from «Check for updates».
            A("upd.startTriedBefore", "الإصدار {0} جُرِّب تلقائيًا من قبل على هذا الجهاز — يُثبَّت عند الإغلاق أو من «التحقق من التحديثات»", "Version {0} was already tried automatically on this computer — it installs at close or from «Check for updates»");
            A("upd.later", "لاحقًا", "Later");
            // There are two countdown headings: recommended, which adds about a minute, and
            // mandatory. Both take the version in {0}. upd.countdownUac asks the user to approve
            // the system prompt.
            A("upd.countdownRecommended", "سيُحدَّث البرنامج الآن إلى الإصدار {0} (دقيقة تقريبًا) ثم يفتح تلقائيًا.", "The program will now update to version {0} (about a minute) and then open again by itself.");
            A("upd.countdownMandatory", "تحديث إلزامي: سيُحدَّث البرنامج الآن إلى الإصدار {0} ثم يفتح تلقائيًا.", "Mandatory update: the program will now update to version {0} and then open again by itself.");
            A("upd.countdownUac", "وافق على رسالة Windows التي ستظهر.", "Approve the Windows prompt that will appear.");
            // {0} takes the seconds left before the update starts. For example, 10 reads "The
            // update starts in 10 s…".
            A("upd.countdownSeconds", "يبدأ التحديث خلال {0} ثانية…", "The update starts in {0} s…");
            // This setting label covers recommended and mandatory updates at opening, which
            // matches upd.startSettingOff shown when it is off.
            A("set.autoUpdateAtStart", "تحديث تلقائي عند فتح البرنامج (الموصى به والإلزامي)", "Update automatically when the program opens (recommended and mandatory)");
        }
    }
}
