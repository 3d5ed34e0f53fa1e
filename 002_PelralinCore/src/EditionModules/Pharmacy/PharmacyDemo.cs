/*
 * Seeds a pharmacy demo company through the shared Session. It first saves eleven items, each sold
 * in boxes, and adds a drug card for each item that has a scientific name. It then posts one
 * opening-stock document whose lines carry expiry dates and batch numbers. Finally it records
 * three sales through the pharmacy service. The code-to-id map built in the first step feeds the
 * stock lines and the sales, so items must be saved before the other two steps.
 */
using System; using System.Collections.Generic; using System.Linq; using Pelralin.Core.Domain; using Pelralin.Core.Services;
namespace Pelralin.Core.EditionModules.Pharmacy {
/// <summary>Demo data tailored to pharmacy: drug items with their cards, opening stock with batches and expiry dates, and a few sales.</summary>
internal static class PharmacyDemo
{
    public static void Seed(Session s)
    {
        var ph = new PharmacyService(s); var m = new MasterService(s); var items = new ItemService(s);
        ph.SetZeroReasonMedicines();
        var units = m.Units(); int piece = units.FirstOrDefault(u => u.NameEn == "Piece")?.Id ?? units[0].Id;
        // All seeded items use this new box unit as both base unit and line unit, with factor 1.
        int box = m.SaveSimple("Units", new SimpleEntity { Code = "BOX", NameAr = "علبة", NameEn = "Box" });
        var cats = m.Categories();
        // A missing category code gives null here, so the item is saved without a category rather
        // than failing.
        int? med = cats.Where(c => c.Code == "2").Select(c => (int?)c.Id).FirstOrDefault();
        int? cos = cats.Where(c => c.Code == "3").Select(c => (int?)c.Id).FirstOrDefault();
        int? eq = cats.Where(c => c.Code == "4").Select(c => (int?)c.Id).FirstOrDefault();

        var drugs = new[]
        {
            new { Code = "D001", Ar = "مسكن ألم أقراص (تجربة)", En = "Pain relief tablets (demo)", K = med, P = 9.50M, Cost = 5.00M, Sci = "Paracetamol", St = "500 mg", F = "أقراص", Rx = false, Cd = false, Fr = false, Z = true },
            new { Code = "D002", Ar = "خافض حرارة شراب أطفال (تجربة)", En = "Children's fever syrup (demo)", K = med, P = 12.00M, Cost = 7.00M, Sci = "Paracetamol", St = "120 mg/5 ml", F = "شراب", Rx = false, Cd = false, Fr = false, Z = true },
            new { Code = "D003", Ar = "مسكن ألم أقراص فوارة (تجربة)", En = "Effervescent pain relief (demo)", K = med, P = 14.25M, Cost = 8.00M, Sci = "Paracetamol", St = "500 mg", F = "أقراص فوارة", Rx = false, Cd = false, Fr = false, Z = true },
            new { Code = "D004", Ar = "مضاد حيوي كبسولات (تجربة)", En = "Antibiotic capsules (demo)", K = med, P = 28.00M, Cost = 16.00M, Sci = "Amoxicillin", St = "500 mg", F = "كبسولات", Rx = true, Cd = false, Fr = false, Z = true },
            new { Code = "D005", Ar = "مضاد حيوي معلق أطفال (تجربة)", En = "Antibiotic suspension (demo)", K = med, P = 24.00M, Cost = 13.00M, Sci = "Amoxicillin", St = "250 mg/5 ml", F = "معلق", Rx = true, Cd = false, Fr = false, Z = true },
            new { Code = "D006", Ar = "أنسولين قلم (تجربة)", En = "Insulin pen (demo)", K = med, P = 65.00M, Cost = 45.00M, Sci = "Insulin glargine", St = "100 IU/ml", F = "قلم حقن", Rx = true, Cd = false, Fr = true, Z = true },
            new { Code = "D007", Ar = "مهدئ مراقب (تجربة)", En = "Controlled sedative (demo)", K = med, P = 35.00M, Cost = 20.00M, Sci = "Diazepam", St = "5 mg", F = "أقراص", Rx = true, Cd = true, Fr = false, Z = true },
            new { Code = "D008", Ar = "مضاد حساسية أقراص (تجربة)", En = "Antihistamine tablets (demo)", K = med, P = 18.00M, Cost = 9.00M, Sci = "Loratadine", St = "10 mg", F = "أقراص", Rx = false, Cd = false, Fr = false, Z = true },
            new { Code = "C001", Ar = "فيتامين سي فوار (تجربة)", En = "Vitamin C effervescent (demo)", K = cos, P = 23.00M, Cost = 12.00M, Sci = "Ascorbic acid", St = "1000 mg", F = "أقراص فوارة", Rx = false, Cd = false, Fr = false, Z = false },
            new { Code = "C002", Ar = "كريم مرطب (تجربة)", En = "Moisturising cream (demo)", K = cos, P = 34.50M, Cost = 18.00M, Sci = "", St = "", F = "", Rx = false, Cd = false, Fr = false, Z = false },
            new { Code = "S001", Ar = "جهاز قياس ضغط (تجربة)", En = "Blood pressure monitor (demo)", K = eq, P = 149.00M, Cost = 95.00M, Sci = "", St = "", F = "", Rx = false, Cd = false, Fr = false, Z = false }
        };
        var made = new Dictionary<string, int>();
        foreach (var d in drugs)
        {
            // Turns the listed price into the stored sale price: zero-rated items keep it, and
            // other items have 15% VAT taken out, so 23.00 becomes 23.00*100/115 = 20.0000, and
            // 149.00 becomes 129.5652 after rounding to four places.
            decimal bd = Math.Round(d.P * 100 / (d.Z ? 100 : 115), 4, MidpointRounding.AwayFromZero);
            // Expiry tracking is on only for rows with a scientific name, which are exactly the
            // rows that get a drug card below; the module's item check rejects a card-holding item
            // without it.
            var it = new Item { Code = d.Code, NameAr = d.Ar, NameEn = d.En, ItemType = "S", BaseUnitId = box, CategoryId = d.K, VatRate = 15, TaxCategory = d.Z ? "Z" : "S", SalePrice = bd, StdCost = d.Cost, TrackExpiry = d.Sci != "" };
            // The barcode appends the code digits and a suffix set by the first letter (D gives 1,
            // C gives 2, anything else 3), so D001 yields "62800000011".
            it.Units.Add(new ItemUnit { UnitId = box, Factor = 1, IsBase = true, SalePrice = bd, Barcode = "6280000" + d.Code.Substring(1) + (d.Code[0] == 'D' ? "1" : d.Code[0] == 'C' ? "2" : "3") });
            // The save returns the new id, which is recorded under the item code for the stock
            // lines and sales below.
            int id = items.Save(it); made[d.Code] = id;
            // The card is written only after the item save has produced an id. The shelf takes the
            // code from its third character, so D001 gets "A-01".
            if (d.Sci != "") ph.SaveDrug(new DrugCard { ItemId = id, ScientificName = d.Sci, Strength = d.St, DosageForm = d.F, Manufacturer = "مصنع تجريبي", RegNo = "", RxOnly = d.Rx, Controlled = d.Cd, Refrigerated = d.Fr, ZeroRated = d.Z, Shelf = "A-" + d.Code.Substring(2) });
        }

        // Opening stock, with batches and expiry dates.
        var docs = new DocumentService(s);
        // The opening stock is dated 1 January of the current year.
        var os = docs.NewDraft("OS"); os.DocDate = new DateTime(DateTime.Today.Year, 1, 1);
        // Each call adds a one-box-factor line at cost. The batch number is "B" plus the expiry's
        // two-digit year and month, formatted with the invariant culture. A line without an expiry
        // gets an empty batch number. An unknown code throws from the dictionary lookup.
        Action<string, decimal, decimal, DateTime?> line = (code, q, c, exp) => os.Lines.Add(new DocLine
        { ItemId = made[code], UnitId = box, Factor = 1, Qty = q, UnitPrice = c, ExpiryDate = exp, BatchNo = exp.HasValue ? "B" + exp.Value.ToString("yyMM", System.Globalization.CultureInfo.InvariantCulture) : "" });
        // Despite its name, this date is 18 months ahead.
        DateTime inOneYear = DateTime.Today.AddMonths(18);
        // Item D001 gets two batches: 6 boxes that expired 20 days ago, and 40 boxes with the long
        // expiry.
        line("D001", 6, 5, DateTime.Today.AddDays(-20));
        line("D001", 40, 5, inOneYear);
        line("D002", 25, 7, inOneYear);
        line("D003", 15, 8, inOneYear);
        line("D004", 20, 16, inOneYear);
        line("D005", 12, 13, inOneYear);
        // The remaining dated lines use shorter expiries: D006 expires in 6 months and D008 in 45
        // days.
        line("D006", 8, 45, DateTime.Today.AddMonths(6));
        line("D007", 10, 20, inOneYear);
        line("D008", 9, 9, DateTime.Today.AddDays(45));
        line("C001", 30, 12, inOneYear);
        // Items C002 and S001 have no drug card and do not track expiry, so their lines carry no
        // expiry and no batch.
        line("C002", 15, 18, null);
        line("S001", 4, 95, null);
        // The stock must be posted before the sales below, which draw on it.
        docs.SaveAndPost(os);

        // Three posted sales: a cash sale, a card sale and a cash sale against a prescription.
        int cash = m.CashBanks().First(c => c.Kind == "C").Id;
        // This call, like the cash-account lookup above, uses First, so seeding throws if no
        // cash/bank entry of that kind exists.
        int bank = m.CashBanks().First(c => c.Kind == "B").Id;
        // This sale is cash ("C") and mixes a drug with a cosmetic item.
        ph.Sell(new PharmSale { PayMode = "C", CashBankId = cash, Lines =
            { new PharmLine { ItemId = made["D001"], Qty = 2 }, new PharmLine { ItemId = made["C001"], Qty = 1 } } });
        // This sale uses pay mode "K" against the bank account and holds only items without a drug
        // card.
        ph.Sell(new PharmSale { PayMode = "K", CashBankId = bank, Lines =
            { new PharmLine { ItemId = made["C002"], Qty = 1 }, new PharmLine { ItemId = made["S001"], Qty = 1 } } });
        // D004 is marked prescription-only on its card, so this sale carries a Prescription with
        // its doctor, facility and patient details.
        ph.Sell(new PharmSale { PayMode = "C", CashBankId = cash, Lines =
            { new PharmLine { ItemId = made["D004"], Qty = 1 } },
            Rx = new Prescription { RxNo = "RX-1001", RxDate = DateTime.Today, Doctor = "د. طبيب تجريبي", Facility = "مستوصف تجريبي", Patient = "مريض تجريبي", PatientPhone = "0500000020" } });
    }
}
}
