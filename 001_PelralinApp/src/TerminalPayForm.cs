/*
 * Charges a document's outstanding amount through a card terminal adapter and lists the payment
 * attempts recorded for that document. The constructor picks the adapter, wires the buttons and
 * loads the grid. Start asks PaymentService to Begin and then Execute an attempt for the current
 * outstanding amount. Resolve settles the selected attempt from the operator's answers. After
 * either action, Reload re-reads the document and its attempts so the amount label and the grid
 * show the service's latest state, and uncertain outcomes are reported to the operator instead of
 * being retried.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // نافذة تحصيل الدفع الإلكتروني عبر جهاز الدفع.
    // النتائج TIMEOUT/UNKNOWN/CONNFAIL غير مؤكدة وتتطلب تسوية يدوية
    // بإدخال رمز الموافقة ومصدر التحقق (لا إعادة تلقائية).
    public sealed class TerminalPayForm : Form
    {
        readonly Document _d;
        readonly ITerminalAdapter _adapter;
        readonly DataGridView _g = DialogKit.Grid();
        readonly Label _amt = DialogKit.Note("");

        public TerminalPayForm(Document d) : base()
        {
            _d = d;
            // The adapter is fetched once per form, and the start button's enabled state, the note
            // text and the note colour all follow from whether it is null or a simulation.
            _adapter = PaymentAdapters.Configured();
            var p = Ui.Bar(DockStyle.Bottom);
            var start = DialogKit.Btn("بدء التحصيل على الجهاز", "start",
                (x, e) => Ui.Run(Start));
            start.Enabled = _adapter != null;
            p.Controls.Add(start);
            p.Controls.Add(DialogKit.Btn("تسوية العملية المحددة يدوياً", "resolve",
                (x, e) => Ui.Run(Resolve)));
            p.Controls.Add(DialogKit.Btn("إغلاق", "close", (x, e) => Close()));
            var g = new Panel { Dock = DockStyle.Fill };
            g.Controls.Add(_g);
            g.Controls.Add(_amt);
            _amt.Dock = DockStyle.Top;
            g.Controls.Add(DialogKit.Top(DialogKit.Note(_adapter == null
                ? "لا يوجد جهاز دفع مُعتمد مُعدّ على هذا الجهاز. يمكن تسجيل الدفع بالبطاقة يدوياً بطريقة الدفع \"شبكة\" بعد التحقق من إيصال الجهاز."
                : (_adapter.IsSimulation ? "⚠ محاكاة — لا يتم تحصيل أي أموال (للاختبار فقط)." : "الجهاز: " + _adapter.Provider),
                _adapter == null || _adapter.IsSimulation ? System.Drawing.Color.DarkRed
                    : System.Drawing.Color.DarkGreen)));
            DialogKit.Dlg(this, "تحصيل " + d.Type.NameAr + " رقم " + d.DocNo + " بجهاز الدفع", g, p,
                new System.Drawing.Size(900, 480));
            Reload();
        }

        void Reload()
        {
            // The document is re-fetched by id rather than taken from _d, so the outstanding
            // amount includes payments recorded since the form opened.
            var ps = new PaymentService(AppState.Session);
            var doc = new DocumentService(AppState.Session).Get(_d.Id);
            _amt.Text = "المبلغ المستحق: " + Money.F(ps.Outstanding(doc)) + " ريال سعودي";
            // Each attempt becomes an anonymous row with Id as its first column, and Resolve reads
            // cell 0 of the current row as that id, so Id must stay first.
            _g.DataSource = ps.ForDocument(_d.Id).Select(a => new
            {
                a.Id,
                الحالة = a.State,
                المبلغ = Money.F(a.Amount),
                الجهاز = a.Provider + " " + a.TerminalId,
                رمز_الموافقة = a.ApprovalCode,
                البطاقة = a.MaskedCard,
                سند = a.ReceiptDocId.HasValue ? a.ReceiptDocId.Value.ToString() : "",
                التاريخ = a.CreatedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            }).ToList();
        }

        void Start()
        {
            var ps = new PaymentService(AppState.Session);
            var doc = new DocumentService(AppState.Session).Get(_d.Id);
            // The amount is recomputed at click time, so a second Start after a partial payment
            // sends only the remainder.
            var amt = ps.Outstanding(doc);
            if (!Ui.Confirm("سيتم إرسال مبلغ " + Money.F(amt) + " ريال إلى الجهاز. متابعة؟")) return;
            // Begin records the attempt before Execute talks to the terminal, and the State of the
            // attempt returned by Execute is what gets reported.
            var a = ps.Begin(_d.Id, amt, _adapter, "");
            a = ps.Execute(a, _adapter);
            Reload();
            // TIMEOUT, UNKNOWN and CONNFAIL add a warning not to retry until the terminal or the
            // customer's receipt has been checked and the attempt settled.
            Ui.Info("نتيجة العملية: " + a.State + (a.State == "TIMEOUT"
                || a.State == "UNKNOWN" || a.State == "CONNFAIL"
                ? "\r\nالنتيجة غير مؤكدة: لا تعِد المحاولة قبل التحقق من الجهاز/إيصال العميل ثم سوِّ العملية." : ""));
        }

        void Resolve()
        {
            if (_g.CurrentRow == null) throw new BusinessException("اختر عملية.");
            var id = Convert.ToInt32(_g.CurrentRow.Cells[0].Value);
            // Yes marks the attempt as approved and prompts for the approval code, while No leaves
            // the code empty; the verification source is asked for in both cases.
            var appr = Ui.Confirm("هل يُظهر إيصال الجهاز/تقرير البنك أن العملية تمت بنجاح؟\r\nنعم = مقبولة (سيُطلب رمز الموافقة)، لا = مرفوضة/لم تتم.");
            string code = "";
            if (appr) code = Interaction.InputBox("رمز الموافقة من إيصال الجهاز:", "تسوية يدوية", "");
            var src = Interaction.InputBox("مصدر التحقق (إيصال الجهاز، كشف البنك…):", "تسوية يدوية", "");
            new PaymentService(AppState.Session).ResolveManually(id, appr, code, src);
            Reload();
        }
    }

    public static class PaymentAdapters
    {
        public static ITerminalAdapter Configured()
        {
            // Returns a new SimulatedTerminal on every call.
            return new SimulatedTerminal();
        }
    }
}
