using System;
using System.Globalization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// نصوص UBL المحفوظة لمستندات المشتري (إتاحة الفواتير للمشتري عند الطلب):
    /// النص المعتمد من المنصة إن وُجد، وإلا النص الموقّع للفاتورة المبسطة.
    /// المستند المرفوض لا يُتاح.
    /// </summary>
    public static class BuyerXml
    {
        /// <summary>
        /// Returns null when there is nothing the buyer may be given: no table, no row, or a
        /// rejected document.
        /// </summary>
        public static string For(Db db, int documentId)
        {
            if (!db.TableExists("ZatcaDocs")) return null;
            var rows = db.Query("SELECT SignedXml, ClearedXml, Status FROM ZatcaDocs WHERE DocumentId=?",
                r => new[] { Db.S(r, "SignedXml"), Db.S(r, "ClearedXml"), Db.S(r, "Status") }, documentId);
            if (rows.Count == 0 || rows[0][2] == "REJECTED") return null;
            // The cleared text returned by the platform takes priority over the locally signed
            // text.
            if (!string.IsNullOrEmpty(rows[0][1])) return rows[0][1];
            IssuedInvoice inv = TaxInvoiceService.Get(db, documentId);
            // A signed but uncleared standard invoice is not handed out; only simplified invoices
            // fall back to the signed text.
            if (inv == null || !inv.Simplified) return null;
            return string.IsNullOrEmpty(rows[0][0]) ? null : rows[0][0];
        }

        public static string FileName(string vatNo, DateTime date, string docType, int docNo)
        {
            // Example: VAT "300000000000003", 5 March 2024, type "SR", number 12 gives
            // "300000000000003_20240305_SR-12.xml". The date format uses the Gregorian calendar
            // of the invariant culture.
            return (vatNo ?? "") + "_" + date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "_" + docType + "-" + docNo + ".xml";
        }
    }
}
