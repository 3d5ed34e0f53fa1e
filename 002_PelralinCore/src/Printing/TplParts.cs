/*
 * Builds unsaved template elements for the designer and fills them with default rows and columns.
 * Block starts from per-kind defaults for size, border, format, rows and columns, then calls the
 * template family's BlockDefaults hook, which can rewrite the element; FrameBlocks,
 * PurchaseBlocks, VoucherBlocks, JournalBlocks and StockBlocks have that hook's (Tpl, TplElement)
 * shape. For non-fiscal families, Block then drops rows whose binding PrintCatalogue does not know
 * for the family and edition. Rows and columns take their Order from the current count, so adding
 * through R, AddRow or AddColumn numbers them 1, 2, 3 in call order. Roll templates are pinned to
 * x 0 and narrowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing {
/// <summary>
/// Building blocks for the template designer: Block and Single elements with their
/// default rows and columns, plus per-family block defaults (report frame, purchase,
/// voucher, journal, stock). Fragments are built and returned unsaved.
/// </summary>
public static class TplParts
{
    /// <summary>
    /// Order is the row count plus one, read before the add: on an element holding two rows the new
    /// row gets Order 3, and after Rows.Clear numbering restarts at 1.
    /// </summary>
    private static TplRow R(TplElement e, string b, string ar, string en, bool bold = false)
    {
        var r = new TplRow { Binding = b, CaptionAr = ar, CaptionEn = en, Bold = bold, Order = e.Rows.Count + 1 };
        e.Rows.Add(r);
        return r;
    }

    // -- Blocks -----------------------------------------------------------

    public static TplElement Block(Tpl t, string kind, string band, int x, int y)
    {
        // The fiscal flag picks the Title and Totals rows, decides whether Payment gets rows, and
        // exempts the element from the catalogue filter further down.
        bool f = TplFamily.Fiscal(t.Family);
        // Defaults shared by every kind: width 720 on a roll and 900 otherwise, height 200, border
        // 0 on a roll and 3 otherwise; the cases below override these per kind.
        var e = new TplElement { BandId = band, Type = "Block", BlockKind = kind, X = x, Y = y,
            W = t.Roll ? 720 : 900, H = 200, Style = new TplStyle { Border = t.Roll ? 0 : 3 } };
        switch (kind)
        {
            case "Logo": e.W = 350; e.H = 220; e.Style.Border = 0; break;
            case "Title":
                e.Format = "Stack"; e.Style.Align = "Center"; e.H = 110;
                // Fiscal titles get two plain rows, the kind title and its English form; other
                // families get one bold type-title row.
                if (f) { R(e, "Doc.KindTitle", "", ""); R(e, "Doc.KindTitleEn", "", ""); }
                else R(e, "Doc.TypeTitle", "", "", true);
                break;
            case "Seller":
                R(e, "Company.NameAr", "", "", true); R(e, "Company.Address", "العنوان", "Address");
                R(e, "Company.VatNo", "الرقم الضريبي", "VAT No"); R(e, "Company.CrNo", "السجل التجاري", "CR No");
                R(e, "Company.Phone", "الهاتف", "Phone"); break;
            case "Buyer":
                e.VisibleWhen = "HasBuyer";
                R(e, "Party.Name", "العميل", "Customer", true);
                R(e, "Party.Address", "العنوان", "Address");
                R(e, "Party.VatNo", "الرقم الضريبي", "VAT No");
                R(e, "Party.Phone", "الهاتف", "Phone"); break;
            case "DocInfo":
                R(e, "Doc.No", "الرقم", "No");
                R(e, "Doc.IssueDate", "التاريخ", "Date");
                R(e, "Doc.PayMode", "طريقة الدفع", "Payment"); break;
            case "Totals":
                e.Format = "Pairs";
                // Both variants end with a bold total including VAT; fiscal totals open with the
                // taxable amount by rate, the others with the subtotal.
                if (f) { R(e, "Totals.TaxableByRate", "الإجمالي الخاضع للضريبة", "Taxable amount");
                    R(e, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT");
                    R(e, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true); }
                else { R(e, "Totals.SubTotal", "الإجمالي قبل الضريبة", "Subtotal");
                    R(e, "Totals.VatTotal", "ضريبة القيمة المضافة", "VAT");
                    R(e, "Totals.Total", "الإجمالي شامل ضريبة القيمة المضافة", "Total incl. VAT", true); }
                break;
            case "Payment":
                e.Format = "Pairs";
                // A non-fiscal Payment block is returned with no rows.
                if (f) { R(e, "Pay.Tenders", "", ""); R(e, "Pay.Total", "المبلغ المدفوع", "Total paid"); }
                break;
            // QR draws from the element's own Binding rather than from rows, so it gets no rows.
            case "QR": e.W = 320; e.H = 320; e.Style.Border = 0; e.Binding = "Tax.QrPayload"; break;
            case "AmountWords": e.H = 90; R(e, "Totals.AmountWordsAr", "المبلغ كتابةً", "In words"); break;
            case "TaxTreatment": e.H = 60; e.Style.Border = 0; R(e, "Tax.TreatmentNarration", "", ""); break;
            case "TaxSummary": e.CaptionAr = "ملخص الضريبة"; e.CaptionEn = "VAT summary"; break;
            case "Legend": e.H = 60; e.Style.Border = 0; R(e, "Tax.CodeLegend", "", ""); break;
            case "Notes": e.H = 60; e.Style.Border = 0; R(e, "Doc.Notes", "ملاحظات", "Notes"); break;
            case "Terms": e.CaptionAr = "الشروط والأحكام"; e.CaptionEn = "Terms"; e.Text = ""; break;
            case "FooterText": e.H = 60; e.Style.Border = 0; e.Text = "شكرًا لتعاملكم معنا"; e.Style.Align = "Center"; break;
            // Four line columns in fixed order; Description is the only one given width 0.
            case "LinesTable":
                e.Format = "grid";
                e.W = t.Roll ? 720 : 1900; e.H = 100;
                e.Columns.Add(new TplColumn { Binding = "Line.Description", CaptionAr = "الصنف", CaptionEn = "Item", Width = 0, Order = 1 });
                e.Columns.Add(new TplColumn { Binding = "Line.Qty", CaptionAr = "الكمية", CaptionEn = "Qty", Width = 140, Order = 2 });
                e.Columns.Add(new TplColumn { Binding = "Line.Price", CaptionAr = "سعر الوحدة", CaptionEn = "Unit price", Width = 200, Order = 3 });
                e.Columns.Add(new TplColumn { Binding = "Line.Total", CaptionAr = "الإجمالي", CaptionEn = "Total", Width = 220, Order = 4 });
                break;
        }
        // The family hook runs after the kind defaults so it can clear and replace them, and
        // before the filter, so rows it adds are checked against the catalogue too.
        var fam = TplFamily.Def(t.Family);
        if (fam != null && fam.BlockDefaults != null) fam.BlockDefaults(t, e);
        // When the family is unknown or names no edition, the current edition's Id is used for the
        // catalogue lookup.
        string edition = fam != null && fam.Edition != null ? fam.Edition : Pelralin.Core.Services.Editions.Current.Id;
        // Remaining rows keep their Order: if Seller's CR row (Order 4) is removed, the rows left
        // are numbered 1, 2, 3, 5.
        if (!f) e.Rows.RemoveAll(r => !PrintCatalogue.Exists(r.Binding, t.Family, edition));
        // This runs after the hook, so no hook can leave a roll element wider than 720; a
        // 1900-wide table becomes 720, a 350-wide logo stays 350.
        if (t.Roll) { e.X = 0; e.W = Math.Min(e.W, 720); }
        return e;
    }

    /// <summary>
    /// After this, the next AddRow gets Order 1.
    /// </summary>
    public static void ResetRows(TplElement e) { e.Rows.Clear(); }

    public static TplRow AddRow(TplElement e, string binding, string ar, string en, bool bold = false)
    {
        return R(e, binding, ar, en, bold);
    }

    /// <summary>
    /// Column Order follows the same count-plus-one rule as rows.
    /// </summary>
    public static void AddColumn(TplElement e, string binding, string ar, string en, int width)
    {
        e.Columns.Add(new TplColumn { Binding = binding, CaptionAr = ar, CaptionEn = en, Width = width,
            Order = e.Columns.Count + 1 });
    }

    // -- Report frame ------------------------------------------------------

    public static void FrameBlocks(Tpl t, TplElement e)
    {
        // Report frames swap the document bindings for report and statement bindings. Each listed
        // kind except Buyer clears its defaults first so the Order restarts at 1; kinds not listed
        // keep what Block gave them.
        switch (e.BlockKind)
        {
            case "Title":
                e.Rows.Clear(); R(e, "Report.Title", "", "", true); R(e, "Report.Subtitle", "", ""); break;
            case "DocInfo":
                e.Rows.Clear(); R(e, "Report.PrintedBy", "طُبع بواسطة", "Printed by"); R(e, "Report.PrintedAt", "تاريخ الطباعة", "Printed at");
                R(e, "Report.RowCount", "عدد السطور", "Rows"); break;
            case "Notes": e.Rows.Clear(); R(e, "Report.FooterText", "", ""); break;
            // Buyer keeps its default rows; only the visibility condition is set.
            case "Buyer": e.VisibleWhen = "HasBuyer"; break;
            case "Totals":
                e.Rows.Clear(); R(e, "Stmt.Opening", "الرصيد الافتتاحي", "Opening");
                R(e, "Stmt.Debit", "إجمالي المدين", "Debit");
                R(e, "Stmt.Credit", "إجمالي الدائن", "Credit");
                R(e, "Stmt.Closing", "الرصيد الختامي", "Closing", true); break;
            case "AmountWords":
                e.Rows.Clear(); R(e, "Stmt.ClosingWords", "الرصيد كتابةً", "In words"); break;
            case "LinesTable":
                // The four line columns become one Report.Columns column, and the format gains
                // zebra.
                e.Columns.Clear();
                e.Format = "grid;zebra";
                e.Columns.Add(new TplColumn { Binding = "Report.Columns", CaptionAr = "جدول التقرير", CaptionEn = "Report table", Width = 0, Order = 1 });
                break;
        }
    }

    public static void PurchaseBlocks(Tpl t, TplElement e)
    {
        // Only the Buyer block changes. The element caption is always set, and the Party.Name row
        // caption only if that row exists on the element.
        if (e.BlockKind != "Buyer") return;
        e.CaptionAr = "المورد"; e.CaptionEn = "Supplier";
        var r = e.Rows.FirstOrDefault(x => x.Binding == "Party.Name");
        if (r != null) { r.CaptionAr = "المورد"; r.CaptionEn = "Supplier"; }
    }

    public static void VoucherBlocks(Tpl t, TplElement e)
    {
        switch (e.BlockKind)
        {
            case "Buyer":
                // Vouchers show the party block unconditionally, in place of the HasBuyer
                // condition Block sets.
                e.Rows.Clear(); e.VisibleWhen = "Always";
                R(e, "Voucher.Party", "استلمنا من / صرفنا إلى", "Received from / paid to", true);
                R(e, "Voucher.CashBank", "الصندوق / البنك", "Cash / bank");
                R(e, "Voucher.ChequeNo", "رقم الشيك", "Cheque no.");
                R(e, "Voucher.ChequeBank", "على بنك", "Bank");
                R(e, "Voucher.ChequeDue", "تاريخ الاستحقاق", "Due"); break;
            case "Totals":
                e.Rows.Clear(); R(e, "Totals.Total", "المبلغ", "Amount", true); break;
            case "LinesTable":
                // Voucher and journal tables share the same account columns.
                AccountColumns(e); break;
        }
    }

    public static void JournalBlocks(Tpl t, TplElement e)
    {
        // Journal totals become two bold rows, debit and credit totals, in place of the default
        // totals rows.
        if (e.BlockKind == "Totals")
        {
            e.Rows.Clear(); R(e, "Totals.DebitTotal", "إجمالي المدين", "Total debit", true);
            R(e, "Totals.CreditTotal", "إجمالي الدائن", "Total credit", true);
        }
        else if (e.BlockKind == "LinesTable") AccountColumns(e);
    }

    public static void StockBlocks(Tpl t, TplElement e)
    {
        if (e.BlockKind == "Totals")
        {
            e.Rows.Clear(); R(e, "Totals.TotalQty", "إجمالي الكمية", "Total qty", true);
            R(e, "Totals.LinesCount", "عدد الأصناف", "Lines");
        }
        else if (e.BlockKind == "LinesTable")
        {
            // Clearing first makes the stock columns run Order 1 to 4, with Description the one at
            // width 0.
            e.Columns.Clear();
            AddColumn(e, "Line.Code", "الكود", "Code", 200);
            AddColumn(e, "Line.Description", "الصنف", "Item", 0);
            AddColumn(e, "Line.Unit", "الوحدة", "Unit", 150);
            AddColumn(e, "Line.Qty", "الكمية", "Qty", 180);
        }
    }

    /// <summary>Journal-entry / voucher account columns: account code, account name,
    /// memo, and debit and credit as separate columns.</summary>
    private static void AccountColumns(TplElement e)
    {
        // Clearing first means a repeated call yields the same five columns, Order 1 to 5.
        e.Columns.Clear();
        AddColumn(e, "Line.AccountCode", "رقم الحساب", "Account no.", 220);
        AddColumn(e, "Line.AccountName", "الحساب", "Account", 0);
        AddColumn(e, "Line.Memo", "البيان", "Description", 0);
        AddColumn(e, "Line.Debit", "مدين", "Debit", 230);
        AddColumn(e, "Line.Credit", "دائن", "Credit", 230);
    }

    // -- Single ------------------------------------------------------------

    public static TplElement Single(Tpl t, string type, string band, int x, int y, string binding)
    {
        // Every type starts at 500 by 60; a null binding is stored as an empty string.
        var e = new TplElement { BandId = band, Type = type, X = x, Y = y, W = 500, H = 60, Binding = binding ?? "" };
        switch (type)
        {
            case "Text": e.Text = "نص"; e.W = 400; break;
            // Line is drawn with height 0 and border 3.
            case "Line": e.W = 600; e.H = 0; e.Style.Border = 3; break;
            case "Box": e.W = 600; e.H = 300; e.Style.Border = 3; break;
            // Image, Barcode and QR replace whatever binding was passed in with their own fixed
            // binding.
            case "Image": e.Binding = "Company.Logo"; e.W = 350; e.H = 220; break;
            case "Barcode": e.Binding = "Doc.No"; e.W = 450; e.H = 120; e.Format = "text"; break;
            case "QR": e.Binding = "Tax.QrPayload"; e.W = 320; e.H = 320; break;
            case "PageNumber": e.W = 400; e.Style.Align = "Center"; break;
            case "Field":
                // Field looks up the binding in the catalogue and the print rules to pick its
                // captions.
                var f = PrintCatalogue.Get(binding);
                bool fi = TplFamily.Fiscal(t.Family);
                // fiscal templates take the first non-empty caption from the print rules
                var caps = PrintRules.CaptionsOf(binding);
                // Fiscal templates with print-rule captions take the first non-empty one, or "" if
                // none. Otherwise Doc.No gets a quote-specific caption in the Quote family and the
                // plain number caption elsewhere, Party.Name gets the supplier caption in
                // PurchaseDoc, and any other binding takes the catalogue caption, or "" if it has
                // none.
                e.CaptionAr = (fi && caps != null)
                    ? caps.FirstOrDefault(c => c.Length > 0) ?? ""
                    : (binding == "Doc.No" ? (t.Family == "Quote" ? "رقم العرض" : "الرقم")
                        : (binding == "Party.Name" && t.Family == "PurchaseDoc" ? "المورد" : (f != null ? f.CaptionAr : "")));
                // The English caption is "No" only for Doc.No on a non-fiscal template; otherwise
                // it comes from the catalogue, which for fiscal Doc.No may differ from the Arabic
                // print-rule caption.
                e.CaptionEn = binding == "Doc.No" && !fi ? "No" : (f != null ? f.CaptionEn : "");
                break;
        }
        // Unlike Block, this sets the width to 720 even when it was narrower (a 400-wide Text
        // becomes 720); QR and Image keep their own sizes.
        if (t.Roll) { e.X = 0; if (type != "QR" && type != "Image") e.W = 720; }
        return e;
    }
}
}
