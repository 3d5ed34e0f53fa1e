/*
 * Adds the print-template texts to the same table of the partial class L, one A call per key, with
 * the Arabic text first and the English text second. Keys are grouped by prefix: cond. for when an
 * element is shown, des. for the designer, gal. for the gallery and transfer actions, lint. for
 * checks before publishing, prt2. for bands printed on the document, and err. for refused template
 * files. Several des. keys and err.tplImagesLater are also registered by
 * LoadGalleryFamilyAndFallbackTexts with other wording, so the text a screen gets depends on A and
 * on the order in which the two loaders run.
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>The print-templates screens: the designer, the gallery, the transfer
        /// screen and the print-time notices.</summary>
        private static void LoadTemplateDesignerTexts()
        {
            // ---- screen ------------------------------------------------------
            A("scr.printTransfer", "نماذج الطباعة: تصدير واستيراد", "Print templates: export and import");
            // Paired with scr.printTransfer above: the screen title and the permission text for
            // export and import share one wording.
            A("perm.print.transfer", "تصدير واستيراد نماذج الطباعة", "Export and import print templates");

            // ---- gallery ------------------------------------------------------
            A("gal.sampleShort", "مستند قصير", "Short document");

            // ---- display conditions -------------------------------------------
            A("cond.Always", "دائمًا", "Always");
            // Each cond. key labels one visibility condition. cond.Always is the unconditional
            // case, and the rest show an element only when the document meets the stated test, for
            // example cond.HasDiscount when a line carries a discount.
            A("cond.HasBuyer", "عند وجود عميل / مورد", "When there is a party");
            A("cond.IsStandard", "فاتورة ضريبية فقط", "Tax invoice only");
            A("cond.IsSimplified", "فاتورة مبسطة فقط", "Simplified invoice only");
            A("cond.IsNote", "الإشعارات فقط", "Notes only");
            A("cond.HasDiscount", "عند وجود خصم على بند", "When a line has a discount");
            A("cond.HasDocDiscount", "عند وجود خصم على المستند", "When the document has a discount");
            A("cond.MultiRate", "عند تعدد نسب الضريبة", "When several VAT rates");
            A("cond.HasNonStandardRate", "عند وجود بند غير خاضع للنسبة الأساسية", "When a line is not at the standard rate");
            A("cond.HasAdvance", "عند خصم دفعة مقدمة", "When an advance is deducted");
            A("cond.HasSupplyDate", "عند اختلاف تاريخ التوريد", "When the supply date differs");
            A("cond.HasNotes", "عند وجود ملاحظات", "When there are notes");
            A("cond.HasDueDate", "عند وجود تاريخ استحقاق", "When there is a due date");
            A("cond.IsCopy", "النسخ فقط", "Copies only");
            A("cond.IsDraft", "المسودات فقط", "Drafts only");
            A("cond.HasValue", "عند وجود قيمة", "When it has a value");
            // FirstPage and LastPage depend on the page being printed, not on the document data,
            // so they are the two conditions tied to pagination.
            A("cond.FirstPage", "الصفحة الأولى فقط", "First page only");
            A("cond.LastPage", "الصفحة الأخيرة فقط", "Last page only");

            // ---- free-position elements ---------------------------------------
            A("gal.block.PageNumber", "رقم الصفحة", "Page number");
            A("gal.block.Line", "خط", "Line");
            A("gal.block.Box", "مستطيل", "Box");

            // ---- designer -----------------------------------------------------
            A("des.locked", "🔒 لا يمكن حذف «{0}» أو إخفاؤه: حقل إلزامي في الفاتورة الضريبية (القاعدة \u2068{1}\u2069 — المصدر: {2}). يمكنك تحريكه وتنسيقه.",
                            "🔒 \"{0}\" cannot be deleted or hidden: a mandatory field of the tax invoice (rule {1} — source: {2}). You can move and restyle it.");
            // The variant ending in Nf carries the same three placeholders but words the lock as a
            // field this document must show, rather than as a tax-invoice field.
            A("des.lockedNf", "🔒 لا يمكن حذف «{0}» أو إخفاؤه: حقل يجب أن يظهر في هذا المستند (القاعدة \u2068{1}\u2069 — المصدر: {2}). يمكنك تحريكه وتنسيقه.",
                              "🔒 \"{0}\" cannot be deleted or hidden: this document must show it (rule {1} — source: {2}). You can move and restyle it.");
            A("des.advancedTip", "الوضع المتقدم يضيف: الحقول المفردة، النص الثابت، الخطوط والمستطيلات، الشعار، باركود الرقم، رقم الصفحة، وترتيب الطبقات.",
                                 "Advanced mode adds single fields, static text, lines and boxes, the logo, the number barcode, the page number and layer order.");
            // Shown when an action is tried while a drag is still in progress, and names Esc as
            // the way to end the drag.
            A("des.busy", "أكمل السحب الجاري أولًا (أو اضغط Esc).", "Finish the current drag first (or press Esc).");
            A("des.lockTipNf", "🔒 حقل يجب أن يظهر في هذا المستند — يمكن تحريكه وتنسيقه ولا يمكن حذفه أو إخفاؤه ({0})", "🔒 This document must show this field — it can be moved and restyled, not deleted or hidden ({0})");
            // Shown when the draft matches the published template, so publishing would produce no
            // new version.
            A("des.noChange", "لا يوجد تغيير للنشر — النموذج المنشور هو نفسه.", "Nothing to publish — the published template is the same.");
            // {0} lists the documents that print with this template by default; the user is asked
            // because publishing changes their printing at once.
            A("des.publishAssigned", "هذا النموذج هو الافتراضي لـ: {0}. النشر يغيّر طباعة هذه المستندات فورًا. هل تريد النشر؟", "This template is the default for: {0}. Publishing changes how these documents print right away. Publish?");
            // The {0} of des.stateLine takes des.statePublished (with its version) or
            // des.stateNone. The two texts after them begin with a space and a dash so they can be
            // appended: published version 4 with unsaved changes reads "Printing uses: published
            // version 4 — unsaved changes".
            A("des.stateLine", "الطباعة تستخدم: {0}", "Printing uses: {0}");
            A("des.statePublished", "الإصدار المنشور {0}", "published version {0}");
            A("des.stateNone", "لا يوجد إصدار منشور بعد", "no published version yet");
            A("des.stateDraft", " — توجد مسودة غير منشورة", " — an unpublished draft exists");
            A("des.stateDirty", " — تعديلات غير محفوظة", " — unsaved changes");
            // des.notDefault takes only the version; des.isDefault also takes, in {1}, what now
            // prints with the template.
            A("des.notDefault", "تم النشر (الإصدار {0}) — هذا النموذج ليس افتراضيًا بعد: اجعله الافتراضي من معرض النماذج.", "Published (version {0}) — this template is not a default yet: make it the default in the gallery.");
            A("des.isDefault", "تم النشر (الإصدار {0}) — يُطبع به الآن: {1}", "Published (version {0}) — now printing: {1}");
            // des.xRight measures from the right edge, unlike des.x, which measures from the left.
            A("des.xRight", "من اليمين (مم)", "From the right (mm)");
            A("des.paletteHint", "اسحب الكتلة إلى الصفحة أو انقر عليها مرتين أو Enter. F6 للتنقل بين الأجزاء.",
                                 "Drag a block onto the page, double-click it or press Enter. F6 moves between panes.");
            A("des.legend", "🔒 = إلزامي: يتحرك ويُنسَّق ولا يُحذف ولا يُخفى", "🔒 = mandatory: it moves and can be restyled, never deleted or hidden");
            A("des.add", "إضافة", "Add");
            // {0} is the current page and {1} the page count, so the second page of three reads
            // "Page 2 of 3 (PageUp / PageDown)".
            A("des.page", "الصفحة {0} من {1} (PageUp / PageDown)", "Page {0} of {1} (PageUp / PageDown)");

            // ---- gallery rows: a saved draft is not an update to ignore ------
            A("gal.draftExists", "يوجد لهذا النموذج مسودة محفوظة من المصمّم — افتحها في المصمّم وانشرها من هناك (لن تُحذف).",
                                 "This template has a draft saved in the designer — open it in the designer and publish from there (it is not deleted).");

            // ---- lint messages ------------------------------------------------
            A("lint.elementIds", "رقم العنصر «{0}» مكرر أو فارغ في النموذج.", "Element id \"{0}\" is repeated or empty in the template.");
            A("lint.noBinding", "عنصر من نوع {0} لا يطبع حقلًا مربوطًا.", "An element of type {0} prints no bound field.");
            A("lint.noRows", "الكتلة {0} لا تطبع حقولًا داخلها.", "Block {0} prints no fields inside it.");
            A("lint.qrBinding", "رمز الاستجابة السريعة يُطبع برمز QR فقط، لا كنص.", "The QR code prints as a QR only, never as text.");

            // ---- print-time notices (bands / modes) ----------------------------
            A("prt2.cancelledBand", "ملغى — {0}", "Cancelled — {0}");
            A("prt2.draftBandNf", "مسودة — غير مرحّل", "Draft — not posted");

            // ---- messages -----------------------------------------------------
            A("des.lockedCondition", "لا يمكن تغيير شرط ظهور حقل إلزامي ({0}) — المصدر: {1}.", "The visibility condition of a mandatory field ({0}) cannot be changed — source: {1}.");
            A("des.noElement", "العنصر غير موجود في النموذج.", "The element is not in the template.");
            A("des.advancedOnly", "«{0}» متاح في الوضع المتقدم فقط.", "\"{0}\" is available in advanced mode only.");

            // ---- element kinds --------------------------------------------------
            A("des.zorder", "ترتيب الطبقات", "Layer order");
            A("des.el.Field", "حقل مفرد", "Single field");
            A("des.el.Text", "نص ثابت", "Static text");
            A("des.el.Line", "خط", "Line");
            A("des.el.Box", "مستطيل", "Box");
            A("des.el.Image", "الشعار", "Logo");
            A("des.el.QR", "رمز الاستجابة السريعة", "QR code");
            A("des.el.Barcode", "باركود رقم المستند", "Document-number barcode");
            A("des.el.PageNumber", "رقم الصفحة", "Page number");

            // ---- lint messages (2) ------------------------------------------------
            A("lint.kindsNonFiscal", "نموذج عرض السعر أو المشتريات لا يحدد نوع فاتورة ضريبية.", "A quotation or purchase template does not claim a tax-invoice kind.");

            // ---- transfer screen ----------------------------------------------
            A("err.tplFile", "الملف ليس نموذج طباعة صالحًا (.mhtpl).", "The file is not a valid print template (.mhtpl).");
            // Separate from err.tplFile: the file has the template form, but its hash does not
            // match its content.
            A("err.tplFileHash", "ملف النموذج تالف أو عُدّل بعد تصديره (البصمة لا تطابق).", "The template file is damaged or was changed after export (hash mismatch).");
            A("err.tplImagesLater", "الملف يحتوي على صور — الصور داخل النماذج تأتي في الإصدار 3.29.1.", "The file carries images — template images arrive with version 3.29.1.");
            // Ends with a colon, so it reads as a heading for the reasons listed after it, as
            // gal.importedLint does for its findings.
            A("err.tplFileRefused", "لا يمكن استيراد هذا النموذج:", "This template cannot be imported:");
            A("tpl.imported", "نموذج مستورد", "Imported template");
            // The update notice and the two actions below it let the user view or dismiss a newer
            // gallery version without changing their own copy.
            A("gal.updateAvailable", "يوجد تحديث للنموذج الأصلي في المعرض — نسختك لم تتغير.", "The gallery has an update of the original template — your copy is unchanged.");
            A("gal.compare", "عرض النسخة الجديدة", "Show the new version");
            A("gal.ignore", "تجاهل التحديث", "Ignore the update");
            A("gal.design", "فتح في المصمّم", "Open in the designer");
            A("gal.export", "تصدير…", "Export…");
            A("gal.import", "استيراد…", "Import…");
            A("gal.exported", "تم تصدير النموذج إلى: {0}", "The template was exported to: {0}");
            // {0} is the imported template's name; imports arrive as drafts, so they still need
            // review and publishing.
            A("gal.importedDraft", "تم استيراد النموذج «{0}» كمسودة — راجعه في المصمّم ثم انشره.", "The template \"{0}\" was imported as a draft — review it in the designer, then publish it.");
            A("gal.importedLint", "ملاحظات يجب إصلاحها قبل النشر:", "Findings to fix before publishing:");
            A("gal.draftOnly", "مسودة غير منشورة", "Unpublished draft");
            // These three texts match gal.family.SalesDoc, gal.family.Quote and
            // gal.family.PurchaseDoc, which are registered under other keys.
            A("gal.familySales", "فواتير المبيعات والإشعارات", "Sales invoices and notes");
            A("gal.familyQuote", "عروض الأسعار والطلبيات", "Quotations and orders");
            A("gal.familyPurchase", "المشتريات", "Purchases");
            // In both languages the text before the pipe is the label and the text after it is the
            // *.mhtpl pattern, the usual file-dialog filter form, so a translation must keep the
            // pipe and the pattern unchanged.
            A("gal.fileFilter", "نماذج المحور (*.mhtpl)|*.mhtpl", "Mehwar templates (*.mhtpl)|*.mhtpl");

            // ---- gallery screen -----------------------------------------------------
            A("frm.designer", "مصمّم نماذج الطباعة", "Print template designer");

            // ---- designer: toolbar / menus / panes -----------------------------------
            A("des.save", "حفظ المسودة (F9)", "Save draft (F9)");
            A("des.verify", "تحقّق", "Check");
            A("des.publish", "اعتماد ونشر", "Publish");
            A("des.preview", "معاينة (F5)", "Preview (F5)");
            A("des.undo", "تراجع", "Undo");
            A("des.redo", "إعادة", "Redo");
            A("des.zoom", "تكبير", "Zoom");
            A("des.grid", "شبكة", "Grid");
            A("des.snap", "التصاق", "Snap");
            A("des.advanced", "وضع متقدم", "Advanced mode");
            A("des.align", "محاذاة", "Align");
            A("des.alignRight", "محاذاة لليمين", "Align right");
            A("des.alignLeft", "محاذاة لليسار", "Align left");
            A("des.alignTop", "محاذاة للأعلى", "Align top");
            A("des.alignBottom", "محاذاة للأسفل", "Align bottom");
            A("des.sameSize", "نفس الحجم", "Same size");
            A("des.distributeH", "توزيع أفقي", "Distribute horizontally");
            A("des.distributeV", "توزيع رأسي", "Distribute vertically");
            A("des.front", "إلى الأمام", "Bring to front");
            A("des.back", "إلى الخلف", "Send to back");
            A("des.delete", "حذف", "Delete");
            A("des.duplicate", "تكرار", "Duplicate");
            A("des.palette", "الكتل", "Blocks");
            A("des.fields", "الحقول (وضع متقدم)", "Fields (advanced mode)");
            A("des.elements", "عناصر (وضع متقدم)", "Elements (advanced mode)");
            A("des.props", "الخصائص", "Properties");
            A("des.results", "نتائج التحقّق", "Check results");
            A("des.sample", "بيانات المعاينة", "Preview data");

            // ---- designer: properties grid -------------------------------------------
            A("des.x", "من اليسار (مم)", "Left (mm)");
            A("des.y", "من أعلى الشريط (مم)", "Top (mm)");
            A("des.w", "العرض (مم)", "Width (mm)");
            A("des.h", "الارتفاع (مم)", "Height (mm)");
            A("des.font", "الخط", "Font");
            A("des.size", "حجم الخط", "Font size");
            A("des.bold", "عريض", "Bold");
            A("des.alignText", "محاذاة النص", "Text alignment");
            A("des.color", "لون النص", "Text colour");
            A("des.fill", "التعبئة", "Fill");
            // Per the English label, the border width is in tenths of a millimetre, so a value of
            // 5 means a 0.5 mm line.
            A("des.border", "الإطار (مم ×10)", "Border (0.1 mm)");
            A("des.captionAr", "التسمية بالعربي", "Arabic caption");
            A("des.captionEn", "التسمية بالإنجليزي", "English caption");
            A("des.text", "النص", "Text");
            A("des.condition", "شرط الظهور", "Show when");
            // The ☑ in the label marks the ticked rows as the fields that are shown.
            A("des.rows", "الحقول داخل الكتلة (☑ ظاهر)", "Fields in the block (☑ shown)");
            A("des.rowUp", "أعلى", "Up");
            A("des.rowDown", "أسفل", "Down");
            A("des.apply", "تطبيق", "Apply");
            A("des.template", "النموذج", "Template");
            A("des.accent", "اللون المميز", "Accent colour");
            A("des.baseSize", "حجم الخط الأساسي", "Base font size");
            A("des.language", "اللغة", "Language");
            A("des.langAr", "عربي", "Arabic");
            A("des.langArEn", "عربي + إنجليزي", "Arabic + English");

            // ---- designer: messages ----------------------------------------------------
            A("des.nothing", "اختر عنصرًا على الصفحة (أو Tab).", "Select an element on the page (or Tab).");
            A("des.lockTip", "🔒 حقل إلزامي في الفاتورة الضريبية — يمكن تحريكه وتنسيقه ولا يمكن حذفه أو إخفاؤه ({0})",
                             "🔒 Mandatory field of the tax invoice — it can be moved and restyled, not deleted or hidden ({0})");
            A("des.saved", "تم حفظ المسودة.", "The draft was saved.");
            A("des.published", "تم النشر (الإصدار {0}).", "Published (version {0}).");
            A("des.lintOk", "لا توجد أخطاء تمنع النشر.", "No error blocks publishing.");
            // {0} counts errors and {1} warnings, so 2 and 1 give "2 error(s) block publishing, 1
            // warning(s)."
            A("des.lintErrors", "{0} خطأ يمنع النشر، {1} تنبيه.", "{0} error(s) block publishing, {1} warning(s).");
            A("des.unsaved", "توجد تعديلات غير محفوظة. هل تريد حفظ المسودة قبل الإغلاق؟",
                             "There are unsaved changes. Save the draft before closing?");

            // ---- designer: bands in the model tree --------------------------------------
            A("des.band.ReportHeader", "رأس المستند", "Document header");
            A("des.band.PageHeader", "رأس كل صفحة", "Page header");
            A("des.band.LinesHeader", "فوق الجدول", "Above the table");
            A("des.band.Line", "جدول البنود", "Lines table");
            A("des.band.LinesFooter", "تحت الجدول", "Below the table");
            A("des.band.Summary", "الإجماليات", "Summary");
            A("des.band.PageFooter", "تذييل كل صفحة", "Page footer");

            // The status line: version of the last publish + designer state.
            A("des.status", "الإصدار المنشور: {0} — {1}", "Published version: {0} — {1}");
            // des.statusDraft is the text for unsaved changes and des.statusSaved the text for a
            // saved draft.
            A("des.statusDraft", "مسودة غير محفوظة", "Unsaved changes");
            A("des.statusSaved", "المسودة محفوظة", "Draft saved");
        }
    }
}
