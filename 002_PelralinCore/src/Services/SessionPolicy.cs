using System;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using L = Pelralin.Core.Localization.L;

namespace Pelralin.Core.Services
{
    #region Idle timeout (auto-lock an abandoned session)
    /// <summary>The auto-lock: how long a working session sits untouched before the program locks
    /// itself.</summary>
    public static class SessionPolicy
    {
        /// <summary>CompanySettings key (one place — CompanyService.GetSetting/SetSetting).</summary>
        public const string KeyIdleMinutes = "security.idleMinutes";

        public const int DefaultIdleMinutes = 15;

        public const int MinIdleMinutes = 1;
        public const int MaxIdleMinutes = 120;

        public static int IdleMinutes(Db db)
        {
            int v;
            // An unset or non-numeric setting falls back to the 15-minute default. The clamp keeps
            // a hand-edited value in range, so a stored "0" reads as 1 and "500" reads as 120.
            if (!int.TryParse(CompanyService.GetSetting(db, KeyIdleMinutes, ""), out v))
                v = DefaultIdleMinutes;
            return Math.Max(MinIdleMinutes, Math.Min(MaxIdleMinutes, v));
        }

        public static void SetIdleMinutes(Session s, int minutes)
        {
            s.Demand("settings.edit");
            // A setter refuses an out-of-range value instead of clamping it, so whatever is stored
            // is exactly what the user chose.
            if (minutes < MinIdleMinutes || minutes > MaxIdleMinutes)
                throw new BusinessException(Pelralin.Core.Localization.L.T("err.idleMinutes", MinIdleMinutes, MaxIdleMinutes));
            CompanyService.SetSetting(s.Db, KeyIdleMinutes, minutes.ToString());
            new AuditService(s.Db).Log(s.User, "settings", "SessionPolicy", null, "idleMinutes=" + minutes);
        }
    }

    /// <summary>The idle clock the UI drives — no timer of its own, so it is testable and the Login
    /// window stays free of business rules.</summary>
    public sealed class IdleWatch
    {
        DateTime _last;
        public IdleWatch(DateTime now) { _last = now; }
        public DateTime LastActivity { get { return _last; } }
        /// <summary>
        /// Only a later timestamp moves the clock. An out-of-order or earlier call can never pull
        /// the last activity backwards, which would make the session expire sooner.
        /// </summary>
        public void Touch(DateTime now) { if (now > _last) _last = now; }
        /// <summary>
        /// The comparison is inclusive, so with 15 minutes a session idle for exactly 15:00 has
        /// expired. A minutes value of 0 or less always counts as expired.
        /// </summary>
        public bool Expired(DateTime now, int minutes) { return (now - _last).TotalMinutes >= minutes; }
    }
    #endregion

    #region Cashier shifts
    /// <summary>One till shift — open, close, difference.</summary>
    public sealed class CashierShift
    {
        public int      Id;
        public int      UserId;
        public int      CashBankId;
        public string   UserName;
        public string   Device;
        public string   Status;          // O = open
        public string   Notes;
        public int?     DiffDocId;
        public DateTime OpenedAt;
        public DateTime? ClosedAt;
        public int?     ClosedBy;
        public decimal  OpeningCash, ExpectedCash, CountedCash, Difference;
        public bool IsOpen { get { return Status == "O"; } }
    }

    /// <summary>The shift's itemised activity — sales by cash, card and credit, their returns, and the
    /// cash movements behind the expected cash at close.</summary>
    public sealed class ShiftSummary
    {
        public decimal CashSales, CardSales, CreditSales;
        public decimal CashSalesReturns, CardSalesReturns, CreditSalesReturns;
        public decimal CashReceipts, CashPayments, CashPurchases, CashPurchaseReturns;
        public int Invoices, Returns;
        public int CancelledInShift;
        public bool DiffNotPosted;
        /// <summary>
        /// Returns are subtracted per tender. For example, cash 100 + card 50 + credit 20 - cash
        /// returns 10 = 160.
        /// </summary>
        public decimal NetSales { get { return CashSales + CardSales + CreditSales - CashSalesReturns - CardSalesReturns - CreditSalesReturns; } }
        public decimal ExpectedCash;
    }
    #endregion
}
