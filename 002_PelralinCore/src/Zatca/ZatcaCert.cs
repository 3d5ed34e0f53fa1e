using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Pelralin.Core.Zatca
{
    /// <summary>الشهادة كما يعيدها ZATCA: شهادة X.509 بترميز base64 (أي PEM بلا سطور BEGIN/END).
    /// الرقم التسلسلي والمفتاح العمومي والتوقيع تُقرأ ببدائيات Der،
    /// والمصدِر والموضوع وتاريخ الانتهاء من X509Certificate2.</summary>
    public sealed class ZatcaCert
    {
        public string Base64;
        public byte[] DerBytes;         // الشهادة كاملة بترميز DER
        public string IssuerName;       // اسم مصدِر الشهادة
        public string SerialDecimal;    // الرقم التسلسلي بصيغة عشرية
        public string Subject;
        public DateTime NotAfter;
        public byte[] SignatureValue;   // توقيع المصدِر على TBS الشهادة
        public byte[] PublicPoint;      // نقطة المفتاح العمومي كما في BIT STRING
        public byte[] PublicKeyInfo;    // SubjectPublicKeyInfo

        public static ZatcaCert FromBase64(string b64)
        {
            // Accepts either a bare base64 body or a PEM block; everything after this works on the
            // DER bytes decoded from it.
            b64 = EgsKey.StripPem(b64);
            var c = new ZatcaCert { Base64 = b64, DerBytes = Convert.FromBase64String(b64) };

            // هيكل X.509 (RFC 5280): [0] tbsCertificate, 1 signatureAlgorithm, 2 signature.
            List<Der.Node> cert = Der.Children(Der.Read(c.DerBytes, 0));
            List<Der.Node> tbs = Der.Children(cert[0]);
            // الإصدار [0] اختياري؛ بعده: serialNumber, signature(alg), issuer, validity, subject, subjectPKI.
            int k = tbs[0].Tag == 0xA0 ? 1 : 0;
            // Serial is an unsigned big-endian INTEGER value; a leading 0x00 sign byte adds
            // nothing because ToDecimal drops leading zeros.
            c.SerialDecimal = ToDecimal(tbs[k].Value);

            // SPKI is the sixth field after the serial, so index k+5 holds whether or not the
            // version tag is present.
            Der.Node spki = tbs[k + 5];
            c.PublicKeyInfo = spki.Whole;
            // داخل SPKI: تسلسل الخوارزمية ثم BIT STRING؛ بايته الأول عدد البتات غير المستعملة
            // فلا يدخل ضمن النقطة.
            List<Der.Node> spkiParts = Der.Children(spki);
            byte[] bits = spkiParts[1].Value;
            c.PublicPoint = bits.Skip(1).ToArray();
            // The signature is also a BIT STRING, so its unused-bits byte is skipped the same way
            // as for the point.
            c.SignatureValue = cert[2].Value.Skip(1).ToArray();
            // Issuer, subject and expiry come from the framework parser; the instance is disposed
            // once they are copied.
            using (var x = new X509Certificate2(c.DerBytes))
            {
                c.IssuerName = x.Issuer;
                c.Subject = x.Subject;
                c.NotAfter = x.NotAfter;
            }
            return c;
        }

        /// <summary>تحويل عدد صحيح بلا إشارة (big-endian) إلى نص عشري: كل بايت يضرب
        /// الخانات العشرية المتراكمة في 256 ويضاف إليها.</summary>
        public static string ToDecimal(byte[] v)
        {
            // Each entry holds one decimal digit, least significant first, so growing the number
            // only appends.
            var cols = new List<int> { 0 };                 // خانات عشرية بالترتيب الأدنى
            foreach (byte b in v)
            {
                int carry = b;
                for (int i = 0; i < cols.Count; i++)
                {
                    // Peak value is 9*256+carry, far below int range, so any length of input is
                    // handled without overflow.
                    int n = cols[i] * 256 + carry;
                    cols[i] = n % 10;
                    carry = n / 10;
                }
                // Leftover carry becomes new high digits. Example: bytes 01 00 give 1, then 256,
                // so the digits read "256".
                while (carry > 0) { cols.Add(carry % 10); carry /= 10; }
            }
            var sb = new StringBuilder();
            for (int i = cols.Count - 1; i >= 0; i--) sb.Append((char)('0' + cols[i]));
            string s = sb.ToString().TrimStart('0');
            // Empty input or all-zero bytes trim to nothing, so "0" is returned instead.
            return s.Length == 0 ? "0" : s;
        }
    }
}
