/*
 * Validates the details for a certificate signing request and then encodes it as DER by hand.
 * CsrInfo gathers the fields, and Problems lists every rule they break. ZatcaCsr.Build refuses
 * input that has any problem, builds the subject name and the two extensions, signs the request
 * body with the unit key and returns the signed request. ForApi then wraps that DER as PEM and
 * base64-encodes the whole text for sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Zatca
{
    public sealed class CsrInfo
    {
        public string CommonName = "";
        public string SerialNumber = "";
        public string OrganizationIdentifier = "";
        public string OrgUnit = "";
        public string Organization = "";
        public string Country = "SA";
        public string InvoiceType = "1100";
        public string Location = "";
        public string Industry = "";

        /// <summary>
        /// Returns all problems found, not just the first, so an empty list means the info is
        /// usable; Build relies on this.
        /// </summary>
        public List<string> Problems()
        {
            List<string> p = new List<string>();
            if (string.IsNullOrWhiteSpace(CommonName)) p.Add("اسم الوحدة (Common Name) مطلوب.");
            // The serial must have exactly three '|'-separated parts and begin with "1-"; for
            // example "1-A|2-3|3-x" passes, while "1-A|2-3" fails.
            if (string.IsNullOrWhiteSpace(SerialNumber)
                || SerialNumber.Split('|').Length != 3 || !SerialNumber.StartsWith("1-", StringComparison.Ordinal))
                p.Add("الرقم التسلسلي للوحدة يجب أن يكون بالصيغة 1-…|2-…|3-….");
            if (!ZatcaIds.ValidVat(OrganizationIdentifier)) p.Add("الرقم الضريبي يجب أن يكون 15 رقمًا يبدأ وينتهي بالرقم 3.");
            if (string.IsNullOrWhiteSpace(OrgUnit)) p.Add("اسم الفرع مطلوب.");
            // When the 11th character of the VAT number is '1', the branch name must be a 10-digit
            // number instead of free text.
            if (OrganizationIdentifier.Length == 15 && OrganizationIdentifier.Substring(10, 1) == "1" && !ZatcaIds.Digits(OrgUnit, 10))
                p.Add("لمجموعة ضريبية: اسم الفرع يجب أن يكون الرقم المميز (TIN) من 10 أرقام.");
            if (string.IsNullOrWhiteSpace(Organization)) p.Add("اسم المنشأة مطلوب.");
            if (Country != "SA") p.Add("رمز الدولة يجب أن يكون SA.");
            // The type must be four characters, each '0' or '1', and the first two must not both
            // be '0'; "1100" passes, "0011" fails.
            if (InvoiceType == null || InvoiceType.Length != 4 || InvoiceType.Any(c => c != '0' && c != '1') || InvoiceType.Substring(0, 2) == "00")
                p.Add("نوع الفواتير يجب أن يحدد ضريبية و/أو مبسطة.");
            if (string.IsNullOrWhiteSpace(Location)) p.Add("عنوان الفرع مطلوب.");
            if (string.IsNullOrWhiteSpace(Industry)) p.Add("نشاط المنشأة مطلوب.");
            return p;
        }

        public static string NewSerial(string version)
        {
            // A null version becomes "3". The result has three '|' parts starting with "1-", so it
            // passes the serial check in Problems.
            return "1-Mehwar|2-" + (version ?? "3") + "|3-" + Guid.NewGuid().ToString();
        }
    }

    /// <summary>إنشاء طلب شهادة CSR كما تشترط وثيقة CSR Config.</summary>
    public static class ZatcaCsr
    {
        // معرّفات حقول الأسماء المميزة:
        const string OidCountry = "2.5.4.6";
        const string OidOrgUnit = "2.5.4.11";
        const string OidOrg = "2.5.4.10";
        const string OidCommonName = "2.5.4.3";
        const string OidSurname = "2.5.4.4";
        const string OidUid = "0.9.2342.19200300.100.1.1";   // الرقم الضريبي
        const string OidTitle = "2.5.4.12";                  // نوع الفواتير
        const string OidRegisteredAddress = "2.5.4.26";
        const string OidBusinessCategory = "2.5.4.15";
        const string OidExtensionRequest = "1.2.840.113549.1.9.14";
        const string OidTemplateName = "1.3.6.1.4.1.311.20.2";
        const string OidSubjectAltName = "2.5.29.17";

        /// <summary>
        /// Puts each attribute in its own SET, so every name field forms a separate single-valued
        /// RDN.
        /// </summary>
        static byte[] Rdn(string oid, byte[] value) { return Der.Set(Der.Seq(Der.Oid(oid), value)); }

        /// <summary>يبني CSR DER موقَّعًا بمفتاح الوحدة. الامتدادات بالترتيب:
        /// اسم القالب ثم الاسم البديل.</summary>
        public static byte[] Build(CsrInfo i, EgsKey key, string env)
        {
            var problems = i.Problems();
            if (problems.Count > 0) throw new BusinessException(string.Join(Environment.NewLine, problems));

            // The subject name holds country, branch, organisation and common name, in that order.
            byte[] name = Der.Seq(
                Rdn(OidCountry, Der.Printable(i.Country)),
                Rdn(OidOrgUnit, Der.Utf8(i.OrgUnit.Trim())),
                Rdn(OidOrg, Der.Utf8(i.Organization.Trim())),
                Rdn(OidCommonName, Der.Utf8(i.CommonName.Trim())));

            // These unit details go into the alternative name, not the subject. InvoiceType is not
            // trimmed because Problems has already required it to be exactly four characters.
            byte[] altName = Der.Seq(
                Rdn(OidSurname, Der.Utf8(i.SerialNumber.Trim())),
                Rdn(OidUid, Der.Utf8(i.OrganizationIdentifier.Trim())),
                Rdn(OidTitle, Der.Utf8(i.InvoiceType)),
                Rdn(OidRegisteredAddress, Der.Utf8(i.Location.Trim())),
                Rdn(OidBusinessCategory, Der.Utf8(i.Industry.Trim())));
            // Tag [4] is constructed and wraps the full name SEQUENCE, which is how a
            // directoryName is encoded inside a CHOICE.
            byte[] sansValue = Der.Seq(Der.Context(4, true, altName)); // GeneralName: directoryName
            byte[] extensions = Der.Seq(
                Der.Seq(Der.Oid(OidTemplateName),
                        Der.Octets(Der.Tlv(0x0C, Encoding.ASCII.GetBytes(ZatcaEnv.CertTemplate(env))))),
                Der.Seq(Der.Oid(OidSubjectAltName), Der.Octets(sansValue)));

            // The extensions go inside [0] as one extensionRequest attribute whose value is a SET
            // holding the extension list.
            byte[] attributes = Der.Context(0, true, Der.Seq(Der.Oid(OidExtensionRequest), Der.Set(extensions)));

            // CertificationRequestInfo
            byte[] info = Der.Seq(
                Der.Tlv(0x02, new byte[] { 0 }),     // version = 0
                name,
                key.PublicKeyInfo(),
                attributes);

            // No algorithm parameters follow the OID. The signature is taken over the encoded info
            // bytes exactly as they are placed in the request.
            byte[] sigAlg = Der.Seq(Der.Oid("1.2.840.10045.4.3.2")); // ecdsa-with-SHA256
            return Der.Seq(info, sigAlg, Der.Bits(key.Sign(info)));
        }

        /// <summary>غلاف PEM لطلب الشهادة بسطور من 64 رمزًا، ثم يُرمَّز النص كله base64
        /// كما تقبله الواجهة.</summary>
        public static string ForApi(byte[] csrDer)
        {
            string b64 = Convert.ToBase64String(csrDer);
            StringBuilder pem = new StringBuilder("-----BEGIN CERTIFICATE REQUEST-----\n");
            // Breaks the text into lines of 64 characters, with a shorter last line; 130
            // characters become lines of 64, 64 and 2.
            for (int p = 0; p < b64.Length; p += 64) pem.Append(b64.Substring(p, Math.Min(64, b64.Length - p))).Append('\n');
            pem.Append("-----END CERTIFICATE REQUEST-----");
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(pem.ToString()));
        }
    }
}
