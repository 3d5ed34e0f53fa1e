using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public sealed partial class DocumentService
    {
        // ===== advance-payment invoice =====

        /// <summary>A fresh advance invoice: one standard-rated line of the advance item at the company VAT rate.</summary>
        public Document NewAdvanceDraft()
        {
            var d = NewDraft("SI");
            d.IsAdvance = true;
            int item = new AdvanceService(_s).AdvanceItem();
            d.Lines.Add(new DocLine
            {
                ItemId = item,
                UnitId = Db.ScalarInt("SELECT BaseUnitId FROM Items WHERE Id=?", item),
                Factor = 1,
                Qty = 1,
                VatRate = _s.Company.VatRate,
                TaxCategory = "S",
                Description = L.T("lbl.advanceLine")
            });
            Calculate(d);
            return d;
        }

        /// <summary>Replaces this document's allocation of one advance. A zero gross removes it.
        /// Calculate reprices the invoice by it.</summary>
        public void SetAdvance(Document d, int advanceDocId, decimal gross)
        {
            d.Advances.RemoveAll(a => a.AdvanceDocId == advanceDocId);
            if (gross != 0)
                d.Advances.AddRange(new AdvanceService(_s).Deduct(advanceDocId, gross, d.Id));
            Calculate(d);
        }

        /// <summary>Pure math: fills every line's net/VAT/total and the document header totals.</summary>
        public static void Calculate(Document d)
        {
            DocType t = d.Type;
            decimal sub = 0, disc = 0, vat = 0, tot = 0;
            int n = 1;

            foreach (DocLine ln in d.Lines)
            {
                ln.LineNum = n++;
                if (t.Lines != LineKind.Accounts)
                {
                    // A factor of zero or less is reset to 1 so BaseQty never collapses to zero or
                    // flips sign.
                    if (ln.Factor <= 0) ln.Factor = 1;
                    ln.BaseQty = Money.R4(ln.Qty * ln.Factor);

                    // VAT regime. Standard lines keep VatRate; zero/exempt lines cannot carry VAT.
                    if (t.HasVat && !TaxCat.Valid(ln.TaxCategory))
                        ln.TaxCategory = ln.VatRate > 0 ? "S" : "Z";
                    // A standard line at rate 0 is reclassified as zero-rated so that an "S" line
                    // always carries a positive rate.
                    if (t.HasVat && ln.TaxCategory == "S" && ln.VatRate == 0)
                        ln.TaxCategory = "Z";
                    // Import purchases force category "O" on every line, overriding the checks
                    // above, and the next step then clears the rate, so line VAT is never charged
                    // on an import document.
                    if (t.HasVat && IsImportDoc(d))
                        ln.TaxCategory = "O";
                    if (t.HasVat && ln.TaxCategory != "S")
                        ln.VatRate = 0;

                    // Essential goods: only purchase invoices and returns carry the switch.
                    ln.VatNonRecoverable = t.HasVat && (d.DocType == "PI" || d.DocType == "PR") && d.VatNonRecoverable;

                    // Non-VAT documents show no VAT and no tax rate at all.
                    decimal rate = t.HasVat ? ln.VatRate : 0m;
                    // The rate used for the amounts is captured above, before these fields are
                    // cleared.
                    if (!t.HasVat) { ln.VatRate = 0; ln.TaxCategory = null; }

                    if (t.Stock == StockEffect.Count)
                    {
                        // physical count: movement only, never a price line
                        ln.NetAmount = 0; ln.VatAmount = 0; ln.LineTotal = 0;
                    }
                    else
                    {
                        if (!t.HasVat) ln.PriceEntry = null;   // nothing to price
                        if (ln.TotalEntered)
                        {
                            // TOTAL is the source (Saudi e-invoicing): line_total is the amount due incl. VAT.
                            // Net & VAT are split from VAT-INCLUSIVE data: net = gross/(1+rate), vat = gross - net —
                            // never a separate "amount x 15%" calculation. Rounded to halalas.
                            decimal gross = Money.R2(ln.LineTotal);
                            // Splits VAT out of an inclusive gross as gross*rate/(100+rate); at
                            // 15% a gross of 115.00 gives VAT 15.00 and net 100.00, so net + VAT
                            // always equals the entered total exactly.
                            ln.VatAmount = Money.R2(gross * rate / (100 + rate));
                            ln.NetAmount = gross - ln.VatAmount;
                            ln.LineTotal = gross;

                            // Back-calc the displayed prices from the exact (unrounded) total so they can't drift
                            // against Qty.
                            if (ln.Qty > 0)
                            {
                                if (d.PricesIncVat)
                                {
                                    // Prices are back-calculated from the unrounded gross plus the
                                    // line discount, so Qty * price - discount reproduces the
                                    // total; e.g. gross 115.00, discount 5, Qty 2 gives a gross
                                    // price of 60.
                                    ln.GrossPrice = (gross + ln.DiscountAmt) / ln.Qty;
                                    ln.UnitPrice = ln.GrossPrice * 100 / (100 + rate);
                                }
                                else
                                {
                                    // The net side of the gross is taken before the discount is
                                    // added back, so UnitPrice is the pre-discount net price per
                                    // unit.
                                    ln.UnitPrice = (gross * 100 / (100 + rate) + ln.DiscountAmt) / ln.Qty;
                                    ln.GrossPrice = ln.UnitPrice * (100 + rate) / 100;
                                }
                            }
                        }
                        else if (d.PricesIncVat && t.HasVat)
                        {
                            // UNIT PRICE is the VAT-INCLUSIVE reference;
                            // net = gross/(1+rate), vat = gross - net. TOTAL = net + vat. Unit price shows net for display.
                            decimal gross = Money.R2(ln.Qty * ln.GrossPrice - ln.DiscountAmt);
                            // The VAT-inclusive entry path uses the same split as the
                            // total-entered path, so both give identical net/VAT for the same
                            // gross.
                            ln.VatAmount = Money.R2(gross * rate / (100 + rate));
                            ln.NetAmount = gross - ln.VatAmount;
                            ln.LineTotal = gross;
                            // UnitPrice here is for display only; the amounts come from GrossPrice
                            // and are not recomputed from this rounded value.
                            ln.UnitPrice = Money.R4(ln.GrossPrice * 100 / (100 + rate));
                        }
                        else
                        {
                            // Exclusive prices: VAT is computed on the rounded net, so 100.00 at
                            // 15% gives 15.00 and a line total of 115.00.
                            ln.NetAmount = Money.R2(ln.Qty * ln.UnitPrice - ln.DiscountAmt);
                            ln.VatAmount = Money.R2(ln.NetAmount * rate / 100);
                            ln.LineTotal = ln.NetAmount + ln.VatAmount;
                            // The gross price shows the VAT-inclusive side; for non-VAT documents it equals the net price.
                            ln.GrossPrice = Money.R4(ln.UnitPrice * (100 + rate) / 100);
                        }
                        // Count lines add nothing to the header totals, since they leave the
                        // branch before this line.
                        sub += ln.NetAmount; disc += ln.DiscountAmt; vat += ln.VatAmount; tot += ln.LineTotal;
                    }
                }
                else
                {
                    // money lines have BOTH debit and credit — keep them both so the journal can post them
                    ln.Debit = Money.R2(ln.Debit);
                    ln.Credit = Money.R2(ln.Credit);
                    // Each money document totals one side of its lines: receipts sum Credit,
                    // payments and journals sum Debit.
                    if (d.DocType == "RV") tot += ln.Credit;       // receipt grid edits Credit
                    else if (d.DocType == "PV") tot += ln.Debit;   // payment
                    else tot += ln.Debit;                          // journal
                }
            }

            d.SubTotal = t.Lines == LineKind.Accounts ? tot : sub;
            // Advance set-off: the gross settled by slips reduces what the invoice owes.
            d.Prepaid = d.Advances == null ? 0 : d.Advances.Sum(a => a.NetAmount + a.VatAmount);
            d.DiscountTotal = disc;
            d.VatTotal = vat;
            // Total is set before CalculateImport, which reads SubTotal, so the import step must
            // stay last.
            d.Total = tot - d.Prepaid;
            CalculateImport(d);
        }

        public static bool IsImportDoc(Document d)
        {
            return (d.DocType == "PI" || d.DocType == "PR") && ImportVatMode.IsImport(d.ImportVat);
        }

        static void CalculateImport(Document d)
        {
            if (!IsImportDoc(d))
            {
                // A document that is not an import drops every import field, so switching the mode
                // off leaves no stale customs or VAT data.
                d.ImportVat = ""; d.ImportVatBase = 0; d.ImportVatRate = 0; d.ImportVatAmount = 0;
                d.CustomsDeclNo = ""; d.CustomsDeclDate = null; d.ImportVatAccountId = null; d.CustomsPaidDate = null;
                return;
            }
            d.ImportVatBase = Money.R2(d.ImportVatBase);
            d.ImportVatAmount = Money.R2(d.ImportVatAmount);
            if (d.ImportVat != "CUS") d.CustomsPaidDate = null;
            if (d.ImportVat == "RCM")
            {
                // Saudi RCM base is always the invoice net total.
                d.ImportVatBase = d.SubTotal;
                d.ImportVatAmount = Money.R2(d.SubTotal * d.ImportVatRate / 100);
                d.CustomsDeclNo = ""; d.CustomsDeclDate = null; d.ImportVatAccountId = null;
                return;
            }
            // Customs and deferred modes keep a user-entered base and amount; the rate only
            // applies to RCM.
            d.ImportVatRate = 0;
            // A customs/deferred return carries no import VAT of its own.
            if (d.DocType == "PR") { d.ImportVatBase = 0; d.ImportVatAmount = 0; d.ImportVatAccountId = null; }
            if (d.ImportVat == "DEF") d.ImportVatAccountId = null;
        }

        void PrepareImport(Document d)
        {
            if (d.ImportVat == null) d.ImportVat = "";
            // A return that has a source takes its import mode, rate and recoverability switch
            // from the original purchase invoice; a source that is not a PI changes nothing, and
            // the return ignores the company default.
            if (d.DocType == "PR" && d.SourceDocId.HasValue)
            {
                var src = Db.Query(@"SELECT DocType, ImportVat, ImportVatRate, VatNonRecoverable FROM Documents WHERE Id=?"
                    , r => new ImportSourceRow<string, string, decimal, bool>(Db.S(r, "DocType"), Db.S(r, "ImportVat"), Db.D(r, "ImportVatRate"), Db.B(r, "VatNonRecoverable")), d.SourceDocId.Value);
                if (src.Count == 1 && src[0].T == "PI") { d.ImportVat = src[0].M; d.ImportVatRate = src[0].R; d.VatNonRecoverable = src[0].NR; }
                return;
            }
            // An RCM purchase invoice with no rate falls back to the company VAT rate.
            if (d.DocType == "PI" && d.ImportVat == "RCM" && d.ImportVatRate <= 0) d.ImportVatRate = _s.Company.VatRate;
        }

        /// <summary>An RCM return cannot reverse more source VAT than the original recorded.</summary>
        void CapReturnImport(Document d)
        {
            if (d.DocType != "PR" || !d.SourceDocId.HasValue || d.ImportVat != "RCM") return;
            var src = Db.Query(@"SELECT SubTotal, ImportVatAmount FROM Documents WHERE Id=?"
                , r => new NetVatRow<decimal, decimal>(Db.D(r, "SubTotal"), Db.D(r, "ImportVatAmount")), d.SourceDocId.Value);
            if (src.Count == 0) return;
            // Only posted returns of the same source other than this one are counted, so editing a
            // return does not count it against itself.
            decimal prior = Db.ScalarDec(@"SELECT SUM(SubTotal) FROM Documents WHERE SourceDocId=? AND DocType='PR' AND Status=? AND Id<>?",
                d.SourceDocId.Value, "P", d.Id);
            decimal priorVat = Db.ScalarDec(@"SELECT SUM(ImportVatAmount) FROM Documents WHERE SourceDocId=? AND DocType='PR' AND Status=? AND Id<>?",
                d.SourceDocId.Value, "P", d.Id);
            decimal remain = System.Math.Max(0, src[0].V - priorVat);
            // Once this return brings the returned net up to the original net, it takes all
            // remaining VAT so no residue is left; otherwise its VAT is capped at what remains.
            // Example: source VAT 150 with 100 already returned leaves a cap of 50.
            d.ImportVatAmount = prior + d.SubTotal >= src[0].N ? remain : System.Math.Min(d.ImportVatAmount, remain);
        }

        public string SameDeclaration(Document d)
        {
            // Returns null unless a customs or deferred PI carries both a declaration number and
            // date; otherwise lists the other posted PIs with the same declaration.
            if (d.DocType != "PI" || (d.ImportVat != "CUS" && d.ImportVat != "DEF") || string.IsNullOrWhiteSpace(d.CustomsDeclNo) || !d.CustomsDeclDate.HasValue) return null;
            var rows = Db.Query(@"SELECT DocNo FROM Documents WHERE DocType='PI' AND Status=? AND CustomsDeclNo=? AND CustomsDeclDate=? AND Id<>?"
                , r => Db.I(r, "DocNo"), "P", d.CustomsDeclNo.Trim(), d.CustomsDeclDate.Value.Date, d.Id);
            return rows.Count == 0 ? null : string.Join(", ", rows.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        void ValidateImport(Document d, bool forPosting)
        {
            if (!ImportVatMode.Valid(d.ImportVat ?? "")) throw new BusinessException(L.T("err.importMode"));
            if (!IsImportDoc(d)) return;
            if (d.DocType == "PR" && !d.SourceDocId.HasValue) throw new BusinessException(L.T("err.importReturnSource"));
            if (!d.PartyId.HasValue) throw new BusinessException(L.T("err.noParty", L.T("party.S")));
            if (d.DocType == "PR")
            {
                if (forPosting && d.ImportVat == "RCM")
                {
                    decimal src = Db.ScalarDec("SELECT ImportVatAmount FROM Documents WHERE Id=?", d.SourceDocId.Value);
                    decimal prior = Db.ScalarDec(@"SELECT SUM(ImportVatAmount) FROM Documents WHERE SourceDocId=? AND DocType='PR' AND Status=? AND Id<>?"
                        , d.SourceDocId.Value, "P", d.Id);
                    // Posting check that matches CapReturnImport: all posted returns plus this one
                    // may not exceed the source import VAT.
                    if (prior + d.ImportVatAmount > src) throw new BusinessException(L.T("err.importReturnExceeds", Money.F(d.ImportVatAmount), Money.F(Math.Max(0, src - prior))));
                }
                return;
            }
            if (d.ImportVat == "RCM")
            {
                if (d.ImportVatRate <= 0) throw new BusinessException(L.T("err.importRate"));
                return;
            }
            if (d.ImportVatBase <= 0 || d.ImportVatAmount <= 0 || d.ImportVatAmount > d.ImportVatBase) throw new BusinessException(L.T("err.importAmounts"));
            if (forPosting && (string.IsNullOrWhiteSpace(d.CustomsDeclNo) || !d.CustomsDeclDate.HasValue)) throw new BusinessException(L.T("err.customsDecl"));
            // The customs paid date must fall between the declaration date and one year after it,
            // and never after today.
            if (d.CustomsPaidDate.HasValue && ((d.CustomsDeclDate.HasValue && (d.CustomsPaidDate.Value.Date < d.CustomsDeclDate.Value.Date || d.CustomsPaidDate.Value.Date > d.CustomsDeclDate.Value.Date.AddYears(1))) || d.CustomsPaidDate.Value.Date > DateTime.Today)) throw new BusinessException(L.T("err.customsPaidDate"));
            if (d.ImportVat == "CUS")
            {
                if (!d.ImportVatAccountId.HasValue || Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=?", d.ImportVatAccountId.Value, false) == 0) throw new BusinessException(L.T("err.importAccount"));
                var sys = Convert.ToString(Db.Scalar("SELECT SystemKey FROM Accounts WHERE Id=?", d.ImportVatAccountId.Value));
                // The customs VAT account may not be one of the system VAT or inventory accounts.
                if (sys == "VAT_IN" || sys == "VAT_OUT" || sys == "INVENTORY") throw new BusinessException(L.T("err.importAccount"));
            }
        }

        /// <summary>Business rules on a party: blocked flag always; credit-limit and
        /// overdue-debt gates only for a credit sales invoice to a customer.</summary>
        void CheckPartyRules(Document d, Party p)
        {
            if (!p.IsActive) throw new BusinessException(L.T("err.partyBlocked", p.Name(L.Arabic)));
            if (d.DocType != "SI" || d.PayMode != "R" || p.Kind != "C") return;
            decimal bal = new PartyService(_s).Balance(p.Id);
            // The limit applies to balance plus this document's Total; a limit of zero or less
            // means no limit.
            if (p.CreditLimit > 0 && bal + d.Total > p.CreditLimit)
                throw new BusinessException(L.T("err.creditLimit", p.Name(L.Arabic), Money.F(p.CreditLimit), Money.F(bal), Money.F(d.Total)));
            if (p.OverdueDays > 0)
            {
                // Blocks when the oldest open sales invoice is more than OverdueDays older than
                // this document's date; with no open invoices nothing is blocked.
                DateTime? oldest = OpenInvoices(p.Id).Where(x => x.DocType == "SI").Min(x => (DateTime?)x.DocDate);
                if (oldest.HasValue && (d.DocDate.Date - oldest.Value.Date).TotalDays > p.OverdueDays)
                    throw new BusinessException(L.T("err.overdueBlock", p.Name(L.Arabic), p.OverdueDays, oldest.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>Trimmed text clipped to the column limit.</summary>
        static string Clip(string s, int n)
        {
            s = (s ?? "").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }

        void ValidateSalesFields(Document d)
        {
            bool invoice = d.DocType == "SI";
            bool quote = d.DocType == "QT" || d.DocType == "SO";
            // PO number is kept on offers only; a due date only on a credit sales invoice.
            if (!invoice) { d.CustomerPoNo = quote ? d.CustomerPoNo : null; d.DueDate = null; }
            if (invoice && d.PayMode != "R") d.DueDate = null;

            if (d.DueDate.HasValue && d.DueDate.Value.Date < d.DocDate.Date)
                throw new BusinessException(L.T("err.dueBeforeDate"));

            // Offer ride-along: sales offers only (QT/SO); stripped for other types.
            if (!quote)
            {
                d.QtAttention = d.QtPhone = d.QtEmail = d.QtSubject = null;
                d.ValidUntil = d.DeliveryDate = null;
                d.TermsSignPct = d.TermsSupplyPct = d.TermsDeliveryPct = 0;
                foreach (var ln in d.Lines) ln.LineNote = null;
            }
            else
            {
                if (d.ValidUntil.HasValue && d.ValidUntil.Value.Date < d.DocDate.Date)
                    throw new BusinessException(L.T("err.validBeforeDate"));
                if (d.DeliveryDate.HasValue && d.DeliveryDate.Value.Date < d.DocDate.Date)
                    throw new BusinessException(L.T("err.deliveryBeforeDate"));
                foreach (decimal pct in new[] { d.TermsSignPct, d.TermsSupplyPct, d.TermsDeliveryPct })
                    if (pct < 0 || pct > 100) throw new BusinessException(L.T("err.termsPct"));
                decimal tpct = d.TermsSignPct + d.TermsSupplyPct + d.TermsDeliveryPct;
                // Payment terms are either unused (all zero) or must add up to exactly 100%.
                if (tpct != 0 && tpct != 100) throw new BusinessException(L.T("err.termsTotal", Money.F(tpct)));
                string em = (d.QtEmail ?? "").Trim();
                if (em.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(em, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                    throw new BusinessException(L.T("err.emailFormat"));
            }

            // A source keeps only its OWN active-conversion owner: a cancelled
            // child releases it; a second active child is impossible.
            if (d.ConvertedFromId == null) return;

            var src = Db.Query("SELECT DocType, PartyId, Status FROM Documents WHERE Id=?"
                , r => new ConvertSourceRow<string, int?, string>(Db.S(r, "DocType"), Db.NI(r, "PartyId"), Db.S(r, "Status")), d.ConvertedFromId.Value);
            // Only a non-cancelled QT/SO can become a sales invoice, and only a PO can become a
            // purchase invoice; every other pairing is refused.
            bool ok = src.Count == 1 && src[0].St != "C" && (invoice
                ? (src[0].T == "QT" || src[0].T == "SO")
                : d.DocType == "PI" && src[0].T == "PO");
            if (!ok) throw new BusinessException(L.T("err.notConvertible"));
            if (src[0].P != null && d.PartyId != null && src[0].P != d.PartyId)
                throw new BusinessException(L.T("err.convertOtherParty"));
            // Cancelled children are ignored, so a cancelled conversion frees the source for a new
            // one.
            int convLive = Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE ConvertedFromId=? AND Id<>? AND Status<>?", d.ConvertedFromId.Value, d.Id, "C");
            if (convLive > 0) throw new BusinessException(L.T("err.alreadyConverted"));
        }

        // ===== Quotes / sales orders — sales-conversion working list =====

        /// <summary>Open offers for the conversion picker: a quote/sales order that no ACTIVE child has
        /// converted to, and that has not been cancelled. A cancelled child releases its source.
        /// Validity (if set) is enforced; SO rows carry no validity.
        /// Optionally one customer.
        /// Rows: Id, type name (localized), no, date, valid-until (date or null), party, total.</summary>
        public List<object[]> OpenQuotes(int? partyId)
        {
            bool showQt = _s.Can(Perm.DocView("QT")), showSo = _s.Can(Perm.DocView("SO"));
            // With neither permission, Demand is called to refuse access instead of returning an
            // empty list.
            if (!showQt && !showSo) _s.Demand(Perm.DocView("QT"));   // refuse, never an empty silent list

            // The argument order follows the placeholders: source status, child status, today; the
            // optional party is appended last.
            var args = new List<object> { "C", "C", DateTime.Today };
            string sql = @"SELECT d.Id, d.DocType, d.DocNo, d.DocDate, d.ValidUntil, d.Total,
   p.NameAr, p.NameEn
FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId
WHERE " + (showQt && showSo ? "(d.DocType='QT' OR d.DocType='SO')"
                            : showQt ? "d.DocType='QT'" : "d.DocType='SO'") + @" AND d.Status<>?
  AND NOT EXISTS (SELECT 1 FROM Documents c WHERE c.ConvertedFromId=d.Id AND c.Status<>?)
  AND (d.DocType='SO' OR d.ValidUntil IS NULL OR d.ValidUntil>=?)";
            if (partyId.HasValue) { sql += " AND d.PartyId=?"; args.Add(partyId.Value); }
            sql += " ORDER BY d.DocDate DESC, d.Id DESC";
            return Db.Query(sql, r => new object[] {
               Db.I(r, "Id"),
               DocType.Get(Db.S(r, "DocType")).Name(L.Arabic), Db.I(r, "DocNo"),
               Db.T(r, "DocDate"), Db.NT(r, "ValidUntil"),
               (L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn")),
               Db.D(r, "Total") }, args.ToArray());
        }

        /// <summary>The latest non-cancelled child document created from a quote/SO;
        /// 0 if none.</summary>
        public int ConvertedTo(int quoteId)
        {
            // Returns the highest Id of a live child, or 0 when there is none.
            return Db.ScalarInt("SELECT MAX(Id) FROM Documents WHERE ConvertedFromId=? AND Status<>?", quoteId, "C");
        }
    }
}
