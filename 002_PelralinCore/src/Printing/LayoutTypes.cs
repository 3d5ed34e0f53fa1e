/*
 * Holds the types that the print layout shares. TextSize carries measured size, and FakeMeasurer
 * computes it from fixed per-character widths. The Dl* classes and DisplayList hold placed items,
 * frames, columns and page geometry. FiscalPrintFacts works out a document's title, QR state and
 * must-print element ids from the document, its issued invoice and the tax setting.
 * FiscalPrintFacts.For fills its properties in a fixed order: Issued, IsNote, Standard, then
 * TitleKey and Qr (which read them), then IsFiscal, and last Forced, which reads Qr, IsNote and
 * Standard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Dynamic;
using System.Xml.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
public struct TextSize
{
    public TextSize(int w, int h, int lines)
    {
        W = w;
        H = h;
        Lines = lines;
    }
    public int W;
    public int H;
    /// <summary>
    /// Number of wrapped lines; H is this count times the line height.
    /// </summary>
    public int Lines;
}
/// <summary>Metrics deterministic enough to test placement and breaking without a GDI surface.</summary>
public sealed class FakeMeasurer : IPrintMeasurer
{
    public FakeMeasurer()
    {
    }
    /// <summary>
    /// Font names that FontExists reports as absent, compared without regard to case.
    /// </summary>
    public readonly HashSet<string> Missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public static int Advance(int size, bool bold)
    {
        // Advance per character: for size 100 it is round(19) = 19, or round(20.5) = 20 when bold,
        // and never below 1.
        return Math.Max(1, (int)Math.Round(size * (bold ? 0.205 : 0.19)));
    }
    public static int LineH(int size)
    {
        // Line height: for size 100 it is round(42) = 42, never below 1.
        return Math.Max(1, (int)Math.Round(size * 0.42));
    }
    public TextSize Measure(string text, string font, int size, bool bold, int maxWidth)
    {
        text = text ?? "";
        int advance = Advance(size, bold);
        int lineH = LineH(size);
        int lines = 0;
        int widest = 0;
        foreach (string para in text.Replace("\r", "").Split('\n'))
        {
            // With no width limit, each paragraph is one line as wide as its character count times
            // the advance.
            if (maxWidth <= 0)
            {
                lines++;
                widest = Math.Max(widest, para.Length * advance);
                continue;
            }
            // Wrapping counts characters, not pixels. For size 100 and maxWidth 100, perLine = 100
            // / 19 = 5.
            int perLine = Math.Max(1, maxWidth / advance);
            int used = 0;
            int count = 1;
            foreach (string word in para.Split(' '))
            {
                int len = word.Length;
                // A word longer than a line is cut into perLine chunks, each on a new line. For
                // len 12 and perLine 5 this adds two lines and leaves 2 characters.
                while (len > perLine)
                {
                    // A partly filled line is closed first, so the chunks start on a fresh line.
                    if (used > 0)
                    {
                        count++;
                        used = 0;
                    }
                    len -= perLine;
                    count++;
                }
                int next = used == 0 ? len : used + 1 + len;
                if (next > perLine)
                {
                    count++;
                    used = len;
                }
                else
                {
                    used = next;
                }
                // Width is capped at perLine, so the widest width never passes maxWidth rounded
                // down to whole characters; "abc defgh" gives 5 * 19 = 95.
                widest = Math.Max(widest, Math.Min(perLine, used) * advance);
            }
            lines += count;
        }
        // Gives a minimum of one line, so H is never zero.
        if (lines == 0) lines = 1;
        return new TextSize(widest, lines * lineH, lines);
    }
    public bool FontExists(string font)
    {
        return !Missing.Contains(font ?? "");
    }
}
public sealed class DlItem
{
    public DlKind Kind;
    public string Text = "";
    public string Font = "Segoe UI";
    public int Size = 90;
    public bool Rtl = true;
    public string Align = "Start";
    public int X;
    public int Y;
    public int W;
    public int H;
    public string Color = "#000000";
    public string Fill = "";
    public int Z;
    public string Binding = "";
    public string[] Rules = new string[0];
    public bool Bold;
    public bool Wrap;
    public string ElementId = "";
    public int Stroke;
    public string Payload = "";
    public string Caption = "";
    public bool Money;
    public bool Clipped;
    public bool Renderer;
    public bool Overlaps(DlItem o)
    {
        // Strict comparisons mean that boxes which only touch do not overlap: X 0, W 10 against X
        // 10 gives 10 < 10, which is false.
        return X < o.X + o.W && o.X < X + W && Y < o.Y + o.H && o.Y < Y + H;
    }
}
public sealed class DlPage
{
    public readonly List<DlItem> Items = new List<DlItem>();
}
public sealed class DlFrame
{
    public int Page;
    public int X;
    public int Y;
    public int W;
    public int H;
    public bool Hidden;
    public string ElementId = "";
}
public sealed class DlColumn
{
    public int Page;
    public int X;
    public int Y;
    public int W;
    public int H;
    public string ElementId = "";
    public string Binding = "";
}
/// <summary>
/// The exact product of the pipeline: pages, every glyph, every bit of ink. Printing walks
/// this list and the on-screen proof walks this same list, so what is measured is what a user
/// gets.
/// 
/// X grows rightwards from the left edge of the printable area; nothing here knows whether the
/// printer is left- or right-handed.
/// </summary>
public sealed class DisplayList
{
    public readonly List<DlPage> Pages = new List<DlPage>();
    public readonly List<string> Problems = new List<string>();
    public readonly List<DlFrame> Frames = new List<DlFrame>();
    public readonly List<DlColumn> Columns = new List<DlColumn>();
    public int PageW;
    public int PageH;
    public bool Roll;
    public int MarginT;
    public int MarginR;
    public int MarginB;
    public int MarginL;
    /// <summary>
    /// Enumerated again over every page each time it is read, so items added later are included.
    /// </summary>
    public IEnumerable<DlItem> All { get { return Pages.SelectMany((DlPage p) => p.Items); } }
    public bool AnyClipped { get { return All.Any((DlItem i) => i.Clipped); } }
}
/// <summary>The inputs every print path derives document nature and QR state from.</summary>
public sealed class FiscalPrintFacts
{
    public Document Doc { get; private set; }
    public bool TaxOn { get; private set; }
    public IssuedInvoice Issued { get; private set; }
    public bool IsIssuedType { get; private set; }
    public bool IsFiscal { get; private set; }
    public bool IsNote { get; private set; }
    public bool Standard { get; private set; }
    public string TitleKey { get; private set; }
    /// <summary>
    /// Gives a payload only in the Code state with an issued invoice, and null for Hold, Pending,
    /// Legacy or None.
    /// </summary>
    public string QrPayload { get { return Qr == QrState.Code && Issued != null ? Issued.QrPayload : null; } }
    public QrState Qr { get; private set; }
    public bool ForceSeller { get; private set; }
    public bool ForceBuyer { get; private set; }
    public bool ForceRateColumn { get; private set; }
    public bool ForceDiscountColumn { get; private set; }
    public bool ForceItemQtyPrice { get; private set; }
    public bool ForceLineVat { get; private set; }
    public bool TaxableRow { get; private set; }
    /// <summary>Element ids whose mandatory content must never be dropped by pagination or read slot.</summary>
    public HashSet<string> Required { get; private set; }
    /// <summary>Localized title; <c>null</c> for ordinary commercial documents.</summary>
    public string Title(bool ar)
    {
        return TitleKey != null ? L.In(ar, TitleKey) : null;
    }
    /// <summary>The placeholder printed where the QR belongs (may be <c>null</c>).</summary>
    public string HoldText(bool ar)
    {
        // Null unless the QR state is Hold; the hold text comes from the same
        // TaxInvoiceService.Phase2Hold call that QrOf uses to choose Hold.
        return Qr == QrState.Hold ? TaxInvoiceService.Phase2Hold(Issued, ar) : null;
    }
    public static FiscalPrintFacts For(Db db, Document d, Party party, bool showQr)
    {
        FiscalPrintFacts f = new FiscalPrintFacts { Doc = d, Required = new HashSet<string>() };
        f.TaxOn = TaxInvoiceService.Enabled(db);
        f.IsIssuedType = TaxInvoiceService.IsIssuedType(d.DocType);
        // Draft documents ("D") and unsaved ones (Id 0 or less) never look up an issued invoice.
        if (f.IsIssuedType && d.Id > 0 && d.Status != "D")
            f.Issued = TaxInvoiceService.Get(db, d.Id);
        // A sales note counts as a note only once it is issued or tax invoicing is enabled.
        f.IsNote = DocumentService.IsSalesNote(d.DocType) && (f.Issued != null || f.TaxOn);
        // Standard comes from the issued invoice's kind when there is one. Otherwise an SI with a
        // party is standard if the party has a VAT number or is flagged as a tax customer. Other
        // issued types ask PrintTemplateService.
        if (f.Issued != null)
            f.Standard = f.Issued.Kind == "standard";
        else if (d.DocType == "SI" && party != null)
            f.Standard = !string.IsNullOrWhiteSpace(party.VatNo) || party.IsTaxCustomer;
        else if (f.IsIssuedType)
            f.Standard = PrintTemplateService.StandardKind(db, d, null);
        f.TitleKey = TitleKeyOf(f, d);
        f.Qr = QrOf(f, d, showQr);
        f.IsFiscal = f.IsIssuedType && d.Type.HasVat && (f.Issued != null || f.TaxOn);
        // The must-print rules apply only to fiscal documents, that is issued types whose document
        // type carries VAT and which are issued or have tax enabled.
        if (f.IsFiscal) Forced(f, d);
        return f;
    }
    private static string TitleKeyOf(FiscalPrintFacts f, Document d)
    {
        // An SR note is titled as a credit note; any other sales note is titled as a debit note.
        if (f.IsNote) return d.DocType == "SR" ? "doc.creditNote" : "doc.debitNote";
        if (d.DocType == "SI")
        {
            // With no issued invoice and tax off, an SI keeps a plain commercial title instead of
            // a tax title.
            if (f.Issued == null && !f.TaxOn) return d.IsAdvance ? "mnu.advanceInvoice" : "doc.invoice";
            if (d.IsAdvance) return f.Standard ? "doc.advanceInvoice" : "doc.advanceSimplified";
            return f.Standard ? "doc.taxInvoice" : "doc.simplifiedTaxInvoice";
        }
        if (d.DocType == "QT") return "doc.quotation";
        return null;
    }
    private static QrState QrOf(FiscalPrintFacts f, Document d, bool showQr)
    {
        // Turning off showQr hides the QR only for SI; other issued types still go on to the
        // checks below.
        if (!f.IsIssuedType || (!showQr && d.DocType == "SI")) return QrState.None;
        if (f.Issued != null)
            return TaxInvoiceService.Phase2Hold(f.Issued, true) == null ? QrState.Code : QrState.Hold;
        if (!f.TaxOn) return QrState.None;
        if (d.DocType != "SI") return d.Status == "D" ? QrState.Pending : QrState.None;
        // Without an issued record, a draft shows Pending; a saved SI shows Legacy, and other
        // saved types show nothing.
        return d.Status == "D" ? QrState.Pending : QrState.Legacy;
    }
    private static void Forced(FiscalPrintFacts f, Document d)
    {
        HashSet<string> req = f.Required;
        foreach (string id in new[] { "L-TITLE", "L-NO", "L-DATE", "L-SELLER-NAME", "L-SELLER-ADDR", "L-SELLER-VAT", "L-LINE-DESC", "L-LINE-QTY", "L-LINE-PRICE", "L-GROSS" })
            req.Add(id);
        if (f.Qr != QrState.None) req.Add("L-QR");
        if (f.IsNote)
        {
            req.Add("L-REF");
            req.Add("L-REASON");
        }
        // The advance element is required whenever any prepaid amount is set, positive or
        // negative.
        if (d.Prepaid != 0m) req.Add("L-ADVANCE");
        f.ForceSeller = true;
        f.ForceItemQtyPrice = true;
        if (f.Standard)
        {
            f.ForceBuyer = true;
            // The rate column can be left off only if every line is standard-rated (category null
            // or "S") and all lines share one VAT rate.
            bool singleStandardRate = d.Lines.All(l => l.TaxCategory == null || l.TaxCategory == "S")
                && d.Lines.Select(l => l.VatRate).Distinct().Count() <= 1;
            f.ForceRateColumn = !singleStandardRate;
            f.ForceDiscountColumn = d.Lines.Any(l => l.DiscountAmt != 0m);
            f.ForceLineVat = true;
            f.TaxableRow = true;
            foreach (string id in new[] { "L-BUYER-NAME", "L-BUYER-ADDR", "L-RATE", "L-LINE-VAT", "L-TAXABLE", "L-VAT-TOTAL" })
                req.Add(id);
            if (f.ForceDiscountColumn) req.Add("L-LINE-DISC");
            if (TaxInvoiceService.TaxTreatmentNarration(d, true) != null) req.Add("L-TREATMENT");
            BuyerSnapshot buyer = f.Issued != null ? f.Issued.Buyer : null;
            // The buyer VAT element is required only when the issued invoice's buyer snapshot
            // holds a VAT number.
            if (buyer != null && !string.IsNullOrWhiteSpace(buyer.VatNo)) req.Add("L-BUYER-VAT");
        }
        else
        {
            req.Add("L-VAT-TOTAL|L-INCL");
        }
    }
}
public sealed class LayoutOptions
{
    public int CopyNo;
    public bool ReserveMarker;
    public bool Preview;
}
}
