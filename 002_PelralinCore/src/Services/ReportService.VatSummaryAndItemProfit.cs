/*
 * Builds two period reports from posted documents: a VAT summary and a per-item sales profit
 * table. The VAT summary gathers document lines, advance deductions, import VAT and bank-charge
 * fees, then reverses anything cancelled inside the period. It combines these with VAT-only
 * journal amounts from JournalVat into output, input and by-category rows. It also reconciles the
 * resulting VAT due against the VAT ledger accounts. The item report nets sales, returns and debit
 * notes per item and estimates cost for non-stock items that carry a standard cost.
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
    public sealed partial class ReportService
    {
        /// <summary>
        /// Every figure follows the same period rule: documents posted or cancelled with DocDate in
        /// range count positive, and documents whose CancelDate falls in range are counted again
        /// negated. For example, an invoice of 1000 dated and cancelled in the same period nets to
        /// 0, while one cancelled next period shows +1000 now and -1000 then.
        /// </summary>
        internal ReportResult VatSummaryCore(DateTime from, DateTime to)
        {
            var r = new ReportResult { Title = L.T("rpt.vat"), Subtitle = Range(from, to) };
            r.Col(L.T("col.description"), ColKind.Text, 3).Col(L.T("col.net"), ColKind.Money, 1.2f).Col(L.T("col.vat"), ColKind.Money, 1.2f);
            // Import VAT documents are left out here because qI reports them separately through
            // the document header totals.
            Func<string, object[], List<VatReturnService.Ln>> qL = (where, args) => Db.Query(
                "SELECT d.DocType AS T, d.ZeroReason AS ZR, l.TaxCategory AS K, l.VatRate AS R, l.VatNonRecoverable AS NR, SUM(l.NetAmount) AS N, SUM(l.VatAmount) AS V FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId WHERE d.DocType IN ('SI','SR','SD','PI','PR') AND (d.ImportVat IS NULL OR d.ImportVat='') AND " + where + " GROUP BY d.DocType, d.ZeroReason, l.TaxCategory, l.VatRate, l.VatNonRecoverable",
                x => new VatReturnService.Ln { T = Db.S(x, "T"), ZR = Db.S(x, "ZR"), K = Db.S(x, "K"), R = Db.D(x, "R"), NR = Db.B(x, "NR"), N = Db.D(x, "N"), V = Db.D(x, "V") }, args);
            var lines = qL("(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", new object[] { "P", "C", from.Date, to.Date });
            // Reversal of documents cancelled within the period, whatever their DocDate.
            foreach (var vl in qL("d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", new object[] { "C", from.Date, to.Date })) { vl.N = -vl.N; vl.V = -vl.V; lines.Add(vl); }
            // Advance deductions are grouped under the source advance document's ZeroReason and
            // negated on read, so a 500 advance deducted on a final invoice lowers that invoice
            // type's totals by 500.
            Func<string, object[], List<VatReturnService.Ln>> qA = (where, args) => Db.Query(
                "SELECT d.DocType AS T, s.ZeroReason AS ZR, a.TaxCategory AS K, a.VatRate AS R, SUM(a.NetAmount) AS N, SUM(a.VatAmount) AS V FROM (DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId) INNER JOIN Documents s ON s.Id=a.AdvanceDocId WHERE " + where + " GROUP BY d.DocType, s.ZeroReason, a.TaxCategory, a.VatRate",
                x => new VatReturnService.Ln { T = Db.S(x, "T"), ZR = Db.S(x, "ZR"), K = Db.S(x, "K"), R = Db.D(x, "R"), N = -Db.D(x, "N"), V = -Db.D(x, "V") }, args);
            var advs = qA("(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", new object[] { "P", "C", from.Date, to.Date });
            // Negating a value that was already negated makes a cancelled deduction add its amount
            // back.
            foreach (var va in qA("d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", new object[] { "C", from.Date, to.Date })) { va.N = -va.N; va.V = -va.V; advs.Add(va); }
            lines.AddRange(advs);

            // Lines without a valid tax category fall back to "S" when they carry a positive rate,
            // otherwise to "Z". Only the two listed zero reasons set the flag that feeds the Zexp
            // row.
            var rows = lines.Select(x => new VatLineRow<string, string, bool, bool, decimal, decimal>(x.T, TaxCat.Valid(x.K) ? x.K : x.R > 0 ? "S" : "Z", x.ZR == "VATEX-SA-32" || x.ZR == "VATEX-SA-33", x.NR, x.N, x.V)).ToList();
            // Returns (SR, PR) subtract from totals, while all other types add.
            Func<string, decimal> sign = t => t == "SR" || t == "PR" ? -1m : 1m;

            // Returns {net, vat} for rows whose type is in the comma-separated list. A null
            // category or nonRec means no filter on that field.
            Func<string, string, bool?, decimal[]> cut = (types, cat, nonRec) =>
            {
                var set = rows.Where(x => types.Split(',').Contains(x.T) && (cat == null || x.K == cat) && (nonRec == null || x.NR == nonRec.Value)).ToList();
                return new[] { set.Sum(x => sign(x.T) * x.N), set.Sum(x => sign(x.T) * x.V) };
            };
            var si = cut("SI", null, null);
            var sr = cut("SR", null, null);
            var sd = cut("SD", null, null);
            // Recoverable purchase rows only; non-recoverable ones are collected in piNR and kept
            // out of input VAT.
            var pi = cut("PI", null, false);
            var pr = cut("PR", null, false);
            var piNR = cut("PI,PR", null, true);

            // Only PI/PR with a non-empty ImportVat mode qualify, which is the complement of the
            // filter in qL. PR amounts are negated on read, as sign does elsewhere.
            Func<string, object[], List<ImpLine>> qI = (where, args) => Db.Query(
                "SELECT d.DocType AS T, d.ImportVat AS M, d.VatNonRecoverable AS NR, SUM(d.ImportVatBase) AS B, SUM(d.ImportVatAmount) AS V FROM Documents d WHERE d.DocType IN ('PI','PR') AND d.ImportVat<>'' AND " + where + " GROUP BY d.DocType, d.ImportVat, d.VatNonRecoverable",
                x => new ImpLine { M = Db.S(x, "M"), NR = Db.B(x, "NR"), B = (Db.S(x, "T") == "PR" ? -1m : 1m) * Db.D(x, "B"), V = (Db.S(x, "T") == "PR" ? -1m : 1m) * Db.D(x, "V") }, args);
            var imp = qI("(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", new object[] { "P", "C", from.Date, to.Date });
            foreach (var im in qI("d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", new object[] { "C", from.Date, to.Date })) { im.B = -im.B; im.V = -im.V; imp.Add(im); }
            Func<string, bool?, decimal[]> impSum = (mode, nonRec) => {
                var set = imp.Where(x => x.M == mode && (nonRec == null || x.NR == nonRec.Value)).ToList();
                return new[] { set.Sum(x => x.B), set.Sum(x => x.V) };
            };

            // Account ids for VAT_OUT and VAT_IN are shared by JournalVat and the ledger
            // cross-check below, so both read the same two accounts.
            var accounts = new AccountService(_s); int outAcc = accounts.BySystemKey("VAT_OUT").Id, inAcc = accounts.BySystemKey("VAT_IN").Id;
            var jv = JournalVat(from, to, outAcc, inAcc);
            r.Add(0, DocTypeName("SI"), si[0], si[1]);
            r.Add(0, DocTypeName("SR"), sr[0], sr[1]);
            // SI and SR rows always appear, even when zero; SD appears only when it has an amount.
            if (sd[0] != 0 || sd[1] != 0) r.Add(0, DocTypeName("SD"), sd[0], sd[1]);
            var totOut = si[0] + sr[0] + sd[0];
            var voutOut = si[1] + sr[1] + sd[1];
            // Import VAT under the RCM and DEF modes counts as output VAT, and also as input
            // further down.
            foreach (var ac in new[] { "RCM", "DEF" })
            {
                var w = impSum(ac, null);
                if (w[0] != 0 || w[1] != 0) { r.Add(0, L.T("vat.impOut." + ac), w[0], w[1]); totOut += w[0]; voutOut += w[1]; }
            }
            // Journal VAT has no net base, so only the VAT column is filled and only voutOut
            // grows.
            if (jv.Out != 0) { r.Add(0, L.T("vat.jvOut"), null, jv.Out); voutOut += jv.Out; }
            r.Add(0, L.T("lbl.outputVat"), totOut, voutOut);

            r.Add(0, DocTypeName("PI"), pi[0], pi[1]);
            r.Add(0, DocTypeName("PR"), pr[0], pr[1]);
            var totIn = pi[0] + pr[0];
            var vin = pi[1] + pr[1];
            // Only recoverable import VAT is claimed as input; the non-recoverable part is added
            // to e below.
            foreach (var ac in new[] { "CUS", "DEF", "RCM" })
            {
                var w = impSum(ac, false);
                if (w[0] != 0 || w[1] != 0) { r.Add(0, L.T("vat.impIn." + ac), w[0], w[1]); totIn += w[0]; vin += w[1]; }
            }
            // Takes the first result row as {fee, fee VAT}. Only charges with non-zero FeeVat are
            // included.
            Func<string, object[], decimal[]> qC = (where, args) => Db.Query(
                "SELECT SUM(b.Fee) AS F, SUM(b.FeeVat) AS V FROM BankCharges b INNER JOIN Documents d ON d.Id=b.DocumentId WHERE b.FeeVat<>0 AND " + where,
                x => new[] { Db.D(x, "F"), Db.D(x, "V") }, args)[0];
            var feeIn = qC("(d.Status=? OR d.Status=?) AND d.DocDate>=? AND d.DocDate<=?", new object[] { "P", "C", from.Date, to.Date });
            var feeCan = qC("d.Status=? AND d.CancelDate>=? AND d.CancelDate<=?", new object[] { "C", from.Date, to.Date });
            // The cancellations are subtracted directly, matching the negation used for the other
            // sources.
            feeIn[0] -= feeCan[0]; feeIn[1] -= feeCan[1];
            if (feeIn[0] != 0 || feeIn[1] != 0) { r.Add(0, L.T("vat.feeIn"), feeIn[0], feeIn[1]); totIn += feeIn[0]; vin += feeIn[1]; }
            if (jv.In != 0) { r.Add(0, L.T("vat.jvIn"), null, jv.In); vin += jv.In; }
            var nr = new[] { imp.Where(x => x.NR).Sum(x => x.B), imp.Where(x => x.NR).Sum(x => x.V) };
            // e is the same array as piNR, so this adds import non-recoverable amounts into piNR
            // itself. The resulting row is informational and stays out of vin.
            var e = piNR; e[0] += nr[0]; e[1] += nr[1];
            r.Add(0, L.T("lbl.inputVat"), totIn, vin);
            if (e[0] != 0 || e[1] != 0) r.Add(0, L.T("vat.nonRecoverable"), e[0], e[1]);
            r.Add(0, L.T("vat.byCategory"), null, null);
            foreach (var ck in new[] { "S", "Z", "E", "O" })
            {
                var s = cut("SI,SR,SD", ck, null);
                // Categories S, Z and E always get a row; O appears only when non-zero.
                if (s[0] != 0 || s[1] != 0 || ck != "O") r.Add(0, L.T("vat.sales." + ck), s[0], s[1]);
                if (ck == "Z")
                {
                    // Zero-rated sales are split into flagged and unflagged parts, with the
                    // domestic part computed as the Z total minus the flagged net.
                    var exp = rows.Where(x => "SI,SR,SD".Split(',').Contains(x.T) && x.K == "Z" && x.Exp).ToList();
                    var xN = exp.Sum(x => sign(x.T) * x.N);
                    r.Add(0, L.T("vat.sales.Zdom"), s[0] - xN, 0m);
                    r.Add(0, L.T("vat.sales.Zexp"), xN, 0m);
                }
            }
            foreach (var ck in new[] { "S", "Z", "E", "O" })
            {
                var p = cut("PI,PR", ck, false);
                // Bank-charge fees are reported under standard-rated purchases.
                if (ck == "S") { p[0] += feeIn[0]; p[1] += feeIn[1]; }
                if (p[0] != 0 || p[1] != 0 || ck != "O") r.Add(0, L.T("vat.purchases." + ck), p[0], p[1]);
            }
            // A negative result switches the label to refundable, and the amount keeps its sign.
            var due = voutOut - vin;
            r.Totals = new object[] { due >= 0 ? L.T("lbl.vatPayable") : L.T("lbl.vatRefundable"), null, due };
            // cross-check against the direct VAT journal entries
            var dueJ = jv.Out - jv.In - Db.ScalarDec(
                "SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId WHERE (j.AccountId=? OR j.AccountId=?) AND (d.DocType IN ('SI','SR','SD','PI','PR') OR d.Id IN (SELECT b.DocumentId FROM BankCharges b WHERE b.FeeVat<>0)) AND j.EntryDate>=? AND j.EntryDate<=?",
                outAcc, inAcc, from.Date, to.Date);
            // The ledger sum is Debit minus Credit, so subtracting it turns credited output VAT
            // into a positive due. For example, output credit 150 and input debit 40 give a ledger
            // sum of -110, so dueJ is 110 plus jv.Out minus jv.In. The tick appears only on an
            // exact match with due.
            r.FooterLines.Add(L.T("lbl.vatGl") + ": " + Money.F(dueJ) + (dueJ == due ? "  ✓" : "  ≠ " + Money.F(due)));
            if (jv.Counted.Count > 0) r.FooterLines.Add(L.T("vat.jvCounted") + " " + NoList(jv.Counted));
            if (jv.Skipped.Count > 0) r.FooterLines.Add(L.T("vat.jvSkipped") + " " + NoList(jv.Skipped));
            if (jv.OtherOut != 0 || jv.OtherIn != 0) r.FooterLines.Add(L.T("vat.otherVouchers", Money.F(jv.OtherOut), Money.F(jv.OtherIn)));
            // Advances were stored negated, so their sums are negated again to show the deducted
            // amounts as positive.
            if (advs.Count > 0) r.FooterLines.Add(L.T("vat.advDeducted") + " " + Money.F(-advs.Sum(x => x.N)) + " + " + Money.F(-advs.Sum(x => x.V)));
            r.FooterLines.Add(L.T("vat.zeroNote"));
            r.FooterLines.Add(L.T("lbl.vatDisclaimer"));
            return r;
        }

        /// <summary>
        /// Requires all three permissions before any query runs.
        /// </summary>
        public ReportResult ItemProfit(DateTime from, DateTime to)
        {
            _s.Demand("reports.financial");
            _s.Demand("view.profit");
            _s.Demand("view.cost");
            var r = new ReportResult { Title = L.T("rpt.itemProfit"), Subtitle = Range(from, to) };
            r.Col(L.T("col.code"), ColKind.Text, 1).Col(L.T("col.item"), ColKind.Text, 3).Col(L.T("col.qty"), ColKind.Qty, 1).Col(L.T("col.net"), ColKind.Money, 1.1f).Col(L.T("col.cost"), ColKind.Money, 1.1f).Col(L.T("col.profit"), ColKind.Money, 1.1f);
            // Unlike the VAT summary, only status P counts, so cancelled documents are excluded.
            // Advance documents are also excluded.
            var rows = Db.Query("SELECT l.ItemId, d.DocType, d.ValueOnly, SUM(l.BaseQty) AS Q, SUM(l.NetAmount) AS N, SUM(l.CostAmount) AS C FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId WHERE d.Status=? AND d.DocType IN ('SI','SR','SD') AND d.IsAdvance=? AND d.DocDate>=? AND d.DocDate<=? GROUP BY l.ItemId, d.DocType, d.ValueOnly",
                x => new ItemSalesRow<int, string, bool, decimal, decimal, decimal>(Db.I(x, "ItemId"), Db.S(x, "DocType"), Db.B(x, "ValueOnly"), Db.D(x, "Q"), Db.D(x, "N"), Db.D(x, "C")), "P", false, from.Date, to.Date);
            // Looks up items by id. An id missing from this list still produces a row, with blank
            // code and name and no item link.
            var items = new ItemService(_s).List(false).ToDictionary(i => i.Id);
            decimal tn = 0, tc = 0; bool hasService = false;
            foreach (var g in rows.GroupBy(x => x.I))
            {
                // SR subtracts. SD lines and value-only documents change net and cost but not
                // quantity.
                decimal q = 0, n = 0, c = 0; foreach (var x in g) { int sg = x.T == "SR" ? -1 : 1; if (x.T != "SD" && !x.V) q += sg * x.Q; n += sg * x.N; c += sg * x.C; }
                var it = items.ContainsKey(g.Key) ? items[g.Key] : null;
                // Cost is estimated only for a known non-stock item with no recorded cost and a
                // positive StdCost. For example, q 3 at StdCost 12.50 gives 37.50. Such rows are
                // marked with " *" and trigger the footnote.
                bool svc = it != null && !it.IsStock && c == 0 && it.StdCost > 0;
                if (svc) { c = Money.R2(q * it.StdCost); hasService = true; }
                tn += n; tc += c;
                r.Add(it == null ? RowLink.None : RowLink.ToItem(it.Id), it == null ? "" : it.Code, it == null ? "" : it.Name(L.Arabic) + (svc ? " *" : ""), q, n, c, n - c);
            }
            // The totals sum net and cost, including estimated costs; quantity is not totalled
            // because items mix units.
            r.Totals = new object[] { null, L.T("lbl.total"), null, tn, tc, tn - tc };
            if (hasService) r.FooterLines.Add(L.T("rpt.serviceCostNote"));
            return r;
        }
    }
}
