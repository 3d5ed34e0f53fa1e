/*
 * Builds a daily sales report for an inclusive date range: three queries over posted ("P")
 * documents are combined per day into eight columns (four payment modes, returns, VAT, net sales),
 * with a totals row. Split payments for mode "M" invoices are spread across the mode columns.
 * Advance VAT is subtracted from each day's VAT.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Linq;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services {
    /// <summary>
    /// التقارير.
    /// </summary>
    public sealed partial class ReportService {
        public ReportResult DailySales(DateTime from, DateTime to) {
            // The permission check runs before any query, so a caller without "reports.view" gets
            // no data.
            _s.Demand("reports.view");
            var r = new ReportResult { Title = L.T("rpt.dailySales"), Subtitle = Range(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Date).Col(L.T("pay.C"), ColKind.Money).Col(L.T("pay.K"), ColKind.Money)
             .Col(L.T("pay.T"), ColKind.Money).Col(L.T("pay.R"), ColKind.Money).Col(L.T("col.returns"), ColKind.Money)
             .Col(L.T("col.vat"), ColKind.Money).Col(L.T("col.netSales"), ColKind.Money, 1.2f);
            // Both bounds are truncated with .Date and compared with >= and <=, so whole days from
            // "from" through "to" are included; "SD" rows are summed like "SI" rows.
            var rows = Db.Query("SELECT DocDate, DocType, PayMode, SUM(Total) AS T, SUM(VatTotal) AS V " +
                "FROM Documents WHERE Status=? AND DocType IN ('SI','SR','SD') AND DocDate>=? AND DocDate<=? GROUP BY DocDate, DocType, PayMode ORDER BY DocDate",
                x => new { D = Db.T(x, "DocDate"), Ty = Db.S(x, "DocType"), P = Db.S(x, "PayMode"), T = Db.D(x, "T"), V = Db.D(x, "V") }, "P", from.Date, to.Date);
            // Invoices with PayMode "M" carry no single mode, so their DocPayments amounts are
            // fetched per date and payment mode to be spread over the mode columns.
            var adjs = Db.Query("SELECT d.DocDate, p.PayMode, SUM(p.Amount) AS A FROM DocPayments p INNER JOIN Documents d ON d.Id=p.DocumentId " +
                "WHERE d.Status=? AND d.DocType='SI' AND d.PayMode=? AND d.DocDate>=? AND d.DocDate<=? GROUP BY d.DocDate, p.PayMode",
                x => new { D = Db.T(x, "DocDate"), P = Db.S(x, "PayMode"), A = Db.D(x, "A") }, "P", "M", from.Date, to.Date);
            var advBack = Db.Query("SELECT d.DocDate, SUM(a.VatAmount) AS V FROM DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId " +
                "WHERE d.Status=? AND d.DocDate>=? AND d.DocDate<=? GROUP BY d.DocDate",
                x => new { D = Db.T(x, "DocDate"), V = Db.D(x, "V") }, "P", from.Date, to.Date);

            // The seven slots are: 0 "C", 1 "K", 2 "T", 3 "R" or any other mode, 4 returns, 5 VAT,
            // 6 net sales.
            var totals = new decimal[7];
            // A day appears only if it has at least one row from the first query; adjustments and
            // advances on other days are dropped.
            foreach (var g in rows.GroupBy(x => x.D)) {
                var v = new decimal[7];
                foreach (var x in g) {
                    // Example: a cash invoice of 100 with VAT 13 plus a return of 20 with VAT 2.6
                    // gives v[0]=100, v[4]=20, v[5]=10.4.
                    if (x.Ty == "SR") { v[4] += x.T; v[5] -= x.V; }
                    else if (x.P == "M") v[5] += x.V;
                    else { v[x.P == "C" ? 0 : x.P == "K" ? 1 : x.P == "T" ? 2 : 3] += x.T; v[5] += x.V; }
                }
                foreach (var x in adjs.Where(m => m.D == g.Key))
                    v[x.P == "C" ? 0 : x.P == "K" ? 1 : 2] += x.A;
                v[5] -= advBack.Where(a => a.D == g.Key).Sum(a => a.V); // ضريبة المقدمات
                // Continuing the example, net sales are 100 − 20 = 80; VAT is not part of this
                // sum.
                v[6] = v[0] + v[1] + v[2] + v[3] - v[4]; // صافي المبيعات
                for (int i = 0; i < 7; i++) totals[i] += v[i];
                r.Add(RowLink.ToSalesDay(g.Key), g.Key, v[0], v[1], v[2], v[3], v[4], v[5], v[6]);
            }
            r.Totals = new object[] { L.T("lbl.total"), totals[0], totals[1], totals[2], totals[3], totals[4], totals[5], totals[6] }; return r;
        }

        /// <summary>
        /// Needs the stricter "reports.financial" right, checked before VatSummaryCore is called.
        /// </summary>
        public ReportResult VatSummary(DateTime from, DateTime to) { _s.Demand("reports.financial"); return VatSummaryCore(from, to); }
    }
}
