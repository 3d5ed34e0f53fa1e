/*
 * Checks a document against business rules before it is saved or posted, and throws a
 * BusinessException with a localized message at the first rule it breaks. Validate is the entry
 * point. It checks the header first (date, cost centers, party, warehouses, pay mode, landed cost,
 * expiry), then each line, then hands type-specific rules to ValidateVatFields, ValidateReturn,
 * ValidateNote and other services, and checks the period lock last. Return limits come from posted
 * documents in the database, and the queries exclude the document's own Id so a re-save doesn't
 * count it twice. CancelByCreditNote and NewDebitNoteFrom both build notes from a posted SI
 * invoice: the first saves and posts at once, the second returns an editable draft.
 */
using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>قواعد الصحة — يتحقق قبل الحفظ والترحيل.</summary>
    public sealed partial class DocumentService
    {
        /// <summary>
        /// forPosting turns on the stricter checks (cost-center rules, party rules, expiry dates,
        /// sales-note rules, period lock), so a draft can be saved while still incomplete.
        /// </summary>
        private void Validate(Document d, bool forPosting)
        {
            var dt = d.Type;
            // Only the year is tested, so any date from 1 January 2000 through 31 December 2100
            // passes.
            if (d.DocDate.Year < 2000 || d.DocDate.Year > 2100)
                throw new BusinessException(L.T("err.dateOutOfRange"));
            // This runs before the empty-lines check, so the line count tested below is whatever
            // this call leaves.
            SplitReturnOfFinal(d);
            if (forPosting) new CostCenterService(_s).CheckDocument(d);     // مراكز الكلفة
            else new CostCenterService(_s).CheckExists(d);
            if (d.Lines.Count == 0) throw new BusinessException(L.T("err.emptyDoc"));
            ValidateSalesFields(d);
            if (dt.PartyKind != null)
            {
                // The party may be left empty only when the type has a pay mode, the mode is not
                // "R" and the type posts. For example, mode "C" on a posting type needs no party,
                // mode "R" does, and a non-posting type always needs one.
                bool partyRequired = !dt.HasPayMode || d.PayMode == "R" || !dt.Posts;
                if (partyRequired && d.PartyId == null)
                    throw new BusinessException(L.T("err.noParty", L.T("party." + dt.PartyKind)));
                if (d.PartyId != null)
                {
                    var p = new PartyService(_s).Get(d.PartyId.Value);
                    // A missing party and a party of the wrong kind give the same message, which
                    // names the expected kind.
                    if (p == null || p.Kind != dt.PartyKind)
                        throw new BusinessException(L.T("err.noParty", L.T("party." + dt.PartyKind)));
                    if (forPosting) CheckPartyRules(d, p);
                }
            }
            if (dt.Lines == LineKind.Items && dt.Posts && d.WarehouseId == null)
                throw new BusinessException(L.T("err.noWarehouse"));
            if (dt.Stock == StockEffect.Transfer)
            {
                if (d.ToWarehouseId == null) throw new BusinessException(L.T("err.noWarehouse"));
                // A transfer needs a separate destination warehouse. A null source with a set
                // destination is not rejected here.
                if (d.ToWarehouseId == d.WarehouseId) throw new BusinessException(L.T("err.sameWarehouse"));
            }
            // نمط الدفع: T = تحويل بنكي، M = مختلط: يُتحقق من التوزيع
            if (dt.HasPayMode && d.PayMode != "C" && d.PayMode != "R" && d.PayMode != "K" && d.PayMode != "T" && d.PayMode != "M")
                throw new BusinessException(L.T("err.payModeInvalid"));
            // Mixed-payment checks run whenever the mode is "M", even for types without
            // HasPayMode.
            if (d.PayMode == "M") ValidateMixed(d);
            // A cash/bank account is required for any pay mode except "R", or always when the type
            // has HasCashBank.
            if ((dt.HasPayMode && d.PayMode != "R") || dt.HasCashBank)
                if (d.CashBankId == null) throw new BusinessException(L.T("err.noCashBank"));
            if (d.CashBankId != null) ValidateChequeBox(d, forPosting);
            if (d.LandedCost != 0)                                           // التكاليف المضافة
            {
                // Landed cost is allowed only on PI documents and must be positive; zero skips
                // this whole block.
                if (d.DocType != "PI" || d.LandedCost < 0)
                    throw new BusinessException(L.T("err.landedCost"));
                // The landed account must exist and must not be a group account.
                if (d.LandedAccountId == null || Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=?", d.LandedAccountId.Value, false) == 0)
                    throw new BusinessException(L.T("err.landedAccount"));
                // At least one line must carry an item of type "S" for the cost to land on.
                if (!d.Lines.Any(x => x.ItemId != null && Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=? AND ItemType=?", x.ItemId.Value, "S") > 0))
                    throw new BusinessException(L.T("err.landedNoStock"));
            }
            // تاريخ الصلاحية للأصناف المتتبعة
            if (forPosting && (d.DocType == "PI" || d.DocType == "OS" || d.DocType == "AI"))
              for (int i = 0; i < d.Lines.Count; i++)
                if (d.Lines[i].ItemId != null && d.Lines[i].ExpiryDate == null &&
                    Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=? AND TrackExpiry=?", d.Lines[i].ItemId.Value, true) > 0)
                    throw new BusinessException(L.T("err.expiryRequired", i + 1));
            // n is a 1-based line number used only in error messages.
            int n = 0;
            foreach (var l in d.Lines)
            {
                n++;
                if (dt.Lines == LineKind.Items)
                {
                    if (l.ItemId == null) throw new BusinessException(L.T("err.noItem", n));
                    // For stock counts a counted quantity of zero is allowed, and continue skips
                    // the price and discount checks for that line.
                    if (dt.Stock == StockEffect.Count)          // الجرد — الكمية المعدودة لا الموجبة
                    { if (l.CountedQty < 0) throw new BusinessException(L.T("err.qtyPositive", n)); continue; }
                    if (l.Qty <= 0) throw new BusinessException(L.T("err.qtyPositive", n));
                    // LineTotal is checked only when the user typed the total directly.
                    if (l.UnitPrice < 0 || l.GrossPrice < 0 || (l.TotalEntered && l.LineTotal < 0)) throw new BusinessException(L.T("err.pricePositive", n));
                    if (l.DiscountAmt < 0 || l.NetAmount < 0) throw new BusinessException(L.T("err.discount", n));
                }
                else
                {
                    // Ledger lines need an account or a party. LineAccount below relies on this
                    // check having run first.
                    if (l.AccountId == null && l.PartyId == null) throw new BusinessException(L.T("err.noAccount", n));
                    // Exactly one side must be positive. Debit 100 with Credit 0 passes, while
                    // 100/50 and 0/0 are both rejected.
                    if (l.Debit < 0 || l.Credit < 0 || (l.Debit != 0 && l.Credit != 0) || (l.Debit == 0 && l.Credit == 0))
                        throw new BusinessException(L.T("err.lineAmount", n));
                    // RV lines may only credit and PV lines may only debit.
                    if ((d.DocType == "RV" && l.Debit != 0) || (d.DocType == "PV" && l.Credit != 0))
                        throw new BusinessException(L.T("err.lineAmount", n));
                    int accId = LineAccount(l);
                    // Manual journals and opening balances may not post to the inventory system
                    // account.
                    if (d.DocType == "JV" || d.DocType == "OB")   // قيد اليومية لا يمسّ مخزوناً
                        if (Convert.ToString(Db.Scalar("SELECT SystemKey FROM Accounts WHERE Id=?", accId)) == "INVENTORY")
                            throw new BusinessException(L.T("err.inventoryManual"));
                    // The account must exist and not be a group. The message names the account by
                    // NameAr.
                    if (Db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Id=? AND IsGroup=False", accId) == 0)
                        throw new BusinessException(L.T("err.groupAccount", Convert.ToString(Db.Scalar("SELECT NameAr FROM Accounts WHERE Id=?", accId))));
                }
            }
            if (d.DocType == "JV")                              // حقول الإقرار (قيد اليومية فقط)
                ValidateVatFields(d);
            if (d.DocType == "JV" || d.DocType == "YC" || d.DocType == "VR")
            {
                // The sums are compared as exact decimals, so even a 0.01 difference is rejected
                // and both totals are shown.
                decimal td = 0, tc = 0;
                foreach (var l in d.Lines) { td += l.Debit; tc += l.Credit; }
                if (td != tc) throw new BusinessException(L.T("err.unbalanced", Money.F(td), Money.F(tc)));
            }
            // Only returns that point to a source document get quantity limits; free returns skip
            // them.
            if (dt.IsReturn && d.SourceDocId != null) ValidateReturn(d);    // زيادة مرتجع
            new AdvanceService(_s).Check(d);                                // دفعة مسبقة
            if (forPosting && IsSalesNote(d.DocType) && TaxInvoiceService.Enabled(Db)) ValidateNote(d);
            ValidateImport(d, forPosting);                                  // استيراد
            ValidateEvidence(d, forPosting);                                // سند إثبات — on every save
            // A VR document is exempt from the period lock when VatSettlement is set, so an open
            // return can still be settled after closing.
            if (forPosting) { if (!(d.DocType == "VR" && VatSettlement)) CheckLock(d.DocDate); }   // لا يُمنع تسديد إقرار مفتوح بإقفال الفترة
        }

        // ---------------------------------------------------------------- حقول الإقرار
        private void ValidateVatFields(Document d)
        {
            // Once any line carries VAT fields, every line's debit and credit must already be
            // rounded to 2 decimals. For example, 10.005 is rejected.
            bool any = d.Lines.Any(dl => dl.VatBase != null || dl.VatBox != null);
            if (any) for (int i = 0; i < d.Lines.Count; i++)
            { var dl = d.Lines[i]; if (Money.R2(dl.Debit) != dl.Debit || Money.R2(dl.Credit) != dl.Credit) throw new BusinessException(L.T("err.lineAmount", i + 1)); }
            int vatOut = 0, vatIn = 0;
            for (int i = 0; i < d.Lines.Count; i++)
            {
                var l = d.Lines[i];
                if (l.VatBase == null && l.VatBox == null) continue;
                // vatOut == 0 marks the VAT accounts as not yet loaded, so they are looked up
                // once, at the first line that has VAT fields.
                if (vatOut == 0) { var acs = new AccountService(_s); vatOut = acs.BySystemKey("VAT_OUT").Id; vatIn = acs.BySystemKey("VAT_IN").Id; }
                // VatBase, when given, must be positive and already rounded to 2 decimals.
                if (l.VatBase != null && (l.VatBase.Value <= 0 || Money.R2(l.VatBase.Value) != l.VatBase.Value)) throw new BusinessException(L.T("err.vatBaseValue", i + 1));
                // A line posted directly to VAT_OUT or VAT_IN (not through a party) may leave
                // VatBox empty, but if set it must be 1 or 7 respectively.
                bool vatLine = l.PartyId == null && l.AccountId == vatOut;
                bool vatInLine = l.PartyId == null && l.AccountId == vatIn;
                if (vatLine || vatInLine)
                { if (l.VatBox != null && l.VatBox.Value != (vatLine ? 1 : 7)) throw new BusinessException(L.T("err.vatBoxVatLine", i + 1, vatLine ? 1 : 7)); }
                else if (l.VatBox == null || l.VatBase == null || Array.IndexOf(new[] { 3, 4, 5, 10, 11 }, l.VatBox.Value) < 0) throw new BusinessException(L.T("err.vatBoxOtherLine", i + 1));
            }
        }

        // ---------------------------------------------------------------- إشعارات المبيعات

        public static bool IsSalesNote(string docType) { return docType == "SR" || docType == "SD"; }

        /// <summary>إشعار دائن/مدين — يعود لفاتورة سليمة من النوع والعميل نفسيهما.</summary>
        private void ValidateNote(Document d)
        {
            // A sales note must reference a posted SI invoice for the same party as the note.
            if (d.SourceDocId == null) throw new BusinessException(L.T("err.noteSource"));
            var src = Db.Query("SELECT DocType, Status, PartyId FROM Documents WHERE Id=?", r => new
            { Type = Db.S(r, "DocType"), Status = Db.S(r, "Status"), Party = Db.NI(r, "PartyId") },
              d.SourceDocId.Value);
            // عميل الإشعار يساوي عميل الفاتورة
            if (src.Count == 0 || src[0].Type != "SI" || src[0].Status != "P" || src[0].Party != d.PartyId)
                throw new BusinessException(L.T("err.sourceDoc"));

            // Credit notes (SR) need every line tied to an invoice line.
            if (d.DocType == "SR")
                for (int i = 0; i < d.Lines.Count; i++)
                    if (d.Lines[i].SourceLineId == null) throw new BusinessException(L.T("err.noteLineSource", i + 1));
            // A debit note must raise the amount.
            if (d.DocType == "SD" && d.Total <= 0)
                throw new BusinessException(L.T("err.debitNoteAmount"));
            // Debit notes are refused against advance-payment invoices.
            if (d.DocType == "SD" && Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Id=? AND IsAdvance=?", d.SourceDocId.Value, true) > 0)
                throw new BusinessException(L.T("err.advNoDebit"));
            if (string.IsNullOrWhiteSpace(d.NoteReason)) throw new BusinessException(L.T("err.noteReason"));
        }

        // ---------------------------------------------------------------- إلغاء فاتورة
        /// <summary>إلغاء فاتورة مرحّلة من زر الإلغاء — يصدر إشعار مرتجع كامل ويرحّل فوراً
        /// (لا حذف ولا تعديل على فاتورة مرحّلة).</summary>
        public int CancelByCreditNote(int invoiceId, DateTime date, string reason)
        {
            // Only a posted SI invoice can be cancelled.
            var src = Get(invoiceId);
            if (src == null || src.DocType != "SI" || src.Status != "P") throw new BusinessException(L.T("err.sourceDoc"));
            // NewReturnFrom builds the lines, and an empty result means nothing is left to return.
            // The payment split is copied only when the line counts match and every note line
            // matches a source line by Id and Qty.
            var d = NewReturnFrom(invoiceId);
            if (d.Lines.Count == 0) throw new BusinessException(L.T("msg.nothingToReturn"));
            // فاتورة مختلطة + إشعار كامل لكل أسطرها = الإشعار يستنسخ التوزيع نفسه
            if (src.PayMode == "M" && d.Lines.Count == src.Lines.Count
                && d.Lines.All(l => src.Lines.Any(s => s.Id == l.SourceLineId && s.Qty == l.Qty)))
            { d.PayMode = "M"; d.Payments = src.Payments.Select(p => new DocPayment { PayMode = p.PayMode, CashBankId = p.CashBankId, Amount = p.Amount }).ToList(); }
            // The time part of the date is dropped.
            d.DocDate = date.Date;
            // The fixed cancellation reason always comes first. Any user text is trimmed and
            // appended after a dash.
            d.NoteReason = string.IsNullOrWhiteSpace(reason) ? L.T("reason.supplyCancelled") : L.T("reason.supplyCancelled") + " — " + reason.Trim();
            return SaveAndPost(d);
        }

        /// <summary>إشعار مدين يعدّل فاتورة سليمة — يستنسخ بياناتها، وتبقى القيمة مسؤولية المستخدم.</summary>
        public Document NewDebitNoteFrom(int invoiceId)
        {
            // The same posted-SI rule as in ValidateNote applies when the draft is created.
            var src = Get(invoiceId);
            if (src == null || src.DocType != "SI" || src.Status != "P") throw new BusinessException(L.T("err.sourceDoc"));
            var d = NewDraft("SD");
            d.PartyId = src.PartyId;
            d.SourceDocId = src.Id;
            d.CostCenterId = src.CostCenterId;
            d.ProjectId = src.ProjectId;
            // When the invoice has no zero or exempt reason of its own, the reason issued on it
            // ("Z"/"E") is used instead.
            d.ZeroReason = src.ZeroReason ?? IssuedReason(src.Id, "Z");
            d.ExemptReason = src.ExemptReason ?? IssuedReason(src.Id, "E");
            d.WarehouseId = src.WarehouseId;
            d.PayMode = src.PayMode;
            d.CashBankId = src.CashBankId;
            d.PricesIncVat = src.PricesIncVat;
            // This runs after PayMode and CashBankId are copied, so it works on the copied values.
            PayModeOfCopy(src, d);
            // The reference combines type and number, for example "SI-125".
            d.Reference = src.DocType + "-" + src.DocNo;
            d.SalesRepId = src.SalesRepId;
            d.NoteReason = L.T("reason.valueChanged");                   // default; editable
            return d;
        }

        /// <summary>
        /// A party line posts to the party's own account; otherwise the line's AccountId is used.
        /// </summary>
        private int LineAccount(DocLine l) => l.PartyId != null
            ? Db.ScalarInt("SELECT AccountId FROM Parties WHERE Id=?", l.PartyId.Value) : l.AccountId.Value;

        /// <summary>مرتجع يعود لفاتورة مرحّلة من النوع والطرف نفسيهما — لا يتجاوز الكميات المتبقية.</summary>
        private void ValidateReturn(Document d)
        {
            var src = Get(d.SourceDocId.Value);
            // An SR must reference an SI; any other return type must reference a PI.
            string expect = d.DocType == "SR" ? "SI" : "PI";
            if (src == null || src.DocType != expect || src.Status != "P" || src.PartyId != d.PartyId)
                throw new BusinessException(L.T("err.sourceDoc"));
            // مرتجع مبيعات على فاتورة دفعة مسبقة → دفعة مسبقة نفسها
            d.IsAdvance = d.DocType == "SR" && src.IsAdvance;
            if (d.IsAdvance) new AdvanceService(_s).CheckRefund(d, src);
            if (d.ValueOnly)                                                 // إشعار دائن قيمي — لا يمسّ المخزون ولا يُحسم من كميات الفاتورة
            {
                if (d.Total <= 0) throw new BusinessException(L.T("err.valueCreditAmount"));
                // prev adds Total and Prepaid of the other posted SR notes on the same invoice.
                // For example, with an invoice total of 1000 and prev of 300+100, a new note for
                // 700 fails and the message offers 600.
                decimal prev = Db.ScalarDec("SELECT SUM(Total) FROM Documents WHERE SourceDocId=? AND DocType='SR' AND Status=? AND Id<>?", src.Id, "P", d.Id)
                             + Db.ScalarDec("SELECT SUM(Prepaid) FROM Documents WHERE SourceDocId=? AND DocType='SR' AND Status=? AND Id<>?", src.Id, "P", d.Id);
                if (prev + d.InvoiceTotal > src.InvoiceTotal)
                    throw new BusinessException(L.T("err.valueCreditExceeds", Money.F(d.InvoiceTotal), Money.F(src.InvoiceTotal - prev)));
            }
            int n = 0;
            foreach (var l in d.Lines)
            {
                n++;
                // Lines without a source line are checked at item level below.
                if (l.SourceLineId == null) continue;
                var sl = src.Lines.Find(x => x.Id == l.SourceLineId.Value);
                if (sl == null || sl.ItemId != l.ItemId) throw new BusinessException(L.T("err.sourceDoc"));
                if (d.ValueOnly)                                              // الكمية لا تُحسم، الحدّ = كمية الأصل
                { if (l.Qty * l.Factor > sl.BaseQty) throw new BusinessException(L.T("err.returnExceeds", n, Money.Q(l.Qty * l.Factor), Money.Q(sl.BaseQty))); continue; }
                // prev counts base quantity from other posted documents of any type that point to
                // this source line, excluding value notes.
                decimal prev = Db.ScalarDec("SELECT SUM(dl.BaseQty) FROM DocLines dl INNER JOIN Documents dd ON dd.Id=dl.DocumentId WHERE dl.SourceLineId=? AND dd.Status=? AND dd.Id<>? AND dd.ValueOnly=?", sl.Id, "P", d.Id, false);
                decimal max = sl.BaseQty - prev;
                // The requested quantity is rounded to 4 decimals before it is compared with what
                // remains.
                if (Money.R4(l.Qty * l.Factor) > max) throw new BusinessException(L.T("err.returnExceeds", n, Money.Q(l.Qty * l.Factor), Money.Q(max)));
            }
            // الكمية على مستوى الصنف لا السطر — ويُسمح بكمية بلا أصل مقابل (عند وجود الصنف على الفاتورة)
            foreach (var g in d.Lines.Select((l, i) => new { l, n = i + 1 }).Where(z => z.l.ItemId != null).GroupBy(z => z.l.ItemId.Value))
            {
                // n0 is the first line number of the item's group, used in messages.
                int itemId = g.Key; int n0 = g.First().n;
                decimal srcQty = src.Lines.Where(x => x.ItemId == itemId).Sum(x => x.BaseQty);
                Func<string> itemName = () => Convert.ToString(Db.Scalar("SELECT NameAr FROM Items WHERE Id=?", itemId));
                // Lines without a source line are allowed only if the item appears on the invoice.
                if (g.Any(z => z.l.SourceLineId == null) && srcQty <= 0)
                    throw new BusinessException(L.T("err.returnItemNotOnSource", n0, itemName()));
                decimal retQty = g.Sum(z => Money.R4(z.l.Qty * z.l.Factor));
                if (d.ValueOnly)
                { if (retQty > srcQty) throw new BusinessException(L.T("err.returnItemExceeds", n0, itemName(), Money.Q(retQty), Money.Q(srcQty))); continue; }
                // Only posted returns of the same type and without ValueOnly count as already
                // returned.
                decimal remaining = srcQty - ReturnedOfItem(src.Id, d.DocType, itemId, d.Id);
                // Each line adds a tolerance of 0.00005 × max(1, Factor). Lines with factors 1 and
                // 12 allow 0.00005 + 0.0006 = 0.00065 over the remaining quantity.
                decimal max = remaining + g.Sum(z => 0.00005m * Math.Max(1m, z.l.Factor));   // هامش تقريب/تعديل صاعد واحد لكل سطر

                // The message shows the remaining quantity clamped at zero.
                if (retQty > max) throw new BusinessException(L.T("err.returnItemExceeds", n0, itemName(), Money.Q(retQty), Money.Q(Math.Max(0, remaining))));
            }
        }

        /// <summary>ما أُرجع من صنف في مرتجعات فاتورة مرحّلة — الإشعارات القيمية لا تُحتسب.</summary>
        private decimal ReturnedOfItem(int sourceId, string returnType, int itemId, int exceptDocId) =>
            Db.ScalarDec(@"SELECT SUM(dl.BaseQty) FROM DocLines dl INNER JOIN Documents dd ON dd.Id=dl.DocumentId
                           WHERE dd.SourceDocId=? AND dd.DocType=? AND dd.Status=? AND dd.Id<>? AND dd.ValueOnly=? AND dl.ItemId=?",
                         sourceId, returnType, "P", exceptDocId, false, itemId);

        /// <summary>
        /// Dates on or before the lock date are rejected: a document dated on the lock day fails
        /// and the next day passes. Both dates are shown in invariant yyyy-MM-dd format.
        /// </summary>
        private void CheckLock(DateTime date)
        {
            var ci = CompanyService.Load(Db);
            if (ci.LockDate != null && date.Date <= ci.LockDate.Value.Date)
                throw new BusinessException(L.T("err.periodLocked", ci.LockDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        }
    }
}
