/*
 * Builds ledger reports (revenue and expense lines with no cost center, cost-center allocations,
 * account statements and journal detail) as ReportResult objects, and sums per-account opening and
 * period totals for balance-type reports. Each public report first calls Demand on the session and
 * declares its columns. It then runs a query over JournalEntries joined to Documents and Accounts
 * with the dates passed as placeholders, and appends rows plus a Totals array aligned to those
 * columns. When the session lacks "view.cost", CostAccountIds supplies the accounts whose lines
 * are dropped, and a footer line records the omission. AccName and DocTypeName resolve display
 * names so one query serves both languages.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // كل تقرير يولّد عبر نتيجة موحدة، و الرقابة تتم داخل الخدمة نفسها كي لا تتجاوز نداءً بعينه الواجهة
    public sealed partial class ReportService
    {
        /// <summary>
        /// The session is kept for permission checks (Demand, Can) and is passed to every
        /// AccountService and CostCenterService these reports create.
        /// </summary>
        public ReportService(Session s) { _s = s; }

        /// <summary>
        /// Builds the "from &lt;date&gt;  to &lt;date&gt;" subtitle from localized labels and dates
        /// formatted by Money.Dt.
        /// </summary>
        private static string Range(System.DateTime from, System.DateTime to)
        {
            return L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to);
        }

        /// <summary>
        /// Uses the English name only when the UI is not Arabic and an English name exists, so an
        /// untranslated account still shows its Arabic name.
        /// </summary>
        private string AccName(string ar, string en)
        {
            return (!L.Arabic && !string.IsNullOrEmpty(en)) ? en : ar;
        }

        /// <summary>
        /// Maps the stored document-type code through DocType.Get to its name in the current
        /// language.
        /// </summary>
        private static string DocTypeName(string code)
        {
            return DocType.Get(code).Name(L.Arabic);
        }

        // معرّفات حسابات التكلفة و أحفادها، كي تجد الحسم الرقابي
        private HashSet<int> CostAccountIds()
        {
            // Seed accounts come from two criteria: the system keys INVENTORY, COGS and INV_ADJ,
            // and any account whose class is COS.
            var ids = new HashSet<int>(Db.Query("SELECT Id FROM Accounts WHERE SystemKey IN ('INVENTORY','COGS','INV_ADJ') OR AccClass='COS'",
                d => Db.I(d, "Id")));
            var accountSvc = new AccountService(_s);
            var hidden = new HashSet<int>();
            // Only ids returned by DescendantIds are collected, so a seed id is in the result only
            // if DescendantIds includes it.
            foreach (int id in ids)
                foreach (int d in accountSvc.DescendantIds(id)) hidden.Add(d);
            return hidden;
        }

        // قيود الإيرادات و المصروف بلا مركز تكلفة، عدا قيود الإقفال
        public ReportResult UnallocatedEntries(System.DateTime from, System.DateTime to)
        {
            // The financial-reports permission is required before any query runs.
            _s.Demand("reports.financial");
            var r = new ReportResult { Title = L.T("rpt.ccUnallocated"), Subtitle = Range(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.docType"), ColKind.Text, 1.2f).Col(L.T("col.no"), ColKind.Int, .6f)
             .Col(L.T("col.account"), ColKind.Text, 2.4f).Col(L.T("col.description"), ColKind.Text, 2.6f)
             .Col(L.T("col.debit"), ColKind.Money, 1).Col(L.T("col.credit"), ColKind.Money, 1);
            // hide stays null when the user may see cost figures, which turns off all filtering
            // below; otherwise it holds the cost account ids.
            var hide = _s.Can("view.cost") ? null : CostAccountIds();
            var tDr = 0m; var tCr = 0m; var masked = false;
            // Selects lines in the inclusive date range that have no cost center and sit on
            // accounts of nature R or X, skipping every line of a YC document. Ordering by date,
            // document number and line id keeps each document's lines together.
            var rows = Db.Query(
                "SELECT j.EntryDate, j.Debit, j.Credit, j.Description, j.AccountId, d.DocType, d.DocNo, d.Id AS DId, a.Code, a.NameAr, a.NameEn " +
                "FROM (JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId) INNER JOIN Accounts a ON a.Id=j.AccountId " +
                "WHERE j.EntryDate>=? AND j.EntryDate<=? AND j.CostCenterId IS NULL AND (a.Nature='R' OR a.Nature='X') " +
                "AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC') ORDER BY j.EntryDate, d.DocNo, j.Id",
                d => new
                {
                    D = Db.T(d, "EntryDate"), Dr = Db.D(d, "Debit"), Cr = Db.D(d, "Credit"), Desc = Db.S(d, "Description"),
                    A = Db.I(d, "AccountId"), T = Db.S(d, "DocType"), N = Db.I(d, "DocNo"), Id = Db.I(d, "DId"),
                    Acc = Db.S(d, "Code") + " " + AccName(Db.S(d, "NameAr"), Db.S(d, "NameEn"))
                }, from.Date, to.Date);
            foreach (var x in rows)
            {
                // A hidden line is skipped before it reaches the totals, so the totals cover
                // visible rows only; masked records that at least one line was dropped.
                if (hide != null && hide.Contains(x.A)) { masked = true; continue; }
                tDr += x.Dr; tCr += x.Cr;
                // The row key is the document id, followed by the values in column order.
                r.Add(x.Id, x.D, DocTypeName(x.T), x.N, x.Acc, x.Desc, x.Dr, x.Cr);
            }
            // Totals line up with the seven columns: the label sits under the document-type column
            // and the sums under debit and credit.
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, tDr, tCr };
            if (masked) r.FooterLines.Add(L.T("lbl.costLinesHidden"));
            return r;
        }

        // خطوط القيود المحمّلة على مراكز التكلفة: التخصيص بأساسه، و العكوس، و إعادة التصنيف
        public ReportResult Allocations(System.DateTime from, System.DateTime to)
        {
            _s.Demand("reports.financial");
            var r = new ReportResult { Title = L.T("rpt.ccAllocations"), Subtitle = Range(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.docType"), ColKind.Text, 1.2f).Col(L.T("col.no"), ColKind.Int, .6f)
             .Col(L.T("col.account"), ColKind.Text, 2.2f).Col(L.T("col.costCenter"), ColKind.Text, 1.6f)
             .Col(L.T("col.basis"), ColKind.Text, 1.2f).Col(L.T("col.debit"), ColKind.Money, 1).Col(L.T("col.credit"), ColKind.Money, 1);
            var hide = _s.Can("view.cost") ? null : CostAccountIds();
            // Maps cost center id to "code name" for display; a line whose center is absent from
            // this map gets an empty cell.
            var ccs = new CostCenterService(_s).List(false).ToDictionary(x => x.Id, x => x.Code + " " + x.Name(L.Arabic));
            // Only lines that carry a cost center are read; the reversal flag and the allocation
            // basis decide below how each one is labelled.
            var lines = Db.Query(
                "SELECT j.Id AS JId, j.EntryDate, j.Debit, j.Credit, j.AccountId, j.CostCenterId, j.AllocBasis, j.IsReversal, " +
                "d.DocType, d.DocNo, d.Id AS DId, a.Code, a.NameAr, a.NameEn FROM (JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId) " +
                "INNER JOIN Accounts a ON a.Id=j.AccountId WHERE j.EntryDate>=? AND j.EntryDate<=? AND j.CostCenterId IS NOT NULL " +
                "ORDER BY j.EntryDate, d.DocNo, j.Id",
                d => new
                {
                    Id = Db.I(d, "JId"), D = Db.T(d, "EntryDate"), Dr = Db.D(d, "Debit"), Cr = Db.D(d, "Credit"),
                    A = Db.I(d, "AccountId"), Cc = Db.I(d, "CostCenterId"), B = Db.S(d, "AllocBasis"), Rev = Db.B(d, "IsReversal"),
                    T = Db.S(d, "DocType"), N = Db.I(d, "DocNo"), DId = Db.I(d, "DId"),
                    Acc = Db.S(d, "Code") + " " + AccName(Db.S(d, "NameAr"), Db.S(d, "NameEn"))
                }, from.Date, to.Date);
            // قيد تخصيص (في قيد يومية) في حساب واحد بمركزين، بتوازن بند مركز التصنيف التحليلي،
            // يُعرض بأصله «إعادة تصنيف» لا بأصل «تخصيص خمسي» كالقيود التي تخصصها الدورة
            var reclass = new HashSet<string>(lines.Where(x => x.T == "JV" && !x.Rev)
                .GroupBy(x => x.DId + ":" + x.A)
                .Where(g => g.Select(x => x.Cc).Distinct().Count() > 1 && g.Sum(x => x.Dr - x.Cr) == 0m)
                .Select(g => g.Key));
            var tDr = 0m; var tCr = 0m; var masked = false;
            foreach (var x in lines)
            {
                // Labels are chosen in order: reversal, then a stored allocation basis, then
                // membership in the reclass set. Example: JV document 5 posts Dr 100 to account 40
                // in center A and Cr 100 to account 40 in center B; the key "5:40" has two
                // distinct centers and nets to 0, so both lines show as a reclassification. Had
                // they netted to 20, neither would get a label.
                string basis = x.Rev ? L.T("lbl.reversal")
                             : x.B != "" ? L.T("lbl.allocBasis." + x.B)
                             : reclass.Contains(x.DId + ":" + x.A) ? L.T("lbl.reclass")
                             : null;
                // Lines that match none of the three cases are left out entirely and do not count
                // as masked.
                if (basis == null) continue;
                if (hide != null && hide.Contains(x.A)) { masked = true; continue; }
                tDr += x.Dr; tCr += x.Cr;
                // Unlike the other reports, the row key here is the journal line id, not the
                // document id.
                r.Add(x.Id, x.D, DocTypeName(x.T), x.N, x.Acc, ccs.ContainsKey(x.Cc) ? ccs[x.Cc] : "", basis, x.Dr, x.Cr);
            }
            // Eight entries, one for each of the eight columns, with the sums under debit and
            // credit.
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, null, tDr, tCr };
            if (masked) r.FooterLines.Add(L.T("lbl.costLinesHidden"));
            return r;
        }

        /// <summary>
        /// Unfiltered statement: no cost center or project restriction.
        /// </summary>
        public ReportResult AccountStatement(int accountId, System.DateTime from, System.DateTime to)
        {
            return AccountStatement(accountId, from, to, null, null);
        }

        // كشف حساب مع تحليل اختياري بمركز تكلفة أو مشروع، «الرصيد الافتتاحي والختامي من حركة القيود في النظام»
        // لا من حقول الحسابات، و كشف حساب يشمل حساب تكلفة يتطلب صلاحية عرض التكلفة
        public ReportResult AccountStatement(int accountId, System.DateTime from, System.DateTime to, int? costCenterId, int? projectId)
        {
            // Only the general view permission is needed up front; the cost permission is demanded
            // below only when the statement touches a cost account.
            _s.Demand("reports.view");
            var acc = new AccountService(_s).Get(accountId);
            // The statement covers every id from DescendantIds, so a group account gathers its
            // children's movements.
            var descendants = new AccountService(_s).DescendantIds(accountId);
            // If any covered account is a cost account and the user lacks view.cost,
            // Demand("view.cost") is called, so the session's own rejection applies instead of
            // silently hiding lines.
            if (!_s.Can("view.cost") && descendants.Any(i => CostAccountIds().Contains(i))) _s.Demand("view.cost");
            // The integer ids are joined into the IN list of both queries below.
            string ids = string.Join(",", descendants);
            var r = new ReportResult { Title = L.T("rpt.statement") + ": " + acc.Code + " - " + acc.Name(L.Arabic),
                Subtitle = Range(from, to) + AnalyticSubtitle(costCenterId, projectId) };
            // The analytic filters come in two forms: unprefixed for the single-table opening
            // query, and prefixed with "j." for the joined movement query where column names must
            // be qualified.
            string analyticPl = CcFilter(costCenterId, "") + PjFilter(projectId, "");
            string analyticM = CcFilter(costCenterId, "j.") + PjFilter(projectId, "j.");
            r.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.docType"), ColKind.Text, 1.3f).Col(L.T("col.no"), ColKind.Int, .6f)
             .Col(L.T("col.description"), ColKind.Text, 3f).Col(L.T("col.debit"), ColKind.Money, 1.1f).Col(L.T("col.credit"), ColKind.Money, 1.1f)
             .Col(L.T("col.balance"), ColKind.Money, 1.2f);
            // The balance column holds a running balance, so it is marked non-additive to keep it
            // from being summed like the money columns.
            r.Columns[6].Additive = false;
            // The opening balance is computed from journal movements, as net debit minus credit of
            // all lines dated before from under the same analytic filters.
            decimal opening = Db.ScalarDec(
                "SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId IN (" + ids + ") AND EntryDate<?" + analyticPl, from.Date);
            // A positive opening shows as a debit and a negative one as a credit. For example, an
            // opening of -250 gives debit 0, credit 250 and balance -250. The row has key 0 and is
            // not added to tDr or tCr.
            r.Add(0, from.Date, "", null, L.T("lbl.openingBalance"), opening > 0 ? opening : 0m, opening < 0 ? -opening : 0m, opening);
            decimal bal = opening; var tDr = 0m; var tCr = 0m;
            var rows = Db.Query(
                "SELECT j.EntryDate, j.Debit, j.Credit, j.Description, d.DocType, d.DocNo, d.Id AS DId FROM JournalEntries j " +
                "INNER JOIN Documents d ON d.Id=j.DocumentId WHERE j.AccountId IN (" + ids + ") AND j.EntryDate>=? AND j.EntryDate<=?" + analyticM + " ORDER BY j.EntryDate, d.DocNo, j.Id",
                d => new
                {
                    D = Db.T(d, "EntryDate"), Dr = Db.D(d, "Debit"), Cr = Db.D(d, "Credit"), Desc = Db.S(d, "Description"),
                    T = Db.S(d, "DocType"), N = Db.I(d, "DocNo"), Id = Db.I(d, "DId")
                }, from.Date, to.Date);
            foreach (var x in rows)
            {
                // Each line moves the running balance by debit minus credit; after an opening of
                // -250, a line of Dr 400 gives 150.
                bal += x.Dr - x.Cr; tDr += x.Dr; tCr += x.Cr;
                r.Add(x.Id, x.D, DocTypeName(x.T), x.N, x.Desc, x.Dr, x.Cr, bal);
            }
            // The debit and credit totals cover in-range movements only; the balance cell shows
            // the closing balance.
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, tDr, tCr, bal };
            // A zero closing balance is labelled with the debit word because the test is bal >= 0.
            r.FooterLines.Add(L.T("lbl.closingBalance") + ": " + Money.F(bal) + " " + (bal >= 0 ? L.T("lbl.debitWord") : L.T("lbl.creditWord")));
            // كشف حساب واحد مقيّد بفترة توفّر ميزان الحساب القابل للفحص.
            if (!costCenterId.HasValue && !projectId.HasValue && descendants.Count() == 1)
            { r.Figures["Opening"] = opening; r.Figures["Debit"] = tDr; r.Figures["Credit"] = tCr; r.Figures["Closing"] = bal; r.AccountId = accountId; r.PeriodTo = to.Date; }
            // Figures, AccountId and PeriodTo are filled only for an unfiltered statement whose
            // descendant list has exactly one id.
            return r;
        }

        /// <summary>
        /// Lists every journal line in the range with account code and name, ordered by date,
        /// document type, document number and line id.
        /// </summary>
        public ReportResult JournalDetail(System.DateTime from, System.DateTime to)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T("rpt.journal"), Subtitle = Range(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.docType"), ColKind.Text, 1.3f).Col(L.T("col.no"), ColKind.Int, .6f)
             .Col(L.T("col.accountCode"), ColKind.Text, 1f).Col(L.T("col.account"), ColKind.Text, 2.2f)
             .Col(L.T("col.description"), ColKind.Text, 2.6f).Col(L.T("col.debit"), ColKind.Money, 1.1f).Col(L.T("col.credit"), ColKind.Money, 1.1f);
            var tDr = 0m; var tCr = 0m;
            // Each row is an object array in display order, with the document id appended at index
            // 8 as the row key.
            var rows = Db.Query(
                "SELECT j.EntryDate, j.Debit, j.Credit, j.Description, d.DocType, d.DocNo, d.Id AS DId, a.Code, a.NameAr, a.NameEn " +
                "FROM (JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId) INNER JOIN Accounts a ON a.Id=j.AccountId " +
                "WHERE j.EntryDate>=? AND j.EntryDate<=? ORDER BY j.EntryDate, d.DocType, d.DocNo, j.Id",
                d => new object[] { Db.T(d, "EntryDate"), DocTypeName(Db.S(d, "DocType")), Db.I(d, "DocNo"), Db.S(d, "Code"),
                    AccName(Db.S(d, "NameAr"), Db.S(d, "NameEn")), Db.S(d, "Description"), Db.D(d, "Debit"), Db.D(d, "Credit"), Db.I(d, "DId") }, from.Date, to.Date);
            var hide = _s.Can("view.cost") ? null : CostAccountIds();
            if (hide != null)
            {
                // The rows carry the account code but not its id, so the hidden ids are translated
                // to codes across all accounts and rows are filtered on the code at index 3.
                var accounts = Db.Query("SELECT Id, Code FROM Accounts", d => new { I = Db.I(d, "Id"), C = Db.S(d, "Code") });
                var hiddenCodes = new HashSet<string>(accounts.Where(a => hide.Contains(a.I)).Select(a => a.C));
                rows = rows.Where(x => !hiddenCodes.Contains((string)x[3])).ToList();
                // This footer is added whenever cost is hidden, even if no row was removed.
                r.FooterLines.Add(L.T("lbl.costLinesHidden"));
            }
            foreach (var x in rows)
            {
                // Indices 6 and 7 hold debit and credit; they are totalled after filtering.
                tDr += (decimal)x[6]; tCr += (decimal)x[7];
                r.Add((int)x[8], x[0], x[1], x[2], x[3], x[4], x[5], x[6], x[7]);
            }
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, null, tDr, tCr };
            return r;
        }

        // إجماليات الحسابات كلها دفعة واحدة، الحساب الأب يجمع رصيده من أبنائه
        private List<AccRow> AccountTotals(System.DateTime from, System.DateTime to, bool excludeClosing = false, int? costCenterId = null, int? projectId = null)
        {
            // Loads every account in code order; the returned list keeps that order, and each
            // AccRow collects its own sums and those of its descendants.
            var list = Db.Query("SELECT Id, ParentId, Code, NameAr, NameEn, Nature, AccLevel, IsGroup, AccClass FROM Accounts ORDER BY Code",
                d => new AccRow { Id = Db.I(d, "Id"), Parent = Db.NI(d, "ParentId"), Code = Db.S(d, "Code"), Ar = Db.S(d, "NameAr"),
                    En = Db.S(d, "NameEn"), Nature = Db.S(d, "Nature"), Level = Db.I(d, "AccLevel"), Group = Db.B(d, "IsGroup"), Class = Db.S(d, "AccClass") });
            var map = list.ToDictionary(a => a.Id);
            // With excludeClosing, YC document lines are left out of both the opening and the
            // period sums.
            string ex = excludeClosing ? " AND DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC')" : "";
            // تحليل الميزان بالمركز أو بالمشروع يقصره على حركة المحور
            ex += CcFilter(costCenterId, "") + PjFilter(projectId, "");
            // Opening sums cover lines dated before from, and period sums cover from to to
            // inclusive, each grouped per account.
            var open = Db.Query("SELECT AccountId, SUM(Debit) AS D, SUM(Credit) AS C FROM JournalEntries WHERE EntryDate<?" + ex + " GROUP BY AccountId",
                d => new { A = Db.I(d, "AccountId"), D = Db.D(d, "D"), C = Db.D(d, "C") }, from.Date);
            var period = Db.Query("SELECT AccountId, SUM(Debit) AS D, SUM(Credit) AS C FROM JournalEntries WHERE EntryDate>=? AND EntryDate<=?" + ex + " GROUP BY AccountId",
                d => new { A = Db.I(d, "AccountId"), D = Db.D(d, "D"), C = Db.D(d, "C") }, from.Date, to.Date);
            foreach (var o in open)
            {
                var n = map[o.A];
                // Each sum is added to its account and then to each ancestor by walking Parent up
                // to the root. For example, Dr 50 on account 111 under 11 under 1 adds 50 to the
                // Dr of all three. Opening and period amounts go to separate fields.
                while (n != null) { n.OpenDr += o.D; n.OpenCr += o.C; n = n.Parent.HasValue ? map[n.Parent.Value] : null; }
            }
            foreach (var p in period)
            {
                var n = map[p.A];
                while (n != null) { n.Dr += p.D; n.Cr += p.C; n = n.Parent.HasValue ? map[n.Parent.Value] : null; }
            }
            return list;
        }

        /// <summary>
        /// Trial balance with no cost center or project filter.
        /// </summary>
        public ReportResult TrialBalance(System.DateTime from, System.DateTime to, int maxLevel, bool leavesOnly) { return TrialBalance(from, to, maxLevel, leavesOnly, null, null); }

    }
}
