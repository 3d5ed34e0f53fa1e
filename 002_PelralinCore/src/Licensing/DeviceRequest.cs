/*
 * Packages this computer's identity signals and the buyer's company details into one pasteable
 * text, and turns such text back into an object. ForThisComputer validates the input and gathers
 * the signals. Encode serialises the fields, appends a short SHA-256 checksum and prefixes Head.
 * Decode reverses each step, checking the prefix, then the checksum, then the format and product
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Licensing
{
    /// <summary>
    /// The small text the buyer sends. It carries NO secret; it only proves which machine is asking.
    /// ALMO-REQ1: base64(payload fields) "." first 4 bytes of SHA-256(payload) in hex.
    /// Fields: format, request, product, edition, company.name, company.id, device.policy,
    ///         device.<name> for each collected signal, machine, app, created (yyyy-MM-ddTHH:mm:ssZ).
    /// </summary>
    public sealed class DeviceRequest
    {
        public const string Head = "ALMO-REQ1:";

        public string RequestId;
        public string CompanyName;
        public string CompanyLegalId;
        public string MachineName;
        public string AppVersion;
        public DateTime CreatedUtc;
        /// <summary>
        /// Filled only by Decode from the edition field; ForThisComputer leaves it null and Encode
        /// writes a fixed edition instead of it.
        /// </summary>
        public string EditionRequested;
        public Dictionary<string, string> Signals = new Dictionary<string, string>();

        public static DeviceRequest ForThisComputer(string companyName, string legalId, string appVersion)
        {
            if (string.IsNullOrWhiteSpace(companyName))
                throw new BusinessException("أدخل الاسم القانوني للمنشأة.");
            // The legal id is checked in normalised form and needs at least five characters, but
            // below it is stored only trimmed.
            if (CompanyIdentity.NormId(legalId).Length < 5)
                throw new BusinessException("أدخل المعرّف الثابت للمنشأة (الرقم الضريبي أو رقم السجل التجاري).");
            var sig = DeviceIdentity.Current();
            // At least two device signals are required before a request can be built.
            if (sig.Count < 2)
                throw new BusinessException("تعذّر قراءة معرّفات كافية لهذا الجهاز. تواصل مع الدعم الفني.");
            return new DeviceRequest
            {
                RequestId = Guid.NewGuid().ToString("D"),
                CompanyName = companyName.Trim(),
                CompanyLegalId = legalId.Trim(),
                MachineName = Environment.MachineName,
                AppVersion = appVersion,
                CreatedUtc = DateTime.UtcNow,
                Signals = sig,
            };
        }

        public string Encode()
        {
            var f = new Fields()
                .Add("format", "1")
                .Add("product", "PELRALIN")
                .Add("edition", "SQLSERVER-1C1D")
                .Add("request", RequestId)
                .Add("company.name", CompanyName)
                .Add("company.id", CompanyLegalId)
                .Add("device.policy", "1")
                .Add("machine", MachineName)
                .Add("app", AppVersion)
                .Add("created", CreatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            // Signals are written in DeviceIdentity.Names order rather than dictionary order, so
            // the payload bytes follow a fixed order; entries whose names are not listed are
            // dropped.
            foreach (var name in DeviceIdentity.Names)
            {
                string v;
                if (Signals.TryGetValue(name, out v)) f.Add("device." + name, v);
            }
            byte[] payload = f.Bytes();
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(payload);
                // BitConverter yields dash-separated uppercase pairs such as 1A-2B-3C-4D; removing
                // the dashes leaves the eight hex characters after the dot, which catch a damaged
                // or partial paste.
                return Head + Convert.ToBase64String(payload) + "."
                    + BitConverter.ToString(h, 0, 4).Replace("-", "");
            }
        }

        public static DeviceRequest Decode(string text)
        {
            // All whitespace is removed first, so a wrapped or indented paste decodes the same;
            // null is treated as empty and then fails the prefix check.
            string s = new string((text ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!s.StartsWith(Head)) throw new BusinessException("رمز الطلب غير صالح (البداية غير صحيحة).");
            s = s.Substring(Head.Length);
            // Base64 never contains a dot, so the last dot separates the payload from the
            // checksum.
            int dot = s.LastIndexOf('.');
            if (dot < 0) throw new BusinessException("رمز الطلب غير مكتمل.");

            byte[] payload;
            try { payload = Convert.FromBase64String(s.Substring(0, dot)); }
            catch { throw new BusinessException("رمز الطلب تالف."); }
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(payload);
            string got = BitConverter.ToString(h, 0, 4).Replace("-", "");
            // The received checksum is uppercased, so lowercase hex such as 1a2b3c4d is accepted
            // as 1A2B3C4D.
            if (got != s.Substring(dot + 1).ToUpperInvariant())
                throw new BusinessException("رمز الطلب تالف (فشل التحقق من سلامته). انسخه كاملاً مرة أخرى.");

            var f = Fields.Parse(payload);
            if (f.Get("format") != "1" || f.Get("product") != "PELRALIN")
                throw new BusinessException("رمز الطلب ليس لهذا المنتج.");
            // An unparsable created value yields default(DateTime) instead of an error, so
            // decoding does not depend on the timestamp.
            var r = new DeviceRequest
            {
                RequestId = f.Get("request"),
                CompanyName = f.Get("company.name"),
                CompanyLegalId = f.Get("company.id"),
                MachineName = f.Get("machine"),
                AppVersion = f.Get("app"),
                CreatedUtc = DateTime.TryParse(f.Get("created"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var c) ? c : default(DateTime),
                EditionRequested = f.Get("edition"),
            };
            foreach (var name in DeviceIdentity.Names)
            {
                var v = f.Get("device." + name);
                // Empty or absent device fields are skipped, so Signals holds only names that have
                // a value.
                if (!string.IsNullOrEmpty(v)) r.Signals[name] = v;
            }
            return r;
        }
    }
}
