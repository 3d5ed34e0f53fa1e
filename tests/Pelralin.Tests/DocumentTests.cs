/*
 * Tests the document services end to end on a fresh company per test, with one test for each
 * family of documents: purchases, sales and their returns, credit sales and receipts, mixed
 * tender, vouchers, transfers and stocktakes, cancellation and credit notes, locked periods,
 * cost-centre rules and print data. The helpers build items, parties and lines the way the forms
 * do, and Doc moves typed prices into GrossPrice when the document type has VAT-inclusive prices.
 * Each test posts through DocumentService and then reads the results back. It sums journal columns
 * by account SystemKey, queries stock on hand per warehouse, and checks document status and
 * numbering.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    [Collection("Company")]
    public class DocumentTests
    {
        // ---- masters and documents built as the forms build them ----

        internal static int Unit(Session s) { return new MasterService(s).Units()[0].Id; }

        /// <summary>
        /// Creates an item with a random six-character suffix on its Arabic name, the first unit as
        /// base unit, 15% VAT and the given sale price, and returns its id.
        /// </summary>
        internal static int Item(Session s, decimal price)
        {
            return new ItemService(s).Save(new Item { NameAr = "صنف " + Guid.NewGuid().ToString("N").Substring(0, 6), BaseUnitId = Unit(s), VatRate = 15, SalePrice = price });
        }

        /// <summary>
        /// Kind "C" gets a customer name prefix and any other kind gets a supplier prefix. The VAT
        /// number is optional, and the address is always set.
        /// </summary>
        internal static int Party(Session s, string kind, string vatNo = null)
        {
            return new PartyService(s).Save(new Party { Kind = kind, NameAr = (kind == "C" ? "عميل " : "مورد ") + Guid.NewGuid().ToString("N").Substring(0, 6), VatNo = vatNo, Address = "الرياض" });
        }

        /// <summary>
        /// Every line uses the first unit with factor 1 and 15% VAT. UnitPrice holds the typed
        /// price, which Doc may move to GrossPrice.
        /// </summary>
        internal static DocLine Line(Session s, int item, decimal qty, decimal price)
        {
            return new DocLine { ItemId = item, UnitId = Unit(s), Factor = 1, Qty = qty, UnitPrice = price, VatRate = 15 };
        }

        internal static Document Doc(Session s, string type, int? party, params DocLine[] lines)
        {
            // The draft carries the defaults of its document type, which the tests read back:
            // PricesIncVat here, and CostCenterId and WarehouseId in the tests below.
            Document d = new DocumentService(s).NewDraft(type);
            d.PartyId = party;
            // The price typed goes where the form puts it (DocumentForm.BuildAndRecalc).
            foreach (DocLine l in lines) if (d.PricesIncVat && l.ItemId != null) { l.GrossPrice = l.UnitPrice; l.UnitPrice = 0; }
            // Lines without an ItemId, such as voucher lines, keep their fields as given. For
            // example, a 4.6 line on a VAT-inclusive purchase ends up with GrossPrice 4.6 and
            // UnitPrice 0.
            d.Lines.AddRange(lines);
            return d;
        }

        /// <summary>A posted purchase of qty units of a new item at the given VAT-inclusive price: stock to sell from.</summary>
        internal static int Stocked(Session s, decimal qty, decimal cost)
        {
            // The sale price is set to twice the cost, but the tests that sell always pass their
            // own line prices.
            int item = Item(s, cost * 2);
            Document pi = Doc(s, "PI", Party(s, "S", "300000000000003"), Line(s, item, qty, cost));
            // These three fields are the supplier's evidence that lets the input VAT be claimed.
            // Because the invoice number is built from the item id, each Stocked purchase has a
            // different number.
            pi.EvidenceKind = "T"; pi.SupplierInvNo = "INV-" + item; pi.SupplierInvDate = DateTime.Today;
            new DocumentService(s).SaveAndPost(pi);
            return item;
        }

        /// <summary>
        /// col is inserted into the SQL text as a column name. The callers pass only Debit or
        /// Credit.
        /// </summary>
        static decimal Sum(Db db, string col, int docId, string key)
        {
            return db.ScalarDec("SELECT SUM(j." + col + ") FROM JournalEntries j INNER JOIN Accounts a ON a.Id=j.AccountId WHERE j.DocumentId=? AND a.SystemKey=?", docId, key);
        }

        static decimal OnHand(Session s, int item, int wh) { return new InventoryService(s).OnHand(item, wh); }

        // ---- one test per document family ----

        [Fact]
        public void Purchase_sale_and_return_post_stock_cost_revenue_and_vat()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int item = Stocked(s, 10, 4.6m);
            int wh = new MasterService(s).Warehouses()[0].Id;
            // Stocked does not return the purchase id, so the latest PI is read back instead.
            int pi = s.Db.ScalarInt("SELECT MAX(Id) FROM Documents WHERE DocType='PI'");
            // 10 × 4.6 inclusive = 46, of which 40 net goes to inventory and 6 is input VAT.
            Assert.Equal(40m, Sum(s.Db, "Debit", pi, "INVENTORY"));
            Assert.Equal(6m, Sum(s.Db, "Debit", pi, "VAT_IN"));
            Assert.Equal(10m, OnHand(s, item, wh));
            // Input VAT is not claimed without the supplier's evidence.
            Document bare = Doc(s, "PI", Party(s, "S", "300000000000003"), Line(s, item, 1, 4.6m));
            // The same item and supplier, but with no evidence fields set.
            Assert.Throws<EvidenceMissingException>(() => svc.SaveAndPost(bare));

            Document si = Doc(s, "SI", Party(s, "C"), Line(s, item, 3, 9.99m));
            int siId = svc.SaveAndPost(si);
            Assert.True(si.DocNo > 0);
            // 3 × 9.99 = 29.97 including VAT. Net revenue is 29.97 / 1.15 = 26.06 and VAT is 3.91.
            // Cost of sales is 3 × 4 net = 12. The whole 29.97 is debited to CASH.
            Assert.Equal(29.97m, si.Total);
            Assert.Equal(26.06m, Sum(s.Db, "Credit", siId, "SALES"));
            Assert.Equal(3.91m, Sum(s.Db, "Credit", siId, "VAT_OUT"));
            Assert.Equal(12m, Sum(s.Db, "Debit", siId, "COGS"));
            Assert.Equal(29.97m, Sum(s.Db, "Debit", siId, "CASH"));
            // 10 bought, less 3 sold.
            Assert.Equal(7m, OnHand(s, item, wh));

            // The return is built from the posted sale, and only its quantity is cut to 1.
            Document sr = svc.NewReturnFrom(siId);
            sr.Lines[0].Qty = 1;
            int srId = svc.SaveAndPost(sr);
            // One unit reverses 9.99 / 1.15 = 8.687, rounded to 8.69 of revenue, and brings the
            // unit back into inventory at its cost of 4.
            Assert.Equal(8.69m, Sum(s.Db, "Debit", srId, "SALES_RET"));
            Assert.Equal(4m, Sum(s.Db, "Debit", srId, "INVENTORY"));
            Assert.Equal(8m, OnHand(s, item, wh));
            // More than is left to return is refused.
            Document sr2 = svc.NewReturnFrom(siId);
            // 1 unit has already been returned against a sale of 3, so 3 more is over the limit.
            sr2.Lines[0].Qty = 3;
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(sr2));
            // The same supplier invoice twice is stopped until the accountant confirms it.
            bare.EvidenceKind = "T"; bare.SupplierInvNo = "INV-" + item; bare.SupplierInvDate = DateTime.Today;
            // The evidence now repeats the first purchase's supplier invoice number, "INV-" +
            // item, with the same date.
            Assert.Throws<EvidenceDuplicateException>(() => svc.SaveAndPost(bare));
            bare.EvidenceDuplicateConfirmed = true;
            // Confirmed, its VAT and the first's may not pass the invoice's own VAT.
            bare.SupplierInvVat = 6m;
            // The first purchase claimed 6 of VAT and this one claims 0.6 (4.6 inclusive), 6.6 in
            // total. A stated invoice VAT of 6 is too small, while 6.6 is accepted.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(bare));
            bare.SupplierInvVat = 6.6m;
            svc.SaveAndPost(bare);
            // 10 − 3 sold + 1 returned + 1 bought = 9.
            Assert.Equal(9m, OnHand(s, item, wh));
        }

        [Fact]
        public void Purchase_return_leaves_at_average_cost_and_books_the_difference_to_cost_of_sales()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int item = Stocked(s, 10, 4.6m);
            // A second lot of 10 at 6.9 inclusive (6 net) after 10 at 4 net.
            Document pi = Doc(s, "PI", Party(s, "S", "300000000000003"), Line(s, item, 10, 6.9m));
            pi.EvidenceKind = "T"; pi.SupplierInvNo = "B-2"; pi.SupplierInvDate = DateTime.Today;
            int piId = svc.SaveAndPost(pi);
            // The average cost is (40 + 60) / 20 = 5.
            Assert.Equal(5m, new InventoryService(s).AvgCost(item));
            Document pr = svc.NewReturnFrom(piId);
            pr.Lines[0].Qty = 1;
            int prId = svc.SaveAndPost(pr);
            // Returning one unit gets 6.9 back from the supplier. That amount splits into 0.9 of
            // VAT, 5 taken out of inventory at average cost, and the remaining 1 (the 6 net price
            // minus 5) credited to COGS.
            Assert.Equal(6.9m, Sum(s.Db, "Debit", prId, "CASH"));
            Assert.Equal(0.9m, Sum(s.Db, "Credit", prId, "VAT_IN"));
            Assert.Equal(5m, Sum(s.Db, "Credit", prId, "INVENTORY"));
            Assert.Equal(1m, Sum(s.Db, "Credit", prId, "COGS"));
            // 20 bought, less the 1 returned. The warehouse comes from the default placed on the
            // return.
            Assert.Equal(19m, OnHand(s, item, pr.WarehouseId.Value));
            // The unit left at average cost, so the average does not change.
            Assert.Equal(5m, new InventoryService(s).AvgCost(item));
        }

        [Fact]
        public void Credit_sale_is_owed_until_a_receipt_settles_it_and_stops_at_the_credit_limit()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            var ps = new PartyService(s);
            int item = Stocked(s, 10, 4.6m);
            Party c = ps.Get(Party(s, "C"));
            // A limit of 50 covers one invoice of 29.97 but not two (59.94).
            c.CreditLimit = 50;
            ps.Save(c);
            Document si = Doc(s, "SI", c.Id, Line(s, item, 3, 9.99m));
            // "R" leaves the whole amount owed by the customer, as the balance check below shows,
            // and puts nothing into a cash box.
            si.PayMode = "R";
            int id = svc.SaveAndPost(si);
            Assert.Equal(29.97m, ps.Balance(c.Id));
            Assert.Equal(29.97m, svc.OpenAmount(id));
            Document more = Doc(s, "SI", c.Id, Line(s, item, 3, 9.99m));
            more.PayMode = "R";
            // 29.97 + 29.97 = 59.94 is above the limit, so this invoice is refused.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(more));

            // A receipt of 20 credited to the customer. AutoAllocate applies all of it to the open
            // invoice: 29.97 − 20 = 9.97.
            int rv = svc.SaveAndPost(Doc(s, "RV", null, new DocLine { PartyId = c.Id, Credit = 20 }));
            Assert.Equal(20m, svc.AutoAllocate(rv));
            Assert.Equal(9.97m, svc.OpenAmount(id));
            Assert.Equal(9.97m, ps.Balance(c.Id));
            // The receipt has no unallocated amount left, so even 0.01 more is refused.
            Assert.Throws<BusinessException>(() => svc.Allocate(rv, id, 0.01m));
            // After the receipt the balance is 9.97 + 29.97 = 39.94, which is within 50, so the
            // same invoice that was refused earlier now posts.
            svc.SaveAndPost(more);
            Assert.Equal(39.94m, ps.Balance(c.Id));
            // The document list shows what each invoice still owes, by date.
            List<DocListRow> rows = svc.List(new DocFilter { DocType = "SI", PartyId = c.Id, From = DateTime.Today, To = DateTime.Today });
            // The assertion expects the later, unpaid invoice (29.97) before the earlier,
            // part-paid one (9.97).
            Assert.Equal(new[] { 29.97m, 9.97m }, rows.ConvertAll(r => r.Open).ToArray());
            // A From date of tomorrow with no To date finds none of today's invoices.
            Assert.Empty(svc.List(new DocFilter { DocType = "SI", From = DateTime.Today.AddDays(1) }));
        }

        [Fact]
        public void Mixed_tender_sale_lands_in_each_box_and_must_add_up()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int item = Stocked(s, 10, 4.6m);
            List<SimpleEntity> boxes = new MasterService(s).CashBanks();
            int cash = boxes.Find(b => b.Kind == "C").Id, bank = boxes.Find(b => b.Kind == "B").Id;
            Document si = Doc(s, "SI", null, Line(s, item, 2, 25.25m));
            // "M" means the amount is split across the Payments list. Each payment names its own
            // mode and box.
            si.PayMode = "M";
            si.Payments.Add(new DocPayment { PayMode = "C", CashBankId = cash, Amount = 20 });
            si.Payments.Add(new DocPayment { PayMode = "K", CashBankId = bank, Amount = 30 });
            // 2 × 25.25 = 50.50, but the payments add up to only 50, so posting is refused.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(si));
            si.Payments[1].Amount = 30.50m;
            int id = svc.SaveAndPost(si);
            // Each payment is debited to the account of the box kind it names: cash to CASH and
            // card to BANK.
            Assert.Equal(20m, Sum(s.Db, "Debit", id, "CASH"));
            Assert.Equal(30.50m, Sum(s.Db, "Debit", id, "BANK"));
            // Its full credit note pays back through the same boxes.
            int cn = svc.CancelByCreditNote(id, DateTime.Today, null);
            Assert.Equal(20m, Sum(s.Db, "Credit", cn, "CASH"));
            Assert.Equal(30.50m, Sum(s.Db, "Credit", cn, "BANK"));
        }

        [Fact]
        public void Receipt_and_journal_vouchers_post_their_lines_and_refuse_imbalance()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int cust = Party(s, "C");
            Document rv = Doc(s, "RV", null, new DocLine { PartyId = cust, Credit = 250.25m });
            // The voucher's total is the sum of its customer lines.
            int rvId = svc.SaveAndPost(rv);
            Assert.Equal(250.25m, rv.Total);
            // The balancing debit for the customer's credit goes to CASH.
            Assert.Equal(250.25m, Sum(s.Db, "Debit", rvId, "CASH"));
            int custAcc = new PartyService(s).Get(cust).AccountId;
            // The customer line is booked to the party's own account and carries its PartyId.
            Assert.Equal(250.25m, s.Db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE DocumentId=? AND AccountId=? AND PartyId=?", rvId, custAcc, cust));

            int cash = new AccountService(s).BySystemKey("CASH").Id;
            int misc = s.Db.ScalarInt("SELECT Id FROM Accounts WHERE Code=?", "33002003");
            Document jv = Doc(s, "JV", null, new DocLine { AccountId = misc, Debit = 80.10m }, new DocLine { AccountId = cash, Credit = 80.01m });
            // A debit of 80.10 against a credit of 80.01 is out by 0.09. The voucher is refused
            // before anything is saved, so jv.Id stays 0.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(jv));
            Assert.Equal(0, jv.Id);
            jv.Lines[1].Credit = 80.10m;
            int jvId = svc.SaveAndPost(jv);
            Assert.Equal(80.10m, s.Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE DocumentId=? AND AccountId=?", jvId, misc));
            Assert.Equal(80.10m, Sum(s.Db, "Credit", jvId, "CASH"));
            // The inventory account takes no manual journal.
            int inv = new AccountService(s).BySystemKey("INVENTORY").Id;
            Document bad = Doc(s, "JV", null, new DocLine { AccountId = inv, Debit = 5 }, new DocLine { AccountId = cash, Credit = 5 });
            // A voucher that balances but touches the INVENTORY account is still refused.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(bad));
        }

        [Fact]
        public void Transfer_and_stocktake_move_stock_and_refuse_what_is_not_there()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int item = Stocked(s, 10, 2.3m);
            int wh1 = new MasterService(s).Warehouses()[0].Id;
            // A second warehouse is created through the generic master save.
            int wh2 = new MasterService(s).SaveSimple("Warehouses", new SimpleEntity { NameAr = "فرع", Code = "2" });

            Document tr = Doc(s, "TR", null, Line(s, item, 4, 0));
            tr.ToWarehouseId = wh2;
            // Moves 4 of the 10 units between the company's own warehouses.
            int trId = svc.SaveAndPost(tr);
            Assert.Equal(6m, OnHand(s, item, wh1));
            Assert.Equal(4m, OnHand(s, item, wh2));
            // A transfer books no journal lines at all.
            Assert.Equal(0, s.Db.ScalarInt("SELECT COUNT(*) FROM JournalEntries WHERE DocumentId=?", trId));
            Document tr2 = Doc(s, "TR", null, Line(s, item, 7, 0));
            tr2.ToWarehouseId = wh2;
            // 7 is more than the 6 left in the source warehouse. The refusal leaves the stock
            // unchanged.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(tr2));
            Assert.Equal(6m, OnHand(s, item, wh1));

            // A stocktake line gives the counted 5 instead of a quantity, against 6 on hand.
            Document sc = Doc(s, "SC", null, new DocLine { ItemId = item, UnitId = Unit(s), Factor = 1, CountedQty = 5 });
            int scId = svc.SaveAndPost(sc);
            Assert.Equal(5m, OnHand(s, item, wh1));
            // The 1-unit shortage at a net cost of 2 (2.3 / 1.15) is debited to the adjustment
            // account and credited to inventory.
            Assert.Equal(2m, Sum(s.Db, "Debit", scId, "INV_ADJ"));
            Assert.Equal(2m, Sum(s.Db, "Credit", scId, "INVENTORY"));

            // A sale of more than is on hand is refused and leaves nothing behind; so is one dated before the stock came in.
            Document si = Doc(s, "SI", null, Line(s, item, 6, 5));
            // 6 asked for with 5 on hand.
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(si));
            Assert.Equal(0, si.Id);
            si.Lines[0].Qty = 1;
            // The quantity now fits, but the date is the day before the stock was bought.
            si.DocDate = DateTime.Today.AddDays(-1);
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(si));
            // Neither refused sale left a document row behind.
            Assert.Equal(0, s.Db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE DocType='SI'"));
        }

        [Fact]
        public void Cancel_reverses_stock_and_ledger_and_an_issued_invoice_is_undone_only_by_credit_note()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int item = Stocked(s, 10, 4.6m);
            int wh = new MasterService(s).Warehouses()[0].Id;
            int pi = s.Db.ScalarInt("SELECT MAX(Id) FROM Documents WHERE DocType='PI'");
            int si = svc.SaveAndPost(Doc(s, "SI", null, Line(s, item, 4, 11.5m)));
            // Even with a reason given, a posted sales invoice cannot be cancelled directly.
            Assert.Throws<BusinessException>(() => svc.Cancel(si, DateTime.Today, "x"));
            // The purchase cannot be cancelled while 4 of its 10 units are sold. The same call
            // succeeds once the credit note brings those units back.
            Assert.Throws<BusinessException>(() => svc.Cancel(pi, DateTime.Today, "x"));
            int cn = svc.CancelByCreditNote(si, DateTime.Today, "خطأ");
            // 4 × 11.5 = 46, the full invoice.
            Assert.Equal(46m, svc.Get(cn).Total);
            Assert.Equal(10m, OnHand(s, item, wh));
            // 4 units × net cost 4 = 16 taken back out of cost of sales.
            Assert.Equal(16m, Sum(s.Db, "Credit", cn, "COGS"));
            // The invoice is already fully credited, so a second credit note is refused.
            Assert.Throws<BusinessException>(() => svc.CancelByCreditNote(si, DateTime.Today, null));

            svc.Cancel(pi, DateTime.Today, "x");
            Assert.Equal("C", svc.Get(pi).Status);
            // Cancelling the purchase removes all 10 units it brought in.
            Assert.Equal(0m, OnHand(s, item, wh));
            // The cancellation reverses the inventory and input VAT entries on the purchase
            // document itself, so each nets to zero.
            Assert.Equal(0m, Sum(s.Db, "Debit", pi, "INVENTORY") - Sum(s.Db, "Credit", pi, "INVENTORY"));
            Assert.Equal(0m, s.Db.ScalarDec("SELECT SUM(Debit-Credit) FROM JournalEntries WHERE DocumentId=? AND AccountId IN (SELECT Id FROM Accounts WHERE SystemKey='VAT_IN')", pi));
        }

        [Fact]
        public void Locked_period_refuses_posting_but_keeps_drafts_and_only_posting_numbers()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int misc = s.Db.ScalarInt("SELECT Id FROM Accounts WHERE Code=?", "33002003");
            int cash = new AccountService(s).BySystemKey("CASH").Id;
            // A lock date of yesterday: documents dated on that day may not post.
            CompanyService.SetLockDate(s, DateTime.Today.AddDays(-1));
            Document jv = Doc(s, "JV", null, new DocLine { AccountId = misc, Debit = 10 }, new DocLine { AccountId = cash, Credit = 10 });
            jv.DocDate = DateTime.Today.AddDays(-1);
            Assert.Throws<BusinessException>(() => svc.SaveAndPost(jv));
            // Saving as a draft is allowed inside the locked period. Posting that draft is
            // refused, and it stays "D".
            int id = svc.SaveDraft(jv);
            Assert.Throws<BusinessException>(() => svc.Post(id));
            Assert.Equal("D", svc.Get(id).Status);
            // Drafts carry no fiscal number; a deleted draft consumes none, posting takes the next.
            Document other = Doc(s, "JV", null, new DocLine { AccountId = misc, Debit = 5 }, new DocLine { AccountId = cash, Credit = 5 });
            svc.SaveDraft(other);
            Assert.True(other.DocNo < 0 && svc.Get(id).DocNo < 0);
            // Deleting the draft removes the document entirely, so Get returns null.
            svc.DeleteDraft(other.Id);
            Assert.Null(svc.Get(other.Id));
            jv = svc.Get(id);
            // Once the date is moved out of the locked period, the same saved draft posts.
            jv.DocDate = DateTime.Today;
            svc.SaveDraft(jv);
            svc.Post(id);
            Assert.Equal("P", svc.Get(id).Status);
            // The two drafts saved earlier took no numbers, so the first posted JV is 1 and the
            // next one is 2.
            Assert.Equal(1, svc.Get(id).DocNo);
            Assert.Equal(2, svc.Get(svc.SaveAndPost(Doc(s, "JV", null, new DocLine { AccountId = misc, Debit = 5 }, new DocLine { AccountId = cash, Credit = 5 }))).DocNo);
        }

        [Fact]
        public void Cost_centre_rule_splits_a_voucher_line_onto_the_ledger()
        {
            Session s = TestEnv.NewCompany();
            var cc = new CostCenterService(s);
            int a = cc.Save(new CostCenter { NameAr = "الإدارة", Code = "A" });
            int b = cc.Save(new CostCenter { NameAr = "المبيعات", Code = "B" });
            // c is the default centre, so new documents start with it.
            int c = cc.Save(new CostCenter { NameAr = "الفرع", Code = "C", IsDefault = true });
            var rule = new AllocRule { NameAr = "ثلث وثلثان", Code = "R1" };
            rule.Lines.Add(new AllocShare(a, 33.33m, false));
            rule.Lines.Add(new AllocShare(b, 66.67m, false));
            cc.SaveRule(rule);
            int misc = s.Db.ScalarInt("SELECT Id FROM Accounts WHERE Code=?", "33002003");
            int cash = new AccountService(s).BySystemKey("CASH").Id;

            // 100.01 × 33.33% = 33.33 and 100.01 × 66.67% = 66.68. Together they make exactly
            // 100.01, so no cent is lost in the split.
            List<DocLine> split = cc.ApplyRule(new DocLine { AccountId = misc, Debit = 100.01m }, rule.Id);
            Assert.Equal(new[] { 33.33m, 66.68m }, split.ConvertAll(l => l.Debit).ToArray());
            Document jv = Doc(s, "JV", null, split.ToArray());
            // NewDraft filled in the default centre.
            Assert.Equal(c, jv.CostCenterId);
            jv.Lines.Add(new DocLine { AccountId = cash, Credit = 100.01m });
            int id = new DocumentService(s).SaveAndPost(jv);
            // The cash line has no centre of its own and is posted under the document's centre c.
            Assert.Equal(100.01m, s.Db.ScalarDec("SELECT SUM(Credit) FROM JournalEntries WHERE DocumentId=? AND CostCenterId=?", id, c));
            Assert.Equal(33.33m, s.Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE DocumentId=? AND CostCenterId=?", id, a));
            Assert.Equal(66.68m, s.Db.ScalarDec("SELECT SUM(Debit) FROM JournalEntries WHERE DocumentId=? AND CostCenterId=?", id, b));
            // The saved line keeps the id of the rule it was split by.
            Assert.Equal(rule.Id, new DocumentService(s).Get(id).Lines[0].AllocRuleId);
            // A rule over one centre, or shares not totalling 100 %, are refused.
            rule.Lines.RemoveAt(1);
            // The rule is left with a single centre.
            Assert.Throws<BusinessException>(() => cc.SaveRule(rule));
            rule.Lines.Add(new AllocShare(b, 60m, false));
            // 33.33 + 60 = 93.33, not 100.
            Assert.Throws<BusinessException>(() => cc.SaveRule(rule));
            // A centre that gains a sub-centre becomes a group: no longer the default, and it takes no posting.
            cc.Save(new CostCenter { NameAr = "قسم", Code = "C1", ParentId = c });
            Document jv2 = Doc(s, "JV", null, new DocLine { AccountId = misc, Debit = 1 }, new DocLine { AccountId = cash, Credit = 1 });
            // c is now a group, so a new draft gets no default centre.
            Assert.Null(jv2.CostCenterId);
            jv2.CostCenterId = c;
            // Posting to the group centre is refused.
            Assert.Throws<BusinessException>(() => new DocumentService(s).SaveAndPost(jv2));
        }

        [Fact]
        public void Printed_documents_carry_amount_in_words_tax_rows_and_qr_state()
        {
            Session s = TestEnv.NewCompany();
            var svc = new DocumentService(s);
            int item = Stocked(s, 5, 10m);
            int buyer = Party(s, "C", "311111111111113");
            // 2 × 57.5 = 115 including VAT, sold to a buyer with a VAT number.
            int id = svc.SaveAndPost(Doc(s, "SI", buyer, Line(s, item, 2, 57.5m)));
            PrintData p = PrintEdit.RealData(s, svc.Get(id));
            // The amount of 115 spelled out in Arabic words.
            Assert.Equal("فقط مائة وخمسة عشر ريالاً لا غير", p.Get("Totals.AmountWordsAr"));
            Assert.Equal(QrState.Code, p.Qr);
            // The decoded QR payload carries the seller VAT number used for the test company.
            Assert.Contains("300000000000003", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(p.QrPayload)));
            Assert.True(p.Fiscal && p.Standard && p.HasBuyer && p.BuyerHasVat);
            // The printed line price is net: 57.5 / 1.15 = 50.
            Assert.Equal(50m, p.Lines[0]["Line.Price"]);
            TaxRow t = Assert.Single(p.TaxRows);
            // One standard-rate row: taxable 2 × 50 = 100, with VAT of 15.
            Assert.Equal(new object[] { "S", 15m, 100m, 15m }, new object[] { t.Category, t.Rate, t.Taxable, t.Vat });

            // The credit note prints the invoice it adjusts; a draft shows the QR as pending.
            PrintData cn = PrintEdit.RealData(s, svc.Get(svc.CancelByCreditNote(id, DateTime.Today, null)));
            Assert.True(cn.IsNote);
            // The note prints the source invoice's number, formatted by NoText.
            Assert.Equal(DocumentService.NoText(svc.Get(id).DocNo), cn.Text("Doc.SourceNo"));
            Document draft = Doc(s, "SI", null, Line(s, item, 1, 100m));
            svc.SaveDraft(draft);
            // A draft has no fiscal number yet, so its QR is reported as pending.
            Assert.Equal(QrState.Pending, PrintEdit.RealData(s, svc.Get(draft.Id)).Qr);
            int rv = svc.SaveAndPost(Doc(s, "RV", null, new DocLine { PartyId = buyer, Credit = 250.25m }));
            // A receipt of 250.25 is spelled out with both the riyal part and the 25 fractional
            // part.
            Assert.Equal("فقط مئتان وخمسون ريالاً وخمسة وعشرون هللة لا غير", PrintEdit.RealData(s, svc.Get(rv)).Get("Totals.AmountWordsAr"));
        }
    }
}
