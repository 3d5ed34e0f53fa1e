using System;
using System.Collections.Generic;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Per-day COUNTER:
    ///   * the SAME day continues the sequence;
    ///   * a NEW day resets to 1;
    ///   * after the wrap's top (e.g. 999) the number restarts at 1.
    /// The row is read with UPDLOCK+HOLDLOCK inside the transaction (SQL) so two
    /// terminals can never get the same number.
    /// </summary>
    public static class DailyCounters
    {
        /// <summary>Claims and returns the next number for <paramref name="key"/> on the business day.</summary>
        public static int Next(Db db, string key, DateTime day, int wrap)
        {
            DateTime persisted;
            return Next(db, key, day, wrap, null, out persisted);
        }

        /// <summary>
        /// Same, with an optional <paramref name="inUse"/> check applied before the claim is
        /// persisted: numbers already taken on the same business day are skipped, walking
        /// forward (and wrapping) for at most one full round.
        /// The persisted business day is returned through <paramref name="used"/>.
        /// </summary>
        public static int Next(Db db, string key, DateTime day, int wrap, Func<int, bool> inUse,
                               out DateTime used)
        {
            if (String.IsNullOrEmpty(key) || key.Length > 80) throw new ArgumentException("counter key");
            // Any wrap below 9 is treated as 999, so a zero or negative top never stalls the
            // sequence.
            if (wrap < 9) wrap = 999;
            day = day.Date;
            DateTime persisted = day;
            int result = db.InTransaction(delegate()
            {
                // On SQL the update lock is held until commit, so a second terminal waits on this
                // read instead of reading the same LastNo.
                List<CounterRow<DateTime, int>> rows = db.Query<CounterRow<DateTime, int>>(
                    (db.IsSql ? "SELECT BizDay, LastNo FROM DailyCounters WITH (UPDLOCK, HOLDLOCK) WHERE CounterKey=?"
                              : "SELECT BizDay, LastNo FROM DailyCounters WHERE CounterKey=?"),
                    delegate(System.Data.IDataRecord r) { return new CounterRow<DateTime, int>(Db.T(r, "BizDay"), Db.I(r, "LastNo")); }, key);
                int next;
                if (rows.Count == 0)
                {
                    next = 1;
                    // The first claim for a key creates its row and ignores inUse, always
                    // returning 1.
                    db.Execute("INSERT INTO DailyCounters (CounterKey, BizDay, LastNo) VALUES (?, ?, ?)", key, persisted, next);
                    return next;
                }
                // Backwards clock movement: never persist an older business day than the one
                // already stored — clamp to the stored day and keep going.
                DateTime bizDay = rows[0].Day.Date;
                if (persisted < bizDay) persisted = bizDay;
                // Example with wrap 999: stored day equal and LastNo 41 gives 42; LastNo 999 gives
                // 1; a later day gives 1.
                next = (bizDay != persisted) ? 1 : (rows[0].Last >= wrap ? 1 : rows[0].Last + 1);
                if (inUse != null && bizDay == persisted)
                {
                    // Held numbers are only skipped on the same business day; the walk wraps
                    // at the top and stops after one full round.
                    for (int tries = 0; tries < wrap && inUse(next); tries++)
                        next = (next >= wrap) ? 1 : next + 1;
                }
                db.Execute("UPDATE DailyCounters SET BizDay=?, LastNo=? WHERE CounterKey=?", persisted, next, key);
                return next;
            });
            // Callers receive the clamped day, which can be later than the one requested when the
            // stored day is ahead.
            used = persisted;
            return result;
        }

        /// <summary>Current day minus the configured late-night offset (dayStartHour).</summary>
        public static DateTime BusinessDay(Db db, int dayStartHour)
        {
            DateTime now = DateTime.Now;
            if (db.IsSql)
            {
                // The machine clock may be wrong; the database knows the time.  Read it once.
                try { now = System.Convert.ToDateTime(db.Scalar("SELECT GETDATE()")); }
                catch { now = DateTime.Now; }
            }
            // Offsets outside 0..12 are ignored. Example: offset 3 at 02:00 on the 5th gives the
            // 4th.
            if (dayStartHour < 0 || dayStartHour > 12) dayStartHour = 0;
            return now.AddHours(-dayStartHour).Date;
        }
    }
}
