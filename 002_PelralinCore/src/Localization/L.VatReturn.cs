/*
 * Pairs each VAT return text key with an Arabic wording and an English wording, one call to A per
 * key, all inside one private static method of the partial class. The keys cover the sixteen box
 * captions and section headings, status names, warnings (vr.iss.*), reconciliation check captions
 * (vr.chk.*), error messages (err.*), dialog and button labels, settlement and payment voucher
 * notes, and permission and audit names. Many texts carry numbered placeholders such as {0}. In
 * every pair the Arabic and English wordings use the same numbers, so the same arguments fit
 * either language.
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        // VAT return worksheet and closing texts — `vr.`, `err.vr.`, `mnu.vatReturn`,
        // VAT return permissions and audit entries, and keys `col.vatBase` `col.vatBox` `lbl.customsPaidDate`
        // `scr.vatReturn` `scr.vatReturnPay` `scr.vatReturnOverride`.
        private static void LoadVatReturnTexts()
        {
// A yes/no question whose {0} takes the list of this year's periods that have no closed return. It
// warns ahead of the rule in vr.iss.fiscal, which says a return can no longer close once its
// fiscal year is closed.
A("vr.yearEndWarn","فترات ضريبية من هذه السنة بلا إقرار مُقفل: {0}. بعد إقفال السنة لا يمكن إقفال إقراراتها — أقفل الإقرارات أولًا. متابعة إقفال السنة رغم ذلك؟","Tax periods of this year without a closed VAT return: {0}. After the year-end closing their returns cannot be closed — close them first. Close the year anyway?");
// Differs from vr.chk.I8filed, where the recomputed VAT itself differs from the filed figure. Here
// only box amounts moved and the VAT stayed equal, so nothing is proposed as a box 14 correction
// and the text only points to the portal.
A("vr.iss.filedBoxes","تغيّرت مبالغ خانات هذا الإقرار المقدَّم (بدون تغيّر الضريبة) بمستندات بعد إقفاله — راجع تعديل الإقرار في البوابة.","Box amounts of this filed return changed (VAT unchanged) through documents after it was closed — consider amending the return on the portal.");
// {0} is the company's configured standard rate. The captions vr.box.1, 7, 8 and 9 write 15%
// literally, so they stay at 15% whatever rate is configured, and this warning covers that
// mismatch.
A("vr.iss.rate15","نسبة الضريبة الأساسية في بيانات الشركة {0}% وليست 15% — راجع الإعداد؛ خانات النموذج بنسبة 15%.","The company standard rate is {0}%, not 15% — check the setting; the form's boxes are at 15%.");
// Short per-row note that goes with the longer vr.iss.jvImplied. When a journal voucher gives only
// the VAT, the value is worked back as VAT ÷ rate. For example, VAT 150.00 at 15% gives a derived
// value of 1,000.00, which is exact only if the VAT was not rounded.
A("vr.note.implied","⚠ وعاء مستنتج من قيد — أدخل الوعاء الضريبي في سطر الضريبة.","⚠ Value derived from a journal voucher — enter the taxable value on the VAT line.");
// States the rule that vr.iss.zeroNoReason repeats: a zero-rating reason belongs to a whole
// document. Exports and domestic zero-rated sales therefore have to sit in different documents to
// land in box 4 and box 3 respectively.
A("vr.note.oneReason","سبب واحد لكل مستند: افصل الصادرات عن المبيعات الصفرية المحلية في مستندين.","One reason per document: put exports and domestic zero-rated sales in separate documents.");
// {0} is the start of the first return kept in the program. Periods before it are treated as filed
// elsewhere, so the ordering rule in vr.iss.order does not ask for them.
A("vr.iss.beforeFirst","أول إقرار في البرنامج يبدأ {0}: الفترات السابقة له لا تُقفل في البرنامج (قُدّمت خارجه).","The first return in the program starts {0}: earlier periods are not closed in the program (filed outside it).");
// Two placeholders: {0} is the corrected period and {1} is the discovery date. The text is worded
// as a reminder, not a blocking error.
A("vr.iss.discovered","تصحيح الفترة {0} اكتُشف في {1} خارج هذه الفترة — المادة 63(3): يُدرج في إقرار فترة الاكتشاف (تذكير).","The correction of {0} was discovered on {1}, outside this period — Art.63(3): it belongs in the return of the period of discovery (reminder).");
// Goes with vr.line.amended and vr.dlg.amended. A portal amendment is cleared from the VAT
// accounts to VAT payable rather than counted in box 14, so it stays out of the ±15,000 box 14
// limit in vr.iss.box14.
A("vr.iss.amended","تعديل إقرار الفترة {0} في البوابة ({1}): يُسوّى من حسابي الضريبة إلى الضريبة المستحقة، خارج الخانة 14.","Amendment of the return of {0} on the portal ({1}): cleared from the VAT accounts to VAT payable, outside box 14.");
// The follow-up of vr.iss.ledger. After a return closes with an override despite a ledger
// mismatch, {1} (the amount) from period {0} appears on later returns until a journal voucher
// clears it.
A("vr.iss.ledgerOld","فرق غير مسوّى من فترة {0}: {1} (أُقفل الإقرار بتجاوز) — سوّه بقيد.","Unreconciled difference from {0}: {1} (closed with an override) — clear it with a journal voucher.");
// Follows the closing order: a later return waits while the earlier one ({0}) is flagged as
// needing closing again (vr.st.reclose).
A("vr.iss.prevReclose","الإقرار السابق ({0}) يحتاج إعادة إقفال — أعد إقفاله أولًا.","The previous return ({0}) needs closing again — close it again first.");
A("err.vr.corrLater","التصحيح للفترة {0} ليس لفترة سابقة لهذا الإقرار.","The correction of {0} is not for a period before this return.");
// Names the steps when the period lock date ({0}) blocks a settlement that touches profit-and-loss
// or equity accounts: open the lock date, close the return, then set the lock date again.
// vr.dlg.lockAsk offers that last step after closing.
A("err.vr.lockedPnl","تاريخ إقفال الفترات {0}: قيد التسوية فيه سطور على حسابات أرباح وخسائر أو حقوق ملكية (تصحيح يدوي / رصيد مرحّل معدّل / رصيد افتتاحي) — افتح تاريخ الإقفال ثم أقفل الإقرار وأعد ضبطه.","Period lock date {0}: the settlement has lines on profit-and-loss or equity accounts (manual correction / changed carried credit / opening credit) — open the lock date, close the return, then set it again.");
// Asks for a retry because the corrections set changed between reading it and posting the
// settlement.
A("err.vr.corrChanged","تغيّرت التصحيحات أثناء الإقفال — أعد المحاولة.","The corrections changed while closing — try again.");
// Settlement line for the opening carried credit. Its entry rules are in err.vr.openingOnlyFirst
// and err.vr.openingReason, and vr.chk.opening reports it when it is not booked.
A("vr.line.opening","رصيد مرحّل افتتاحي لدى الهيئة (قبل البرنامج)","Opening carried credit with ZATCA (before the program)");
A("vr.line.box15","تعديل الرصيد المرحّل (الخانة 15)","Change of the carried credit (box 15)");
A("vr.line.amended","تعديل إقرار الفترة {0} في البوابة","Amendment of the return of {0} on the portal");
A("err.vr.zeroReasonDoc","السبب يُسجّل لمستند مبيعات مرحّل بنسبة صفرية ليس له سبب.","The reason is recorded for a posted zero-rated sales document that has none.");
A("err.vr.periodClosed","إقرار هذه الفترة مُقفل — أعد فتحه أولًا.","The return of this period is closed — reopen it first.");
// Two conditions at once: the document must be a posted customs import invoice, and the date may
// not be later than today.
A("err.vr.customsDoc","تاريخ سداد الجمارك لفاتورة استيراد جمركي مرحّلة، ولا يتجاوز اليوم.","The customs payment date is for a posted customs import invoice, and not after today.");
// Sets the allowed range for the customs payment date. Example: a declaration dated day 1 allows a
// payment date from day 1 to about a year later, and never a date after today.
A("err.customsPaidDate","تاريخ سداد الجمارك يكون في تاريخ البيان الجمركي أو بعده (خلال سنة)، ولا يتجاوز اليوم.","The customs payment date is on or after the customs declaration date (within a year), and not after today.");
A("audit.vrZeroReason","سبب صفرية للإقرار","Zero-rating reason for the return");
A("audit.vrCustomsDate","تاريخ سداد الجمارك","Customs payment date");
A("vr.btn.zeroReason","تسجيل سبب الصفرية","Record zero-rating reason");
A("vr.btn.customsDate","تاريخ سداد الجمارك","Customs payment date");
// The reason is stored only for the return, and the document itself stays unchanged. Recording it
// writes the audit entry named by audit.vrZeroReason.
A("vr.dlg.zeroReason","سبب النسبة الصفرية (للإقرار فقط — المستند لا يتغيّر)","Zero-rating reason (for the return only — the document does not change)");
A("vr.dlg.note","ملاحظة","Note");
A("vr.dlg.amendedLbl","تعديل في البوابة","Amended on the portal");
A("vr.dlg.amended","عُدّل إقرار تلك الفترة في البوابة (يُسوّى خارج الخانة 14)","That return was amended on the portal (cleared outside box 14)");
// Leaving the field empty keeps the computed box 15. A filled value is a change of the carried
// credit, which needs the reason asked for by vr.dlg.box15Reason (see err.vr.box15Reason) and
// posts the vr.line.box15 settlement line.
A("vr.dlg.box15","الخانة 15 من حساب الهيئة (اتركه فارغًا لاستخدام المحسوب)","Box 15 per ZATCA's account (leave empty to use the computed one)");
A("vr.dlg.box15Reason","سبب تعديل الخانة 15","Reason for changing box 15");
// A negative box 16 means a credit. The two choices that follow are vr.dlg.carry and
// vr.dlg.refund, and closing without picking one gives err.vr.creditChoice.
A("vr.dlg.creditNote","عند رصيد دائن (الخانة 16 بالسالب):","If net VAT is a credit (box 16 negative):");
A("vr.hint.prDate","تاريخ مرتجع المشتريات = تاريخ الإشعار الدائن من المورد (الإقرار الضريبي).","Purchase return date = the date of the supplier's credit note (VAT return).");
A("vr.title","ورقة عمل الإقرار الضريبي","VAT return worksheet");
A("mnu.vatReturn","ورقة عمل الإقرار الضريبي","VAT return worksheet");
A("mnu.vatCcAnalysis","تحليل ضريبة الفترة حسب مركز التكلفة","Period VAT by cost centre");
A("vr.heading","ورقة عمل لتعبئة إقرار ضريبة القيمة المضافة في بوابة الهيئة","Worksheet for filling in the VAT return on the ZATCA portal");
A("vr.footer","أُعدّت من برنامج المحور المحاسبي — للمراجعة قبل التقديم، وليست إقرارًا مقدَّمًا للهيئة","Prepared by Mehwar ERP — for review before filing; it is not a return filed with ZATCA");
// Lists the cases the worksheet does not compute. They are entered on the portal, or through a
// journal voucher that carries a value and a box, which the err.vatBase* and err.vatBox* messages
// check.
A("vr.scope","خارج نطاق الورقة (تُدخل يدويًا في البوابة أو بسند قيد بوعاء وخانة): أساس الاستحقاق النقدي، الخصم النسبي وتعديلات الأصول الرأسمالية، مجموعات ضريبية، التوريدات الانتقالية 5%، المناطق الخاصة، التوريدات الاعتبارية، إعفاء الديون المعدومة، تعديل المدخلات غير المسددة خلال 12 شهرًا، التصفير الدبلوماسي.","Not covered by the worksheet (enter on the portal, or by a journal voucher with a value and a box): cash basis, proportional deduction and capital-asset adjustments, VAT groups, transitional 5 % supplies, special zones, deemed supplies, bad-debt relief, the 12-month unpaid-input adjustment, diplomatic zero-rating.");
A("vr.vatNo","الرقم الضريبي","VAT no.");
A("vr.printedAt","طُبعت في","Printed on");
// The suffixes M and Q match the two period kinds that err.vr.settings allows, monthly and
// quarterly.
A("vr.kind.M","شهري","Monthly");
A("vr.kind.Q","ربع سنوي","Quarterly");
A("vr.col.box","الخانة","Box");
A("vr.col.caption","البيان","Description");
A("vr.col.amount","المبلغ (ريال)","Amount (SAR)");
A("vr.col.adjust","مبلغ التعديل (ريال)","Adjustment (SAR)");
A("vr.col.vat","مبلغ ضريبة القيمة المضافة (ريال)","VAT amount (SAR)");
A("vr.col.portal","ضريبة البوابة","Portal VAT");
A("vr.col.diff","الفرق","Difference");
A("vr.sec.sales","ضريبة القيمة المضافة على المبيعات","VAT on sales");
A("vr.sec.purchases","ضريبة القيمة المضافة على المشتريات","VAT on purchases");
A("vr.sec.net","صافي الضريبة","Net VAT");
// vr.box.1 to vr.box.16 use the form's own box numbers. Other texts cite these numbers directly,
// for example box 14 in vr.iss.box14 and box 15 in vr.chk.I7.
A("vr.box.1","المبيعات الخاضعة للنسبة الأساسية (15%)","Standard-rated sales (15%)");
A("vr.box.2","المبيعات للمواطنين (الخدمات الصحية الخاصة / التعليم الأهلي الخاص) — في البوابة: المبيعات التي تتحمل الدولة ضريبتها","Sales to citizens (private healthcare / private education) — on the portal: sales whose VAT the State bears");
A("vr.box.3","المبيعات المحلية الخاضعة للنسبة الصفرية","Zero-rated domestic sales");
A("vr.box.4","الصادرات","Exports");
A("vr.box.5","المبيعات المعفاة","Exempt sales");
A("vr.box.6","إجمالي المبيعات","Total sales");
A("vr.box.7","المشتريات الخاضعة للنسبة الأساسية (15%)","Standard-rated purchases (15%)");
A("vr.box.8","الاستيرادات الخاضعة لضريبة القيمة المضافة بالنسبة الأساسية والتي تدفع في الجمارك (15%)","Imports subject to VAT at the standard rate paid at customs (15%)");
A("vr.box.9","الاستيرادات الخاضعة لضريبة القيمة المضافة التي تطبق عليها آلية الاحتساب العكسي (15%)","Imports subject to VAT under the reverse-charge mechanism (15%)");
A("vr.box.10","المشتريات الخاضعة للنسبة الصفرية","Zero-rated purchases");
A("vr.box.11","المشتريات المعفاة","Exempt purchases");
A("vr.box.12","إجمالي المشتريات","Total purchases");
A("vr.box.13","إجمالي ضريبة القيمة المضافة المستحقة عن الفترة الضريبية الحالية","Total VAT due for the current tax period");
// The ±15,000 range in this caption is the same limit vr.iss.box14 checks on the net of box 14,
// and err.vr.corrAmend uses 15,000 as the under-declaration threshold.
A("vr.box.14","تصحيحات من الفترات السابقة (بين ± 15,000 ريال)","Corrections from previous periods (between ± SAR 15,000)");
A("vr.box.15","ضريبة القيمة المضافة التي تم ترحيلها من الفترة / الفترات السابقة","VAT credit carried forward from previous period(s)");
A("vr.box.16","صافي الضريبة المستحقة","Net VAT due");
// The status suffixes are written as shown, some capitalised (Closed, Filed, Paid, Refunded,
// Reopened) and some not (draft, carried, reclose).
A("vr.st.draft","مسودة","Draft");
A("vr.st.Closed","مُقفل","Closed");
A("vr.st.Filed","مقدَّم — سجّله المستخدم","Filed — recorded by the user");
A("vr.st.Paid","مسدَّد","Paid");
A("vr.st.Refunded","مُستردّ","Refunded");
A("vr.st.Reopened","أُعيد فتحه","Reopened");
A("vr.st.carried","مرحَّل","Carried forward");
A("vr.st.reclose","يحتاج إعادة إقفال","Needs closing again");
A("vr.deadline","آخر موعد للتقديم والسداد: {0}","Filing and payment deadline: {0}");
// {0}/{1} are the sales amount and VAT, and {2}/{3} the purchases amount and VAT, for rows at a
// non-standard rate. Their VAT still counts in box 13, but the amounts appear in no box line.
A("vr.memo","بنود بنسبة غير الأساسية (تُدخل يدويًا في البوابة، وضريبتها ضمن الخانة 13): مبيعات {0} ضريبة {1} · مشتريات {2} ضريبة {3}","Rows at a rate other than the standard rate (enter manually on the portal; their VAT is in box 13): sales {0} VAT {1} · purchases {2} VAT {3}");
A("vr.nonDed","مشتريات بضريبة غير قابلة للخصم (خارج مبلغ الخانة 7): المبلغ {0} الضريبة {1}","Purchases with non-deductible VAT (outside the box 7 amount): amount {0} VAT {1}");
// {0} is the box number, {1} the documents' VAT, {2} the portal VAT and {3} the difference. Small
// differences are reported by vr.iss.rounding and larger ones by vr.iss.roundingBig.
A("vr.portalDiff","الخانة {0}: ضريبة المستندات {1} · ضريبة البوابة {2} · الفرق {3}","Box {0}: documents' VAT {1} · portal VAT {2} · difference {3}");
// {0} is the corrected period, {1} and {2} the output and input differences, and {3} the text
// after the dash. The differences use the sign rule "correct − declared" from vr.dlg.outDiff and
// vr.dlg.inDiff.
A("vr.corrLine","تصحيح للفترة {0}: فرق المخرجات {1} · فرق المدخلات {2} — {3}","Correction of {0}: output difference {1} · input difference {2} — {3}");
// Heading above the check captions vr.chk.I1 to vr.chk.I10, which spell out each equality named in
// this chain.
A("vr.recon","المطابقة (الإقرار = ملخص الضريبة = الأستاذ = المستندات = الفواتير المُصدرة):","Reconciliation (return = VAT summary = ledger = documents = issued invoices):");
A("vr.overrideLine","أُقفل رغم تنبيه مانع — السبب: {0}","Closed despite a blocking warning — reason: {0}");
A("vr.boxDocs","مستندات الخانة {0}","Documents of box {0}");
A("vr.ccTitle","تحليل ضريبة الفترة حسب مركز التكلفة — ليس إقرارًا","Period VAT by cost centre — not a return");
A("vr.ccNote","تحليل للمراجعة فقط: التسجيل الضريبي الواحد له إقرار واحد للشركة كلها. ليس إقرارًا.","Analysis only: one VAT registration has one return for the whole company. Not a return.");
A("vr.cc.salesNet","صافي المبيعات","Sales net");
A("vr.cc.salesVat","ضريبة المبيعات","Sales VAT");
A("vr.cc.purchNet","صافي المشتريات","Purchases net");
A("vr.cc.purchVat","ضريبة المشتريات القابلة للخصم","Deductible purchases VAT");
A("vr.cc.none","بدون مركز تكلفة","No cost centre");
// Voucher note for the settlement posted at closing. Its lines are captioned by vr.line.out,
// vr.line.in, vr.line.due and vr.line.corr, and {0} is the period.
A("vr.settleNotes","تسوية إقرار ضريبة القيمة المضافة للفترة {0}","Settlement of the VAT return of {0}");
A("vr.line.out","إقفال ضريبة المخرجات للفترة","Output VAT of the period closed");
A("vr.line.in","إقفال ضريبة المدخلات القابلة للخصم للفترة","Deductible input VAT of the period closed");
A("vr.line.due","صافي ضريبة الفترة (الخانة 13)","Net VAT of the period (box 13)");
A("vr.line.corr","تصحيح الفترة {0} (الخانة 14)","Correction of {0} (box 14)");
// {0} is the period and {1} the portal reference. vr.refundNotes follows the same layout for
// refunds.
A("vr.payNotes","سداد ضريبة القيمة المضافة للفترة {0} — مرجع {1}","VAT payment for {0} — reference {1}");
A("vr.refundNotes","استرداد ضريبة القيمة المضافة للفترة {0} — مرجع {1}","VAT refund for {0} — reference {1}");
A("vr.reopenNote","إعادة فتح الإقرار:","Return reopened:");
// A zero-rated sale without a reason is not placed in box 3 by default. It stays out of the boxes
// until a reason is recorded, using vr.btn.zeroReason.
A("vr.iss.zeroNoReason","مبيعات صفرية بلا سبب ({0}) — اختر سبب النسبة الصفرية في المستندات؛ لا تُضاف للخانة 3 تلقائيًا. السبب واحد لكل مستند: افصل الصادرات عن المحلية في مستندين.","Zero-rated sales without a reason ({0}) — set the zero-rating reason on the documents; never put in box 3 by default. One reason per document: split exports and domestic sales.");
// {0} is the standard rate, {1}/{2} are sales amount and VAT, and {3}/{4} are purchases amount and
// VAT. The warning is blocking, and closing past it needs the override right and a reason
// (err.vr.needOverride).
A("vr.iss.rate","بنود بنسبة غير {0}% — لا تدخل الخانة 1 / 7 (البوابة تسأل عن التوريدات الانتقالية 5%): مبيعات {1} ضريبة {2} · مشتريات {3} ضريبة {4}. الإقفال بصلاحية التجاوز وسبب.","Rows at a rate other than {0}% — not put in box 1 / 7 (the portal asks about transitional 5 % supplies): sales {1} VAT {2} · purchases {3} VAT {4}. Closing needs the override right and a reason.");
A("vr.iss.jvImplied","⚠ وعاء مستنتج من قيد (الضريبة ÷ النسبة) لسندات القيد: {0} — أدخل «الوعاء الضريبي» في سطر الضريبة ليكون المبلغ دقيقًا.","⚠ Value derived from a journal voucher (VAT ÷ rate) for vouchers {0} — enter the taxable value on the VAT line for an exact amount.");
// Box 8 follows the customs payment date rather than the invoice date. For an import near a period
// end, a missing date could put it in the wrong period, and vr.chk.timing shows the timing amount.
A("vr.iss.cusBoundary","استيرادات جمركية بلا «تاريخ سداد الجمارك» قرب حد الفترة — الخانة 8 بتاريخ السداد (S26-EN §8): أدخل التاريخ في الفاتورة.","Customs imports without a «customs payment date» near a period boundary — box 8 follows the payment date (S26-EN §8): enter it on the invoice.");
A("vr.iss.u2","إشعار مدين على فاتورة فترة سابقة: في عمود المبلغ للفترة الحالية (المادة 40(4)) — العمود في البوابة غير مؤكد (U2)، راجع المحاسب.","Debit note on an earlier-period invoice: in the amount column of this period (Art.40(4)) — the portal column is not confirmed (U2); check with your accountant.");
A("vr.iss.u4","نقل دولي / سلع عسكرية بنسبة صفرية: وُضعت في الخانة 3 — الخانة 3 أو 4 غير مؤكدة (U4)، راجع المحاسب.","Zero-rated international transport / military goods: put in box 3 — box 3 or 4 is not confirmed (U4); check with your accountant.");
A("vr.iss.u7","مشتريات بضريبة غير قابلة للخصم: المبلغ {0} الضريبة {1} — خارج مبلغ الخانة 7 (أو المبلغ كاملًا مع التعديل؛ الضريبة واحدة في الحالتين — U7).","Purchases with non-deductible VAT: amount {0} VAT {1} — outside the box 7 amount (or the full amount with an adjustment; the VAT is the same — U7).");
A("vr.iss.u8","الخانة 9: ضريبة الجزء غير القابل للخصم {0} مستحقة (تزيد الخانة 13). إشارة الخلية في البوابة غير مؤكدة (U8).","Box 9: VAT on the non-deductible part {0} is payable (adds to box 13). The sign of the portal cell is not confirmed (U8).");
A("vr.iss.u10","عمود التعديل في الخانة 8 = قيمة الاستيراد بضريبة غير قابلة للخصم — مأخوذ من مثال الدليل فقط (U10).","Box 8 adjustment = import value with non-deductible VAT — from the guide's example only (U10).");
A("vr.iss.u12","الاستيراد بالاحتساب في الإقرار في الخانة 9 بدل 8 حسب الدليل الإنجليزي (S25-EN §5.3)؛ النص العربي لم يُقرأ بعد (U12).","Imports with VAT through the return go to box 9 instead of 8 per the English guideline (S25-EN §5.3); the Arabic text was not read yet (U12).");
// {0} is the sum of corrected under-declarations. Example: three errors of 6,000 each are each
// below 15,000 but add up to 18,000.
A("vr.iss.u13","إجمالي أخطاء النقص المصححة {0}: كل خطأ أقل من 15,000 — هل تُجمع الأخطاء الصغيرة مقابل الحد؟ غير مؤكد (U13)، راجع المحاسب.","Total of corrected under-declarations {0}: each error is below 15,000 — whether small errors add up against the limit is not confirmed (U13); check with your accountant.");
A("vr.iss.u1","تذكير: سؤال البوابة عن التوريدات بالنسبة الأساسية للجهات الحكومية (نظام المنافسات والمشتريات الحكومية) — يجيب عليه المستخدم بنفسه (U1).","Reminder: the portal question on standard-rated supplies to government bodies (Government Tenders and Procurement Law) — answered by the user himself (U1).");
A("vr.iss.outOfScope","توريدات خارج النطاق (لا تدخل أي خانة): مبيعات {0} · مشتريات {1}","Out-of-scope supplies (in no box): sales {0} · purchases {1}");
A("vr.iss.negative","قيمة سالبة — راجع البوابة (الخانات: {0}). قبول البوابة للقيم السالبة غير مؤكد (U9).","Negative value — check the portal (boxes: {0}). Whether the portal accepts negative values is not confirmed (U9).");
// The rounding difference is reported only as information. Posted VAT is left unchanged, and the
// larger case is vr.iss.roundingBig.
A("vr.iss.rounding","فرق تقريب بين ضريبة المستندات وضريبة البوابة: {0} (معلومة — لا تُعدَّل الضريبة المرحّلة، U6).","Rounding difference between the documents' VAT and the portal VAT: {0} (information — posted VAT is never changed, U6).");
A("vr.iss.roundingBig","فرق بين ضريبة المستندات وضريبة البوابة {0} أكبر من التقريب المعتاد — راجع المستندات المسرودة (U6).","Difference between the documents' VAT and the portal VAT {0} is larger than usual rounding — check the listed documents (U6).");
A("vr.iss.issueDate","فواتير تاريخ توريدها في فترة وتاريخ إصدارها في فترة أخرى — تبقى في فترة تاريخ التوريد (معلومة).","Invoices whose supply date and issue date fall in different periods — they stay in the period of the supply date (information).");
A("vr.iss.notIssued","{0} مستند مبيعات مرحّل بلا فاتورة ضريبية مُصدرة (معلومة).","{0} posted sales document(s) without an issued tax invoice (information).");
// {0} is the 12-month sales total. Example: 41,000,000 exceeds the 40,000,000 threshold and raises
// this warning, but the period setting is left as it is.
A("vr.iss.fortyM","مبيعات آخر 12 شهرًا {0} تتجاوز 40,000,000 ريال: الإقرار الشهري إلزامي عند تجاوز الحد (المادة 58) — راجع تسجيلك؛ البرنامج لا يغيّر الإعداد.","Sales of the last 12 months {0} exceed SAR 40,000,000: monthly filing applies above the threshold (Art.58) — check your registration; the program does not change the setting.");
// {0} is the ledger figure and {1} the return figure. Closing past the mismatch needs an override,
// and the difference then comes back as vr.iss.ledgerOld on every later return until cleared.
A("vr.iss.ledger","الإقرار لا يطابق الأستاذ: الأستاذ {0} والإقرار {1}. الإقفال بصلاحية التجاوز وسبب (يُطبع الفرق في كل إقرار لاحق حتى يُسوّى).","The return does not equal the ledger: ledger {0}, return {1}. Closing needs the override right and a reason (the difference is printed on every later return until cleared).");
A("vr.iss.period","الفترة لا تطابق إعداد الفترات (الفترة الصحيحة: {0}).","The period does not match the period setting (expected {0}).");
// {0} is the period end. A return cannot close before that date.
A("vr.iss.notOver","الفترة لم تنتهِ بعد (تنتهي {0}) — لا يمكن إقفال الفترة قبل انتهائها.","The period is not over yet (ends {0}) — a period cannot be closed before it ends.");
A("vr.iss.overlap","يوجد إقرار مُقفل لفترة متداخلة — تم عمل قيد التسوية لهذه الفترة مسبقًا.","A closed return exists for an overlapping period — its settlement was already posted.");
// Returns close in sequence with no gaps, and {0} is the start of the earliest open period.
// Example: with January closed and February open, March cannot close until February does.
A("vr.iss.order","الإقرارات تُقفل بالترتيب بلا فجوات: أقفل أولًا الفترة التي تبدأ {0}.","Returns close in order without gaps: close the period starting {0} first.");
A("vr.iss.fiscal","الفترة ضمن سنة مالية مُقفلة — أقفل الإقرار قبل إقفال السنة.","The period lies in a closed fiscal year — close the return before the year-end closing.");
// Blocking warning: {0} is the net box 14. Example: corrections netting 16,000 fall outside
// ±15,000 and need the override right and a reason.
A("vr.iss.box14","صافي الخانة 14 ({0}) خارج ±15,000 المطبوعة على النموذج (U5) — الإقفال بصلاحية التجاوز وسبب.","Box 14 net ({0}) is outside the ±15,000 printed on the form (U5) — closing needs the override right and a reason.");
// Raised when a document is posted into a closed period. The filing cannot be recorded until the
// return is closed again (err.vr.needsReclose).
A("vr.iss.reclose","سُجّل مستند في فترة هذا الإقرار بعد إقفاله — يحتاج إعادة إقفال قبل تسجيل التقديم.","A document was recorded in this return's period after it was closed — close it again before recording the filing.");
A("vr.chk.I1","الخانة 13 = صافي ملخص ضريبة القيمة المضافة","Box 13 = net of the VAT summary");
A("vr.chk.I2","الخانة 13 = حركة حسابي الضريبة في الأستاذ","Box 13 = movement of the VAT accounts in the ledger");
A("vr.chk.I3","مبالغ المبيعات = سجل المبيعات","Sales amounts = sales register");
A("vr.chk.I4","الفواتير المُصدرة = المستندات","Issued invoices = documents");
A("vr.chk.I5","مبالغ المشتريات = سجل المشتريات + الرسوم + الاستيرادات","Purchase amounts = purchases register + fees + imports");
A("vr.chk.I6","رصيد «ضريبة القيمة المضافة المستحقة للهيئة» = كشف الإقرارات والسداد","«VAT payable to ZATCA» balance = statement of returns and payments");
A("vr.chk.I7","الخانة 15 = الرصيد المرحّل من الإقرار السابق","Box 15 = credit carried by the previous return");
A("vr.chk.I8ok","اللقطة المحفوظة سليمة وإعادة الحساب تطابقها ✓","The frozen snapshot is intact and a recomputation equals it ✓");
// {0} is the recomputed value and {1} the closed value.
A("vr.chk.I8reclose","إعادة الحساب {0} ≠ المُقفل {1} — يحتاج إعادة إقفال","Recomputation {0} ≠ closed {1} — needs closing again");
A("vr.chk.I8filed","إعادة الحساب {0} ≠ المقدَّم {1} — الفرق تصحيح مقترح","Recomputation {0} ≠ filed {1} — the difference is a suggested correction");
A("vr.chk.I9","التصحيحات ضمن حدود المادة 63","Corrections within Art.63 limits");
// {0} is a date. The items that may remain after the settlement are listed in vr.chk.I10items, and
// vr.chk.timing and vr.chk.opening add detail in brackets.
A("vr.chk.I10","صافي حسابي الضريبة حتى {0} بعد التسوية","Net of the VAT accounts up to {0} after the settlement");
A("vr.chk.I10items","متبقٍ: قيود تسوية / سندات قبض وصرف / فروق توقيت الجمارك / مستندات بعد الإقفال — راجعها","remaining: settlement vouchers / receipt and payment vouchers / customs timing / documents after closing — review them");
A("vr.chk.timing","(منها فرق توقيت ضريبة الجمارك بتاريخ السداد {0})","(of which customs VAT timing by payment date {0})");
A("vr.chk.overridden","(مُعدّل يدويًا بسبب)","(overridden with a reason)");
A("vr.chk.opening","(رصيد مرحّل افتتاحي غير مقيّد {0})","(opening carried credit, not booked: {0})");
// The settlement voucher can only be created and reversed from the worksheet. Editing it by hand
// as an ordinary voucher is rejected.
A("err.vrSystemOnly","تسوية الإقرار الضريبي تُنشأ وتُلغى من «ورقة عمل الإقرار الضريبي» فقط.","A VAT return settlement is created and reversed only from the VAT return worksheet.");
// {0} is the voucher line. Example: 1,000.00 passes, while 0, a negative amount or 1,000.005 fail.
A("err.vatBaseValue","السطر {0}: الوعاء الضريبي يجب أن يكون مبلغًا موجبًا بخانتين عشريتين.","Line {0}: the taxable value must be a positive amount with two decimals.");
// {0} is the line and {1} the one box a VAT-account line may carry.
A("err.vatBoxVatLine","السطر {0}: سطر حساب الضريبة يُبلَّغ في الخانة {1} فقط.","Line {0}: a VAT-account line is reported in box {1} only.");
// Sales lines may use only boxes 3, 4 and 5, and purchase lines only boxes 10 and 11, always with
// a value.
A("err.vatBoxOtherLine","السطر {0}: سطر توريد صفري / معفى يحتاج وعاءً وخانة (3، 4، 5 للمبيعات أو 10، 11 للمشتريات).","Line {0}: a zero-rated / exempt supply line needs a value and a box (3, 4, 5 for sales or 10, 11 for purchases).");
A("err.vr.alreadyClosed","تم إقفال إقرار الفترة {0} مسبقًا.","The return of {0} is already closed.");
A("err.vr.needOverride","تنبيهات مانعة تحتاج صلاحية التجاوز وسببًا: {0}","Blocking warnings need the override right and a reason: {0}");
// {0} is the credit amount. The two allowed choices are the labels of vr.dlg.carry and
// vr.dlg.refund.
A("err.vr.creditChoice","صافي الضريبة رصيد دائن {0}: اختر «ترحيل للفترة القادمة» أو «طلب استرداد».","Net VAT is a credit of {0}: choose «carry forward» or «refund request».");
// The opening carried credit is accepted once, on the first return only. err.vr.openingReason adds
// that it must be positive and have a reason.
A("err.vr.openingOnlyFirst","الرصيد المرحّل الافتتاحي يُدخل مرة واحدة في أول إقرار فقط.","The opening carried credit is entered once, on the first return only.");
A("err.vr.openingReason","الرصيد المرحّل الافتتاحي مبلغ موجب مع سبب (من البوابة).","The opening carried credit is a positive amount with a reason (from the portal).");
A("err.vr.box15Reason","تعديل الخانة 15 يحتاج سببًا.","Changing box 15 needs a reason.");
A("err.vr.notActive","الإقرار غير موجود أو أُعيد فتحه.","The return does not exist or was reopened.");
A("err.vr.alreadyFiled","تم تسجيل تقديم هذا الإقرار مسبقًا.","The filing of this return is already recorded.");
// The reference may be at most 40 characters. A 41-character reference is rejected.
A("err.vr.ref","أدخل الرقم المرجعي للإقرار من البوابة (حتى 40 حرفًا).","Enter the return's reference number from the portal (up to 40 characters).");
// {0} is the period end. The filing date must come after it, and err.vr.payDate applies the same
// rule to payments.
A("err.vr.filedDate","تاريخ التقديم بعد نهاية الفترة ({0}).","The filing date must be after the period end ({0}).");
A("err.vr.needsReclose","سُجّلت مستندات في الفترة بعد الإقفال: أعد فتح الإقرار وأقفله من جديد قبل تسجيل التقديم.","Documents were recorded in the period after closing: reopen and close the return again before recording the filing.");
A("err.vr.nothingDue","لا توجد ضريبة مستحقة الدفع لهذا الإقرار.","There is no VAT payable for this return.");
A("err.vr.noRefund","الاسترداد لإقرار اختار «طلب استرداد» فقط.","A refund applies only to a return that chose «refund request».");
// {0} is the remaining amount. Example: with 1,000.00 remaining, both 0 and 1,000.01 are rejected,
// while 1,000.00 is accepted.
A("err.vr.amount","المبلغ يجب أن يكون أكبر من صفر ولا يتجاوز المتبقي {0}.","The amount must be above zero and at most the remaining {0}.");
A("err.vr.payDate","تاريخ السداد بعد نهاية الفترة ({0}).","The payment date must be after the period end ({0}).");
A("err.vr.reopenReason","اكتب سبب إعادة الفتح.","Enter the reason for reopening.");
// Three states block reopening: a recorded filing (this message), a recorded payment or refund
// (err.vr.reopenPaid), and a later closed return (err.vr.reopenLater). Reopening therefore goes
// from the latest return backwards.
A("err.vr.reopenFiled","لا يُعاد فتح إقرار سُجّل تقديمه — صحّحه في إقرار لاحق (الخانة 14) أو عدّله في البوابة.","A filed return cannot be reopened — correct it in a later return (box 14) or amend it on the portal.");
A("err.vr.reopenPaid","لا يُعاد فتح إقرار له سداد أو استرداد مسجّل — ألغِ السند أولًا.","A return with a recorded payment or refund cannot be reopened — cancel the voucher first.");
A("err.vr.reopenLater","يوجد إقرار مُقفل لفترة لاحقة — أعد فتح الأحدث أولًا.","A later return is closed — reopen the latest one first.");
A("err.vr.corrZero","التصحيح بلا فرق.","The correction has no difference.");
A("err.vr.corrReason","اكتب سبب التصحيح.","Enter the reason for the correction.");
A("err.vr.corrPeriod","فترة التصحيح غير صحيحة.","The corrected period is not valid.");
A("err.vr.corrDiscovered","أدخل تاريخ اكتشاف الخطأ (لا يتجاوز اليوم) — يبدأ منه حساب مهلة الـ 20 يومًا.","Enter the date the error was discovered (not after today) — the 20-day period counts from it.");
// A closed return that has not been filed is put right by reopening and closing it again.
// Corrections through box 14 are only for filed returns (see also err.vr.corrNoReturn).
A("err.vr.corrNotFiled","إقرار الفترة {0} مُقفل ولم يُسجَّل تقديمه — أعد فتحه وأقفله من جديد بدل التصحيح.","The return of {0} is closed but not filed — reopen and close it again instead of correcting it.");
A("err.vr.corrNoReturn","لا يوجد إقرار مقدَّم في البرنامج للفترة {0}.","There is no filed return in the program for {0}.");
// {0} is the net under-declaration, {1} the period and {2} the deadline. Example: a net of 15,000
// or more is refused in box 14, and the return must instead be amended by discovery date plus 20
// days.
A("err.vr.corrAmend","خطأ نقص بصافي {0} (15,000 ريال أو أكثر) لا يُصحَّح في الخانة 14: يجب تعديل إقرار الفترة {1} خلال 20 يومًا من تاريخ اكتشاف الخطأ (حتى {2}) — المادة 63(1)، (3).","An under-declaration of {0} net (SAR 15,000 or more) is not corrected in box 14: the return of {1} must be amended within 20 days of discovering the error (until {2}) — Art.63(1), (3).");
// {0} is the end of the five-year window. An over-declaration found after that date can no longer
// be deducted.
A("err.vr.corrFiveYears","انتهت مدة الخمس سنوات لخصم الزيادة (حتى {0}) — المادة 63(4).","The five-year period to deduct the over-declaration has ended ({0}) — Art.63(4).");
A("err.vr.corrAccount","حساب مقابل التصحيح يجب أن يكون حسابًا فرعيًا.","The correction's contra account must be a posting (leaf) account.");
A("err.vr.corrLocked","التصحيح مستخدم في إقرار مُقفل ولا يُحذف.","The correction is used in a closed return and cannot be deleted.");
A("err.vr.noSuggestion","لا يوجد تصحيح مقترح لهذه الفترة.","There is no suggested correction for this period.");
// Example: quarter cycles starting in month 2 give February–April, May–July and so on. Month 0 or
// 13 is rejected.
A("err.vr.settings","نوع الفترة شهري أو ربع سنوي، وأول شهر في الربع من 1 إلى 12.","The period kind is monthly or quarterly, and the quarter's first month is 1 to 12.");
// {0} is the day after the last closed return. A new kind or cycle is accepted only if a new
// period starts exactly on that date.
A("err.vr.settingsAlign","التغيير يسري من الفترة التالية لآخر إقرار مُقفل ({0}) ويجب أن تبدأ فترة جديدة في هذا التاريخ (المادة 58).","The change takes effect from the period after the last closed return ({0}), and a new period must start on that date (Art.58).");
A("vr.lbl.period","الفترة","Period");
A("vr.lbl.year","السنة","Year");
A("vr.lbl.status","الحالة","Status");
A("vr.btn.refresh","تحديث F5","Refresh F5");
A("vr.btn.close","إقفال الإقرار","Close the return");
A("vr.btn.file","تسجيل التقديم","Record filing");
A("vr.btn.pay","سداد المستحق","Pay the VAT due");
A("vr.btn.refund","تسجيل الاسترداد","Record refund");
A("vr.btn.print","طباعة Ctrl+P","Print Ctrl+P");
A("vr.btn.blank","طباعة نموذج فارغ","Print blank form");
A("vr.btn.excel","تصدير Excel","Export to Excel");
A("vr.btn.reopen","إعادة فتح","Reopen");
A("vr.btn.settings","إعداد الفترات","Period settings");
A("vr.btn.addCorr","إضافة تصحيح","Add correction");
A("vr.btn.confirmSugg","تأكيد المقترح","Confirm suggestion");
A("vr.btn.rejectSugg","رفض المقترح","Reject suggestion");
A("vr.btn.delCorr","حذف التصحيح","Delete correction");
A("vr.chk.showDiff","عرض فروق التقريب","Show rounding differences");
A("vr.grp.warnings","التنبيهات","Warnings");
A("vr.grp.corrections","التصحيحات (الخانة 14)","Corrections (box 14)");
A("vr.grp.checks","المطابقة","Reconciliation");
A("vr.lbl.carried","الرصيد المرحّل (الخانة 15): {0}","Carried credit (box 15): {0}");
// {0} is the amount paid so far and {1} the amount remaining. The remaining figure is the upper
// bound named in err.vr.amount.
A("vr.lbl.paid","المسدَّد {0} · المتبقي {1}","Paid {0} · remaining {1}");
A("vr.lbl.filed","قدّمه المستخدم في {0} — مرجع {1}","Filed by the user on {0} — reference {1}");
A("vr.dlg.close","إقفال الإقرار","Close the return");
// {0} is the period and {1} the net VAT. Confirming freezes the boxes and posts the settlement
// dated at the period end.
A("vr.dlg.closeAsk","إقفال إقرار {0}؟ سيتم تجميد الخانات وترحيل قيد تسوية بتاريخ نهاية الفترة. صافي الضريبة: {1}","Close the return of {0}? The boxes are frozen and a settlement entry is posted at the period end. Net VAT: {1}");
A("vr.dlg.carry","ترحيل للفترة القادمة","Carry forward to the next period");
A("vr.dlg.refund","طلب استرداد (من البوابة)","Refund request (on the portal)");
A("vr.dlg.override","سبب التجاوز (للتنبيهات المانعة)","Override reason (blocking warnings)");
A("vr.dlg.opening","رصيد مرحّل افتتاحي من البوابة (أول إقرار)","Opening carried credit from the portal (first return)");
A("vr.dlg.openingReason","سبب الرصيد الافتتاحي","Reason for the opening credit");
// {0} is the proposed lock date. err.vr.lockedPnl describes what happens when a lock date blocks a
// settlement.
A("vr.dlg.lockAsk","تم إقفال الإقرار. ضبط تاريخ إقفال الفترات على {0}؟ (موصى به)","The return is closed. Set the period lock date to {0}? (recommended)");
A("vr.dlg.filedOn","تاريخ التقديم في البوابة","Filing date on the portal");
A("vr.dlg.ref","الرقم المرجعي للإقرار","Return reference number");
A("vr.dlg.amount","المبلغ","Amount");
A("vr.dlg.cashBox","الصندوق / البنك","Cash box / bank");
A("vr.dlg.date","التاريخ","Date");
A("vr.dlg.reason","السبب","Reason");
A("vr.dlg.forFrom","الفترة المصححة من","Corrected period from");
A("vr.dlg.forTo","إلى","to");
// Sign rule: correct minus declared. Example: output VAT declared as 1,000 but correctly 1,200
// gives +200, an under-declaration. For input VAT, a positive difference means input was
// under-claimed.
A("vr.dlg.outDiff","فرق ضريبة المخرجات (الصحيح − المُقرّ)","Output VAT difference (correct − declared)");
A("vr.dlg.inDiff","فرق ضريبة المدخلات (الصحيح − المُقرّ)","Input VAT difference (correct − declared)");
A("vr.dlg.discovered","تاريخ اكتشاف الخطأ","Date the error was discovered");
A("vr.dlg.contra","الحساب المقابل","Contra account");
A("vr.dlg.kind","نوع الفترة","Period kind");
A("vr.dlg.qstart","أول شهر في دورة الربع (من تقويم البوابة)","First month of the quarter cycle (portal calendar)");
// {0} is the period, and {1} and {2} are the output and input differences from documents posted
// after filing. The suggestion is accepted with vr.btn.confirmSugg or dropped with
// vr.btn.rejectSugg.
A("vr.sugg","مقترح للفترة {0}: مخرجات {1} · مدخلات {2} — مستندات بعد التقديم","Suggested for {0}: output {1} · input {2} — documents after filing");
A("vr.pending","بانتظار الإقفال","Waiting for close");
// These keys carry no vr. prefix: col.vatBase and col.vatBox are the voucher columns that
// err.vatBaseValue and err.vatBox* check, and lbl.customsPaidDate is the invoice field.
A("col.vatBase","الوعاء الضريبي","Taxable value");
A("col.vatBox","خانة الإقرار","Return box");
A("lbl.customsPaidDate","تاريخ سداد الجمارك","Customs payment date");
A("scr.vatReturn","ورقة عمل الإقرار الضريبي","VAT return worksheet");
A("scr.vatReturnPay","سداد / استرداد ضريبة الإقرار","VAT return payment / refund");
// The screen name that goes with perm.vat.return.override, which covers both passing blocking
// warnings and reopening.
A("scr.vatReturnOverride","تجاوز تنبيهات الإقرار وإعادة فتحه","VAT return overrides and reopening");
// Four rights split the work: viewing, closing and recording the filing, overriding and reopening,
// and recording payment or refund.
A("perm.vat.return.view","عرض ورقة عمل الإقرار الضريبي","View the VAT return worksheet");
A("perm.vat.return.finalize","إقفال الإقرار الضريبي وتسجيل تقديمه","Close the VAT return and record its filing");
A("perm.vat.return.override","تجاوز تنبيهات الإقرار المانعة وإعادة فتحه","Override blocking warnings and reopen a VAT return");
A("perm.vat.return.pay","تسجيل سداد / استرداد ضريبة الإقرار","Record payment / refund of a VAT return");
// Audit names for the main actions: closing, reopening, filing, payment, refund and correction.
// Zero-rating reasons and customs dates have their own audit keys above.
A("audit.vrClose","إقفال إقرار ضريبي","VAT return closed");
A("audit.vrReopen","إعادة فتح إقرار ضريبي","VAT return reopened");
A("audit.vrFile","تسجيل تقديم إقرار","VAT return filing recorded");
A("audit.vrPay","سداد ضريبة إقرار","VAT return payment");
A("audit.vrRefund","استرداد ضريبة إقرار","VAT return refund");
A("audit.vrCorrection","تصحيح إقرار سابق","Correction of an earlier return");
        }
    }
}
