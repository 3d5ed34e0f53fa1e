/*
 * Supplies paired Arabic and English texts for three groups of screens by calling A once per text:
 * the item form with its bulk percentage price change and item data report, sales reps with their
 * commission runs, and program updates. Every call passes a dotted key first, then the Arabic
 * text, then the English text; swapping the last two would show each language in the other's
 * place. The three methods take no input and share no fields. Numbered braces such as {0} are
 * composite format slots, so both versions of a text must keep the same slot numbers.
 */
using System;

namespace Pelralin.Core.Localization
{
    /// <summary>
    /// طبقة اللغة: القواميس العربية/الإنجليزية لنصوص البرنامج.
    /// </summary>
    public static partial class L
    {
        /// <summary>
        /// Makes one A call per text for the item form (shelf location, origin, discount, quantity
        /// offer, picture), then for the percentage price change with its undo, then for the item
        /// data report. Each group is marked by its own heading comment.
        /// </summary>
        private static void LoadItemFormAndPriceChangeTexts()
        {
            // ---- تطوير نماذج الأصناف: موقع الصنف، المنشأ، الخصم، العروض، الصور ----
            A("lbl.tabItemMain", "البيانات الأساسية", "Main data");
            A("lbl.tabItemMore", "بيانات إضافية وعروض", "More data and offers");
            A("lbl.shelfLocation", "موقع الصنف (الرف)", "Shelf location");
            A("lbl.manufacturer", "الشركة المصنّعة", "Manufacturer");
            A("lbl.origin", "بلد المنشأ", "Country of origin");
            A("lbl.warranty", "الضمان", "Warranty");
            A("lbl.itemDiscount", "خصم الصنف %", "Item discount %");
            // The quantity label says base unit and the offer price label below says before VAT.
            // Together they tell the user which units and which price to enter, so both languages
            // must keep these two qualifiers.
            A("lbl.offerQty", "عرض الكمية: من كمية (بالوحدة الأساسية)", "Quantity offer: from quantity (base unit)");
            A("lbl.offerPrice", "سعر الوحدة في العرض (قبل الضريبة)", "Offer unit price (before VAT)");
            A("lbl.offerFrom", "العرض من تاريخ", "Offer from");
            A("lbl.offerTo", "العرض حتى تاريخ", "Offer until");
            A("lbl.offerDates", "تحديد مدة للعرض", "Offer has dates");
            // Both languages state the same two rules: an offer never raises a price, and the item
            // discount is not added on top of the offer price. If the offer pricing ever behaves
            // differently, this hint must be reworded in both languages.
            A("lbl.offerHint", "يُطبَّق العرض تلقائياً في فاتورة المبيعات عند بلوغ الكمية، ولا يرفع السعر أبداً. خصم الصنف لا يُضاف فوق سعر العرض.",
                "The offer applies automatically on a sales invoice when the quantity is reached and never raises a price. The item discount is not added on top of the offer price.");
            A("lbl.picture", "صورة الصنف", "Item picture");
            A("btn.pictureSet", "اختيار صورة…", "Choose picture…");
            A("btn.pictureRemove", "حذف الصورة", "Remove picture");
            A("msg.saveItemFirst", "احفظ الصنف أولاً ثم أضف الصورة.", "Save the item first, then add the picture.");
            A("msg.pictureRemove", "حذف صورة الصنف؟", "Remove the item's picture?");
            // The stated range includes 0 and excludes 100. For example, 99.5 fits the wording and
            // 100 does not.
            A("err.itemDiscount", "خصم الصنف يجب أن يكون من 0 إلى أقل من 100 %.", "The item discount must be from 0 to less than 100 %.");
            // The text names the only two valid states: quantity and price both set, or both zero
            // with no dates. For example, quantity 10 with price 0 is the case it reports.
            A("err.offerBoth", "عرض الكمية يحتاج الكمية وسعر الوحدة معاً (أو اتركهما صفراً بدون تواريخ).",
                "A quantity offer needs both the quantity and the unit price (or leave both zero without dates).");
            A("err.offerDates", "تاريخ بداية العرض بعد تاريخ نهايته.", "The offer starts after it ends.");
            // Slot {0} takes the item's minimum sale price. It sits inside brackets in both
            // languages.
            A("err.offerBelowMin", "سعر العرض أقل من أقل سعر بيع للصنف ({0}). عدّل أحدهما.",
                "The offer price is below the item's minimum sale price ({0}). Change one of them.");
            A("err.imageType", "الملف ليس صورة JPEG أو PNG.", "The file is not a JPEG or PNG picture.");
            // Slot {0} is a size in kilobytes, and the text says the size is checked after
            // resizing.
            A("err.imageSize", "الصورة أكبر من {0} ك.ب بعد التصغير.", "The picture is larger than {0} KB after resizing.");
            // Slot {0} comes after the colon, so whatever fills it reads as the reason the picture
            // could not be opened.
            A("err.imageRead", "تعذّر فتح الصورة: {0}", "Cannot open the picture: {0}");

            // ---- تطوير التسعير: تغيير الأسعار دفعة وتراجع عنها ----
            A("mnu.priceChange", "تعديل الأسعار بنسبة", "Change prices by percentage");
            A("frm.priceChange", "تعديل أسعار الأصناف بنسبة", "Change item prices by percentage");
            // The minus in this label and in err.pricePct is the typographic sign, not a hyphen.
            // Both languages use the same character.
            A("lbl.pricePct", "النسبة % (+ زيادة / − تخفيض)", "Percent (+ up / − down)");
            A("lbl.priceScope", "الأصناف", "Items");
            A("lbl.allSections", "كل الأقسام", "All sections");
            A("lbl.selectedItems", "الأصناف المحددة في القائمة ({0})", "Items selected in the list ({0})");
            A("lbl.changeRetail", "سعر البيع (والوحدات)", "Sale price (and units)");
            A("lbl.changeMin", "أقل سعر بيع", "Minimum sale price");
            A("lbl.changeLevels", "أسعار المستويات (جملة، نصف جملة، موزع، تصدير)", "Level prices (wholesale, half wholesale, distributor, export)");
            A("lbl.roundStep", "تقريب السعر شامل الضريبة إلى", "Round the price incl. VAT to");
            // This label says that with no step, the price before VAT is kept to two decimals.
            // lbl.roundStep says a chosen step applies to the price including VAT, so the two
            // options describe different bases.
            A("lbl.roundNone", "بدون (السعر قبل الضريبة لخانتين)", "None (price before VAT to 2 decimals)");
            A("lbl.priceDesc", "سبب التعديل", "Reason");
            A("btn.apply", "تطبيق", "Apply");
            A("btn.undoLast", "التراجع عن آخر تعديل", "Undo the last change");
            A("col.field", "السعر", "Price");
            A("col.oldValue", "القديم", "Old");
            A("col.newValue", "الجديد", "New");
            // There is one entry per price field, keyed by a short suffix. L2 to L5 give the same
            // four level names, in the same order, as the list in lbl.changeLevels: wholesale,
            // half wholesale, distributor, export.
            A("pfield.S", "سعر البيع", "Sale price");
            A("pfield.M", "أقل سعر", "Minimum price");
            A("pfield.L2", "جملة", "Wholesale");
            A("pfield.L3", "نصف جملة", "Half wholesale");
            A("pfield.L4", "موزع", "Distributor");
            A("pfield.L5", "تصدير", "Export");
            A("lbl.priceCount", "عدد الأسعار التي ستتغير: {0}", "Prices to change: {0}");
            // The four slots are filled in order. For example, with 10 for {1}, 25 for {2} and the
            // lbl.batchUndone text for {3}, the English line ends "— 10 % — 25 prices (undone)".
            A("lbl.lastBatch", "آخر تعديل: {0} — {1} % — {2} سعر{3}", "Last change: {0} — {1} % — {2} prices{3}");
            // Both versions start with a space. Whatever text this is placed after therefore needs
            // no separator of its own.
            A("lbl.batchUndone", " (تم التراجع عنه)", " (undone)");
            // {0} is a count and {1} a percent. For example, 25 and 10 give "Change 25 prices by
            // 10 %? You can undo the last change later."
            A("msg.priceApplyConfirm", "تعديل {0} سعر بنسبة {1} %؟ يمكنك التراجع عن آخر تعديل لاحقاً.",
                "Change {0} prices by {1} %? You can undo the last change later.");
            A("msg.priceApplied", "تم تعديل {0} سعر.", "{0} prices changed.");
            // Both languages promise that undo leaves hand-edited prices untouched.
            // msg.priceUndone reports that split with its second count.
            A("msg.priceUndoConfirm", "التراجع عن آخر تعديل للأسعار؟ الأسعار التي عُدّلت يدوياً بعده لن تتغير.",
                "Undo the last price change? Prices edited by hand since stay as they are.");
            // For example, 40 for {0} and 3 for {1} give "40 prices restored, 3 changed since were
            // kept."
            A("msg.priceUndone", "أُعيد {0} سعر إلى قيمته السابقة، وبقي {1} سعر عُدّل بعد ذلك كما هو.", "{0} prices restored, {1} changed since were kept.");
            // This text uses a single \n before its slot, while the update texts use \r\n.
            A("msg.priceSkipped", "لم تتغير هذه الأسعار:\n{0}", "These prices were left unchanged:\n{0}");
            // The skip reasons below are lowercase with no final stop. They read as parts of a
            // line rather than full sentences.
            A("lbl.skipRound", "التقريب يعكس اتجاه التعديل", "the rounding would move it the other way");
            A("lbl.skipBelowMin", "سيصبح أقل من أقل سعر بيع", "it would go below the minimum price");
            A("lbl.skipAboveSale", "أقل سعر سيصبح أعلى من سعر البيع", "the minimum would exceed the sale price");
            A("lbl.skipAboveOffer", "أقل سعر سيصبح أعلى من سعر عرض الكمية", "the minimum would exceed the offer price");
            // Slot {0} names the item whose price moved. The text tells the user that nothing was
            // saved and that they must preview again.
            A("err.priceChanged", "تغيّر سعر الصنف {0} من جهاز آخر أثناء التعديل. لم يُحفظ أي تغيير — اعرض المعاينة مرة أخرى.",
                "The price of {0} was changed on another device meanwhile. Nothing was saved — preview again.");
            // This entry sits under the price heading but belongs with the picture errors above.
            // {0} is megapixels and {1} is megabytes, in that order in both languages.
            A("err.imageTooBig", "الصورة كبيرة جداً (الحد {0} ميجابكسل / {1} ميجابايت).", "The picture is too large (limit {0} megapixels / {1} MB).");
            A("msg.priceNothing", "لا توجد أسعار تتغير بهذه الاختيارات.", "No price changes with these choices.");
            // The limits −90 and 500 and the nonzero rule appear only inside this text. If the
            // limits the user is held to ever change, both languages need editing.
            A("err.pricePct", "النسبة يجب أن تكون بين −90 و 500 ولا تساوي صفراً.", "The percent must be between −90 and 500 and not zero.");
            A("err.priceFields", "اختر سعراً واحداً على الأقل للتعديل.", "Choose at least one price to change.");
            A("err.priceNoUndo", "لا يوجد تعديل أسعار يمكن التراجع عنه.", "There is no price change to undo.");

            // ---- تطوير نماذج الأصناف: تقرير بيانات الأصناف ----
            A("mnu.itemData", "بيانات الأصناف (الموقع، المصنّع، العروض)", "Item data (location, manufacturer, offers)");
            A("rpt.itemData", "بيانات الأصناف", "Item data");
            A("col.location", "الموقع", "Location");
            A("col.manufacturer", "المصنّع", "Manufacturer");
            A("col.origin", "المنشأ", "Origin");
            A("col.warranty", "الضمان", "Warranty");
            A("col.discountPct", "خصم %", "Disc. %");
            A("col.offer", "عرض الكمية", "Quantity offer");
            // {0} is the offer quantity and {1} the price. For example, 12 and 4.50 give "from 12
            // at 4.50".
            A("lbl.offerText", "من {0} بسعر {1}", "from {0} at {1}");
            A("lbl.offerOn", "ساري", "Active");
            A("lbl.offerOff", "غير ساري", "Not active");
        }

        /// <summary>
        /// Makes the A calls for the rep directory, commission runs (preview, posting and
        /// cancelling by a reversing entry), rep reports, validation errors and the note texts
        /// written on commission entries.
        /// </summary>
        private static void LoadSalesRepTexts()
        {
            // ---- مندوبو المبيعات والعمولات ----
            A("mnu.salesReps", "دليل المناديب", "Sales reps");
            A("mnu.commissions", "عمولات المناديب (تشغيلة عمولة)", "Reps' commissions (commission run)");
            A("mnu.repReports", "تقارير المناديب", "Reps' reports");
            // Several texts recur with the same wording under different prefixes, for example this
            // menu entry and rpt.repSummary. Changing a wording usually means editing each of
            // them.
            A("mnu.rptRepSummary", "مبيعات وعمولات المناديب", "Reps' sales and commissions");
            A("mnu.rptRepDocuments", "مبيعات المناديب تفصيلي", "Reps' sales in detail");
            A("mnu.rptCommRuns", "سجل تشغيلات العمولة", "Commission runs register");
            A("mnu.rptRepStatement", "كشف حساب مندوب", "Rep account statement");
            A("rb.grpReps", "المناديب والعمولات", "Reps & commissions");
            A("frm.salesReps", "دليل المناديب", "Sales reps directory");
            A("frm.commissions", "عمولات المناديب — تشغيلة عمولة لكل مندوب وفترة", "Reps' commissions — one run per rep and period");
            A("scr.commissions", "عمولات المناديب (تشغيل وإلغاء)", "Reps' commissions (run / cancel)");
            A("perm.comm.run", "تشغيل وإلغاء عمولات المناديب", "Run / cancel reps' commissions");
            A("rpt.repSummary", "مبيعات وعمولات المناديب", "Reps' sales and commissions");
            A("rpt.repDocuments", "مبيعات المناديب تفصيلي", "Reps' sales in detail");
            A("rpt.commRuns", "سجل تشغيلات العمولة", "Commission runs register");
            A("rpt.repStatement", "كشف حساب المندوب", "Rep account statement");
            A("lbl.rep", "المندوب", "Rep");
            A("lbl.noRep", "بدون مندوب", "No rep");
            A("lbl.area", "المنطقة", "Area");
            A("lbl.repRate", "نسبة العمولة %", "Commission rate %");
            A("lbl.commBasis", "أساس العمولة", "Commission basis");
            // There are exactly two bases here, S and P. err.repBasis names these same two, so
            // adding a basis needs a new basis key and new wording in that error as well.
            A("basis.S", "صافي المبيعات (بدون الضريبة)", "Net sales (excl. VAT)");
            A("basis.P", "مجمل الربح (المبيعات − التكلفة)", "Gross profit (sales − cost)");
            A("lbl.repAccount", "حساب المندوب", "Rep's account");
            A("lbl.repAccountLater", "يُنشأ تلقائيًا مع أول تشغيلة عمولة", "Created with the first commission run");
            A("lbl.runDate", "تاريخ القيد", "Entry date");
            // This note defines both summary figures in words: commission from posted runs dated
            // in the period, and due as the rep account's credit balance at the period end.
            A("lbl.repSummaryNote", "العمولة = تشغيلات العمولة المرحّلة بتاريخ داخل الفترة. المستحق = رصيد حساب المندوب الدائن في آخر الفترة (العمولات − ما صُرف له).",
                "Commission = posted commission runs dated in the period. Due = credit balance of the rep's account at the end of the period (commissions − payments).");
            A("lbl.repNetDue", "صافي المستحق للمندوب", "Net due to the rep");
            A("lbl.repNetOwes", "على المندوب (صُرف له أكثر من عمولاته)", "Owed by the rep (paid more than his commissions)");
            // The six slots run documents, sales, cost, base, rate, commission. Runs of spaces
            // separate them in both languages, so a value of 5 for {4} shows as "Rate 5%".
            A("lbl.commSummary", "المستندات {0}   المبيعات {1}   التكلفة {2}   أساس العمولة {3}   النسبة {4}%   العمولة {5}",
                "Documents {0}   Sales {1}   Cost {2}   Base {3}   Rate {4}%   Commission {5}");
            // The quoted button name is the btn.calcComm text without its bracketed part, in each
            // language. If that button is renamed, this text must change with it.
            A("lbl.commNoPreview", "اختر المندوب والفترة ثم اضغط «احسب العمولة».", "Choose the rep and the period, then press «Calculate».");
            A("lbl.lineEarlier", "سابق للفترة", "Before the period");
            A("lbl.lineCancelled", "خصم مستند أُلغي", "Cancelled document deducted");
            A("lbl.runsOfRep", "تشغيلات العمولة السابقة للمندوب", "Earlier commission runs of the rep");
            A("lbl.linkFrom", "من تاريخ", "From");
            A("col.runNo", "رقم التشغيلة", "Run no.");
            A("col.ratePct", "النسبة %", "Rate %");
            A("col.commBase", "أساس العمولة", "Commission base");
            A("col.commission", "العمولة", "Commission");
            A("col.jvNo", "رقم القيد", "Journal no.");
            A("col.invoices", "عدد الفواتير", "Invoices");
            A("col.salesNet", "المبيعات (صافي)", "Sales (net)");
            A("col.returnsNet", "المرتجعات (صافي)", "Returns (net)");
            A("col.netSales", "صافي المبيعات", "Net sales");
            A("col.grossProfit", "مجمل الربح", "Gross profit");
            A("col.repDue", "المستحق للمندوب", "Due to the rep");
            A("col.lineNote", "ملاحظة", "Note");
            A("col.customers", "عدد العملاء", "Customers");
            A("btn.calcComm", "احسب العمولة (معاينة)", "Calculate (preview)");
            A("btn.postRun", "ترحيل التشغيلة بقيد", "Post the run");
            A("btn.cancelRun", "إلغاء التشغيلة (قيد عكسي)", "Cancel the run (reversal)");
            A("btn.repStatement", "كشف حساب المندوب", "Rep statement");
            A("btn.linkPastDocs", "ربط المستندات السابقة بمندوب العميل", "Link past documents to the customer's rep");
            A("btn.openJournal", "فتح القيد", "Open the journal");
            A("btn.payRep", "صرف للمندوب (سند صرف)", "Pay the rep (payment voucher)");
            // {0} is the rep, shown inside guillemets in both languages, {1} the amount and {2}
            // the entry date.
            A("msg.confirmRun", "ترحيل عمولة المندوب «{0}» = {1} بقيد بتاريخ {2}؟", "Post the commission of «{0}» = {1} with an entry dated {2}?");
            A("msg.runPosted", "تم ترحيل التشغيلة رقم {0} بالقيد رقم {1}.", "Run {0} posted with journal no. {1}.");
            // Both versions warn that the cancelled run's documents count again in the next run.
            A("msg.confirmCancelRun", "إلغاء تشغيلة العمولة رقم {0} بقيد عكسي؟ مستنداتها تُحسب مرة أخرى في التشغيلة القادمة.", "Cancel commission run {0} with a reversing entry? Its documents will be counted again in the next run.");
            // {0} and {1} bound the date range. The text states that no journal entry changes.
            A("msg.linkPastDocs", "ربط فواتير ومرتجعات وعروض وطلبيات المبيعات من {0} إلى {1} التي ليس عليها مندوب بمندوب عميلها الحالي؟ (لا يتغير أي قيد)",
                "Link the sales invoices, returns, quotations and orders from {0} to {1} that have no rep to their customer's current rep? (no entry changes)");
            // {0} is a document count and {1} the date they precede. The quoted «Before the
            // period» / «سابق للفترة» must match the lbl.lineEarlier text in each language,
            // because it points the user at lines carrying that label.
            A("msg.commEarlier", "يوجد {0} مستند بتاريخ قبل {1} لم يُحسب في تشغيلة سابقة وسيُحسب في هذه التشغيلة (مثلًا مستند رُحّل متأخرًا أو قبل تحديد نسبة المندوب). راجع المستندات المعلّمة «سابق للفترة». متابعة؟",
                "{0} documents dated before {1} were not counted in an earlier run and will be counted in this one (e.g. posted late, or before the rep's rate was set). Check the lines marked «Before the period». Continue?");
            A("msg.linkedDocs", "تم ربط {0} مستند بالمندوب.", "{0} documents linked to their rep.");
            // Slot {0} is the run number the document was counted in.
            A("msg.cancelCounted", "هذا المستند محسوب في تشغيلة العمولة رقم {0}. عند إلغائه تُخصم عمولته تلقائيًا في التشغيلة القادمة للمندوب. متابعة؟",
                "This document is counted in commission run {0}. If it is cancelled, its commission is deducted automatically in the rep's next run. Continue?");
            // The limits written here are 20, 100, 30, 60 and 255 characters. They exist only in
            // this text, so any change to the allowed lengths means editing both languages.
            A("err.repTooLong", "بيانات المندوب أطول من المسموح (الرمز 20، الاسم 100، الهاتف 30، المنطقة 60، الملاحظات 255 حرفًا).", "Rep data too long (code 20, name 100, phone 30, area 60, notes 255 characters).");
            // The wording allows 0 to 100 with up to four decimals. For example, 2.1234 fits and
            // 2.12345 does not.
            A("err.repRate", "نسبة العمولة من 0 إلى 100 (حتى 4 أرقام عشرية).", "The commission rate is 0 to 100 (up to 4 decimals).");
            A("err.repBasis", "اختر أساس العمولة: صافي المبيعات أو مجمل الربح.", "Choose the commission basis: net sales or gross profit.");
            // The slot in each uniqueness error holds the repeated value: the code here, the name
            // in err.repName.
            A("err.repCode", "رمز المندوب {0} مستخدم لمندوب آخر.", "Rep code {0} is already used.");
            A("err.repName", "يوجد مندوب آخر بنفس الاسم «{0}».", "Another rep is named «{0}».");
            A("err.repMissing", "المندوب غير موجود.", "The rep does not exist.");
            A("err.repInUse", "هذا المندوب عليه عملاء أو مستندات أو عمولات سابقة فلا يمكن حذفه — أوقفه بدلًا من الحذف.", "This rep has customers, documents or commissions — stop him instead of deleting.");
            A("err.repStopped", "هذا المندوب موقوف ولا يُختار لعميل أو مستند جديد.", "This rep is stopped and cannot be chosen for another customer or document.");
            A("err.repAccount", "هذا الحساب هو حساب مندوب في دليل المناديب ولا يُحذف من الشجرة.", "This account belongs to a sales rep and cannot be deleted from the chart.");
            A("err.commRunDate", "تاريخ قيد العمولة يجب ألا يسبق نهاية الفترة.", "The commission entry cannot be dated before the end of the period.");
            A("err.commNothing", "لا توجد مستندات جديدة لهذا المندوب حتى نهاية الفترة (كل مستنداته محسوبة في تشغيلات سابقة).", "No new documents for this rep up to the end of the period (all counted in earlier runs).");
            A("err.commZero", "العمولة المحسوبة صفر — راجع نسبة المندوب وأساس العمولة.", "The commission is zero — check the rep's rate and basis.");
            // {0} is the previewed commission and {1} the current one. For example, 150 and 175
            // give "(150 → 175)".
            A("err.commChanged", "تغيّرت العمولة منذ المعاينة ({0} → {1}): مستند أو تشغيلة رُحّلت في الأثناء. احسب العمولة مرة أخرى.", "The commission changed since the preview ({0} → {1}): a document or a run was posted meanwhile. Calculate again.");
            A("err.commRunMissing", "تشغيلة العمولة غير موجودة.", "The commission run does not exist.");
            A("err.commLaterFirst", "تشغيلة لاحقة خصمت مستندًا من هذه التشغيلة — ألغِ التشغيلة اللاحقة أولًا.", "A later run deducted a document of this run — cancel the later run first.");
            // The quoted screen name is the mnu.commissions text without its bracketed part, in
            // each language.
            A("err.commViaScreen", "هذا القيد قيد تشغيلة عمولة — يُلغى من شاشة «عمولات المناديب» فقط.", "This journal belongs to a commission run — cancel it from the «Reps' commissions» screen.");
            // {0} is the rep, and {1} and {2} the period bounds joined by an en dash.
            A("comm.notes", "عمولة المندوب {0} عن الفترة {1} – {2}", "Commission of rep {0} for {1} – {2}");
            A("comm.cancelled", "إلغاء تشغيلة عمولة", "Commission run cancelled");
        }

        /// <summary>
        /// Makes the A calls for the update menu entries, the ready notices, the install prompts at
        /// close or start, the results shown after installing, the refusal messages and the file
        /// dialog filter.
        /// </summary>
        private static void LoadUpdateTexts()
        {
            // ---- نظام تحديث مُطوّر منشورًا آمنًا ----
            A("mnu.checkUpdates", "التحقق من التحديثات", "Check for updates");
            A("mnu.updateFromFile", "تحديث من ملف…", "Update from file…");
            A("upd.ready", "تحديث جاهز: الإصدار {0} — يُثبَّت عند إغلاق البرنامج", "Update {0} ready — installs when you close the program");
            A("upd.installNow", "تحديث الآن", "Update now");
            // The \r\n pairs split this text into three lines, with {1} alone on the middle one.
            // Both languages keep the breaks in the same places so the slot lines up.
            A("upd.mandatory", "تحديث إلزامي جاهز (الإصدار {0}). سيُثبَّت تلقائيًا عند إغلاق البرنامج.\r\n{1}\r\nهل تريد إغلاق البرنامج وتثبيته الآن؟ (احفظ عملك أولًا)",
                "A mandatory update ({0}) is ready. It installs automatically when you close the program.\r\n{1}\r\nClose the program and install it now? (save your work first)");
            A("upd.confirmNow", "سيُغلق البرنامج ويُثبَّت الإصدار {0} ثم يفتح من جديد (قد تظهر رسالة Windows للموافقة).\r\n{1}\r\nهل تريد المتابعة؟",
                "The program closes, installs version {0} and opens again (Windows may ask for consent).\r\n{1}\r\nContinue?");
            A("upd.atClose", "سيتم الآن تثبيت تحديث البرنامج (الإصدار {0}). وافق على رسالة Windows التي ستظهر، ثم يُفتح البرنامج تلقائيًا بعد انتهاء التحديث (دقيقة تقريبًا).",
                "The program update ({0}) is installed now. Accept the Windows prompt that follows; the program opens again when the update is done (about a minute).");
            // This text matches upd.atClose except that it leaves out the request to accept the
            // system prompt.
            A("upd.atCloseTask", "سيتم الآن تثبيت تحديث البرنامج (الإصدار {0})، ثم يُفتح البرنامج تلقائيًا بعد انتهاء التحديث (دقيقة تقريبًا).",
                "The program update ({0}) is installed now; the program opens again when the update is done (about a minute).");
            A("upd.resultTimeout", "تحديث قاعدة البيانات أخذ وقتًا أطول من المتوقع وقد يكون ما زال يعمل. لا تُدخل بيانات على الأجهزة الأخرى، وأغلق البرنامج وافتحه بعد قليل؛ إذا تكررت الرسالة تواصل مع الدعم الفني.",
                "The database update took longer than expected and may still be running. Do not enter data on the other computers; close the program and open it again a little later. If this message comes back, contact support.");
            A("upd.progressTimeout", "التحديث ما زال يعمل أو تأخر كثيرًا. افتح البرنامج بعد قليل؛ سيعرض نتيجة التحديث عند فتحه.",
                "The update is still running or took very long. Open the program a little later; it shows the result of the update when it opens.");
            // This text differs from upd.progressText in saying the user starts the program again,
            // where that one says the program opens by itself.
            A("upd.progressTextNoReopen", "جارٍ تثبيت التحديث… لا تُغلق الجهاز. يمكنك فتح البرنامج بعد أن تختفي هذه النافذة.",
                "Installing the update… do not switch the computer off. You can start the program when this window closes.");
            A("upd.atStart", "تحديث البرنامج للإصدار {0} جاهز.\r\n{1}\r\nهل تريد تثبيته الآن؟ (دقيقة تقريبًا، ثم يفتح البرنامج)",
                "Update {0} is ready.\r\n{1}\r\nInstall it now? (about a minute, then the program opens)");
            A("upd.uacDeclined", "لم تتم الموافقة على رسالة Windows؛ سيُعرض التحديث مرة أخرى عند الإغلاق أو الفتح التالي.",
                "The Windows prompt was declined; the update is offered again at the next close or start.");
            A("upd.subNeeds", "قاعدة البيانات على الجهاز الرئيسي من إصدار أحدث من البرنامج على هذا الجهاز.\r\nيوجد تحديث الإصدار {0} من الجهاز الرئيسي — هل تريد تحديث هذا الجهاز الآن؟",
                "The database on the main device is newer than the program on this device.\r\nUpdate {0} is available from the main device — update this device now?");
            A("upd.subNotReady", "يلزم تحديث هذا الجهاز ليطابق الجهاز الرئيسي، لكن الجهاز الرئيسي لم يجهّز ملف التحديث بعد.\r\nحدّث الجهاز الرئيسي أولًا ثم أعد المحاولة، أو استخدم «تحديث من ملف».",
                "This device must be updated to match the main device, but the main device has not stored the update yet.\r\nUpdate the main device first and try again, or use «Update from file».");
            A("upd.resultOk", "تم تحديث البرنامج إلى الإصدار {0}.", "The program was updated to version {0}.");
            A("upd.resultRolledBack", "تعذّر تحديث قاعدة البيانات إلى الإصدار {0}، فرجع البرنامج وقواعد البيانات تلقائيًا إلى الإصدار السابق كما كانت. بياناتك سليمة. تواصل مع الدعم الفني.",
                "The database could not be upgraded to {0}; the program and the databases were put back to the previous version automatically. Your data is intact. Contact support.");
            A("upd.resultFailed", "فشل التحديث: {0}", "The update failed: {0}");
            // Slot {0} sits on its own line between two \r\n breaks, so what fills it appears
            // between the two sentences.
            A("upd.busyHosts", "لم يُثبَّت التحديث لأنه يغيّر قاعدة البيانات وهذه الأجهزة ما زالت متصلة بها:\r\n{0}\r\nأغلق البرنامج عليها (تظهر لهم رسالة «أغلق في نهاية الوردية»)، وسيُثبَّت التحديث عند الإغلاق أو الفتح التالي.",
                "The update was not installed: it changes the database and these computers are still connected:\r\n{0}\r\nClose the program on them; the update is installed at the next close or start.");
            A("upd.problemTooOld", "يوجد تحديث جديد يحتاج تثبيت ملف الإعداد الكامل على هذا الجهاز — تواصل مع الدعم الفني",
                "A new update needs the full setup on this computer — contact support");
            A("upd.problemClock", "تعذّر قبول التحديث: تأكد من ضبط تاريخ ووقت الجهاز (الضبط التلقائي)",
                "The update could not be accepted: check the computer's date and time (set automatically)");
            // Slot {0} is a percentage. The Arabic text follows it with the Arabic percent sign ٪
            // and the English text with %.
            A("upd.downloading", "جارٍ تنزيل تحديث المحور في الخلفية… {0}٪", "Downloading the Mehwar update in the background… {0}%");
            A("upd.progressTitle", "تحديث المحور المحاسبي", "Mehwar ERP update");
            A("upd.progressText", "جارٍ تثبيت التحديث… لا تُغلق الجهاز. سيُفتح البرنامج تلقائيًا عند الانتهاء.",
                "Installing the update… do not switch the computer off. The program opens again when it is done.");
            A("upd.partial", "لم يكتمل التحديث على كل الشركات — راجع سجل الإعداد. التفاصيل: {0}",
                "The update did not complete for every company — see the setup log. Details: {0}");
            // Slot {0} is the version waiting on the main computer.
            A("upd.maintenance", "تحديث {0} على الجهاز الرئيسي ينتظر إغلاق البرنامج هنا — أغلقه في نهاية الوردية",
                "Update {0} on the main computer is waiting — close the program here at the end of the shift");
            A("upd.busy", "لم يُثبَّت التحديث لأن أجهزة فرعية ما زالت متصلة بقاعدة البيانات. أغلق البرنامج على الأجهزة الفرعية، وسيُثبَّت التحديث عند الإغلاق أو الفتح التالي.",
                "The update was not installed because sub-devices are still connected to the database. Close the program on the sub-devices; the update installs at the next close or start.");
            A("upd.refused", "رُفض ملف التحديث: {0}", "The update file was refused: {0}");
            // The text follows the description|pattern form used by file dialog filters. Only the
            // part before the bar is translated, and the pattern after it must stay identical in
            // both languages.
            A("upd.fileFilter", "ملف تحديث المحور (*.mehwarupdate)|*.mehwarupdate", "Mehwar update file (*.mehwarupdate)|*.mehwarupdate");
            // {0} is the version and {1} stands alone on the line between the two \r\n breaks.
            A("upd.fileOk", "ملف التحديث سليم وموقّع (الإصدار {0}).\r\n{1}\r\nسيُغلق البرنامج ويُثبَّت التحديث ثم يفتح من جديد. هل تريد المتابعة؟",
                "The update file is genuine and signed (version {0}).\r\n{1}\r\nThe program closes, installs the update and opens again. Continue?");
            A("upd.none", "لا يوجد تحديث جديد الآن.", "No new update right now.");
            A("upd.checking", "جارٍ التحقق من التحديثات الآن…", "Checking for updates…");
            // The file extension is the same literal in both languages and matches the pattern in
            // upd.fileFilter.
            A("upd.subFromFile", "هل لديك ملف تحديث من المالك (.mehwarupdate) لتثبيته الآن؟",
                "Do you have an update file from the owner (.mehwarupdate) to install now?");
        }
    }
}
