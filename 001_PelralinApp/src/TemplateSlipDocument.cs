/*
 * Builds a print document for a slip from its resolved template. The constructor gathers fiscal
 * facts and, only when Status is "P", document labels. It then builds PrintData with the user's
 * amount visibility and the template family, and builds the job with the "slip" context, so
 * layout, lint and dry-run failures throw during construction. It also names the document, selects
 * the receipt printer for roll templates, and applies page setup. OnBeginPrint checks printable
 * width only for real printing and has no fallback of its own, so its exceptions reach the caller;
 * SlipPrint.Print then retries with the legacy document.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// مستند طباعة الإيصال من القالب.
    /// </summary>
    public sealed class TemplateSlipDocument : DisplayListPrintDocument
    {
        private readonly Document _d;
        private readonly ResolvedTpl _rt;
        private readonly TemplateJob _job;

        public ResolvedTpl Template { get { return _rt; } }
        public PrintData Data { get { return _job.Data; } }

        public TemplateSlipDocument(Document d, ResolvedTpl rt, PrintDocument legacy)
        {
            _d = d;
            _rt = rt;
            Session s = AppState.Session;
            Tpl t = rt.Version.Template;
            // s.Db is used without a null check. SlipPrint.Create returns the legacy document
            // before getting here when there is no session.
            FiscalPrintFacts ff = FiscalPrintFacts.For(s.Db, d, null, true);
            DocLabels lb = null;
            if (d.Status == "P")
                try { lb = PrintLabels.Get(s.Db, d, false); } catch (Exception) { lb = null; }
            PrintData pd = PrintData.For(s.Db, d, ff, lb, Perm.CanSeeAmounts(s, d.DocType), t.Family);
            _job = new TemplateJob(t, pd).WithPictures(s.Db);
            _job.Build(new LayoutOptions(), "slip");
            Use(_job);
            // The name is the type title, followed by " " and the number only when "Doc.No" has a
            // value.
            DocumentName = (pd.Text("Doc.TypeTitle") ?? "") + (pd.Get("Doc.No") == null ? "" : " " + pd.Text("Doc.No"));
            OriginAtMargins = false;
            if (t.Roll)
            {
                string rp = WorkstationForm.ReceiptPrinterFor(s);
                if (rp != null) PrinterSettings.PrinterName = rp;
            }
            ApplyPage();
        }

        /// <summary>رسم الصفحات تجريبيًا دون طباعة.</summary>
        public void TestRender()
        {
            _job.DryRun();
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // فحص عرض المساحة القابلة للطباعة قبل الطباعة المباشرة على طابعة حقيقية.
            if (e.PrintAction == PrintAction.PrintToPrinter && !Ui.TestMode
                && !Printing.IsVirtualPrinter(PrinterSettings.PrinterName))
            {
                float paper = 0f, pmLeft = 0f;
                try
                {
                    RectangleF pa = DefaultPageSettings.PrintableArea;
                    paper = pa.Width;
                    pmLeft = pa.X;
                }
                catch (Exception) { paper = 0f; }
                CheckPrintableWidth(pmLeft, paper, "slip");
            }
            base.OnBeginPrint(e);
        }
    }
}
