/*
 * Builds one shared company with a known set of posted documents and checks each report against
 * worked figures and against raw sums over JournalEntries and StockMoves. ReportCompany is an
 * xUnit class fixture, so its constructor runs once and every test in ReportTests reads the same
 * data; a test that posted more documents would change the other tests' figures. Document dates
 * are offsets from DateTime.Today, so the day offsets decide which report periods include each
 * document. Most figures trace from an opening stock of 10 at 5, a purchase of 10 at 7, and a sale
 * of 4 stock pieces at 20 plus a service at 100.
 */
using System;
using System.Linq;
using System.Reflection;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    /// <summary>One company with opening stock and balances, a purchase, a sale, a receipt, a payment and a
    /// journal voucher, all posted through DocumentService as the document form does.</summary>
    public sealed class ReportCompany
    {
        public readonly Session S;
        /// <summary>
        /// D0 is 100 days before today and every document date below is an offset from it; AsOf is
        /// today, which is also the date of the cancellation reversal.
        /// </summary>
        public readonly DateTime D0 = DateTime.Today.AddDays(-100), AsOf = DateTime.Today;
        public readonly int Stock, Svc, Cust, Sup, CustAcc, SupAcc, Rent, Rep, Cc;
        /// <summary>
        /// The documents are kept so tests can compare report links and texts with their Ids and
        /// DocNos.
        /// </summary>
        public readonly Document Si, Pi, Rv, Pv, Jv, VatAdj, VatPaid;

        public ReportCompany()
        {
            S = TestEnv.NewCompany();
            var ms = new MasterService(S);
            // Find returns null if no unit is named Piece, and reading .Id then throws, which
            // fails the fixture.
            int piece = ms.Units().Find(u => u.NameEn == "Piece").Id;
            var isv = new ItemService(S);
            // Saves an item with a single base unit of factor 1 and a VAT rate of 15, and returns
            // the Id that ItemService.Save gives back.
            Func<string, string, decimal, int> item = (code, type, price) =>
            {
                var it = new Item { Code = code, NameAr = "صنف " + code, NameEn = "Item " + code, BaseUnitId = piece, ItemType = type, VatRate = 15, SalePrice = price };
                it.Units.Add(new ItemUnit { UnitId = piece, Factor = 1, IsBase = true, SalePrice = price });
                return isv.Save(it);
            };
            Stock = item("R1", "S", 20); Svc = item("R2", "V", 100);
            var ps = new PartyService(S);
            Cust = ps.Save(new Party { Kind = "C", NameAr = "عميل التقارير", NameEn = "Report customer", Mobile = "0500000001" });
            Sup = ps.Save(new Party { Kind = "S", NameAr = "مورد التقارير", NameEn = "Report supplier", Mobile = "0500000002", VatNo = "310000000000003" });
            // Each saved party has its own ledger account, and tests filter reports and
            // JournalEntries by that account.
            CustAcc = S.Db.ScalarInt("SELECT AccountId FROM Parties WHERE Id=?", Cust);
            SupAcc = S.Db.ScalarInt("SELECT AccountId FROM Parties WHERE Id=?", Sup);
            // The account is found by its code and is used as the expense side of the journal
            // voucher.
            Rent = S.Db.ScalarInt("SELECT Id FROM Accounts WHERE Code=?", "33002001");
            Cc = new CostCenterService(S).Save(new CostCenter { Code = "C1", NameAr = "فرع", NameEn = "Branch" });
            // Rep is read from the saved object's Id, not from a value returned by Save.
            var rep = new SalesRep { NameAr = "مندوب" }; new SalesRepService(S).Save(rep); Rep = rep.Id;

            var d = new DocumentService(S);
            // Each draft is dated D0 plus the given days and has prices exclusive of VAT, so
            // UnitPrice is the net amount and VAT is added on top.
            Func<string, int, Document> draft = (t, day) => { Document x = d.NewDraft(t); x.DocDate = D0.AddDays(day); x.PricesIncVat = false; return x; };
            // Opening stock is 10 pieces at 5, a cost of 50.
            Document os = draft("OS", 0);
            os.Lines.Add(new DocLine { ItemId = Stock, UnitId = piece, Qty = 10, UnitPrice = 5 });
            d.SaveAndPost(os);
            // Opening balances of 1000 for the customer and 500 for cash are dated day 0, before
            // the trial balance and statement periods that start on day 15.
            Document ob = draft("OB", 0);
            ob.Lines.Add(new DocLine { PartyId = Cust, Debit = 1000 });
            ob.Lines.Add(new DocLine { AccountId = new AccountService(S).BySystemKey("CASH").Id, Debit = 500 });
            d.SaveAndPost(ob);
            // The purchase on day 10 is 10 × 7 = 70 net plus 15% VAT of 10.5, so the supplier is
            // owed 80.5 and the average cost becomes (50+70)/20 = 6.
            Pi = draft("PI", 10); Pi.PartyId = Sup; Pi.PayMode = "R"; Pi.EvidenceKind = "T"; Pi.SupplierInvNo = "S-1"; Pi.SupplierInvDate = Pi.DocDate;
            Pi.Lines.Add(new DocLine { ItemId = Stock, UnitId = piece, Qty = 10, UnitPrice = 7, VatRate = 15 });
            d.SaveAndPost(Pi);
            // The sale on day 20 is 4×20 + 1×100 = 180 net with VAT 27, so the customer owes 1000
            // + 207 = 1207. The 4 pieces sold cost 4×6 = 24.
            Si = draft("SI", 20); Si.PartyId = Cust; Si.PayMode = "R";
            Si.Lines.Add(new DocLine { ItemId = Stock, UnitId = piece, Qty = 4, UnitPrice = 20, VatRate = 15 });
            Si.Lines.Add(new DocLine { ItemId = Svc, UnitId = piece, Qty = 1, UnitPrice = 100, VatRate = 15 });
            d.SaveAndPost(Si);
            // On day 30 a receipt of 300 leaves the customer at 907, and a payment of 50 leaves
            // the supplier at −80.5 + 50 = −30.5.
            Rv = draft("RV", 30); Rv.Lines.Add(new DocLine { PartyId = Cust, Credit = 300 }); d.SaveAndPost(Rv);
            Pv = draft("PV", 30); Pv.Lines.Add(new DocLine { PartyId = Sup, Debit = 50 }); d.SaveAndPost(Pv);
            Jv = draft("JV", 30);
            // Rent of 40 is tagged with the cost centre. It is the only tagged line, so it is all
            // that the cost-centre reports carry.
            Jv.Lines.Add(new DocLine { AccountId = Rent, Debit = 40, CostCenterId = Cc });
            Jv.Lines.Add(new DocLine { AccountId = new AccountService(S).BySystemKey("CASH").Id, Credit = 40 });
            d.SaveAndPost(Jv);
            // Later: input VAT booked by a journal (cancelled today) and output VAT paid from cash.
            int cash = new AccountService(S).BySystemKey("CASH").Id;
            // The day 60 journal debits input VAT 6 and is read by the VAT reports as an
            // adjustment. It is then cancelled with a reversal dated today.
            VatAdj = draft("JV", 60);
            VatAdj.Lines.Add(new DocLine { AccountId = new AccountService(S).BySystemKey("VAT_IN").Id, Debit = 6 });
            VatAdj.Lines.Add(new DocLine { AccountId = cash, Credit = 6 });
            d.SaveAndPost(VatAdj);
            d.Cancel(VatAdj.Id, AsOf, "test");
            // The day 61 journal moves 27 from cash to output VAT, and the VAT reports skip it as
            // a settlement.
            VatPaid = draft("JV", 61);
            VatPaid.Lines.Add(new DocLine { AccountId = new AccountService(S).BySystemKey("VAT_OUT").Id, Debit = 27 });
            VatPaid.Lines.Add(new DocLine { AccountId = cash, Credit = 27 });
            d.SaveAndPost(VatPaid);
        }

        /// <summary>
        /// Each access creates a new ReportService over the fixture session.
        /// </summary>
        public ReportService R { get { return new ReportService(S); } }
        /// <summary>
        /// Returns debit minus credit, summed over the journal lines whose account matches the
        /// given SQL condition, and tests treat it as the ledger figure a report must equal. The
        /// condition text is joined into the query, and args fill its ? placeholders.
        /// </summary>
        public decimal Ledger(string where, params object[] args) { return S.Db.ScalarDec("SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId WHERE " + where, args); }
    }

    /// <summary>
    /// xUnit runs the tests in the "Company" collection one at a time, never in parallel with each
    /// other.
    /// </summary>
    [Collection("Company")]
    public class ReportTests : IClassFixture<ReportCompany>
    {
        readonly ReportCompany c;
        public ReportTests(ReportCompany c) { this.c = c; }

        /// <summary>
        /// Reads a report cell or total as a decimal, and a null cell counts as 0.
        /// </summary>
        static decimal M(object v) { return v == null ? 0m : Convert.ToDecimal(v); }

        [Fact]
        public void Trial_balance_balances_and_matches_the_ledger()
        {
            // The period runs from day 15 to today, so the day-0 opening balances land in the
            // opening columns.
            ReportResult r = c.R.TrialBalance(c.D0.AddDays(15), c.AsOf, 4, true);
            object[] t = r.Totals;
            // The totals come in pairs at columns 2–3, 4–5 and 6–7, and the two sides of each pair
            // must be equal.
            Assert.Equal(new[] { t[2], t[4], t[6] }.Select(M), new[] { t[3], t[5], t[7] }.Select(M));
            int row = r.Links.FindIndex(l => l.Kind == RowLinkKind.Account && l.Id == c.CustAcc);
            // The customer shows the opening 1000 in column 2 and the closing 1207 − 300 = 907 in
            // column 6.
            Assert.Equal(1000m, M(r.Rows[row][2]));
            Assert.Equal(907m, M(r.Rows[row][6]));
        }

        [Fact]
        public void Account_statement_runs_the_balance_and_links_each_row_to_its_document()
        {
            ReportResult r = c.R.AccountStatement(c.CustAcc, c.D0.AddDays(15), c.AsOf);
            // The running balance starts at the opening 1000, adds 207 for the sale, then takes
            // off 300 for the receipt.
            Assert.Equal(new[] { 1000m, 1207m, 907m }, r.Rows.Select(x => M(x[6])).ToArray());
            // The opening row has no document, so it links to Id 0.
            Assert.Equal(new[] { 0, c.Si.Id, c.Rv.Id }, r.Links.Select(l => l.Id).ToArray());
            Assert.Equal(RowLinkKind.Document, r.Links[1].Kind);
            Assert.Equal(907m, r.Figures["Closing"]);
            Assert.Equal(c.Ledger("j.AccountId=?", c.CustAcc), r.Figures["Closing"]);
        }

        [Fact]
        public void Income_statement_and_balance_sheet_agree_with_the_ledger()
        {
            // Revenue and expense accounts (natures R and X) net to a credit when there is a
            // profit, so the sum is negated.
            decimal profit = -c.Ledger("(a.Nature='R' OR a.Nature='X')");
            ReportResult inc = c.R.IncomeStatement(c.D0, c.AsOf);
            Assert.Equal(profit, M(inc.Totals[3]));
            // Sales of 180, less cost of goods of 24, less rent of 40, give 116.
            Assert.Equal(180m - 24m - 40m, profit);
            ReportResult bs = c.R.BalanceSheet(c.AsOf);
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Under ar-SA the subtitle must still contain the Gregorian yyyy-MM-dd date. The
            // culture is restored in finally so later tests keep their own.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ar-SA");   // a Hijri calendar by default
            try { Assert.Contains(c.AsOf.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), c.R.BalanceSheet(c.AsOf).Subtitle); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
            decimal assets = c.Ledger("a.Nature='A'");
            Assert.Equal(assets, M(bs.Totals[3]));
            Assert.EndsWith("✓", bs.FooterLines[0]);
        }

        [Fact]
        public void Cost_centre_reports_carry_the_tagged_lines()
        {
            // Filtered to the cost centre, only the rent line is left, giving −40.
            Assert.Equal(-40m, M(c.R.IncomeStatement(c.D0, c.AsOf, c.Cc, null).Totals[3]));
            ReportResult sum = c.R.CostCenterSummary(c.D0, c.AsOf);
            int i = sum.Links.FindIndex(l => l.Kind == RowLinkKind.CostCenter && l.Id == c.Cc);
            // The cells after the first two read 0, 40 and −40, because the rent is the only
            // tagged line.
            Assert.Equal(new[] { 0m, 40m, -40m }, sum.Rows[i].Skip(2).Select(M).ToArray());
            ReportResult st = c.R.CostCenterStatement(c.Cc, c.D0, c.AsOf, null, null);
            Assert.Contains(c.Jv.Id, st.Links.Select(l => l.Id));
        }

        [Fact]
        public void Stock_balance_and_valuation_match_the_stock_moves()
        {
            // The stock moves give 10 opening + 10 bought − 4 sold = 16.
            decimal q = c.S.Db.ScalarDec("SELECT SUM(QtyIn-QtyOut) FROM StockMoves WHERE ItemId=?", c.Stock);
            Assert.Equal(16m, q);
            ReportResult sb = c.R.StockBalance(null, c.AsOf, false);
            int i = sb.Links.FindIndex(l => l.Kind == RowLinkKind.Item && l.Id == c.Stock);
            Assert.Equal(q, M(sb.Rows[i][3]));
            // Column 5 holds the value: 16 pieces at the average cost of 6, which is 96.
            Assert.Equal(96m, M(sb.Rows[i][5]));
            ReportResult v = c.R.InventoryValuation();
            // The row reads quantity 16, cost 6, value 96 and a second 96 equal to it. Single also
            // requires the service item to be absent from the valuation.
            Assert.Equal(new[] { 16m, 6m, 96m, 96m }, v.Rows.Single().Skip(2).Select(M).ToArray());
            Assert.EndsWith("✓", v.FooterLines[0]);
            // The inventory account holds 50 + 70 − 24 = 96.
            Assert.Equal(96m, c.Ledger("a.SystemKey='INVENTORY'"));
            ReportResult card = c.R.ItemCard(c.Stock, null, c.D0.AddDays(5), c.AsOf);
            // From day 5 the card opens at 10, rises by 10 on day 10, and falls by 4 on day 20.
            Assert.Equal(new[] { 10m, 20m, 16m }, card.Rows.Select(x => M(x[7])).ToArray());
            Assert.Equal(new[] { 0, c.Pi.Id, c.Si.Id }, card.Links.Select(l => l.Id).ToArray());
            Assert.Equal(96m, M(card.Totals[11]));
        }

        [Fact]
        public void Stock_balance_drops_the_cost_columns_without_the_cost_right()
        {
            var us = new UserService(c.S.Db);
            // The role is granted reports.view only, so the viewer lacks the cost right.
            int role = us.CreateRole(c.S, "مشاهد", "Viewer", false);
            us.SetRolePermissions(c.S, role, new[] { "reports.view" });
            us.CreateUser(c.S, "viewer", "viewer", "secret123", role);
            Session v = us.Login("viewer", "secret123", c.S.Company);
            us.SetPassword(v, v.User.Id, "secret456");
            // Under the viewer's session the cost columns are removed from the columns, the rows
            // and the totals alike, which leaves 4 of each.
            ReportResult r = new ReportService(v).StockBalance(null, c.AsOf, false);
            Assert.Equal(4, r.Columns.Count);
            Assert.Equal(new object[] { "R1", 16m }, new[] { r.Rows.Single()[0], r.Rows.Single()[3] });
            Assert.Equal(4, r.Rows.Single().Length); Assert.Equal(4, r.Totals.Length);
        }

        [Fact]
        public void Party_balances_and_aging_match_the_party_accounts()
        {
            ReportResult cb = c.R.PartyBalances("C", c.AsOf);
            // The customer balance is 1000 + 207 − 300 = 907, and the supplier balance is −80.5 +
            // 50 = −30.5.
            Assert.Equal(907m, M(cb.Rows.Single()[5]));
            ReportResult sb = c.R.PartyBalances("S", c.AsOf);
            Assert.Equal(-30.5m, M(sb.Rows.Single()[5]));
            ReportResult ag = c.R.Aging("C", c.AsOf);
            // The receipt of 300 comes off the older day-0 opening balance (1000 becomes 700),
            // which leaves the sale's 207 in a newer bucket. The last cell holds the total of 907.
            Assert.Equal(new[] { 0m, 0m, 207m, 700m, 907m }, ag.Rows.Single().Skip(2).Select(M).ToArray());
            Assert.Equal(c.CustAcc, ag.Links[0].Id);
            ReportResult sa = c.R.Aging("S", c.AsOf);
            // The supplier's 30.5 appears in the sixth cell of its aging row.
            Assert.Equal(30.5m, M(sa.Rows.Single()[6]));
        }

        [Fact]
        public void Vat_summary_and_return_boxes_match_the_taxed_documents()
        {
            // Day 40 ends before the VAT journals on days 60 and 61.
            DateTime to = c.D0.AddDays(40);
            ReportResult v = c.R.VatSummary(c.D0, to);
            // Output VAT of 27 less input VAT of 10.5 gives 16.5.
            Assert.Equal(27m - 10.5m, M(v.Totals[2]));
            Assert.Equal(L.T("lbl.vatGl") + ": " + Money.F(16.5m) + "  ✓", v.FooterLines[0]);
            VatReturnService vr = new VatReturnService(c.S);
            VatReturnFigures f = vr.Compute(c.D0, to);
            // Box 1 holds the sale (180 net, VAT 27), box 7 holds the purchase (70 net, VAT 10.5),
            // and box 13 holds the net 16.5.
            Assert.Equal(180m, f.Box[1].Amount); Assert.Equal(27m, f.Box[1].Vat);
            Assert.Equal(70m, f.Box[7].Amount); Assert.Equal(10.5m, f.Box[7].Vat);
            Assert.Equal(27m, f.OutputVat); Assert.Equal(10.5m, f.InputVat);
            Assert.Equal(16.5m, f.Box[13].Vat);
            Assert.Equal(c.Si.Id, vr.BoxDocuments(f, 1).Links.Single().Id);
            Assert.Equal(c.Pi.Id, vr.BoxDocuments(f, 7).Links.Single().Id);
            ReportResult form = vr.ToReport(f, false);
            // The box 1 row is found by the string "1" in its first cell, and its cells are found
            // by column key.
            object[] box1 = form.Rows.Single(x => "1".Equals(x[0]));
            Assert.Equal(new[] { 180m, 27m }, new[] { M(box1[form.ColIndex("amount")]), M(box1[form.ColIndex("vat")]) });
            Assert.Equal(16.5m, form.Figures["box13"]);
        }

        [Fact]
        public void Vat_journals_count_adjustments_skip_settlements_and_net_out_a_cancellation()
        {
            // The period from day 50 to yesterday contains the adjustment on day 60 and the
            // settlement on day 61, but not the cancellation reversal dated today.
            DateTime from = c.D0.AddDays(50), before = c.AsOf.AddDays(-1);
            ReportResult v = c.R.VatSummary(from, before);
            // The input VAT of 6 from the adjustment makes the net −6, and the 27 settlement is
            // not counted.
            Assert.Equal(-6m, M(v.Totals[2]));
            Assert.Contains(L.T("vat.jvCounted") + " " + c.VatAdj.DocNo, v.FooterLines);
            Assert.Contains(L.T("vat.jvSkipped") + " " + c.VatPaid.DocNo, v.FooterLines);
            Assert.EndsWith("✓", v.FooterLines[0]);
            VatReturnFigures f = new VatReturnService(c.S).Compute(from, before);
            // The implied base is 6 / 15% = 40.
            Assert.Equal(6m, f.Box[7].Vat); Assert.Equal(40m, f.Box[7].Amount);
            Assert.Equal(new[] { c.VatAdj.DocNo }, f.ImpliedJvNos);
            Assert.Equal(new[] { c.VatAdj.Id }, f.Box[7].DocIds);
            // the cancellation's reversal (dated today) takes the adjustment back out
            Assert.Equal(0m, M(c.R.VatSummary(from, c.AsOf).Totals[2]));
            Assert.Equal(0m, new VatReturnService(c.S).Compute(from, c.AsOf).Box[7].Vat);
        }

        [Fact]
        public void Register_rows_link_to_their_documents_and_days()
        {
            Assert.Equal(c.Si.Id, c.R.InvoiceRegister("SI", c.D0, c.AsOf, null).Links.Single().Id);
            Assert.Equal(c.Pi.Id, c.R.InvoiceRegister("PI", c.D0, c.AsOf, null).Links.Single().Id);
            Assert.Equal(c.Rv.Id, c.R.VoucherRegister("RV", c.D0, c.AsOf).Links.Single().Id);
            Assert.Contains(c.Jv.Id, c.R.VoucherRegister("JV", c.D0, c.AsOf).Links.Select(l => l.Id));
            RowLink day = c.R.DailySales(c.D0, c.AsOf).Links.Single();
            // The only sales day is the sale's date, day 20.
            Assert.Equal(RowLinkKind.SalesDay, day.Kind); Assert.Equal(c.Si.DocDate, day.Day);
            ReportResult j = c.R.JournalDetail(c.D0, c.AsOf);
            // In the journal detail, the debit total in column 6 must equal the credit total in
            // column 7.
            Assert.Equal(M(j.Totals[6]), M(j.Totals[7]));
            Assert.All(j.Links, l => Assert.Equal(RowLinkKind.Document, l.Kind));
        }

        [Fact]
        public void Every_report_definition_runs_with_its_declared_columns()
        {
            // Sets the app-wide session to the fixture's company before any definition runs.
            AppState.Session = c.S;
            // One parameter set is shared by every definition, with the customer account, the
            // stock item and the rep filled in.
            var p = new ReportParams { From = c.D0, To = c.AsOf, AccountId = c.CustAcc, ItemId = c.Stock, RepId = c.Rep, PartyId = null };
            p.Sales = new SalesTableFilter { From = p.From, To = p.To, Kind = SalesTableKind.All };
            // Every public static field of ReportDefs is cast to ReportDef, so a field of any
            // other type makes the test throw.
            foreach (FieldInfo fi in typeof(ReportDefs).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                var def = (ReportDef)fi.GetValue(null);
                ReportResult r;
                // A failure is rethrown with the definition's Id in front of its message, and the
                // original exception is kept as the inner one.
                try { r = def.Run(new ReportService(c.S), p); }
                catch (Exception e) { throw new Exception(def.Id + ": " + e.Message, e); }
                Assert.True(r.Columns.Count > 0, def.Id);
                // A row may be shorter than the column list but never longer, and the totals, when
                // present, match its length exactly.
                Assert.All(r.Rows, x => Assert.True(x.Length <= r.Columns.Count, def.Id));
                Assert.True(r.Totals == null || r.Totals.Length == r.Columns.Count, def.Id);
                // the grid's sorted, filtered view (as shown, printed and exported)
                Assert.Equal(r.Columns.Count(x => !x.DefaultHidden), ReportView.Apply(r, new ReportViewState { SortColumn = 0, FilterText = "1" }).Columns.Count);
            }
        }
    }
}
