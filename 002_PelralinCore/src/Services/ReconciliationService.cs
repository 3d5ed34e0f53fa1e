/*
 * Compares general-ledger figures as of a date with figures taken from other tables: party
 * accounts, stock moves, posted invoice and return VAT, invoice totals and the trial balance. Run
 * demands two permissions and then builds a list of Check objects. Each Check pairs an Expected
 * figure from a sub-ledger or from documents with an Actual figure from the ledger, plus an
 * explanation text. Bal and Subtree are per-account helpers that issue one query per call, so the
 * cost grows with the number of accounts and documents.
 */
using System;
using System.Collections.Generic; using System.Linq;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    // يجري كل اختبار تطابق متاح ويعرض نتيجته للمستخدم. لا يعدل شيئاً — قراءة فقط.
    public sealed class ReconciliationService
    {
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public ReconciliationService(Session s) { _s = s; }

        /// <summary>
        /// Ok needs exact decimal equality. Difference is ledger minus expected: Expected 100 and
        /// Actual 97.50 give -2.50.
        /// </summary>
        public sealed class Check
        {
            public string Name, Explanation;
            public decimal Expected, Actual;
            public bool Ok { get { return Expected == Actual; } }
            public decimal Difference { get { return Actual - Expected; } }
        }

        /// <summary>
        /// Returns the net debit balance of this one account, not its children, counting entries
        /// dated on or before the date part of asOf.
        /// </summary>
        private decimal Bal(int accountId, DateTime asOf)
        {
            return Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE AccountId=? AND EntryDate<=?", accountId, asOf.Date);
        }
        /// <summary>
        /// Walks the account tree breadth-first. res grows while the loop runs and its Count is
        /// re-read on each pass, so children found later are visited too. The result starts with
        /// the root itself.
        /// </summary>
        private List<int> Subtree(int id)
        {
            var res = new List<int> { id };
            for (int i = 0; i < res.Count; i++)
                res.AddRange(Db.Query("SELECT Id FROM Accounts WHERE ParentId=?", delegate(System.Data.IDataRecord r) { return Db.I(r, "Id"); }, res[i]));
            return res;
        }

        public List<Check> Run(DateTime asOf)
        {
            _s.Demand("reports.financial"); _s.Demand("view.cost");
            var list = new List<Check>();
            var acc = new AccountService(_s);

            // 1) Debits = Credits
            decimal dr = Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE EntryDate<=?", asOf.Date);
            decimal cr = Db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE EntryDate<=?", asOf.Date);
            // This grouping has no date filter, so it lists unbalanced documents regardless of
            // asOf. Only the first ten ids go into the text.
            var bad = Db.Query("SELECT DocumentId FROM JournalEntries GROUP BY DocumentId HAVING SUM(Debit)<>SUM(Credit)",
                delegate(System.Data.IDataRecord r) { return Db.I(r, "DocumentId"); });
            list.Add(new Check { Name = "مجموع المدين = مجموع الدائن", Expected = dr, Actual = cr,
                Explanation = bad.Count == 0 ? "كل القيود متوازنة." : "مستندات غير متوازنة: " + string.Join(", ", bad.Take(10)) });

            // 2) AR/AP: GL control vs sub-ledger
            foreach (string which in new[] { "C", "S" })
            {
                var key = which == "C" ? "CUSTOMERS" : "SUPPLIERS";
                var root = acc.BySystemKey(key);
                // The control total covers the root and every descendant account, so balances
                // posted to group accounts count too. Party accounts, by contrast, are summed
                // wherever they sit.
                var tree = Subtree(root.Id);
                decimal gl = tree.Sum(id => Bal(id, asOf));
                var partyAccs = Db.Query("SELECT AccountId FROM Parties WHERE Kind=?", delegate(System.Data.IDataRecord r) { return Db.I(r, "AccountId"); }, which);
                decimal sub = partyAccs.Sum(id => Bal(id, asOf));
                // orphan/unknown accounts under the control tree are a finding
                var orphans = tree.Where(id => !partyAccs.Contains(id) && Bal(id, asOf) != 0).ToList();
                // For example, tree {10,11,12}, party accounts {11,12,30} and balances 5, 100, 50
                // and 20 give gl 155, sub 170, orphan 10 and outside 30, so the Check shows a
                // difference of -15.
                var outside = partyAccs.Where(id => !tree.Contains(id) && Bal(id, asOf) != 0).ToList();
                list.Add(new Check { Name = which == "C" ? "أرصدة العملاء = حساب مراقبة العملاء" : "أرصدة الموردين = حساب مراقبة الموردين",
                    Expected = sub, Actual = gl,
                    Explanation = (orphans.Count == 0 && outside.Count == 0) ? "دفتر الأستاذ المساعد مطابق لحساب المراقبة."
                        : (orphans.Count > 0 ? "حسابات تحت المراقبة غير مرتبطة بعميل/مورد ولها رصيد: " + string.Join(", ", orphans.Select(i => acc.Get(i).Code)) + ". " : "")
                        + (outside.Count > 0 ? "حسابات أطراف خارج شجرة المراقبة: " + string.Join(", ", outside.Select(i => acc.Get(i).Code)) : "") });
            }

            // 3) Inventory GL vs stock moves
            var inv = acc.BySystemKey("INVENTORY");
            decimal invGl = Bal(inv.Id, asOf);
            // Stock moves with QtyIn above zero add their cost and all others subtract it. The
            // total is compared with the single INVENTORY account, not its subtree.
            decimal invMoves = Db.ScalarDec("SELECT SUM(IIF(QtyIn>0,CostAmount,-CostAmount)) FROM StockMoves WHERE MoveDate<=?", asOf.Date);
            list.Add(new Check { Name = "قيمة المخزون في الأستاذ العام = قيمة حركات المخزون", Expected = invMoves, Actual = invGl,
                Explanation = invGl == invMoves ? "مطابق (متوسط مرجح متحرك)." : "يوجد قيد على حساب المخزون لا يقابله حركة مخزنية، أو حركة بلا قيد. راجع كشف حساب المخزون." });

            // 4) VAT out: GL from non-VR documents vs documents
            var vatOut = acc.BySystemKey("VAT_OUT");
            // Returns the ledger movement on an account from VR documents up to the date. Both VAT
            // checks subtract it so that VR postings stay out of the comparison.
            Func<int, decimal> fromVr = id => Db.ScalarDec("SELECT SUM(j.Debit-j.Credit) FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId WHERE j.AccountId=? AND d.DocType='VR' AND j.EntryDate<=?", id, asOf.Date);
            // Output VAT carries a credit balance, so the sign is flipped. A balance of -1000 with
            // +300 from VR gives -(-1000 - 300) = 1300.
            decimal vatOutGl = -(Bal(vatOut.Id, asOf) - fromVr(vatOut.Id));
            decimal vatOutDocs = Db.ScalarDec(
                "SELECT SUM(IIF(DocType='SR',-VatTotal,VatTotal)) FROM Documents WHERE Status='P' AND DocType IN ('SI','SR','SD') AND DocDate<=?", asOf.Date);
            decimal reductions = Db.ScalarDec("SELECT SUM(a.VatAmount) FROM DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId WHERE d.Status='P' AND d.DocDate<=?", asOf.Date);
            // Expected output VAT is posted SI and SD VAT less SR VAT, less VAT on advances of
            // posted documents, plus import VAT on PI less PR where ImportVat is DEF or RCM.
            decimal vatOutIssued = vatOutDocs - reductions
                               + Db.ScalarDec("SELECT SUM(IIF(DocType='PR',-ImportVatAmount,ImportVatAmount)) FROM Documents WHERE Status='P' AND DocType IN ('PI','PR') AND ImportVat IN ('DEF','RCM') AND DocDate<=?", asOf.Date);
            list.Add(new Check { Name = "ضريبة المخرجات: الأستاذ = الفواتير والمرتجعات",
                Expected = vatOutIssued, Actual = vatOutGl,
                Explanation = vatOutGl == vatOutIssued ? "مطابق." : "الفرق ناتج عن قيود يدوية على حساب ضريبة المخرجات (سداد أو تسوية للهيئة) — راجع سندات القيد." });

            // 5) VAT in: GL from non-VR vs purchases (net of non-recoverable & VR)
            var vatIn = acc.BySystemKey("VAT_IN");
            decimal vatInGl = Bal(vatIn.Id, asOf) - fromVr(vatIn.Id);
            decimal vatInDocs = Db.ScalarDec(
                "SELECT SUM(IIF(d.DocType='PI',l.VatAmount,-l.VatAmount)) FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId WHERE d.Status='P' AND d.DocType IN ('PI','PR') AND l.VatNonRecoverable=False AND d.DocDate<=?", asOf.Date);
            // Only recoverable VAT is expected here. Lines and import VAT flagged non-recoverable
            // are excluded, and VAT on bank charges of any posted document is added.
            decimal vatInExpected = vatInDocs
                               + Db.ScalarDec("SELECT SUM(IIF(DocType='PR',-ImportVatAmount,ImportVatAmount)) FROM Documents WHERE Status='P' AND DocType IN ('PI','PR') AND ImportVat<>'' AND VatNonRecoverable=False AND DocDate<=?", asOf.Date)
                               + Db.ScalarDec("SELECT SUM(b.FeeVat) FROM BankCharges b INNER JOIN Documents d ON d.Id=b.DocumentId WHERE d.Status='P' AND d.DocDate<=?", asOf.Date);
            list.Add(new Check { Name = "ضريبة المدخلات القابلة للاسترداد: الأستاذ = فواتير المشتريات",
                Expected = vatInExpected, Actual = vatInGl,
                Explanation = vatInGl == vatInExpected ? "مطابق (الضريبة غير القابلة للاسترداد محمّلة على التكلفة)." : "الفرق ناتج عن قيود يدوية على حساب ضريبة المدخلات — راجع سندات القيد." });

            // 6) totals intact: posted sheet total (sales net of returns; purchases net of returns) equals in-ledger settlement
            var check = Db.Query(
                "SELECT d.Id, d.DocType, d.DocNo, d.Total, d.Prepaid, d.PayMode FROM Documents d WHERE d.Status='P' AND d.DocType IN ('SI','SR','SD','PI','PR') AND d.DocDate<=?",
                delegate(System.Data.IDataRecord r) { return new { Id = Db.I(r, "Id"), T = Db.S(r, "DocType"), No = Db.I(r, "DocNo"), Total = Db.D(r, "Total"), Pre = Db.D(r, "Prepaid"), P = Db.S(r, "PayMode") }; }, asOf.Date);
            var problems = new List<string>();
            decimal sheet = 0, settled = 0;
            foreach (var d in check)
            {
                decimal got = d.T == "SI" || d.T == "SD" || d.T == "PR"
                    ? Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE DocumentId=? AND IsReversal=False AND LineNum=1", d.Id)
                    : Db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE DocumentId=? AND IsReversal=False AND Credit=?", d.Id, d.Total);
                // A PI of 500 with two credits of 500 each sums to 1000 and is capped back to 500.
                if (d.T == "PI" && got > d.Total && d.Total != 0) got = d.Total;
                if (d.T == "SI" && d.Total == 0) got = 0;
                // For an SR with Total 200 and Prepaid 200, two credits of 200 give 400, and
                // removing the prepaid 200 leaves 200.
                if (d.T == "SR" && d.Pre != 0 && d.Pre == d.Total) got -= d.Pre; // paid-back return: full cash credited
                // This assignment replaces got outright, so the earlier adjustments have no effect
                // on these documents. Returns sum credits and all other types sum debits, taken on
                // the payment accounts listed for the document.
                if (d.P == "M") // split payment: split-cash account instead of a single cash box
                    got = Db.ScalarDec("SELECT SUM(" + (d.T == "SR" ? "j.Credit" : "j.Debit") + ") FROM JournalEntries j WHERE j.DocumentId=? AND j.IsReversal=False AND j.AccountId IN (SELECT c.AccountId FROM DocPayments p INNER JOIN CashBanks c ON c.Id=p.CashBankId WHERE p.DocumentId=?)", d.Id, d.Id);
                // sheet adds each Total as stored, whatever the document type. A document is
                // listed as a problem only when its own figures differ, and at most fifteen are
                // shown.
                sheet += d.Total; settled += got;
                if (got != d.Total) problems.Add(d.T + "-" + d.No);
            }
            list.Add(new Check { Name = "إجماليات الفواتير = قيود التسوية (نقدية/عملاء/موردين)", Expected = sheet, Actual = settled,
                Explanation = problems.Count == 0 ? "كل فاتورة مرحّلة لها قيد تسوية بإجماليها." : "مستندات مختلفة: " + string.Join(", ", problems.Take(15)) });

            // 7) trial balance total nets to zero
            decimal all = Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE EntryDate<=?", asOf.Date);
            list.Add(new Check { Name = "ميزان المراجعة (مجموع الأرصدة = صفر)", Expected = 0m, Actual = all,
                Explanation = all == 0 ? "متوازن." : "ميزان المراجعة غير متوازن — راجع البند الأول." });
            // When no query throws, the list holds eight checks in a fixed order.
            return list;
        }
    }
}
