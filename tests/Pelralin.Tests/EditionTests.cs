using System;
using System.Collections.Generic;
using System.Linq;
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
        const string Pwd = "secret123";

        /// <summary>A new company licensed for the edition, seeded with the edition's demo, opened as its admin
        /// and set as the screens' session.</summary>
        static Session Open(string edition)
        {
            string root = TestEnv.Root;
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string name = "اختبار " + edition + " " + tag + root.Substring(root.Length - 4);
            TestEnv.LicenseFor(name, "300000000000003", null, edition);
            var req = new NewCompanyRequest
            {
                Code = "T" + tag, NameAr = name, VatNo = "300000000000003", City = "الرياض", District = "العليا",
                Street = "طريق الملك فهد", BuildingNo = "1234", PostalCode = "12211", AdminPassword = Pwd, Activity = edition
            };
            string path = DemoData.CreateWith(AppPaths.CompaniesDir, req, EditionRegistry.DemoUsesTradingSample(edition),
                delegate(Session s) { EditionRegistry.SeedDemo(edition, s); });
            var db = CompanyService.OpenCompany(path);
            Session session = new UserService(db).Login("admin", Pwd, CompanyService.Load(db));
            AppState.Session = session;
            Ui.TestMode = true;
            return session;
        }

        static int Box(Session s, string kind) { return new MasterService(s).CashBanks().First(c => c.Kind == kind).Id; }
        static int ItemOf(Session s, string code) { return new ItemService(s).List(true).First(i => i.Code == code).Id; }
        static ReportResult Run(ReportDef def, Session s)
        {
            return def.Run(new ReportService(s), new ReportParams { From = DateTime.Today.AddDays(-1), To = DateTime.Today });
        }

        // ---------------------------------------------------------------- restaurant

        /// <summary>Kitchen slips as SendKitchen prints them: one per claimed ticket, to its printer.</summary>
        static List<SlipPrinter> SendKitchen(RestaurantService rs, int order)
        {
            PrintNotices(rs, order);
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
                MenuEntry burger = menu.First(m => m.Code == "M01"), cheese = menu.First(m => m.Code == "A01"), juice = menu.First(m => m.Code == "M04");
                Assert.True(cheese.IsAddon && juice.CategoryId.HasValue);
                rs.SetRoute(juice.CategoryId.Value, "Bar");
                int table = rs.Map(null).First(t => !t.Busy).Table.Id;
                string key, addonKey;
                int order = rs.AddItem(0, table, "D", burger.Id, 1, null, null, out key);
                rs.AddItem(order, null, null, cheese.Id, 1, null, key, out addonKey);
                rs.SetNote(order, key, "بدون بصل");
                rs.AddItem(order, null, null, juice.Id, 2, null, null, out _);
                Assert.Equal(order, rs.OpenOrderOf(table));
                Assert.Throws<BusinessException>(delegate { rs.AddItem(order, null, null, juice.Id, 1, null, key, out _); });   // not an add-on

                List<SlipPrinter> slips = SendKitchen(rs, order);
                Assert.Equal(new[] { "Bar", "Kitchen" }, slips.Select(p => p.Printer).OrderBy(p => p).ToArray());
                string kitchen = slips.First(p => p.Printer == "Kitchen").AllText;
                Assert.Contains(cheese.Name, kitchen);
                Assert.Contains("بدون بصل", kitchen);
                Assert.DoesNotContain(juice.Name, kitchen);
                Assert.Equal(1m, rs.SentQty(order, key));
                Assert.Empty(SendKitchen(rs, order));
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
                Assert.Throws<BusinessException>(delegate { rs.MoveTable(order, busy); });
                rs.MoveTable(order, free[1]);
                Assert.Null(rs.OpenOrderOf(free[0]));
                Assert.Equal(order, rs.OpenOrderOf(free[1]));

                var all = new Dictionary<string, decimal> { { burger, 2 }, { juice, 1 } };
                Assert.Throws<BusinessException>(delegate { rs.PayPart(order, all, "C", Box(s, "C"), null); });
                var take = new Dictionary<string, decimal> { { burger, 1 } };
                decimal part = rs.PartTotal(order, take);
                int paid = rs.PayPart(order, take, "C", Box(s, "C"), part);
                Document p = docs.Get(paid);
                Assert.Equal("P", p.Status);
                Assert.Equal(part, p.Total);
                Assert.Equal(1m, rs.GetOrder(order).Lines.First(l => l.LineKey == burger).Qty);

                decimal rest = rs.GetOrder(order).Total;
                Assert.Throws<BusinessException>(delegate { rs.Pay(order, "C", Box(s, "B"), rest); });   // cash into a bank
                Assert.Throws<BusinessException>(delegate { rs.Pay(order, "K", Box(s, "B"), rest + 1); }); // total changed
                Document inv = docs.Get(rs.Pay(order, "K", Box(s, "B"), rest));
                Assert.Equal("P", inv.Status);
                Assert.Equal(rest, inv.Total);
                Assert.Null(rs.OpenOrderOf(free[1]));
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
                Assert.Throws<BusinessException>(delegate { rs.AdjustQty(order, key, -1, null); });
                rs.RemoveLine(order, key, "احترق");
                Assert.Throws<BusinessException>(delegate { rs.GetOrder(order); });   // emptied order is gone
                SlipPrinter notice = PrintNotices(rs, order).Single();
                Assert.Equal("Kitchen", notice.Printer);
                Assert.Contains("احترق", notice.AllText);

                int waste = rs.WasteDraft(DateTime.Today, DateTime.Today);
                Document ao = new DocumentService(s).Get(waste);
                Assert.Equal("AO", ao.DocType);
                Assert.Equal(0.3m, ao.Lines.Single(l => l.ItemId == ItemOf(s, "I02")).Qty);   // 2 × 0.15 kg mince
                Assert.Equal(2m, ao.Lines.Single(l => l.ItemId == ItemOf(s, "I01")).Qty);
                Assert.Equal(0, rs.WasteDraft(DateTime.Today, DateTime.Today));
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
                DateTime at = DateTime.Now.AddMinutes(10);
                int id = res.Save(new Reservation { CustomerName = "زبون", Phone = "0500000001", Guests = 4, At = at, TableId = table });
                Assert.Throws<BusinessException>(delegate { res.Save(new Reservation { CustomerName = "آخر", At = at.AddMinutes(30), TableId = table }); });
                Assert.Equal(table, res.Upcoming(60)[table].TableId);
                Assert.Equal(table, res.Seat(id, null));
                Assert.Throws<BusinessException>(delegate { res.Close(id, ReservationStatus.NoShow); });
                int order = rs.AddItem(0, table, "D", ItemOf(s, "M02"), 1, null, null, out _);
                Assert.Equal(4, rs.GetOrder(order).GuestCount);
                Assert.Equal(order, res.Get(id).OrderId);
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
                Assert.Throws<BusinessException>(delegate { rc.Save(shawarma, new[] { new RecipeLine { ComponentId = ItemOf(s, "M01"), Qty = 1 } }); });
                Assert.Throws<BusinessException>(delegate { rc.Save(ItemOf(s, "I03"), new[] { new RecipeLine { ComponentId = ItemOf(s, "I01"), Qty = 1 } }); });
                Assert.Equal(2, rc.Get(shawarma).Count);
            }
        }

        [Fact]
        public void Restaurant_reports_run()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                ReportResult byType = Run(RestaurantReports.ByType, s);
                Assert.Equal(2, byType.Rows.Count);                  // the demo's paid takeaway and dine-in
                Assert.Equal(2, Run(RestaurantReports.ByWaiter, s).Totals[1]);
                Assert.Equal(5, Run(RestaurantReports.RecipeCost, s).Rows.Count);
                foreach (ReportDef d in new[] { RestaurantReports.Delivery, RestaurantReports.Voids, RestaurantReports.Kitchen,
                    RestaurantReports.RecipeConsumption, RestaurantReports.IngredientMovement })
                    Assert.NotNull(Run(d, s).Title);
                Assert.NotEmpty(Run(RestaurantReports.IngredientMovement, s).Rows);
            }
        }
    }
}
