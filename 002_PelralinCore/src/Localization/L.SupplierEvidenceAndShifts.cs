/*
 * Registers bilingual display texts under dotted keys for four areas: supplier-invoice evidence
 * needed to deduct purchase VAT, the full-setup update download, cashier shifts with user, group
 * and company-copy messages, and owner mode with mixed payment. Each private static loader is a
 * run of calls to A with a key, an Arabic text and its English counterpart, and {0}-style
 * placeholders are left for the caller to fill. The key prefix shows the role: err., warn. and
 * msg. are messages, lbl., col., btn., mnu., rpt., frm. and ttl. are captions, perm. and scr. name
 * permission rows, and audit. names audit-trail entries.
 */
using System;

namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        // ضريبة فاتورة المورد (المادة 49/7): مستند + بطاقة مورد + تقرير.
        private static void LoadSupplierEvidenceTexts()
        {
            // The err.a49 keys are the validation messages for supplier evidence. This one offers
            // two ways out, a supplier account or a one-time name, and the second matches the
            // lbl.supName caption below.
            A("err.a49.noSupplier", "اكتب اسم المورد: اختر حساب مورد، أو اكتب اسم «مورد لمرة واحدة» في «بيانات فاتورة المورد».", "Enter the supplier: choose a supplier account, or type a one-time supplier name in «Supplier invoice details».");
            // A call split over two lines is still a single key, Arabic, English triple. The
            // English text lists the alternatives to deducting VAT without a supplier VAT number:
            // out of scope, reverse charge, import, or non-recoverable VAT.
            A("err.a49.noVatNo", "المورد ليس له رقم ضريبي، فلا يمكن خصم ضريبة على فاتورته. إن كان غير مسجل في الضريبة فسطوره «خارج النطاق»؛ وإن كان موردًا بالخارج لخدمة فاختر «الاحتساب العكسي»، ولبضاعة مستوردة اختر الاستيراد؛ وإلا اجعل الضريبة غير قابلة للاسترداد.",
                            "The supplier has no VAT number, so no VAT can be deducted on its invoice. An unregistered supplier's lines are «out of scope»; a supplier abroad of services → «reverse charge», imported goods → import; otherwise make the VAT non-recoverable.");
            // {0} echoes the entered number back. The stated rule is 15 digits with 3 first and
            // last. err.a49.cardVatFormat repeats the same rule for the number on the supplier
            // card, so a change to the rule's wording has to be made in both keys.
            A("err.a49.vatFormat", "الرقم الضريبي للمورد «{0}» غير صحيح: 15 رقمًا يبدأ وينتهي بالرقم 3.", "The supplier VAT number «{0}» is not valid: 15 digits, first and last 3.");
            A("err.a49.kind", "نوع مستند المورد غير معروف.", "Unknown supplier document kind.");
            A("err.a49.invVat", "ضريبة فاتورة المورد لا تكون بالسالب.", "The supplier invoice VAT cannot be negative.");
            // {0} takes the list of absent items. The a49.miss.* texts further down are short
            // lower-case noun phrases worded to sit in that slot, giving for example "Missing:
            // supplier VAT number, tax invoice number."
            A("err.a49.missing", "لا يمكن خصم ضريبة هذه الفاتورة بدون مستند المورد. ناقص: {0}.", "The VAT of this invoice cannot be deducted without the supplier's document. Missing: {0}.");
            // The two phrases that follow are worded lower-case to fill {0} and {1}, which yields
            // "Choose: complete «Supplier invoice details», or make the VAT «non-recoverable»
            // (added to cost)."
            A("a49.choices", "اختر: {0}، أو {1}.", "Choose: {0}, or {1}.");
            A("a49.choice.enter", "أكمل «بيانات فاتورة المورد»", "complete «Supplier invoice details»");
            A("a49.choice.nonRec", "اجعل الضريبة «غير قابلة للاسترداد» (تُضاف للتكلفة)", "make the VAT «non-recoverable» (added to cost)");
            // {0} is the supplier invoice date and {1} the purchase invoice's tax period. The rule
            // in the text is that the deduction may not come before the document, and its remedy
            // is to re-date the purchase invoice or give up recovery.
            A("err.a49.invDateLater", "تاريخ فاتورة المورد {0} بعد نهاية الفترة الضريبية لهذه الفاتورة ({1}): الخصم لا يسبق المستند. سجّل فاتورة المشتريات بتاريخ استلام فاتورة المورد، أو اجعل الضريبة غير قابلة للاسترداد.",
                            "The supplier invoice date {0} is after this invoice's tax period ({1}): the deduction cannot come before the document. Date the purchase invoice on receipt of the supplier invoice, or make the VAT non-recoverable.");
            // {0} is the purchase invoice VAT and {1} the total typed from the supplier invoice.
            // For example, 160 against 150 produces "The invoice VAT 160 is more than the supplier
            // invoice VAT 150."
            A("err.a49.overInvVat", "ضريبة الفاتورة {0} أكبر من ضريبة فاتورة المورد {1}.", "The invoice VAT {0} is more than the supplier invoice VAT {1}.");
            // This covers a return with VAT entered without an original invoice. Its evidence is
            // the supplier's credit note, so the caption pair lbl.supNoteNo/lbl.supNoteDate and
            // the matching col.* headers refer to it.
            A("err.a49.prEvidence", "مرتجع مشتريات بضريبة بدون فاتورة أصلية: اكتب اسم المورد ورقمه الضريبي ورقم وتاريخ إشعار المورد الدائن، أو اختر «من فاتورة».",
                            "Purchase return with VAT and no original invoice: enter the supplier name, VAT number and the supplier credit-note number and date, or use «From invoice».");
            // The warn. prefix and the trailing "Continue?" make this a question the user may
            // answer yes to, unlike the err. keys. {0} is the amount, which the text says is
            // compared including VAT against the 1,000 threshold.
            A("warn.a49.simplified1000", "الفاتورة المبسطة لمنشأة تكون أقل من 1,000 ريال (المادة 53/1/ج)، وهذه {0}. الأصح «فاتورة ضريبية» أو «مستند آخر» بملاحظة. (المبلغ يُقارن شاملًا الضريبة: قراءة المشروع الأحوط.) متابعة؟",
                            "A simplified invoice to a business must be below SAR 1,000 (Art.53(1)(c)); this one is {0}. A «tax invoice» or «other document» with a note fits better. (Compared with VAT: the project's cautious reading.) Continue?");
            // {0} is the supplier invoice number and {1} the purchase invoice that already carries
            // it. The dup* keys that follow cover the case where one supplier invoice is spread
            // over several purchase invoices.
            A("err.a49.duplicate", "فاتورة المورد {0} مسجلة في فاتورة مشتريات أخرى رقم {1}.", "Supplier invoice {0} is already on purchase invoice no. {1}.");
            // The stated reason for asking for the supplier invoice VAT total is to cap the total
            // deducted. dupCap reports a breach with {0} as the summed VAT and {1} as that cap.
            // For example, purchase invoices with 90 and 80 against a 150 total give "…170, is
            // more than the supplier invoice VAT 150."
            A("err.a49.dupNeedsTotal", "فاتورة المورد مكررة: اكتب «ضريبة فاتورة المورد» (إجمالي ضريبتها) حتى لا يُخصم أكثر منها.",
                            "Repeated supplier invoice: enter «Supplier invoice VAT» (its VAT total) so no more than it is deducted.");
            A("err.a49.dupCap", "ضريبة فواتير المشتريات بنفس فاتورة المورد {0} أكبر من ضريبة فاتورة المورد {1}.", "The VAT of the purchase invoices with this supplier invoice, {0}, is more than the supplier invoice VAT {1}.");
            // These three messages mark the limits of the later evidence-completion action. It
            // works only on a posted invoice, only when VAT was deducted, and not when the
            // evidence is already complete.
            A("err.a49.completePosted", "إكمال بيانات المستند لفاتورة مشتريات مرحّلة فقط (المسودة تُعدّل مباشرة، والملغاة لا تُكمل).", "Evidence completion is for a posted purchase invoice only (edit a draft directly; a cancelled one is not completed).");
            A("err.a49.completeNotNeeded", "هذه الفاتورة لم تخصم ضريبة، فلا تحتاج مستندًا.", "This invoice deducts no VAT, so it needs no evidence.");
            A("err.a49.alreadyComplete", "بيانات مستند المورد مكتملة في هذه الفاتورة.", "The supplier evidence of this invoice is complete.");
            A("err.a49.futureDate", "تاريخ فاتورة المورد بعد اليوم.", "The supplier invoice date is after today.");
            // Two short labels share each of these lines. They are items for the {0} list in
            // err.a49.missing.
            A("a49.miss.vat", "الرقم الضريبي للمورد", "supplier VAT number"); A("a49.miss.kind", "نوع المستند", "document kind");
            A("a49.miss.date", "تاريخ فاتورة المورد", "supplier invoice date"); A("a49.miss.no", "رقم الفاتورة الضريبية", "tax invoice number");
            A("a49.miss.note", "ملاحظة المستند", "document note"); A("a49.miss.payRef", "مرجع الدفع", "payment reference");
            // beforeEvidence is the one list item that names a timing problem rather than an
            // absent field, so a list may combine both kinds.
            A("a49.miss.name", "اسم المورد", "supplier name"); A("a49.miss.beforeEvidence", "خُصمت قبل تاريخ فاتورة المورد", "deducted before the supplier invoice date");
            A("err.a49.cardVatFormat", "الرقم الضريبي في بطاقة المورد «{0}» غير صحيح (15 رقمًا يبدأ وينتهي بالرقم 3): صحّحه في بطاقة المورد.", "The VAT number on the supplier card «{0}» is not valid (15 digits, first and last 3): correct it on the supplier card.");
            // This complements the return message above. A return with no original invoice must
            // either carry its own credit-note evidence or be made from an invoice. It may not
            // fall back to non-recoverable VAT the way a purchase invoice can.
            A("err.a49.prNonRec", "مرتجع مشتريات بلا فاتورة أصلية لا يُرحَّل بضريبة «غير قابلة للاسترداد»: اعمله «من فاتورة» حتى يتبع معاملة فاتورته.", "A purchase return without its original invoice cannot take «non-recoverable» VAT: make it «From invoice» so it follows its invoice's treatment.");
            // Simplified invoices are reported as repeats by supplier, date and VAT amount. {0} is
            // the date, {1} the VAT and {2} the purchase invoice number.
            A("err.a49.duplicateReceipt", "فاتورة مبسطة من نفس المورد بتاريخ {0} وضريبة {1} مسجلة في فاتورة المشتريات رقم {2}.", "A simplified invoice of the same supplier dated {0} with VAT {1} is already on purchase invoice no. {2}.");
            // {0} lists the differing VAT totals typed on purchase invoices that cite the same
            // supplier invoice. The text states the rule that one supplier invoice has one total.
            A("err.a49.dupCapDiffers", "فاتورة المورد الواحدة لها إجمالي ضريبة واحد، والمكتوب في فواتير المشتريات مختلف: {0}.", "One supplier invoice has one VAT total; the purchase invoices carry different ones: {0}.");
            // This is shown when another device is posting a purchase invoice with the same
            // supplier invoice at that moment. The text asks for a retry rather than reporting a
            // duplicate.
            A("err.a49.busy", "فاتورة مشتريات أخرى بنفس فاتورة المورد تُرحَّل الآن على جهاز آخر. أعد المحاولة بعد قليل.", "Another purchase invoice with the same supplier invoice is being posted on another device. Try again shortly.");
            // audit.a49.* texts label audit-trail entries. This one and audit.a49.complete,
            // duplicate and partyVat near the end of this loader record completion, an accepted
            // repeat, and a VAT number saved to a card.
            A("audit.a49.beforeEvidence", "خصم قبل مستند المورد (إكمال)", "Deducted before the supplier evidence (completion)");
            A("a49.miss.vatFormat", "رقم ضريبي غير صحيح", "invalid VAT number");
            // Keys are built as ev.kind. followed by a one-letter kind, T, S or O, and the key
            // with nothing after the dot gets a dash. A row whose kind code is empty therefore
            // still has a text to show.
            A("ev.kind.", "—", "—"); A("ev.kind.T", "فاتورة ضريبية", "Tax invoice");
            A("ev.kind.S", "فاتورة ضريبية مبسطة", "Simplified tax invoice");
            A("ev.kind.O", "مستند آخر (بتقدير الهيئة)", "Other document (ZATCA's discretion)");
            // This title is quoted inside several messages, such as noSupplier, a49.choice.enter
            // and msg.a49.chooseNonRec. Renaming it here alone leaves those messages pointing at
            // the old wording.
            A("ev.block", "بيانات فاتورة المورد", "Supplier invoice details");
            A("ev.required", "* مطلوب لخصم الضريبة", "* required to deduct the VAT");
            // The lbl.* texts are the field captions of the evidence block. The col.* keys further
            // down repeat them as report column headers, so a caption change usually belongs in
            // both.
            A("lbl.supName", "مورد لمرة واحدة", "One-time supplier"); A("lbl.supVat", "الرقم الضريبي للمورد", "Supplier VAT no.");
            A("lbl.evKind", "نوع مستند المورد", "Supplier document"); A("lbl.supInvNo", "رقم فاتورة المورد", "Supplier invoice no.");
            A("lbl.supInvDate", "تاريخ فاتورة المورد", "Supplier invoice date"); A("lbl.supSupplyDate", "تاريخ التوريد", "Supply date");
            A("lbl.supInvVat", "ضريبة فاتورة المورد", "Supplier invoice VAT"); A("lbl.evNote", "ملاحظة المستند", "Document note");
            A("lbl.evPayRef", "مرجع الدفع", "Payment reference"); A("lbl.supNoteNo", "رقم إشعار المورد الدائن", "Supplier credit note no.");
            A("lbl.supNoteDate", "تاريخ الإشعار", "Credit note date");
            // The hint restates the three document kinds with their conditions: buyer's name and
            // sequence number, below 1,000, or a note plus the payment reference.
            A("ev.hint.kind", "فاتورة ضريبية: تصدر باسم منشأتك (المشتري) وتحمل رقمًا تسلسليًا. مبسطة: لمنشأة بأقل من 1,000 ريال. مستند آخر: بملاحظة ومرجع الدفع.",
                            "Tax invoice: issued in your company's (the buyer's) name, with a sequential number. Simplified: to a business below SAR 1,000. Other: with a note and the payment reference.");
            A("ev.hint.date", "إن لم تصل فاتورة المورد بعد: سجّل فاتورة المشتريات بتاريخ استلامها، أو اجعل الضريبة غير قابلة للاسترداد. اترك التاريخ بلا علامة إن لم يُدخل.",
                            "If the supplier invoice has not arrived: date the purchase invoice on its receipt, or make the VAT non-recoverable.");
            // The supplier-invoice VAT field is described as optional except when one supplier
            // invoice is split across purchase invoices, which is the case the dup* messages
            // enforce.
            A("ev.hint.invVat", "إجمالي ضريبة فاتورة المورد (اختياري، ومطلوب إذا قُسّمت فاتورة المورد على أكثر من فاتورة مشتريات).", "The supplier invoice's VAT total (optional; needed when one supplier invoice is split over several purchase invoices).");
            // {0} carries the explanation shown above the question. The English text says a "No"
            // answer goes back to completing the supplier invoice details rather than posting.
            A("msg.a49.chooseNonRec", "{0}\n\nهل تُرحَّل الفاتورة بضريبة «غير قابلة للاسترداد» (تُضاف إلى التكلفة ولا تدخل الخانة 7)؟\n«لا» = الرجوع لإكمال بيانات فاتورة المورد.",
                            "{0}\n\nPost it with «non-recoverable» VAT (added to cost, not in box 7)?\nNo = go back and complete the supplier invoice details.");
            // {0} is the supplier invoice number and {1} the earlier purchase invoice. A yes
            // answer is what audit.a49.duplicate names.
            A("msg.a49.dupAsk", "فاتورة المورد رقم «{0}» سُجّلت سابقًا في فاتورة المشتريات رقم {1}.\nإن كانت فاتورة مجمّعة أو مقسّمة على أكثر من فاتورة فتابع، ولن يُخصم أكثر من ضريبة فاتورة المورد. متابعة؟",
                            "Supplier invoice «{0}» is already on purchase invoice no. {1}.\nContinue only if it is a summary invoice or one invoice split over several (the VAT deducted never exceeds the supplier invoice's VAT). Continue?");
            // {0} is the VAT number just entered and {1} the supplier's name.
            A("msg.a49.saveVatToCard", "حفظ الرقم الضريبي {0} في بطاقة المورد «{1}»؟", "Save VAT number {0} on the card of supplier «{1}»?");
            // The button and the window title share one text. rpt.a49Evidence and mnu.a49Evidence
            // below also share one, so both of each pair have to change together.
            A("btn.evidence", "إكمال بيانات المستند الضريبي", "Complete the tax evidence");
            A("ttl.evidence", "إكمال بيانات المستند الضريبي", "Complete the tax evidence");
            // The text promises that completion stores evidence only, with no amounts, accounts,
            // dates or entries changed, and leaves correcting an earlier return to the accountant.
            A("ev.completeHint", "تُحفظ بيانات المستند فقط: لا يتغير مبلغ ولا حساب ولا تاريخ ولا قيد. إن خُصمت الضريبة في إقرار سابق بلا مستند، فيُصحَّح ذلك الإقرار وفق المادة 63 من اللائحة (عمود «تصحيحات» في ورقة الإقرار) بقرار المحاسب.",
                            "Only the evidence is saved: no amount, account, date or entry changes. If the VAT was deducted in an earlier return without evidence, that return is corrected under Art.63 of the Regulations («Corrections» on the return worksheet), by the accountant.");
            A("lbl.evCompleted", "اكتملت بيانات المستند لاحقًا: {0}", "Evidence completed later: {0}");
            A("rpt.a49Evidence", "مشتريات بضريبة بلا مستند مكتمل", "Purchases with VAT and no complete evidence");
            A("mnu.a49Evidence", "مشتريات بضريبة بلا مستند مكتمل", "Purchases with VAT and no complete evidence");
            A("col.supVat", "الرقم الضريبي للمورد", "Supplier VAT no."); A("col.evKind", "نوع المستند", "Document kind");
            A("col.supInvNo", "رقم فاتورة المورد", "Supplier invoice no."); A("col.supInvDate", "تاريخ فاتورة المورد", "Supplier invoice date");
            A("col.supNoteNo", "رقم إشعار المورد", "Supplier credit note no."); A("col.supNoteDate", "تاريخ الإشعار", "Credit note date");
            // col.a49Deadline is explained in rpt.a49Note2 as 31 December of the supply year plus
            // five. A supply in year Y therefore shows 31 December of Y+5.
            A("col.a49Missing", "الناقص", "Missing"); A("col.a49Deadline", "آخر موعد للخصم", "Deduction limit");
            A("rpt.a49Note1", "فواتير مشتريات مرحّلة خصمت ضريبة بدون مستند مورد مكتمل (المادة 49/7). أرقامها لم تُعدَّل: افتح الفاتورة واستخدم «إكمال بيانات المستند الضريبي».",
                            "Posted purchase invoices that deducted VAT without complete supplier evidence (Art.49(7)). Their figures are unchanged: open the invoice and use «Complete the tax evidence».");
            A("rpt.a49Note2", "تصحيح إقرار سابق يكون وفق المادة 63 من اللائحة بقرار المحاسب. «آخر موعد للخصم» = 31 ديسمبر من سنة التوريد + 5 (المادة 49/8).", "An earlier return is corrected under Art.63 of the Regulations, by the accountant. «Deduction limit» = 31 Dec of the supply year + 5 (Art.49(8)).");
            // {0} is the count of purchase invoices in the period and {1} their VAT total.
            // vr.note.a49 takes just the count. Both state that box 7 is unchanged.
            A("vr.iss.a49", "{0} فاتورة مشتريات في الفترة خصمت ضريبة {1} بدون مستند مورد مكتمل — راجع «مشتريات بضريبة بلا مستند مكتمل». الخانة 7 لم تتغير؛ الإكمال أو التصحيح وفق المادة 63 قرار المحاسب.",
                            "{0} purchase invoices of the period deducted VAT {1} without complete supplier evidence — see «Purchases with VAT and no complete evidence». Box 7 is unchanged; completing, or correcting under Art.63, is the accountant's decision.");
            A("vr.note.a49", "منها {0} بدون مستند مورد مكتمل", "of which {0} without complete supplier evidence");
            // This perm. key is the right named by the completion action, separate from the
            // ordinary purchase rights.
            A("perm.purchase.evidence.complete", "إكمال بيانات المستند الضريبي لفاتورة مشتريات مرحّلة", "Complete the tax evidence of a posted purchase invoice");
            A("scr.purchaseEvidence", "بيانات مستند المورد (المادة 49)", "Supplier evidence (Art.49)");
            A("audit.a49.complete", "إكمال بيانات مستند مورد", "Supplier evidence completed");
            A("audit.a49.duplicate", "فاتورة مورد مكررة (متابعة)", "Repeated supplier invoice (continued)");
            A("audit.a49.partyVat", "حفظ رقم ضريبي في بطاقة مورد", "VAT number saved on a supplier card");
        }

        /// <summary>
        /// Texts for the website menu item and for an update that needs the full setup. These
        /// multi-line messages use "\r\n", while the other loaders use "\n".
        /// </summary>
        private static void LoadWebsiteAndSetupTexts()
        {
            // الموقع الرسمي: قائمة المساعدة + سطر حالة التحديث
            A("mnu.website", "موقع المحور المحاسبي (آخر إصدار والجديد)", "Mehwar ERP website (latest version, what's new)");
            A("lbl.website", "الموقع", "Website");
            A("upd.needsSetup", "يتوفر الإصدار {0} ويحتاج تثبيت ملف الإعداد الكامل — «تعليمات ← التحقق من التحديثات» للتفاصيل", "Version {0} is available and needs the full setup — «Help → Check for updates» for details");
            // {0} is the version, {1} the signed download link, {2} the SHA-256 value and {3} a
            // further block of text. The texts state that the file is only downloaded and
            // hash-checked, never run automatically.
            A("upd.needsSetupOpen", "يتوفر الإصدار {0}، وهو تحديث كبير يُثبَّت بملف الإعداد الكامل وليس كتحديث عادي.\r\n\r\nرابط التحميل الموقّع من المالك:\r\n{1}\r\nالبصمة SHA-256:\r\n{2}\r\n\r\n{3}\r\n\r\nهل تريد أن ينزّله البرنامج الآن ويتحقق من بصمته؟ (يمكنك متابعة العمل أثناء التنزيل، ولن يُشغَّل الملف تلقائيًا)",
                            "Version {0} is available. It is a big update installed with the full setup, not as a normal update.\r\n\r\nDownload link signed by the owner:\r\n{1}\r\nSHA-256:\r\n{2}\r\n\r\n{3}\r\n\r\nShall the program download it now and check its hash? (you can keep working; the file is not run automatically)");
            A("upd.setupDownloading", "جارٍ تنزيل ملف الإعداد الكامل للإصدار {0} والتحقق من بصمته…", "Downloading the full setup {0} and checking its hash…");
            A("upd.setupLater", "متابعة العمل (يكمل التنزيل في الخلفية)", "Keep working (download continues in the background)");
            A("upd.setupReady", "ملف الإعداد الكامل للإصدار {0} جاهز ومتحقق منه: {1}", "The full setup {0} is ready and verified: {1}");
            // The ready message repeats the install order the user should follow: backup, close on
            // every computer, main computer first, then sub-devices.
            A("upd.setupReadyInfo", "تم تنزيل ملف الإعداد الكامل للإصدار {0} وتطابقت بصمته مع توقيع المالك ✔\r\n{1}\r\n\r\nقبل تشغيله: خذ نسخة احتياطية، وأغلق البرنامج على كل الأجهزة، وثبّته على الجهاز الرئيسي أولًا ثم الأجهزة الفرعية، خارج أوقات العمل.",
                            "The full setup {0} was downloaded and its hash matches the owner's signature ✔\r\n{1}\r\n\r\nBefore you run it: take a backup, close the program on every computer, and install it on the main computer first, then the sub-devices, outside working hours.");
            // {0} is the failure reason. The text assures the user that nothing was run.
            A("upd.setupFailed", "تعذّر تنزيل ملف الإعداد الكامل: {0}\r\nلم يُشغَّل أي ملف. حاول لاحقًا من «تعليمات ← التحقق من التحديثات».", "The full setup could not be downloaded: {0}\r\nNothing was run. Try again later from «Help → Check for updates».");
        }
        /// <summary>
        /// Texts for view and print rights, cashier shifts, group administration, restored and
        /// view-only company copies, sign-in lockout, and the permission matrix.
        /// </summary>
        private static void LoadShiftAndPermissionTexts()
        {
            // perm.op.* are single operation words, while the other perm.* keys are whole right
            // names.
            A("perm.op.view", "فتح", "open");
            A("perm.op.print", "طباعة", "print");
            A("perm.items.view", "فتح شاشة المواد", "Open items");
            A("perm.items.print", "طباعة ملصقات المواد", "Print item labels");
            A("perm.parties.view", "فتح شاشة العملاء والموردين", "Open customers & suppliers");
            A("perm.masters.view", "فتح المدخلات الأساسية", "Open basic lists");
            A("perm.reports.print", "طباعة التقارير", "Print reports");
            A("perm.reports.export", "تصدير التقارير (Excel / PDF)", "Export reports (Excel / PDF)");
            A("perm.view.cost", "إظهار متوسط التكلفة وسعر التكلفة", "Show average and card cost");
            A("perm.view.purchasePrice", "إظهار سعر الشراء", "Show purchase price");
            A("perm.view.profit", "إظهار الربح", "Show profit");
            A("perm.view.levelPrices", "إظهار أسعار الجملة ومستويات الأسعار", "Show wholesale / level prices");
            // The text makes the negative-stock right conditional on the company allowing it, so
            // granting the right alone is not described as enough.
            A("perm.stock.negative", "صرف أو بيع كمية أكثر من الرصيد — بالسالب (إذا سمحت الشركة)", "Issue or sell below zero stock (when the company allows it)");
            // This is shown in place of cost and inventory entries for a group without the
            // show-cost right, perm.view.cost.
            A("lbl.costLinesHidden", "قيود التكلفة والمخزون غير معروضة لمجموعتك (لا تملك صلاحية «إظهار متوسط التكلفة»).", "Cost and inventory entries are hidden for your group (no «show cost» right).");
            // ورديات الكاشير
            A("perm.shift.open", "فتح وإغلاق ورديته (الكاشير)", "Open / close own shift");
            // perm.shift.open covers only the cashier's own shift. This key extends view and close
            // to every user's shifts, and lbl.otherShift labels such a shift.
            A("perm.shift.view", "عرض وإغلاق ورديات كل المستخدمين", "View / close every user's shifts");
            A("scr.shifts", "ورديات الكاشير (فتح / إغلاق اليومية)", "Cashier shifts (open / close day)");
            A("frm.shift", "وردية الكاشير", "Cashier shift");
            A("mnu.shift", "وردية الكاشير (فتح / إغلاق اليومية)", "Cashier shift (open / close day)");
            A("mnu.shiftList", "تقرير الورديات", "Shifts report");
            A("rpt.shift", "تقرير إغلاق الوردية", "Shift close report");
            A("rpt.shifts", "تقرير الورديات", "Shifts report");
            A("lbl.shiftStillOpen", "مفتوحة حتى الآن", "still open");
            A("lbl.shiftNone", "لا توجد وردية مفتوحة لك على هذا الجهاز.", "You have no open shift on this computer.");
            // {0} is the opening time, {1} the cash box and {2} the opening float.
            A("lbl.shiftOpenSince", "وردية مفتوحة منذ {0} — الصندوق: {1} — العهدة: {2}", "Shift open since {0} — cash box: {1} — float: {2}");
            A("lbl.openingCash", "مبلغ العهدة (الفكة) في الدرج", "Opening float in the drawer");
            A("lbl.countedCash", "النقد المعدود في الدرج", "Counted cash in the drawer");
            A("btn.openShift", "فتح الوردية", "Open shift");
            A("btn.closeShift", "إغلاق الوردية", "Close shift");
            A("btn.printShift", "طباعة تقرير الوردية", "Print shift report");
            // The labels from opening float to cash purchase returns are the cash lines of the
            // shift report that lead up to shift.expected.
            A("shift.opening", "العهدة الافتتاحية", "Opening float");
            A("shift.cashSales", "مبيعات نقدية", "Cash sales");
            A("shift.cashReturns", "مرتجعات مبيعات نقدية", "Cash sales returns");
            A("shift.cashReceipts", "سندات قبض نقدية", "Cash receipts");
            A("shift.cashPayments", "سندات صرف نقدية", "Cash payments");
            A("shift.cashPurchases", "مشتريات نقدية", "Cash purchases");
            A("shift.cashPurchaseReturns", "مرتجعات مشتريات نقدية", "Cash purchase returns");
            A("shift.expected", "النقد المتوقع في الدرج", "Expected cash in the drawer");
            A("shift.counted", "النقد المعدود", "Counted cash");
            // The sign convention in the text is over positive, short negative. An expected 500
            // with 480 counted shows −20.
            A("shift.difference", "الفرق (زيادة + / عجز −)", "Difference (over + / short −)");
            // Card, credit and net sales are reported apart from the drawer lines, so they do not
            // enter the expected cash.
            A("shift.cardSales", "مبيعات شبكة / تحويل / صندوق آخر (صافي)", "Card / transfer / other box sales (net)");
            A("shift.creditSales", "مبيعات آجلة (صافي)", "Credit sales (net)");
            A("shift.netSales", "صافي المبيعات شامل الضريبة", "Net sales incl. VAT");
            // Five placeholders: cash box, device, invoice count, return count and documents
            // cancelled within the shift. The text states that the difference is recorded but not
            // posted as an entry.
            A("shift.footer", "الصندوق: {0} — الجهاز: {1} — فواتير: {2} — مرتجعات: {3} — مستندات ملغاة داخل الوردية: {4}. الفرق يُسجَّل ولا يُرحَّل قيدًا تلقائيًا.", "Cash box: {0} — device: {1} — invoices: {2} — returns: {3} — cancelled in the shift: {4}. The difference is recorded, not posted automatically.");
            A("err.shiftAmount", "المبلغ لا يمكن أن يكون سالبًا.", "The amount cannot be negative.");
            A("err.shiftCashBox", "اختر صندوقًا نقديًا للوردية.", "Choose a cash box for the shift.");
            A("err.shiftAlreadyOpen", "لديك وردية مفتوحة على هذا الجهاز؛ أغلقها أولًا.", "You already have an open shift on this computer; close it first.");
            A("err.shiftNotOpen", "الوردية غير مفتوحة.", "The shift is not open.");
            A("err.shiftCountRequired", "اكتب النقد المعدود في الدرج قبل إغلاق الوردية.", "Enter the counted cash before closing the shift.");
            // {0}, {1} and {2} are expected, counted and difference. The confirmation warns that
            // closing is final.
            A("msg.shiftCloseConfirm", "إغلاق الوردية؟\nالمتوقع: {0}\nالمعدود: {1}\nالفرق: {2}\nلا يمكن إعادة فتح الوردية بعد إغلاقها.", "Close the shift?\nExpected: {0}\nCounted: {1}\nDifference: {2}\nA closed shift cannot be reopened.");
            A("lbl.otherShift", "وردية مستخدم آخر (إشراف)", "Another user's shift (supervisor)");
            A("err.notFound", "السجل غير موجود.", "Record not found.");
            A("col.device", "الجهاز", "Device");
            A("col.opened", "الفتح", "Opened");
            A("col.closed", "الإغلاق", "Closed");
            A("col.shiftExpected", "المتوقع", "Expected");
            A("col.shiftCounted", "المعدود", "Counted");
            A("col.difference", "الفرق", "Difference");
            // These rules limit group administration: admin-only actions, no editing one's own
            // group, no granting beyond one's own rights ({0} names the right), and a protected
            // primary administrator.
            A("err.adminOnly", "هذه العملية لمدير النظام فقط (مجموعة مدير النظام أو حساباتها).", "Only an administrator can do this (administrator group or accounts).");
            A("err.ownGroup", "لا يمكنك تعديل صلاحيات مجموعتك أو نقل نفسك إلى مجموعة أخرى؛ يطلبها مدير النظام.", "You cannot change your own group's rights or move yourself to another group; ask the administrator.");
            A("err.grantBeyond", "لا يمكنك منح صلاحية لا تملكها أنت: {0}", "You cannot grant a right you do not have yourself: {0}");
            A("err.primaryAdmin", "حساب مدير النظام الرئيسي (المُنشأ مع الشركة) لا يمكن تعطيله ولا نقله من مجموعة مدير النظام.", "The primary administrator account (created with the company) cannot be disabled or moved out of the administrator group.");
            A("lbl.primaryAdminTag", "مدير النظام الرئيسي", "primary administrator");
            A("lbl.restoredCopy", "نسخة مستعادة {0}", "restored copy {0}");
            A("lbl.companyCode", "كود {0}", "code {0}");
            // This explains that restoring an existing company as new gives a view-only copy.
            // lbl.archiveCopy and err.archiveCopy below are the marker and the refusal message for
            // that copy.
            A("msg.restoreAsNewDuplicate", "الشركة «{0}» موجودة بالفعل على هذا الجهاز.\n«استعادة كشركة جديدة» تُنشئ نسخة ثانية للاطلاع فقط (تظهر في شاشة الدخول بعلامة «نسخة اطلاع فقط» ولا تُسجَّل فيها حركات).\nلإرجاع بيانات الشركة الحالية من نسخة احتياطية استخدم «استعادة فوق الشركة الحالية» من شاشة النسخ الاحتياطي.\nهل تريد إنشاء نسخة اطلاع فعلًا؟",
                                           "The company \"{0}\" already exists on this computer.\n\"Restore as new company\" creates a second, view-only copy (marked «view-only copy», no transactions).\nTo bring the current company back from a backup use \"Restore over the current company\".\nCreate a view-only copy anyway?");
            A("lbl.archiveCopy", "نسخة اطلاع فقط", "view-only copy");
            A("err.archiveCopy", "هذه نسخة اطلاع فقط من شركة موجودة على هذا الجهاز: يمكن الاطلاع والطباعة فقط، ولا تُسجَّل فيها حركات. سجّل الحركات في الشركة الأصلية.", "This is a view-only copy of a company that exists on this computer: viewing and printing only, no transactions. Work in the original company.");
            // A second company with the same tax number is refused outright, unlike the view-only
            // restore path above.
            A("err.companyExists", "الشركة «{0}» موجودة بالفعل على هذا الجهاز بنفس الرقم الضريبي؛ لا تُنشأ نسخة ثانية منها.", "The company \"{0}\" already exists on this computer with the same tax number; a second copy is not created.");
            // {0} is the remaining lockout in minutes.
            A("err.lockedFor", "تم إيقاف الدخول مؤقتًا بعد محاولات خاطئة متكررة. حاول بعد {0} دقيقة، أو اطلب من مدير النظام إعادة تعيين كلمة المرور.", "Sign-in is paused after repeated wrong passwords. Try again in {0} minute(s), or ask the administrator to reset the password.");
            A("err.userInactive", "هذا المستخدم موقوف. راجع مدير النظام.", "This user is disabled. Ask the administrator.");
            // {0} is the licensed edition's name, and lbl.edition is its caption.
            A("err.editionProfile", "هذا النشاط غير متاح في «{0}» المرخّص لهذا الجهاز. لتغيير الإصدار تواصل مع مالك البرنامج.", "This activity is not part of the licensed \"{0}\". To change the edition contact the program owner.");
            A("lbl.edition", "الإصدار", "Edition");
            A("frm.rolePerms", "صلاحيات المجموعات", "Group permissions");
            A("lbl.groups", "المجموعات", "Groups");
            A("lbl.groupPolicies", "إعدادات المجموعة", "Group settings");
            A("lbl.groupPriceBasis", "تحديد سعر البيع", "Default sale price");
            A("col.screen", "الشاشة", "Screen");
            // The six col.op.* headers are the permission matrix columns. The scr.* texts from
            // scr.items onward are its rows, and lbl.permMatrixHint explains ticking by header or
            // by screen name.
            A("col.op.open", "فتح", "Open");
            A("col.op.save", "حفظ", "Save");
            A("col.op.post", "ترحيل", "Post");
            A("col.op.cancel", "إلغاء / حذف", "Cancel / delete");
            A("col.op.print", "طباعة", "Print");
            A("col.op.export", "تصدير", "Export");
            A("lbl.permMatrixHint", "اضغط على عنوان العمود لتحديد العمود كله أو إلغائه، وعلى اسم الشاشة لتحديد سطرها كله.", "Click a column header to tick or clear the whole column, or a screen name to tick its whole row.");
            // This states that the administrator group holds every permission and is not editable
            // in the matrix.
            A("lbl.adminAllPerms", "مجموعة «مدير النظام» لها كل الصلاحيات ولا تُعدَّل.", "The administrator group has every permission and cannot be edited.");
            A("scr.items", "المواد (الأصناف)", "Items");
            A("scr.parties", "العملاء والموردين", "Customers & suppliers");
            A("scr.masters", "المدخلات الأساسية (وحدات، فئات، مستودعات، صناديق، مراكز تكلفة)", "Basic lists");
            A("scr.accounts", "دليل الحسابات", "Chart of accounts");
            A("scr.reports", "التقارير", "Reports");
            A("scr.reportsFin", "التقارير المالية", "Financial reports");
            A("scr.users", "المستخدمون والصلاحيات", "Users & permissions");
            A("scr.settings", "خيارات البرنامج", "Settings");
            A("scr.periodLock", "إقفال الفترات ونهاية السنة", "Period lock & year end");
            A("scr.backup", "النسخ الاحتياطي", "Backup");
            A("scr.restore", "استعادة النسخ", "Restore");
            A("scr.import", "استيراد البيانات", "Import");
            A("scr.audit", "سجل حركات المستخدمين", "Audit trail");
        }

        /// <summary>
        /// Texts for owner mode, edition switching and mixed payment.
        /// </summary>
        private static void LoadOwnerModeTexts()
        {
            // pay.M gives the text for payment mode M, shown as Mixed, and the mixed-payment rules
            // follow below.
            A("pay.M", "مختلط", "Mixed");
            // وضع المالك
            A("lbl.ownerMode", "وضع المالك:", "Owner mode:");
            A("btn.ownerOpenEdition", "فتح الإصدار", "Open edition");
            A("mnu.ownerMode", "وضع المالك", "Owner mode");
            A("mnu.ownerSwitch", "تبديل الإصدار", "Switch edition");
            // The text pairs the payment kind with the kind of account: cash goes to a cash box,
            // card or transfer to a bank account.
            A("err.payBoxKind", "الدفع النقدي يذهب لصندوق نقدي، والشبكة أو التحويل لحساب بنكي. عرّف حساباً مناسباً في «الصناديق والبنوك».", "Cash goes to a cash box, card or transfer to a bank account. Define one in «Cash & banks».");
            A("err.payModeInvalid", "طريقة الدفع غير صحيحة.", "Invalid payment method.");
            A("err.mixedSalesOnly", "الدفع المختلط لفواتير المبيعات فقط.", "Mixed payment is for sales invoices only.");
            // A mixed payment needs at least two parts, each cash, card or transfer with a
            // positive amount, and is allowed on sales invoices only.
            A("err.mixedParts", "الدفع المختلط: جزآن على الأقل، كل جزء نقدي أو شبكة أو تحويل بمبلغ موجب.", "Mixed payment: at least two parts, each cash, card or transfer with a positive amount.");
            // {0} is the sum of the parts and {1} the invoice total. Parts of 60 and 40 against
            // 110 read "The parts (100) do not add up to the invoice total (110)."
            A("err.mixedSum", "مجموع المبالغ ({0}) لا يساوي إجمالي الفاتورة ({1}).", "The parts ({0}) do not add up to the invoice total ({1}).");
        }
    }
}
