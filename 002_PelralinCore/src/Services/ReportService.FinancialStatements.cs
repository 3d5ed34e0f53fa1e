/*
 * Builds the financial and party reports as ReportResult tables: the caller gets columns, rows
 * with drill-down links, a totals row and sometimes footer lines. Each public report first demands
 * one or more permissions through _s and then fills the table in a fixed order. Trial balance,
 * income statement and balance sheet share AccountTotals and differ in which account levels they
 * show and which rows feed the subtotals. Party balances and aging walk the parties from
 * PartyService one at a time. The aging reports use AgeAccount, which matches settling movements
 * against the oldest open amounts first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>The financial/business reports of the system: registers, ledger, trial balance, income,
    /// balance sheet, party balances, aging.</summary>
    public sealed partial class ReportService
    {
        public ReportResult TrialBalance(DateTime from, DateTime to, int maxLevel, bool leavesOnly,
            int? costCenterId = null, int? projectId = null)
        {
            // Both permissions must pass before any data is read; the trial balance exposes cost
            // figures as well as financial ones.
            _s.Demand("reports.financial"); _s.Demand("view.cost");
            var r = new ReportResult { Title = L.T("rpt.trialBalance"), Subtitle = Range(from, to) + AnalyticSubtitle(costCenterId, projectId), Landscape = true };
            // Restricting by cost center or project changes the figures, so the footer adds a note
            // whenever either filter is given.
            if (costCenterId.HasValue || projectId.HasValue) r.FooterLines.Add(L.T("lbl.ccAnalyticNote"));
            r.Col(L.T("col.accountCode"), ColKind.Text, 1f).Col(L.T("col.account"), ColKind.Text, 2.6f)
             .Col(L.T("col.openDr"), ColKind.Money, 1f).Col(L.T("col.openCr"), ColKind.Money, 1f)
             .Col(L.T("col.periodDr"), ColKind.Money, 1f).Col(L.T("col.periodCr"), ColKind.Money, 1f)
             .Col(L.T("col.closeDr"), ColKind.Money, 1f).Col(L.T("col.closeCr"), ColKind.Money, 1f);
            // Running totals for the six money columns: opening Dr/Cr, period Dr/Cr and closing
            // Dr/Cr, in that order.
            var tot = new decimal[6];
            foreach (var a in AccountTotals(from, to, false, costCenterId, projectId))
            {
                // In leaves-only mode the level limit is ignored and only non-group accounts are
                // shown; otherwise every account down to maxLevel is shown, group or not.
                bool show = leavesOnly ? !a.Group : a.Level <= maxLevel;
                // Accounts with no opening balance and no period movement are skipped even when
                // they pass the level filter.
                if (!show || (a.OpenDr == 0 && a.OpenCr == 0 && a.Dr == 0 && a.Cr == 0)) continue;
                // Opening and closing are netted and then split by sign into one column. Example:
                // OpenDr 500, OpenCr 200 gives opNet 300 in the opening Dr column; with Dr 100 and
                // Cr 700, clNet is 300 + 100 − 700 = −300, shown as 300 in the closing Cr column.
                decimal opNet = a.OpenDr - a.OpenCr, clNet = opNet + a.Dr - a.Cr;
                // Names are indented two spaces per level below 1, and positions 2 to 7 hold boxed
                // decimals so the totals loop can cast them back.
                var vals = new object[] { a.Code, new string(' ', (a.Level - 1) * 2) + AccName(a.Ar, a.En), opNet > 0 ? opNet : 0m, opNet < 0 ? -opNet : 0m, a.Dr, a.Cr, clNet > 0 ? clNet : 0m, clNet < 0 ? -clNet : 0m };
                r.Add(RowLink.ToAccount(a.Id), vals);
                // Totals take only leaf rows in leaves-only mode, otherwise only level-1 rows,
                // however deep maxLevel goes, so rows shown at deeper levels never add to the
                // totals.
                if (leavesOnly || a.Level == 1) for (int i = 0; i < 6; i++) tot[i] += (decimal)vals[i + 2];
            }
            r.Totals = new object[] { null, L.T("lbl.total"), tot[0], tot[1], tot[2], tot[3], tot[4], tot[5] };
            return r;
        }

        public ReportResult IncomeStatement(DateTime from, DateTime to)
        { return IncomeStatement(from, to, null); }

        /// <summary>
        /// Turns a cost center id into "code name" text; id 0 returns the localized no-cost-center
        /// label, and an id with no matching row returns an empty string.
        /// </summary>
        string CostCenterName(int id)
        {
            if (id == 0) return L.T("lbl.noCostCenter");
            var l = Db.Query<string>("SELECT Code, NameAr, NameEn FROM CostCenters WHERE Id=?",
                x => Db.S(x, "Code") + " " + AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")), id);
            return l.Count > 0 ? l[0] : "";
        }

        /// <summary>Income/expense detailed by cost center.</summary>
        public ReportResult CostCenterSummary(DateTime from, DateTime to)
        {
            // Needs the profit permission as well as financial reports, because the report shows
            // revenue, expense and net per cost center.
            _s.Demand("reports.financial"); _s.Demand("view.profit");
            var r = new ReportResult { Title = L.T("rpt.costCenterSummary"), Subtitle = Range(from, to) };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("lbl.costCenter"), ColKind.Text, 2.5f)
             .Col(L.T("nature.R"), ColKind.Money, 1.2f).Col(L.T("nature.X"), ColKind.Money, 1.2f)
             .Col(L.T("col.net"), ColKind.Money, 1.2f);
            // One query returns debit and credit sums grouped by cost center and account nature,
            // for revenue (R) and expense (X) accounts only, leaving out entries of documents with
            // DocType 'YC'. Entries with no cost center get key 0.
            var rows = Db.Query(
                "SELECT j.CostCenterId AS Cc, a.Nature AS N, SUM(j.Debit) AS D, SUM(j.Credit) AS C FROM JournalEntries j " +
                "INNER JOIN Accounts a ON a.Id=j.AccountId WHERE j.EntryDate>=? AND j.EntryDate<=? AND (a.Nature='R' OR a.Nature='X') " +
                "AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC') GROUP BY j.CostCenterId, a.Nature",
                x => { var c = Db.NI(x, "Cc"); return new { Cc = c ?? 0, N = Db.S(x, "N"), D = Db.D(x, "D"), C = Db.D(x, "C") }; }, from.Date, to.Date);
            var cc = Db.Query("SELECT Id, Code, NameAr, NameEn FROM CostCenters ORDER BY Code",
                x => new { Id = Db.I(x, "Id"), Code = Db.S(x, "Code"), Name = AccName(Db.S(x, "NameAr"), Db.S(x, "NameEn")) });
            decimal totR = 0, totX = 0;
            // A synthetic entry with Id 0 is appended so that entries without a cost center get
            // their own row. It has the same anonymous shape as the query rows, which Concat
            // needs. Grouped rows whose cost center id is neither 0 nor in CostCenters are not
            // shown.
            foreach (var c in cc.Concat(new[] { new { Id = 0, Code = "", Name = L.T("lbl.noCostCenter") } }))
            {
                // Revenue is credit minus debit and expense is debit minus credit. Example:
                // credits 1000 and debits 100 on R give 900; debits 400 on X give 400; net 500.
                var r1 = rows.Where(s => s.Cc == c.Id && s.N == "R").Sum(s => s.C - s.D);
                var x1 = rows.Where(s => s.Cc == c.Id && s.N == "X").Sum(s => s.D - s.C);
                // A cost center is skipped only when both its revenue and its expense net to zero.
                if (r1 == 0 && x1 == 0) continue;
                r.Add(RowLink.ToCostCenter(c.Id), new object[] { c.Code, c.Name, r1, x1, r1 - x1 });
                totR += r1; totX += x1;
            }
            r.Totals = new object[] { null, L.T("lbl.total"), totR, totX, totR - totX };
            return r;
        }

        /// <summary>Income statement — optionally restricted to one cost center (one project's profit).</summary>
        public ReportResult IncomeStatement(DateTime from, DateTime to, int? costCenterId)
        { return IncomeStatement(from, to, costCenterId, null); }

        /// <summary>Income statement (قائمة الدخل) — revenues minus expenses for a period, with the net
        /// profit; optionally restricted to one cost center.</summary>
        public ReportResult IncomeStatement(DateTime from, DateTime to, int? costCenterId, int? projectId)
        {
            // The profit permission is needed because the report ends with net profit or loss.
            _s.Demand("reports.financial"); _s.Demand("view.profit");
            var r = new ReportResult { Title = L.T("rpt.income"), Subtitle = Range(from, to) + AnalyticSubtitle(costCenterId, projectId) };
            r.Col(L.T("col.accountCode"), ColKind.Text, 1f).Col(L.T("col.account"), ColKind.Text, 3f)
             .Col(L.T("col.amount"), ColKind.Money, 1.2f).Col(L.T("col.total"), ColKind.Money, 1.2f);
            var acc = AccountTotals(from, to, true, costCenterId, projectId);
            decimal revenue = 0m, expense = 0m;
            foreach (string nat in new[] { "R", "X" })
            {
                // The nature subtotal is taken from level-1 accounts, not from the detail rows
                // listed below them.
                var level1 = acc.Where(a => a.Level == 1 && a.Nature == nat).ToList();
                // Rows added with link 0 are headings and subtotals; only account rows get an
                // account link.
                r.Add(0, new object[] { "", L.T("nature." + nat), null, null });
                decimal subtotal = 0m;
                foreach (var a in acc.Where(a => a.Nature == nat && a.Level >= 2 && a.Level <= 3))
                {
                    // Revenue is credit-normal and expense debit-normal, so the sign flips by
                    // nature to keep normal balances positive.
                    decimal bal = nat == "R" ? a.Cr - a.Dr : a.Dr - a.Cr;
                    if (bal == 0) continue;
                    // Level-3 balances go in the amount column and level-2 balances in the total
                    // column, so the two levels can be told apart.
                    r.Add(RowLink.ToAccount(a.Id), new object[] { a.Code, new string(' ', (a.Level - 1) * 2) + AccName(a.Ar, a.En), a.Level == 3 ? (object)bal : null, a.Level == 2 ? (object)bal : null });
                }
                foreach (var a in level1) subtotal += nat == "R" ? a.Cr - a.Dr : a.Dr - a.Cr;
                r.Add(0, new object[] { "", L.T("lbl.total") + " " + L.T("nature." + nat), null, subtotal });
                if (nat == "R") revenue = subtotal; else expense = subtotal;
            }
            // Cost of sales sums only non-group expense accounts whose Class is "COS", which keeps
            // group totals from being counted twice. Gross profit is revenue minus this figure,
            // while net profit below uses all expenses.
            decimal cos = acc.Where(a => !a.Group && a.Nature == "X" && a.Class == "COS").Sum(a => a.Dr - a.Cr);
            r.Add(0, new object[] { "", L.T("lbl.costOfSales"), null, cos });
            r.Add(0, new object[] { "", L.T("lbl.grossProfit"), null, revenue - cos });
            decimal net = revenue - expense;
            // The label of the totals row changes to net loss when net is negative; the amount
            // keeps its sign.
            r.Totals = new object[] { null, net >= 0 ? L.T("lbl.netProfit") : L.T("lbl.netLoss"), null, net };
            return r;
        }

        /// <summary>Net profit of a period (revenue − expense totals).</summary>
        public decimal NetProfit(DateTime from, DateTime to)
        {
            // Revenue is the negated debit-minus-credit sum, that is credit minus debit, over all
            // journal entries of R accounts in the date range. Unlike CostCenterSummary, no
            // document type is left out.
            decimal rev = -Db.ScalarDec("SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId WHERE a.Nature=? AND j.EntryDate>=? AND j.EntryDate<=?", "R", from.Date, to.Date);
            decimal exp = Db.ScalarDec("SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId WHERE a.Nature=? AND j.EntryDate>=? AND j.EntryDate<=?", "X", from.Date, to.Date);
            return rev - exp;
        }

        /// <summary>Balance sheet (قائمة المركز المالي) — assets, liabilities and equity totals as of a
        /// date, with the element balances and the accumulated net profit (since the company's
        /// beginning) shown as a current-equity line so that الأصول = الخصوم + حقوق الملكية.</summary>
        public ReportResult BalanceSheet(DateTime asOf)
        {
            _s.Demand("reports.financial"); _s.Demand("view.profit");
            var r = new ReportResult { Title = L.T("rpt.balanceSheet"), Subtitle = L.T("lbl.asOf") + " " + Money.Dt(asOf) };
            r.Col(L.T("col.accountCode"), ColKind.Text, 1f).Col(L.T("col.account"), ColKind.Text, 3f)
             .Col(L.T("col.amount"), ColKind.Money, 1.2f).Col(L.T("col.total"), ColKind.Money, 1.2f);

            // A start date of 1900-01-01 takes in the whole history, so balances are cumulative up
            // to asOf.
            var acc = AccountTotals(new DateTime(1900, 1, 1), asOf, false);
            decimal profit = NetProfit(new DateTime(1900, 1, 1), asOf);
            decimal totA = 0, totL = 0, totE = 0;
            foreach (var nat in new[] { "A", "L", "E" })
            {
                r.Add(0, new object[] { "", L.T("nature." + nat), null, null });
                decimal subtotal = 0m;
                foreach (var a in acc.Where(a => a.Nature == nat && a.Level >= 2 && a.Level <= 3))
                {
                    // Assets are debit-normal; liabilities and equity are credit-normal.
                    decimal bal = nat == "A" ? a.Dr - a.Cr : a.Cr - a.Dr;
                    if (bal == 0) continue;
                    r.Add(RowLink.ToAccount(a.Id), new object[] { a.Code, new string(' ', (a.Level - 1) * 2) + AccName(a.Ar, a.En), a.Level == 3 ? (object)bal : null, a.Level == 2 ? (object)bal : null });
                    // Subtotals add only level-2 balances; level-3 rows appear for detail but are
                    // not added again.
                    if (a.Level == 2) subtotal += bal;
                }
                if (nat == "E")
                {
                    // Accumulated profit since 1900 becomes an equity line. Without it, assets
                    // would differ from liabilities plus equity by the undistributed result.
                    r.Add(0, new object[] { "", L.T("lbl.currentProfit"), null, profit });
                    subtotal += profit;
                }
                r.Add(0, new object[] { "", L.T("lbl.total") + " " + L.T("nature." + nat), null, subtotal });
                if (nat == "A") totA = subtotal; else if (nat == "L") totL = subtotal; else totE = subtotal;
            }
            r.Totals = new object[] { null, L.T("lbl.liabEquity"), null, totL + totE };
            // The footer compares total assets with liabilities plus equity and marks ✓ when they
            // are equal, ≠ otherwise.
            r.FooterLines.Add(L.T("lbl.totalAssets") + ": " + Money.F(totA) + "    " + L.T("lbl.liabEquity") + ": " + Money.F(totL + totE)
                + (totA == totL + totE ? "  ✓" : "  ≠"));
            return r;
        }

        /// <summary>Outstanding balance per customer/supplier as of a date (إجمالي مركز العملاء/الموردين).</summary>
        public ReportResult PartyBalances(string kind, DateTime asOf)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T(kind == "C" ? "rpt.customerBalances" : "rpt.supplierBalances"), Subtitle = L.T("lbl.asOf") + " " + Money.Dt(asOf) };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("col.name"), ColKind.Text, 3f)
             .Col(L.T("col.phone"), ColKind.Text, 1.2f)
             .Col(L.T("col.debit"), ColKind.Money, 1.1f).Col(L.T("col.credit"), ColKind.Money, 1.1f).Col(L.T("col.balance"), ColKind.Money, 1.2f);
            decimal td = 0, tc = 0;
            // Two scalar queries per party sum all debits and credits on its account up to asOf.
            foreach (var p in new PartyService(_s).List(kind))
            {
                decimal dr = Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?", p.AccountId, asOf.Date);
                decimal cr = Db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?", p.AccountId, asOf.Date);
                // Parties with no movement are skipped. A party whose debits and credits cancel
                // still shows, with balance zero.
                if (dr == 0 && cr == 0) continue;
                td += dr; tc += cr;
                // Balance is always debit minus credit, for customers and suppliers alike; the
                // mobile number is preferred when it is not empty.
                r.Add(RowLink.ToAccount(p.AccountId), new object[] { p.Code, p.Name(L.Arabic), p.Mobile != "" ? p.Mobile : p.Phone, dr, cr, dr - cr });
            }
            r.Totals = new object[] { null, L.T("lbl.total"), null, td, tc, td - tc };
            return r;
        }

        /// <summary>Aging of receivables/payables into 0-30 / 31-60 / 61-90 / over 90 days.</summary>
        public ReportResult Aging(string kind, DateTime asOf)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T(kind == "C" ? "rpt.customerAging" : "rpt.supplierAging"), Subtitle = L.T("lbl.asOf") + " " + Money.Dt(asOf), Landscape = true };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("col.name"), ColKind.Text, 2.6f)
             .Col("0-30", ColKind.Money, 1f).Col("31-60", ColKind.Money, 1f).Col("61-90", ColKind.Money, 1f)
             .Col("> 90", ColKind.Money, 1f).Col(L.T("col.balance"), ColKind.Money, 1.2f);
            var tot = new decimal[5];
            foreach (var p in new PartyService(_s).List(kind))
            {
                decimal[] b = AgeAccount(kind, p.AccountId, asOf);
                decimal net = b[4];
                // A party is left out only when its net and all four buckets are zero.
                if (net == 0 && b[0] + b[1] + b[2] + b[3] == 0) continue;
                r.Add(RowLink.ToAccount(p.AccountId), new object[] { p.Code, p.Name(L.Arabic), b[0], b[1], b[2], b[3], net });
                for (int i = 0; i < 4; i++) tot[i] += b[i];
                tot[4] += net;
            }
            r.Totals = new object[] { null, L.T("lbl.total"), tot[0], tot[1], tot[2], tot[3], tot[4] };
            return r;
        }


        /// <summary>Aging breakdown of one customer/supplier — the four buckets (0-30 / 31-60 / 61-90 / over 90)
        /// plus the net balance, as of a date. For statement printing.</summary>
        public decimal[] AgingOf(string kind, int partyId, DateTime asOf)
        {
            _s.Demand("reports.view");
            // The party id is first mapped to its account id, then aged like any other account.
            int accId = Db.ScalarInt("SELECT AccountId FROM Parties WHERE Id=?", partyId);
            return AgeAccount(kind, accId, asOf);
        }

        /// <summary>Aging breakdown for an account by its id directly.  Works for parties and independent accounts alike.</summary>
        public decimal[] AgingOfAccount(string kind, int accountId, DateTime asOf)
        {
            _s.Demand("reports.view");
            return AgeAccount(kind, accountId, asOf);
        }

        /// <summary>Ages one account using the FIFO rule: the opposite movements (in AR: credits, in AP: debits)
        /// settle the OLDEST debits first, and only the remainder is bucketed by how long the oldest unsettled
        /// amounts have been due.</summary>
        private decimal[] AgeAccount(string kind, int accountId, DateTime asOf)
        {
            // Entries are ordered by date and then Id so the FIFO match is stable. Amt is debit
            // minus credit for kind "C" and credit minus debit otherwise, so open amounts are
            // always positive.
            var rows = Db.Query("SELECT EntryDate, Debit, Credit FROM JournalEntries WHERE AccountId=? AND EntryDate<=? ORDER BY EntryDate, Id",
                x => new { D = Db.T(x, "EntryDate"), Amt = kind == "C" ? Db.D(x, "Debit") - Db.D(x, "Credit") : Db.D(x, "Credit") - Db.D(x, "Debit") }, accountId, asOf.Date);
            var debits = new List<KeyValuePair<DateTime, decimal>>();
            decimal settle = 0m;
            foreach (var r in rows)
            {
                // Positive amounts are open items; zero and negative amounts all go into one
                // settlement pool.
                if (r.Amt > 0) { debits.Add(new KeyValuePair<DateTime, decimal>(r.D, r.Amt)); continue; }
                settle += -r.Amt;
            }
            var b = new decimal[5];
            foreach (var f in debits)
            {
                decimal rem = f.Value;
                // Each item, oldest first, uses as much of the pool as it can. Example at asOf 31
                // Mar: +100 on 1 Jan, +200 on 15 Feb, −150 on 10 Mar. The pool is 150; 1 Jan is
                // fully settled, and 150 of 15 Feb stays open at age 44 days, in bucket 31-60.
                decimal used = Math.Min(settle, rem);
                rem -= used; settle -= used;
                if (rem <= 0) continue;
                int age = (asOf.Date - f.Key.Date).Days;
                // Ages 0-30 go to bucket 0, 31-60 to 1, 61-90 to 2 and anything older to 3.
                b[age <= 30 ? 0 : age <= 60 ? 1 : age <= 90 ? 2 : 3] += rem;
            }
            // Any pool left over after all items is an overpayment, so it is subtracted from the
            // net balance while the buckets stay non-negative.
            b[4] = b[0] + b[1] + b[2] + b[3] - settle;
            return b;
        }

        /// <summary>Item data report (بيان بيانات الصنف).</summary>
        public ReportResult ItemData(DateTime asOf)
        {
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T("rpt.itemData"), Subtitle = L.T("lbl.asOf") + " " + Money.Dt(asOf) };
            r.Col(L.T("col.code"), ColKind.Text, 1f).Col(L.T("col.item"), ColKind.Text, 2.6f).Col(L.T("col.category"), ColKind.Text, 1.4f)
             .Col(L.T("col.location"), ColKind.Text, 1f).Col(L.T("col.manufacturer"), ColKind.Text, 1.2f).Col(L.T("col.origin"), ColKind.Text, 1f)
             .Col(L.T("col.warranty"), ColKind.Text, 1f).Col(L.T("col.salePrice"), ColKind.Money, 1f).Col(L.T("col.discountPct"), ColKind.Qty, 0.7f)
             .Col(L.T("col.offer"), ColKind.Text, 1.6f);
            var sections = new ItemSections(_s).All();
            foreach (var it in new ItemService(_s).List(true))
            {
                string offer = "";
                // Offer text is built only when OfferQty is positive. A missing start or end date
                // shows as "…", and the on/off flag is judged at asOf.
                if (it.OfferQty > 0)
                {
                    string core = L.T("lbl.offerText", it.OfferQty.ToString("0.####"), Money.F(it.OfferPrice));
                    offer = core + ((it.OfferFrom.HasValue || it.OfferTo.HasValue) ? " (" + (it.OfferFrom.HasValue ? Money.Dt(it.OfferFrom.Value) : "…") + " – " + (it.OfferTo.HasValue ? Money.Dt(it.OfferTo.Value) : "…") + ")" : "")
                        + " — " + L.T(PriceService.OfferActive(it, asOf) ? "lbl.offerOn" : "lbl.offerOff");
                }
                // Items with no category get an empty category column instead of a path.
                r.Add(RowLink.ToItem(it.Id), new object[] { it.Code, it.Name(L.Arabic), it.CategoryId.HasValue ? ItemSections.PathOf(sections, it.CategoryId, L.Arabic) : "", it.ShelfLocation, it.Manufacturer, it.Origin, it.Warranty,
                    it.SalePrice, it.DiscountPct, offer });
            }
            return r;
        }
    }
}
