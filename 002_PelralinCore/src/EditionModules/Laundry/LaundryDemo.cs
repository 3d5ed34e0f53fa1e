/*
 * Fills the database with laundry demo data through LaundryService and MasterService. It saves
 * four services and thirteen garments, each priced for some of those services, then creates six
 * orders and one quote. Garment ids are kept by English name so that order lines can refer to
 * them. A cash/bank entry of kind "C" and one of kind "B" must already exist. The split order
 * reuses the quote's total, and the last order is changed directly in LaundryOrders after its
 * status step.
 */
using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Laundry
{
    /// <summary>بيانات تجريبية للمغسلة: خدمات وقطع بأسعارها، وطلبات بحالات مختلفة (تسليم وعربون ودفع مقسّم وتأخير).</summary>
    internal static class LaundryDemo
    {
        public static void Seed(Pelralin.Core.Services.Session s)
        {
            var svc = new LaundryService(s);
            var r = new MasterService(s);

            // The returned ids are kept as w, i, d and o and are reused both for SetPrice and for
            // order lines.
            int w = svc.SaveService(new LaundryServiceDef { NameAr = "غسيل وكوي",   NameEn = "Wash & iron",  SortNo = 1 });
            int i = svc.SaveService(new LaundryServiceDef { NameAr = "كوي فقط",     NameEn = "Iron only",    SortNo = 2 });
            int d = svc.SaveService(new LaundryServiceDef { NameAr = "تنظيف جاف",   NameEn = "Dry cleaning", SortNo = 3 });
            int o = svc.SaveService(new LaundryServiceDef { NameAr = "غسيل فقط",    NameEn = "Wash only",    SortNo = 4 });

            var cats = r.Categories();
            // Yields null when no category has the code, so the garment is then created without a
            // category rather than failing.
            Func<string, int?> cat = code => cats.Where(c => c.Code == code).Select(c => (int?)c.Id).FirstOrDefault();
            int? clothes = cat("2"), houses = cat("3"), home = cat("4");

            // Columns W, I, D and O hold the garment's price for services w, i, d and o. A zero
            // means no price is stored for that service; for example, Suit gets only i at 12 and d
            // at 30.
            var rows = new[]
            {
                new { Ar = "ثوب رجالي", En = "Thobe", C = clothes, W = 8m, I = 4m, D = 15m, O = 0m },
                new { Ar = "شماغ / غترة", En = "Shemagh / ghutra", C = clothes, W = 6m, I = 3m, D = 10m, O = 0m },
                new { Ar = "قميص", En = "Shirt", C = clothes, W = 6m, I = 3m, D = 12m, O = 0m },
                new { Ar = "بنطلون", En = "Trousers", C = clothes, W = 7m, I = 4m, D = 12m, O = 0m },
                new { Ar = "بدلة كاملة", En = "Suit", C = clothes, W = 0m, I = 12m, D = 30m, O = 0m },
                new { Ar = "جاكيت / بشت", En = "Jacket / bisht", C = clothes, W = 0m, I = 10m, D = 35m, O = 0m },
                new { Ar = "عباية", En = "Abaya", C = houses, W = 10m, I = 6m, D = 18m, O = 0m },
                new { Ar = "فستان", En = "Dress", C = houses, W = 15m, I = 8m, D = 30m, O = 0m },
                new { Ar = "ملابس أطفال", En = "Children's garment", C = houses, W = 5m, I = 3m, D = 0m, O = 4m },
                new { Ar = "بطانية", En = "Blanket", C = home, W = 0m, I = 0m, D = 40m, O = 25m },
                new { Ar = "مفرش سرير", En = "Bed sheet", C = home, W = 12m, I = 6m, D = 0m, O = 9m },
                new { Ar = "ستارة (للمتر)", En = "Curtain (per metre)", C = home, W = 0m, I = 0m, D = 15m, O = 10m },
                new { Ar = "سجادة (للمتر المربع)", En = "Carpet (per m²)", C = home, W = 0m, I = 0m, D = 0m, O = 12m }
            };
            var ids = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var x in rows)
            {
                int id = svc.CreateGarment(x.Ar, x.En, x.C);
                // English names must be unique across rows, or a later row overwrites an earlier
                // id; ln looks names up here, so a misspelled name in a line throws
                // KeyNotFoundException.
                ids[x.En] = id;
                // Only positive prices are stored; zeros are skipped.
                if (x.W > 0) svc.SetPrice(id, w, x.W);
                if (x.I > 0) svc.SetPrice(id, i, x.I);
                if (x.D > 0) svc.SetPrice(id, d, x.D);
                if (x.O > 0) svc.SetPrice(id, o, x.O);
            }

            // First throws if no cash/bank entry of this kind exists.
            int cash = r.CashBanks().First(c => c.Kind == "C").Id;
            int bank = r.CashBanks().First(c => c.Kind == "B").Id;
            // Builds a line from a garment's English name, a service id and a quantity. Step 5
            // quotes the same lines that order 6 then receives, and order 6 splits payment into
            // 100 plus Total − 100, so the two parts always add up to the quoted amount.
            Func<string, int, decimal, IntakeLine> ln = (en, sv, q) => new IntakeLine { ItemId = ids[en], ServiceId = sv, Qty = q };

            // 1) طلب نقدي يُجهَّز ثم يُسلَّم فوراً
            int o1 = svc.Receive(new Intake { Phone = "0550000101", CustomerName = "أبو فهد (تجربة)", PayMode = "C", CashBankId = cash,
                Lines = { ln("Thobe", w, 5), ln("Shemagh / ghutra", w, 3) } });
            // The two status changes come before Deliver, in the sequence the order's comment
            // describes.
            svc.SetStatus(o1, "P"); svc.SetStatus(o1, "Y"); svc.Deliver(o1, null, null);

            // 2) طلب آجل بعربون نقدي جزئي (الآجل = الكل − العربون)
            int o2 = svc.Receive(new Intake { Phone = "0550000102", CustomerName = "أم سارة (تجربة)", PayMode = "R", Deposit = 20m, DepositMode = "C", DepositBoxId = cash,
                Lines = { ln("Abaya", d, 2), ln("Dress", d, 1), ln("Children's garment", w, 4) } });
            // Order 2 stops at status Y without Deliver.
            svc.SetStatus(o2, "P"); svc.SetStatus(o2, "Y");

            // 3) طلب آجل قيد التجهيز مع ملاحظة عن بقعة على قطعة
            int o3 = svc.Receive(new Intake { Phone = "0550000101", PayMode = "R",
                Lines = { ln("Suit", d, 1), ln("Shirt", i, 6) }, Notes = "بقعة على كم القميص الأبيض" });
            // Order 3 is left at status P.
            svc.SetStatus(o3, "P");

            // 4) طلب مستعجل يُدفع بالشبكة
            svc.Receive(new Intake { Phone = "0550000103", CustomerName = "محمد العتيبي (تجربة)", Express = true, PayMode = "K", CashBankId = bank,
                Lines = { ln("Thobe", w, 2), ln("Shemagh / ghutra", i, 2) } });

            // 5) عرض سعر لطلب
            var qd = svc.Quote(new Intake { Lines = { ln("Blanket", o, 2), ln("Carpet (per m²)", o, 6), ln("Curtain (per metre)", d, 4) } });
            // 6) طلب بدفع مقسّم (نقداً وشبكة) يساوي مبلغ العرض، وموعد تسليمه بعد ثلاثة أيام
            svc.Receive(new Intake { Phone = "0550000104", CustomerName = "عائلة الشهري (تجربة)", PayMode = "M",
                Lines = { ln("Blanket", o, 2), ln("Carpet (per m²)", o, 6), ln("Curtain (per metre)", d, 4) },
                Parts = new System.Collections.Generic.List<DocPayment> {
                    new DocPayment { PayMode = "C", CashBankId = cash, Amount = 100m },
                    new DocPayment { PayMode = "K", CashBankId = bank, Amount = qd.Total - 100m } },
                PromisedAt = DateTime.Now.AddDays(3) });

            // 7) طلب متأخر: يُجهَّز ثم يُعدَّل موعده إلى الماضي مباشرة ليظهر في قسم المتأخر
            var o7 = svc.Receive(new Intake { Phone = "0550000105", CustomerName = "خالد (تجربة)", PayMode = "R",
                Lines = { ln("Trousers", w, 3), ln("Bed sheet", w, 2) } });
            // Order 7 is left at status P before its date is changed.
            svc.SetStatus(o7, "P");
            // Sets PromisedAt to yesterday directly in SQL, which relies on the value returned by
            // Receive being the LaundryOrders row Id.
            s.Db.Execute("UPDATE LaundryOrders SET PromisedAt=? WHERE Id=?", DateTime.Now.AddDays(-1), o7);
        }
    }
}
