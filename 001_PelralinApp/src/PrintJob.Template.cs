/*
 * Prints a document through a resolved template layout, and hands the job to a DocumentPrinter if
 * template setup fails in OnBeginPrint. The constructor builds the layout once without checks so
 * page setup and preview work. OnBeginPrint picks the output kind, checks print permission and
 * rebuilds with the planned copy number. The first OnPrintPage reserves a print event and rebuilds
 * if the reserved copy number differs. OnEndPrint closes that event and clears the per-job
 * OutputIntent and ReOriginalReason.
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
    public sealed class TemplatePrintDocument : DisplayListPrintDocument, IPrintIntent
    {
        private readonly Document _d;
        private readonly ResolvedTpl _rt;
        private readonly bool _roll;
        private readonly FiscalPrintFacts _facts;
        /// <summary>
        /// Loaded by the first Build and reused by every later one, so rebuilding for another copy
        /// number does not reload labels or pictures.
        /// </summary>
        private PrintData _data;

        /// <summary>
        /// Set only after a fallback; while set, page and end events go to it instead of the
        /// template layout.
        /// </summary>
        private DocumentPrinter _legacy;

        private int _eventId;
        private bool _jobDone;
        /// <summary>
        /// Set at the end of a successful OnBeginPrint for a counted job and cleared by Reserve, so
        /// at most one reservation is made per job.
        /// </summary>
        private string _pendingOutput;
        private bool _preview;
        private bool _previewDevice;
        private bool _plannedCopy;
        /// <summary>
        /// Copy number the current layout was built with; Reserve compares the reserved ordinal
        /// against it to avoid a needless rebuild.
        /// </summary>
        private int _plannedNo;

        public string OutputIntent { get; set; }
        public string ReOriginalReason { get; set; }
        public bool PreviewOnly { get; set; }

        public PrintReservation LastReservation { get; private set; }
        public string FallbackReason { get; private set; }

        public ResolvedTpl Template { get { return _rt; } }

        public TemplatePrintDocument(Document d, ResolvedTpl rt, bool roll, FiscalPrintFacts facts)
            : this(d, rt, roll, facts, false) { }

        public TemplatePrintDocument(Document d, ResolvedTpl rt, bool roll, FiscalPrintFacts facts, bool previewOnly)
        {
            _d = d;
            _rt = rt;
            _roll = roll;
            _facts = facts;
            PreviewOnly = previewOnly;
            PageTemplate = rt.Version.Template;
            DocumentName = (facts.Title(L.Arabic) ?? d.Type.Name(L.Arabic))
                           + " " + Pelralin.Core.Services.DocumentService.NoText(d.DocNo);
            OriginAtMargins = false;

            // Roll templates go to this workstation's receipt printer when one is configured;
            // otherwise the default printer stays.
            if (_rt.Version.Template.Roll)
            {
                string rcp = WorkstationForm.ReceiptPrinterFor(AppState.Session);
                if (rcp != null) PrinterSettings.PrinterName = rcp;
            }

            // A failed first build leaves Layout null instead of failing construction;
            // OnBeginPrint builds again and falls back from there.
            try { Build(false, 0); }
            catch (Exception) { Layout = null; }

            ApplyPage();
        }

        private bool CopyMarker
        {
            get
            {
                TplFamilyDef f = TplFamily.Def(_rt.Version.Template.Family);
                return f != null && f.CopyMarker;
            }
        }

        /// <summary>
        /// Print events are recorded only for saved documents (Id above zero) of a posting type,
        /// with status other than "D", outside an archive copy database.
        /// </summary>
        private bool EventsApply
        {
            get
            {
                Session s = AppState.Session;
                return s != null && _d.Id > 0 && _d.Type.Posts && _d.Status != "D" && !s.Db.ArchiveCopy;
            }
        }

        /// <summary>
        /// check is true only from OnBeginPrint and passes "print" to TemplateJob.Build; the
        /// constructor and Reserve pass null.
        /// </summary>
        private void Build(bool check, int copyNo)
        {
            Session s = AppState.Session;
            Tpl t = _rt.Version.Template;
            if (_data == null)
            {
                DocLabels lab = null;
                try { lab = PrintLabels.Get(s.Db, _d, false); }
                catch (Exception) { lab = null; }

                PrintData pd = PrintData.For(s.Db, _d, _facts, lab, Perm.CanSeeAmounts(s, _d.DocType), t.Family);
                // This job is used only for WithPictures and is then dropped; the layout always
                // comes from the fresh job built below.
                new TemplateJob(t, pd).WithPictures(s.Db);
                _data = pd;
            }

            TemplateJob job = new TemplateJob(t, _data);
            job.Build(new LayoutOptions
            {
                CopyNo = copyNo,
                ReserveMarker = EventsApply,
                Preview = PreviewOnly
            }, check ? "print" : null);
            Use(job);
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            _eventId = 0;
            _jobDone = false;
            _pendingOutput = null;
            LastReservation = null;
            FallbackReason = null;
            _legacy = null;
            _plannedCopy = false;

            _previewDevice = e.PrintAction == PrintAction.PrintToPreview;
            // An explicit OutputIntent overrides the preview device. Without one and outside
            // preview, print-to-file counts as "PDF" and anything else is looked up from the
            // printer name.
            _preview = OutputIntent == null && _previewDevice;
            string output = OutputIntent;
            if (output == null && !_preview)
                output = (e.PrintAction == PrintAction.PrintToFile) ? "PDF" : Printing.OutputOf(PrinterSettings.PrinterName);

            // OutputIntent is cleared before throwing so the refused intent does not carry over to
            // the next attempt.
            if (PreviewOnly && !_preview)
            {
                OutputIntent = null;
                throw new BusinessException(L.T("err.tplPreviewOnly"));
            }

            Session s = AppState.Session;
            bool counted = output != null && PrintEventLog.Counts(output) && EventsApply;
            if (counted)
            {
                // Permission denial always propagates. A business refusal propagates only when a
                // re-original reason was given; otherwise it is audited and printing goes on with
                // _plannedCopy false.
                try { _plannedCopy = PrintEventLog.CheckCanPrint(s, _d.Id, ReOriginalReason); }
                catch (PermissionDeniedException) { OutputIntent = null; ReOriginalReason = null; throw; }
                catch (BusinessException bex)
                {
                    if (ReOriginalReason != null) { OutputIntent = null; ReOriginalReason = null; throw; }
                    PrintEventLog.AuditFailure(s.Db, s.User, _d.Id, bex);
                }
                catch (Exception ex) { PrintEventLog.AuditFailure(s.Db, s.User, _d.Id, ex); }
            }

            try
            {
                // Nonzero only for a planned copy without re-original reason in a family with a
                // copy marker, e.g. a third copy is built with its ordinal rather than 0.
                _plannedNo = (_plannedCopy && ReOriginalReason == null && CopyMarker) ? PrintEventLog.CopyOrdinal(s.Db, _d.Id) : 0;
                Build(true, _plannedNo);
                CheckPaper();
                ApplyPage();
                base.OnBeginPrint(e);
                // Set last, so a setup that throws never leads to a reservation.
                if (counted) _pendingOutput = output;
            }
            catch (Exception ex)
            {
                // Any failure except permission denial falls back to the legacy printer instead of
                // stopping the job.
                if (ex is PermissionDeniedException) throw;
                GoLegacy(e, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void CheckPaper()
        {
            float ox = 0f, w = 0f;
            // Only physical printers are checked; preview, "PDF", "Archive" and virtual printers
            // skip it.
            if (_preview || OutputIntent == "PDF" || OutputIntent == "Archive" || Printing.IsVirtualPrinter(PrinterSettings.PrinterName))
                return;
            try
            {
                RectangleF r = DefaultPageSettings.PrintableArea;
                ox = r.X;
                w = r.Width;
            }
            catch (Exception) { return; }

            CheckPrintableWidth(ox, w, "template");
        }

        private void GoLegacy(PrintEventArgs e, string reason)
        {
            FallbackReason = reason;
            DocPrint.Fallback(_d, "print: " + reason + " (template " + _rt.Info.Name + " v" + _rt.Version.VersionNo + ")", true);
            _legacy = new DocumentPrinter(_d, _roll);
            _legacy.PrinterSettings = PrinterSettings;
            _legacy.OutputIntent = OutputIntent;
            _legacy.ReOriginalReason = ReOriginalReason;
            _legacy.ApplyPage();
            // Page settings are copied from the fallback so the print system lays pages out the
            // way the legacy printer expects.
            DefaultPageSettings = (PageSettings)_legacy.DefaultPageSettings.Clone();
            _legacy.ForwardBegin(e);
        }

        /// <summary>
        /// The reserved event's ordinal can differ from the one planned at begin-print. For
        /// example, planned 0 but reserved as copy 3 with a copy marker rebuilds with 3 before the
        /// first page. Failures other than permission denial are audited and the page still prints.
        /// </summary>
        private void Reserve()
        {
            string output = _pendingOutput;
            _pendingOutput = null;
            Session s = AppState.Session;
            try
            {
                try { PrintLabels.Get(s.Db, _d, true); }
                catch (Exception) { }
                // The label refresh above ignores its own errors so it cannot block the
                // reservation.
                LastReservation = PrintEventLog.Begin(s, _d.Id, output, "v2", _rt.Version.Id, PrinterSettings.PrinterName, ReOriginalReason);
                _eventId = LastReservation.EventId;
                int no = (LastReservation.IsCopy && CopyMarker) ? LastReservation.Ordinal : 0;
                if (no != _plannedNo)
                {
                    Build(false, no);
                    _plannedNo = no;
                }
            }
            catch (PermissionDeniedException) { throw; }
            catch (Exception ex) { PrintEventLog.AuditFailure(s.Db, s.User, _d.Id, ex); }
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            if (_legacy != null) { _legacy.ForwardPage(e); return; }
            if (_pendingOutput != null) Reserve();
            base.OnPrintPage(e);
            // Marks the job complete only when the last page printed without cancellation;
            // OnEndPrint reports success from this.
            if (!e.HasMorePages && !e.Cancel) _jobDone = true;
        }

        protected override void OnEndPrint(PrintEventArgs e)
        {
            if (_legacy != null)
            {
                try { _legacy.ForwardEnd(e); }
                finally { _legacy.Dispose(); _legacy = null; OutputIntent = null; ReOriginalReason = null; base.OnEndPrint(e); }
                return;
            }
            try
            {
                try
                {
                    // No event is closed when none was reserved. Errors from End are swallowed so
                    // the cleanup in finally always runs.
                    if (_eventId > 0)
                        PrintEventLog.End(AppState.Session.Db, _eventId, _jobDone && !e.Cancel,
                            _jobDone ? "cancelled" : "cancelled or failed before the last page");
                }
                catch (Exception) { }
            }
            finally { _eventId = 0; _pendingOutput = null; OutputIntent = null; ReOriginalReason = null; base.OnEndPrint(e); }
        }

        protected override void Dispose(bool disposing)
        {
            // The fallback is disposed here too in case the job never reached OnEndPrint.
            if (disposing && _legacy != null) { _legacy.Dispose(); _legacy = null; }
            base.Dispose(disposing);
        }
    }
}
