/*
 * Maps the system posting keys in the fixed Keys table onto accounts, recording each mapping as
 * the key stored in the account row's SystemKey column. List returns one Mapping per key in table
 * order, with the account currently holding that key or null. Set checks permission, the key, the
 * account's existence, active state, nature, group or leaf status and whether another key already
 * holds it. Then, in one transaction, it moves the key onto the account and writes an audit entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services {

/// <summary>
/// Posting-rule mapping: lists every system key with the account it is mapped to,
/// and maps a key to an account after checking nature, group and ownership.
/// </summary>
public sealed class AccountMappingService
{
    /// <summary>
    /// All queries run through this session's Db, and Set checks the permission on this session.
    /// </summary>
    private readonly Session _s;
    private Db Db { get { return _s.Db; } }
    public AccountMappingService(Session s) { _s = s; }

    /// <summary>Key, Arabic, English, allowed natures, group flag, optional flag.</summary>
    static readonly string[][] Keys = new[] {
        new[]{"CASH","الصندوق (النقدية)","Cash","A","",""},
        new[]{"BANK","البنك","Bank","A","",""},
        new[]{"CUSTOMERS","حساب مراقبة العملاء (الذمم المدينة)","Customers control (receivables)","A","G",""},
        new[]{"SUPPLIERS","حساب مراقبة الموردين (الذمم الدائنة)","Suppliers control (payables)","L","G",""},
        new[]{"INVENTORY","المخزون","Inventory","A","",""},
        new[]{"VAT_OUT","ضريبة القيمة المضافة - المخرجات","Output VAT","L","",""},
        // input VAT is a contra-liability: asset or liability nature is accepted
        new[]{"VAT_IN","ضريبة القيمة المضافة - المدخلات القابلة للاسترداد","Recoverable input VAT","AL","",""},
        new[]{"SALES","إيرادات المبيعات","Sales revenue","R","",""},
        new[]{"SERVICE_REV","إيرادات الخدمات والصيانة","Service revenue","R","","O"},
        // sales returns: a distinct contra-revenue account, so returns report
        // separately from sales revenue.
        new[]{"SALES_RET","مردودات المبيعات","Sales returns","R","",""},
        // cashier-shift shortage / overage: expense or revenue nature. Optional.
        new[]{"CASH_DIFF","فروقات الصندوق (عجز وزيادة الورديات)","Cash shortage / overage (shifts)","XR","","O"},
        // customer advances: a liability — money received before the supply. Optional.
        new[]{"ADV_CUST","دفعات مقدمة من العملاء","Advance payments from customers","L","","O"},
        new[]{"CARD_FEES","عمولات الشبكات والمصروفات البنكية","Card-network and bank charges","X","","O"},
        new[]{"DELIVERY_FEES","عمولات تطبيقات التوصيل","Delivery-app commissions","X","","O"},
        new[]{"SALES_COMM","عمولات المناديب","Sales reps' commissions","X","","O"},
        new[]{"DISC","الخصم المسموح به","Discounts allowed","RX","",""},
        new[]{"COGS","تكلفة البضاعة المباعة","Cost of goods sold","X","",""},
        new[]{"PURCH_EXP","مشتريات الخدمات والمصروفات","Service purchases / expenses","X","",""},
        new[]{"INV_ADJ","تسويات المخزون","Inventory adjustments","X","",""},
        new[]{"OPENING","حساب الأرصدة الافتتاحية","Opening balance equity","E","",""},
        new[]{"RETAINED","الأرباح المبقاة","Retained earnings","E","",""},
    };

    /// <summary>
    /// One row of the Keys table: Natures is the string of allowed nature letters, and the flags
    /// come from the "G" and "O" columns.
    /// </summary>
    public sealed class Mapping
    {
        public string Key, Ar, En, Natures;
        public bool GroupAccount, Optional;
        public Account Account;   // null = unmapped
    }

    /// <summary>
    /// Runs one SystemKey query per key; keys that no account holds come back with Account null.
    /// </summary>
    public List<Mapping> List()
    {
        var acc = new AccountService(_s);
        return Keys.Select(k => {
            Account a = null;
            var id = Db.Scalar("SELECT Id FROM Accounts WHERE SystemKey=?", k[0]);
            if (id != null) a = acc.Get(Convert.ToInt32(id));
            return new Mapping { Key = k[0], Ar = k[1], En = k[2], Natures = k[3],
                GroupAccount = k[4] == "G", Optional = k[5] == "O", Account = a };
        }).ToList();
    }

    public void Set(string key, int accountId)
    {
        _s.Demand("settings.edit");
        var spec = Keys.FirstOrDefault(x => x[0] == key);
        if (spec == null) throw new BusinessException("مفتاح ربط غير معروف.");
        var a = new AccountService(_s).Get(accountId);
        if (a == null || !a.IsActive) throw new BusinessException("الحساب غير موجود أو غير نشط.");
        // The account's nature must be one of the letters in the spec: VAT_IN ("AL") takes an
        // asset or a liability account, CASH_DIFF ("XR") an expense or revenue account.
        if (spec[3].IndexOf(a.Nature, StringComparison.Ordinal) < 0)
            throw new BusinessException("طبيعة الحساب " + a.Code + " لا تناسب \"" + spec[1] + "\".");
        // Group keys must point at a group account, and every other key at a non-group account;
        // the two checks below enforce each direction.
        if (spec[4] == "G" && !a.IsGroup)
            throw new BusinessException("\"" + spec[1] + "\" يجب أن يكون حساباً تجميعياً تتفرع منه حسابات العملاء/الموردين.");
        if (spec[4] != "G" && a.IsGroup)
            throw new BusinessException("\"" + spec[1] + "\" يجب أن يكون حساباً فرعياً تقبل عليه القيود (لا حساباً تجميعياً).");
        // An account may hold only one key. Mapping a key again to the account that already holds
        // it passes this check.
        var owner = Convert.ToString(Db.Scalar("SELECT SystemKey FROM Accounts WHERE Id=?", accountId));
        if (!string.IsNullOrEmpty(owner) && owner != key)
            throw new BusinessException("الحساب " + a.Code + " مرتبط مسبقاً بـ " + owner + ".");
        // The key is first cleared from any account holding it and then set on the new one, so it
        // ends up on exactly one account; the audit entry is part of the same transaction.
        Db.InTransaction(delegate {
            Db.Execute("UPDATE Accounts SET SystemKey=NULL WHERE SystemKey=?", key);
            Db.Execute("UPDATE Accounts SET SystemKey=? WHERE Id=?", key, accountId);
            new AuditService(Db).Log(_s.User, "mapping", "Accounts", accountId, key + " → " + a.Code);
        });
    }
}
}
