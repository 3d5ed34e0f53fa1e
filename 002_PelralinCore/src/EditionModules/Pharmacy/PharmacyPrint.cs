/*
 * Defines the pharmacy prescription-slip print family and two gallery templates. Def lazily builds
 * one TplFamilyDef that ties together the lock rules, the core field list, Sample, Blocks and
 * Fill. Sample and Fill both run Strip, which removes price amounts, money totals, payment values
 * and tenders from the print data. Fill then overlays prescription values read from
 * PharmPrescriptions for the document. Gallery offers the slip template and a receipt template
 * registered under the SalesDoc family, and that receipt keeps price columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;

namespace Pelralin.Core.EditionModules.Pharmacy
{
    /// <summary>
    /// الطباعة الصيدلانية: محور بطاقة الوصفة الطبية بقواعده وعيّنته وأوضاع بناه،
    /// وقوالب المعرض (بطاقة الوصفة وإيصال الصيدلية).
    /// </summary>
    public static class PharmacyPrint
    {
        public const string Family = "Slip.pharmacy";
        public const string RuleRx = "N-RX";
        public const string RuleSlipLines = "N-SLIP-LINES";
        const string Reg = "قاعدة المنتج (المحور)";

        /// <summary>
        /// Cache filled by Def on first use; it stays null until then.
        /// </summary>
        static TplFamilyDef _def;

        /// <summary>
        /// Lock rules for the family: the first PrintRules.NonFiscal rule, then N-RX, whose single
        /// Need group names Pharm.RxNo, then N-SLIP-LINES. N-SLIP-LINES has two groups: one holds
        /// Line.Description and Line.ItemCell, the other Line.Qty.
        /// </summary>
        public static readonly List<LockRuleDef> Rules = new List<LockRuleDef>
        {
            PrintRules.NonFiscal[0],
            new LockRuleDef
            {
                Id = RuleRx,
                Register = Reg + " — بيانات الوصفة",
                Condition = "Always",
                Need = new[] { new[] { "Pharm.RxNo" } }
            },
            new LockRuleDef
            {
                Id = RuleSlipLines,
                Register = Reg,
                Condition = "Always",
                Need = new[] { new[] { "Line.Description", "Line.ItemCell" }, new[] { "Line.Qty" } }
            }
        };

        /// <summary>
        /// Core fields cover company details, document heading, line identity and quantity. Only
        /// two totals are included, and both count quantities rather than money, matching the keys
        /// that Strip keeps.
        /// </summary>
        static readonly string[] Core =
        {
            "Company.NameAr", "Company.NameEn", "Company.Address", "Company.Phone", "Company.Logo",
            "Doc.TypeTitle", "Doc.No", "Doc.IssueDate", "Doc.Cashier",
            "Line.Num", "Line.Code", "Line.Description", "Line.ItemCell", "Line.NameEn", "Line.Unit", "Line.Qty",
            "Totals.TotalQty", "Totals.LinesCount"
        };

        #region مواصفار المحور

        /// <summary>
        /// Returns the cached definition and builds it only on the first call. Every caller gets
        /// the same instance, so any change made to it is seen everywhere.
        /// </summary>
        public static TplFamilyDef Def()
        {
            return _def ?? (_def = Build());
        }

        /// <summary>
        /// Sample, Blocks and Fill are passed as method groups, so the definition calls back into
        /// this class for samples, block defaults and real documents. It declares only SI
        /// documents, two roll papers and three variants.
        /// </summary>
        static TplFamilyDef Build()
        {
            return new TplFamilyDef
            {
                Id = Family,
                Kind = "Slip",
                Edition = "pharmacy",
                DocTypes = new[] { "SI" },
                Rules = Rules,
                Variants = new[] { "short", "long60", "worst" },
                Sample = Sample,
                Papers = new[] { "Roll80", "Roll58" },
                Palette = new[] { "Logo", "Title", "Seller", "DocInfo", "Notes", "FooterText" },
                CoreFields = Core,
                FieldGroups = new[] { "Pharm.", "Doc.", "Line.", "Company." },
                BlockDefaults = Blocks,
                Fill = Fill
            };
        }

        /// <summary>عيّنة السحب: PrintSamples.SlipBase + رتوش صيدلية، بلا أسعار ولا
        /// مجاميع مبالغ ولا دفع — إخفاء الأسعار بالتصفية الصريحة.</summary>
        public static PrintData Sample(string kind, string docType, string variant, bool phase2)
        {
            // SlipBase is asked for 3 lines. Strip then removes their price keys along with the
            // money totals and tenders.
            PrintData d = PrintSamples.SlipBase(docType, variant, 3);
            // The worst variant fills long values where others use short ones, e.g. a
            // twenty-character prescription number instead of RX-77.
            bool worst = variant == "worst";
            Strip(d);
            d.Values["Doc.TypeTitle"] = L.In(true, "lbl.pharmRxSlipTitle");
            d.Values["Pharm.RxNo"] = worst ? "RX-2026-000123456789" : "RX-77";
            d.Values["Pharm.RxDate"] = new DateTime(2026, 3, 2);
            d.Values["Pharm.Doctor"] = worst
                ? "د. عبدالرحمن بن عبدالعزيز استشاري الأمراض الباطنية والجهاز الهضمي"
                : "د. خالد";
            d.Values["Pharm.Facility"] = worst ? "مستشفى المدينة التخصصي - قسم العيادات الخارجية" : "مستوصف";
            d.Values["Pharm.Patient"] = worst
                ? "محمد بن عبدالله بن سعيد المريض النموذجي للاختبار"
                : "مريض";
            d.Values["Pharm.PatientPhone"] = "0500000077";
            // Instructions are set only in the worst variant, so the other samples leave the Notes
            // row bound to Pharm.RxNotes without a value.
            if (worst)
            {
                d.Values["Pharm.RxNotes"] = "قرص واحد بعد الأكل ثلاث مرات يوميًا لمدة سبعة أيام";
            }
            return d;
        }

        /// <summary>حذف مبالغ الأسعار ومجاميع المبالغ والدفع من بيانات الطباعة
        /// بالتصفية الصريحة لا بالأقنعة.</summary>
        static void Strip(PrintData p)
        {
            // Six keys are removed from each line: gross price, price, total, net, VAT amount and
            // discount amount. The matches are copied with ToList first, because removing from a
            // dictionary while enumerating its Keys throws.
            foreach (Dictionary<string, object> line in p.Lines)
            {
                foreach (string k in line.Keys
                    .Where(x => x == "Line.GrossPrice" || x == "Line.Price" || x == "Line.Total" ||
                                x == "Line.Net" || x == "Line.VatAmount" || x == "Line.DiscountAmt").ToList())
                {
                    line.Remove(k);
                }
            }
            // Ordinal prefix checks drop every Totals. key except TotalQty and LinesCount, and
            // every Pay. key. For example, Totals.Net and Pay.Cash are removed while
            // Totals.LinesCount stays.
            foreach (string k in p.Values.Keys
                .Where(x => (x.StartsWith("Totals.", StringComparison.Ordinal) && x != "Totals.TotalQty"
                    && x != "Totals.LinesCount") || x.StartsWith("Pay.", StringComparison.Ordinal)).ToList())
            {
                p.Values.Remove(k);
            }
            // Tenders are emptied outright, so no payment entries remain in the data.
            p.Tenders.Clear();
        }

        /// <summary>الصفوف والأعمدة الافتراضية لكتل بطاقة الوصفة.</summary>
        public static void Blocks(Tpl t, TplElement e)
        {
            // Block kinds other than DocInfo, LinesTable and Notes are left as they are.
            switch (e.BlockKind)
            {
                case "DocInfo":
                    // ResetRows runs first so these six prescription rows replace existing rows
                    // instead of adding to them.
                    TplParts.ResetRows(e);
                    TplParts.AddRow(e, "Pharm.RxNo", "رقم الوصفة", "Prescription no.", true);
                    TplParts.AddRow(e, "Pharm.RxDate", "تاريخ الوصفة", "Date", false);
                    TplParts.AddRow(e, "Pharm.Patient", "المريض", "Patient", true);
                    TplParts.AddRow(e, "Pharm.PatientPhone", "الجوال", "Mobile", false);
                    TplParts.AddRow(e, "Pharm.Doctor", "الطبيب", "Doctor", false);
                    TplParts.AddRow(e, "Pharm.Facility", "المنشأة الصحية", "Facility", false);
                    break;
                case "LinesTable":
                    // الأدوية تُصرف بكمياتها: عمود الدواء والكمية فقط، بلا سعر ولا إجمالي.
                    e.Columns.Clear();
                    e.Format = "rows";
                    // Because the columns were cleared above, the table ends with exactly these
                    // two columns.
                    TplParts.AddColumn(e, "Line.Description", "الدواء", "Drug", 0);
                    TplParts.AddColumn(e, "Line.Qty", "الكمية", "Qty", 120);
                    break;
                case "Notes":
                    // Notes is reduced to one instructions row. Values fills that row only when
                    // the stored notes are not blank.
                    TplParts.ResetRows(e);
                    TplParts.AddRow(e, "Pharm.RxNotes", "تعليمات", "Instructions", false);
                    break;
            }
        }

        /// <summary>
        /// The order is title, then Strip, then Values. Values writes only Pharm. keys, so Strip
        /// running first cannot remove prescription data.
        /// </summary>
        public static void Fill(Db db, Document d, PrintData p)
        {
            p.Values["Doc.TypeTitle"] = L.In(true, "lbl.pharmRxSlipTitle");
            Strip(p);
            Values(db, d, p.Values);
        }

        /// <summary>قيم بطاقة الوصفة من PharmPrescriptions.</summary>
        internal static void Values(Db db, Document d, IDictionary<string, object> v)
        {
            // A document with an Id of zero or less is not looked up, and the dictionary is left
            // unchanged.
            if (d.Id <= 0) return;
            // Reads the prescription columns for the document id through a parameterised query.
            List<Tuple<string, DateTime?, string, string, string, string, string>> rows =
                db.Query("SELECT RxNo, RxDate, DoctorName, Facility, PatientName, PatientPhone, RxNotes "
                    + "FROM PharmPrescriptions WHERE DocumentId=?", r => Tuple.Create(
                        Db.S(r, "RxNo"), Db.NT(r, "RxDate"), Db.S(r, "DoctorName"), Db.S(r, "Facility"),
                        Db.S(r, "PatientName"), Db.S(r, "PatientPhone"), Db.S(r, "RxNotes")), d.Id);
            // With no stored prescription the existing values stay as they were. With several
            // matching rows, only the first is used.
            if (rows.Count == 0) return;
            Tuple<string, DateTime?, string, string, string, string, string> x = rows[0];
            v["Pharm.RxNo"] = x.Item1;
            // The date is written only when present and is cut to the day, so a stored time of day
            // never reaches the slip.
            if (x.Item2.HasValue) v["Pharm.RxDate"] = x.Item2.Value.Date;
            v["Pharm.Doctor"] = x.Item3;
            // Facility and phone fall back to empty strings when null. RxNo, doctor and patient
            // are written as read, null included.
            v["Pharm.Facility"] = x.Item4 ?? "";
            v["Pharm.Patient"] = x.Item5;
            v["Pharm.PatientPhone"] = x.Item6 ?? "";
            // Blank or whitespace notes are skipped, so any Pharm.RxNotes value already present is
            // kept.
            if (!string.IsNullOrWhiteSpace(x.Item7)) v["Pharm.RxNotes"] = x.Item7;
        }

        #endregion

        #region القوالب والمعرض

        /// <summary>
        /// Lazy iterator yielding two entries; each Factory builds a new template when invoked.
        /// </summary>
        public static IEnumerable<GalleryEntry> Gallery()
        {
            yield return new GalleryEntry
            {
                Key = "G-SP-01", NameAr = "بطاقة الوصفة", NameEn = "Prescription slip",
                Paper = "Roll80", Family = Family, Edition = "pharmacy",
                DescriptionAr = "بطاقة تُرفق بالوصفة: رقمها وتاريخها، الطبيب والمنشأة، "
                    + "المريض وجواله، والأدوية المصروفة بكمياتها — بلا أسعار وبلا QR.",
                Factory = Slip
            };
            // This entry is registered under SalesDoc rather than Family, and its lines table
            // includes price and total columns.
            yield return new GalleryEntry
            {
                Key = "G-T80-P1", NameAr = "إيصال صيدلية", NameEn = "Pharmacy receipt",
                Paper = "Roll80", Family = "SalesDoc", Edition = "pharmacy",
                DescriptionAr = "الفاتورة الضريبية المبسطة ورقم الوصفة والطبيب والمريض "
                    + "عند وجود وصفة، وQR.",
                Factory = Receipt
            };
        }

        static Tpl Slip()
        {
            // Starts from a new Roll80 template. Kinds is cleared and DocTypes is reduced to SI,
            // matching the family definition.
            Tpl t = PrintGallery.New("Roll80", "Ar", true);
            t.Family = Family;
            t.Kinds.Clear();
            t.DocTypes.Clear();
            t.DocTypes.Add("SI");
            // The 560-high header band holds three blocks at y 0, 100 and 180 with heights 90, 70
            // and 370. The last block therefore ends at 550, inside the band.
            PrintGallery.Band(t, "rh", "ReportHeader", 560);
            TplElement head = PrintGallery.El(t, "rh", "Block", "Seller", 0, 0, 720, 90);
            head.Format = "Stack";
            head.Style.Align = "Center";
            PrintGallery.Row(head, "Company.NameAr", "", "", true, 100);
            PrintGallery.Row(head, "Company.Phone", "الهاتف", "Phone", false);
            TplElement title = PrintGallery.El(t, "rh", "Block", "Title", 0, 100, 720, 70);
            title.Format = "Stack";
            title.Style = new TplStyle { Align = "Center", Border = 3 };
            PrintGallery.Row(title, "Doc.TypeTitle", "", "", true, 110);
            // The six prescription rows are followed by Doc.No and Doc.IssueDate, and the latter
            // is labelled as the dispensing date.
            TplElement info = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 180, 720, 370);
            PrintGallery.Row(info, "Pharm.RxNo", "رقم الوصفة", "Prescription no.", true);
            PrintGallery.Row(info, "Pharm.RxDate", "تاريخ الوصفة", "Date");
            PrintGallery.Row(info, "Pharm.Patient", "المريض", "Patient", true);
            PrintGallery.Row(info, "Pharm.PatientPhone", "الجوال", "Mobile");
            PrintGallery.Row(info, "Pharm.Doctor", "الطبيب", "Doctor");
            PrintGallery.Row(info, "Pharm.Facility", "المنشأة الصحية", "Facility");
            PrintGallery.Row(info, "Doc.No", "رقم المستند", "Document no.");
            PrintGallery.Row(info, "Doc.IssueDate", "تاريخ الصرف", "Dispensed");
            // الوصفة أدوية والأدوية تُصرف بكميات: عمود الدواء والكمية،
            // بلا سعر ولا إجمالي ولا صف المجموع.
            PrintGallery.Band(t, "ln", "Line", 80);
            // The line band and its table share a height of 80. The table has only description and
            // quantity columns.
            TplElement lt = PrintGallery.El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            lt.Format = "rows";
            PrintGallery.Col(lt, "Line.Description", "الدواء", "Drug", 0, true);
            PrintGallery.Col(lt, "Line.Qty", "الكمية", "Qty", 120, true);
            // The 200-high summary band holds the instructions block at y 10 and a fixed centred
            // get-well message at y 90.
            PrintGallery.Band(t, "sm", "Summary", 200);
            TplElement sum = PrintGallery.El(t, "sm", "Block", "Notes", 0, 10, 720, 60);
            PrintGallery.Row(sum, "Pharm.RxNotes", "تعليمات", "Instructions");
            PrintGallery.Txt(t, "sm", 0, 90, 720, 60, "مع تمنياتنا بالشفاء العاجل", "Center");
            return t;
        }

        static Tpl Receipt()
        {
            Tpl t = PrintGallery.New("Roll80", "Ar", true);
            PrintGallery.ThermalHead(t, true, false);
            // The title and info blocks go into the rh band at y 310 and 390. This method does not
            // create that band itself.
            TplElement title = PrintGallery.El(t, "rh", "Block", "Title", 0, 310, 720, 70);
            title.Style = PrintGallery.Box(0, "#E8F6F3");
            title.Style.Align = "Center";
            title.Format = "Stack";
            PrintGallery.Row(title, "Doc.KindTitle", "", "", true, 105);
            // One block mixes sale rows, prescription rows and rows for original invoice, supply
            // date and note reason.
            TplElement info = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 390, 720, 200);
            PrintGallery.Row(info, "Doc.No", "رقم المستند", "Document no.");
            PrintGallery.Row(info, "Doc.IssueDate", "التاريخ", "Date");
            PrintGallery.Row(info, "Doc.IssueTime", "الوقت", "Time");
            PrintGallery.Row(info, "Pharm.RxNo", "رقم الوصفة", "Prescription no.");
            PrintGallery.Row(info, "Pharm.Doctor", "الطبيب", "Doctor");
            PrintGallery.Row(info, "Pharm.Patient", "المريض", "Patient");
            PrintGallery.Row(info, "Doc.Cashier", "الصيدلي", "Pharmacist");
            PrintGallery.Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date");
            PrintGallery.Row(info, "Doc.SourceNo", "رقم الفاتورة الأصلية", "Original invoice");
            PrintGallery.Row(info, "Doc.SourceDate", "تاريخ الفاتورة الأصلية", "Original date");
            PrintGallery.Row(info, "Doc.NoteReason", "سبب الإشعار", "Reason");
            // The buyer block is tied to the HasBuyer condition.
            TplElement buy = PrintGallery.El(t, "rh", "Block", "Buyer", 0, 590, 720, 10);
            buy.VisibleWhen = "HasBuyer";
            PrintGallery.Row(buy, "Party.Name", "العميل", "Customer");
            PrintGallery.Row(buy, "Party.VatNo", "الرقم الضريبي", "VAT No");
            PrintGallery.Row(buy, "Party.Address", "العنوان", "Address");
            PrintGallery.Band(t, "ln", "Line", 80);
            TplElement lt = PrintGallery.El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            lt.Format = "rows";
            PrintGallery.Col(lt, "Line.Description", "الصنف", "Item", 0, true);
            PrintGallery.Col(lt, "Line.Qty", "الكمية", "Qty", 90, true);
            // Unlike the slip, this table carries price and total columns.
            PrintGallery.Col(lt, "Line.GrossPrice", "السعر", "Price", 210, true);
            PrintGallery.Col(lt, "Line.Total", "الإجمالي", "Total", 230, true);
            // The closing uses the same get-well message as the slip.
            PrintGallery.ThermalTail(t, false, "مع تمنياتنا بالشفاء العاجل");
            return t;
        }

        #endregion
    }
}
