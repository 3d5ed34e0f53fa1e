/*
 * Turns a report result into a printable document, choosing between a template-based report frame
 * and the classic table printer. Create reads the user's frame preferences, resolves a template
 * through ReportFrames, prepares it with the saved view preferences and applies any chosen
 * printer. Failure routes end in the classic printer and set LastFallback. Fallback writes the
 * reason to the audit log and can raise FallbackNotice, each step guarded so neither stops the
 * print.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;
namespace Pelralin.App
{
    public static class ReportPrint
    {
        public const string ShiftReportId = "shiftreport";
        // Above this many rows a report prints with the classic grid.
        public const int MaxFrameRows = 5000;

        /// <summary>
        /// Raised with a localized message when a fallback is meant to reach the user.
        /// </summary>
        public static event Action<string> FallbackNotice;
        /// <summary>Why the last report print fell back, or null; reset on every Create.</summary>
        public static string LastFallback;

        public static PrintDocument Create(ReportResult view, string reportId)
        { return Create(view, reportId, "Doc"); }

        public static PrintDocument Create(ReportResult view, string reportId, string channel)
        {
            var s = AppState.Session;
            LastFallback = null;
            // Without a session there is no preference to read and nowhere to log.
            if (s == null || view == null || s.User == null) return new TablePrinter(view);
            ReportFramePrefs pref = null;
            // Permission errors reach the caller; any other fault is logged, notified and printed
            // classically, with no printer applied if the preferences failed to load.
            try
            {
                pref = ReportFramePrefs.Load(s.Db, s.User.Id, reportId);
                // A template id of -1 picks the classic grid outright, recording no fallback.
                if (pref.TemplateId == -1) return Classic(view, pref);
                if (view.Rows.Count > MaxFrameRows)
                {
                    // Too many rows sets a reason but neither logs nor notifies; 6000 rows leaves
                    // "rows 6000 > 5000".
                    LastFallback = "rows " + view.Rows.Count + " > " + MaxFrameRows;
                    return Classic(view, pref);
                }
                var subject = Subject(s, view, reportId);
                var skipped = new List<string>();
                var resolved = ReportFrames.Resolve(s.Db, subject, pref, channel, s.User.Id, DocPrint.Measurer, skipped);
                // Refused means a template was named and resolution returned none or a different
                // one; a preference for template 12 resolving to template 7 still prints with 7.
                bool refused = pref.TemplateId > 0 && (resolved == null || resolved.Info.Id != pref.TemplateId);
                // A fallback is logged only when resolution reported skipped entries and did not
                // honour the choice; the user is notified only when refused, with a message
                // depending on whether another template was found.
                if (skipped.Count > 0 && (resolved == null || refused))
                    Fallback(reportId, "resolve: " + string.Join("; ", skipped.ToArray()), refused,
                        resolved != null ? "msg.rfOwnRefused" : "msg.rfFallback");
                if (resolved == null) return Classic(view, pref);
                var shown = ReportFrames.Prepare(resolved.Version.Template, subject, pref.Orientation,
                    ReportViewPrefs.Load(s.Db, s.User.Id, reportId));
                var doc = new ReportFrameDocument(resolved, shown, PrintData.ForReport(s.Db, subject));
                ApplyPrinter(doc, pref.Printer);
                return doc;
            }
            catch (PermissionDeniedException) { throw; }
            catch (Exception ex) { Fallback(reportId, ex.GetType().Name + ": " + ex.Message, true); return Classic(view, pref); }
        }

        /// <summary>
        /// Adds the printing user and time. For an account with statement figures, a party is
        /// linked only when exactly one party of kind C or S uses that account; aging runs to the
        /// period end or today, and lacking permission leaves it null.
        /// </summary>
        private static ReportSubject Subject(Session s, ReportResult view, string reportId)
        {
            var subject = ReportSubject.Of(view, reportId);
            subject.PrintedBy = string.IsNullOrEmpty(s.User.FullName) ? (s.User.UserName ?? "") : s.User.FullName;
            subject.PrintedAt = System.DateTime.Now;
            if (view.AccountId.HasValue && subject.HasStatementFigures)
            {
                var rows = s.Db.Query("SELECT Id, Kind FROM Parties WHERE AccountId=?",
                    r => new { Id = Db.I(r, "Id"), Kind = Db.S(r, "Kind") }, view.AccountId.Value);
                if (rows.Count == 1 && (rows[0].Kind == "C" || rows[0].Kind == "S"))
                {
                    subject.PartyId = rows[0].Id;
                    try { subject.Aging = new ReportService(s).AgingOfAccount(rows[0].Kind, view.AccountId.Value, view.PeriodTo ?? System.DateTime.Today); }
                    catch (PermissionDeniedException) { subject.Aging = null; }
                }
            }
            return subject;
        }

        private static PrintDocument Classic(ReportResult view, ReportFramePrefs pref)
        {
            // The wanted printer applies on this path too.
            var doc = new TablePrinter(view);
            if (pref != null) ApplyPrinter(doc, pref.Printer);
            return doc;
        }

        // Only when a printer was chosen; one not installed here leaves the default printer.
        private static void ApplyPrinter(PrintDocument doc, string printer)
        {
            if (string.IsNullOrEmpty(printer)) return;
            try
            {
                foreach (string installed in PrinterSettings.InstalledPrinters)
                    if (string.Equals(installed, printer, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // The installed spelling is stored, so a case-only mismatch still selects
                        // that printer.
                        doc.PrinterSettings.PrinterName = installed;
                        Printing.ApplyPage(doc);
                        break;
                    }
            }
            catch (Exception) { /* no spooler — the report lands on the default printer */ }
        }

        internal static void Fallback(string reportId, string reason, bool notify) { Fallback(reportId, reason, notify, "msg.rfFallback"); }

        internal static void Fallback(string reportId, string reason, bool notify, string noticeKey)
        {
            LastFallback = reason;
            try
            {
                var s = AppState.Session;
                // The audit text is the report key, a colon and the reason, cut to its first 250
                // characters.
                new AuditService(s.Db).Log(s.User, "fallback", "ReportFrame", 0,
                    (ReportSubject.KeyOf(reportId) + ": " + reason).Length > 250 ? (ReportSubject.KeyOf(reportId) + ": " + reason).Substring(0, 250) : (ReportSubject.KeyOf(reportId) + ": " + reason));
            }
            catch (Exception) { /* a log fault must never block the print */ }
            // The handler is copied to a local so it cannot turn null between the check and the
            // call.
            if (notify) try { var n = FallbackNotice; if (n != null) n(L.T(noticeKey)); } catch (Exception) { /* the notice must never cost the report either */ }
        }

        public static void Preview(ReportResult view, string reportId, IWin32Window owner)
        { Printing.Preview(Create(view, reportId), owner); }

        public static void Print(ReportResult view, string reportId, IWin32Window owner)
        { Printing.Print(Create(view, reportId), owner); }

        public static void ToPdf(ReportResult view, string reportId, string path)
        { Printing.ToPdf(Create(view, reportId), path); }
    }
}
