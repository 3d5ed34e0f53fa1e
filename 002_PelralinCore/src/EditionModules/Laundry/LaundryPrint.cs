/*
 * Defines the laundry slip print family: a lazily cached family definition with its lock rules,
 * core fields and palette, a sample generator, two gallery templates, block defaults and a
 * database filler. Sample and Fill both run the data through Strip, which drops price, money-total
 * and payment values so the ticket carries only quantities. Fill rebuilds the lines from the
 * laundry order first, then strips, then Values copies the order header, then the party name fills
 * in a blank customer. The gallery's receipt template is registered under the SalesDoc family
 * instead and keeps the money columns.
 */
namespace Pelralin.Core.EditionModules.Laundry;

using Pelralin.Core.Printing;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

/// <summary>
/// إيصال المغسلة
/// </summary>
public static class LaundryPrint
{
    /// <summary>
    /// Family id shared by Build, the ticket template and its gallery entry.
    /// </summary>
    public const string Family = "Slip.laundry";
    public const string RuleTicket = "N-TICKET", RuleDates = "N-LAUNDRY-DATES", RuleSlipLines = "N-SLIP-LINES";
    /// <summary>
    /// Register label prefix; the ticket and dates rules append a suffix to it, and the slip-lines
    /// rule uses it bare.
    /// </summary>
    private const string Reg = "قاعدة المنتج (المحور)";

    /// <summary>
    /// Cache for Def; Build runs on the first call and later calls return the same instance.
    /// </summary>
    static TplFamilyDef _def;
    public static TplFamilyDef Def() => _def ??= Build();

    /// <summary>
    /// Wires this class's Rules, Sample, Blocks and Fill into the definition, so the family's
    /// sample data, block defaults and filling all come from the methods below.
    /// </summary>
    static TplFamilyDef Build() => new()
    {
        Id = Family, Kind = "Slip", Edition = "laundry", DocTypes = ["SI"],
        Rules = Rules, Variants = ["short", "long60", "worst"], Sample = Sample,
        Papers = ["Roll80", "Roll58"], Palette = ["Logo", "Title", "Seller", "DocInfo", "Totals", "Notes", "FooterText"],
        CoreFields = Core, FieldGroups = ["Laundry.", "Doc.", "Line.", "Totals.", "Company."],
        BlockDefaults = Blocks, Fill = Fill,
    };

    static readonly string[] Core = ["Company.NameAr", "Company.NameEn", "Company.Address", "Company.Phone", "Company.Logo", "Doc.TypeTitle", "Doc.No", "Doc.IssueDate", "Doc.Cashier", "Line.Num", "Line.Description", "Line.ItemCell", "Line.Qty", "Totals.TotalQty", "Totals.LinesCount"];

    /// <summary>
    /// The first entry is reused from the shared non-fiscal rules; the three added rules are all
    /// "Always" and name the ticket number, both dates, and the line description or item cell
    /// together with the quantity.
    /// </summary>
    public static readonly List<LockRuleDef> Rules = [PrintRules.NonFiscal[0],
        new() { Id = RuleTicket, Register = Reg + " — رقم التذكرة", Condition = "Always", Need = [["Laundry.ReceiptNo"]] },
        new() { Id = RuleDates, Register = Reg + " — الاستلام والتسليم", Condition = "Always", Need = [["Laundry.ReceivedAt"], ["Laundry.DueAt"]] },
        new() { Id = RuleSlipLines, Register = Reg, Condition = "Always", Need = [["Line.Description", "Line.ItemCell"], ["Line.Qty"]] },
    ];

    /// <summary>عينة الإيصال</summary>
    public static PrintData Sample(string kind, string docType, string variant, bool phase2)
    {
        // Starts from a shared three-line slip sample, which may still contain prices and totals
        // until Strip runs.
        var d = PrintSamples.SlipBase(docType, variant, 3);
        // التذكرة بلا أسعار ولا إجماليات مالية: الإيصال طلب خدمة لا فاتورة
        var ticket = variant == "worst";
        Strip(d);
        var v = d.Values;
        v["Doc.TypeTitle"] = L.In(true, "lbl.laundryTicketTitle");
        v["Laundry.ReceiptNo"] = ticket ? "123456" : "42";
        v["Laundry.ReceivedAt"] = "2026-03-03 09:30";
        v["Laundry.DueAt"] = "2026-03-04 18:00";
        v["Laundry.Express"] = L.In(true, "lbl.laundryExpress");
        // Line.Qty survives Strip, so the piece count is the sum of the sample quantities; the
        // unboxing cast expects each quantity to be stored as a decimal.
        v["Laundry.Tags"] = d.Lines.Sum(r => (decimal)r["Line.Qty"]);
        v["Laundry.Customer"] = ticket ? "عبدالرحمن بن عبدالعزيز بن محمد الفلاني العميل الدائم للمغسلة" : "عميل";
        v["Laundry.Phone"] = "0550000101";
        // الوصف وخلية الإيصال = اسم القطعة + الخدمة
        foreach (var r in d.Lines) r["Line.Description"] = r["Line.ItemCell"] = (string)r["Line.Description"] + " — غسيل وكوي";
        return d;
    }

    /// <summary>الإيصال خالٍ من كل الخانات المالية: لو بقيت في الجزء الثابت أو جدول القيد ستُبنى على الأصفار وتظهر كطبع ضريبي تحت الاسم ذاته</summary>
    static void Strip(PrintData p)
    {
        // Keys are copied with ToList before removal because changing a dictionary while
        // enumerating its Keys throws.
        foreach (var r in p.Lines) foreach (var k in r.Keys.Where(x => x is "Line.GrossPrice" or "Line.Price" or "Line.Total" or "Line.Net" or "Line.VatAmount" or "Line.DiscountAmt").ToList()) r.Remove(k);
        // Every Totals. key goes except the quantity total and the line count, so the ticket can
        // still show counts; every Pay. key goes as well.
        foreach (var k in p.Values.Keys.Where(x => (x.StartsWith("Totals.", StringComparison.Ordinal) && x != "Totals.TotalQty" && x != "Totals.LinesCount") || x.StartsWith("Pay.", StringComparison.Ordinal)).ToList()) p.Values.Remove(k);
        // Clearing tenders removes the payment rows that the Pay. values described.
        p.Tenders.Clear();
    }

    #region الكتالوج

    /// <summary>
    /// The two entries differ in family: the claim ticket is in Slip.laundry, while the receipt is
    /// in SalesDoc with money fields and QR.
    /// </summary>
    public static IEnumerable<GalleryEntry> Gallery()
    {
        yield return new() { Key = "G-SL-01", NameAr = "تذكرة استلام المغسلة", NameEn = "Laundry claim ticket", Paper = "Roll80", Family = Family, Edition = "laundry", DescriptionAr = "تذكرة يأخذها العميل عند التسليم: رقم الإيصال كبير، العميل والجوال، موعد الاستلام والتسليم، القطع والخدمة — بلا أسعار وبلا QR.", Factory = Ticket };
        yield return new() { Key = "G-T80-L1", NameAr = "إيصال مغسلة", NameEn = "Laundry receipt", Paper = "Roll80", Family = "SalesDoc", Edition = "laundry", DescriptionAr = "الفاتورة الضريبية المبسطة مع رقم الإيصال وموعد التسليم وعدد القطع وQR.", Factory = Receipt };
    }

    /// <summary>تذكرة الاستلام: بلا أي خانة مالية</summary>
    static Tpl Ticket()
    {
        var t = PrintGallery.New("Roll80", "Ar", true);
        // Restricts the template to the SI document type, the same single type Build declares for
        // the family.
        t.Family = Family; t.Kinds.Clear(); t.DocTypes.Clear(); t.DocTypes.Add("SI");
        PrintGallery.Band(t, "rh", "ReportHeader", 600);

        // Header blocks are stacked downward at y 0, 100, 180 and 330 inside the 600-high header
        // band, so each block's top plus its height stays within the band.
        var seller = PrintGallery.El(t, "rh", "Block", "Seller", 0, 0, 720, 90);
        seller.Format = "Stack";
        seller.Style.Align = "Center";
        PrintGallery.Row(seller, "Company.NameAr", "", "", true, 100);
        PrintGallery.Row(seller, "Company.Phone", "الهاتف", "Phone", false, 0);

        var title = PrintGallery.El(t, "rh", "Block", "Title", 0, 100, 720, 70);
        title.Format = "Stack";
        title.Style = new TplStyle { Align = "Center", Border = 3 };
        PrintGallery.Row(title, "Doc.TypeTitle", "", "", true, 110);

        var number = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 180, 720, 140);
        number.Format = "Stack";
        number.Style = new TplStyle { Align = "Center", Border = 5 };
        number.CaptionAr = "رقم الإيصال";
        number.CaptionEn = "Ticket no.";
        // The receipt number gets its own bordered, centered block so it stands apart from the
        // customer details below.
        PrintGallery.Row(number, "Laundry.ReceiptNo", "", "", true, 280);

        var info = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 330, 720, 260);
        PrintGallery.Row(info, "Laundry.Customer", "العميل", "Customer", false, 0);
        PrintGallery.Row(info, "Laundry.Phone", "الجوال", "Mobile", false, 0);
        PrintGallery.Row(info, "Laundry.ReceivedAt", "استلمناها في", "Received", false, 0);
        PrintGallery.Row(info, "Laundry.DueAt", "موعد التسليم", "Ready at", true, 100);
        PrintGallery.Row(info, "Laundry.Express", "", "", true, 0);

        PrintGallery.Band(t, "ln", "Line", 80);
        var lines = PrintGallery.El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
        lines.Format = "rows";
        // Uses Line.ItemCell, which Fill builds as garment and service plus the line note on a
        // second line when one exists.
        PrintGallery.Col(lines, "Line.ItemCell", "القطعة والخدمة", "Garment / service", 0, true);
        PrintGallery.Col(lines, "Line.Qty", "العدد", "Qty", 120, true);

        PrintGallery.Band(t, "sm", "Summary", 200);
        var totals = PrintGallery.El(t, "sm", "Block", "Totals", 0, 10, 720, 70);
        totals.Format = "Pairs";
        totals.Style = new TplStyle { Border = 3 };
        // The only summary row is the piece count from Laundry.Tags; Fill sets Totals.TotalQty
        // from the line quantities, but this row does not use it.
        PrintGallery.Row(totals, "Laundry.Tags", "عدد القطع", "Pieces", true, 100);
        PrintGallery.Txt(t, "sm", 0, 100, 720, 60, "احتفظ بالتذكرة وأحضرها عند الاستلام", "Center");
        return t;
    }

    /// <summary>إيصال المغسلة: الفاتورة المبسطة كاملة الخانات المالية</summary>
    static Tpl Receipt()
    {
        var t = PrintGallery.New("Roll80", "Ar", true);
        PrintGallery.ThermalHead(t, true, false);

        // No header band is added here; the title and info blocks start at y 310 and 390, below
        // what ThermalHead lays out.
        var title = PrintGallery.El(t, "rh", "Block", "Title", 0, 310, 720, 70);
        title.Style = PrintGallery.Box(0, "#EAF2FB");
        title.Style.Align = "Center";
        title.Format = "Stack";
        PrintGallery.Row(title, "Doc.KindTitle", "", "", true, 105);

        var info = PrintGallery.El(t, "rh", "Block", "DocInfo", 0, 390, 720, 200);
        PrintGallery.Row(info, "Laundry.ReceiptNo", "رقم الإيصال", "Ticket no.", true, 110);
        PrintGallery.Row(info, "Laundry.DueAt", "موعد التسليم", "Ready at", true, 0);
        PrintGallery.Row(info, "Laundry.Express", "", "", false, 0);
        PrintGallery.Row(info, "Doc.No", "رقم المستند", "Document no.", false, 0);
        PrintGallery.Row(info, "Doc.IssueDate", "التاريخ", "Date", false, 0);
        PrintGallery.Row(info, "Doc.IssueTime", "الوقت", "Time", false, 0);
        PrintGallery.Row(info, "Doc.PayMode", "طريقة الدفع", "Payment", false, 0);
        PrintGallery.Row(info, "Doc.SupplyDate", "تاريخ التوريد", "Supply date", false, 0);
        PrintGallery.Row(info, "Doc.SourceNo", "رقم الفاتورة الأصلية", "Original invoice", false, 0);
        PrintGallery.Row(info, "Doc.SourceDate", "تاريخ الفاتورة الأصلية", "Original date", false, 0);
        PrintGallery.Row(info, "Doc.NoteReason", "سبب الإشعار", "Reason", false, 0);

        var buyer = PrintGallery.El(t, "rh", "Block", "Buyer", 0, 590, 720, 10);
        // The buyer block is shown only under the HasBuyer condition.
        buyer.VisibleWhen = "HasBuyer";
        PrintGallery.Row(buyer, "Party.Name", "العميل", "Customer", false, 0);
        PrintGallery.Row(buyer, "Party.VatNo", "الرقم الضريبي", "VAT No", false, 0);
        PrintGallery.Row(buyer, "Party.Address", "العنوان", "Address", false, 0);

        PrintGallery.Band(t, "ln", "Line", 80);
        var lines = PrintGallery.El(t, "ln", "Block", "LinesTable", 0, 0, 720, 80);
        lines.Format = "rows";
        PrintGallery.Col(lines, "Line.Description", "الصنف", "Item", 0, true);
        PrintGallery.Col(lines, "Line.Qty", "الكمية", "Qty", 90, true);
        // Unlike the ticket, this table keeps the price and total columns that Strip would remove
        // from the slip family's data.
        PrintGallery.Col(lines, "Line.GrossPrice", "السعر", "Price", 210, true);
        PrintGallery.Col(lines, "Line.Total", "الإجمالي", "Total", 230, true);

        PrintGallery.ThermalTail(t, true, "شكرًا لثقتكم");
        return t;
    }
    #endregion

    /// <summary>
    /// Resets a dropped block to laundry defaults by kind; any kind other than DocInfo, Totals and
    /// LinesTable is left unchanged.
    /// </summary>
    public static void Blocks(Tpl t, TplElement e)
    {
        switch (e.BlockKind)
        {
            case "DocInfo":
                TplParts.ResetRows(e);
                TplParts.AddRow(e, "Laundry.ReceiptNo", "رقم الإيصال", "Ticket no.", true);
                TplParts.AddRow(e, "Laundry.Customer", "العميل", "Customer", false);
                TplParts.AddRow(e, "Laundry.Phone", "الجوال", "Mobile", false);
                TplParts.AddRow(e, "Laundry.ReceivedAt", "استلمناها في", "Received", false);
                TplParts.AddRow(e, "Laundry.DueAt", "موعد التسليم", "Ready at", true);
                TplParts.AddRow(e, "Laundry.Express", "", "", false);
                break;
            // تذكرة المغسلة بلا أي خانات مالية: عدد القطع وحده إجمالي هذا المستند
            case "Totals":
                TplParts.ResetRows(e);
                TplParts.AddRow(e, "Laundry.Tags", "عدد القطع", "Pieces", true);
                break;
            case "LinesTable":
                e.Columns.Clear();
                e.Format = "rows";
                // The default table shows Line.Description, which Fill builds without the line
                // note; the gallery ticket uses Line.ItemCell to show the note.
                TplParts.AddColumn(e, "Line.Description", "القطعة والخدمة", "Garment / service", 0);
                TplParts.AddColumn(e, "Line.Qty", "العدد", "Qty", 120);
                break;
        }
    }

    public static void Fill(Db db, Document d, PrintData p)
    {
        // Set before anything else, so the title holds even when the document has no laundry
        // order.
        p.Values["Doc.TypeTitle"] = L.In(true, "lbl.laundryTicketTitle");
        // Only the first matching order is used when several rows reference the document.
        var ord = db.Query("SELECT Id FROM LaundryOrders WHERE DocumentId=?", r => Db.I(r, "Id"), d.Id);
        if (ord.Count > 0)
        {
            var lines = db.Query("SELECT l.Qty, l.LineNote, i.NameAr, s.NameAr AS SAr FROM (LaundryOrderLines l INNER JOIN Items i ON i.Id=l.ItemId) INNER JOIN LaundryServices s ON s.Id=l.ServiceId WHERE l.OrderId=? ORDER BY l.LineNum",
                r => new { Q = Db.D(r, "Qty"), N = Db.S(r, "LineNote"), G = Db.S(r, "NameAr"), Sv = Db.S(r, "SAr") }, ord[0]);
            // Existing lines are replaced only when an order exists; without one the incoming
            // lines stay and are only stripped.
            p.Lines.Clear();
            int n = 1;
            foreach (var r in lines)
            {
                var row = new Dictionary<string, object>(StringComparer.Ordinal);
                var desc = r.G + " — " + r.Sv;
                row["Line.Num"] = (decimal)n++;
                row["Line.Description"] = desc;
                // Example: garment "Shirt", service "Ironing", note " light starch " gives
                // Description "Shirt — Ironing", ItemCell "Shirt — Ironing\nlight starch" and Note
                // "light starch"; a blank note adds nothing.
                row["Line.ItemCell"] = desc + (string.IsNullOrWhiteSpace(r.N) ? "" : "\n" + r.N.Trim());
                row["Line.Qty"] = r.Q;
                row["Line.Note"] = (r.N ?? "").Trim();
                p.Lines.Add(row);
            }
            // These two totals are exactly the ones Strip keeps, so they reach the printed slip.
            p.Values["Totals.TotalQty"] = lines.Sum(x => x.Q);
            p.Values["Totals.LinesCount"] = (decimal)lines.Count;
        }
        // Strip runs after the lines are rebuilt and before Values, so header values from the
        // order are not removed.
        Strip(p);
        Values(db, d, p.Values);
        // اسم العميل من طرف الفاتورة إن خلا الطلب منه
        if (p.Values.ContainsKey("Laundry.Customer") && Convert.ToString(p.Values["Laundry.Customer"]) == "" && p.Values.ContainsKey("Party.Name")) p.Values["Laundry.Customer"] = p.Values["Party.Name"];
    }

    /// <summary>خانات الإيصال من طلب المغسلة المرتبط بالمستند</summary>
    internal static void Values(Db db, Document d, IDictionary<string, object> v)
    {
        // Unsaved documents with id zero or less have no order to look up, and the values are left
        // as they are.
        if (d.Id <= 0) return;
        var o = db.Query("SELECT TicketNo, CustomerName, Phone, ReceivedAt, PromisedAt, IsExpress, Pieces FROM LaundryOrders WHERE DocumentId=?",
            r => new { T = Db.I(r, "TicketNo"), C = Db.S(r, "CustomerName"), Ph = Db.S(r, "Phone"), R = Db.T(r, "ReceivedAt"), P = Db.T(r, "PromisedAt"), X = Db.B(r, "IsExpress"), N = Db.I(r, "Pieces") }, d.Id);
        if (o.Count == 0) return;
        var x = o[0];
        // Example: ticket number 42 becomes "42" whatever the current culture.
        v["Laundry.ReceiptNo"] = x.T.ToString(CultureInfo.InvariantCulture);
        // Both times use the invariant "yyyy-MM-dd HH:mm" pattern, matching the sample strings.
        v["Laundry.ReceivedAt"] = x.R.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        v["Laundry.DueAt"] = x.P.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // The piece count comes from the order's stored Pieces column, so it can differ from the
        // summed line quantities in Totals.TotalQty.
        v["Laundry.Tags"] = (decimal)x.N;
        // Express is only written when the flag is set; otherwise any existing value is kept.
        if (x.X) v["Laundry.Express"] = L.In(true, "lbl.laundryExpress");
        // A missing name becomes an empty string, which is the case Fill's party-name fallback
        // checks for.
        v["Laundry.Customer"] = x.C ?? "";
        v["Laundry.Phone"] = x.Ph ?? "";
    }
}
