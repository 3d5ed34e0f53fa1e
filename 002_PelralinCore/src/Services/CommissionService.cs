/*
 * Works out, posts, cancels and reports sales reps' commission. Preview and Post both build the
 * figure with Calc; Post repeats it inside a transaction and refuses to go on if the result
 * differs from the amount the user was shown. A posted run is one two-line JV plus a
 * CommissionRuns row and one CommissionRunLines row per line: kind "D" pays a document, and kind
 * "X" takes back a paid document that has since been cancelled. Later Calc runs, Cancel and the
 * reports all read those line rows, and run Status is "P" while posted and "C" once cancelled.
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
	// ═════════════════════════════════════════════════════════════════════════
	// Commissions paid to sales reps.
	//
	// A run posts one JV — commission expense against the rep's own account — and
	// records the documents it paid, so no later run pays them again.
	// ═════════════════════════════════════════════════════════════════════════
	public sealed class CommissionService {
		/// <summary>
		/// The session supplies the Db, the current user and the permission checks that each public
		/// method runs first.
		/// </summary>
		private readonly Session _s;
		private Db Db { get { return _s.Db; } }

		public CommissionService(Session s) { _s = s; }

		// ── the period asked about ──────────────────────────────────────────────
		public CommissionCalc Preview(int repId, DateTime from, DateTime to) {
			// Only comm.run is needed here; the period's own limits are checked after the rep is
			// found.
			_s.Demand("comm.run");
			var rep = new SalesRepService(_s).Get(repId);
			if (rep == null) throw new BusinessException(L.T("err.repMissing"));
			// Basis "P" means commission on profit, and that base exposes cost, so view.profit is
			// demanded as well.
			if (rep.Basis == "P") _s.Demand("view.profit");
			// Only the date parts are compared, so a range that starts later on the same day still
			// passes.
			if (from.Date > to.Date) throw new BusinessException(L.T("msg.badRange"));
			// Calc selects documents by the end date only, and the start date just sets each
			// line's Earlier flag.
			return Calc(rep, from.Date, to.Date);
		}

		/// <summary>
		/// Uses the English name only when the UI is not Arabic and that name is present, and falls
		/// back to the Arabic name otherwise. Runs also calls it on the SalesReps name columns.
		/// </summary>
		private static string PartyName(IDataRecord r) {
			var ar = Db.S(r, "NameAr");
			var en = Db.S(r, "NameEn");
			return !L.Arabic && !string.IsNullOrEmpty(en) ? en : ar;
		}

		// Every unpaid sales document up to the period's end, plus the take-back of
		// paid documents that have been cancelled since.
		private CommissionCalc Calc(SalesRep rep, DateTime from, DateTime to) {
			// Collects the lines for one rep and a day-only period, and Post stores this object's
			// totals in the run record.
			var c = new CommissionCalc { Rep = rep, From = from, To = to };
			// Documents holding a "D" line in any posted run. The query has no rep filter, so a
			// document paid under any rep is skipped.
			var posted = new HashSet<int>(Db.Query("SELECT l.DocumentId FROM CommissionRunLines l INNER JOIN CommissionRuns r ON r.Id=l.RunId WHERE r.Status=? AND l.Kind=?", x => Db.I(x, "DocumentId"), "P", "D"));
			// documents whose commission a posted run has already taken back
			var fixedRet = new HashSet<int>(Db.Query("SELECT l.DocumentId FROM CommissionRunLines l INNER JOIN CommissionRuns r ON r.Id=l.RunId WHERE r.Status=? AND l.Kind=?", x => Db.I(x, "DocumentId"), "P", "X"));
			// Posted SI, SR and SD documents of this rep dated up to the end of the period, with
			// no lower date bound, so unpaid documents from earlier periods are still paid. N and
			// C are the sums of each document's line net and cost.
			var docs = Db.Query(
				"SELECT d.Id, d.DocType, d.DocNo, d.DocDate, d.IsAdvance, p.NameAr, p.NameEn, "
				+ "(SELECT SUM(NetAmount) FROM DocLines WHERE DocumentId=d.Id) AS N, "
				+ "(SELECT SUM(CostAmount) FROM DocLines WHERE DocumentId=d.Id) AS C "
				+ "FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId "
				+ "WHERE d.SalesRepId=? AND d.Status=? AND d.DocType IN ('SI','SR','SD') AND d.DocDate<=? "
				+ "ORDER BY d.DocDate, d.DocType, d.DocNo",
				x => new { Id = Db.I(x, "Id"), T = Db.S(x, "DocType"), No = Db.I(x, "DocNo"),
					Dt = Db.T(x, "DocDate"), Adv = Db.B(x, "IsAdvance"),
					N = Db.D(x, "N"), C = Db.D(x, "C"), P = PartyName(x) },
				rep.Id, "P", to);
			foreach (var d in docs) {
				// Advance documents and documents already paid by a posted run get no line.
				if (d.Adv || posted.Contains(d.Id)) continue;
				// Returns count against the rep. For example, an SR with net 500 and cost 300
				// gives Sales -500 and Cost -300, a profit base of -200, and at rate 5 a
				// commission of -10.00.
				var sign = d.T == "SR" ? -1 : 1;
				// SD documents carry zero cost, so on a profit basis their whole net counts as the
				// base.
				var sales = sign * d.N; var cost = sign * (d.T == "SD" ? 0 : d.C);
				var l = new CommissionLine { Kind = "D", DocumentId = d.Id, DocType = d.T, DocNo = d.No,
					DocDate = d.Dt, PartyName = d.P, Sales = sales, Cost = cost, Earlier = d.Dt < from };
				// The rate is a percentage of the base: a base of 1,000 at rate 2.5 gives 25.00.
				l.Base = rep.Basis == "P" ? l.Sales - l.Cost : l.Sales;
				l.Commission = Money.R2(l.Base * rep.Rate / 100m);
				c.Lines.Add(l);
			}
			// a paid document cancelled since is taken back on its own line, with the
			// amounts the run that paid it recorded
			var fixes = Db.Query(
				"SELECT l.DocumentId, l.Sales, l.Cost, l.Base, l.Commission, "
				+ "d.DocType, d.DocNo, d.DocDate, p.NameAr, p.NameEn "
				+ "FROM ((CommissionRunLines l INNER JOIN CommissionRuns r ON r.Id=l.RunId) "
				+ "INNER JOIN Documents d ON d.Id=l.DocumentId) LEFT JOIN Parties p ON p.Id=d.PartyId "
				+ "WHERE r.RepId=? AND r.Status=? AND l.Kind=? AND d.Status=? AND d.CancelDate<=? ORDER BY d.CancelDate, d.DocNo",
				x => new CommissionLine { Kind = "X", DocumentId = Db.I(x, "DocumentId"),
					DocType = Db.S(x, "DocType"), DocNo = Db.I(x, "DocNo"),
					DocDate = Db.T(x, "DocDate"), PartyName = PartyName(x),
					Sales = -Db.D(x, "Sales"), Cost = -Db.D(x, "Cost"),
					Base = -Db.D(x, "Base"), Commission = -Db.D(x, "Commission") },
				rep.Id, "P", "D", "C", to);
			// Lines of this rep's posted runs whose document now has status "C" and a cancel date
			// no later than the end of the period. Each one is skipped when a posted run already
			// holds an "X" line for that document. The recorded amounts are negated, so the
			// take-back reverses exactly what was paid and not the document's current figures.
			foreach (var m in fixes) if (!fixedRet.Contains(m.DocumentId)) {
				// Earlier is based on the document's date, not on the date it was cancelled.
				m.Earlier = m.DocDate < from; c.Lines.Add(m);
			}
			return c;
		}

		// ── post the run — one JV, one run record ──────────────────────────────
		public int Post(int repId, DateTime from, DateTime to, DateTime runDate,
			decimal expected, string notes, int? costCenterId) {
			_s.Demand("comm.run");
			// Times are dropped, so the checks and the stored dates are whole days.
			from = from.Date; to = to.Date; runDate = runDate.Date;
			if (from > to) throw new BusinessException(L.T("msg.badRange"));
			// the JV is dated no earlier than the period's end
			if (runDate < to) throw new BusinessException(L.T("err.commRunDate"));
			// A null note becomes empty, so the Length checks below always have a string.
			notes = (notes ?? "").Trim();
			var reps = new SalesRepService(_s);
			var rep = reps.Get(repId);
			if (rep == null) throw new BusinessException(L.T("err.repMissing"));
			if (rep.Basis == "P") _s.Demand("view.profit");

			// The run ID returned by the lambda is what Post returns, and any exception thrown
			// inside aborts the whole post.
			return Db.InTransaction(() => {
				// lock the rep's row and re-read it, so an edit another sitting made
				// cannot change the figure after it was shown
				Db.Execute("UPDATE SalesReps SET Rate=Rate WHERE Id=?", repId);
				// The rep is read again after the lock, so the rate and basis used are the ones
				// stored now.
				var rep2 = reps.Get(repId);
				var c = Calc(rep2, from, to);
				if (c.Lines.Count == 0) throw new BusinessException(L.T("err.commNothing"));
				// Lines that net to nothing, such as a +10 payment and a -10 take-back, leave no
				// JV to post.
				if (c.Commission == 0) throw new BusinessException(L.T("err.commZero"));
				// expected is the total the user saw in Preview. A new document or an edited rate
				// since then stops the post and reports both amounts.
				if (c.Commission != expected)
					throw new BusinessException(L.T("err.commChanged", Money.F(expected), Money.F(c.Commission)));

				var expAcc = reps.ExpenseAccount();
				var repAcc = reps.EnsureAccount(repId);
				var docs = new DocumentService(_s) { SystemPosting = true };
				var d = docs.NewDraft("JV");
				// The header carries no cost center, and costCenterId goes only on the expense
				// line.
				d.DocDate = runDate; d.CostCenterId = null; d.Reference = "COM";
				d.Notes = L.T("comm.notes", rep2.NameAr, Money.Dt(from), Money.Dt(to))
					+ (notes.Length == 0 ? "" : " — " + notes);
				// The line description is the notes cut to 250 characters.
				var line = d.Notes.Length > 250 ? d.Notes.Substring(0, 250) : d.Notes;
				// A positive total debits expense and credits the rep's account. A negative total,
				// where take-backs outweigh payments, does the opposite: -40 credits expense 40
				// and debits the rep 40.
				var absC = Math.Abs(c.Commission);
				var posC = c.Commission > 0;
				d.Lines.Add(new DocLine { AccountId = expAcc,
					Debit = posC ? absC : 0m, Credit = posC ? 0m : absC,
					Description = line, CostCenterId = costCenterId });
				d.Lines.Add(new DocLine { AccountId = repAcc,
					Debit = posC ? 0m : absC, Credit = posC ? absC : 0m,
					Description = line });
				// The JV's ID is saved on the run, and CheckCancel and MarkCancelled use it to
				// find the run.
				var docId = docs.SaveAndPost(d);

				// Basis and rate are stored as used, so the register shows them unchanged if the
				// rep is edited later. The notes are cut to 255 characters.
				var runId = Db.Insert("CommissionRuns", new Row()
					.Set("RepId", repId).Set("FromDate", from).Set("ToDate", to)
					.Set("RunDate", runDate).Set("Basis", rep2.Basis).Set("Rate", rep2.Rate)
					.Set("BaseTotal", c.Base).Set("Commission", c.Commission).Set("DocumentId", docId)
					.Set("Status", "P").Set("Notes", notes.Length > 255 ? notes.Substring(0, 255) : notes)
					.Set("CreatedBy", _s.User.Id).Set("CreatedAt", DateTime.Now));
				// Every line is stored, "D" and "X" alike. These rows are what later Calc runs
				// read to skip documents that are paid or already taken back.
				foreach (var ln in c.Lines) Db.Insert("CommissionRunLines", new Row()
					.Set("RunId", runId).Set("Kind", ln.Kind).Set("DocumentId", ln.DocumentId)
					.Set("Sales", ln.Sales).Set("Cost", ln.Cost).Set("Base", ln.Base)
					.Set("Commission", ln.Commission));
				// The audit text holds the rep code, the period, the line count and the total.
				new AuditService(Db).Log(_s.User, "commRun", "CommissionRuns", runId,
					rep2.Code + " " + Money.Dt(from) + ".." + Money.Dt(to) + " "
					+ c.Lines.Count + " docs = " + Money.F(c.Commission));
				return runId;
			});
		}

		/// <summary>
		/// The ID is written straight into the filter. Returns null when no run matches.
		/// </summary>
		public CommissionRun GetRun(int runId) {
			var r = Runs("r.Id=" + runId);
			return r.Count == 0 ? null : r[0];
		}

		/// <summary>
		/// Both ends of the RunDate range are inclusive, and a missing repId lists runs of all
		/// reps.
		/// </summary>
		public List<CommissionRun> Runs(int? repId, DateTime from, DateTime to) {
			return Runs("r.RunDate>=? AND r.RunDate<=?" + (repId.HasValue ? " AND r.RepId=" + repId.Value : ""),
				from.Date, to.Date);
		}

		/// <summary>
		/// Lists newest first, filling RepName from the rep's name columns and DocNo from the run's
		/// JV.
		/// </summary>
		private List<CommissionRun> Runs(string where, params object[] args) {
			return Db.Query("SELECT r.*, d.DocNo, s.NameAr, s.NameEn "
				+ "FROM (CommissionRuns r INNER JOIN Documents d ON d.Id=r.DocumentId) "
				+ "INNER JOIN SalesReps s ON s.Id=r.RepId WHERE " + where
				+ " ORDER BY r.RunDate DESC, r.Id DESC",
				x => new CommissionRun {
					Id = Db.I(x, "Id"), RepId = Db.I(x, "RepId"), DocumentId = Db.I(x, "DocumentId"),
					DocNo = Db.I(x, "DocNo"), From = Db.T(x, "FromDate"), To = Db.T(x, "ToDate"),
					RunDate = Db.T(x, "RunDate"), Basis = Db.S(x, "Basis"), Status = Db.S(x, "Status"),
					Notes = Db.S(x, "Notes"), Rate = Db.D(x, "Rate"), BaseTotal = Db.D(x, "BaseTotal"),
					Commission = Db.D(x, "Commission"), RepName = PartyName(x) }, args);
		}

		/// <summary>
		/// Returns the amounts as recorded at posting, in insertion order, with document number,
		/// date and party read as they are now.
		/// </summary>
		public List<CommissionLine> RunLines(int runId) {
			return Db.Query("SELECT l.*, d.DocType, d.DocNo, d.DocDate, p.NameAr, p.NameEn "
				+ "FROM (CommissionRunLines l INNER JOIN Documents d ON d.Id=l.DocumentId) "
				+ "LEFT JOIN Parties p ON p.Id=d.PartyId WHERE l.RunId=? ORDER BY l.Id",
				x => new CommissionLine { Kind = Db.S(x, "Kind"), DocumentId = Db.I(x, "DocumentId"),
					DocType = Db.S(x, "DocType"), DocNo = Db.I(x, "DocNo"), DocDate = Db.T(x, "DocDate"),
					PartyName = PartyName(x), Sales = Db.D(x, "Sales"), Cost = Db.D(x, "Cost"),
					Base = Db.D(x, "Base"), Commission = Db.D(x, "Commission") }, runId);
		}

		// The day after the last posted run, for the period to default to.
		public DateTime? NextFrom(int repId) {
			// The latest end date among this rep's posted runs, so cancelled runs are ignored. A
			// run ending on day D gives D + 1, and no posted run gives null.
			var v = Db.Scalar("SELECT MAX(ToDate) FROM CommissionRuns WHERE RepId=? AND Status=?", repId, "P");
			if (v == null || v is DBNull) return null;
			return Convert.ToDateTime(v).Date.AddDays(1);
		}

		// ── cancel a run ──────────────────────────────────────────────────────
		public void Cancel(int runId, DateTime date, string reason) {
			_s.Demand("comm.run");
			// Cancelling a run also needs the right to cancel JVs.
			_s.Demand(Perm.DocCancel("JV"));
			var run = GetRun(runId);
			if (run == null) throw new BusinessException(L.T("err.commRunMissing"));
			// Only a posted run can be cancelled, so a second cancel fails here.
			if (run.Status != "P") throw new BusinessException(L.T("err.notPosted"));
			if (run.Basis == "P") _s.Demand("view.profit");
			Db.InTransaction(() => {
				// lock the rep's row, as Post does
				Db.Execute("UPDATE SalesReps SET Rate=Rate WHERE Id=?", run.RepId);
				// a document this run paid that another run has since taken back: that run
				// has to be cancelled first
				var settledHere = new HashSet<int>(Db.Query("SELECT DocumentId FROM CommissionRunLines WHERE RunId=? AND Kind=?", x => Db.I(x, "DocumentId"), runId, "D"));
				// Only other posted runs are checked. A cancelled take-back run does not block
				// this one.
				if (Db.Query("SELECT l.DocumentId FROM CommissionRunLines l INNER JOIN CommissionRuns r ON r.Id=l.RunId WHERE r.Status=? AND l.Kind=? AND r.Id<>?",
					x => Db.I(x, "DocumentId"), "P", "X", runId).Any(settledHere.Contains))
					throw new BusinessException(L.T("err.commLaterFirst"));
				// The run row itself is not changed here. MarkCancelled is what moves a run to "C"
				// once its JV's cancellation is posted.
				var docs = new DocumentService(_s) { SystemPosting = true, CommissionCancel = true };
				// A blank reason is replaced by the standard text, and any other reason is
				// trimmed.
				docs.Cancel(run.DocumentId, date, string.IsNullOrWhiteSpace(reason) ? L.T("comm.cancelled") : reason.Trim());
				new AuditService(Db).Log(_s.User, "commCancel", "CommissionRuns", runId,
					Money.F(run.Commission) + " " + (reason ?? ""));
			});
		}

		// ── Eligibility the document screens test ────────────────────────────
		// A run's JV is cancelled only through the commission screen.
		internal static void CheckCancel(Db db, int documentId, bool viaCommissions) {
			// Returns at once for calls that come through commissions, and for a database with no
			// CommissionRuns table.
			if (viaCommissions || !db.TableExists("CommissionRuns")) return;
			// Any run that references the JV blocks it, whatever the run's status.
			if (db.ScalarInt("SELECT COUNT(*) FROM CommissionRuns WHERE DocumentId=?", documentId) > 0)
				throw new BusinessException(L.T("err.commViaScreen"));
		}

		// The cancellation has already been posted to the JV; mark the run too.
		internal static void MarkCancelled(Db db, int documentId, int userId) {
			if (!db.TableExists("CommissionRuns")) return;
			// Only a posted run is moved to "C", stamped with the user and the current time.
			db.Execute("UPDATE CommissionRuns SET Status=?, CancelledBy=?, CancelledAt=? WHERE DocumentId=? AND Status=?",
				"C", userId, DateTime.Now, documentId, "P");
		}

		// the run that paid a document's commission, for the register
		public static int RunOfDocument(Db db, int documentId) {
			// Returns 0 when the commission tables do not exist.
			if (!db.TableExists("CommissionRuns")) return 0;
			// the lowest matching posted run
			return db.ScalarInt("SELECT MIN(r.Id) FROM CommissionRunLines l INNER JOIN CommissionRuns r "
				+ "ON r.Id=l.RunId WHERE l.DocumentId=? AND l.Kind=? AND r.Status=?", documentId, "D", "P");
		}

		// ═════════════════════════════════ Reports ═══════════════════════════════

		private static string Range(DateTime from, DateTime to) {
			// The subtitle that every report here shares.
			return L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to);
		}

		/// <summary>
		/// The document type's display name in the current UI language.
		/// </summary>
		private static string TypeName(string t) { return DocType.Get(t).Name(L.Arabic); }

		// ── the runs in a period ────────────────────────────────────────────────
		public ReportResult Register(DateTime from, DateTime to, int? repId) {
			_s.Demand("reports.view");
			var r = new ReportResult { Title = L.T("rpt.commRuns"), Subtitle = Range(from, to), Landscape = true };
			r.Col(L.T("col.runNo"), ColKind.Int, 0.6f).Col(L.T("col.date"), ColKind.Date, 0.9f)
				.Col(L.T("lbl.rep"), ColKind.Text, 1.8f).Col(L.T("lbl.period"), ColKind.Text, 1.8f)
				.Col(L.T("lbl.commBasis"), ColKind.Text, 1f).Col(L.T("col.ratePct"), ColKind.Money, 0.7f)
				.Col(L.T("col.commBase"), ColKind.Money, 1.1f).Col(L.T("col.commission"), ColKind.Money, 1.1f)
				.Col(L.T("col.jvNo"), ColKind.Int, 0.6f).Col(L.T("col.status"), ColKind.Text, 0.8f);
			// Only posted runs go into the totals. Cancelled runs are listed but not summed.
			decimal total = 0m, baseT = 0m;
			// Runs returns newest first, and here the order is turned to oldest first.
			foreach (var x in Runs(repId, from, to).OrderBy(q => q.RunDate).ThenBy(q => q.Id)) {
				if (x.Status == "P") { baseT += x.BaseTotal; total += x.Commission; }
				// On profit-basis runs, users without view.profit see a blank base but still see
				// the commission.
				var hide = x.Basis == "P" && !_s.Can("view.profit");
				r.Add(x.DocumentId, x.Id, x.RunDate, x.RepName, Money.Dt(x.From) + " – " + Money.Dt(x.To),
					L.T("basis." + x.Basis), x.Rate, hide ? null : (object)x.BaseTotal, x.Commission, x.DocNo,
					L.T("status." + x.Status));
			}
			// Ten slots, one per column: slot 2 holds the label, 6 the base total and 7 the
			// commission total.
			r.Totals = new object[10]; r.Totals[2] = L.T("lbl.totalPosted"); r.Totals[6] = baseT; r.Totals[7] = total;
			return r;
		}

		// ── every rep's sales, profit, commission and balance for the period ────
		public ReportResult Summary(DateTime from, DateTime to) {
			// Every figure but commission and balance comes from documents dated within the
			// period.
			_s.Demand("reports.view");
			from = from.Date; to = to.Date;
			var r = new ReportResult { Title = L.T("rpt.repSummary"), Subtitle = Range(from, to), Landscape = true };
			r.Col(L.T("col.code"), ColKind.Text, 0.6f).Col(L.T("lbl.rep"), ColKind.Text, 1.8f)
				.Col(L.T("col.invoices"), ColKind.Int, 0.6f).Col(L.T("col.salesNet"), ColKind.Money, 1.1f)
				.Col(L.T("col.returnsNet"), ColKind.Money, 1.1f).Col(L.T("col.netSales"), ColKind.Money, 1.1f)
				.Col(L.T("col.grossProfit"), ColKind.Money, 1.1f).Col(L.T("col.commission"), ColKind.Money, 1.1f)
				.Col(L.T("col.repDue"), ColKind.Money, 1.1f);
			// the sales rep is taken from the document, as it stands
			var headers = Db.Query("SELECT d.SalesRepId, d.DocType, COUNT(*) AS K FROM Documents d "
				+ "WHERE d.Status=? AND d.DocType IN ('SI','SR','SD') AND (d.IsAdvance=? OR d.IsAdvance IS NULL) AND d.DocDate>=? AND d.DocDate<=? GROUP BY d.SalesRepId, d.DocType",
				x => new { Rep = Db.NI(x, "SalesRepId") ?? 0, T = Db.S(x, "DocType"), K = Db.I(x, "K") },
				"P", false, from, to);
			// Net and cost per rep and document type, counting advance documents only when
			// IsAdvance is false or null.
			var notes = Db.Query("SELECT d.SalesRepId, d.DocType, SUM(l.NetAmount) AS N, SUM(l.CostAmount) AS C "
				+ "FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId "
				+ "WHERE d.Status=? AND d.DocType IN ('SI','SR','SD') AND (d.IsAdvance=? OR d.IsAdvance IS NULL) AND d.DocDate>=? AND d.DocDate<=? GROUP BY d.SalesRepId, d.DocType",
				x => new { Rep = Db.NI(x, "SalesRepId") ?? 0, T = Db.S(x, "DocType"), N = Db.D(x, "N"), C = Db.D(x, "C") },
				"P", false, from, to);
			// Commission is assigned to the period by run date, not by the dates of the documents
			// it paid.
			var cm = Db.Query("SELECT RepId, SUM(Commission) AS C FROM CommissionRuns WHERE Status=? AND RunDate>=? AND RunDate<=? GROUP BY RepId",
				x => new { Rep = Db.I(x, "RepId"), C = Db.D(x, "C") }, "P", from, to);
			var commBy = cm.ToDictionary(x => x.Rep, x => x.C);
			var reps = new SalesRepService(_s).List(false);
			var repIds = reps.Select(x => x.Id).ToList();
			// Documents with no rep are grouped under ID 0, and that ID gets its own "no rep" row.
			if (headers.Any(x => x.Rep == 0)) repIds.Add(0);
			decimal colS = 0m, colR = 0m, colP = 0m, colC = 0m, colD = 0m; int colK = 0;
			foreach (var id in repIds) {
				var rep = reps.FirstOrDefault(x => x.Id == id);
				var invs = headers.Where(x => x.Rep == id && x.T == "SI").Sum(x => x.K);
				// SI and SD both count as sales, and SR counts as returns.
				var sales = notes.Where(x => x.Rep == id && x.T != "SR").Sum(x => x.N);
				var ret = notes.Where(x => x.Rep == id && x.T == "SR").Sum(x => x.N);
				// Gross profit subtracts SI cost minus SR cost, and SD cost is never subtracted.
				// For example, SI net 1,000 cost 600, SD 100, and SR net 200 cost 120 give sales
				// 1,100, returns 200 and profit 900 - 480 = 420.
				var profit = sales - ret - (notes.Where(x => x.Rep == id && x.T == "SI").Sum(x => x.C)
					- notes.Where(x => x.Rep == id && x.T == "SR").Sum(x => x.C));
				var comm = commBy.ContainsKey(id) ? commBy[id] : 0m;
				// The account balance as of the end of the period, sign flipped as in Statement. A
				// rep without an account shows 0.
				var due = rep != null && rep.AccountId.HasValue
					? -new AccountService(_s).Balance(rep.AccountId.Value, to) : 0m;
				// An inactive rep with no activity, commission or balance is left out. Profit is
				// not part of that check.
				if (rep != null && !rep.IsActive && invs == 0 && sales == 0m && ret == 0m && comm == 0m && due == 0m) continue;
				colS += sales; colR += ret; colP += profit; colC += comm; colD += due; colK += invs;
				r.Add(rep != null && rep.AccountId.HasValue ? RowLink.ToAccount(rep.AccountId.Value) : RowLink.None,
					rep == null ? "" : rep.Code, rep == null ? L.T("lbl.noRep") : rep.Name(L.Arabic),
					invs, sales, ret, sales - ret, profit, comm, due);
			}
			// Nine slots line up with the columns, and net sales is worked out from the sales and
			// returns totals.
			r.Totals = new object[9]; r.Totals[1] = L.T("lbl.total"); r.Totals[2] = colK;
			r.Totals[3] = colS; r.Totals[4] = colR; r.Totals[5] = colS - colR; r.Totals[6] = colP; r.Totals[7] = colC; r.Totals[8] = colD;
			r.FooterLines.Add(L.T("lbl.repSummaryNote"));
			// Profit is always computed but dropped from the output for users without view.profit.
			if (!_s.Can("view.profit")) r.DropColumns(6);
			return r;
		}

		// ── one rep's sales and returns, for checking one against its paper ─────
		public ReportResult Documents(DateTime from, DateTime to, int? repId) {
			// Every posted sales document dated in the period, with an optional rep filter.
			_s.Demand("reports.view");
			from = from.Date; to = to.Date;
			var r = new ReportResult { Title = L.T("rpt.repDocuments"), Subtitle = Range(from, to), Landscape = true };
			r.Col(L.T("col.date"), ColKind.Date, 0.9f).Col(L.T("col.docType"), ColKind.Text, 1.2f)
				.Col(L.T("col.no"), ColKind.Int, 0.6f).Col(L.T("lbl.customer"), ColKind.Text, 1.8f)
				.Col(L.T("lbl.rep"), ColKind.Text, 1.4f).Col(L.T("col.salesNet"), ColKind.Money, 1.1f)
				.Col(L.T("col.grossProfit"), ColKind.Money, 1.1f).Col(L.T("col.runNo"), ColKind.Text, 0.8f);
			// the earliest posted run that paid each document
			var paid = Db.Query("SELECT l.DocumentId, r.Id FROM CommissionRunLines l INNER JOIN CommissionRuns r ON r.Id=l.RunId WHERE l.Kind=? AND r.Status=?",
				x => new { D = Db.I(x, "DocumentId"), R = Db.I(x, "Id") }, "D", "P");
			// A document paid by more than one posted run shows the lowest run ID.
			var runOf = paid.GroupBy(x => x.D).ToDictionary(g => g.Key, g => g.Min(x => x.R));
			// Reps missing from this list, and documents with no rep, show the "no rep" label.
			var names = new SalesRepService(_s).List(false).ToDictionary(x => x.Id);
			var rows = Db.Query(
				"SELECT d.Id, d.DocType, d.DocNo, d.DocDate, d.SalesRepId, d.IsAdvance, p.NameAr, p.NameEn, "
				+ "(SELECT SUM(NetAmount) FROM DocLines WHERE DocumentId=d.Id) AS N, "
				+ "(SELECT SUM(CostAmount) FROM DocLines WHERE DocumentId=d.Id) AS C FROM Documents d "
				+ "LEFT JOIN Parties p ON p.Id=d.PartyId WHERE d.Status=? AND d.DocType IN ('SI','SR','SD') "
				+ "AND d.DocDate>=? AND d.DocDate<=?" + (repId.HasValue ? " AND d.SalesRepId=" + repId.Value : "")
				+ " ORDER BY d.DocDate, d.DocType, d.DocNo",
				x => new { Id = Db.I(x, "Id"), T = Db.S(x, "DocType"), No = Db.I(x, "DocNo"),
					Dt = Db.T(x, "DocDate"), Rep = Db.NI(x, "SalesRepId"), Adv = Db.B(x, "IsAdvance"),
					N = Db.D(x, "N"), C = Db.D(x, "C"), P = PartyName(x) },
				"P", from, to);
			decimal tn = 0m, tg = 0m;
			foreach (var x in rows) {
				// Advance documents are fetched but never listed or totalled.
				if (x.Adv) continue;
				var sign = x.T == "SR" ? -1 : 1;
				// SD has no cost, and returns are negated. An SR with net 200 and cost 120 shows
				// -200 sales and -80 gross profit.
				var s = sign * x.N; var g = sign * (x.N - (x.T == "SD" ? 0 : x.C));
				tn += s; tg += g;
				var rep = x.Rep.HasValue && names.ContainsKey(x.Rep.Value) ? names[x.Rep.Value].Name(L.Arabic) : L.T("lbl.noRep");
				// The last column holds the paying run's number, or a dash for a document not paid
				// yet.
				r.Add(x.Id, x.Dt, TypeName(x.T), x.No, x.P, rep, s, g, runOf.ContainsKey(x.Id) ? runOf[x.Id].ToString(CultureInfo.InvariantCulture) : "—");
			}
			r.Totals = new object[8]; r.Totals[1] = L.T("lbl.total"); r.Totals[5] = tn; r.Totals[6] = tg;
			// Gross profit is dropped for users without view.profit, as in Summary.
			if (!_s.Can("view.profit")) r.DropColumns(6);
			return r;
		}

		// ── one rep's account, and what is owed for the selling ────────────────
		public ReportResult Statement(int repId, DateTime from, DateTime to) {
			_s.Demand("reports.view");
			var rep = new SalesRepService(_s).Get(repId);
			if (rep == null) throw new BusinessException(L.T("err.repMissing"));
			ReportResult r;
			if (rep.AccountId.HasValue) {
				// The account statement is reused as it is, with its title and subtitle set below.
				r = new ReportService(_s).AccountStatement(rep.AccountId.Value, from, to);
				r.FooterLines.Clear();   // replaced by the rep's own lines below
			} else {
				// A rep without an account gets an empty table with the same columns.
				r = new ReportResult();
				r.Col(L.T("col.date"), ColKind.Date, 1f).Col(L.T("col.docType"), ColKind.Text, 1.3f)
					.Col(L.T("col.no"), ColKind.Int, 0.6f).Col(L.T("col.description"), ColKind.Text, 3f)
					.Col(L.T("col.debit"), ColKind.Money, 1.1f).Col(L.T("col.credit"), ColKind.Money, 1.1f)
					.Col(L.T("col.balance"), ColKind.Money, 1.2f);
			}
			r.Title = L.T("rpt.repStatement") + ": " + rep.Code + " - " + rep.Name(L.Arabic);
			r.Subtitle = Range(from, to);
			// The balance at the end of the period is negated. Zero or more is shown as due to the
			// rep, less than zero as owed by the rep, and the amount is printed without its sign.
			var bal = rep.AccountId.HasValue
				? -new AccountService(_s).Balance(rep.AccountId.Value, to.Date) : 0m;
			r.FooterLines.Add(L.T(bal >= 0 ? "lbl.repNetDue" : "lbl.repNetOwes") + ": " + Money.F(Math.Abs(bal)));
			return r;
		}
	}
}
