/*
 * Builds, once, the fixed list of template fields and answers which of them a designer may use for
 * a document family in an edition. Each core field is made by one of four helpers. F works out a
 * field's families from which key lists hold its key, while Fam, Frm and AccFam name the families
 * outright. For filters the core list by family and adds any keys the family definition from
 * TplFamily names. It then either drops the three FiscalOnly keys, when the family belongs to
 * another edition, or appends the edition's own fields. Get looks a key up in the core list first
 * and the registry's fields second, and Exists reruns For on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.EditionModules;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// The master list of every field a document template can use.
    ///
    /// KEYS NEVER CHANGE — a saved template stores them. Names MAY change and fields
    /// MAY be added. A field already being used is never removed from the product; it is
    /// only hidden when it no longer applies (see <see cref="For"/>).
    ///
    /// A field belongs to every document family it makes sense in, so a designer does not
    /// have to switch field groups to drag one between a tax invoice and a quotation.
    /// </summary>
    public static class PrintCatalogue
    {
        // The family names are the template store's own.
        public const string Sales = "SalesDoc";

        /// <summary>
        /// These are the three families a field joins by default when F finds no narrower rule.
        /// Static fields are set up in the order they are written, and Build reads this array and
        /// the key lists below through F. So they must stay above Core: moved under it, they would
        /// still be null while Build runs, and the LINQ Contains calls in F would throw.
        /// </summary>
        private static readonly string[] AllFamilies =
            { "SalesDoc", "Quote", "PurchaseDoc" };

        /// <summary>
        /// Header identity and document keys. F also gives each of them the Voucher, Journal and
        /// StockDoc families, on top of the default three.
        /// </summary>
        private static readonly string[] HeaderKeys =
        {
            "Company.NameAr", "Company.NameEn", "Company.Address", "Company.AddressEn",
            "Company.VatNo", "Company.CrNo", "Company.Phone", "Company.Email",
            "Company.Activity", "Company.Logo", "Doc.TypeTitle", "Doc.No", "Doc.IssueDate",
            "Doc.Notes", "Doc.Reference", "Doc.Cashier", "Doc.CostCenter", "Doc.Project"
        };
        /// <summary>
        /// Keys that F adds to StockDoc. Doc.Warehouse is here and not in HeaderKeys, so it ends
        /// with SalesDoc, Quote, PurchaseDoc and StockDoc, and no voucher or journal family.
        /// </summary>
        private static readonly string[] StockKeys =
            { "Doc.Warehouse", "Line.Num", "Line.Code", "Line.Description", "Line.NameEn",
              "Line.ItemCell", "Line.Unit", "Line.Qty", "Totals.TotalQty", "Totals.LinesCount" };
        /// <summary>
        /// Keys that F adds to Voucher. Totals.LinesCount is also a stock key, so F gives it the
        /// three defaults plus StockDoc and Voucher, five families in all.
        /// </summary>
        private static readonly string[] VoucherKeys = { "Totals.Total", "Totals.AmountWordsAr", "Totals.LinesCount" };
        /// <summary>
        /// Membership here replaces the default families with SalesDoc alone, because F tests this
        /// list before anything else. For example, Pay.Tenders and Doc.KindTitle can be dragged
        /// only onto sales documents. A key here that also sat in one of the later lists would
        /// still gain that list's families, since those checks are not in the else chain.
        /// </summary>
        private static readonly string[] SalesOnly =
            { "Doc.KindTitle", "Doc.KindTitleEn", "Doc.NoteReason",
              "Totals.AdvanceDeducted", "Totals.AmountDue", "Pay.Tenders", "Pay.Total",
              "Tax.QrPayload", "Tax.TreatmentNarration", "Tax.IncludesVatStatement", "Tax.CodeLegend" };
        // A report band carries identity only — never a table.
        private static readonly string[] FrameCompanyKeys =
            { "Company.NameAr", "Company.NameEn", "Company.Address", "Company.AddressEn",
              "Company.VatNo", "Company.CrNo", "Company.Phone", "Company.Email",
              "Company.Activity", "Company.Logo" };
        /// <summary>
        /// Party keys that F also adds to Statement. Party.OtherId is not listed, so it stays with
        /// the three default families.
        /// </summary>
        private static readonly string[] StatementPartyKeys =
            { "Party.Name", "Party.NameEn", "Party.Code", "Party.VatNo", "Party.CrNo",
              "Party.Phone", "Party.Address" };
        // The order is the data flow, so a field reads top-down: the company the
        // document is from, the party it is to, then the document, then its money. Not
        // alphabetical, because a designer reads this list against the invoice.
        public static readonly List<PrintField> Core = Build();

        // A field whose families follow from its key; fiscal marks it as shown on fiscal paper.
        private static PrintField F(string key, string ar, string en, PrintFieldType t, bool fiscal = false)
        {
            // Collects family names in the order the rules below add them. Distinct at the end
            // removes any name that two rules both add.
            var fams = new List<string>();
            // Only one of these three branches applies. A sales-only key gets SalesDoc, the two
            // original-invoice keys get SalesDoc and PurchaseDoc, and every other key gets
            // SalesDoc, Quote and PurchaseDoc. That last set includes Quote.
            if (SalesOnly.Contains(key)) fams.Add(Sales);
            // A purchase invoice shares the original-invoice reference with a sales invoice;
            // the sales-only fields above stay sales-only.
            else if (key == "Doc.SourceNo" || key == "Doc.SourceDate") { fams.Add(Sales); fams.Add("PurchaseDoc"); }
            else fams.AddRange(AllFamilies);
            // The additive rules below run for every key, whichever branch above was taken.
            // Company.NameAr, for example, collects the three defaults, then Voucher, Journal and
            // StockDoc here, then ReportFrame and Statement from the frame rule, giving eight
            // families.
            if (HeaderKeys.Contains(key)) { fams.Add("Voucher"); fams.Add("Journal"); fams.Add("StockDoc"); }
            // Line.Num also passes this check, so a line number picks up StockDoc here before the
            // special case below adds Voucher and Journal.
            if (StockKeys.Contains(key)) fams.Add("StockDoc");
            // Totals.Total is not a stock key. It ends with the three defaults plus Voucher.
            if (VoucherKeys.Contains(key)) fams.Add("Voucher");
            // The line-number column is the only line field F shares with the accounting tables.
            // AccFam supplies the other accounting line fields.
            if (key == "Line.Num") { fams.Add("Voucher"); fams.Add("Journal"); }
            // Result frame — the same company band over a report.
            if (FrameCompanyKeys.Contains(key)) { fams.Add("ReportFrame"); fams.Add("Statement"); }
            // Statement — the party the statement is for.
            if (StatementPartyKeys.Contains(key)) fams.Add("Statement");
            // The families go in as an array, the same slot that Fam and Frm fill with one or two
            // literal names.
            var p = PrintField.Of(key, ar, en, t, fams.Distinct().ToArray());
            // The fiscal mark is set only here. Fam, Frm and AccFam never touch it, so the fields
            // they build keep whatever Fiscal value PrintField.Of leaves.
            p.Fiscal = fiscal;
            return p;
        }

        /// <summary>
        /// Skips every key-list rule in F: the field belongs to exactly the one family passed in.
        /// Line.Amount, for instance, is Voucher only, even though its Line prefix resembles the
        /// sales line keys.
        /// </summary>
        private static PrintField Fam(string key, string ar, string en, PrintFieldType t, string family)
            => PrintField.Of(key, ar, en, t, family);

        // A field shown on the result frame of a report or statement.
        private static PrintField Frm(string key, string ar, string en, PrintFieldType t)
            => PrintField.Of(key, ar, en, t, "ReportFrame", "Statement");

        // A field of an accounting table row (journal voucher / cash voucher).
        private static PrintField AccFam(string key, string ar, string en, PrintFieldType t)
            => PrintField.Of(key, ar, en, t, "Voucher", "Journal");

        /// <summary>
        /// Called once, from the Core initializer. Every entry that goes through F depends on the
        /// key lists above already being filled.
        /// </summary>
        private static List<PrintField> Build()
        {
            // List order is the order a designer sees, grouped as company, party, document, lines,
            // totals, payment, tax, then the family-specific groups. Get takes the first match, so
            // if a key ever appeared twice, the earlier entry would win.
            var l = new List<PrintField>
            {
                // — Printing company —
                F("Company.NameAr", "اسم المنشأة", "Company name", PrintFieldType.Text, fiscal: true),
                F("Company.NameEn", "اسم المنشأة بالإنجليزية", "Company name (English)", PrintFieldType.Text),
                F("Company.Address", "العنوان", "Address", PrintFieldType.Text, fiscal: true),
                F("Company.AddressEn", "العنوان بالإنجليزية", "Address (English)", PrintFieldType.Text),
                F("Company.VatNo", "الرقم الضريبي", "VAT number", PrintFieldType.Code, fiscal: true),
                F("Company.CrNo", "السجل التجاري", "CR number", PrintFieldType.Code, fiscal: true),
                F("Company.Phone", "الهاتف", "Phone", PrintFieldType.Code),
                F("Company.Email", "البريد الإلكتروني", "E-mail", PrintFieldType.Code),
                F("Company.Activity", "النشاط", "Activity", PrintFieldType.Text),
                F("Company.Logo", "شعار المنشأة", "Company logo", PrintFieldType.Image),

                // — Party —
                F("Party.Name", "العميل", "Customer", PrintFieldType.Text, fiscal: true),
                F("Party.NameEn", "اسم العميل بالإنجليزية", "Customer (English)", PrintFieldType.Text),
                F("Party.Code", "كود العميل", "Customer code", PrintFieldType.Code),
                F("Party.VatNo", "الرقم الضريبي", "VAT number", PrintFieldType.Code, fiscal: true),
                F("Party.CrNo", "السجل التجاري", "CR number", PrintFieldType.Code),
                F("Party.OtherId", "هوية أخرى", "Other id", PrintFieldType.Code),
                F("Party.Address", "العنوان", "Address", PrintFieldType.Text, fiscal: true),
                F("Party.Phone", "الهاتف", "Phone", PrintFieldType.Code),

                // — Document —
                F("Doc.KindTitle", "عنوان المستند", "Document title", PrintFieldType.Text, fiscal: true),
                F("Doc.KindTitleEn", "عنوان المستند بالإنجليزية", "Document title (English)", PrintFieldType.Text, fiscal: true),
                F("Doc.TypeTitle", "نوع المستند", "Document type", PrintFieldType.Text),
                F("Doc.No", "رقم الفاتورة", "Invoice no.", PrintFieldType.Code, fiscal: true),
                F("Doc.IssueDate", "تاريخ الإصدار", "Issue date", PrintFieldType.Date, fiscal: true),
                F("Doc.IssueTime", "الوقت", "Time", PrintFieldType.Time, fiscal: true),
                F("Doc.SupplyDate", "تاريخ التوريد", "Supply date", PrintFieldType.Date, fiscal: true),
                F("Doc.DueDate", "تاريخ الاستحقاق", "Due date", PrintFieldType.Date),
                F("Doc.PayMode", "طريقة الدفع", "Payment", PrintFieldType.Text),
                F("Doc.Warehouse", "المستودع", "Warehouse", PrintFieldType.Text),
                F("Doc.CostCenter", "مركز التكلفة", "Cost centre", PrintFieldType.Text),
                F("Doc.Project", "المشروع", "Project", PrintFieldType.Text),
                F("Doc.SalesRep", "المندوب", "Sales rep", PrintFieldType.Text),
                F("Doc.Cashier", "الكاشير", "Cashier", PrintFieldType.Text),
                F("Doc.Reference", "المرجع", "Reference", PrintFieldType.Text),
                F("Doc.CustomerPoNo", "رقم أمر شراء العميل", "Customer PO no.", PrintFieldType.Code),
                F("Doc.Notes", "ملاحظات", "Notes", PrintFieldType.Text),
                F("Doc.NoteReason", "سبب الإشعار", "Reason", PrintFieldType.Text, fiscal: true),
                F("Doc.SourceNo", "رقم الفاتورة الأصلية", "Original invoice no.", PrintFieldType.Code, fiscal: true),
                F("Doc.SourceDate", "تاريخ الفاتورة الأصلية", "Original invoice date", PrintFieldType.Date, fiscal: true),

                // — Lines —
                F("Line.Num", "م", "#", PrintFieldType.Qty),
                F("Line.Code", "الكود", "Code", PrintFieldType.Code),
                F("Line.Description", "الصنف", "Item", PrintFieldType.Text, fiscal: true),
                F("Line.NameEn", "الصنف بالإنجليزية", "Item (English)", PrintFieldType.Text),
                F("Line.ItemCell", "الصنف", "Item", PrintFieldType.Text, fiscal: true),
                F("Line.Unit", "الوحدة", "Unit", PrintFieldType.Text),
                F("Line.Qty", "الكمية", "Qty", PrintFieldType.Qty, fiscal: true),
                F("Line.Price", "سعر الوحدة", "Unit price", PrintFieldType.Money, fiscal: true),
                F("Line.GrossPrice", "السعر شامل الضريبة", "Price incl. VAT", PrintFieldType.Money, fiscal: true),
                F("Line.DiscountAmt", "الخصم", "Discount", PrintFieldType.Money, fiscal: true),
                F("Line.Net", "المجموع بدون الضريبة", "Net", PrintFieldType.Money, fiscal: true),
                F("Line.VatRate", "نسبة الضريبة", "VAT %", PrintFieldType.Percent, fiscal: true),
                F("Line.TaxCode", "رمز الضريبة", "VAT code", PrintFieldType.Code, fiscal: true),
                F("Line.VatAmount", "قيمة الضريبة", "VAT", PrintFieldType.Money, fiscal: true),
                F("Line.Total", "المجموع شامل الضريبة", "Total", PrintFieldType.Money, fiscal: true),

                // — Totals —
                F("Totals.SubTotal", "الإجمالي قبل الضريبة", "Subtotal", PrintFieldType.Money, fiscal: true),
                F("Totals.DiscountTotal", "الخصم", "Discount", PrintFieldType.Money, fiscal: true),
                F("Totals.TaxableByRate", "الإجمالي الخاضع للضريبة", "Taxable amount", PrintFieldType.Money, fiscal: true),
                F("Totals.TaxSummary", "ملخص الضريبة", "VAT summary", PrintFieldType.Money, fiscal: true),
                F("Totals.VatTotal", "ضريبة القيمة المضافة", "VAT", PrintFieldType.Money, fiscal: true),
                F("Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", PrintFieldType.Money, fiscal: true),
                F("Totals.AdvanceDeducted", "الدفعات المقدمة المخصومة", "Advance deducted", PrintFieldType.Money, fiscal: true),
                F("Totals.AmountDue", "المبلغ المستحق", "Amount due", PrintFieldType.Money, fiscal: true),
                F("Totals.AmountWordsAr", "المبلغ كتابةً", "Amount in words", PrintFieldType.Text),
                F("Totals.TotalQty", "إجمالي الكمية", "Total qty", PrintFieldType.Qty),
                F("Totals.LinesCount", "عدد الأصناف", "Lines", PrintFieldType.Qty),

                // — Payment —
                F("Pay.Tenders", "طريقة الدفع", "Payment", PrintFieldType.Money),
                F("Pay.Total", "المبلغ المدفوع", "Total paid", PrintFieldType.Money),

                // — ZATCA compliance (fiscal) —
                F("Tax.QrPayload", "رمز الاستجابة السريعة", "QR code", PrintFieldType.Code, fiscal: true),
                F("Tax.TreatmentNarration", "المعاملة الضريبية", "Tax treatment", PrintFieldType.Text, fiscal: true),
                F("Tax.IncludesVatStatement", "المبلغ شامل ضريبة القيمة المضافة", "Amount includes VAT", PrintFieldType.Text, fiscal: true),
                F("Tax.CodeLegend", "دليل رموز الضريبة", "VAT codes", PrintFieldType.Text, fiscal: true),

                // — Quote-specific (shown only in the Quote family) —
                Fam("Quote.Attention", "عناية", "Attention", PrintFieldType.Text, "Quote"),
                Fam("Quote.Phone", "هاتف", "Phone", PrintFieldType.Code, "Quote"),
                Fam("Quote.Email", "البريد الإلكتروني", "E-mail", PrintFieldType.Code, "Quote"),
                Fam("Quote.Subject", "الموضوع", "Subject", PrintFieldType.Text, "Quote"),
                Fam("Quote.ValidUntil", "صالح حتى", "Valid until", PrintFieldType.Date, "Quote"),
                Fam("Quote.DeliveryDate", "تاريخ التسليم", "Delivery date", PrintFieldType.Date, "Quote"),
                Fam("Quote.TermsSignPct", "دفعة عند التعميد", "On acceptance", PrintFieldType.Percent, "Quote"),
                Fam("Quote.TermsSupplyPct", "دفعة عند التوريد", "On supply", PrintFieldType.Percent, "Quote"),
                Fam("Quote.TermsDeliveryPct", "دفعة عند التسليم", "On delivery", PrintFieldType.Percent, "Quote"),

                // — PurchaseDoc-specific (shown only in the PurchaseDoc family) —
                Fam("Purchase.ImportMode", "نوع الاستيراد", "Import mode", PrintFieldType.Text, "PurchaseDoc"),
                Fam("Purchase.CustomsDeclNo", "رقم البيان الجمركي", "Customs declaration", PrintFieldType.Code, "PurchaseDoc"),
                Fam("Purchase.CustomsDeclDate", "تاريخ البيان الجمركي", "Declaration date", PrintFieldType.Date, "PurchaseDoc"),
                Fam("Purchase.ImportVatKind", "نوع ضريبة الاستيراد", "Import VAT", PrintFieldType.Text, "PurchaseDoc"),
                Fam("Purchase.ImportVatBase", "قيمة الاستيراد الخاضعة", "Import VAT base", PrintFieldType.Money, "PurchaseDoc"),
                Fam("Purchase.ImportVatRate", "نسبة ضريبة الاستيراد", "Import VAT rate", PrintFieldType.Percent, "PurchaseDoc"),
                Fam("Purchase.ImportVatAmount", "ضريبة الاستيراد أو الاحتساب العكسي", "Import / reverse-charge VAT", PrintFieldType.Money, "PurchaseDoc"),
                Fam("Purchase.LandedCost", "تكاليف إضافية على الشراء", "Landed cost", PrintFieldType.Money, "PurchaseDoc"),

                // — Voucher document (cash voucher) —
                Fam("Voucher.Party", "استلمنا من / صرفنا إلى", "Received from / paid to", PrintFieldType.Text, "Voucher"),
                Fam("Voucher.CashBank", "الصندوق / البنك", "Cash / bank", PrintFieldType.Text, "Voucher"),
                Fam("Voucher.ChequeNo", "رقم الشيك", "Cheque no.", PrintFieldType.Code, "Voucher"),
                Fam("Voucher.ChequeBank", "على بنك", "Bank", PrintFieldType.Text, "Voucher"),
                Fam("Voucher.ChequeDue", "تاريخ الاستحقاق", "Cheque due", PrintFieldType.Date, "Voucher"),

                // — Accounting table (journal voucher / cash voucher) —
                AccFam("Line.AccountCode", "رقم الحساب", "Account no.", PrintFieldType.Code),
                AccFam("Line.AccountName", "الحساب", "Account", PrintFieldType.Text),
                AccFam("Line.PartyName", "العميل / المورد", "Party", PrintFieldType.Text),
                AccFam("Line.Memo", "البيان", "Description", PrintFieldType.Text),
                AccFam("Line.Debit", "مدين", "Debit", PrintFieldType.Money),
                AccFam("Line.Credit", "دائن", "Credit", PrintFieldType.Money),
                Fam("Line.Amount", "المبلغ", "Amount", PrintFieldType.Money, "Voucher"),
                Fam("Totals.DebitTotal", "إجمالي المدين", "Total debit", PrintFieldType.Money, "Journal"),
                Fam("Totals.CreditTotal", "إجمالي الدائن", "Total credit", PrintFieldType.Money, "Journal"),

                // — Stock document (adjustment / transfer) —
                Fam("Doc.ToWarehouse", "إلى المستودع", "To warehouse", PrintFieldType.Text, "StockDoc"),
                Fam("Stock.UnitCost", "التكلفة", "Unit cost", PrintFieldType.Money, "StockDoc"),
                Fam("Stock.CostAmount", "قيمة التكلفة", "Cost amount", PrintFieldType.Money, "StockDoc"),
                Fam("Stock.CostTotal", "إجمالي التكلفة", "Total cost", PrintFieldType.Money, "StockDoc"),

                // — Result frame band (ReportFrame) — the parts a frame draws —
                Frm("Report.Title", "عنوان التقرير", "Report title", PrintFieldType.Text),
                Frm("Report.Subtitle", "الفترة / الفلاتر", "Period / filters", PrintFieldType.Text),
                Frm("Report.PrintedBy", "طُبع بواسطة", "Printed by", PrintFieldType.Text),
                Frm("Report.PrintedAt", "تاريخ الطباعة", "Printed at", PrintFieldType.Code),
                Frm("Report.RowCount", "عدد السطور", "Rows", PrintFieldType.Qty),
                Frm("Report.FooterText", "سطور التذييل", "Footer lines", PrintFieldType.Text),
                Frm("Report.Columns", "جدول التقرير", "Report table", PrintFieldType.Text),

                // — Statement header totals band (هذا الكشف) —
                Fam("Stmt.Opening", "الرصيد الافتتاحي", "Opening balance", PrintFieldType.Money, "Statement"),
                Fam("Stmt.Debit", "إجمالي المدين", "Total debit", PrintFieldType.Money, "Statement"),
                Fam("Stmt.Credit", "إجمالي الدائن", "Total credit", PrintFieldType.Money, "Statement"),
                Fam("Stmt.Closing", "الرصيد الختامي", "Closing balance", PrintFieldType.Money, "Statement"),
                Fam("Stmt.ClosingSide", "طبيعة الرصيد", "Balance side", PrintFieldType.Text, "Statement"),
                Fam("Stmt.ClosingWords", "الرصيد كتابةً", "Balance in words", PrintFieldType.Text, "Statement"),
                Fam("Stmt.Age1", "0 - 30 يومًا", "0-30 days", PrintFieldType.Money, "Statement"),
                Fam("Stmt.Age2", "31 - 60 يومًا", "31-60 days", PrintFieldType.Money, "Statement"),
                Fam("Stmt.Age3", "61 - 90 يومًا", "61-90 days", PrintFieldType.Money, "Statement"),
                Fam("Stmt.Age4", "أكثر من 90 يومًا", "Over 90 days", PrintFieldType.Money, "Statement")
            };
            // This list becomes Core itself. For and Get read it on every call, and nothing here
            // rebuilds it.
            return l;
        }

        /// <summary>The fields a designer of a given family of a given edition can drag.</summary>
        public static List<PrintField> For(string family, string edition)
        {
            // Core fields belong to a document FAMILY, plus the core fields its family
            // definition names. An unknown family still matches nothing.
            var def = TplFamily.Def(family);
            // A missing definition is treated as naming no extra keys. A definition's CoreFields
            // let a family pull in fields whose own Families never list it. The Where below keeps
            // a field if either test passes, and ToList gives a fresh list, so the steps below
            // never change Core. An unknown family with no definition ends up with only those
            // edition fields that list it.
            var core = def?.CoreFields ?? new string[0];
            var fields = Core
                .Where(f => f.Families.Contains(family) || core.Contains(f.Key)).ToList();

            // Fiscal-only detail stays off paper when the family belongs to another edition.
            if (def != null && def.Edition != null && def.Edition != edition)
                return fields.Where(f => !FiscalOnly(f.Key)).ToList();

            // This point is reached when the family has no definition, when its definition names
            // no edition, or when it names the edition asked for. Only in those cases are the
            // edition's own fields added. A family tied to edition X and asked for edition Y
            // returns just the filtered core list, with no extras.
            var e = EditionRegistry.Get(edition);
            // An edition the registry does not return adds nothing, and the filtered core list
            // comes back unchanged. Edition fields are appended after the core ones and only when
            // they list this family. No check is made against keys already in the list.
            if (e != null)
                fields.AddRange(e.PrintFields().Where(f => f.Families.Contains(family)));
            // Each call builds a new list, so a caller may sort or trim it without touching Core
            // or the registry.
            return fields;
        }

        /// <summary>
        /// Core fields win over edition fields with the same key. A key found in neither gives
        /// null. The lookup ignores family and edition, so a key can resolve here while Exists
        /// reports false for a particular family.
        /// </summary>
        public static PrintField Get(string key)
            => Core.FirstOrDefault(f => f.Key == key)
               ?? EditionRegistry.PrintFields().FirstOrDefault(f => f.Key == key);

        // A stock-document amount — unit cost, cost amount, total cost.
        public static bool StockAmount(string key) =>
            key == "Stock.UnitCost" || key == "Stock.CostAmount" || key == "Stock.CostTotal";

        /// <summary>True when a design key still resolves for the given family and edition.</summary>
        public static bool Exists(string key, string family, string edition)
            => For(family, edition).Any(f => f.Key == key);

        /// <summary>
        /// Only these three keys are removed when a family belongs to another edition. Other fields
        /// built with fiscal: true, such as Tax.TreatmentNarration, stay in that case, so the
        /// Fiscal mark and this test are separate rules.
        /// </summary>
        public static bool FiscalOnly(string key) =>
            key == "Tax.QrPayload" || key == "Doc.KindTitle" || key == "Doc.KindTitleEn";
    }
}
