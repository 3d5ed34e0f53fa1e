/*
 * Holds two groups of texts in Arabic and English, plus a lookup that gathers texts by key prefix.
 * Each group is added through calls to A that pass a dotted key, then the Arabic text, then the
 * English text. The first group covers reprinting posted documents and the checks that block
 * issuing a tax invoice. The second covers the print-template gallery: its permissions, printed
 * labels, template errors, the template check messages under "lint." keys, and its screen texts.
 * TextsOf reads Table and returns every string stored under any key that begins with one of the
 * given prefixes. Texts with {0}, {1} or {2} are composite format strings, and both languages of a
 * key use the same argument order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Returns one flattened list of every string held under each Table entry whose key starts
        /// with at least one of the prefixes. Because the test is Any over the prefixes, an entry
        /// matched by two prefixes is still taken only once. The result follows the order in which
        /// Table enumerates its entries. With no prefixes the list is empty, an empty-string prefix
        /// matches every key, and a null array throws from Any. For example, TextsOf("gal.block.")
        /// includes the strings of the twenty gal.block.* keys in this file.
        /// </summary>
        public static System.Collections.Generic.List<string> TextsOf(params string[] prefixes)
        {
            // StartsWith(string) uses the current culture's case-sensitive comparison and matches
            // raw text, not whole key segments. So "err.tpl" matches every key from err.tplInvalid
            // to err.tplPreviewOnly, but "err.tpl." matches none of them. Likewise "gal.sample"
            // takes gal.sample together with the three gal.sample* keys after it.
            return Table.Where(kv => prefixes.Any(p => kv.Key.StartsWith(p))).SelectMany(kv => kv.Value).ToList();
        }


        /// <summary>
        /// Texts for reprinting posted documents and for the checks that stop a tax invoice from
        /// being issued.
        /// </summary>
        private static void LoadReprintAndIssueCheckTexts()
        {
            // The scr.* and perm.* keys for the same reprint action share their wording. The
            // perm.print.reoriginal text adds that a reason is needed, and err.reoriginalReason
            // asks for that reason.
            A("scr.printReprint", "إعادة طباعة مستند مرحّل (نسخة)", "Reprint a posted document (copy)");
            A("scr.printReoriginal", "إعادة طباعة الأصل (بعد تعطل الطباعة)", "Re-print the original (after a failed print)");
            A("perm.print.reprint", "إعادة طباعة مستند مرحّل (نسخة)", "Reprint a posted document (copy)");
            A("perm.print.reoriginal", "إعادة طباعة الأصل بعد تعطل الطباعة (بسبب)", "Re-print the original after a failed print (with a reason)");
            A("err.reoriginalReason", "اكتب سبب إعادة طباعة الأصل (مثل: انحشر الورق في الطابعة).", "Enter the reason for re-printing the original (e.g. a paper jam).");
            // The messages from err.sellerAddress to err.buyerAddress each name the missing
            // content and where to complete it. err.lineDescription takes the line number as {0}.
            A("err.sellerAddress", "عنوان المنشأة غير مسجَّل: الفاتورة الضريبية لا تصدر بدون عنوان البائع (المادة 53 من اللائحة التنفيذية). أكمل العنوان الوطني في «بيانات الشركة».", "The company address is missing: a tax invoice cannot be issued without the seller's address (VAT IR Art.53). Complete the national address in the company settings.");
            A("err.lineDescription", "السطر {0} بدون وصف للسلعة أو الخدمة: الفاتورة الضريبية لا تصدر بدونه. اكتب اسم الصنف أو وصف السطر.", "Line {0} has no description of the goods or services: a tax invoice cannot be issued without it. Enter the item name or a line description.");
            A("err.buyerName", "فاتورة ضريبية (غير مبسطة) أو إشعار مرتبط بها: اسم العميل مطلوب (المادة 53(5) من اللائحة التنفيذية لنظام ضريبة القيمة المضافة). أكمل اسم العميل في بطاقته.", "Tax invoice (not simplified) or a note against one: the customer's name is required (VAT Implementing Regulation Art.53(5)). Complete the name on the customer card.");
            A("err.buyerAddress", "فاتورة ضريبية (غير مبسطة) أو إشعار مرتبط بها: عنوان العميل مطلوب (المادة 53(5) من اللائحة التنفيذية لنظام ضريبة القيمة المضافة). أكمل العنوان الوطني أو العنوان في بطاقة العميل.", "Tax invoice (not simplified) or a note against one: the customer's address is required (VAT Implementing Regulation Art.53(5)). Complete the national address or the address on the customer card.");
            // err.qrMismatch and err.totalsIdentity both tell the user that nothing was saved. So
            // the check that raises either one runs before any saving, not after.
            A("err.qrMismatch", "تعذّر إصدار الفاتورة: بيانات رمز QR لا تطابق رقم المنشأة الضريبي أو إجمالي الفاتورة. لم يُحفظ شيء — أعد المحاولة، وإن تكرر فتواصل مع الدعم.", "The invoice could not be issued: the QR data does not match the company VAT number or the invoice totals. Nothing was saved — try again; if it repeats, contact support.");
            // The placeholders follow value order, not the order they appear in the text: {0} is
            // the taxable amount, {1} the VAT and {2} the total including VAT. For example,
            // arguments 100.00, 15.00 and 116.00 read as a total of 116.00 that is not 100.00 +
            // 15.00.
            A("err.totalsIdentity", "تعذّر إصدار الفاتورة: الإجمالي شامل الضريبة ({2}) لا يساوي الخاضع للضريبة ({0}) + الضريبة ({1}). لم يُحفظ شيء — راجع السطور.", "The invoice could not be issued: the total including VAT ({2}) is not the taxable amount ({0}) + VAT ({1}). Nothing was saved — check the lines.");
            // {0} takes the number of VAT-registered customers whose card has no address.
            A("msg.customersNoAddress", "{0} عميل مسجَّل في ضريبة القيمة المضافة بدون عنوان في بطاقته: لن تصدر لهم فاتورة ضريبية (غير مبسطة) حتى يُكمَل العنوان (المادة 53(5)). أكمل العناوين من «العملاء».", "{0} VAT-registered customers have no address on their card: no tax invoice (not simplified) can be issued to them until it is completed (Art.53(5)). Complete the addresses in Customers.");
        }
        /// <summary>
        /// Texts for the print-template gallery and designer, in the same key, Arabic, English
        /// order as the loader above. They are grouped as screens and permissions, printed labels
        /// (prt2.*), template errors, check messages (lint.*), gallery screen texts (gal.*) and
        /// buttons.
        /// </summary>
        private static void LoadTemplateGalleryTexts()
        {
            // The scr.print* and perm.print.* keys come in matching pairs for design, publish, set
            // default and print with another template.
            A("scr.printDesign", "نماذج الطباعة: تعديل الحقول (مسودة)", "Print templates: edit fields (draft)");
            A("scr.printPublish", "نماذج الطباعة: نشر", "Print templates: publish");
            A("scr.printDefault", "نماذج الطباعة: تعيين الافتراضي", "Print templates: set the default");
            A("scr.printChoose", "الطباعة بنموذج آخر", "Print with another template");
            A("perm.print.design", "تعديل حقول نماذج الطباعة (مسودة)", "Edit print-template fields (draft)");
            A("perm.print.publish", "نشر نموذج طباعة", "Publish a print template");
            A("perm.print.default", "تعيين نموذج الطباعة الافتراضي", "Set the default print template");
            A("perm.print.choose", "الطباعة بنموذج آخر مرة واحدة", "Print once with another template");
            // The Arabic copy marker holds both the Arabic word and COPY, while the English text
            // holds COPY alone. {0} appears twice in the Arabic text and once in the English, and
            // each use shows the same value.
            A("prt2.copy", "نسخة {0} / COPY {0}", "COPY {0}");
            A("prt2.draftBand", "مسودة — ليست فاتورة ضريبية", "Draft — not a tax invoice");
            A("prt2.preview", "معاينة", "Preview");
            // {0} is the current page and {1} the page count, so arguments 2 and 3 give "Page 2 of
            // 3".
            A("prt2.page", "صفحة {0} من {1}", "Page {0} of {1}");
            A("prt2.total", "الإجمالي", "Total");
            A("prt2.inclVat", "المبلغ شامل ضريبة القيمة المضافة", "The amount includes VAT");
            // Of the four tax-category labels, only the standard-rate one takes a value: {0} is
            // printed before a percent sign. catZ, catE and catO take no arguments.
            A("prt2.catS", "خاضع للضريبة بالنسبة الأساسية {0}%", "Standard rate {0}%");
            A("prt2.catZ", "خاضع للضريبة بنسبة صفر", "Zero-rated");
            A("prt2.catE", "معفى من الضريبة", "Exempt");
            A("prt2.catO", "خارج نطاق الضريبة", "Out of scope");
            A("err.tplInvalid", "ملف النموذج غير صالح.", "The template file is not valid.");
            // {0} takes the template format value that was read, shown as newer than the program
            // supports.
            A("err.tplFormat", "صيغة النموذج ({0}) أحدث من هذا الإصدار من البرنامج — حدّث البرنامج أولًا.", "The template format ({0}) is newer than this program — update the program first.");
            A("err.tplNotFound", "النموذج غير موجود.", "The template was not found.");
            A("err.tplNotPublished", "النموذج لم يُنشر بعد.", "The template is not published yet.");
            A("err.tplNoDraft", "لا توجد تعديلات (مسودة) لنشرها.", "There is no draft to publish.");
            A("err.tplChangedElsewhere", "عُدّل النموذج من جهاز آخر — أغلق الشاشة وافتحها من جديد.", "The template was changed on another device — close and reopen the screen.");
            A("err.tplFamilyChange", "لا يمكن تغيير نوع النموذج أو مقاس الورق في نسخة جديدة.", "A new version cannot change the template family or paper.");
            A("err.tplVersionUsed", "هذه النسخة طُبع بها مستند — لا تُحذف.", "A document was printed with this version — it cannot be deleted.");
            A("err.tplPublishedImmutable", "النسخة المنشورة لا تُعدّل ولا تُحذف.", "A published version is never changed or deleted.");
            A("err.tplRollOnReceipt", "هذا نموذج إيصال (80 مم): يُعيَّن لطباعة الإيصال فقط.", "This is a receipt (80 mm) template: assign it to receipt printing only.");
            A("err.tplA4OnDoc", "هذا نموذج A4: يُعيَّن لطباعة A4 فقط.", "This is an A4 template: assign it to A4 printing only.");
            // {0} names the template and {2} the document type. {1} names what the template does
            // not print for that type.
            A("err.tplNotClaimed", "النموذج «{0}» لا يطبع {1} لنوع المستند {2}.", "Template «{0}» does not print {1} for document type {2}.");
            A("err.tplNeedsReview", "نموذج الطباعة يحتاج مراجعة بعد تحديث قواعد الطباعة.", "The print template needs a review after the print rules changed.");
            // Ends with a colon, so it reads as a heading for the check messages placed after it.
            A("err.tplLint", "لا يمكن نشر النموذج — الحقول الإلزامية للفاتورة الضريبية غير مكتملة:", "The template cannot be published — mandatory tax-invoice content is incomplete:");
            A("err.tplPreviewOnly", "هذه معاينة للعرض فقط — لا تُطبع ولا تُصدَّر.", "This is a preview with an unpublished template — it cannot be printed or exported.");
            // The tpl.kind* texts name the invoice kinds: standard only, simplified only, or both.
            A("tpl.kindStandard", "فاتورة ضريبية", "Tax invoice");
            A("tpl.kindSimplified", "فاتورة ضريبية مبسطة", "Simplified tax invoice");
            A("tpl.kindAny", "الفاتورة الضريبية والمبسطة", "Tax and simplified invoices");
            A("msg.tplNeedsReview", "نماذج طباعة تحتاج مراجعة (تُطبع الآن بالنموذج القياسي): {0}. افتح «معرض نماذج الطباعة» واعتمدها من جديد.", "Print templates need a review (printing with the standard layout meanwhile): {0}. Open the print-template gallery and publish them again.");
            A("msg.tplFallback", "طُبع المستند بالنموذج القياسي لأن نموذج الطباعة المختار به مشكلة ({0}). أبلغ المسؤول.", "The document was printed with the standard layout because the chosen template has a problem ({0}). Tell the administrator.");
            // The lint.* texts are the template check messages. Those with «{0}» quote the
            // offending value, such as the unsupported family name here or the paper name in
            // lint.paper.
            A("lint.family", "نوع النماذج «{0}» غير مدعوم في هذا الإصدار (المرحلة الحالية: فواتير المبيعات والإشعارات).", "Template family «{0}» is not supported in this version (current stage: sales invoices and notes).");
            A("lint.paper", "مقاس الورق «{0}» غير مدعوم في هذا الإصدار (A4 و 80 مم).", "Paper «{0}» is not supported in this version (A4 and 80 mm).");
            A("lint.kinds", "حدد نوع الفاتورة التي يطبعها النموذج (ضريبية / مبسطة).", "Choose the invoice kinds the template prints (standard / simplified).");
            A("lint.docTypes", "حدد المستندات التي يطبعها النموذج (فاتورة، إشعار دائن، إشعار مدين).", "Choose the documents the template prints (invoice, credit note, debit note).");
            A("lint.language", "الفاتورة الضريبية تُطبع بالعربية (الإنجليزية إضافة فقط).", "A tax invoice prints in Arabic (English is an addition only).");
            A("lint.digits", "الأرقام الهندية تأتي في إصدار لاحق — استخدم الأرقام اللاتينية.", "Hindi digits come in a later version — use Latin digits.");
            A("lint.font", "الخط «{0}» غير مسموح (استخدم خطًا عربيًا من خطوط ويندوز).", "Font «{0}» is not allowed (use an Arabic-capable Windows font).");
            A("lint.fontsMany", "أكثر من خطين في النموذج.", "More than two fonts in the template.");
            A("lint.colour", "لون غير صالح: {0}", "Invalid colour: {0}");
            // The millimetre limits in lint.margins and lint.rollWidth are written into the texts,
            // not passed as arguments.
            A("lint.margins", "هامش أعلى / أسفل الصفحة أقل من 7 مم (مكان علامة النسخة ورقم الصفحة).", "Top / bottom margin under 7 mm (room for the copy marker and page number).");
            A("lint.rollWidth", "المحتوى أعرض من عرض الطباعة في الإيصال (72 مم).", "The content is wider than the receipt's printable width (72 mm).");
            A("lint.bandType", "نوع شريط غير معروف: {0}", "Unknown band type: {0}");
            A("lint.bandIds", "معرّفات الأشرطة مكررة.", "Duplicate band ids.");
            // {0} in lint.noBand, lint.elementType and lint.geometry identifies the element or
            // type concerned.
            A("lint.noBand", "العنصر {0} في شريط غير موجود.", "Element {0} is in a band that does not exist.");
            A("lint.elementType", "نوع عنصر غير معروف: {0}", "Unknown element type: {0}");
            A("lint.blockKind", "نوع كتلة غير معروف: {0}", "Unknown block kind: {0}");
            A("lint.tableBand", "جدول السطور يوضع في شريط السطور.", "The lines table belongs in the lines band.");
            A("lint.lineBandOnly", "شريط السطور يحتوي جدول السطور فقط.", "The lines band holds only the lines table.");
            A("lint.oneTable", "جدول سطور واحد فقط في النموذج.", "Only one lines table per template.");
            A("lint.geometry", "موضع أو مقاس غير صالح للعنصر {0}.", "Invalid position or size of element {0}.");
            A("lint.condition", "شرط ظهور غير معروف: {0}", "Unknown visibility condition: {0}");
            A("lint.fiscalBinding", "الحقل «{0}» خاص بالفاتورة الضريبية ولا يوضع في هذا النوع من النماذج.", "Field «{0}» belongs to tax invoices and cannot be used in this template family.");
            A("lint.binding", "حقل غير معروف: {0}", "Unknown field: {0}");
            A("lint.otherEdition", "الحقل «{0}» من نسخة أخرى من البرنامج.", "Field «{0}» belongs to another edition.");
            A("lint.image", "الصور مربوطة بشعار المنشأة فقط (لا مسارات ملفات خارجية).", "Images are bound to the company logo only (no external file paths).");
            A("lint.barcode", "الباركود يطبع رقم المستند فقط (Code 128).", "The barcode prints the document number only (Code 128).");
            // {0} takes the minimum QR size in millimetres. The 10 mm distance in lint.qrNear is
            // fixed in its text.
            A("lint.qrSize", "رمز QR أصغر من {0} مم.", "The QR code is smaller than {0} mm.");
            A("lint.qrStyle", "رمز QR يُطبع أسود على أبيض بدون تنسيق.", "The QR code prints black on white without styling.");
            A("lint.qrQuiet", "عنصر ({0}) داخل المساحة البيضاء حول رمز QR.", "An element ({0}) is inside the quiet zone of the QR code.");
            A("lint.qrNear", "صورة قريبة من رمز QR (أقل من 10 مم).", "An image is within 10 mm of the QR code.");
            // lint.staticAmount, lint.typedTitle and lint.approvalClaim each quote the offending
            // static text as {0}.
            A("lint.staticAmount", "نص ثابت فيه نسبة أو مبلغ «{0}» — النسب والمبالغ حقول مربوطة فقط.", "Static text with a rate or amount «{0}» — rates and amounts are bound fields only.");
            A("lint.typedTitle", "عنوان الفاتورة مكتوب كنص ثابت «{0}» — العنوان حقل مربوط بنوع الفاتورة.", "The invoice title is typed as static text «{0}» — the title is bound to the invoice kind.");
            // Takes three values: {0} the mandatory field, {1} the caption found and {2} the
            // allowed captions.
            A("lint.caption", "عنوان الحقل الإلزامي {0} «{1}» غير مسموح؛ المسموح: {2}", "Caption of mandatory field {0} «{1}» is not allowed; allowed: {2}");
            // Uses {0} and {2} and leaves out {1}, so it can be formatted from the same
            // three-value argument list as lint.caption. Composite formatting does not require
            // every index to appear.
            A("lint.captionMissing", "الحقل الإلزامي {0} يحتاج عنوانًا؛ المسموح: {2}", "Mandatory field {0} needs a caption; allowed: {2}");
            A("lint.conditionalLock", "كتلة تحتوي حقلًا إلزاميًا لا تأخذ شرط ظهور ({0}).", "A block holding a mandatory field cannot have a visibility condition ({0}).");
            // {0} names the content and {1} the sample it was checked against. lint.clipped takes
            // the same pair.
            A("lint.missing", "حقل إلزامي غير مطبوع: {0} (عينة {1})", "Mandatory content not printed: {0} (sample {1})");
            A("lint.clipped", "النص لا يتسع ويُقص: {0} (عينة {1})", "The text does not fit and is clipped: {0} (sample {1})");
            // {0} names the mandatory field and {1} the minimum font size in points. lint.offPage
            // through lint.contrastImage also take the field as {0}, and lint.covered adds the
            // covering element as {1}.
            A("lint.minFont", "خط الحقل الإلزامي {0} أصغر من {1} نقطة.", "The font of mandatory field {0} is under {1} pt.");
            A("lint.offPage", "الحقل الإلزامي {0} خارج الصفحة.", "Mandatory field {0} is off the page.");
            A("lint.covered", "الحقل الإلزامي {0} مغطّى بعنصر آخر ({1}).", "Mandatory field {0} is covered by another element ({1}).");
            A("lint.contrast", "تباين ضعيف للحقل الإلزامي {0} مع الخلفية.", "Low contrast of mandatory field {0} against its background.");
            A("lint.contrastImage", "الحقل الإلزامي {0} فوق صورة.", "Mandatory field {0} is over an image.");
            A("lint.layout", "مشكلة في التنسيق: {0}", "Layout problem: {0}");
            A("lint.narrowTable", "جدول السطور أضيق من 60% من الصفحة.", "The lines table is narrower than 60% of the page.");
            A("lint.approvalClaim", "نص يوحي باعتماد أو موافقة جهة رسمية «{0}» — غير مسموح على الفاتورة.", "Text that suggests an official approval «{0}» is not allowed on an invoice.");
            A("lint.copyCondition", "علامة «نسخة» و«مسودة» يرسمها البرنامج نفسه — لا يأخذ عنصر في الفاتورة الضريبية شرط «نسخة» أو «مسودة».", "The copy and draft markers are drawn by the program — an element of a tax invoice cannot use the «copy» or «draft» condition.");
            // {0} takes the count of further notes, as a tail after the notes already shown.
            A("lint.more", "… و{0} ملاحظة أخرى.", "… and {0} more.");
            A("mnu.printGallery", "معرض ومصمّم نماذج الطباعة", "Print template gallery and designer");
            A("frm.printGallery", "معرض نماذج الطباعة", "Print template gallery");
            A("gal.gallery", "المعرض", "Gallery");
            A("gal.mine", "نماذجي", "My templates");
            A("gal.fields", "الحقول — فعّل / عطّل", "Fields — on / off");
            A("gal.use", "استخدم هذا النموذج", "Use this template");
            A("gal.publish", "نشر", "Publish");
            A("gal.discard", "تجاهل التعديلات", "Discard changes");
            A("gal.setDefault", "اجعله الافتراضي…", "Make it the default…");
            A("gal.removeDefault", "رجوع للنموذج القياسي", "Back to the standard layout");
            A("gal.preview", "معاينة كبيرة", "Large preview");
            A("gal.sample", "عينة:", "Sample:");
            A("gal.sampleStandard", "فاتورة ضريبية", "Tax invoice");
            A("gal.sampleSimplified", "فاتورة مبسطة", "Simplified invoice");
            A("gal.sampleNote", "إشعار دائن", "Credit note");
            A("gal.sampleLong", "60 سطرًا", "60 lines");
            // {0} fills the brackets after the lock sign. gal.lockedRow puts whatever text it gets
            // as {0} after the same sign in both languages.
            A("gal.locked", "🔒 حقل إلزامي في هذا النوع من الفواتير — لا يمكن إخفاؤه (القاعدة {0})", "🔒 Mandatory on a tax invoice — can be styled, cannot be removed or hidden ({0})");
            A("gal.lockedRow", "🔒 {0}", "🔒 {0}");
            A("gal.draft", "تعديلات غير منشورة", "Unpublished changes");
            // {0} is the published version number, and gal.assigned takes as {0} what the template
            // is the default for.
            A("gal.published", "منشور — النسخة {0}", "Published — version {0}");
            A("gal.assigned", "الافتراضي: {0}", "Default: {0}");
            A("gal.notAssigned", "ليس افتراضيًا لأي مستند", "Not the default of any document");
            A("gal.nameCopy", "اسم النموذج", "Template name");
            // In gal.used, {0} is the template name. In gal.defaultOk, {0} names the documents
            // that now print with the template.
            A("gal.used", "تم إنشاء «{0}» ونشره. عيّنه افتراضيًا ليُطبع به.", "«{0}» was created and published. Make it the default to print with it.");
            A("gal.publishedOk", "تم نشر النسخة الجديدة.", "The new version is published.");
            A("gal.defaultOk", "تم التعيين: تطبع {0} الآن بهذا النموذج مباشرة.", "Done: {0} now print with this template straight away.");
            A("gal.removedOk", "تم الرجوع للنموذج القياسي.", "Back to the standard layout.");
            A("gal.scope", "على:", "For:");
            // gal.scopeCompany and gal.scopeDevice are the two choices shown after gal.scope.
            A("gal.scopeCompany", "كل الأجهزة (الشركة)", "All devices (company)");
            A("gal.scopeDevice", "هذا الجهاز فقط", "This device only");
            A("gal.kind", "نوع الفاتورة:", "Invoice kind:");
            A("gal.kindBoth", "الضريبية والمبسطة", "Standard and simplified");
            A("gal.docs", "المستندات:", "Documents:");
            A("gal.docsAll", "الفاتورة والإشعارات", "Invoice and notes");
            // gal.channelDoc and gal.channelReceipt name the two printing channels that
            // err.tplA4OnDoc and err.tplRollOnReceipt keep apart.
            A("gal.channelDoc", "طباعة A4", "A4 printing");
            A("gal.channelReceipt", "طباعة الإيصال 80 مم", "80 mm receipt printing");
            A("gal.noPreview", "لا يمكن عرض المعاينة: {0}", "The preview cannot be shown: {0}");
            A("gal.legacy", "القياسي (الحالي)", "Standard (current)");
            // The hint lists the gallery steps in order. The Arabic text uses the arrow ← to match
            // right-to-left reading, where the English uses →.
            A("gal.hint", "اختر نموذجًا من المعرض ← «استخدم هذا النموذج» ← فعّل أو عطّل الحقول أو «فتح في المصمّم» للسحب والإفلات ← «نشر» ← «اجعله الافتراضي». الحقول 🔒 إلزامية ولا تُخفى.", "Pick a gallery template → «Use this template» → tick fields on / off or «Open in the designer» to drag and drop → «Publish» → «Make it the default». 🔒 fields are mandatory and cannot be hidden.");
            // The gal.block.* keys end in block names such as Logo or LinesTable, so a key can be
            // built by appending a block name to "gal.block.". A block name with no key here has
            // no text in this file.
            A("gal.block.Logo", "الشعار", "Logo");
            A("gal.block.Title", "العنوان", "Title");
            A("gal.block.Seller", "البائع", "Seller");
            A("gal.block.Buyer", "المشتري", "Buyer");
            A("gal.block.DocInfo", "بيانات المستند", "Document info");
            A("gal.block.LinesTable", "جدول الأصناف", "Lines table");
            A("gal.block.Totals", "الإجماليات", "Totals");
            A("gal.block.Payment", "الدفع", "Payment");
            A("gal.block.QR", "رمز QR", "QR code");
            A("gal.block.AmountWords", "المبلغ كتابةً", "Amount in words");
            A("gal.block.TaxTreatment", "المعاملة الضريبية", "Tax treatment");
            A("gal.block.TaxSummary", "ملخص الضريبة", "VAT summary");
            A("gal.block.Legend", "شريط بيانات الضريبة", "Tax details strip");
            A("gal.block.Notes", "الملاحظات", "Notes");
            A("gal.block.Terms", "الشروط", "Terms");
            A("gal.block.FooterText", "التذييل", "Footer");
            A("gal.block.Field", "حقل", "Field");
            A("gal.block.Text", "نص", "Text");
            A("gal.block.Image", "صورة", "Image");
            A("gal.block.Barcode", "باركود", "Barcode");
            A("gal.copyFirst", "انسخ النموذج أولًا بزر «استخدم هذا النموذج» ثم فعّل أو عطّل الحقول.", "Copy the template first with «Use this template», then tick fields on or off.");
            A("gal.notDefault", "هذا النموذج ليس افتراضيًا لهذه المستندات.", "This template is not the default of these documents.");
            // {0} is the name of the current default template that the new one replaces.
            A("gal.replaces", "سيحل محل النموذج «{0}» الافتراضي الحالي لهذه المستندات. متابعة؟", "It replaces «{0}», the current default of these documents. Continue?");
            A("gal.makeDefaultNow", "اجعله الافتراضي الآن؟", "Make it the default now?");
            // The two button texts carry the same wording as scr.printChoose and frm.printGallery,
            // each followed by an ellipsis.
            A("btn.printWithTemplate", "طباعة بنموذج آخر…", "Print with another template…");
            A("btn.templateGallery", "معرض نماذج الطباعة…", "Print template gallery…");
        }
    }
}
