/*
 * Represents a signed license as a field payload plus an ECDSA signature and converts it to and
 * from the armoured text described below. BuildPayload assembles the payload from a DeviceRequest
 * and issuing choices, with the shorter overloads passing null for role, trial end and activity.
 * Encode and Parse wrap and unwrap the base64 blocks, and VerifySignature checks the signature
 * against Payload.Bytes(). The read-only properties interpret payload fields on each read and fall
 * back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pelralin.Core.Licensing
{
    /// <summary>
    /// The signed license (ascii, CRLF):
    ///   -----BEGIN PELRALIN LICENSE-----
    ///   base64(payload fields)
    ///   -----SIGNATURE-----
    ///   base64(ECDSA signature over the exact payload bytes)
    ///   -----END PELRALIN LICENSE-----
    /// </summary>
    public sealed class LicenseFile
    {
        public const string Begin = "-----BEGIN PELRALIN LICENSE-----";
        public const string Sig = "-----SIGNATURE-----";
        public const string End = "-----END PELRALIN LICENSE-----";
        /// <summary>Locked device class: main = full product, sub = sale-point only, owner = the product's own trial device (see LicenseGate).</summary>
        public const string RoleMain = "main", RoleSub = "sub", RoleOwner = "owner";

        public Fields Payload;
        public byte[] Signature;

        public string LicenseId { get { return Payload.Get("license"); } }
        public string KeyId { get { return Payload.Get("key"); } }
        public string CompanyName { get { return Payload.Get("company.name"); } }
        public string CompanyLegalId { get { return Payload.Get("company.id"); } }
        public string Replaces { get { return Payload.Get("replaces"); } }
        public string Role
        {
            get
            {
                string r = Payload.Get("device.role");
                // Anything other than sub or owner, including a missing field, is treated as the
                // main role, so licenses built with a null role read as main.
                return r == RoleSub ? RoleSub : r == RoleOwner ? RoleOwner : RoleMain;
            }
        }
        /// <summary>The activity edition; empty when the field is absent (full product).</summary>
        public string Activity { get { return Payload.Get("activity") ?? ""; } }
        public bool IsTrial { get { return Payload.Get("entitlement") == "TRIAL"; } }
        /// <summary>Day the device trial licence ends (inclusive): the licence stops working the day AFTER this.</summary>
        public DateTime? Expires
        {
            // Non-null only for a TRIAL entitlement whose expires field is an exact yyyy-MM-dd
            // date; every other case gives null.
            get { DateTime d; return IsTrial && DateTime.TryParseExact(Payload.Get("expires"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null; }
        }

        public Dictionary<string, string> Signals
        {
            get
            {
                // A new dictionary is built on each read, keyed by the signal name without the
                // device. prefix, so changing it does not touch Payload.
                var d = new Dictionary<string, string>();
                foreach (var name in DeviceIdentity.Names)
                {
                    string v = Payload.Get("device." + name);
                    if (!string.IsNullOrEmpty(v)) d[name] = v;
                }
                return d;
            }
        }

        public static Fields BuildPayload(string licenseId, string keyId, DeviceRequest req,
            string companyName, string legalId, DateTime issuedUtc, string replaces, string reason)
        { return BuildPayload(licenseId, keyId, req, companyName, legalId, issuedUtc, replaces, reason, null); }

        public static Fields BuildPayload(string licenseId, string keyId, DeviceRequest req,
            string companyName, string legalId, DateTime issuedUtc, string replaces, string reason, string role)
        { return BuildPayload(licenseId, keyId, req, companyName, legalId, issuedUtc, replaces, reason, role, null); }

        public static Fields BuildPayload(string licenseId, string keyId, DeviceRequest req,
            string companyName, string legalId, DateTime issuedUtc, string replaces, string reason, string role, DateTime? trialEnd)
        { return BuildPayload(licenseId, keyId, req, companyName, legalId, issuedUtc, replaces, reason, role, trialEnd, null); }

        public static Fields BuildPayload(string licenseId, string keyId, DeviceRequest req,
            string companyName, string legalId, DateTime issuedUtc, string replaces, string reason, string role, DateTime? trialEnd, string activity)
        {
            // A null role is allowed and means no device.role field is written; any other value
            // outside the three constants is rejected before any field is added.
            if (role != null && role != RoleMain && role != RoleSub && role != RoleOwner) throw new ArgumentException("role");
            var f = new Fields()
                .Add("format", role == RoleOwner ? "2" : "1")
                .Add("license", licenseId)
                .Add("key", keyId)
                .Add("product", "PELRALIN")
                .Add("edition", "SQLSERVER-1C1D")
                .Add("company.name", companyName)
                .Add("company.id", legalId)
                .Add("device.policy", "1");
            // Signals come from the request in DeviceIdentity.Names order, so the signed bytes
            // follow a fixed field order.
            foreach (var name in DeviceIdentity.Names)
            {
                string v;
                if (req.Signals.TryGetValue(name, out v)) f.Add("device." + name, v);
            }
            // The issued date keeps only the day; a trial end writes TRIAL and that day as
            // expires, otherwise PERPETUAL with expires set to NEVER, and a null replaces or
            // reason becomes an empty string.
            f.Add("request", req.RequestId)
             .Add("issued", issuedUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Add("entitlement", trialEnd.HasValue ? "TRIAL" : "PERPETUAL")
                .Add("expires", trialEnd.HasValue ? trialEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "NEVER")
                .Add("replaces", replaces ?? "")
             .Add("reason", reason ?? "");
            if (role != null) f.Add("device.role", role); // device class (see Role)
            if (!string.IsNullOrEmpty(activity)) f.Add("activity", activity); // activity edition (see Activity property)
            return f;
        }

        public string Encode()
        {
            string b64 = Wrap(Convert.ToBase64String(Payload.Bytes()));
            string sig = Wrap(Convert.ToBase64String(Signature));
            // Each base64 block is wrapped at 64 characters, and every line, including the End
            // marker, ends in CRLF.
            return Begin + "\r\n" + b64 + "\r\n" + Sig + "\r\n" + sig + "\r\n" + End + "\r\n";
        }

        static string Wrap(string s)
        {
            var sb = new StringBuilder();
            // Splits into 64-character lines joined by CRLF with no trailing break; a
            // 150-character string becomes lines of 64, 64 and 22, and an empty string stays
            // empty.
            for (int i = 0; i < s.Length; i += 64)
            {
                if (i > 0) sb.Append("\r\n");
                sb.Append(s, i, Math.Min(64, s.Length - i));
            }
            return sb.ToString();
        }

        public static LicenseFile Parse(string text)
        {
            int b = text.IndexOf(Begin), s = text.IndexOf(Sig), e = text.IndexOf(End);
            // The three markers must appear in order; text before Begin or after End is ignored,
            // and only the first occurrence of each marker is used.
            if (b < 0 || s < b || e < s) throw new FormatException("not a license file");
            // Whitespace is stripped from both blocks, so the CRLF wrapping from Encode, or any
            // re-wrapping in transit, does not affect decoding.
            string bodyB64 = Strip(text.Substring(b + Begin.Length, s - b - Begin.Length));
            string sigB64 = Strip(text.Substring(s + Sig.Length, e - s - Sig.Length));
            return new LicenseFile
            {
                Payload = Fields.Parse(Convert.FromBase64String(bodyB64)),
                Signature = Convert.FromBase64String(sigB64),
            };
        }

        static string Strip(string s) { return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()); }

        /// <summary>Verifies the ECDSA (SHA-256) signature over the exact payload bytes.</summary>
        public bool VerifySignature(byte[] publicBlob)
        {
            // The public key is a CNG ECC public blob; VerifyData hashes the payload with SHA-256
            // and returns false on a mismatch, while a malformed blob makes the import throw.
            using (var key = CngKey.Import(publicBlob, CngKeyBlobFormat.EccPublicBlob))
            using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                return ecdsa.VerifyData(Payload.Bytes(), Signature);
        }
    }
}
