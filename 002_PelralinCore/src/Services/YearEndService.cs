using System;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services {
/// <summary>
/// Year-end closing: computes the net balance of every revenue and expense account
/// (nature 'R' or 'X') from all journal entries through a cut-off date; the entry
/// zeroes them and parks the net in «الأرباح المبقاة» (RETAINED) — a normal posted
/// Year-end Closing (YC) document, so it joins trial balance / balance sheet. A date
/// already closed is refused. Balance-sheet accounts are never touched. Demands the
/// period-lock permission.
/// </summary>
public sealed class YearEndService
{
    private readonly Session _s;
    private Db Db { get { return _s.Db; } }
    public YearEndService(Session s) { _s = s; }

    /// <summary>Creates and posts the YC closing entry through the date on; returns the document id.</summary>
    public int Close(DateTime yearEnd)
    {
        _s.Demand("period.lock");
        DateTime cut = yearEnd.Date;
        // The duplicate check matches the exact date and posted status only. A posted YC on a
        // different date does not block this one.
        if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE DocType='YC' AND Status='P' AND DocDate=?", cut) > 0)
            throw new BusinessException("تم إقفال السنة المنتهية في " + cut.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " مسبقاً.");
        // Drafts of the listed types dated on or before the cut-off block the close, because
        // posting them later would change closed balances.
        if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status='D' AND DocDate<=? AND DocType IN ('SI','SR','SD','PI','PR','RV','PV','JV','OB','OS','AI','AO','TR','SC')", cut) > 0)
            throw new BusinessException("توجد مستندات مسودة بتاريخ ضمن السنة؛ رحّلها أو احذفها قبل الإقفال.");

        // Balances are cumulative from the first entry up to the cut-off, not per year. B is debit
        // minus credit, so revenue is usually negative.
        var sums = Db.Query("SELECT j.AccountId, SUM(j.Debit-j.Credit) AS B FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId " +
                            "WHERE (a.Nature='R' OR a.Nature='X') AND j.EntryDate<=? GROUP BY j.AccountId",
            r => new { A = Db.I(r, "AccountId"), B = Db.D(r, "B") }, cut);
        // Accounts already at zero get no line, and the close is refused if nothing remains.
        var open = sums.Where(x => x.B != 0).ToList();
        if (open.Count == 0)
            throw new BusinessException("لا توجد أرصدة إيرادات أو مصروفات لإقفالها حتى " + cut.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".");

        var docs = new DocumentService(_s);
        var d = docs.NewDraft("YC");
        d.DocDate = cut;
        d.Notes = "إقفال السنة المالية المنتهية في " + cut.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        decimal netIncome = 0;
        foreach (var x in open)   // zero each: a debit-balance account is CREDITED, a credit one DEBITED
        {
            d.Lines.Add(new DocLine { AccountId = x.A,
                Debit = x.B < 0 ? -x.B : 0, Credit = x.B > 0 ? x.B : 0, Description = "إقفال" });
            // Example: revenue -1000 and expenses 700 give netIncome -300, a profit. Retained
            // earnings is then credited 300.
            netIncome += x.B;   // income (credit-negative) - expenses = net balance of all
        }
        int retained = new AccountService(_s).BySystemKey("RETAINED").Id;
        // park the net income as the crediting (profit) or debiting (loss) plug
        d.Lines.Add(new DocLine { AccountId = retained,
            Debit = netIncome > 0 ? netIncome : 0, Credit = netIncome < 0 ? -netIncome : 0,
            Description = netIncome <= 0 ? "صافي ربح السنة" : "صافي خسارة السنة" });
        // The YC lines balance by construction, because the retained line equals the sum of the
        // reversals.
        int id = docs.SaveAndPost(d);
        // the lock date: the books are closed through this date. Set only after the
        // closing entry is in.
        CompanyService.SetLockDate(_s, cut);
        return id;
    }
}
}
