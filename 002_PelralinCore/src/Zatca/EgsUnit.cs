/*
 * Maps rows of the ZatcaEgs table to EgsUnit objects through one shared reader, and offers three
 * lookups: by Id, the active unit of a device, and all units.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Zatca
{
    /// <summary>وحدة الفوترة (EGS) المسجّلة لدى الهيئة — صف من جدول ZatcaEgs.</summary>
    public sealed class EgsUnit
    {
        public int Id;
        public string Env;
        public string Device;
        public string Status;
        public string CommonName;
        public long Icv;
        public string LastHash;
        public string ComplianceRequestId;
        public string ComplianceCert;
        public string ProductionCert;
        public DateTime? CertExpires;
        /// <summary>من InvoiceTypes: الخانة الأولى للضريبية والثانية للمبسطة.</summary>
        public bool Standard;
        public bool Simplified;

        static EgsUnit Read(IDataRecord r)
        {
            // InvoiceTypes is read as positional flags. "10" gives Standard true and Simplified
            // false, "1" gives Standard only, and a position that is missing counts as false.
            string types = Db.S(r, "InvoiceTypes");
            return new EgsUnit
            {
                Id = Db.I(r, "Id"), Env = Db.S(r, "Env"), Device = Db.S(r, "Device"), Status = Db.S(r, "Status"),
                CommonName = Db.S(r, "CommonName"), Icv = Convert.ToInt64(r["Icv"]), LastHash = Db.S(r, "LastHash"),
                ComplianceRequestId = Db.S(r, "ComplianceRequestId"), ComplianceCert = Db.S(r, "ComplianceCert"),
                ProductionCert = Db.S(r, "ProductionCert"), CertExpires = Db.NT(r, "CertExpires"),
                Standard = types.Length > 0 && types[0] == '1', Simplified = types.Length > 1 && types[1] == '1',
            };
        }

        public static EgsUnit Get(Db db, int id)
        {
            List<EgsUnit> l = db.Query("SELECT * FROM ZatcaEgs WHERE Id=?", Read, id);
            // Looking up by Id returns null when no row matches; otherwise the first row is taken.
            return l.Count == 0 ? null : l[0];
        }

        /// <summary>الوحدة النشطة لهذا الجهاز (الأحدث)، أو null.</summary>
        public static EgsUnit ActiveFor(Db db, string device)
        {
            // Among several ACTIVE rows for the device, the highest Id wins because of the
            // descending order.
            List<EgsUnit> l = db.Query("SELECT * FROM ZatcaEgs WHERE Device=? AND Status=? ORDER BY Id DESC", Read, device, "ACTIVE");
            return l.Count == 0 ? null : l[0];
        }

        /// <summary>
        /// Ordered by Id, oldest first.
        /// </summary>
        public static List<EgsUnit> All(Db db) { return db.Query("SELECT * FROM ZatcaEgs ORDER BY Id", Read); }
    }
}
