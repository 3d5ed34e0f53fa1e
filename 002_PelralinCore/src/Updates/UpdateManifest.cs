/*
 * Defines the update manifest text format and every check run on it. A manifest is a Fields
 * payload plus a signature, which Encode writes as wrapped Base64 between the Begin, Sig and End
 * lines and Parse reads back without judging it. The typed properties read payload fields and fall
 * back to empty, -1, null or DateTime.MinValue when a field is missing or malformed, and
 * UpdateVerifier treats those fallbacks as failures. Authentic checks the key, signature,
 * revocation, product identity and expiry. Check and Installable run it first, then add version,
 * sequence, rollout and setup rules, and report the outcome through UpdateCheckResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Updates
{
    /// <summary>
    /// ملف بيان تحديث المحور: payload بحقول مفاتيح مع توقيع ECDSA، كلاهما
    /// بصيغة Base64 بين سطر البداية وسطر النهاية.
    /// </summary>
    public sealed class UpdateManifest
    {
        public const string Begin = "-----BEGIN MEHWAR UPDATE-----";
        public const string Sig = "-----SIGNATURE-----";
        public const string End = "-----END MEHWAR UPDATE-----";
        public const string Kind = "mehwar-update";
        public const string Format = "1";
        /// <summary>
        /// Counted in characters; Parse throws before it searches for markers or decodes Base64
        /// when the text is longer than this.
        /// </summary>
        public const int MaxTextLength = 65536;
        /// <summary>
        /// 314572800 is 300 × 1024 × 1024; BuildPayload and Authentic both require package.size to
        /// lie in 1..this value.
        /// </summary>
        public const long MaxPackageBytes = 314572800L;

        public Fields Payload;
        public byte[] Signature;

        public string KeyId { get { return Payload.Get("key"); } }
        /// <summary>
        /// Returns -1 when seq is missing or not plain digits, since NumberStyles.None refuses
        /// signs and spaces; Authentic rejects any negative value, so -1 never passes.
        /// </summary>
        public long Sequence
        {
            get
            {
                long s;
                return long.TryParse(Payload.Get("seq"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out s) ? s : -1;
            }
        }
        public string Channel { get { return Payload.Get("channel") ?? ""; } }
        /// <summary>
        /// Null unless the field has exactly three dotted parts (see UpdateVersion.Parse);
        /// Authentic rejects a null Version, so later checks can compare it directly.
        /// </summary>
        public Version Version { get { return UpdateVersion.Parse(Payload.Get("version")); } }
        /// <summary>
        /// A missing or malformed min.from becomes 0.0.0, so the TooOld check passes for every
        /// installed version.
        /// </summary>
        public Version MinFrom
        {
            get { return UpdateVersion.Parse(Payload.Get("min.from")) ?? new Version(0, 0, 0); }
        }
        public string Schema { get { return Payload.Get("schema") ?? ""; } }
        /// <summary>مفاتيح التحديث المُلغاة بهذا البيان (مفصولة بفاصلة).</summary>
        public string[] Revoke
        {
            // Entries are trimmed and upper-cased, so "u3, U2" yields ["U3", "U2"], the form
            // UpdateKeyRank.Rank expects with its leading 'U'.
            get
            {
                var raw = Payload.Get("revoke") ?? "";
                var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return parts.Select(x => x.Trim().ToUpperInvariant()).ToArray();
            }
        }
        public bool Mandatory { get { return Payload.Get("mandatory") == "1"; } }
        public string Policy
        {
            // policy مفقود أو غير معروف → يُشتق من mandatory
            // (1↔mandatory، 0↔optional).
            get
            {
                var v = Payload.Get("policy");
                // Matching is case-sensitive: "Mandatory" is not recognised and falls back to the
                // mandatory flag.
                if (v == "optional" || v == "recommended" || v == "mandatory") return v;
                return Mandatory ? "mandatory" : "optional";
            }
        }
        public bool Paused { get { return Payload.Get("paused") == "1"; } }
        /// <summary>
        /// Only the exact value "pilot" limits the rollout; a missing or different value means the
        /// release is for all.
        /// </summary>
        public bool PilotOnly { get { return Payload.Get("rollout") == "pilot"; } }
        /// <summary>
        /// Upper-cased because PilotHash yields upper-case hex and Check compares the two with
        /// exact string equality.
        /// </summary>
        public string[] Pilot
        {
            get
            {
                var raw = Payload.Get("pilot") ?? "";
                var parts = raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                return parts.Select(s => s.Trim().ToUpperInvariant()).ToArray();
            }
        }
        public string Notes
        {
            // Undoes BuildPayload's encoding of line breaks as " | "; a literal " | " typed into
            // the notes also comes back as a line break.
            get { return (Payload.Get("notes") ?? "").Replace(" | ", Environment.NewLine); }
        }
        public string PackageName { get { return Payload.Get("package.name") ?? ""; } }
        public string PackagePath { get { return Payload.Get("package.path") ?? ""; } }
        public string PackageSha256 { get { return (Payload.Get("package.sha256") ?? "").ToUpperInvariant(); } }
        public long PackageSize
        {
            get
            {
                long s;
                return long.TryParse(Payload.Get("package.size"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out s) ? s : -1;
            }
        }

        /// <summary>ملف الإعداد الكامل المرتبط بهذا الإصدار.</summary>
        public string SetupName { get { return Payload.Get("setup.name") ?? ""; } }
        public string SetupUrl { get { return Payload.Get("setup.url") ?? ""; } }
        public string SetupSha256 { get { return (Payload.Get("setup.sha256") ?? "").ToUpperInvariant(); } }
        public long SetupSize
        {
            get
            {
                long s;
                return long.TryParse(Payload.Get("setup.size"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out s) ? s : -1;
            }
        }
        /// <summary>
        /// True only when the flag is exactly "1" and a setup name is present; a flag without a
        /// name leaves the manifest an ordinary update.
        /// </summary>
        public bool SetupRequired { get { return Payload.Get("setup.required") == "1" && SetupName.Length > 0; } }

        // وقت UTC.
        public DateTime IssuedUtc { get { return UpdateVersion.ParseUtc(Payload.Get("issued")); } }
        /// <summary>
        /// Both times use ParseUtc, so a missing or malformed issued or expires field becomes
        /// DateTime.MinValue, which Authentic rejects.
        /// </summary>
        public DateTime ExpiresUtc { get { return UpdateVersion.ParseUtc(Payload.Get("expires")); } }

        public static readonly Version SetupAwareSince = new Version(3, 31, 1);

        public static Fields BuildPayload(
            string keyId, long seq, string channel, Version version, Version minFrom, string schema,
            bool mandatory, bool paused, bool pilotOnly, IEnumerable<string> pilotHashes, string notes,
            string packageName, string packagePath, string sha256, long size,
            DateTime issuedUtc, DateTime expiresUtc)
        {
            return BuildPayload(keyId, seq, channel, version, minFrom, schema,
                mandatory ? "mandatory" : "optional", paused, pilotOnly, pilotHashes,
                notes, packageName, packagePath, sha256, size, issuedUtc, expiresUtc, null);
        }

        /// <summary>policy واحد من optional|recommended|mandatory؛ mandatory=1 يُصدر
        /// تلقائيًا عندما policy=mandatory. revoke = مفاتيح التحديث المُلغاة،
        /// موقّعة ضمن payload.
        /// </summary>
        public static Fields BuildPayload(
            string keyId, long seq, string channel, Version version, Version minFrom, string schema,
            string policy, bool paused, bool pilotOnly, IEnumerable<string> pilotHashes, string notes,
            string packageName, string packagePath, string sha256, long size,
            DateTime issuedUtc, DateTime expiresUtc, IEnumerable<string> revoke)
        {
            // Arguments are validated before any field is written; several of these checks match
            // ones Authentic applies later, such as the hash length, the size range and the safe
            // package path.
            if (policy != "optional" && policy != "recommended" && policy != "mandatory")
                throw new ArgumentException("policy");
            bool mandatory = policy == "mandatory";
            if (version == null) throw new ArgumentException("version");
            if (string.IsNullOrEmpty(sha256) || sha256.Length != 64) throw new ArgumentException("sha256");
            if (size <= 0 || size > MaxPackageBytes) throw new ArgumentException("size");
            if (expiresUtc <= issuedUtc) throw new ArgumentException("expires");
            if (!UpdatePaths.IsSafeRelative(packagePath)) throw new ArgumentException("package path");
            // Product and edition are written with the same constants Authentic compares against.
            // Issued and expires use the exact format that ParseUtc reads, to whole seconds.
            var f = new Fields()
                .Add("format", UpdateManifest.Format)
                .Add("kind", UpdateManifest.Kind)
                .Add("product", "PELRALIN")
                .Add("edition", "SQLSERVER-1C1D")
                .Add("key", keyId)
                .Add("seq", seq.ToString(CultureInfo.InvariantCulture))
                .Add("channel", channel ?? "stable")
                .Add("version", UpdateVersion.Text(version))
                .Add("min.from", UpdateVersion.Text(minFrom ?? new Version(0, 0, 0)))
                .Add("schema", schema ?? "")
                .Add("mandatory", mandatory ? "1" : "0")
                .Add("policy", policy)
                .Add("revoke", string.Join(",", (revoke ?? Enumerable.Empty<string>())
                    .Where(r => !string.IsNullOrEmpty(r)).Select(r => r.Trim().ToUpperInvariant())))
                .Add("paused", paused ? "1" : "0")
                .Add("rollout", pilotOnly ? "pilot" : "all")
                .Add("pilot", string.Join(",", (pilotHashes ?? Enumerable.Empty<string>())
                    .Select(h => h.Trim().ToUpperInvariant()).Where(h => h.Length > 0)))
                .Add("notes", (notes ?? "").Replace("\r\n", " | ").Replace("\n", " | "))
                .Add("package.name", packageName ?? "")
                .Add("package.path", packagePath)
                .Add("package.sha256", sha256.ToUpperInvariant())
                .Add("package.size", size.ToString(CultureInfo.InvariantCulture))
                .Add("issued", issuedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
                .Add("expires", expiresUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            // No setup.* fields are written here, so SetupRequired stays false unless the caller
            // adds them.
            return f;
        }

        public string Encode()
        {
            // Payload and Signature must both be set. The CRLF line ends are cosmetic, because
            // Parse removes all whitespace before decoding.
            return Begin + "\r\n"
                 + Wrap(Convert.ToBase64String(Payload.Bytes())) + "\r\n"
                 + Sig + "\r\n"
                 + Wrap(Convert.ToBase64String(Signature)) + "\r\n"
                 + End + "\r\n";
        }

        /// <summary>
        /// Splits the string into lines of at most 64 characters: a 150-character string gives
        /// lines of 64, 64 and 22 characters, and an empty string gives an empty result.
        /// </summary>
        static string Wrap(string s)
        {
            var sb = new StringBuilder();
            for (int p = 0; p < s.Length; p += 64)
            {
                if (p > 0) sb.Append("\r\n");
                sb.Append(s.Substring(p, Math.Min(64, s.Length - p)));
            }
            return sb.ToString();
        }

        /// <summary>يحلّل النص إلى بيان (بدون أي حكم). يرمي عند البنية الخاطئة.</summary>
        public static UpdateManifest Parse(string text)
        {
            // Null or text longer than MaxTextLength throws FormatException, as do the marker and
            // Base64 failures below; Authentic turns any exception from here into Corrupt.
            if (text == null || text.Length > MaxTextLength)
                throw new FormatException("manifest size");
            var b = text.IndexOf(Begin, StringComparison.Ordinal);
            var s = text.IndexOf(Sig, StringComparison.Ordinal);
            var e = text.IndexOf(End, StringComparison.Ordinal);
            // Each marker is found at its first occurrence, and the three must appear in the order
            // Begin, Sig, End; a signature block placed before the begin line, or any missing
            // marker, fails.
            if (b < 0 || s < b || e < s) throw new FormatException("not an update manifest");
            // Clean strips the line breaks inserted by Wrap and any other whitespace, so text
            // whose wrapping was edited by hand still decodes.
            string body = Clean(text.Substring(b + Begin.Length, s - b - Begin.Length));
            string sigB64 = Clean(text.Substring(s + Sig.Length, e - s - Sig.Length));
            // Convert.FromBase64String throws FormatException on invalid Base64, so a damaged body
            // or signature never produces a manifest.
            return new UpdateManifest
            {
                Payload = Fields.Parse(Convert.FromBase64String(body)),
                Signature = Convert.FromBase64String(sigB64)
            };
        }

        static string Clean(string s)
        {
            return new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray());
        }
    }

    public static class UpdateVersion
    {
        public static Version Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // إصدارات المحور بثلاثة أجزاء فقط؛ غير ذلك يُرفض.
            if (s.Split('.').Length != 3) return null;
            Version v;
            if (!Version.TryParse(s, out v)) return null;
            return new Version(v.Major, v.Minor, v.Build);
        }

        public static string Text(Version v)
        {
            // A Build of -1, as in new Version(3, 1), prints as 0, giving "3.1.0".
            return v.Major + "." + v.Minor + "." + Math.Max(0, v.Build);
        }

        public static DateTime ParseUtc(string s)
        {
            DateTime d;
            // Requires the exact form with a trailing Z; AssumeUniversal together with
            // AdjustToUniversal returns a UTC-kind value. Null is treated as empty, and any
            // failure returns DateTime.MinValue.
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d)
                ? d : DateTime.MinValue;
        }

        public static Version Installed
        {
            get
            {
                var v = typeof(UpdateVersion).Assembly.GetName().Version;
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        public static string SchemaSignature
        {
            get
            {
                // Produces text like "core=36;a=2;b=5": the core entry comes first, then each
                // schema track as key=Latest in ordinal key order.
                var parts = new List<string> { "core=" + 36 };
                // ترتيب بالمفتاح لا اعتمادًا على ترتيب المصفوفة الثابتة: إضافة
                // قطاع جديد لا تغيّر بصمة النسخة القديمة كذلك.
                foreach (var t in EditionModules.EditionRegistry.SchemaTracks.OrderBy(t => t.Key, System.StringComparer.Ordinal))
                    parts.Add(t.Key + "=" + t.Latest);
                return string.Join(";", parts);
            }
        }

        public static string PilotHash(string licenseId)
        {
            using (var sha = SHA256.Create())
            {
                // The fixed prefix is hashed together with the license id, with null treated as
                // empty; the result is the first 16 upper-case hex characters, that is, the first
                // 8 bytes of the digest.
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes("mehwar-pilot|" + (licenseId ?? "")));
                return BitConverter.ToString(b).Replace("-", "").Substring(0, 16);
            }
        }
    }

    /// <summary>نتيجة فحص تحديث.</summary>
    public sealed class UpdateCheckResult
    {
        public UpdateVerdict Verdict;
        public UpdateManifest Manifest;
        public string Message;

        /// <summary>
        /// Only Offer counts as Ok. NotNewer, TooOld, Paused, NotInRing and NeedsFullSetup are
        /// neither Ok nor Rejected, which separates "nothing to install now" from a refused file.
        /// </summary>
        public bool Ok { get { return Verdict == UpdateVerdict.Offer; } }
        public bool Rejected
        {
            get
            {
                return Verdict == UpdateVerdict.Corrupt || Verdict == UpdateVerdict.UnknownKey
                    || Verdict == UpdateVerdict.BadSignature || Verdict == UpdateVerdict.WrongProduct
                    || Verdict == UpdateVerdict.Expired || Verdict == UpdateVerdict.Replayed
                    || Verdict == UpdateVerdict.NoKeys;
            }
        }
    }

    /// <summary>
    /// تحقق ملفات التحديث.
    ///
    /// الترتيب: صحة البنية → المفتاح المعتمد → التوقيع → المنتج → الصلاحية →
    /// الإصدار → حاجز الصعود. البيان الموقّع لبرنامج آخر يُرفض قبل مقارنة
    /// الإصدارات.
    /// </summary>
    public static class UpdateVerifier
    {
        /// <summary>سماحية صلاحية البيان لجهاز فرعي.</summary>
        public static readonly TimeSpan SubDeviceGrace = TimeSpan.FromDays(90);

        /// <param name="text">نص ملف التحديث.</param>
        /// <param name="nowUtc">الساعة الموثوقة.</param>
        /// <param name="installed">الإصدار الحالي للبرنامج.</param>
        /// <param name="lastAcceptedSeq">آخر تسلسل مقبول على هذا الجهاز (منع إعادة ملف قديم).</param>
        /// <param name="licenseId">هوية الرخصة، لفحص حلقة التجربة.</param>
        public static UpdateCheckResult Check(string text, DateTime nowUtc, Version installed, long lastAcceptedSeq, string licenseId)
        {
            // Authentic runs first, so every later step works on a manifest whose key, signature,
            // identity and expiry have already been accepted.
            var a = Authentic(text, nowUtc);
            if (!a.Ok) return a;
            var m = a.Manifest;

            // An equal sequence passes, so the manifest last accepted can be checked again; only a
            // strictly lower sequence counts as a replay.
            if (m.Sequence < lastAcceptedSeq)
                return R(UpdateVerdict.Replayed, m, "ملف التحديث أقدم من آخر بيان قبله هذا الجهاز — رُفض.");
            if (m.Version <= installed)
                return R(UpdateVerdict.NotNewer, m, "البرنامج محدّث (الإصدار " + UpdateVersion.Text(installed) + ").");
            // Example: installed 3.28.0 with min.from 3.29.0 gives TooOld, even though the
            // manifest's version is newer.
            if (installed < m.MinFrom)
                return R(UpdateVerdict.TooOld, m, "هذا التحديث يحتاج الإصدار " + UpdateVersion.Text(m.MinFrom) + " على الأقل؛ ثبّت ملف الإعداد الكامل أولًا.");
            if (m.Paused)
                return R(UpdateVerdict.Paused, m, "نشر الإصدار " + UpdateVersion.Text(m.Version) + " موقوف مؤقتًا من المالك.");
            // A pilot-only release is offered only when a license id is given and its PilotHash
            // appears in the signed pilot list.
            if (m.PilotOnly && (string.IsNullOrEmpty(licenseId)
                || !m.Pilot.Contains(UpdateVersion.PilotHash(licenseId))))
                return R(UpdateVerdict.NotInRing, m, "الإصدار " + UpdateVersion.Text(m.Version) + " متاح الآن للعملاء التجريبيين فقط.");

            // Checked last, so NeedsFullSetup is returned only for manifests that pass every other
            // rule.
            if (m.SetupRequired)
                return NeedsSetup(m);

            return R(UpdateVerdict.Offer, m,
                "يتوفر الإصدار " + UpdateVersion.Text(m.Version)
                + (m.Mandatory ? " (تحديث إلزامي)" : "") + ".");
        }

        /// <summary>تحقق بنيوي+مفتاح+توقيع+ملكية المنتج+صلاحية.</summary>
        public static UpdateCheckResult Authentic(string text, DateTime nowUtc)
        {
            return Authentic(text, nowUtc, false);
        }

        public static UpdateCheckResult Authentic(string text, DateTime nowUtc, bool ignoreExpiry)
        {
            if (UpdateKeys.Public.Count == 0)
                return R(UpdateVerdict.NoKeys, null, "هذه النسخة لا تحتوي مفتاح تحقق للتحديثات؛ التحديث التلقائي غير متاح.");

            UpdateManifest m;
            try { m = UpdateManifest.Parse(text); }
            catch { return R(UpdateVerdict.Corrupt, null, "ملف التحديث تالف أو ليس ملف تحديث للمحور."); }

            byte[] spki;
            if (m.KeyId == null || !UpdateKeys.Public.TryGetValue(m.KeyId, out spki))
                return R(UpdateVerdict.UnknownKey, m, "ملف التحديث موقّع بمفتاح غير معتمد لهذا البرنامج — رُفض.");

            bool sig;
            try
            {
                // The blob is imported as an ECC public key and the payload is verified with
                // SHA-256; any exception, such as one from a malformed key blob, counts as a
                // failed signature.
                using (var key = CngKey.Import(spki, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                    sig = ecdsa.VerifyData(m.Payload.Bytes(), m.Signature);
            }
            catch { sig = false; }
            if (!sig)
                return R(UpdateVerdict.BadSignature, m, "توقيع ملف التحديث غير صحيح (الملف معدّل أو غير صادر من المالك) — رُفض.");

            // مفتاح ملغى يُرفض بعد التوقيع مباشرة ولو كان الإصدار أحدث.
            if (RevokedUpdateKeys.IsRevoked(m.KeyId))
                return R(UpdateVerdict.UnknownKey, m, "مفتاح توقيع هذا التحديث ألغاه المالك — رُفض.");
            // Learning runs after the signature and revocation checks but before the product and
            // expiry checks, so a validly signed manifest records its revocations even if it is
            // then rejected as WrongProduct or Expired.
            if (m.Revoke.Length > 0)
                RevokedUpdateKeys.Learn(m);

            var p = m.Payload;
            // All these identity and completeness failures share the single WrongProduct verdict;
            // SetupRef.Problem returning any non-null value also ends up here.
            if (p.Get("format") != UpdateManifest.Format
                || p.Get("kind") != UpdateManifest.Kind
                || p.Get("product") != "PELRALIN"
                || p.Get("edition") != "SQLSERVER-1C1D"
                || m.Version == null || m.Sequence < 0
                || m.PackageSha256.Length != 64 || m.PackageSize <= 0 || m.PackageSize > UpdateManifest.MaxPackageBytes
                || !UpdatePaths.IsSafeRelative(m.PackagePath)
                || m.IssuedUtc == DateTime.MinValue || m.ExpiresUtc == DateTime.MinValue
                || SetupRef.Problem(m) != null)
                return R(UpdateVerdict.WrongProduct, m, "ملف التحديث لبرنامج أو إصدار آخر، أو بياناته ناقصة — رُفض.");
            // Expiry is the last check, and ignoreExpiry skips it; UpdateFloor uses this to keep
            // reading a stored mandatory manifest after it expires. The issue time only has to be
            // present and is never compared with nowUtc.
            if (!ignoreExpiry && nowUtc > m.ExpiresUtc)
                return R(UpdateVerdict.Expired, m, "ملف التحديث منتهي الصلاحية (" + m.ExpiresUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ") — رُفض.");

            return R(UpdateVerdict.Offer, m, "ملف تحديث موقّع وصالح.");
        }

        /// <summary>
        /// هل يصلح البيان لتركيب فوق إصدار مثبت؟ يجمع الحراس الثلاثة
        /// (هوية/توقيع+منع، ترتيب إصدار، حاجز صعود).
        /// </summary>
        public static UpdateCheckResult Installable(string text, DateTime nowUtc, Version installed)
        {
            return Installable(text, nowUtc, installed, false);
        }

        /// <summary><paramref name="subDeviceGrace"/>: تُفحص الصلاحية مع سماحية
        /// <see cref="SubDeviceGrace"/>.</summary>
        public static UpdateCheckResult Installable(string text, DateTime nowUtc, Version installed, bool subDeviceGrace)
        {
            // The grace shifts the clock back 90 days: a manifest that expired 30 days ago is
            // checked as if 60 days remained, so it still passes.
            var a = subDeviceGrace ? Authentic(text, nowUtc - SubDeviceGrace) : Authentic(text, nowUtc);
            if (!a.Ok) return a;
            var m = a.Manifest;
            // Unlike Check, no sequence, pause or pilot rule applies here; only version order, the
            // minimum starting version and the setup requirement are checked.
            if (m.Version <= installed)
                return R(UpdateVerdict.NotNewer, m,
                    "الإصدار " + UpdateVersion.Text(m.Version) + " ليس أحدث من البرنامج المثبت ("
                    + UpdateVersion.Text(installed) + ") — لا يُثبَّت إصدار أقدم أو مساوٍ.");
            if (installed < m.MinFrom)
                return R(UpdateVerdict.TooOld, m, "هذا التحديث يحتاج الإصدار " + UpdateVersion.Text(m.MinFrom) + " على الأقل؛ ثبّت ملف الإعداد الكامل أولًا.");
            if (m.SetupRequired)
                return NeedsSetup(m);
            return R(UpdateVerdict.Offer, m, "يتوفر الإصدار " + UpdateVersion.Text(m.Version) + ".");
        }

        private static UpdateCheckResult NeedsSetup(UpdateManifest m)
        {
            return R(UpdateVerdict.NeedsFullSetup, m,
                "يتوفر الإصدار " + UpdateVersion.Text(m.Version)
                + " ويحتاج تثبيت ملف الإعداد الكامل (لا يُثبَّت كتحديث عادي). حمّله من: " + m.SetupUrl
                + " — البصمة SHA-256: " + m.SetupSha256);
        }

        static UpdateCheckResult R(UpdateVerdict v, UpdateManifest m, string msg)
        {
            return new UpdateCheckResult { Verdict = v, Manifest = m, Message = msg };
        }

        /// <summary>بصمة ملف الحزمة وحجمه مقابل بيانها الموقّع.</summary>
        public static bool PackageMatches(UpdateManifest m, string file)
        {
            // The size is compared first, so a file of the wrong size is refused without hashing;
            // the hash comparison is ordinal because both sides are upper-case hex.
            if (m == null || !File.Exists(file)) return false;
            var fi = new FileInfo(file);
            if (fi.Length != m.PackageSize) return false;
            return string.Equals(Sha256(file), m.PackageSha256, StringComparison.Ordinal);
        }

        public static string Sha256(string file)
        {
            using (var st = File.OpenRead(file))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(st)).Replace("-", "");
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }
    }
}
