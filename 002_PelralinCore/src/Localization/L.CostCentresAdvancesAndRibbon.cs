using Pelralin.Core;

namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Every entry pairs a key with an Arabic text and then an English text. Keys are looked up
        /// by exact string, so a renamed key leaves its callers without the text.
        /// </summary>
        private static void LoadCostCentreAndAdvanceTexts()
        {
            // ---- مراكز التكلفة والمشاريع ----
            A("err.ccCycle", "لا يمكن وضع المركز تحت نفسه أو تحت أحد مراكزه الفرعية.",
              "A centre cannot sit under itself or under one of its sub-centres.");
            A("err.ccParent", "المركز الأب غير موجود.", "The parent centre does not exist.");
            A("err.ccDefault", "المركز الافتراضي يجب أن يكون نشطاً وغير تجميعي (بدون مراكز فرعية).",
              "The default centre must be active and not a group (no sub-centres).");
            A("err.ccHasChildren", "لا يمكن حذف مركز له مراكز فرعية. احذف الفرعية أو انقلها أولاً.",
              "A centre with sub-centres cannot be deleted. Delete or move them first.");
            A("err.ccUsed", "لا يمكن الحذف لأنه مستخدم في حركات أو مستندات أو قواعد توزيع. يمكنك إيقافه بدلاً من الحذف.",
              "It is used in entries, documents or allocation rules and cannot be deleted. Stop it instead.");
            // {0} is the centre's name. The Arabic and English texts must carry the same
            // placeholders, or one language shows a raw brace or loses the value.
            A("err.ccGroup", "المركز «{0}» تجميعي (له مراكز فرعية) ولا يُرحَّل عليه. اختر مركزاً فرعياً.",
              "Centre \"{0}\" is a group (it has sub-centres): nothing posts on it. Choose a sub-centre.");
            // {0} is a count of draft documents, so the English text hedges the plural with
            // "document(s)".
            A("err.ccDrafts", "على هذا المركز {0} مستند مسودة (مثل طلبات مفتوحة). رحّلها أو غيّر مركزها أولاً ثم أوقف المركز أو أضف له فرعاً.",
              "{0} draft document(s) (e.g. open orders) use this centre. Post them or change their centre first, then stop it or add a sub-centre.");
            A("err.pjDrafts", "على هذا المشروع مستندات مسودة. رحّلها أو غيّر مشروعها أولاً ثم أوقفه.",
              "Draft documents use this project. Post them or change their project first, then stop it.");
            A("err.ccAssets", "مركز التكلفة مستخدم في أصول ثابتة نشطة (الإهلاك الشهري). انقل الأصول لمركز آخر أولاً.",
              "Active fixed assets use this centre (monthly depreciation). Move them to another centre first.");
            A("err.ccRules", "مركز التكلفة مستخدم في قاعدة توزيع نشطة. عدّل القاعدة أو أوقفها أولاً.",
              "An active allocation rule uses this centre. Change or stop the rule first.");
            // This message names two ways out: allocate by amounts, or spread over fewer centres.
            // Keep both texts offering both.
            A("err.allocTooSmall", "المبلغ أصغر من أن يوزَّع بهذه النسب (جزء سيكون صفراً). وزّعه بالمبالغ أو على مراكز أقل.",
              "The amount is too small for these shares (a part would be zero). Allocate by amounts or to fewer centres.");
            A("err.projectInactive", "المشروع المحدد غير موجود أو موقوف.", "The selected project does not exist or is stopped.");
            // Both texts state the rule as greater than zero with at most two decimals. If the
            // accepted range changes, the wording has to change with it.
            A("err.allocAmount", "مبلغ التوزيع يجب أن يكون أكبر من صفر (بقرشين على الأكثر).", "The amount to allocate must be greater than zero (two decimals at most).");
            A("err.allocTwo", "التوزيع يحتاج مركزين على الأقل.", "An allocation needs at least two centres.");
            A("err.allocDuplicate", "لا يتكرر المركز في نفس التوزيع.", "A centre may appear only once in an allocation.");
            // {0} is the typed total and {1} is the line amount, in that order in both languages.
            A("err.allocTotal", "مجموع المبالغ {0} لا يساوي مبلغ السطر {1}.", "The amounts total {0}, not the line amount {1}.");
            // {0} is the percentage total. The percent sign follows the placeholder in both texts,
            // so the value must be passed without its own sign.
            A("err.allocPct", "مجموع النسب {0}% — يجب أن يكون 100% بالضبط وكل نسبة أكبر من صفر.",
              "The percentages total {0}% — they must total exactly 100% and each be above zero.");
            // A line qualifies only when exactly one of debit or credit holds an amount; the
            // message says "one of them".
            A("err.allocLine", "اختر سطراً فيه مبلغ مدين أو دائن (أحدهما فقط) لتوزيعه.", "Choose a line with a debit or a credit amount (one of them) to allocate.");
            A("err.allocRuleInactive", "قاعدة التوزيع غير موجودة أو موقوفة.", "The allocation rule does not exist or is stopped.");
            // The message steers a posted document to a reclassification journal or a reversal.
            // The labels "lbl.reclass" and "lbl.reversal" further down use the same two terms.
            A("err.allocPosted", "المستند مرحّل: لا يُعاد توزيعه. للتصحيح استخدم قيد إعادة تصنيف أو الإلغاء بقيد عكسي.",
              "The document is posted and cannot be re-allocated. Correct it with a reclassification journal or a reversal.");

            A("lbl.project", "المشروع", "Project");
            A("lbl.noProject", "بدون مشروع", "No project");
            A("lbl.parentCenter", "المركز الأب", "Parent centre");
            A("lbl.topLevel", "(مستوى رئيسي)", "(top level)");
            A("lbl.defaultCenter", "مركز افتراضي للمستندات الجديدة", "Default centre for new documents");
            A("lbl.groupCenter", "تجميعي", "Group");
            A("lbl.notes", "ملاحظات", "Notes");
            A("lbl.ccDefaultForLines", "مركز التكلفة (للسطور بدون مركز)", "Cost centre (for lines without one)");
            A("lbl.allocRule", "قاعدة التوزيع", "Allocation rule");
            A("lbl.allocRules", "قواعد توزيع المصروفات", "Allocation rules");
            A("lbl.allocBy", "التوزيع حسب", "Allocate by");
            A("lbl.byPercent", "نسبة مئوية", "Percentage");
            A("lbl.byAmount", "مبلغ", "Amount");
            // The suffixes P, M and A sit on one key stem, one per allocation basis. A new basis
            // needs its own suffixed entry here.
            A("lbl.allocBasis.P", "قاعدة محفوظة", "Saved rule");
            A("lbl.allocBasis.M", "نسب يدوية", "Typed percentages");
            A("lbl.allocBasis.A", "مبالغ يدوية", "Typed amounts");
            A("lbl.lineAmount", "مبلغ السطر", "Line amount");
            A("lbl.remaining", "المتبقي", "Remaining");
            A("lbl.share", "الحصة", "Share");
            A("btn.ccAllocate", "توزيع على مراكز…", "Allocate to centres…");
            A("btn.addSub", "مركز فرعي", "Sub-centre");
            A("btn.addTop", "مركز رئيسي", "Top centre");
            A("col.pct", "النسبة %", "Share %");
            A("col.costCenter", "مركز التكلفة", "Cost centre");
            A("col.project", "المشروع", "Project");
            A("col.revenue", "الإيرادات", "Revenue");
            A("col.cogs", "تكلفة المبيعات", "Cost of sales");
            A("col.grossProfit", "مجمل الربح", "Gross profit");
            A("col.directExp", "مصروفات مباشرة", "Direct expenses");
            A("col.allocatedExp", "مصروفات موزعة", "Allocated expenses");
            A("col.netResult", "صافي النتيجة", "Net result");
            A("col.margin", "هامش %", "Margin %");
            A("col.basis", "أساس التوزيع", "Basis");
            A("col.change", "التغير", "Change");
            A("col.changePct", "التغير %", "Change %");
            A("col.previous", "الفترة السابقة", "Previous period");
            A("col.current", "الفترة الحالية", "Current period");
            A("col.ownEntries", "حركات المركز نفسه", "Own entries");
            A("col.level", "المستوى", "Level");
            A("col.expenses", "المصروفات", "Expenses");
            A("col.share", "النسبة من المركز", "Share of centre");
            A("frm.costCenters", "مراكز التكلفة", "Cost centres");
            A("frm.projects", "المشاريع", "Projects");
            A("frm.allocRules", "قواعد توزيع المصروفات المشتركة", "Shared-expense allocation rules");
            A("frm.allocate", "توزيع السطر على مراكز التكلفة", "Allocate the line to cost centres");
            A("mnu.projects", "المشاريع", "Projects");
            A("mnu.allocRules", "قواعد توزيع المصروفات", "Allocation rules");
            A("mnu.ccReports", "تقارير مراكز التكلفة والمشاريع", "Cost-centre & project reports");
            // The masters list has its own key for the projects caption even though it repeats
            // "mnu.projects" and "frm.projects".
            A("frm.masters.Projects", "المشاريع", "Projects");
            A("rpt.ccStatement", "كشف حساب مركز تكلفة", "Cost-centre statement");
            A("rpt.ccExpenses", "المصروفات حسب مركز التكلفة", "Expenses by cost centre");
            A("rpt.ccAnalysis", "تحليل الإيرادات والتكاليف لكل مركز", "Revenue and cost analysis by centre");
            A("rpt.ccTree", "مراكز التكلفة الرئيسية والفرعية", "Main and sub cost centres");
            A("rpt.ccCompare", "مقارنة المراكز بين فترتين", "Cost centres: two periods compared");
            A("rpt.projectCosts", "تكاليف وإيرادات مشروع", "Project costs and revenue");
            A("rpt.projectCentres", "المراكز في كل مشروع", "Cost centres per project");
            A("rpt.ccUnallocated", "المصروفات والإيرادات غير الموزعة على مراكز", "Revenue and expenses without a cost centre");
            A("rpt.ccAllocations", "التوزيعات والتسويات بين المراكز", "Allocations and reclassifications");
            A("lbl.inclSub", "شامل المراكز الفرعية", "Including sub-centres");
            // This note tells the user that the cost-centre reports are analytic only and change
            // neither the general ledger nor the full trial balance.
            A("lbl.ccAnalyticNote", "تقرير تحليلي حسب مراكز التكلفة / المشاريع — لا يغيّر الأستاذ العام ولا ميزان المراجعة العام",
              "Analytic report by cost centre / project — the general ledger and the full trial balance are unchanged");
            A("status.stopped", "موقوف", "stopped");

            // ---- قائمة التدفقات النقدية (غير مباشرة) ----
            A("cf.disposalNote", "الأرصدة الافتتاحية داخل الفترة تُضاف لرصيد أول الفترة. بيع أصل: يظهر صافي قيمته الدفترية في الاستثمار والربح أو الخسارة ضمن صافي الربح.",
              "Opening balances dated inside the period are part of the opening position. Asset sale: its book value shows under investing, the gain or loss within net profit.");

            // This explains why a shift difference was left unbooked: the cash box had movements
            // from outside the shift. The user is told to book it by a journal instead.
            A("shift.diffNotPosted", "لم يُرحَّل فرق الوردية تلقائياً لأن الصندوق كانت عليه حركات من خارج هذه الوردية (مستخدم آخر، إلغاء، أو وردية أخرى على نفس الصندوق). راجع الفرق وسجّله بقيد إن لزم.",
              "The shift difference was not booked automatically: the box had movements outside this shift (another user, a cancellation or another shift on the same box). Review it and book it by a journal if needed.");
            // The text ends with a colon in both languages, so the failure detail is expected to
            // be appended after it.
            A("shift.diffPostFailed", "تعذّر ترحيل فرق الوردية:", "The shift difference could not be booked:");

            // رابط XML المشتري
            A("btn.buyerXml", "XML للمشتري", "XML for the buyer");
            // Two causes are given for a missing buyer XML: the company is not onboarded to Phase
            // 2, or the document is not issued yet.
            A("msg.noBuyerXml", "لا يوجد ملف XML للمرحلة الثانية لهذا المستند (الشركة غير مربوطة بالمرحلة الثانية، أو المستند لم يُصدر بعد).", "This document has no Phase 2 XML (the company is not onboarded to Phase 2, or the document is not issued yet).");

            A("rpt.cashFlow", "قائمة التدفقات النقدية (الطريقة غير المباشرة)", "Statement of cash flows (indirect method)");
            A("cf.operating", "التدفقات النقدية من الأنشطة التشغيلية", "Cash flows from operating activities");
            A("cf.netProfit", "صافي الربح (الخسارة) للفترة", "Net profit (loss) for the period");
            A("cf.depreciation", "يضاف: الإهلاك (غير نقدي)", "Add: depreciation (non-cash)");
            A("cf.receivables", "التغير في العملاء والشيكات تحت التحصيل", "Change in receivables and cheques under collection");
            A("cf.inventory", "التغير في المخزون", "Change in inventory");
            A("cf.payables", "التغير في الموردين والشيكات الصادرة", "Change in payables and issued cheques");
            A("cf.vat", "التغير في ضريبة القيمة المضافة", "Change in VAT balances");
            A("cf.other", "التغير في الأرصدة المتداولة الأخرى", "Change in other current balances");
            A("cf.netOperating", "صافي النقد من الأنشطة التشغيلية", "Net cash from operating activities");
            A("cf.investing", "التدفقات النقدية من الأنشطة الاستثمارية", "Cash flows from investing activities");
            A("cf.fixedAssets", "شراء وبيع الأصول الثابتة", "Purchase and sale of fixed assets");
            A("cf.netInvesting", "صافي النقد من الأنشطة الاستثمارية", "Net cash from investing activities");
            A("cf.financing", "التدفقات النقدية من الأنشطة التمويلية", "Cash flows from financing activities");
            A("cf.equity", "رأس المال وجاري الشركاء والأرصدة الافتتاحية", "Capital, partners' current accounts, opening balances");
            A("cf.retained", "توزيعات من الأرباح المبقاة", "Distributions from retained earnings");
            A("cf.netFinancing", "صافي النقد من الأنشطة التمويلية", "Net cash from financing activities");
            A("cf.openingCash", "النقدية وما في حكمها أول الفترة", "Cash and cash equivalents, beginning of period");
            A("cf.closingCash", "النقدية وما في حكمها آخر الفترة", "Cash and cash equivalents, end of period");
            A("cf.check", "مطابقة مع أرصدة الصناديق والبنوك في الأستاذ", "Check against the cash and bank balances in the ledger");
            // Here cash means cash boxes and banks, and year-end closing entries are excluded.
            // Accounts the chart does not classify end up under "cf.other", which is why this note
            // points there.
            A("cf.note", "النقدية = الصناديق والبنوك؛ قيود إقفال السنة مستبعدة. التصنيف آلي من شجرة الحسابات — راجع الحسابات غير المصنفة في «الأرصدة المتداولة الأخرى».", "Cash = cash boxes and banks; year-end closing excluded. Classified automatically from the chart — review «other current balances».");

            // ---- اقتراحات بنود الإقرار ----
            A("vat.sales.Zdom", "   منها: مبيعات محلية صفرية (أدوية، تعليم وصحة للمواطنين…)", "   of which: domestic zero-rated sales");
            // The leading spaces indent "of which" rows under their parent category. Both
            // "vat.sales.Zdom" and "vat.sales.Zexp" keep them in both languages.
            A("vat.sales.Zexp", "   منها: الصادرات", "   of which: exports");
            // {0} is the tax reason. The reason has to match the lines' category, either
            // zero-rated or exempt.
            A("err.vatexCategory", "سبب الضريبة «{0}» لا يخص فئة السطور (صفرية / معفاة).", "Tax reason \"{0}\" does not belong to the lines' category (zero-rated / exempt).");
            A("lbl.zeroReason", "سبب النسبة الصفرية", "Zero-rate reason");
            A("lbl.exemptReason", "سبب الإعفاء", "Exemption reason");
            A("lbl.companyDefault", "(الافتراضي للشركة)", "(company default)");
            // VAT on these purchases is added to cost, so it is kept out of input VAT.
            A("vat.nonRecoverable", "مشتريات ضريبتها غير قابلة للخصم (أُضيفت للتكلفة — خارج ضريبة المدخلات)", "Purchases with non-deductible VAT (added to cost — not input VAT)");
            A("vat.byCategory", "التفصيل حسب فئة الضريبة (لتعبئة الإقرار)", "By tax category (to fill in the return)");
            // The suffixes S, Z, E and O match the standard VAT category letters (standard,
            // zero-rated, exempt, out of scope), one key per category for sales and for purchases.
            A("vat.sales.S", "المبيعات الخاضعة للنسبة الأساسية", "Standard-rated sales");
            A("vat.sales.Z", "المبيعات الخاضعة للنسبة الصفرية (محلية وصادرات)", "Zero-rated sales (domestic and exports)");
            A("vat.sales.E", "المبيعات المعفاة", "Exempt sales");
            // Out-of-scope amounts are shown but marked as not part of the return.
            A("vat.sales.O", "مبيعات خارج نطاق الضريبة (لا تُدرج في الإقرار)", "Out-of-scope sales (not in the return)");
            A("vat.purchases.S", "المشتريات الخاضعة للنسبة الأساسية (ضريبة قابلة للخصم)", "Standard-rated purchases (deductible VAT)");
            A("vat.purchases.Z", "المشتريات الخاضعة للنسبة الصفرية", "Zero-rated purchases");
            A("vat.purchases.E", "المشتريات المعفاة", "Exempt purchases");
            A("vat.purchases.O", "مشتريات خارج نطاق الضريبة", "Out-of-scope purchases");
            // This warning appears when the per-line totals and the per-document totals disagree.
            A("vat.linesVsDocs", "تنبيه: مجموع السطور لا يساوي مجموع المستندات (راجع المستندات)", "Warning: lines do not add up to the documents (check them)");
            A("vat.zeroNote", "المبيعات الصفرية تشمل الصادرات والأدوية المؤهلة؛ افصل الصادرات عند التعبئة حسب مستنداتها. أرقام الخانات حسب نموذج الإقرار في بوابة الهيئة.", "Zero-rated sales include exports and qualifying medicines; split exports from their documents when filing. Box numbers follow the return form on the ZATCA portal.");
            A("shift.shortage", "عجز صندوق وردية", "Cash shortage of shift");
            A("shift.overage", "زيادة صندوق وردية", "Cash overage of shift");
            // This is a short label meant to precede a shift number in the shortage and overage
            // texts.
            A("shift.no", "رقم", "no.");
            A("lbl.reclass", "إعادة تصنيف", "Reclassification");
            A("lbl.reversal", "عكس", "Reversal");

            // ---- الدفعات المقدمة ----
            A("err.advExceeds", "المبلغ المخصوم {0} أكبر من المتبقي من الدفعة المقدمة ({1}).", "The amount deducted {0} exceeds what is left of the advance ({1}).");
            A("err.advNoParty", "فاتورة الدفعة المقدمة وخصمها يحتاجان عميلاً محدداً.", "An advance invoice and its deduction need a customer.");
            // Advances can be deducted only on a final sales invoice, never on another advance
            // invoice or on a note.
            A("err.advOnAdvance", "خصم الدفعات المقدمة يكون في فاتورة مبيعات نهائية فقط (ليس في فاتورة دفعة مقدمة أو إشعار).", "Advances are deducted on a final sales invoice only (not on an advance invoice or a note).");
            // {0} is the line number. An advance invoice must not move stock, so only service
            // items are allowed on it.
            A("err.advStockItem", "السطر {0}: فاتورة الدفعة المقدمة لا تخرج بضاعة — استخدم صنف خدمة مثل «دفعة مقدمة».", "Line {0}: an advance invoice ships no goods — use a service item such as «Advance payment».");
            A("err.advSource", "الدفعة المقدمة المختارة غير صالحة (يجب أن تكون فاتورة دفعة مقدمة مرحّلة لنفس العميل).", "The selected advance is not valid (it must be a posted advance invoice of the same customer).");
            A("err.advOverInvoice", "الدفعات المقدمة المخصومة ({0}) أكبر من قيمة الفاتورة ({1}).", "The advances deducted ({0}) exceed the invoice value ({1}).");
            A("err.advRefundExceeds", "مبلغ الإشعار {0} أكبر من المتبقي غير المستخدم من الدفعة المقدمة ({1}).", "The note amount {0} exceeds the unused part of the advance ({1}).");
            A("err.advUsed", "لا يمكن إلغاء فاتورة دفعة مقدمة تم خصمها في فاتورة نهائية.", "An advance invoice deducted on a final invoice cannot be cancelled.");
            // A further advance gets a new advance invoice rather than a debit note against the
            // old one.
            A("err.advNoDebit", "لا يصدر إشعار مدين على فاتورة دفعة مقدمة: الدفعة الإضافية تصدر لها فاتورة دفعة مقدمة جديدة.", "No debit note on an advance invoice: a further advance gets a new advance invoice.");
            A("lbl.advanceLine", "دفعة مقدمة", "Advance payment");
            A("lbl.advanceCredited", "الجزء المسدد بدفعة مقدمة — رصيد للعميل —", "Part settled by an advance — credited to the customer —");
            A("err.advDate", "لا يُخصم من فاتورة دفعة مقدمة رقم {0} قبل تاريخها ({1}).", "Advance invoice {0} cannot be deducted before its own date ({1}).");
            A("msg.removeAdvances", "لا توجد دفعات مقدمة متاحة لهذا العميل. هل تريد حذف الدفعات المخصومة الحالية من هذه الفاتورة؟", "No advance is available for this customer. Remove the advances deducted on this invoice?");
            // The VAT report counts an advance's value once, at the advance invoice, and not again
            // when it is deducted on the final invoice. "vat.advDeducted" repeats this rule.
            A("rpt.advanceRegisterNote", "فواتير الدفعات المقدمة مدرجة كفواتير ضريبية صادرة؛ قيمتها تُخصم لاحقاً في الفواتير النهائية (تقرير الضريبة يحسبها مرة واحدة).",
              "Advance invoices are listed as issued tax invoices; their value is deducted later on the final invoices (the VAT report counts it once).");
            // This ledger balance excludes VAT, while "lbl.advanceAmount" is entered
            // VAT-inclusive. The two figures are not expected to be equal.
            A("lbl.advanceGl", "رصيد حساب «دفعات مقدمة من العملاء» في الأستاذ (بدون الضريبة)", "Ledger balance of «advances from customers» (VAT excluded)");
            // "lbl.advanceOf" and "lbl.advanceDeducted" end with a dash in both texts so that a
            // number or reference can follow.
            A("lbl.advanceOf", "دفعة مقدمة —", "Advance —");
            A("lbl.advanceDeducted", "خصم دفعة مقدمة — فاتورة", "Advance deducted — invoice");
            A("reason.advanceRefund", "رد دفعة مقدمة غير مستخدمة", "Refund of an unused advance");
            A("doc.advanceInvoice", "فاتورة ضريبية (دفعة مقدمة)", "Tax invoice (advance payment)");
            A("doc.advanceSimplified", "فاتورة ضريبية مبسطة (دفعة مقدمة)", "Simplified tax invoice (advance payment)");
            A("mnu.advanceInvoice", "فاتورة دفعة مقدمة", "Advance payment invoice");
            A("btn.deductAdvance", "خصم دفعة مقدمة", "Deduct advance");
            A("lbl.prepaid", "دفعات مقدمة مخصومة", "Advances deducted");
            A("lbl.payable", "المبلغ المستحق", "Amount due");
            A("lbl.invoiceValue", "قيمة الفاتورة", "Invoice value");
            A("lbl.noOpenAdvances", "لا توجد دفعات مقدمة متبقية لهذا العميل.", "This customer has no advance left.");
            A("lbl.advanceAmount", "المبلغ المخصوم (شامل الضريبة):", "Amount to deduct (VAT included):");
            A("rpt.openAdvances", "الدفعات المقدمة المفتوحة", "Open advance payments");
            A("col.advanceUsed", "المخصوم", "Deducted");
            A("col.advanceRefunded", "المردود", "Refunded");
            A("col.remaining", "المتبقي", "Remaining");
            A("vat.advDeducted", "منها دفعات مقدمة مخصومة في فواتير نهائية (ضريبتها سبق إقرارها مع فاتورة الدفعة):", "Of which advances deducted on final invoices (their VAT was declared with the advance invoice):");
            // The report total is the invoice value including VAT, and the advances deducted are
            // shown as a part of it.
            A("rpt.prepaidNote", "الإجمالي = قيمة الفاتورة شاملة الضريبة. منها دفعات مقدمة مخصومة:", "Total = invoice value with VAT. Of which advances deducted:");
        }

        private static void LoadRibbonTexts()
        {
            // ---- الشريط الأساسي السياقي (تبويبات → أقسام → عناصر) ----
            A("rb.secItems", "الأصناف والعملاء والموردين", "Items & parties");
            A("rb.secInvoices", "فواتير المبيعات والمشتريات", "Sales & purchases");
            A("rb.secStock", "المخزون والمستودعات", "Stock & warehouses");
            A("rb.secAccounts", "الحسابات", "Accounts");
            A("rb.secReports", "التقارير", "Reports");
            A("rb.secZatca", "الفاتورة الإلكترونية", "E-invoicing");
            A("rb.secUsers", "المستخدمون والصلاحيات", "Users & rights");
            A("rb.secSettings", "الإعدادات", "Settings");
            A("rb.grpMaster", "البيانات الرئيسية", "Master data");
            A("rb.grpWarehouses", "المستودعات", "Warehouses");
            A("rb.grpParties", "العملاء والموردين", "Customers & suppliers");
            // "rb.grpLock" and "mnu.lockNow" share the Arabic caption but carry different English
            // ones.
            A("rb.grpLock", "قفل مؤقت", "Lock");
            A("rb.grpOrders", "العروض والطلبيات", "Quotes & orders");
            A("rb.grpSales", "المبيعات", "Sales");
            A("rb.grpPurchases", "المشتريات", "Purchases");
            A("rb.grpReturns", "المرتجعات والإشعارات", "Returns & notes");
            A("rb.grpCashier", "الكاشير", "Cashier");
            A("rb.grpStockMoves", "حركات المخزون", "Stock movements");
            A("rb.grpStockView", "الأرصدة والاستعراض", "Balances & browse");
            A("rb.grpAccData", "بيانات الحسابات", "Account data");
            A("rb.grpAccMoves", "حركات الحسابات", "Account movements");
            A("rb.grpCheques", "الشيكات والأصول", "Cheques & assets");
            A("rb.grpMostUsed", "الأكثر استخداماً", "Most used");
            A("rb.grpRptOperating", "تقارير التشغيل", "Operating reports");
            A("rb.grpRptFinancial", "التقارير المالية", "Financial reports");
            A("rb.grpZatca", "الفوترة الإلكترونية", "E-invoicing");
            A("rb.grpUsers", "بيانات المستخدمين", "Users");
            A("rb.grpSettingsMain", "الإعدادات الرئيسية", "Main settings");
            A("rb.grpData", "البيانات والسنة المالية", "Data & fiscal year");
            A("rb.grpProgram", "البرنامج", "Program");
            A("rb.grpMain", "الرئيسية", "Main");
            A("rb.grpEditionReports", "التقارير", "Reports");
            A("rb.rptGeneral", "تقارير عامة", "General reports");
            A("rb.rptParties", "تقارير العملاء والموردين", "Customer & supplier reports");
            A("rb.rptStock", "تقارير المخزون", "Stock reports");
            A("rb.rptSales", "تقارير المبيعات", "Sales reports");
            A("rb.rptPurchases", "تقارير المشتريات", "Purchase reports");
            A("rb.rptProfit", "تقارير الأرباح", "Profit reports");
            A("rb.rptAccounts", "القوائم المالية", "Financial statements");
            A("rb.rptCostCentres", "تقارير مراكز التكلفة", "Cost-centre reports");
            A("rb.rptVouchers", "تقارير السندات", "Voucher reports");
            A("rb.browseReturns", "استعراض المرتجعات", "Browse returns");
            // The caption itself tells the user that double-clicking a section hides the ribbon.
            A("rb.collapse", "إخفاء الشريط (نقر مزدوج على القسم)", "Hide the ribbon (double-click a section)");
            A("rb.expand", "إظهار الشريط", "Show the ribbon");
            A("rb.moreSections", "باقي الأقسام", "More sections");
            A("mnu.ribbon", "شريط الأقسام", "Section ribbon");
            // A "rb.c." key reuses the name of an existing key such as "mnu.projects" or
            // "btn.printLabels", giving the ribbon a shorter caption of its own for the same
            // command.
            A("rb.c.mnu.newSale", "فاتورة مبيعات", "Sales invoice");
            A("rb.c.mnu.advanceInvoice", "دفعة مقدمة", "Advance invoice");
            A("rb.c.mnu.browseSales", "استعراض المبيعات", "Browse sales");
            A("rb.c.mnu.newPurchase", "فاتورة مشتريات", "Purchase invoice");
            A("rb.c.mnu.browsePurchases", "استعراض المشتريات", "Browse purchases");
            A("rb.c.mnu.newSaleReturn", "مرتجع مبيعات (إشعار دائن)", "Sales return (credit note)");
            A("rb.c.mnu.newDebitNote", "إشعار مدين", "Debit note");
            A("rb.c.mnu.newPurchaseReturn", "مرتجع مشتريات", "Purchase return");
            A("rb.c.mnu.newQuotation", "عرض سعر", "Quotation");
            A("rb.c.mnu.newSalesOrder", "أمر بيع", "Sales order");
            A("rb.c.mnu.newPurchaseOrder", "أمر شراء", "Purchase order");
            A("rb.c.mnu.browseOrders", "استعراض الطلبيات", "Browse orders");
            A("rb.c.mnu.shift", "وردية الكاشير", "Cashier shift");
            A("rb.c.mnu.shiftList", "تقرير الورديات", "Shifts report");
            A("rb.c.mnu.items", "بطاقة الصنف", "Item card");
            A("rb.c.mnu.units", "الوحدات", "Units");
            A("rb.c.mnu.categories", "تصنيفات الأصناف", "Item categories");
            A("rb.c.btn.printLabels", "طباعة باركود", "Print barcodes");
            A("rb.c.mnu.import", "استيراد من Excel", "Import from Excel");
            A("rb.c.mnu.warehouses", "المستودعات", "Warehouses");
            A("rb.c.mnu.customerList", "العملاء", "Customers");
            A("rb.c.mnu.supplierList", "الموردين", "Suppliers");
            A("rb.c.mnu.transfer", "تحويل بين المستودعات", "Warehouse transfer");
            A("rb.c.mnu.stockIn", "إدخال مخزني (توريد)", "Stock in");
            A("rb.c.mnu.stockOut", "إخراج مخزني (صرف)", "Stock out");
            A("rb.c.mnu.stocktake", "الجرد والتسوية", "Stocktake");
            A("rb.c.mnu.openingStock", "أرصدة أول المدة", "Opening stock");
            A("rb.c.mnu.browseStockDocs", "استعراض الحركات", "Browse movements");
            A("rb.c.mnu.stockBalance", "رصيد المخزون", "Stock balance");
            A("rb.c.mnu.itemCard", "حركة الصنف", "Item movement");
            A("rb.c.mnu.valuation", "تقييم المخزون", "Stock valuation");
            A("rb.c.mnu.chart", "شجرة الحسابات", "Chart of accounts");
            A("rb.c.mnu.newJournal", "قيد يومية", "Journal entry");
            A("rb.c.mnu.openingEntry", "رصيد افتتاحي", "Opening balance");
            A("rb.c.mnu.costCenters", "مراكز التكلفة", "Cost centres");
            A("rb.c.mnu.projects", "المشاريع", "Projects");
            A("rb.c.mnu.allocRules", "قواعد التوزيع", "Allocation rules");
            A("rb.c.mnu.cashBanks", "الصناديق والبنوك", "Cash & banks");
            A("rb.c.mnu.newReceipt", "سند قبض", "Receipt voucher");
            A("rb.c.mnu.newPayment", "سند صرف", "Payment voucher");
            A("rb.c.mnu.browseVouchers", "استعراض السندات", "Browse vouchers");
            A("rb.c.mnu.statement", "كشف حساب", "Account statement");
            A("rb.c.mnu.cheques", "الشيكات", "Cheques");
            A("rb.c.mnu.fixedAssets", "الأصول الثابتة", "Fixed assets");
            A("rb.c.mnu.trialBalance", "ميزان المراجعة", "Trial balance");
            A("rb.c.mnu.phase2", "الربط مع فاتورة (المرحلة الثانية)", "ZATCA link (phase 2)");
            A("rb.c.mnu.taxArchive", "الأرشيف الضريبي", "Tax archive");
            A("rb.c.mnu.vatSummary", "ملخص الضريبة", "VAT summary");
            A("rb.c.mnu.users", "المستخدمون والمجموعات", "Users & groups");
            A("rb.c.mnu.changePwd", "تغيير كلمة المرور", "Change password");
            A("rb.c.mnu.audit", "سجل التدقيق", "Audit log");
            A("rb.c.mnu.settings", "إعدادات البرنامج", "Program settings");
            A("rb.c.mnu.printLayout", "تصميم الطباعة", "Print layouts");
            A("rb.c.mnu.accountMapping", "الحسابات الافتراضية", "Default accounts");
            A("rb.c.mnu.activity", "نشاط الشركة", "Company activity");
            A("rb.c.mnu.workstation", "إعداد هذا الجهاز", "This computer");
            A("rb.c.mnu.devices", "الأجهزة", "Devices");
            A("rb.c.mnu.integrations", "التكاملات", "Integrations");
            A("rb.c.mnu.backup", "النسخ الاحتياطي", "Backup");
            A("rb.c.mnu.reconciliation", "المطابقة", "Reconciliation");
            A("rb.c.mnu.yearEnd", "إقفال السنة", "Year end");
            A("rb.c.mnu.activation", "التفعيل", "Activation");
            A("rb.c.mnu.quickStart", "دليل البدء", "Quick start");
            A("rb.c.mnu.about", "حول البرنامج", "About");
            A("rb.c.mnu.logout", "تسجيل الخروج", "Sign out");
            A("rb.c.mnu.restaurant", "شاشة المطعم", "Restaurant screen");
            A("rb.c.mnu.reservations", "الحجوزات", "Reservations");
            A("rb.c.mnu.restSetup", "إعداد المطعم", "Restaurant setup");
            A("rb.c.mnu.kitchenWaste", "هدر المطبخ", "Kitchen waste");
            A("rb.c.mnu.laundry", "شاشة المغسلة", "Laundry screen");
            A("rb.c.mnu.laundrySetup", "إعداد المغسلة", "Laundry setup");
            A("rb.c.mnu.pharmacy", "كاشير الصيدلية", "Pharmacy counter");
            A("rb.c.mnu.pharmacySetup", "الأدوية والإعداد", "Drugs & setup");
            A("mnu.lockNow", "قفل مؤقت", "Lock now");
            // {0} is the user who locked the session. Both texts promise that unsaved work is
            // kept.
            A("lbl.sessionLockedManual", "قفل المستخدم «{0}» الجلسة. أدخل كلمة مروره للمتابعة؛ العمل غير المحفوظ باقٍ كما هو.", "User \"{0}\" locked the session. Enter the password to continue; unsaved work is kept.");
            A("btn.keypad", "لوحة الأرقام", "Number pad");
            A("btn.keypadClear", "مسح", "Clear");
            // The backspace glyph is the same in both languages.
            A("btn.keypadBack", "⌫", "⌫");
        }
    }
}
