/*
 * Turns a posted sales document and its issued-invoice record into a UblDoc for phase-two
 * e-invoicing, reading company settings, item names and linked documents from the database but
 * writing nothing back. Build fills the header, seller, buyer, lines, per-category exemption codes
 * and advance settlements, in that order. The exemption step has to come after the lines because
 * it works from the categories the lines ended up with. Number and PaymentMeans are shared
 * helpers, so references to other documents are formatted exactly like Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// بناء وثيقة UBL من فاتورة مسجلة لمرحلة الربط مع فاتورة (المرحلة الثانية).
    /// </summary>
    public static class ZatcaDocFactory
    {
        /// <summary>
        /// SI 12 gives "12"; SR 12 gives "SR-12".
        /// </summary>
        public static string Number(string docType, int docNo)
        {
            return docType == "SI" ? docNo.ToString(CultureInfo.InvariantCulture)
                                   : docType + "-" + docNo.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any unlisted mode, null included, falls to the cash code "10".
        /// </summary>
        public static string PaymentMeans(string payMode)
        {
            switch (payMode)
            {
                case "R": return "30"; // آجل
                case "K": return "48"; // بطاقة مدى
                case "T": return "42"; // تحويل بنكي
                default: return "10";  // نقدًا
            }
        }

        /// <summary>
        /// Expects d and inv to describe the same document: inv supplies the frozen seller, buyer
        /// and issue time, and d supplies the type, lines, reasons and links. Type code: an advance
        /// SI gives 386, any other SI gives 388, SR gives 381, and every other type gives 383.
        /// Mixed mode "M" joins each distinct payment code, so payments of cash, card and cash
        /// yield "10,48".
        /// </summary>
        public static UblDoc Build(Db db, Document d, IssuedInvoice inv)
        {
            CompanyInfo co = CompanyService.Load(db);
            UblDoc u = new UblDoc
            {
                TypeCode = d.DocType == "SI" ? (d.IsAdvance ? "386" : "388") : d.DocType == "SR" ? "381" : "383",
                Simplified = inv.Simplified, Id = Number(d.DocType, d.DocNo), IssueLocal = inv.IssuedAtLocal,
                PaymentMeans = d.PayMode == "M"
                    ? string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(d.Payments, delegate(DocPayment p) { return PaymentMeans(p.PayMode); }))))
                    : PaymentMeans(d.PayMode),
                SupplyDate = d.DocDate.Date, Reason = d.NoteReason,
            };
            // With no commercial registration, the legal id is sent under scheme OTH, or an empty
            // value if that is null too; an unmapped country becomes "SA".
            u.Seller = new UblParty
            {
                Name = inv.SellerName, VatNo = inv.SellerVat,
                IdScheme = !string.IsNullOrWhiteSpace(co.CrNo) ? "CRN" : "OTH",
                IdValue = !string.IsNullOrWhiteSpace(co.CrNo) ? co.CrNo.Trim() : (co.LegalId ?? "").Trim(),
                Street = co.Street, BuildingNo = co.BuildingNo, AdditionalNo = co.AdditionalNo,
                District = co.District, City = co.City, PostalCode = co.PostalCode, Region = co.Region,
                CountryCode = ZatcaIds.Country(co.Country) ?? "SA",
            };
            BuyerSnapshot b = inv.Buyer;
            // A standard invoice carries the buyer whenever a snapshot exists; a simplified one
            // carries it only if the snapshot has an Arabic name or a VAT number, otherwise
            // u.Buyer stays unset.
            if (b != null && (!u.Simplified || !string.IsNullOrWhiteSpace(b.NameAr) || !string.IsNullOrWhiteSpace(b.VatNo)))
            {
                // معرّف المشتري الآخر يُرسل فقط عند غياب الرقم الضريبي؛ وعند نقص نوعه أو رقمه يُستعمل السجل التجاري.
                string st = (b.IdType ?? "").Trim();
                string sv = (b.IdNumber ?? "").Trim();
                if (st.Length == 0 || sv.Length == 0)
                {
                    if (!string.IsNullOrWhiteSpace(b.CrNo)) { st = "CRN"; sv = b.CrNo.Trim(); }
                }
                // The Arabic name wins over the English one; an unmapped buyer country becomes
                // "??", not "SA".
                u.Buyer = new UblParty
                {
                    Name = string.IsNullOrWhiteSpace(b.NameAr) ? b.NameEn : b.NameAr, VatNo = b.VatNo,
                    IdScheme = string.IsNullOrWhiteSpace(b.VatNo) ? st : "",
                    IdValue = string.IsNullOrWhiteSpace(b.VatNo) ? sv : "",
                    Street = b.Street, BuildingNo = b.BuildingNo, AdditionalNo = b.AdditionalNo,
                    District = b.District, City = b.City, PostalCode = b.PostalCode,
                    CountryCode = ZatcaIds.Country(b.Country) ?? "??",
                };
            }
            // A missing source row leaves BillingRef null.
            if (u.IsNote && d.SourceDocId.HasValue)
            {
                var src = db.Query("SELECT DocType, DocNo FROM Documents WHERE Id=?",
                    delegate(System.Data.IDataRecord r) { return Number(Db.S(r, "DocType"), Db.I(r, "DocNo")); }, d.SourceDocId.Value);
                u.BillingRef = src.Count == 0 ? null : src[0];
            }

            // Names are fetched once per distinct item and used only for lines with no
            // description; an unknown item gives an empty name.
            Dictionary<int, string> itemNames = new Dictionary<int, string>();
            foreach (int iid in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(d.Lines, delegate(DocLine l) { return l.ItemId.HasValue; }), delegate(DocLine l) { return l.ItemId.Value; })))
            {
                List<string> nm = db.Query("SELECT NameAr FROM Items WHERE Id=?", delegate(System.Data.IDataRecord r) { return Db.S(r, "NameAr"); }, iid);
                itemNames[iid] = nm.Count == 0 ? "" : nm[0];
            }
            int lno = 1;
            // Lines without an item, or with both net and VAT at zero, are skipped, and lno counts
            // only the lines sent, so it can differ from the stored line numbers.
            foreach (DocLine l in System.Linq.Enumerable.Where(d.Lines, delegate(DocLine x) { return x.ItemId.HasValue && (x.NetAmount != 0 || x.VatAmount != 0); }))
            {
                // An invalid category is inferred from the rate, the rate is forced to 0 outside
                // S, and a non-positive quantity is sent as 1.
                string cat = TaxCat.Valid(l.TaxCategory) ? l.TaxCategory : (l.VatRate > 0 ? "S" : "Z");
                decimal rate = cat == "S" ? l.VatRate : 0;
                decimal q = l.Qty > 0 ? l.Qty : 1;
                // In the first branch, qty 3, price 10, discount 5 and net 25 agree within 0.01,
                // so 10 and 5 go out unchanged.
                decimal allow; decimal up;
                // أسعار قبل الضريبة وصافٍ يطابق الكمية × السعر − الخصم: يُرسل السعر والخصم كما أُدخلا.
                if (!d.PricesIncVat && !l.TotalEntered && l.Qty > 0
                    && Math.Abs(Money.R2(l.Qty * l.UnitPrice - l.DiscountAmt) - l.NetAmount) <= 0.01m)
                { allow = l.DiscountAmt; up = l.UnitPrice; }
                else
                {
                    // Here the discount is treated as VAT-inclusive and stripped of VAT, and the
                    // unit price is back-derived so that qty × price − allowance equals the stored
                    // net. At 15%, a discount of 11.50 gives 11.50 × 100 / 115 = 10.00; net 100
                    // with qty 2 then gives (100 + 10) / 2 = 55.000000.
                    allow = l.DiscountAmt > 0 ? Money.R2(l.DiscountAmt * 100m / (100m + rate)) : 0;
                    up = Math.Round((l.NetAmount + allow) / q, 6, MidpointRounding.AwayFromZero);
                }
                string name = !string.IsNullOrWhiteSpace(l.Description) ? l.Description.Trim() : (itemNames.ContainsKey(l.ItemId.Value) ? itemNames[l.ItemId.Value] : "");
                u.Lines.Add(new UblLine { No = lno++, Name = name, Category = cat, Qty = q, NetPrice = up, Allowance = allow, Net = l.NetAmount, Vat = l.VatAmount, VatRate = rate });
            }
            // Each distinct non-S category gets at most one code, taken from the document's zero
            // or exempt reason and otherwise from the company setting for that category; a found
            // code whose own category differs is ignored.
            foreach (string cat in System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(u.Lines, delegate(UblLine l) { return l.Category; }), delegate(string x) { return x != "S"; })))
            {
                string chosen = cat == "Z" ? d.ZeroReason : (cat == "E" ? d.ExemptReason : null);
                string key = !string.IsNullOrEmpty(chosen) ? chosen : CompanyService.GetSetting(db, ZatcaVatex.SettingKey(cat), "");
                ZatcaVatex.Code vx = ZatcaVatex.Find(key);
                if (vx != null && vx.Category == cat)
                {
                    u.ExemptionCode[cat] = vx.Id;
                    // The out-of-scope code takes its text from a company setting instead of the
                    // code's Arabic wording; a blank setting removes the text but keeps the code.
                    u.ExemptionText[cat] = vx.Id == "VATEX-SA-OOS"
                        ? CompanyService.GetSetting(db, "zatca.vatex.O.text", "") : vx.Ar;
                    if (vx.Id == "VATEX-SA-OOS" && string.IsNullOrWhiteSpace(u.ExemptionText[cat])) u.ExemptionText.Remove(cat);
                }
            }
            // تسوية الدفعات المقدمة: كل دفعة مستهلكة تصير بند دفعة مقدمة في الفاتورة النهائية.
            foreach (System.Linq.IGrouping<int, DocAdvance> adv in System.Linq.Enumerable.GroupBy(d.Advances ?? new List<DocAdvance>(), delegate(DocAdvance x) { return x.AdvanceDocId; }))
            {
                // Grouping by advance document runs these lookups once per source invoice, while
                // each DocAdvance row still becomes its own prepayment.
                var srcRow = db.Query("SELECT DocNo, ZeroReason, ExemptReason, PostedAt FROM Documents WHERE Id=?",
                    delegate(System.Data.IDataRecord r) { return new { No = Db.I(r, "DocNo"), Zr = Db.S(r, "ZeroReason"), Er = Db.S(r, "ExemptReason"), At = Db.NT(r, "PostedAt") }; }, adv.Key)[0];
                IssuedInvoice srcInv = TaxInvoiceService.Get(db, adv.Key); // التاريخ الأصلي إن كانت صادرة
                List<string> uids = db.Query("SELECT Uuid FROM ZatcaDocs WHERE DocumentId=?",
                    delegate(System.Data.IDataRecord r) { return Db.S(r, "Uuid"); }, adv.Key);
                List<string> names = db.Query("SELECT l.Description, i.NameAr FROM DocLines l LEFT JOIN Items i ON i.Id=l.ItemId WHERE l.DocumentId=? ORDER BY l.LineNum",
                    delegate(System.Data.IDataRecord r) { string cd = Db.S(r, "Description"); return cd != "" ? cd : Db.S(r, "NameAr"); }, adv.Key);
                foreach (DocAdvance a in adv)
                {
                    // The Id always uses SI numbering; the UUID is the source's first ZatcaDocs
                    // row, or empty; the issue time falls back from the issued record to PostedAt
                    // and then to DateTime.MinValue.
                    UblPrepayment u2 = new UblPrepayment
                    {
                        Id = Number("SI", srcRow.No), Uuid = uids.Count == 0 ? "" : uids[0],
                        // اسم أول بند في فاتورة الدفعة، وإلا عبارة عامة
                        Name = names.Count == 0 || string.IsNullOrWhiteSpace(names[0]) ? "دفعة مقدمة" : names[0].Trim(),
                        IssueLocal = srcInv != null ? srcInv.IssuedAtLocal : (srcRow.At ?? DateTime.MinValue),
                        Category = a.TaxCategory, VatRate = a.TaxCategory == "S" ? a.VatRate : 0, Net = a.NetAmount, Vat = a.VatAmount,
                    };
                    // Same lookup as for the lines, but with the advance document's own reasons;
                    // here a blank out-of-scope text is kept as an empty string.
                    if (a.TaxCategory != "S")
                    {
                        string k = a.TaxCategory == "Z" ? srcRow.Zr : (a.TaxCategory == "E" ? srcRow.Er : "");
                        ZatcaVatex.Code vx = ZatcaVatex.Find(!string.IsNullOrEmpty(k) ? k : CompanyService.GetSetting(db, ZatcaVatex.SettingKey(a.TaxCategory), ""));
                        if (vx != null && vx.Category == a.TaxCategory)
                        {
                            u2.ExemptionCode = vx.Id;
                            u2.ExemptionText = vx.Id == "VATEX-SA-OOS" ? CompanyService.GetSetting(db, "zatca.vatex.O.text", "") : vx.Ar;
                        }
                    }
                    u.Prepayments.Add(u2);
                }
            }
            return u;
        }

    }
}
