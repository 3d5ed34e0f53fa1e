/*
 * Exports issued sales documents for a date range into per-type folders. Each document gets a JSON
 * record built from its issued-invoice snapshot and the document itself, and optionally a PDF
 * written by a callback the caller supplies. Export picks the documents, FolderFor and FileBase
 * decide where each file goes, and Record builds the JSON. Result collects the file paths, a count
 * and any PDF failures, and an audit entry closes the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Services
{
    // The long run: every issued sales document (and its credit notes) as a file, kept for
    // the tax retention period. The document is written from the snapshot stored at posting,
    // so what is reviewed is what was issued.
    public static class TaxArchive
    {
        // File name carries the seller VAT, date and time — retained documents must be findable
        // without opening them, and the VAT number already identifies the establishment.
        public static string FileBase(string sellerVat, DateTime issuedLocal, int docNo)
        {
            string no = docNo.ToString(CultureInfo.InvariantCulture);
            var safeNo = new StringBuilder();
            foreach (char c in no)
                safeNo.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '-');
            // A null VAT number gives a name that starts with "_". The time part goes down to the
            // second, so names take the shape VAT_yyyyMMddTHHmmss_No.
            return (sellerVat ?? "").Trim() + "_" +
                   issuedLocal.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "T" +
                   issuedLocal.ToString("HHmmss", CultureInfo.InvariantCulture) + "_" +
                   safeNo;
        }

        // Sales invoices and their notes are both archived so the two sides can always be
        // reconciled.
        public sealed class Result
        {
            /// <summary>
            /// Counts documents whose JSON was written, whether or not their PDF succeeded;
            /// Problems only ever holds failures thrown by the PDF callback.
            /// </summary>
            public int Documents;
            public List<string> Files = new List<string>();
            public List<string> Problems = new List<string>();
        }
        public static string FolderFor(string docType)
        {
            switch (docType)
            {
                case "SI": return "invoices";
                case "SD": return "debit-notes";
                // Any other type, null included, is filed under credit-notes.
                default:   return "credit-notes";
            }
        }
        public static Result Export(Session s, DateTime from, DateTime to, string folder,
            Action<Document, string> pdf)
        {
            s.Demand("reports.view");
            var r = new Result();
            var docs = new DocumentService(s);
            // The inner join limits the export to documents that have an IssuedInvoices row. The
            // bounds are from.Date and to.Date, both inclusive, and rows come in issue-time order
            // with Id breaking ties.
            var ids = s.Db.Query(
                "SELECT d.Id FROM Documents d INNER JOIN IssuedInvoices i ON i.DocumentId=d.Id "
                + "WHERE d.DocDate>=? AND d.DocDate<=? ORDER BY i.IssuedAtLocal, d.Id",
                rd => Pelralin.Core.Infrastructure.Db.I(rd, "Id"), from.Date, to.Date);
            foreach (int id in ids)
            {
                var d = docs.Get(id);
                var inv = TaxInvoiceService.Get(s.Db, id);
                // A document or snapshot that cannot be read is skipped silently and is not
                // counted.
                if (d == null || inv == null) continue;
                string sub = Path.Combine(folder, FolderFor(d.DocType));
                Directory.CreateDirectory(sub);
                string fileBase = FileBase(inv.SellerVat, inv.IssuedAtLocal, d.DocNo);
                string json = Path.Combine(sub, fileBase + ".json");
                // Written as UTF-8 with no byte-order mark, overwriting any file of the same name.
                // A failure here escapes the loop and ends the export before the audit entry.
                File.WriteAllText(json, Record(d, inv), new UTF8Encoding(false));
                r.Files.Add(json);
                if (pdf != null)
                {
                    string file = Path.Combine(sub, fileBase + ".pdf");
                    // The PDF path is added only after the callback returns; a failure is recorded
                    // under the file base and the loop moves on.
                    try { pdf(d, file); r.Files.Add(file); }
                    catch (Exception ex) { r.Problems.Add(fileBase + ": " + ex.Message); }
                }
                r.Documents++;
            }
            // Logged once per run, after every file has been written.
            new AuditService(s.Db).Log(s.User, "archiveExport", "Document", null,
                r.Documents + " issued documents " + from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".."
                + to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " → " + folder);
            return r;
        }
        static string Record(Document d, IssuedInvoice inv)
        {
            var o = new Dictionary<string, object>();
            o["documentType"] = d.DocType;
            o["invoiceKind"] = inv.Kind;                 // simplified | standard
            o["irn"] = d.DocNo;
            o["documentDate"] = d.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            o["issuedAtLocal"] = inv.IssuedAtLocal.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            o["issuedAtUtc"] = inv.IssuedAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            o["seller"] = inv.Seller;
            o["sellerName"] = inv.SellerName;
            o["sellerVat"] = inv.SellerVat;
            o["buyer"] = inv.Buyer;
            // Subtotal, discount and line figures come from the document as read now, while
            // vatTotal and totalWithVat come from the issued snapshot.
            o["subTotal"] = d.SubTotal;
            o["discountTotal"] = d.DiscountTotal;
            o["vatTotal"] = inv.VatTotal;
            o["totalWithVat"] = inv.TotalWithVat;
            o["noteReason"] = d.NoteReason ?? "";
            o["sourceDocumentId"] = d.SourceDocId;       // the invoice a credit note corrects
            o["qrBase64"] = inv.QrPayload;
            o["lines"] = d.Lines.Select(l => new Dictionary<string, object> {
                { "description", l.Description ?? "" }, { "qty", l.Qty },
                { "unitPrice", l.UnitPrice }, { "discount", l.DiscountAmt },
                { "net", l.NetAmount }, { "vatRate", l.VatRate }, { "vat", l.VatAmount },
                { "taxCategory", l.TaxCategory ?? "" } }).ToList();
            if (d.IsAdvance) o["isAdvance"] = true;
            // Advance keys appear only when something was prepaid, and amountDue then carries the
            // document total.
            if (d.Prepaid != 0)
            {
                o["prepaid"] = d.Prepaid;
                o["amountDue"] = d.Total;
                o["advances"] = d.Advances.Select(a => new Dictionary<string, object> {
                    { "advanceDocumentId", a.AdvanceDocId }, { "taxCategory", a.TaxCategory },
                    { "vatRate", a.VatRate }, { "net", a.NetAmount }, { "vat", a.VatAmount } }).ToList();
            }
            return new JavaScriptSerializer().Serialize(o);
        }
    }
}
