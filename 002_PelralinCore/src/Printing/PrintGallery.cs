/*
 * Builds the stock print templates as in-memory Tpl objects, and tracks whether a template cloned
 * from one of them has a newer stock revision. Each private factory starts a Tpl through New,
 * NewNf or NewFrame and then appends bands and positioned elements through Band, El, Row and Col,
 * so the order of the calls fixes band order, element ids, and row and column order. The public
 * lists pair a key and its descriptions with a factory delegate, and Get and ForEdition search
 * those lists together with the edition registry. Derived looks take a factory's result and pass
 * it through Look, Stamps, BigLogo or ToPaper, which recolour it, add signature boxes, move the
 * logo or rescale it to another paper. UpdateAvailable and IgnoreUpdate compare a template's
 * SystemKey and SystemRevision with the entry's Revision and with a per-template dismissed
 * revision kept in company settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// معرض القوالب الجاهزة: فواتير ومستندات محاسبية وإيصالات حرارية والتقارير وكشف الحساب،
    /// مع الترويسة ثنائية اللغة في كل منها.
    ///
    /// القواعد المشتركة: لا QR في المستندات الداخلية وعروض الأسعار؛ أعمدة التكلفة في
    /// المستند المخزني مخفية افتراضيًا.
    /// </summary>
    public static class PrintGallery
    {
        // لون الشريط/الزاوية الافتراضي لقوالب المعرض
        private const string Band1 = "#1F4E79";

        // ===================== تحديث القوالب المنشورة =====================
        // القالب المستنسخ من المعرض يحمل SystemKey وSystemRevision؛ يُعرض التحديث حين تصدر
        // نسخة معرض أحدث لم يتجاوزها المستخدم.

        /// <summary>نسخة معرض أحدث من نسخة مستنسخة هذا القالب، إن وجدت؛ وإلا null.</summary>
        public static GalleryEntry UpdateAvailable(Db db, int templateId)
        {
            // Reads the newest published version and falls back to the newest version of any
            // state, so an unpublished draft can still be checked. A template id with no stored
            // version has nothing to compare against and yields null.
            var v = TemplateStore.LatestPublished(db, templateId) ?? TemplateStore.Latest(db, templateId);
            if (v == null) return null;
            Tpl t;
            // Reading Template can fail for a stored version that cannot be turned into a Tpl. Any
            // exception here is treated as "no update" rather than reaching the caller, so a
            // damaged template only loses the update notice.
            try { t = v.Template; } catch (Exception) { return null; }
            // Only templates that carry a SystemKey are linked to a stock entry. A null or empty
            // key, or a key that Get no longer finds in any list, leaves g null and ends with null
            // on the next line.
            var g = string.IsNullOrEmpty(t.SystemKey) ? null : Get(t.SystemKey);
            // An update exists only when the stock revision is strictly higher. A template at
            // SystemRevision 3 sees nothing from an entry at Revision 3, and it is offered the
            // entry at Revision 4.
            if (g == null || g.Revision <= t.SystemRevision) return null;
            // Reads the revision last dismissed for this template. A missing setting defaults to
            // "0", and text that does not parse also leaves ignored at 0 because TryParse writes 0
            // on failure, so in both cases no revision is hidden.
            int ignored; int.TryParse(CompanyService.GetSetting(db, IgnoreKey(templateId), "0"), out ignored);
            // Returns the entry unless its revision was dismissed. With ignored 4, Revision 4
            // gives null, while a later Revision 5 is offered again because 4 < 5.
            return ignored < g.Revision ? g : null;
        }

        /// <summary>تجاوز التحديث الحالي: لا يُعرض التحديث إلا عند صدور نسخة أحدث.</summary>
        public static void IgnoreUpdate(Session s, int templateId)
        {
            // The print.design permission is demanded before the update is looked up or any
            // setting is written.
            s.Demand("print.design");
            // Recomputes the pending update instead of taking a revision from the caller, so only
            // a revision that would actually be offered gets recorded. When none is pending
            // (already current, already dismissed, no SystemKey, unreadable template), the call
            // stores and logs nothing.
            var g = UpdateAvailable(s.Db, templateId);
            if (g == null) return;
            // Stores the dismissed revision as invariant-culture digits so that int.TryParse in
            // UpdateAvailable reads it back. Any later stock revision is larger than this value
            // and is offered again.
            CompanyService.SetSetting(s.Db, IgnoreKey(templateId), g.Revision.ToString(CultureInfo.InvariantCulture));
            // The audit entry records the stock key and revision against the template id, for
            // example "G-A4-01 r5".
            new AuditService(s.Db).Log(s.User, "ignoreUpdate", "PrintTemplate", templateId, g.Key + " r" + g.Revision);
        }

        /// <summary>
        /// Name of the setting that holds one template's dismissed revision. Id 42 gives
        /// "print.galleryIgnore.42", and invariant formatting keeps the digits the same under every
        /// culture.
        /// </summary>
        private static string IgnoreKey(int templateId)
        {
            return "print.galleryIgnore." + templateId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>المداخل جميعها بمفتاحها.</summary>
        public static GalleryEntry Get(string key)
        {
            // Searches the general list, then Frames, then the edition registry, and returns the
            // first entry whose Key matches by exact, case-sensitive comparison. Because ??
            // short-circuits, the registry is only consulted when both lists miss, so a key
            // repeated in a later list is shadowed by the earlier one. An unknown or null key
            // returns null.
            return All.FirstOrDefault(g => g.Key == key)
                ?? Frames.FirstOrDefault(g => g.Key == key)
                ?? EditionEntries.FirstOrDefault(g => g.Key == key);
        }

        /// <summary>قوالب الإصدارات الإضافية.</summary>
        public static IEnumerable<GalleryEntry> EditionEntries
        {
            // Each read of this property calls the registry again and nothing is cached here, so
            // Get and ForEdition see whatever the registry returns at the time of the call.
            get { return EditionModules.EditionRegistry.GalleryTemplates(); }
        }

        /// <summary>المداخل المناسبة للإصدار: المداخل العامة + مداخل الإصدار + قوالب الإطارات.</summary>
        public static List<GalleryEntry> ForEdition(string edition)
        {
            // Builds a new list in a fixed order: every general entry, then only the edition
            // entries whose Edition equals the argument by ordinal string comparison, then the
            // frame entries. A null edition matches entries whose Edition is null.
            return All.Concat(EditionEntries.Where(g => g.Edition == edition)).Concat(Frames).ToList();
        }

        // ------------------- مبنيات مشتركة -------------------
        internal static Tpl New(string paper, string lang, bool roll)
        {
            // Shared start for invoice and receipt templates. roll selects receipt sizes, giving
            // BaseSize 80 and TitleSize 110 instead of 85 and 150; the accent is always the
            // default band colour.
            var t = new Tpl
            {
                Paper = paper, Language = lang, FontFamily = "Segoe UI",
                BaseSize = roll ? 80 : 85, TitleSize = roll ? 110 : 150, Accent = Band1
            };
            // Every template started here lists Simplified in Kinds. Page templates also add
            // Standard, so roll templates stay limited to Simplified.
            t.Kinds.Add("Simplified");
            if (!roll) t.Kinds.Add("Standard");
            // Each template built by New covers the same three document types, SI, SR and SD.
            // Family templates use NewNf instead, which takes its types from TplFamily.
            t.DocTypes.AddRange(new[] { "SI", "SR", "SD" });
            // Roll paper gets narrow margins of 30 at the top, 40 at the bottom and 40 on each
            // side; page paper gets 100 on all four sides. Factories that need other margins
            // overwrite them after this call.
            if (roll) { t.MarginT = 30; t.MarginB = 40; t.MarginL = 40; t.MarginR = 40; }
            else { t.MarginT = 100; t.MarginB = 100; t.MarginL = 100; t.MarginR = 100; }
            return t;
        }

        /// <summary>
        /// Appends the band to t.Bands, so bands keep the order in which a factory creates them. No
        /// caller in this class uses the returned band.
        /// </summary>
        internal static TplBand Band(Tpl t, string id, string type, int h)
        {
            var b = new TplBand { Id = id, Type = type, Height = h };
            t.Bands.Add(b);
            return b;
        }

        internal static TplElement El(Tpl t, string band, string type, string kind, int x, int y,
            int w, int h)
        {
            // An element id is the band id plus a 1-based count of the elements already in that
            // band, so the third element created in band "rh" becomes "rh.3". Ids therefore depend
            // on creation order and restart in each band. The boxes Stamps adds later in band "st"
            // start again at "st.1".
            var e = new TplElement
            {
                Id = band + "." + (t.Elements.Count(z => z.BandId == band) + 1),
                BandId = band, Type = type, BlockKind = kind, X = x, Y = y, W = w, H = h
            };
            t.Elements.Add(e);
            return e;
        }

        /// <summary>
        /// Appends a data row to a block with Order set to the existing row count plus 1, so rows
        /// print in call order. Callers pass empty captions where the bound value stands alone,
        /// such as company names and titles, and pass size 0 when they set no explicit row size.
        /// </summary>
        internal static TplRow Row(TplElement e, string binding, string ar, string en,
            bool bold = false, int size = 0)
        {
            var r = new TplRow { Binding = binding, CaptionAr = ar, CaptionEn = en, Bold = bold,
                Size = size, Order = e.Rows.Count + 1 };
            e.Rows.Add(r);
            return r;
        }

        /// <summary>
        /// Appends a table column whose Order follows the existing columns. Width 0 is used for the
        /// description-type columns that get no fixed width, and ToPaper leaves such zero widths
        /// unscaled. Passing visible = false adds the column already hidden.
        /// </summary>
        internal static TplColumn Col(TplElement e, string binding, string ar, string en,
            int width, bool visible = true)
        {
            var c = new TplColumn { Binding = binding, CaptionAr = ar, CaptionEn = en,
                Width = width, Visible = visible, Order = e.Columns.Count + 1 };
            e.Columns.Add(c);
            return c;
        }

        /// <summary>
        /// Standard bordered block style: border 3 with an optional size and fill. The default
        /// empty fill makes Lum return -1, so Look leaves the fill of such blocks unchanged and
        /// adjusts only their border.
        /// </summary>
        internal static TplStyle Box(int size = 0, string fill = "")
        {
            return new TplStyle { Border = 3, Size = size, Fill = fill };
        }

        // ------------------- كتل الترويسة والملخص -------------------

        private static void SellerRows(TplElement s, bool big)
        {
            // Six stacked seller rows. The first is the Arabic name in bold, at size 130 when big
            // and 100 otherwise. The English name follows without a caption, then address, VAT, CR
            // and phone with bilingual captions.
            Row(s, "Company.NameAr", "", "", true, big ? 130 : 100);
            Row(s, "Company.NameEn", "", "", false, 0);
            Row(s, "Company.Address", "العنوان", "Address", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(s, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
        }

        // بيانات الإشعار: الفاتورة الأصلية وتاريخها وسبب الإشعار
        private static void NoteRows(TplElement e)
        {
            // Three rows describing the document a note refers to. Several layouts put them in a
            // separate DocInfo block that shows only when IsNote holds; others append them to the
            // main info block with no condition.
            Row(e, "Doc.SourceNo", "رقم الفاتورة الأصلية", "Original invoice", false, 0);
            Row(e, "Doc.SourceDate", "تاريخ الفاتورة الأصلية", "Original date", false, 0);
            Row(e, "Doc.NoteReason", "سبب الإشعار", "Reason", false, 0);
        }

        /// <summary>
        /// Rows of a totals block in print order: optional discount, taxable amount, VAT, bold
        /// total including VAT, advance deducted and bold amount due. Every caller in this class
        /// passes withDiscount = true.
        /// </summary>
        private static void TotalsRows(TplElement e, bool withDiscount)
        {
            if (withDiscount) Row(e, "Totals.DiscountTotal", "الخصم", "Discount", false, 0);
            Row(e, "Totals.TaxableByRate", "الإجمالي الخاضع للضريبة", "Taxable amount", false, 0);
            Row(e, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(e, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true, 0);
            Row(e, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance deducted", false, 0);
            Row(e, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
        }

        /// <summary>
        /// Start of a family template such as Quote, PurchaseDoc, Voucher, Journal or StockDoc: A4,
        /// bilingual, page sizes, document types from TplFamily.DocTypes, and no Kinds. Margins are
        /// not set here, so they keep whatever Tpl starts with unless the factory changes them.
        /// </summary>
        private static Tpl NewNf(string family)
        {
            var t = new Tpl
            {
                Family = family, Paper = "A4", Language = "ArEn",
                FontFamily = "Segoe UI", BaseSize = 85, TitleSize = 150, Accent = Band1
            };
            t.DocTypes.AddRange(TplFamily.DocTypes(family));
            return t;
        }

        /// <summary>
        /// Fixed-size static text element (CanGrow false) with the given alignment. It is used for
        /// signature lines and closing text that must not grow into the elements below.
        /// </summary>
        internal static TplElement Txt(Tpl t, string band, int x, int y, int w, int h,
            string text, string align)
        {
            var e = El(t, band, "Text", "", x, y, w, h);
            e.Text = text;
            e.Style.Align = align;
            e.CanGrow = false;
            return e;
        }

        // ------------------- القوالب المشتقة -------------------

        private static Tpl A406()  // عرض سعر / طلبية
        {
            // Quotation and order layout on the Quote family. The header holds the logo, seller,
            // title, a document info box and a buyer box; a nine-column zebra grid follows, then
            // totals, the amount in words, payment terms, notes and two signature lines. No QR
            // element is created.
            var t = NewNf("Quote");
            Band(t, "rh", "ReportHeader", 760);
            // Positions assume a 1900-unit-wide frame. The logo occupies 1550–1900 and the seller
            // stack 0–1500 on the same line, so the two do not overlap.
            var logo = El(t, "rh", "Image", "", 1550, 0, 350, 220);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", 0, 0, 1500, 220);
            s.Format = "Stack"; s.Style.Align = "Start"; SellerRows(s, true);
            // The title box sits below the 220-high seller rows at y 250. It binds Doc.TypeTitle,
            // the family title, rather than the kind titles used by layouts started with New.
            var ti = El(t, "rh", "Block", "Title", 500, 250, 900, 110);
            ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center"; ti.Format = "Stack";
            Row(ti, "Doc.TypeTitle", "", "", true);
            // معلومات المستند: صالح حتى، تاريخ التسليم، المندوب، المرجع
            var info = El(t, "rh", "Block", "DocInfo", 960, 380, 940, 360);
            // The info box takes the right half (960–1900) and the buyer box the left half (0–940)
            // of the row that starts at y 380. Both are 360 high, so they end at 740, 20 above the
            // end of the 760 header band.
            info.Style = Box();
            Row(info, "Doc.No", "الرقم", "No", false, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Quote.ValidUntil", "صالح حتى", "Valid until", false, 0);
            Row(info, "Quote.DeliveryDate", "تاريخ التسليم", "Delivery", false, 0);
            Row(info, "Doc.SalesRep", "المندوب", "Sales rep", false, 0);
            Row(info, "Doc.Reference", "المرجع", "Reference", false, 0);
            // «السادة» يختفي الجزء كله بلا عميل
            var b = El(t, "rh", "Block", "Buyer", 0, 380, 940, 360);
            b.Style = Box(); b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "السادة", "To", true, 0);
            Row(b, "Quote.Attention", "عناية", "Attention", false, 0);
            Row(b, "Quote.Subject", "الموضوع", "Subject", false, 0);
            Row(b, "Party.Address", "العنوان", "Address", false, 0);
            Row(b, "Quote.Phone", "الهاتف", "Phone", false, 0);
            Row(b, "Quote.Email", "البريد", "E-mail", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Band(t, "ln", "Line", 100);
            // Lines table across the full 1900 width in a Line band of 100. The description column
            // is the only zero-width one; the other eight have fixed widths.
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            tb.Format = "grid;zebra";
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.Description", "البيان", "Description", 0);
            Col(tb, "Line.Unit", "الوحدة", "Unit", 120);
            Col(tb, "Line.Qty", "الكمية", "Qty", 130);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 210);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 230);
            Col(tb, "Line.VatAmount", "الضريبة", "VAT", 190);
            Col(tb, "Line.Total", "الإجمالي", "Total", 230);
            // Summary band of 640. Totals take the left 0–820; the amount in words, terms and
            // notes stack in the right column 860–1900; the two signature lines sit at y 520.
            Band(t, "sm", "Summary", 640);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 240);
            tt.Style = Box();
            // These totals rows are written out instead of using TotalsRows. They show the
            // discount already applied in the lines and the net before VAT, and they omit the
            // taxable-by-rate, advance and amount-due rows.
            Row(tt, "Totals.DiscountTotal", "الخصم (مطبّق في البنود)", "Discount (in the lines)", false, 0);
            Row(tt, "Totals.SubTotal", "الصافي قبل الضريبة", "Net before VAT", false, 0);
            Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true, 0);
            var words = El(t, "sm", "Block", "AmountWords", 860, 20, 1040, 90);
            words.Style = Box();
            Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words", false, 0);
            var terms = El(t, "sm", "Block", "Terms", 860, 130, 1040, 210);
            // The terms block gets bilingual captions and three percentage rows, for payments on
            // acceptance, on supply and on delivery.
            terms.Style = Box(); terms.CaptionAr = "الشروط والدفعات"; terms.CaptionEn = "Terms";
            Row(terms, "Quote.TermsSignPct", "دفعة عند التعميد", "On acceptance", false, 0);
            Row(terms, "Quote.TermsSupplyPct", "دفعة عند التوريد", "On supply", false, 0);
            Row(terms, "Quote.TermsDeliveryPct", "دفعة عند التسليم", "On delivery", false, 0);
            var nt = El(t, "sm", "Block", "Notes", 860, 360, 1040, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes", false, 0);
            // The signature lines are plain Txt elements side by side at y 520: 1100–1900 for the
            // sales rep and 0–800 for the customer's approval.
            Txt(t, "sm", 1100, 520, 800, 70, "المندوب: ____________________", "Start");
            Txt(t, "sm", 0, 520, 800, 70, "اعتماد العميل: ____________________", "Start");
            return t;
        }

        private static Tpl A407()  // فاتورة مشتريات / مرتجع مشتريات / أمر شراء
        {
            // Purchase-side layout on the PurchaseDoc family: a supplier block, document info that
            // includes import and customs fields, an eleven-column grid, purchase totals with
            // import VAT and landed cost, and storekeeper and accountant signature lines. No QR
            // element is created.
            var t = NewNf("PurchaseDoc");
            Band(t, "rh", "ReportHeader", 700);
            var logo = El(t, "rh", "Image", "", 1550, 0, 350, 220);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", 0, 0, 1500, 220);
            s.Format = "Stack"; s.Style.Align = "Start"; SellerRows(s, false);
            var ti = El(t, "rh", "Block", "Title", 500, 250, 900, 110);
            ti.Style = Box(0, "#EEF1F5"); ti.Style.Align = "Center"; ti.Format = "Stack";
            Row(ti, "Doc.TypeTitle", "", "", true);
            // مرجع الفاتورة وتاريخها، طريقة الدفع، المستودع؛ الاستيراد والبيان الجمركي عند وجودهما
            var info = El(t, "rh", "Block", "DocInfo", 960, 380, 940, 300);
            info.Style = Box();
            Row(info, "Doc.No", "الرقم", "No", false, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.Reference", "المرجع / رقم فاتورة المورد", "Reference", false, 0);
            Row(info, "Doc.SourceNo", "الفاتورة الأصلية", "Original invoice", false, 0);
            Row(info, "Doc.SourceDate", "تاريخها", "Original date", false, 0);
            Row(info, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(info, "Doc.Warehouse", "المستودع", "Warehouse", false, 0);
            Row(info, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            Row(info, "Purchase.ImportMode", "نوع الاستيراد", "Import", false, 0);
            Row(info, "Purchase.CustomsDeclNo", "رقم البيان الجمركي", "Customs decl.", false, 0);
            Row(info, "Purchase.CustomsDeclDate", "تاريخ البيان", "Decl. date", false, 0);
            var b = El(t, "rh", "Block", "Buyer", 0, 380, 940, 300);
            // The supplier is laid out in a block of kind Buyer, captioned Supplier, so the same
            // HasBuyer condition decides whether it prints.
            b.Style = Box(); b.CaptionAr = "المورد"; b.CaptionEn = "Supplier"; b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "المورد", "Supplier", true, 0);
            Row(b, "Party.Code", "الكود", "Code", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.Address", "العنوان", "Address", false, 0);
            Row(b, "Party.Phone", "الهاتف", "Phone", false, 0);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            tb.Format = "grid;zebra";
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.Code", "الكود", "Code", 150);
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Unit", "الوحدة", "Unit", 110);
            Col(tb, "Line.Qty", "الكمية", "Qty", 120);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 200);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 220);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 190);
            Col(tb, "Line.Total", "الإجمالي", "Total", 220);
            // Summary band of 480. Totals are 300 high on the left, with the amount in words and
            // notes on the right. The signature lines at y 390 end at 460, 20 units inside the
            // band.
            Band(t, "sm", "Summary", 480);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 300);
            tt.Style = Box();
            Row(tt, "Totals.DiscountTotal", "الخصم (مطبّق في البنود)", "Discount (in the lines)", false, 0);
            Row(tt, "Totals.SubTotal", "الصافي قبل الضريبة", "Net before VAT", false, 0);
            Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.Total", "الإجمالي", "Total", true, 0);
            // A row with empty captions, bound to the import VAT kind, placed before the import
            // VAT base, import VAT amount and landed cost rows.
            Row(tt, "Purchase.ImportVatKind", "", "");
            Row(tt, "Purchase.ImportVatBase", "قيمة الاستيراد الخاضعة", "Import VAT base", false, 0);
            Row(tt, "Purchase.ImportVatAmount", "ضريبة الاستيراد أو الاحتساب العكسي",
                "Import / reverse-charge VAT", false, 0);
            Row(tt, "Purchase.LandedCost", "تكاليف إضافية على الشراء", "Landed cost", false, 0);
            var words = El(t, "sm", "Block", "AmountWords", 860, 20, 1040, 90);
            words.Style = Box();
            Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words", false, 0);
            var nt = El(t, "sm", "Block", "Notes", 860, 130, 1040, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes", false, 0);
            Txt(t, "sm", 1100, 390, 800, 70, "أمين المستودع: ____________________", "Start");
            Txt(t, "sm", 0, 390, 800, 70, "المحاسب: ____________________", "Start");
            return t;
        }

        private static Tpl A401()  // فاتورة ضريبية A4 — ترويسة يمين، QR يسار
        {
            // Stock A4 tax invoice. The header has the QR in the top corner, a centred seller
            // stack, a bilingual kind title, and document info and buyer boxes. An eleven-column
            // table follows, and the summary holds totals, the amount in words, the tax treatment
            // text and notes.
            var t = New("A4", "ArEn", roll: false);
            Band(t, "rh", "ReportHeader", 700);
            var logo = El(t, "rh", "Image", "", 1550, 0, 350, 220);
            logo.Binding = "Company.Logo"; logo.Style.Align = "Start";
            // The seller starts at x 380, 60 units past the 320-wide QR at x 0, and ends at 1520,
            // just before the logo at 1550.
            var s = El(t, "rh", "Block", "Seller", 380, 0, 1140, 220);
            s.Format = "Stack"; s.Style.Align = "Center"; SellerRows(s, true);
            // The QR binds Tax.QrPayload. ToPaper later recognises it by Type "QR" to keep it
            // square and to move overlapping blocks away from it.
            var q = El(t, "rh", "QR", "", 0, 0, 320, 320);
            q.Binding = "Tax.QrPayload";
            // The title starts at y 340, just below the QR's bottom edge at 320, and spans
            // 380–1900.
            var ti = El(t, "rh", "Block", "Title", 380, 340, 1520, 110);
            ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center"; ti.Format = "Stack";
            // Two title rows: the Arabic kind title at the default size and the English one at 95.
            Row(ti, "Doc.KindTitle", "", ""); Row(ti, "Doc.KindTitleEn", "", "", false, 95);
            var info = El(t, "rh", "Block", "DocInfo", 960, 470, 940, 200);
            info.Style = Box();
            Row(info, "Doc.No", "رقم المستند", "No", false, 0);
            Row(info, "Doc.IssueDate", "تاريخ الإصدار", "Date", false, 0);
            Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(info, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(info, "Doc.Warehouse", "المستودع", "Warehouse", false, 0);
            Row(info, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            Row(info, "Doc.CustomerPoNo", "رقم أمر الشراء", "PO no", false, 0);
            // The note rows are appended to this box with no IsNote condition, unlike the
            // separate, conditional note block of A402.
            NoteRows(info);
            var b = El(t, "rh", "Block", "Buyer", 0, 470, 940, 200);
            b.Style = Box(); b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "العميل", "Customer", false, 0);
            Row(b, "Party.Address", "العنوان", "Address", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.OtherId", "هوية أخرى", "Other id", false, 0);
            Row(b, "Party.Phone", "الهاتف", "Phone", false, 0);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            tb.Format = "grid;zebra";
            Col(tb, "Line.Num", "م", "#", 70); Col(tb, "Line.Code", "الكود", "Code", 150);
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Unit", "الوحدة", "Unit", 110);
            Col(tb, "Line.Qty", "الكمية", "Qty", 120); Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 200);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160); Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 220);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110); Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 190);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 230);
            // Summary of 360. Totals fill 0–820 with all TotalsRows; the amount in words, tax
            // treatment and notes stack at 860–1900 at y 20, 130 and 200.
            Band(t, "sm", "Summary", 360);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 300);
            tt.Style = Box();
            TotalsRows(tt, true);
            var words = El(t, "sm", "Block", "AmountWords", 860, 20, 1040, 90);
            words.Style = Box(); Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 860, 130, 1040, 60);
            Row(tt2, "Tax.TreatmentNarration", "", "");
            var nt = El(t, "sm", "Block", "Notes", 860, 200, 1040, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes");
            return t;
        }

        private static Tpl A402()  // فاتورة ضريبية A4 بترتيب النموذج الإيضاحي للفاتورة الضريبية
        {
            // Tax invoice in the order of the explanatory sample. QR and title are on top, seller
            // and buyer boxes sit side by side with captions, and a full-width note block shows
            // only for notes. The table drops the number, code and unit columns.
            var t = New("A4", "ArEn", roll: false);
            Band(t, "rh", "ReportHeader", 760);
            // A larger QR of 350 at the origin. The title and the document grid occupy 390–1510
            // beside it and the logo 1550–1900, so the top of the header has three columns.
            var q = El(t, "rh", "QR", "", 0, 0, 350, 350);
            q.Binding = "Tax.QrPayload";
            var ti = El(t, "rh", "Block", "Title", 390, 0, 1120, 150);
            ti.Format = "Stack"; ti.Style.Align = "Center";
            Row(ti, "Doc.KindTitle", "", ""); Row(ti, "Doc.KindTitleEn", "", "", false, 100);
            var meta = El(t, "rh", "Block", "DocInfo", 390, 165, 1120, 170);
            meta.Style = Box(); meta.Format = "Grid:2";
            Row(meta, "Doc.No", "رقم المستند", "No", false, 0);
            Row(meta, "Doc.IssueDate", "تاريخ الإصدار", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            var logo = El(t, "rh", "Image", "", 1550, 0, 350, 200);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", 960, 380, 940, 260);
            s.Style = Box(); s.CaptionAr = "معلومات البائع"; s.CaptionEn = "Seller";
            Row(s, "Company.NameAr", "اسم البائع", "Name", true, 0);
            Row(s, "Company.Address", "العنوان الوطني", "National address", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(s, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            var b = El(t, "rh", "Block", "Buyer", 0, 380, 940, 260);
            b.Style = Box(); b.CaptionAr = "معلومات المشتري"; b.CaptionEn = "Buyer"; b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "اسم المشتري", "Name", true, 0);
            Row(b, "Party.Address", "العنوان الوطني", "National address", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.OtherId", "هوية أخرى", "Other id", false, 0);
            Row(b, "Party.Phone", "الهاتف", "Phone", false, 0);
            // Second DocInfo block in this band, shown only when IsNote holds. It spans the full
            // width under the two party boxes and ends at 740 (660 + 80), inside the 760 band.
            var dn = El(t, "rh", "Block", "DocInfo", 0, 660, 1900, 80);
            dn.Style = Box(); dn.Format = "Grid:3"; dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            // Plain grid with no zebra striping and eight columns, the flexible-width description
            // first.
            tb.Format = "grid";
            Col(tb, "Line.Description", "المنتج", "Product", 0);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 210);
            Col(tb, "Line.Qty", "الكمية", "Qty", 140);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Total excl. VAT", 240);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT rate", 140);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT amount", 210);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total incl. VAT", 250);
            Band(t, "sm", "Summary", 380);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 900, 300);
            tt.Style = Box();
            TotalsRows(tt, true);
            var words = El(t, "sm", "Block", "AmountWords", 940, 20, 960, 90);
            words.Style = Box(); Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 940, 130, 960, 60);
            Row(tt2, "Tax.TreatmentNarration", "", "");
            var nt = El(t, "sm", "Block", "Notes", 940, 200, 960, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes");
            return t;
        }

        private static Tpl A409()  // تجزئة كبرى ثنائي اللغة
        {
            // Bilingual retail A4 layout with a smaller base size of 80. It has a PageHeader band
            // with a barcode and a four-column info grid, a report header with buyer and note
            // grids, a nine-column rows table, a totals strip in a LinesFooter band, and a summary
            // with VAT summary, payment, QR, legal rows and footer.
            var t = New("A4", "ArEn", roll: false);
            t.BaseSize = 80;
            Band(t, "ph", "PageHeader", 400);
            var logo = El(t, "ph", "Image", "", 1550, 0, 350, 180);
            logo.Binding = "Company.Logo";
            var ti = El(t, "ph", "Block", "Title", 480, 0, 1040, 150);
            ti.Format = "Stack"; ti.Style.Align = "Center";
            Row(ti, "Doc.KindTitle", "", ""); Row(ti, "Doc.KindTitleEn", "", "", false, 95);
            // The barcode encodes Doc.No with Format "text" and spans 0–440, to the left of the
            // title at 480–1520.
            var bc = El(t, "ph", "Barcode", "", 0, 0, 440, 160);
            bc.Binding = "Doc.No"; bc.Format = "text";
            var meta = El(t, "ph", "Block", "DocInfo", 0, 190, 1900, 190);
            meta.Style = Box(); meta.Format = "Grid:4";
            Row(meta, "Doc.Warehouse", "الفرع / المستودع", "Branch", false, 0);
            Row(meta, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            Row(meta, "Doc.No", "رقم المستند", "Doc No", false, 0);
            Row(meta, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.TypeTitle", "نوع المستند", "Type", false, 0);
            Row(meta, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            // The ReportHeader band is created after the PageHeader band, so t.Bands keeps the
            // order ph, rh, ln, lf, sm.
            Band(t, "rh", "ReportHeader", 210);
            var b = El(t, "rh", "Block", "Buyer", 0, 0, 1900, 95);
            b.Style = Box(); b.Format = "Grid:3"; b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "اسم العميل", "Customer", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.Address", "العنوان الوطني", "National address", false, 0);
            var dn = El(t, "rh", "Block", "DocInfo", 0, 110, 1900, 95);
            dn.Style = Box(); dn.Format = "Grid:3"; dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            // The table uses the "rows" format. The item cell column has width 0, and the VAT rate
            // and tax code columns come last, after the total.
            tb.Format = "rows";
            Col(tb, "Line.ItemCell", "رقم الصنف", "Item", 0);
            Col(tb, "Line.Qty", "الكمية", "QTY", 140);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit Price", 220);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 170);
            Col(tb, "Line.Net", "القيمة", "Value", 250);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 210);
            Col(tb, "Line.Total", "الإجمالي", "Total", 250);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110);
            Col(tb, "Line.TaxCode", "رمز الضريبة", "VAT code", 110);
            // A LinesFooter band of 120 holds a light grey, three-column totals strip right after
            // the lines table.
            Band(t, "lf", "LinesFooter", 120);
            var tf = El(t, "lf", "Block", "Totals", 0, 10, 1900, 100);
            tf.Style = Box(0, "#EEEEEE"); tf.Format = "Grid:3";
            Row(tf, "Totals.TotalQty", "إجمالي الكمية", "Total qty", false, 0);
            Row(tf, "Totals.DiscountTotal", "إجمالي الخصم", "Total discount", false, 0);
            Row(tf, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total (SAR)", true, 0);
            // Summary band of 900: two 260-high boxes side by side, then the QR and the legend, a
            // footer stack and a centred contact line, which ends exactly at 900.
            Band(t, "sm", "Summary", 900);
            // The TaxSummary block gets captions only and no rows here. The payment block beside
            // it (970–1900) carries VAT, totals, advance, amount due, tenders and amount paid.
            var vat = El(t, "sm", "Block", "TaxSummary", 0, 20, 930, 260);
            vat.Style = Box(); vat.CaptionAr = "ملخص الضريبة المضافة"; vat.CaptionEn = "VAT Summary";
            var pay = El(t, "sm", "Block", "Payment", 970, 20, 930, 260);
            pay.Style = Box(); pay.CaptionAr = "معلومات الدفع"; pay.CaptionEn = "Payment Details";
            Row(pay, "Totals.VatTotal", "إجمالي ضريبة القيمة المضافة", "VAT", false, 0);
            Row(pay, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total", true, 0);
            Row(pay, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance", false, 0);
            Row(pay, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            Row(pay, "Pay.Tenders", "", "");      // بطاقة/نقدًا بمبالغهما
            Row(pay, "Pay.Total", "المبلغ المدفوع", "Total Paid", false, 0);
            // The QR sits under the two summary boxes at y 310. The legend block to its right
            // starts at 360, 40 units past the QR's edge at 320.
            var q = El(t, "sm", "QR", "", 0, 310, 320, 320);
            q.Binding = "Tax.QrPayload";
            var ck = El(t, "sm", "Block", "Legend", 360, 310, 1540, 320);
            Row(ck, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(ck, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            Row(ck, "Tax.CodeLegend", "", "");
            Row(ck, "Tax.TreatmentNarration", "", "");
            Row(ck, "Doc.Notes", "ملاحظات", "Notes", false, 0);
            // A footer stack with names and address, a bold bilingual thank-you line and a
            // phrase-format contact line fill the lower part of the summary; the contact line ends
            // at 860 + 40 = 900, the band height.
            var ft = El(t, "sm", "Block", "FooterText", 0, 660, 1900, 140);
            ft.Format = "Stack"; ft.Style = new TplStyle { Align = "Center", Border = 0, Size = 75 };
            Row(ft, "Company.NameAr", "", "", true); Row(ft, "Company.NameEn", "", "");
            Row(ft, "Company.Address", "العنوان", "Address", false, 0);
            var th = El(t, "sm", "Text", "", 0, 810, 1900, 45);
            th.Text = "شكرًا لتسوقكم معنا · Thank you for shopping with us";
            th.Style = new TplStyle { Align = "Center", Size = 80, Bold = true };
            var ft2 = El(t, "sm", "Block", "FooterText", 0, 860, 1900, 40);
            ft2.Format = "Phrase"; ft2.Style = new TplStyle { Align = "Center", Size = 75 };
            Row(ft2, "Company.Phone", "الهاتف", "Phone", false, 0);
            Row(ft2, "Company.Email", "البريد", "E-mail", false, 0);
            return t;
        }

        /// <summary>
        /// Shared receipt header for 80 mm layouts in a 720-wide frame, with an optional centred
        /// logo and a centred seller stack. It adds a ReportHeader band of 600 that callers fill
        /// further with title, info and buyer blocks below y 300.
        /// </summary>
        internal static void ThermalHead(Tpl t, bool logo, bool addressBig)
        {
            Band(t, "rh", "ReportHeader", 600);
            if (logo)
            {
                // The logo is centred by position as well as by alignment: 210 + 300 + 210 = 720.
                var i = El(t, "rh", "Image", "", 210, 0, 300, 140);
                i.Binding = "Company.Logo"; i.Style.Align = "Center";
            }
            // The seller stack starts at y 150 whether or not the logo is drawn, so without a logo
            // the top 150 units stay empty.
            var s = El(t, "rh", "Block", "Seller", 0, 150, 720, 150);
            s.Format = "Stack"; s.Style.Align = "Center";
            Row(s, "Company.NameAr", "", "", true, 100);
            // With addressBig, the address row has no caption and the CR row is dropped, which
            // leaves more of the stack to the address.
            Row(s, "Company.Address", addressBig ? "" : "العنوان", addressBig ? "" : "Address");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            if (!addressBig) Row(s, "Company.CrNo", "السجل التجاري", "CR No");
            Row(s, "Company.Phone", "الهاتف", "Phone");
        }

        /// <summary>
        /// Shared receipt summary in a 760 band: totals with discount, tenders, an optional piece
        /// count, tax treatment, notes, a centred 300 QR at y 385 and a thanks line at y 700.
        /// </summary>
        internal static void ThermalTail(Tpl t, bool pieces, string thanks)
        {
            Band(t, "sm", "Summary", 760);
            var tt = El(t, "sm", "Block", "Totals", 0, 10, 720, 200);
            TotalsRows(tt, true);
            var pay = El(t, "sm", "Block", "Payment", 0, 220, 720, 60);
            Row(pay, "Pay.Tenders", "", "");
            // pieces adds the total quantity row under the tenders, captioned as a piece count.
            if (pieces) Row(pay, "Totals.TotalQty", "عدد القطع", "Pieces", false, 0);
            var nt = El(t, "sm", "Block", "TaxTreatment", 0, 290, 720, 40);
            Row(nt, "Tax.TreatmentNarration", "", "");
            var nn = El(t, "sm", "Block", "Notes", 0, 335, 720, 40);
            Row(nn, "Doc.Notes", "ملاحظات", "Notes");
            // The QR is centred on the 720 width (210 + 300 + 210). It ends at 685, above the
            // thanks text at 700.
            var q = El(t, "sm", "QR", "", 210, 385, 300, 300);
            q.Binding = "Tax.QrPayload"; q.Style.Align = "Center";
            var th = El(t, "sm", "Text", "", 0, 700, 720, 50);
            th.Text = thanks; th.Style.Align = "Center";
        }

        private static Tpl T8001()  // كاشير قياسي
        {
            // Standard 80 mm receipt in Arabic: ThermalHead with logo and a captioned address, a
            // shaded title, a DocInfo list that includes cashier and note rows, a buyer block, a
            // four-column rows table, and ThermalTail without a piece count.
            var t = New("Roll80", "Ar", roll: true);
            ThermalHead(t, logo: true, addressBig: false);
            // The title sits at y 310, right below the seller stack, which ThermalHead ends at
            // 300.
            var ti = El(t, "rh", "Block", "Title", 0, 310, 720, 70);
            ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center"; ti.Format = "Stack";
            Row(ti, "Doc.KindTitle", "", "", true, 105);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 390, 720, 120);
            Row(meta, "Doc.No", "رقم المستند", "No", false, 0);
            Row(meta, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(meta, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(meta, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            NoteRows(meta);
            // The buyer block at y 520 shows only with HasBuyer and ends at 580, inside the 600
            // header band.
            var b = El(t, "rh", "Block", "Buyer", 0, 520, 720, 60);
            b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "العميل", "Customer", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.Address", "العنوان", "Address", false, 0);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tb.Format = "rows";
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Qty", "الكمية", "Qty", 90);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 210);
            Col(tb, "Line.Total", "الإجمالي", "Total", 230);
            ThermalTail(t, pieces: false, thanks: "شكرًا لزيارتكم");
            return t;
        }

        private static Tpl T8002()  // كاشير بالشعار والعنوان — ترتيب النموذج الإيضاحي
        {
            // 80 mm receipt in the order of the explanatory sample: ThermalHead with a large
            // uncaptioned address, a bordered title, a two-column info grid, a note block only for
            // notes, a rows table, and ThermalTail with a piece count. There is no buyer block.
            var t = New("Roll80", "Ar", roll: true);
            ThermalHead(t, logo: true, addressBig: true);
            var title = El(t, "rh", "Block", "Title", 0, 310, 720, 70);
            title.Style = new TplStyle { Align = "Center", Border = 3 }; title.Format = "Stack";
            Row(title, "Doc.KindTitle", "", "", true, 105);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 390, 720, 120);
            meta.Format = "Grid:2";
            Row(meta, "Doc.No", "الرقم", "No");
            Row(meta, "Doc.IssueDate", "التاريخ", "Date");
            Row(meta, "Doc.Cashier", "الكاشير", "Cashier");
            Row(meta, "Doc.PayMode", "الدفع", "Payment");
            Row(meta, "Doc.IssueTime", "الوقت", "Time");
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date");
            var dn = El(t, "rh", "Block", "DocInfo", 0, 520, 720, 60);
            dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tb.Format = "rows";
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Qty", "كمية", "Qty", 90);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 210);
            Col(tb, "Line.Total", "الإجمالي", "Total", 230);
            ThermalTail(t, pieces: true, thanks: "شكرًا لزيارتكم");
            return t;
        }

        /// <summary>
        /// Bilingual 80 mm version of the retail A4 layout: centred logo and seller, a bordered
        /// bilingual title, a centred barcode, a branch and cashier grid, and a stacked lines table
        /// with tax code. The summary holds the VAT summary, totals, tenders, legend, QR and thanks
        /// text.
        /// </summary>
        private static Tpl T8008()  // تجزئة حراري ثنائي اللغة — نسخة حرارية من «تجزئة كبرى»
        {
            var t = New("Roll80", "ArEn", roll: true);
            Band(t, "rh", "ReportHeader", 640);
            var logo = El(t, "rh", "Image", "", 210, 0, 300, 130);
            logo.Binding = "Company.Logo"; logo.Style.Align = "Center";
            var s = El(t, "rh", "Block", "Seller", 0, 140, 720, 110);
            s.Format = "Stack"; s.Style.Align = "Center";
            Row(s, "Company.NameAr", "", "", true, 95);
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            var ti = El(t, "rh", "Block", "Title", 0, 260, 720, 90);
            ti.Format = "Stack"; ti.Style = new TplStyle { Align = "Center", Border = 3 };
            Row(ti, "Doc.KindTitle", "", "", true, 100);
            Row(ti, "Doc.KindTitleEn", "", "", false, 80);
            // The barcode of Doc.No is centred on 720: 110 + 500 + 110.
            var bc = El(t, "rh", "Barcode", "", 110, 360, 500, 110);
            bc.Binding = "Doc.No"; bc.Format = "text";
            var meta = El(t, "rh", "Block", "DocInfo", 0, 480, 720, 100);
            meta.Format = "Grid:2";
            Row(meta, "Doc.Warehouse", "الفرع", "Branch", false, 0);
            Row(meta, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            Row(meta, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            var dn = El(t, "rh", "Block", "DocInfo", 0, 590, 720, 40);
            dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            // The stacked format is given width 0 for every column, so no column has a fixed
            // width. Look also leaves stacked tables without striping.
            tb.Format = "stacked";
            Col(tb, "Line.ItemCell", "الصنف", "Item", 0);
            Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0);
            Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Col(tb, "Line.TaxCode", "رمز الضريبة", "VAT", 0);
            Band(t, "sm", "Summary", 900);
            var vat = El(t, "sm", "Block", "TaxSummary", 0, 10, 720, 160);
            vat.CaptionAr = "ملخص الضريبة"; vat.CaptionEn = "VAT Summary";
            var pay = El(t, "sm", "Block", "Totals", 0, 180, 720, 120);
            Row(pay, "Totals.VatTotal", "إجمالي ضريبة القيمة المضافة", "VAT", false, 0);
            Row(pay, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total", true, 0);
            Row(pay, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance", false, 0);
            Row(pay, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            var pt = El(t, "sm", "Block", "Payment", 0, 310, 720, 60);
            Row(pt, "Pay.Tenders", "", "");      // بطاقة/نقدًا بمبالغهما
            Row(pt, "Pay.Total", "المبلغ المدفوع", "Total paid", false, 0);
            var ck = El(t, "sm", "Block", "Legend", 0, 380, 720, 60);
            Row(ck, "Tax.CodeLegend", "", ""); Row(ck, "Tax.TreatmentNarration", "", "");
            var q = El(t, "sm", "QR", "", 210, 450, 300, 300);
            q.Binding = "Tax.QrPayload"; q.Style.Align = "Center";
            var th = El(t, "sm", "Text", "", 0, 770, 720, 50);
            th.Text = "شكرًا لزيارتكم · Thank you"; th.Style.Align = "Center";
            return t;
        }

        /// <summary>
        /// White text on the default band colour with Start alignment, for blocks drawn over the
        /// dark header band. Callers overwrite Align where they need it.
        /// </summary>
        private static TplStyle White(int size = 0, bool bold = false)
        {
            return new TplStyle { Color = "#FFFFFF", Fill = Band1, Size = size, Bold = bold, Align = "Start" };
        }

        private static Tpl A403()  // عصري بشريط
        {
            // A4 layout with a full-width coloured band at the top. A Box element (Z 0, fixed
            // size) lies behind the logo, the white seller stack and the white title block (all Z
            // 1). From/to blocks, a four-column info grid, a note grid, a zebra table, and a
            // summary ending in a separator and contact line follow.
            var t = New("A4", "ArEn", roll: false);
            Band(t, "rh", "ReportHeader", 760);
            var b = El(t, "rh", "Box", "", 0, 0, 1900, 250);
            // CanGrow false keeps the band box at 250 high whatever is drawn over it. Z 0, against
            // Z 1 for the other header elements, keeps it underneath them.
            b.Style = new TplStyle { Fill = Band1, Border = 0 }; b.Z = 0; b.CanGrow = false;
            var logo = El(t, "rh", "Image", "", 1630, 25, 250, 200);
            logo.Binding = "Company.Logo"; logo.Z = 1;
            var s = El(t, "rh", "Block", "Seller", 860, 30, 750, 190);
            s.Format = "Stack"; s.Style = White(); s.Style.Align = "Start"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 130);
            Row(s, "Company.NameEn", "", "", false, 85);
            var title = El(t, "rh", "Block", "Title", 20, 20, 820, 210);
            title.Format = "Stack"; title.Style = White(); title.Style.Align = "End"; title.Z = 1;
            Row(title, "Doc.KindTitle", "", "", true, 140);
            Row(title, "Doc.KindTitleEn", "", "", false, 90);
            Row(title, "Doc.No", "رقم المستند", "No", true, 0);
            Row(title, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            var se = El(t, "rh", "Block", "Seller", 960, 280, 940, 250);
            se.CaptionAr = "من"; se.CaptionEn = "From"; se.Style = new TplStyle { Border = 0 };
            Row(se, "Company.Address", "العنوان", "Address", false, 0);
            Row(se, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(se, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            var bu = El(t, "rh", "Block", "Buyer", 0, 280, 940, 250);
            bu.CaptionAr = "إلى"; bu.CaptionEn = "To"; bu.VisibleWhen = "HasBuyer";
            bu.Style = new TplStyle { Border = 0 };
            Row(bu, "Party.Name", "العميل", "Customer", true, 0);
            Row(bu, "Party.Address", "العنوان", "Address", false, 0);
            Row(bu, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(bu, "Party.OtherId", "هوية أخرى", "Other id", false, 0);
            // The remaining document fields go into a four-column grid under the from/to blocks;
            // the note grid below it shows only for notes.
            var meta = El(t, "rh", "Block", "DocInfo", 0, 550, 1900, 90);
            meta.Format = "Grid:4"; meta.Style = new TplStyle { Border = 2 };
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(meta, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(meta, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            var dn = El(t, "rh", "Block", "DocInfo", 0, 660, 1900, 80);
            dn.Style = new TplStyle { Border = 2 }; dn.Format = "Grid:3"; dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            // Fill "accent" is a named value rather than a #RRGGBB colour, so Lum returns -1 for
            // it and Look never replaces it.
            tb.Format = "zebra"; tb.Style = new TplStyle { Fill = "accent" };
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Qty", "الكمية", "Qty", 130);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 210);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 170);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 230);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 200);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 240);
            Band(t, "sm", "Summary", 470);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 760, 320);
            tt.Style = Box(0, "#F1F5FA");
            TotalsRows(tt, true);
            var q = El(t, "sm", "QR", "", 800, 20, 300, 300);
            q.Binding = "Tax.QrPayload";
            var words = El(t, "sm", "Block", "AmountWords", 1140, 20, 760, 90);
            Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 1140, 120, 760, 60);
            Row(tt2, "Tax.TreatmentNarration", "", "");
            var nt = El(t, "sm", "Block", "Notes", 1140, 190, 760, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes");
            // Separator Line of height 0, drawn in the band colour at y 370. Look recolours it
            // because its Color equals the previous accent.
            var sep = El(t, "sm", "Line", "", 0, 370, 1900, 0);
            sep.Style = new TplStyle { Border = 3, Color = Band1 };
            var ft = El(t, "sm", "Block", "FooterText", 0, 390, 1900, 50);
            ft.Format = "Phrase"; ft.Style = new TplStyle { Align = "Center", Size = 75 };
            Row(ft, "Company.Phone", "الهاتف", "Phone", false, 0);
            Row(ft, "Company.Email", "البريد", "E-mail", false, 0);
            return t;
        }

        private static Tpl A404()  // مختصر كثير البنود
        {
            // Dense Arabic-only A4 layout: base size 75, top and bottom margins 80, a 170 page
            // header, customer and info grids in the report header, a table at size 70 in 60-high
            // rows, a 330 summary and a centred page number footer.
            var t = New("A4", "Ar", roll: false);
            t.BaseSize = 75;
            t.MarginT = 80; t.MarginB = 80;
            // The page header holds the seller at 1000–1900 and a title stack with number and date
            // at 0–960.
            Band(t, "ph", "PageHeader", 170);
            var s = El(t, "ph", "Block", "Seller", 1000, 0, 900, 160);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 110);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(s, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            Row(s, "Company.Address", "العنوان", "Address", false, 0);
            var ti = El(t, "ph", "Block", "Title", 0, 0, 960, 160);
            ti.Format = "Stack"; ti.Style.Align = "End";
            Row(ti, "Doc.KindTitle", "", "", true, 120);
            Row(ti, "Doc.No", "رقم المستند", "No", true, 0);
            Row(ti, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Band(t, "rh", "ReportHeader", 250);
            var b = El(t, "rh", "Block", "Buyer", 0, 0, 1900, 80);
            b.Format = "Grid:3"; b.VisibleWhen = "HasBuyer"; b.Style = new TplStyle { Border = 2 };
            Row(b, "Party.Name", "العميل", "Customer", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.Address", "العنوان", "Address", false, 0);
            var h = El(t, "rh", "Block", "DocInfo", 0, 90, 1900, 70);
            h.Format = "Grid:4";
            Row(h, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(h, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(h, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(h, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            var dn = El(t, "rh", "Block", "DocInfo", 0, 170, 1900, 70);
            dn.Format = "Grid:3"; dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 60);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 60);
            tb.Format = "grid"; tb.Style = new TplStyle { Size = 70 };
            Col(tb, "Line.Num", "م", "#", 60);
            Col(tb, "Line.Code", "الكود", "Code", 150);
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Unit", "الوحدة", "Unit", 100);
            Col(tb, "Line.Qty", "الكمية", "Qty", 110);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 190);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 200);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 100);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 180);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 210);
            Band(t, "sm", "Summary", 330);
            var tt = El(t, "sm", "Block", "Totals", 0, 15, 800, 300);
            tt.Style = Box();
            TotalsRows(tt, true);
            var q = El(t, "sm", "QR", "", 840, 15, 280, 280);
            q.Binding = "Tax.QrPayload";
            var words = El(t, "sm", "Block", "AmountWords", 1160, 15, 740, 90);
            Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 1160, 115, 740, 60);
            Row(tt2, "Tax.TreatmentNarration", "", "");
            var nt = El(t, "sm", "Block", "Notes", 1160, 185, 740, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes");
            // A PageNumber element fills the 50-high page footer, centred, in grey, at size 70.
            Band(t, "pf", "PageFooter", 50);
            var pn = El(t, "pf", "PageNumber", "", 0, 0, 1900, 45);
            pn.Style = new TplStyle { Align = "Center", Size = 70, Color = "#444444" };
            return t;
        }

        private static Tpl A405()  // ورق مطبوع الترويسة
        {
            // Layout for paper with a printed letterhead. The large top and bottom margins keep
            // content off the printed areas, and the seller appears only as a small grey
            // four-column line at size 70.
            var t = New("A4", "Ar", roll: false);
            t.MarginT = 450;    // 45 مم للترويسة المطبوعة
            t.MarginB = 250;    // 25 مم للتذييل المطبوع
            Band(t, "rh", "ReportHeader", 610);
            // The seller line spans the full width in four columns at the top of the report header
            // and is 100 high.
            var s = El(t, "rh", "Block", "Seller", 0, 0, 1900, 100);
            s.Format = "Grid:4"; s.Style = new TplStyle { Size = 70, Color = "#333333", Border = 2 };
            Row(s, "Company.NameAr", "", "", false, 0);
            Row(s, "Company.Address", "العنوان", "Address", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(s, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            var ti = El(t, "rh", "Block", "Title", 400, 120, 1100, 110);
            ti.Format = "Stack"; ti.Style = new TplStyle { Align = "Center", Border = 3 };
            Row(ti, "Doc.KindTitle", "", "", true, 140);
            Row(ti, "Doc.KindTitleEn", "", "", false, 90);
            var meta = El(t, "rh", "Block", "DocInfo", 960, 250, 940, 260);
            meta.Style = Box();
            Row(meta, "Doc.No", "رقم المستند", "No", false, 0);
            Row(meta, "Doc.IssueDate", "تاريخ الإصدار", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(meta, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(meta, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            NoteRows(meta);
            var b = El(t, "rh", "Block", "Buyer", 0, 250, 940, 260);
            b.Style = Box(); b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "العميل", "Customer", true, 0);
            Row(b, "Party.Address", "العنوان", "Address", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.OtherId", "هوية أخرى", "Other id", false, 0);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            tb.Format = "grid";
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Unit", "الوحدة", "Unit", 110);
            Col(tb, "Line.Qty", "الكمية", "Qty", 120);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 200);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 220);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 190);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 230);
            Band(t, "sm", "Summary", 360);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 300);
            tt.Style = Box();
            TotalsRows(tt, true);
            var q = El(t, "sm", "QR", "", 860, 20, 300, 300);
            q.Binding = "Tax.QrPayload";
            var words = El(t, "sm", "Block", "AmountWords", 1200, 20, 700, 120);
            Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 1200, 150, 700, 60);
            Row(tt2, "Tax.TreatmentNarration", "", "");
            var nt = El(t, "sm", "Block", "Notes", 1200, 220, 700, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes");
            return t;
        }

        private static Tpl A410(bool quote)  // عصري بزاوية لونية — المستندات والطلبيات
        {
            // quote selects the family start (Quote, no Kinds) or the invoice start from New. The
            // rest of the method branches on the same flag for title rows, info rows, buyer rows,
            // table columns, totals, QR and terms.
            var t = quote ? NewNf("Quote") : New("A4", "ArEn", roll: false);
            Band(t, "rh", "ReportHeader", 720);
            // Coloured corner box of 760 by 200 under the white title block at 20–740 (Z 1), fixed
            // in size.
            var cornerBox = El(t, "rh", "Box", "", 0, 0, 760, 200);
            cornerBox.Style = new TplStyle { Fill = Band1, Border = 0 }; cornerBox.Z = 0; cornerBox.CanGrow = false;
            var ti = El(t, "rh", "Block", "Title", 20, 20, 720, 160);
            ti.Format = "Stack"; ti.Style = White(); ti.Style.Align = "Center"; ti.Z = 1;
            if (quote) Row(ti, "Doc.TypeTitle", "", "", true, 150);
            else
            {
                Row(ti, "Doc.KindTitle", "", "", true, 140);
                Row(ti, "Doc.KindTitleEn", "", "", false, 90);
            }
            var logo = El(t, "rh", "Image", "", 1600, 0, 300, 200);
            logo.Binding = "Company.Logo"; logo.Z = 1;
            var s = El(t, "rh", "Block", "Seller", 800, 0, 780, 200);
            s.Format = "Stack"; s.Style.Align = "Start"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 120);
            Row(s, "Company.Address", "العنوان", "Address", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(s, "Company.CrNo", "السجل التجاري", "CR No", false, 0);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 230, 1900, 160);
            meta.Format = "Grid:4"; meta.Style = new TplStyle { Border = 2 };
            Row(meta, "Doc.No", quote ? "الرقم" : "رقم المستند", "No", false, 0);
            Row(meta, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            if (quote)
            {
                Row(meta, "Quote.ValidUntil", "صالح حتى", "Valid until", false, 0);
                Row(meta, "Quote.DeliveryDate", "تاريخ التسليم", "Delivery", false, 0);
                Row(meta, "Doc.SalesRep", "المندوب", "Sales rep", false, 0);
                Row(meta, "Doc.Reference", "المرجع", "Reference", false, 0);
            }
            else
            {
                Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
                Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
                Row(meta, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
                Row(meta, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
                NoteRows(meta);
            }
            // Full-width, two-column buyer grid below the info grid. Its captions switch between
            // the quotation wording and the buyer-information wording.
            var b = El(t, "rh", "Block", "Buyer", 0, 410, 1900, 290);
            b.Style = Box();
            b.CaptionAr = quote ? "السادة" : "معلومات المشتري"; b.CaptionEn = quote ? "To" : "Buyer";
            b.VisibleWhen = "HasBuyer"; b.Format = "Grid:2";
            if (quote)
            {
                Row(b, "Party.Name", "العميل", "Customer", true, 0);
                Row(b, "Quote.Attention", "عناية", "Attention", false, 0);
                Row(b, "Quote.Subject", "الموضوع", "Subject", false, 0);
                Row(b, "Quote.Phone", "الهاتف", "Phone", false, 0);
                Row(b, "Party.Address", "العنوان", "Address", false, 0);
                Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            }
            else
            {
                Row(b, "Party.Name", "اسم المشتري", "Name", true, 0);
                Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
                Row(b, "Party.Address", "العنوان الوطني", "National address", false, 0);
                Row(b, "Party.OtherId", "هوية أخرى", "Other id", false, 0);
            }
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            tb.Format = "grid;zebra"; tb.Style = new TplStyle { Fill = "accent" };
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.Description", quote ? "البيان" : "الصنف", quote ? "Description" : "Item", 0);
            Col(tb, "Line.Qty", "الكمية", "Qty", 130);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 210);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 170);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 230);
            // The VAT rate column is left out of quotations, so the quote table has eight columns
            // and the invoice table nine.
            if (!quote) Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 200);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 240);
            // The quote summary is taller, 560 against 400, to hold the terms and the signature
            // lines.
            Band(t, "sm", "Summary", quote ? 560 : 400);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 300);
            tt.Style = Box(0, "#F1F5FA");
            if (quote)
            {
                Row(tt, "Totals.DiscountTotal", "الخصم (مطبّق في البنود)", "Discount (in the lines)", false, 0);
                Row(tt, "Totals.SubTotal", "الصافي قبل الضريبة", "Net before VAT", false, 0);
                Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
                Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true, 0);
            }
            else TotalsRows(tt, true);
            if (!quote)
            {
                var q = El(t, "sm", "QR", "", 860, 20, 300, 300);
                q.Binding = "Tax.QrPayload";
            }
            // Position of the right-hand column. Quotes have no QR and use 860–1900; invoices
            // start after the QR at 860–1160 and use 1200–1900. Both end at 1900.
            int wx = quote ? 860 : 1200, ww = quote ? 1040 : 700;
            var words = El(t, "sm", "Block", "AmountWords", wx, 20, ww, 110);
            Row(words, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            if (quote)
            {
                var terms = El(t, "sm", "Block", "Terms", wx, 140, ww, 210);
                terms.Style = Box(); terms.CaptionAr = "الشروط والدفعات"; terms.CaptionEn = "Terms";
                Row(terms, "Quote.TermsSignPct", "دفعة عند التعميد", "On acceptance", false, 0);
                Row(terms, "Quote.TermsSupplyPct", "دفعة عند التوريد", "On supply", false, 0);
                Row(terms, "Quote.TermsDeliveryPct", "دفعة عند التسليم", "On delivery", false, 0);
                Txt(t, "sm", 1100, 470, 800, 70, "المندوب: ____________________", "Start");
                Txt(t, "sm", 0, 470, 800, 70, "اعتماد العميل: ____________________", "Start");
            }
            else
            {
                var tt2 = El(t, "sm", "Block", "TaxTreatment", wx, 140, ww, 60);
                Row(tt2, "Tax.TreatmentNarration", "", "");
            }
            // Notes follow the block above them: y 360 after the terms, which end at 350 (140 +
            // 210), or y 210 after the tax treatment, which ends at 200 (140 + 60).
            var nt = El(t, "sm", "Block", "Notes", wx, quote ? 360 : 210, ww, 60);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes");
            return t;
        }

        private static Tpl T8003()  // كاشير مختصر
        {
            // Shortest 80 mm receipt: no logo, a bordered title, a two-column info grid, a note
            // block for notes, a stacked four-column table, totals starting with the grand total,
            // a statement that prices include VAT, and the QR.
            var t = New("Roll80", "Ar", roll: true);
            Band(t, "rh", "ReportHeader", 400);
            var s = El(t, "rh", "Block", "Seller", 0, 0, 720, 140);
            s.Format = "Stack"; s.Style.Align = "Center";
            Row(s, "Company.NameAr", "", "", true, 100);
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            var ti = El(t, "rh", "Block", "Title", 0, 150, 720, 70);
            ti.Format = "Stack"; ti.Style = new TplStyle { Align = "Center", Border = 3 };
            Row(ti, "Doc.KindTitle", "", "", true, 100);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 230, 720, 100);
            meta.Format = "Grid:2";
            Row(meta, "Doc.No", "الرقم", "No");
            Row(meta, "Doc.IssueDate", "التاريخ", "Date");
            Row(meta, "Doc.IssueTime", "الوقت", "Time");
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date");
            var dn = El(t, "rh", "Block", "DocInfo", 0, 340, 720, 50);
            dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 560);
            var tt = El(t, "sm", "Block", "Totals", 0, 10, 720, 150);
            // The total is listed before VAT here, and there is no discount or taxable row.
            Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true, 0);
            Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance deducted", false, 0);
            Row(tt, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 0, 170, 720, 40);
            Row(tt2, "Tax.IncludesVatStatement", "", ""); tt2.Style.Align = "Center";
            // The QR is centred by position (210 + 300 + 210) at y 220 and ends at 520, within the
            // 560 summary.
            var q = El(t, "sm", "QR", "", 210, 220, 300, 300);
            q.Binding = "Tax.QrPayload"; q.Style.Align = "Center";
            return t;
        }

        private static Tpl T8004()  // كاشير بضريبة كل بند
        {
            // 80 mm receipt that shows VAT per line: ThermalHead with logo, a shaded title, a
            // two-column info grid, a note block, and a stacked five-column table with line VAT.
            // VAT summary, totals, tenders, tax treatment and QR follow.
            var t = New("Roll80", "Ar", roll: true);
            ThermalHead(t, logo: true, addressBig: false);
            var ti = El(t, "rh", "Block", "Title", 0, 310, 720, 70);
            ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center"; ti.Format = "Stack";
            Row(ti, "Doc.KindTitle", "", "", true, 105);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 390, 720, 120);
            meta.Format = "Grid:2";
            Row(meta, "Doc.No", "الرقم", "No", false, 0);
            Row(meta, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            Row(meta, "Doc.PayMode", "الدفع", "Payment", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            var dn = El(t, "rh", "Block", "DocInfo", 0, 520, 720, 60);
            dn.VisibleWhen = "IsNote";
            NoteRows(dn);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 0);
            Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 760);
            // TaxSummary block with captions only, placed above the totals.
            var vat = El(t, "sm", "Block", "TaxSummary", 0, 10, 720, 160);
            vat.CaptionAr = "ملخص الضريبة"; vat.CaptionEn = "VAT Summary";
            var tt = El(t, "sm", "Block", "Totals", 0, 180, 720, 120);
            Row(tt, "Totals.VatTotal", "إجمالي ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total", true, 0);
            Row(tt, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance", false, 0);
            Row(tt, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            var pt = El(t, "sm", "Block", "Payment", 0, 310, 720, 60);
            Row(pt, "Pay.Tenders", "", "");
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 0, 380, 720, 40);
            Row(tt2, "Tax.TreatmentNarration", "", "");
            var q = El(t, "sm", "QR", "", 210, 430, 300, 300);
            q.Binding = "Tax.QrPayload"; q.Style.Align = "Center";
            return t;
        }

        private static Tpl T5805()  // إيصال 58 مم
        {
            // 58 mm receipt with smaller sizes (base 75, title 95), side margins of 50, and
            // everything in a 480-wide frame. The logo and the QR are centred by position: 140 +
            // 200 + 140 and 90 + 300 + 90 both give 480.
            var t = New("Roll58", "Ar", roll: true);
            t.BaseSize = 75; t.TitleSize = 95; t.MarginL = 50; t.MarginR = 50; t.MarginT = 30; t.MarginB = 40;
            Band(t, "rh", "ReportHeader", 420);
            var logo = El(t, "rh", "Image", "", 140, 0, 200, 100);
            logo.Binding = "Company.Logo"; logo.Style.Align = "Center";
            var s = El(t, "rh", "Block", "Seller", 0, 110, 480, 120);
            s.Format = "Stack"; s.Style.Align = "Center";
            Row(s, "Company.NameAr", "", "", true, 90);
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            var ti = El(t, "rh", "Block", "Title", 0, 240, 480, 60);
            ti.Format = "Stack"; ti.Style = new TplStyle { Align = "Center", Border = 3 };
            Row(ti, "Doc.KindTitle", "", "", true, 90);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 310, 480, 100);
            Row(meta, "Doc.No", "الرقم", "No", false, 0);
            Row(meta, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(meta, "Doc.PayMode", "الدفع", "Payment", false, 0);
            NoteRows(meta);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 480, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 600);
            var tt = El(t, "sm", "Block", "Totals", 0, 10, 480, 160);
            tt.Format = "List";
            Row(tt, "Totals.TaxableByRate", "الإجمالي الخاضع للضريبة", "Taxable", false, 0);
            Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total", true, 0);
            Row(tt, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance", false, 0);
            Row(tt, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            var pt = El(t, "sm", "Block", "Payment", 0, 180, 480, 50);
            pt.Format = "List";
            Row(pt, "Pay.Tenders", "", "");      // بطاقة/نقدًا بمبالغهما
            var q = El(t, "sm", "QR", "", 90, 240, 300, 300);
            q.Binding = "Tax.QrPayload"; q.Style.Align = "Center";
            var th = El(t, "sm", "Text", "", 0, 550, 480, 40);
            th.Text = "شكرًا لزيارتكم"; th.Style.Align = "Center";
            return t;
        }

        private static Tpl Voucher(string paper)  // سند قبض / صرف: A5 بالعرض أو A4
        {
            // Receipt or payment voucher on the Voucher family. The paper and Arabic language are
            // set after NewNf, which sets A4 and bilingual.
            var t = NewNf("Voucher");
            t.Paper = paper; t.Language = "Ar";
            // Only "A5" turns the page to landscape with margins of 80 and base size 85. Any other
            // paper keeps the portrait setup and the margins from NewNf.
            bool a5 = paper == "A5";
            if (a5)
            {
                t.Landscape = true;
                t.MarginT = t.MarginB = 80;
                t.MarginL = t.MarginR = 80;
                t.BaseSize = 85;
            }
            // Usable width w: on the turned A5 the paper's Height becomes the horizontal extent,
            // otherwise its Width is used, minus both side margins. Every position below is
            // derived from w, so the same layout fits either paper.
            int w = (a5 ? TplPaper.Height(paper) : TplPaper.Width(paper)) - t.MarginL - t.MarginR;
            Band(t, "rh", "ReportHeader", 640);
            // The logo sits at the far end, w − 260 to w. The seller stack runs from w − 900 to w
            // − 280, ending 20 before the logo.
            var logo = El(t, "rh", "Image", "", w - 260, 0, 260, 170);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", w - 900, 0, 620, 170);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 110);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            // The title has width w − 1480, so it runs from 560 to w − 920, 20 units before the
            // seller at w − 900. The info box at 0–540 sits 20 units to its left.
            var ti = El(t, "rh", "Block", "Title", 560, 20, w - 1480, 120);
            ti.Format = "Stack"; ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center";
            Row(ti, "Doc.TypeTitle", "", "", true, 150);
            var info = El(t, "rh", "Block", "DocInfo", 0, 0, 540, 170);
            info.Style = Box();
            Row(info, "Doc.No", "الرقم", "No", true, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.Reference", "المرجع", "Reference", false, 0);
            // The party block from 640 to w and the amount box at 0–600 share the row at y 200, 40
            // units apart.
            var p = El(t, "rh", "Block", "Buyer", 640, 200, w - 640, 210);
            p.Style = Box();
            Row(p, "Voucher.Party", "استلمنا من / صرفنا إلى", "Received from / paid to", true, 0);
            Row(p, "Voucher.CashBank", "نقدًا / بنك", "Cash / bank", false, 0);
            Row(p, "Voucher.ChequeNo", "شيك رقم", "Cheque no.", false, 0);
            Row(p, "Voucher.ChequeBank", "على بنك", "Bank", false, 0);
            Row(p, "Voucher.ChequeDue", "تاريخ الاستحقاق", "Due", false, 0);
            var amt = El(t, "rh", "Block", "Totals", 0, 200, 600, 210);
            amt.Format = "Stack"; amt.Style = Box(0, "#F1F5FA"); amt.Style.Align = "Center";
            Row(amt, "Totals.Total", "المبلغ", "Amount", true, 130);
            var words = El(t, "rh", "Block", "AmountWords", 0, 430, w, 80);
            Row(words, "Totals.AmountWordsAr", "مبلغ وقدره", "The sum of", false, 0);
            var nt = El(t, "rh", "Block", "Notes", 0, 520, w, 80);
            Row(nt, "Doc.Notes", "وذلك عن", "Being", false, 0);
            Band(t, "ln", "Line", 90);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, w, 90);
            tb.Format = "grid";
            Col(tb, "Line.AccountCode", "رقم الحساب", "Account no.", 220);
            Col(tb, "Line.AccountName", "الحساب", "Account", 0);
            Col(tb, "Line.PartyName", "العميل / المورد", "Party", 0);
            Col(tb, "Line.Memo", "البيان", "Description", 0);
            Col(tb, "Line.Amount", "المبلغ", "Amount", 280);
            Band(t, "sm", "Summary", 200);
            // Three signature slots of width sw = (w − 100) / 3, with gaps of at least 50. With w
            // = 1900, sw = 600 and the slots start at 1300, 650 and 0.
            int sw = (w - 100) / 3;
            Txt(t, "sm", w - sw, 110, sw, 70, "المحاسب: ______________", "Start");
            Txt(t, "sm", sw + 50, 110, sw, 70, "المستلم: ______________", "Start");
            Txt(t, "sm", 0, 110, sw, 70, "المدير: ______________", "Start");
            return t;
        }

        private static Tpl A411()  // قيد يومية
        {
            // Journal entry on the Journal family, in Arabic: logo, seller and title, a
            // three-column info grid with cost centre and project, a seven-column zebra grid with
            // debit and credit, two-column totals, notes, and three signature lines at 0, 650 and
            // 1300.
            var t = NewNf("Journal");
            t.Language = "Ar";
            Band(t, "rh", "ReportHeader", 420);
            var logo = El(t, "rh", "Image", "", 1600, 0, 300, 180);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", 900, 0, 680, 180);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 110);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            var ti = El(t, "rh", "Block", "Title", 0, 20, 860, 120);
            ti.Format = "Stack"; ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center";
            Row(ti, "Doc.TypeTitle", "", "", true, 150);
            var info = El(t, "rh", "Block", "DocInfo", 0, 210, 1900, 180);
            info.Format = "Grid:3"; info.Style = Box();
            Row(info, "Doc.No", "رقم القيد", "No", true, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.Reference", "المرجع", "Reference", false, 0);
            // Doc.Cashier is captioned as the user here, as in the stock document layout.
            Row(info, "Doc.Cashier", "المستخدم", "User", false, 0);
            Row(info, "Doc.CostCenter", "مركز التكلفة", "Cost centre", false, 0);
            Row(info, "Doc.Project", "المشروع", "Project", false, 0);
            Band(t, "ln", "Line", 90);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 90);
            tb.Format = "grid;zebra";
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.AccountCode", "رقم الحساب", "Account no.", 220);
            Col(tb, "Line.AccountName", "الحساب", "Account", 0);
            Col(tb, "Line.PartyName", "العميل / المورد", "Party", 300);
            Col(tb, "Line.Memo", "البيان", "Description", 0);
            Col(tb, "Line.Debit", "مدين", "Debit", 250);
            Col(tb, "Line.Credit", "دائن", "Credit", 250);
            Band(t, "sm", "Summary", 320);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 1000, 110);
            tt.Format = "Grid:2"; tt.Style = Box(0, "#F1F5FA");
            Row(tt, "Totals.DebitTotal", "إجمالي المدين", "Total debit", true, 0);
            Row(tt, "Totals.CreditTotal", "إجمالي الدائن", "Total credit", true, 0);
            var nt = El(t, "sm", "Block", "Notes", 1040, 20, 860, 110);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes", false, 0);
            Txt(t, "sm", 1300, 220, 600, 70, "المحاسب: ______________", "Start");
            Txt(t, "sm", 650, 220, 600, 70, "المراجع: ______________", "Start");
            Txt(t, "sm", 0, 220, 600, 70, "المدير المالي: ______________", "Start");
            return t;
        }

        private static Tpl A412()  // مستند مخزني: أعمدة التكلفة مخفية افتراضيًا
        {
            // Stock document on the StockDoc family, in Arabic: warehouse, destination warehouse
            // and user in a three-column info grid, a seven-column table whose two cost columns
            // are added hidden, totals with quantity and line count, notes and three signature
            // lines.
            var t = NewNf("StockDoc");
            t.Language = "Ar";
            Band(t, "rh", "ReportHeader", 420);
            var logo = El(t, "rh", "Image", "", 1600, 0, 300, 180);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", 900, 0, 680, 180);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 110);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            var ti = El(t, "rh", "Block", "Title", 0, 20, 860, 120);
            ti.Format = "Stack"; ti.Style = Box(0, "#EEF1F5"); ti.Style.Align = "Center";
            Row(ti, "Doc.TypeTitle", "", "", true, 150);
            var info = El(t, "rh", "Block", "DocInfo", 0, 210, 1900, 180);
            info.Format = "Grid:3"; info.Style = Box();
            Row(info, "Doc.No", "الرقم", "No", true, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.Reference", "المرجع", "Reference", false, 0);
            Row(info, "Doc.Warehouse", "المستودع", "Warehouse", false, 0);
            Row(info, "Doc.ToWarehouse", "إلى المستودع", "To warehouse", false, 0);
            Row(info, "Doc.Cashier", "المستخدم", "User", false, 0);
            Band(t, "ln", "Line", 90);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 90);
            tb.Format = "grid;zebra";
            Col(tb, "Line.Num", "م", "#", 70);
            Col(tb, "Line.Code", "الكود", "Code", 220);
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            Col(tb, "Line.Unit", "الوحدة", "Unit", 160);
            Col(tb, "Line.Qty", "الكمية", "Qty", 200);
            Col(tb, "Stock.UnitCost", "التكلفة", "Unit cost", 220, false);
            Col(tb, "Stock.CostAmount", "قيمة التكلفة", "Cost amount", 240, false);
            Band(t, "sm", "Summary", 300);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 900, 110);
            tt.Format = "Grid:2"; tt.Style = Box(0, "#F1F5FA");
            Row(tt, "Totals.TotalQty", "إجمالي الكمية", "Total qty", true, 0);
            Row(tt, "Totals.LinesCount", "عدد الأصناف", "Lines", false, 0);
            // إجمالي التكلفة مخفي افتراضيًا مثل أعمدة التكلفة
            tt.Rows.Add(new TplRow { Binding = "Stock.CostTotal", CaptionAr = "إجمالي التكلفة",
                CaptionEn = "Total cost", Visible = false, Order = tt.Rows.Count + 1 });
            var nt = El(t, "sm", "Block", "Notes", 940, 20, 960, 110);
            Row(nt, "Doc.Notes", "ملاحظات", "Notes", false, 0);
            Txt(t, "sm", 1300, 200, 600, 70, "أمين المستودع: ______________", "Start");
            Txt(t, "sm", 650, 200, 600, 70, "المستلم: ______________", "Start");
            Txt(t, "sm", 0, 200, 600, 70, "المدير: ______________", "Start");
            return t;
        }

        // ---------------- Iter254: مظاهر جديدة مشتقة بالمبنيات فقط ----------------

        // عرض سعر بالهوية البنفسجية مع خانتي الختم وموافقة العميل
        private static Tpl A421Q()
        {
            // The quote layout is restyled and then given stamp boxes; Stamps runs on the restyled
            // template, so its band comes last and its boxes keep their own black border. Look
            // replaces the title's light fill #EAF2FB (luminance about 0.95) with #F0ECF7 and
            // turns the table's "grid;zebra" format into "grid;zebra;zfill:#F6F3FA".
            return Stamps(Look(A406(), "#563A86", "Segoe UI", 3, "#F0ECF7", "#F6F3FA"),
                "الختم", "موافقة العميل", 240);
        }
        // أمر شراء رسمي: خط Arial ولون أزرق رمادي مع خانتي الختم وتوقيع المدير
        private static Tpl A422P()
        {
            // Purchase layout with a different font, a blue-grey accent, border 3 on bordered
            // blocks, and a new light fill and stripe, followed by stamp and manager-signature
            // boxes 240 high.
            return Stamps(Look(A407(), "#1F5F8B", "Arial", 3, "#EAF1F7", "#F2F6FA"), "الختم", "توقيع المدير", 240);
        }
        // سند قبض/صرف A5: إطارات سميكة وخط كلاسيكي
        private static Tpl A523V()
        {
            // A5 voucher restyled with a different font and border 6 on bordered blocks. A null
            // stripe leaves the table format as "grid", and no stamp boxes are added.
            return Look(Voucher("A5"), "#5A4214", "Times New Roman", 6, "#F6F0E4", null);
        }
        // مستند مخزني رسمي: إطارات سميكة وخط Arial مع خانتي ختم المستودع وتوقيع المستلم
        private static Tpl A427S()
        {
            // Stock document with a different font and border 5, followed by warehouse-stamp and
            // receiver-signature boxes 220 high.
            return Stamps(Look(A412(), "#334155", "Arial", 5, "#EEF2F6", "#F4F6F9"), "ختم المستودع", "توقيع المستلم", 220);
        }

        // ------------------- قوالب الإطارات والعائلات الجديدة -------------------

        // إطار تقارير مشترك: الورق والخط ونوع المستند؛ الورق الحراري بهوامش أضيق
        private static Tpl NewFrame(string family, string paper, bool landscape)
        {
            // Report frames start in Arabic with page sizes. Statement gets document type STM and
            // every other family gets RPT; Kinds are not set.
            var t = new Tpl
            {
                Family = family, Paper = paper, Landscape = landscape, Language = "Ar",
                FontFamily = "Segoe UI", BaseSize = 85, TitleSize = 140, Accent = Band1
            };
            t.DocTypes.Add(family == "Statement" ? "STM" : "RPT");
            // Roll paper narrows the margins to 30/40/40/40 and lowers the title to 110, while
            // BaseSize stays 85. Page paper keeps the margins Tpl starts with.
            if (TplPaper.IsRoll(paper))
            {
                t.MarginT = 30; t.MarginB = 40; t.MarginL = 40; t.MarginR = 40;
                t.BaseSize = 85; t.TitleSize = 110;
            }
            return t;
        }

        // جدول بعمود واحد يمثّل أعمدة التقرير في التصميم
        private static TplElement ReportTable(Tpl t, string band, int w, string format)
        {
            // The table is 80 high and bound to Report.Columns as one flexible column. Callers
            // choose its format, such as "grid;zebra", or an empty string for the thermal report.
            var tb = El(t, band, "Block", "LinesTable", 0, 0, w, 80);
            tb.Format = format;
            Col(tb, "Report.Columns", "جدول التقرير", "Report table", 0);
            return tb;
        }

        // خط فاصل ثم «طُبع بواسطة … في …» و«صفحة n من m»
        private static void PrintedFooter(Tpl t, string band, int w)
        {
            // Footer for a band of width w: a grey separator at y 0, then a printed-by phrase and
            // a page number side by side. With w = 1900 the phrase spans 665–1900 (1900·35/100 and
            // 1900·65/100) and the page number 0–627. With w = 2770 they span 969–2769 and 0–914,
            // leaving a gap of 38 or 55 between them.
            var sep = El(t, band, "Line", "", 0, 0, w, 0);
            sep.Style.Border = 2; sep.Style.Color = "#999999";
            var printed = El(t, band, "Block", "DocInfo", w * 35 / 100, 10, w * 65 / 100, 55);
            printed.Format = "Phrase"; printed.Style.Align = "Start"; printed.Style.Size = 75;
            printed.Style.Color = "#444444";
            Row(printed, "Report.PrintedBy", "طُبع بواسطة", "Printed by", false, 0);
            Row(printed, "Report.PrintedAt", "في", "at", false, 0);
            var page = El(t, band, "PageNumber", "", 0, 10, w * 33 / 100, 55);
            page.Style.Align = "End"; page.Style.Size = 75; page.Style.Color = "#444444";
        }

        private static Tpl R01()  // تقرير طولي A4 قياسي
        {
            // Portrait A4 report: logo, seller, and title with subtitle in a page header closed by
            // an accent-coloured rule; the report table; a footer text row in the summary; and
            // PrintedFooter in the page footer.
            var t = NewFrame("ReportFrame", "A4", false);
            Band(t, "ph", "PageHeader", 230);
            var logo = El(t, "ph", "Image", "", 1620, 0, 280, 160);
            logo.Binding = "Company.Logo";
            var s = El(t, "ph", "Block", "Seller", 980, 0, 620, 170);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 105);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            var ti = El(t, "ph", "Block", "Title", 0, 0, 960, 170);
            ti.Format = "Stack"; ti.Style.Align = "Center";
            Row(ti, "Report.Title", "", "", true, 135);
            Row(ti, "Report.Subtitle", "", "", false, 85);
            var sep = El(t, "ph", "Line", "", 0, 190, 1900, 0);
            sep.Style.Border = 4; sep.Style.Color = "accent";
            Band(t, "ln", "Line", 80);
            ReportTable(t, "ln", 1900, "grid;zebra");
            Band(t, "sm", "Summary", 90);
            var nt = El(t, "sm", "Block", "Notes", 0, 20, 1900, 60);
            nt.Style.Border = 0;
            Row(nt, "Report.FooterText", "", "");
            Band(t, "pf", "PageFooter", 80);
            PrintedFooter(t, "pf", 1900);
            return t;
        }

        private static Tpl R02()  // تقرير عرضي A4
        {
            // Landscape A4 report with smaller sizes (base 75, title 120) and top and bottom
            // margins of 80. Widths run to 2770, with the logo at 2540–2770.
            var t = NewFrame("ReportFrame", "A4", landscape: true);
            t.BaseSize = 75; t.TitleSize = 120; t.MarginT = 80; t.MarginB = 80;
            Band(t, "ph", "PageHeader", 170);
            var logo = El(t, "ph", "Image", "", 2540, 0, 230, 130);
            logo.Binding = "Company.Logo";
            var s = El(t, "ph", "Block", "Seller", 1800, 0, 720, 130);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 95);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            var ti = El(t, "ph", "Block", "Title", 0, 0, 1780, 130);
            ti.Format = "Stack"; ti.Style.Align = "Center";
            Row(ti, "Report.Title", "", "", true, 120);
            Row(ti, "Report.Subtitle", "", "", false, 75);
            var sep = El(t, "ph", "Line", "", 0, 145, 2770, 0);
            sep.Style.Border = 3; sep.Style.Color = "accent";
            Band(t, "ln", "Line", 70);
            ReportTable(t, "ln", 2770, "grid;zebra");
            Band(t, "sm", "Summary", 90);
            var nt = El(t, "sm", "Block", "Notes", 0, 15, 2770, 60);
            nt.Style.Border = 0;
            Row(nt, "Report.FooterText", "", "");
            Band(t, "pf", "PageFooter", 75);
            PrintedFooter(t, "pf", 2770);
            return t;
        }

        private static Tpl R03()  // تقرير مختصر بلا شعار
        {
            // Compact report without a logo: a title block at 700–1900, the company name at 0–680,
            // a grey separator and a plain grid.
            var t = NewFrame("ReportFrame", "A4", false);
            t.MarginT = 80; t.MarginB = 80;
            Band(t, "ph", "PageHeader", 130);
            var ti = El(t, "ph", "Block", "Title", 700, 0, 1200, 110);
            ti.Format = "Stack"; ti.Style.Align = "Start";
            Row(ti, "Report.Title", "", "", true, 115);
            Row(ti, "Report.Subtitle", "", "", false, 80);
            var s = El(t, "ph", "Block", "Seller", 0, 0, 680, 110);
            s.Format = "Stack"; s.Style.Align = "End";
            Row(s, "Company.NameAr", "", "", true, 90);
            var sep = El(t, "ph", "Line", "", 0, 118, 1900, 0);
            sep.Style.Border = 2; sep.Style.Color = "#777777";
            Band(t, "ln", "Line", 70);
            ReportTable(t, "ln", 1900, "grid");
            Band(t, "sm", "Summary", 90);
            var nt = El(t, "sm", "Block", "Notes", 0, 15, 1900, 60);
            nt.Style.Border = 0;
            Row(nt, "Report.FooterText", "", "");
            Band(t, "pf", "PageFooter", 75);
            PrintedFooter(t, "pf", 1900);
            return t;
        }

        private static Tpl RT80()  // تقرير حراري 80 مم — تقارير الكاشير
        {
            // 80 mm report frame: centred company and title stacks without borders, a separator,
            // and a report table with no format. Printed-by and printed-at rows sit in the summary
            // instead of a page footer.
            var t = NewFrame("ReportFrame", "Roll80", false);
            Band(t, "rh", "ReportHeader", 260);
            var s = El(t, "rh", "Block", "Seller", 0, 0, 720, 90);
            s.Format = "Stack"; s.Style.Align = "Center"; s.Style.Border = 0;
            Row(s, "Company.NameAr", "", "", true, 95);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            var ti = El(t, "rh", "Block", "Title", 0, 100, 720, 110);
            ti.Format = "Stack"; ti.Style.Align = "Center"; ti.Style.Border = 0;
            Row(ti, "Report.Title", "", "", true, 105);
            Row(ti, "Report.Subtitle", "", "", false, 85);
            var sep = El(t, "rh", "Line", "", 0, 225, 720, 0);
            sep.Style.Border = 3;
            Band(t, "ln", "Line", 60);
            ReportTable(t, "ln", 720, "");
            Band(t, "sm", "Summary", 170);
            var nt = El(t, "sm", "Block", "Notes", 0, 15, 720, 60);
            nt.Style.Border = 0; nt.Style.Size = 80;
            Row(nt, "Report.FooterText", "", "");
            var pr = El(t, "sm", "Block", "DocInfo", 0, 90, 720, 70);
            pr.Format = "List"; pr.Style.Border = 0; pr.Style.Size = 80; pr.Style.Align = "Center";
            Row(pr, "Report.PrintedBy", "طُبع بواسطة", "Printed by", false, 0);
            Row(pr, "Report.PrintedAt", "في", "at", false, 0);
            return t;
        }

        private static Tpl R04()  // كشف حساب عميل/مورد
        {
            // Customer or supplier statement on the Statement family (document type STM). The
            // header has the seller, a shaded title, an account holder box and a balance summary;
            // then come the report table, the closing balance in words, four ageing buckets,
            // footer text, two signature lines and PrintedFooter.
            var t = NewFrame("Statement", "A4", false);
            Band(t, "rh", "ReportHeader", 640);
            var logo = El(t, "rh", "Image", "", 1620, 0, 280, 170);
            logo.Binding = "Company.Logo";
            var s = El(t, "rh", "Block", "Seller", 900, 0, 700, 220);
            s.Format = "Stack"; s.Style.Align = "Start";
            Row(s, "Company.NameAr", "", "", true, 110);
            Row(s, "Company.Address", "العنوان", "Address", false, 0);
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(s, "Company.Phone", "الهاتف", "Phone", false, 0);
            var ti = El(t, "rh", "Block", "Title", 0, 0, 860, 220);
            ti.Format = "Stack"; ti.Style = Box(0, "#EAF2FB"); ti.Style.Align = "Center";
            Row(ti, "Report.Title", "", "", true, 125);
            Row(ti, "Report.Subtitle", "", "", false, 85);
            var bu = El(t, "rh", "Block", "Buyer", 960, 260, 940, 360);
            bu.Style = Box(); bu.CaptionAr = "صاحب الحساب"; bu.CaptionEn = "Account holder";
            bu.VisibleWhen = "HasBuyer";
            Row(bu, "Party.Name", "الاسم", "Name", true);
            Row(bu, "Party.Code", "الكود", "Code", false, 0);
            Row(bu, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(bu, "Party.Phone", "الهاتف", "Phone", false, 0);
            Row(bu, "Party.Address", "العنوان", "Address", false, 0);
            var tt = El(t, "rh", "Block", "Totals", 0, 260, 920, 360);
            // The summary box beside the holder uses the Pairs format with five balance rows, the
            // closing balance in bold.
            tt.Style = Box(); tt.Format = "Pairs";
            tt.CaptionAr = "ملخص الحساب"; tt.CaptionEn = "Summary";
            Row(tt, "Stmt.Opening", "الرصيد الافتتاحي", "Opening balance", false, 0);
            Row(tt, "Stmt.Debit", "إجمالي المدين", "Total debit", false, 0);
            Row(tt, "Stmt.Credit", "إجمالي الدائن", "Total credit", false, 0);
            Row(tt, "Stmt.Closing", "الرصيد الختامي", "Closing balance", true, 0);
            Row(tt, "Stmt.ClosingSide", "طبيعة الرصيد", "Side", false, 0);
            Band(t, "ln", "Line", 80);
            ReportTable(t, "ln", 1900, "grid;zebra");
            Band(t, "sm", "Summary", 480);
            var words = El(t, "sm", "Block", "AmountWords", 0, 20, 1900, 90);
            words.Style = Box();
            Row(words, "Stmt.ClosingWords", "الرصيد الختامي كتابةً", "Closing balance in words", false, 0);
            var age = El(t, "sm", "Block", "DocInfo", 0, 130, 1900, 150);
            age.Style = Box(0, "#F4F6F9"); age.Format = "Grid:4";
            age.CaptionAr = "أعمار الديون"; age.CaptionEn = "Ageing";
            // The captions only name the ageing ranges; the amounts come from the Stmt.Age1 to
            // Stmt.Age4 bindings.
            Row(age, "Stmt.Age1", "0 - 30 يومًا", "0-30", false, 0);
            Row(age, "Stmt.Age2", "31 - 60 يومًا", "31-60", false, 0);
            Row(age, "Stmt.Age3", "61 - 90 يومًا", "61-90", false, 0);
            Row(age, "Stmt.Age4", "أكثر من 90 يومًا", "> 90", false, 0);
            var nt = El(t, "sm", "Block", "Notes", 0, 300, 1900, 60);
            nt.Style.Border = 0;
            Row(nt, "Report.FooterText", "", "");
            Txt(t, "sm", 1000, 390, 900, 60, "توقيع المحاسب: ____________________", "Start");
            Txt(t, "sm", 0, 390, 900, 60, "ختم المنشأة: ____________________", "Start");
            Band(t, "pf", "PageFooter", 80);
            PrintedFooter(t, "pf", 1900);
            return t;
        }

        /// <summary>قوالب المعرض العامة.</summary>
        public static readonly List<GalleryEntry> All = new List<GalleryEntry>
        {
            new GalleryEntry { Key = "G-A4-01", NameAr = "قياسي المحور", NameEn = "Mehwar standard",
                Paper = "A4", DescriptionAr = "الشكل الحالي للفاتورة: شعار، بيانات المنشأة، صندوق المستند والعميل، جدول بإطار، الإجماليات والمبلغ كتابة وQR.", Factory = A401 },
            new GalleryEntry { Key = "G-A4-02", NameAr = "شبكي ثنائي اللغة", NameEn = "Bilingual grid",
                Paper = "A4", DescriptionAr = "البائع والمشتري جنبًا إلى جنب بالعنوان الوطني، عناوين عربي/إنجليزي — على نمط النموذج الإيضاحي للفاتورة الضريبية.", Factory = A402 },
            new GalleryEntry { Key = "G-A4-09", NameAr = "تجزئة كبرى ثنائي اللغة", NameEn = "Retail bilingual",
                Paper = "A4", DescriptionAr = "ترويسة بالشعار والعنوان وباركود الرقم، شبكة بيانات، جدول ثنائي اللغة برمز الضريبة، ملخص الضريبة ومعلومات الدفع، شريط بيانات الضريبة.", Factory = A409 },
            new GalleryEntry { Key = "G-T80-01", NameAr = "كاشير قياسي", NameEn = "Cashier standard",
                Paper = "Roll80", DescriptionAr = "إيصال 80 مم بالشكل الحالي، والسعر شامل الضريبة.", Factory = T8001 },
            new GalleryEntry { Key = "G-T80-02", NameAr = "كاشير بالشعار والعنوان الوطني", NameEn = "Cashier with logo and address",
                Paper = "Roll80", DescriptionAr = "إيصال 80 مم بالشعار والعنوان الوطني والسعر شامل الضريبة — بترتيب النموذج الإيضاحي للفاتورة المبسطة.", Factory = T8002 },
            new GalleryEntry { Key = "G-T80-08", NameAr = "تجزئة حراري ثنائي اللغة", NameEn = "Retail thermal bilingual",
                Paper = "Roll80", DescriptionAr = "نسخة 80 مم من «تجزئة كبرى»: عنوان ثنائي اللغة، باركود، سطور مكدسة برمز الضريبة، ملخص الضريبة والدفع.", Factory = T8008 },
            new GalleryEntry { Key = "G-A4-06", NameAr = "عرض سعر / طلبية", NameEn = "Quotation / order",
                Paper = "A4", Family = "Quote",
                DescriptionAr = "عنوان «عرض سعر»، العناية والموضوع والصلاحية، جدول البنود، نسب الدفعات، نص الشروط، توقيعان — بلا QR وبلا عنوان فاتورة ضريبية.", Factory = A406 },
            new GalleryEntry { Key = "G-A4-07", NameAr = "فاتورة مشتريات / مرتجع / أمر شراء", NameEn = "Purchase invoice / return / order",
                Paper = "A4", Family = "PurchaseDoc",
                DescriptionAr = "بيانات المورد ومرجع فاتورته، نوع الاستيراد والبيان الجمركي عند وجودهما، جدول البنود والإجماليات — مستند داخلي بلا QR.", Factory = A407 },
            // ---- مظاهر جديدة بتخطيطات مختلفة ----
            new GalleryEntry { Key = "G-A4-03", NameAr = "عصري بشريط", NameEn = "Modern band",
                Paper = "A4", DescriptionAr = "شريط لوني بعرض الصفحة بالشعار والعنوان والرقم، من / إلى، جدول فاتح بأسطر متبادلة، بطاقة الإجماليات وQR بجانبها، سطر تواصل في الأسفل.", Factory = A403 },
            new GalleryEntry { Key = "G-A4-04", NameAr = "مختصر كثير البنود", NameEn = "Compact many lines",
                Paper = "A4", DescriptionAr = "ترويسة بسطرين، العميل في سطر واحد، جدول كثيف بخط صغير لأكبر عدد من البنود في الصفحة، الإجماليات وQR في آخر صفحة، «صفحة n من m».", Factory = A404 },
            new GalleryEntry { Key = "G-A4-05", NameAr = "ورق مطبوع الترويسة", NameEn = "Pre-printed letterhead",
                Paper = "A4", DescriptionAr = "يترك 45 مم أعلى الصفحة و25 مم أسفلها لورق الترويسة المطبوع، مع سطر صغير إلزامي باسم المنشأة وعنوانها ورقمها الضريبي.", Factory = A405 },
            new GalleryEntry { Key = "G-A4-10", NameAr = "عصري بزاوية لونية", NameEn = "Modern corner",
                Paper = "A4", DescriptionAr = "زاوية لونية بالعنوان، بيانات البائع والمستند في شبكة، جدول برأس ملوّن، الإجماليات في صندوق وQR.", Factory = () => A410(false) },
            new GalleryEntry { Key = "G-A4-10Q", NameAr = "عرض سعر عصري بزاوية لونية", NameEn = "Modern corner quotation",
                Paper = "A4", Family = "Quote",
                DescriptionAr = "نفس شكل «عصري بزاوية لونية» لعروض الأسعار والطلبيات: العناية والموضوع والصلاحية والشروط — بلا QR.", Factory = () => A410(true) },
            new GalleryEntry { Key = "G-T80-03", NameAr = "كاشير مختصر", NameEn = "Cashier compact",
                Paper = "Roll80", DescriptionAr = "إيصال 80 مم سريع وموفّر للورق: الاسم والرقم الضريبي، البند × الكمية بالسعر، الإجمالي شامل الضريبة والضريبة، وQR.", Factory = T8003 },
            new GalleryEntry { Key = "G-T80-04", NameAr = "كاشير بضريبة كل بند", NameEn = "Cashier with line VAT",
                Paper = "Roll80", DescriptionAr = "إيصال 80 مم يظهر ضريبة كل بند بجانب إجماليه، مع ملخص الضريبة.", Factory = T8004 },
            new GalleryEntry { Key = "G-T58-05", NameAr = "إيصال 58 مم", NameEn = "58 mm receipt",
                Paper = "Roll58", DescriptionAr = "لطابعات 58 مم: كل البيانات داخل 48 مم، البند في سطر ثم الكمية × السعر = الإجمالي، QR بعرض 26 مم.", Factory = T5805 },
            // سندات القبض والصرف: A5 بالعرض وA4 كاملة
            new GalleryEntry { Key = "G-A5-08", NameAr = "سند قبض / صرف A5", NameEn = "Receipt / payment voucher A5",
                Paper = "A5", Family = "Voucher",
                DescriptionAr = "سند A5 بالعرض: استلمنا من / صرفنا إلى، المبلغ رقمًا وكتابةً، نقدًا أو شيك، جدول الحسابات، توقيعات المحاسب والمستلم والمدير.", Factory = () => Voucher("A5") },
            new GalleryEntry { Key = "G-A4-08", NameAr = "سند قبض / صرف A4", NameEn = "Receipt / payment voucher A4",
                Paper = "A4", Family = "Voucher",
                DescriptionAr = "نفس السند على ورقة A4 كاملة.", Factory = () => Voucher("A4") },
            // القيد اليومي والمخزون
            new GalleryEntry { Key = "G-A4-11", NameAr = "قيد يومية", NameEn = "Journal entry",
                Paper = "A4", Family = "Journal",
                DescriptionAr = "قيد يومية / افتتاحي / إقفال: الحساب والبيان والمدين والدائن لكل سطر، وإجمالي المدين = إجمالي الدائن، والتوقيعات.", Factory = A411 },
            new GalleryEntry { Key = "G-A4-12", NameAr = "مستند مخزني", NameEn = "Stock document",
                Paper = "A4", Family = "StockDoc",
                DescriptionAr = "مناقلة / إدخال / صرف / جرد: المستودع، الأصناف والكميات؛ أعمدة التكلفة مخفية وتظهر فقط لمن لديه صلاحية التكلفة.", Factory = A412 },
            // ---- مظاهر جديدة بهوية بصرية مختلفة ----
            new GalleryEntry { Key = "G-A4-13", NameAr = "كلاسيكي بإطارات مزدوجة", NameEn = "Classic double frame",
                Paper = "A4", DescriptionAr = "كل جزء داخل إطار مزدوج، عنوان في المنتصف داخل إطار، خط كلاسيكي ولون كحلي، وخانتا الختم والتوقيع.", Factory = A413 },
            new GalleryEntry { Key = "G-A4-14", NameAr = "بسيط أبيض", NameEn = "Plain white",
                Paper = "A4", DescriptionAr = "بلا إطارات ولا ألوان: العنوان كبير في البداية، خطوط رمادية رفيعة بين الأجزاء، ومساحات بيضاء مريحة.", Factory = A414 },
            new GalleryEntry { Key = "G-A4-15", NameAr = "ثنائي اللغة عمودين", NameEn = "Two-language columns",
                Paper = "A4", DescriptionAr = "العربي في عمود يمين والإنجليزي في عمود يسار: اسم المنشأة والعنوان بالعربي، الاسم الإنجليزي والتواصل باليسار، والعنوانان على شريط فيروزي.", Factory = A415 },
            new GalleryEntry { Key = "G-A4-16", NameAr = "ترويسة كبيرة بالشعار في الوسط", NameEn = "Large centred logo",
                Paper = "A4", DescriptionAr = "شعارك كبيرًا في منتصف أعلى الصفحة، وتحته بيانات المنشأة والفاتورة والعميل.", Factory = A416 },
            new GalleryEntry { Key = "G-A4-17", NameAr = "مودرن بشريط جانبي", NameEn = "Modern side band",
                Paper = "A4", DescriptionAr = "شريط لوني على جانب الصفحة بطول الترويسة والإجماليات، وبجانبه المحتوى بلوحات فاتحة.", Factory = A417 },
            new GalleryEntry { Key = "G-A4-18", NameAr = "فاخر داكن الترويسة", NameEn = "Dark luxury header",
                Paper = "A4", DescriptionAr = "ترويسة فحمية بعرض الصفحة بنص أبيض وخطوط ذهبية، رأس جدول داكن ولوحة إجماليات دافئة.", Factory = A418 },
            new GalleryEntry { Key = "G-A4-19", NameAr = "هندسي بزوايا", NameEn = "Geometric corners",
                Paper = "A4", DescriptionAr = "مربعات لونية في الزوايا، عنوان على شريط متدرج، ولوحات بإطارات ولمسة لونية عند الإجماليات.", Factory = A419 },
            new GalleryEntry { Key = "G-A4-20", NameAr = "مقاولات وخدمات", NameEn = "Contracting and services",
                Paper = "A4", DescriptionAr = "المشروع / رقم العقد في الأعلى، عمود واسع لوصف الأعمال، نص شروط الدفع، وخانتا ختم المقاول وتوقيع صاحب العمل.", Factory = A420 },
            new GalleryEntry { Key = "G-A4-21", NameAr = "تجزئة بشريط إجماليات", NameEn = "Retail totals band",
                Paper = "A4", DescriptionAr = "ترويسة مختصرة بباركود الرقم، جدول كثيف بالأكواد، وشريط إجماليات ملوّن تحت البنود مباشرة.", Factory = A421 },
            new GalleryEntry { Key = "G-A4-22", NameAr = "طبي ونظيف", NameEn = "Clean medical",
                Paper = "A4", DescriptionAr = "لوحات بلون نعناعي هادئ بلا إطارات ثقيلة، خط فيروزي رفيع وجدول فاتح — للعيادات والصيدليات والمختبرات.", Factory = A422 },
            new GalleryEntry { Key = "G-A4-23", NameAr = "رمادي رسمي للشركات", NameEn = "Corporate slate",
                Paper = "A4", DescriptionAr = "تخطيط «تجزئة كبرى» ثنائي اللغة باللون الرمادي الرسمي وخط Arial، مع خانتي الختم وتوقيع المستلم.", Factory = A423 },
            new GalleryEntry { Key = "G-A4-24", NameAr = "عنابي بشريط", NameEn = "Burgundy band",
                Paper = "A4", DescriptionAr = "شريط لوني عنابي بالشعار والعنوان والرقم، من / إلى، وجدول بأسطر متبادلة وردية فاتحة.", Factory = A424 },
            new GalleryEntry { Key = "G-A5-20", NameAr = "فاتورة A5", NameEn = "A5 invoice",
                Paper = "A5", DescriptionAr = "فاتورة على نصف ورقة A4 بترتيب «قياسي المحور»: الشعار وبيانات المنشأة، صندوق المستند والعميل، الجدول والإجماليات وQR — بلون كهرماني.", Factory = A520 },
            new GalleryEntry { Key = "G-T80-06", NameAr = "كاشير واضح بالشعار", NameEn = "Clear cashier with logo",
                Paper = "Roll80", DescriptionAr = "إيصال 80 مم بالشعار والعنوان الوطني، خط Tahoma وخطوط فاصلة سوداء أوضح على الطابعات الحرارية.", Factory = T8006 },
            new GalleryEntry { Key = "G-T80-07", NameAr = "مطاعم ومقاهي", NameEn = "Restaurants and cafés",
                Paper = "Roll80", DescriptionAr = "اسم كبير في المنتصف، بيانات الطلب في عمودين، الأصناف تحت بعض، خطوط فاصلة، إجمالي عريض، QR وعبارة «بالهناء والشفاء».", Factory = T8007 },
            new GalleryEntry { Key = "G-T80-09", NameAr = "كاشير بإطارات", NameEn = "Framed cashier",
                Paper = "Roll80", DescriptionAr = "كل جزء من الإيصال في إطاره: المنشأة، العنوان، البيانات، والإجماليات — سهل القراءة من نظرة.", Factory = T8009 },
            new GalleryEntry { Key = "G-T58-06", NameAr = "مقهى 58 مم بالشعار", NameEn = "Café 58 mm with logo",
                Paper = "Roll58", DescriptionAr = "إيصال 58 مم صغير للمقاهي: الشعار والاسم، الأصناف، الإجمالي، وQR بعرض 30 مم.", Factory = T5806 },
            new GalleryEntry { Key = "G-T58-07", NameAr = "58 مم مختصر جدًا", NameEn = "58 mm very short",
                Paper = "Roll58", DescriptionAr = "أقصر إيصال 58 مم بكل البيانات المطلوبة: بلا شعار، والإجماليات وQR بعرض 30 مم.", Factory = T5807 },
            new GalleryEntry { Key = "G-A4-21Q", NameAr = "عرض سعر بختم وتوقيع", NameEn = "Quotation with stamp",
                Paper = "A4", Family = "Quote",
                DescriptionAr = "عرض سعر باللون البنفسجي: العناية والموضوع والصلاحية والشروط، وخانتا الختم وموافقة العميل — بلا QR.", Factory = A421Q },
            new GalleryEntry { Key = "G-A4-22P", NameAr = "أمر شراء رسمي", NameEn = "Formal purchase order",
                Paper = "A4", Family = "PurchaseDoc",
                DescriptionAr = "فاتورة مشتريات / أمر شراء بخط Arial ولون أزرق رمادي، مع خانتي الختم وتوقيع المدير.", Factory = A422P },
            new GalleryEntry { Key = "G-A5-23V", NameAr = "سند بإطار كلاسيكي", NameEn = "Classic framed voucher",
                Paper = "A5", Family = "Voucher",
                DescriptionAr = "سند قبض / صرف A5 بإطارات سميكة وخط كلاسيكي، المبلغ رقمًا وكتابةً والتوقيعات.", Factory = A523V },
            new GalleryEntry { Key = "G-A4-27S", NameAr = "مستند مخزني رسمي", NameEn = "Formal stock document",
                Paper = "A4", Family = "StockDoc",
                DescriptionAr = "مستند مخزني بإطارات سميكة وخط Arial، مع خانتي ختم المستودع وتوقيع المستلم.", Factory = A427S }
        };

        /// <summary>قوالب التقارير والإطارات والعائلات الجديدة.</summary>
        public static readonly List<GalleryEntry> Frames = new List<GalleryEntry>
        {
            new GalleryEntry { Key = "G-R-01", NameAr = "تقرير طولي قياسي", NameEn = "Standard portrait report",
                Paper = "A4", Family = "ReportFrame",
                DescriptionAr = "الشعار واسم المنشأة يمين، عنوان التقرير والفترة يسار الترويسة، جدول التقرير بإطار وسطور متبادلة، الإجمالي عريض، وفي أسفل كل صفحة «طُبع بواسطة … في …» و«صفحة n من m».", Factory = R01 },
            new GalleryEntry { Key = "G-R-02", NameAr = "تقرير عرضي عريض", NameEn = "Wide landscape report",
                Paper = "A4", Family = "ReportFrame",
                DescriptionAr = "ورقة بالعرض وخط أصغر للتقارير كثيرة الأعمدة، ترويسة مختصرة تتكرر في كل صفحة.", Factory = R02 },
            new GalleryEntry { Key = "G-R-03", NameAr = "مختصر بلا شعار", NameEn = "Compact without logo",
                Paper = "A4", Family = "ReportFrame",
                DescriptionAr = "سطر واحد بالعنوان واسم المنشأة بلا شعار، يوفّر مساحة الصفحة للجدول.", Factory = R03 },
            new GalleryEntry { Key = "G-R-T80", NameAr = "تقرير حراري", NameEn = "Thermal report",
                Paper = "Roll80", Family = "ReportFrame",
                DescriptionAr = "تقارير الكاشير (تقرير الوردية، المبيعات اليومية) على ورق 80 مم: اسم المنشأة، العنوان والفترة، الجدول بخط واضح، ووقت الطباعة.", Factory = RT80 },
            new GalleryEntry { Key = "G-R-04", NameAr = "كشف حساب للعميل / المورد", NameEn = "Customer / supplier statement",
                Paper = "A4", Family = "Statement",
                DescriptionAr = "مستند للعميل أو المورد: بياناته، الرصيد الافتتاحي والحركات والرصيد الختامي (من الكشف نفسه)، الرصيد كتابةً، أعمار الديون، الختم والتوقيع.", Factory = R04 }
        };


        /// <summary>ينقل قالب A4 إلى ورق A5 أو Letter بتحجيم المواقع والأعمدة؛ غير ذلك يُرفض.</summary>
        public static Tpl ToPaper(Tpl src, string paper)
        {
            // Only A4 templates convert, and only to A5 or Letter. && binds tighter than ||, so
            // the test reads src.Paper != "A4" || (paper != "A5" && paper != "Letter"); an A4
            // source asked for "A4" or for roll paper throws ArgumentException.
            if (src.Paper != "A4" || paper != "A5" && paper != "Letter")
                throw new ArgumentException("paper");
            // All changes are made on the clone. src is read afterwards only for its margins and
            // its SystemRevision.
            var t = TemplateJson.Clone(src);
            t.Paper = paper;
            // Orientation is read from the clone and never changed, so a landscape template stays
            // landscape on the new paper.
            bool land = t.Landscape;
            // pw and ph give a paper's horizontal and vertical extent for this template's
            // orientation, swapping Width and Height when it is landscape.
            Func<string, int> pw = p => land ? TplPaper.Height(p) : TplPaper.Width(p);
            Func<string, int> ph = p => land ? TplPaper.Width(p) : TplPaper.Height(p);
            if (paper == "A5")   // A5 صغير: هوامش أضيق وخطوط أصغر وعنوان أقل
            {
                // On A5 both side margins become the smaller of the left margin and 80. Top and
                // bottom are clamped into 70–80, so 100 becomes 80 and 30 becomes 70. Base and
                // title sizes are capped at 80 and 130. Letter keeps every margin and size.
                t.MarginL = t.MarginR = Math.Min(t.MarginL, 80);
                t.MarginT = Math.Max(70, Math.Min(t.MarginT, 80));
                t.MarginB = Math.Max(70, Math.Min(t.MarginB, 80));
                t.BaseSize = Math.Min(t.BaseSize, 80);
                t.TitleSize = Math.Min(t.TitleSize, 130);
            }
            // Usable width before and after: g1 uses the source margins on A4, and g2 the possibly
            // changed margins on the target paper.
            int g1 = pw("A4") - src.MarginL - src.MarginR;
            int g2 = pw(paper) - t.MarginL - t.MarginR;
            // Usable heights from the same two sets of margins, for the vertical factor below.
            int h1 = ph("A4") - src.MarginT - src.MarginB;
            int h2 = ph(paper) - t.MarginT - t.MarginB;
            // The horizontal factor can shrink or grow positions; at g2 / g1 = 0.7, X 1000 maps to
            // 700.
            double kx = (double)g2 / g1;
            double ky = Math.Min(1, (double)h2 / h1); // لا تكبير رأسي: تتداخل الأقسام الثابتة الارتفاع
            // Scales and rounds to the nearest integer. Math.Round uses banker's rounding by
            // default, so 52.5 becomes 52.
            Func<int, double, int> s = (v, k) => (int)Math.Round(v * k);
            // Band heights follow the vertical factor only; the last loop grows them back where
            // their elements need more.
            foreach (var b in t.Bands) b.Height = s(b.Height, ky);
            foreach (var e in t.Elements)
            {
                // QR codes are recognised both as a QR element and as a Block of kind QR.
                bool square = e.Type == "QR" ||
                    (e.Type == "Block" && e.BlockKind == "QR");
                // Position and size scale independently, so a 320 square QR with kx 0.7 and ky 0.9
                // becomes 224 by 288 before the square rule below.
                e.X = s(e.X, kx); e.W = s(e.W, kx); e.Y = s(e.Y, ky); e.H = s(e.H, ky);
                if (square)
                {
                    int side = Math.Max(250, Math.Min(e.W, e.H)); // big enough for a scannable QR
                    // Continuing the example, min(224, 288) = 224 is raised to 250, giving a 250
                    // by 250 square.
                    e.W = e.H = side;
                }
                // Pulls an element back inside the usable width by moving it left, without
                // shrinking it. With g2 = 1200, X 1000 and W 250, it moves to 950; X never goes
                // below 0.
                if (e.X + e.W > g2) e.X = Math.Max(0, g2 - e.W);
                // For tables, some columns are hidden first on A5, then every fixed width is
                // scaled, then the A5 minimum widths apply.
                if (e.Type == "Block" && e.BlockKind == "LinesTable")
                {
                    if (paper == "A5")   // في A5 تُخفى الأرقام والأكواد والوحدة والاسم الإنجليزي (القليلة القيمة)
                        foreach (var col in e.Columns)
                            if (col.Binding == "Line.Num" || col.Binding == "Line.Code" ||
                                (col.Binding == "Line.Unit" && t.Family != "StockDoc") ||
                                col.Binding == "Line.NameEn")
                                col.Visible = false;
                    // Only positive widths scale; zero-width columns keep 0.
                    foreach (var col in e.Columns)
                        if (col.Width > 0) col.Width = s(col.Width, kx);
                    // A5 minimum widths after scaling: money fields in PrintCatalogue get at least
                    // 175, Line.Net and Line.Total at least 195, quantity 160 and VAT rate 85.
                    // Hidden columns with a positive width are raised too.
                    if (paper == "A5")
                        foreach (var col in e.Columns.Where(c => c.Width > 0))
                        {
                            // A binding unknown to PrintCatalogue gives null and falls through to
                            // the quantity and VAT rate checks.
                            var f = PrintCatalogue.Get(col.Binding);
                            if (f != null && f.Type == PrintFieldType.Money)
                                col.Width = Math.Max(col.Width,
                                    col.Binding == "Line.Net" || col.Binding == "Line.Total" ? 195 : 175);
                            else if (col.Binding == "Line.Qty") col.Width = Math.Max(col.Width, 160);
                            else if (col.Binding == "Line.VatRate") col.Width = Math.Max(col.Width, 85);
                        }
                }
            }
            // إبعاد الكتل المتداخلة مع رمز QR في الشريط نفسه
            foreach (var qr in t.Elements.Where(x => x.Type == "QR" ||
                (x.Type == "Block" && x.BlockKind == "QR")).ToList())
            {
                // An element overlaps when its rectangle meets the QR's rectangle widened by 20 on
                // every side, within the QR's band; the QR itself is excluded.
                Func<TplElement, bool> overlap = x => x != qr && x.BandId == qr.BandId &&
                    x.X < qr.X + qr.W + 20 && qr.X - 20 < x.X + x.W &&
                    x.Y < qr.Y + qr.H + 20 && qr.Y - 20 < x.Y + x.H;
                // The list of overlapping elements is taken before any of them moves, so each
                // listed element is handled once, using its position at that moment.
                foreach (var el in t.Elements.Where(x => overlap(x)).ToList())
                {
                    // An element that starts above the QR's middle and to the right of its centre
                    // keeps its right edge and starts 30 past the QR. With the QR at 0–250 and the
                    // element at 200–700, X becomes min(600, 280) = 280 and W becomes 420. X is at
                    // most right − 100, so at least 100 of width remains.
                    if (el.Y < qr.Y + qr.H / 2 && el.X >= qr.X + qr.W / 2)
                    {
                        int right = el.X + el.W; // إلى يمين الرمز
                        el.X = Math.Min(right - 100, qr.X + qr.W + 30);
                        el.W = Math.Max(100, right - el.X);
                    }
                    else if (el.Y < qr.Y + qr.H / 2 && el.X + el.W <= qr.X + qr.W / 2)
                    {
                        // An element above the middle that ends left of the QR's centre keeps its
                        // X and is narrowed to end 30 before the QR, with a floor of 100.
                        el.W = Math.Max(100, qr.X - 30 - el.X);  // إلى يسار الرمز
                    }
                    else
                    {
                        // Otherwise this element and every element of the band at or below its top
                        // move down by the same amount, which keeps their spacing. With the QR's
                        // bottom at 250 and the element at y 200, all of them move down by 80.
                        int down = qr.Y + qr.H + 30 - el.Y;  // تحت الرمز
                        int top = el.Y;
                        foreach (var y in t.Elements.Where(x => x != qr && x.BandId == qr.BandId &&
                            x.Y >= top)) y.Y += down;
                    }
                }
            }
            // Each band is then grown to contain its lowest element (Y + H) and is never shrunk. A
            // band without elements keeps its height, since DefaultIfEmpty supplies 0.
            foreach (var b in t.Bands)
                b.Height = Math.Max(b.Height, t.Elements.Where(e => e.BandId == b.Id)
                    .Select(e => e.Y + e.H).DefaultIfEmpty(0).Max());
            // The converted template keeps the source's SystemRevision, so UpdateAvailable
            // compares it against the same stock revision.
            t.SystemRevision = src.SystemRevision;
            return t;
        }

        // ------------------- Iter306: أدوات هوية بصرية مشتركة -------------------

        private static TplStyle Plain(string fill = "", int border = 0, string color = "#000000")
        {
            // Style with only a fill, a border thickness and a colour. The defaults give no fill,
            // no border and black.
            return new TplStyle { Fill = fill, Border = border, Color = color };
        }

        /// <summary>
        /// White text on a given dark fill, for titles and seller stacks drawn over coloured boxes.
        /// </summary>
        private static TplStyle OnDark(string fill, int size = 0, bool bold = false, string align = "Start")
        {
            return new TplStyle { Color = "#FFFFFF", Fill = fill, Size = size, Bold = bold, Align = align };
        }

        /// <summary>
        /// Decorative Box or Line with its own style. It is kept at Z 0 and at a fixed size, so it
        /// stays under the content placed over it at Z 1 and does not grow with it.
        /// </summary>
        private static TplElement Deco(Tpl t, string band, string type, int x, int y, int w, int h,
            TplStyle st)
        {
            var e = El(t, band, type, "", x, y, w, h);
            e.Style = st; e.Z = 0; e.CanGrow = false;
            return e;
        }

        /// <summary>العنوان + العنوان الإنجليزي مكدسين.</summary>
        private static void StdTitle(TplElement title, int size)
        {
            // The English title size is 60 % of the Arabic one but at least 80: 150 gives 90, 140
            // gives 84, and 130 gives 78, which is raised to 80.
            title.Format = "Stack";
            Row(title, "Doc.KindTitle", "", "", true, size);
            Row(title, "Doc.KindTitleEn", "", "", false, System.Math.Max(80, size * 6 / 10));
        }

        /// <summary>بيانات المستند القياسية (الرقم والتواريخ وطريقة الدفع وبيانات الإشعار).</summary>
        private static void StdInfo(TplElement info, bool due)
        {
            // Document number in bold, issue date and time, supply date and payment mode, the due
            // date only when due is true, and then the three note rows with no IsNote condition.
            Row(info, "Doc.No", "رقم المستند", "No", true, 0);
            Row(info, "Doc.IssueDate", "تاريخ الإصدار", "Date", false, 0);
            Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(info, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            if (due) Row(info, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            NoteRows(info);
        }

        /// <summary>كتلة العميل القياسية (الاسم والعنوان والرقم الضريبي والهوية والهاتف).</summary>
        private static void StdBuyer(TplElement b)
        {
            // Sets the HasBuyer condition itself, so the buyer block of every caller hides in the
            // same way.
            b.VisibleWhen = "HasBuyer";
            Row(b, "Party.Name", "العميل", "Customer", true, 0);
            Row(b, "Party.Address", "العنوان الوطني", "National address", false, 0);
            Row(b, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(b, "Party.OtherId", "هوية أخرى", "Other id", false, 0);
            Row(b, "Party.Phone", "الهاتف", "Phone", false, 0);
        }

        /// <summary>جدول بنود قياسي: رقم/كود/صنف/وحدة/كمية/سعر/خصم/الصافي/%/الضريبة/الإجمالي.</summary>
        private static TplElement StdTable(Tpl t, string band, int w, string format, bool num, bool code, bool unit)
        {
            // Eight columns always, plus the number, code and unit columns when requested, for at
            // most eleven. The description is the only zero-width column.
            var tb = El(t, band, "Block", "LinesTable", 0, 0, w, 100);
            tb.Format = format;
            if (num) Col(tb, "Line.Num", "م", "#", 70);
            if (code) Col(tb, "Line.Code", "الكود", "Code", 150);
            Col(tb, "Line.Description", "الصنف", "Item", 0);
            if (unit) Col(tb, "Line.Unit", "الوحدة", "Unit", 110);
            Col(tb, "Line.Qty", "الكمية", "Qty", 120);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit price", 200);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 160);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Net", 220);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 110);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 190);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 230);
            return tb;
        }

        private static void Words(Tpl t, string band, int x, int y, int w, TplStyle st)
        {
            // Amount-in-words block, 90 high, at Z 1. A null style keeps the style El gives the
            // element.
            var e = El(t, band, "Block", "AmountWords", x, y, w, 90);
            if (st != null) e.Style = st;
            Row(e, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words");
            e.Z = 1;
        }

        private static void Narration(Tpl t, string band, int x, int y, int w)
        {
            // Tax treatment text in a 60-high block at Z 1, with no captions.
            var e = El(t, band, "Block", "TaxTreatment", x, y, w, 60);
            Row(e, "Tax.TreatmentNarration", "", "");
            e.Z = 1;
        }

        private static void NotesBlock(Tpl t, string band, int x, int y, int w)
        {
            // Notes block, 60 high, at Z 1.
            var e = El(t, band, "Block", "Notes", x, y, w, 60);
            Row(e, "Doc.Notes", "ملاحظات", "Notes");
            e.Z = 1;
        }

        private static TplElement QrAt(Tpl t, string band, int x, int y, int side)
        {
            // Square QR of the given side bound to the QR payload, raised to Z 1 so decorations
            // stay below it; callers may then set its alignment on the returned element.
            var q = El(t, band, "QR", "", x, y, side, side);
            q.Binding = "Tax.QrPayload"; q.Z = 1;
            return q;
        }

        private static TplElement LogoAt(Tpl t, string band, int x, int y, int w, int h)
        {
            // Company logo at Z 1. Callers set the alignment on the returned element where they
            // centre it.
            var l = El(t, band, "Image", "", x, y, w, h);
            l.Binding = "Company.Logo"; l.Z = 1;
            return l;
        }

        private static double Lum(string c)
        {
            // Only #RRGGBB text is measured. Null, empty, named values such as "accent", and other
            // lengths give -1, which callers treat as "not a colour".
            if (string.IsNullOrEmpty(c) || c.Length != 7 || c[0] != '#') return -1;
            try
            {
                int r = System.Convert.ToInt32(c.Substring(1, 2), 16);
                int g = System.Convert.ToInt32(c.Substring(3, 2), 16);
                int b = System.Convert.ToInt32(c.Substring(5, 2), 16);
                // Weighted brightness from 0 for black to 1 for white, using the Rec. 709
                // luminance weights on the raw 0–255 values. #1F4E79 gives (0.2126·31 + 0.7152·78
                // + 0.0722·121) / 255 ≈ 0.28, a dark colour.
                return (0.2126 * r + 0.7152 * g + 0.0722 * b) / 255.0;
            }
            catch (System.FormatException) { return -1; }
        }

        /// <summary>يُلوّن القالب بهوية جديدة: تُستبدل المساحات الداكنة بلون الهوية
        /// والمساحات الفاتحة بفاتح منه، وتُلوّن أسطر الجداول المتبادلة (zebra/zfill).
        /// الخطوط الفاصلة والإطارات تُضبط أيضًا إن لزم.</summary>
        private static Tpl Look(Tpl t, string accent, string font, int border, string lightFill, string stripe)
        {
            // The previous accent is kept so that separator lines drawn in it can still be
            // recognised after the accent changes.
            string oldAccent = t.Accent;
            t.Accent = accent;
            // A null or empty font keeps the current family.
            if (!string.IsNullOrEmpty(font)) t.FontFamily = font;
            foreach (var e in t.Elements)
            {
                // An element without a style gets a new one, so the checks below always have a
                // style to read and write.
                var st = e.Style ?? (e.Style = new TplStyle());
                double fillLum = Lum(st.Fill);
                // Dark fills below 0.45 take the accent, and light fills of 0.8 and above take
                // lightFill when one is given; mid-tones and non-hex fills stay. #EEEEEE (about
                // 0.93) counts as light, while #F6B27A (about 0.74) would stay as it is.
                if (fillLum >= 0 && fillLum < 0.45) st.Fill = accent;
                else if (fillLum >= 0.8 && !string.IsNullOrEmpty(lightFill)) st.Fill = lightFill;
                // Lines are recoloured when they used the old accent or any dark colour other than
                // pure black, so black rules stay black.
                if (e.Type == "Line" &&
                    (st.Color == oldAccent || (Lum(st.Color) >= 0 && Lum(st.Color) < 0.45 && st.Color != "#000000")))
                    st.Color = accent;
                // A non-negative border replaces the thickness of non-table blocks that already
                // have a border. Borderless blocks stay borderless, and -1 skips border changes
                // altogether.
                if (border >= 0 && e.Type == "Block" && e.BlockKind != "LinesTable" &&
                    st.Border > 0) st.Border = border;
                // When a stripe is given, non-stacked tables get zebra if it is missing, plus a
                // zfill with the stripe colour. "grid" with stripe #F3F4F6 becomes
                // "grid;zebra;zfill:#F3F4F6", and "grid;zebra" gains only the zfill part.
                if (e.BlockKind == "LinesTable" && !string.IsNullOrEmpty(stripe))
                {
                    if (!(e.Format ?? "").Contains("stacked"))
                    {
                        string cur = e.Format ?? "";
                        e.Format = cur + (cur.Contains("zebra") ? "" : ";zebra")
                            + ";zfill:" + stripe;
                    }
                }
            }
            return t;
        }

        /// <summary>خانتا ختم وتوقيع بإطار في ذيل الصفحة: الختم في جهة والتوقيع في الأخرى.</summary>
        private static Tpl Stamps(Tpl t, string right, string left, int h)
        {
            // The page width follows orientation, as in ToPaper, and the usable width subtracts
            // the side margins.
            int pageW = t.Landscape ? TplPaper.Height(t.Paper) : TplPaper.Width(t.Paper);
            int inner = pageW - t.MarginL - t.MarginR;
            // Each box is at most 600 wide and at most half the usable width less 60: a usable
            // width of 1900 gives min(600, 890) = 600, and 1000 gives 440.
            int w = System.Math.Min(600, inner / 2 - 60);
            // A new Summary band with id "st" is appended after all existing bands. It is h + 40
            // high: 30 above the boxes and 10 below them.
            Band(t, "st", "Summary", h + 40);
            // The box with the "right" caption sits at the far end, inner − w to inner. Its label
            // at y 40 is 60 high and drawn at Z 1 over the box.
            var box1 = El(t, "st", "Box", "", inner - w, 30, w, h);
            box1.Style = new TplStyle { Border = 3, Color = "#000000" }; box1.CanGrow = false;
            var l1 = Txt(t, "st", inner - w, 40, w, 60, right, "Center"); l1.Z = 1;
            // The second box, with the "left" caption, sits at 0–w.
            var box2 = El(t, "st", "Box", "", 0, 30, w, h);
            box2.Style = new TplStyle { Border = 3, Color = "#000000" }; box2.CanGrow = false;
            var l2 = Txt(t, "st", 0, 40, w, 60, left, "Center"); l2.Z = 1;
            return t;
        }

        /// <summary>شعار كبير في منتصف أعلى الترويسة، وباقي الترويسة تحته، وكتلة البائع أعرض.</summary>
        private static Tpl BigLogo(Tpl t, int w, int h)
        {
            // Usable width from the paper's Width and the side margins.
            int pageW = TplPaper.Width(t.Paper) - t.MarginL - t.MarginR;
            // The first ReportHeader band and the first Image in it are required; LINQ First
            // throws InvalidOperationException when either is missing.
            var rh = t.Bands.First(b => b.Type == "ReportHeader");
            var logo = t.Elements.First(e => e.BandId == rh.Id && e.Type == "Image");
            // Header content moves down by the logo height plus 40. For h 260, every other header
            // element drops 300 and the band grows by the same amount.
            int baseY = h + 40; // الشعار في الأعلى والترويسة أسفله (بلا تداخل)
            foreach (var e in t.Elements.Where(e => e.BandId == rh.Id && e != logo)) e.Y += baseY;
            // The logo is centred by position: with a usable width of 1900 and w 620, X = (1900 −
            // 620) / 2 = 640.
            logo.X = (pageW - w) / 2; logo.Y = 0; logo.W = w; logo.H = h;
            logo.Style.Align = "Center";
            rh.Height += baseY;
            // Only a stacked seller block is widened. FirstOrDefault returns null when there is
            // none, and then this step is skipped.
            var seller = t.Elements.FirstOrDefault(e => e.BandId == rh.Id && e.BlockKind == "Seller" && e.Format == "Stack");
            if (seller != null)
            {
                int end = seller.X + seller.W;
                // Widening adds 380 to the right edge, stops at the page edge and never goes below
                // 900. A401's seller at 380–1520 gets min(1900 − 380, 1520) = 1520 and so spans
                // 380–1900 when the usable width is 1900; a block that would still overflow is
                // moved left.
                seller.W = System.Math.Min(pageW - seller.X, end + 380 - seller.X);
                seller.W = System.Math.Max(seller.W, 900);
                if (seller.X + seller.W > pageW) seller.X = pageW - seller.W;
            }
            return t;
        }

        private static Tpl A413()  // كلاسيكي بإطارات مزدوجة: خط كلاسيكي وكحلي وإطارات سميكة
        {
            // Classic double-frame look: thick decoration boxes (border 6) frame blocks with
            // border 2 set 15 inside them, with a different font, a navy accent, and stamp and
            // signature boxes at the end.
            var t = New("A4", "ArEn", false);
            t.FontFamily = "Times New Roman"; t.Accent = "#1B2A4A";
            Band(t, "rh", "ReportHeader", 820);
            LogoAt(t, "rh", 1560, 10, 330, 210);
            var s = El(t, "rh", "Block", "Seller", 380, 10, 1150, 210);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Center"; s.Z = 1;
            SellerRows(s, true);
            QrAt(t, "rh", 10, 10, 330);
            // Frame box for the title, 20 wider on each side than the title block inside it
            // (400–1500 around 420–1480).
            var frame1 = Deco(t, "rh", "Box", 400, 360, 1100, 150, Plain("", 6, "#1B2A4A"));
            var ti = El(t, "rh", "Block", "Title", 420, 375, 1060, 120);
            ti.Style = Plain("#EEF1F7", 2, "#000000"); ti.Style.Align = "Center"; ti.Z = 1;
            StdTitle(ti, 140);
            // The info and buyer frames are 940 wide at 960 and at 0; their blocks sit 15 inside
            // on each side, at 975–1885 and 15–925.
            Deco(t, "rh", "Box", 960, 540, 940, 270, Plain("", 6, "#1B2A4A"));
            var info = El(t, "rh", "Block", "DocInfo", 975, 555, 910, 240);
            info.Style = Plain("", 2, "#000000"); info.Z = 1; StdInfo(info, true);
            Deco(t, "rh", "Box", 0, 540, 940, 270, Plain("", 6, "#1B2A4A"));
            var buy = El(t, "rh", "Block", "Buyer", 15, 555, 910, 240);
            buy.Style = Plain("", 2, "#000000"); buy.Z = 1; StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            // The returned table is given a light blue-grey fill style.
            StdTable(t, "ln", 1900, "grid", true, false, true).Style = new TplStyle { Fill = "#E3E8F2" };
            Band(t, "sm", "Summary", 420);
            Deco(t, "sm", "Box", 0, 20, 860, 340, Plain("", 6, "#1B2A4A"));
            var tt = El(t, "sm", "Block", "Totals", 15, 35, 830, 310);
            tt.Style = Plain("", 2, "#000000"); tt.Z = 1; TotalsRows(tt, true);
            Words(t, "sm", 900, 20, 1000, Plain("", 2, "#000000"));
            Narration(t, "sm", 900, 130, 1000);
            NotesBlock(t, "sm", 900, 200, 1000);
            // Ends by adding 250-high stamp and signature boxes through Stamps.
            return Stamps(t, "الختم — Stamp", "التوقيع — Signature", 250);
        }

        private static Tpl A414()  // بسيط أبيض: بلا إطارات ولا ألوان — فراغات مريحة
        {
            // Plain white look: a different font, base size 90, borderless blocks, thin grey
            // rules, a zebra table with a pale grey fill, and a separate 70-high Summary band "th"
            // that holds the thank-you text.
            var t = New("A4", "Ar", false);
            t.FontFamily = "Calibri"; t.Accent = "#3D4450"; t.BaseSize = 90;
            // ترويسة بلا خطوط: العنوان البصري في البداية
            Band(t, "rh", "ReportHeader", 720);
            var ti = El(t, "rh", "Block", "Title", 960, 0, 940, 200);
            ti.Style = Plain("", 0, "#000000"); ti.Style.Align = "Start"; ti.Z = 1;
            StdTitle(ti, 170);
            LogoAt(t, "rh", 0, 0, 300, 180);
            var s = El(t, "rh", "Block", "Seller", 330, 0, 600, 200);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Start"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 100);
            Row(s, "Company.Address", "العنوان", "Address");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Row(s, "Company.CrNo", "السجل التجاري", "CR No");
            // Thin grey rule (border 2) across the page at y 230, under the title and the seller.
            Deco(t, "rh", "Line", 0, 230, 1900, 0, Plain("", 2, "#B9BEC7"));
            var info = El(t, "rh", "Block", "DocInfo", 960, 260, 940, 420);
            info.Style = Plain("", 0, "#000000"); info.Z = 1; StdInfo(info, true);
            var buy = El(t, "rh", "Block", "Buyer", 0, 260, 920, 420);
            buy.Style = Plain("", 0, "#000000"); buy.CaptionAr = "فاتورة إلى"; buy.CaptionEn = "Bill to"; buy.Z = 1;
            StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            // أسطر متبادلة برأس رمادي باهت لا لون الهوية
            StdTable(t, "ln", 1900, "zebra", false, false, false).Style = new TplStyle { Fill = "#F2F3F5" };
            Band(t, "sm", "Summary", 420);
            Deco(t, "sm", "Line", 0, 10, 1900, 0, Plain("", 2, "#B9BEC7"));
            var tt = El(t, "sm", "Block", "Totals", 0, 30, 800, 300);
            tt.Style = Plain("", 0, "#000000"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 840, 30, 280);
            Words(t, "sm", 1160, 30, 740, null);
            Narration(t, "sm", 1160, 130, 740);
            NotesBlock(t, "sm", 1160, 200, 740);
            // A second Summary band, with id "th", follows the first and holds only the thank-you
            // text.
            Band(t, "th", "Summary", 70);
            var th = Txt(t, "th", 0, 10, 1900, 50, "شكرًا لتعاملكم معنا", "Center");
            th.Style.Color = "#5B616B"; th.Z = 1;
            return t;
        }

        private static Tpl A415()  // ثنائي اللغة عمودين: العربي يمين والإنجليزي يسار
        {
            // Two-language look: an Arabic seller stack on one side, an English stack with
            // Direction Ltr on the other, the logo between them, and a teal band that carries both
            // titles.
            var t = New("A4", "ArEn", false);
            t.FontFamily = "Tahoma"; t.Accent = "#0E6B6B";
            Band(t, "rh", "ReportHeader", 760);
            // عمود عربي يمين والإنجليزي يسار: الشعار في الوسط بينهما
            var ar = El(t, "rh", "Block", "Seller", 1100, 0, 800, 230);
            ar.Format = "Stack"; ar.Style = Plain("", 0, "#000000"); ar.Style.Align = "Start"; ar.Z = 1;
            Row(ar, "Company.NameAr", "", "", true, 120);
            Row(ar, "Company.Address", "العنوان", "Address");
            Row(ar, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Row(ar, "Company.CrNo", "السجل التجاري", "CR No");
            LogoAt(t, "rh", 800, 0, 280, 200);
            // The English column uses BlockKind FooterText, not Seller, to hold the English name,
            // the phone and the e-mail.
            var en = El(t, "rh", "Block", "FooterText", 0, 0, 780, 230);
            en.Format = "Stack"; en.Style = Plain("", 0, "#000000"); en.Style.Align = "End";
            en.Direction = "Ltr"; en.Z = 1;
            Row(en, "Company.NameEn", "", "", true, 110);
            Row(en, "Company.Phone", "الهاتف", "Phone");
            Row(en, "Company.Email", "البريد", "E-mail");
            // شريط لوني بعرض الصفحة بالعنوانين العربي والإنجليزي
            Deco(t, "rh", "Box", 0, 250, 1900, 130, Plain("#0E6B6B"));
            var tarTitle = El(t, "rh", "Block", "Title", 960, 260, 930, 110);
            tarTitle.Format = "Stack";
            tarTitle.Style = OnDark("#0E6B6B", 0, true, "Start"); tarTitle.Z = 1;
            Row(tarTitle, "Doc.KindTitle", "", "", true, 140);
            var engTitle = El(t, "rh", "Block", "Title", 10, 260, 930, 110);
            engTitle.Format = "Stack";
            engTitle.Style = OnDark("#0E6B6B", 0, true, "End"); engTitle.Direction = "Ltr"; engTitle.Z = 1;
            Row(engTitle, "Doc.KindTitleEn", "", "", true, 120);
            // معلومات المستند على اليمين والعميل على اليسار، كل منهما في لوحة فيروزية فاتحة
            var info = El(t, "rh", "Block", "DocInfo", 960, 400, 940, 340);
            info.Style = Plain("#E9F5F4", 0, "#000000"); info.Z = 1; StdInfo(info, false);
            var buy = El(t, "rh", "Block", "Buyer", 0, 400, 940, 340);
            buy.Style = Plain("#E9F5F4", 0, "#000000"); buy.CaptionAr = "العميل"; buy.CaptionEn = "Customer"; buy.Z = 1;
            StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            // Grid table without number, code or unit columns, with the accent fill.
            StdTable(t, "ln", 1900, "grid", false, false, false).Style = new TplStyle { Fill = "accent" };
            Band(t, "sm", "Summary", 400);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 900, 320);
            tt.Style = Plain("", 3, "#0E6B6B"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 940, 20, 300);
            Words(t, "sm", 1280, 20, 620, null);
            Narration(t, "sm", 1280, 130, 620);
            NotesBlock(t, "sm", 1280, 200, 620);
            return t;
        }

        // ------------------- تنويعات البنية -------------------

        private static Tpl A416()   // ترويسة كبيرة بالشعار في الوسط — نفس ترتيب القياسي لكن الشعار كبير أعلى
        {
            // A401 with its logo moved to a 620 by 260 box at the top centre, then restyled with
            // the default band colour, border 3, light fill #EEF3F9 and no striping; the title's
            // #EAF2FB is light and becomes #EEF3F9.
            return Look(BigLogo(A401(), 620, 260), Band1, "Segoe UI", 3, "#EEF3F9", null);
        }

        private static Tpl A417()   // مودرن بشريط جانبي — شريط لوني عمودي على جانب الصفحة
        {
            // Side-band look: a 120-wide vertical box at 1780–1900 in both the header and the
            // summary, with the content kept within 0–1760.
            var t = New("A4", "ArEn", false);
            t.Accent = "#2B4C7E";
            Band(t, "rh", "ReportHeader", 760);
            Deco(t, "rh", "Box", 1780, 0, 120, 740, Plain("#2B4C7E"));
            var ti = El(t, "rh", "Block", "Title", 960, 0, 800, 170);
            ti.Style = Plain("", 0, "#2B4C7E"); ti.Style.Align = "Start"; ti.Z = 1;
            StdTitle(ti, 160);
            LogoAt(t, "rh", 0, 0, 300, 170);
            var s = El(t, "rh", "Block", "Seller", 320, 0, 620, 230);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Start"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 105);
            Row(s, "Company.Address", "العنوان", "Address");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Row(s, "Company.CrNo", "السجل التجاري", "CR No");
            Deco(t, "rh", "Line", 0, 250, 1760, 0, Plain("", 4, "#2B4C7E"));
            var info = El(t, "rh", "Block", "DocInfo", 900, 280, 860, 440);
            info.Style = Plain("#F1F4F9", 0, "#000000"); info.Z = 1; StdInfo(info, true);
            var buy = El(t, "rh", "Block", "Buyer", 0, 280, 880, 440);
            buy.Style = Plain("#F1F4F9", 0, "#000000"); buy.CaptionAr = "إلى"; buy.CaptionEn = "To"; buy.Z = 1;
            StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            StdTable(t, "ln", 1900, "zebra", true, false, false).Style = new TplStyle { Fill = "accent" };
            Band(t, "sm", "Summary", 400);
            // The side bar appears again in the summary band at the same x, so it continues beside
            // the totals.
            Deco(t, "sm", "Box", 1780, 0, 120, 380, Plain("#2B4C7E"));
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 320);
            tt.Style = Plain("#F1F4F9", 0, "#000000"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 860, 20, 300);
            Words(t, "sm", 1200, 20, 560, null);
            Narration(t, "sm", 1200, 130, 560);
            NotesBlock(t, "sm", 1200, 200, 560);
            return t;
        }

        private static Tpl A418()   // فاخر داكن الترويسة — ترويسة فحمية بعرض الصفحة وخطوط ذهبية
        {
            // Dark luxury look: a charcoal box across the top behind white seller and title
            // stacks, gold rules at y 310 and at the end of the summary, and warm panels.
            var t = New("A4", "ArEn", false);
            t.Accent = "#23232B"; t.FontFamily = "Segoe UI";
            Band(t, "rh", "ReportHeader", 800);
            Deco(t, "rh", "Box", 0, 0, 1900, 300, Plain("#23232B"));
            var s = El(t, "rh", "Block", "Seller", 900, 30, 680, 240);
            s.Format = "Stack"; s.Style.Align = "Start"; s.Z = 1; s.Style = OnDark("#23232B");
            Row(s, "Company.NameAr", "", "", true, 130);
            Row(s, "Company.NameEn", "", "", false, 85);
            Row(s, "Company.Phone", "الهاتف", "Phone");
            LogoAt(t, "rh", 1600, 40, 280, 220);
            var ti = El(t, "rh", "Block", "Title", 20, 40, 860, 220);
            ti.Style = OnDark("#23232B", 0, true, "End"); ti.Z = 1;
            StdTitle(ti, 150);
            Deco(t, "rh", "Line", 0, 310, 1900, 0, Plain("", 5, "#A8844B"));
            // A second Seller block, as a three-column grid below the gold rule, carries address,
            // VAT and CR.
            var meta = El(t, "rh", "Block", "Seller", 0, 330, 1900, 80);
            meta.Style = Plain("", 0, "#000000"); meta.Format = "Grid:3"; meta.Z = 1;
            Row(meta, "Company.Address", "العنوان", "Address");
            Row(meta, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Row(meta, "Company.CrNo", "السجل التجاري", "CR No");
            var info = El(t, "rh", "Block", "DocInfo", 960, 430, 940, 350);
            info.Style = Plain("", 2, "#4A3A1F"); info.Z = 1; StdInfo(info, true);
            var buy = El(t, "rh", "Block", "Buyer", 0, 430, 940, 350);
            buy.Style = Plain("", 2, "#4A3A1F"); buy.Z = 1; StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            // This table's format already has zebra with its own zfill colour.
            StdTable(t, "ln", 1900, "zebra;zfill:#F7F2EA", true, false, false).Style = new TplStyle { Fill = "accent" };
            Band(t, "sm", "Summary", 440);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 860, 320);
            tt.Style = Plain("#F7F2EA", 0, "#000000"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 900, 20, 300);
            Words(t, "sm", 1240, 20, 660, null);
            Narration(t, "sm", 1240, 130, 660);
            NotesBlock(t, "sm", 1240, 200, 660);
            Deco(t, "sm", "Line", 0, 370, 1900, 0, Plain("", 5, "#A8844B"));
            return t;
        }

        private static Tpl A419()   // هندسي بزوايا — مربعات لونية في الزوايا
        {
            // Geometric look: small orange and pale-orange squares in two corners, a coloured
            // title bar with a pale square beside it, the QR in the header, bordered info and
            // buyer panels, and a grid table with a pale fill.
            var t = New("A4", "ArEn", false);
            t.Accent = "#B23A0C"; t.FontFamily = "Arial";
            Band(t, "rh", "ReportHeader", 800);
            // مربعات لونية في الزاوية
            Deco(t, "rh", "Box", 1820, 0, 80, 80, Plain("#B23A0C"));
            Deco(t, "rh", "Box", 1740, 0, 80, 40, Plain("#F6B27A"));
            Deco(t, "rh", "Box", 1860, 80, 40, 80, Plain("#F6B27A"));
            LogoAt(t, "rh", 1400, 20, 300, 200);
            var s = El(t, "rh", "Block", "Seller", 560, 20, 820, 220);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Start"; s.Z = 1;
            SellerRows(s, false);
            // The QR sits at the start corner of the header, 0–300; the seller stack begins at 560
            // and the logo at 1400.
            QrAt(t, "rh", 0, 0, 300);
            Deco(t, "rh", "Box", 0, 330, 1400, 130, Plain("#B23A0C"));
            Deco(t, "rh", "Box", 1400, 360, 120, 100, Plain("#F6B27A"));
            var ti = El(t, "rh", "Block", "Title", 20, 340, 1360, 110);
            ti.Style = OnDark("#B23A0C", 0, true, "Start"); ti.Z = 1;
            StdTitle(ti, 140);
            var info = El(t, "rh", "Block", "DocInfo", 960, 490, 940, 290);
            info.Style = Plain("", 3, "#4A1D08"); info.Format = "Grid:2"; info.Z = 1; StdInfo(info, true);
            var buy = El(t, "rh", "Block", "Buyer", 0, 490, 940, 290);
            buy.Style = Plain("", 3, "#4A1D08"); buy.Z = 1; StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            StdTable(t, "ln", 1900, "grid", true, false, false).Style = new TplStyle { Fill = "#FDEBDD" };
            Band(t, "sm", "Summary", 420);
            Deco(t, "sm", "Box", 0, 20, 60, 60, Plain("#B23A0C"));
            var tt = El(t, "sm", "Block", "Totals", 70, 20, 790, 320);
            tt.Style = Plain("", 3, "#4A1D08"); tt.Z = 1; TotalsRows(tt, true);
            Words(t, "sm", 900, 20, 1000, null);
            Narration(t, "sm", 900, 130, 1000);
            NotesBlock(t, "sm", 900, 200, 1000);
            Deco(t, "sm", "Box", 1820, 320, 80, 80, Plain("#B23A0C"));
            Deco(t, "sm", "Box", 1740, 360, 80, 40, Plain("#F6B27A"));
            return t;
        }

        private static Tpl A420()   // مقاولات وخدمات — المشروع/العقد أعلى الصفحة وشروط الدفع والختم
        {
            // Contracting look: project, PO or contract, and project manager in a top grid;
            // bordered info and client panels; a ten-column table with a wide description; a
            // payment terms block with fixed text; and contractor and client signature boxes.
            var t = New("A4", "ArEn", false);
            t.Accent = "#374151"; t.FontFamily = "Segoe UI";
            Band(t, "rh", "ReportHeader", 820);
            LogoAt(t, "rh", 1600, 0, 300, 200);
            var s = El(t, "rh", "Block", "Seller", 860, 0, 720, 230);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Start"; s.Z = 1;
            SellerRows(s, false);
            var ti = El(t, "rh", "Block", "Title", 0, 0, 840, 160);
            ti.Style = Plain("#F3F4F6", 3, "#374151"); ti.Style.Align = "Center"; ti.Z = 1;
            StdTitle(ti, 140);
            var meta = El(t, "rh", "Block", "DocInfo", 0, 260, 1900, 100);
            meta.Format = "Grid:3"; meta.Style = Plain("#F3F4F6", 0, "#000000"); meta.Z = 1;
            Row(meta, "Doc.Reference", "المشروع / المرجع", "Project / reference");
            Row(meta, "Doc.CustomerPoNo", "رقم أمر الشراء / العقد", "PO / contract no");
            Row(meta, "Doc.SalesRep", "مسؤول المشروع", "Project manager");
            var info = El(t, "rh", "Block", "DocInfo", 960, 380, 940, 420);
            info.Style = Plain("", 3, "#374151"); info.Z = 1; StdInfo(info, true);
            var buy = El(t, "rh", "Block", "Buyer", 0, 380, 940, 420);
            buy.Style = Plain("", 3, "#374151"); buy.CaptionAr = "صاحب العمل"; buy.CaptionEn = "Client"; buy.Z = 1;
            StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 1900, 100);
            tb.Format = "grid";
            tb.Style = new TplStyle { Fill = "#E5E7EB" };
            Col(tb, "Line.Num", "البند", "Item", 80);
            Col(tb, "Line.Description", "تفاصيل السلع أو الخدمات", "Description of goods or services", 0);
            Col(tb, "Line.Unit", "الوحدة", "Unit", 110);
            Col(tb, "Line.Qty", "الكمية", "Qty", 120);
            Col(tb, "Line.Price", "سعر الوحدة", "Unit rate", 200);
            Col(tb, "Line.DiscountAmt", "الخصم", "Discount", 150);
            Col(tb, "Line.Net", "المجموع بدون الضريبة", "Amount", 220);
            Col(tb, "Line.VatRate", "نسبة الضريبة", "VAT %", 100);
            Col(tb, "Line.VatAmount", "قيمة الضريبة", "VAT", 180);
            Col(tb, "Line.Total", "المجموع شامل الضريبة", "Total", 230);
            Band(t, "sm", "Summary", 560);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 860, 320);
            tt.Style = Plain("#F9FAFB", 3, "#374151"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 900, 20, 300);
            Words(t, "sm", 1240, 20, 660, null);
            Narration(t, "sm", 1240, 130, 660);
            NotesBlock(t, "sm", 1240, 200, 660);
            // The terms block carries fixed Arabic text through Text and has no rows.
            var pay = El(t, "sm", "Block", "Terms", 0, 370, 1900, 160);
            pay.Style = Plain("", 2, "#9CA3AF"); pay.CaptionAr = "شروط الدفع"; pay.CaptionEn = "Payment terms"; pay.Z = 1;
            pay.Text = "تُسدَّد قيمة الفاتورة خلال المدة المتفق عليها في العقد، والأعمال المذكورة منفذة حسب المواصفات المتفق عليها بين الطرفين.";
            // Stamps adds 260-high boxes for the contractor's stamp and the client's receipt
            // signature.
            return Stamps(t, "ختم وتوقيع المقاول", "توقيع صاحب العمل بالاستلام", 260);
        }

        private static Tpl A421()   // تجزئة بشريط إجماليات — شريط لوني كامل تحت البنود
        {
            // Retail look with a totals strip: a page header with barcode and a four-column info
            // grid, a report header with more info plus buyer and note grids, a dense striped
            // table of all eleven columns at size 75, a LinesFooter totals strip, a summary and a
            // page number footer.
            var t = New("A4", "ArEn", false);
            t.BaseSize = 80; t.Accent = "#0F766E"; t.FontFamily = "Arial";
            Band(t, "ph", "PageHeader", 300);
            LogoAt(t, "ph", 1650, 0, 250, 160);
            var s = El(t, "ph", "Block", "Seller", 960, 0, 670, 200);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Start"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 110);
            Row(s, "Company.Address", "العنوان", "Address");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Row(s, "Company.CrNo", "السجل التجاري", "CR No");
            var ti = El(t, "ph", "Block", "Title", 470, 0, 470, 160);
            ti.Style = Plain("", 0, "#000000"); ti.Style.Align = "Center"; ti.Z = 1;
            StdTitle(ti, 130);
            var bc = El(t, "ph", "Barcode", "", 0, 0, 440, 150);
            bc.Binding = "Doc.No"; bc.Format = "text"; bc.Z = 1;
            var meta = El(t, "ph", "Block", "DocInfo", 0, 210, 1900, 80);
            meta.Format = "Grid:4"; meta.Style = Plain("#ECFDF5", 0, "#000000"); meta.Z = 1;
            Row(meta, "Doc.No", "رقم المستند", "No", true, 0);
            Row(meta, "Doc.IssueDate", "تاريخ الإصدار", "Date", false, 0);
            Row(meta, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(meta, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            // A ReportHeader band follows the page header, with supply date, payment, branch and
            // due date, then the buyer and note grids.
            Band(t, "rh", "ReportHeader", 220);
            var mm = El(t, "rh", "Block", "DocInfo", 0, 0, 1900, 70);
            mm.Format = "Grid:4"; mm.Z = 1;
            Row(mm, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(mm, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
            Row(mm, "Doc.Warehouse", "الفرع / المستودع", "Branch", false, 0);
            Row(mm, "Doc.DueDate", "تاريخ الاستحقاق", "Due date", false, 0);
            var buy = El(t, "rh", "Block", "Buyer", 0, 80, 1900, 70);
            buy.Format = "Grid:3"; buy.Style = Plain("", 2, "#0F766E"); buy.VisibleWhen = "HasBuyer"; buy.Z = 1;
            Row(buy, "Party.Name", "العميل", "Customer", false, 0);
            Row(buy, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            Row(buy, "Party.Address", "العنوان الوطني", "National address", false, 0);
            var note = El(t, "rh", "Block", "DocInfo", 0, 155, 1900, 60);
            note.Format = "Grid:3"; note.VisibleWhen = "IsNote"; note.Z = 1;
            NoteRows(note);
            Band(t, "ln", "Line", 60);
            // StdTable with number, code and unit gives all eleven columns.
            var tb = StdTable(t, "ln", 1900, "grid;zebra;zfill:#F0FDFA", true, true, true);
            tb.Style = new TplStyle { Fill = "accent", Size = 75 };
            // A LinesFooter band of 120 places a four-column, bordered totals strip directly under
            // the lines.
            Band(t, "lf", "LinesFooter", 120);
            var totals = El(t, "lf", "Block", "Totals", 0, 10, 1900, 100);
            totals.Format = "Grid:4"; totals.Style = Plain("#D3F1EC", 3, "#0B4A45"); totals.Z = 1;
            Row(totals, "Totals.TotalQty", "إجمالي الكمية", "Total qty", false, 0);
            Row(totals, "Totals.DiscountTotal", "إجمالي الخصم", "Discount", false, 0);
            Row(totals, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(totals, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true, 0);
            Band(t, "sm", "Summary", 380);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 300);
            tt.Style = Plain("", 2, "#0F766E"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 860, 20, 280);
            Words(t, "sm", 1180, 20, 720, null);
            Narration(t, "sm", 1180, 130, 720);
            NotesBlock(t, "sm", 1180, 200, 720);
            Band(t, "pf", "PageFooter", 50);
            var pn = El(t, "pf", "PageNumber", "", 0, 0, 1900, 45);
            pn.Style = new TplStyle { Align = "Center", Size = 70, Color = "#444444" };
            return t;
        }

        private static Tpl A422()   // طبي ونظيف — ألوان نعناعية فاتحة وخط Calibri
        {
            // Clean mint look: a different font at base size 90, a teal title and rule, mint
            // panels without borders, a zebra table with its own zfill, and a "th" band with a
            // closing line.
            var t = New("A4", "ArEn", false);
            t.Accent = "#0F766E"; t.FontFamily = "Calibri"; t.BaseSize = 90;
            Band(t, "rh", "ReportHeader", 780);
            LogoAt(t, "rh", 1620, 0, 280, 200);
            var s = El(t, "rh", "Block", "Seller", 900, 0, 700, 240);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Start"; s.Z = 1;
            SellerRows(s, false);
            var ti = El(t, "rh", "Block", "Title", 0, 20, 860, 200);
            ti.Style = Plain("", 0, "#11766C"); ti.Style.Align = "End"; ti.Z = 1;
            StdTitle(ti, 150);
            Deco(t, "rh", "Line", 0, 260, 1900, 0, Plain("", 3, "#11766C"));
            var info = El(t, "rh", "Block", "DocInfo", 960, 290, 940, 460);
            info.Style = Plain("#EAF7F5", 0, "#000000"); info.Z = 1; StdInfo(info, true);
            var buy = El(t, "rh", "Block", "Buyer", 0, 290, 940, 460);
            buy.Style = Plain("#EAF7F5", 0, "#000000"); buy.CaptionAr = "بيانات العميل"; buy.CaptionEn = "Customer"; buy.Z = 1;
            StdBuyer(buy);
            Band(t, "ln", "Line", 100);
            StdTable(t, "ln", 1900, "zebra;zfill:#F4FBFA", false, false, false).Style = new TplStyle { Fill = "#EAF7F5" };
            Band(t, "sm", "Summary", 440);
            var tt = El(t, "sm", "Block", "Totals", 0, 20, 820, 320);
            tt.Style = Plain("#EAF7F5", 0, "#000000"); tt.Z = 1; TotalsRows(tt, true);
            QrAt(t, "sm", 860, 20, 300);
            Words(t, "sm", 1200, 20, 700, null);
            Narration(t, "sm", 1200, 130, 700);
            NotesBlock(t, "sm", 1200, 200, 700);
            Band(t, "th", "Summary", 70);
            var th = Txt(t, "th", 0, 10, 1900, 50, "نتمنى لكم دوام الصحة والعافية", "Center");
            th.Style.Color = "#11766C"; th.Z = 1;
            return t;
        }

        /// <summary>
        /// The retail A4 layout restyled in slate grey with border 3, then given stamp and receiver
        /// boxes. The totals strip fill #EEEEEE counts as light and becomes #EFF1F3.
        /// </summary>
        private static Tpl A423()   // رمادي رسمي للشركات — تجزئة كبرى بالرمادي الرسمي وخط Arial
            { return Stamps(Look(A409(), "#3C4650", "Arial", 3, "#EFF1F3", "#F3F4F6"), "الختم", "توقيع المستلم", 240); }
        /// <summary>
        /// The band layout restyled in burgundy, with border -1 keeping every border thickness. The
        /// band colour (luminance 0.28) in the header box and the white blocks is dark and becomes
        /// the burgundy accent, and the separator drawn in the old accent is recoloured too.
        /// </summary>
        private static Tpl A424()   // عنابي بشريط — «عصري بشريط» بالعنابي
            { return Look(A403(), "#7A1F3D", "Segoe UI", -1, "#F8EEF1", "#FBF4F6"); }
        /// <summary>
        /// The stock A4 invoice converted to A5 by ToPaper and then given an amber accent. Look
        /// runs after the conversion, so it works on the rescaled elements.
        /// </summary>
        private static Tpl A520()   // فاتورة A5 — قياسي المحور مصغّر بلون كهرماني
            { return Look(ToPaper(A401(), "A5"), "#7A4E00", "Segoe UI", -1, "#FBF3E4", null); }
        /// <summary>
        /// Logo-and-address receipt with a black accent and a different font. Null lightFill and
        /// stripe leave light fills and table formats alone, and -1 keeps the borders.
        /// </summary>
        private static Tpl T8006()  // كاشير واضح بالشعار — «كاشير بالشعار والعنوان» بالأسود وخط Tahoma
        { return Look(T8002(), "#000000", "Tahoma", -1, null, null); }
        private static Tpl T8007()  // مطاعم ومقاهي — ترويسة في المنتصف وخطوط فاصلة وإجمالي عريض
        {
            // Restaurant receipt: a large centred name, black rules between sections, a two-column
            // info grid, a note block, a stacked table, totals with discount, tenders, tax
            // treatment, order notes, a centred QR and a bold closing line.
            var t = New("Roll80", "Ar", roll: true);
            t.FontFamily = "Tahoma"; t.Accent = "#7C2D12";
            Band(t, "rh", "ReportHeader", 640);
            // The logo is centred by position on 720: 235 + 250 + 235.
            LogoAt(t, "rh", 235, 0, 250, 130).Style.Align = "Center";
            var s = El(t, "rh", "Block", "Seller", 0, 140, 720, 170);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Center"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 130);
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Row(s, "Company.Phone", "الهاتف", "Phone");
            Deco(t, "rh", "Line", 0, 320, 720, 0, Plain("", 3, "#000000"));
            var ti = El(t, "rh", "Block", "Title", 0, 335, 720, 70);
            ti.Format = "Stack"; ti.Style = Plain("", 0, "#000000"); ti.Style.Align = "Center"; ti.Z = 1;
            Row(ti, "Doc.KindTitle", "", "", true, 105);
            var info = El(t, "rh", "Block", "DocInfo", 0, 415, 720, 140);
            info.Format = "Grid:2"; info.Z = 1;
            Row(info, "Doc.No", "رقم المستند", "No", false, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(info, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            Row(info, "Doc.PayMode", "الدفع", "Payment", false, 0);
            Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            var noteRow = El(t, "rh", "Block", "DocInfo", 0, 560, 720, 50);
            noteRow.VisibleWhen = "IsNote"; noteRow.Z = 1;
            NoteRows(noteRow);
            Deco(t, "rh", "Line", 0, 625, 720, 0, Plain("", 3, "#000000"));
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 800);
            Deco(t, "sm", "Line", 0, 5, 720, 0, Plain("", 3, "#000000"));
            var tt = El(t, "sm", "Block", "Totals", 0, 15, 720, 200);
            tt.Z = 1; TotalsRows(tt, true);
            var payR = El(t, "sm", "Block", "Payment", 0, 225, 720, 60);
            payR.Z = 1;
            Row(payR, "Pay.Tenders", "", "");      // بطاقة/نقدًا بمبالغهما
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 0, 295, 720, 40);
            tt2.Z = 1; Row(tt2, "Tax.TreatmentNarration", "", "");
            var nn = El(t, "sm", "Block", "Notes", 0, 340, 720, 40);
            nn.Z = 1; Row(nn, "Doc.Notes", "ملاحظات الطلب", "Notes");
            // The QR is centred by position (210 + 300 + 210 = 720). It ends at 690, above the
            // closing text at 705.
            var q = QrAt(t, "sm", 210, 390, 300);
            q.Style.Align = "Center";
            var th = Txt(t, "sm", 0, 705, 720, 80, "بالهناء والشفاء — نسعد بزيارتكم مجددًا", "Center");
            th.Style.Bold = true;
            th.Z = 1;
            return t;
        }
        private static Tpl T8009()  // كاشير بإطارات — كل جزء من الإيصال في إطاره
        {
            // Framed bilingual receipt: every section is its own bordered block (border 3, totals
            // 4), with a shaded bilingual title, buyer and note blocks, a stacked table, tenders,
            // tax treatment, a centred QR and thanks text.
            var t = New("Roll80", "ArEn", roll: true);
            Band(t, "rh", "ReportHeader", 640);
            var s = El(t, "rh", "Block", "Seller", 0, 0, 720, 190);
            s.Format = "Stack"; s.Style = Plain("", 3, "#000000"); s.Style.Align = "Center"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 105);
            Row(s, "Company.NameEn", "", "");
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            var ti = El(t, "rh", "Block", "Title", 0, 205, 720, 90);
            ti.Format = "Stack"; ti.Style = Plain("#EEEEEE", 3, "#000000"); ti.Style.Align = "Center"; ti.Z = 1;
            Row(ti, "Doc.KindTitle", "", "", true, 100);
            Row(ti, "Doc.KindTitleEn", "", "", false, 80);
            var info = El(t, "rh", "Block", "DocInfo", 0, 310, 720, 170);
            info.Format = "Grid:2"; info.Style = Plain("", 3, "#000000"); info.Z = 1;
            Row(info, "Doc.No", "الرقم", "No", false, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(info, "Doc.Cashier", "الكاشير", "Cashier", false, 0);
            Row(info, "Doc.PayMode", "الدفع", "Payment", false, 0);
            Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            var buy = El(t, "rh", "Block", "Buyer", 0, 495, 720, 70);
            buy.VisibleWhen = "HasBuyer";
            buy.Style = Plain("", 3, "#000000"); buy.Z = 1;
            Row(buy, "Party.Name", "العميل", "Customer", false, 0);
            Row(buy, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
            var noteRow = El(t, "rh", "Block", "DocInfo", 0, 575, 720, 50);
            noteRow.VisibleWhen = "IsNote"; noteRow.Z = 1;
            NoteRows(noteRow);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 760);
            // The totals get the heaviest border, 4, against 3 for the other sections.
            var tt = El(t, "sm", "Block", "Totals", 0, 15, 720, 220);
            tt.Style = Plain("", 4, "#000000"); tt.Z = 1; TotalsRows(tt, true);
            var pt = El(t, "sm", "Block", "Payment", 0, 250, 720, 60);
            pt.Z = 1;
            Row(pt, "Pay.Tenders", "", "");      // بطاقة/نقدًا بمبالغهما
            var tt2 = El(t, "sm", "Block", "TaxTreatment", 0, 320, 720, 40);
            tt2.Z = 1; Row(tt2, "Tax.TreatmentNarration", "", "");
            var q = QrAt(t, "sm", 210, 375, 300);
            q.Style.Align = "Center";
            var th = Txt(t, "sm", 0, 690, 720, 50, "شكرًا لزيارتكم · Thank you", "Center");
            th.Z = 1;
            return t;
        }
        private static Tpl T5806()  // مقهى 58 مم بالشعار: أسطر مكدسة وQR بعرض 30 مم
        {
            // 58 mm café receipt with logo: a different font, base 75 and title 95, side margins
            // of 50 in a 480 frame, a rule under the seller, list-format totals and tenders, a
            // centred QR (90 + 300 + 90) and a closing line.
            var t = New("Roll58", "Ar", roll: true);
            t.BaseSize = 75; t.TitleSize = 95; t.MarginL = 50; t.MarginR = 50; t.MarginT = 30; t.MarginB = 40;
            t.FontFamily = "Tahoma";
            Band(t, "rh", "ReportHeader", 470);
            LogoAt(t, "rh", 140, 0, 200, 110).Style.Align = "Center";
            var s = El(t, "rh", "Block", "Seller", 0, 120, 480, 130);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Center"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 100);
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            Deco(t, "rh", "Line", 0, 258, 480, 0, Plain("", 2, "#000000"));
            var ti = El(t, "rh", "Block", "Title", 0, 265, 480, 60);
            ti.Format = "Stack"; ti.Style = Plain("", 0, "#000000"); ti.Style.Align = "Center"; ti.Z = 1;
            Row(ti, "Doc.KindTitle", "", "", true, 85);
            var info = El(t, "rh", "Block", "DocInfo", 0, 330, 480, 130);
            info.Z = 1;
            Row(info, "Doc.No", "الرقم", "No", false, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            Row(info, "Doc.PayMode", "الدفع", "Payment", false, 0);
            NoteRows(info);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 480, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 620);
            var tt = El(t, "sm", "Block", "Totals", 0, 10, 480, 170);
            tt.Format = "List"; tt.Z = 1;
            Row(tt, "Totals.TaxableByRate", "الإجمالي الخاضع للضريبة", "Taxable", false, 0);
            Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total", true, 0);
            Row(tt, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance", false, 0);
            Row(tt, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            var pt = El(t, "sm", "Block", "Payment", 0, 190, 480, 50);
            pt.Format = "List"; pt.Z = 1;
            Row(pt, "Pay.Tenders", "", "");      // بطاقة/نقدًا بمبالغهما
            var q = QrAt(t, "sm", 90, 250, 300);
            q.Style.Align = "Center";
            var th = Txt(t, "sm", 0, 560, 480, 50, "يومك سعيد — نسعد بزيارتك", "Center");
            th.Z = 1;
            return t;
        }
        private static Tpl T5807()  // 58 مم مختصر جدًا
        {
            // Shortest 58 mm receipt: no logo, base 72 and title 90, margins of 50 at the sides,
            // 20 at the top and 30 at the bottom, a bordered title, info rows with note rows, a
            // stacked table, list-format totals and the QR, with no payment block or closing text.
            var t = New("Roll58", "Ar", roll: true);
            t.BaseSize = 72; t.TitleSize = 90; t.MarginL = 50; t.MarginR = 50; t.MarginT = 20; t.MarginB = 30;
            Band(t, "rh", "ReportHeader", 330);
            var s = El(t, "rh", "Block", "Seller", 0, 0, 480, 120);
            s.Format = "Stack"; s.Style = Plain("", 0, "#000000"); s.Style.Align = "Center"; s.Z = 1;
            Row(s, "Company.NameAr", "", "", true, 90);
            Row(s, "Company.Address", "", "");
            Row(s, "Company.VatNo", "الرقم الضريبي", "VAT No");
            var ti = El(t, "rh", "Block", "Title", 0, 125, 480, 55);
            ti.Format = "Stack"; ti.Style = Plain("", 2, "#000000"); ti.Style.Align = "Center"; ti.Z = 1;
            Row(ti, "Doc.KindTitle", "", "", true, 85);
            var info = El(t, "rh", "Block", "DocInfo", 0, 190, 480, 130);
            info.Z = 1;
            Row(info, "Doc.No", "الرقم", "No", false, 0);
            Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
            Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
            Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
            NoteRows(info);
            Band(t, "ln", "Line", 80);
            var tb = El(t, "ln", "Block", "LinesTable", 0, 0, 480, 80);
            tb.Format = "stacked";
            Col(tb, "Line.Description", "الصنف", "Item", 0); Col(tb, "Line.Qty", "الكمية", "Qty", 0);
            Col(tb, "Line.GrossPrice", "السعر", "Price", 0); Col(tb, "Line.Total", "الإجمالي", "Total", 0);
            Band(t, "sm", "Summary", 520);
            var tt = El(t, "sm", "Block", "Totals", 0, 10, 480, 160);
            tt.Format = "List"; tt.Z = 1;
            Row(tt, "Totals.TaxableByRate", "الإجمالي الخاضع للضريبة", "Taxable", false, 0);
            Row(tt, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", false, 0);
            Row(tt, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total", true, 0);
            Row(tt, "Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance", false, 0);
            Row(tt, "Totals.AmountDue", "المبلغ المستحق", "Amount due", true, 0);
            var q = QrAt(t, "sm", 90, 190, 300);
            q.Style.Align = "Center";
            return t;
        }
    }
}
