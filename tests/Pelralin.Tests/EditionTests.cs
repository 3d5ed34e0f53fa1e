/*
 * Runs the restaurant, pharmacy and laundry editions through their services on a new demo company
 * of each edition, and finishes with licence checks and opening each edition's screens. Open
 * issues a licence for the edition, creates and seeds the company, logs in as admin and sets both
 * AppState.Session and UI test mode, so every test calls Open first. Kitchen and notice slips are
 * sent to SlipPrinter, and the tests read them back from its Printed list. That list is cleared at
 * the start of each send, so each check sees only the slips from that send. Many assertions depend
 * on the demo data's item codes, stock, batches and orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.App.EditionUi.Laundry;
using Pelralin.App.EditionUi.Pharmacy;
using Pelralin.App.EditionUi.Restaurant;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.EditionModules.Laundry;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    /// <summary>The restaurant, pharmacy and laundry jobs, through the edition services as their screens call
    /// them, on a demo company of that edition behind a licence for that edition.</summary>
    [Collection("Company")]
    public class EditionTests
    {
        /// <summary>
        /// The admin password given to each new company and used by Open to log in.
        /// </summary>
        const string Pwd = "secret123";

        /// <summary>A new company licensed for the edition, seeded with the edition's demo, opened as its admin
        /// and set as the screens' session.</summary>
        static Session Open(string edition)
        {
            string root = TestEnv.Root;
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            // The name combines the edition, a random six-character tag and the last four
            // characters of TestEnv.Root, so repeated calls give different names.
            string name = "اختبار " + edition + " " + tag + root.Substring(root.Length - 4);
            // The licence is issued for this exact name, VAT number and edition before the company
            // is created.
            TestEnv.LicenseFor(name, "300000000000003", null, edition);
            var req = new NewCompanyRequest
            {
                Code = "T" + tag, NameAr = name, VatNo = "300000000000003", City = "الرياض", District = "العليا",
                Street = "طريق الملك فهد", BuildingNo = "1234", PostalCode = "12211", AdminPassword = Pwd, Activity = edition
            };
            // Passes whether the edition's demo also uses the trading sample, and a callback that
            // seeds the edition demo into the session of the company being created.
            string path = DemoData.CreateWith(AppPaths.CompaniesDir, req, EditionRegistry.DemoUsesTradingSample(edition),
                delegate(Session s) { EditionRegistry.SeedDemo(edition, s); });
            var db = CompanyService.OpenCompany(path);
            // Logs in with the company settings loaded from the same database.
            Session session = new UserService(db).Login("admin", Pwd, CompanyService.Load(db));
            AppState.Session = session;
            Ui.TestMode = true;
            return session;
        }

        /// <summary>
        /// The id of the first cash/bank box of the given kind: "C" for cash, "B" for bank.
        /// </summary>
        static int Box(Session s, string kind) { return new MasterService(s).CashBanks().First(c => c.Kind == kind).Id; }
        /// <summary>
        /// Looks up an item id by its demo code. List(true) is used so that every listed item can
        /// be matched.
        /// </summary>
        static int ItemOf(Session s, string code) { return new ItemService(s).List(true).First(i => i.Code == code).Id; }
        static ReportResult Run(ReportDef def, Session s)
        {
            // Reports cover yesterday and today, so they include the demo's documents and those
            // posted by the test.
            return def.Run(new ReportService(s), new ReportParams { From = DateTime.Today.AddDays(-1), To = DateTime.Today });
        }

        /// <summary>The edition's fields in the print data of a document.</summary>
        static Dictionary<string, object> PrintValues(Session s, Document d)
        {
            var p = new Pelralin.Core.Printing.PrintData();
            // Only the edition's own fields are filled in, into an otherwise empty PrintData.
            EditionRegistry.FillPrintData(s.Db, d, p);
            return p.Values;
        }

        // ---------------------------------------------------------------- restaurant

        /// <summary>Kitchen slips as SendKitchen prints them: one per claimed ticket, to its printer.</summary>
        static List<SlipPrinter> SendKitchen(RestaurantService rs, int order)
        {
            // PrintNotices clears the Printed list and prints any pending notices first. The
            // returned list therefore holds the notices and the kitchen tickets from this send.
            PrintNotices(rs, order);
            // Claiming marks the ticket as sent, so the same lines are not claimed by a later
            // send.
            foreach (KitchenTicket t in rs.ClaimTickets(order)) SlipPrinter.PrintTo(RestaurantSlips.Kitchen(t), t.Printer);
            return SlipPrinter.Printed.ToList();
        }

        /// <summary>Void and note notices as PrintNotices prints them.</summary>
        static List<SlipPrinter> PrintNotices(RestaurantService rs, int order)
        {
            SlipPrinter.Printed.Clear();
            foreach (NoticeTicket n in rs.ClaimNotices(order)) SlipPrinter.PrintTo(RestaurantSlips.Notice(n), n.Printer);
            return SlipPrinter.Printed.ToList();
        }

        [Fact]
        public void Restaurant_order_from_the_menu_goes_to_each_kitchen_printer_once()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                CompanyService.SetSetting(s.Db, RestaurantService.KeyDefaultPrinter, "Kitchen");
                List<MenuEntry> menu = rs.Menu();
                // A burger, a cheese add-on and a juice, picked from the demo menu by code.
                MenuEntry burger = menu.First(m => m.Code == "M01"), cheese = menu.First(m => m.Code == "A01"), juice = menu.First(m => m.Code == "M04");
                Assert.True(cheese.IsAddon && juice.CategoryId.HasValue);
                // The juice's category goes to the Bar printer; everything else falls to the
                // default Kitchen printer.
                rs.SetRoute(juice.CategoryId.Value, "Bar");
                int table = rs.Map(null).First(t => !t.Busy).Table.Id;
                string key;
                // Order 0 starts a new dine-in order on a free table and returns its id. The out
                // key identifies the burger line.
                int order = rs.AddItem(0, table, "D", burger.Id, 1, null, null, out key);
                // Passing the burger's key attaches the cheese to the burger line as an add-on.
                rs.AddItem(order, null, null, cheese.Id, 1, null, key, out _);
                rs.SetNote(order, key, "بدون بصل");
                rs.AddItem(order, null, null, juice.Id, 2, null, null, out _);
                Assert.Equal(order, rs.OpenOrderOf(table));
                Assert.Throws<BusinessException>(delegate { rs.AddItem(order, null, null, juice.Id, 1, null, key, out _); });   // not an add-on

                List<SlipPrinter> slips = SendKitchen(rs, order);
                // Two categories give one slip per printer.
                Assert.Equal(new[] { "Bar", "Kitchen" }, slips.Select(p => p.Printer).OrderBy(p => p).ToArray());
                string kitchen = slips.First(p => p.Printer == "Kitchen").AllText;
                // The add-on and the note print with their main item, and the juice goes only to
                // the Bar slip.
                Assert.Contains(cheese.Name, kitchen);
                Assert.Contains("بدون بصل", kitchen);
                Assert.DoesNotContain(juice.Name, kitchen);
                // One burger has now been sent.
                Assert.Equal(1m, rs.SentQty(order, key));
                // Nothing is left unclaimed, so a second send prints nothing.
                Assert.Empty(SendKitchen(rs, order));
                rs.SetNote(order, key, "مستوي جيداً");              // a note changed after sending reaches that kitchen
                SlipPrinter notice = PrintNotices(rs, order).Single();
                Assert.Equal("Kitchen", notice.Printer);
                Assert.Contains("مستوي جيداً", notice.AllText);
            }
        }

        [Fact]
        public void Restaurant_ticket_that_fails_to_print_is_released_and_sent_again()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                CompanyService.SetSetting(s.Db, RestaurantService.KeyDefaultPrinter, "Kitchen");
                string key;
                int order = rs.AddItem(0, null, "T", ItemOf(s, "M02"), 3, null, null, out key);
                // Only the Kitchen printer fails, and the finally block restores normal printing
                // even if an assertion fails.
                SlipPrinter.TestFail = delegate(string printer) { return printer == "Kitchen"; };
                try
                {
                    KitchenTicket t = rs.ClaimTickets(order).Single();
                    Assert.Throws<InvalidOperationException>(delegate { SlipPrinter.PrintTo(RestaurantSlips.Kitchen(t), t.Printer); });
                    // Releasing the ticket hands its quantity back, so the sent quantity returns
                    // to 0.
                    rs.ReleaseTicket(t);
                }
                finally { SlipPrinter.TestFail = null; }
                Assert.Equal(0m, rs.SentQty(order, key));
                // The next send claims all 3 portions again on a single slip.
                Assert.Contains("3 × ", SendKitchen(rs, order).Single().AllText);
                Assert.Equal(3m, rs.SentQty(order, key));
            }
        }

        [Fact]
        public void Restaurant_order_is_moved_split_and_paid_into_posted_invoices()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                var docs = new DocumentService(s);
                List<TableState> map = rs.Map(null);
                int[] free = map.Where(t => !t.Busy).Select(t => t.Table.Id).Take(2).ToArray();
                int busy = map.First(t => t.Busy).Table.Id;
                string burger, juice;
                int order = rs.AddItem(0, free[0], "D", ItemOf(s, "M01"), 2, null, null, out burger);
                rs.AddItem(order, null, null, ItemOf(s, "M04"), 1, null, null, out juice);
                // Moving to a busy table is refused.
                Assert.Throws<BusinessException>(delegate { rs.MoveTable(order, busy); });
                rs.MoveTable(order, free[1]);
                Assert.Null(rs.OpenOrderOf(free[0]));
                Assert.Equal(order, rs.OpenOrderOf(free[1]));

                var all = new Dictionary<string, decimal> { { burger, 2 }, { juice, 1 } };
                // Paying every line of the order as a part payment is refused.
                Assert.Throws<BusinessException>(delegate { rs.PayPart(order, all, "C", Box(s, "C"), null); });
                var take = new Dictionary<string, decimal> { { burger, 1 } };
                // PartTotal prices the chosen quantities, and the same value is passed to PayPart
                // as the expected total.
                decimal part = rs.PartTotal(order, take);
                int paid = rs.PayPart(order, take, "C", Box(s, "C"), part);
                Document p = docs.Get(paid);
                Assert.Equal("P", p.Status);
                Assert.Equal(part, p.Total);
                // Of the 2 burgers, 1 was paid and 1 remains on the order.
                Assert.Equal(1m, rs.GetOrder(order).Lines.First(l => l.LineKey == burger).Qty);

                decimal rest = rs.GetOrder(order).Total;
                Assert.Throws<BusinessException>(delegate { rs.Pay(order, "C", Box(s, "B"), rest); });   // cash into a bank
                Assert.Throws<BusinessException>(delegate { rs.Pay(order, "K", Box(s, "B"), rest + 1); }); // total changed
                // Card payment into the bank box, for exactly the remaining total.
                Document inv = docs.Get(rs.Pay(order, "K", Box(s, "B"), rest));
                Assert.Equal("P", inv.Status);
                Assert.Equal(rest, inv.Total);
                // Once the order is fully paid, the table has no open order.
                Assert.Null(rs.OpenOrderOf(free[1]));
            }
        }

        [Fact]
        public void Restaurant_delivery_order_carries_the_fee_and_its_driver_into_the_pre_bill_and_report()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                // The delivery fee item, which type "L" adds to the order by itself.
                int fee = rs.DeliveryItem();
                int order = rs.AddItem(0, null, "L", ItemOf(s, "M03"), 1, null, null, out _);
                Assert.Contains(rs.GetOrder(order).Lines, l => l.ItemId == fee);
                // Assigns the only demo driver.
                rs.SetDelivery(order, null, rs.Drivers().Single().Id);
                Assert.Contains(rs.OpenCounterOrders(), o => o.Id == order);
                Document d = rs.GetOrder(order);
                // Setting the delivery details does not add the fee a second time.
                Assert.Equal(1, d.Lines.Count(l => l.ItemId == fee));
                string bill = RestaurantSlips.PreBill(d, rs.Menu().ToDictionary(m => m.Id), "delivery").AllText;
                Assert.Contains(Money.F(d.Total), bill);
                rs.Pay(order, "C", Box(s, "C"), d.Total);
                ReportResult rep = Run(RestaurantReports.Delivery, s);
                // The report's sixth total column holds the amount for the order, and its single
                // row names the driver.
                Assert.Equal(d.Total, rep.Totals[5]);
                Assert.Equal(rs.Drivers().Single().Name, rep.Rows.Single()[0]);
            }
        }

        [Fact]
        public void Restaurant_discount_needs_a_reason_and_merged_orders_keep_every_line()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                int a = rs.AddItem(0, null, "T", ItemOf(s, "M01"), 1, null, null, out _);
                int b = rs.AddItem(0, null, "T", ItemOf(s, "M04"), 2, null, null, out _);
                decimal before = rs.GetOrder(b).Total;
                // A discount reason that is only whitespace is refused.
                Assert.Throws<BusinessException>(delegate { rs.SetDiscount(b, null, 10, " "); });
                // A maximum discount above 100% is refused.
                Assert.Throws<BusinessException>(delegate { rs.SetMaxDiscount(150); });
                rs.SetDiscount(b, null, 10, "زبون دائم");
                // A 10% discount on the whole order, rounded to 2 places.
                Assert.Equal(Money.R2(before * 0.9m), rs.GetOrder(b).Total);
                rs.Merge(a, b);
                // After the merge, order a no longer exists, and b holds one line from each order.
                Assert.Throws<BusinessException>(delegate { rs.GetOrder(a); });
                Assert.Equal(2, rs.GetOrder(b).Lines.Count);
            }
        }

        [Fact]
        public void Restaurant_void_of_sent_food_needs_a_reason_tells_the_kitchen_and_becomes_waste_once()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                CompanyService.SetSetting(s.Db, RestaurantService.KeyDefaultPrinter, "Kitchen");
                string key;
                int order = rs.AddItem(0, null, "T", ItemOf(s, "M01"), 2, null, null, out key);
                SendKitchen(rs, order);
                // Reducing a line that has already been sent needs a reason.
                Assert.Throws<BusinessException>(delegate { rs.AdjustQty(order, key, -1, null); });
                // With a reason, the line is voided; it was the order's only line.
                rs.RemoveLine(order, key, "احترق");
                Assert.Throws<BusinessException>(delegate { rs.GetOrder(order); });   // emptied order is gone
                SlipPrinter notice = PrintNotices(rs, order).Single();
                Assert.Equal("Kitchen", notice.Printer);
                Assert.Contains("احترق", notice.AllText);

                // Builds an AO document from the recipes of the voided food in the date range.
                int waste = rs.WasteDraft(DateTime.Today, DateTime.Today);
                Document ao = new DocumentService(s).Get(waste);
                Assert.Equal("AO", ao.DocType);
                Assert.Equal(0.3m, ao.Lines.Single(l => l.ItemId == ItemOf(s, "I02")).Qty);   // 2 × 0.15 kg mince
                // The recipe uses one I01 per burger: 2 voided burgers give 2.
                Assert.Equal(2m, ao.Lines.Single(l => l.ItemId == ItemOf(s, "I01")).Qty);
                // Voids already turned into waste are not counted again, so the second call
                // returns 0.
                Assert.Equal(0, rs.WasteDraft(DateTime.Today, DateTime.Today));
                object[] station = Run(RestaurantReports.Kitchen, s).Rows.Single();
                // The Kitchen station row's columns 2 to 4 read 2, 2 and 0 for the two burgers
                // sent and voided.
                Assert.Equal(new object[] { "Kitchen", 2m, 2m, 0m }, new[] { station[0], station[2], station[3], station[4] });
                Assert.Contains("احترق", (string)Run(RestaurantReports.Voids, s).Rows.Single()[3]);
            }
        }

        [Fact]
        public void Restaurant_reservation_is_seated_and_its_guests_carry_into_the_order()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                var res = new ReservationService(s);
                int table = rs.Map(null).First(t => !t.Busy).Table.Id;
                // Ten minutes ahead, so the reservation falls inside the 60-minute upcoming
                // window.
                DateTime at = DateTime.Now.AddMinutes(10);
                int id = res.Save(new Reservation { CustomerName = "زبون", Phone = "0500000001", Guests = 4, At = at, TableId = table });
                // A second booking of the same table 30 minutes later is refused.
                Assert.Throws<BusinessException>(delegate { res.Save(new Reservation { CustomerName = "آخر", At = at.AddMinutes(30), TableId = table }); });
                // Upcoming is keyed by table id.
                Assert.Equal(table, res.Upcoming(60)[table].TableId);
                Assert.Equal(table, res.Seat(id, null));
                // A seated reservation can no longer be closed as a no-show.
                Assert.Throws<BusinessException>(delegate { res.Close(id, ReservationStatus.NoShow); });
                int order = rs.AddItem(0, table, "D", ItemOf(s, "M02"), 1, null, null, out _);
                // The first order on the seated table takes the reservation's 4 guests and is
                // linked back to it.
                Assert.Equal(4, rs.GetOrder(order).GuestCount);
                Assert.Equal(order, res.Get(id).OrderId);
                // A reservation without a table can still be saved and then cancelled.
                int other = res.Save(new Reservation { CustomerName = "لن يحضر", At = at, Guests = 2 });
                res.Close(other, ReservationStatus.Cancelled);
                Assert.Equal(ReservationStatus.Cancelled, res.Day(at).Single(r => r.Id == other).Status);
            }
        }

        [Fact]
        public void Restaurant_recipe_is_saved_and_costed_and_chains_are_refused()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rc = new RecipeService(s);
                Assert.Equal(7.96m, rc.UnitCost(ItemOf(s, "M01")));   // 1 bun + 0.15 kg mince + 0.03 kg cheddar
                int shawarma = ItemOf(s, "M02");
                rc.Save(shawarma, new[] { new RecipeLine { ComponentId = ItemOf(s, "I05"), Qty = 1 }, new RecipeLine { ComponentId = ItemOf(s, "I04"), Qty = 0.2m } });
                Assert.Equal(5.7m, rc.UnitCost(shawarma));            // 0.50 + 0.2 × 26
                // A component that has a recipe of its own is refused.
                Assert.Throws<BusinessException>(delegate { rc.Save(shawarma, new[] { new RecipeLine { ComponentId = ItemOf(s, "M01"), Qty = 1 } }); });
                // Giving I03 a recipe is refused.
                Assert.Throws<BusinessException>(delegate { rc.Save(ItemOf(s, "I03"), new[] { new RecipeLine { ComponentId = ItemOf(s, "I01"), Qty = 1 } }); });
                // The refused saves did not change shawarma's two saved lines.
                Assert.Equal(2, rc.Get(shawarma).Count);
            }
        }

        [Fact]
        public void Restaurant_setup_saves_areas_tables_drivers_and_limits()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                int area = rs.SaveArea(new RestArea { Name = "التراس", SortNo = 3 });
                int table = rs.SaveTable(new RestTable { AreaId = area, Name = "T1", Seats = 2 });
                // A second table with the same name in the same area is refused.
                Assert.Throws<BusinessException>(delegate { rs.SaveTable(new RestTable { AreaId = area, Name = "T1" }); });
                Assert.Equal(new[] { table }, rs.Tables(area).Select(t => t.Id).ToArray());
                TableState busy = rs.Map(null).First(t => t.Busy);
                // A table with an open order cannot be deactivated.
                Assert.Throws<BusinessException>(delegate { rs.SaveTable(new RestTable { Id = busy.Table.Id, AreaId = busy.Table.AreaId, Name = busy.Table.Name, IsActive = false }); });
                rs.SaveDriver(new RestDriver { Name = "سائق", Phone = "0500000002" });
                // The demo's driver plus the one just added.
                Assert.Equal(2, rs.Drivers().Count);
                Assert.Throws<BusinessException>(delegate { rs.SetDeliveryItem(ItemOf(s, "I01")); });   // a stock item cannot be the fee
                rs.SetMaxDiscount(15);
                Assert.Equal(15m, rs.MaxDiscount());
            }
        }

        [Fact]
        public void Restaurant_reports_run()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                ReportResult byType = Run(RestaurantReports.ByType, s);
                // The demo has one paid takeaway order and one paid dine-in order.
                Assert.Equal(2, byType.Rows.Count);                  // the demo's paid takeaway and dine-in
                Assert.Equal(2, Run(RestaurantReports.ByWaiter, s).Totals[1]);
                // The demo has recipes for five items.
                Assert.Equal(5, Run(RestaurantReports.RecipeCost, s).Rows.Count);
                foreach (ReportDef d in new[] { RestaurantReports.Delivery, RestaurantReports.Voids, RestaurantReports.Kitchen,
                    RestaurantReports.RecipeConsumption, RestaurantReports.IngredientMovement })
                    Assert.NotNull(Run(d, s).Title);
                Assert.NotEmpty(Run(RestaurantReports.IngredientMovement, s).Rows);
            }
        }
            // ---------------------------------------------------------------- pharmacy

        [Fact]
        public void Pharmacy_finds_a_drug_by_name_and_by_barcode_with_its_alternatives_and_batches()
        {
            Session s = Open(Editions.Pharmacy);
            using (s.Db)
            {
                var ph = new PharmacyService(s);
                int d001 = ItemOf(s, "D001");
                // "paracetamol" finds three drugs, so the search matches more than the drug name
                // alone.
                Assert.Equal(new[] { "D001", "D002", "D003" }, ph.Search("paracetamol").Select(d => d.Code).OrderBy(c => c).ToArray());
                Assert.Contains(ph.Search("مسكن ألم"), d => d.ItemId == d001);
                ItemUnit unit;
                // The same barcode resolves through the item service and through the pharmacy
                // search.
                Assert.Equal(d001, new ItemService(s).FindByCodeOrBarcode("62800000011", out unit).Id);
                DrugRow row = ph.Search("62800000011").Single();
                Assert.Equal(d001, row.ItemId);
                Assert.Equal(38m, row.Valid);                         // 40 valid less the demo's 2 sold
                Assert.Equal(6m, row.Expired);
                // The other two paracetamol drugs are offered as alternatives.
                Assert.Equal(new[] { "D002", "D003" }, ph.Alternatives(d001).Select(d => d.Code).OrderBy(c => c).ToArray());
            }
        }

        [Fact]
        public void Pharmacy_rx_drug_asks_for_the_prescription_and_sells_only_at_the_counter()
        {
            Session s = Open(Editions.Pharmacy);
            using (s.Db)
            {
                var ph = new PharmacyService(s);
                int d004 = ItemOf(s, "D004");
                // One prescription-only drug makes the whole sale need a prescription.
                Assert.True(ph.NeedsPrescription(new[] { ItemOf(s, "D001"), d004 }));
                Assert.False(ph.NeedsPrescription(new[] { ItemOf(s, "D001") }));
                var sale = new PharmSale { PayMode = "C", CashBankId = Box(s, "C"), Lines = { new PharmLine { ItemId = d004 } } };
                // The D004 sale without a prescription is refused.
                Assert.Throws<BusinessException>(delegate { ph.Sell(sale); });
                sale.Rx = new Prescription { RxNo = "RX-7", Doctor = "د. سالم", Patient = "مريض", RxDate = DateTime.Today };
                sale.PayMode = "R";
                Assert.Throws<BusinessException>(delegate { ph.Sell(sale); });   // no credit at the counter
                sale.PayMode = "C";
                int id = ph.Sell(sale);
                Document inv = new DocumentService(s).Get(id);
                Assert.Equal("P", inv.Status);
                // The invoice reference is "Rx " followed by the prescription number.
                Assert.Equal("Rx RX-7", inv.Reference);
                Assert.Equal("د. سالم", ph.PrescriptionOf(id).Doctor);
                Assert.Equal("RX-7", PrintValues(s, inv)["Pharm.RxNo"]);   // the prescription prints with the invoice

                Document plain = ph.Quote(new PharmSale { Lines = { new PharmLine { ItemId = d004 } } });
                plain.PayMode = "C"; plain.CashBankId = Box(s, "C");
                // The same drug posted through the ordinary sales invoice path, without a
                // prescription, is refused.
                Assert.Throws<BusinessException>(delegate { new DocumentService(s).SaveAndPost(plain); });   // an ordinary sales invoice
            }
        }

        [Fact]
        public void Pharmacy_refuses_to_sell_from_an_expired_batch()
        {
            Session s = Open(Editions.Pharmacy);
            using (s.Db)
            {
                var ph = new PharmacyService(s);
                int d001 = ItemOf(s, "D001");
                // Demo stock of D001: 40 valid less 2 sold = 38, plus 6 past expiry.
                Func<decimal, int> sell = delegate(decimal q)
                {
                    // A cash sale of the given quantity of D001 through the pharmacy counter.
                    return ph.Sell(new PharmSale { PayMode = "C", CashBankId = Box(s, "C"), Lines = { new PharmLine { ItemId = d001, Qty = q } } });
                };
                // 39 is more than the 38 valid units, even though the expired batch brings the
                // total on hand to 44.
                Assert.Throws<BusinessException>(delegate { sell(39); });
                Assert.Equal("P", new DocumentService(s).Get(sell(38)).Status);
                // Selling all 38 leaves no valid stock, only the expired batch.
                Assert.Equal(0m, ph.Row(d001).Valid);
            }
        }

        [Fact]
        public void Pharmacy_drug_card_and_setup_save()
        {
            Session s = Open(Editions.Pharmacy);
            using (s.Db)
            {
                var ph = new PharmacyService(s);
                int cream = ItemOf(s, "C002");
                // The demo gives this item no drug card.
                Assert.Null(ph.Get(cream));
                // A blank scientific name is refused.
                Assert.Throws<BusinessException>(delegate { ph.SaveDrug(new DrugCard { ItemId = cream, ScientificName = " " }); });
                ph.SaveDrug(new DrugCard { ItemId = cream, ScientificName = "Glycerin", Controlled = true, ZeroRated = true, Shelf = "B-1" });
                DrugCard card = ph.Get(cream);
                // Saving Controlled also made the card prescription-only.
                Assert.True(card.RxOnly && card.Controlled && card.ZeroRated);
                Item it = new ItemService(s).Get(cream);
                // Saving the card turns on expiry tracking on the item and sets its tax category
                // to "Z" because it is zero-rated.
                Assert.True(it.TrackExpiry);
                Assert.Equal("Z", it.TaxCategory);

                Assert.Equal(9m, ph.Row(ItemOf(s, "D008")).Soon);   // its batch expires in 45 days, within 90
                ph.SaveWarnDays(30);
                Assert.Equal(30, ph.WarnDays);
                Assert.Equal(0m, ph.Row(ItemOf(s, "D008")).Soon);
                // A warning period of 0 days is refused.
                Assert.Throws<BusinessException>(delegate { ph.SaveWarnDays(0); });
                // Clears the stored zero-rate reason before setting it to medicines.
                CompanyService.SetSetting(s.Db, Pelralin.Core.Zatca.ZatcaVatex.SettingKey("Z"), "");
                ph.SetZeroReasonMedicines();
                Assert.True(ph.ZeroReasonIsMedicines);
            }
        }

        [Fact]
        public void Pharmacy_reports_run()
        {
            Session s = Open(Editions.Pharmacy);
            using (s.Db)
            {
                List<string> attention = Run(PharmacyReports.Attention, s).Rows.Select(r => (string)r[0]).ToList();
                Assert.Contains("D001", attention);                  // expired batch
                Assert.Contains("D008", attention);                  // near expiry
                // Prescription number "RX-1001" appears in the report's fifth column.
                Assert.Contains(Run(PharmacyReports.Rx, s).Rows, r => (string)r[4] == "RX-1001");
                // No demo sale involves a controlled drug.
                Assert.Empty(Run(PharmacyReports.Controlled, s).Rows);
                Assert.NotEmpty(Run(ReportDefs.Expiry, s).Rows);
            }
        }

        // ---------------------------------------------------------------- laundry

        static IntakeLine Piece(LaundryService ls, string garment, decimal qty, string note = null)
        {
            // Every piece uses the first service; the garment is matched by its name and must have
            // a code.
            int service = ls.Services().First().Id;                  // wash & iron
            return new IntakeLine { ItemId = ls.Garments().First(g => g.Code != null && g.Name == garment).ItemId, ServiceId = service, Qty = qty, Note = note };
        }

        [Fact]
        public void Laundry_express_intake_is_received_with_invoice_receipt_and_tags()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                var ls = new LaundryService(s);
                var lines = new List<IntakeLine> { Piece(ls, "Thobe", 2), Piece(ls, "Shirt", 1, "بقعة") };
                // The same lines priced without and with express service.
                decimal normal = ls.Quote(new Intake { Lines = lines }).Total;
                Document quote = ls.Quote(new Intake { Lines = lines, Express = true });
                // Express adds 50%: normal × 1.5, rounded to 2 places.
                Assert.Equal(Money.R2(normal * 1.5m), quote.Total);  // 50 % express surcharge
                int o = ls.Receive(new Intake { Phone = "055 123 4567", CustomerName = "زبون المغسلة", Express = true, PayMode = "C",
                    CashBankId = Box(s, "C"), ExpectedTotal = quote.Total, Lines = lines });
                LaundryOrder order = ls.Get(o);
                // 2 thobes + 1 shirt = 3 pieces.
                Assert.Equal(3, order.Pieces);
                Assert.True(order.Express);
                Assert.Equal(LaundryStatus.Received, order.Status);
                Assert.Equal(quote.Total, order.Paid);
                Document inv = new DocumentService(s).Get(order.DocumentId);
                Assert.Equal("P", inv.Status);
                // The invoice reference is "L-" followed by the ticket number.
                Assert.Equal("L-" + order.TicketNo, inv.Reference);
                Assert.Equal(order.PartyId, ls.FindCustomer("0551234567").Id);
                Assert.Equal(order.PartyId, ls.FindCustomer("55 123 4567").Id);   // the same number without its leading zero

                Dictionary<string, object> printed = PrintValues(s, inv);
                Assert.Equal(order.TicketNo.ToString(), printed["Laundry.ReceiptNo"]);
                Assert.Equal(3m, printed["Laundry.Tags"]);
                string tags = LaundryForm.Tags(order).AllText;
                // Each tag shows the ticket number with the piece's place and the total, and the
                // piece's note is marked with "**".
                Assert.Contains(order.TicketNo + " — 3/3", tags);
                Assert.Contains("** بقعة", tags);
                var receipt = DocPrint.Create(inv, true);
                receipt.PrintController = new System.Drawing.Printing.PreviewPrintController();
                receipt.Print();
                // Printing the receipt into a preview controller produces at least one page.
                Assert.NotEmpty(((System.Drawing.Printing.PreviewPrintController)receipt.PrintController).GetPreviewPageInfo());
            }
        }

        [Fact]
        public void Laundry_intake_refuses_credit_without_a_customer_a_short_phone_a_cash_deposit_and_a_past_promise()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                var ls = new LaundryService(s);
                // Adds one shirt to the intake, so that each refusal below comes from the other
                // fields and not from an empty order.
                Func<Intake, Intake> with = delegate(Intake x) { x.Lines.Add(Piece(ls, "Shirt", 1)); return x; };
                // Credit without a customer.
                Assert.Throws<BusinessException>(delegate { ls.Receive(with(new Intake { PayMode = "R" })); });
                // A four-digit phone number is too short.
                Assert.Throws<BusinessException>(delegate { ls.Receive(with(new Intake { Phone = "0551", PayMode = "C", CashBankId = Box(s, "C") })); });
                // A deposit on an order that is paid in cash.
                Assert.Throws<BusinessException>(delegate { ls.Receive(with(new Intake { PayMode = "C", CashBankId = Box(s, "C"), Deposit = 5 })); });
                // A promise time already in the past.
                Assert.Throws<BusinessException>(delegate { ls.Receive(with(new Intake { PayMode = "C", CashBankId = Box(s, "C"), PromisedAt = DateTime.Now.AddHours(-1) })); });
                Assert.Throws<BusinessException>(delegate { ls.Receive(with(new Intake { Phone = "0551112223", PayMode = "R", Deposit = 1000 })); });   // deposit not below the total
                Assert.Null(ls.FindCustomer("0551112223"));           // the customer made for it is rolled back
            }
        }

        [Fact]
        public void Laundry_order_moves_through_the_board_and_is_delivered_paid_or_unpaid()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                var ls = new LaundryService(s);
                Func<int> receive = delegate
                {
                    return ls.Receive(new Intake { Phone = "0559876543", PayMode = "R", Deposit = 5, DepositMode = "C", DepositBoxId = Box(s, "C"),
                        Lines = { Piece(ls, "Thobe", 2) } });
                };
                // Two identical credit orders for the same phone, each with a cash deposit of 5.
                int paid = receive(), unpaid = receive();
                LaundryOrder o = ls.Get(paid);
                Assert.Equal(o.Total - 5, o.Open);
                // Delivering before the order is ready is refused.
                Assert.Throws<BusinessException>(delegate { ls.Deliver(paid, "C", Box(s, "C")); });   // not ready
                ls.SetStatus(paid, LaundryStatus.InProcess);
                // A status cannot step back to Received.
                Assert.Throws<BusinessException>(delegate { ls.SetStatus(paid, LaundryStatus.Received); });
                ls.SetStatus(paid, LaundryStatus.Ready);
                ls.SetStatus(unpaid, LaundryStatus.Ready);
                // Both orders are found by the customer's phone number.
                Assert.Equal(2, ls.Board("open", "0559876543").Count);
                Assert.Equal(LaundryStatus.Ready, ls.Board("open", "ام ساره").Single().Status);   // «أم سارة»: alef and taa marbuta fold
                Assert.Single(ls.Board("late", null));                // the demo's overdue order
                Assert.True(ls.Counts()[LaundryStatus.Ready] >= 2);

                ls.Deliver(paid, "C", Box(s, "C"));
                o = ls.Get(paid);
                Assert.Equal(LaundryStatus.Delivered, o.Status);
                // Delivering with a payment mode and box settles the balance still open.
                Assert.Equal(0m, o.Open);
                // Delivering with no payment mode leaves the amount owed.
                ls.Deliver(unpaid, null, null);
                o = ls.Get(unpaid);
                Assert.Equal(LaundryStatus.Delivered, o.Status);
                Assert.Equal(o.Total - 5, o.Open);
                ls.Pay(unpaid, 1, "C", Box(s, "C"));
                Assert.Equal(o.Open - 1, ls.Get(unpaid).Open);
                // o.Open was read before the payment of 1, so it is 1 more than what remains open.
                Assert.Throws<BusinessException>(delegate { ls.Pay(unpaid, o.Open, "C", Box(s, "C")); });   // more than is open
                Assert.Equal(3, ls.History(unpaid).Count);             // received, ready, delivered
            }
        }

        [Fact]
        public void Laundry_receipt_is_cancelled_by_a_credit_note()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                var ls = new LaundryService(s);
                int o = ls.Receive(new Intake { PayMode = "C", CashBankId = Box(s, "C"), Lines = { Piece(ls, "Shirt", 1) } });
                // Cancelling needs a reason that is not blank.
                Assert.Throws<BusinessException>(delegate { ls.Cancel(o, " "); });
                Document cn = new DocumentService(s).Get(ls.Cancel(o, "طلب الزبون"));
                Assert.Equal("P", cn.Status);
                // The credit note points at the order's invoice.
                Assert.Equal(ls.Get(o).DocumentId, cn.SourceDocId);
                Assert.Equal(LaundryStatus.Cancelled, ls.Get(o).Status);
                // An order that is already cancelled cannot be cancelled again.
                Assert.Throws<BusinessException>(delegate { ls.Cancel(o, "مرة أخرى"); });
            }
        }

        [Fact]
        public void Laundry_setup_saves_services_prices_and_express_settings()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                var ls = new LaundryService(s);
                int svc = ls.SaveService(new LaundryServiceDef { NameAr = "تعقيم", NameEn = "Sanitise", SortNo = 9 });
                // A second service with the same Arabic name is refused.
                Assert.Throws<BusinessException>(delegate { ls.SaveService(new LaundryServiceDef { NameAr = "تعقيم" }); });
                int pillow = ls.CreateGarment("وسادة", "Pillow", null);
                ls.SetPrice(pillow, svc, 11.5m);
                Assert.Equal(11.5m, ls.Garments().Single(g => g.ItemId == pillow).Prices[svc]);
                ls.SetPrice(pillow, svc, null);
                // Clearing the garment's only price takes it off the priced garment list.
                Assert.DoesNotContain(ls.Garments(), g => g.ItemId == pillow);

                // Express surcharge 30%, with a normal promise of 48 hours and an express promise
                // of 6 hours.
                ls.SaveSettings(30, 48, 6);
                Assert.Equal(30m, ls.ExpressPct);
                // The express promise is now about 6 hours ahead.
                Assert.InRange(ls.DefaultPromise(true), DateTime.Now.AddHours(5.9), DateTime.Now.AddHours(6));
                Assert.Throws<BusinessException>(delegate { ls.SaveSettings(30, 4, 6); });   // express slower than normal
            }
        }

        [Fact]
        public void Laundry_reports_run()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                Assert.NotEmpty(Run(LaundryReports.Pending, s).Rows);      // the demo's ready and late orders
                ReportResult daily = Run(LaundryReports.Daily, s);
                // The daily report's second total is a positive count.
                Assert.True((int)daily.Totals[1] > 0);
                Assert.NotEmpty(Run(LaundryReports.ByService, s).Rows);
            }
        }

        // ---------------------------------------------------------------- licence and screens

        [Fact]
        public void Edition_services_refuse_when_the_licence_is_for_another_edition()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                Assert.NotEmpty(new RestaurantService(s).Menu());
                // Licenses the same company for the laundry edition instead of the restaurant.
                TestEnv.LicenseFor(s.Company.NameAr, "300000000000003", null, Editions.Laundry);
                // The laundry licence does not include the touch-pos module.
                Assert.False(Editions.AllowsModule("touch-pos"));
                Assert.Throws<BusinessException>(delegate { new RestaurantService(s).Menu(); });
                Assert.Throws<BusinessException>(delegate { new LaundryService(s).Services(); });   // not this company's activity
                Assert.Throws<BusinessException>(delegate { new PharmacyService(s).Search("x"); });
                TestEnv.Unlicensed();
                // With no licence at all, the restaurant service fails with a licence exception
                // rather than a business error.
                Assert.Throws<Pelralin.Core.Licensing.LicenseRequiredException>(delegate { new RestaurantService(s).Menu(); });
            }
        }

        [Fact]
        public void Edition_screens_open_and_close()
        {
            foreach (string edition in new[] { Editions.Restaurant, Editions.Pharmacy, Editions.Laundry })
            {
                Session s = Open(edition);
                using (s.Db)
                {
                    Ui.Messages.Clear();
                    // Each edition opens its own screens; the recipe and drug card screens are
                    // opened for a demo item.
                    Form[] screens = edition == Editions.Restaurant
                        ? new Form[] { new RestaurantForm(), new RestaurantSetupForm(), new ReservationsForm(), new WasteForm(), new RecipeForm(ItemOf(s, "M01")) }
                        : edition == Editions.Pharmacy ? new Form[] { new PharmacyForm(), new PharmacySetupForm(), new DrugCardForm(ItemOf(s, "D001")) }
                        : new Form[] { new LaundryForm(), new LaundrySetupForm() };
                    foreach (Form f in screens)
                    {
                        f.Show();
                        Application.DoEvents();
                        var rf = f as RestaurantForm;
                        if (rf != null)
                        {
                            CompanyService.SetSetting(s.Db, RestaurantService.KeyDefaultPrinter, "Kitchen");
                            rf.StartCounter("T");
                            rf.AddItem(ItemOf(s, "M01"));
                            rf.SendKitchen();
                            rf.PayWith("C", Box(s, "C"));
                            Assert.Equal("P", new DocumentService(s).Get(rf.LastPaid).Status);
                        }
                        if (f is PharmacyForm) ((PharmacyForm)f).AddItem(ItemOf(s, "D004"));
                        if (f is LaundryForm) ((LaundryForm)f).AddPiece(new LaundryService(s).Garments().First().ItemId);
                        // Every screen is closed and disposed before the next one opens, so
                        // messages from closing are included in the ERROR check.
                        f.Close();
                        f.Dispose();
                    }
                    Assert.DoesNotContain(Ui.Messages, m => m.StartsWith("ERROR"));
                }
            }
        }
    }
}
