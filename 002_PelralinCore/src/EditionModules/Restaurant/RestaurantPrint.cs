/*
 * Describes the restaurant pre-bill print family and two gallery templates for the restaurant
 * edition. Def builds the family definition once and caches it. The definition wires together the
 * Sample preview data, the Rules lock list, the Core field list, the Blocks row defaults and the
 * Fill step. Fill stamps the pre-bill title and note, then calls Values, which adds order number,
 * order type, guest count and edition labels without overwriting keys that are already set.
 * Gallery offers a pre-bill template in this family and a receipt template in the "SalesDoc"
 * family.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;

namespace Pelralin.Core.EditionModules.Restaurant
{
    /// <summary>
    /// أدوات مصنع النسخة: قالب الحساب المبدئي، عيّنته، وشرائح البيانات الخاصة.
    /// </summary>
    public static class RestaurantPrint
    {
        /// <summary>
        /// The pre-bill template built in PreBill and its gallery entry reuse this id, so renaming
        /// it changes all three places together.
        /// </summary>
        public const string Family = "Slip.restaurant";
        public const string RuleNotTax = "N-NOTTAX";       // نصّ عدم الضريبة واجب في الحساب المبدئي
        public const string RuleSlipLines = "N-SLIP-LINES"; // الأصناف والكمية واجبة

        /// <summary>
        /// Prefix shared by the Register text of both rules defined in Rules.
        /// </summary>
        const string Reg = "قاعدة المنتج (المحور)";

        /// <summary>
        /// Stays null until the first Def call.
        /// </summary>
        static TplFamilyDef _def;
        public static TplFamilyDef Def()
        {
            // The first call runs Build and stores the result, and later calls return that same
            // instance. Changes made to the returned definition are therefore seen by every
            // caller.
            return _def ?? (_def = Build());
        }
        static TplFamilyDef Build()
        {
            var def = new TplFamilyDef();
            def.Id = Family;
            def.Kind = "Slip";
            def.Edition = "restaurant";
            // "SI" is the only document type, matching the single type that PreBill allows.
            def.DocTypes = new string[] { "SI" };
            // Rules and Core are static lists that the definition refers to directly, so changing
            // them affects every template in the family.
            def.Rules = Rules;
            def.Variants = new string[] { "short", "long60", "worst" };
            def.Sample = Sample;
            def.Papers = new string[] { "Roll80", "Roll58" };
            def.Palette = new string[] { "Logo", "Title", "Seller", "DocInfo", "Totals", "Notes", "FooterText" };
            def.CoreFields = Core;
            def.FieldGroups = new string[] { "Rest.", "Doc.", "Line.", "Totals.", "Company.", "Party." };
            def.BlockDefaults = Blocks;
            def.Fill = Fill;
            return def;
        }

        /// <summary>عيّنة الحساب المبدئي: يسقط منها رقم الفاتورة.</summary>
        public static PrintData Sample(string kind, string docType, string variant, bool phase2)
        {
            // The "worst" variant swaps in longer values so a layout can be checked against the
            // longest texts, while other variants get short ones.
            var p = PrintSamples.SlipBase(docType, variant, 3);
            bool worst = variant == "worst";
            var v = p.Values;
            v["Doc.TypeTitle"] = L.In(true, "lbl.preBillTitle");
            v["Rest.NotTaxInvoice"] = L.In(true, "lbl.preBillNote");
            v["Rest.DailyNo"] = worst ? "T999" : "264";
            v["Rest.Table"] = worst ? "الصالة العائلية الكبرى - طاولة 120" : "7";
            v["Rest.OrderType"] = L.In(true, "ot.D");
            v["Rest.Waiter"] = worst ? "عبدالرحمن بن عبدالعزيز الكابتن الرئيسي" : "سالم";
            // The guest count is stored as a decimal, the same type Values writes, so samples and
            // real documents carry one type under this key.
            v["Rest.Guests"] = 4m;
            // The preview carries no document number, as the summary above says.
            v.Remove("Doc.No");
            return p;
        }

        /// <summary>الصفوف والأعمدة الافتراضية لكتل التصميم.</summary>
        public static void Blocks(Tpl t, TplElement e)
        {
            // Each case clears the element's existing rows or columns before adding its own, so
            // calling Blocks again never duplicates rows. Block kinds not listed here are left
            // unchanged.
            switch (e.BlockKind)
            {
                case "Title":
                    TplParts.ResetRows(e);
                    TplParts.AddRow(e, "Doc.TypeTitle", "", "", true);
                    TplParts.AddRow(e, "Rest.NotTaxInvoice", "", "", false);
                    break;
                case "DocInfo":
                    TplParts.ResetRows(e);
                    TplParts.AddRow(e, "Rest.DailyNo", "رقم الطلب", "Order no.", true);
                    TplParts.AddRow(e, "Rest.Table", "الطاولة", "Table", false);
                    TplParts.AddRow(e, "Rest.OrderType", "نوع الطلب", "Order type", false);
                    TplParts.AddRow(e, "Rest.Waiter", "الكابتن", "Waiter", false);
                    TplParts.AddRow(e, "Doc.IssueDate", "التاريخ", "Date", false);
                    TplParts.AddRow(e, "Doc.IssueTime", "الوقت", "Time", false);
                    break;
                case "Totals":
                    TplParts.ResetRows(e);
                    TplParts.AddRow(e, "Totals.Total", "الإجمالي", "Total", true);
                    break;
                case "LinesTable":
                    e.Columns.Clear();
                    e.Format = "rows";
                    TplParts.AddColumn(e, "Line.Description", "الصنف", "Item", 0);
                    TplParts.AddColumn(e, "Line.Qty", "الكمية", "Qty", 100);
                    TplParts.AddColumn(e, "Line.Total", "الإجمالي", "Total", 230);
                    break;
            }
        }

        /// <summary>شرائح العائلة بعد تعبئة عامة الفاتورة — رقم الطلب ونوع الطلب وعدد الأشخاص.</summary>
        public static void Fill(Db db, Document d, PrintData p)
        {
            var v = p.Values;
            // Title and note are set unconditionally, replacing whatever earlier general filling
            // put under these keys.
            v["Doc.TypeTitle"] = L.In(true, "lbl.preBillTitle");
            v["Rest.NotTaxInvoice"] = L.In(true, "lbl.preBillNote");
            // Any document whose status is not "P" has its issue time replaced with the current
            // time at print. A "P" document keeps the time already filled.
            if (d.Status != "P") v["Doc.IssueTime"] = DateTime.Now;
            Values(db, d, v);
        }
        /// <summary>
        /// Every write here is conditional. When the order text is empty, the order type fails
        /// OrderTypes.Valid, or GuestCount is zero or less, the earlier value under that key stays.
        /// For example, GuestCount 4 writes 4m, while 0 writes nothing.
        /// </summary>
        internal static void Values(Db db, Document d, IDictionary<string, object> v)
        {
            string no = RestaurantService.OrderNoText(d, db);
            if (no.Length > 0) v["Rest.DailyNo"] = no;
            // The label key is built from the order type. An order type of "D" reads "ot.D", the
            // same key Sample uses.
            if (OrderTypes.Valid(d.OrderType)) v["Rest.OrderType"] = L.In(true, "ot." + d.OrderType);
            if (d.GuestCount > 0) v["Rest.Guests"] = (decimal)d.GuestCount;
            var x = new Dictionary<string, string>();
            EditionRegistry.Get("restaurant").FillPrintLabels(db, d, x);
            // Edition labels only fill gaps. A key set above or by earlier filling wins, and a
            // label such as "Rest.Table" is added only when the dictionary lacks it.
            foreach (var kv in x) if (!v.ContainsKey(kv.Key)) v[kv.Key] = kv.Value;
        }

        /// <summary>
        /// This list mixes entries 0 and 3 of PrintRules.NonFiscal with two rules of its own. Both
        /// of its own rules have the condition "Always". The slip-lines rule puts Line.Description
        /// and Line.ItemCell in one inner group and Line.Qty in another.
        /// </summary>
        public static readonly List<LockRuleDef> Rules = new List<LockRuleDef>
        {
            PrintRules.NonFiscal[0],
            new LockRuleDef { Id = RuleNotTax,
                Register = Reg + " — الحساب المبدئي ليس فاتورة ضريبية",
                Condition = "Always", Need = new[] { new[] { "Rest.NotTaxInvoice" } } },
            new LockRuleDef { Id = RuleSlipLines,
                Register = Reg,
                Condition = "Always", Need = new[] { new[] { "Line.Description", "Line.ItemCell" }, new[] { "Line.Qty" } } },
            PrintRules.NonFiscal[3]
        };
        /// <summary>
        /// No "Rest." key is listed here; that prefix appears only in FieldGroups.
        /// </summary>
        static readonly string[] Core = new string[] {
            "Company.NameAr", "Company.NameEn", "Company.Address", "Company.Phone", "Company.Logo",
            "Doc.TypeTitle", "Doc.No", "Doc.IssueDate", "Doc.IssueTime", "Doc.Cashier", "Doc.Notes", "Party.Name", "Party.Phone",
            "Line.Num", "Line.Code", "Line.Description", "Line.ItemCell", "Line.NameEn",
            "Line.Unit", "Line.Qty", "Line.GrossPrice", "Line.DiscountAmt", "Line.Total",
            "Totals.DiscountTotal", "Totals.Total", "Totals.TotalQty", "Totals.LinesCount" };

        /// <summary>
        /// Gallery is an iterator, and each entry's Factory builds a fresh template only when it is
        /// invoked.
        /// </summary>
        public static IEnumerable<GalleryEntry> Gallery()
        {
            yield return new GalleryEntry {
                Key = "G-SR-01", NameAr = "الحساب المبدئي (شيك)", NameEn = "Pre-bill", Paper = "Roll80",
                Family = Family, Edition = "restaurant",
                DescriptionAr = "الحساب قبل الدفع: رقم الطلب والطاولة، الأصناف والإجمالي، وعبارة «ليست فاتورة ضريبية» — بلا QR. الفاتورة الضريبية تُطبع عند الدفع.",
                Factory = PreBill };
            // This entry belongs to the "SalesDoc" family, not to Family, although it is listed
            // under the restaurant edition.
            yield return new GalleryEntry {
                Key = "G-T80-R1", NameAr = "إيصال مطعم برقم الطلب", NameEn = "Restaurant receipt with order number", Paper = "Roll80",
                Family = "SalesDoc", Edition = "restaurant",
                DescriptionAr = "الفاتورة الضريبية المبسطة بعد الدفع، ورقم الطلب اليومي كبير في صندوق، والطاولة ونوع الطلب، وQR.",
                Factory = Receipt };
        }

        /// <summary>قالب الحساب المبدئي: ترويسة وسطى، رقم الطلب، معلومات الطلب،
        /// جدول الأصناف، الإجمالي، عدم الضريبة — بلا QR.</summary>
        static Tpl PreBill()
        {
            // Kinds is emptied and DocTypes is narrowed to "SI" so the template matches the family
            // definition.
            var t = PrintGallery.New("Roll80", "Ar", true);
            t.Family = Family;
            t.Kinds.Clear();
            t.DocTypes.Clear();
            t.DocTypes.Add("SI");
            // The header band is 560 high. Its lowest element, DocInfo, starts at 360 with height
            // 190 and so ends at 550, inside the band.
            PrintGallery.Band(t, "rh", "ReportHeader", 560);
            var logo = PrintGallery.El(t, "rh", "Image", "", 210, 0, 300, 130);
            logo.Binding = "Company.Logo";
            logo.Style.Align = "Center";
            var seller = PrintGallery.El(t, "rh", "Block", "Seller", 0, 140, 720, 90);
            seller.Format = "Stack";
            seller.Style.Align = "Center";
            PrintGallery.Row(seller, "Company.NameAr", "", "", true, 100);
            PrintGallery.Row(seller, "Company.Phone", "الهاتف", "Phone", false, 0);
            var title = PrintGallery.El(t, "rh", "Block", "Title", 0, 240, 720, 110);
            title.Format = "Stack";
            // Assigning a new TplStyle replaces the whole style object, so the Center alignment
            // set earlier in other elements is not carried over here.
            title.Style = new TplStyle { Align = "Center", Border = 3 };
            PrintGallery.Row(title, "Doc.TypeTitle", "", "", true, 110);
            // Unlike the default that Blocks gives a Title block, the not-tax note row here is
            // bold.
            PrintGallery.Row(title, "Rest.NotTaxInvoice", "", "", true, 80);
            var info = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 360, 720, 190);
            info.Format = "Grid:2";
            PrintGallery.Row(info, "Rest.DailyNo", "رقم الطلب", "Order no.", true, 110);
            PrintGallery.Row(info, "Rest.Table", "الطاولة", "Table", true, 0);
            PrintGallery.Row(info, "Rest.OrderType", "نوع الطلب", "Order type", false, 0);
            PrintGallery.Row(info, "Rest.Waiter", "الكابتن", "Waiter", false, 0);
            PrintGallery.Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            PrintGallery.Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            // These rows for guests, customer and driver go beyond the six DocInfo rows that
            // Blocks adds by default.
            PrintGallery.Row(info, "Rest.Guests", "عدد الأشخاص", "Guests", false, 0);
            PrintGallery.Row(info, "Party.Name", "العميل", "Customer", false, 0);
            PrintGallery.Row(info, "Party.Phone", "الجوال", "Mobile", false, 0);
            PrintGallery.Row(info, "Rest.Driver", "السائق", "Driver", false, 0);
            // The line band and the table are both 80 high, so the table fills the band.
            PrintGallery.Band(t, "ln", "Line", 80);
            var tbl = PrintGallery.El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tbl.Format = "rows";
            PrintGallery.Col(tbl, "Line.Description", "الصنف", "Item", 0, true);
            PrintGallery.Col(tbl, "Line.Qty", "الكمية", "Qty", 100, true);
            PrintGallery.Col(tbl, "Line.Total", "الإجمالي", "Total", 230, true);
            // In the summary band of 300, totals span 10 to 90, notes span 100 to 150 and the
            // thank-you text spans 170 to 230.
            PrintGallery.Band(t, "sm", "Summary", 300);
            var tot = PrintGallery.El(t, "sm", "Block", "Totals", 0, 10, 720, 80);
            tot.Format = "Pairs";
            tot.Style = new TplStyle { Border = 3 };
            PrintGallery.Row(tot, "Totals.DiscountTotal", "الخصم", "Discount", false, 0);
            PrintGallery.Row(tot, "Totals.Total", "الإجمالي", "Total", true, 110);
            var notes = PrintGallery.El(t, "sm", "Block", "Notes", 0, 100, 720, 50);
            PrintGallery.Row(notes, "Doc.Notes", "ملاحظات", "Notes", false, 0);
            PrintGallery.Txt(t, "sm", 0, 170, 720, 60, "شكرًا لزيارتكم", "Center");
            return t;
        }

        /// <summary>إيصال المطعم (SalesDoc): ترويسة وسطى، رقم الطلب في صندوق كبير،
        /// الطاولة ونوع الطلب، جدول الأصناف.</summary>
        static Tpl Receipt()
        {
            // ThermalHead fills the top of the header band before the title block is placed at y
            // 310.
            var t = PrintGallery.New("Roll80", "Ar", true);
            PrintGallery.ThermalHead(t, true, false);
            var title = PrintGallery.El(t, "rh", "Block", "Title", 0, 310, 720, 70);
            title.Style = new TplStyle { Align = "Center", Fill = "#1F1F1F", Color = "#FFFFFF" };
            title.Format = "Stack";
            PrintGallery.Row(title, "Doc.KindTitle", "", "", true, 105);
            var order = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 390, 720, 150);
            order.Format = "Stack";
            order.Style = new TplStyle { Align = "Center", Border = 5 };
            order.CaptionAr = "رقم الطلب";
            order.CaptionEn = "Order No.";
            // The order-number box is conditioned on "HasValue", and its single value row uses
            // size 300 so the daily number prints large.
            order.VisibleWhen = "HasValue";
            PrintGallery.Row(order, "Rest.DailyNo", "", "", true, 300);
            var info = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 550, 720, 150);
            info.Format = "Grid:2";
            PrintGallery.Row(info, "Rest.OrderType", "نوع الطلب", "Order type", false, 0);
            PrintGallery.Row(info, "Rest.Table", "الطاولة", "Table", false, 0);
            PrintGallery.Row(info, "Doc.No", "رقم المستند", "Document no.", false, 0);
            PrintGallery.Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            PrintGallery.Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            PrintGallery.Row(info, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            PrintGallery.Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            PrintGallery.Row(info, "Doc.SourceNo", "رقم الفاتورة الأصلية", "Original invoice", false, 0);
            PrintGallery.Row(info, "Doc.SourceDate", "تاريخ الفاتورة الأصلية", "Original date", false, 0);
            PrintGallery.Row(info, "Doc.NoteReason", "سبب الإشعار", "Reason", false, 0);
            // The first band's height is set after the elements are added. The lowest of them, the
            // buyer block at 705 with height 10, ends at 715, within 720.
            t.Bands[0].Height = 720;
            var buyer = PrintGallery.El(t, "rh", "Block", "Buyer", 0, 705, 720, 10);
            buyer.VisibleWhen = "HasBuyer";
            PrintGallery.Row(buyer, "Party.Name", "العميل", "Customer", false, 0);
            PrintGallery.Row(buyer, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            PrintGallery.Row(buyer, "Party.Address", "العنوان", "Address", false, 0);
            PrintGallery.Band(t, "ln", "Line", 80);
            var tbl = PrintGallery.El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tbl.Format = "rows";
            PrintGallery.Col(tbl, "Line.Description", "الصنف", "Item", 0, true);
            PrintGallery.Col(tbl, "Line.Qty", "الكمية", "Qty", 90, true);
            PrintGallery.Col(tbl, "Line.GrossPrice", "السعر", "Price", 210, true);
            PrintGallery.Col(tbl, "Line.Total", "الإجمالي", "Total", 230, true);
            // The thermal tail closes the receipt with the given thank-you line.
            PrintGallery.ThermalTail(t, false, "بالهناء والشفاء · شكرًا لزيارتكم");
            return t;
        }
    }
}
