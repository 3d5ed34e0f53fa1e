using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    public sealed partial class ReportService
    {
        // Revenue/expense totals per cost centre, project, nature, class and allocation (PnlTotals).
        private sealed class Agg { public int Cc, Pj; public string N, K; public bool Alloc; public decimal D, C; }

        // One account with its opening and period movement, parents summing their children.
        private sealed class AccRow
        {
            public int Id, Level; public int? Parent; public string Code, Ar, En, Nature, Class; public bool Group;
            public decimal OpenDr, OpenCr, Dr, Cr;
        }

        // Import VAT of purchases: mode (CUS/DEF/RCM), non-recoverable, base and VAT.
        private sealed class ImpLine { public string M; public bool NR; public decimal B, V; }

        // Sales-table line and header.
        private sealed class StLine { public int Doc; public int? Item; public decimal Rate, Q, BQ, DA, N, C; }

        private sealed class StHead
        {
            public int Id, No, SrcNo, CfNo;
            public string Type, Status, Pay, Ref, Notes, Party, Address, Mobile, Phone, PartyVat, Rep, Wh, Seller, Cc, SrcType, CfType;
            public DateTime Date; public DateTime? Due, Time, CancelDate;
            public decimal Sub, Disc, Vat, Total, Prepaid;
            public bool IncVat, Advance, ValueOnly;
        }

        /// <summary>VAT booked by journal vouchers on the VAT accounts: counted adjustments, skipped
        /// settlements, and the movement of other voucher types.</summary>
        internal sealed class JvVat
        {
            public decimal Out, In, OtherOut, OtherIn;
            public readonly List<JvEntry> Entries = new List<JvEntry>();
            public readonly List<int> Counted = new List<int>(), Skipped = new List<int>();
        }

        /// <summary>One counted journal line on a VAT account; Vat is signed as output (credit) or
        /// input (debit) VAT.</summary>
        internal sealed class JvEntry
        {
            public int DocId, DocNo, LineNum; public DateTime DocDate; public bool IsOut, IsReversal; public decimal Vat;
        }

        /// <summary>Journal vouchers touching the VAT accounts in the period. A voucher that clears a VAT
        /// account (debits output or credits input VAT) against cash/bank, the VAT liability or the
        /// other VAT account is a payment, refund, offset or closing: skipped and listed for review.</summary>
        internal JvVat JournalVat(DateTime from, DateTime to, int outAcc, int inAcc)
        {
            var res = new JvVat();
            var lines = Db.Query("SELECT j.DocumentId AS Id, d.DocNo AS No, d.DocDate AS DD, j.EntryDate AS ED, j.LineNum AS Ln, j.AccountId AS A, j.Debit AS Dr, j.Credit AS Cr, j.IsReversal AS R"
                + " FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId WHERE d.DocType='JV' AND d.Id IN (SELECT j2.DocumentId FROM JournalEntries j2"
                + " WHERE (j2.AccountId=? OR j2.AccountId=?) AND j2.EntryDate>=? AND j2.EntryDate<=?)",
                x => new { Id = Db.I(x, "Id"), No = Db.I(x, "No"), DD = Db.T(x, "DD"), ED = Db.T(x, "ED"), Ln = Db.I(x, "Ln"), A = Db.I(x, "A"), Dr = Db.D(x, "Dr"), Cr = Db.D(x, "Cr"), R = Db.B(x, "R") },
                outAcc, inAcc, from.Date, to.Date);
            var contra = new HashSet<int>(Db.Query("SELECT AccountId FROM CashBanks", x => Db.I(x, "AccountId")));
            object due = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", "VAT_DUE");
            if (due != null && !(due is DBNull)) contra.Add(Convert.ToInt32(due));
            foreach (var doc in lines.GroupBy(x => x.Id))
            {
                // Judged on the voucher's own lines (a cancellation's reversal lines swap the sides).
                var own = doc.Where(x => !x.R).ToList();
                bool clears = own.Any(x => x.A == outAcc && x.Dr > 0 || x.A == inAcc && x.Cr > 0);
                bool settles = clears && (own.Any(x => contra.Contains(x.A)) || own.Any(x => x.A == outAcc) && own.Any(x => x.A == inAcc));
                int no = doc.First().No;
                if (settles) { if (!res.Skipped.Contains(no)) res.Skipped.Add(no); continue; }
                // Only the VAT-account lines dated in the period count.
                var vat = doc.Where(x => (x.A == outAcc || x.A == inAcc) && x.ED >= from.Date && x.ED <= to.Date).ToList();
                foreach (var x in vat)
                    res.Entries.Add(new JvEntry { DocId = x.Id, DocNo = x.No, DocDate = x.DD, LineNum = x.Ln, IsOut = x.A == outAcc,
                        IsReversal = x.R, Vat = x.A == outAcc ? x.Cr - x.Dr : x.Dr - x.Cr });
                if (!res.Counted.Contains(no)) res.Counted.Add(no);
            }
            res.Out = res.Entries.Where(e => e.IsOut).Sum(e => e.Vat);
            res.In = res.Entries.Where(e => !e.IsOut).Sum(e => e.Vat);
            res.Counted.Sort(); res.Skipped.Sort();
            foreach (var o in Db.Query("SELECT j.AccountId AS A, SUM(j.Debit-j.Credit) AS B FROM JournalEntries j INNER JOIN Documents d ON d.Id=j.DocumentId"
                + " WHERE (j.AccountId=? OR j.AccountId=?) AND d.DocType NOT IN ('SI','SR','SD','PI','PR','JV','VR')"
                + " AND d.Id NOT IN (SELECT b.DocumentId FROM BankCharges b WHERE b.FeeVat<>0) AND j.EntryDate>=? AND j.EntryDate<=? GROUP BY j.AccountId",
                x => new { A = Db.I(x, "A"), B = Db.D(x, "B") }, outAcc, inAcc, from.Date, to.Date))
            {
                if (o.A == outAcc) res.OtherOut = -o.B; else res.OtherIn = o.B;
            }
            return res;
        }

        /// <summary>Document numbers as a short comma list.</summary>
        private static string NoList(IEnumerable<int> nos)
        {
            return string.Join(", ", nos.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
