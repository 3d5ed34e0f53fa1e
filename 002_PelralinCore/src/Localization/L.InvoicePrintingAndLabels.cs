/*
 * Supplies the two-language texts for tax-invoice QR checks, printed document layouts and
 * barcode-label printing, plus a lookup helper that takes the language as an argument. In reads
 * the shared Table by key and returns the Arabic or English entry, falling back to the key itself
 * when nothing matches. LoadInvoicePrintingAndLabelTexts passes each key with its Arabic and
 * English wording to A. The calls are grouped by the screen or printout the texts serve. Key
 * prefixes set apart errors (err.), messages (msg.), labels (lbl.), buttons (btn.), forms (frm.),
 * printed captions (prt.), document titles (doc.) and template options (tpl.).
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>Translate inside a method that receives the language instead of reading L.Arabic.</summary>
        public static string In(bool arabic, string key)
        {
            string[] p;
            // A key Table lacks is not an error. The key string itself is returned, so an
            // untranslated key shows up on screen or paper as its raw name. For example, In(true,
            // "prt.unknown") gives "prt.unknown" when no such entry exists.
            if (!Table.TryGetValue(key, out p))
                return key;
            // Index 0 is treated as Arabic and index 1 as English. This matches the order of texts
            // in every call below, where Arabic comes before English.
            return arabic ? p[0] : p[1];
        }

        /// <summary>
        /// Being private, only code inside L can run it. It holds nothing but the calls, and every
        /// call passes the key first, then the Arabic text, then the English text.
        /// </summary>
        private static void LoadInvoicePrintingAndLabelTexts()
        {
            // This is the plain seller label. The wording used for the QR code is
            // lbl.legalSellerName further down.
            A("lbl.sellerName", "اسم البائع", "Seller name");

            // --- Phase-1 tax invoice (QR) ---
            A("err.qrMissing", "بيانات رمز الاستجابة السريعة غير متوفرة.", "The QR code data is missing.");
            A("err.qrSellerName", "اسم البائع النظامي مطلوب لإصدار الفاتورة الضريبية.", "The legal seller name is required to issue a tax invoice.");
            // {0} names the value in quotes, {1} is its UTF-8 byte length and {2} is the byte
            // limit, in that order in both languages. The text tells the user the value is never
            // truncated, so it only fits a path that rejects over-long values.
            A("err.qrTooLong",
              "قيمة «{0}» طولها {1} بايت بترميز UTF-8، والحد الأقصى {2} بايت. لا يتم اقتطاع القيمة؛ يرجى اختصارها.",
              "\"{0}\" is {1} bytes in UTF-8; the maximum is {2} bytes. The value is never truncated; please shorten it.");
            A("err.qrVatMissing", "الرقم الضريبي للمنشأة غير مسجل في بيانات الشركة.", "The company's VAT registration number is not set.");
            // {0} is the rejected number. The rule of 15 digits starting and ending with 3 is
            // written into the wording of both languages, so a change to that rule means editing
            // both strings.
            A("err.qrVatFormat",
              "الرقم الضريبي «{0}» غير صحيح: يجب أن يتكون من 15 رقماً يبدأ وينتهي بالرقم 3.",
              "VAT number \"{0}\" is invalid: it must be 15 digits starting and ending with 3.");
            A("err.qrTimeNotUtc",
              "وقت إصدار الفاتورة يجب أن يحوّل إلى التوقيت العالمي (UTC) قبل الترميز.",
              "The invoice issue time must be converted to UTC before encoding.");
            A("err.qrTimeInvalid", "وقت إصدار الفاتورة غير صالح.", "The invoice issue time is invalid.");
            A("err.qrNegative", "إجمالي الفاتورة والضريبة لا يمكن أن يكونا سالبين.", "The invoice total and VAT cannot be negative.");
            A("err.qrVatAboveTotal", "إجمالي الضريبة أكبر من إجمالي الفاتورة.", "The VAT total exceeds the invoice total.");
            // The single placeholder {0} takes the offending amount. The two-decimal requirement
            // is fixed in the text.
            A("err.qrAmountPrecision", "المبلغ {0} غير مقرّب إلى خانتين عشريتين.", "Amount {0} is not rounded to two decimals.");
            // This length is counted in characters, not in bytes as in err.qrTooLong. {0} is the
            // payload length and {1} is the maximum.
            A("err.qrPayloadTooLong", "حجم بيانات رمز الاستجابة {0} حرفاً، والحد الأقصى {1}.", "The QR payload is {0} characters; the maximum is {1}.");
            // The menu path is spelled out with arrow separators in each language. If the settings
            // screen moves, both versions must follow.
            A("msg.taxSettingsHint",
              "صحح ذلك من: صيانة النظام ← خيارات البرنامج ← الفاتورة الضريبية، أو أوقف إصدار الفواتير الضريبية إذا كانت المنشأة غير مسجلة في ضريبة القيمة المضافة.",
              "Fix this in System maintenance → Settings → Tax invoice, or turn tax invoices off if the business is not VAT-registered.");
            A("lbl.taxGroupSettings", "الفاتورة الضريبية (رمز الاستجابة السريعة - المرحلة الأولى)", "Tax invoice (QR code - phase 1)");
            A("lbl.taxEnabled",
              "المنشأة مسجلة في ضريبة القيمة المضافة: إصدار فاتورة ضريبية مع رمز الاستجابة السريعة",
              "VAT-registered: issue tax invoices with the QR code");
            A("lbl.legalSellerName", "الاسم النظامي للبائع (في رمز الاستجابة)", "Legal seller name (in the QR code)");
            // The text makes concrete claims to the user: five TLV fields, Base64 encoding, saved
            // data reused on reprint, and no phase-2 signing. It has to stay in step with how
            // posting and reprinting behave.
            A("msg.taxExplain",
              "عند ترحيل فاتورة المبيعات يُحفظ الاسم والرقم الضريبي ووقت الإصدار والإجماليات ورمز الاستجابة (5 حقول بترميز TLV وBase64 حسب المرحلة الأولى). إعادة الطباعة تستخدم البيانات المحفوظة. هذه الميزة لا تشمل الربط والتوقيع الخاصين بالمرحلة الثانية.",
              "When a sales invoice is posted, the seller name, VAT number, issue time, totals and QR payload (5 TLV fields, Base64, phase 1) are saved. Reprints use the saved data. Phase 2 integration and signing are not included.");

            // --- Printed documents ---
            A("lbl.activityAr", "النشاط (عربي)", "Activity (Arabic)");
            A("lbl.activityEn", "النشاط (إنجليزي)", "Activity (English)");
            A("lbl.addressEn", "العنوان (إنجليزي)", "Address (English)");
            A("lbl.printIdentity", "بيانات ترويسة المستندات المطبوعة", "Printed document header");
            // Document titles use the doc. prefix, while captions on the printed page use prt.
            A("doc.taxInvoice", "فاتورة ضريبية", "Tax Invoice");
            A("doc.simplifiedTaxInvoice", "فاتورة ضريبية مبسطة", "Simplified Tax Invoice");
            A("doc.invoice", "فاتورة", "Invoice");
            A("doc.quotation", "عرض سعر", "Quotation");
            A("prt.invoiceNo", "رقم الفاتورة", "Invoice No.");
            A("prt.docNo", "رقم المستند", "Doc No.");
            A("prt.quoteNo", "رقم العرض", "Quotation No.");
            A("prt.date", "التاريخ", "Date");
            A("prt.invoiceDate", "تاريخ الفاتورة", "Invoice date");
            A("prt.postingDate", "تاريخ القيد", "Posting date");
            A("prt.customer", "العميل", "Customer");
            A("prt.supplier", "المورد", "Supplier");
            A("prt.customerVat", "الرقم الضريبي للعميل", "Customer VAT No.");
            A("prt.mobile", "الجوال", "Mobile");
            A("prt.address", "العنوان", "Address");
            A("prt.vatNo", "الرقم الضريبي", "VAT No.");
            A("prt.crNo", "س.ت", "C.R.");
            A("prt.payment", "طريقة الدفع", "Payment");
            A("prt.reference", "المرجع", "Reference");
            A("prt.validity", "مدة العرض", "Validity");
            // {0} is the number of days. Both languages already include the "from date" phrase, so
            // only the number fills the slot.
            A("prt.validityDays", "{0} أيام من تاريخه", "{0} days from date");
            A("prt.notes", "ملاحظات", "Notes");
            A("prt.terms", "الشروط والأحكام", "Terms & conditions");
            A("prt.total", "المجموع", "Total");
            A("prt.discount", "الخصم", "Discount");
            A("prt.taxable", "الخاضع للضريبة", "Taxable amount");
            // {0} is the rate and sits just before a percent sign. An argument of 15 reads "VAT
            // 15%" in English.
            A("prt.vatPct", "القيمة المضافة {0}%", "VAT {0}%");
            A("prt.vat", "ضريبة القيمة المضافة", "VAT");
            A("prt.amount", "الصافي", "Net amount");
            // The current page comes first and the total page count second.
            A("prt.pageOf", "صفحة {0} من {1}", "Page {0} of {1}");
            A("prt.continued", "يتبع…", "Continued…");
            // prt.draft, prt.cancelled, prt.qrPending and prt.qrLegacy cover invoices that are not
            // final or cannot show a QR code. The wording separates an invoice not yet posted from
            // one issued before QR data was saved.
            A("prt.draft", "مسودة - غير صالحة كفاتورة", "DRAFT - not a valid invoice");
            A("prt.cancelled", "ملغاة", "CANCELLED");
            A("prt.qrPending", "يصدر رمز الاستجابة السريعة عند ترحيل الفاتورة", "The QR code is issued when the invoice is posted");
            A("prt.qrLegacy",
              "صدرت هذه الفاتورة قبل حفظ بيانات رمز الاستجابة السريعة (قبل الإصدار 1.3)",
              "Issued before QR data was recorded (before version 1.3)");
            A("prt.receiver", "المستلم", "Received by");
            A("prt.signature", "التوقيع", "Signature");
            A("prt.salesman", "البائع", "Salesman");
            A("prt.col.num", "م", "No");
            A("prt.col.code", "رقم الصنف", "Code no.");
            A("prt.col.item", "اسم الصنف", "Item Name");
            A("prt.col.unit", "الوحدة", "Unit");
            A("prt.col.qty", "الكمية", "Qty.");
            A("prt.col.price", "السعر", "Price");
            A("prt.col.discount", "الخصم", "Disc.");
            // Key names and captions do not line up in this column set: prt.col.net reads "Total"
            // and prt.col.total reads "Net Amount". Choose a key by its text, not by its name.
            A("prt.col.net", "الإجمالي", "Total");
            A("prt.col.vatRate", "النسبة", "VAT %");
            A("prt.col.vat", "الضريبة", "VAT");
            A("prt.col.total", "الصافي", "Net Amount");
            A("prt.col.acode", "رمز الحساب", "Account code");
            A("prt.col.account", "الحساب", "Account");
            A("prt.col.desc", "البيان", "Description");
            A("prt.col.debit", "مدين", "Debit");
            A("prt.col.credit", "دائن", "Credit");
            A("lbl.tplStyle", "النمط", "Style");
            // The tpl.style.* and tpl.qr.* keys end in a capitalised option word such as Boxed or
            // BottomLeft. A key Table lacks comes back unchanged from In, so the exact key must be
            // used.
            A("tpl.style.Boxed", "احترافي (مربعات)", "Professional (boxed)");
            A("tpl.style.Classic", "كلاسيكي", "Classic");
            A("lbl.headerFontSize", "حجم خط الترويسة", "Header font size");
            A("lbl.tableFontSize", "حجم خط الجدول", "Table font size");
            A("lbl.qrSize", "حجم رمز الاستجابة (مم)", "QR size (mm)");
            A("lbl.qrPosition", "موضع رمز الاستجابة", "QR position");
            // Only three QR positions have texts in this list: BottomLeft, BottomRight and
            // TopLeft. There is no TopRight entry.
            A("tpl.qr.BottomLeft", "أسفل اليسار", "Bottom left");
            A("tpl.qr.BottomRight", "أسفل اليمين", "Bottom right");
            A("tpl.qr.TopLeft", "أعلى اليسار", "Top left");
            A("lbl.showQr", "إظهار رمز الاستجابة السريعة (الفاتورة الضريبية)", "Show the QR code (tax invoice)");
            A("lbl.boldTable", "خط غامق لأرقام الجدول", "Bold table figures");
            A("lbl.showAmountWords", "إظهار المبلغ كتابة", "Show amount in words");
            A("lbl.bilingualHeaders", "عناوين الأعمدة بالعربية والإنجليزية", "Bilingual column headings");
            A("lbl.termsText", "الشروط / النص الختامي", "Terms / closing text");
            A("lbl.validityDays", "مدة صلاحية العرض (أيام)", "Quotation validity (days)");
            // Despite the key name, the text gives both a lower bound {0} and an upper bound {1},
            // in millimetres.
            A("err.qrSizeMin",
              "حجم رمز الاستجابة السريعة يجب أن يكون بين {0} و{1} مم حتى يمكن قراءته.",
              "The QR code size must be between {0} and {1} mm to stay readable.");
            // This message says the QR code cannot be hidden on the sales invoice layout, which
            // relates it to the lbl.showQr option above.
            A("err.qrRequired",
              "رمز الاستجابة السريعة إلزامي في الفاتورة الضريبية ولا يمكن إخفاؤه من نموذج فاتورة المبيعات.",
              "The QR code is mandatory on tax invoices and cannot be hidden on the sales invoice layout.");

            // --- Barcode labels ---
            A("btn.printLabels", "طباعة باركود", "Print barcode labels");
            A("frm.labels", "طباعة ملصقات الباركود", "Print barcode labels");
            A("lbl.tplThermal", "حراري", "Thermal");
            A("lbl.tplSheet", "ورق ملصقات", "Label sheet");
            A("lbl.labelTemplate", "نموذج الملصق", "Label template");
            A("lbl.labelKind", "نوع الطابعة", "Printer type");
            // These keys extend lbl.labelKind with a suffix, like lbl.priceType.Sale and
            // lbl.priceType.Min below. lbl.tplThermal and lbl.tplSheet are shorter captions for
            // the same two kinds.
            A("lbl.labelKind.Thermal", "حرارية (لفة)", "Thermal (roll)");
            A("lbl.labelKind.Sheet", "ورق ملصقات (A4)", "Label sheet (A4)");
            A("lbl.pageSizeMm", "مقاس الصفحة (مم)", "Page size (mm)");
            A("lbl.labelSizeMm", "مقاس الملصق (مم)", "Label size (mm)");
            A("lbl.gapsMm", "المسافات بين الملصقات (مم)", "Gaps between labels (mm)");
            A("lbl.columnsRows", "الأعمدة × الصفوف", "Columns × rows");
            A("lbl.marginsMm", "الهوامش (مم)", "Margins (mm)");
            A("lbl.showCompanyName", "اسم المنشأة", "Business name");
            A("lbl.showItemName", "اسم الصنف", "Item name");
            A("lbl.showPrice", "السعر", "Price");
            A("lbl.showVatNote", "ملاحظة الضريبة", "VAT note");
            A("lbl.priceType", "نوع السعر", "Price type");
            A("lbl.priceType.Sale", "سعر البيع", "Sale price");
            A("lbl.priceType.Min", "أدنى سعر بيع", "Minimum sale price");
            A("lbl.priceIncludesVat", "السعر المعروض شامل ضريبة القيمة المضافة", "Displayed price includes VAT");
            A("lbl.barcodeHeight", "ارتفاع الباركود (مم)", "Barcode height (mm)");
            A("lbl.moduleMm", "عرض أدق خط (مم)", "Narrow bar width (mm)");
            A("lbl.copies", "عدد النسخ", "Copies");
            A("lbl.barcode2", "الباركود", "Barcode");
            A("lbl.labelStatus", "الحالة", "Status");
            A("lbl.printBorder", "طباعة إطار الملصق", "Print label outline");
            A("lbl.priceIncVat", "السعر شامل الضريبة", "Price incl. VAT");
            A("lbl.priceExVat", "السعر غير شامل الضريبة", "Price excl. VAT");
            A("lbl.vatExempt", "معفى من الضريبة", "VAT exempt");
            A("btn.addItems", "إضافة أصناف", "Add items");
            A("btn.assignBarcode", "تعيين باركود", "Assign barcode");
            A("btn.suggestBarcode", "اقتراح رمز داخلي", "Suggest internal code");
            A("btn.removeRow", "حذف من القائمة", "Remove from list");
            A("btn.saveTemplate2", "حفظ النموذج", "Save template");
            // {0} is a label count. The English text always uses the plural "labels", whatever the
            // count.
            A("msg.labelsReady", "{0} ملصق جاهز للطباعة.", "{0} labels ready to print.");
            // {0} counts the skipped items. The text names the Assign barcode button by its
            // caption, so renaming btn.assignBarcode means updating this text in both languages.
            A("msg.labelsSkipped",
              "{0} صنف بدون باركود صالح لن يُطبع. استخدم «تعيين باركود».",
              "{0} item(s) without a valid barcode will be skipped. Use \"Assign barcode\".");
            A("msg.nothingToPrint", "لا توجد ملصقات قابلة للطباعة.", "There are no printable labels.");
            // {0} is the item name and {1} is a second value shown in parentheses. The text tells
            // the user duplicates are checked the same way as on the Items screen.
            A("msg.assignBarcodePrompt",
              "أدخل باركود الصنف «{0}» ({1}). سيُتحقق من عدم تكراره كما في شاشة المواد.",
              "Enter the barcode for \"{0}\" ({1}). It is checked for duplicates like in the Items screen.");
            A("err.noBarcode", "لا يوجد باركود محفوظ.", "No barcode is saved.");
            A("err.noBarcodeItem", "الصنف {0} «{1}» ليس له باركود محفوظ.", "Item {0} \"{1}\" has no saved barcode.");
            A("err.barcodeTooLong", "الباركود «{0}» أطول من المسموح للطباعة.", "Barcode \"{0}\" is too long to print.");
            A("err.barcodeChars",
              "الباركود «{0}» يحتوي على أحرف لا يمكن ترميزها (مسموح بالأرقام والأحرف الإنجليزية والرموز فقط).",
              "Barcode \"{0}\" contains characters that cannot be encoded (digits, English letters and symbols only).");
            // The 15 × 10 mm minimum is fixed in the wording rather than passed in. This differs
            // from err.labelNoFit, which takes its sizes as arguments.
            A("err.labelTooSmall", "مقاس الملصق صغير جداً (الحد الأدنى 15×10 مم).", "The label is too small (minimum 15 × 10 mm).");
            A("err.labelGrid", "عدد الأعمدة والصفوف غير صحيح.", "Invalid number of columns or rows.");
            // {0} × {1} is the space the labels need and {2} × {3} is the page size, all in
            // millimetres.
            A("err.labelNoFit",
              "الملصقات تحتاج {0}×{1} مم والصفحة {2}×{3} مم. عدّل المقاسات أو الهوامش أو الأعمدة.",
              "The labels need {0} × {1} mm but the page is {2} × {3} mm. Adjust sizes, margins or columns.");
            // The bar width range of 0.13 to 1 mm and the minimum height of 5 mm are written into
            // both texts. If those limits change, edit both strings.
            A("err.labelBarcodeSize",
              "عرض الخط يجب أن يكون بين 0.13 و1 مم والارتفاع 5 مم على الأقل.",
              "The bar width must be 0.13–1 mm and the height at least 5 mm.");
            // {0} is the barcode, {1} is the width it needs at the printer's resolution and {2} is
            // the width the label leaves for it, both in millimetres.
            A("err.barcodeNoFit",
              "الباركود «{0}» يحتاج {1} مم عرضاً بدقة هذه الطابعة، والملصق يتيح {2} مم.",
              "Barcode \"{0}\" needs {1} mm at this printer's resolution; the label allows {2} mm.");
        }
    }
}
