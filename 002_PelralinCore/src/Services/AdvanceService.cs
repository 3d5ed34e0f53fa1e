/*
 * Tracks customer advance payments, which are posted sales invoices flagged as advances, and how
 * later invoices (through DocAdvances rows) and SR returns use them up, always split into tax
 * buckets of category plus rate. Remaining is the core calculation: it starts from the advance's
 * own lines, then subtracts posted deductions and posted returns, leaving out one document so that
 * a document being edited is not counted against itself. Open, Deduct, Check and CheckRefund are
 * all built on it. Account and AdvanceItem create their account or item on first use, and Lock
 * serializes concurrent use of the same advance.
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
    public sealed class AdvanceService
    {
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public AdvanceService(Session s) { _s = s; }

        /// <summary>
        /// Bucket key with the rate in invariant format and at most four decimals, so 15m and
        /// 15.00m both give "S|15" and a zero-rated bucket gives "Z|0".
        /// </summary>
        static string Key(string cat, decimal rate) { return cat + "|" + rate.ToString("0.####", CultureInfo.InvariantCulture); }

        public int Account()
        {
            // Returns the account tagged ADV_CUST, creating it on the first call under the VAT_OUT
            // account's parent, which makes it a sibling of output VAT.
            var existing = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "ADV_CUST");
            if (existing != null && !(existing is DBNull)) return Convert.ToInt32(existing);
            var svc = new AccountService(_s);
            var vatOut = svc.BySystemKey("VAT_OUT");
            // If VAT_OUT has no parent, the lowest-Id liability group ("L") is used as the parent
            // instead.
            int parent = vatOut.ParentId ?? Db.ScalarInt("SELECT MIN(Id) FROM Accounts WHERE IsGroup=? AND Nature=?", true, "L");
            var p = svc.Get(parent);
            string code = svc.NextChildCode(p.Id, 3);
            return Db.Insert("Accounts", new Row()
                .Set("Code", code).Set("NameAr", "دفعات مقدمة من العملاء").Set("NameEn", "Advance payments from customers")
                .Set("ParentId", p.Id).Set("AccLevel", p.Level + 1).Set("IsGroup", false)
                .Set("Nature", "L").Set("SystemKey", "ADV_CUST").Set("IsActive", true).Set("Notes", ""));
        }

        // what is still open on an advance, by tax bucket, excluding one document
        public List<DocAdvance> Remaining(int advanceDocId, int excludeDocId)
        {
            var map = new Dictionary<string, DocAdvance>();
            Func<string, decimal, DocAdvance> get = (cat, rate) =>
            {
                // Normalizes the bucket: an invalid category becomes S when the rate is positive
                // and Z otherwise, and every non-S bucket gets rate 0, so exempt or zero-rated
                // amounts never split by a stray rate.
                cat = TaxCat.Valid(cat) ? cat : (rate > 0 ? "S" : "Z");
                if (cat != "S") rate = 0;
                DocAdvance a;
                var k = Key(cat, rate);
                if (!map.TryGetValue(k, out a)) map[k] = a = new DocAdvance { AdvanceDocId = advanceDocId, TaxCategory = cat, VatRate = rate };
                return a;
            };
            // Seeds each bucket with the advance invoice's own line totals.
            foreach (var r in Db.Query<Tuple<string, decimal, decimal, decimal>>(
                "SELECT TaxCategory AS K, VatRate AS R, SUM(NetAmount) AS N, SUM(VatAmount) AS V FROM DocLines WHERE DocumentId=? GROUP BY TaxCategory, VatRate",
                r => Tuple.Create(Db.S(r, "K"), Db.D(r, "R"), Db.D(r, "N"), Db.D(r, "V")), advanceDocId))
            { var a = get(r.Item1, r.Item2); a.NetAmount += r.Item3; a.VatAmount += r.Item4; }
            // Subtracts deductions that other posted ("P") documents have already taken;
            // excludeDocId keeps the caller's own saved rows out of the sum.
            foreach (var r in Db.Query<Tuple<string, decimal, decimal, decimal>>(
                "SELECT a.TaxCategory AS K, a.VatRate AS R, SUM(a.NetAmount) AS N, SUM(a.VatAmount) AS V " +
                "FROM DocAdvances a INNER JOIN Documents d ON d.Id=a.DocumentId WHERE a.AdvanceDocId=? AND d.Status=? AND d.Id<>? GROUP BY a.TaxCategory, a.VatRate",
                r => Tuple.Create(Db.S(r, "K"), Db.D(r, "R"), Db.D(r, "N"), Db.D(r, "V")), advanceDocId, "P", excludeDocId))
            { var a = get(r.Item1, r.Item2); a.NetAmount -= r.Item3; a.VatAmount -= r.Item4; }
            // goods/services already returned against this advance
            foreach (var r in Db.Query<Tuple<string, decimal, decimal, decimal>>(
                "SELECT l.TaxCategory AS K, l.VatRate AS R, SUM(l.NetAmount) AS N, SUM(l.VatAmount) AS V " +
                "FROM DocLines l INNER JOIN Documents d ON d.Id=l.DocumentId WHERE d.SourceDocId=? AND d.DocType='SR' AND d.Status=? AND d.Id<>? GROUP BY l.TaxCategory, l.VatRate",
                r => Tuple.Create(Db.S(r, "K"), Db.D(r, "R"), Db.D(r, "N"), Db.D(r, "V")), advanceDocId, "P", excludeDocId))
            { var a = get(r.Item1, r.Item2); a.NetAmount -= r.Item3; a.VatAmount -= r.Item4; }
            // Ordinal category order, then the highest rate first; Deduct depends on this order
            // because its last bucket absorbs rounding.
            return map.Values.OrderBy(a => a.TaxCategory, StringComparer.Ordinal).ThenByDescending(a => a.VatRate).ToList();
        }

        /// <summary>
        /// Lists posted advance invoices, optionally for one party, oldest first, with the party
        /// name in the current language and Arabic as the fallback when the English name is empty.
        /// </summary>
        public List<OpenAdvance> Open(int? partyId, int excludeDocId)
        {
            var list = new List<OpenAdvance>();
            var all = Db.Query<OpenAdvance>(
                "SELECT d.Id, d.DocNo, d.DocDate, d.PartyId, d.Total, p.NameAr, p.NameEn " +
                "FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId WHERE d.DocType='SI' AND d.IsAdvance=? AND d.Status=?" +
                (partyId.HasValue ? " AND d.PartyId=?" : "") + " ORDER BY d.DocDate, d.DocNo",
                r => new OpenAdvance
                {
                    DocId = Db.I(r, "Id"), DocNo = Db.I(r, "DocNo"), DocDate = Db.T(r, "DocDate"), PartyId = Db.I(r, "PartyId"), Gross = Db.D(r, "Total"),
                    PartyName = L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn")
                },
                partyId.HasValue ? new object[] { true, "P", partyId.Value } : new object[] { true, "P" });
            foreach (var a in all)
            {
                // Keeps only buckets where something is still open.
                a.Parts = Remaining(a.DocId, excludeDocId).Where(p => p.NetAmount != 0 || p.VatAmount != 0).ToList();
                a.Refunded = Db.ScalarDec("SELECT SUM(Total) FROM Documents WHERE SourceDocId=? AND DocType='SR' AND Status=? AND Id<>?", a.DocId, "P", excludeDocId);
                // Used is whatever is neither refunded nor still open, for example gross 1150,
                // refunded 115 and remaining 460 give used 575.
                a.Used = a.Gross - a.Refunded - a.Remaining;
                // Fully consumed or fully refunded advances are left out of the list.
                if (a.Remaining > 0) list.Add(a);
            }
            return list;
        }

        // spreads a gross deduction over tax buckets in proportion to what is open
        public List<DocAdvance> Deduct(int advanceDocId, decimal gross, int excludeDocId)
        {
            // Only buckets with a positive open gross take part, and their sum is the most that
            // can be deducted.
            var open = Remaining(advanceDocId, excludeDocId).Where(p => p.Gross > 0).ToList();
            decimal total = open.Sum(p => p.Gross);
            gross = Money.R2(gross);
            // The request is rounded to 2 decimals first, so 0.004 becomes 0 and is rejected.
            if (gross <= 0 || gross > total) throw new BusinessException(L.T("err.advExceeds", Money.F(gross), Money.F(total)));
            // A full settlement returns the open buckets unchanged, which avoids any leftover
            // cents from proportional rounding.
            if (gross == total) return open;                                 // full settlement: exact remainders
            var res = new List<DocAdvance>();
            decimal done = 0;
            for (int i = 0; i < open.Count; i++)
            {
                var b = open[i];
                // Each bucket gets its rounded proportional share and the last one gets the exact
                // rest. With gross 100 and open buckets S 15% = 230 and Z = 70, S gets
                // R2(100*230/300) = 76.67, and Z gets 23.33.
                decimal g = i == open.Count - 1 ? gross - done : Money.R2(gross * b.Gross / total);
                done += g;
                // A zero share is skipped, but it has already been added to done, so the remainder
                // stays correct.
                if (g <= 0) continue;
                decimal rate = b.TaxCategory == "S" ? b.VatRate : 0;
                // Splits the gross share back into net and VAT: 76.67 at 15% gives net 66.67 and
                // VAT 10.00.
                decimal net = Money.R2(g * 100 / (100 + rate));
                decimal vat = Money.R2(net * rate / 100);
                // Net and VAT are replaced together so the pair stays consistent when rounding
                // overshoots the open amount.
                if (net > b.NetAmount || vat > b.VatAmount) { net = b.NetAmount; vat = b.VatAmount; }   // never more than what is open
                res.Add(new DocAdvance { AdvanceDocId = advanceDocId, TaxCategory = b.TaxCategory, VatRate = rate, NetAmount = net, VatAmount = vat });
            }
            return res;
        }

        /// <summary>
        /// Validates a document's advance rules before saving. An advance SI needs a party, cannot
        /// itself consume advances, and may not contain items of type "S". The advance flag is
        /// accepted only on SI or SR documents.
        /// </summary>
        internal void Check(Document d)
        {
            if (d.IsAdvance && d.DocType == "SI")
            {
                if (!d.PartyId.HasValue) throw new BusinessException(L.T("err.advNoParty"));
                if (d.Advances != null && d.Advances.Count > 0) throw new BusinessException(L.T("err.advOnAdvance"));
                for (int i = 0; i < d.Lines.Count; i++)
                    if (d.Lines[i].ItemId.HasValue && Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=? AND ItemType=?", d.Lines[i].ItemId.Value, "S") > 0)
                        throw new BusinessException(L.T("err.advStockItem", i + 1));
            }
            else if (d.IsAdvance && d.DocType != "SR") throw new BusinessException(L.T("err.advOnAdvance"));
            // What follows applies only to documents that consume advances.
            if (d.Advances == null || d.Advances.Count == 0) return;
            if (d.DocType != "SI" || d.IsAdvance) throw new BusinessException(L.T("err.advOnAdvance"));
            if (!d.PartyId.HasValue) throw new BusinessException(L.T("err.advNoParty"));
            foreach (var g in d.Advances.GroupBy(a => a.AdvanceDocId))
            {
                var src = Db.Query<Tuple<string, int, DateTime, string, int?, bool>>("SELECT DocType, DocNo, DocDate, Status, PartyId, IsAdvance FROM Documents WHERE Id=?",
                    r => Tuple.Create(Db.S(r, "DocType"), Db.I(r, "DocNo"), Db.T(r, "DocDate"), Db.S(r, "Status"), Db.NI(r, "PartyId"), Db.B(r, "IsAdvance")), g.Key);
                // Each referenced advance must exist and be a posted advance SI of the same party.
                if (src.Count == 0 || src[0].Item1 != "SI" || !src[0].Item6 || src[0].Item4 != "P" || src[0].Item5 != d.PartyId)
                    throw new BusinessException(L.T("err.advSource"));
                // An invoice cannot be dated before the advance it consumes.
                if (d.DocDate.Date < src[0].Item3.Date) throw new BusinessException(L.T("err.advDate", src[0].Item2, src[0].Item3.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                // Excluding d.Id means that re-saving this document does not count its earlier
                // rows against it.
                var remaining = Remaining(g.Key, d.Id);
                foreach (var a in g)
                {
                    // Every row needs a valid category, a positive net, a non-negative VAT and
                    // amounts already rounded to 2 decimals.
                    if (!TaxCat.Valid(a.TaxCategory) || a.NetAmount <= 0 || a.VatAmount < 0 || Money.R2(a.NetAmount) != a.NetAmount || Money.R2(a.VatAmount) != a.VatAmount)
                        throw new BusinessException(L.T("err.advSource"));
                    string cat = a.TaxCategory; decimal rate = cat == "S" ? a.VatRate : 0;
                    var r2 = remaining.FirstOrDefault(x => x.TaxCategory == cat && x.VatRate == rate);
                    // Sums every row of this document for the same advance and bucket, so one
                    // bucket spread over several rows is checked as a whole.
                    decimal used = d.Advances.Where(x => x.AdvanceDocId == g.Key && x.TaxCategory == cat && x.VatRate == a.VatRate).Sum(x => x.NetAmount);
                    decimal usedV = d.Advances.Where(x => x.AdvanceDocId == g.Key && x.TaxCategory == cat && x.VatRate == a.VatRate).Sum(x => x.VatAmount);
                    if (r2 == null || used > r2.NetAmount || usedV > r2.VatAmount)
                        throw new BusinessException(L.T("err.advExceeds", Money.F(used + usedV), Money.F(r2 == null ? 0 : Math.Max(0, r2.Gross))) + " (" + src[0].Item2 + ")");
                }
            }
            // A negative total means the applied advances exceed the invoice amount.
            if (d.Total < 0) throw new BusinessException(L.T("err.advOverInvoice", Money.F(d.Prepaid), Money.F(d.InvoiceTotal)));
        }

        // refund against an advance: no more than what is still open per tax bucket
        internal void CheckRefund(Document d, Document src)
        {
            // Groups the return's lines with the same normalization that Remaining uses. For
            // example, S 15% lines of 100/15 and 50/7.5 become "S|15" with net 150 and VAT 22.5,
            // which must fit within that bucket's open net and VAT.
            var remaining = Remaining(src.Id, d.Id);
            foreach (var g in d.Lines.GroupBy(l => Key(TaxCat.Valid(l.TaxCategory) ? l.TaxCategory : (l.VatRate > 0 ? "S" : "Z"),
                l.TaxCategory == "S" || !TaxCat.Valid(l.TaxCategory) ? l.VatRate : 0)))
            {
                decimal net = g.Sum(l => l.NetAmount), vat = g.Sum(l => l.VatAmount);
                var r = remaining.FirstOrDefault(x => Key(x.TaxCategory, x.VatRate) == g.Key);
                if (r == null || net > r.NetAmount || vat > r.VatAmount) throw new BusinessException(L.T("err.advRefundExceeds", Money.F(net + vat), Money.F(r == null ? 0 : Math.Max(0, r.Gross))));
            }
        }

        // serialize every use of an advance by touching its document row
        internal void Lock(Document d)
        {
            // Rewrites each referenced advance row to its own value, which holds a row lock when
            // run inside a transaction. Locking in ascending Id order keeps two documents that use
            // the same advances from waiting on each other in opposite order.
            if (d.Advances == null) return;
            foreach (int id in d.Advances.Select(a => a.AdvanceDocId).Distinct().OrderBy(x => x))
                Db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=?", id);
        }

        public int AdvanceItem()
        {
            // Returns the item with code ADVANCE, creating it on the first call as a service item
            // ("V") at the company VAT rate with the lowest-Id unit as its base.
            int id = Db.ScalarInt("SELECT Id FROM Items WHERE Code=?", "ADVANCE");
            if (id > 0) return id;
            int unit = Db.ScalarInt("SELECT MIN(Id) FROM Units");
            // The item, its audit entry and its base unit row are written in one transaction, so a
            // failure leaves no half-created item.
            return Db.InTransaction(() =>
            {
                var it = new Row().Set("Code", "ADVANCE").Set("NameAr", "دفعة مقدمة").Set("NameEn", "Advance payment")
                    .Set("CategoryId", DBNull.Value).Set("BaseUnitId", unit)
                    .Set("ItemType", "V").Set("TaxCategory", "S").Set("VatRate", _s.Company.VatRate)
                    .Set("SalePrice", 0m).Set("MinSalePrice", 0m).Set("MinQty", 0m).Set("MaxQty", 0m).Set("LastPurchasePrice", 0m).Set("AvgCost", 0m)
                    .Set("IsActive", true).Set("Notes", "").Set("TrackExpiry", false).Set("StdCost", 0m)
                    .Set("IsAddon", false);
                int newId = Db.Insert("Items", it);
                new AuditService(Db).Log(_s.User, "create", "Item", newId, "ADVANCE");
                Db.Insert("ItemUnits", new Row().Set("ItemId", newId).Set("UnitId", unit).Set("Factor", 1m).Set("IsBase", true).Set("Barcode", "").Set("SalePrice", 0m));
                return newId;
            });
        }
    }
}
