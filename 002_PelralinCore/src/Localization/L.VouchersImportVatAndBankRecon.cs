/*
 * Pairs dotted text keys with an Arabic string and an English string for three feature areas:
 * multi-party vouchers and voucher templates, import and reverse-charge VAT on purchases, and bank
 * reconciliation together with card-network and delivery-app settlements. Each private static
 * loader is a flat run of calls that passes the key first, the Arabic text second and the English
 * text third. The loaders keep no state of their own. Where a text has {0}-style placeholders,
 * both language versions use the same indices, so the same argument fills the same slot whichever
 * language is shown.
 */
using System;

namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Texts for multi-party receipts and payments and for voucher templates: entries, window
        /// titles, buttons, the template hint, and the prompts and errors around saving, applying
        /// and deleting a template. Messages about a template take its name in {0}; the per-line
        /// notices take a line number in {0} and a name in {1}.
        /// </summary>
        private static void LoadVoucherTemplateTexts()
        {
            // The two multi-party entries differ only in side: receipts spread over several
            // customers, payments over several suppliers.
            A("mnu.newMultiReceipt", "سند قبض متعدد (أكثر من عميل)", "Multi-party receipt voucher");
            A("mnu.newMultiPayment", "سند صرف متعدد (أكثر من مورد)", "Multi-party payment voucher");
            A("mnu.docTemplates", "نماذج القيود والسندات", "Voucher & journal templates");
            // Each rb.c.mnu key repeats the suffix of a mnu key with shorter wording, so a new
            // entry that also needs the short form needs both keys with the same suffix.
            A("rb.c.mnu.newMultiReceipt", "قبض متعدد", "Multi receipt");
            A("rb.c.mnu.newMultiPayment", "صرف متعدد", "Multi payment");
            A("rb.c.mnu.docTemplates", "نماذج القيود", "Journal templates");
            // Same wording as mnu.docTemplates in both languages, but a separate key, so editing
            // one leaves the other unchanged.
            A("frm.docTemplates", "نماذج القيود والسندات", "Voucher & journal templates");
            A("frm.pickParty", "اختيار عميل أو مورد", "Choose a customer or supplier");
            A("frm.pickTemplate", "اختيار نموذج", "Choose a template");
            A("btn.addPartyLine", "إضافة عميل / مورد", "Add customer / supplier");
            // The ellipsis is a single character inside the text in both languages, and
            // msg.tplNewOnly quotes this label with it included.
            A("btn.fromTemplate", "من نموذج…", "From template…");
            A("btn.saveAsTemplate", "حفظ كنموذج", "Save as template");
            A("btn.tplNewVoucher", "سند جديد من النموذج", "New voucher from template");
            A("col.lines", "السطور", "Lines");
            A("col.notes", "ملاحظات", "Notes");
            // The visible column text is just "Type"; the key name is the only place that ties it
            // to the party kind.
            A("col.partyKind", "النوع", "Type");
            A("lbl.tplName", "اسم النموذج", "Template name");
            // The hint quotes «Save as template», the label of btn.saveAsTemplate; if that button
            // text changes, this quotation and the one in msg.tplNone no longer match it.
            A("lbl.tplHint", "النموذج قائمة سطور جاهزة لسند جديد (حسابات أو عملاء وموردين، مراكز تكلفة، بيان، ومبالغ لو حبيت). لا يُرحَّل ولا يؤثر على الحسابات؛ يُعمل من شاشة السند بزر «حفظ كنموذج».",
                "A template is a ready list of lines for a new voucher (accounts or parties, cost centres, description and, if you like, amounts). It never posts or touches the ledger; make one from a voucher with «Save as template».");
            // Shown per voucher type, so having templates for one type does not prevent this
            // message for another.
            A("msg.tplNone", "لا توجد نماذج محفوظة لهذا النوع من السندات. اعمل سنداً ثم اضغط «حفظ كنموذج».",
                "No saved templates for this voucher type. Make a voucher, then press «Save as template».");
            // Quotes «New» and «From template…», so it reads correctly only while those labels
            // stay as written.
            A("msg.tplNewOnly", "النموذج يملأ سنداً جديداً فقط. اضغط «جديد» ثم «من نموذج…».",
                "A template fills a new voucher only. Press «New», then «From template…».");
            // A yes/no question; both languages end in a question mark after the warning that the
            // screen's lines will be replaced.
            A("msg.tplReplaceLines", "سيتم استبدال السطور الموجودة بسطور النموذج. متابعة؟",
                "The lines on the screen will be replaced by the template's lines. Continue?");
            // Asks whether to replace the template named in {0}, whereas err.tplDuplicate refuses
            // a clashing name for the same type outright; both use {0} for the name.
            A("msg.tplReplace", "يوجد نموذج بنفس الاسم «{0}». استبداله؟", "A template named «{0}» exists. Replace it?");
            // The parenthesis states what answering No means: the template keeps its lines but
            // stores no amounts, and the user types them on each voucher.
            A("msg.tplKeepAmounts", "حفظ المبالغ في النموذج؟ (لا = السطور بدون مبالغ وتكتبها في كل مرة)",
                "Keep the amounts in the template? (No = lines without amounts, typed each time)");
            A("msg.tplSaved", "تم حفظ النموذج «{0}».", "Template «{0}» saved.");
            A("msg.tplSkipped", "تنبيه — ما تغيّر منذ حفظ النموذج (راجع السند قبل الترحيل):",
                "Note — what changed since the template was saved (check the voucher before posting):");
            // Unlike the cost-centre and project notices, which keep the line and clear only that
            // field, this one reports a line that was dropped.
            A("msg.tplSkipLine", "السطر {0}: «{1}» موقوف أو أصبح تجميعياً — لم يُضَف السطر.",
                "Line {0}: «{1}» is stopped or became a group — the line was left out.");
            // The parenthesis tells the user that vouchers already made from the template stay as
            // they are.
            A("msg.tplConfirmDelete", "حذف النموذج «{0}»؟ (السندات التي عُملت منه لا تتأثر)",
                "Delete template «{0}»? (vouchers made from it are not affected)");
            // Lists journal, receipt and payment as the only voucher types that have templates.
            A("err.tplType", "النماذج متاحة لسند القيد وسند القبض وسند الصرف فقط.",
                "Templates exist for journal, receipt and payment vouchers only.");
            A("err.tplNoLines", "لا توجد سطور لحفظها في النموذج.", "There are no lines to save in the template.");
            // "For this type" in both languages means names clash only within one voucher type.
            A("err.tplDuplicate", "يوجد نموذج بنفس الاسم «{0}» لهذا النوع.",
                "A template named «{0}» already exists for this type.");
            // {0} is the template name; the text sends the user to the templates window using that
            // window's title wording.
            A("err.usedByTemplate", "مستخدم في نموذج القيود «{0}». عدّل النموذج أو احذفه أولاً (نماذج القيود والسندات).",
                "Used by the voucher template «{0}». Change or delete the template first (voucher & journal templates).");
            // Takes only the box or bank name in {0}, with no line number, because it concerns the
            // voucher's own box rather than a line.
            A("msg.tplClearedBox", "الصندوق / البنك «{0}» موقوف: اختر صندوقاً للسند.",
                "Cash box / bank «{0}» is stopped: choose one for the voucher.");
            // {0} line number, {1} centre name; the line stays, without a centre.
            A("msg.tplClearedCc", "السطر {0}: مركز التكلفة «{1}» موقوف — تُرك السطر بدون مركز.",
                "Line {0}: cost centre «{1}» is stopped — the line has no centre.");
            // Same pattern as the cost-centre notice: {0} line number, {1} project name; the line
            // stays, without a project.
            A("msg.tplClearedPj", "السطر {0}: المشروع «{1}» موقوف — تُرك السطر بدون مشروع.",
                "Line {0}: project «{1}» is stopped — the line has no project.");
            A("err.tplMissing", "النموذج غير موجود (ربما حُذف).", "The template no longer exists.");
        }

        /// <summary>
        /// Texts for the VAT treatment of a purchase: a domestic purchase, or one of three import
        /// treatments coded CUS, DEF and RCM. Also the customs declaration fields, the VAT return
        /// line captions and the errors that the texts tie to those fields.
        /// </summary>
        private static void LoadImportVatTexts()
        {
            A("lbl.importVat", "معاملة الضريبة", "VAT treatment");
            A("lbl.vatNonRecoverable", "ضريبة غير قابلة للاسترداد (تُضاف للتكلفة)", "VAT not deductible (added to cost)");
            // The key with nothing after its final dot pairs with the domestic purchase; the three
            // codes after the same prefix pair with the import treatments. The same codes recur
            // under imp.vatOf., vat.impOut. and vat.impIn.
            A("imp.mode.", "شراء محلي", "Domestic purchase");
            A("imp.mode.CUS", "استيراد — الضريبة سُددت للجمارك", "Import — VAT paid to customs");
            A("imp.mode.DEF", "استيراد — الضريبة عبر الإقرار (ترخيص م.44)", "Import — VAT through the return (Art.44 authorisation)");
            A("imp.mode.RCM", "احتساب عكسي — مورد غير مقيم (م.47)", "Reverse charge — nonresident supplier (Art.47)");
            // The number and date together form the declaration data that err.customsDecl asks for
            // before posting.
            A("lbl.customsDeclNo", "رقم البيان الجمركي", "Customs declaration no.");
            A("lbl.customsDeclDate", "تاريخ البيان", "Declaration date");
            // Per err.importAmounts, the VAT must be above zero and not above the value: a value
            // of 20,000 with VAT 3,000 fits, while VAT 0 or 25,000 does not.
            A("lbl.importVatBase", "القيمة الخاضعة (من البيان)", "Taxable value (declaration)");
            A("lbl.importVatAmount", "ضريبة الاستيراد (من البيان)", "Import VAT (declaration)");
            // Reverse-charge counterparts of the declaration value and VAT: the net value of the
            // supply and the VAT worked out on it.
            A("lbl.rcmBase", "قيمة التوريد (الصافي)", "Value of the supply (net)");
            A("lbl.rcmVat", "الضريبة المحتسبة عكسياً", "Reverse-charge VAT");
            // Per err.importAccount, this must be a leaf account that paid customs, never a VAT or
            // inventory account.
            A("lbl.importVatAccount", "الحساب الذي سدّد للجمارك", "Account that paid customs");
            // Names the three treatments in the same order as the codes CUS, DEF and RCM, with the
            // article numbers 43, 44 and 47.
            A("lbl.importHint",
                "فاتورة المورد بالخارج بدون ضريبة سعودية. الضريبة تُسجَّل هنا: للجمارك من البيان الجمركي (م.43)، أو عبر الإقرار (م.44)، أو بالاحتساب العكسي (م.47) = مخرجات ومدخلات في نفس الإقرار.",
                "The foreign supplier's invoice carries no Saudi VAT. The tax is recorded here: paid to customs from the declaration (Art.43), through the return (Art.44), or by reverse charge (Art.47) = output and input tax in the same return.");
            // One entry per import code and none for the domestic case, which has no import VAT.
            A("imp.vatOf.CUS", "ضريبة استيراد مسددة للجمارك", "Import VAT paid to customs");
            A("imp.vatOf.DEF", "ضريبة استيراد عبر الإقرار", "Import VAT through the return");
            A("imp.vatOf.RCM", "ضريبة محتسبة عكسياً", "Reverse-charge VAT");
            // Output lines exist only for RCM and DEF, and input lines for all three codes. This
            // matches the hint: CUS VAT was paid at customs, while the other two put the tax on
            // the return.
            A("vat.impOut.RCM", "ضريبة مستحقة بالاحتساب العكسي (توريدات من غير مقيم — م.47)", "VAT due by reverse charge (supplies from nonresidents — Art.47)");
            A("vat.impOut.DEF", "ضريبة الاستيراد المستحقة عبر الإقرار (م.44)", "Import VAT due through the return (Art.44)");
            A("vat.impIn.CUS", "واردات سُددت ضريبتها للجمارك (م.43)", "Imports, VAT paid to customs (Art.43)");
            A("vat.impIn.DEF", "واردات ضريبتها عبر الإقرار (م.44)", "Imports, VAT through the return (Art.44)");
            A("vat.impIn.RCM", "مشتريات خاضعة للاحتساب العكسي (م.47)", "Reverse-charge purchases (Art.47)");
            // {0} is the return's VAT, {1} what remains of the invoice's VAT. For example, an
            // invoice VAT of 1,500 with 1,000 already returned leaves 500, so a return carrying
            // 600 shows 600 and 500.
            A("err.importReturnExceeds", "ضريبة المرتجع المحتسبة عكسياً {0} أكبر من الباقي من ضريبة الفاتورة {1}.",
                "The return's reverse-charge VAT {0} is more than what is left of the invoice's VAT {1}.");
            A("err.importMode", "معاملة الضريبة غير صحيحة.", "Invalid VAT treatment.");
            // States that such a return can only be made from its own invoice, not on its own.
            A("err.importReturnSource", "مرتجع مشتريات الاستيراد أو الاحتساب العكسي يُعمل من فاتورته فقط.",
                "A return of an import / reverse-charge purchase is made from its invoice only.");
            // The rate comes from the company settings, and the text points the user there.
            A("err.importRate", "نسبة الضريبة الأساسية للشركة غير محددة (الإعدادات).", "The company's standard VAT rate is not set (settings).");
            A("err.importAmounts", "اكتب القيمة الخاضعة وضريبة الاستيراد كما في البيان الجمركي (الضريبة أكبر من صفر ولا تزيد عن القيمة).",
                "Enter the taxable value and the import VAT as on the customs declaration (VAT above zero and not above the value).");
            // The Arabic and English texts both mark this as a rule of the program itself, citing
            // Art.49.
            A("err.customsDecl", "اكتب رقم البيان الجمركي وتاريخه قبل الترحيل (قاعدة في البرنامج: البيان هو دليل الضريبة المخصومة — م.49).",
                "Enter the customs declaration number and date before posting (program rule: the declaration evidences the tax deducted — Art.49).");
            // A msg key, not err: it asks whether to post anyway. {0} is the declaration number,
            // {1} the posted invoice number that already carries it.
            A("msg.sameDeclaration", "البيان الجمركي «{0}» مسجّل بالفعل على فاتورة مشتريات مرحّلة رقم {1}. البيان الواحد قد يشمل أكثر من فاتورة، لكن ضريبته لا تُخصم مرتين. متابعة الترحيل؟",
                "Customs declaration «{0}» is already on posted purchase invoice no. {1}. One declaration may cover several invoices, but its tax is never deducted twice. Post anyway?");
            // Lists the kinds of account allowed (cash, bank, customs broker, customs payable) and
            // excludes VAT and inventory accounts.
            A("err.importAccount", "اختر حساباً فرعياً سدّد ضريبة الاستيراد للجمارك (الصندوق، البنك، المخلّص الجمركي أو جمارك مستحقة) — ليس حساب الضريبة أو المخزون.",
                "Choose the leaf account that paid the import VAT to customs (cash, bank, customs broker or customs payable) — not a VAT or inventory account.");
        }
        /// <summary>
        /// Texts for bank statements and their matching against the books, the reconciliation
        /// report, settlement accounts for card networks and delivery apps, their fee and fee-VAT
        /// posting, and the audit captions of each action. Most error texts state a rule as a range
        /// or an equality, which the comments below trace with numbers.
        /// </summary>
        private static void LoadBankReconAndSettlementTexts()
        {
            // Group caption that covers banks, cheques and assets together.
            A("rb.grpCheques", "البنوك والشيكات والأصول", "Banks, cheques & assets");
            A("mnu.bankRecon", "تسوية البنك (مطابقة كشف الحساب)", "Bank reconciliation");
            A("mnu.settlements", "تسويات الشبكات وتطبيقات التوصيل", "Card & delivery-app settlements");
            A("mnu.rptSettlements", "تقرير التسويات والعمولات البنكية", "Settlements and bank charges report");

            // Window and report titles; the report and menu texts for settlements also name bank
            // charges.
            A("frm.bankRecon", "تسوية البنك — مطابقة كشف الحساب مع الدفاتر", "Bank reconciliation — statement against the books");
            A("frm.settlements", "تسويات الشبكات وتطبيقات التوصيل", "Card-network and delivery-app settlements");
            A("frm.clearingSetup", "إعداد حساب تحصيل (شبكة أو تطبيق توصيل)", "Settlement account set-up (card network or delivery app)");
            A("frm.stmtNew", "كشف بنك جديد", "New bank statement");
            A("frm.stmtEdit", "تعديل كشف البنك", "Edit bank statement");
            A("frm.stmtLine", "سطر من كشف البنك", "Bank statement line");
            A("frm.lineEntry", "قيد لسطر من كشف البنك", "Journal for a statement line");
            A("rpt.bankRecon", "تقرير تسوية البنك", "Bank reconciliation report");
            A("rpt.settlements", "التسويات والعمولات البنكية", "Settlements and bank charges");

            A("lbl.bank", "البنك", "Bank");
            A("lbl.statement", "الكشف", "Statement");
            A("lbl.showMatched", "إظهار المطابق", "Show matched");
            A("lbl.statementLines", "حركات كشف البنك", "Bank statement lines");
            A("lbl.bookEntries", "حركات الدفاتر (حساب البنك)", "Book entries (bank account)");
            A("lbl.matched", "مطابق", "Matched");
            // Five placeholders in both languages: {0} opening, {1} closing, {2} lines total, {3}
            // difference, {4} count of unmatched lines.
            A("lbl.stmtInfo", "رصيد أول الكشف {0}   رصيد آخر الكشف {1}   مجموع الحركات {2}   الفرق {3}   سطور غير مطابقة {4}",
                "Opening {0}   Closing {1}   Lines total {2}   Difference {3}   Unmatched lines {4}");
            // {0} is the total of the selected statement lines, {1} the total of the selected book
            // entries; err.matchSums reports when the two differ.
            A("lbl.selectedSums", "المحدد: الكشف {0} — الدفاتر {1}", "Selected: statement {0} — books {1}");
            A("lbl.stmtOpening", "رصيد أول الكشف", "Opening balance");
            A("lbl.stmtClosing", "رصيد آخر الكشف", "Closing balance");
            A("lbl.direction", "نوع الحركة", "Direction");
            // The signs in the texts set the direction convention: deposits count as plus,
            // withdrawals and charges as minus.
            A("lbl.deposit", "إيداع (+)", "Deposit (+)");
            A("lbl.withdrawal", "سحب / خصم (−)", "Withdrawal / charge (−)");
            // Each language holds two description|pattern pairs separated by "|". Only the
            // descriptions are translated; the patterns stay the same in both.
            A("lbl.csvFilter", "ملفات CSV ونصوص (*.csv;*.txt)|*.csv;*.txt|كل الملفات (*.*)|*.*",
                "CSV and text files (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*");
            A("lbl.clearingBox", "حساب التحصيل", "Settlement account");
            A("lbl.clearingKind", "النوع", "Kind");
            A("lbl.feeRate", "نسبة العمولة %", "Fee rate %");
            // The parenthesis asks for the rate as printed on the provider's invoice; the key
            // carries no computed value.
            A("lbl.feeVatRate", "نسبة ضريبة العمولة % (كما في فاتورة المزوّد)", "VAT rate on the fee % (as on the provider's invoice)");
            A("lbl.settleTo", "البنك الذي يُودَع فيه الصافي", "Bank the net is paid into");
            A("lbl.feeAccount", "حساب مصروف العمولة", "Fee expense account");
            // The parenthesis marks the fee account as chosen automatically when none is given.
            A("lbl.feeAccountAuto", "(تلقائي: عمولات الشبكات / تطبيقات التوصيل)", "(automatic: card-network / delivery-app fees)");
            A("lbl.clearingDefault", "الحساب الافتراضي لمدفوعات البطاقة في شاشات البيع", "Default account for card payments on the sales screens");
            // Texts for the two settlement-account kinds under their codes K and D;
            // err.clearingKind covers any other code.
            A("clr.K", "شبكة بطاقات", "Card network");
            A("clr.D", "تطبيق توصيل", "Delivery app");
            // Statement states under codes O (open) and C (closed).
            A("stmt.O", "مفتوح", "Open");
            A("stmt.C", "مُقفل", "Closed");
            // Per msg.settleConfirm, net = gross − fee − fee VAT; for example 1,000 − 20 − 3 =
            // 977.
            A("stl.gross", "الإجمالي المحصّل", "Gross collected");
            A("stl.fee", "العمولة", "Fee");
            A("stl.feeVat", "ضريبة العمولة", "VAT on the fee");
            A("stl.net", "الصافي المودع", "Net paid in");
            A("stl.invoiceNo", "رقم فاتورة المزوّد الضريبية", "Provider's tax invoice no.");
            // {0} is the name of what is being settled, placed inside the journal note.
            A("stl.notes", "تسوية تحصيل {0}", "Settlement of {0}");
            A("stl.bankCharge", "مصروف بنكي من الكشف", "Bank charge from the statement");
            A("stl.pending", "غير مسوّى حتى التاريخ:", "Not settled up to the date:");
            // VAT-return caption shared by card and delivery-app fees and by bank charges.
            A("vat.feeIn", "عمولات الشبكات والتطبيقات والمصروفات البنكية (خدمات خاضعة بفاتورة ضريبية)",
                "Card / delivery-app fees and bank charges (taxable services with a tax invoice)");

            A("btn.stmtNew", "كشف جديد", "New statement");
            A("btn.stmtEdit", "تعديل الكشف", "Edit statement");
            A("btn.stmtDelete", "حذف الكشف", "Delete statement");
            A("btn.stmtAddLine", "إضافة حركة", "Add line");
            A("btn.stmtImport", "استيراد الكشف (CSV)", "Import statement (CSV)");
            A("btn.stmtDeleteLine", "حذف الحركة", "Delete line");
            A("btn.autoMatch", "مطابقة تلقائية", "Auto-match");
            A("btn.match", "مطابقة المحدد", "Match selected");
            A("btn.unmatch", "إلغاء المطابقة", "Unmatch");
            // The parenthesis names the typical uses (a charge or interest) for a statement line
            // that has no book entry.
            A("btn.lineEntry", "قيد للحركة (عمولة / فائدة)", "Journal for the line (charge / interest)");
            A("btn.stmtClose", "إقفال الكشف", "Close statement");
            A("btn.stmtReopen", "إعادة فتح الكشف", "Reopen statement");
            A("btn.reconReport", "تقرير التسوية", "Reconciliation report");
            A("btn.clearingSetup", "إعداد حساب التحصيل", "Set up account");
            A("btn.clearingRemove", "إلغاء كونه حساب تحصيل", "Stop being a settlement account");
            // Proposes amounts from the account balance, in contrast to the manual entry behind
            // btn.settle.
            A("btn.propose", "اقتراح من الرصيد", "Propose from the balance");
            A("btn.settle", "ترحيل التسوية", "Post settlement");
            A("btn.settlementsReport", "تقرير التسويات", "Settlements report");

            A("msg.noStatement", "لا يوجد كشف لهذا البنك. اضغط «كشف جديد».", "No statement for this bank. Click «New statement».");
            A("msg.autoMatched", "تمت مطابقة {0} تلقائياً. راجع الباقي وطابقه يدوياً.", "{0} matched automatically. Review the rest and match it by hand.");
            A("msg.stmtImported", "تم استيراد {0} حركة.", "{0} lines imported.");
            // Warns that journals created from the statement's lines stay posted when the
            // statement is deleted.
            A("msg.stmtDelete", "حذف الكشف المفتوح وحركاته ومطابقاته؟ القيود التي أُنشئت من حركاته تبقى مرحّلة.", "Delete the open statement with its lines and matches? Journals created from its lines stay posted.");
            A("msg.stmtReopen", "إعادة فتح آخر كشف مُقفل للتعديل؟", "Reopen the latest closed statement for changes?");
            // First-statement rule: book entries dated before the «from» date are left out of the
            // reconciliation, so any older uncleared cheques require an earlier start date.
            A("msg.stmtFirst", "أول كشف لهذا البنك: حركات الدفاتر قبل تاريخ «من» لا تدخل التسوية، فاكتب رصيد أول الكشف كما في كشف البنك. إن كانت هناك شيكات لم تُصرف قبل هذا التاريخ فاختر تاريخ بداية أقدم.",
                "First statement of this bank: book entries before the «from» date are not reconciled, so enter the opening balance as printed by the bank. If cheques were outstanding before that date, choose an earlier start.");
            // Counterpart of msg.stmtFirst for later statements, and the same equality that
            // err.stmtOpening checks.
            A("msg.stmtNext", "الكشف يبدأ بعد آخر كشف، ورصيد أوله = رصيد آخر الكشف السابق.", "The statement starts after the last one; its opening = the previous closing.");
            A("msg.selectMatched", "اختر حركة مطابقة لإلغاء مطابقتها.", "Select a matched line or entry to unmatch.");
            A("msg.selectOneLine", "اختر حركة واحدة غير مطابقة من كشف البنك.", "Select one unmatched statement line.");
            // {0} is the date and {2} the amount; the journal is posted between the bank and the
            // chosen account and then matched to the line.
            A("msg.lineEntry", "سيُرحَّل سند قيد بتاريخ {0} — {1} بمبلغ {2} — بين حساب البنك والحساب المختار، ويُطابق مع الحركة.",
                "A journal dated {0} — {1} of {2} — will be posted between the bank and the chosen account, and matched with the line.");
            A("msg.noClearing", "لا يوجد حساب تحصيل بعد. اضغط «إعداد حساب التحصيل».", "No settlement account yet. Click «Set up account».");
            // The journal balances because bank (net) + fee + fee VAT equals the gross credited to
            // the settlement account: 977 + 20 + 3 = 1,000.
            A("msg.settleHint", "تُرحَّل التسوية سند قيد: البنك (الصافي) + مصروف العمولة + ضريبة العمولة (مدخلات) دائن حساب التحصيل (الإجمالي). ضريبة العمولة تُخصم فقط بفاتورة ضريبية من المزوّد (م.49 من اللائحة التنفيذية) — اكتب رقمها.",
                "The settlement posts a journal: bank (net) + fee expense + VAT on the fee (input tax), credit the settlement account (gross). The fee VAT is deducted only with the provider's tax invoice (VAT IR Art.49) — enter its number.");
            // Four placeholders in arithmetic order: {0} gross, {1} fee, {2} fee VAT, {3} net.
            A("msg.settleConfirm", "ترحيل التسوية: الإجمالي {0} − العمولة {1} − ضريبة العمولة {2} = الصافي {3}؟",
                "Post the settlement: gross {0} − fee {1} − fee VAT {2} = net {3}?");
            // The example name sits inside «» so the user can copy the pattern.
            A("msg.clearingHint", "حساب التحصيل حساب بنكي تُسجَّل فيه مبيعات البطاقة أو تطبيق التوصيل بالإجمالي، ثم يُسوّى عند إيداع المزوّد للصافي. أنشئه أولاً من «الصناديق والبنوك» باسم مثل «مدى — تحت التحصيل».",
                "A settlement account is a bank account that receives card or delivery-app sales gross; it is settled when the provider pays the net. Create it first under «Cash & banks», e.g. «mada — pending settlement».");
            A("msg.clearingRemove", "إلغاء كونه حساب تحصيل؟ التسويات السابقة تبقى كما هي.", "Stop using it as a settlement account? Past settlements stay as they are.");

            // The rec texts lay out a two-sided report. For example, bank 10,000 + deposits in
            // transit 1,500 − outstanding 2,000 = 9,500; books 9,600 − unrecorded charge 100 =
            // 9,500; difference 0.
            A("rec.bankClosing", "رصيد كشف البنك في نهاية الفترة", "Balance per bank statement");
            A("rec.inTransit", "يُضاف: إيداعات في الدفاتر لم تظهر في الكشف", "Add: deposits in the books not yet on the statement");
            A("rec.inTransitTotal", "مجموع الإيداعات في الطريق", "Total deposits in transit");
            A("rec.outstanding", "يُطرح: مدفوعات وشيكات في الدفاتر لم تُصرف بعد", "Less: payments and cheques in the books not yet cleared");
            A("rec.outstandingTotal", "مجموع المدفوعات المعلّقة", "Total outstanding payments");
            A("rec.adjustedBank", "الرصيد المعدّل حسب البنك", "Adjusted bank balance");
            A("rec.bookBalance", "رصيد حساب البنك في الدفاتر", "Balance per books");
            A("rec.unrecorded", "يُضاف / يُطرح: حركات في الكشف لم تُسجَّل في الدفاتر", "Add / less: statement lines not yet in the books");
            A("rec.unrecordedTotal", "مجموع حركات الكشف غير المسجّلة", "Total statement lines not in the books");
            A("rec.adjustedBook", "الرصيد المعدّل حسب الدفاتر", "Adjusted book balance");
            A("rec.difference", "الفرق", "Difference");
            // Shown when the difference is zero, meaning every gap between bank and books is
            // explained.
            A("rec.ok", "التسوية متطابقة: كل فرق بين البنك والدفاتر مفسَّر.", "Reconciled: every difference between the bank and the books is explained.");
            // {0} is the first statement's opening, {1} the book balance before the start, {2} the
            // start date.
            A("rec.openingDiff", "رصيد أول كشف ({0}) ≠ رصيد الدفاتر قبل بداية التسوية ({1}) في {2}: توجد حركات قديمة غير مسوّاة؛ أنشئ أول كشف من تاريخ أقدم.",
                "Opening of the first statement ({0}) ≠ book balance before the start ({1}) on {2}: older items are not reconciled; start the first statement earlier.");
            A("rec.start", "بداية التسوية لهذا البنك: {0}", "Reconciliation of this bank starts on {0}");
            A("rec.fromStatement", "من كشف البنك", "From the bank statement");

            A("err.clearingKind", "نوع حساب التحصيل غير صحيح.", "Invalid settlement account kind.");
            // Together with err.clearingSettleTo and err.clearingIsTarget, these texts keep a bank
            // in one role only: either a settlement account or the target that receives another
            // account's net.
            A("err.clearingBox", "حساب التحصيل يجب أن يكون حساباً بنكياً (من الصناديق والبنوك).",
                "The settlement account must be a bank account (Cash & banks).");
            A("err.clearingSettleTo", "اختر بنكاً آخر نشطاً يُودَع فيه الصافي (ليس حساب تحصيل).",
                "Choose another active bank the net is paid into (not a settlement account).");
            A("err.clearingIsTarget", "هذا البنك يستقبل صافي حساب تحصيل آخر، فلا يكون هو نفسه حساب تحصيل.",
                "This bank receives the net of another settlement account, so it cannot be one itself.");
            // Fee rate must be at least 0 and below 100, and its VAT rate between 0 and 100
            // inclusive: 2.5 and 15 fit, a fee rate of 100 does not.
            A("err.clearingRates", "نسبة العمولة من 0 إلى أقل من 100، ونسبة ضريبتها من 0 إلى 100.",
                "Fee rate from 0 to below 100, its VAT rate from 0 to 100.");
            A("err.feeAccount", "حساب العمولة يجب أن يكون حساب مصروفات فرعياً نشطاً.",
                "The fee account must be an active leaf expense account.");
            A("err.clearingNotSetup", "اختر حساب تحصيل مُعدّاً (إعداد حساب التحصيل).", "Choose a settlement account that has been set up.");
            // At most two decimals: 10.25 fits, 10.255 does not; the gross must be above zero.
            A("err.settleAmounts", "المبالغ بقرشين على الأكثر، والإجمالي أكبر من صفر، والعمولة وضريبتها ليست سالبة.",
                "Amounts with at most 2 decimals; gross above zero; fee and its VAT not negative.");
            // The fee VAT must not exceed the fee: a fee of 20 allows VAT up to 20.
            A("err.feeVatAboveFee", "ضريبة العمولة لا تزيد عن العمولة.", "The VAT on the fee cannot exceed the fee.");
            // The fee plus its VAT must not exceed the gross: gross 100, fee 90, VAT 15 gives 105,
            // which triggers this text.
            A("err.settleNet", "العمولة وضريبتها أكبر من الإجمالي.", "The fee and its VAT exceed the gross.");
            A("err.feeVatInvoice", "اكتب رقم فاتورة المزوّد الضريبية: ضريبة المدخلات تُخصم بفاتورة ضريبية فقط (م.49 من اللائحة التنفيذية لضريبة القيمة المضافة).",
                "Enter the provider's tax invoice number: input tax is deducted only with a tax invoice (VAT IR Art.49).");
            // {0} is the gross entered, {1} the amount still unsettled in the account up to the
            // date.
            A("err.settleExceeds", "الإجمالي {0} أكبر من غير المسوّى في حساب التحصيل حتى التاريخ ({1}).",
                "Gross {0} is more than what is unsettled in the account up to the date ({1}).");
            A("err.stmtMissing", "اختر كشف بنك.", "Choose a bank statement.");
            A("err.stmtClosed", "الكشف مُقفل. أعد فتحه أولاً (آخر كشف فقط).", "The statement is closed. Reopen it first (latest only).");
            A("err.stmtBox", "اختر حساباً بنكياً.", "Choose a bank account.");
            A("err.stmtDates", "تاريخ نهاية الكشف قبل بدايته.", "The statement ends before it starts.");
            A("err.stmtOneOpen", "يوجد كشف مفتوح لهذا البنك. أقفله أو احذفه قبل كشف جديد.", "This bank has an open statement. Close or delete it before a new one.");
            // {0} is the previous statement's end date; the new start must come after it.
            A("err.stmtOverlap", "الكشف يجب أن يبدأ بعد نهاية الكشف السابق ({0}).", "The statement must start after the previous one ends ({0}).");
            A("err.stmtOpening", "رصيد أول الكشف يجب أن يساوي رصيد آخر الكشف السابق ({0}).", "The opening balance must equal the previous closing balance ({0}).");
            // {0} and {1} are the statement's start and end dates.
            A("err.stmtLineDate", "تاريخ الحركة خارج فترة الكشف ({0} – {1}).", "The line date is outside the statement period ({0} – {1}).");
            // Refuses a new date while book entries matched in this statement fall after it; they
            // must be unmatched first.
            A("err.stmtMatchedAfter", "حركات دفاتر مطابقة في هذا الكشف تقع بعد التاريخ الجديد. ألغِ مطابقتها أولاً.",
                "Book entries matched in this statement fall after the new date. Unmatch them first.");
            A("err.stmtLineAmount", "مبلغ الحركة أكبر من صفر وبقرشين على الأكثر.", "The line amount must be non-zero with at most 2 decimals.");
            A("err.lineMatched", "الحركة مطابقة بالفعل أو غير موجودة.", "The line is already matched or does not exist.");
            A("err.entryMatched", "حركة الدفاتر مطابقة بالفعل أو خارج فترة الكشف.", "The book entry is already matched or outside the statement period.");
            // Matching needs statement lines plus book entries, or book entries that cancel each
            // other; err.matchNoLine narrows the second case to a document and its reversal.
            A("err.matchEmpty", "اختر حركات من الكشف ومن الدفاتر (أو حركتين من الدفاتر تلغي إحداهما الأخرى).",
                "Select statement lines and book entries (or book entries that cancel each other).");
            A("err.matchSums", "مجموع حركات الكشف {0} لا يساوي مجموع حركات الدفاتر {1}.", "Statement lines total {0} ≠ book entries total {1}.");
            A("err.entryAccount", "اختر حساباً فرعياً نشطاً غير حساب هذا البنك أو حسابات الضريبة أو المخزون (ضريبة المصروف تُكتب في خانتها).",
                "Choose an active leaf account other than this bank, the VAT or the inventory accounts (a charge's VAT goes in its own field).");
            A("err.vatOnDeposit", "لا ضريبة مدخلات على إيداع.", "No input VAT on a deposit.");
            // Lines must total closing − opening. Opening 5,000 and closing 5,800 require 800; {0}
            // is the actual total, {1} the 800.
            A("err.stmtNotBalanced", "مجموع الحركات {0} لا يساوي (رصيد آخر الكشف − رصيد أوله) {1}.",
                "Lines total {0} ≠ closing − opening {1}.");
            // Gives three ways out: match the lines, post a journal for what the books lack, or
            // close and carry the lines when the books record them later.
            A("err.stmtUnmatched", "توجد {0} حركة في الكشف غير مطابقة. طابقها، أو أنشئ قيداً لما ليس في الدفاتر (عمولة / فائدة)، أو أقفل الكشف مع ترحيلها للكشف التالي إن كانت مسجلة في الدفاتر بتاريخ لاحق.",
                "{0} statement lines are not matched. Match them, post a journal for what the books do not have (charge / interest), or close and carry them to the next statement if the books record them later.");
            // The "\n" escape splits the prompt into a question and a separate warning, in both
            // languages.
            A("msg.stmtCarry", "توجد {0} حركة غير مطابقة. إقفال الكشف وترحيلها للكشف التالي (تظهر في التقرير «حركات في الكشف لم تُسجَّل في الدفاتر» حتى تُطابق)؟\nلا تُنشئ لها قيداً إن كانت مسجلة في الدفاتر بتاريخ بعد نهاية الكشف — طابقها في الكشف التالي.",
                "{0} lines are not matched. Close and carry them to the next statement (listed as «statement lines not yet in the books» until matched)?\nDo not post them if the books record them after the statement's end — match them in the next statement.");
            A("lbl.carried", "مرحّل", "Carried");
            A("col.document", "المستند", "Document");
            A("err.matchNoLine", "بدون حركة من الكشف تُطابق فقط حركة مستند مع عكسها (إلغاؤه).", "Without a statement line, only a document's entry and its reversal can be matched.");
            A("err.csvAlreadyImported", "كل حركات الملف موجودة بالفعل في هذا الكشف — يبدو أنه استُورد من قبل.", "Every line of the file is already in this statement — it seems imported before.");
            // Warns that cancelling a matched document creates a reversal that no statement shows,
            // which must later be matched by hand.
            A("msg.cancelReconciled", "حركة هذا المستند على البنك مطابقة في تسوية بنكية. إلغاؤه يُنشئ قيداً عكسياً لم يظهر في كشف البنك، ستطابقه يدوياً مع المستند المصحح. متابعة؟",
                "This document's bank entry is matched in a bank reconciliation. Cancelling it creates a reversal the bank never showed; you will match it by hand with the corrected document. Continue?");
            // Same rule as the "latest only" note in err.stmtClosed.
            A("err.stmtNotLast", "يُعاد فتح آخر كشف فقط.", "Only the latest statement can be reopened.");
            A("err.csvEmpty", "لا توجد حركات في الملف.", "The file has no lines.");
            // Lists the columns the file is expected to have: date, description, an optional
            // reference, then one amount column or separate debit and credit columns.
            A("err.csvColumns", "لم أتعرف على أعمدة الملف. المطلوب: التاريخ، البيان، (المرجع)، المبلغ — أو مدين ودائن.",
                "Columns not recognised. Expected: date, description, (reference), amount — or debit and credit.");
            // {0} is a row number, and the text ends in a colon and a space. The English CSV date
            // and amount texts start in lower case, which reads as a continuation after such a
            // prefix.
            A("err.csvRowPrefix", "السطر {0}: ", "Line {0}: ");
            A("err.csvDate", "تاريخ غير مفهوم «{0}».", "date not understood «{0}».");
            A("err.csvAmount", "مبلغ غير مفهوم «{0}».", "amount not understood «{0}».");

            // Audit captions, one for each action on settlement accounts, settlements and
            // statements.
            A("audit.clearingSetup", "إعداد حساب تحصيل", "Settlement account set-up");
            A("audit.clearingRemove", "إلغاء حساب تحصيل", "Settlement account removed");
            A("audit.settle", "تسوية تحصيل", "Settlement");
            A("audit.stmtCreate", "كشف بنك جديد", "Bank statement created");
            A("audit.stmtDelete", "حذف كشف بنك", "Bank statement deleted");
            A("audit.stmtImport", "استيراد كشف بنك", "Bank statement imported");
            A("audit.stmtAuto", "مطابقة تلقائية", "Auto-match");
            A("audit.stmtClose", "إقفال كشف بنك", "Bank statement closed");
            A("audit.stmtReopen", "إعادة فتح كشف بنك", "Bank statement reopened");
        }
    }
}
