/*
 * Three static methods of the partial class L each make a fixed run of calls to A. Every call
 * passes a dotted key, then an Arabic text, then its English counterpart. The first method covers
 * saving, versions, choosing who uses a template, and formatting in the print template designer
 * and its gallery. The second covers pictures placed in templates, hints for slips, and lint
 * findings. The third covers report print looks, customer and supplier statements, and paper
 * sizes. The methods take no arguments and keep no state, and many texts carry numbered slots such
 * as {0} or are fragments that read as tails of another text.
 */
using System;

namespace Pelralin.Core.Localization {
    public static partial class L {
        /// <summary>
        /// Keys are grouped by prefix. The des. texts speak of the designer screen, gal. of the
        /// template gallery and lay. of the original layout settings. Keys with other prefixes,
        /// such as cond., err., btn. and prt., are mixed in, so the prefix alone does not tell
        /// which method holds a key.
        /// </summary>
        static void LoadDesignerSavingTexts() {
            // Shortcut hints such as Ctrl+S are written inside both strings rather than added
            // separately, so changing a shortcut means editing the Arabic and the English text
            // alike.
            A("des.save", "حفظ (Ctrl+S)", "Save (Ctrl+S)");
            A("des.rows", "الحقول (☑ ظاهر)", "Fields (☑ shown)");
            // Screen and command names are quoted with « » in both languages. «Original layout»
            // here matches the text of gal.original further down.
            A("lay.originalNote", "إعدادات «الشكل الأصلي»: بيها يُطبع أي مستند ما اتختارلوش نموذج.",
                "Settings of «Original layout»: used for any document with no template chosen.");
            A("des.saveAs", "حفظ باسم…", "Save as…");
            A("des.history", "النسخ السابقة…", "Previous versions…");
            A("des.more", "المزيد ▾", "More ▾");
            A("des.discardKept", "تجاهل التعديلات التي لم تُحفظ", "Discard the unsaved changes");
            A("des.saveAsName", "اسم النموذج الجديد:", "Name of the new template:");
            A("des.noChange", "لا يوجد تغيير للحفظ.", "Nothing to save.");
            // Both languages hold only the slot {0}, so the whole visible line is whatever value
            // fills it. The des.stateDraft and des.stateDirty texts below open with a space and a
            // dash, so they read as tails joined to a line, e.g. "Printing with version 3 —
            // unsaved changes".
            A("des.stateLine", "{0}", "{0}");
            A("des.statePublished", "يُطبع الآن بالنسخة {0}", "Printing with version {0}");
            A("des.stateNone", "لم يُحفظ بعد", "Not saved yet");
            A("des.stateDraft", " — توجد تعديلات محفوظة لم تُطبَّق (اضغط «حفظ»)",
                " — kept changes not applied yet (press «Save»)");
            A("des.stateDirty", " — تعديلات لم تُحفظ", " — unsaved changes");
            A("des.statusSaved", "هذه تعديلاتك التي لم تُحفظ من آخر مرة — اضغط «حفظ» لتطبيقها، أو «المزيد ← تجاهل التعديلات التي لم تُحفظ».",
                "These are your unsaved changes from last time — press «Save» to apply them, or «More → Discard the unsaved changes».");
            // This text has two slots. {0} sits after the word version and {1} after the colon.
            // With {0} = 4 the English reads "Saved — now printing with version 4: " followed by
            // the {1} value.
            A("des.savedUsed", "تم الحفظ — يُطبع الآن بالنسخة {0}: {1}", "Saved — now printing with version {0}: {1}");
            A("des.savedNotUsed", "تم الحفظ (النسخة {0}). لم يُختَر لأي مستند بعد: اختر «يُستخدم لـ» عند الحفظ، أو «استخدم هذا النموذج» في المعرض.",
                "Saved (version {0}). Not used by any document yet: choose «Used for» when saving, or «Use this template» in the gallery.");
            A("des.savedKeptRight", "حُفظت تعديلاتك، وتطبيقها على الطباعة يحتاج صلاحية «اعتماد نماذج الطباعة».",
                "Your changes are kept; applying them to printing needs the «approve print templates» right.");
            // The text ends with a colon, so it reads as the header of a list of findings placed
            // after it; the English wording says each line of that list can be clicked.
            A("des.savedKeptCheck", "حُفظت تعديلاتك، ولا يمكن تطبيقها على الطباعة قبل إصلاح ما يلي (انقر على السطر لتحديد العنصر):",
                "Your changes are kept; they cannot be applied to printing before fixing the following (click a line to select the element):");
            A("des.savedAs", "تم إنشاء النموذج «{0}» — أنت الآن تعدّله.", "Template «{0}» created — you are now editing it.");
            A("des.useTitle", "يُستخدم هذا النموذج لـ", "Use this template for");
            // These five des.use* texts word the choices of who uses a saved template: all
            // devices, this device, only the current user, unchanged, or saved without use. In
            // des.useUser, the {0} slot sits in parentheses after "Only me".
            A("des.useCompany", "كل الأجهزة", "All devices");
            A("des.useDevice", "هذا الجهاز فقط", "This device only");
            A("des.useUser", "أنا فقط ({0})", "Only me ({0})");
            A("des.useKeep", "كما هو الآن", "As it is now");
            A("des.useNone", "احفظه فقط ولا تستخدمه الآن", "Save only, do not use it yet");
            A("des.useReplaces", "سيحل محل «{0}».", "It replaces «{0}».");
            A("des.useHint", "لكل المستندات التي يطبعها هذا النموذج ({0}).", "For every document this template prints ({0}).");
            A("des.historyTitle", "النسخ السابقة", "Previous versions");
            // The row carries three slots joined by dashes. des.historyNow below starts with two
            // spaces and an arrow, so on its own it reads as a marker written after a row.
            A("des.historyRow", "النسخة {0} — {1} — {2}", "Version {0} — {1} — {2}");
            A("des.historyNow", "  ← يُطبع بها الآن", "  ← printing now");
            A("des.restore", "رجوع لهذه النسخة", "Go back to this version");
            // Slot {1} sits right after the closing period with no space. The
            // des.restoreDropsEdits text opens with a space, so putting it in the slot gives
            // "...no version is deleted). Your unsaved changes will be discarded. Continue?".
            A("des.restoreAsk", "سيُطبع بالنسخة {0} من الآن (تُحفظ كنسخة جديدة ولا تُحذف أي نسخة).{1} متابعة؟",
                "Version {0} will print from now (saved as a new version; no version is deleted).{1} Continue?");
            A("des.restoreDropsEdits", " ستُلغى تعديلاتك التي لم تُحفظ.", " Your unsaved changes will be discarded.");
            A("des.restored", "رجعنا للنسخة {0} — يُطبع الآن بالنسخة {1}.", "Back to version {0} — now printing with version {1}.");
            A("des.realDoc", "المعاينة على المستند {0} بأرقامه الحقيقية — لا يتغير فيه أي شيء.",
                "Previewing document {0} with its real figures — nothing in it changes.");
            A("des.realDocSample", "المستند الحقيقي", "The real document");
            A("des.qrMoveOnly", "يمكنك تحريكه أو تكبيره فقط", "you can only move or enlarge it");
            // The Arabic text wraps {0} in U+2068 and U+2069, the Unicode first-strong-isolate and
            // pop-directional-isolate marks. These keep the direction of whatever fills the slot
            // apart from the right-to-left text around it. The English text does not need them.
            A("des.lockedQr", "🔒 الـ QR إلزامي في الفاتورة الضريبية — يمكنك تحريكه أو تكبيره فقط، ولا يُحذف ولا يُخفى (القاعدة \u2068{0}\u2069 — المصدر: {1}).",
                "🔒 The QR is mandatory on the tax invoice — you can only move or enlarge it; it is never deleted or hidden (rule {0} — source: {1}).");
            // {0} is a length in millimetres in both languages. The same wording "you can only
            // move or enlarge it" also appears in des.qrMoveOnly and des.lockedQr, so edits to
            // that phrase should cover all three.
            A("des.qrMin", "🔒 الـ QR لا يصغر عن {0} مم حتى يُقرأ بالجوال — يمكنك تحريكه أو تكبيره فقط.",
                "🔒 The QR cannot be smaller than {0} mm so phones can read it — you can only move or enlarge it.");
            A("des.pinned", "🔒 هذا العنصر مقفول المكان — افتح القفل بزر الفأرة الأيمن ← «فتح القفل» ثم حرّكه.",
                "🔒 This element is locked in place — right-click → «Unlock», then move it.");
            // The minimum column width comes in through the slot, while des.rowHeightRange below
            // writes its range 0 to 30 into the text itself. That text and des.rowHeight, where 0
            // means height by the text, must therefore be edited by hand if the range is worded
            // differently.
            A("des.colMin", "لا يقل عرض العمود عن {0} مم.", "A column is at least {0} mm wide.");
            A("des.rowHeightRange", "ارتفاع السطر من 0 إلى 30 مم.", "The row height is 0 to 30 mm.");
            A("des.stampText", "الختم والتوقيع", "Stamp and signature");
            A("des.noFamily", "هذا النوع من المستندات لا يُصمَّم من «تصميم نماذج الطباعة» بعد — يُطبع بالشكل الأصلي.",
                "This kind of document is not designed in «Print template designer» yet — it prints with the original layout.");
            // Although it sits among the designer texts, this key uses the cond. prefix, and its
            // only text is the word Hidden.
            A("cond.Never", "مخفي", "Hidden");
            A("des.fmtFont", "الخط", "Font");
            A("des.fmtSize", "حجم الخط", "Font size");
            A("des.fmtBold", "عريض (Ctrl+B)", "Bold (Ctrl+B)");
            A("des.fmtColor", "لون النص", "Text colour");
            A("des.fmtFill", "لون الخلفية", "Background colour");
            A("des.fmtNoFill", "بلا خلفية", "No background");
            A("des.fmtRight", "محاذاة النص لليمين", "Align text right");
            A("des.fmtCenter", "توسيط النص", "Centre text");
            A("des.fmtLeft", "محاذاة النص لليسار", "Align text left");
            A("des.fmtBorder", "إطار حول العنصر", "Frame around the element");
            A("des.fmtNone", "اختر عنصرًا على الورقة لتنسيقه", "Select an element on the page to format it");
            // The des.m* texts are context-menu commands. Those with a key or mouse action show it
            // in parentheses in both languages, e.g. Delete (Delete) and Edit the text
            // (double-click).
            A("des.mCopy", "نسخ (Ctrl+C)", "Copy (Ctrl+C)");
            A("des.mPaste", "لصق (Ctrl+V)", "Paste (Ctrl+V)");
            A("des.mDuplicate", "تكرار (Ctrl+D)", "Duplicate (Ctrl+D)");
            A("des.mDelete", "حذف (Delete)", "Delete (Delete)");
            A("des.mFront", "إلى الأمام", "Bring to front");
            A("des.mBack", "إلى الخلف", "Send to back");
            A("des.mAlign", "محاذاة العناصر المحددة", "Align the selected elements");
            A("des.alignCenterH", "توسيط أفقي", "Centre horizontally");
            A("des.alignCenterV", "توسيط رأسي", "Centre vertically");
            A("des.mLock", "قفل المكان", "Lock in place");
            A("des.mUnlock", "فتح القفل", "Unlock");
            A("des.mHide", "إخفاء من الطباعة", "Hide from printing");
            A("des.mShow", "إظهار في الطباعة", "Show in printing");
            A("des.mEditText", "تعديل النص (نقرتان)", "Edit the text (double-click)");
            A("des.mColumns", "أعمدة الجدول", "Table columns");
            // {0} sits inside « », so the column name given in the slot appears quoted in the menu
            // text.
            A("des.mColCaption", "عنوان العمود «{0}»…", "Column title «{0}»…");
            A("des.mTableLook", "شكل الجدول…", "Table look…");
            A("des.colCaptionTitle", "عنوان العمود", "Column title");
            A("des.tableLookTitle", "شكل الجدول", "Table look");
            A("des.rowHeight", "ارتفاع السطر (مم، 0 = حسب النص)", "Row height (mm, 0 = by the text)");
            A("des.stripe", "لون الأسطر المتبادلة", "Alternate row colour");
            A("des.el.Stamp", "خانة ختم وتوقيع", "Stamp and signature box");
            A("des.advancedTip", "الوضع المتقدم يضيف: الحقول المفردة، الشعار كعنصر مستقل، وباركود رقم المستند.",
                "Advanced mode adds single fields, the logo as its own element and the document-number barcode.");
            // The English and Arabic give the same three page actions in the same order:
            // double-click to edit text, right-click for commands, drag a column border to resize.
            A("des.paletteHint", "اسحب إلى الورقة أو انقر مرتين. على الورقة: نقرتان على النص لتعديله، زر الفأرة الأيمن لكل الأوامر، اسحب حدود أعمدة الجدول لتغيير عرضها.",
                "Drag onto the page or double-click. On the page: double-click a text to edit it, right-click for every command, drag a table column border to resize it.");
            A("des.rulerTip", "المسطرة بالمليمتر", "Ruler in millimetres");
            // The words of gal.original are the name that texts such as lay.originalNote,
            // gal.hint, des.noFamily, gal.removedOk and msg.tplFallback quote as «Original
            // layout». Renaming it here leaves those quotes unchanged.
            A("gal.original", "الشكل الأصلي", "Original layout");
            A("gal.originalNode", "الشكل الأصلي (الافتراضي)", "Original layout (default)");
            A("gal.originalDesc", "الشكل الذي يُطبع به أي مستند لم تختر له نموذجًا. إعداداته هنا، ومنه «حوّل إلى المصمّم» لتعديله بالسحب والإفلات.",
                "The layout every document prints with until you choose a template. Its settings are here; «Convert to the designer» edits it by drag and drop.");
            A("gal.ready", "نماذج جاهزة", "Ready templates");
            A("gal.mine", "نماذجي", "My templates");
            A("gal.use", "استخدم هذا النموذج…", "Use this template…");
            A("gal.removeDefault", "إيقاف استخدامه", "Stop using it");
            A("gal.more", "المزيد ▾", "More ▾");
            A("gal.hint", "اختر نموذجًا ← «فتح في المصمّم» (أو نقرتان) لتعديله، أو «استخدم هذا النموذج» ليُطبع به كما هو. «الشكل الأصلي» يبقى الافتراضي حتى تختار.",
                "Choose a template → «Open in the designer» (or double-click) to edit it, or «Use this template» to print with it as it is. The «Original layout» stays the default until you choose.");
            // Two slots: {0} is quoted in « » after "Done" and {1} follows the colon. gal.usedNot
            // below reuses the same quoted {0} form for the case where the template is not used.
            A("gal.used", "تم «{0}» — يُطبع به الآن: {1}", "Done «{0}» — now printing: {1}");
            A("gal.usedNot", "تم إنشاء «{0}» في «نماذجي» (لم يُستخدم بعد).", "«{0}» was added to «My templates» (not used yet).");
            A("gal.draftOnly", "لم يُطبَّق بعد", "Not applied yet");
            A("gal.draftExists", "لهذا النموذج تعديلات محفوظة في المصمّم لم تُطبَّق — افتحه في المصمّم واضغط «حفظ».",
                "This template has kept changes in the designer not applied yet — open it in the designer and press «Save».");
            A("gal.importedDraft", "تم استيراد «{0}» إلى «نماذجي» — افتحه في المصمّم واضغط «حفظ» لتطبيقه.",
                "«{0}» was imported to «My templates» — open it in the designer and press «Save» to apply it.");
            A("gal.importedLint", "ملاحظات يجب إصلاحها قبل التطبيق:", "Findings to fix before applying it:");
            A("gal.published", "يُطبع بالنسخة {0}", "Prints with version {0}");
            A("gal.draft", "تعديلات لم تُحفظ", "Unsaved changes");
            A("gal.copied", "تم نسخ «{0}» إلى «نماذجي» وفتحه في المصمّم.", "«{0}» was copied to «My templates» and opened in the designer.");
            // Each gal.tab. key ends with a PascalCase kind name. gal.tab.ReportFrame and
            // gal.tab.Statement in LoadReportFrameTexts add to the same set of keys.
            A("gal.tab.SalesDoc", "الفواتير", "Invoices");
            A("gal.tab.Quote", "عروض الأسعار", "Quotations");
            A("gal.tab.PurchaseDoc", "المشتريات", "Purchases");
            A("gal.tab.Voucher", "السندات", "Vouchers");
            A("gal.tab.Journal", "القيود", "Journal");
            A("gal.tab.StockDoc", "المخزون", "Stock");
            A("gal.convert", "حوّل إلى المصمّم", "Convert to the designer");
            // des.stateDraft, des.statusSaved, des.discardKept and des.savedKeptRight were already
            // passed earlier in this method with other wording. Because the calls run in order,
            // these calls come after the earlier ones for the same keys.
            A("des.stateDraft", " — توجد تعديلات لم تُطبَّق على الطباعة بعد (اضغط «حفظ»)",
                " — changes not applied to printing yet (press «Save»)");
            // The English names the command «More → Discard the changes not applied», matching the
            // des.discardKept text given two lines below, not the earlier wording of that key.
            A("des.statusSaved", "هذه تعديلات لم تُطبَّق على الطباعة بعد (من آخر مرة) — اضغط «حفظ» لتطبيقها، أو «المزيد ← تجاهل التعديلات التي لم تُطبَّق».",
                "These changes are not applied to printing yet (from last time) — press «Save» to apply them, or «More → Discard the changes not applied».");
            A("des.discardKept", "تجاهل التعديلات التي لم تُطبَّق", "Discard the changes not applied");
            A("des.savedKeptRight", "حُفظت تعديلاتك ولم تُطبَّق على الطباعة: تطبيقها يحتاج صلاحية «اعتماد نماذج الطباعة».",
                "Your changes are kept, not applied: applying them needs the «approve print templates» right.");
            A("des.keptCopy", "عُدّل هذا النموذج من جهاز آخر، فحُفظت تعديلاتك في نموذج جديد «{0}» داخل «نماذجي» — لم يضع شيء.",
                "This template was changed on another device, so your changes were kept as a new template «{0}» in «My templates» — nothing was lost.");
            // This is a name pattern with one slot. With {0} = "Invoice A" the English gives
            // "Invoice A (my changes)", the kind of name des.keptCopy above quotes in its own {0}.
            A("des.keptCopyName", "{0} (تعديلاتي)", "{0} (my changes)");
            A("des.stripeDark", "اختر لونًا فاتحًا للأسطر المتبادلة حتى تبقى الأرقام مقروءة.",
                "Choose a light stripe colour so the figures stay readable.");
            A("des.fillDarkTable", "رأس الجدول يحتاج لونًا فاتحًا (أو اللون المميز للنموذج) حتى تبقى العناوين مقروءة.",
                "The table header needs a light colour (or the template's accent) so the titles stay readable.");
            A("des.palette", "العناصر الجاهزة", "Ready elements");
            A("des.y", "من أعلى القسم (مم)", "From the section top (mm)");
            // The text promises that printing stays unchanged until Save is pressed. lay.converted
            // then gives the name of the copy in «{0}».
            A("lay.convertTip", "ينشئ نسخة من «الشكل الأصلي» في المصمّم بنفس الورق والهوامش والخط والأعمدة والنصوص لتعدّلها بالسحب والإفلات — لا يتغير شيء في الطباعة حتى تضغط «حفظ».",
                "Creates a copy of the «Original layout» in the designer with the same paper, margins, font, columns and texts to edit by drag and drop — printing does not change until you press «Save».");
            A("lay.converted", "أُنشئ «{0}» من الشكل الأصلي. عدّله هنا ثم اضغط «حفظ» واختر من يستخدمه.",
                "«{0}» was created from the original layout. Edit it here, then press «Save» and choose who uses it.");
            A("err.tplNotPublished", "هذا النموذج لم يُحفظ للطباعة بعد — افتحه في المصمّم واضغط «حفظ».",
                "This template is not saved for printing yet — open it in the designer and press «Save».");
            A("err.tplNoDraft", "لا توجد تعديلات لتطبيقها.", "There are no changes to apply.");
            A("err.tplLint", "لا يمكن استخدام النموذج للطباعة قبل إصلاح ما يلي:",
                "The template cannot be used for printing before fixing the following:");
            A("gal.removedOk", "تم — يُطبع بدلًا منه النموذج التالي أو «الشكل الأصلي».",
                "Done — the next template or the «Original layout» prints instead.");
            A("gal.saveOriginal", "تم تغيير إعدادات «الشكل الأصلي». هل تريد حفظها؟",
                "The «Original layout» settings were changed. Save them?");
            A("gal.openedExisting", "فتحنا نسختك الموجودة «{0}» من نماذجي.",
                "Your existing copy «{0}» from My templates was opened.");
            A("gal.notAssigned", "لا يُطبع به أي مستند بعد", "No document prints with it yet");
            A("btn.editLayout", "تعديل شكل الطباعة…", "Edit the print layout…");
            A("btn.printWithTemplate", "طباعة بنموذج آخر", "Print with another template");
            A("prt.originalNamed", "الشكل الأصلي — {0}", "Original layout — {0}");
        }

        /// <summary>
        /// Texts for pictures added to templates: errors for bad or oversized files, the role
        /// choices for a picture, hints in the designer, slip hints per business kind, and two lint
        /// findings.
        /// </summary>
        static void LoadTemplateImageTexts() {
            A("err.tplImageType", "اختر صورة PNG أو JPG سليمة (مثل صورة الختم الممسوحة أو المصوّرة بالجوال).",
                "Choose a valid PNG or JPG picture (e.g. a scanned or phone photo of the stamp).");
            // Only this size limit comes in through a slot, given in KB. err.tplImagesTotal and
            // err.tplImageHuge write 1 MB and 20 MB into their text, so those two need editing by
            // hand to show other figures.
            A("err.tplImageBig", "الصورة أكبر من {0} كيلوبايت. صغّرها ثم أعد المحاولة.",
                "The picture is larger than {0} KB. Make it smaller and try again.");
            A("err.tplImageMissing", "النموذج فيه صورة غير موجودة في هذه الشركة (مربع فارغ). احذفها ثم أضف الصورة من جديد من «إضافة صورة».",
                "The template has a picture that is not in this company (an empty box). Delete it, then add the picture again with «Add picture».");
            A("err.tplImagesTotal", "مجموع صور النموذج أكبر من 1 ميجابايت. احذف صورة أو استخدم صورة أصغر.",
                "The template's pictures are larger than 1 MB together. Remove one or use a smaller picture.");
            A("err.tplImageFile", "تعذّر فتح الملف — أغلقه في البرنامج الآخر ثم أعد المحاولة.",
                "The file could not be opened — close it in the other program and try again.");
            A("err.tplImageHuge", "الملف كبير جدًا. اختر صورة أصغر من 20 ميجابايت.", "The file is too large. Choose a picture smaller than 20 MB.");
            A("gal.originalDescSlip", "هذا ما يطبعه البرنامج الآن. لتغييره اختر نموذجًا جاهزًا من القائمة ثم «فتح في المصمّم» أو «استخدم هذا النموذج».",
                "What the program prints today. To change it, pick a ready template from the list, then «Open in the designer» or «Use this template».");
            // The key repeats Slip, as gal.useHintSlip.Slip.restaurant. The laundry and pharmacy
            // keys follow the same spelling, so a new kind of slip needs a key in exactly this
            // form.
            A("gal.useHintSlip.Slip.restaurant", "يُطبع عند «الحساب المبدئي» في شاشة المطعم فقط — الفاتورة الضريبية عند الدفع لا تتغير.",
                "Prints for «Pre-bill» on the restaurant screen only — the tax invoice at payment does not change.");
            A("gal.useHintSlip.Slip.laundry", "تذكرة الاستلام للعميل، تُطبع مع ملصقات القطع — الفاتورة الضريبية لا تتغير.",
                "The customer's claim ticket, printed with the piece tags — the tax invoice does not change.");
            A("gal.useHintSlip.Slip.pharmacy", "بطاقة الوصفة، تُطبع بعد بيع عليه وصفة — الفاتورة الضريبية لا تتغير.",
                "The prescription slip, printed after a sale with a prescription — the tax invoice does not change.");
            A("msg.tplFallback", "طُبع المستند بالشكل الأصلي لأن النموذج المختار يحتاج مراجعة — افتح «تصميم نماذج الطباعة».",
                "The document was printed with the original layout because the chosen template needs a review — open «Print template design».");
            A("des.addImage", "إضافة صورة", "Add picture");
            A("des.addImageStamp", "ضع صورة داخل هذا الإطار…", "Put a picture inside this frame…");
            A("des.imageRole", "نوع الصورة:", "Picture:");
            // The role texts end with an ellipsis, unlike des.imageRole above, so they read as
            // commands that open a further step.
            A("des.role.logo2", "شعار ثانٍ…", "Second logo…");
            A("des.role.stamp", "ختم…", "Stamp…");
            A("des.role.signature", "توقيع…", "Signature…");
            A("des.role.background", "خلفية…", "Background…");
            // Each string keeps the description|patterns layout used by file dialog filters. Only
            // the part before the pipe is translated; the patterns *.png;*.jpg;*.jpeg stay the
            // same in both languages.
            A("des.imageFilter", "صور (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg", "Pictures (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");
            A("des.imageAdded", "أُضيفت الصورة. اسحبها لمكانها ثم «حفظ».", "Picture added. Drag it into place, then Save.");
            // The warning that the template will not save over the QR matches the lock texts
            // des.lockedQr and des.qrMin in LoadDesignerSavingTexts.
            A("des.imageHint", "لا تضعها فوق رمز QR أو أي بيان عليه 🔒 — لن يُحفظ النموذج عندها.",
                "Do not put it over the QR code or any item marked 🔒 — the template will not save then.");
            A("des.el.Picture", "صورة (ختم، توقيع، شعار ثانٍ)…", "Picture (stamp, signature, second logo)…");
            A("lint.image", "الصورة إما شعار المنشأة أو صورة محفوظة في النموذج (ختم، توقيع، شعار ثانٍ).",
                "A picture is the company logo or a picture stored with the template (stamp, signature, second logo).");
            // {0} is the caption itself, quoted in « » in both languages.
            A("lint.misleadingCaption", "العنوان «{0}» يوحي برقم الفاتورة على بيان ليس رقم الفاتورة.",
                "The caption «{0}» suggests the invoice number on an item that is not the invoice number.");
        }

        /// <summary>
        /// Texts for report print looks and statements: gallery tabs and family names, the
        /// per-report dialog with look, orientation, printer and scope, the two ways a balance is
        /// owed, paper names, and two fallback messages.
        /// </summary>
        static void LoadReportFrameTexts() {
            A("gal.tab.ReportFrame", "أشكال التقارير", "Report looks");
            A("gal.family.ReportFrame", "أشكال طباعة التقارير", "Report print looks");
            A("gal.tab.Statement", "كشف الحساب", "Statement");
            A("gal.family.Statement", "كشف حساب العميل / المورد", "Customer / supplier statement");
            A("gal.originalDescFrame", "الطباعة الكلاسيكية الحالية للتقارير. اختر شكلًا جاهزًا ثم «استخدم هذا النموذج». الأرقام دائمًا من التقرير نفسه.",
                "The reports' current classic printout. Pick a ready look, then «Use this template». The figures are always the report's own.");
            A("gal.sampleReport", "تقرير قصير", "Short report");
            // The 60 rows are written into the label in both languages rather than passed through
            // a slot.
            A("gal.sampleReportLong", "تقرير طويل (60 سطرًا)", "Long report (60 rows)");
            A("rf.cashierReports", "تقارير الكاشير", "cashier reports");
            // The English maps 80 mm paper to the cashier reports, and rf.cashierReports gives the
            // lowercase form of that same phrase.
            A("gal.useHintFrame.ReportFrame", "يُطبع به كل تقرير لم يختر إطارًا آخر. ورق 80 مم = تقارير الكاشير (تقرير الوردية).",
                "Every report that has not chosen another frame prints with it. 80 mm paper = the cashier reports (the shift report).");
            A("gal.useHintFrame.Statement", "يُطبع به كشف حساب أي عميل أو مورد — كشوف الحسابات الأخرى تُطبع بإطار التقارير.",
                "Every customer or supplier statement prints with it — other account statements print with the report frame.");
            A("btn.reportFrame", "شكل الطباعة", "Print look");
            A("ttl.reportFrame", "شكل طباعة هذا التقرير", "Print look of this report");
            A("rf.hint", "يتذكر التقرير اختيارك في كل مرة. الأعمدة وترتيبها من زر «الأعمدة». الأشكال الجاهزة تُختار وتُصمَّم من «تصميم نماذج الطباعة» في قائمة ملف. الطابعة المحفوظة لكل المستخدمين تُستخدم على الأجهزة التي بها نفس الطابعة.",
                "The report remembers your choice every time. The columns and their order come from «Columns». Ready looks are chosen and designed in «Print template design» (File menu). A printer saved for all users is used on PCs that have that printer.");
            A("rf.frame", "الشكل", "Look");
            A("rf.orientation", "الاتجاه", "Orientation");
            A("rf.printer", "الطابعة", "Printer");
            A("rf.scope", "يُحفظ لـ", "Save for");
            // {0} follows "now:", and rf.classicName below is lowercase like a phrase set
            // mid-sentence, e.g. "As set in general — now: the classic printout".
            A("rf.default", "حسب الإعداد العام — حاليًا: {0}", "As set in general — now: {0}");
            A("rf.classic", "الطباعة الكلاسيكية دائمًا", "Always the classic printout");
            A("rf.classicName", "الطباعة الكلاسيكية", "the classic printout");
            A("rf.auto", "تلقائي (حسب التقرير)", "Automatic (as the report)");
            A("rf.portrait", "طولي", "Portrait");
            A("rf.landscape", "عرضي", "Landscape");
            // The printer choice that leaves things as they are names the Windows choice in both
            // languages.
            A("rf.printerAsIs", "كما هي الآن (اختيار ويندوز)", "As now (Windows choice)");
            A("rf.scopeMe", "لي فقط", "Me only");
            A("rf.scopeAll", "لكل المستخدمين", "All users");
            A("rf.saved", "تم حفظ شكل طباعة التقرير.", "The report's print look was saved.");
            A("err.rfNotFrame", "النموذج المختار ليس إطار تقارير منشورًا في هذه الشركة.",
                "The chosen template is not a published report frame of this company.");
            // These two labels open in lowercase and carry no slot, so they read as fragments
            // naming which way a statement balance runs: owed by the reader or owed to them.
            A("lbl.stmtYouOwe", "رصيد مستحق عليكم", "balance due from you");
            A("lbl.stmtWeOwe", "رصيد مستحق لكم", "balance due to you");
            // Here the look refused for one report falls back to the general look. msg.rfFallback
            // below instead names the classic printout, and the two messages are kept apart.
            A("msg.rfOwnRefused", "الشكل المختار لهذا التقرير يحتاج مراجعة في «تصميم نماذج الطباعة» — طُبع بالشكل العام.",
                "The look chosen for this report needs a review in «Print template design» — it was printed with the general look.");
            // The rf.paper. keys end with a paper name. A5 and Letter carry the same text in both
            // languages, while the two roll sizes are written in millimetres.
            A("rf.paper.Roll80", "80 مم", "80 mm");
            A("rf.paper.Roll58", "58 مم", "58 mm");
            A("rf.paper.A5", "A5", "A5");
            A("rf.paper.Letter", "Letter", "Letter");
            A("msg.rfFallback", "طُبع التقرير بالطباعة الكلاسيكية لأن الشكل المختار لا يناسب هذا التقرير.",
                "The report was printed with the classic printout because the chosen look does not fit this report.");
        }
    }
}
