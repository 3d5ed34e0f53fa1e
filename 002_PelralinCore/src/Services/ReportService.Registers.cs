/*
 * Builds report results for document registers, the audit log, purchases lacking deduction
 * evidence, one item's posted document lines and per-warehouse stock. Each builder first demands
 * its permissions, then declares columns with chained Col calls, and only then adds rows with
 * res.Add. Each row passes a document id first, or 0 when a row has none. Where a Totals array is
 * set, it has exactly one slot per declared column, and the label and sums sit under the columns
 * they total. Documents, items, warehouses and stock come from the other services, each built on
 * the same _s, while audit rows and item lines are queried directly through Db.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>Report builders. Every builder demands the permission it needs before reading.</summary>
    public sealed partial class ReportService
    {
        /// <summary>A day-by-day register of one document type with its total for the posted ones.</summary>
        public ReportResult VoucherRegister(string type, DateTime from, DateTime to)
        {
            // The permission is checked before any document is listed, so a refused caller gets no
            // partial result.
            _s.Demand("reports.view");

            var res = new ReportResult { Title = L.T("rpt.register") + ": " + DocTypeName(type), Subtitle = Range(from, to) };

            res.Col(L.T("col.date"), ColKind.Date, 1).Col(L.T("col.no"), ColKind.Int, .6f)
                .Col(L.T("col.description"), ColKind.Text, 3).Col(L.T("col.status"), ColKind.Text, .8f)
                .Col(L.T("col.total"), ColKind.Money, 1.2f);

            // Only posted documents add to this sum, while every listed document still gets a row.
            // For example, a posted 100 and an unposted 50 give 100.
            decimal sum = 0;

            foreach (var d in new DocumentService(_s).List(new DocFilter { DocType = type, From = from, To = to }).OrderBy(x => x.DocDate).ThenBy(x => x.DocNo))
            {
                // List never carries the notes — they're the register's description, with the
                // first line's text standing in when there are none; one extra read per row.
                Document det = new DocumentService(_s).Get(d.Id);
                var desc = det.Notes;

                if (string.IsNullOrEmpty(desc) && det.Lines.Count > 0) desc = det.Lines[0].Description;

                // Status "P" is the posted status, which is the same code ItemDocLines filters on.
                if (d.Status == "P") sum += d.Total;

                // The status column shows a translated label, looked up by the key "status." plus
                // the raw status code.
                res.Add(d.Id, d.DocDate, d.DocNo, desc, L.T("status." + d.Status), d.Total);
            }

            // The label sits in the description column and the sum in the total column, matching
            // the five declared columns.
            res.Totals = new object[] { null, null, L.T("lbl.totalPosted"), null, sum };

            return res;
        }

        /// <summary>The audit log within a range, newest first.</summary>
        public ReportResult AuditTrail(DateTime from, DateTime to)
        {
            // The audit log needs its own right, separate from "reports.view".
            _s.Demand("audit.view");

            var res = new ReportResult { Title = L.T("rpt.audit"), Subtitle = Range(from, to), Landscape = true };

            res.Col(L.T("col.time"), ColKind.Text, 1.5f).Col(L.T("col.user"), ColKind.Text, 1).Col(L.T("col.action"), ColKind.Text, 1)
                .Col(L.T("col.entity"), ColKind.Text, 1.2f).Col(L.T("col.id"), ColKind.Int, .6f).Col(L.T("col.details"), ColKind.Text, 3.5f);

            // The range is half-open on whole days, from the start of from.Date up to but not
            // including the day after to. For example, from 5 Mar 14:00 to 7 Mar 09:00 covers 5
            // Mar 00:00 up to just before 8 Mar 00:00. Rows come out in descending Id order.
            foreach (var row in Db.Query(
                "SELECT * FROM AuditLog WHERE LoggedAt>=? AND LoggedAt<? ORDER BY Id DESC",
                x => new object[]
                {
                    Db.T(x, "LoggedAt").ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), Db.S(x, "UserName"), L.T("audit." + Db.S(x, "ActionCode")),
                    Db.S(x, "Entity"), Db.I(x, "EntityId"), Db.S(x, "Details"),
                }, from.Date, to.Date.AddDays(1)))
            {
                // Audit rows are not tied to one document, so 0 is passed as their id.
                res.Add(0, row);
            }

            return res;
        }

        /// <summary>Art. 49: purchase documents inside the range whose evidence file is short of
        /// what deducting their VAT requires, with what is missing and the deadline.</summary>
        public ReportResult PurchasesWithoutEvidence(DateTime from, DateTime to)
        {
            // Two rights are needed: one to view purchase invoices, and one to see purchase
            // prices, since the VAT amounts are shown.
            _s.Demand(Perm.DocView("PI"));
            _s.Demand("view.purchasePrice");

            var res = new ReportResult { Title = L.T("rpt.a49Evidence"), Subtitle = Range(from, to), Landscape = true };

            res.Col("date", L.T("col.date"), ColKind.Date, 1, false).Col("no", L.T("col.no"), ColKind.Int, .6f, false)
               .Col("supplier", L.T("col.party"), ColKind.Text, 2.2f, false).Col("supVat", L.T("col.supVat"), ColKind.Text, 1.4f, false)
               .Col("vat", L.T("col.vat"), ColKind.Money, 1, false).Col("missing", L.T("col.a49Missing"), ColKind.Text, 3, false)
               .Col("deadline", L.T("col.a49Deadline"), ColKind.Date, 1, false);

            decimal vat = 0;

            // Each gap's missing items are translation keys, shown joined by an Arabic comma.
            foreach (var g in PurchaseEvidence.Gaps(Db, from, to))
            {
                res.Add(g.Id, g.DocDate, g.DocNo, g.Supplier, g.VatNo, g.Vat,
                    string.Join("، ", g.Missing.Select(k => L.T(k)).ToArray()), g.Deadline);

                vat += g.Vat;
            }

            res.Totals = new object[] { null, null, L.T("lbl.total"), null, vat, null, null };

            // The VAT total is also exposed under the "vat" key, alongside the totals row.
            res.Figures["vat"] = vat;

            res.FooterLines.Add(L.T("rpt.a49Note1"));
            res.FooterLines.Add(L.T("rpt.a49Note2"));

            return res;
        }

        /// <summary>Every line of every posted document of a type — sales or purchases — for one
        /// item in a period. Rows without movement carry values with a zero quantity.</summary>
        public ReportResult ItemDocLines(int itemId, DateTime from, DateTime to, string side)
        {
            _s.Demand("reports.view");

            // Any side other than "P", null included, is treated as sales.
            bool sale = side != "P";

            string inv = sale ? "SI" : "PI";
            string slip = sale ? "SR" : "PR";
            // On the purchase side, entry equals inv ("PI"), so the query's third type test
            // repeats the first one.
            string entry = sale ? "SD" : "PI";

            // Both the invoice and the return type are checked. A null right means that type's
            // prices need no extra permission.
            foreach (var t in new[] { inv, slip })
            {
                var need = Perm.PriceRightFor(t);

                if (need != null) _s.Demand(need);   // the lines show that type's prices
            }

            var item = new ItemService(_s).Get(itemId);

            // An unknown item id stops the report with a business error instead of producing an
            // empty one.
            if (item == null) throw new BusinessException(L.T("err.notFound"));

            var res = new ReportResult { Title = L.T(sale ? "rpt.itemSales" : "rpt.itemPurchases") + ": " + item.Code + " - " + item.Name(L.Arabic), Subtitle = Range(from, to), Landscape = true };

            res.Col(L.T("col.date"), ColKind.Date, .9f).Col(L.T("col.docType"), ColKind.Text, 1.2f).Col(L.T("col.no"), ColKind.Int, .6f)
                .Col(L.T("col.party"), ColKind.Text, 2).Col(L.T("col.qty"), ColKind.Qty, .7f).Col(L.T("col.unit"), ColKind.Text, .8f)
                .Col(L.T("col.baseQty"), ColKind.Qty, .8f).Col(L.T("col.unitPrice"), ColKind.Money, .9f).Col(L.T("col.net"), ColKind.Money, 1)
                .Col(L.T("col.vat"), ColKind.Money, .9f).Col(L.T("col.total"), ColKind.Money, 1);

            // The left joins keep lines whose document has no party or whose line has no unit.
            // Only posted, non-advance documents of the three types count, with both ends of the
            // date range included.
            var rows = Db.Query(
                "SELECT d.Id AS DId, d.DocType, d.DocNo, d.DocDate, d.ValueOnly, p.NameAr AS PAr, p.NameEn AS PEn, l.Qty, l.BaseQty, l.UnitPrice, l.NetAmount, l.VatAmount, l.LineTotal, u.NameAr AS UAr, u.NameEn AS UEn FROM ((DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId) LEFT JOIN Parties p ON p.Id=d.PartyId) LEFT JOIN Units u ON u.Id=l.UnitId WHERE l.ItemId=? AND d.Status=? AND (d.DocType=? OR d.DocType=? OR d.DocType=?) AND (d.IsAdvance=? OR d.IsAdvance IS NULL) AND d.DocDate>=? AND d.DocDate<=? ORDER BY d.DocDate, d.DocNo, l.LineNum",
                x => new
                {
                    Id = Db.I(x, "DId"), T = Db.S(x, "DocType"), V = Db.B(x, "ValueOnly"), N = Db.I(x, "DocNo"), D = Db.T(x, "DocDate"),
                    P = AccName(Db.S(x, "PAr"), Db.S(x, "PEn")), Q = Db.D(x, "Qty"), B = Db.D(x, "BaseQty"), Pr = Db.D(x, "UnitPrice"),
                    Net = Db.D(x, "NetAmount"), Vat = Db.D(x, "VatAmount"), Tot = Db.D(x, "LineTotal"), U = AccName(Db.S(x, "UAr"), Db.S(x, "UEn")),
                },
                itemId, "P", inv, slip, entry, false, from.Date, to.Date).ToList();

            decimal tb = 0, tn = 0, tv = 0, tt = 0;

            foreach (var r in rows)
            {
                // Returns count negatively. Absolute values are signed here, so a return stored as
                // 40 or as -40 both show as -40.
                decimal sign = r.T == slip ? -1 : 1;
                // && binds before ||, so this is a sales entry ("SD") or any value-only document.
                // On the purchase side, only ValueOnly can make a row virtual.
                bool virt = r.T == entry && sale || r.V;
                // Virtual rows keep their amounts but show zero quantity. For example, a
                // value-only line with quantity 5 shows 0 and adds nothing to the base-quantity
                // total.
                decimal q = virt ? 0 : sign * Math.Abs(r.Q), b = virt ? 0 : sign * Math.Abs(r.B);
                decimal n = sign * Math.Abs(r.Net), v = sign * Math.Abs(r.Vat), t = sign * Math.Abs(r.Tot);

                // Base quantities are totalled rather than quantities, because line quantities may
                // be in different units.
                tb += b; tn += n; tv += v; tt += t;

                res.Add(r.Id, r.D, DocTypeName(r.T), r.N, r.P, q, r.U, b, r.Pr, n, v, t);
            }

            // The label sits in the document-type column. The sums sit under the base quantity,
            // net, VAT and total columns.
            res.Totals = new object[] { null, L.T("lbl.total"), null, null, null, null, tb, null, tn, tv, tt };
            res.FooterLines.Add(L.T("rpt.itemDocLinesNote"));

            return res;
        }

        /// <summary>Per-warehouse on-hand balances of one item; inactive warehouses only when they hold stock.</summary>
        public List<KeyValuePair<SimpleEntity, decimal>> WarehouseBalances(int itemId)
        {
            _s.Demand("items.view");

            var inv = new InventoryService(_s);

            // Active warehouses are always listed, even at zero stock. Inactive ones appear only
            // with a non-zero balance, negative included, and OnHand is read again for the value.
            return new MasterService(_s).Warehouses().Where(w => w.IsActive || inv.OnHand(itemId, w.Id) != 0)
                .Select(w => new KeyValuePair<SimpleEntity, decimal>(w, inv.OnHand(itemId, w.Id))).ToList();
        }

        private static string Inv(int i) { return i.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }
}
