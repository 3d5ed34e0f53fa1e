/*
 * Builds a single table of sales invoices, returns and debit notes for a date range, with one row
 * per document. It checks permissions first, then turns the filter into one WHERE clause and one
 * positional parameter list. A header query and several side queries reuse that clause: lines,
 * allocations, wallet adjustments, payment splits, ZATCA status, advance deductions and item
 * costs. Because they share the clause, they all cover exactly the same documents. Each side
 * result is keyed by document id and joined to its header in memory while the row is built. Each
 * row's decimals feed the totals line, the unformatted Figures and the footer notes. Cancellations
 * within the period of documents dated before it are computed separately and offset the VAT and
 * revenue figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// التقرير الجدولي الموحّد للفواتير — المبيعات والمرتجعات والإشعارات المدينة في صفّ واحد لكل مستند. نوع التقرير
    /// خيار لا تقارير منفصلة: يحوّل `kind` إلى مجموعة أنواع المستندات (مبيعات=SI وحدها، مرتجعات=SR، إشعارات مدينة=SD،
    /// والكل=الثلاثة) فيبقى كل شيء على مصدرٍ واحد.
    /// </summary>
    public sealed partial class ReportService
    {
        /// <summary>
        /// المبيعات والمرتجعات والإشعارات المدينة بصفّ واحد لكل مستند. يقبل مرشّحات الطرف والمستودع والمندوب والوردية
        /// والبائع ومركز الكلفة وطريقة الدفع، والتصفية بتاريخ المستند أو الاستحقاق. الكلفة تظهر لمن يملك عرضها، والربح
        /// لمن يملك عرض الكلفة والربح معًا، وعمولة المندوب تُحسَب في التقرير الكامل غير المرشَّح وحده.
        /// </summary>
        public ReportResult SalesInvoiceTable(SalesTableFilter f)
        {
            // The report right is demanded before the null check, so a caller without it is
            // refused even when f is null.
            _s.Demand("reports.view");
            if (f == null) throw new ArgumentNullException("f");
            // Only the date parts are compared, so From equal to To is a valid one-day range.
            if (f.From.Date > f.To.Date) throw new BusinessException(L.T("msg.badRange"));
            bool withCost = _s.Can("view.cost");
            // Profit needs the cost right as well, so withProfit implies withCost; the profit and
            // cost blocks below rely on this.
            bool withProfit = withCost && _s.Can("view.profit");
            bool returnsOnly = f.Kind == SalesTableKind.Returns;
            bool debitOnly = f.Kind == SalesTableKind.DebitNotes;
            // withReturns is true only for the All kind, and it alone makes SR rows negative. A
            // Returns-only report therefore shows its amounts as positive.
            bool withReturns = f.Kind == SalesTableKind.All;
            // Any Kind other than Sales, Returns or DebitNotes falls through to all three types.
            string[] types = f.Kind == SalesTableKind.Sales ? new string[] { "SI" } : returnsOnly ? new string[] { "SR" }
                                 : debitOnly ? new string[] { "SD" } : new string[] { "SI", "SR", "SD" };
            // رؤية نوع المستند مطلوبة، وكذا حقّ الأسعار لكل نوعٍ يبقى في التقرير.
            if (types.Length == 1) _s.Demand(Perm.DocView(types[0]));
            else
            {
                // In the combined report, types the user may not view are dropped rather than
                // refused. Dropping even one makes the report count as filtered below, which turns
                // commission off.
                types = types.Where(t => _s.Can(Perm.DocView(t))).ToArray();
                // If nothing is left, demanding SI view raises the usual denial.
                if (types.Length == 0) _s.Demand(Perm.DocView("SI"));
            }
            // A null from PriceRightFor means that type needs no extra price right.
            foreach (var dt in types) { var pr = Perm.PriceRightFor(dt); if (pr != null) _s.Demand(pr); }

            // ---------------- شروط الاستعلام ----------------
            var cond = new List<string> { "d.DocType IN ('" + string.Join("','", types) + "')" };
            // Placeholders are positional, so each pars.Add must follow the same order as its cond
            // entry.
            var pars = new List<object>();
            if (f.PartyId != null) { cond.Add("d.PartyId=?"); pars.Add(f.PartyId.Value); }
            if (f.WarehouseId != null) { cond.Add("d.WarehouseId=?"); pars.Add(f.WarehouseId.Value); }
            if (f.SalesRepId != null) { cond.Add("d.SalesRepId=?"); pars.Add(f.SalesRepId.Value); }
            if (f.ShiftId != null) { cond.Add("d.ShiftId=?"); pars.Add(f.ShiftId.Value); }
            // The seller is the poster, or the creator when nobody posted the document; the id is
            // added twice for the two placeholders.
            if (f.SellerUserId != null) { cond.Add("(d.PostedBy=? OR (d.PostedBy IS NULL AND d.CreatedBy=?))"); pars.Add(f.SellerUserId.Value); pars.Add(f.SellerUserId.Value); }
            if (f.CostCenterId != null)
            {
                // An id of 0 selects documents with no cost center. Any other id selects that
                // center and its whole subtree, inlined as integers formatted by Inv.
                if (f.CostCenterId.Value == 0) cond.Add("d.CostCenterId IS NULL");
                else cond.Add("d.CostCenterId IN (" + string.Join(",", new CostCenterService(_s).Subtree(f.CostCenterId.Value).Select(Inv)) + ")");
            }
            // A null or empty PayMode applies no payment filter.
            if (!string.IsNullOrEmpty(f.PayMode))
            {
                // المستند المختلط يظهر تحت كل طريقةٍ دُفع بها جزءٌ منه.
                var mode = f.PayMode;
                // Only these five codes pass, which is what lets the mode be written straight into
                // the SQL text.
                if (mode != "C" && mode != "K" && mode != "T" && mode != "R" && mode != "M") throw new ArgumentException("pay mode");
                // C, K and T also match M documents that have a DocPayments row of that mode. For
                // example, a document paid partly C and partly K appears under both the C and K
                // filters; R and M match only the header mode.
                if (mode == "C" || mode == "K" || mode == "T")
                    cond.Add("(d.PayMode='" + mode + "' OR (d.PayMode='M' AND d.Id IN (SELECT dp.DocumentId FROM DocPayments dp WHERE dp.PayMode='" + mode + "')))");
                else
                    cond.Add("d.PayMode='" + mode + "'");
            }
            string where = string.Join(" AND ", cond);
            var p = pars.ToArray();
            string dateCol = f.ByDueDate ? "d.DueDate" : "d.DocDate";
            // The status and date placeholders come before the filter ones, so pSales lists "P",
            // "C", From and To first and then p. Both date ends are inclusive.
            string whereSql = " WHERE (d.Status=? OR d.Status=?) AND " + dateCol + ">=? AND " + dateCol + "<=? AND " + where;
            // Both P and C documents are fetched; the loop decides which of them count toward the
            // totals.
            var pSales = new List<object> { "P", "C", f.From.Date, f.To.Date }; pSales.AddRange(p);

            // ---------------- رؤوس المستندات (مرتَّبة كالتقرير) ----------------
            var heads = Db.Query(@"SELECT d.Id, d.DocType, d.DocNo, d.DocDate, d.Status, d.PayMode, d.Reference, d.Notes, d.SubTotal, d.DiscountTotal, d.VatTotal, d.Total, d.Prepaid, d.PricesIncVat, d.IsAdvance, d.ValueOnly, d.DueDate, d.PostedAt, d.CancelDate, p.NameAr AS PAr, p.NameEn AS PEn, p.Address AS PAddr, p.Mobile AS PMob, p.Phone AS PPhone, p.VatNo AS PVat, r.NameAr AS RAr, r.NameEn AS REn, w.NameAr AS WAr, w.NameEn AS WEn, u.UserName AS UName, u.FullName AS UFull, u2.UserName AS U2Name, u2.FullName AS U2Full, cc.Code AS CcCode, cc.NameAr AS CcAr, cc.NameEn AS CcEn, ii.IssuedAtLocal AS IssAt, s.DocNo AS SrcNo, s.DocType AS SrcType, cf.DocNo AS CfNo, cf.DocType AS CfType FROM (((((((((Documents d LEFT JOIN Parties p ON p.Id=d.PartyId) LEFT JOIN SalesReps r ON r.Id=d.SalesRepId) LEFT JOIN Warehouses w ON w.Id=d.WarehouseId) LEFT JOIN Users u ON u.Id=d.PostedBy) LEFT JOIN Users u2 ON u2.Id=d.CreatedBy) LEFT JOIN CostCenters cc ON cc.Id=d.CostCenterId) LEFT JOIN IssuedInvoices ii ON ii.DocumentId=d.Id) LEFT JOIN Documents s ON s.Id=d.SourceDocId) LEFT JOIN Documents cf ON cf.Id=d.ConvertedFromId)" + whereSql + " ORDER BY d.DocDate, d.DocType, d.DocNo", x =>
            {
            // The seller name prefers the poster: FullName, else UserName. With no posting user it
            // falls back to the creator the same way. For example, a poster with an empty FullName
            // shows their UserName.
            string u1 = Db.S(x, "UFull"), u0 = Db.S(x, "UName"), u2 = Db.S(x, "U2Full"), u02 = Db.S(x, "U2Name");
            string def = u0 != "" ? (u1 != "" ? u1 : u0) : (u2 != "" ? u2 : u02);
            return new StHead
            {
                Id = Db.I(x, "Id"), Type = Db.S(x, "DocType"), No = Db.I(x, "DocNo"), Date = Db.T(x, "DocDate"),
                Status = Db.S(x, "Status"), Pay = Db.S(x, "PayMode"), Ref = Db.S(x, "Reference"), Notes = Db.S(x, "Notes"),
                Sub = Db.D(x, "SubTotal"), Disc = Db.D(x, "DiscountTotal"), Vat = Db.D(x, "VatTotal"), Total = Db.D(x, "Total"), Prepaid = Db.D(x, "Prepaid"),
                IncVat = Db.B(x, "PricesIncVat"), Advance = Db.B(x, "IsAdvance"), ValueOnly = Db.B(x, "ValueOnly"), Due = Db.NT(x, "DueDate"),
                Time = Db.NT(x, "IssAt") ?? Db.NT(x, "PostedAt"), CancelDate = Db.NT(x, "CancelDate"),
                Party = AccName(Db.S(x, "PAr"), Db.S(x, "PEn")), Address = Db.S(x, "PAddr"), Mobile = Db.S(x, "PMob"), Phone = Db.S(x, "PPhone"), PartyVat = Db.S(x, "PVat"),
                Rep = AccName(Db.S(x, "RAr"), Db.S(x, "REn")), Wh = AccName(Db.S(x, "WAr"), Db.S(x, "WEn")), Seller = def,
                Cc = Db.S(x, "CcCode") == "" ? "" : Db.S(x, "CcCode") + " " + AccName(Db.S(x, "CcAr"), Db.S(x, "CcEn")),
                SrcNo = Db.I(x, "SrcNo"), SrcType = Db.S(x, "SrcType"), CfNo = Db.I(x, "CfNo"), CfType = Db.S(x, "CfType")
            };
            }, pSales.ToArray());
            // A sales rep is loaded only when the filter names one; commission depends on it.
            SalesRep rep = f.SalesRepId == null ? null : new SalesRepService(_s).Get(f.SalesRepId.Value);
            // Basis "P" bases commission on net minus cost; any other basis uses net alone.
            bool repPct = rep != null && rep.Basis == "P";

            // ---------------- حمولتان منفصلتان: السطور (بلا كلفة عندما لا يستحقها أحد) ثم التنزيلات ----------------
            bool unfiltered = withReturns && types.Length == 3 && !f.ByDueDate && !f.PartyId.HasValue && !f.WarehouseId.HasValue
                              && !f.SellerUserId.HasValue && !f.CostCenterId.HasValue && !f.ShiftId.HasValue && string.IsNullOrEmpty(f.PayMode);
            // Commission runs only for a named rep on the full All report with no other filter.
            // For basis P it also needs the profit right.
            bool heavy = rep != null && unfiltered && (!repPct || _s.Can("view.profit"));
            // CostAmount is selected only when the user sees cost or percentage commission needs
            // it; otherwise every line cost is 0.
            bool loadCost = withCost || (heavy && repPct);                            // تكلفة السطر تتبع عمولة النسبة — لا تُحمَّل إن لم يُمنح عرضها
            var lines = Db.Query("SELECT l.DocumentId, l.ItemId, l.VatRate, l.Qty, l.BaseQty, l.DiscountAmt, l.NetAmount" + (loadCost ? ", l.CostAmount" : "")
                + " FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId" + whereSql, x => new StLine
                {
                    Doc = Db.I(x, "DocumentId"), Item = Db.NI(x, "ItemId"), Rate = Db.D(x, "VatRate"), Q = Db.D(x, "Qty"), BQ = Db.D(x, "BaseQty"),
                    DA = Db.D(x, "DiscountAmt"), N = Db.D(x, "NetAmount"), C = loadCost ? Db.D(x, "CostAmount") : 0
                }, pSales.ToArray()).GroupBy(x => x.Doc).ToDictionary(g => g.Key, g => g.ToList());
            // Allocated amounts are summed per invoice for the open-balance and paid columns.
            var alloc = Db.Query("SELECT x.InvoiceDocId AS I, SUM(x.Amount) AS A FROM Allocations x INNER JOIN Documents d ON d.Id=x.InvoiceDocId" + whereSql + " GROUP BY x.InvoiceDocId",
                x => new { I = Db.I(x, "I"), A = Db.D(x, "A") }, pSales.ToArray()).ToDictionary(x => x.I, x => x.A);
            // تفكيك تسوية محفظة العملاء: السالب من مسدّد = تحويلٌ خرج منها، والموجب = تحويلُ وارد.
            var adjOut = Db.Query("SELECT n.SourceDocId AS I, n.DocType AS T, SUM(n.Total) AS A FROM Documents n INNER JOIN Documents d ON d.Id=n.SourceDocId" + whereSql + " AND n.Status=? AND n.PayMode=? GROUP BY n.SourceDocId, n.DocType",
                x => new { I = Db.I(x, "I"), T = Db.S(x, "T"), A = Db.D(x, "A") }, pSales.Concat(new object[] { "P", "R" }).ToArray())
                .GroupBy(x => x.I).ToDictionary(g => g.Key, g => { var a = new[] { 0m, 0m }; foreach (var v in g) a[v.T == "SD" ? 1 : 0] += v.A; return a; });
            // Distinct modes are kept in payment row order, so the first recorded mode is listed
            // first.
            var splits = Db.Query("SELECT x.DocumentId AS I, x.PayMode AS P, x.Id FROM DocPayments x INNER JOIN Documents d ON d.Id=x.DocumentId" + whereSql + " ORDER BY x.DocumentId, x.Id", x => new { I = Db.I(x, "I"), P = Db.S(x, "P") }, pSales.ToArray())
                .GroupBy(x => x.I).ToDictionary(g => g.Key, g => g.Select(y => y.P).Distinct().ToList());
            // حالة ZATCA لكل مستند مُرسَل — عمودٌ وتفسيرٌ تحت الجدول، على منوال طريقة الدفع:
            // غير المُرسَل لا أثر له. في بيئةٍ غير الإنتاج يُكتَب ذلك بالنص.
            var zsts = new Dictionary<int, string[]>();
            // When the ZatcaDocs table is absent, no statuses are loaded and the ZATCA columns are
            // left out.
            if (Db.TableExists("ZatcaDocs"))
                foreach (var z in Db.Query("SELECT z.DocumentId AS I, z.Status AS S, z.Uuid AS U, z.Env AS E FROM ZatcaDocs z INNER JOIN Documents d ON d.Id=z.DocumentId" + whereSql, x => new { I = Db.I(x, "I"), S = Db.S(x, "S"), U = Db.S(x, "U"), E = Db.S(x, "E") }, pSales.ToArray()))
                    zsts[z.I] = new[] { z.E == "PRODUCTION" ? L.T("rpt.stZ." + z.S) : L.T("rpt.stZTest", z.E), z.U };
            // anyZ decides whether the zstate and uuid columns exist.
            bool anyZ = zsts.Count > 0;

            // Advance deductions are summed per document as net and VAT; they are used only for
            // the Figures and footer.
            var prep = Db.Query("SELECT x.DocumentId AS I, SUM(x.NetAmount) AS N, SUM(x.VatAmount) AS V FROM DocAdvances x INNER JOIN Documents d ON d.Id=x.DocumentId" + whereSql + " GROUP BY x.DocumentId",
                x => new { I = Db.I(x, "I"), N = Db.D(x, "N"), V = Db.D(x, "V") }, pSales.ToArray()).ToDictionary(x => x.I, x => new[] { x.N, x.V });

            // ---------------- إشعارات الإلغاء التي ترجع إلى قبل الفترة ----------------
            decimal cancNet = 0, cancVat = 0, cancRevenue = 0;
            // Skipped in due-date mode, where the cancellation date does not line up with the
            // range.
            if (!f.ByDueDate)
            {
                // The order "C", From, To, From and then p matches the placeholders in cWhere.
                var pC = new List<object> { "C", f.From.Date, f.To.Date, f.From.Date }; pC.AddRange(p);
                // These documents are dated before the period but cancelled within it, so the
                // header query never sees them and their reversal is added here.
                string cWhere = " WHERE d.Status=? AND d.CancelDate>=? AND d.CancelDate<=? AND d.DocDate<? AND " + where;
                var released = Db.Query("SELECT d.Id, d.DocType, d.SubTotal, d.VatTotal, d.IsAdvance FROM Documents d" + cWhere,
                    x => new { Id = Db.I(x, "Id"), T = Db.S(x, "DocType"), Adv = Db.B(x, "IsAdvance"), Net = Db.D(x, "SubTotal"), Vat = Db.D(x, "VatTotal") }, pC.ToArray());
                var relPrep = Db.Query("SELECT x.DocumentId AS I, SUM(x.NetAmount) AS N, SUM(x.VatAmount) AS V FROM DocAdvances x INNER JOIN Documents d ON d.Id=x.DocumentId" + cWhere + " GROUP BY x.DocumentId",
                    x => new { I = Db.I(x, "I"), N = Db.D(x, "N"), V = Db.D(x, "V") }, pC.ToArray()).ToDictionary(x => x.I, x => new[] { x.N, x.V });
                foreach (var cx in released)
                {
                    // The sign follows the row rule: SR is negative only in the combined report.
                    decimal sgn = withReturns && cx.T == "SR" ? -1 : 1;
                    decimal pn = relPrep.ContainsKey(cx.Id) ? relPrep[cx.Id][0] : 0, pv = relPrep.ContainsKey(cx.Id) ? relPrep[cx.Id][1] : 0;
                    // For example, an SI with SubTotal 1000 and 200 of advance deductions makes
                    // cancNet -800; an SR in the All report makes it +800.
                    cancNet -= sgn * (cx.Net - pn);
                    cancVat -= sgn * (cx.Vat - pv);
                    // Advance documents stay out of revenue, as they do in the row loop.
                    if (!cx.Adv) cancRevenue -= sgn * cx.Net;
                }
            }

            // ---------------- تكلفة السحب («خدمة بلا كلفة» تحتسب كلفتها المعيارية) ----------------
            var items = new Dictionary<int, Item>();
            // Item types and standard costs are needed only for the visible cost column.
            // SalesTableCostLoads counts each time this query runs.
            if (withCost)
            {
                SalesTableCostLoads++;
                items = Db.Query("SELECT DISTINCT i.Id, i.ItemType, i.StdCost FROM (Items i INNER JOIN DocLines l ON l.ItemId=i.Id) INNER JOIN Documents d ON d.Id=l.DocumentId" + whereSql,
                    x => new Item { Id = Db.I(x, "Id"), ItemType = Db.S(x, "ItemType"), StdCost = Db.D(x, "StdCost") }, pSales.ToArray()).ToDictionary(x => x.Id);
            }

            // ---------------- الإخراج + التنميط ----------------
            var res = new ReportResult
            {
                Title = L.T(f.Kind == SalesTableKind.Sales ? "rpt.stTitleSales" : f.Kind == SalesTableKind.Returns ? "rpt.stTitleReturns" : f.Kind == SalesTableKind.DebitNotes ? "rpt.stTitleDebit" : "rpt.stTitleAll"),
                Subtitle = Range(f.From, f.To) + (f.ByDueDate ? "  (" + L.T("rpt.stByDue") + ")" : ""), Landscape = true
            };
            // The arguments are key, kind, width weight and hidden flag; the title comes from
            // rpt.stCol. plus the key.
            Action<string, ColKind, float, bool> col = (k, kind, wt, hid) => res.Col(k, L.T("rpt.stCol." + k), kind, wt, hid);
            col("ref", ColKind.Text, .8f, false);
            col("no", ColKind.Int, .6f, false);
            col("kind", ColKind.Text, 1f, true);
            // Conditional columns change column positions, which is why the row switch below fills
            // cells by key rather than by index.
            if (anyZ) col("zstate", ColKind.Text, 1f, false);
            col("date", ColKind.Date, .85f, false);
            col("time", ColKind.Text, .5f, true);
            col("gross", ColKind.Money, 1f, false);
            col("disc", ColKind.Money, .8f, false);
            col("net", ColKind.Money, 1f, false);
            if (withProfit) col("profit", ColKind.Money, .9f, false);
            if (withCost) col("cost", ColKind.Money, .9f, false);
            col("pay", ColKind.Text, .9f, false);
            col("vat", ColKind.Money, .9f, false);
            col("total", ColKind.Money, 1f, false);
            col("paid", ColKind.Money, .9f, true);
            col("party", ColKind.Text, 1.8f, false);
            col("contact", ColKind.Text, 1.5f, false);
            col("vatno", ColKind.Text, 1.1f, true);
            col("notes", ColKind.Text, 1.6f, false);
            col("seller", ColKind.Text, 1f, false);
            col("rep", ColKind.Text, 1f, false);
            col("wh", ColKind.Text, 1f, false);
            col("cc", ColKind.Text, 1f, true);
            col("due", ColKind.Date, .85f, true);
            col("srcinv", ColKind.Int, .7f, true);
            col("qty", ColKind.Qty, .8f, true);
            if (anyZ) col("uuid", ColKind.Text, 2f, true);
            col("status", ColKind.Text, .6f, false);
            col("open", ColKind.Money, .9f, false);
            // Only Money and Qty columns are additive, and only they are summed into the totals
            // line.
            foreach (var c in res.Columns) c.Additive = c.Kind == ColKind.Money || c.Kind == ColKind.Qty;

            int ni = res.Columns.Count;
            var sums = new decimal[ni];
            var any = new bool[ni];
            bool svc = false;
            decimal prepaid = 0, commission = 0, advN = 0, advV = 0, revenue = 0;
            int inv = 0, canc = 0, advCount = 0;
            foreach (var h in heads)
            {
                // SR rows are negated only in the combined report, so mixed totals net returns
                // against sales.
                decimal s = withReturns && h.Type == "SR" ? -1 : 1;
                // A document cancelled after To still counts as valid for this period. For
                // example, with To on the 31st and cancellation on the 5th of the next month, it
                // counts and shows the cancelled-later status.
                bool cancLater = h.Status == "C" && h.CancelDate != null && h.CancelDate.Value.Date > f.To.Date;
                // Documents cancelled within or before the period are listed but stay out of every
                // total and counter except canc.
                bool counted = h.Status == "P" || cancLater;
                var ls = lines.ContainsKey(h.Id) ? lines[h.Id] : new List<StLine>();
                // When prices include VAT, the discount is converted to net per line. For example,
                // DA 115 at 15% gives 115*100/115 = 100. Otherwise the header DiscountTotal is
                // used.
                decimal noLine = h.IncVat ? ls.Sum(x => Money.R2(x.DA * 100 / (100 + x.Rate))) : h.Disc;
                decimal alreadyPaid = alloc.ContainsKey(h.Id) ? alloc[h.Id] : 0;
                decimal remaining = 0;
                // The open balance is computed only for posted SI documents with mode R; every
                // other row shows 0.
                if (h.Status == "P" && h.Type == "SI" && h.Pay == "R")
                {
                    decimal[] mv;
                    adjOut.TryGetValue(h.Id, out mv);
                    // Open balance is total minus allocations minus outgoing plus incoming. For
                    // example, Total 500, allocated 200, out 50 and in 30 leave 280.
                    remaining = h.Total - alreadyPaid - (mv == null ? 0 : mv[0]) + (mv == null ? 0 : mv[1]);
                }
                // Unposted rows paid 0; mode R counts allocations only on SI; any other mode
                // counts the full Total as paid.
                decimal paidOut = h.Status != "P" ? 0 : h.Pay == "R" ? (h.Type == "SI" ? alreadyPaid : 0) : h.Total;
                object cost = null, profit = null;
                // كلفة البند كما سُجّلت، والخدمة بلا كلفة مسجّلة تُقوَّم بكلفتها المعيارية.
                if (withCost && !h.Advance)
                {
                    decimal c = 0;
                    foreach (var ln in ls.GroupBy(x => x.Item))
                    {
                        // Lines with no item, or an item not loaded, keep their recorded cost.
                        Item it = ln.Key != null && items.ContainsKey(ln.Key.Value) ? items[ln.Key.Value] : null;
                        decimal lc = ln.Sum(x => x.C);
                        // Standard cost replaces a zero recorded cost only for non-stock items
                        // with StdCost above 0, outside SD and value-only documents. For example,
                        // BQ 3 at StdCost 12.5 gives 37.5.
                        if (it != null && !it.IsStock && lc == 0 && it.StdCost > 0 && h.Type != "SD" && !h.ValueOnly)
                        {
                            c += Money.R2(ln.Sum(x => x.BQ) * it.StdCost);
                            svc = true;
                        }
                        else c += lc;
                    }
                    // Advance documents keep cost and profit null, so those cells stay empty and
                    // are not summed.
                    cost = s * c;
                    if (withProfit) profit = s * (h.Sub - c);
                }
                if (heavy)
                {
                    if (counted && !h.Advance)
                    {
                        // heavy implies the combined report, so this sign always equals s.
                        decimal sgn = h.Type == "SR" ? -1 : 1;
                        decimal net = ls.Sum(x => x.N);                              // =subtotal في فاتورةٍ سليمة
                        decimal lineCost = h.Type == "SD" ? 0 : ls.Sum(x => x.C);    // الإشعار المدين لا يردّ مخزونًا — يأخذ كامل صافيه
                        // For example, rate 5% on basis P with net 1000 and cost 600 gives
                        // 400*5/100 = 20; SD lines count with zero cost.
                        decimal basis = repPct ? sgn * (net - lineCost) : sgn * net;
                        commission += Money.R2(basis * rep.Rate / 100m);
                    }
                }
                // An M document without split rows falls back to the single pay.M label.
                string payText = h.Pay == "M" && splits.ContainsKey(h.Id) ? string.Join(" + ", splits[h.Id].Select(p1 => L.T("pay." + p1)))
                    : (h.Pay == "" ? "" : L.T("pay." + h.Pay));
                // Address plus mobile, or phone if there is no mobile; without an address, the
                // mobile or phone alone.
                string cont = h.Address != "" ? h.Address + (h.Mobile != "" ? " / " + h.Mobile : (h.Phone != "" ? " / " + h.Phone : "")) : (h.Mobile != "" ? h.Mobile : h.Phone);
                string note = h.Notes;
                if (string.IsNullOrEmpty(note))
                {
                    // When Notes is empty, a description is built from the document type and
                    // number and any linked documents.
                    note = DocTypeName(h.Type) + " " + Inv(h.No);
                    if (h.CfNo > 0) note += " — " + L.T("rpt.stFromDoc", DocTypeName(h.CfType), Inv(h.CfNo));
                    // The source invoice is named only on non-SI documents.
                    if (h.SrcNo > 0 && h.Type != "SI") note += " — " + L.T("rpt.stOfInvoice", Inv(h.SrcNo));
                }
                string[] z = zsts.ContainsKey(h.Id) ? zsts[h.Id] : null;
                decimal sNet = s * h.Sub, sDisc = s * noLine;
                // Debit notes, value-only and advance documents carry no quantity.
                decimal qty = h.Type == "SD" || h.ValueOnly || h.Advance ? 0 : s * ls.Sum(x => x.Q);
                var re = new List<object>();
                foreach (var c in res.Columns)
                    switch (c.Key)
                    {
                        case "ref": re.Add(h.Ref); break;
                        case "no": re.Add(h.No); break;
                        case "kind": re.Add(DocTypeName(h.Type) + (h.Advance ? " — " + L.T("rpt.stAdvance") : "") + (h.ValueOnly ? " — " + L.T("rpt.stValueOnly") : "")); break;
                        case "zstate": re.Add(z == null ? "—" : z[0]); break;
                        case "date": re.Add(h.Date); break;
                        case "time": re.Add(h.Time.HasValue ? h.Time.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : ""); break;
                        // Gross rebuilds the pre-discount amount as net plus the net-of-VAT
                        // discount.
                        case "gross": re.Add(sNet + sDisc); break;
                        case "disc": re.Add(sDisc); break;
                        case "net": re.Add(sNet); break;
                        case "profit": re.Add(profit); break;
                        case "cost": re.Add(cost); break;
                        case "pay": re.Add(payText); break;
                        case "vat": re.Add(s * h.Vat); break;
                        // Prepaid is added back, so the total column shows the full document
                        // value.
                        case "total": re.Add(s * (h.Total + h.Prepaid)); break;
                        case "paid": re.Add(s * paidOut); break;
                        case "party": re.Add(h.Party != "" ? h.Party : L.T("rpt.stCashCustomer")); break;
                        case "contact": re.Add(cont); break;
                        case "vatno": re.Add(h.PartyVat); break;
                        case "notes": re.Add(note); break;
                        case "seller": re.Add(h.Seller); break;
                        case "rep": re.Add(h.Rep); break;
                        case "wh": re.Add(h.Wh); break;
                        case "cc": re.Add(h.Cc); break;
                        case "due": re.Add(h.Due.HasValue ? (object)h.Due.Value : null); break;
                        case "srcinv": re.Add(h.SrcNo > 0 ? (object)h.SrcNo : null); break;
                        case "qty": re.Add(qty); break;
                        case "uuid": re.Add(z == null ? "" : z[1]); break;
                        case "status": re.Add(cancLater ? L.T("rpt.stCancelledLater", Money.Dt(h.CancelDate.Value)) : L.T("status." + h.Status)); break;
                        case "open": re.Add(remaining); break;
                        // An unknown key still adds a cell, keeping the row aligned with Columns.
                        default: re.Add(null); break;
                    }
                // The index is taken before Add, so it is the new row's position.
                int rowIndex = res.Rows.Count;
                res.Add(h.Id, re.ToArray());
                // Rows that do not count are flagged so the totals and counters skip them.
                if (!counted) { res.NoTotalRows.Add(rowIndex); canc++; continue; }
                inv++;
                if (h.Advance) advCount++;
                prepaid += s * h.Prepaid;
                // Advance documents stay out of revenue but are still counted in inv.
                if (!h.Advance) revenue += s * h.Sub;
                if (prep.ContainsKey(h.Id)) { advN += s * prep[h.Id][0]; advV += s * prep[h.Id][1]; }
                // Only decimal cells are summed, so null cost and profit cells add nothing; any[i]
                // records that a column received a value.
                for (int i = 0; i < ni; i++) if (res.Columns[i].Additive == true && re[i] is decimal)
                    { sums[i] += (decimal)re[i]; any[i] = true; }
            }
            // سطر الإجماليات: مجموع الأعمدة الجمعية للمستندات المحسوبة وحدها.
            var totals = new object[ni];
            // An additive column with no values shows 0, while non-additive cells stay null.
            for (int i = 0; i < ni; i++) if (res.Columns[i].Additive == true) totals[i] = any[i] ? (object)sums[i] : (object)0m;
            // The party cell of the totals row holds the label.
            totals[res.ColIndex("party")] = L.T("lbl.totalPosted");
            res.Totals = totals;
            decimal grossN = sums[res.ColIndex("net")], grossV = sums[res.ColIndex("vat")];
            // أرقام بلا تنسيق للاستهلاك البرمجي (الملخص التنفيذي ومقارنته بدفتر الأستاذ) — ولا عمود يأخذ اسمها.
            res.Figures["net"] = grossN; res.Figures["vat"] = grossV;
            res.Figures["advNet"] = advN; res.Figures["advVat"] = advV;
            res.Figures["cancNet"] = cancNet; res.Figures["cancVat"] = cancVat;
            // Net taxable equals net minus advance deductions plus earlier cancellations. For
            // example, 10000 − 1500 + (−800) = 7700.
            res.Figures["vatNet"] = grossN - advN + cancNet;                         // الصافي الخاضع للضريبة = الإجماليات − الدفعات المقدّمة + إلغاء سابق
            res.Figures["vatVat"] = grossV - advV + cancVat;
            res.Figures["revenue"] = revenue + cancRevenue;                          // إيراد الفترة الصافي (بإشعارِ إلغاء تاريخيٍّ سالب)
            // أسفل الجدول: العدد + ما يفسّر فرقها عن شاشة دفتر الأستاذ + عمولة المندوب.
            res.FooterLines.Add(L.T("rpt.stCount") + ": " + Inv(inv) + (canc > 0 ? "   " + L.T("rpt.stCancelledCount") + ": " + Inv(canc) : ""));
            // Each note below appears only when its amount or condition is present.
            if (prepaid != 0) res.FooterLines.Add(L.T("rpt.prepaidNote") + " " + Money.F(prepaid));
            if (advN != 0 || advV != 0) res.FooterLines.Add(L.T("rpt.stAdvDeducted", Money.F(advN), Money.F(advV)));
            if (cancNet != 0 || cancVat != 0) res.FooterLines.Add(L.T("rpt.stCancelledEarlier", Money.F(cancNet), Money.F(cancVat)));
            // The reconciled VAT base is printed only when advances or earlier cancellations make
            // it differ from the column totals.
            if (advN != 0 || advV != 0 || cancNet != 0 || cancVat != 0) res.FooterLines.Add(L.T("rpt.stVatReconciled", Money.F(grossN - advN + cancNet), Money.F(grossV - advV + cancVat)));
            // The revenue line appears only when advances or earlier cancellations can make
            // revenue differ from the net total.
            if (advCount > 0 || advN != 0 || cancRevenue != 0) res.FooterLines.Add(L.T("rpt.stRevenue", Money.F(revenue + cancRevenue)));
            if (advCount > 0) res.FooterLines.Add(L.T("rpt.advanceRegisterNote"));
            if (svc) res.FooterLines.Add(L.T("rpt.serviceCostNote"));
            if (withReturns) res.FooterLines.Add(L.T("rpt.stReturnsNegative"));
            if (f.ByDueDate) res.FooterLines.Add(L.T("rpt.stByDueNote"));
            res.FooterLines.Add(L.T("rpt.stAsOfToday"));
            // Commission is reported only when it was computed; the rate is shown with up to two
            // decimals in invariant format.
            if (heavy) res.FooterLines.Add(L.T("rpt.stCommission") + " — " + rep.Name(L.Arabic) + " (" + L.T("basis." + rep.Basis) + "، " + rep.Rate.ToString("0.##", CultureInfo.InvariantCulture) + " %): " + Money.F(commission) + "   " + L.T("rpt.stCommissionNote"));
            res.FooterLines.Add(L.T("rpt.stVatNote"));
            return res;
        }
    }
}
