/*
 * Produces a signed invoice from a UblDoc. It first builds the invoice with an empty QR to compute
 * the hash, then signs that hash with the unit key. It assembles the XAdES signature block and the
 * TLV QR code, then builds the invoice again with the QR and puts the block in place of
 * UblWriter.ExtMarker. InvoiceHash applies the same removals and canonicalization to any XML, and
 * QrOf reads the QR back from an invoice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Pelralin.Core.Zatca
{
    /// <summary>الفاتورة الموقعة: نصها وهاشها (base64) ورمز QR للمرحلة الثانية.</summary>
    public sealed class SignedUbl
    {
        /// <summary>
        /// Base64 of the 32-byte SHA-256 invoice hash. The same value goes into the signature's
        /// first DigestValue and into the QR.
        /// </summary>
        public string InvoiceHash;
        public string Xml;
        public string Qr;
    }

    /// <summary>التوقيع الإلكتروني (XAdES المغلّف) وهاش الفاتورة ورمز QR حسب قواعد الهيئة.</summary>
    public static class ZatcaSigner
    {
        const string NsDs = "http://www.w3.org/2000/09/xmldsig#";
        const string Sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
        const string C14n11 = "http://www.w3.org/2006/12/xml-c14n11";

        public static SignedUbl Sign(UblDoc d, EgsKey k, ZatcaCert c, DateTime signingTimeUtc)
        {
            // The hash excludes the QR reference but keeps the white space around it, so it is taken with an empty QR in place.
            byte[] hash = InvoiceHash(UblWriter.Build(d, "", true));
            string hash64 = Convert.ToBase64String(hash);
            byte[] sig = k.Sign(hash);
            string sig64 = Convert.ToBase64String(sig);

            // SigningTime is written without a zone suffix, so the caller supplies a UTC time. The
            // whole string is later digested as text by HexHash, so any change in its characters,
            // spacing or prefixes changes that digest.
            string props = "<xades:SignedProperties Id=\"xadesSignedProperties\"><xades:SignedSignatureProperties>"
                + "<xades:SigningTime>" + signingTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "</xades:SigningTime>"
                + "<xades:SigningCertificate><xades:Cert><xades:CertDigest><ds:DigestMethod Algorithm=\"" + Sha256 + "\"/>"
                + "<ds:DigestValue>" + HexHash(c.Base64) + "</ds:DigestValue></xades:CertDigest>"
                + "<xades:IssuerSerial><ds:X509IssuerName>" + System.Security.SecurityElement.Escape(c.IssuerName) + "</ds:X509IssuerName>"
                + "<ds:X509SerialNumber>" + c.SerialDecimal + "</ds:X509SerialNumber></xades:IssuerSerial></xades:Cert></xades:SigningCertificate>"
                + "</xades:SignedSignatureProperties></xades:SignedProperties>";

            // The first Reference's three XPath transforms describe the same removals InvoiceHash
            // makes, and its DigestValue is the invoice hash. The second Reference digests the
            // props string.
            string ext = "<ext:UBLExtensions><ext:UBLExtension><ext:ExtensionURI>urn:oasis:names:specification:ubl:dsig:enveloped:xades</ext:ExtensionURI>"
                + "<ext:ExtensionContent><sig:UBLDocumentSignatures xmlns:sig=\"urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2\""
                + " xmlns:sac=\"urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2\""
                + " xmlns:sbc=\"urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2\"><sac:SignatureInformation>"
                + "<cbc:ID>urn:oasis:names:specification:ubl:signature:1</cbc:ID>"
                + "<sbc:ReferencedSignatureID>urn:oasis:names:specification:ubl:signature:Invoice</sbc:ReferencedSignatureID>"
                + "<ds:Signature xmlns:ds=\"" + NsDs + "\" Id=\"signature\"><ds:SignedInfo>"
                + "<ds:CanonicalizationMethod Algorithm=\"" + C14n11 + "\"/>"
                + "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256\"/>"
                + "<ds:Reference Id=\"invoiceSignedData\" URI=\"\"><ds:Transforms>"
                + XPath("not(//ancestor-or-self::ext:UBLExtensions)") + XPath("not(//ancestor-or-self::cac:Signature)")
                + XPath("not(//ancestor-or-self::cac:AdditionalDocumentReference[cbc:ID='QR'])")
                + "<ds:Transform Algorithm=\"" + C14n11 + "\"/></ds:Transforms>"
                + "<ds:DigestMethod Algorithm=\"" + Sha256 + "\"/><ds:DigestValue>" + hash64 + "</ds:DigestValue></ds:Reference>"
                + "<ds:Reference Type=\"http://www.w3.org/2000/09/xmldsig#SignatureProperties\" URI=\"#xadesSignedProperties\">"
                + "<ds:DigestMethod Algorithm=\"" + Sha256 + "\"/><ds:DigestValue>" + HexHash(props) + "</ds:DigestValue></ds:Reference>"
                + "</ds:SignedInfo><ds:SignatureValue>" + sig64 + "</ds:SignatureValue>"
                + "<ds:KeyInfo><ds:X509Data><ds:X509Certificate>" + c.Base64 + "</ds:X509Certificate></ds:X509Data></ds:KeyInfo>"
                + "<ds:Object><xades:QualifyingProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" Target=\"signature\">"
                + props + "</xades:QualifyingProperties></ds:Object></ds:Signature>"
                + "</sac:SignatureInformation></sig:UBLDocumentSignatures></ext:ExtensionContent></ext:UBLExtension></ext:UBLExtensions>";

            // QR tags follow argument order: 1 seller name, 2 VAT number, 3 local issue time, 4
            // total with VAT, 5 VAT total, 6 invoice hash, 7 signature, 8 public key info, 9
            // certificate signature value.
            string qr = Convert.ToBase64String(Tlv(
                Encoding.UTF8.GetBytes((d.Seller.Name ?? "").Trim()), Encoding.UTF8.GetBytes((d.Seller.VatNo ?? "").Trim()),
                Encoding.UTF8.GetBytes(d.IssueLocal.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)),
                Encoding.UTF8.GetBytes(UblWriter.A(d.TotalWithVat)), Encoding.UTF8.GetBytes(UblWriter.A(d.VatTotal)),
                Encoding.ASCII.GetBytes(hash64), Encoding.ASCII.GetBytes(sig64), c.PublicKeyInfo, c.SignatureValue));

            // The second build carries the real QR, and replacing the marker inserts the signature
            // block.
            string xml = UblWriter.Build(d, qr, true).Replace(UblWriter.ExtMarker, ext);
            return new SignedUbl { InvoiceHash = hash64, Xml = xml, Qr = qr };
        }

        static string XPath(string x)
        {
            return "<ds:Transform Algorithm=\"http://www.w3.org/TR/1999/REC-xpath-19991116\"><ds:XPath>" + x + "</ds:XPath></ds:Transform>";
        }

        /// <summary>base64 لنص hex من SHA-256 (هاش الشهادة والخصائص الموقعة عند الهيئة).</summary>
        static string HexHash(string s)
        {
            // The digest is written as 64 lowercase hex characters, and those characters are
            // base64-encoded. This gives 88 characters instead of the 44 of plain base64.
            using (var h = SHA256.Create())
                return Convert.ToBase64String(Encoding.ASCII.GetBytes(BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant()));
        }

        /// <summary>هاش الفاتورة: SHA-256 للنص المقنّن (C14N) بعد حذف UBLExtensions وcac:Signature ومرجع QR.</summary>
        public static byte[] InvoiceHash(string xml)
        {
            // Whitespace is kept because canonicalization copies it into the hashed text; dropping
            // it would give a different hash.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            XmlNamespaceManager ns = Ns(doc);
            // Only direct children of the root match. The matches are copied to a list before
            // removal, so the node list does not change while it is read.
            foreach (string x in new[] { "/*/ext:UBLExtensions", "/*/cac:Signature", "/*/cac:AdditionalDocumentReference[cbc:ID='QR']" })
                foreach (XmlNode n in doc.SelectNodes(x, ns).Cast<XmlNode>().ToList()) n.ParentNode.RemoveChild(n);
            // C14N without comments over the whole document, hashed as a stream.
            var t = new XmlDsigC14NTransform(false);
            t.LoadInput(doc);
            using (var s = (Stream)t.GetOutput(typeof(Stream)))
            using (var h = SHA256.Create())
                return h.ComputeHash(s);
        }

        static XmlNamespaceManager Ns(XmlDocument doc)
        {
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ext", UblWriter.NsExt);
            ns.AddNamespace("cac", UblWriter.NsCac);
            ns.AddNamespace("cbc", UblWriter.NsCbc);
            return ns;
        }

        /// <summary>TLV بالوسوم 1..n بترتيب القيم، وطول كل قيمة بايت واحد.</summary>
        static byte[] Tlv(params byte[][] values)
        {
            // Each value is written as its tag, a one-byte length, then its bytes. For example,
            // "AB" then "C" give 01 02 41 42 02 01 43.
            var all = new List<byte>();
            for (int i = 0; i < values.Length; i++)
            {
                all.Add((byte)(i + 1));
                all.Add((byte)values[i].Length);
                all.AddRange(values[i]);
            }
            return all.ToArray();
        }

        /// <summary>رمز QR المضمَّن في فاتورة (المعتمدة من الهيئة)، أو نص فارغ.</summary>
        public static string QrOf(string xml)
        {
            // Null or empty XML gives an empty string, and whitespace around the QR text is
            // trimmed.
            if (string.IsNullOrEmpty(xml)) return "";
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode n = doc.SelectSingleNode("/*/cac:AdditionalDocumentReference[cbc:ID='QR']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject", Ns(doc));
            return n == null ? "" : n.InnerText.Trim();
        }
    }
}
