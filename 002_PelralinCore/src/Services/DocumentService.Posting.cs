/*
 * Posts, cancels and copies business documents. Post claims a draft by switching its status from D
 * to P, attaches it to the caller's open shift, numbers it, locks the touched items through
 * LockForPosting, validates, and then runs the posting engine and the tax-invoice, label and
 * VAT-period hooks. Cancel either flips a non-posting document to C, or writes mirror journal and
 * stock rows for a posted one and then checks the balance with AssertBalanced. CopyToNewDraft
 * builds a new draft from an existing document, and ConvertOrder uses it to turn quotations and
 * orders into invoices.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
namespace Pelralin.Core.Services
{
    /// <summary>Save (header + lines in one transaction) → Calculate → Validate → Post (draft #, stock, journal).</summary>
    public sealed partial class DocumentService
    {
        public void Post(int id)
        {
            // The header read here is used only for the checks before the transaction; the
            // document is read again at step 57 once its status and number have changed.
            var dHead = Get(id);
            if (dHead == null) throw new BusinessException(L.T("err.notPosted"));
            var type = dHead.Type;
            // ?vat=settle is honoured only inside VatReturnService.Post. No other entry point may pass it.
            if (dHead.DocType == "VR" && !VatSettlement)
                throw new BusinessException(L.T("err.vrSystemOnly"));

            // The permission check is skipped when SystemPosting is set; the document-type check
            // below it still runs either way.
            if (!SystemPosting) _s.Demand(Perm.DocPost(dHead.DocType));

            // Only drafts get the owner check. A document in any other status fails later, when
            // the status claim updates no row.
            if (dHead.IsDraft) EditionModules.EditionRegistry.CheckDraftOwner(Db, id, null, Caller);

            // Also enforce the type's own permission.
            ActivityService.RequireDocType(Db, dHead.DocType);

            // Types whose Posts flag is false, such as quotations and orders, which Cancel handles
            // separately, can never reach the posting engine.
            if (!type.Posts) throw new BusinessException(L.T("err.notReturnable"));

            Db.InTransaction(() =>
            {
                // Atomic claim first — concurrent posts can't both pass.
                var postedAt = DateTime.Now;
                // Drops the sub-second ticks, so 10:15:30.734 becomes 10:15:30.000. PostedAt and
                // the time passed to TaxInvoiceService.Issue are then the same whole-second value.
                postedAt = postedAt.AddTicks(-(postedAt.Ticks % TimeSpan.TicksPerSecond));
                // The WHERE Status='D' condition means that only the first of two concurrent calls
                // updates one row. The second gets 0 and throws before it numbers or posts
                // anything.
                if (Db.Execute("UPDATE Documents SET Status=?, PostedAt=?, PostedBy=?, PostedDevice=? WHERE Id=? AND Status=?",
                        "P", postedAt, _s.User.Id, Db.DeviceName,
                        id, "D") != 1)
                    throw new BusinessException(L.T("err.alreadyPosted"));

                // A posted invoice/return/receipt/payment always belongs to the open shift.
                if (Db.Execute("UPDATE CashierShifts SET Status=Status WHERE UserId=? AND Device=? AND Status=?",
                        _s.User.Id, Db.DeviceName, "O") > 0)
                {
                    // The row lock keeps a concurrent shift close blocked until this transaction ends.
                    var open = Db.Query("SELECT Id FROM CashierShifts WHERE UserId=? AND Device=? AND Status=? ORDER BY Id DESC",
                        r => Db.I(r, "Id"), _s.User.Id, Db.DeviceName, "O");
                    // Because of ORDER BY Id DESC, open[0] is the newest open shift when more than
                    // one matches. With no open shift, ShiftId is left untouched.
                    if (open.Count > 0)
                        Db.Execute("UPDATE Documents SET ShiftId=? WHERE Id=?", open[0], id);
                }

                // A DocNo of zero or less means the draft was never numbered. It is numbered only
                // after the claim succeeds, so a rejected concurrent post never asks NextNumber
                // for a number.
                if (dHead.DocNo <= 0)
                    Db.Execute("UPDATE Documents SET DocNo=? WHERE Id=?", NextNumber(dHead.DocType), id);

                // The document is read again so that the object posted carries the new status,
                // number and ShiftId written above.
                var d = Get(id);
                // The component map returned here is the same one handed to PostingEngine, so the
                // components locked are the ones posted. For document types other than SI and SR
                // it is empty.
                var comps = LockForPosting(d);
                // The analytics flag is set on the reloaded object, because that is the one passed
                // to validation and the engine.
                if (_carriesAnalyticsDocId == id) d.CarriesAnalytics = true;

                // Validation runs after numbering and locking, so it sees the final number and the
                // items can no longer change under it.
                Validate(d, true);

                // armed only, detect-and-warn only (PostEvidence)
                var dupPi = PostEvidence(d, id);

                StampTaxReasons(d);

                EditionModules.EditionRegistry.BeforePost(Db, d, Caller);

                new PostingEngine(_s, d) { Components = comps }.Run();

                // A cheque receipt/payment stays open until the bank settles it.
                if (d.CashBankId != null && (d.DocType == "RV" || d.DocType == "PV")
                    && CashBankKind.IsCheque(Convert.ToString(Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", d.CashBankId.Value))))
                    Db.Execute("UPDATE Documents SET ChequeState=? WHERE Id=?", "O", id);

                // The issued invoice returned here is passed straight to the Zatca issuer, so the
                // two stay tied to the same posting.
                var inv = TaxInvoiceService.Issue(Db, d, postedAt);
                Zatca.ZatcaIssuer.Issue(Db, d, inv);
                PrintLabels.WriteAtPosting(Db, d, _s.User);
                // The VAT period is touched by the document date. Cancel touches it by the cancel
                // date instead.
                VatReturnService.TouchPeriod(Db, d, d.DocDate);
                // Fail throws only when FailurePoint equals "afterPosting". It sits after every
                // posting write and before the audit entries.
                Fail("afterPosting");
                // The audit text reads, for example, "SI #105 total=" followed by the formatted
                // total.
                new AuditService(Db).Log(_s.User, "post", "Document", id, d.DocType + " #" + d.DocNo + " total=" + Money.F(d.Total));
                if (dupPi != null) new AuditService(Db).Log(_s.User, "a49.duplicate", "Document", id,
                    d.DocType + " #" + d.DocNo + " key=" + d.SupplierVatNo + "/" + d.SupplierInvNoKey
                    + " also on PI " + dupPi + " vat=" + Money.F(d.VatTotal) + " cap=" + Money.F(d.SupplierInvVat));
            });
        }

        /// <summary>Locks the items touched by this document (with their components on sales and sales returns,
        /// and the source invoice's items on a sales return) so concurrent postings serialize.</summary>
        private Dictionary<int, List<KeyValuePair<int, decimal>>> LockForPosting(Document d)
        {
            // Lock the source row first.
            if (d.SourceDocId != null)
                Db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=?", d.SourceDocId.Value);
            // Advance locks are taken after the source row and before the item locks. Cancel takes
            // its item locks through the same LockItems call.
            new Services.AdvanceService(_s).Lock(d);
            // Item ids may repeat when several lines use one item. Only the component lookup below
            // gets a distinct list.
            var itemIds = d.Lines.Where(l => l.ItemId != null).Select(l => l.ItemId.Value).ToList();
            var comps = new Dictionary<int, List<KeyValuePair<int, decimal>>>();
            if (d.DocType == "SI" || d.DocType == "SR")
            {
                // Components are looked up only for sales and sales returns. Their item ids are
                // added to the lock list because stock moves on them as well.
                comps = EditionModules.EditionRegistry.Components(Db, itemIds.Distinct().ToList());
                foreach (var kv in comps) itemIds.AddRange(kv.Value.Select(x => x.Key));
            }
            // A sales return also locks every item the source document moved in stock, even items
            // that are not on the return's own lines.
            if (d.DocType == "SR" && d.SourceDocId != null)
                itemIds.AddRange(Db.Query("SELECT DISTINCT ItemId FROM StockMoves WHERE DocumentId=?",
                    r => Db.I(r, "ItemId"), d.SourceDocId.Value));
            new InventoryService(_s).LockItems(itemIds);
            return comps;
        }

        /// <summary>
        /// This is a no-op unless the FailurePoint value equals the given point name; then it
        /// throws InvalidOperationException.
        /// </summary>
        internal static void Fail(string point) { if (FailurePoint == point) throw new InvalidOperationException("Injected failure at " + point); }

        // Journal + movement rows already exist: reversing rows are written, so the doc total stays provable.
        public void Cancel(int id, DateTime cancelDate, string reason)
        {
            var d = Get(id); var type = d.Type;
            if (d.DocType == "VR" && !VatSettlement) throw new BusinessException(L.T("err.vrSystemOnly"));
            // Posting types need the cancel permission. Non-posting types such as quotations only
            // need the create permission of their type.
            if (!SystemPosting) _s.Demand(type.Posts ? Perm.DocCancel(d.DocType) : Perm.DocCreate(d.DocType));
            // A document already cancelled is rejected before either branch runs.
            if (d.Status == "C") throw new BusinessException(L.T("err.notPosted"));
            // Non-posting types have no journal or stock rows, so cancelling them is only a status
            // change.
            if (!type.Posts)
            {
                Db.InTransaction(() =>
                {
                    // Lock the parent first, so a concurrent copy can't link onto an order being cancelled here.
                    if (d.DocType == "QT" || d.DocType == "SO")
                    {
                        // This no-op update locks the quotation or order row before the conversion
                        // check, so the check and the status change see the same state.
                        Db.Execute("UPDATE Documents SET ModifiedAt=ModifiedAt WHERE Id=?", id);
                        if (ConvertedTo(id) > 0) throw new BusinessException(L.T("err.quoteConverted"));
                    }
                    // Unlike the posted branch, this update has no status condition, so a draft
                    // quotation can be cancelled too.
                    Db.Execute("UPDATE Documents SET Status=?, CancelledAt=?, CancelledBy=?, CancelDate=?, CancelReason=? WHERE Id=?",
                        "C", DateTime.Now, _s.User.Id, cancelDate.Date, reason ?? "", id);
                    new AuditService(Db).Log(_s.User, "cancel", "Document", id, d.DocType + " #" + d.DocNo);
                });
                return;
            }

            // From here on only posted documents qualify; drafts of posting types are rejected.
            if (d.Status != "P") throw new BusinessException(L.T("err.notPosted"));

            // An issued sales invoice is fiscal evidence: it cannot be cancelled — only a credit note (VAT rule).
            if (TaxInvoiceService.IsIssuedType(d.DocType) && TaxInvoiceService.Get(Db, id) != null)
                throw new BusinessException(L.T(d.DocType == "SI" ? "err.issuedNoCancel" : "err.issuedNoteNoCancel"));
            // States C and B block the cancel. O, an uncleared cheque, is allowed and cleared at
            // step 220.
            if (d.ChequeState == "C" || d.ChequeState == "B")
                throw new BusinessException(L.T("err.chequeSettled"));
            // Only the date parts are compared, so a cancel on the document's own day is accepted
            // and an earlier day is refused.
            if (cancelDate.Date < d.DocDate.Date) throw new BusinessException(L.T("err.cancelDate"));
            // The period-lock check is skipped only for a VAT return cancelled under
            // VatSettlement.
            if (!(d.DocType == "VR" && VatSettlement)) CheckLock(cancelDate);

            // These checks run before any lock is held, so they fail fast. They are repeated
            // inside the transaction after the status row is claimed.
            if (Db.ScalarInt("SELECT COUNT(*) FROM Allocations WHERE InvoiceDocId=? OR PaymentDocId=?", id, id) > 0)
                throw new BusinessException(L.T("err.hasAllocations"));
            if (d.DocType == "SI" || d.DocType == "PI")
            {
                if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE SourceDocId=? AND Status=?", id, "P") > 0)
                    throw new BusinessException(L.T("err.hasReturns"));
            }
            // An advance already used by a posted document can't be cancelled.
            if (d.IsAdvance && AdvanceUsed(id)) throw new BusinessException(L.T("err.advUsed"));

            // Runs outside the transaction; CommissionCancel is passed through unchanged.
            CommissionService.CheckCancel(Db, id, CommissionCancel);

            Db.InTransaction(() =>
            {
                // The Status='P' condition makes a second concurrent cancel update no row and
                // throw.
                if (Db.Execute("UPDATE Documents SET Status=?, CancelledAt=?, CancelledBy=?, CancelDate=?, CancelReason=? WHERE Id=? AND Status=?",
                        "C", DateTime.Now, _s.User.Id, cancelDate.Date, reason ?? "",
                        id, "P") != 1)
                    throw new BusinessException(L.T("err.notPosted"));
                CommissionService.MarkCancelled(Db, id, _s.User.Id);

                // Re-check now that the row lock is held — the counts above ran before it.
                if (Db.ScalarInt("SELECT COUNT(*) FROM Allocations WHERE InvoiceDocId=? OR PaymentDocId=?", id, id) > 0)
                    throw new BusinessException(L.T("err.hasAllocations"));
                if (d.DocType == "SI" || d.DocType == "PI")
                    if (Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE SourceDocId=? AND Status=?", id, "P") > 0)
                        throw new BusinessException(L.T("err.hasReturns"));
                if (d.IsAdvance && AdvanceUsed(id)) throw new BusinessException(L.T("err.advUsed"));

                // Reverse every non-reversal entry.
                var origLines = Db.Query("SELECT * FROM JournalEntries WHERE DocumentId=? AND IsReversal=False ORDER BY LineNum",
                    r => new { Acc = Db.I(r, "AccountId"), Party = Db.NI(r, "PartyId"),
                               Dr = Db.D(r, "Debit"), Cr = Db.D(r, "Credit"), Desc = Db.S(r, "Description"), Ln = Db.I(r, "LineNum"),
                               Cc = Db.NI(r, "CostCenterId"), Pj = Db.NI(r, "ProjectId"), Ab = Db.S(r, "AllocBasis") }, id);
                // Each mirror row swaps Debit and Credit and keeps the LineNum: Dr 100 / Cr 0
                // becomes Dr 0 / Cr 100, dated on the cancel date. Every account then nets to
                // zero.
                foreach (var e in origLines)
                    Db.Insert("JournalEntries", new Row().Set("DocumentId", id).Set("EntryDate", cancelDate.Date).Set("AccountId", e.Acc)
                        .Set("PartyId", Db.N(e.Party)).Set("Debit", e.Cr).Set("Credit", e.Dr)
                        .Set("Description", L.T("lbl.reversalOf") + " " + e.Desc).Set("IsReversal", true).Set("LineNum", e.Ln)
                        .Set("CostCenterId", Db.N(e.Cc)).Set("ProjectId", Db.N(e.Pj)).Set("AllocBasis", e.Ab ?? ""));

                // Reverse stock: variance-only rows first, then outgoing moves by size, then incoming moves.
                var origMoves = Db.Query("SELECT * FROM StockMoves WHERE DocumentId=? AND IsReversal=False ORDER BY Id",
                    r => new { Line = Db.NI(r, "LineId"), Item = Db.I(r, "ItemId"), Wh = Db.I(r, "WarehouseId"),
                               In = Db.D(r, "QtyIn"), Out = Db.D(r, "QtyOut"), Cost = Db.D(r, "UnitCost"), Amt = Db.D(r, "CostAmount") }, id);
                // Sort key 0 goes to variance-only moves, where both quantities are 0, and key 1
                // to the rest. Within a key, larger Out comes first, so incoming moves (Out 0)
                // follow all outgoing ones. Example: Out 5, In 3, variance, Out 2 is ordered
                // variance, Out 5, Out 2, In 3.
                origMoves.Sort((a, b) =>
                {
                    int ia = (a.In == 0 && a.Out == 0) ? 0 : 1, ib = (b.In == 0 && b.Out == 0) ? 0 : 1;
                    return ia == ib ? b.Out.CompareTo(a.Out) : ia.CompareTo(ib);
                });
                var svc = new InventoryService(_s);
                // The items are locked before any reversal, in the same way posting locks them.
                svc.LockItems(origMoves.Select(m => m.Item));   // same locks as posting
                foreach (var m in origMoves)
                {
                    // Each move is sent by shape: zero quantities go to variance, an Out greater
                    // than 0 to ReverseOut, and everything else to ReverseIn.
                    if (m.Out == 0 && m.In == 0) svc.ReverseVariance(id, cancelDate.Date, m.Item, m.Wh, m.Amt);
                    else if (m.Out > 0) svc.ReverseOut(id, m.Line, cancelDate.Date, m.Item, m.Wh, m.Out, m.Cost, m.Amt);
                    else svc.ReverseIn(id, m.Line, cancelDate.Date, m.Item, m.Wh, m.In, m.Cost, m.Amt);
                }
                // Any cost variance from the reversal → balanced extra journal
                var variance = svc.TakeVariance();
                // A positive variance debits COGS and credits INVENTORY; a negative one does the
                // opposite. For example, 12.50 gives Dr COGS 12.50 / Cr Inventory 12.50, and -4
                // gives Dr Inventory 4 / Cr COGS 4.
                if (variance != 0)
                {
                    var acc = new AccountService(_s);
                    int cogs = acc.BySystemKey("COGS").Id, inv = acc.BySystemKey("INVENTORY").Id;
                    // The mirror rows reuse the original line numbers, so MAX is still the highest
                    // original line. The two variance rows take the next two numbers.
                    int nextLn = Db.ScalarInt("SELECT MAX(LineNum) FROM JournalEntries WHERE DocumentId=?", id);
                    Db.Insert("JournalEntries", new Row().Set("DocumentId", id).Set("EntryDate", cancelDate.Date).Set("AccountId", variance > 0 ? cogs : inv)
                        .Set("Debit", Math.Abs(variance)).Set("Credit", 0m).Set("Description", L.T("lbl.costVariance")).Set("IsReversal", true).Set("LineNum", nextLn + 1));
                    Db.Insert("JournalEntries", new Row().Set("DocumentId", id).Set("EntryDate", cancelDate.Date).Set("AccountId", variance > 0 ? inv : cogs)
                        .Set("Debit", 0m).Set("Credit", Math.Abs(variance)).Set("Description", L.T("lbl.costVariance")).Set("IsReversal", true).Set("LineNum", nextLn + 2));
                }
                // Cheques settled by this document go back to open.
                Db.Execute("UPDATE Documents SET ChequeState=?, ChequeSettleDocId=NULL WHERE ChequeSettleDocId=?", "O", id);

                FixedAssetService.OnJournalCancelled(Db, id);

                // The document's own cheque state is cleared when it is O; the C and B states were
                // refused earlier.
                if (d.ChequeState == "O")
                    Db.Execute("UPDATE Documents SET ChequeState=NULL WHERE Id=?", id);
                // The sum covers original, mirror and variance rows together. The mirrors and the
                // variance pair each balance, so this fails only if the original entries did not.
                AssertBalanced(id);
                VatReturnService.TouchPeriod(Db, d, cancelDate.Date);
                // The injected failure point sits after every cancel write and before the audit
                // entry.
                Fail("afterCancel");
                new AuditService(Db).Log(_s.User, "cancel", "Document", id, d.DocType + " #" + d.DocNo + " reason=" + (reason ?? ""));
            });
        }

        /// <summary>A sales return splits its credit between prepaid and remaining total in the same ratio as
        /// its source invoice. Without a prepaid share on the source, the whole credit stays in Total.</summary>
        private void SplitReturnOfFinal(Document d)
        {
            // Only sales returns that have a source invoice are split; other documents are left
            // unchanged.
            if (d.DocType != "SR" || d.SourceDocId == null) return;
            var src = Db.Query("SELECT Total, Prepaid FROM Documents WHERE Id=?",
                r => new[] { Db.D(r, "Total"), Db.D(r, "Prepaid") }, d.SourceDocId.Value);
            var creditTotal = d.Total + d.Prepaid;               // what settles the invoice net
            // With no source row, no prepaid share, or a zero base, the whole credit moves into
            // Total. This also avoids dividing by zero below.
            if (src.Count == 0 || src[0][1] == 0 || src[0][0] + src[0][1] == 0)
            {
                d.Prepaid = 0;                                    // final invoice → the whole credit stays as refund / AR
                d.Total = creditTotal;
                return;
            }
            // Ratio from the source's own base.
            d.Prepaid = Money.R2(creditTotal * src[0][1] / (src[0][0] + src[0][1]));   // pre-paid share of the credit
            d.Total = creditTotal - d.Prepaid;
        }

        /// <summary>
        /// Only links from posted documents count; drafts and cancelled documents that reference
        /// the advance do not block a cancel.
        /// </summary>
        private bool AdvanceUsed(int advanceDocId) =>
            Db.ScalarInt("SELECT COUNT(*) FROM DocAdvances a INNER JOIN Documents x ON x.Id=a.DocumentId WHERE a.AdvanceDocId=? AND x.Status=?",
                advanceDocId, "P") > 0;

        /// <summary>
        /// The check compares the sums over every row of the document, originals and reversals
        /// alike. Both sums go into the error message.
        /// </summary>
        internal void AssertBalanced(int docId)
        {
            var dr = Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE DocumentId=?", docId);
            var cr = Db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE DocumentId=?", docId);
            if (dr != cr) throw new BusinessException(L.T("err.unbalanced", Money.F(dr), Money.F(cr)));
        }

        /// <summary>Deep-copies a document's header + lines into a fresh draft of the target type.</summary>
        public Document CopyToNewDraft(int id, string targetType)
        {
            var src = Get(id);
            // With a null targetType, the copy has the source's own type.
            var d = NewDraft(targetType ?? src.DocType);
            d.PartyId = src.PartyId;
            // When the source has no warehouse, the draft's default warehouse is kept.
            d.WarehouseId = src.WarehouseId ?? d.WarehouseId;
            d.ToWarehouseId = src.ToWarehouseId;
            // An empty source pay mode becomes "C". Types without a pay mode get null, and
            // PayModeOfCopy then adjusts the rest for types that have one.
            d.PayMode = d.Type.HasPayMode ? (src.PayMode == "" ? "C" : src.PayMode) : null;
            d.CashBankId = src.CashBankId ?? d.CashBankId;
            if (d.Type.HasPayMode) PayModeOfCopy(src, d);
            d.Reference = src.Reference;
            d.Notes = src.Notes;
            d.PricesIncVat = src.PricesIncVat;
            d.VatNonRecoverable = src.VatNonRecoverable;
            d.CostCenterId = src.CostCenterId;
            d.ProjectId = src.ProjectId;
            d.ZeroReason = src.ZeroReason;
            d.ExemptReason = src.ExemptReason;
            // The sales rep is copied only when both types carry a rep and the rep is still
            // active.
            if (SalesRepService.HasRep(d.DocType) && SalesRepService.HasRep(src.DocType) && src.SalesRepId != null
                && Db.ScalarInt("SELECT COUNT(*) FROM SalesReps WHERE Id=? AND IsActive=?", src.SalesRepId.Value, true) > 0)
                d.SalesRepId = src.SalesRepId;
            // Only a sales-invoice copy keeps the advance flag.
            d.IsAdvance = src.IsAdvance && d.DocType == "SI";
            // Quotation/order fields carry only across the quotation↔order boundary.
            // ValidUntil is re-based to the new draft's date.
            bool srcQtOrd = src.DocType == "QT" || src.DocType == "SO",
                 dstQtOrd = d.DocType == "QT" || d.DocType == "SO";
            if (srcQtOrd && dstQtOrd)
            {
                d.QtAttention = src.QtAttention; d.QtPhone = src.QtPhone; d.QtEmail = src.QtEmail; d.QtSubject = src.QtSubject;
                d.CustomerPoNo = src.CustomerPoNo;
                d.TermsSignPct = src.TermsSignPct; d.TermsSupplyPct = src.TermsSupplyPct; d.TermsDeliveryPct = src.TermsDeliveryPct;
                // The source's validity span is kept from the new draft's date, with a minimum of
                // 1 day. A span of 14 days stays 14 days, and 0 or a negative span becomes 1.
                if (src.ValidUntil != null && d.DocType == "QT")
                    d.ValidUntil = d.DocDate.AddDays(Math.Max(1, (src.ValidUntil.Value.Date - src.DocDate.Date).Days));
            }
            // A quotation's or order's customer PO carries onto the sales invoice.
            if (srcQtOrd && d.DocType == "SI") d.CustomerPoNo = src.CustomerPoNo;
            // Supplier name and VAT number carry between any two purchase types; the other
            // supplier evidence is limited below.
            bool srcPur = IsPurchaseDoc(src.DocType), dstPur = IsPurchaseDoc(d.DocType);
            if (srcPur && dstPur) { d.SupplierName = src.SupplierName; d.SupplierVatNo = src.SupplierVatNo;
                // The evidence kind carries only onto the same document type.
                if (d.DocType == src.DocType) d.EvidenceKind = src.EvidenceKind;
                // Supplier invoice evidence carries only when re-issuing a cancelled source of the same type.
                if (src.Status == "C" && d.DocType == src.DocType)
                { d.SupplierInvNo = src.SupplierInvNo; d.SupplierInvDate = src.SupplierInvDate; d.SupplierSupplyDate = src.SupplierSupplyDate; d.SupplierInvVat = src.SupplierInvVat; d.EvidenceNote = src.EvidenceNote; d.EvidencePayRef = src.EvidencePayRef; d.SupplierNoteNo = src.SupplierNoteNo; d.SupplierNoteDate = src.SupplierNoteDate; }
            }
            // The import VAT flag and rate always carry between purchase invoices. The customs
            // amounts and dates carry only from a cancelled source.
            if (d.DocType == "PI" && src.DocType == "PI")   // the import block is purchase-invoice only
            {
                d.ImportVat = src.ImportVat; d.ImportVatRate = src.ImportVatRate;
                if (src.Status == "C")           // a re-issue of a cancelled source keeps its customs details
                { d.ImportVatBase = src.ImportVatBase; d.ImportVatAmount = src.ImportVatAmount; d.CustomsDeclNo = src.CustomsDeclNo; d.CustomsDeclDate = src.CustomsDeclDate; d.ImportVatAccountId = src.ImportVatAccountId; d.CustomsPaidDate = src.CustomsPaidDate; }
            }
            // Every line is rebuilt as a new DocLine. Line notes survive only into quotations and
            // orders, and the VAT base and box only into JV documents.
            foreach (var l in src.Lines) d.Lines.Add(new DocLine
            { ItemId = l.ItemId, UnitId = l.UnitId, Factor = l.Factor, Qty = l.Qty, GrossPrice = l.GrossPrice, UnitPrice = l.UnitPrice,
              DiscountAmt = l.DiscountAmt, VatRate = l.VatRate, AccountId = l.AccountId, PartyId = l.PartyId, Debit = l.Debit, Credit = l.Credit,
              Description = l.Description, CountedQty = l.CountedQty,
              PriceEntry = l.PriceEntry, LineTotal = l.LineTotal, TaxCategory = l.TaxCategory,
              CostCenterId = l.CostCenterId, ProjectId = l.ProjectId, LineNote = dstQtOrd ? l.LineNote : null,
              VatBase = d.DocType == "JV" ? l.VatBase : (decimal?)null,
              VatBox = d.DocType == "JV" ? l.VatBox : (int?)null });
            // Totals are computed again from the copied lines, under the new type's rules.
            Calculate(d);
            return d;
        }

        /// <summary>Quotation or sales order → sales invoice, purchase order → purchase invoice.
        /// A quotation converts once and a sales order converts once — the link is what stops
        /// the accidental double invoice.</summary>
        public Document ConvertOrder(int id)
        {
            var src = Get(id);
            // Because && binds tighter than ||, this rejects any type other than QT, SO or PO, and
            // also any cancelled source.
            if (src.DocType != "QT" && src.DocType != "SO" && src.DocType != "PO"
                || src.Status == "C") throw new BusinessException(L.T("err.notConvertible"));
            // Purchase orders may be converted any number of times. Quotations and sales orders
            // are blocked once a conversion links to them.
            bool oncePerSource = src.DocType != "PO";
            if (oncePerSource && ConvertedTo(id) > 0) throw new BusinessException(L.T("err.alreadyConverted"));
            var d = CopyToNewDraft(id, src.DocType == "PO" ? "PI" : "SI");
            // The copied reference is replaced, giving for example "SO-42" for sales order 42.
            d.Reference = src.DocType + "-" + src.DocNo;
            // Only quotations and orders record the link that ConvertedTo counts. A PO conversion
            // leaves no link, so it stays repeatable.
            if (oncePerSource) d.ConvertedFromId = id;
            var note = L.T(src.DocType == "QT" ? "lbl.fromQuotation" : "lbl.fromOrder", src.DocNo);
            // The conversion note goes in front of any copied notes, with a dash between them.
            // Both sales and purchase orders use the lbl.fromOrder text.
            d.Notes = string.IsNullOrEmpty(d.Notes) ? note : note + " — " + d.Notes;
            return d;
        }
    }
}
