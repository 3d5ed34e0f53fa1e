/*
 * Builds the cost-centre and project analytic reports as ReportResult tables. Each method declares
 * its columns, loads journal figures with inline SQL or with PnlTotals, and walks the centres from
 * CentresAndNone to add detail rows, subtotals, Totals and footer notes. Cost and profit figures
 * depend on the "view.cost" and "view.profit" permissions. Without "view.cost", cost accounts from
 * CostAccountIds are left out of the rows, or the cost columns are dropped, and a footer note says
 * so.
 */
using System; using System.Collections.Generic; using System.Data; using System.IO; using System.Linq;
using Pelralin.Core.Domain; using Pelralin.Core.Infrastructure; using Pelralin.Core.Localization;
namespace Pelralin.Core.Services
{
    public sealed partial class ReportService
    {
        // ---------------- كشف حساب مركز تكلفة ----------------
        public ReportResult CostCenterStatement(int costCenterId, DateTime from, DateTime to, int? accountId, int? projectId)
        {
            _s.Demand("reports.financial");
            var r = new ReportResult
            {
                Title = L.T("rpt.ccStatement") + ": " + CostCenterName(costCenterId),
                Subtitle = Range(from, to) + AnalyticSubtitle(null, projectId),
                Landscape = true
            };
            r.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.docType"), ColKind.Text, 1.2f)
             .Col(L.T("col.no"), ColKind.Int, 0.6f).Col(L.T("col.account"), ColKind.Text, 2.2f)
             .Col(L.T("col.costCenter"), ColKind.Text, 1.4f)
             .Col(L.T("col.description"), ColKind.Text, 2.4f).Col(L.T("col.debit"), ColKind.Money, 1)
             .Col(L.T("col.credit"), ColKind.Money, 1).Col(L.T("col.balance"), ColKind.Money, 1.1f);

            // With an account given, the statement covers that account and all its descendants
            // from DescendantIds. Without one, it covers only accounts whose Nature is 'R' or 'X'.
            string acc = accountId.HasValue
                ? " AND j.AccountId IN (" + string.Join(",", new AccountService(_s).DescendantIds(accountId.Value)) + ")"
                : " AND (a.Nature='R' OR a.Nature='X')";
            // One filter string serves both the opening query and the period query, so the opening
            // balance and the detail lines cover the same centre, project and accounts. NoClosing
            // is appended to both.
            string ccf = CcFilter(costCenterId, "j.") + PjFilter(projectId, "j.") + acc + NoClosing;
            // A null hide means nothing is filtered. Otherwise it holds the account ids whose
            // lines are kept out of both the opening balance and the detail rows.
            var hide = _s.Can("view.cost") ? null : CostAccountIds();
            // Maps each centre id to "code name" so every line can show its own centre. The line's
            // centre may differ from costCenterId when CcFilter takes in more than one centre.
            var centers = new CostCenterService(_s).List(false).ToDictionary(x => x.Id, x => x.Code + " " + x.Name(L.Arabic));

            decimal opening = 0;
            // The opening balance is debit minus credit before the from date. It is grouped per
            // account so hidden accounts can be dropped after the query instead of inside the SQL.
            foreach (var o in Db.Query("SELECT j.AccountId AS A, SUM(j.Debit-j.Credit) AS V FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId WHERE j.EntryDate<?" + ccf + " GROUP BY j.AccountId", x => new { A = Db.I(x, "A"), V = Db.D(x, "V") }, from.Date))
                if (hide == null || !hide.Contains(o.A)) opening += o.V;

            // The opening row puts a positive balance in the debit column and a negative one in
            // credit. An opening of -250 shows debit 0, credit 250 and balance -250.
            r.Add(0, from.Date, "", null, "", "", L.T("lbl.openingBalance"),
                  opening > 0 ? opening : 0m, opening < 0 ? -opening : 0m, opening);
            // The running balance starts from the opening, so the balance column carries on from
            // it. td and tc count only period movements.
            decimal run = opening, td = 0, tc = 0;
            bool hidden = false;
            foreach (var x in Db.Query(
                "SELECT j.EntryDate, j.Debit, j.Credit, j.Description, j.AccountId, j.CostCenterId, d.DocType, d.DocNo, d.Id AS DId, a.Code, a.NameAr, a.NameEn FROM (JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId) INNER JOIN Accounts a ON a.Id=j.AccountId WHERE j.EntryDate>=? AND j.EntryDate<=?" + ccf + " ORDER BY j.EntryDate, d.DocNo, j.Id",
                x => new { D = Db.T(x, "EntryDate"), Dr = Db.D(x, "Debit"), Cr = Db.D(x, "Credit"), Desc = Db.S(x, "Description"), A = Db.I(x, "AccountId"), Cc = Db.NI(x, "CostCenterId") ?? 0, T = Db.S(x, "DocType"), N = Db.I(x, "DocNo"), Id = Db.I(x, "DId"), Acc = Db.S(x, "Code") + " " + AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")) },
                from.Date, to.Date))
            {
                // A hidden line is skipped before it reaches the running balance or the totals.
                // The flag only controls the footer note.
                if (hide != null && hide.Contains(x.A)) { hidden = true; continue; }
                run = run + x.Dr - x.Cr; td += x.Dr; tc += x.Cr;
                // A line with no centre reads as 0. Its centre cell is blank unless that id is a
                // key in centers.
                r.Add(x.Id, x.D, DocTypeName(x.T), x.N, x.Acc, centers.ContainsKey(x.Cc) ? centers[x.Cc] : "", x.Desc, x.Dr, x.Cr, run);
            }
            // The debit and credit totals leave out the opening row. The balance total is the
            // closing balance, opening included.
            r.Totals = new object[] { null, L.T("lbl.total"), null, null, null, null, td, tc, run };
            r.FooterLines.Add(L.T("lbl.ccAnalyticNote"));
            if (hidden) r.FooterLines.Add(L.T("lbl.costLinesHidden"));
            return r;
        }

        // ---------------- مصروفات حسب مركز التكلفة ----------------
        public ReportResult ExpensesByCostCenter(DateTime from, DateTime to, int? costCenterId)
        {
            _s.Demand("reports.financial");
            var r = new ReportResult { Title = L.T("rpt.ccExpenses"), Subtitle = Range(from, to) + AnalyticSubtitle(costCenterId, null) };
            r.Col(L.T("col.costCenter"), ColKind.Text, 1.8f).Col(L.T("col.accountCode"), ColKind.Text, 0.9f)
             .Col(L.T("col.account"), ColKind.Text, 2.4f).Col(L.T("col.amount"), ColKind.Money, 1.1f)
             .Col(L.T("col.share"), ColKind.Qty, 0.8f);

            var hide = _s.Can("view.cost") ? null : CostAccountIds();
            // Only expense-nature accounts ('X') are summed. Entries from documents of type 'YC'
            // are excluded. Net amounts are grouped per centre and account.
            string sql = "SELECT j.CostCenterId AS Cc, j.AccountId AS A, a.Code AS Code, a.NameAr AS Ar, a.NameEn AS En, SUM(j.Debit-j.Credit) AS V FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId WHERE j.EntryDate>=? AND j.EntryDate<=? AND a.Nature='X' AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC')" + CcFilter(costCenterId, "j.") + " GROUP BY j.CostCenterId, j.AccountId, a.Code, a.NameAr, a.NameEn";
            // Zero net amounts and hidden cost accounts are dropped here. A centre left with no
            // rows then gets no block at all.
            var rows = Db.Query(sql, x => new { Cc = Db.NI(x, "Cc") ?? 0, A = Db.I(x, "A"), Code = Db.S(x, "Code"), Name = AccName(Db.S(x, "Ar"), Db.S(x, "En")), V = Db.D(x, "V") }, from.Date, to.Date)
                       .Where(x => x.V != 0 && (hide == null || !hide.Contains(x.A))).ToList();
            decimal grand = 0;
            foreach (var c in CentresAndNone())
            {
                var group = rows.Where(x => x.Cc == c.Id).OrderBy(x => x.Code).ToList();
                if (group.Count == 0) continue;
                // ct is the centre's total. The share column is each account's part of it in
                // percent, rounded by Money.R2. An account of 30 in a centre totalling 120 shows
                // 25.
                decimal ct = group.Sum(x => x.V);
                string nm = (c.Code == "" ? "" : c.Code + " ") + c.Name(L.Arabic);
                // The share stays empty when the centre total is zero, which avoids dividing by
                // zero when debits and credits cancel out.
                foreach (var x in group) r.Add(RowLink.ToAccount(x.A), nm, x.Code, x.Name, x.V, ct == 0 ? null : (object)Money.R2(x.V * 100 / ct));
                // The subtotal row links to the centre and always shows a share of 100.
                r.Add(RowLink.ToCostCenter(c.Id), nm, "", L.T("lbl.total") + " " + nm, ct, 100m);
                grand += ct;
            }
            r.Totals = new object[] { L.T("lbl.total"), null, null, grand, null };
            // The note is added whenever hiding applies, even if no row was removed. The statement
            // report adds it only when a line was actually skipped.
            if (hide != null) r.FooterLines.Add(L.T("lbl.costLinesHidden"));
            return r;
        }

        // ---------------- تحليل بالمركز والمشروع ----------------
        public ReportResult CostCenterAnalysis(DateTime from, DateTime to, int? projectId)
        {
            _s.Demand("reports.financial");
            _s.Demand("view.profit");
            var r = new ReportResult
            {
                Title = L.T("rpt.ccAnalysis"),
                Subtitle = Range(from, to) + AnalyticSubtitle(null, projectId),
                Landscape = true
            };
            r.Col(L.T("col.code"), ColKind.Text, 0.7f).Col(L.T("col.costCenter"), ColKind.Text, 2)
             .Col(L.T("col.revenue"), ColKind.Money, 1.1f).Col(L.T("col.cogs"), ColKind.Money, 1.1f)
             .Col(L.T("col.grossProfit"), ColKind.Money, 1.1f).Col(L.T("col.directExp"), ColKind.Money, 1.1f)
             .Col(L.T("col.allocatedExp"), ColKind.Money, 1.1f).Col(L.T("col.netResult"), ColKind.Money, 1.1f)
             .Col(L.T("col.margin"), ColKind.Qty, 0.7f);

            // Each PnlTotals row carries a centre (Cc), a nature (N), a kind (K), an allocation
            // flag (Alloc) and debit and credit sums (D, C). Here those are used to split
            // expenses.
            var rows = PnlTotals(from, to, PjFilter(projectId, "j."));
            var t = new decimal[6];
            foreach (var cc in CentresAndNone())
            {
                var b = rows.Where(x => x.Cc == cc.Id).ToList();
                if (b.Count == 0) continue;
                decimal rev = Rev(b), cog = Cogs(b);
                // Direct expenses are 'X' accounts that are not kind "COS" and not allocated.
                // Allocated expenses are the same set with Alloc true. Cost of sales comes from
                // Cogs instead.
                decimal dir = b.Where(x => x.N == "X" && x.K != "COS" && !x.Alloc).Sum(x => x.D - x.C);
                decimal al = b.Where(x => x.N == "X" && x.K != "COS" && x.Alloc).Sum(x => x.D - x.C);
                decimal net = rev - cog - dir - al;
                // A centre is skipped only when all four parts are zero. A non-zero net therefore
                // always gets a row.
                if (rev == 0 && cog == 0 && dir == 0 && al == 0) continue;
                r.Add(RowLink.ToCostCenter(cc.Id), cc.Code, cc.Name(L.Arabic), rev, cog, rev - cog, dir, al, net, Margin(rev, net));
                // t follows the money columns in order: revenue, cogs, gross profit, direct,
                // allocated, net. Totals reuses Margin on the summed revenue and net.
                t[0] += rev; t[1] += cog; t[2] += rev - cog; t[3] += dir; t[4] += al; t[5] += net;
            }
            r.Totals = new object[] { null, L.T("lbl.total"), t[0], t[1], t[2], t[3], t[4], t[5], Margin(t[0], t[5]) };
            r.FooterLines.Add(L.T("lbl.ccAnalyticNote"));
            if (!_s.Can("view.cost"))
            {
                // Totals are built before the drop, so the drop removes the values from Totals
                // too. Counting from zero, positions 3 and 4 in the column order are cogs and
                // gross profit.
                r.DropColumns(3, 4);
                r.FooterLines.Add(L.T("lbl.costLinesHidden"));
            }
            return r;
        }

        // ---------------- شجرة مراكز التكلفة ----------------
        public ReportResult CostCenterTree(DateTime from, DateTime to)
        {
            _s.Demand("reports.financial");
            _s.Demand("view.profit");
            var r = new ReportResult { Title = L.T("rpt.ccTree"), Subtitle = Range(from, to) };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("col.costCenter"), ColKind.Text, 2.4f)
             .Col(L.T("col.ownEntries"), ColKind.Money, 1.1f).Col(L.T("col.revenue"), ColKind.Money, 1.1f)
             .Col(L.T("col.expenses"), ColKind.Money, 1.1f).Col(L.T("col.netResult"), ColKind.Money, 1.1f);
            var rows = PnlTotals(from, to, "");
            var ccSvc = new CostCenterService(_s);
            decimal gRev = 0, gExp = 0;
            foreach (var c in CentresAndNone())
            {
                // The no-centre entry (id 0) covers only itself. Every other centre takes its
                // whole subtree, so revenue and expenses roll up from child centres.
                var branch = c.Id == 0 ? new HashSet<int> { 0 } : ccSvc.Subtree(c.Id);
                var b = rows.Where(x => branch.Contains(x.Cc)).ToList();       // بالشجرة
                var own = rows.Where(x => x.Cc == c.Id).ToList();              // القيود المباشرة
                decimal rev = Rev(b), ex = Exp(b);
                // The own-entries column uses only lines posted straight to this centre. The last
                // column is the rolled-up revenue minus expenses.
                decimal net = Rev(own) - Exp(own);
                // The skip looks at the rolled-up figures, so a group centre with no own entries
                // still shows when its children have activity.
                if (rev == 0 && ex == 0) continue;
                // Indentation grows with depth. Level 2 gets only the arrow, and level 3 gets 6
                // spaces before it.
                r.Add(RowLink.ToCostCenter(c.Id), c.Code,
                      (c.Level > 1 ? new string(' ', (c.Level - 2) * 6) + "↳ " : "") + c.Name(L.Arabic) + (c.IsGroup ? "  [" + L.T("lbl.groupCenter") + "]" : ""),
                      net, rev, ex, rev - ex);
                // Only level-1 rows feed the grand totals, because deeper levels are already
                // counted in their parents' subtrees.
                if (c.Level == 1) { gRev += rev; gExp += ex; }
            }
            r.Totals = new object[] { null, L.T("lbl.total"), null, gRev, gExp, gRev - gExp };
            return r;
        }

        // ---------------- مقارنة مع الفترة السابقة ----------------
        public ReportResult CostCenterCompare(DateTime from, DateTime to)
        {
            _s.Demand("reports.financial");
            _s.Demand("view.profit");
            // The period length counts both ends. From day 11 to day 20 is 10 days, so the
            // previous period runs from day 1 to day 10, ending the day before from.
            int days = (int)(to.Date - from.Date).TotalDays + 1;
            DateTime prevTo = from.Date.AddDays(-1), prevFrom = prevTo.AddDays(1 - days);
            var r = new ReportResult
            {
                Title = L.T("rpt.ccCompare"),
                Subtitle = L.T("col.current") + ": " + Range(from, to) + "   —   " + L.T("col.previous") + ": " + Range(prevFrom, prevTo)
            };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("col.costCenter"), ColKind.Text, 2.4f)
             .Col(L.T("col.current"), ColKind.Money, 1.2f).Col(L.T("col.previous"), ColKind.Money, 1.2f)
             .Col(L.T("col.change"), ColKind.Money, 1.1f).Col(L.T("col.changePct"), ColKind.Qty, 0.8f);
            var cur = PnlTotals(from, to, "");
            var prev = PnlTotals(prevFrom, prevTo, "");
            decimal gc = 0, gp = 0;
            foreach (var c in CentresAndNone())
            {
                decimal nc = Rev(cur.Where(x => x.Cc == c.Id).ToList()) - Exp(cur.Where(x => x.Cc == c.Id).ToList());
                decimal np = Rev(prev.Where(x => x.Cc == c.Id).ToList()) - Exp(prev.Where(x => x.Cc == c.Id).ToList());
                if (nc == 0 && np == 0) continue;
                // The percentage is measured against the absolute previous net, so its sign
                // follows the direction of change. A previous -200 and current -100 give +50. It
                // stays empty when the previous net is zero.
                r.Add(RowLink.ToCostCenter(c.Id), c.Code, c.Name(L.Arabic), nc, np, nc - np, np == 0 ? null : (object)Money.R2((nc - np) * 100 / Math.Abs(np)));
                gc += nc; gp += np;
            }
            // The total change percentage is worked out from the grand totals, not by adding up
            // the row percentages.
            r.Totals = new object[] { null, L.T("lbl.total"), gc, gp, gc - gp, gp == 0 ? null : (object)Money.R2((gc - gp) * 100 / Math.Abs(gp)) };
            return r;
        }

        // ---------------- تحليل بالمشروع وتكاليفه ----------------
        public ReportResult ProjectCosts(int projectId, DateTime from, DateTime to)
        {
            // Reuses the income statement filtered by project. Only the title and a footer note
            // are changed.
            var r = IncomeStatement(from, to, null, projectId);
            r.Title = L.T("rpt.projectCosts") + ": " + ProjectName(projectId);
            r.FooterLines.Add(L.T("lbl.ccAnalyticNote"));
            return r;
        }

        public ReportResult ProjectCentres(DateTime from, DateTime to, int? projectId)
        {
            _s.Demand("reports.financial");
            _s.Demand("view.profit");
            var r = new ReportResult { Title = L.T("rpt.projectCentres"), Subtitle = Range(from, to) + AnalyticSubtitle(null, projectId) };
            r.Col(L.T("col.project"), ColKind.Text, 2).Col(L.T("col.costCenter"), ColKind.Text, 2)
             .Col(L.T("col.revenue"), ColKind.Money, 1.1f).Col(L.T("col.expenses"), ColKind.Money, 1.1f)
             .Col(L.T("col.netResult"), ColKind.Money, 1.1f);
            // With no project given, only lines that carry some project are taken, so project-less
            // activity stays out.
            var rows = PnlTotals(from, to, projectId.HasValue ? PjFilter(projectId, "j.") : " AND j.ProjectId IS NOT NULL");
            var projects = new ProjectService(_s).List(false);
            var centers = CentresAndNone();
            decimal gr = 0, ge = 0;
            foreach (var p in projects)
            {
                var pj = rows.Where(x => x.Pj == p.Id).ToList();
                if (pj.Count == 0) continue;
                string nm = p.Code + " " + p.Name(L.Arabic);
                // Each project gets one row per centre with activity, then a subtotal row with no
                // link.
                foreach (var c in centers)
                {
                    var sub = pj.Where(x => x.Cc == c.Id).ToList();
                    decimal rv = Rev(sub), ex = Exp(sub);
                    if (rv == 0 && ex == 0) continue;
                    r.Add(RowLink.ToCostCenter(c.Id), nm, (c.Code == "" ? "" : c.Code + " ") + c.Name(L.Arabic), rv, ex, rv - ex);
                }
                // The project subtotal sums all of the project's lines, not just the rows shown,
                // and it alone feeds the grand totals.
                decimal pr = Rev(pj), pe = Exp(pj);
                r.Add(RowLink.None, nm, L.T("lbl.total") + " " + nm, pr, pe, pr - pe);
                gr += pr; ge += pe;
            }
            r.Totals = new object[] { L.T("lbl.total"), null, gr, ge, gr - ge };
            return r;
        }
    }
}
