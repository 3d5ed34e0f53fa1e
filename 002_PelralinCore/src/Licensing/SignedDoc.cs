/*
 * Encodes, parses and checks a text envelope holding a field payload and its ECDSA signature.
 * Encode writes the begin marker, the base64 payload, the signature marker, the base64 signature
 * and the end marker, with each base64 block wrapped at 64 characters. Parse locates the three
 * markers, strips whitespace and decodes both blocks. Verified looks up the payload's key field in
 * LicenseKeys.Public and checks the signature with SHA-256 ECDSA.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pelralin.Core.Licensing
{
    public sealed class SignedDoc
    {
        public const string Sig = "-----SIGNATURE-----";

        public Fields Payload;
        public byte[] Signature;

        public string Encode(string begin, string end)
        {
            return begin + "\r\n"
                + Wrap(Convert.ToBase64String(Payload.Bytes())) + "\r\n"
                + Sig + "\r\n"
                + Wrap(Convert.ToBase64String(Signature)) + "\r\n"
                + end + "\r\n";
        }

        /// <summary>
        /// Example: a 150-character string becomes lines of 64, 64 and 22 characters joined by
        /// CRLF, with no trailing newline.
        /// </summary>
        private static string Wrap(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i += 64)
            {
                if (i > 0) sb.Append("\r\n");
                sb.Append(s.Substring(i, Math.Min(64, s.Length - i)));
            }
            return sb.ToString();
        }

        public static SignedDoc Parse(string text, string begin, string end)
        {
            text = text ?? "";
            int b = text.IndexOf(begin, StringComparison.Ordinal);
            int m = text.IndexOf(Sig, StringComparison.Ordinal);
            int en = text.IndexOf(end, StringComparison.Ordinal);
            // The first occurrences of the markers must come in the order begin, signature marker,
            // end; otherwise FormatException is thrown.
            if (b < 0 || m < b || en < m)
            {
                throw new FormatException("not a signed document of this kind");
            }

            // All whitespace, including the CRLF wrapping Encode adds, is removed before decoding,
            // so rewrapped text still parses; bad base64 throws FormatException.
            Func<string, byte[]> strip = (string x) => Convert.FromBase64String(new string(
                x.Where(ch => !char.IsWhiteSpace(ch)).ToArray()));

            return new SignedDoc
            {
                Payload = Fields.Parse(strip(text.Substring(b + begin.Length, m - b - begin.Length))),
                Signature = strip(text.Substring(m + Sig.Length, en - m - Sig.Length))
            };
        }

        public bool Verified()
        {
            // The payload's own key field picks the public key; an absent or unknown key gives
            // false rather than throwing.
            string key = Payload.Get("key");
            byte[] blob;
            if (key == null || !LicenseKeys.Public.TryGetValue(key, out blob))
            {
                return false;
            }
            try
            {
                using (CngKey ck = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(ck))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    // The check runs over Payload.Bytes(), so Fields must reproduce the exact
                    // signed bytes after Fields.Parse for a valid document to pass.
                    return ecdsa.VerifyData(Payload.Bytes(), Signature);
                }
            }
            catch
            {
                // A malformed key blob or signature counts as not verified.
                return false;
            }
        }
    }
}
