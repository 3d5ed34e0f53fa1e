/*
 * Prints a report from a resolved template, and switches to a classic table printer inside the
 * same print job when the begin-print checks or setup throw. The constructor builds the template
 * job (layout, check and dry run) and hands it to the base class with Use, so template errors
 * surface while the document is being created. OnBeginPrint picks the path for each run. On
 * failure it records the reason, logs a fallback, creates the classic printer with this document's
 * printer settings and copies that printer's page settings. OnPrintPage and OnEndPrint forward to
 * the classic printer while _classic is set, and OnEndPrint disposes it and clears the field.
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
    /// مستند طباعة التقرير من القالب، مع الرجوع إلى الطابعة الجدولية الكلاسيكية عند فشل بدء الطباعة.
    /// </summary>
    public sealed class ReportFrameDocument : DisplayListPrintDocument
    {
        private readonly ResolvedTpl _rt;
        private readonly TemplateJob _job;
        /// <summary>
        /// Null while the template path is in use. It is set only when OnBeginPrint fails, and
        /// cleared again in OnEndPrint.
        /// </summary>
        private TablePrinter _classic;

        public ResolvedTpl Template
        {
            get { return _rt; }
        }
        public Tpl Prepared
        {
            get { return _job.Template; }
        }
        public PrintData Data
        {
            get { return _job.Data; }
        }
        public string FallbackReason { get; private set; }

        public ReportFrameDocument(ResolvedTpl rt, Tpl prepared, PrintData data)
        {
            _rt = rt;
            Session s = AppState.Session;
            _job = new TemplateJob(prepared, data);
            // Template pictures are loaded only when there is a session. Without one, Data.Images
            // keeps whatever it already holds.
            if (s != null) _job.WithPictures(s.Db);
            // The "report" context makes Build run the check and the dry run as well, so a bad
            // template throws from this constructor rather than during printing.
            _job.Build(new LayoutOptions(), "report");
            Use(_job);
            DocumentName = data.Text("Report.Title");
            OriginAtMargins = false;
            // Roll templates go to the workstation's receipt printer when one is configured;
            // otherwise the default printer stays.
            if (prepared.Roll && s != null)
            {
                string rp = WorkstationForm.ReceiptPrinterFor(s);
                if (rp != null) PrinterSettings.PrinterName = rp;
            }
            // Runs after the printer name is chosen, so page setup is applied for the receipt
            // printer when one was selected.
            ApplyPage();
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            // Reset on every run so that a fallback from an earlier run does not carry into this
            // one.
            _classic = null;
            FallbackReason = null;
            try
            {
                // فحص عرض المساحة القابلة للطباعة قبل الطباعة المباشرة على طابعة حقيقية.
                float paper = 0f, pmLeft = 0f;
                // The printable area is read only for real printing on a non-virtual printer
                // outside test mode. Preview, virtual printers and test mode pass paper 0 and left
                // margin 0 to the check.
                if (e.PrintAction == PrintAction.PrintToPrinter && !Ui.TestMode
                    && !Printing.IsVirtualPrinter(PrinterSettings.PrinterName))
                {
                    try
                    {
                        RectangleF pa = DefaultPageSettings.PrintableArea;
                        paper = pa.Width;
                        pmLeft = pa.X;
                    }
                    catch (Exception) { paper = 0f; }
                }
                // The check and base.OnBeginPrint sit inside the try, so an exception from either
                // one sends this run to the classic printer.
                CheckPrintableWidth(pmLeft, paper, "report frame");
                base.OnBeginPrint(e);
            }
            catch (Exception ex)
            {
                // فشل الفحص أو التجهيز: نعود إلى الطابعة الجدولية الكلاسيكية في المستند نفسه.
                FallbackReason = ex.Message;
                // The reason includes the exception type and message, and notify is true, so
                // FallbackNotice subscribers are told.
                ReportPrint.Fallback(
                    Data.Report == null ? "" : Data.Report.ReportId,
                    "print: " + ex.GetType().Name + ": " + ex.Message, true);
                _classic = new TablePrinter(Data.Report.Report) { PrinterSettings = PrinterSettings };
                _classic.ApplyPage();
                // A cloned copy of the classic printer's page settings replaces this document's
                // own for the rest of the job.
                DefaultPageSettings = (PageSettings)_classic.DefaultPageSettings.Clone();
                _classic.ForwardBegin(e);
            }
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            if (_classic != null)
                _classic.ForwardPage(e);
            else
                base.OnPrintPage(e);
        }

        protected override void OnEndPrint(PrintEventArgs e)
        {
            // The finally block makes sure the classic printer is disposed, the field is cleared
            // and base.OnEndPrint runs, even when ForwardEnd throws.
            if (_classic != null)
                try { _classic.ForwardEnd(e); }
                finally
                {
                    _classic.Dispose();
                    _classic = null;
                    base.OnEndPrint(e);
                }
            else
                base.OnEndPrint(e);
        }
    }
}
