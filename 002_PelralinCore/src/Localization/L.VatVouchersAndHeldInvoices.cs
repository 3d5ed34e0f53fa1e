/*
 * Two static methods pass pairs of texts to A, each under a dotted key with Arabic first and
 * English second. One group covers the VAT summary lines for journal vouchers; the other covers
 * putting unposted sales invoices on hold and listing them.
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// The keys share the vat. prefix. jvOut goes with the sales VAT account and jvIn with the
        /// purchases VAT account.
        /// </summary>
        static void LoadVatVoucherTexts() {
            A("vat.jvOut", "تعديلات ضريبة المخرجات بسندات القيد (حساب ضريبة المبيعات)",
                   "Output VAT adjustments by journal vouchers (sales VAT account)");
            A("vat.jvIn", "تعديلات ضريبة المدخلات بسندات القيد (حساب ضريبة المشتريات)",
                   "Input VAT adjustments by journal vouchers (purchases VAT account)");
            A("vat.jvCounted", "سندات القيد المحسوبة في الملخص (أرقام):",
                   "Journal vouchers counted in the summary (numbers):");
            A("vat.jvSkipped", "سندات قيد سداد أو استرداد أو مقاصة أو إقفال للضريبة غير محسوبة — راجعها (أرقام):",
                   "VAT payment / refund / offset / closing journal vouchers not counted — review them (numbers):");
            // In both languages the output figure is at {0} and the input figure is at {1}, so
            // values must come in that order.
            A("vat.otherVouchers", "حركات على حسابي الضريبة من سندات قبض أو صرف أو أرصدة افتتاحية غير محسوبة: مخرجات {0} — مدخلات {1}",
                   "Movement on the VAT accounts from receipt / payment / opening vouchers, not counted: output {0} — input {1}");
        }

        /// <summary>
        /// The same held-invoices wording appears under both the mnu. and frm. keys.
        /// </summary>
        static void LoadHeldInvoiceTexts() {
            // The F7 and Shift+F7 shortcut names stay in Latin letters in both languages.
            A("btn.holdF7", "تعليق F7", "Hold F7");
            A("btn.heldListSF7", "المعلّقة Shift+F7", "Held Shift+F7");
            A("mnu.heldInvoices", "الفواتير المعلّقة", "Held invoices");
            A("frm.heldInvoices", "الفواتير المعلّقة", "Held invoices");
            A("msg.holdOnlyDraft", "التعليق للفاتورة التي لم تُرحَّل بعد.", "Only an invoice that is not posted yet can be put on hold.");
            A("msg.holdEmpty", "الفاتورة فارغة — أضف صنفًا قبل التعليق.", "The invoice is empty — add an item before putting it on hold.");
            // msg.held and lbl.heldCount each carry one {0} placeholder in both languages.
            A("msg.held", "✓ عُلّقت: {0}", "✓ On hold: {0}");
            A("msg.noHeld", "لا توجد فواتير معلّقة.", "There are no held invoices.");
            A("lbl.heldCount", "فواتير معلّقة: {0}", "Held invoices: {0}");
            A("tip.heldCount", "فواتير المبيعات المعلّقة باسمك — اضغط هنا أو Shift+F7 لعرضها. التنقل بين النوافذ المفتوحة: Ctrl+Tab و Alt+1…9",
                   "Your held sales invoices — click here or press Shift+F7. Switch between open windows: Ctrl+Tab and Alt+1…9");
        }
    }
}
