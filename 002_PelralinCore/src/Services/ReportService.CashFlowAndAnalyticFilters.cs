/*
 * Builds an indirect-method cash-flow statement and supplies helpers for slicing revenue and
 * expense journal lines by cost centre and project. CashFlow first collects sets of account ids
 * from CashBanks, from system-keyed account subtrees and from the fixed-asset register. It then
 * sums each account's period movement once and derives every statement line as a signed net over
 * one of those sets. It ends by checking opening cash plus the change against the ledger's closing
 * cash balance. CcFilter and PjFilter return SQL fragments that can be appended to a WHERE clause,
 * such as the extra argument of PnlTotals, whose rows Rev, Exp and Cogs reduce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Financial reports. Each one is a story told in runs measured against the sheet's columns.
    /// </summary>
    public sealed partial class ReportService
    {
        /// <summary>Cash-flow statement, indirect method, reconciled against the cash and bank balances.</summary>
        public ReportResult CashFlow(DateTime from, DateTime to)
        {
            // Both permissions are demanded before any query runs.
            _s.Demand("reports.financial"); _s.Demand("view.profit");
            var r = new ReportResult { Title = L.T("rpt.cashFlow"), Subtitle = Range(from, to) };
            r.Col(L.T("col.description"), ColKind.Text, 3.2f).Col(L.T("col.amount"), ColKind.Money, 1.2f)
             .Col(L.T("col.total"), ColKind.Money, 1.2f);

            var acc = new AccountService(_s);
            // Resolves an account by its SystemKey and returns it with all its descendants; a
            // missing key yields an empty set, so the dependent line sums to zero instead of
            // failing.
            Func<string, HashSet<int>> S = key =>
            {
                var id = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", key);
                return id == null || id is DBNull ? new HashSet<int>() : new HashSet<int>(acc.DescendantIds(Convert.ToInt32(id)));
            };
            // Kinds C and B count as cash; cheque accounts (R received, P paid) are kept apart and
            // folded into receivables and payables below.
            var cash = new HashSet<int>(Db.Query("SELECT AccountId FROM CashBanks WHERE Kind='C' OR Kind='B'", x => Db.I(x, "AccountId")));
            var chequesIn = new HashSet<int>(Db.Query("SELECT AccountId FROM CashBanks WHERE Kind='R'", x => Db.I(x, "AccountId")));
            var chequesOut = new HashSet<int>(Db.Query("SELECT AccountId FROM CashBanks WHERE Kind='P'", x => Db.I(x, "AccountId")));
            var receivables = S("CUSTOMERS");
            var payables = S("SUPPLIERS");
            var inventory = S("INVENTORY");
            var vat = new HashSet<int>(S("VAT_IN").Concat(S("VAT_OUT")));
            // Finds a group account by code and nature and returns its subtree; only the first
            // match is used, and no match gives an empty set.
            Func<string, string, HashSet<int>> Under = (code, nature) =>
            {
                var n = Db.Query("SELECT Id FROM Accounts WHERE Code=? AND IsGroup=? AND Nature=?",
                                 x => Db.I(x, "Id"), code, true, nature);
                return n.Count == 0 ? new HashSet<int>() : new HashSet<int>(acc.DescendantIds(n[0]));
            };
            // Fixed assets: every account a register row names, plus the asset group `11`.
            var assets = new HashSet<int>(
                Db.Query("SELECT DISTINCT AssetAccountId AS A FROM FixedAssets", x => Db.I(x, "A"))
                  .Concat(Under("11", "A")));
            var loans = Under("22", "L");
            // Accumulated-depreciation accounts: their credit balance is the depreciation charge, and
            // they are already within the asset sets above. Carved out so investing reports net book
            // value and not the same assets twice.
            var accum = new HashSet<int>(Db.Query("SELECT DISTINCT AccumAccountId AS A FROM FixedAssets", x => Db.I(x, "A")));
            // Without this removal the accumulated-depreciation credits would offset asset
            // purchases inside dFA as well as being added back as depreciation.
            assets.ExceptWith(accum);
            var retained = S("RETAINED");
            // Year-end closings and opening balances suppressed.
            var mv = Db.Query(
                "SELECT j.AccountId AS A, a.Nature AS N, SUM(j.Debit) AS D, SUM(j.Credit) AS C " +
                "FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId " +
                "WHERE j.EntryDate>=? AND j.EntryDate<=? " +
                "AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC') " +
                "AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='OB' OR DocType='OS') " +
                "GROUP BY j.AccountId, a.Nature", x => new AccountMoveRow<int, string, decimal, decimal>(Db.I(x, "A"), Db.S(x, "N"),
                                                             Db.D(x, "D"), Db.D(x, "C")), from.Date, to.Date);
            // Credit minus debit means an increase in an asset reads as a cash outflow:
            // receivables debited 500 and credited 200 give -300.
            Func<Func<int, bool>, decimal> Net = pick => mv.Where(m => pick(m.A)).Sum(m => m.C - m.D);

            // Revenue credits of 1000 against expense debits of 600 give a profit of 400.
            var profit = mv.Where(m => m.N == "R" || m.N == "X").Sum(m => m.C - m.D);
            // Non-cash charges.
            var depreciation = mv.Where(m => accum.Contains(m.A)).Sum(m => m.C);
            // Debits to those accounts, negated, are added to the fixed-asset net on the investing
            // line.
            var disposalGain = -mv.Where(m => accum.Contains(m.A)).Sum(m => m.D);
            // An account counts as profit-and-loss if any of its movement rows has nature R or X;
            // such accounts are already inside profit.
            Func<int, bool> isPnl = a => mv.Any(m => m.A == a && (m.N == "R" || m.N == "X"));
            // Signed movements.
            var dAR = Net(a => receivables.Contains(a) || chequesIn.Contains(a));
            var dAP = Net(a => payables.Contains(a) || chequesOut.Contains(a));
            var dInv = Net(a => inventory.Contains(a));
            var dVat = Net(a => vat.Contains(a));
            var dFA = Net(a => assets.Contains(a)) + disposalGain;   // purchases less book value
            // Equity-nature accounts other than retained earnings, plus the loan group, make up
            // the line shown under the equity label; cash and P&L accounts are excluded.
            var dLoans = Net(a => !cash.Contains(a) && !isPnl(a) &&
                                  ((mv.Any(m => m.A == a && m.N == "E") && !retained.Contains(a)) || loans.Contains(a)));
            var dRetained = Net(a => retained.Contains(a));
            var known = new HashSet<int>(cash.Concat(chequesIn).Concat(chequesOut).Concat(receivables)
                .Concat(payables).Concat(inventory).Concat(vat).Concat(assets).Concat(accum)
                .Concat(retained).Concat(loans));
            // Catches accounts no other set names and that are neither P&L nor equity, so their
            // movement still reaches operating cash.
            var dOther = Net(a => !known.Contains(a) && !isPnl(a) && !mv.Any(m => m.A == a && m.N == "E"));

            var operating = profit + depreciation + dAR + dInv + dAP + dVat + dOther;
            r.Add(L.T("cf.operating"));
            r.Add("   " + L.T("cf.netProfit"), profit);
            r.Add("   " + L.T("cf.depreciation"), depreciation);
            r.Add("   " + L.T("cf.receivables"), dAR);
            r.Add("   " + L.T("cf.inventory"), dInv);
            r.Add("   " + L.T("cf.payables"), dAP);
            r.Add("   " + L.T("cf.vat"), dVat);
            r.Add("   " + L.T("cf.other"), dOther);
            // Subtotal rows leave the amount column empty and place the figure in the total
            // column.
            r.Add(L.T("cf.netOperating"), null, operating);

            r.Add(L.T("cf.investing"));
            r.Add("   " + L.T("cf.fixedAssets"), dFA);
            r.Add(L.T("cf.netInvesting"), null, dFA);

            r.Add(L.T("cf.financing"));
            r.Add("   " + L.T("cf.equity"), dLoans);
            // The retained line appears only when non-zero, but it always enters the financing
            // subtotal.
            if (dRetained != 0) r.Add("   " + L.T("cf.retained"), dRetained);
            r.Add(L.T("cf.netFinancing"), null, dLoans + dRetained);

            var change = operating + dFA + dLoans + dRetained;
            // Ids are integers, so they can be joined straight into the IN() list.
            var cs = string.Join(",", cash);
            // With no cash/bank accounts the IN() list is empty, which is a syntax error, not a zero.
            var opening = cash.Count == 0 ? 0m :
                Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE EntryDate<? AND AccountId IN (" + cs + ")", from.Date) +
                Db.ScalarDec("SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j WHERE j.EntryDate>=? AND j.EntryDate<=? " +
                             "AND j.AccountId IN (" + cs + ") AND j.DocumentId IN (SELECT Id FROM Documents WHERE DocType='OB' OR DocType='OS')", from.Date, to.Date);
            // The ledger closing balance includes every document up to the end date; it is used
            // only for the footer check.
            var closing = cash.Count == 0 ? 0m :
                Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE EntryDate<=? AND AccountId IN (" + string.Join(",", cash) + ")", to.Date);
            r.Add(L.T("cf.openingCash"), null, opening);
            // The closing total is computed as opening plus change, not read from the ledger.
            r.Totals = new object[] { L.T("cf.closingCash"), null, opening + change };
            // Opening 1000 plus change 250 against a ledger closing of 1250 shows a tick; against
            // 1200 the footer shows the difference 50.
            r.FooterLines.Add(L.T("cf.check") + ": " + Money.F(opening + change) + " / " + Money.F(closing) +
                              (opening + change == closing ? "  ✓" : "  ≠ (" + (opening + change - closing).ToString("0.####",System.Globalization.CultureInfo.InvariantCulture) + ")"));
            r.FooterLines.Add(L.T("cf.note"));
            r.FooterLines.Add(L.T("cf.disposalNote"));
            return r;
        }

        /// <summary>
        /// The cost-centre filter. 0 = lines carrying no cost centre; any other id takes that
        /// centre and its sub-centres.
        /// </summary>
        private string CcFilter(int? costCenterId, string alias)
        {
            // No value means no filter at all.
            if (!costCenterId.HasValue) return "";
            // The alias is concatenated directly, so callers pass it with its trailing dot, or
            // empty for an unaliased table.
            if (costCenterId.Value == 0) return " AND " + alias + "CostCenterId IS NULL";
            // A node and its sub-centres.
            var ids = string.Join(",", new CostCenterService(_s).Subtree(costCenterId.Value)
                                            .Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // The ids are formatted invariantly, so the list is the same whatever the current
            // culture.
            return " AND " + alias + "CostCenterId IN (" + ids + ")";
        }
        /// <summary>The project analogue of <see cref="CcFilter"/>. 0 = lines carrying NO project.</summary>
        private static string PjFilter(int? projectId, string alias)
        {
            if (!projectId.HasValue) return "";
            // Unlike cost centres, a project filter matches the exact id only, with no
            // sub-projects.
            return projectId.Value == 0
                ? " AND " + alias + "ProjectId IS NULL"
                : " AND " + alias + "ProjectId=" + projectId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private string ProjectName(int id)
        {
            // Id 0 is the pseudo-project for lines carrying no project.
            if (id == 0) return L.T("lbl.noProject");
            var p = Db.Query("SELECT Code, NameAr, NameEn FROM Projects WHERE Id=?",
                x => Db.S(x, "Code") + " " + AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")), id);
            // An unknown id yields an empty name.
            return p.Count == 0 ? "" : p[0];
        }
        /// <summary>The cost-centre and project this report is filtered BY, named, for the subtitle.</summary>
        private string AnalyticSubtitle(int? costCenterId, int? projectId)
        {
            // Each active filter appends a separator and a label; with neither filter set the
            // subtitle addition is empty.
            var s = "";
            if (costCenterId.HasValue) s += "   —   " + L.T("lbl.costCenter") + ": " + CostCenterName(costCenterId.Value);
            if (projectId.HasValue) s += "   —   " + L.T("lbl.project") + ": " + ProjectName(projectId.Value);
            return s;
        }

        // Revenue and expense totals by cost centre, project, nature, class and allocation basis,
        // year-end closings excluded.
        private List<Agg> PnlTotals(DateTime from, DateTime to, string extra)
        {
            // A null cost centre or project is read as 0, matching the 0 convention of the
            // filters; Alloc is true when the row has a non-empty allocation basis. The extra
            // fragment lands before GROUP BY, so it must start with " AND".
            return Db.Query(
                "SELECT j.CostCenterId AS Cc, j.ProjectId AS Pj, a.Nature AS N, a.AccClass AS K, j.AllocBasis AS B, SUM(j.Debit) AS D, SUM(j.Credit) AS C " +
                "FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId " +
                "WHERE j.EntryDate>=? AND j.EntryDate<=? AND (a.Nature='R' OR a.Nature='X') AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC')" + extra + " " +
                "GROUP BY j.CostCenterId, j.ProjectId, a.Nature, a.AccClass, j.AllocBasis",
                x => new Agg { Cc = Db.NI(x, "Cc") ?? 0, Pj = Db.NI(x, "Pj") ?? 0, N = Db.S(x, "N"), K = Db.S(x, "K"),
                             Alloc = Db.S(x, "B") != "", D = Db.D(x, "D"), C = Db.D(x, "C") }, from.Date, to.Date);
        }
        /// <summary>
        /// Revenue is credit minus debit and expense is debit minus credit, so Rev minus Exp gives
        /// net profit; Cogs is the expense subset with class COS.
        /// </summary>
        private static decimal Rev(IEnumerable<Agg> a) { return a.Where(x => x.N == "R").Sum(x => x.C - x.D); }
        private static decimal Exp(IEnumerable<Agg> a) { return a.Where(x => x.N == "X").Sum(x => x.D - x.C); }
        private static decimal Cogs(IEnumerable<Agg> a) { return a.Where(x => x.N == "X" && x.K == "COS").Sum(x => x.D - x.C); }
        private List<CostCenter> CentresAndNone()
        {
            var l = new CostCenterService(_s).List(false);
            // Adds a pseudo-centre with Id 0 so the rows PnlTotals maps to cost centre 0 have an
            // entry to match.
            l.Add(new CostCenter { Id = 0, Code = "", NameAr = L.T("lbl.noCostCenter"), NameEn = L.T("lbl.noCostCenter") });
            return l;
        }
        /// <summary>
        /// Returns net as a percentage of revenue, null when revenue is zero to avoid dividing by
        /// zero: revenue 2000 and net 300 give 15.
        /// </summary>
        private static decimal? Margin(decimal rev, decimal net) { return rev == 0 ? (decimal?)null : Money.R2(net * 100 / rev); }
    }
}
