/*
 * Builds a UBL 2.1 invoice XML string from an in-memory tax document, and checks that document for
 * data the output needs. UblDoc holds the header, parties, lines and deducted prepayments, and
 * derives the totals from them. UblWriter.Build walks that document in a fixed element order,
 * appending text straight into a StringBuilder and delegating each party block to Party. Problems
 * returns user-facing Arabic messages for missing or malformed data, using the ZatcaIds helpers
 * for digit, VAT-number and country checks. Build does not call Problems itself, so a caller fills
 * UblDoc, calls Problems, and issues the document only when the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// نموذج المستند الموحّد للفواتير والإشعارات الضريبية وفواتير الدفعات المقدمة.
    /// </summary>
    public sealed class UblDoc
    {
        /// <summary>
        /// Type codes are written into InvoiceTypeCode, and Build also writes TypePrepayment as the
        /// DocumentTypeCode of each deducted prepayment line.
        /// </summary>
        public const string TypeInvoice = "388";
        public const string TypeCredit = "381";
        public const string TypeDebit = "383";
        public const string TypePrepayment = "386";

        /// <summary>
        /// Only TypeCredit and TypeDebit make IsNote true. That switches on BillingReference and
        /// the reason note in Build, and the two note checks in Problems.
        /// </summary>
        public string TypeCode = TypeInvoice;
        public bool Simplified;                         // InvoiceTypeCode name="0100000" (ضريبي) / "0200000" (مبسط)
        public string Id = "";
        public string Uuid = "";
        /// <summary>
        /// Formatted as is with invariant yyyy-MM-dd and HH:mm:ss, with no time-zone conversion. It
        /// also becomes the delivery date when SupplyDate is null.
        /// </summary>
        public DateTime IssueLocal;
        public long Icv;
        /// <summary>
        /// Appended raw, without E escaping, inside the PIH attachment, so it must already be
        /// XML-safe text.
        /// </summary>
        public string Pih = "";
        public UblParty Seller = new UblParty();
        public UblParty Buyer;                          // إلزامي في الضريبي، وقد يكون null في المبسط
        public List<UblLine> Lines = new List<UblLine>();
        /// <summary>
        /// Build splits this on commas and writes one PaymentMeans element per code, so "10,48"
        /// gives two elements; null falls back to "10".
        /// </summary>
        public string PaymentMeans = "10";              // 10 نقدًا، 48 شبكة، 30 تحويل، 42 إيداع…
        public string BillingRef;                       // رقم الفاتورة الأصلية للإشعار — إلزامي فيه
        public string Reason;                           // سبب الإشعار
        public DateTime? SupplyDate;                    // تاريخ التوريد إن اختلف عن الإصدار
        /// <summary>
        /// Both maps are keyed by tax category letter. Build looks up a category only when it is
        /// not "S" and writes the text only if a code was found. Problems requires a code for every
        /// non-S category on the lines.
        /// </summary>
        public Dictionary<string, string> ExemptionCode = new Dictionary<string, string>();
        public Dictionary<string, string> ExemptionText = new Dictionary<string, string>();

        /// <summary>فواتير دفعات مقدمة خُصمت في هذه الفاتورة (تظهر كبنود بنوع 386).</summary>
        public List<UblPrepayment> Prepayments = new List<UblPrepayment>();

        /// <summary>الدفعات المقدمة المخصومة (شاملة الضريبة) — تُخصم من المستحق.</summary>
        public decimal PrepaidTotal
        {
            // The net and VAT of each prepayment are rounded to two places separately before
            // adding, the same values Build writes as their TaxableAmount and TaxAmount. For
            // example, net 100.005 and VAT 15.0008 give 100.01 + 15.00 = 115.01.
            get
            {
                decimal t = 0;
                foreach (var p in Prepayments)
                    t += Math.Round(p.Net, 2, MidpointRounding.AwayFromZero) + Math.Round(p.Vat, 2, MidpointRounding.AwayFromZero);
                return t;
            }
        }

        public bool IsNote { get { return TypeCode == TypeCredit || TypeCode == TypeDebit; } }

        /// <summary>
        /// The name attribute of InvoiceTypeCode depends only on Simplified.
        /// </summary>
        public string TransactionCode { get { return Simplified ? "0200000" : "0100000"; } }

        /// <summary>
        /// These sums add unrounded line amounts; rounding happens only when Build formats them
        /// with A. Two lines of 0.004 each print 0.00, but their total of 0.008 prints 0.01.
        /// </summary>
        public decimal LineTotal { get { decimal t = 0; foreach (var l in Lines) t += l.Net; return t; } }
        public decimal VatTotal  { get { decimal t = 0; foreach (var l in Lines) t += l.Vat; return t; } }
        /// <summary>
        /// The sum of two unrounded totals; PayableAmount rounds it once more before subtracting
        /// prepayments.
        /// </summary>
        public decimal TotalWithVat { get { return LineTotal + VatTotal; } }
    }

    /// <summary>بناء نص XML بصيغة UBL 2.1 للفواتير وقواعد ZATCA — بلا أي اعتماد خارجي.</summary>
    public static class UblWriter
    {
        public const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        public const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        public const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        public const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
        /// <summary>
        /// Build places this after the root start tag when signed is true. Because it is an XML
        /// comment, the text stays well-formed while it is present.
        /// </summary>
        internal const string ExtMarker = "<!--MEHWAR-UBL-EXTENSIONS-->";
        /// <summary>
        /// Invariant culture keeps the decimal point fixed regardless of machine locale, so 2.5 is
        /// never written as 2,5.
        /// </summary>
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>مبالغ العرض/XML — تقريب إلى منزلتين AwayFromZero.</summary>
        public static string A(decimal v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", Inv); }
        /// <summary>
        /// The custom format keeps at least two and at most six decimals, so 1 gives "1.00", 1.25
        /// gives "1.25" and 1.2345678 gives "1.234568".
        /// </summary>
        static string Q(decimal v) { return v.ToString("0.00####", Inv); }
        /// <summary>
        /// Uses the same layout as Q, but rounds half away from zero to six places first, so
        /// 3.3333335 gives "3.333334".
        /// </summary>
        static string P(decimal v) { return Math.Round(v, 6, MidpointRounding.AwayFromZero).ToString("0.00####", Inv); }
        /// <summary>
        /// Null becomes empty, surrounding whitespace is trimmed, and XML special characters are
        /// escaped. Values appended without E (category letters, PIH, QR, numbers) go out verbatim.
        /// </summary>
        static string E(string s) { return SecurityElement.Escape((s ?? "").Trim()); }
        /// <summary>
        /// Formats without a Math.Round call, so 15 gives "15.00". Because the group key in Build
        /// uses it, rates that print alike share one TaxSubtotal.
        /// </summary>
        static string Pct(decimal r) { return r.ToString("0.00", Inv); }

        /// <summary>
        /// يبني النصّ بدون بلوك التوقيع، ويُدرج QR إن مُرّر. إن signed=true تُترك العلامة
        /// الداخلية في مكان بلوك UBLExtensions لإدراج التوقيع الخارجي لاحقًا.
        /// </summary>
        public static string Build(UblDoc d, string qrBase64, bool signed)
        {
            // The order of Append calls is the element order of the output, so moving a block
            // reorders the XML.
            var x = new StringBuilder();
            x.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");

            x.Append("<Invoice xmlns=\"" + NsInvoice + "\" xmlns:cac=\"" + NsCac
                   + "\" xmlns:cbc=\"" + NsCbc + "\" xmlns:ext=\"" + NsExt + "\">");
            // The marker follows the start tag with no newline, making it the root's first child
            // and placing it before ProfileID.
            if (signed) x.Append(ExtMarker);
            x.Append("\n    <cbc:ProfileID>reporting:1.0</cbc:ProfileID>");
            x.Append("\n    <cbc:ID>").Append(E(d.Id)).Append("</cbc:ID>");
            x.Append("\n    <cbc:UUID>").Append(E(d.Uuid)).Append("</cbc:UUID>");
            x.Append("\n    <cbc:IssueDate>").Append(d.IssueLocal.ToString("yyyy-MM-dd", Inv)).Append("</cbc:IssueDate>");
            x.Append("\n    <cbc:IssueTime>").Append(d.IssueLocal.ToString("HH:mm:ss", Inv)).Append("</cbc:IssueTime>");
            x.Append("\n    <cbc:InvoiceTypeCode name=\"").Append(d.TransactionCode).Append("\">")
             .Append(d.TypeCode).Append("</cbc:InvoiceTypeCode>");
            x.Append("\n    <cbc:DocumentCurrencyCode>SAR</cbc:DocumentCurrencyCode>");
            x.Append("\n    <cbc:TaxCurrencyCode>SAR</cbc:TaxCurrencyCode>");

            // Only notes carry BillingReference. A null BillingRef gives an empty ID, because E
            // maps null to "".
            if (d.IsNote)
            {
                x.Append("\n    <cac:BillingReference>\n        <cac:InvoiceDocumentReference>\n            <cbc:ID>")
                 .Append(E(d.BillingRef)).Append("</cbc:ID>\n        </cac:InvoiceDocumentReference>\n    </cac:BillingReference>");
            }

            // ICV and PIH are written on every document. QR is written only when qrBase64 is not
            // null; an empty string still writes an empty element.
            x.Append("\n    <cac:AdditionalDocumentReference>\n        <cbc:ID>ICV</cbc:ID>\n        <cbc:UUID>")
             .Append(d.Icv.ToString(Inv)).Append("</cbc:UUID>\n    </cac:AdditionalDocumentReference>");
            x.Append("\n    <cac:AdditionalDocumentReference>\n        <cbc:ID>PIH</cbc:ID>\n        <cac:Attachment>\n            <cbc:EmbeddedDocumentBinaryObject mimeCode=\"text/plain\">")
             .Append(d.Pih).Append("</cbc:EmbeddedDocumentBinaryObject>\n        </cac:Attachment>\n    </cac:AdditionalDocumentReference>");
            if (qrBase64 != null)
            {
                x.Append("\n    <cac:AdditionalDocumentReference>\n        <cbc:ID>QR</cbc:ID>\n        <cac:Attachment>\n            <cbc:EmbeddedDocumentBinaryObject mimeCode=\"text/plain\">")
                 .Append(qrBase64).Append("</cbc:EmbeddedDocumentBinaryObject>\n        </cac:Attachment>\n    </cac:AdditionalDocumentReference>");
            }

            // The cac:Signature anchor is written only with signed, together with the marker
            // above.
            if (signed)
            {
                // مرساة التوقيع (XAdES المغلّف داخل UBLExtensions) — القاعدة BR-KSA-60.
                x.Append("\n    <cac:Signature>\n        <cbc:ID>urn:oasis:names:specification:ubl:signature:Invoice</cbc:ID>\n        <cbc:SignatureMethod>urn:oasis:names:specification:ubl:dsig:enveloped:xades</cbc:SignatureMethod>\n    </cac:Signature>");
            }

            // المورّد
            x.Append("\n    <cac:AccountingSupplierParty>");
            // For the seller, seller is true and simplifiedBuyer is false, so Party always writes
            // the address and a PartyTaxScheme.
            Party(x, d.Seller, true, false);
            x.Append("\n    </cac:AccountingSupplierParty>");

            // The customer wrapper is written even when Buyer is null, which leaves an empty
            // AccountingCustomerParty element. Passing d.Simplified lets Party omit the address
            // and blank tax scheme of a simplified buyer.
            x.Append("\n    <cac:AccountingCustomerParty>");
            if (d.Buyer != null) Party(x, d.Buyer, false, d.Simplified);
            x.Append("\n    </cac:AccountingCustomerParty>");

            // التسليم — دائمًا في الضريبية، وفي المبسطة عند تحديد تاريخ التوريد.
            if (!d.Simplified || d.SupplyDate != null)
            {
                // The delivery date is SupplyDate when set, otherwise the issue date.
                x.Append("\n    <cac:Delivery>\n        <cbc:ActualDeliveryDate>")
                 .Append((d.SupplyDate ?? d.IssueLocal).ToString("yyyy-MM-dd", Inv)).Append("</cbc:ActualDeliveryDate>\n    </cac:Delivery>");
            }

            // طرق الدفع
            bool first = true;
            // Each code is trimmed and escaped by E. An empty PaymentMeans string yields one
            // element with an empty code.
            foreach (var c in (d.PaymentMeans ?? "10").Split(','))
            {
                x.Append("\n    <cac:PaymentMeans>\n        <cbc:PaymentMeansCode>").Append(E(c)).Append("</cbc:PaymentMeansCode>");
                // The first flag ties a note's reason to the first PaymentMeans element only.
                if (d.IsNote && first) x.Append("\n        <cbc:InstructionNote>").Append(E(d.Reason)).Append("</cbc:InstructionNote>");
                x.Append("\n    </cac:PaymentMeans>");
                first = false;
            }

            // TaxTotal 1: الإجمالي فقط
            x.Append("\n    <cac:TaxTotal>\n        <cbc:TaxAmount currencyID=\"SAR\">").Append(A(d.VatTotal)).Append("</cbc:TaxAmount>\n    </cac:TaxTotal>");
            // TaxTotal 2: بالفئات
            x.Append("\n    <cac:TaxTotal>\n        <cbc:TaxAmount currencyID=\"SAR\">").Append(A(d.VatTotal)).Append("</cbc:TaxAmount>");
            // The document-level total is written twice, first alone and then with subtotals.
            // Lines are grouped by category plus two-place percent, such as "S|15.00" or "Z|0.00".
            // Ordinal ordering puts "E|0.00" before "S|15.00" before "Z|0.00", so subtotal order
            // does not depend on line order. Each subtotal sums unrounded amounts and rounds once.
            var groups = d.Lines.GroupBy(l => l.Category + "|" + Pct(l.VatRate))
                                .OrderBy(g => g.Key, StringComparer.Ordinal);
            foreach (var g in groups)
            {
                // The printed category and percent come from the first line of the group. The key
                // guarantees that every line in the group shares them.
                var first_ = g.First();
                x.Append("\n        <cac:TaxSubtotal>\n            <cbc:TaxableAmount currencyID=\"SAR\">").Append(A(g.Sum(l => l.Net))).Append("</cbc:TaxableAmount>");
                x.Append("\n            <cbc:TaxAmount currencyID=\"SAR\">").Append(A(g.Sum(l => l.Vat))).Append("</cbc:TaxAmount>");
                x.Append("\n            <cac:TaxCategory>\n                <cbc:ID schemeID=\"UN/ECE 5305\" schemeAgencyID=\"6\">").Append(first_.Category).Append("</cbc:ID>");
                x.Append("\n                <cbc:Percent>").Append(Pct(first_.VatRate)).Append("</cbc:Percent>");
                // An exemption reason is written only for non-S categories that have an
                // ExemptionCode entry. The text is added only after a code.
                if (first_.Category != "S" && d.ExemptionCode.ContainsKey(first_.Category))
                {
                    x.Append("\n                <cbc:TaxExemptionReasonCode>").Append(E(d.ExemptionCode[first_.Category])).Append("</cbc:TaxExemptionReasonCode>");
                    string txt;
                    if (d.ExemptionText.TryGetValue(first_.Category, out txt))
                        x.Append("\n                <cbc:TaxExemptionReason>").Append(E(txt)).Append("</cbc:TaxExemptionReason>");
                }
                x.Append("\n                <cac:TaxScheme>\n                    <cbc:ID schemeID=\"UN/ECE 5153\" schemeAgencyID=\"6\">VAT</cbc:ID>\n                </cac:TaxScheme>\n            </cac:TaxCategory>\n        </cac:TaxSubtotal>");
            }
            x.Append("\n    </cac:TaxTotal>");

            // الإجماليات
            x.Append("\n    <cac:LegalMonetaryTotal>");
            // LineExtensionAmount and TaxExclusiveAmount both come from LineTotal, since no
            // document-level allowance or charge is written. PrepaidAmount is always present and
            // prints 0.00 with no prepayments.
            x.Append("\n        <cbc:LineExtensionAmount currencyID=\"SAR\">").Append(A(d.LineTotal)).Append("</cbc:LineExtensionAmount>");
            x.Append("\n        <cbc:TaxExclusiveAmount currencyID=\"SAR\">").Append(A(d.LineTotal)).Append("</cbc:TaxExclusiveAmount>");
            x.Append("\n        <cbc:TaxInclusiveAmount currencyID=\"SAR\">").Append(A(d.TotalWithVat)).Append("</cbc:TaxInclusiveAmount>");
            x.Append("\n        <cbc:PrepaidAmount currencyID=\"SAR\">").Append(A(d.PrepaidTotal)).Append("</cbc:PrepaidAmount>");
            // Payable is TotalWithVat rounded, minus PrepaidTotal, which is already a two-place
            // value. For example, 230.004 rounds to 230.00, and 230.00 minus 115.01 gives 114.99.
            x.Append("\n        <cbc:PayableAmount currencyID=\"SAR\">").Append(A(Math.Round(d.TotalWithVat, 2, MidpointRounding.AwayFromZero) - d.PrepaidTotal)).Append("</cbc:PayableAmount>");
            x.Append("\n    </cac:LegalMonetaryTotal>");

            // البنود
            foreach (var l in d.Lines)
            {
                // The line ID is l.No as given; lines are neither renumbered nor checked for
                // duplicates.
                x.Append("\n    <cac:InvoiceLine>\n        <cbc:ID>").Append(l.No.ToString(Inv)).Append("</cbc:ID>");
                x.Append("\n        <cbc:InvoicedQuantity unitCode=\"PCE\">").Append(Q(l.Qty)).Append("</cbc:InvoicedQuantity>");
                x.Append("\n        <cbc:LineExtensionAmount currencyID=\"SAR\">").Append(A(l.Net)).Append("</cbc:LineExtensionAmount>");
                // The allowance block is written only for a non-zero Allowance, as a discount with
                // ChargeIndicator false.
                if (l.Allowance != 0)
                {
                    x.Append("\n        <cac:AllowanceCharge>\n            <cbc:ChargeIndicator>false</cbc:ChargeIndicator>\n            <cbc:AllowanceChargeReasonCode>95</cbc:AllowanceChargeReasonCode>\n            <cbc:AllowanceChargeReason>discount</cbc:AllowanceChargeReason>\n            <cbc:Amount currencyID=\"SAR\">")
                     .Append(A(l.Allowance)).Append("</cbc:Amount>\n        </cac:AllowanceCharge>");
                }
                // RoundingAmount holds the line total including VAT, formatted from the sum of the
                // net and VAT each rounded to two places.
                x.Append("\n        <cac:TaxTotal>\n            <cbc:TaxAmount currencyID=\"SAR\">").Append(A(l.Vat)).Append("</cbc:TaxAmount>")
                 .Append("\n            <cbc:RoundingAmount currencyID=\"SAR\">").Append(A(Math.Round(l.Net, 2, MidpointRounding.AwayFromZero) + Math.Round(l.Vat, 2, MidpointRounding.AwayFromZero))).Append("</cbc:RoundingAmount>\n        </cac:TaxTotal>");
                // The item category repeats the same category and percent used for grouping in the
                // document TaxTotal.
                x.Append("\n        <cac:Item>\n            <cbc:Name>").Append(E(l.Name)).Append("</cbc:Name>")
                 .Append("\n            <cac:ClassifiedTaxCategory>\n                <cbc:ID>").Append(l.Category).Append("</cbc:ID>\n                <cbc:Percent>").Append(Pct(l.VatRate)).Append("</cbc:Percent>\n                <cac:TaxScheme>\n                    <cbc:ID>VAT</cbc:ID>\n                </cac:TaxScheme>\n            </cac:ClassifiedTaxCategory>\n        </cac:Item>");
                // Price uses P, so up to six decimals survive.
                x.Append("\n        <cac:Price>\n            <cbc:PriceAmount currencyID=\"SAR\">").Append(P(l.NetPrice)).Append("</cbc:PriceAmount>\n        </cac:Price>\n    </cac:InvoiceLine>");
            }

            // الدفعات المقدمة المخصومة — تنقص المطلوب وتظهر كل واحدة بندًا بنوع 386
            int pnum = d.Lines.Count == 0 ? 0 : d.Lines.Max(l => l.No);
            foreach (var p in d.Prepayments)
            {
                x.Append("\n    <cac:InvoiceLine>\n        <cbc:ID>").Append((++pnum).ToString(Inv)).Append("</cbc:ID>");
                // Quantity, line amount and price are zero, so prepayment lines add nothing to
                // line totals. The deduction is carried by PrepaidAmount and by the TaxSubtotal
                // below.
                x.Append("\n        <cbc:InvoicedQuantity unitCode=\"PCE\">0.000000</cbc:InvoicedQuantity>");
                x.Append("\n        <cbc:LineExtensionAmount currencyID=\"SAR\">0.00</cbc:LineExtensionAmount>");
                x.Append("\n        <cac:DocumentReference>\n            <cbc:ID>").Append(E(p.Id)).Append("</cbc:ID>");
                // UUID is omitted when null or empty, while Id and the issue date and time are
                // always written. Problems flags an empty Id or an unset date.
                if (!string.IsNullOrEmpty(p.Uuid)) x.Append("\n            <cbc:UUID>").Append(E(p.Uuid)).Append("</cbc:UUID>");
                x.Append("\n            <cbc:IssueDate>").Append(p.IssueLocal.ToString("yyyy-MM-dd", Inv)).Append("</cbc:IssueDate>");
                x.Append("\n            <cbc:IssueTime>").Append(p.IssueLocal.ToString("HH:mm:ss", Inv)).Append("</cbc:IssueTime>");
                x.Append("\n            <cbc:DocumentTypeCode>").Append(UblDoc.TypePrepayment).Append("</cbc:DocumentTypeCode>\n        </cac:DocumentReference>");
                // The line's TaxAmount is zero, but the nested TaxSubtotal holds the prepaid net
                // and VAT, rounded as in PrepaidTotal.
                x.Append("\n        <cac:TaxTotal>\n            <cbc:TaxAmount currencyID=\"SAR\">0.00</cbc:TaxAmount>\n            <cbc:RoundingAmount currencyID=\"SAR\">0.00</cbc:RoundingAmount>");
                x.Append("\n            <cac:TaxSubtotal>\n                <cbc:TaxableAmount currencyID=\"SAR\">").Append(A(p.Net)).Append("</cbc:TaxableAmount>")
                 .Append("\n                <cbc:TaxAmount currencyID=\"SAR\">").Append(A(p.Vat)).Append("</cbc:TaxAmount>");
                x.Append("\n                <cac:TaxCategory>\n                    <cbc:ID>").Append(p.Category).Append("</cbc:ID>\n                    <cbc:Percent>").Append(Pct(p.VatRate)).Append("</cbc:Percent>");
                // Unlike document lines, the exemption here comes from the prepayment's own fields
                // rather than from the document maps.
                if (p.Category != "S" && !string.IsNullOrEmpty(p.ExemptionCode))
                {
                    x.Append("\n                    <cbc:TaxExemptionReasonCode>").Append(E(p.ExemptionCode)).Append("</cbc:TaxExemptionReasonCode>");
                    if (!string.IsNullOrEmpty(p.ExemptionText))
                        x.Append("\n                    <cbc:TaxExemptionReason>").Append(E(p.ExemptionText)).Append("</cbc:TaxExemptionReason>");
                }
                x.Append("\n                    <cac:TaxScheme>\n                        <cbc:ID>VAT</cbc:ID>\n                    </cac:TaxScheme>\n                </cac:TaxCategory>\n            </cac:TaxSubtotal>\n        </cac:TaxTotal>");
                x.Append("\n        <cac:Item>\n            <cbc:Name>").Append(E(p.Name)).Append("</cbc:Name>")
                 .Append("\n            <cac:ClassifiedTaxCategory>\n                <cbc:ID>").Append(p.Category).Append("</cbc:ID>\n                <cbc:Percent>").Append(Pct(p.VatRate)).Append("</cbc:Percent>\n                <cac:TaxScheme>\n                    <cbc:ID>VAT</cbc:ID>\n                </cac:TaxScheme>\n            </cac:ClassifiedTaxCategory>\n        </cac:Item>");
                x.Append("\n        <cac:Price>\n            <cbc:PriceAmount currencyID=\"SAR\">0.00</cbc:PriceAmount>\n        </cac:Price>\n    </cac:InvoiceLine>");
            }

            x.Append("\n</Invoice>");
            return x.ToString();
        }

        /// <summary>
        /// Party dereferences p at once, so p must be non-null; Build calls it for the buyer only
        /// when Buyer is set.
        /// </summary>
        static void Party(StringBuilder x, UblParty p, bool seller, bool simplifiedBuyer)
        {
            x.Append("\n        <cac:Party>");
            // PartyIdentification needs both scheme and value; either one alone drops the element.
            if (!string.IsNullOrWhiteSpace(p.IdValue) && !string.IsNullOrWhiteSpace(p.IdScheme))
            {
                x.Append("\n            <cac:PartyIdentification>\n                <cbc:ID schemeID=\"")
                 .Append(E(p.IdScheme)).Append("\">").Append(E(p.IdValue)).Append("</cbc:ID>\n            </cac:PartyIdentification>");
            }
            // العنوان: للمورّد دائمًا، وللمشتري في الضريبية إن وُجد شارع أو مدينة، ولا يُكتب لمشتري المبسطة.
            bool address = !simplifiedBuyer
                && (seller
                || !string.IsNullOrWhiteSpace(p.Street)
                || !string.IsNullOrWhiteSpace(p.City));
            // For example, a tax-invoice buyer with only a City gets a PostalAddress holding
            // CityName and Country SA.
            if (address)
            {
                x.Append("\n            <cac:PostalAddress>");
                if (!string.IsNullOrWhiteSpace(p.Street)) x.Append("\n                <cbc:StreetName>").Append(E(p.Street)).Append("</cbc:StreetName>");
                if (!string.IsNullOrWhiteSpace(p.AdditionalNo)) x.Append("\n                <cbc:AdditionalStreetName>").Append(E(p.AdditionalNo)).Append("</cbc:AdditionalStreetName>");
                if (!string.IsNullOrWhiteSpace(p.BuildingNo)) x.Append("\n                <cbc:BuildingNumber>").Append(E(p.BuildingNo)).Append("</cbc:BuildingNumber>");
                if (!string.IsNullOrWhiteSpace(p.District)) x.Append("\n                <cbc:CitySubdivisionName>").Append(E(p.District)).Append("</cbc:CitySubdivisionName>");
                if (!string.IsNullOrWhiteSpace(p.City)) x.Append("\n                <cbc:CityName>").Append(E(p.City)).Append("</cbc:CityName>");
                if (!string.IsNullOrWhiteSpace(p.PostalCode)) x.Append("\n                <cbc:PostalZone>").Append(E(p.PostalCode)).Append("</cbc:PostalZone>");
                if (!string.IsNullOrWhiteSpace(p.Region)) x.Append("\n                <cbc:CountrySubentity>").Append(E(p.Region)).Append("</cbc:CountrySubentity>");
                // A blank country code defaults to SA, so every written address carries a Country
                // element.
                x.Append("\n                <cac:Country>\n                    <cbc:IdentificationCode>").Append(E(string.IsNullOrWhiteSpace(p.CountryCode) ? "SA" : p.CountryCode)).Append("</cbc:IdentificationCode>\n                </cac:Country>");
                x.Append("\n            </cac:PostalAddress>");
            }
            // With a VAT number, CompanyID is written. Without one, a bare VAT scheme is written
            // for the seller or a tax-invoice buyer, and nothing for a simplified buyer.
            if (!string.IsNullOrWhiteSpace(p.VatNo))
            {
                x.Append("\n            <cac:PartyTaxScheme>\n                <cbc:CompanyID>").Append(E(p.VatNo)).Append("</cbc:CompanyID>\n                <cac:TaxScheme>\n                    <cbc:ID>VAT</cbc:ID>\n                </cac:TaxScheme>\n            </cac:PartyTaxScheme>");
            }
            else if (seller || !simplifiedBuyer)
            {
                x.Append("\n            <cac:PartyTaxScheme>\n                <cac:TaxScheme>\n                    <cbc:ID>VAT</cbc:ID>\n                </cac:TaxScheme>\n            </cac:PartyTaxScheme>");
            }
            if (!string.IsNullOrWhiteSpace(p.Name))
                x.Append("\n            <cac:PartyLegalEntity>\n                <cbc:RegistrationName>").Append(E(p.Name)).Append("</cbc:RegistrationName>\n            </cac:PartyLegalEntity>");
            x.Append("\n        </cac:Party>");
        }

        /// <summary>
        /// حراسة قبل الإصدار: مشاكل تعني أن الفاتورة سترفض من الهيئة أو من عميل،
        /// فلا نصدرها حتى تُصحّح. كل رسالة تذكر ما ينقص وأين يُصحح.
        /// </summary>
        public static List<string> Problems(UblDoc d)
        {
            // Every check runs and adds its message, so one call reports all problems at once. An
            // empty list means no check failed.
            var ps = new List<string>();
            var s = d.Seller;
            // Seller checks run for every document type and require Seller to be non-null.
            if (!ZatcaIds.ValidVat(s.VatNo)) ps.Add("الرقم الضريبي للمنشأة يجب أن يكون 15 رقمًا يبدأ وينتهي بالرقم 3.");
            if (string.IsNullOrWhiteSpace(s.Name)) ps.Add("اسم المنشأة مطلوب.");
            if (string.IsNullOrWhiteSpace(s.IdValue)) ps.Add("رقم السجل التجاري (أو معرّف آخر للمنشأة) مطلوب في الفاتورة الإلكترونية.");
            if (string.IsNullOrWhiteSpace(s.Street) || string.IsNullOrWhiteSpace(s.District) || string.IsNullOrWhiteSpace(s.City))
                ps.Add("العنوان الوطني للمنشأة غير مكتمل (الشارع، الحي، المدينة).");
            // Digits trims first, so " 1234 " passes the four-digit check while "12345" fails it.
            if (!ZatcaIds.Digits(s.BuildingNo, 4)) ps.Add("رقم مبنى المنشأة يجب أن يكون 4 أرقام.");
            if (!ZatcaIds.Digits(s.PostalCode, 5)) ps.Add("الرمز البريدي للمنشأة يجب أن يكون 5 أرقام.");
            if (d.Lines.Count == 0) ps.Add("لا توجد أصناف في المستند.");
            if (d.IsNote && string.IsNullOrWhiteSpace(d.BillingRef)) ps.Add("الإشعار يجب أن يرتبط برقم الفاتورة الأصلية.");
            if (d.IsNote && string.IsNullOrWhiteSpace(d.Reason)) ps.Add("سبب إصدار الإشعار مطلوب.");
            // default(DateTime) equals DateTime.MinValue, so an IssueLocal never assigned counts
            // as missing.
            foreach (var p in d.Prepayments)
            {
                if (string.IsNullOrWhiteSpace(p.Id) || p.IssueLocal == DateTime.MinValue)
                    ps.Add("بيانات فاتورة الدفعة المقدمة المخصومة غير مكتملة (الرقم والتاريخ والوقت).");
                if (p.Category != "S" && string.IsNullOrEmpty(p.ExemptionCode))
                    ps.Add("سبب الإعفاء أو عدم الخضوع (رمز VATEX) غير محدد لدفعة مقدمة بالفئة " + p.Category + ".");
            }
            // Only TypeInvoice may carry prepayments; credit, debit and prepayment documents that
            // list prepayments are reported.
            if (d.Prepayments.Count > 0 && d.TypeCode != UblDoc.TypeInvoice)
                ps.Add("خصم الدفعات المقدمة يكون في فاتورة نهائية فقط.");
            // One message per distinct non-S category lacking an ExemptionCode key, the same
            // lookup Build uses to write the exemption reason.
            foreach (var cat in d.Lines.Select(l => l.Category).Distinct())
                if (cat != "S" && !d.ExemptionCode.ContainsKey(cat))
                    ps.Add("سبب الإعفاء أو عدم الخضوع (رمز VATEX) غير محدد للفئة الضريبية " + cat + ".");
            // Buyer checks apply only to tax invoices, so a simplified document may have a null
            // Buyer without any message.
            if (!d.Simplified)
            {
                var b = d.Buyer;
                // A missing buyer or name yields one message and skips the remaining buyer checks.
                if (b == null || string.IsNullOrWhiteSpace(b.Name))
                {
                    ps.Add("الفاتورة الضريبية تحتاج اسم المشتري.");
                }
                else
                {
                    // لا نطالب المشتري برقم ضريبي إن وُفّر نوع هويته ورقمها.
                    if (!string.IsNullOrWhiteSpace(b.VatNo) && !ZatcaIds.ValidVat(b.VatNo))
                        ps.Add("الرقم الضريبي للمشتري يجب أن يكون 15 رقمًا يبدأ وينتهي بالرقم 3.");
                    // A buyer without a VAT number needs both IdValue and IdScheme, the same pair
                    // Party requires to write PartyIdentification.
                    if (string.IsNullOrWhiteSpace(b.VatNo)
                        && (string.IsNullOrWhiteSpace(b.IdValue) || string.IsNullOrWhiteSpace(b.IdScheme)))
                    {
                        ps.Add("المشتري بدون رقم ضريبي: أدخل نوع ورقم هويته (سجل تجاري، هوية وطنية، …) في بطاقة العميل.");
                    }
                    if (string.IsNullOrWhiteSpace(b.Street) || string.IsNullOrWhiteSpace(b.City))
                        ps.Add("عنوان المشتري غير مكتمل (الشارع والمدينة على الأقل).");
                    // Compares against the UnknownCountry sentinel; Country itself returns null
                    // for unmatched names, not this value.
                    if (b.CountryCode == ZatcaIds.UnknownCountry)
                        ps.Add("دولة المشتري في بطاقته غير معروفة للبرنامج: اكتب رمز الدولة من حرفين (مثل AE أو EG) أو اسمها العربي.");
                    // A null CountryCode counts as SA here, matching Party's default, and then
                    // district, a four-digit building number and a five-digit postal code are
                    // required.
                    if ((b.CountryCode ?? "SA") == "SA" && (string.IsNullOrWhiteSpace(b.District)
                        || !ZatcaIds.Digits(b.BuildingNo, 4) || !ZatcaIds.Digits(b.PostalCode, 5)))
                        ps.Add("عنوان المشتري داخل المملكة يحتاج الحي ورقم المبنى (4 أرقام) والرمز البريدي (5 أرقام).");
                }
            }
            return ps;
        }
    }

    public static class ZatcaIds
    {
        public const string UnknownCountry = "??";
        public static bool Digits(string s, int n)
        {
            // Null becomes empty and fails unless n is zero. Only ASCII 0 to 9 count, so
            // Arabic-Indic digits fail.
            s = (s ?? "").Trim();
            return s.Length == n && s.All(c => c >= '0' && c <= '9');
        }
        /// <summary>رقم الضريبة: 15 رقمًا يبدأ بـ 3 وينتهي بـ 3.</summary>
        public static bool ValidVat(string s)
        {
            s = (s ?? "").Trim();
            // Digits has already ensured length 15, so indexing s[14] is within range; the number
            // must be 3, then thirteen digits, then 3.
            return Digits(s, 15) && s[0] == '3' && s[14] == '3';
        }

        /// <summary>
        /// رمز ISO من حرفين لاسم دولة مكتوب نصًّا حرًّا. نلتقط الأسماء الشائعة
        /// ونعيد null لما سواها.
        /// </summary>
        public static string Country(string name)
        {
            string n = (name ?? "").Trim();
            // A null or blank name maps to SA.
            if (n.Length == 0) return "SA"; // فارغ = السعودية
            // Any two letters, in any script that char.IsLetter accepts, pass through uppercased
            // without checking the table, so "eg" gives "EG".
            if (n.Length == 2 && n.All(char.IsLetter)) return n.ToUpperInvariant();
            // The table is rebuilt on every call. The first entry of each row is the code, and the
            // rest are accepted spellings.
            var map = new[]
            {
                new[] {"SA","السعودية","المملكة العربية السعودية","saudi arabia","ksa"},
                new[] {"AE","الإمارات","الامارات","الإمارات العربية المتحدة","uae","united arab emirates"},
                new[] {"KW","الكويت","kuwait"},
                new[] {"BH","البحرين","bahrain"},
                new[] {"QA","قطر","qatar"},
                new[] {"OM","عمان","عُمان","سلطنة عمان","oman"},
                new[] {"EG","مصر","egypt"},
                new[] {"JO","الأردن","الاردن","jordan"},
                new[] {"YE","اليمن","yemen"},
                new[] {"SD","السودان","sudan"},
            };
            // The comparison is ordinal and case-insensitive against the whole trimmed name, so
            // "Saudi Arabia" matches while "Saudi" returns null.
            foreach (var row in map)
                for (int i = 1; i < row.Length; i++)
                    if (string.Equals(n, row[i], StringComparison.OrdinalIgnoreCase)) return row[0];
            return null;
        }
    }
}
