using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // A company header stored on the issued invoice. The invoice shows what was on it on the day
    // it was issued — if the name or number changes later, old invoices must not move with it.
    public sealed class CompanyHeader
    {
        public string NameAr = "", NameEn = "";
        public string ActivityAr = "", ActivityEn = "";
        public string AddressAr = "", AddressEn = "";
        public string Phone = "";
        public string VatNo = "";
        public string CrNo = "";

        /// <summary>
        /// Arabic address is the national address line, then the free address after an Arabic
        /// comma. With no national line it is the free address alone, so an empty result means both
        /// are blank. NationalAddressLine is read without a null guard.
        /// </summary>
        public static CompanyHeader Current(Db db)
        {
            var c = CompanyService.Load(db);
            return new CompanyHeader {
                NameAr = c.NameAr ?? "",
                NameEn = c.NameEn ?? "",
                AddressAr = c.NationalAddressLine.Length > 0
                    ? c.NationalAddressLine + (string.IsNullOrWhiteSpace(c.Address) ? "" : "، " + c.Address.Trim())
                    : (c.Address ?? ""),
                Phone = c.Phone ?? "",
                VatNo = c.VatNo ?? "",
                CrNo = c.CrNo ?? "",
                ActivityAr = CompanyService.GetSetting(db, "company.activityAr", ""),
                ActivityEn = CompanyService.GetSetting(db, "company.activityEn", ""),
                AddressEn = CompanyService.GetSetting(db, "company.addressEn", "")
            };
        }
        /// <summary>
        /// Public fields only, so any field added later is captured in new snapshots automatically;
        /// older JSON without it deserializes to the field's initializer.
        /// </summary>
        public string ToJson() { return new JavaScriptSerializer().Serialize(this); }
        public static CompanyHeader FromJson(string s)
        {
            // Null or empty JSON gives null, not an empty header; callers must handle a missing
            // seller.
            return string.IsNullOrEmpty(s) ? null : new JavaScriptSerializer().Deserialize<CompanyHeader>(s);
        }
    }

    // Buyer details required on a STANDARD invoice (فاتورة ضريبية). Captured once, snapshotted
    // on the issued invoice.
    public sealed class BuyerSnapshot
    {
        public string NameAr = "", NameEn = "";
        public string VatNo = "", CrNo = "", Address = "", Country = "", City = "";
        public string District = "", Street = "", BuildingNo = "", AdditionalNo = "", PostalCode = "";
        public string Mobile = "", Phone = "", IdType = "", IdNumber = "";

        public static BuyerSnapshot FromParty(Party p)
        {
            return new BuyerSnapshot {
                NameAr = p.NameAr ?? "", NameEn = p.NameEn ?? "", VatNo = p.VatNo ?? "",
                CrNo = p.CrNo ?? "", Address = p.Address ?? "", Country = p.Country ?? "",
                City = p.City ?? "", District = p.District ?? "", Street = p.Street ?? "",
                BuildingNo = p.BuildingNo ?? "", AdditionalNo = p.AdditionalNo ?? "",
                PostalCode = p.PostalCode ?? "", Mobile = p.Mobile ?? "", Phone = p.Phone ?? "",
                IdType = p.IdType ?? "", IdNumber = p.IdNumber ?? ""
            };
        }
        /// <summary>
        /// IdType and IdNumber are not copied back, so applying a snapshot leaves the party's
        /// identity fields unchanged.
        /// </summary>
        public void ApplyTo(Party p)
        {
            p.NameAr = NameAr; p.NameEn = NameEn; p.VatNo = VatNo; p.CrNo = CrNo;
            p.Address = Address; p.Country = Country; p.City = City; p.District = District;
            p.Street = Street; p.BuildingNo = BuildingNo; p.AdditionalNo = AdditionalNo;
            p.PostalCode = PostalCode; p.Mobile = Mobile; p.Phone = Phone;
        }
        public string ToJson() { return new JavaScriptSerializer().Serialize(this); }
        public static BuyerSnapshot FromJson(string s)
        {
            return string.IsNullOrEmpty(s) ? null : new JavaScriptSerializer().Deserialize<BuyerSnapshot>(s);
        }
    }

    // What an issued sales invoice carried: who issued it, what the buyer was, and the QR over it.
    // Kept separately because the document itself is recomputed from its lines — the totals on the
    // IssuedInvoices row are what was printed, and the printed QR is what ZATCA will match.
    public sealed class IssuedInvoice
    {
        public int DocumentId;
        public string Kind;                   // simplified | standard
        public bool Simplified { get { return Kind == "simplified"; } }
        public DateTime IssuedAtUtc;
        public DateTime IssuedAtLocal;        // the display/stored reference time
        public string SellerName;
        public string SellerVat;
        public string QrPayload;              // base64 TLV — printed as-is
        public decimal TotalWithVat;
        public decimal VatTotal;
        public CompanyHeader Seller;
        public BuyerSnapshot Buyer;
        // Read from ZatcaDocs: REJECTED or PENDING — the printed invoice must say so until
        // the authority clears it.
        public string Phase2Status;
    }

    // VAT invoicing. Stateless; everything reads off Db. Enabled off VatNo so we don't
    // have a switch users can leave off after adding a VAT number.
    public static class TaxInvoiceService
    {
        public const string KindStandard = "standard";
        public const string KindSimplified = "simplified";
        public const string KeyEnabled = "tax.qr.enabled";
        public const string KeySellerName = "tax.sellerName";

        // Off when (unset + no VAT number) OR explicitly off. ON when the user turned it on in the
        // Settings screen, even if the company record has no VAT number yet.
        public static bool Enabled(Db db)
        {
            var s = CompanyService.GetSetting(db, KeyEnabled, null);
            if (s != null) return s == "1";
            return !string.IsNullOrWhiteSpace(CompanyService.Load(db).VatNo);
        }
        public static string SellerName(Db db)
        {
            var n = CompanyService.GetSetting(db, KeySellerName, "");
            return string.IsNullOrWhiteSpace(n) ? CompanyService.Load(db).NameAr : n.Trim();
        }
        public static void SaveSettings(Session s, bool enabled, string sellerName)
        {
            // Turning off is refused while any device binding is ACTIVE; the check runs only if
            // that table exists.
            s.Demand("settings.edit");
            // The tax invoice cannot be turned off while a ministry binding is active.
            if (!enabled && s.Db.TableExists("ZatcaEgs")
                && s.Db.ScalarInt("SELECT COUNT(*) FROM ZatcaEgs WHERE Status='ACTIVE'") > 0)
                throw new BusinessException("المنشأة مربوطة مع فاتورة (المرحلة الثانية): لا يمكن إيقاف الفاتورة الضريبية.");
            if (enabled)
            {
                // Validates with zero totals so only the seller name and VAT number are tested; a
                // bad VAT number fails here rather than at the first posting.
                var test = new ZatcaQrFields {
                    SellerName = string.IsNullOrWhiteSpace(sellerName) ? s.Company.NameAr : sellerName,
                    VatNumber = s.Company.VatNo, IssuedAtUtc = DateTime.UtcNow,
                    TotalWithVat = 0, VatTotal = 0 };
                ZatcaQr.Validate(test);
            }
            // Nothing is saved if validation throws; both settings are then written together.
            CompanyService.SetSetting(s.Db, KeyEnabled, enabled ? "1" : "0");
            CompanyService.SetSetting(s.Db, KeySellerName, (sellerName ?? "").Trim());
            new AuditService(s.Db).Log(s.User, "update", "TaxSettings", null,
                (enabled ? "QR on" : "QR off") + " seller=" + sellerName);
        }
        // Everything that would stop the first issue, shown all at once.
        public static string ReadinessProblem(Db db)
        {
            if (!Enabled(db)) return null;
            var c = CompanyService.Load(db);
            var problems = ZatcaQr.Problems(new ZatcaQrFields {
                SellerName = SellerName(db), VatNumber = c.VatNo, IssuedAtUtc = DateTime.UtcNow });
            if (string.IsNullOrWhiteSpace(CompanyHeader.Current(db).AddressAr))
                problems.Add(L.T("err.sellerAddress"));
            return problems.Count == 0 ? null
                : string.Join(Environment.NewLine, problems) + Environment.NewLine + L.T("msg.taxSettingsHint");
        }
        // Banner printed on an invoice the authority rejected or has not cleared yet.
        public static string Phase2Hold(IssuedInvoice inv, bool ar)
        {
            // A null status means no authority record, so no banner is shown.
            if (inv == null || inv.Phase2Status == null) return null;
            if (inv.Phase2Status == "REJECTED")
                return ar ? "مرفوضة من هيئة الزكاة والضريبة والجمارك — غير صالحة كفاتورة ضريبية"
                          : "Rejected by ZATCA — not a valid tax invoice";
            // A pending simplified invoice gets no banner; only a standard one waits for clearance
            // before its QR is printed.
            if (inv.Phase2Status == "PENDING" && !inv.Simplified)
                return ar ? "بانتظار اعتماد الهيئة — يُطبع رمز QR بعد الاعتماد"
                          : "Awaiting ZATCA clearance — the QR is printed after clearance";
            return null;
        }
        // Every one of these blocks the issue.
        static void CheckIssueData(Db db, Document d, CompanyHeader seller, Party buyer, string kind)
        {
            if (string.IsNullOrWhiteSpace(seller.AddressAr)) throw new BusinessException(L.T("err.sellerAddress"));
            // A mismatch means a header line silently dropped out of the total — issuing would print a
            // QR that doesn't match the printed figure.
            if (d.InvoiceTotal != d.SubTotal + d.VatTotal)
                throw new BusinessException(L.T("err.totalsIdentity",
                    Money.F(d.SubTotal), Money.F(d.VatTotal), Money.F(d.InvoiceTotal)));
            // A blank line description is allowed only when the line's item has a non-empty Arabic
            // name; only those item ids are looked up, and the query is skipped when there are
            // none.
            var labelled = new HashSet<int>(d.Lines.Where(l => l.ItemId.HasValue &&
                string.IsNullOrWhiteSpace(l.Description)).Select(l => l.ItemId.Value));
            var missing = new List<int>(); foreach (var id in labelled) missing.Add(id);
            var names = missing.Count == 0 ? new HashSet<int>()
                : new HashSet<int>(db.Query("SELECT Id FROM Items WHERE Id IN (" +
                    string.Join(",", Array.ConvertAll(missing.ToArray(), x => x.ToString(CultureInfo.InvariantCulture))) +
                    ") AND NameAr IS NOT NULL AND NameAr<>''", rd => Db.I(rd, "Id")));
            // Reports the first failing line, counted from 1.
            for (int i = 0; i < d.Lines.Count; i++)
            {
                var l = d.Lines[i];
                if (!string.IsNullOrWhiteSpace(l.Description)) continue;
                if (!l.ItemId.HasValue || !names.Contains(l.ItemId.Value))
                    throw new BusinessException(L.T("err.lineDescription", i + 1));
            }
            // Buyer checks apply only to standard invoices; a simplified invoice may have no
            // buyer.
            if (kind != KindStandard) return;
            if (buyer == null || string.IsNullOrWhiteSpace(buyer.NameAr))
                throw new BusinessException(L.T("err.buyerName"));
            if (string.IsNullOrWhiteSpace(buyer.AddressLine))
                throw new BusinessException(L.T("err.buyerAddress"));
        }

        // Statement a taxpayer can copy straight onto an invoice when a line is anything but plain
        // standard-rated — if a line is exempt, the invoice says why.
        public static string TaxTreatmentNarration(Document d, bool ar)
        {
            // Only item lines with a category other than "S" count; codes are deduplicated and
            // sorted, so the text is the same whatever the line order.
            if (!d.Type.HasVat) return null;
            var codes = d.Lines
                .Where(l => l.ItemId.HasValue && l.TaxCategory != null && l.TaxCategory != "S")
                .Select(l => l.TaxCategory).Distinct().OrderBy(x => x).ToList();
            if (codes.Count == 0) return null;
            return L.In(ar, "prt.taxTreatment") + ": " +
                string.Join(" — ", codes.Select(
                    c => L.In(ar, "taxTreatment." + c)));
        }
        public static bool IsIssuedType(string docType)
        {
            // A sales invoice or a sales note — both go to the buyer, both are fiscal documents.
            return docType == "SI" || DocumentService.IsSalesNote(docType);
        }

        // Snapshot taken at posting time.
        internal static IssuedInvoice Issue(Db db, Document d, DateTime postedLocal)
        {
            if (!IsIssuedType(d.DocType)) return null;
            if (!Enabled(db)) return null;
            // One snapshot per document; posting again throws instead of replacing the issued QR.
            if (db.ScalarInt("SELECT COUNT(*) FROM IssuedInvoices WHERE DocumentId=?", d.Id) > 0)
                throw new BusinessException(L.T("err.alreadyPosted"));
            var seller = CompanyHeader.Current(db);
            var buyers = d.PartyId.HasValue
                ? db.Query<Party>("SELECT * FROM Parties WHERE Id=?", PartyService.Map, d.PartyId.Value)
                : null;
            // A party is a buyer when it has a VAT number OR is flagged as a tax customer.
            bool named = buyers != null && buyers.Count > 0 &&
                (!string.IsNullOrWhiteSpace(buyers[0].VatNo) || buyers[0].IsTaxCustomer);
            // A note follows the invoice it corrects; otherwise the buyer decides the kind.
            CheckIssueData(db, d, seller, buyers != null && buyers.Count > 0 ? buyers[0] : null,
                NoteKind(db, d) ?? (named ? KindStandard : KindSimplified));
            // Whole seconds only.
            var issuedLocal = DateTime.SpecifyKind(
                new DateTime(postedLocal.Ticks - postedLocal.Ticks % 10000000L), DateTimeKind.Local);
            var fields = new ZatcaQrFields {
                SellerName = SellerName(db),
                VatNumber = seller.VatNo,
                IssuedAtUtc = issuedLocal.ToUniversalTime(),
                TotalWithVat = d.InvoiceTotal, VatTotal = d.VatTotal };
            string qr;
            try { qr = ZatcaQr.Encode(fields); }
            catch (BusinessException ex) { throw new BusinessException(ex.Message + Environment.NewLine + L.T("msg.taxSettingsHint")); }
            // Recompute the identity FROM the encoded bytes and check it against the numbers we
            // printed: the issue fails here instead of quietly emitting a QR that contradicts
            // its own invoice.
            var back = ZatcaQr.Parse(qr);
            var check = back.ToDictionary(x => x.Key, x => x.Value);
            // Tags 2, 4 and 5 are compared against the seller VAT and the amounts formatted by
            // ZatcaQr.Amount. A payload missing one of these tags throws KeyNotFoundException, not
            // the mismatch error.
            if (check[2] != (seller.VatNo ?? "").Trim()
                || check[4] != ZatcaQr.Amount(d.InvoiceTotal)
                || check[5] != ZatcaQr.Amount(d.VatTotal))
                throw new BusinessException(L.T("err.qrMismatch"));
            // Computed again here with the same rule as the CheckIssueData call, so the kind that
            // was checked is the kind that is stored.
            var kind = NoteKind(db, d) ?? (named ? KindStandard : KindSimplified);
            var inv = new IssuedInvoice { DocumentId = d.Id, Kind = kind,
                IssuedAtUtc = fields.IssuedAtUtc, IssuedAtLocal = DateTime.SpecifyKind(issuedLocal, DateTimeKind.Unspecified),
                SellerName = fields.SellerName.Trim(), SellerVat = fields.VatNumber,
                TotalWithVat = fields.TotalWithVat, VatTotal = fields.VatTotal,
                QrPayload = qr, Seller = seller };
            db.Insert("IssuedInvoices", new Row().Set("DocumentId", inv.DocumentId)
                .Set("InvoiceKind", inv.Kind)
                .Set("IssuedAtUtc", DateTime.SpecifyKind(inv.IssuedAtUtc, DateTimeKind.Unspecified))
                .Set("IssuedAtLocal", inv.IssuedAtLocal)
                .Set("SellerName", inv.SellerName).Set("SellerVat", inv.SellerVat)
                .Set("TotalWithVat", inv.TotalWithVat).Set("VatTotal", inv.VatTotal)
                .Set("QrPayload", qr).Set("SellerJson", seller.ToJson())
                .Set("CreatedAt", DateTime.Now)
                .Set("BuyerJson", buyers != null && buyers.Count > 0 ? (object)BuyerSnapshot.FromParty(buyers[0]).ToJson() : DBNull.Value));
            if (buyers != null && buyers.Count > 0) inv.Buyer = BuyerSnapshot.FromParty(buyers[0]);
            return inv;
        }
        // Data gaps that would block issuing: the seller's address and, when asked, tax customers
        // with no address at all.
        public static string IssueDataGap(Db db, bool withCustomers)
        {
            if (!Enabled(db)) return null;
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(CompanyHeader.Current(db).AddressAr))
                problems.Add(L.T("err.sellerAddress"));
            if (withCustomers)
            {
                // A tax customer counts only when all five address fields are blank; one filled
                // field is enough to leave it out.
                int n = db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Kind='C' AND IsActive=True AND " +
                    // Same definition as Issue: a VAT number or the tax-customer flag.
                    "((VatNo IS NOT NULL AND VatNo<>'') OR IsTaxCustomer=True) AND " +
                    "(Address IS NULL OR Address='') AND (District IS NULL OR District='') AND (Street IS NULL OR Street='') " +
                    "AND (BuildingNo IS NULL OR BuildingNo='') AND (City IS NULL OR City='')");
                if (n > 0) problems.Add(L.T("msg.customersNoAddress", n));
            }
            return problems.Count == 0 ? null : string.Join(Environment.NewLine + Environment.NewLine, problems);
        }

        // A note does not pick its kind: it follows the invoice it corrects.
        static string NoteKind(Db db, Document d)
        {
            // Only notes that point to a source document inherit a kind; when the source has no
            // snapshot, the buyer rule decides.
            if (d.DocType == "SI" || d.SourceDocId == null) return null;
            var src = Get(db, d.SourceDocId.Value);
            return src == null ? null : src.Kind;
        }

        /// <summary>
        /// Checks for the BuyerJson column so rows from a table without it still load, with Buyer
        /// null.
        /// </summary>
        static bool HasBuyer(IDataRecord rd)
        {
            for (int i = 0; i < rd.FieldCount; i++)
                if (string.Equals(rd.GetName(i), "BuyerJson", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public static IssuedInvoice Get(Db db, int documentId)
        {
            var rows = db.Query<IssuedInvoice>("SELECT * FROM IssuedInvoices WHERE DocumentId=?",
                rd => new IssuedInvoice {
                    DocumentId = Db.I(rd, "DocumentId"),
                    Kind = Db.S(rd, "InvoiceKind"),
                    IssuedAtUtc = DateTime.SpecifyKind(Db.T(rd, "IssuedAtUtc"), DateTimeKind.Utc),
                    IssuedAtLocal = Db.T(rd, "IssuedAtLocal"),
                    SellerName = Db.S(rd, "SellerName"),
                    SellerVat = Db.S(rd, "SellerVat"),
                    TotalWithVat = Db.D(rd, "TotalWithVat"),
                    VatTotal = Db.D(rd, "VatTotal"),
                    QrPayload = Db.S(rd, "QrPayload"),
                    Seller = CompanyHeader.FromJson(Db.S(rd, "SellerJson")),
                    Buyer = HasBuyer(rd) ? BuyerSnapshot.FromJson(Db.S(rd, "BuyerJson")) : null
                }, documentId);
            if (rows.Count == 0) return null;
            // When a row exists, its status overrides the snapshot's. The QR taken from the
            // cleared XML wins; if that is empty, the authority table's own QR replaces the stored
            // one, even when it is blank.
            if (db.TableExists("ZatcaDocs"))
            {
                var z = db.Query<string[]>("SELECT Status, Qr, ClearedXml FROM ZatcaDocs WHERE DocumentId=?",
                    rd => new[] { Db.S(rd, "Status"), Db.S(rd, "Qr"), Db.S(rd, "ClearedXml") }, documentId);
                if (z.Count > 0)
                {
                    rows[0].Phase2Status = z[0][0];
                    // The cleared document's own QR wins over the stored one.
                    string cleared = Pelralin.Core.Zatca.ZatcaSigner.QrOf(z[0][2]);
                    rows[0].QrPayload = string.IsNullOrEmpty(cleared) ? z[0][1] : cleared;
                }
            }
            return rows[0];
        }
    }
}
