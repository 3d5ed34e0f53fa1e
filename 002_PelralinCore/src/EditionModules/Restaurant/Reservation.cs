/*
 * Holds the reservation record and its status codes. A reservation starts at At, runs for
 * DurationMin minutes and defaults to 2 guests, 90 minutes and Booked.
 */
using System;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Restaurant
{
    public static class ReservationStatus
    {
        public const string Booked = "B", Seated = "S", Cancelled = "C", NoShow = "N";
        public static bool Valid(string s) { return s == Booked || s == Seated || s == Cancelled || s == NoShow; }
    }

    public sealed class Reservation
    {
        public int Id;
        public int? TableId;
        public int? PartyId;
        public int? OrderId;
        public string CustomerName, Phone, Notes;
        public DateTime At;
        public int Guests = 2;
        public int DurationMin = 90;
        public string Status = ReservationStatus.Booked;
        /// <summary>
        /// The end time is worked out each time it is read and never stored. Example: a 19:00 start
        /// with 90 minutes ends at 20:30.
        /// </summary>
        public DateTime Ends { get { return At.AddMinutes(DurationMin); } }
    }
}
