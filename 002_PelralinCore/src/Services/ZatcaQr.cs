/*
 * Builds and reads the base64 TLV text of a simplified-invoice QR code from five fields. Problems
 * collects every issue with the fields, and Validate turns any issues into one exception. BuildTlv
 * runs Validate first and then formats each value with Timestamp and Amount. It writes each value
 * as a tag byte, a one-byte length and the UTF-8 bytes. Encode base64-encodes that buffer and
 * enforces the character cap, Parse splits such a payload back into tag and value pairs, and Hex
 * prints raw bytes for inspection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>حقول رمز الفاتورة المبسّطة الخمسة للمرحلة الأولى.</summary>
    public sealed class ZatcaQrFields
    {
        public string SellerName;
        public string VatNumber;
        public DateTime IssuedAtUtc;
        public decimal TotalWithVat;
        public decimal VatTotal;
    }

    /// <summary>بناء رمز ZATCA (TLV مرمّز base64) بحقوله الخمسة ومراجعة تلك الحقول.</summary>
    public static class ZatcaQr
    {
        /// <summary>
        /// No byte-order mark is emitted, and throwOnInvalidBytes makes malformed UTF-16, such as a
        /// lone surrogate in the seller name, throw during GetByteCount or GetBytes instead of
        /// being silently replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        public const int MaxBase64Length = 500;
        /// <summary>
        /// The cap follows from the TLV length being a single byte, so no value can describe more
        /// than 255 bytes.
        /// </summary>
        public const int MaxValueBytes = 255;

        /// <summary>
        /// Only DateTimeKind.Utc is accepted, so Local and Unspecified values are rejected rather
        /// than silently converted. The quoted separators and invariant culture keep the output
        /// fixed regardless of the machine's culture settings.
        /// </summary>
        public static string Timestamp(DateTime utc)
        {
            if (utc.Kind != DateTimeKind.Utc)
                throw new BusinessException(L.T("err.qrTimeNotUtc"));
            return utc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resetting Kind to Unspecified makes ConvertTimeToUtc read the value as wall-clock time
        /// in the given zone, whatever Kind it arrived with; a time that falls in a clock-change
        /// gap of that zone throws.
        /// </summary>
        public static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
            => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone);

        /// <summary>المبلغ بمنزلتين عشريتين، بلا فاصلة آلاف أو عملة؛ وما زاد على منزلتين يُرفض.</summary>
        public static string Amount(decimal v)
        {
            // A value that rounding would change has too many decimals. For example, 10.005 rounds
            // to 10.00, which differs, so it is rejected, while 10.5 passes and prints as 10.50.
            if (Math.Round(v, Money.MoneyDp) != v)
                throw new BusinessException(L.T("err.qrAmountPrecision", v.ToString(CultureInfo.InvariantCulture)));
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>15 رقمًا، يبدأ بـ3 وينتهي بـ3.</summary>
        public static bool ValidVatNumber(string v)
        {
            // The range check admits only ASCII 0 to 9, so other Unicode digits that char.IsDigit
            // would accept fail here.
            if (v == null || v.Length != 15) return false;
            foreach (char c in v) if (c < '0' || c > '9') return false;
            return v[0] == '3' && v[14] == '3';
        }

        /// <summary>
        /// Every check runs, so one call can report several problems at once. A null object is the
        /// only case that returns early. Because a default DateTime has Kind Unspecified, an unset
        /// time reports not-UTC rather than a year error.
        /// </summary>
        public static List<string> Problems(ZatcaQrFields f)
        {
            var p = new List<string>();
            if (f == null)
            {
                p.Add(L.T("err.qrMissing"));
                return p;
            }
            if (string.IsNullOrWhiteSpace(f.SellerName))
                p.Add(L.T("err.qrSellerName"));
            else if (Utf8.GetByteCount(f.SellerName) > MaxValueBytes)
                p.Add(L.T("err.qrTooLong", L.T("lbl.sellerName"), Utf8.GetByteCount(f.SellerName), MaxValueBytes));
            if (string.IsNullOrWhiteSpace(f.VatNumber))
                p.Add(L.T("err.qrVatMissing"));
            else if (!ValidVatNumber(f.VatNumber))
                p.Add(L.T("err.qrVatFormat", f.VatNumber));
            if (f.IssuedAtUtc.Kind != DateTimeKind.Utc)
                p.Add(L.T("err.qrTimeNotUtc"));
            else if (f.IssuedAtUtc.Year < 2000 || f.IssuedAtUtc.Year > 2099)
                p.Add(L.T("err.qrTimeInvalid"));
            // These two checks are independent, so a negative VAT total that also exceeds the
            // grand total yields both messages.
            if (f.TotalWithVat < 0 || f.VatTotal < 0)
                p.Add(L.T("err.qrNegative"));
            if (f.VatTotal > f.TotalWithVat)
                p.Add(L.T("err.qrVatAboveTotal"));
            if (Math.Round(f.TotalWithVat, Money.MoneyDp) != f.TotalWithVat || Math.Round(f.VatTotal, Money.MoneyDp) != f.VatTotal)
                p.Add(L.T("err.qrAmountPrecision",
                    f.TotalWithVat.ToString(CultureInfo.InvariantCulture) + " / " + f.VatTotal.ToString(CultureInfo.InvariantCulture)));
            return p;
        }

        public static void Validate(ZatcaQrFields f)
        {
            var p = Problems(f);
            if (p.Count > 0)
                throw new BusinessException(string.Join(Environment.NewLine, p));
        }

        /// <summary>TLV بوسوم 1 إلى 5: الاسم والرقم الضريبي والوقت والإجمالي والضريبة،
        /// كل قيمة بترميز UTF-8 وطولها بايت واحد.</summary>
        public static byte[] BuildTlv(ZatcaQrFields f)
        {
            // Validation must come first, because the Trim and Amount calls below would otherwise
            // meet a null name or an amount with too many decimals.
            Validate(f);
            // The position in this array fixes the tag number: index 0 becomes tag 1, up to tag 5
            // for the VAT total.
            string[] vals = new string[]
            {
                f.SellerName.Trim(),
                f.VatNumber,
                Timestamp(f.IssuedAtUtc),
                Amount(f.TotalWithVat),
                Amount(f.VatTotal)
            };
            var all = new List<byte>();
            for (int i = 0; i < vals.Length; i++)
            {
                byte[] b = Utf8.GetBytes(vals[i]);
                // This recheck covers all five values, including the formatted ones, and the name
                // after trimming, which cannot be longer than the untrimmed name Problems
                // measured.
                if (b.Length > MaxValueBytes)
                    throw new BusinessException(L.T("err.qrTooLong", "#" + (i + 1), b.Length, MaxValueBytes));
                // A 15-digit VAT number, for example, becomes byte 2, byte 15 and then its 15
                // ASCII bytes.
                all.Add((byte)(i + 1));
                all.Add((byte)b.Length);
                all.AddRange(b);
            }
            return all.ToArray();
        }

        /// <summary>النص الخام للرمز = base64 لـTLV بلا فاصلة سطر، حدّه 500 حرف.</summary>
        public static string Encode(ZatcaQrFields f)
        {
            // Base64 turns each 3 bytes into 4 characters, rounded up, so a 200-byte TLV gives 268
            // characters, under the 500 cap.
            string b64 = Convert.ToBase64String(BuildTlv(f), Base64FormattingOptions.None);
            if (b64.Length > MaxBase64Length)
                throw new BusinessException(L.T("err.qrPayloadTooLong", b64.Length, MaxBase64Length));
            return b64;
        }

        /// <summary>قراءة عكسية للرمز: الوسوم بترتيبها، والقيم نصوص UTF-8.</summary>
        public static List<KeyValuePair<int, string>> Parse(string base64)
        {
            // Invalid base64 throws FormatException here. Tags are neither checked nor
            // deduplicated, so unknown or repeated tags come back in payload order.
            byte[] data = Convert.FromBase64String(base64);
            var tags = new List<KeyValuePair<int, string>>();
            int i = 0;
            while (i < data.Length)
            {
                // Each record needs at least its tag byte and its length byte; a lone trailing
                // byte is reported as truncated.
                if (i + 2 > data.Length) throw new FormatException("TLV truncated at byte " + i);
                int tag = data[i], len = data[i + 1];
                // A zero length is allowed and yields an empty string for that tag.
                if (i + 2 + len > data.Length) throw new FormatException("TLV value of tag " + tag + " overruns the payload");
                tags.Add(new KeyValuePair<int, string>(tag, Utf8.GetString(data, i + 2, len)));
                i += 2 + len;
            }
            return tags;
        }

        /// <summary>
        /// Lowercase, two digits per byte; a null array throws.
        /// </summary>
        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
