using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;

namespace Pelralin.Core.Services
{
    public sealed partial class DocumentService
    {
        public Document NewValueCreditFrom(int invoiceId)
        {
            Document inv = Get(invoiceId);
            if (inv == null || inv.DocType != DocTypes.SI || inv.Status != "P") throw new BusinessException(L.T("err.sourceDoc"));
            Document doc = NewDraft(DocTypes.SR);
            doc.ValueOnly = true;
            doc.SalesRepId = inv.SalesRepId;
            doc.PartyId = inv.PartyId;
            doc.SourceDocId = inv.Id;
            doc.CostCenterId = inv.CostCenterId;
            doc.ProjectId = inv.ProjectId;
            // When the invoice holds no reason of its own, the reason issued for it in that tax
            // category is used instead, so the credit note carries the same zero-rated and exempt
            // reasons.
            doc.ZeroReason = inv.ZeroReason ?? IssuedReason(inv.Id, TaxCat.Zero);
            doc.ExemptReason = inv.ExemptReason ?? IssuedReason(inv.Id, TaxCat.Exempt);
            doc.WarehouseId = inv.WarehouseId;
            doc.PayMode = inv.PayMode;
            doc.CashBankId = inv.CashBankId;
            doc.PricesIncVat = inv.PricesIncVat;
            PayModeOfCopy(inv, doc);
            doc.Reference = inv.DocType + "-" + inv.DocNo;
            doc.IsAdvance = inv.IsAdvance;
            doc.NoteReason = L.T(inv.IsAdvance ? "reason.advanceRefund" : "reason.priceReduced");
            foreach (DocLine src in inv.Lines)
                doc.Lines.Add(new DocLine
                {
                    ItemId = src.ItemId, UnitId = src.UnitId, Factor = src.Factor, Qty = src.Qty,
                    UnitPrice = 0m, VatRate = src.VatRate, SourceLineId = src.Id,
                    Description = src.Description, TaxCategory = src.TaxCategory
                });
            Calculate(doc);
            return doc;
        }

        public Document NewReturnFrom(int invoiceId)
        {
            Document inv = Get(invoiceId);
            if (inv == null || (inv.DocType != DocTypes.SI && inv.DocType != DocTypes.PI) || inv.Status != "P")
                throw new BusinessException(L.T("err.sourceDoc"));
            Document doc = NewDraft(inv.DocType == DocTypes.SI ? DocTypes.SR : DocTypes.PR);
            doc.PartyId = inv.PartyId;
            doc.SourceDocId = inv.Id;
            doc.CostCenterId = inv.CostCenterId;
            doc.ProjectId = inv.ProjectId;
            doc.ZeroReason = inv.ZeroReason ?? IssuedReason(inv.Id, TaxCat.Zero);
            doc.ExemptReason = inv.ExemptReason ?? IssuedReason(inv.Id, TaxCat.Exempt);
            doc.WarehouseId = inv.WarehouseId;
            doc.PayMode = inv.PayMode;
            doc.CashBankId = inv.CashBankId;
            doc.PricesIncVat = inv.PricesIncVat;
            PayModeOfCopy(inv, doc);
            doc.VatNonRecoverable = inv.VatNonRecoverable;
            if (inv.DocType == DocTypes.PI) { doc.ImportVat = inv.ImportVat; doc.ImportVatRate = inv.ImportVatRate; }
            if (inv.DocType == DocTypes.PI) { doc.SupplierName = inv.SupplierName; doc.SupplierVatNo = inv.SupplierVatNo; }
            if (inv.DocType == DocTypes.SI) doc.SalesRepId = inv.SalesRepId;
            doc.Reference = inv.DocType + "-" + inv.DocNo;
            if (doc.DocType == DocTypes.SR) doc.NoteReason = L.T("reason.goodsReturned");
            if (doc.DocType == DocTypes.SR && inv.IsAdvance) { doc.IsAdvance = true; doc.NoteReason = L.T("reason.advanceRefund"); }
            // How much of each line and item is still returnable against this invoice.

            Dictionary<int, decimal> leftByItem = new Dictionary<int, decimal>();
            foreach (DocLine l in inv.Lines)
            {
                // Only posted quantity returns against this line count here; value-only credits
                // are left out because they move no goods.
                decimal done = Db.ScalarDec(
                    "SELECT SUM(dl.BaseQty) FROM DocLines dl INNER JOIN Documents dd ON dd.Id=dl.DocumentId WHERE dl.SourceLineId=? AND dd.Status=? AND dd.ValueOnly=?",
                    l.Id, "P", false);
                decimal left = l.BaseQty - done;
                if (l.ItemId.HasValue)
                {
                    int item = l.ItemId.Value;
                    if (!leftByItem.ContainsKey(item))
                        leftByItem[item] = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(inv.Lines, (DocLine x) => x.ItemId == item && x.ItemId.HasValue), (DocLine x) => x.BaseQty) - ReturnedOfItem(inv.Id, doc.DocType, item, 0);
                    // A line may return no more than both its own remainder and what is left of
                    // its item. For example, a line with 5 left and an item with 3 left adds 3 to
                    // the return and leaves 0 for the item's other lines.
                    left = Math.Min(left, leftByItem[item]);
                    if (left > 0) leftByItem[item] -= left;
                }
                if (left <= 0) continue;
                doc.Lines.Add(new DocLine
                {
                    ItemId = l.ItemId, UnitId = l.UnitId, Factor = l.Factor,
                    Qty = Money.R4(left / l.Factor), GrossPrice = l.GrossPrice, UnitPrice = l.UnitPrice, DiscountAmt = 0m,
                    VatRate = l.VatRate, SourceLineId = l.Id, Description = l.Description,
                    TaxCategory = l.TaxCategory
                });
            }
            Calculate(doc);
            return doc;
        }

        // ============================================================ * open amounts & allocation *

        /// <summary>The open (unsettled) amount of an invoice, including the return credits issued against it.</summary>
        public decimal OpenAmount(int invoiceId)
        {
            List<DocHeadRow<string, string, string, decimal>> h = Db.Query(
                "SELECT DocType, Status, PayMode, Total FROM Documents WHERE Id=?", (IDataRecord r) => new DocHeadRow<string, string, string, decimal>(Db.S(r, "DocType"), Db.S(r, "Status"), Db.S(r, "PayMode"), Db.D(r, "Total")), invoiceId);
            // Only posted invoices in pay mode "R" have an open amount. An invoice that is
            // missing, unposted or in another pay mode gives 0.
            if (h.Count == 0 || h[0].S != "P" || h[0].P != "R") return 0m;
            decimal settled = Db.ScalarDec("SELECT SUM(Amount) FROM Allocations WHERE InvoiceDocId=?", invoiceId);
            // Notes posted in the same pay mode against the invoice change what is still open: returns reduce it, debit notes add to it.
            decimal cashBack = Db.ScalarDec("SELECT SUM(Total) FROM Documents WHERE SourceDocId=? AND Status=? AND PayMode=? AND DocType<>'SD'", invoiceId, "P", "R");
            decimal cashDisc = Db.ScalarDec("SELECT SUM(Total) FROM Documents WHERE SourceDocId=? AND Status=? AND PayMode=? AND DocType='SD'", invoiceId, "P", "R");
            // Example: a total of 1000 with 300 allocated, a 100 return and a 50 debit note leaves
            // 1000 - 300 - 100 + 50 = 650 open.
            return h[0].Total - settled - cashBack + cashDisc;
        }

        /// <summary>The portion of a payment that is not allocated to invoices yet (unapplied advance), for the given party.</summary>
        public decimal Unallocated(int paymentId, int partyId)
        {
            Document pay = Get(paymentId);
            if (pay == null || pay.Status != "P") return 0m;
            decimal amount = 0m;
            foreach (DocLine l in pay.Lines)
                if (l.PartyId == partyId) amount += pay.DocType == DocTypes.RV ? l.Credit : l.Debit;
            return amount - Db.ScalarDec(
                "SELECT SUM(a.Amount) FROM Allocations a INNER JOIN Documents i ON i.Id=a.InvoiceDocId WHERE a.PaymentDocId=? AND i.PartyId=?",
                paymentId, partyId);
        }

        /// <summary>Open sales/purchase invoices of a party, oldest first.</summary>
        public List<DocListRow> OpenInvoices(int partyId)
        {
            List<DocListRow> all = ListAll(new DocFilter { PartyId = partyId, Status = "P" });
            List<DocListRow> out_ = all.FindAll(r => (r.DocType == DocTypes.SI || r.DocType == DocTypes.PI) && r.Open > 0);
            // Oldest first, with ties broken by number, which is the order AutoAllocate settles
            // in.
            out_.Sort((a, b) => a.DocDate != b.DocDate ? a.DocDate.CompareTo(b.DocDate) : a.DocNo.CompareTo(b.DocNo));
            return out_;
        }

        public void Allocate(int paymentId, int invoiceId, decimal amount)
        {
            Document pay = Get(paymentId);
            Document inv = Get(invoiceId);
            _s.Demand(Perm.DocCreate(pay.DocType));
            // The amount is rounded to cents before the zero check, so a positive amount that
            // rounds to 0 is refused.
            amount = Money.R2(amount);
            if (amount <= 0) throw new BusinessException(L.T("err.allocExceeds"));
            bool ok = (pay.DocType == DocTypes.RV && inv.DocType == DocTypes.SI)
                   || (pay.DocType == DocTypes.PV && inv.DocType == DocTypes.PI);
            if (!ok || !inv.PartyId.HasValue || !pay.Lines.Exists(l => l.PartyId == inv.PartyId))
                throw new BusinessException(L.T("err.allocParty"));
            Db.InTransaction(delegate
            {
                // The limits are read again inside the transaction so that the new allocation is
                // checked against allocations already committed.
                if (amount > OpenAmount(invoiceId) || amount > Unallocated(paymentId, inv.PartyId.Value))
                    throw new BusinessException(L.T("err.allocExceeds"));
                int id = Db.Insert("Allocations", new Row()
                    .Set("PaymentDocId", paymentId).Set("InvoiceDocId", invoiceId).Set("Amount", amount)
                    .Set("CreatedAt", DateTime.Now).Set("CreatedBy", _s.User.Id));
                new AuditService(Db).Log(_s.User, "allocate", "Allocation", id, pay.DocType + "#" + pay.DocNo + " -> " + inv.DocType + "#" + inv.DocNo + " " + Money.F(amount));
            });
        }

        /// <summary>Settles the oldest open invoices of each party on the payment with what is left unapplied.</summary>
        public decimal AutoAllocate(int paymentId)
        {
            Document pay = Get(paymentId);
            decimal total = 0m;
            HashSet<int> partyIds = new HashSet<int>();
            foreach (DocLine l in pay.Lines) if (l.PartyId.HasValue) partyIds.Add(l.PartyId.Value);
            foreach (int pid in partyIds)
            {
                decimal left = Unallocated(paymentId, pid);
                foreach (DocListRow inv in OpenInvoices(pid))
                {
                    if (left <= 0) break;
                    // Receipts settle only sales invoices and payments settle only purchase
                    // invoices; an invoice of the other kind is skipped, not used to stop the
                    // loop.
                    if ((pay.DocType == DocTypes.RV) != (inv.DocType == DocTypes.SI)) continue;
                    // Example: with 500 left and invoices open for 300 and 400, the first takes
                    // 300 and the second takes 200.
                    decimal take = Math.Min(left, inv.Open);
                    Allocate(paymentId, inv.Id, take);
                    left -= take;
                    total += take;
                }
            }
            return total;
        }

        public void RemoveAllocations(int paymentId)
        {
            Document pay = Get(paymentId);
            _s.Demand(Perm.DocCreate(pay.DocType));
            Db.InTransaction(delegate
            {
                // Every allocation of the payment is removed, whichever party or invoice it was
                // for.
                Db.Execute("DELETE FROM Allocations WHERE PaymentDocId=?", paymentId);
                new AuditService(Db).Log(_s.User, "delete", "Allocation", paymentId, pay.DocType + "#" + pay.DocNo);
            });
        }

        /// <summary>Allocations touching a payment or an invoice: [payment type-no, invoice type-no, amount].</summary>
        public List<string[]> AllocationsOf(int docId)
        {
            return Db.Query(
                "SELECT a.Amount, p.DocType AS PT, p.DocNo AS PN, i.DocType AS IT, i.DocNo AS INo "
                + "FROM (Allocations a INNER JOIN Documents p ON p.Id=a.PaymentDocId) INNER JOIN Documents i ON i.Id=a.InvoiceDocId "
                + "WHERE a.PaymentDocId=? OR a.InvoiceDocId=?",
                (IDataRecord r) => new[] { Db.S(r, "PT") + "-" + Db.S(r, "PN"), Db.S(r, "IT") + "-" + Db.S(r, "INo"), Money.F(Db.D(r, "Amount")) }, docId, docId);
        }
        #region Section 49: recoverable VAT evidence

        private static bool IsPurchaseDoc(string type)
        {
            return type == DocTypes.PI || type == DocTypes.PR;
        }

        // Input VAT on a purchase document that is neither an import nor marked non-recoverable.
        public static bool RecoverableVat(Document d)
        {
            return IsPurchaseDoc(d.DocType) && !IsImportDoc(d) && !d.VatNonRecoverable && d.VatTotal > 0;
        }

        // Folds Arabic-Indic (٠-٩) and Extended Arabic-Indic (۰-۹) digits to the Western 0-9 and drops whitespace;
        // letters and punctuation are kept as given.
        public static string LatinVatNo(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The marks are removed first, so a mark between digits does not stop two numbers from
            // being folded alike.
            string t = ItemService.StripMarks(s);
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsWhiteSpace(c)) continue; // "300 0000" and "3000000" are the same number
                if (c >= '\u0660' && c <= '\u0669') sb.Append((char)('0' + (c - '\u0660'))); // ٠-٩
                else if (c >= '\u06F0' && c <= '\u06F9') sb.Append((char)('0' + (c - '\u06F0'))); // ۰-۹ (Persian)
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // The key of a supplier invoice number: its LatinVatNo fold, uppercased and cut to 50 characters.
        public static string InvoiceNoKey(string no)
        {
            string k = LatinVatNo(no).ToUpperInvariant();
            // The key is folded and uppercased, so "inv-٠١" and "INV-01" give the same key.
            return k.Length > 50 ? k.Substring(0, 50) : k;
        }

        private void NormalizeEvidence(Document d)
        {
            if (!IsPurchaseDoc(d.DocType))
            {
                // Documents that are not purchases carry no supplier evidence; every field is
                // cleared so that no stale value is stored.
                d.SupplierName = d.SupplierVatNo = d.SupplierInvNo = d.SupplierInvNoKey = d.EvidenceNote = d.EvidencePayRef = d.SupplierNoteNo = "";
                d.EvidenceKind = ""; d.SupplierInvDate = d.SupplierSupplyDate = d.SupplierNoteDate = null; d.SupplierInvVat = 0m;
                return;
            }
            // A document with a party takes the supplier's name from the party card, so a typed name is cleared.
            d.SupplierName = d.PartyId.HasValue ? "" : Clip(d.SupplierName, 150);
            // Digits are folded to Western ones so the number compares the same everywhere.
            d.SupplierVatNo = LatinVatNo(d.SupplierVatNo);
            // The length is checked after folding and stripping spaces, so spaces typed into a
            // number do not count toward its 15 characters.
            if (d.SupplierVatNo.Length > 15) throw new BusinessException(L.T("err.a49.vatFormat", d.SupplierVatNo));
            d.EvidenceKind = (d.EvidenceKind ?? "").Trim().ToUpperInvariant();
            if (!EvidenceKinds.Valid(d.EvidenceKind)) throw new BusinessException(L.T("err.a49.kind"));
            d.EvidenceNote = Clip(d.EvidenceNote, 200);
            d.EvidencePayRef = Clip(d.EvidencePayRef, 100);
            d.SupplierInvVat = Money.R2(d.SupplierInvVat);
            if (d.SupplierInvVat < 0) throw new BusinessException(L.T("err.a49.invVat"));
            if (d.DocType == DocTypes.PI)
            {
                // A purchase invoice keeps the supplier's invoice number, its key and dates; the note fields are cleared.
                d.SupplierInvNo = Clip(d.SupplierInvNo, 50);
                d.SupplierInvNoKey = InvoiceNoKey(d.SupplierInvNo);
                d.SupplierInvDate = Day(d.SupplierInvDate); d.SupplierSupplyDate = Day(d.SupplierSupplyDate);
                d.SupplierNoteNo = ""; d.SupplierNoteDate = null;
            }
            else
            {
                // A purchase return keeps the supplier note's number and date; the invoice evidence fields are cleared.
                d.SupplierNoteNo = Clip(d.SupplierNoteNo, 50);
                d.SupplierNoteDate = Day(d.SupplierNoteDate);
                d.SupplierInvNo = d.SupplierInvNoKey = "";
                d.EvidenceKind = "";
                d.SupplierInvDate = d.SupplierSupplyDate = null;
                d.SupplierInvVat = 0m;
                d.EvidenceNote = d.EvidencePayRef = "";
            }
            DateTime?[] dates = { d.SupplierInvDate, d.SupplierSupplyDate, d.SupplierNoteDate };
            // Any evidence date outside the years 2000 to 2100 is refused, whichever kind of
            // document set it.
            foreach (DateTime? c in dates)
                if (c.HasValue && (c.Value.Year < 2000 || c.Value.Year > 2100))
                    throw new BusinessException(L.T("err.dateOutOfRange"));
        }

        // The date part only, so evidence dates compare by day.

        private static DateTime? Day(DateTime? d) { return d.HasValue ? (DateTime?)d.Value.Date : null; }

        private void EffectiveSupplier(Document d, out string name, out string vat)
        {
            bool fromCard;
            EffectiveSupplier(d, out name, out vat, out fromCard);
        }

        // A party's card supplies the supplier's name and, when it holds one, the VAT number; otherwise the typed fields are used.
        private void EffectiveSupplier(Document d, out string name, out string vat, out bool fromCard)
        {
            Party p = d.PartyId.HasValue ? new PartyService(_s).Get(d.PartyId.Value) : null;
            string pv = p == null ? "" : LatinVatNo(p.VatNo); // folded the same way as a typed number
            name = p != null ? p.NameAr : (d.SupplierName ?? "").Trim();
            // An empty VAT number on the card is treated as no card number, and the typed one is
            // used instead.
            fromCard = pv != "";
            vat = fromCard ? pv : LatinVatNo(d.SupplierVatNo);
        }

        // Format only; the message tells whether the number came from the party card or was typed.
        private static void CheckVatFormat(string vat, bool fromCard)
        {
            if (!ZatcaQr.ValidVatNumber(vat)) throw new BusinessException(L.T(fromCard ? "err.a49.cardVatFormat" : "err.a49.vatFormat", vat));
        }

        // The keys of the evidence still missing: VAT number, kind and date always, the invoice number for kind "T",
        // the note and payment reference for kind "O".

        public static List<string> MissingEvidence(string vat, string kind, DateTime? invDate, string invNo, string note, string payRef)
        {
            List<string> miss = new List<string>();
            if (string.IsNullOrEmpty(vat)) miss.Add("a49.miss.vat");
            if (string.IsNullOrEmpty(kind)) miss.Add("a49.miss.kind");
            if (!invDate.HasValue) miss.Add("a49.miss.date");
            if (kind == "T" && string.IsNullOrWhiteSpace(invNo)) miss.Add("a49.miss.no");
            if (kind == "O" && string.IsNullOrWhiteSpace(note)) miss.Add("a49.miss.note");
            if (kind == "O" && string.IsNullOrWhiteSpace(payRef)) miss.Add("a49.miss.payRef");
            return miss;
        }

        private static string Choices()
        {
            return L.T("a49.choices", L.T("a49.choice.enter"), L.T("a49.choice.nonRec"));
        }

        private void ValidateEvidence(Document d, bool forPosting)
        {
            // Drafts and documents that are not purchases are not checked; the evidence rules
            // apply only when a purchase is posted.
            if (!IsPurchaseDoc(d.DocType) || !forPosting) return;
            string name, vat;
            bool cardVat;
            EffectiveSupplier(d, out name, out vat, out cardVat);

            // A purchase invoice needs a supplier; when its VAT is recoverable it also needs a valid VAT number
            // and the evidence its kind calls for.
            bool recoverable = RecoverableVat(d);
            if (d.DocType == DocTypes.PI)
            {
                if (name == "") throw new BusinessException(L.T("err.a49.noSupplier"));

                // A supplier is still required when the VAT is not recoverable; only the evidence
                // is skipped.
                if (!recoverable) return; // not input VAT under section 49 — nothing to credit

                // The choice must be made by the user; the kind is never filled in silently.

                if (vat == "") throw new EvidenceMissingException(L.T("err.a49.noVatNo") + "\n" + Choices());
                CheckVatFormat(vat, cardVat);

                List<string> miss = MissingEvidence(vat, d.EvidenceKind, d.SupplierInvDate, d.SupplierInvNo, d.EvidenceNote, d.EvidencePayRef);
                if (miss.Count > 0)
                    throw new EvidenceMissingException(L.T("err.a49.missing", string.Join("، ", Array.ConvertAll(miss.ToArray(), (string k) => L.T(k)))) + "\n" + Choices());

                // The supplier's invoice may be dated neither in the future nor after the VAT period of this document.
                if (d.SupplierInvDate.Value.Date > System.DateTime.Today) throw new BusinessException(L.T("err.a49.futureDate"));
                DateTime[] p = new VatReturnService(_s).PeriodOf(d.DocDate);
                // p[1] is taken as the last day of the VAT period that holds the document date.
                if (d.SupplierInvDate.Value.Date > p[1]) throw new BusinessException(L.T("err.a49.invDateLater", Money.Dt(d.SupplierInvDate.Value), Money.Dt(p[1])));
                // The supplier's stated VAT is compared only when it is given. Example: a 3-line
                // invoice with VAT 150.03 passes against a stated 150.00, because the tolerance is
                // 0.03.
                if (d.SupplierInvVat > 0 && d.VatTotal > d.SupplierInvVat + RoundingTolerance(d)) throw new BusinessException(L.T("err.a49.overInvVat", Money.F(d.VatTotal), Money.F(d.SupplierInvVat)));
            }
            else
            {
                if (d.SupplierNoteDate.HasValue && d.SupplierNoteDate.Value.Date > DateTime.Today)
                    throw new BusinessException(L.T("err.a49.futureDate"));

                // A return against a source invoice relies on that invoice's evidence, so only the
                // future-date check applies to it.
                if (d.SourceDocId.HasValue) return;
                // A return with no source cannot be marked non-recoverable while it carries VAT
                // unless it is an import.
                if (d.VatNonRecoverable && !IsImportDoc(d) && d.VatTotal > 0) throw new BusinessException(L.T("err.a49.prNonRec"));
            
                if (!recoverable) return;
            
                // A purchase return without a source invoice carries its own supplier evidence.
            
                if (name == "" || vat == "" || string.IsNullOrWhiteSpace(d.SupplierNoteNo) || !d.SupplierNoteDate.HasValue)
                    throw new BusinessException(L.T("err.a49.prEvidence"));
                CheckVatFormat(vat, cardVat);
            }
        }

        /// <summary>Checks section 49 of a document as it would be posted — including the amounts of its lines,
        /// which may change after the document has been saved — without posting it or drawing a number.</summary>
        public void CheckEvidenceForPosting(Document d)
        {
            // The check runs on a copy that is freshly prepared and calculated, so it sees the
            // amounts as they would be posted.
            Document doc = CloneForCheck(d);
            PrepareImport(doc);
            Calculate(doc);
            NormalizeEvidence(doc);
            ValidateEvidence(doc, true);
        }

        // A copy of the document and its lines, so a check leaves the original untouched.
        private static Document CloneForCheck(Document d)
        {
            Document doc = d.CopyForCheck();
            doc.Lines = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(d.Lines, (DocLine l) => l.CopyForCheck()));
            // New lists are made so the check can change payments and advances without touching
            // the caller's lists; the items in them are shared with the original.
            doc.Payments = new List<DocPayment>(d.Payments ?? new List<DocPayment>());
            doc.Advances = new List<DocAdvance>(d.Advances ?? new List<DocAdvance>());
            return doc;
        }

        // One halala per line (at least one) for the roundings of the lines against the supplier's VAT amount.
        private static decimal RoundingTolerance(Document d)
        {
            // Example: 4 lines give a tolerance of 0.04; a document with no lines still gets 0.01.
            return 0.01m * Math.Max(1, d.Lines.Count);
        }

        /// <summary>A warning for a simplified-kind purchase invoice of a thousand or more, or null.</summary>
        public static string EvidenceWarning(Document d)
        {
            if (d.DocType != DocTypes.PI || d.EvidenceKind != "S" || !RecoverableVat(d)) return null;
            if (d.InvoiceTotal < SimplifiedB2bLimit) return null;
            return L.T("warn.a49.simplified1000", Money.F(d.InvoiceTotal));
        }

        /// <summary>The numbers of posted purchase invoices that carry the same supplier invoice, comma separated, or null.</summary>
        public string SameSupplierInvoice(Document d)
        {
            if (d.DocType != DocTypes.PI) return null;
            Document doc = CloneForCheck(d);
            PrepareImport(doc);
            Calculate(doc);
            // Only recoverable VAT is checked for duplicates, so imports and non-recoverable
            // invoices return null.
            if (!RecoverableVat(doc)) return null;
            string name, vat;
            EffectiveSupplier(d, out name, out vat);
            string key = InvoiceNoKey(d.SupplierInvNo);
            if (vat == "") return null;
            List<int> nos;
            if (key != "")
            {
                nos = Db.Query(
                    "SELECT DocNo FROM Documents WHERE DocType='PI' AND Status=? AND SupplierVatNo=? AND SupplierInvNoKey=? AND Id<>? ORDER BY DocNo",
                    (IDataRecord r) => Db.I(r, "DocNo"), "P", vat, key, d.Id);
            }
            else
            {
                // Without an invoice number the match uses the date and the VAT amount. That
                // amount is taken from a copy calculated without PrepareImport, which can differ
                // from the amount tested above.
                Document plain = CloneForCheck(d);
                Calculate(plain);
                // A match is not attempted without an invoice date or with no VAT, because there
                // would be nothing to compare.
                if (!d.SupplierInvDate.HasValue || plain.VatTotal <= 0) return null;
                nos = new List<int>();
                foreach (KeyValuePair<int, int> o in SameUnnumbered(vat, d.SupplierInvDate.Value.Date, plain.VatTotal, d.Id))
                    nos.Add(o.Key);
            }
            if (nos.Count == 0) return null;
            return string.Join(", ", nos.ConvertAll(n => n.ToString(CultureInfo.InvariantCulture)));
        }

        // Serializes the duplicate check of one supplier invoice inside the posting transaction.
        private void LockEvidence(string vat, string key)
        {
            if (Db.IsSql)
            {
                // Single quotes are doubled because the resource name is placed inside an N''
                // literal in raw SQL. The name joins the VAT number and the invoice key, so two
                // postings of the same supplier invoice wait on one lock.
                string resource = ("A49:" + vat + "/" + key).Replace("'", "''");
                // The lock belongs to the transaction, so it is released when the posting commits
                // or rolls back. A negative return code means a timeout after 30 seconds, a
                // deadlock or an error, and the posting is refused as busy.
                object rc = Db.ScalarRaw("DECLARE @r int; EXEC @r = sp_getapplock @Resource = N'" + resource + "', @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 30000; SELECT @r");
                if (rc == null || Convert.ToInt32(rc) < 0) throw new BusinessException(L.T("err.a49.busy"));
                return;
            }
            // Without application locks, rewriting one shared settings row takes a write lock on
            // it, which serializes every evidence check and not only those for one invoice. The
            // row is inserted the first time, when the update touches nothing.
            if (Db.Execute("UPDATE Settings SET SVal=SVal WHERE SKey=?", EvidenceLockKey) == 0)
                Db.Execute("INSERT INTO Settings (SKey, SVal) VALUES (?, '0')", EvidenceLockKey);
        }
        #endregion
    }
}
