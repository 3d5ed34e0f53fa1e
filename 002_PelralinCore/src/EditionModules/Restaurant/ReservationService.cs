/*
 * Keeps restaurant table reservations in RestReservations through a simple status flow. Save
 * creates or edits a Booked reservation and rejects any overlap with another Booked one on the
 * same table. Close ends it as cancelled or no-show, and Seat marks it seated on a free table. A
 * Booked reservation only changes state through an update that still requires Status 'B', so a
 * reservation that has already changed makes the call fail instead of being overwritten.
 * SeatedWithoutOrder and Upcoming are read-only lookups of seated and soon-due reservations by
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.EditionModules.Restaurant
{
    /// <summary>حجوزات المطاعم — لا تخصم مخزوناً ولا مالاً؛ تُجلس على طاولة ويُنشأ لها طلب.</summary>
    public sealed class ReservationService
    {
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public ReservationService(Session s) { _s = s; }
        /// <summary>
        /// Every public method first needs the rest.use permission and the "touch-pos" activity.
        /// </summary>
        private void RequireUse() { _s.Demand("rest.use"); ActivityService.Require(Db, "touch-pos"); }

        private static Reservation Map(IDataRecord r)
        {
            return new Reservation
            {
                Id = Db.I(r, "Id"), TableId = Db.NI(r, "RestTableId"), PartyId = Db.NI(r, "PartyId"), OrderId = Db.NI(r, "OrderId"),
                CustomerName = Db.S(r, "CustomerName"), Phone = Db.S(r, "Phone"), Notes = Db.S(r, "Notes"),
                Status = Db.S(r, "Status"), Guests = Db.I(r, "Guests"), DurationMin = Db.I(r, "DurationMin"),
                At = Db.T(r, "ReserveAt")
            };
        }
        public Reservation Get(int id)
        {
            RequireUse();
            // Returns null when no row has this id.
            return Db.Query("SELECT * FROM RestReservations WHERE Id=?", Map, id).FirstOrDefault();
        }
        public List<Reservation> Day(DateTime day)
        {
            RequireUse();
            // Covers the whole calendar day of the given date: from midnight up to the next
            // midnight, not including it.
            return Db.Query("SELECT * FROM RestReservations WHERE ReserveAt>=? AND ReserveAt<? ORDER BY ReserveAt, Id", Map, day.Date, day.Date.AddDays(1));
        }
        private List<Reservation> Overlapping(int tableId, DateTime from, DateTime to, int exceptId)
        {
            // The SQL narrows the search: ReserveAt > from − 12h is enough because Save allows at
            // most 720 minutes, so any reservation that starts earlier has ended. The exact
            // overlap test (start < to and end > from) runs in memory. Only Booked rows count, and
            // the row being edited is left out.
            return Db.Query("SELECT * FROM RestReservations WHERE RestTableId=? AND Status=? AND Id<>? AND ReserveAt<? AND ReserveAt>?",
                Map, tableId, "B", exceptId, to, from.AddHours(-12))
                .Where(x => x.At < to && x.Ends > from).ToList();
        }
        /// <summary>إنشاء/تعديل حجز — يرفض التداخل بين حجزين على الطاولة نفسها</summary>
        public int Save(Reservation r)
        {
            RequireUse();
            if (string.IsNullOrWhiteSpace(r.CustomerName)) throw new BusinessException(L.T("err.required", L.T("lbl.customer")));
            if (r.Guests <= 0 || r.Guests > 500) throw new BusinessException(L.T("err.resGuests"));
            if (r.DurationMin < 15 || r.DurationMin > 720) throw new BusinessException(L.T("err.resDuration"));
            // Only new reservations are checked against the past, with 30 minutes of grace. An
            // edit may keep an earlier time.
            if (r.Id == 0 && r.At < DateTime.Now.AddMinutes(-30)) throw new BusinessException(L.T("err.resPast"));
            // A linked party must exist and have Kind 'C'.
            if (r.PartyId.HasValue && Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Id=? AND Kind='C'", r.PartyId.Value) == 0)
                throw new BusinessException(L.T("err.noParty", L.T("party.C")));
            return Db.InTransaction(() =>
            {
                if (r.Id != 0)
                {
                    // The stored row is read again inside the transaction, so only a reservation
                    // that is still Booked can be edited.
                    Reservation old = Db.Query("SELECT * FROM RestReservations WHERE Id=?", Map, r.Id).FirstOrDefault();
                    if (old == null) throw new BusinessException(L.T("err.notFound"));
                    if (old.Status != "B") throw new BusinessException(L.T("err.resClosed"));
                }
                if (r.TableId.HasValue)
                {
                    if (Db.ScalarInt("SELECT COUNT(*) FROM RestTables WHERE Id=? AND IsActive=True", r.TableId.Value) == 0)
                        throw new BusinessException(L.T("err.notFound"));
                    // قفل خفيف: تحديث الطاولة يسلسل الحجوزات المتزامنة
                    Db.Execute("UPDATE RestTables SET Seats=Seats+1 WHERE Id=?", r.TableId.Value);
                    // The two updates cancel out, so Seats ends up unchanged.
                    Db.Execute("UPDATE RestTables SET Seats=Seats-1 WHERE Id=?", r.TableId.Value);
                    // This runs after the table row has been written, so the overlap check comes
                    // after the write that the comment above says serializes concurrent
                    // reservations.
                    List<Reservation> clash = Overlapping(r.TableId.Value, r.At, r.Ends, r.Id);
                    // The error names the first clashing reservation and its start time as HH:mm.
                    if (clash.Count > 0) throw new BusinessException(L.T("err.resClash", clash[0].CustomerName, clash[0].At.ToString("HH:mm")));
                }
                // Phone and Notes are saved as trimmed strings, and null is stored as empty.
                Row row = new Row().Set("RestTableId", Db.N(r.TableId)).Set("PartyId", Db.N(r.PartyId)).Set("CustomerName", r.CustomerName.Trim())
                    .Set("Phone", (r.Phone ?? "").Trim()).Set("Guests", r.Guests).Set("ReserveAt", r.At).Set("DurationMin", r.DurationMin).Set("Notes", (r.Notes ?? "").Trim());
                if (r.Id == 0)
                {
                    // Status, creation time and creator are set only on insert. An update leaves
                    // them as they were.
                    row.Set("Status", "B").Set("CreatedAt", DateTime.Now).Set("CreatedBy", _s.User.Id);
                    r.Id = Db.Insert("RestReservations", row);
                }
                else Db.Update("RestReservations", row, "Id=?", r.Id);
                // The audit text uses invariant culture for the time, so it reads the same
                // whatever the UI language.
                new AuditService(Db).Log(_s.User, "reservation", "RestReservation", r.Id, r.At.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " " + r.CustomerName);
                return r.Id;
            });
        }
        /// <summary>إلغاء أو عدم حضور — ينهي الحجز فقط (لا يمس طاولة أو طلباً)</summary>
        public void Close(int id, string status)
        {
            RequireUse();
            if (status != "C" && status != "N") throw new ArgumentException("status");
            // Only a row still in Booked changes. An affected count other than 1 means the id is
            // missing or the reservation has already been closed or seated.
            if (Db.Execute("UPDATE RestReservations SET Status=? WHERE Id=? AND Status=?", status, id, "B") != 1)
                throw new BusinessException(L.T("err.resClosed"));
            // The audit action joins the status code onto "reservation", giving "reservationC" or
            // "reservationN".
            new AuditService(Db).Log(_s.User, "reservation" + status, "RestReservation", id, null);
        }
        /// <summary>إجلاس: ينقل الحجز إلى طاولته ويعلّمه مُجلساً — لا مخزون ولا مال</summary>
        public int Seat(int id, int? tableId)
        {
            RequireUse();
            return Db.InTransaction(() =>
            {
                Reservation r = Db.Query("SELECT * FROM RestReservations WHERE Id=?", Map, id).FirstOrDefault();
                if (r == null || r.Status != "B") throw new BusinessException(L.T("err.resClosed"));
                // A table passed in replaces the stored one. When neither is set, seating is
                // refused.
                int? target = tableId ?? r.TableId;
                if (!target.HasValue) throw new BusinessException(L.T("err.required", L.T("lbl.restTable")));
                if (Db.ScalarInt("SELECT COUNT(*) FROM RestTables WHERE Id=? AND IsActive=True", target.Value) == 0) throw new BusinessException(L.T("err.notFound"));
                RestaurantService restaurant = new RestaurantService(_s);
                // If the target table already has an open order, seating fails and the error gives
                // the table's Arabic name.
                int? busy = restaurant.OpenOrderOf(target.Value);
                if (busy.HasValue) throw new BusinessException(L.T("err.tableBusy", Db.Query("SELECT NameAr FROM RestTables WHERE Id=?", rr => Db.S(rr, "NameAr"), target.Value).FirstOrDefault()));
                // قفل متفائل عبر الحالة — سباق إجلاسين فقط (لا طلب في هذه الخطوة)
                if (Db.Execute("UPDATE RestReservations SET Status=?, RestTableId=? WHERE Id=? AND Status=?", "S", target.Value, id, "B") != 1)
                    throw new BusinessException(L.T("err.resClosed"));
                // Seating does not create an order. OrderId stays null, and SeatedWithoutOrder can
                // find the reservation later.
                new AuditService(Db).Log(_s.User, "reservationSeated", "RestReservation", id, "table " + target.Value);
                return target.Value;
            });
        }
        /// <summary>حجز مُجلس بلا طلب على هذه الطاولة — لفتح طلبه دون إجلاس مزدوج</summary>
        internal static Reservation SeatedWithoutOrder(Db db, int tableId)
        {
            DateTime now = DateTime.Now;
            // Looks from 4 hours ago to 3 hours ahead and picks the seated, order-less reservation
            // with the latest ReserveAt.
            return db.Query("SELECT * FROM RestReservations WHERE RestTableId=? AND Status=? AND OrderId IS NULL AND ReserveAt>=? AND ReserveAt<=? ORDER BY ReserveAt DESC",
                Map, tableId, "S", now.AddHours(-4), now.AddHours(3)).FirstOrDefault();
        }
        /// <summary>قادمون في الدقائق القادمة — لمربع التنبيه ودليل الطاولات</summary>
        public Dictionary<int, Reservation> Upcoming(int minutes)
        {
            RequireUse();
            DateTime now = DateTime.Now;
            // The window runs from 30 minutes ago to the given number of minutes ahead. Only
            // Booked reservations that have a table are included.
            List<Reservation> list = Db.Query("SELECT * FROM RestReservations WHERE Status=? AND RestTableId IS NOT NULL AND ReserveAt>=? AND ReserveAt<=? ORDER BY ReserveAt",
                Map, "B", now.AddMinutes(-30), now.AddMinutes(minutes));
            // Keyed by table. Rows arrive sorted by ReserveAt and grouping keeps that order, so
            // each table maps to its earliest reservation in the window.
            return list.GroupBy(x => x.TableId.Value).ToDictionary(g => g.Key, g => g.First());
        }
    }
}
