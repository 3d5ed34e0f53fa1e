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
            SlipPrinter.Printed.Clear();
            foreach (KitchenTicket t in rs.ClaimTickets(order)) SlipPrinter.PrintTo(RestaurantSlips.Kitchen(t), t.Printer);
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
    }
}
