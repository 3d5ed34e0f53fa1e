/*
 * Builds a demo company. Create draws a fresh random admin password, keeps it in a static field
 * read through DemoPassword, and passes a fixed request to CreateWith. CreateWith makes the
 * company database, either through an injected function or through CompanyService.Create. It then
 * opens that database and logs in as the admin with the request's password. On that one session it
 * runs the sample seeding and then the optional caller callback, before the database is disposed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Clean demo company: synthetic identities only, synthetic trading data only.
    /// Its admin password is freshly random on every creation and is available only
    /// through DemoPassword.
    /// </summary>
    public static class DemoData
    {
        /// <summary>
        /// Shared by every caller. Each Create call overwrites it, but CreateWith leaves it
        /// unchanged, so it reflects the last Create rather than the last company built.
        /// </summary>
        private static string _lastPassword;

        /// <summary>Password of the most recently created demo (random per creation; never persisted anywhere).</summary>
        public static string DemoPassword { get { return _lastPassword; } }

        /// <summary>10-character random password (unambiguous letters + digits).</summary>
        public static string NewPassword()
        {
            // 54 symbols: letters without i, l and o in either case, plus digits 2 to 9. Each
            // random byte picks one symbol by its remainder.
            const string alpha = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKMNPQRSTUVWXYZ23456789";
            byte[] bytes = new byte[10];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(bytes); }
            char[] ch = new char[10];
            for (int i = 0; i < 10; i++) ch[i] = alpha[bytes[i] % alpha.Length];
            // Guarantee at least one digit: position 2 is always a digit.
            ch[2] = "23456789"[bytes[2] % 8];
            return new string(ch);
        }

        /// <summary>Creates the clean demo company and returns its DB path.</summary>
        public static string Create(string dir)
        {
            string pass = NewPassword();
            _lastPassword = pass;
            // The code is DEMO followed by the month, day, hour, minute and second of the local
            // clock.
            string code = "DEMO" + DateTime.Now.ToString("MMddHHmmss");
            // A demo always gets the sample trading data and no callback. Its fiscal year starts
            // on 1 January of the current year.
            return CreateWith(dir, new NewCompanyRequest {
                Code = code, NameAr = "شركة تجريبية (بيانات وهمية)", NameEn = "Demo Company (synthetic data)",
                VatNo = "300000000000003", Address = "عنوان تجريبي", City = "الرياض", District = "حي تجريبي", Street = "شارع تجريبي", BuildingNo = "1111", PostalCode = "11111",
                Phone = "0000000000", AdminUser = "admin", AdminPassword = pass, AdminFullName = "مدير تجريبي",
                FiscalYearStart = new DateTime(DateTime.Today.Year, 1, 1), PricesIncludeVat = true }, true, null);
        }

        /// <summary>Creates a company from <paramref name="req"/> through CompanyService.Create, then seeds it.</summary>
        public static string CreateWith(string dir, NewCompanyRequest req, bool tradingSample, Action<Session> extra)
        {
            return CreateWith(dir, req, tradingSample, extra, null);
        }

        /// <summary>
        /// Same, with the create step injectable; CompanyService.Create is used when
        /// <paramref name="create"/> is null.
        /// </summary>
        public static string CreateWith(string dir, NewCompanyRequest req, bool tradingSample, Action<Session> extra,
            Func<string, NewCompanyRequest, string> create)
        {
            // A non-null create replaces CompanyService.Create. Its returned path is opened next,
            // so it must point at a company database built from req.
            string path = create != null ? create(dir, req) : CompanyService.Create(dir, req);
            using (Db db = CompanyService.OpenCompany(path))
            {
                // Login uses the request's password, so the create step must have stored the same
                // admin credentials. A null AdminUser falls back to admin.
                Session s = new UserService(db).Login(req.AdminUser ?? "admin", req.AdminPassword, CompanyService.Load(db));
                // Seeding runs before the callback, so extra can build on the sample items,
                // parties and documents.
                if (tradingSample) SeedTrading(s);
                if (extra != null) extra(s);
            }
            return path;
        }

        static void SeedTrading(Session s)
        {
            MasterService ms = new MasterService(s);
            // Expects units named Piece and Carton in English to exist in a newly created company.
            // Find takes the first match.
            int pieceId = ms.Units().Find(delegate(SimpleEntity u) { return u.NameEn == "Piece"; }).Id;
            int cartonId = ms.Units().Find(delegate(SimpleEntity u) { return u.NameEn == "Carton"; }).Id;
            int catId = ms.SaveSimple("Categories", new SimpleEntity { Code = "2", NameAr = "أجهزة", NameEn = "Devices" });
            int whId = ms.SaveSimple("Warehouses", new SimpleEntity { Code = "2", NameAr = "مستودع الفرع", NameEn = "Branch warehouse" });

            ItemService isv = new ItemService(s);
            // Each row holds code, Arabic name, English name, sale price and unit cost. The cost
            // column is read only by the OS document below.
            string[][] catalog = new string[][] {
                new string[] { "1001", "قلم حبر أزرق", "Blue pen", "2.5", "1.2" },
                new string[] { "1002", "دفتر 100 ورقة", "Notebook 100p", "8", "4.5" },
                new string[] { "1003", "آلة حاسبة", "Calculator", "45", "28" },
                new string[] { "1004", "ورق طباعة A4", "A4 paper ream", "22", "15" },
                new string[] { "2001", "خدمة صيانة", "Maintenance service", "100", "0" }
            };
            int[] itemIds = new int[catalog.Length];
            for (int i = 0; i < catalog.Length; i++)
            {
                // Only the third item gets the category, and the fifth gets item type V. Prices
                // parse with the invariant culture, so "2.5" reads the same under any locale.
                Item it = new Item { Code = catalog[i][0], NameAr = catalog[i][1], NameEn = catalog[i][2],
                    BaseUnitId = pieceId, CategoryId = (i == 2 ? (int?)catId : null), ItemType = (i == 4 ? "V" : "S"),
                    VatRate = 15m, SalePrice = decimal.Parse(catalog[i][3], System.Globalization.CultureInfo.InvariantCulture), MinQty = 10 };
                it.Units.Add(new ItemUnit { UnitId = pieceId, Factor = 1, IsBase = true, Barcode = "200000" + catalog[i][0], SalePrice = it.SalePrice });
                // The first four items also sell by the carton of 12 at twelve times the piece
                // price, e.g. Blue pen 2.5 becomes 30, with barcode 2900001001.
                if (i < 4) it.Units.Add(new ItemUnit { UnitId = cartonId, Factor = 12, Barcode = "290000" + catalog[i][0], SalePrice = it.SalePrice * 12 });
                itemIds[i] = isv.Save(it);
            }
            PartyService ps = new PartyService(s);
            int cA = ps.Save(new Party { Kind = "C", NameAr = "مؤسسة النجاح التجريبية", NameEn = "Success Est. (demo)", Mobile = "0500000001", CreditLimit = 5000, PaymentDays = 30 });
            int cB = ps.Save(new Party { Kind = "C", NameAr = "شركة الأفق التجريبية", NameEn = "Horizon Co. (demo)", Mobile = "0500000002" });
            int sup = ps.Save(new Party { Kind = "S", NameAr = "مورد القرطاسية التجريبي", NameEn = "Stationery Supplier (demo)", Mobile = "0500000003", VatNo = "310000000000003" });
            DocumentService d = new DocumentService(s);
            DateTime fyStart = new DateTime(DateTime.Today.Year, 1, 1);
            // Opening documents are dated on the fiscal year start, ahead of the trading
            // documents, which are dated from ten days back.
            Document os = d.NewDraft("OS"); os.DocDate = fyStart;
            // 100 pieces of each stock item at its cost column, e.g. 100 calculators at 28.
            for (int i = 0; i < 4; i++) os.Lines.Add(new DocLine { ItemId = itemIds[i], UnitId = pieceId, Factor = 1, Qty = 100, UnitPrice = decimal.Parse(catalog[i][4], System.Globalization.CultureInfo.InvariantCulture) });
            d.SaveAndPost(os);
            Document ob = d.NewDraft("OB"); ob.DocDate = fyStart;
            // Customer A gets a 1500 debit, the supplier an 800 credit and cash a 5000 debit.
            ob.Lines.Add(new DocLine { PartyId = cA, Debit = 1500, Description = "رصيد افتتاحي" });
            ob.Lines.Add(new DocLine { PartyId = sup, Credit = 800, Description = "رصيد افتتاحي" });
            ob.Lines.Add(new DocLine { AccountId = new AccountService(s).BySystemKey("CASH").Id, Debit = 5000, Description = "رصيد افتتاحي" });
            d.SaveAndPost(ob);
            DateTime day0 = DateTime.Today.AddDays(-10);
            Document pp = d.NewDraft("PI"); pp.DocDate = day0; pp.PartyId = sup; pp.PayMode = "R"; pp.PricesIncVat = false;
            pp.EvidenceKind = "T"; pp.SupplierInvNo = "DEMO-1001"; pp.SupplierInvDate = day0;
            // 5 cartons of factor 12 make 60 pens at 13.2 per carton, so 1.1 per pen. Prices here
            // exclude VAT.
            pp.Lines.Add(new DocLine { ItemId = itemIds[0], UnitId = cartonId, Factor = 12, Qty = 5, UnitPrice = 13.2m, VatRate = 15 });
            pp.Lines.Add(new DocLine { ItemId = itemIds[2], UnitId = pieceId, Factor = 1, Qty = 10, UnitPrice = 27, VatRate = 15 });
            d.SaveAndPost(pp);
            Document si = d.NewDraft("SI"); si.DocDate = day0.AddDays(2); si.PartyId = cA; si.PayMode = "R";
            // Gross prices include 15% VAT and match the catalog: 51.75 = 45 × 1.15 and 115 = 100
            // × 1.15.
            si.Lines.Add(new DocLine { ItemId = itemIds[2], UnitId = pieceId, Factor = 1, Qty = 3, GrossPrice = 51.75m, VatRate = 15 });
            si.Lines.Add(new DocLine { ItemId = itemIds[4], UnitId = pieceId, Factor = 1, Qty = 1, GrossPrice = 115, VatRate = 15 });
            d.SaveAndPost(si);
            // No PartyId is set, with pay mode C. The price 9.2 = 8 × 1.15 for each of four
            // notebooks.
            Document cashInv = d.NewDraft("SI"); cashInv.DocDate = day0.AddDays(3); cashInv.PayMode = "C";
            cashInv.Lines.Add(new DocLine { ItemId = itemIds[1], UnitId = pieceId, Factor = 1, Qty = 4, GrossPrice = 9.2m, VatRate = 15 });
            d.SaveAndPost(cashInv);
            Document rv = d.NewDraft("RV"); rv.DocDate = day0.AddDays(5);
            rv.Lines.Add(new DocLine { PartyId = cA, Credit = 200, Description = "دفعة من الحساب" });
            d.SaveAndPost(rv);
            // Reads rv.Id after SaveAndPost, so this relies on posting having given the receipt
            // its id.
            d.AutoAllocate(rv.Id);
            Document tr = d.NewDraft("TR"); tr.DocDate = day0.AddDays(6); tr.ToWarehouseId = whId;
            tr.Lines.Add(new DocLine { ItemId = itemIds[3], UnitId = pieceId, Factor = 1, Qty = 20 });
            d.SaveAndPost(tr);
            Document qt = d.NewDraft("QT"); qt.DocDate = DateTime.Today; qt.PartyId = cB;
            // 2 cartons at 303.6 = 12 × 22 × 1.15. The quote is only saved as a draft, never
            // posted.
            qt.Lines.Add(new DocLine { ItemId = itemIds[3], UnitId = cartonId, Factor = 12, Qty = 2, GrossPrice = 303.6m, VatRate = 15 });
            d.SaveDraft(qt);
        }
    }
}
