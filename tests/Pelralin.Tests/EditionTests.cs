using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules;
using Pelralin.Core.EditionModules.Laundry;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    /// <summary>One job per edition, through the edition's own services, on a demo company of that edition.</summary>
    public class EditionTests
    {
        const string Pwd = "secret123";

        /// <summary>A new company licensed for the edition, seeded with the edition's demo, opened as its admin.</summary>
        static Session Open(string edition)
        {
            string root = TestEnv.Root;
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            string name = "اختبار " + edition + " " + tag;
            TestEnv.LicenseFor(name, "300000000000003", null, edition);
            var req = new NewCompanyRequest
            {
                Code = "T" + tag, NameAr = name, VatNo = "300000000000003", City = "الرياض", District = "العليا",
                Street = "طريق الملك فهد", BuildingNo = "1234", PostalCode = "12211", AdminPassword = Pwd, Activity = edition
            };
            string path = DemoData.CreateWith(AppPaths.CompaniesDir, req, EditionRegistry.DemoUsesTradingSample(edition),
                delegate(Session s) { EditionRegistry.SeedDemo(edition, s); });
            var db = CompanyService.OpenCompany(path);
            return new UserService(db).Login("admin", Pwd, CompanyService.Load(db));
        }

        static int Box(Session s, string kind) { return new MasterService(s).CashBanks().First(c => c.Kind == kind).Id; }

        [Fact]
        public void Restaurant_order_is_paid_into_a_posted_invoice()
        {
            Session s = Open(Editions.Restaurant);
            using (s.Db)
            {
                var rs = new RestaurantService(s);
                int burger = rs.Menu().First(m => m.Code == "M01").Id;
                string key;
                int order = rs.AddItem(0, null, "T", burger, 2, null, null, out key);
                rs.AdjustQty(order, key, 1, null);
                int inv = rs.Pay(order, "C", Box(s, "C"));
                Document d = new DocumentService(s).Get(inv);
                Assert.Equal("P", d.Status);
                Assert.Equal(3m, d.Lines.Single().Qty);
            }
        }

        [Fact]
        public void Pharmacy_refuses_to_sell_from_an_expired_batch()
        {
            Session s = Open(Editions.Pharmacy);
            using (s.Db)
            {
                var ph = new PharmacyService(s);
                int d001 = new ItemService(s).List(true).First(i => i.Code == "D001").Id;
                // Demo stock of D001: 40 valid less 2 sold = 38, plus 6 past expiry.
                Func<decimal, int> sell = delegate(decimal q)
                {
                    return ph.Sell(new PharmSale { PayMode = "C", CashBankId = Box(s, "C"), Lines = { new PharmLine { ItemId = d001, Qty = q } } });
                };
                Assert.Throws<BusinessException>(delegate { sell(39); });
                Assert.Equal("P", new DocumentService(s).Get(sell(38)).Status);
            }
        }

        [Fact]
        public void Laundry_intake_is_received_then_delivered_and_paid()
        {
            Session s = Open(Editions.Laundry);
            using (s.Db)
            {
                var ls = new LaundryService(s);
                int service = ls.Services().First().Id;
                int garment = ls.Garments().First(g => g.Prices.ContainsKey(service)).ItemId;
                int o = ls.Receive(new Intake { Phone = "0550000199", CustomerName = "زبون اختبار", PayMode = "R",
                    Lines = { new IntakeLine { ItemId = garment, ServiceId = service, Qty = 2 } } });
                Assert.True(ls.Get(o).Open > 0);
                Assert.Throws<BusinessException>(delegate { ls.Deliver(o, "C", Box(s, "C")); });
                ls.SetStatus(o, LaundryStatus.InProcess);
                ls.SetStatus(o, LaundryStatus.Ready);
                ls.Deliver(o, "C", Box(s, "C"));
                LaundryOrder done = ls.Get(o);
                Assert.Equal(LaundryStatus.Delivered, done.Status);
                Assert.Equal(0m, done.Open);
            }
        }
    }
}
