/*
 * Seeds a restaurant demo dataset through the service layer, with every service sharing one
 * Session. Seed first creates raw ingredients and menu items, then attaches recipes to the menu
 * items, and then posts an opening stock document for the ingredients and water. It then builds
 * dining areas, tables, a driver and the delivery-fee setting, and finally places three orders and
 * a reservation. Each step uses ids returned by earlier steps, so the order of the sections
 * matters. L and CashBox are small helpers for recipe lines and cash/bank lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Restaurant
{
    /// <summary>بيانات تجريبية للمطعم.</summary>
    internal static class RestaurantDemo
    {
        public static void Seed(Session s)
        {
            MasterService ms = new MasterService(s);
            ItemService items = new ItemService(s);
            RestaurantService svc = new RestaurantService(s);

            // First throws InvalidOperationException when no unit named "Piece" or "Kg" exists, so
            // Seed needs these units to be present already.
            int piece = ms.Units().First(u => u.NameEn == "Piece").Id;
            int kg = ms.Units().First(u => u.NameEn == "Kg").Id;
            var cats = ms.Categories();
            // Projecting to int? makes FirstOrDefault return null when the category is missing, so
            // items are saved without a category instead of failing.
            int? food = cats.Where(c => c.NameEn == "Food").Select(c => (int?)c.Id).FirstOrDefault();
            int? beverages = cats.Where(c => c.NameEn == "Beverages").Select(c => (int?)c.Id).FirstOrDefault();
            // The returned int is used as the category for every raw ingredient below.
            int ingredients = ms.SaveSimple("Categories", new SimpleEntity { Code = "9", NameAr = "مكونات المطبخ", NameEn = "Kitchen ingredients" });

            Func<string, string, string, string, int, int?, decimal, decimal, bool, int> I = (code, ar, en, type, unit, cat, price, cost, addon) =>
            {
                Item it = new Item { Code = code, NameAr = ar, NameEn = en, ItemType = type, BaseUnitId = unit, CategoryId = cat, VatRate = 15, SalePrice = price, StdCost = cost, IsAddon = addon };
                it.Units.Add(new ItemUnit { UnitId = unit, Factor = 1, IsBase = true, SalePrice = price, Barcode = "" });
                return items.Save(it);
            };
            // خامات
            int bunId = I("I01", "خبز برجر", "Burger bun", "S", piece, ingredients, 0, 1.00m, false);
            int meatId = I("I02", "لحم بقري مفروم", "Minced beef", "S", kg, ingredients, 0, 38m, false);
            int cheeseId = I("I03", "جبن شيدر", "Cheddar cheese", "S", kg, ingredients, 0, 42m, false);
            int chickenId = I("I04", "صدر دجاج", "Chicken breast", "S", kg, ingredients, 0, 26m, false);
            int saajId = I("I05", "خبز صاج", "Saj bread", "S", piece, ingredients, 0, 0.50m, false);
            int doughId = I("I06", "عجينة بيتزا", "Pizza dough", "S", piece, ingredients, 0, 2.50m, false);
            int sauceId = I("I07", "صلصة طماطم", "Tomato sauce", "S", kg, ingredients, 0, 9m, false);
            int orangeId = I("I08", "برتقال طازج", "Fresh oranges", "S", kg, ingredients, 0, 6m, false);
            int waterId = I("D01", "مياه معدنية 330 مل", "Mineral water 330 ml", "S", piece, beverages, 1.74m, 0.60m, false);
            // أصناف المنيو
            int burgerId = I("M01", "برجر لحم", "Beef burger", "V", piece, food, 21.74m, 0, false);
            int shawarmaId = I("M02", "شاورما دجاج", "Chicken shawarma", "V", piece, food, 11.30m, 0, false);
            int pizzaId = I("M03", "بيتزا مارجريتا", "Margherita pizza", "V", piece, food, 26.09m, 0, false);
            int juiceId = I("M04", "عصير برتقال طازج", "Fresh orange juice", "V", piece, beverages, 8.70m, 0, false);
            int extraCheeseId = I("A01", "جبنة إضافية", "Extra cheese", "V", piece, food, 2.61m, 0, true);
            int deliveryItemId = I("F01", "رسوم توصيل", "Delivery fee", "V", piece, null, 8.70m, 0, false);

            // وصفات
            RecipeService rs = new RecipeService(s);
            // Component quantities are per one menu unit, in the component's base unit. At the
            // costs given above, one burger is 1.00 + 0.15×38 + 0.03×42 = 7.96.
            rs.Save(burgerId, new[] { L(bunId, 1), L(meatId, 0.15m), L(cheeseId, 0.03m) });
            rs.Save(shawarmaId, new[] { L(saajId, 1), L(chickenId, 0.12m) });
            rs.Save(pizzaId, new[] { L(doughId, 1), L(sauceId, 0.08m), L(cheeseId, 0.10m) });
            rs.Save(juiceId, new[] { L(orangeId, 0.4m) });
            rs.Save(extraCheeseId, new[] { L(cheeseId, 0.02m) });

            // رصيد أول المدة: خامات + مياه
            DocumentService docs = new DocumentService(s);
            Document os = docs.NewDraft("OS");
            // The opening document is dated 1 January of the current year.
            os.DocDate = new DateTime(DateTime.Today.Year, 1, 1);
            // Each row holds item (I), quantity (Q), unit cost (C) and unit (U). For example, beef
            // is 30 kg × 38 = 1140.
            var opening = new[] { new { I = bunId, Q = 200m, C = 1.00m, U = piece }, new { I = meatId, Q = 30m, C = 38m, U = kg }, new { I = cheeseId, Q = 15m, C = 42m, U = kg }, new { I = chickenId, Q = 25m, C = 26m, U = kg }, new { I = saajId, Q = 300m, C = 0.50m, U = piece }, new { I = doughId, Q = 100m, C = 2.50m, U = piece }, new { I = sauceId, Q = 10m, C = 9m, U = kg }, new { I = orangeId, Q = 40m, C = 6m, U = kg }, new { I = waterId, Q = 240m, C = 0.60m, U = piece } };
            foreach (var l in opening)
                os.Lines.Add(new DocLine { ItemId = l.I, UnitId = l.U, Factor = 1, Qty = l.Q, UnitPrice = l.C });
            docs.SaveAndPost(os);

            // الصالة
            int hall = svc.SaveArea(new RestArea { Name = "الصالة الرئيسية", SortNo = 1 });
            int families = svc.SaveArea(new RestArea { Name = "قسم العائلات", SortNo = 2 });
            var tables = new List<int>();
            // Hall tables "1"–"8" sit at indexes 0–7 and family tables "9"–"12" at 8–11, so
            // tables[1] is table 2 and tables[8] is table 9.
            for (int i = 1; i <= 8; i++) tables.Add(svc.SaveTable(new RestTable { AreaId = hall, Name = i.ToString(), Seats = 4, SortNo = i }));
            for (int i = 9; i <= 12; i++) tables.Add(svc.SaveTable(new RestTable { AreaId = families, Name = i.ToString(), Seats = 6, SortNo = i }));
            svc.SaveDriver(new RestDriver { Name = "مندوب التوصيل (تجربة)", Phone = "0500000009" });
            svc.SetDeliveryItem(deliveryItemId);

            // طلب سفري مدفوع نقداً
            int o1 = svc.AddItem(0, null, "T", burgerId, 2, null, null, out _);
            svc.AddItem(o1, null, null, juiceId, 2, null, null, out _);
            svc.Pay(o1, "C", CashBox(s, "C"), null, null);
            // طاولة 2: بيتزا + مياه بدفع مختلط
            int o2 = svc.AddItem(0, tables[1], "D", pizzaId, 1, null, null, out _);
            svc.AddItem(o2, null, null, waterId, 2, null, null, out _);
            // Total is read after both lines are saved, so the split below always sums to the
            // amount due. For a total of 30, cash takes 20 and the "B" box takes 10.
            decimal due = docs.Get(o2).Total;
            svc.Pay(o2, "M", null, due, new List<DocPayment> { new DocPayment { PayMode = "C", CashBankId = CashBox(s, "C"), Amount = 20m }, new DocPayment { PayMode = "K", CashBankId = CashBox(s, "B"), Amount = due - 20m } });
            // طاولة 1: طاولة مفتوحة (لم تُدفع) ببرجر + إضافة جبنة + شاورما
            int o3 = svc.AddItem(0, tables[0], "D", burgerId, 1, "بدون بصل", null, out string burgerRef);
            svc.AddItem(o3, null, null, extraCheeseId, 1, null, burgerRef, out _);
            svc.AddItem(o3, null, null, shawarmaId, 2, null, null, out _);
            svc.SetGuests(o3, 3);
            // حجز قادم على الطاولة 9
            DateTime at = DateTime.Today.AddHours(21);
            // If 21:00 today is less than 30 minutes ahead or already past, the reservation moves
            // to tomorrow. At 20:45, 21:00 < 21:15, so it moves.
            if (at < DateTime.Now.AddMinutes(30)) at = at.AddDays(1);
            new ReservationService(s).Save(new Reservation { CustomerName = "عائلة أبو أحمد (تجربة)", Phone = "0500000010", Guests = 6, At = at, DurationMin = 120, TableId = tables[8], Notes = "عيد ميلاد" });
        }

        private static RecipeLine L(int component, decimal qty)
        { return new RecipeLine { ComponentId = component, Qty = qty }; }

        /// <summary>
        /// Returns the first cash/bank record of the given kind and throws when none exists. Each
        /// call creates its own MasterService.
        /// </summary>
        private static int CashBox(Session s, string kind)
        { return new MasterService(s).CashBanks().First(c => c.Kind == kind).Id; }
    }
}
