/*
 * Builds the open-advances report: after permission checks, each open advance from AdvanceService
 * becomes a row, its columns are summed into a totals row, and an all-party report gets a footer
 * comparing the advance control account's GL balance with the summed net amounts of the advances'
 * parts.
 */
using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed partial class ReportService
    {
        /// <summary>
        /// SQL fragments appended to queries that alias journal entries as j, keeping or dropping
        /// entries whose document type is OB/OS or YC.
        /// </summary>
        private const string NoOpening = " AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='OB' OR DocType='OS')";
        private const string NoOpeningIn = " AND j.DocumentId IN (SELECT Id FROM Documents WHERE DocType='OB' OR DocType='OS')";
        private const string NoClosing  = " AND j.DocumentId NOT IN (SELECT Id FROM Documents WHERE DocType='YC')";
        private readonly Session _s; private Db Db { get { return _s.Db; } }

        public static int SalesTableCostLoads;
        public ReportResult OpenAdvances(int? partyId)
        {
            _s.Demand("reports.view");
            // The extra right is demanded only when one is defined for SI.
            if (Perm.PriceRightFor("SI") != null) _s.Demand(Perm.PriceRightFor("SI"));
            var r = new ReportResult { Title = L.T("rpt.openAdvances"), Subtitle = L.T("lbl.asOf") + " " + Money.Dt(DateTime.Today), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date, 1)
             .Col(L.T("col.no"), ColKind.Int, 0.6f)
             .Col(L.T("col.party"), ColKind.Text, 2.5f)
             .Col(L.T("col.total"), ColKind.Money, 1.1f)
             .Col(L.T("col.advanceUsed"), ColKind.Money, 1.1f)
             .Col(L.T("col.advanceRefunded"), ColKind.Money, 1.1f)
             .Col(L.T("col.remaining"), ColKind.Money, 1.1f);
            // tv totals the remaining amounts; td sums part net amounts and is used only by the
            // reconciliation footer.
            decimal tg = 0, tu = 0, tr = 0, tv = 0, td = 0;
            foreach (var o in new AdvanceService(_s).Open(partyId, 0)) {
                r.Add(o.DocId, o.DocDate, o.DocNo, o.PartyName, o.Gross, o.Used, o.Refunded, o.Remaining);
                tg += o.Gross; tu += o.Used; tr += o.Refunded; tv += o.Remaining;
                td += o.Parts.Sum(pp => pp.NetAmount);
            }
            // The two nulls leave the date and number columns empty, so the label lands under the
            // party column.
            r.Totals = new object[] { null, null, L.T("lbl.total"), tg, tu, tr, tv };

            // Reconciliation footer between advance register and GL control balance (report-only).
            if (partyId == null) {
                var ctrl = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "ADV_CUST");
                // The sum is negated so a credit balance reads positive, for example debits 100
                // and credits 250 give 150; a missing control account counts as zero.
                decimal glBal = ctrl == null || ctrl is DBNull ? 0 : -Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=?", Convert.ToInt32(ctrl));
                r.FooterLines.Add(L.T("lbl.advanceGl") + ": " + Money.F(glBal) + (glBal == td ? "  ✓" : "  ≠ " + Money.F(td)));
            }
            return r;
        }
    }
}
