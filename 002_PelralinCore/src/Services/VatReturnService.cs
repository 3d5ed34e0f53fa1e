/*
 * Builds VAT return figures for a date range from posted and cancelled sales and purchase
 * documents, bank charges with VAT, customs imports and VAT journal lines, and carries each return
 * through close, filing, payment or refund, and reopening. ComputeCore fills boxes 1-13, the
 * issues and the reconciliation checks. Figures returns that fresh result passed through
 * Lifecycle, or, for a period whose active return has the same bounds and no close request, the
 * stored JSON snapshot checked against a recomputation. Close runs Figures with the request,
 * stores the snapshot and its SHA-256 hash, posts a settlement journal through PostSettlement and
 * attaches the pending corrections to the new row. Each method that opens a transaction calls Lock
 * first, and TouchPeriod flags closed, unfiled returns for re-closure when documents of their
 * period are posted or cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services {
    /// <summary>
    /// VAT return service: periods, the box figures, the close / re-close / settle /
    /// pay lifecycle and the return report (boxes 1-16).
    /// </summary>
    public sealed class VatReturnService {
        /// <summary>
        /// Setting keys used through CompanyService. The kind, the quarter-start month and the
        /// correction account are read here; KeySettingsFrom is only written, by SetPeriodSettings,
        /// as the first day under new period settings.
        /// </summary>
        public const string KeyKind = "vat.periodKind";
        public const string KeyQuarterStart = "vat.quarterStartMonth";
        public const string KeyCorrAccount = "vat.corrAccountId";
        public const string KeySettingsFrom = "vat.settingsFrom";
        /// <summary>
        /// A box 14 whose absolute value exceeds this raises the overridable BOX14 issue in
        /// Lifecycle. CorrectionProblem applies the same figure, as a literal, to the net of a
        /// single correction.
        /// </summary>
        public const decimal CorrectionLimit = 15000m;

        /// <summary>
        /// Column list shared by every VatReturns read. The snapshot column is replaced by an empty
        /// string, so List and ActiveList carry no JSON; One swaps the real column back in. Paid
        /// and Refunded sum only payment rows whose voucher document has status 'P', so a voucher
        /// with another status drops out of the balance and out of the status that Effective
        /// derives.
        /// </summary>
        private const string Cols = "v.Id, v.PeriodFrom, v.PeriodTo, v.PeriodKind, v.Status, "
            + "v.NeedsReclose, '' AS SnapshotJson, v.SnapshotHash, v.OutputVat, v.InputVat, "
            + "v.Box13, v.Box14, v.Box15, v.Box16, v.CreditChoice, v.RefundRequestedOn, "
            + "v.SettlementDocId, v.ZatcaRef, v.FiledDate, v.OpeningCredit, v.OpeningReason, "
            + "v.Box15Reason, v.ClosedAt, v.OverrideReason, v.ReopenReason, v.Box15Booked, "
            + "v.AmendedNet, v.LedgerDiff, "
            + "(SELECT SUM(p.Amount) FROM VatReturnPayments p INNER JOIN Documents d ON d.Id=p.DocumentId WHERE p.ReturnId=v.Id AND p.Kind='Pay' AND d.Status='P') AS Paid, "
            + "(SELECT SUM(p.Amount) FROM VatReturnPayments p INNER JOIN Documents d ON d.Id=p.DocumentId WHERE p.ReturnId=v.Id AND p.Kind='Refund' AND d.Status='P') AS Refunded";

        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public VatReturnService(Session s) { _s = s; }

        /// <summary>
        /// Any stored value other than "M", including a missing one, reads as quarterly.
        /// </summary>
        public string PeriodKind {
            get { return CompanyService.GetSetting(Db, KeyKind, "Q") == "M" ? "M" : "Q"; }
        }
        /// <summary>
        /// A non-numeric value or a month outside 1-12 falls back to January, so PeriodOf receives
        /// a quarter start in 1-12 from this property.
        /// </summary>
        public int QuarterStartMonth {
            get { int m; return int.TryParse(CompanyService.GetSetting(Db, KeyQuarterStart, "1"), out m) && m >= 1 && m <= 12 ? m : 1; }
        }

        // —— Periods ——
        public static DateTime[] PeriodOf(DateTime date, string kind, int quarterStart) {
            // Returns a two-element array holding the first and last day of the period that
            // contains the date; the time of day is dropped.
            DateTime first = new DateTime(date.Year, date.Month, 1);
            if (kind == "M") return new[] { first, first.AddMonths(1).AddDays(-1) };
            // Months elapsed since the latest quarter start. C#'s % keeps the sign of the
            // dividend, so adding 3 and taking % 3 again brings a negative remainder into 0-2.
            // Example: a date in February 2024 with quarterStart 3 gives (-1 + 3) % 3 = 2, so the
            // period runs from 2023-12-01 to 2024-02-29.
            int into = ((date.Month - quarterStart) % 3 + 3) % 3;
            DateTime s = first.AddMonths(-into);
            return new[] { s, s.AddMonths(3).AddDays(-1) };
        }
        /// <summary>The period this date falls in: the period already recorded first,
        /// else the settings.</summary>
        public DateTime[] PeriodOf(DateTime date) {
            // Active returns that cover the date win over the settings, so a date inside a return
            // closed under earlier settings keeps that return's bounds after the kind or the
            // quarter start changes.
            var e = Db.Query<DateTime[]>("SELECT PeriodFrom, PeriodTo FROM VatReturns WHERE ActiveKey IS NOT NULL AND PeriodFrom<=? AND PeriodTo>=?",
                x => new[] { Db.T(x, "PeriodFrom").Date, Db.T(x, "PeriodTo").Date }, date.Date, date.Date);
            return e.Count > 0 ? e[0] : PeriodOf(date, PeriodKind, QuarterStartMonth);
        }

        /// <summary>
        /// Only boxes 1-13 are compared. ComputeCore never fills boxes 14-16, which Lifecycle
        /// derives from corrections and the carried credit, so including them would report a
        /// difference for any return with corrections or a credit. PortalVat is not compared
        /// either, and the comparison is exact, with no tolerance.
        /// </summary>
        internal static bool BoxesDiffer(VatReturnFigures a, VatReturnFigures b) {
            for (int i = 1; i <= 13; i++)
                if (a.Box[i].Amount != b.Box[i].Amount
                    || a.Box[i].Adjust != b.Box[i].Adjust
                    || a.Box[i].Vat != b.Box[i].Vat) return true;
            return false;
        }
        /// <summary>
        /// Last day of the month after the period's end month. Example: a period ending 2024-03-31
        /// gives 2024-05-01 less one day, 2024-04-30; the day within periodTo does not matter.
        /// </summary>
        public static DateTime Deadline(DateTime periodTo) {
            return new DateTime(periodTo.Year, periodTo.Month, 1).AddMonths(2).AddDays(-1);
        }

        // —— Read / compute beyond Figures ——
        private static string Key(DateTime d) { return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Date-range text used in messages, settlement notes and audit entries.
        /// </summary>
        private static string P(DateTime from, DateTime to) {
            return Money.Dt(from) + " – " + Money.Dt(to);
        }

        /// <summary>The return figures of a period; needs read access only.</summary>
        public VatReturnFigures Compute(DateTime from, DateTime to) {
            // Checks the view permission before any query. Passing no close request lets Figures
            // return the stored snapshot when the range is exactly a closed return's period.
            _s.Demand("vat.return.view");
            return Figures(from.Date, to.Date, null);
        }

        /// <summary>When this exact period carries an active return and no close is asked
        /// for, the stored snapshot with the FIGURE-FREEZE CHECK (the recomputation is
        /// compared to the snapshot); otherwise freshly computed figures with the
        /// lifecycle checks.</summary>
        internal VatReturnFigures Figures(DateTime from, DateTime to, VatCloseRequest q) {
            // The active return is found by its start date alone. The snapshot path also needs the
            // same end date and no close request, so Close always recomputes.
            VatReturnRecord r = ActiveFor(from);
            if (r != null && r.To == to && q == null) {
                VatReturnFigures f = FromSnapshot(r);
                // Fresh recomputation of the same period, used only for comparison; the figures
                // returned stay those of the snapshot.
                VatReturnFigures live = ComputeCore(from, to);
                // drift is true when boxes 1-13 of the recomputation equal the snapshot's. ok also
                // needs the stored output and input VAT to match the recomputation, and the stored
                // hash to match the SHA-256 of the stored JSON.
                bool drift = !BoxesDiffer(live, f);
                bool ok = drift && live.OutputVat == r.OutputVat && live.InputVat == r.InputVat
                          && Sha256(r.SnapshotJson) == r.SnapshotHash;
                // A filed return whose boxes differ while its output and input VAT totals still
                // match gets the FILED_BOXES warning ahead of the other issues.
                if (!drift && live.OutputVat == r.OutputVat && live.InputVat == r.InputVat && r.Filed)
                    f.Issues.Insert(0, new VatIssue { Code = "FILED_BOXES", Level = 1,
                        Text = L.T("vr.iss.filedBoxes") });
                // I8 sets the stored box 13 beside the recomputed output VAT less input VAT; a
                // failing check words its text differently for filed and unfiled returns.
                f.Checks.Add(new VatCheck { Id = "I8", Ok = ok, Expected = r.Box13, Actual = live.OutputVat - live.InputVat,
                    Text = ok ? L.T("vr.chk.I8ok")
                              : L.T(r.Filed ? "vr.chk.I8filed" : "vr.chk.I8reclose",
                        Money.F(live.OutputVat - live.InputVat), Money.F(r.Box13)) });
                // Adds I6 (the VAT liability account against all active returns) and I10 (the VAT
                // output and input accounts at the period end); neither adds an issue.
                AddClosedChecks(f, r);
                // Inserted at position 0 after FILED_BOXES, so RECLOSE is listed first when both
                // apply.
                if (r.NeedsReclose) f.Issues.Insert(0, new VatIssue { Code = "RECLOSE", Level = 2,
                    Text = L.T("vr.iss.reclose") });
                // Suggestions are recomputed on every view, because documents posted after the
                // close can change them.
                f.Suggestions = Suggestions();
                return f;
            }
            // No matching closed return, or a close request: compute from the documents, then run
            // the ordering, carry-forward and correction checks.
            VatReturnFigures fig = ComputeCore(from, to);
            Lifecycle(fig, q);
            return fig;
        }
        /// <summary>
        /// Computes boxes 1-13, the memo and out-of-scope totals, the issues and checks I1-I5 for
        /// the range from current data; boxes 14-16 are left at zero here for Lifecycle to fill.
        /// </summary>
        internal VatReturnFigures ComputeCore(DateTime from, DateTime to) {
            // The kind comes from the current settings, not from any recorded return.
            var f = new VatReturnFigures { From = from, To = to, Kind = PeriodKind, Deadline = Deadline(to) };
            // Standard-rate lines at any other rate leave the boxes for the memo totals. The rate
            // is also the basis for implied journal bases and for portal VAT.
            decimal rate = _s.Company.VatRate;
            // Documents with status P or C dated in the range count by their document date; a C
            // document cancelled in the range counts again, negated, by its cancel date. Example:
            // an invoice of 1,000 dated 10 January and cancelled 20 January, in a January-March
            // quarter, adds +1,000 and -1,000 and nets to zero; cancelled in April instead, it
            // stays +1,000 in the first quarter and is -1,000 in the second, as an adjustment.
            const string alive = "(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?";
            const string cancelled = "d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?";
            // Parameter arrays that follow the ? order of alive and cancelled.
            var live = new object[] { "P", "C", from, to };
            var gone = new object[] { "C", from, to };

            // Document lines of the period, grouped per document, category and rate.
            var defs = Db.Query<Ln>("SELECT d.Id AS Id, d.DocType AS T, d.DocDate AS DD, d.ZeroReason AS ZR, "
                + "s.DocDate AS SD, l.TaxCategory AS K, l.VatRate AS R, l.VatNonRecoverable AS NR, "
                + "SUM(l.NetAmount) AS N, SUM(l.VatAmount) AS V "
                + "FROM (DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId) "
                + "LEFT JOIN Documents s ON s.Id=d.SourceDocId "
                // Posted documents, and (below) ones cancelled inside the period with
                // their sign turned.
                + "WHERE d.DocType IN ('SI','SR','SD','PI','PR') AND (d.ImportVat IS NULL OR d.ImportVat='') "
                + "AND " + alive + " GROUP BY d.Id, d.DocType, d.DocDate, d.ZeroReason, s.DocDate, "
                + "l.TaxCategory, l.VatRate, l.VatNonRecoverable",
                x => new Ln {
                    Id = Db.I(x, "Id"), T = Db.S(x, "T"), DD = Db.T(x, "DD"), ZR = Db.S(x, "ZR"), SD = Db.NT(x, "SD"),
                    K = Db.S(x, "K"), R = Db.D(x, "R"), NR = Db.B(x, "NR"),
                    N = Db.D(x, "N"), V = Db.D(x, "V")
                }, live);
            // The same grouped lines for documents cancelled in the range, with net and VAT
            // negated and Cancel set, so the loop below can tell them apart.
            defs.AddRange(Db.Query<Ln>("SELECT d.Id AS Id, d.DocType AS T, d.DocDate AS DD, d.ZeroReason AS ZR, "
                + "s.DocDate AS SD, l.TaxCategory AS K, l.VatRate AS R, l.VatNonRecoverable AS NR, "
                + "SUM(l.NetAmount) AS N, SUM(l.VatAmount) AS V "
                + "FROM (DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId) "
                + "LEFT JOIN Documents s ON s.Id=d.SourceDocId "
                + "WHERE d.DocType IN ('SI','SR','SD','PI','PR') AND (d.ImportVat IS NULL OR d.ImportVat='') "
                + "AND " + cancelled + " GROUP BY d.Id, d.DocType, d.DocDate, d.ZeroReason, s.DocDate, "
                + "l.TaxCategory, l.VatRate, l.VatNonRecoverable",
                x => new Ln {
                    Id = Db.I(x, "Id"), T = Db.S(x, "T"), DD = Db.T(x, "DD"), ZR = Db.S(x, "ZR"), SD = Db.NT(x, "SD"),
                    K = Db.S(x, "K"), R = Db.D(x, "R"), NR = Db.B(x, "NR"),
                    N = -Db.D(x, "N"), V = -Db.D(x, "V"), Cancel = true
                }, gone));
            // Advances deducted on a final invoice are taken back out of the final
            // invoice's boxes, in the category and reason of the advance; a deduction
            // on a document cancelled in the period is added back.
            defs.AddRange(Db.Query<Ln>("SELECT d.Id AS Id, d.DocType AS T, d.DocDate AS DD, s.ZeroReason AS ZR, "
                + "a.TaxCategory AS K, a.VatRate AS R, SUM(a.NetAmount) AS N, SUM(a.VatAmount) AS V "
                + "FROM (DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId) "
                + "INNER JOIN Documents s ON s.Id=a.AdvanceDocId WHERE " + alive
                + " GROUP BY d.Id, d.DocType, d.DocDate, s.ZeroReason, a.TaxCategory, a.VatRate",
                x => new Ln { Id = Db.I(x, "Id"), T = Db.S(x, "T"), DD = Db.T(x, "DD"), ZR = Db.S(x, "ZR"),
                              K = Db.S(x, "K"), R = Db.D(x, "R"), N = -Db.D(x, "N"), V = -Db.D(x, "V"), Adv = true }, live));
            // Advance deductions of documents cancelled in the range keep their stored sign, the
            // mirror of the negated live row above. A final invoice issued and cancelled in one
            // period therefore returns its deductions in full. Advance rows take the zero-rated
            // reason of the advance document and leave SD empty and NR false.
            defs.AddRange(Db.Query<Ln>("SELECT d.Id AS Id, d.DocType AS T, d.DocDate AS DD, s.ZeroReason AS ZR, "
                + "a.TaxCategory AS K, a.VatRate AS R, SUM(a.NetAmount) AS N, SUM(a.VatAmount) AS V "
                + "FROM (DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId) "
                + "INNER JOIN Documents s ON s.Id=a.AdvanceDocId WHERE d.Status=? AND d.CancelDate>=? AND d.CancelDate<=? "
                + "GROUP BY d.Id, d.DocType, d.DocDate, s.ZeroReason, a.TaxCategory, a.VatRate",
                x => new Ln { Id = Db.I(x, "Id"), T = Db.S(x, "T"), DD = Db.T(x, "DD"), ZR = Db.S(x, "ZR"),
                              K = Db.S(x, "K"), R = Db.D(x, "R"), N = Db.D(x, "N"), V = Db.D(x, "V"), Cancel = true, Adv = true }, gone));
            // Held zero-rated reasons recorded by RecordZeroReason, keyed by document; a later row
            // for the same document replaces an earlier one in the map.
            var reasons = new Dictionary<int, string>();
            foreach (var z in Db.Query("SELECT DocumentId, ZeroReason FROM VatDocReasons", r => new { Id = Db.I(r, "DocumentId"), Z = Db.S(r, "ZeroReason") })) reasons[z.Id] = z.Z;
            var noReason = new HashSet<int>();   // rule 3 / U 2
            var memo = new HashSet<int>();   // rate recorded otherwise than standard
            var out4 = new HashSet<int>();   // U 4
            var outOfScopeDoc = new HashSet<int>();
            var disposalDoc = new HashSet<int>();   // U 2
            var noDed = new HashSet<int>();   // U 7, per document
            // Per-document sums for boxes 1 and 7 as [net, vat], used only by the rounding check.
            var perDocVat = new Dictionary<int, decimal[]>();   // U 6, per document
            foreach (Ln ln in defs) {
                // SI, SR and SD are sales; the other types queried here, PI and PR, are purchases.
                bool sale = ln.T == "SI" || ln.T == "SR" || ln.T == "SD";
                // Returns are turned negative so that they reduce their box. This sign is applied
                // after the cancellation negation, so a cancelled return becomes positive again.
                decimal sign = (ln.T == "SR" || ln.T == "PR") ? -1m : 1m;     // U 2 may go negative
                decimal net = sign * ln.N, vat = sign * ln.V;
                // A line with an unrecognised category falls back on its rate: any positive rate
                // counts as standard and zero as zero-rated. Example: an invalid category at 15
                // goes to S, and at 0 to Z.
                string cat = TaxCat.Valid(ln.K) ? ln.K : (ln.R > 0) ? "S" : "Z";
                // A return of a document dated before this period, and a cancellation
                // of a document dated before it, are adjustments (U 2), not amounts.
                bool lateReturn = !ln.Adv && !ln.Cancel && (ln.T == "SR" || ln.T == "PR") && ln.SD.HasValue && ln.SD.Value < from;
                // Lines marked bad post to Adjust instead of Amount. Advance rows are never bad. A
                // cancellation counts as bad only when the cancelled document's own date is before
                // the period; one dated inside the period nets against its positive row instead.
                bool bad = !ln.Adv && ((ln.Cancel && ln.DD < from) || lateReturn);
                // A debit note on a sale of an earlier period is noted (U 2).
                if (!ln.Adv && !ln.Cancel && ln.T == "SD" && ln.SD.HasValue && ln.SD.Value < from)
                    disposalDoc.Add(ln.Id);
                // Every branch below either sets box to 1-5, 7, 10 or 11 or skips the line with
                // continue, so box 0 is never posted.
                int box = 0;   // 0 = posted to no box
                if (sale) {
                    // Sales: boxes 1-5 (rule 1).
                    if (cat == "S") {
                        // Standard lines at a rate other than the company rate go to the memo
                        // totals, not to box 1; their VAT still reaches box 13 and OutputVat
                        // through MemoOutVat. Example: with a company rate of 15, a line at 5 goes
                        // to the memo.
                        if (ln.R != rate) { f.MemoOutNet += net; f.MemoOutVat += vat; memo.Add(ln.Id); continue; }
                        box = 1;
                    } else if (cat == "Z") {
                        // The document's own reason wins over the held reason.
                        string zr = ln.ZR ?? "";
                        // Advance rows use only the reason carried from the advance document.
                        // TryGetValue leaves zr null when nothing is held, hence the next line.
                        if (zr == "" && !ln.Adv) reasons.TryGetValue(ln.Id, out zr);
                        zr = zr ?? "";   // no held reason anywhere
                        // A zero-rated sale with no reason anywhere stays out of every box. Its
                        // net feeds ZeroNoReasonNet and the ZERO_NO_REASON issue, which Close
                        // cannot override.
                        if (zr == "") { f.ZeroNoReasonNet += net; noReason.Add(ln.Id); continue; }
                        // Box 2: healthcare / education; box 4: exports and the like;
                        // any other reason falls through to box 3.
                        if (zr == "VATEX-SA-HEA" || zr == "VATEX-SA-EDU") box = 2;
                        else if (zr == "VATEX-SA-32" || zr == "VATEX-SA-33") box = 4;
                        else { box = 3; if (zr.StartsWith("VATEX-SA-34") || zr == "VATEX-SA-MLTRY") out4.Add(ln.Id); }
                    } else if (cat == "E") box = 5;   // exempt
                    else { f.OutOfScopeSales += net; continue; }
                } else {                              // purchases
                    // Non-recoverable status is tested before the rate, so a non-recoverable line
                    // at an odd rate goes to NonDed, not to the memo.
                    if (cat == "S") {
                        // Non-recoverable lines (rule 4) stay out of the boxes as a memo.
                        if (ln.NR) { f.NonDedNet += net; f.NonDedVat += vat; noDed.Add(ln.Id); continue; }
                        // Purchases at a rate other than the company rate feed the input memo,
                        // which box 13 and InputVat then take into account.
                        if (ln.R != rate) { f.MemoInNet += net; f.MemoInVat += vat; memo.Add(ln.Id); continue; }
                        box = 7;
                    } else if (cat == "Z") {
                        // Domestic zero-rated purchase → box 10 (rule 4).
                        box = 10;
                    } else if (cat == "E") box = 11;   // exempt
                    else { f.OutOfScopePurchases += net; continue; }
                }
                // Box rows are shared by every source that follows (document lines, bank charges,
                // customs imports, journals), so each source adds onto what earlier ones put
                // there.
                VatBoxRow row = f.Box[box];
                // Rule 2: a reversal of an earlier period's document is an adjustment
                // in its box, not an amount of its own. Its tax goes where it posted.
                if (bad) row.Adjust -= net; else row.Amount += net;
                // The VAT is added whether the line is an amount or an adjustment, so an
                // earlier-period return or cancellation still lowers its box's VAT here.
                row.Vat += vat;
                // DocIds lists each document once per box, for BoxDocuments and the issue lists.
                if (!row.DocIds.Contains(ln.Id)) row.DocIds.Add(ln.Id);
                // U 6: track the net and VAT per sale/purchase document in boxes 1 / 7
                // so a rounding remainder can be traced to its documents.
                if (box == 1 || box == 7) {
                    decimal[] pd;
                    // Creates the [net, vat] pair on the document's first line in box 1 or 7.
                    if (!perDocVat.TryGetValue(ln.Id, out pd)) perDocVat[ln.Id] = pd = new decimal[2];
                    pd[0] += net; pd[1] += vat;
                }
            }

            // Bank charges count only where their fee carries VAT; each row sums the fees of one
            // document.
            var chargeDefs = Db.Query<Ln>("SELECT d.Id AS Id, d.DocDate AS DD, SUM(b.Fee) AS N, SUM(b.FeeVat) AS V FROM "
                + "BankCharges b INNER JOIN Documents d ON d.Id=b.DocumentId WHERE b.FeeVat<>0 "
                + "AND " + alive + " GROUP BY d.Id, d.DocDate",
                x => new Ln { Id = Db.I(x, "Id"), DD = Db.T(x, "DD"), N = Db.D(x, "N"), V = Db.D(x, "V") }, live);
            // Charges of documents cancelled in the range, negated as for document lines.
            chargeDefs.AddRange(Db.Query<Ln>("SELECT d.Id AS Id, d.DocDate AS DD, SUM(b.Fee) AS N, SUM(b.FeeVat) AS V FROM "
                + "BankCharges b INNER JOIN Documents d ON d.Id=b.DocumentId WHERE b.FeeVat<>0 "
                + "AND " + cancelled + " GROUP BY d.Id, d.DocDate",
                x => new Ln { Id = Db.I(x, "Id"), DD = Db.T(x, "DD"), N = -Db.D(x, "N"), V = -Db.D(x, "V"), Cancel = true }, gone));
            // The test recomputes the fee's VAT at the company rate and allows a difference of
            // 0.01. Example at rate 15: a fee of 100 with VAT 15 goes to box 7, while a fee of 100
            // with VAT 5 is 10 off and goes to the input memo.
            foreach (Ln c in chargeDefs) {
                // A bank charge whose VAT is not at the standard rate is a memo for
                // the return, exactly as a mixed-rate invoice is; otherwise box 7.
                if (Math.Abs(Money.R2(c.N * rate / 100m) - c.V) > 0.01m) { f.MemoInNet += c.N; f.MemoInVat += c.V; memo.Add(c.Id); continue; }
                VatBoxRow row = f.Box[7];
                // A cancelled charge whose document date precedes the period is an adjustment of
                // box 7, like an earlier-period cancellation above.
                if (c.Cancel && c.DD < from) row.Adjust -= c.N; else row.Amount += c.N;
                row.Vat += c.V;
                if (!row.DocIds.Contains(c.Id)) row.DocIds.Add(c.Id);
            }

            // Customs imports (PI/PR carrying ImportVat): an import paid at customs
            // ("CUS") goes to box 8 at its paid date (else its declaration date, else
            // the document date) with its VAT unless non-recoverable; any other import
            // goes to box 9 with its VAT counted on the output and the input side
            // alike. A cancellation inside the period takes it back out; a
            // non-recoverable import is backed out again as an adjustment.
            decimal cc = 0, ch = 0, cr = 0, cw = 0;   // box-9 output/input VAT; box-8 VAT and base by document date
            // Ids of customs imports flagged for the CUS_BOUNDARY warning.
            var timingRisk = new List<int>();   // U 11
            // Any one of the document, paid, declaration or cancel dates falling in the range
            // pulls the import in; the sides list below decides whether it posts.
            var customsDefs = Db.Query("SELECT Id, DocType, DocDate, Status, CancelDate, ImportVat, VatNonRecoverable, "
                + "ImportVatBase, ImportVatAmount, CustomsPaidDate, CustomsDeclDate FROM Documents WHERE DocType IN ('PI','PR') AND ImportVat<>'' "
                + "AND (Status=? OR Status=?) AND ((DocDate>=? AND DocDate<=?) OR (CustomsPaidDate>=? AND CustomsPaidDate<=?) "
                + "OR (CustomsDeclDate>=? AND CustomsDeclDate<=?) OR (CancelDate>=? AND CancelDate<=?))",
                x => new { Id = Db.I(x, "Id"), T = Db.S(x, "DocType"), DD = Db.T(x, "DocDate"), St = Db.S(x, "Status"),
                    CD = Db.NT(x, "CancelDate"), M = Db.S(x, "ImportVat"), NR = Db.B(x, "VatNonRecoverable"), B = Db.D(x, "ImportVatBase"), V = Db.D(x, "ImportVatAmount"), PD = Db.NT(x, "CustomsPaidDate"), DE = Db.NT(x, "CustomsDeclDate") },
                "P", "C", from, to, from, to, from, to, from, to);
            foreach (var d in customsDefs) {
                // Import returns (PR) carry a negative base and VAT.
                decimal sign = d.T == "PR" ? -1m : 1m;
                decimal nb = sign * d.B, nt = sign * d.V;
                bool declDate = d.M == "CUS";   // paid at customs: dated by the paid or declaration date
                // The date that places the import in a period: for CUS the paid date, else the
                // declaration date, else the document date; other imports use the document date.
                // TouchPeriod and SetCustomsPaidDate use the same paid, then declaration, then
                // document date order.
                DateTime keyDate = declDate ? (d.PD ?? d.DE ?? d.DD).Date : d.DD.Date;
                var sides = new List<decimal>();
                // +1 when the key date is in the range and -1 when the import was cancelled in the
                // range. Both can apply, and then the two entries cancel out. Example: a CUS
                // import paid 5 February and cancelled 20 February, in a January-March quarter,
                // adds its base and removes it again.
                if (keyDate >= from && keyDate <= to) sides.Add(1m);
                if (d.St == "C" && d.CD.HasValue && d.CD.Value.Date >= from && d.CD.Value.Date <= to) sides.Add(-1m);   // cancelled in the period
                // flq and flr use the document date instead of the key date: cr and cw are the
                // document-date view of box 8 VAT and of the import base, used for CustomsTiming
                // and for check I5.
                decimal flq = d.DD >= from && d.DD <= to ? 1 : 0;
                decimal flr = d.St == "C" && d.CD.HasValue && d.CD.Value.Date >= from && d.CD.Value.Date <= to ? -1 : 0;
                decimal flag = flq + flr;   // a same-period issue-and-cancel cancels itself out rather than doubling
                // Only recoverable CUS VAT enters cr, matching the VAT that enters box 8 below.
                if (declDate && !d.NR) cr += flag * nt;
                // cw takes the base of every import, CUS or not, to match the register side of I5.
                cw += flag * nb;
                // U 11: a customs import without a paid date, dated in this period near
                // a period boundary (or declared near one), is flagged.
                if (declDate && d.PD == null && d.DD >= from && d.DD <= to
                    && (NearBoundary(d.DD) || (d.DE.HasValue && NearBoundary(d.DE.Value)))) timingRisk.Add(d.Id);
                foreach (decimal side in sides) {
                    VatBoxRow cb = f.Box[declDate ? 8 : 9];
                    // The base always enters Amount. For a non-recoverable import it also enters
                    // Adjust with the same sign, so Amount less Adjust, the basis of portal VAT,
                    // comes to zero. Example: a non-recoverable CUS base of 1,000 gives box 8
                    // Amount 1,000, Adjust 1,000 and no VAT.
                    cb.Amount += side * nb;
                    if (d.NR) cb.Adjust += side * nb;
                    if (declDate) { if (!d.NR) cb.Vat += side * nt; }
                    else {
                        // Box 9 VAT is counted on the output side (cc) and, when recoverable, on
                        // the input side (ch), so a recoverable import nets to zero; a
                        // non-recoverable one lowers box 9's own VAT instead. Example:
                        // non-recoverable VAT of 150 makes cc 150 and box 9 VAT -150, which raises
                        // box 13 by 150 through box 12.
                        cc += side * nt;
                        if (d.NR) cb.Vat -= side * nt; else ch += side * nt;
                    }
                    if (!cb.DocIds.Contains(d.Id)) cb.DocIds.Add(d.Id);
                }
            }
            // Box 8 VAT by key date less box 8 VAT by document date. Example: recoverable VAT of
            // 300 on an import dated in March but paid in April leaves first-quarter box 8 VAT at
            // 0 with cr at 300, so CustomsTiming is -300; checks I1 and I2 add it to box 13.
            f.CustomsTiming = f.Box[8].Vat - cr;

            // U 8: VAT-account lines of journals (no document lines of their own). The
            // base is the line's own VatBase where given; else it is implied from the
            // VAT at the rate (approximate, and the journal is listed). A reversal of
            // an earlier period's journal is an adjustment.
            AccountService accs = new AccountService(_s);
            // System-keyed VAT accounts whose journal lines are read as box 1 and box 7 entries.
            int outAcc = accs.BySystemKey("VAT_OUT").Id, inAcc = accs.BySystemKey("VAT_IN").Id;
            ReportService repv = new ReportService(_s);
            ReportService.JvVat jvv = repv.JournalVat(from, to, outAcc, inAcc);
            decimal jo = 0, jp = 0;   // journal net out/in (checks I3/I5)
            // VatBase and VatBox of every line of each journal that touched the VAT accounts,
            // looked up by "documentId:lineNum".
            Dictionary<string, decimal?[]> jvl = JvLines(jvv.Entries.Select(e => e.DocId).Distinct().ToList());
            HashSet<int> impliedNos = new HashSet<int>();
            foreach (ReportService.JvEntry e in jvv.Entries) {
                decimal?[] jvr;
                jvl.TryGetValue(e.DocId + ":" + e.LineNum, out jvr);
                decimal nb;
                // A stated VatBase takes the sign of the entry's VAT, so a line that reduces VAT
                // gives a negative base. Without one, the base is implied as VAT × 100 / rate and
                // the journal number is listed: VAT 30 at rate 15 implies 200, and a zero rate
                // implies 0.
                if (jvr != null && jvr[0].HasValue) nb = jvr[0].Value * Math.Sign(e.Vat);
                else { nb = rate == 0 ? 0 : Money.R2(e.Vat * 100 / rate); impliedNos.Add(e.DocNo); }   // approximate
                // Entries on the output account post to box 1, entries on the input account to box
                // 7.
                VatBoxRow row = f.Box[e.IsOut ? 1 : 7];
                // A reversal of a journal dated before the period is an adjustment, as late
                // returns and cancellations are.
                if (e.IsReversal && e.DocDate < from) row.Adjust -= nb;
                else row.Amount += nb;
                row.Vat += e.Vat;
                // jo and jp collect the journal part of the sales and purchase bases, which I3 and
                // I5 take out again because the registers hold no journals.
                if (e.IsOut) jo += nb; else jp += nb;
                if (!row.DocIds.Contains(e.DocId)) row.DocIds.Add(e.DocId);
            }
            // Journal lines that name their box (3/4/5/10/11) and carry a base.
            var cusjo = Db.Query(
                "SELECT j.DocumentId AS Id, j.Debit AS Dr, j.Credit AS Cr, j.IsReversal AS R, d.DocDate AS DD, "
                + "l.VatBase AS B, l.VatBox AS X FROM (JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId) "
                + "INNER JOIN DocLines l ON (l.DocumentId=j.DocumentId AND l.LineNum=j.LineNum) WHERE d.DocType='JV' "
                + "AND l.VatBox IN (3,4,5,10,11) AND l.VatBase IS NOT NULL AND j.EntryDate>=? AND j.EntryDate<=?",
                r => new { Id = Db.I(r, "Id"), Dr = Db.D(r, "Dr"), Cr = Db.D(r, "Cr"),
                    R = Db.B(r, "R"), DD = Db.T(r, "DD"), B = Db.D(r, "B"), X = Db.I(r, "X") }, from, to);
            // Journal lines that name box 3, 4, 5, 10 or 11 carry a base but no VAT, so they move
            // only Amount or Adjust.
            foreach (var c in cusjo) {
                bool outSide = c.X <= 5;   // boxes 3/4/5 are the sales side
                // Sales boxes count a net credit as positive and purchase boxes a net debit.
                // Math.Sign gives 0 when debit equals credit, and the stated base is then dropped.
                // Example: a box 4 line crediting 500 with base 500 adds 500, and the same line as
                // a debit subtracts 500.
                decimal netSign = Math.Sign(outSide ? c.Cr - c.Dr : c.Dr - c.Cr);
                decimal bn = c.B * netSign;
                VatBoxRow row = f.Box[c.X];
                if (c.R && c.DD < from) row.Adjust -= bn; else row.Amount += bn;
                if (outSide) jo += bn; else jp += bn;
                if (!row.DocIds.Contains(c.Id)) row.DocIds.Add(c.Id);
            }
            // Sorted, de-duplicated journal numbers for the JV_IMPLIED issue and the box notes.
            f.ImpliedJvNos = impliedNos.OrderBy(n => n).ToList();

            VatBoxRow b6 = f.Box[6], b12 = f.Box[12];
            // Box 6 totals sales boxes 1-5 and box 12 totals purchase boxes 7-11. Amounts and
            // adjustments add up; VAT comes only from the boxes that carry tax (box 1 for sales;
            // boxes 7, 8 and 9 for purchases).
            for (int i = 1; i <= 5; i++) { b6.Amount += f.Box[i].Amount; b6.Adjust += f.Box[i].Adjust; }
            b6.Vat = f.Box[1].Vat;
            for (int i = 7; i <= 11; i++) { b12.Amount += f.Box[i].Amount; b12.Adjust += f.Box[i].Adjust; }
            b12.Vat = f.Box[7].Vat + f.Box[8].Vat + f.Box[9].Vat;   // U 17
            // Example: box 1 VAT 1,500, box 7 VAT 300, boxes 8 and 9 at zero, memo output 50 and
            // memo input 20 give 1,500 - 300 + 50 - 20 = 1,230.
            f.Box[13].Vat = b6.Vat - b12.Vat + f.MemoOutVat - f.MemoInVat;   // single box 13
            // OutputVat less InputVat equals box 13: cc less ch is the non-recoverable box 9 VAT,
            // which box 9's own VAT carries negated inside box 12. Check I8 and the balance of the
            // settlement journal rely on this equality.
            f.OutputVat = f.Box[1].Vat + f.MemoOutVat + cc;
            f.InputVat = f.Box[7].Vat + f.MemoInVat + f.Box[8].Vat + ch;
            // U 5: portal view per box beside the recorded VAT.
            foreach (int no in new[] { 1, 7, 8 })
                f.Box[no].PortalVat = Money.R2(((f.Box[no].Amount - f.Box[no].Adjust) * rate) / 100m);
            // Boxes 1, 7 and 8 apply the rate to amount less adjustment. Box 9's recoverable VAT
            // nets to zero, so its portal VAT is the rate on the non-recoverable adjustment,
            // negated. Example: an adjustment of 1,000 at rate 15 gives -150.
            f.Box[9].PortalVat = -Money.R2((f.Box[9].Adjust * rate) / 100m);

            // Appends an issue that names each document once; a null document list adds the issue
            // with no documents.
            Action<string, int, bool, string, IEnumerable<int>> issue = (code, lvl, ovr, text, docs) => {
                var iss = new VatIssue { Code = code, Level = lvl, Overridable = ovr, Text = text };
                if (docs != null) iss.DocIds.AddRange(docs.Distinct());
                f.Issues.Add(iss);
            };
            // Level 2 marks a blocking issue. Close refuses a level 2 issue that is not
            // overridable and needs an override reason for an overridable one; level 1 prints as a
            // warning and level 0 as information.
            if (noReason.Count > 0) issue("ZERO_NO_REASON", 2, false, L.T("vr.iss.zeroNoReason", Money.F(f.ZeroNoReasonNet)), noReason);
            // Off-rate lines block the close only until an override reason is given.
            if (memo.Count > 0) issue("RATE", 2, true, L.T("vr.iss.rate", Money.F(rate),
                Money.F(f.MemoOutNet), Money.F(f.MemoOutVat), Money.F(f.MemoInNet), Money.F(f.MemoInVat)), memo);
            if (f.ImpliedJvNos.Count > 0) issue("JV_IMPLIED", 1, false, L.T("vr.iss.jvImplied",
                string.Join("، ", f.ImpliedJvNos.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray())), null);
            if (timingRisk.Count > 0) issue("CUS_BOUNDARY", 1, false, L.T("vr.iss.cusBoundary"), timingRisk);
            if (disposalDoc.Count > 0) issue("U2", 0, false, L.T("vr.iss.u2"), disposalDoc);
            if (out4.Count > 0) issue("U4", 0, false, L.T("vr.iss.u4"), out4);
            if (f.NonDedNet != 0 || f.NonDedVat != 0) issue("U7", 0, false, L.T("vr.iss.u7", Money.F(f.NonDedNet), Money.F(f.NonDedVat)), noDed);
            // Each gap from PurchaseEvidence carries a document id and a VAT amount; their count
            // and total VAT go into the issue and into the box 7 note.
            List<EvidenceGap> gaps = PurchaseEvidence.Gaps(Db, from, to);
            if (gaps.Count > 0) {
                issue("A49_EVIDENCE", 1, false, L.T("vr.iss.a49", gaps.Count, Money.F(gaps.Sum(g => g.Vat))), gaps.Select(g => g.Id));
                f.Box[7].Notes.Add(L.T("vr.note.a49", Money.F(gaps.Sum(g => g.Vat))));   // printed on the deduction row itself
            }
            // Only non-recoverable box 9 imports make box 9's VAT non-zero, so U8 shows that tax
            // as a positive figure.
            if (f.Box[9].Vat != 0) issue("U8", 0, false, L.T("vr.iss.u8", Money.F(-f.Box[9].Vat)), null);
            if (f.Box[8].Adjust != 0) issue("U10", 0, false, L.T("vr.iss.u10"), null);
            if (f.Box[9].Amount != 0) issue("U12", 0, false, L.T("vr.iss.u12"), null);
            // Out-of-scope supplies are kept in sight (rule 3).
            if (f.OutOfScopeSales != 0 || f.OutOfScopePurchases != 0)
                issue("OUT_OF_SCOPE", 0, false, L.T("vr.iss.outOfScope", Money.F(f.OutOfScopeSales), Money.F(f.OutOfScopePurchases)), null);
            // Names the boxes 1-12 whose amount or adjustment came out negative.
            var oddBoxes = new List<string>();
            // Negative sums arise from returns, cancellations or reversals of earlier periods.
            for (int bx = 1; bx <= 12; bx++) if (f.Box[bx].Amount < 0 || f.Box[bx].Adjust < 0) oddBoxes.Add(bx.ToString(CultureInfo.InvariantCulture));
            if (oddBoxes.Count > 0) issue("U9", 1, false, L.T("vr.iss.negative", string.Join("، ", oddBoxes.ToArray())), null);
            // Rounding (U 6): a remainder within the tolerance is noted; a bigger one is
            // a warning with the documents whose VAT is off the rate.
            decimal r6 = f.Box[1].Diff + f.Box[7].Diff + f.Box[8].Diff;
            // The tolerance grows by 0.05 for each started hundred documents in boxes 1 and 7,
            // using integer division and a floor of one hundred. Example: 250 documents give (250
            // + 99) / 100 = 3, so 0.15; none gives 0.05.
            decimal rmax = 0.05m * Math.Max(1, (perDocVat.Count + 99) / 100);   // U 15 tolerance
            if (r6 != 0) {
                // Documents whose own VAT lies more than 0.05 from their net at the company rate
                // are attached to the warning.
                List<int> dd = perDocVat.Where(kv => Math.Abs(kv.Value[1] - Money.R2(kv.Value[0] * rate / 100m)) > 0.05m).Select(kv => kv.Key).ToList();
                if (Math.Abs(r6) <= rmax) issue("U6", 0, false, L.T("vr.iss.rounding", Money.F(r6)), null);
                else issue("U6", 1, false, L.T("vr.iss.roundingBig", Money.F(r6)), dd);
            }
            // The upper bound on the issue timestamp is the start of the day after the range, so
            // an invoice issued at any time on the last day counts as inside. The != keeps
            // documents dated inside the range but issued outside it, or the reverse.
            var issued = Db.Query("SELECT d.Id AS Id, d.DocDate AS DD, i.IssuedAtLocal AS IA FROM IssuedInvoices i "
                + "INNER JOIN Documents d ON d.Id=i.DocumentId WHERE d.DocType IN ('SI','SR','SD') "
                + "AND ((d.DocDate>=? AND d.DocDate<=?) OR (i.IssuedAtLocal>=? AND i.IssuedAtLocal<?))",
                r => new { Id = Db.I(r, "Id"), DD = Db.T(r, "DD"), IA = Db.T(r, "IA") }, from, to, from, to.AddDays(1)).Where(x => (x.DD >= from && x.DD <= to) != (x.IA.Date >= from && x.IA.Date <= to)).Select(x => x.Id).ToList();   // a document dated in this period but issued outside it, or the other way round
            if (issued.Count > 0) issue("ISSUE_DATE", 0, false, L.T("vr.iss.issueDate"), issued);
            // Quarterly filers only: the standard and zero-rated sales of posted documents over
            // the twelve months ending at the period end, with returns negated. Above 40,000,000
            // an information issue is added.
            if (f.Kind == "Q") {
                decimal fortyM = Db.ScalarDec("SELECT SUM(IIF(d.DocType='SR',-l.NetAmount,l.NetAmount)) FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId "
                    + "WHERE d.Status=? AND d.DocType IN ('SI','SR','SD') "
                    + "AND (l.TaxCategory='S' OR l.TaxCategory='Z') "
                    + "AND d.DocDate>? AND d.DocDate<=?", "P", to.AddMonths(-12), to);
                if (fortyM > 40000000m) issue("FORTY_M", 0, false, L.T("vr.iss.fortyM", Money.F(fortyM)), null);
            }
            // U1 and SCOPE are added on every computation; RATE15 warns whenever the company rate
            // is not 15.
            issue("U1", 0, false, L.T("vr.iss.u1"), null);
            if (rate != 15m) issue("RATE15", 1, false, L.T("vr.iss.rate15", Money.F(rate)), null);
            issue("SCOPE", 0, false, L.T("vr.scope"), null);

            // Print notes
            if (f.ImpliedJvNos.Count > 0) {
                f.Box[1].Notes.Add(L.T("vr.note.implied"));
                f.Box[7].Notes.Add(L.T("vr.note.implied"));
            }
            if (disposalDoc.Count > 0) f.Box[1].Notes.Add(L.T("vr.iss.u2"));
            if (out4.Count > 0) f.Box[3].Notes.Add(L.T("vr.iss.u4"));
            if (f.NonDedNet != 0) f.Box[7].Notes.Add(L.T("vr.nonDed", Money.F(f.NonDedNet), Money.F(f.NonDedVat)));
            if (f.Box[8].Adjust != 0) f.Box[8].Notes.Add(L.T("vr.iss.u10"));
            if (f.Box[9].Vat != 0) f.Box[9].Notes.Add(L.T("vr.iss.u8", Money.F(-f.Box[9].Vat)));
            // Boxes 3 and 4 carry this note whatever their content.
            f.Box[3].Notes.Add(L.T("vr.note.oneReason"));
            f.Box[4].Notes.Add(L.T("vr.note.oneReason"));
            // Reconciliation checks I1-I5
            decimal i1 = Convert.ToDecimal(repv.VatSummaryCore(from, to).Totals[2]);
            decimal r13 = f.Box[13].Vat;
            // Equality is exact. The I1 and I2 texts also show CustomsTiming when it is not zero.
            Func<decimal, decimal, string, string, VatCheck> chk = (exp, act, id, label) => new VatCheck {
                Id = id, Expected = exp, Actual = act, Ok = exp == act,
                Text = L.T(label) + ": " + Money.F(act) + (exp == act ? "  ✓" : "  ≠ " + Money.F(exp))
                       + (f.CustomsTiming != 0 && (id == "I1" || id == "I2") ? "  " + L.T("vr.chk.timing", Money.F(f.CustomsTiming)) : "")
            };
            // Adding CustomsTiming moves box 8 VAT from its key date back to the document date
            // before the comparison: with the -300 of the customs example, the compared figure is
            // box 13 less 300.
            f.Checks.Add(chk(i1, r13 + f.CustomsTiming, "I1", "vr.chk.I1"));
            // uniNet less uniVat is the journal net VAT plus the document net VAT (credit less
            // debit on the two VAT accounts for sales, purchases and VAT-bearing bank charges),
            // the ledger's own figure for box 13.
            decimal uniNet = jvv.Out - jvv.In;
            decimal uniVat = Db.ScalarDec("SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId "
                + "WHERE (j.AccountId=? OR j.AccountId=?) AND (d.DocType IN ('SI','SR','SD','PI','PR') OR d.Id IN (SELECT b.DocumentId FROM BankCharges b WHERE b.FeeVat<>0)) "
                + "AND j.EntryDate>=? AND j.EntryDate<=?", outAcc, inAcc, from, to);
            decimal uniDiff = uniNet - uniVat;
            var i2 = chk(uniDiff, r13 + f.CustomsTiming, "I2", "vr.chk.I2");
            f.Checks.Add(i2);
            // A ledger mismatch blocks the close unless it is overridden.
            if (!i2.Ok) issue("I2", 2, true, L.T("vr.iss.ledger", Money.F(uniDiff), Money.F(r13 + f.CustomsTiming)), null);
            // Stored on the return only when Close needed an override; Lifecycle then lists the
            // non-zero stored differences of earlier returns as LEDGER_OLD.
            f.LedgerDiff = uniDiff - (r13 + f.CustomsTiming);
            // I3 compares the net of the sales register (less advance deductions,
            // plus those cancelled in the period) with the return's sales basis:
            // box 6 less its adjustments and the journal part, plus out-of-scope,
            // zero-rated without a reason and memo sales.
            decimal regSI = RegisterNet("'SI','SR','SD'", from, to)
                            - Db.ScalarDec("SELECT SUM(IIF(d.DocType='SR',-a.NetAmount,a.NetAmount)) FROM DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId WHERE (d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", live)
                            + Db.ScalarDec("SELECT SUM(IIF(d.DocType='SR',-a.NetAmount,a.NetAmount)) FROM DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId WHERE d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", gone);
            // The return side of I3: box 6 amount less adjustment, minus the journal bases in jo,
            // plus the sales kept out of the boxes (out-of-scope, zero-rated without a reason, and
            // memo).
            decimal rI3 = b6.Amount - b6.Adjust - jo + f.OutOfScopeSales + f.ZeroNoReasonNet + f.MemoOutNet;
            f.Checks.Add(chk(regSI, rI3, "I3", "vr.chk.I3"));
            // I4: VAT of the period's sales documents = VAT of their issued invoices.
            var cusld = Db.Query("SELECT d.Id AS Id, d.DocType AS T, d.VatTotal AS DV, i.VatTotal AS IV, i.DocumentId AS II "
                + "FROM Documents d LEFT JOIN IssuedInvoices i ON i.DocumentId=d.Id "
                + "WHERE d.DocType IN ('SI','SR','SD') AND (d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?",
                r => new { Id = Db.I(r, "Id"), S = Db.S(r, "T") == "SR" ? -1m : 1m,
                    DV = Db.D(r, "DV"), IV = Db.D(r, "IV"), Has = r["II"] != DBNull.Value }, live);
            // Sales documents of the period without an issued invoice are listed; I4 compares only
            // the documents that have one, with returns negated on both sides.
            List<int> notIssued = cusld.Where(x => !x.Has).Select(x => x.Id).ToList();
            f.Checks.Add(chk(cusld.Where(x => x.Has).Sum(x => x.S * x.DV), cusld.Where(x => x.Has).Sum(x => x.S * x.IV), "I4", "vr.chk.I4"));
            if (notIssued.Count > 0) issue("NOT_ISSUED", 0, false, L.T("vr.iss.notIssued", notIssued.Count), notIssued);
            // I5 compares the purchase register with bank charges and import bases
            // against the return's purchase basis (box 12 less adjustments and the
            // journal part, plus non-deductible, out-of-scope and memo purchases).
            decimal rI5 = RegisterNet("'PI','PR'", from, to) + chargeDefs.Sum(x => x.N) + cw;
            // The return side of I5: box 12 amount less adjustment, with the non-recoverable
            // import adjustments of boxes 8 and 9 added back, less the journal bases, plus
            // purchases kept out of the boxes. The last term swaps the key-date import bases (box
            // 8 and 9 amounts) for document-date ones (cw).
            decimal rI5b = b12.Amount - b12.Adjust + f.Box[8].Adjust + f.Box[9].Adjust - jp + f.NonDedNet + f.OutOfScopePurchases
                           + f.MemoInNet + (cw - f.Box[8].Amount - f.Box[9].Amount);
            f.Checks.Add(chk(rI5, rI5b, "I5", "vr.chk.I5"));
            return f;
        }
        /// <summary>Net of a document register: posted and cancelled documents of the
        /// period less those cancelled in it.</summary>
        private decimal RegisterNet(string types, DateTime from, DateTime to) {
            // The type list is inserted into the SQL as text, so callers pass quoted literals.
            // Imports are left out as in ComputeCore, and SR and PR lines are negated.
            string sel = "SELECT SUM(IIF(d.DocType='SR' OR d.DocType='PR',-l.NetAmount,l.NetAmount)) FROM DocLines l "
                + "INNER JOIN Documents d ON d.Id=l.DocumentId WHERE d.DocType IN (" + types + ") AND (d.ImportVat IS NULL OR d.ImportVat='') AND ";
            // The same split as in ComputeCore: P and C documents dated in the range, less C
            // documents cancelled in it.
            decimal live = Db.ScalarDec(sel + "(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", "P", "C", from, to);
            return live - Db.ScalarDec(sel + "d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", "C", from, to);
        }
        /// <summary>VatBase and VatBox of every line of the given documents, keyed
        /// "documentId:lineNum".</summary>
        private Dictionary<string, decimal?[]> JvLines(List<int> ids) {
            // Ids are sent in batches of 400 per IN list, formatted with the invariant culture.
            var res = new Dictionary<string, decimal?[]>();
            for (int o = 0; o < ids.Count; o += 400) {
                string inq = string.Join(",", ids.Skip(o).Take(400).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray());
                foreach (var x in Db.Query("SELECT DocumentId, LineNum, VatBase, VatBox FROM DocLines WHERE DocumentId IN (" + inq + ")",
                    r => new { K = Db.I(r, "DocumentId") + ":" + Db.I(r, "LineNum"), B = r["VatBase"] == DBNull.Value ? (decimal?)null : Db.D(r, "VatBase"), X = Db.NI(r, "VatBox") }))
                    res[x.K] = new decimal?[] { x.B, x.X.HasValue ? (decimal?)x.X.Value : null };
            }
            return res;
        }
        /// <summary>
        /// True when the date lies fewer than five days from either end of its period as PeriodOf
        /// finds it. Example: in a January-March quarter, 27 March is 4 days from the end and
        /// counts; 26 March is 5 days away and does not.
        /// </summary>
        private bool NearBoundary(DateTime d) { DateTime[] p = PeriodOf(d.Date); return (d.Date - p[0]).TotalDays < 5 || (p[1] - d.Date).TotalDays < 5; }
        private static VatReturnRecord Map(IDataRecord r) {
            return new VatReturnRecord {
                Id = Db.I(r, "Id"), From = Db.T(r, "PeriodFrom").Date, To = Db.T(r, "PeriodTo").Date,
                Kind = Db.S(r, "PeriodKind"), Status = Db.S(r, "Status"), NeedsReclose = Db.B(r, "NeedsReclose"),
                SnapshotJson = Db.S(r, "SnapshotJson"), SnapshotHash = Db.S(r, "SnapshotHash"),
                OutputVat = Db.D(r, "OutputVat"), InputVat = Db.D(r, "InputVat"), Box13 = Db.D(r, "Box13"),
                Box14 = Db.D(r, "Box14"), Box15 = Db.D(r, "Box15"), Box16 = Db.D(r, "Box16"),
                CreditChoice = Db.S(r, "CreditChoice"), RefundRequestedOn = Db.NT(r, "RefundRequestedOn"),
                SettlementDocId = Db.NI(r, "SettlementDocId"), ZatcaRef = Db.S(r, "ZatcaRef"),
                FiledDate = Db.NT(r, "FiledDate"), OpeningCredit = Db.D(r, "OpeningCredit"),
                OpeningReason = Db.S(r, "OpeningReason"), Box15Reason = Db.S(r, "Box15Reason"),
                ClosedAt = Db.NT(r, "ClosedAt"), OverrideReason = Db.S(r, "OverrideReason"),
                ReopenReason = Db.S(r, "ReopenReason"), Box15Booked = Db.D(r, "Box15Booked"),
                AmendedNet = Db.D(r, "AmendedNet"), LedgerDiff = Db.D(r, "LedgerDiff"),
                Paid = Db.D(r, "Paid"), Refunded = Db.D(r, "Refunded")
            };
        }
        /// <summary>
        /// Active returns get a status derived from their amounts, replacing the stored Status.
        /// Example: a box 16 of 1,000 with 600 paid is Filed or Closed, and with 1,000 paid it is
        /// Paid. A credit carried forward never becomes Refunded, since that needs the Refund
        /// choice.
        /// </summary>
        private static VatReturnRecord Effective(VatReturnRecord r) {
            if (r == null || !r.Active) return r;
            r.Status = r.Box16 > 0 && r.Paid >= r.Box16 ? "Paid"
                : r.Box16 < 0 && r.CreditChoice == "Refund" && r.Refunded >= -r.Box16 ? "Refunded"
                : r.Filed ? "Filed" : "Closed";
            return r;
        }
        private VatReturnRecord One(string where, params object[] args) {
            // The single-row read includes the real snapshot JSON, which FromSnapshot and the hash
            // check need.
            var xs = Db.Query<VatReturnRecord>("SELECT " + Cols.Replace("'' AS SnapshotJson", "v.SnapshotJson")
                + " FROM VatReturns v WHERE " + where, Map, args);
            return xs.Count == 0 ? null : Effective(xs[0]);
        }
        public VatReturnRecord Get(int id) { return One("v.Id=?", id); }
        /// <summary>
        /// Active returns are found by ActiveKey, the period start as yyyyMMdd. Reopen clears it,
        /// so a reopened row is no longer found here.
        /// </summary>
        public VatReturnRecord ActiveFor(DateTime from) { return One("v.ActiveKey=?", Key(from.Date)); }
        /// <summary>
        /// Every return, reopened ones included, newest period first.
        /// </summary>
        public List<VatReturnRecord> List() {
            _s.Demand("vat.return.view");
            return Db.Query<VatReturnRecord>("SELECT " + Cols + " FROM VatReturns v ORDER BY v.PeriodFrom DESC, v.Id DESC", Map).Select(Effective).ToList();
        }
        private List<VatReturnRecord> ActiveList() {
            // Ordered by period start, so the last element found by Lifecycle and
            // SetPeriodSettings is the latest period.
            return Db.Query<VatReturnRecord>("SELECT " + Cols + " FROM VatReturns v WHERE v.ActiveKey IS NOT NULL ORDER BY v.PeriodFrom", Map).Select(Effective).ToList();
        }

        /// <summary>Row lock that serializes concurrent changes to the returns.</summary>
        private void Lock() {
            // The UPDATE affects no row only when the setting does not exist yet; the row is then
            // created with "0".
            if (Db.Execute("UPDATE Settings SET SVal=? WHERE SKey='vat.closeLock'",
                DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture)) == 0)
                CompanyService.SetSetting(Db, "vat.closeLock", "0");
        }

        private List<VatCorrection> Corrections(string where, params object[] args) {
            // Reads corrections under the caller's WHERE clause, oldest first.
            return Db.Query<VatCorrection>("SELECT * FROM VatReturnCorrections WHERE " + where + " ORDER BY Id", r => new VatCorrection {
                Id = Db.I(r, "Id"), ReturnId = Db.NI(r, "ReturnId"),
                ForFrom = Db.T(r, "ForPeriodFrom").Date, ForTo = Db.T(r, "ForPeriodTo").Date,
                OutputDiff = Db.D(r, "OutputDiff"), InputDiff = Db.D(r, "InputDiff"),
                Reason = Db.S(r, "Reason"), DiscoveredOn = Db.T(r, "DiscoveredOn").Date,
                Source = Db.S(r, "Source"), ContraAccountId = Db.NI(r, "ContraAccountId")
            }, args);
        }
        public List<VatCorrection> PendingCorrections() {
            // Corrections not yet absorbed by a return, excluding rejected ones; amended records
            // stay in the list.
            return Corrections("ReturnId IS NULL AND Source<>?", "Rejected");
        }
        /// <summary>box 14 = the net of the pending entries other than amended returns.</summary>
        private static decimal Box14Of(IEnumerable<VatCorrection> l) {
            return l.Where(c => c.Source != "Amended").Sum(c => c.Net);
        }
        // —— Close / re-close / box 14-15-16 ——

        private void Lifecycle(VatReturnFigures f, VatCloseRequest q) {
            List<VatReturnRecord> active = ActiveList();
            // Relies on ActiveList's start-date order to pick the latest return ending before this
            // period.
            VatReturnRecord prev = active.LastOrDefault(r => r.To < f.From);
            f.FirstReturn = active.Count == 0;
            f.Corrections = PendingCorrections();
            // Box 14 comes from every pending correction except amended records.
            f.Box[14].Vat = Box14Of(f.Corrections);
            // Box 15: the credit carried from the directly preceding closed return,
            // overridden explicitly when asked, never silently.
            decimal b15 = prev != null && prev.To == f.From.AddDays(-1) && prev.CreditChoice == "Carry" && prev.Box16 < 0
                ? prev.Box16 : 0;
            // On the first return an opening credit replaces the history: 500 becomes -500,
            // whatever sign it arrives with.
            if (q != null && q.OpeningCredit.HasValue && f.FirstReturn) b15 = -Math.Abs(q.OpeningCredit.Value); // opening credit instead of history (U 19)
            // Box15Computed is what box 15 would be without an override; Close books only the
            // difference from it.
            f.Box15Computed = b15;
            // An opening credit is booked in full; Box15Overridden stays false.
            if (q != null && q.OpeningCredit.HasValue && f.FirstReturn) f.Box15Computed = 0;
            // An explicit override is applied last, so it wins over both the carried credit and
            // the opening credit.
            if (q != null && q.Box15Override.HasValue) { b15 = q.Box15Override.Value; f.Box15Overridden = true; }
            f.Box[15].Vat = b15;
            // Example: box 13 of 1,230, box 14 of -200 and box 15 of -500 give a box 16 of 530, an
            // amount due. A negative box 16 is a credit, for which Close needs a Carry or Refund
            // choice.
            f.Box[16].Vat = f.Box[13].Vat + f.Box[14].Vat + f.Box[15].Vat;

            int pos = 0;
            // Lifecycle's issues go to the front in the order found, ahead of ComputeCore's
            // issues.
            Action<string, int, bool, string> issue = (code, lvl, ovr, text) => f.Issues.Insert(pos++, new VatIssue { Code = code, Level = lvl, Overridable = ovr, Text = text });
            // The range must match a whole period from PeriodOf, including a recorded one.
            DateTime[] pd = PeriodOf(f.From);
            if (pd[0] != f.From || pd[1] != f.To)
                issue("PERIOD", 2, false, L.T("vr.iss.period", P(pd[0], pd[1])));
            // A period that ends today or later is not over and cannot be closed.
            if (f.To >= DateTime.Today) issue("NOT_OVER", 2, false, L.T("vr.iss.notOver", Money.Dt(f.To)));
            // Only one ordering issue is added: overlap first, then a period before the first
            // return, then a gap after the previous return.
            if (active.Any(r => r.From <= f.To && r.To >= f.From))
                issue("CLOSED", 2, false, L.T("vr.iss.overlap"));
            else if (active.Count > 0 && prev == null)
                issue("ORDER", 2, false, L.T("vr.iss.beforeFirst", Money.Dt(active[0].From)));
            else if (active.Count > 0 && prev.To != f.From.AddDays(-1))
                issue("ORDER", 2, false, L.T("vr.iss.order", Money.Dt(prev.To.AddDays(1))));
            // A directly preceding return flagged for re-closure blocks this one.
            if (prev != null && prev.To == f.From.AddDays(-1) && prev.NeedsReclose)
                issue("PREV_RECLOSE", 2, false, L.T("vr.iss.prevReclose", P(prev.From, prev.To)));
            // A posted year close dated on or after the period end blocks the close.
            if (FiscalYearClosed(f.To)) issue("FISCAL", 2, false, L.T("vr.iss.fiscal"));
            foreach (VatCorrection c in f.Corrections) {
                // Every pending correction is validated again; one that targets this period or a
                // later one cannot be absorbed here.
                string why = CorrectionProblem(c);
                if (why == null && c.ForTo >= f.From) why = L.T("err.vr.corrLater", P(c.ForFrom, c.ForTo));
                if (why != null) issue("CORR", 2, false, why);
            }
            if (Math.Abs(f.Box[14].Vat) > CorrectionLimit)
                issue("BOX14", 2, true, L.T("vr.iss.box14", Money.F(f.Box[14].Vat)));
            // Corrections discovered outside this period give warnings, not blocks.
            foreach (VatCorrection c in f.Corrections.Where(c => c.Source != "Amended" && (c.DiscoveredOn < f.From || c.DiscoveredOn > f.To)))
                f.Issues.Add(new VatIssue { Code = "DISCOVERED", Level = 1, Text = L.T("vr.iss.discovered", P(c.ForFrom, c.ForTo), Money.Dt(c.DiscoveredOn)) });
            foreach (VatCorrection c in f.Corrections.Where(c => c.Source == "Amended"))   // U 13 keeps it visible
                f.Issues.Add(new VatIssue { Code = "AMENDED", Level = 0, Text = L.T("vr.iss.amended", P(c.ForFrom, c.ForTo), Money.F(c.Net)) });
            // Ledger differences accepted on earlier returns stay visible.
            foreach (VatReturnRecord c in active.Where(r => r.LedgerDiff != 0 && r.To < f.From))
                f.Issues.Add(new VatIssue { Code = "LEDGER_OLD", Level = 1, Text = L.T("vr.iss.ledgerOld", P(c.From, c.To), Money.F(c.LedgerDiff)) });
            // When several corrections are pending, U13 shows the sum of the positive nets.
            if (f.Corrections.Count > 1) f.Issues.Add(new VatIssue { Code = "U13", Level = 0, Text = L.T("vr.iss.u13", Money.F(f.Corrections.Where(c => c.Net > 0).Sum(c => c.Net))) });
            // I7 / I9
            decimal expB15 = prev != null && prev.To == f.From.AddDays(-1) && prev.CreditChoice == "Carry" && prev.Box16 < 0 ? prev.Box16 : 0;
            // I7 passes for a first return whatever box 15 holds. Otherwise box 15 must equal the
            // carried credit, so an override shows as a failed check with its note.
            f.Checks.Add(new VatCheck { Id = "I7", Expected = expB15, Actual = b15, Ok = expB15 == b15 || f.FirstReturn,
                Text = L.T("vr.chk.I7") + ": " + Money.F(b15) + (expB15 == b15 || f.FirstReturn ? "  ✓" : "  ≠ " + Money.F(expB15))
                       + (f.Box15Overridden ? "  " + L.T("vr.chk.overridden") : "") });
            f.Checks.Add(new VatCheck { Id = "I9", Ok = !f.Issues.Any(i => i.Code == "CORR"), Text = L.T("vr.chk.I9") + (f.Issues.Any(i => i.Code == "CORR") ? "  ≠" : "  ✓") });
            // Suggestions are attached only to a preview, not during Close.
            if (q == null) f.Suggestions = Suggestions();
        }
        private bool FiscalYearClosed(DateTime to) {
            // A posted YC document dated on or after the given date counts as a closed fiscal
            // year.
            return Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE DocType='YC' AND Status=? AND DocDate>=?", "P", to.Date) > 0;
        }
        // I6/I10 state a result, not a condition: no issue row — the verdict is in Ok
        // and Text.
        private void AddClosedChecks(VatReturnFigures f, VatReturnRecord rec) {
            object vd = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "VAT_DUE");
            // The liability is taken as credit less debit on VAT_DUE, and as 0 when that account
            // does not exist.
            decimal liab = vd == null || vd is DBNull ? 0 : -Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=?", Convert.ToInt32(vd));
            List<VatReturnRecord> all = ActiveList();
            // The expected liability over all active returns: boxes 13 and 14 booked by each
            // settlement, box 15 only as Box15Booked, amended corrections as AmendedNet, less
            // payments, plus refunds.
            decimal expLiab = all.Sum(r => r.Box13 + r.Box14 + r.Box15Booked + r.AmendedNet - r.Paid + r.Refunded);
            decimal opening = all.Sum(r => r.OpeningCredit);
            f.Checks.Add(new VatCheck { Id = "I6", Expected = expLiab, Actual = liab, Ok = expLiab == liab,
                Text = L.T("vr.chk.I6") + ": " + Money.F(liab) + (expLiab == liab ? "  ✓" : "  ≠ " + Money.F(expLiab))
                       + (opening != 0 ? "  " + L.T("vr.chk.opening", Money.F(opening)) : "") });
            AccountService acs = new AccountService(_s);
            decimal outBal = Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?",
                acs.BySystemKey("VAT_OUT").Id, rec.To);
            // The sum of the VAT_OUT and VAT_IN balances up to the period end, negated; zero means
            // the settlements cleared both accounts.
            decimal inn = -(outBal + Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?",
                acs.BySystemKey("VAT_IN").Id, rec.To));
            f.Checks.Add(new VatCheck { Id = "I10", Expected = 0, Actual = inn, Ok = inn == 0,
                Text = L.T("vr.chk.I10", Money.Dt(rec.To)) + ": " + Money.F(inn) + (inn == 0 ? "  ✓" : "  " + L.T("vr.chk.I10items")) });
        }
        /// <summary>
        /// One grouped row for ComputeCore: a document's net and VAT for one category and rate, or
        /// one advance deduction, or one bank-charge document.
        /// </summary>
        internal sealed class Ln {
            public int Id;
            public string T, ZR, K;                // type, held zero-rated reason, tax category
            public DateTime DD;
            public DateTime? SD;                // source date (returns only)
            public decimal R;                    // rate
            /// <summary>
            /// Net and VAT as queried, already negated for cancellations and for live advance
            /// deductions; the return sign is applied later.
            /// </summary>
            public decimal N, V;
            /// <summary>
            /// NR marks a non-recoverable line, Cancel a row from a cancel-date query, and Adv an
            /// advance deduction.
            /// </summary>
            public bool NR, Cancel, Adv;
        }
        // —— Snapshot / hash / figure freeze ——
        private static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        private static DateTime FromIso(string s) { return DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A serialisable copy of VatReturnFigures, stored as the return's JSON snapshot, with its
        /// dates held as ISO strings.
        /// </summary>
        private sealed class Snap {
            public string From, To, Kind;
            public decimal[][] B;              // box 1..16 amount/adjust/vat/portal vat; [0] unused
            public List<List<int>> Docs;        // per box: contributing document ids
            public decimal MemoOutNet, MemoOutVat, MemoInNet, MemoInVat, NonDedNet, NonDedVat;
            public decimal OutOfScopeSales, OutOfScopePurchases, ZeroNoReasonNet;
            public decimal OutputVat, InputVat, CustomsTiming;
            public List<int> ImpliedJvNos;
            public List<string[]> Issues, Checks, Corrections;   // [code,level,overridable,text,docIds]/[id,ok,text]/[id,from,to,out,in,src,reason]
            public string OverrideReason;
        }
        /// <summary>
        /// The string returned is stored and hashed exactly as it is, so the hash check in Figures
        /// compares against these same characters.
        /// </summary>
        private static string SnapshotOf(VatReturnFigures f, string overrideReason) {
            var s = new Snap { From = Iso(f.From), To = Iso(f.To), Kind = f.Kind, B = new decimal[17][], Docs = new List<List<int>>(),
                MemoOutNet = f.MemoOutNet, MemoOutVat = f.MemoOutVat, MemoInNet = f.MemoInNet, MemoInVat = f.MemoInVat,
                NonDedNet = f.NonDedNet, NonDedVat = f.NonDedVat, OutOfScopeSales = f.OutOfScopeSales,
                OutOfScopePurchases = f.OutOfScopePurchases, ZeroNoReasonNet = f.ZeroNoReasonNet,
                OutputVat = f.OutputVat, InputVat = f.InputVat, CustomsTiming = f.CustomsTiming,
                ImpliedJvNos = f.ImpliedJvNos, OverrideReason = overrideReason ?? "",
                Issues = f.Issues.Select(i => new[] { i.Code, i.Level.ToString(CultureInfo.InvariantCulture), i.Overridable ? "1" : "0", i.Text, string.Join(",", i.DocIds.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()) }).ToList(),
                Checks = f.Checks.Select(c => new[] { c.Id, c.Ok ? "1" : "0", c.Text }).ToList(),
                Corrections = f.Corrections.Select(c => new[] { c.Id.ToString(CultureInfo.InvariantCulture),
                    Iso(c.ForFrom), Iso(c.ForTo), Money.F(c.OutputDiff), Money.F(c.InputDiff), c.Source, c.Reason }).ToList() };
            // Index 0 gets an empty four-slot row so that B is indexed by box number.
            s.B[0] = new decimal[4];
            s.Docs.Add(new List<int>());   // index 0 unused; keeps Docs parallel to Box
            for (int b = 1; b <= 16; b++) {
                VatBoxRow r = f.Box[b];
                // Each box keeps amount, adjustment, VAT and portal VAT, the order in which
                // FromSnapshot reads them back.
                s.B[b] = new[] { r.Amount, r.Adjust, r.Vat, r.PortalVat };
                s.Docs.Add(r.DocIds);
            }
            // MaxJsonLength is raised to the maximum so that large document lists serialise.
            return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(s);
        }
        private VatReturnFigures FromSnapshot(VatReturnRecord rec) {
            // Deserialises with the same serializer settings that SnapshotOf uses.
            var s = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Snap>(rec.SnapshotJson);
            var f = new VatReturnFigures { From = FromIso(s.From), To = FromIso(s.To), Kind = s.Kind, Record = rec,
                MemoOutNet = s.MemoOutNet, MemoOutVat = s.MemoOutVat, MemoInNet = s.MemoInNet, MemoInVat = s.MemoInVat,
                NonDedNet = s.NonDedNet, NonDedVat = s.NonDedVat, OutOfScopeSales = s.OutOfScopeSales, OutOfScopePurchases = s.OutOfScopePurchases,
                ZeroNoReasonNet = s.ZeroNoReasonNet, OutputVat = s.OutputVat, InputVat = s.InputVat, CustomsTiming = s.CustomsTiming,
                ImpliedJvNos = s.ImpliedJvNos ?? new List<int>() };
            // The deadline is derived again rather than stored.
            f.Deadline = Deadline(f.To);
            for (int b = 1; b <= 16; b++) {
                VatBoxRow r = f.Box[b];
                r.Amount = s.B[b][0]; r.Adjust = s.B[b][1]; r.Vat = s.B[b][2]; r.PortalVat = s.B[b][3];
                // A missing or short Docs list leaves that box's DocIds as constructed.
                if (s.Docs != null && s.Docs.Count > b && s.Docs[b] != null) r.DocIds = s.Docs[b];
            }
            foreach (string[] i in s.Issues ?? new List<string[]>()) {
                var iss = new VatIssue { Code = i[0], Level = int.Parse(i[1], CultureInfo.InvariantCulture), Overridable = i[2] == "1", Text = i[3] };
                // Document ids come back from their comma-joined text; an empty field means no
                // ids.
                if (i.Length > 4 && i[4] != "") iss.DocIds.AddRange(i[4].Split(',').Select(v => int.Parse(v, CultureInfo.InvariantCulture)));
                f.Issues.Add(iss);
            }
            // Checks keep only their id, result and text; Expected and Actual are not in the
            // snapshot.
            foreach (string[] c in s.Checks ?? new List<string[]>()) f.Checks.Add(new VatCheck { Id = c[0], Ok = c[1] == "1", Text = c[2] });
            // Corrections are read from the table by the return's id, not from the text copy in
            // the snapshot.
            f.Corrections = Corrections("ReturnId=?", rec.Id);   // the corrections absorbed by this return
            return f;
        }
        internal static string Sha256(string s) {
            // Lowercase hex of the SHA-256 of the UTF-8 bytes; null hashes the same as the empty
            // string.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return string.Concat(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s ?? "")).Select(b => b.ToString("x2")).ToArray());
        }

        // —— Close ——
        public int Close(VatCloseRequest q) {
            // The permission and request checks run before the transaction opens.
            _s.Demand("vat.return.finalize");
            if (q == null) throw new ArgumentNullException("q");
            DateTime from = q.From.Date, to = q.To.Date;
            // Trimmed so that a blank reason counts as none.
            q.OverrideReason = (q.OverrideReason ?? "").Trim();
            if (q.OverrideReason != "" || q.Box15Override.HasValue) _s.Demand("vat.return.override");   // a blocking issue can never be overridden by someone without the override power
            if (q.Box15Override.HasValue && string.IsNullOrWhiteSpace(q.Box15Reason))
                throw new BusinessException(L.T("err.vr.box15Reason"));
            // An opening credit must be zero or positive and carry a reason; Lifecycle turns it
            // negative.
            if (q.OpeningCredit.HasValue) {
                if (q.OpeningCredit.Value < 0 || string.IsNullOrWhiteSpace(q.OpeningReason))
                    throw new BusinessException(L.T("err.vr.openingReason"));
            }
            return Db.InTransaction(() => {
                // Lock comes first, so the overlap check, the computation and the insert run
                // without another close in between.
                Lock();
                // Overlap with an active return is refused before anything is computed.
                if (ActiveList().Any(r => r.From <= to && r.To >= from))
                    throw new BusinessException(L.T("err.vr.alreadyClosed", P(from, to)));
                VatReturnFigures f = Figures(from, to, q);
                // The first blocking issue that cannot be overridden stops the close with its
                // text.
                VatIssue blocking = f.Issues.FirstOrDefault(i => i.Level == 2 && !i.Overridable);
                if (blocking != null) throw new BusinessException(blocking.Text);
                var onlyOverridable = f.Issues.Where(i => i.Level == 2 && i.Overridable).ToList();
                // All overridable blocking issues share the one override reason; their texts are
                // listed in the error.
                if (onlyOverridable.Count > 0 && q.OverrideReason == "")
                    throw new BusinessException(L.T("err.vr.needOverride", string.Join(" · ", onlyOverridable.Select(i => i.Text).ToArray())));
                if (q.OpeningCredit.HasValue && !f.FirstReturn)
                    throw new BusinessException(L.T("err.vr.openingOnlyFirst"));
                string choice = "";
                // A credit (negative box 16) needs Carry or Refund; a box 16 of zero or more
                // stores an empty choice.
                if (f.Box[16].Vat < 0) {
                    if (q.CreditChoice != "Carry" && q.CreditChoice != "Refund")
                        throw new BusinessException(L.T("err.vr.creditChoice", Money.F(-f.Box[16].Vat)));
                    choice = q.CreditChoice;
                }
                // The override reason goes into the snapshot only when an overridable issue
                // required it.
                string snap = SnapshotOf(f, onlyOverridable.Count > 0 ? q.OverrideReason : "");
                // Box 15 is booked in full for an opening credit, and otherwise only the part an
                // override adds. Example: a computed -400 overridden to -500 books -100, an
                // opening credit of 500 books -500, and no override books 0.
                decimal booked15 = q.OpeningCredit.HasValue && f.FirstReturn ? -Math.Abs(q.OpeningCredit.Value)
                    : (f.Box15Overridden ? f.Box[15].Vat - f.Box15Computed : 0);
                // The net of amended records, kept on the row for check I6.
                decimal amended = f.Corrections.Where(c => c.Source == "Amended").Sum(c => c.Net);
                DateTime? pnlLock = CompanyService.Load(Db).LockDate;
                // Booked box 15 and manual corrections post to accounts besides the three VAT
                // accounts, so a lock date on or after the period end refuses the close.
                if (pnlLock.HasValue && pnlLock.Value.Date >= to && (booked15 != 0
                    || f.Corrections.Any(c => c.Source == "Manual")))
                    throw new BusinessException(L.T("err.vr.lockedPnl", Money.Dt(pnlLock.Value)));
                // ActiveKey marks the row as the active return for its start date; LedgerDiff is
                // kept only for overridden closes.
                int retId = Db.Insert("VatReturns", new Row()
                    .Set("PeriodFrom", from).Set("PeriodTo", to).Set("PeriodKind", f.Kind)
                    .Set("Status", "Closed").Set("NeedsReclose", false).Set("ActiveKey", Key(from))
                    .Set("SnapshotJson", snap).Set("SnapshotHash", Sha256(snap))
                    .Set("OutputVat", f.OutputVat).Set("InputVat", f.InputVat)
                    .Set("Box13", f.Box[13].Vat).Set("Box14", f.Box[14].Vat).Set("Box15", f.Box[15].Vat).Set("Box16", f.Box[16].Vat)
                    .Set("Box15Booked", booked15).Set("AmendedNet", amended).Set("LedgerDiff", onlyOverridable.Count > 0 ? f.LedgerDiff : 0)
                    .Set("CreditChoice", choice)
                    .Set("RefundRequestedOn", choice == "Refund" ? (object)DateTime.Today : DBNull.Value)
                    .Set("ZatcaRef", "")
                    .Set("OpeningCredit", q.OpeningCredit.HasValue && f.FirstReturn ? Math.Abs(q.OpeningCredit.Value) : 0)
                    .Set("OpeningReason", Clip(q.OpeningReason))
                    .Set("Box15Reason", f.Box15Overridden ? Clip(q.Box15Reason) : "")
                    .Set("ClosedBy", _s.User.Id).Set("ClosedAt", DateTime.Now)
                    .Set("OverrideReason", onlyOverridable.Count > 0 ? Clip(q.OverrideReason) : "")
                    .Set("ReopenReason", "").Set("Notes", ""));
                // Posted inside the same transaction; 0 means there were no journal lines and no
                // document was created.
                int settleId = PostSettlement(f, booked15, q.OpeningCredit.HasValue && f.FirstReturn);
                DocumentService.Fail("vatReturnAfterVr");
                if (settleId > 0) Db.Execute("UPDATE VatReturns SET SettlementDocId=? WHERE Id=?", settleId, retId);
                foreach (VatCorrection c in f.Corrections)   // the rows, not the maybe-empty list: a racing tab's pending add must not be swept into this close
                    if (Db.Execute("UPDATE VatReturnCorrections SET ReturnId=? WHERE Id=? AND ReturnId IS NULL", retId, c.Id) != 1)
                        throw new BusinessException(L.T("err.vr.corrChanged"));
                new AuditService(Db).Log(_s.User, "vrClose", "VatReturn", retId, P(from, to)
                    + " box13=" + Money.F(f.Box[13].Vat) + " box16=" + Money.F(f.Box[16].Vat)
                    + (onlyOverridable.Count > 0 ? " override=" + q.OverrideReason : "")
                    + (f.Box15Overridden ? " box15=" + Money.F(f.Box[15].Vat) + " (" + q.Box15Reason + ")" : "")
                    + (q.OpeningCredit.HasValue ? " opening=" + Money.F(q.OpeningCredit.Value) + " (" + q.OpeningReason + ")" : ""));
                return retId;
            });
        }
        /// <summary>
        /// Trims and cuts to 255 characters; null becomes empty.
        /// </summary>
        private static string Clip(string s) { s = (s ?? "").Trim(); return s.Length <= 255 ? s : s.Substring(0, 255); }

        /// <summary>The settlement journal: clears output and input VAT against the VAT
        /// liability for box 13, and books box 15 overrides / opening credit and the
        /// corrections of boxes 14.</summary>
        private int PostSettlement(VatReturnFigures f, decimal booked15, bool opening) {
            AccountService a = new AccountService(_s);
            int accOut = a.BySystemKey("VAT_OUT").Id, accIn = a.BySystemKey("VAT_IN").Id, due = VatDueAccount();
            DocumentService ds = new DocumentService(_s) { SystemPosting = true, VatSettlement = true };
            Document d = ds.NewDraft("VR");
            d.DocDate = f.To;
            d.CostCenterId = null; d.ProjectId = null;
            // The settlement is firm-wide; its notes carry the return's period.
            d.Notes = L.T("vr.settleNotes", P(f.From, f.To));
            // A positive amount becomes a debit and a negative one a credit; zero adds no line.
            Action<int, decimal, string> line = (acc, debit, desc) => { if (debit != 0) d.Lines.Add(new DocLine { AccountId = acc, Debit = debit > 0 ? debit : 0, Credit = debit < 0 ? -debit : 0, Description = desc }); };
            // Example: output VAT 1,500, input VAT 300 and box 13 of 1,200 give Dr VAT_OUT 1,500,
            // Cr VAT_IN 300 and Cr liability 1,200, which balances because output less input
            // equals box 13.
            line(accOut, f.OutputVat, L.T("vr.line.out"));
            line(accIn, -f.InputVat, L.T("vr.line.in"));
            // One settlement, one VAT liability: boxes 14/15 move record and tax together.
            line(due, -f.Box[13].Vat, L.T("vr.line.due"));
            // Booked box 15 moves the liability and its contra alike: an opening credit of 500
            // (booked -500) debits the liability 500 and credits OPENING 500; an override posts
            // against the correction account instead.
            if (booked15 != 0) {
                string why = L.T(opening ? "vr.line.opening" : "vr.line.box15");
                line(due, -booked15, why);
                line(opening ? a.BySystemKey("OPENING").Id : CorrAccount(), booked15, why);
            }
            foreach (VatCorrection c in f.Corrections) {
                string why = L.T(c.Source == "Amended" ? "vr.line.amended" : "vr.line.corr", P(c.ForFrom, c.ForTo));
                // Auto and amended corrections adjust the VAT accounts directly, while manual ones
                // use their own contra or the correction account; each correction also moves the
                // liability by its net.
                if (c.Source == "Auto" || c.Source == "Amended") { line(accOut, c.OutputDiff, why); line(accIn, -c.InputDiff, why); }
                else line(c.ContraAccountId ?? CorrAccount(), c.Net, why);
                line(due, -c.Net, why);
            }
            return d.Lines.Count > 0 ? ds.SaveAndPost(d) : 0;
        }

        /// <summary>The VAT liability account: existing, or created automatically
        /// beside VAT Output.</summary>
        internal int VatDueAccount() {
            // An existing VAT_DUE account is used wherever it sits.
            object have = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "VAT_DUE");
            if (have != null && !(have is DBNull)) return Convert.ToInt32(have);   // the liability account carries one key, whatever its parent
            AccountService s = new AccountService(_s);
            // A new account goes under VAT_OUT's parent, or else under the liability group with
            // the lowest id.
            Account parent = s.Get(s.BySystemKey("VAT_OUT").ParentId
                                   ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "L"));
            return Db.Insert("Accounts", new Row().Set("Code", s.NextChildCode(parent.Id, 3)).Set("NameAr", "ضريبة القيمة المضافة المستحقة للهيئة")
                .Set("NameEn", "VAT payable to ZATCA").Set("ParentId", parent.Id).Set("AccLevel", parent.Level + 1)
                .Set("IsGroup", false).Set("Nature", "L").Set("SystemKey", "VAT_DUE").Set("IsActive", true).Set("Notes", ""));
        }
        /// <summary>Correction contra: configured, else auto-created beside purchase expenses.</summary>
        internal int CorrAccount() {
            int id;
            // A configured id counts only when it names an existing non-group account; otherwise
            // the VAT_CORR account is used or created.
            if (Int32.TryParse(CompanyService.GetSetting(Db, KeyCorrAccount, ""), out id) && Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=?", id, false) > 0) return id;
            object have = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "VAT_CORR");
            if (have != null && !(have is DBNull)) return Convert.ToInt32(have);   // same rule as VAT_DUE above
            AccountService s = new AccountService(_s);
            // Placed under PURCH_EXP's parent, or else under the group of nature X with the lowest
            // id.
            Account parent = s.Get(s.BySystemKey("PURCH_EXP").ParentId
                                   ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "X"));
            return Db.Insert("Accounts", new Row().Set("Code", s.NextChildCode(parent.Id, 3)).Set("NameAr", "تصحيحات ضريبية لفترات سابقة")
                .Set("NameEn", "VAT corrections of earlier periods").Set("ParentId", parent.Id).Set("AccLevel", parent.Level + 1)
                .Set("IsGroup", false).Set("Nature", "X").Set("SystemKey", "VAT_CORR")
                .Set("IsActive", true).Set("Notes", ""));
        }

        // —— Lifecycle: file / pay / refund / reopen / corrections ——
        public void RecordFiled(int id, DateTime filedOn, string zatcaRef) {
            _s.Demand("vat.return.finalize");
            VatReturnRecord r = Get(id);
            if (r == null || !r.Active) throw new BusinessException(L.T("err.vr.notActive"));
            if (r.Filed) throw new BusinessException(L.T("err.vr.alreadyFiled"));
            zatcaRef = (zatcaRef ?? "").Trim();
            if (zatcaRef == "" || zatcaRef.Length > 40) throw new BusinessException(L.T("err.vr.ref"));
            // The filing date must fall after the period end and not after today.
            if (filedOn.Date <= r.To || filedOn.Date > DateTime.Today)
                throw new BusinessException(L.T("err.vr.filedDate", Money.Dt(r.To)));
            bool stale = false;
            Db.InTransaction(() => {
                Lock();
                // Writes the row unchanged before re-reading it, so the read below follows this
                // transaction's own touch of the row.
                Db.Execute("UPDATE VatReturns SET Status=Status WHERE Id=?", id);
                VatReturnRecord r2 = Get(id);
                // Recomputes the figures under the lock and compares them with the stored ones, as
                // Figures does.
                VatReturnFigures f = ComputeCore(r.From, r.To);   // figure freeze at the filing moment
                if (r2 == null || !r2.Active || r2.Filed) throw new BusinessException(L.T("err.vr.notActive"));
                // On any difference the transaction ends without writes and stale is set; the
                // re-closure flag is written after the transaction.
                if (r2.NeedsReclose || f.OutputVat != r2.OutputVat || f.InputVat != r2.InputVat
                    || BoxesDiffer(f, FromSnapshot(r2))) { stale = true; return; }
                // The conditional update succeeds only on an active, unfiled row that is not
                // flagged; any other state reports re-closure.
                if (Db.Execute("UPDATE VatReturns SET FiledDate=?, ZatcaRef=?, FiledBy=? WHERE Id=? AND FiledDate IS NULL AND ActiveKey IS NOT NULL AND NeedsReclose=?",
                    filedOn.Date, zatcaRef, _s.User.Id, id, false) != 1)
                    throw new BusinessException(L.T("err.vr.needsReclose"));
                RefreshStatus(id);
                new AuditService(Db).Log(_s.User, "vrFile", "VatReturn", id, P(r.From, r.To) + " " + Money.Dt(filedOn) + " ref=" + zatcaRef);
            });
            if (stale) {
                // Written outside the transaction, after which the filing is refused.
                Db.Execute("UPDATE VatReturns SET NeedsReclose=? WHERE Id=?", true, id);
                throw new BusinessException(L.T("err.vr.needsReclose"));
            }
        }

        /// <summary>
        /// Pay and RecordRefund share Settle and differ only in the kind they pass.
        /// </summary>
        public int Pay(int id, decimal amount, int cashBankId, DateTime date) { return Settle(id, amount, cashBankId, date, "Pay"); }
        public int RecordRefund(int id, decimal amount, int cashBankId, DateTime date) { return Settle(id, amount, cashBankId, date, "Refund"); }
        private int Settle(int id, decimal amount, int cashBankId, DateTime date, string kind) {
            _s.Demand("vat.return.pay");
            return Db.InTransaction(() => {
                Lock();   // the remaining amount derives from the settlement documents, so two tabs must not pay off the same balance
                VatReturnRecord r = Get(id);
                if (r == null || !r.Active) throw new BusinessException(L.T("err.vr.notActive"));
                amount = Money.R2(amount);
                // The remaining balance: for Pay, box 16 less the amount paid; for Refund, the
                // credit less the amount refunded, or 0 without a refund choice. Example: a box 16
                // of 1,000 with 600 paid leaves 400, so 500 is refused and 400 is accepted.
                decimal left = kind == "Pay" ? r.Box16 - r.Paid : (r.CreditChoice == "Refund" ? -r.Box16 - r.Refunded : 0m);
                if (kind == "Pay" && r.Box16 <= 0) throw new BusinessException(L.T("err.vr.nothingDue"));
                if (kind == "Refund" && r.CreditChoice != "Refund") throw new BusinessException(L.T("err.vr.noRefund"));
                if (amount <= 0 || amount > left) throw new BusinessException(L.T("err.vr.amount", Money.F(left)));
                // A payment or refund must be dated after the period end.
                if (date.Date <= r.To) throw new BusinessException(L.T("err.vr.payDate", Money.Dt(r.To)));
                DocumentService ds = new DocumentService(_s) { SystemPosting = true };
                // A PV for a payment and an RV for a refund, each with one line on the liability
                // account: a debit for a payment and a credit for a refund.
                Document d = ds.NewDraft(kind == "Pay" ? "PV" : "RV");
                d.DocDate = date.Date; d.CashBankId = cashBankId; d.Notes = L.T(kind == "Pay" ? "vr.payNotes" : "vr.refundNotes", P(r.From, r.To), r.ZatcaRef ?? "");
                d.Lines.Add(new DocLine { AccountId = VatDueAccount(),
                    Debit = kind == "Pay" ? amount : 0, Credit = kind == "Pay" ? 0 : amount, Description = d.Notes });
                int id2 = ds.SaveAndPost(d);
                // The payment row links the voucher to the return; Paid and Refunded are summed
                // from these rows.
                Db.Insert("VatReturnPayments", new Row().Set("ReturnId", id).Set("DocumentId", id2).Set("Amount", amount)
                    .Set("Kind", kind).Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
                // Persists the status that Effective derives, such as Paid once the balance is
                // covered.
                RefreshStatus(id);
                new AuditService(Db).Log(_s.User, kind == "Pay" ? "vrPay" : "vrRefund", "VatReturn", id,
                    P(r.From, r.To) + " " + Money.F(amount));
                return id2;
            });
        }
        private void RefreshStatus(int id) {
            // Writes the derived status back; inactive returns keep their stored status.
            VatReturnRecord r = Get(id);
            if (r == null || !r.Active) return;
            Db.Execute("UPDATE VatReturns SET Status=? WHERE Id=?", r.Status, id);
        }

        /// <summary>Reopens the latest unfiled, unpaid return: its settlement is
        /// cancelled at the period end and its corrections are released.</summary>
        public void Reopen(int id, string reason) {
            // Reopening needs the override permission and a non-blank reason.
            _s.Demand("vat.return.override");
            reason = (reason ?? "").Trim();
            if (reason == "") throw new BusinessException(L.T("err.vr.reopenReason"));
            Db.InTransaction(() => {
                Lock();
                // The same unchanged-row update as in RecordFiled, before the row is read again.
                Db.Execute("UPDATE VatReturns SET Status=Status WHERE Id=?", id);
                VatReturnRecord r = Get(id);
                if (r == null || !r.Active) throw new BusinessException(L.T("err.vr.notActive"));
                if (r.Filed) throw new BusinessException(L.T("err.vr.reopenFiled"));
                // A paid or refunded return stays closed, as does one with a later active return
                // or one in a closed fiscal year.
                if (r.Paid != 0 || r.Refunded != 0) throw new BusinessException(L.T("err.vr.reopenPaid"));
                if (ActiveList().Any(x => x.From > r.To)) throw new BusinessException(L.T("err.vr.reopenLater"));
                if (FiscalYearClosed(r.To)) throw new BusinessException(L.T("vr.iss.fiscal"));
                DateTime? pnlLock = CompanyService.Load(Db).LockDate;
                // With a lock date on or after the period end, a settlement that posted to any
                // account other than VAT_OUT, VAT_IN and the liability cannot be cancelled.
                if (pnlLock.HasValue && pnlLock.Value.Date >= r.To && r.SettlementDocId.HasValue) {
                    AccountService acs = new AccountService(_s);
                    int extra = Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE DocumentId=? AND AccountId NOT IN (?, ?, ?)",
                        r.SettlementDocId.Value, acs.BySystemKey("VAT_OUT").Id, acs.BySystemKey("VAT_IN").Id, VatDueAccount());
                    if (extra > 0) throw new BusinessException(L.T("err.vr.lockedPnl", Money.Dt(pnlLock.Value)));   // the settlement touches locked P&L accounts
                }
                // Clearing ActiveKey frees the period; the WHERE clause checks again that the row
                // is active and unfiled.
                if (Db.Execute("UPDATE VatReturns SET Status=?, ActiveKey=NULL, ReopenedBy=?, ReopenedAt=?, ReopenReason=? WHERE Id=? AND ActiveKey IS NOT NULL AND FiledDate IS NULL",
                    "Reopened", _s.User.Id, DateTime.Now, Clip(reason), id) != 1) throw new BusinessException(L.T("err.vr.notActive"));
                // The settlement is cancelled as of the period end, so the ledger and the return
                // change in the same period.
                if (r.SettlementDocId.HasValue)
                    new DocumentService(_s) { SystemPosting = true, VatSettlement = true }.Cancel(r.SettlementDocId.Value, r.To, L.T("vr.reopenNote") + " " + reason);
                // Corrections absorbed by this return become pending again for the next close.
                Db.Execute("UPDATE VatReturnCorrections SET ReturnId=NULL WHERE ReturnId=?", id);
                new AuditService(Db).Log(_s.User, "vrReopen", "VatReturn", id, P(r.From, r.To) + " " + reason);
            });
        }

        /// <summary>Correction rules: a reason is needed, the period must be filed and
        /// past; a net of 15,000 or more needs an amended return; a negative net may be
        /// claimed for five years.</summary>
        private string CorrectionProblem(VatCorrection c) {
            // Returns the first problem found as message text, or null when the correction may be
            // recorded.
            if (c.Net == 0) return L.T("err.vr.corrZero");
            if (string.IsNullOrWhiteSpace(c.Reason)) return L.T("err.vr.corrReason");
            if (c.ForTo < c.ForFrom) return L.T("err.vr.corrPeriod");
            if (c.DiscoveredOn == DateTime.MinValue || c.DiscoveredOn.Date > DateTime.Today)
                return L.T("err.vr.corrDiscovered");
            // The target period must end before the current period begins. Example: with quarters
            // starting in January and today in May 2024, ForTo must be before 2024-04-01.
            if (c.ForTo >= PeriodOf(DateTime.Today)[0]) return L.T("err.vr.corrPeriod");   // a correction targets a return — not an open period
            List<VatReturnRecord> active = ActiveList();
            // The return covering the correction's start must be filed, and a period after the
            // first return that has no return is refused.
            VatReturnRecord host = active.FirstOrDefault(r => r.From <= c.ForFrom && r.To >= c.ForFrom);
            if (host != null) { if (!host.Filed) return L.T("err.vr.corrNotFiled", P(host.From, host.To)); }
            else if (active.Count > 0 && c.ForTo >= active[0].From) return L.T("err.vr.corrNoReturn", P(c.ForFrom, c.ForTo));
            if (c.Source == "Amended" || c.Source == "Rejected") return null;   // a record of an amendment or rejection, not a correction to book (U 13)
            // A correction of 15,000 or more is refused; the message names a date 20 days after
            // discovery.
            if (c.Net >= 15000m) return L.T("err.vr.corrAmend", Money.F(c.Net), P(c.ForFrom, c.ForTo), Money.Dt(c.DiscoveredOn.Date.AddDays(20)));
            if (c.Net < 0) {
                // A negative correction expires after 31 December of the fifth year after the
                // period end. Example: a period ending 2019-03-31 can be claimed until 2024-12-31.
                DateTime fy = new DateTime(c.ForTo.Year + 5, 12, 31);   // five years
                if (DateTime.Today > fy) return L.T("err.vr.corrFiveYears", Money.Dt(fy));
            }
            return null;
        }
        public int AddCorrection(VatCorrection c) {
            _s.Demand("vat.return.finalize");
            // The amounts go through Money.R2 and the source is forced to Manual before
            // validation.
            c.OutputDiff = Money.R2(c.OutputDiff); c.InputDiff = Money.R2(c.InputDiff); c.Source = "Manual";
            return Db.InTransaction(() => {
                Lock();
                string why = CorrectionProblem(c);
                if (why != null) throw new BusinessException(why);
                // A contra account, when given, must exist and must not be a group.
                if (c.ContraAccountId.HasValue
                    && Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=?", c.ContraAccountId.Value, false) == 0)
                    throw new BusinessException(L.T("err.vr.corrAccount"));
                return InsertCorrection(c);   // single path shared with accept/reject
            });
        }
        /// <summary>The one INSERT used by AddCorrection, ConfirmSuggestion and RejectSuggestion.</summary>
        private int InsertCorrection(VatCorrection c) {
            // A new correction is always pending, with no ReturnId.
            int id = Db.Insert("VatReturnCorrections", new Row().Set("ReturnId", DBNull.Value)
                .Set("ForPeriodFrom", c.ForFrom.Date).Set("ForPeriodTo", c.ForTo.Date)
                .Set("OutputDiff", c.OutputDiff).Set("InputDiff", c.InputDiff).Set("Reason", Clip(c.Reason))
                .Set("DiscoveredOn", c.DiscoveredOn.Date).Set("Source", c.Source)
                .Set("ContraAccountId", Db.N(c.ContraAccountId)).Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
            new AuditService(Db).Log(_s.User, "vrCorrection", "VatReturnCorrection", id, c.Source + " " + P(c.ForFrom, c.ForTo)
                + " out=" + Money.F(c.OutputDiff) + " in=" + Money.F(c.InputDiff) + " " + c.Reason);
            return id;
        }
        public void DeleteCorrection(int id) {
            _s.Demand("vat.return.finalize");
            Db.InTransaction(() => {
                Lock();
                // Only pending corrections can be deleted; absorbed ones stay with their return.
                if (Db.Execute("DELETE FROM VatReturnCorrections WHERE Id=? AND ReturnId IS NULL", id) != 1)
                    throw new BusinessException(L.T("err.vr.corrLocked"));   // already absorbed, or another tab deleted it first
                new AuditService(Db).Log(_s.User, "vrCorrection", "VatReturnCorrection", id, "deleted");
            });
        }

        /// <summary>Implicit detection (rule 5): a filed return of the last six years
        /// whose period gained documents posted or cancelled after its close, and whose
        /// recomputed VAT differs from the stored figures less the recorded
        /// corrections. Offered until confirmed or rejected.</summary>
        public List<VatCorrection> Suggestions() {
            var list = new List<VatCorrection>();
            // Auto, amended and rejected records already made are subtracted, so a suggestion
            // offers only what remains.
            List<VatCorrection> recorded = Corrections("Source<>?", "Manual");
            // Only filed returns whose period ended within the last six years are checked.
            foreach (VatReturnRecord c in ActiveList().Where(x => x.Filed && x.To >= DateTime.Today.AddYears(-6))) {
                // Database-generated timestamps (PostedAt/CancelledAt) are compared
                // with ClosedAt at whole seconds.
                DateTime cl = c.ClosedAt ?? c.To;
                // Truncated to whole seconds before the comparison.
                cl = cl.AddTicks(-(cl.Ticks % TimeSpan.TicksPerSecond));
                // Periods with no document posted or cancelled since the close, and no recorded
                // correction, are skipped without a recomputation.
                if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ((PostedAt>=? AND DocDate>=? AND DocDate<=?)"
                    + " OR (CancelledAt>=? AND CancelDate>=? AND CancelDate<=?)"
                    + " OR (PostedAt>=? AND CustomsPaidDate>=? AND CustomsPaidDate<=?))"
                    + " AND DocType<>'VR' AND DocType<>'YC'",
                    cl, c.From, c.To, cl, c.From, c.To, cl, c.From, c.To) <= 0
                    && !recorded.Any(k => k.ForFrom == c.From)) continue;
                VatReturnFigures fig = ComputeCore(c.From, c.To);
                List<VatCorrection> mine = recorded.Where(k => k.ForFrom == c.From).ToList();
                // The recomputed VAT less the stored VAT, less what earlier records already
                // covered; both differences at zero means nothing to offer. Example: stored output
                // 1,500, recomputed 1,650 and an earlier Auto correction of 100 leave 50 to offer.
                decimal diffOut = fig.OutputVat - c.OutputVat - mine.Sum(k => k.OutputDiff);
                decimal diffIn = fig.InputVat - c.InputVat - mine.Sum(k => k.InputDiff);
                if (diffOut == 0 && diffIn == 0) continue;
                cl = c.ClosedAt ?? c.To;
                cl = cl.AddTicks(-(cl.Ticks % TimeSpan.TicksPerSecond));
                var s = new VatCorrection {
                    ForFrom = c.From, ForTo = c.To, OutputDiff = diffOut, InputDiff = diffIn,
                    Source = "Auto", Reason = ""
                };
                // Lists the documents posted or cancelled since the close, for display beside the
                // suggestion.
                s.DocIds = Db.Query<int>("SELECT Id FROM Documents WHERE DocType IN ('SI','SR','SD','PI','PR','JV') AND ((PostedAt>=? AND DocDate>=? AND DocDate<=?) OR (CancelledAt>=? AND CancelDate>=? AND CancelDate<=?))",
                    r => Db.I(r, "Id"), cl, c.From, c.To, cl, c.From, c.To);
                list.Add(s);
            }
            return list;
        }
        public int ConfirmSuggestion(DateTime forFrom, DateTime discoveredOn, string reason) {
            _s.Demand("vat.return.finalize");
            return Db.InTransaction(() => {
                Lock();
                // The suggestion is recomputed under the lock, so the figure confirmed is the
                // current difference, not the one shown earlier.
                VatCorrection s = Suggestions().FirstOrDefault(x => x.ForFrom == forFrom.Date);
                if (s == null) throw new BusinessException(L.T("err.vr.noSuggestion"));
                // The user's discovery date and reason complete the suggestion before validation.
                s.DiscoveredOn = discoveredOn.Date; s.Reason = reason;
                string why = CorrectionProblem(s);
                if (why != null) throw new BusinessException(why);
                return InsertCorrection(s);
            });
        }
        public int RejectSuggestion(DateTime forFrom, DateTime discoveredOn, string reason, bool amended) {
            _s.Demand("vat.return.finalize");
            return Db.InTransaction(() => {
                Lock();
                VatCorrection s = Suggestions().FirstOrDefault(x => x.ForFrom == forFrom.Date);
                if (s == null) throw new BusinessException(L.T("err.vr.noSuggestion"));
                // Amended records pass through the settlement's amended branch at the next close,
                // while Rejected records are only subtracted from later suggestions.
                s.Source = amended ? "Amended" : "Rejected"; s.Reason = reason; s.DiscoveredOn = discoveredOn.Date;
                string why = CorrectionProblem(s);
                if (why != null) throw new BusinessException(why);
                return InsertCorrection(s);
            });
        }

        // —— Period kind and quarter-start month ——
        /// <summary>Changing the kind or the quarter-start month is an audited setting
        /// change; the next period after the last return must start on a period
        /// boundary of the new settings.</summary>
        public void SetPeriodSettings(string kind, int quarterStart) {
            _s.Demand("vat.return.finalize");
            // Only M or Q, with a month in 1-12, is accepted.
            if ((kind != "M" && kind != "Q") || quarterStart < 1 || quarterStart > 12)
                throw new BusinessException(L.T("err.vr.settings"));
            VatReturnRecord last = ActiveList().LastOrDefault();
            if (last != null) {
                // The day after the latest return must start a period under the new settings.
                // Example: with the last return ending 31 March and a switch to quarters starting
                // in February, 1 April lies in a February-April quarter, so the change is refused.
                DateTime next = last.To.AddDays(1);
                if (PeriodOf(next, kind, quarterStart)[0] != next)
                    throw new BusinessException(L.T("err.vr.settingsAlign", Money.Dt(next)));
                // Records the first day under the new settings.
                CompanyService.SetSetting(Db, KeySettingsFrom, Iso(next));
            }
            CompanyService.SetSetting(Db, KeyKind, kind);
            CompanyService.SetSetting(Db, KeyQuarterStart, quarterStart.ToString(CultureInfo.InvariantCulture));
            new AuditService(Db).Log(_s.User, "update", "VatReturnSettings", 0, kind + " " + quarterStart);
        }

        // —— Marking closed periods for re-closure ——
        // A post or cancellation dated in an already-closed, unfiled period marks that
        // return for re-closure. The customs-paid (or declaration) date counts as
        // well when present.
        internal static void TouchPeriod(Db db, Document d, DateTime date) {
            // Nothing is marked when there is no document, for VR, YC and OB documents, or for
            // other types without a VAT-bearing bank charge.
            if (d == null) return;
            string t = d.DocType;
            if (t == "VR" || t == "YC" || t == "OB") return;
            bool engineDoc = t == "SI" || t == "SR" || t == "SD" || t == "PI" || t == "PR" || t == "JV";
            if (!engineDoc && db.ScalarInt("SELECT COUNT(*) FROM BankCharges WHERE DocumentId=? AND FeeVat<>0", d.Id) == 0) return;   // documents that touch no box
            // A journal counts only when it has a box-naming line, a VAT-account line or a
            // VAT-bearing bank charge.
            if (t == "JV" && db.ScalarInt("SELECT COUNT(*) FROM DocLines l WHERE l.DocumentId=? AND (l.VatBox IS NOT NULL OR l.AccountId IN (SELECT a.Id FROM Accounts a WHERE a.SystemKey='VAT_OUT' OR a.SystemKey='VAT_IN'))", d.Id) == 0
                && db.ScalarInt("SELECT COUNT(*) FROM BankCharges WHERE DocumentId=? AND FeeVat<>0", d.Id) == 0) return;   // U 8: a journal none of whose lines a return could own
            // The customs paid or declaration date, when set, marks its own period as well as the
            // given date's.
            DateTime key = (d.CustomsPaidDate ?? d.CustomsDeclDate ?? date).Date;
            // Only active, unfiled returns not yet flagged, covering either date, are flagged.
            db.Execute("UPDATE VatReturns SET NeedsReclose=? WHERE ActiveKey IS NOT NULL AND FiledDate IS NULL"
                + " AND NeedsReclose=? AND ((PeriodFrom<=? AND PeriodTo>=?) OR (PeriodFrom<=? AND PeriodTo>=?))",
                true, false, date.Date, date.Date, key, key);
        }

        // —— Zero-rated reason: a held reason, separate from the issued document ——
        /// <summary>Records or replaces the held reason of a zero-rated sales document
        /// that carries no reason of its own, in an open period.</summary>
        public void RecordZeroReason(int documentId, string reason, string note) {
            _s.Demand("vat.return.finalize");
            // The reason must be a code that ZatcaVatex finds with category Z.
            Pelralin.Core.Zatca.ZatcaVatex.Code vx = Pelralin.Core.Zatca.ZatcaVatex.Find(reason ?? "");
            if (vx == null || vx.Category != "Z") throw new BusinessException(L.T("err.vatexCategory", reason ?? ""));
            Db.InTransaction(() => {
                Lock();   // a concurrent close must not move the period edge under this check
                var d = Db.Query("SELECT DocType, DocDate, Status, ZeroReason FROM Documents WHERE Id=?",
                    r => new { T = Db.S(r, "DocType"), D = Db.T(r, "DocDate"), S = Db.S(r, "Status"), Z = Db.S(r, "ZeroReason") }, documentId);
                // Only sales documents with a status other than D and no reason of their own
                // qualify.
                if (d.Count == 0 || (d[0].T != "SI" && d[0].T != "SR" && d[0].T != "SD") || d[0].S == "D" || d[0].Z != "")
                    throw new BusinessException(L.T("err.vr.zeroReasonDoc"));
                // The document's date must not fall in the period of an active return.
                if (ActiveList().Any(r => r.From <= d[0].D && r.To >= d[0].D)) throw new BusinessException(L.T("err.vr.periodClosed"));
                // Replaces any reason already held.
                Db.Execute("DELETE FROM VatDocReasons WHERE DocumentId=?", documentId);
                Db.Insert("VatDocReasons", new Row().Set("DocumentId", documentId).Set("ZeroReason", vx.Id)
                    .Set("SetBy", _s.User.Id).Set("SetAt", DateTime.Now).Set("SetNote", Clip(note)));
                new AuditService(Db).Log(_s.User, "vrZeroReason", "Document", documentId, vx.Id + " " + (note ?? ""));
            });
        }

        // —— Customs paid date ——
        /// <summary>Sets or removes the customs-paid date of one customs import PI,
        /// provided neither the old nor the new date falls in a closed period.</summary>
        public void SetCustomsPaidDate(int documentId, DateTime? paid) {
            _s.Demand("vat.return.finalize");
            Db.InTransaction(() => {
                Lock();
                var q = Db.Query("SELECT DocType, Status, ImportVat, DocDate, CustomsPaidDate, CustomsDeclDate FROM Documents WHERE Id=?",
                    r => new { T = Db.S(r, "DocType"), S = Db.S(r, "Status"), M = Db.S(r, "ImportVat"), D = Db.T(r, "DocDate"), P = Db.NT(r, "CustomsPaidDate"), E = Db.NT(r, "CustomsDeclDate") }, documentId);
                // Only a PI with ImportVat CUS and a status other than D qualifies.
                if (q.Count == 0 || q[0].T != "PI" || q[0].M != "CUS" || q[0].S == "D")
                    throw new BusinessException(L.T("err.vr.customsDoc"));
                if (paid.HasValue && paid.Value.Date > DateTime.Today) throw new BusinessException(L.T("err.vr.customsDoc"));
                // The old and new key dates, by the same fallback ComputeCore uses; neither may
                // fall in an active return's period.
                DateTime old = (q[0].P ?? q[0].E ?? q[0].D).Date,
                         now = (paid ?? q[0].E ?? q[0].D).Date;
                if (ActiveList().Any(r => (r.From <= old && r.To >= old) || (r.From <= now && r.To >= now)))
                    throw new BusinessException(L.T("err.vr.periodClosed"));   // a closed return is reopened first
                // A null paid date clears the stored date.
                Db.Execute("UPDATE Documents SET CustomsPaidDate=? WHERE Id=?", paid.HasValue ? (object)paid.Value.Date : null, documentId);
                new AuditService(Db).Log(_s.User, "vrCustomsDate", "Document", documentId,
                    paid.HasValue ? Money.Dt(paid.Value) : "-");
            });
        }

        // —— Planning helper: periods of a year with no return ——
        /// <summary>Period windows inside [yearFrom..yearTo] that have no active
        /// return yet — ready to Close in order. Nothing is persisted here.</summary>
        public List<DateTime[]> OpenPeriods(DateTime yearFrom, DateTime yearTo) {
            var list = new List<DateTime[]>();
            List<VatReturnRecord> active = ActiveList();
            // Walks the range one period at a time, each step starting the day after the previous
            // period. Example: a 2024 range with quarters starting in January and no active
            // returns yields the four quarters.
            for (DateTime d = yearFrom.Date; d <= yearTo.Date; ) {
                DateTime[] period = PeriodOf(d);
                // A period counts as covered only when a single active return spans it entirely.
                if (!active.Any(r => r.From <= period[0] && r.To >= period[1]))
                    list.Add(period);
                d = period[1].AddDays(1);
            }
            return list;
        }

        // —— Reports ——
        public static string StatusText(VatReturnRecord r) {
            // No record, or an inactive one, prints as a draft.
            if (r == null || !r.Active) return L.T("vr.st.draft");
            string s = L.T("vr.st." + r.Status);
            // A carried credit and a pending re-closure are appended to the status text.
            if (r.CreditChoice == "Carry" && r.Box16 < 0) s += " · " + L.T("vr.st.carried");
            if (r.NeedsReclose) s += " · " + L.T("vr.st.reclose");
            return s;
        }
        public string PeriodName(DateTime from, DateTime to) {
            // The monthly label is used only when the settings are monthly and the range is
            // exactly one month; any other range is labelled quarterly.
            return (PeriodKind == "M" && from.AddMonths(1).AddDays(-1) == to ? L.T("vr.kind.M") : L.T("vr.kind.Q")) + " " + P(from, to);
        }

        /// <summary>The return as a report: the computed figures, or the empty form
        /// when blank. The access check lives here.</summary>
        public ReportResult ToReport(VatReturnFigures f, bool blank) {
            _s.Demand("vat.return.view");
            CompanyInfo c = _s.Company;
            var res = new ReportResult {
                Title = L.T("vr.heading"),
                Subtitle = c.NameAr + "  ·  " + L.T("vr.vatNo") + " " + (c.VatNo ?? "")
                    + (blank || f == null ? "" : "  ·  " + PeriodName(f.From, f.To) + "  ·  "
                        + StatusText(f.Record) + "  ·  " + L.T("vr.printedAt") + " " + Money.Dt(DateTime.Today))
            };
            res.Col("box", L.T("vr.col.box"), ColKind.Text, 0.45f, false)
               .Col("caption", L.T("vr.col.caption"), ColKind.Text, 4.2f, false)
               .Col("amount", L.T("vr.col.amount"), ColKind.Money, 1.3f, false)
               .Col("adjust", L.T("vr.col.adjust"), ColKind.Money, 1.3f, false)
               .Col("vat", L.T("vr.col.vat"), ColKind.Money, 1.3f, false);
            Func<int, object> boxNo = i => i.ToString(CultureInfo.InvariantCulture);
            res.Add(0, "", L.T("vr.sec.sales"), null, null, null);
            for (int i = 1; i <= 16; i++) {
                if (i == 7) res.Add(0, "", L.T("vr.sec.purchases"), null, null, null);
                if (i == 13) res.Add(0, "", L.T("vr.sec.net"), null, null, null);
                // With blank or missing figures, the rows print with captions only.
                VatBoxRow row = f == null ? null : f.Box[i];
                bool show = !blank && row != null;
                // Boxes 13-16 show VAT only; their amount and adjustment stay empty.
                object amount = i >= 13 || !show ? null : (object)row.Amount;
                object adjust = i >= 13 || !show ? null : (object)row.Adjust;
                // Only boxes 1, 6, 7-9 and 12 onward carry a VAT figure.
                object vat = show && (i == 1 || i == 6 || (i >= 7 && i <= 9) || i >= 12) ? (object)row.Vat : null;
                res.Add(0, boxNo(i), L.T("vr.box." + i), amount, adjust, vat);
            }
            if (!blank && f != null) {
                // The memo, non-deductible and out-of-scope totals print only when they are
                // non-zero.
                if (f.MemoOutNet != 0 || f.MemoOutVat != 0 || f.MemoInNet != 0 || f.MemoInVat != 0)
                    res.FooterLines.Add(L.T("vr.memo", Money.F(f.MemoOutNet), Money.F(f.MemoOutVat), Money.F(f.MemoInNet), Money.F(f.MemoInVat)));
                if (f.NonDedNet != 0 || f.NonDedVat != 0)
                    res.FooterLines.Add(L.T("vr.nonDed", Money.F(f.NonDedNet), Money.F(f.NonDedVat)));
                if (f.OutOfScopeSales != 0 || f.OutOfScopePurchases != 0)
                    res.FooterLines.Add(L.T("vr.iss.outOfScope", Money.F(f.OutOfScopeSales), Money.F(f.OutOfScopePurchases)));
                // Surface the portal vs recorded VAT difference per box that posted
                // tax, so a reader never sees a silent mismatch.
                foreach (int pb in new[] { 1, 7, 8, 9 })
                    if (f.Box[pb].Diff != 0)
                        res.FooterLines.Add(L.T("vr.portalDiff", pb, Money.F(f.Box[pb].Vat), Money.F(f.Box[pb].PortalVat), Money.F(f.Box[pb].Diff)));
                foreach (VatCorrection vc in f.Corrections)
                    res.FooterLines.Add(L.T("vr.corrLine", P(vc.ForFrom, vc.ForTo), Money.F(vc.OutputDiff), Money.F(vc.InputDiff), vc.Reason));
                res.FooterLines.Add(L.T("vr.recon"));
                foreach (VatCheck ck in f.Checks) res.FooterLines.Add("  " + ck.Id + "  " + ck.Text);
                // Blocking issues and warnings print before information, each with up to 20
                // document numbers.
                foreach (VatIssue iss in f.Issues.Where(i => i.Level > 0)) res.FooterLines.Add((iss.Level == 2 ? "⛔ " : "⚠ ") + iss.Text + DocNos(iss.DocIds));
                foreach (VatIssue iss in f.Issues.Where(i => i.Level == 0)) res.FooterLines.Add("ℹ " + iss.Text + DocNos(iss.DocIds));
                if (f.Record != null && !string.IsNullOrEmpty(f.Record.OverrideReason))
                    res.FooterLines.Add(L.T("vr.overrideLine", f.Record.OverrideReason));
                res.Figures["box13"] = f.Box[13].Vat;   // the headline numbers, for reprint verification
                res.Figures["box16"] = f.Box[16].Vat;
            }
            res.FooterLines.Add(L.T("vr.scope"));
            res.FooterLines.Add(L.T("vr.footer"));
            // Footer lines break at whitespace only, with a continuation indent.
            res.FooterLines = res.FooterLines.SelectMany(x => Wrap(x, 125)).ToList();
            return res;
        }
        /// <summary>
        /// Splits on single spaces and starts a new line before any word that would pass the width,
        /// indenting it by four spaces; a word longer than the width stays whole on its own line.
        /// Example at width 10: "aaaa bbbb cccc" gives "aaaa bbbb" and "    cccc".
        /// </summary>
        internal static IEnumerable<string> Wrap(string s, int width) {
            var o = new List<string>();
            string cur = "";
            foreach (string w in (s ?? "").Split(' ')) {
                if (cur.Length > 0 && cur.Length + 1 + w.Length > width) { o.Add(cur); cur = "    " + w; }
                else cur = cur.Length == 0 ? w : cur + " " + w;
            }
            if (cur.Length > 0) o.Add(cur);
            return o;
        }
        private string DocNos(List<int> ids) {
            // Only the first 20 ids are named, with an ellipsis when there are more.
            if (ids == null || ids.Count == 0) return "";
            string inq = string.Join(",", ids.Take(20).Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            List<string> l = Db.Query<string>("SELECT DocType, DocNo FROM Documents WHERE Id IN (" + inq + ") ORDER BY DocType, DocNo",
                x => Db.S(x, "DocType") + "-" + DocumentService.NoText(Db.I(x, "DocNo")));
            // Left-to-right marks around the list keep the parentheses in place inside
            // right-to-left text.
            return "  \u200E(" + string.Join("، ", l.ToArray()) + (ids.Count > 20 ? " …" : "") + ")\u200E";
        }

        /// <summary>The documents behind one return box.</summary>
        public ReportResult BoxDocuments(VatReturnFigures f, int no) {
            _s.Demand("vat.return.view");
            var res = new ReportResult { Title = L.T("vr.boxDocs", no) + " — " + L.T("vr.box." + no),
                Subtitle = L.T("vr.heading") + "  ·  " + PeriodName(f.From, f.To) };
            res.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.type"), ColKind.Text, 1.3f).Col(L.T("col.no"), ColKind.Int, 0.6f)
               .Col(L.T("col.status"), ColKind.Text, 0.8f).Col(L.T("col.net"), ColKind.Money, 1.1f).Col(L.T("col.vat"), ColKind.Money, 1.1f);
            // Ids are queried in batches of 400.
            List<int> ids = f.Box[no].DocIds;
            for (int o = 0; o < ids.Count; o += 400) {
                string inq = string.Join(",", ids.Skip(o).Take(400).Select(v => v.ToString(CultureInfo.InvariantCulture)).ToArray());
                foreach (var d in Db.Query("SELECT Id, DocType, DocNo, DocDate, Status, SubTotal, DiscountTotal, VatTotal,"
                    + " ImportVatBase, ImportVatAmount, ImportVat FROM Documents WHERE Id IN (" + inq + ") ORDER BY DocDate, DocType, DocNo",
                    r => new { Id = Db.I(r, "Id"), T = Db.S(r, "DocType"), No = Db.I(r, "DocNo"),
                        D = Db.T(r, "DocDate"), St = Db.S(r, "Status"), N = Db.D(r, "SubTotal") - Db.D(r, "DiscountTotal"), V = Db.D(r, "VatTotal"),
                        IB = Db.D(r, "ImportVatBase"), IV = Db.D(r, "ImportVatAmount"), M = Db.S(r, "ImportVat") }))
                {
                    // Any non-empty ImportVat text marks the row as an import.
                    bool imp = d.M != "";
                    res.Add(d.Id, d.D, DocType.All.Any(t => t.Code == d.T) ? DocType.Get(d.T).Name(L.Arabic) : d.T, d.No,
                        L.T("status." + d.St), imp ? d.IB : d.N, imp ? d.IV : d.V);   // imports show their customs base and VAT
                }
            }
            res.FooterLines.Add(L.T("vr.footer"));
            return res;
        }

        /// <summary>Net/VAT per cost centre (line, else document header) for the
        /// posted/cancelled range — check and analysis only, not a box of the return.</summary>
        public ReportResult CostCentreAnalysis(DateTime from, DateTime to) {
            _s.Demand("vat.return.view");
            var res = new ReportResult { Title = L.T("vr.ccTitle"), Subtitle = Money.Dt(from) + " – " + Money.Dt(to) };
            res.Col(L.T("col.costCenter"), ColKind.Text, 2.4f).Col(L.T("vr.cc.salesNet"), ColKind.Money, 1.1f)
               .Col(L.T("vr.cc.salesVat"), ColKind.Money, 1.1f).Col(L.T("vr.cc.purchNet"), ColKind.Money, 1.1f)
               .Col(L.T("vr.cc.purchVat"), ColKind.Money, 1.1f);
            // One query shape serves both legs: live rows by document date and, negated, rows
            // cancelled in the range. Each row is [type, cost centre (the line's, else the
            // document's, else 0), non-recoverable flag, net, VAT].
            Func<string, object[], bool, List<object[]>> q = (where, args, cancel) =>
                Db.Query<object[]>("SELECT d.DocType AS T, l.CostCenterId AS LC, d.CostCenterId AS DC, l.VatNonRecoverable AS NR, "
                + "SUM(l.NetAmount) AS N, SUM(l.VatAmount) AS V FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId "
                + "WHERE d.DocType IN ('SI','SR','SD','PI','PR') AND (d.ImportVat IS NULL OR d.ImportVat='') AND " + where
                + " GROUP BY d.DocType, l.CostCenterId, d.CostCenterId, l.VatNonRecoverable",
                x => new object[] { Db.S(x, "T"), Db.NI(x, "LC") ?? Db.NI(x, "DC") ?? 0, Db.B(x, "NR"),
                                    (cancel ? -1m : 1m) * Db.D(x, "N"), (cancel ? -1m : 1m) * Db.D(x, "V") }, args);
            List<object[]> legs = q("(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", new object[] { "P", "C", from.Date, to.Date }, false);
            legs.AddRange(q("d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", new object[] { "C", from.Date, to.Date }, true));
            Dictionary<int, string> names = new CostCenterService(_s).List(false).ToDictionary(c => c.Id, c => c.Code + " - " + c.Name(L.Arabic));
            decimal[] tot = new decimal[4];
            // Rows are grouped by cost centre id, and 0 collects lines that have none.
            foreach (IGrouping<int, object[]> cc in legs.GroupBy(x => (int)x[1]).OrderBy(g => g.Key)) {
                decimal[] v = new decimal[4];
                foreach (object[] x in cc) {
                    string T = (string)x[0];
                    decimal sign = T == "SR" || T == "PR" ? -1m : 1m;
                    // Returns are negated, and non-recoverable purchase VAT is left out of the
                    // purchase VAT column.
                    if (T == "SI" || T == "SR" || T == "SD") { v[0] += sign * (decimal)x[3]; v[1] += sign * (decimal)x[4]; }
                    else { v[2] += sign * (decimal)x[3]; if (!(bool)x[2]) v[3] += sign * (decimal)x[4]; }
                }
                for (int k = 0; k < 4; k++) tot[k] += v[k];
                // Ids missing from CostCenterService's list print under the none label.
                string nm; if (!names.TryGetValue(cc.Key, out nm)) nm = L.T("vr.cc.none");
                res.Add(RowLink.ToCostCenter(cc.Key), nm, v[0], v[1], v[2], v[3]);
            }
            res.Totals = new object[] { L.T("lbl.total"), tot[0], tot[1], tot[2], tot[3] };
            res.FooterLines.Add(L.T("vr.ccNote"));
            return res;
        }
    }
}
