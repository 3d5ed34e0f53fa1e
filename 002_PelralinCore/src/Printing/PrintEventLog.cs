using System;
using System.Threading;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>The result of a reserved original / copy send: its event id, its copy
    /// number, its <see cref="PrintEventLog.KindOriginal"/> /
    /// <see cref="PrintEventLog.KindCopy"/> / <see cref="PrintEventLog.KindReOriginal"/>
    /// classification and its ordinal.</summary>
    public sealed class PrintReservation
    {
        /// <summary>The matching <c>PrintEvents</c> row — what <see cref="PrintEventLog.End"/> closes.</summary>
        public int EventId;
        public int CopyNo;
        public string Kind;
        /// <summary>The number of finished prints of the document plus one.</summary>
        public int Ordinal;
        public bool IsCopy { get { return Kind == PrintEventLog.KindCopy; } }
    }

    /// <summary>
    /// The document print log: every counted print or PDF send of a document, as one Started
    /// row per action and a terminal Done/Failed mark on the same row.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>A document counts as already printed when it has a Done row or a
    ///     Started row younger than <see cref="StaleAfter"/>.</description></item>
    /// <item><description>Every reserve first closes the document's Started rows older than
    ///     <see cref="StaleAfter"/> as Failed with the reason "stale (no end recorded)".</description></item>
    /// <item><description><see cref="End"/> may still mark such a swept row Done; when no row
    ///     matches, the outcome is audited as unmatched.</description></item>
    /// </list>
    /// The reserve runs in a transaction and is retried up to twice after a short pause when it
    /// fails on a unique-key clash, a deadlock or a Jet lock.
    /// </remarks>
    public static class PrintEventLog
    {
        /// <summary>A <c>Started</c> row this old belongs to a print that died without reaching
        /// its end; the next reserve closes it Failed.</summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);
        /// <summary>The only marks <c>PrintEvents.Status</c> ever holds.</summary>
        public const string Started = "Started", Done = "Done", Failed = "Failed";
        /// <summary>The two counted outputs.</summary>
        public const string Printer = "Printer", Pdf = "PDF";
        /// <summary>Outputs that are not counted.</summary>
        public const string Archive = "Archive", Preview = "Preview";
        /// <summary>Which engine produced a print-log row.</summary>
        public const string EngineLegacy = "legacy";
        public const string EngineV2 = "v2";
        /// <summary>How a counted send is classified.</summary>
        public const string KindOriginal = "Original";
        public const string KindCopy = "Copy";
        public const string KindReOriginal = "ReOriginal";
        /// <summary>The outputs that count. The first Printer or PDF send is the Original;
        /// every later counted send is a Copy.</summary>
        public static bool Counts(string output) { return output == Printer || output == Pdf; }

        /// <summary>
        /// Rows and sweep use one clock so StartedAt, the staleness cutoff and FinishedAt compare
        /// consistently; mixing server and client time would skew the ten-minute window.
        /// </summary>
        private static DateTime DbNow(Db db)
        {
            // One clock for the row, the staleness check and the sweep: the server's, with
            // local time where the provider has no function (Jet).
            return db.IsSql ? Convert.ToDateTime(db.ScalarRaw("SELECT SYSDATETIME()")) : DateTime.Now;
        }

        /// <summary>
        /// May this send proceed? Returns true when the document has already been printed (the
        /// send will be a copy) and demands the reprint permission then. With a re-original
        /// reason it demands the re-original permission, refuses a blank reason and returns false.
        /// </summary>
        public static bool CheckCanPrint(Session s, int documentId, string reOriginalReason)
        {
            if (reOriginalReason != null) // supplying a reason means this send MUST be an Original
            {
                s.Demand("print.reoriginal");
                // Shown before any work: a blank reason is a decline, never a no-op shrug.
                if (string.IsNullOrWhiteSpace(reOriginalReason)) throw new BusinessException(L.T("err.reoriginalReason"));
                return false;
            }
            // Uses the same Done-or-fresh-Started test as the reservation, so the reprint
            // permission is demanded for exactly the sends that will be classed as copies.
            bool reprint = Consumed(s.Db, documentId, DbNow(s.Db));
            if (reprint) s.Demand("print.reprint");
            return reprint;
        }

        private static bool Consumed(Db db, int documentId, DateTime now)
        {
            // A Done row OR a fresh Started row — without the Started leg a second sender racing
            // the first would pass this gate and get an “Original” label.
            return db.ScalarInt(
                "SELECT COUNT(*) FROM PrintEvents WHERE DocumentId=? AND " +
                "(Status=? OR (Status=? AND StartedAt>=?))",
                documentId, Done, Started, now - StaleAfter) > 0;
        }

        /// <summary>Record the start of a counted print/PDF send. The reservation returned names
        /// the kind the send takes — Original / Copy / ReOriginal — and its copy number.</summary>
        public static PrintReservation Begin(Session s, int documentId, string output, string engine,
            int? templateVersionId, string printer, string reOriginalReason)
        {
            if (!Counts(output))
                throw new ArgumentException("not a counted output: " + output);
            // A reason, even an empty one, makes the send a re-original; the count is not
            // consulted for its kind.
            bool reprint = reOriginalReason != null; // an aimed re-original, never a count answer
            if (reprint)
            {
                s.Demand("print.reoriginal");
                if (string.IsNullOrWhiteSpace(reOriginalReason)) // shown before any work
                    throw new BusinessException(L.T("err.reoriginalReason"));
                reOriginalReason = reOriginalReason.Trim();
                // Trimmed first, then cut to 255 characters to fit the Reason column.
                if (reOriginalReason.Length > 255) reOriginalReason = reOriginalReason.Substring(0, 255);
            }
            var db = s.Db;
            for (int attempt = 0; ; attempt++)
                try
                {
                    return db.InTransaction(() =>
                    {
                        // Locks the document row so concurrent reservers queue on it.
                        db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=?", documentId);
                        var now = DbNow(db);
                        // Close any stuck Started row of this document.
                        db.Execute("UPDATE PrintEvents SET Status=?, FinishedAt=?, Reason=? WHERE DocumentId=? " +
                                   "AND Status=? AND StartedAt<?",
                            Failed, now, StaleReason, documentId, Started, now - StaleAfter);
                        // Runs after the sweep, so a Started row just closed as stale no longer
                        // makes this send a copy.
                        string kind = reprint ? KindReOriginal : (Consumed(db, documentId, now) ? KindCopy : KindOriginal);
                        // Demanded inside the transaction because a racing send may have made this
                        // one a copy after the earlier check passed; the throw rolls the
                        // reservation back.
                        if (kind == KindCopy) s.Demand("print.reprint");
                        // Counts every row, failed or swept ones included, so copy numbers never
                        // repeat; with no rows MAX is null and the first send gets 1, assuming
                        // ScalarInt reads null as 0.
                        int copyNo = db.ScalarInt("SELECT MAX(CopyNo) FROM PrintEvents WHERE DocumentId=?", documentId) + 1;
                        // Only Done rows count here, so failed attempts leave gaps between CopyNo
                        // and Ordinal; e.g. one Done and one Failed row give CopyNo 3, Ordinal 2.
                        int ordinal = db.ScalarInt("SELECT COUNT(*) FROM PrintEvents WHERE DocumentId=? AND Status=?",
                            documentId, Done) + 1;
                        int id = db.Insert("PrintEvents", new Row().Set("DocumentId", documentId).Set("CopyNo", copyNo)
                            .Set("Status", Started).Set("Kind", kind).Set("OutputKind", output)
                            .Set("Engine", engine ?? EngineLegacy).Set("TemplateVersionId", Db.N(templateVersionId))
                            .Set("Printer", Cut(printer, 120))
                            .Set("UserId", s.User.Id).Set("Device", Cut(db.DeviceName, 60))
                            .Set("StartedAt", now).Set("FinishedAt", DBNull.Value)
                            .Set("Reason", reprint ? (object)reOriginalReason : DBNull.Value));
                        if (reprint)
                            new AuditService(db).Log(s.User, "reoriginal", "PrintEvents", documentId,
                                "copy no. " + copyNo + ": " + reOriginalReason);
                        return new PrintReservation { EventId = id, CopyNo = copyNo, Kind = kind, Ordinal = ordinal };
                    });
                }
                catch (Exception ex)
                {
                    // Three attempts in all, pausing 50 then 150 ms; a non-transient failure is
                    // rethrown at once.
                    if (attempt >= 2 || !Transient(ex)) throw;
                    Thread.Sleep(50 + 100 * attempt); // a concurrent reserve/sweep clears the window
                }
        }

        /// <summary>The failures worth a retry. A connection reset or timeout does not count:
        /// the INSERT may already have committed.</summary>
        private static bool Transient(Exception ex)
        {
            if (ex is System.Data.SqlClient.SqlException sql)
                return sql.Number == 2601 || sql.Number == 2627 // unique clash: a retry re-reserves with a fresh MAX
                    || sql.Number == 1205;                      // deadlock victim
            // Every OleDb error is retried, since Jet reports lock conflicts through it.
            return ex is System.Data.OleDb.OleDbException;      // the Jet lock spelling
        }

        /// <summary>How the stale-sweep announces what it concluded.</summary>
        const string StaleReason = "stale (no end recorded)";

        /// <summary>Record the end of an event begun with <see cref="Begin"/>. A successful end
        /// also closes a row the stale sweep already marked Failed. When no row is updated, the
        /// outcome is audited as "unmatched" against the event id.</summary>
        public static void End(Db db, int eventId, bool ok, string reason)
        {
            var now = DbNow(db);
            int n = ok
                ? db.Execute("UPDATE PrintEvents SET Status=?, FinishedAt=? WHERE Id=? AND " +
                             "(Status=? OR (Status=? AND Reason=?))", Done, now, eventId, Started, Failed, StaleReason)
                : db.Execute("UPDATE PrintEvents SET Status=?, FinishedAt=?, Reason=? WHERE Id=? AND Status=?",
                            Failed, now, Cut(reason ?? "failed", 255), eventId, Started);
            // Zero rows means an unknown id or a row already finished; the outcome is only
            // audited, never raised.
            if (n == 0)
                try
                {
                    new AuditService(db).Log(null, "unmatched", "PrintEvents", eventId, ok ? Done : Failed);
                }
                catch (Exception) { }
        }

        /// <summary>Audit a print failure: which document, what went wrong.</summary>
        public static void AuditFailure(Db db, User user, int documentId, Exception ex)
        {
            try
            {
                new AuditService(db).Log(user, "fail", "PrintEvents", documentId,
                    ex.GetType().Name + ": " + ex.Message);
            }
            catch (Exception) { /* best effort */ }
        }

        /// <summary>
        /// The original the document printed, when it has one: the earliest Done Original or
        /// ReOriginal row, its Engine and — v2 only — its TemplateVersionId.
        /// </summary>
        /// <param name="legacy">True when that row is not a v2 print or recorded no template version.</param>
        public static bool OriginalOf(Db db, int documentId, out int? templateVersionId, out bool legacy)
        {
            templateVersionId = null;
            legacy = false;
            if (documentId <= 0 || !db.TableExists("PrintEvents")) return false;
            var rows = db.Query(
                "SELECT Engine, TemplateVersionId FROM PrintEvents WHERE DocumentId=? AND Status=? AND " +
                "(Kind=? OR Kind=?) ORDER BY Id", r =>
                {
                    string eng = Db.S(r, "Engine");
                    int? tv = r["TemplateVersionId"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["TemplateVersionId"]);
                    return new Tuple<string, int?>(eng, tv);
                }, documentId, Done, KindOriginal, KindReOriginal);
            if (rows.Count == 0) return false;
            // Treated as legacy when it is not a v2 row, or a v2 row with no template version, so
            // callers never get a version id for a legacy print.
            legacy = rows[0].Item1 != EngineV2 || !rows[0].Item2.HasValue;
            templateVersionId = legacy ? (int?)null : rows[0].Item2;
            return true;
        }

        public static bool HasOriginal(Db db, int documentId)
        {
            int? tv; bool legacy;
            return OriginalOf(db, documentId, out tv, out legacy);
        }

        /// <summary>The number of finished prints of the document plus one.</summary>
        public static int CopyOrdinal(Db db, int documentId)
        {
            return db.ScalarInt("SELECT COUNT(*) FROM PrintEvents WHERE DocumentId=? AND Status=?",
                documentId, Done) + 1;
        }

        /// <summary>
        /// Null stays DBNull; longer text is cut to n characters.
        /// </summary>
        private static object Cut(string s, int n) { return s == null ? DBNull.Value : (object)(s.Length > n ? s.Substring(0, n) : s); }
    }
}
