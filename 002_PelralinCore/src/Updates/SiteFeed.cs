/*
 * Defines the contract for a static download site and its latest.json feed. DownloadSite holds the
 * fixed keys and URLs, derives official file names and reduces a setup URL to its canonical form
 * or rejects it. SiteFeed writes the feed as deterministic JSON, reads it back with strict type
 * checks and separately judges the field values. SiteFeedSignature checks a detached signature
 * over the exact feed bytes with a fixed context prefix, so any byte change in the JSON
 * invalidates it. SetupRef moves the setup file's identity in and out of an update manifest
 * payload and validates it against the same URL and naming rules, and ReadyUpdate groups a
 * manifest with its files on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Updates
{
    /// <summary>موقع النشر — عقد latest.json (الإصدار 1). الموقع ملفات ثابتة، وكل ملف عليه
    /// يفحصه العميل.</summary>
    public static class DownloadSite
    {
        /// <summary>
        /// The same constant builds BaseUrl and is the only host that CanonicalSetupUrl accepts.
        /// </summary>
        public const string Host = "download.vendor.example";
        public const string BaseUrl = "https://" + Host + "/";
        public const string LatestSetupKey = "setup/latest";
        public const string FeedKey = "latest.json";
        public const string FeedSigKey = "latest.json.sig";
        public const string LatestSetupUrl = BaseUrl + LatestSetupKey;
        /// <summary>
        /// Four GiB, which is 4,294,967,296 bytes. The L suffix makes the multiplication run in
        /// long, where int arithmetic would overflow.
        /// </summary>
        public const long MaxSetupBytes = 4L * 1024 * 1024 * 1024;

        /// <summary>مفتاح الملف على الموقع: setup/&lt;أول 16 حرفًا من البصمة&gt;/&lt;الاسم&gt;.</summary>
        public static string SetupKeyFor(string name, string sha256)
            => "setup/" + sha256.Substring(0, 16).ToLowerInvariant() + "/" + name;

        /// <summary>رابط ملف الإعداد المقبول فقط: HTTPS، النطاق والمنفذ الافتراضي حصرًا،
        /// بلا بيانات دخول أو استعلام أو جزء أو رموز غير نظيفة، وبمسار /setup/latest كما هو
        /// أو /setup/&lt;16 هيكس&gt;/&lt;اسم بصيغة الإصدار&gt;.</summary>
        public static bool AllowedSetupUrl(string url) => CanonicalSetupUrl(url) != null;

        /// <summary>
        /// Returns the parsed AbsoluteUri when every rule holds, otherwise null. Space, '#' and
        /// backslash are searched in the raw string because Uri parsing can escape or rewrite them
        /// before the path is tested. The regex is case-sensitive, so the 16-character segment must
        /// be lowercase hex. An explicit :443 still counts as the default port, while any other
        /// port fails.
        /// </summary>
        public static string CanonicalSetupUrl(string url)
        {
            Uri u;
            if (string.IsNullOrEmpty(url) || url.Length > 300 || !Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
            if (!string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)
                || !string.IsNullOrEmpty(u.UserInfo) || url.IndexOfAny(new[] { ' ', '#', '\\' }) >= 0) return null;
            if (!Regex.IsMatch(u.AbsolutePath,
                @"^/setup/(latest|[0-9a-f]{16}/PelralinSQL-Setup-[0-9]+\.[0-9]+\.[0-9]+\.exe)$")) return null;
            bool hostOk = u.Scheme == Uri.UriSchemeHttps
                && string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase) && u.IsDefaultPort;
            return hostOk ? u.AbsoluteUri : null;
        }

        /// <summary>أسماء الملفات الرسمية: شكل UpdateVersion.Text نفسه.</summary>
        public static string SetupNameFor(Version v) => "PelralinSQL-Setup-" + UpdateVersion.Text(v) + ".exe";
        /// <summary>
        /// Problem compares file names by exact string, so these must produce the same version text
        /// that the feed carries.
        /// </summary>
        public static string UpdateNameFor(Version v) => "PelralinSQL-Update-" + UpdateVersion.Text(v) + ".exe";
    }

    /// <summary>latest.json للموقع: بناء المحتوى وقراءته والتحقق منه — لا ينشر شيئًا وحده.</summary>
    public sealed class SiteFeed
    {
        /// <summary>
        /// Parse rejects any feed whose contract field holds a different number.
        /// </summary>
        public const int Contract = 1;

        /// <summary>
        /// Parse requires this exact product string, so a feed for another product fails even if
        /// the rest is well formed.
        /// </summary>
        public string Product = "Mehwar ERP";
        public string ProductAr = "المحور المحاسبي";
        public Version Version;
        public string Date = "";            // yyyy-MM-dd
        public string Schema = "";          // core=NN
        /// <summary>
        /// Parse sets this to 0 when the feed omits it.
        /// </summary>
        public long Sequence;               // تسلسل النشر
        public string SetupFile = "";
        public long SetupSize;
        /// <summary>
        /// Either hex case passes IsSha; Parse uppercases on read and ToJson uppercases on write.
        /// </summary>
        public string SetupSha256 = "";     // 64 هيكس
        /// <summary>
        /// Problem requires this to equal the fixed latest-setup URL, so the default is the only
        /// value accepted.
        /// </summary>
        public string SetupLatestUrl = DownloadSite.LatestSetupUrl;
        public bool SetupRequired;
        public string UpdateFile = "";
        public long UpdateSize;
        public string UpdateSha256 = "";
        public List<string> WhatsNewAr = new List<string>();
        public List<string> WhatsNewEn = new List<string>();
        public bool Published;

        /// <summary>قسم core=NN من حقل schema المفصول بفواصل منقوطة، وإلا الحقل كله.</summary>
        public static string CoreSchema(string schemaSignature)
        {
            // Example: "core=12; ext=3" gives "core=12", while a value with no core part such as
            // "abc" is returned whole and trimmed, and null gives an empty string.
            foreach (var part in (schemaSignature ?? "").Split(';'))
                if (part.Trim().StartsWith("core=", StringComparison.Ordinal)) return part.Trim();
            return (schemaSignature ?? "").Trim();
        }

        /// <summary>سبب الرفض أو null.</summary>
        public string Problem()
        {
            // Returns the first failing check only. Version is tested first because the later name
            // checks build the expected names from it. TryParseExact also rejects impossible dates
            // such as month 13.
            if (Version == null) return "رقم الإصدار غير صحيح.";
            DateTime d;
            if (!DateTime.TryParseExact(Date ?? "", "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return "التاريخ بالشكل YYYY-MM-DD.";
            if (!Regex.IsMatch(Schema ?? "", "^core=[0-9]+$")) return "حقل schema بالشكل core=NN.";
            if (SetupFile != DownloadSite.SetupNameFor(Version)) return "اسم ملف الإعداد يجب أن يكون " + DownloadSite.SetupNameFor(Version) + ".";
            if (!IsSha(SetupSha256)) return "بصمة ملف الإعداد (SHA-256) غير صحيحة.";
            if (SetupSize <= 0 || SetupSize > DownloadSite.MaxSetupBytes) return "حجم ملف الإعداد غير صحيح.";
            if (SetupLatestUrl != DownloadSite.LatestSetupUrl) return "رابط التحميل الثابت يجب أن يكون " + DownloadSite.LatestSetupUrl + ".";
            if (UpdateFile != DownloadSite.UpdateNameFor(Version)) return "اسم ملف التحديث يجب أن يكون " + DownloadSite.UpdateNameFor(Version) + ".";
            if (!IsSha(UpdateSha256)) return "بصمة ملف التحديث غير صحيحة.";
            // The update package limit comes from UpdateManifest, while the setup size uses the
            // site limit.
            if (UpdateSize <= 0 || UpdateSize > UpdateManifest.MaxPackageBytes) return "حجم ملف التحديث غير صحيح.";
            // Arabic release notes need at least one non-blank line. English notes may be empty
            // but may not contain blank lines.
            if (WhatsNewAr.Count == 0 || WhatsNewAr.Any(string.IsNullOrWhiteSpace)) return "اكتب «الجديد» بالعربية (سطر واحد على الأقل، بلا أسطر فارغة).";
            if (WhatsNewEn.Any(string.IsNullOrWhiteSpace)) return "سطر فارغ في «الجديد» بالإنجليزية.";
            // Parse never yields a negative sequence, so this check only catches values set in
            // memory.
            if (Sequence < 0) return "رقم تسلسل النشر (sequence) غير صحيح.";
            return null;
        }

        /// <summary>
        /// Exactly 64 hex characters in either case; null fails.
        /// </summary>
        private static bool IsSha(string s) => s != null && s.Length == 64 && s.All(Uri.IsHexDigit);

        /// <summary>JSON بترتيب حقول ثابت وأسطر CRLF.</summary>
        public string ToJson()
        {
            // Fields are written by hand in a fixed order with CRLF line ends, so two equal feeds
            // always produce identical bytes, which matters because the signature covers the exact
            // bytes.
            var sb = new StringBuilder();
            Action<string> a = s => { sb.Append(s).Append("\r\n"); };
            a("{");
            a("  \"contract\": " + Contract + ",");
            a("  \"product\": " + Q(Product) + ",");
            a("  \"productAr\": " + Q(ProductAr) + ",");
            a("  \"version\": " + Q(UpdateVersion.Text(Version)) + ",");
            a("  \"date\": " + Q(Date) + ",");
            a("  \"sequence\": " + Sequence.ToString(CultureInfo.InvariantCulture) + ",");
            a("  \"schema\": " + Q(Schema) + ",");
            a("  \"setup\": {");
            a("    \"file\": " + Q(SetupFile) + ",");
            a("    \"size\": " + SetupSize.ToString(CultureInfo.InvariantCulture) + ",");
            a("    \"sha256\": " + Q(SetupSha256.ToUpperInvariant()) + ",");
            a("    \"latestUrl\": " + Q(SetupLatestUrl) + ",");
            a("    \"required\": " + (SetupRequired ? "true" : "false"));
            a("  },");
            a("  \"update\": {");
            a("    \"file\": " + Q(UpdateFile) + ",");
            a("    \"size\": " + UpdateSize.ToString(CultureInfo.InvariantCulture) + ",");
            a("    \"sha256\": " + Q(UpdateSha256.ToUpperInvariant()));
            a("  },");
            a("  \"published\": " + (Published ? "true" : "false") + ",");
            a("  \"whatsNew\": {");
            a("    \"ar\": " + Arr(WhatsNewAr, "    ") + ",");
            a("    \"en\": " + Arr(WhatsNewEn, "    "));
            a("  }");
            a("}");
            return sb.ToString();
        }

        /// <summary>
        /// An empty list gives "[]". Otherwise each item goes on its own line, indented two spaces
        /// past indent, with the closing bracket at indent; with four spaces, items sit at six.
        /// </summary>
        private static string Arr(List<string> items, string indent)
        {
            if (items.Count == 0) return "[]";
            return "[\r\n" + string.Join(",\r\n", items.Select(i => indent + "  " + Q(i))) + "\r\n" + indent + "]";
        }

        public static string Q(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || c == 0x2028 || c == 0x2029) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>قراءة latest.json مع رفض الشكل الناقص أو النوع الخاطئ.</summary>
        public static SiteFeed Parse(string json)
        {
            // The cap counts UTF-16 characters: 262,144 of them, not bytes.
            if (json == null || json.Length > 256 * 1024) throw new FormatException("ملف latest.json كبير جدًا أو فارغ.");
            Dictionary<string, object> d;
            // The serializer returns a dictionary for a JSON object, so the as-cast yields null
            // for a top-level array or scalar, which is rejected next.
            try { d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch (Exception ex) { throw new FormatException("ملف latest.json ليس JSON صحيحًا: " + ex.Message); }
            if (d == null) throw new FormatException("ملف latest.json ليس كائن JSON.");
            // A missing contract throws from Num with its own message before this comparison runs.
            if (Num(d, "contract") != Contract) throw new FormatException("ملف latest.json بعقد غير معروف (contract ≠ 1).");
            var setup = Obj(d, "setup");
            var update = Obj(d, "update");
            // The whatsNew object and its ar list are required; en may be absent.
            var wn = Obj(d, "whatsNew");
            var f = new SiteFeed
            {
                Product = Str(d, "product"),
                ProductAr = Str(d, "productAr"),
                Version = UpdateVersion.Parse(Str(d, "version")),
                Date = Str(d, "date"),
                Schema = Str(d, "schema"),
                Sequence = d.ContainsKey("sequence") ? Num(d, "sequence") : 0,
                SetupFile = Str(setup, "file"),
                SetupSize = Num(setup, "size"),
                SetupSha256 = Str(setup, "sha256").ToUpperInvariant(),
                SetupLatestUrl = Str(setup, "latestUrl"),
                SetupRequired = setup.ContainsKey("required") && Bool(setup, "required"),
                UpdateFile = Str(update, "file"),
                UpdateSize = Num(update, "size"),
                UpdateSha256 = Str(update, "sha256").ToUpperInvariant(),
                Published = Bool(d, "published"),
                WhatsNewAr = List(wn, "ar"),
                WhatsNewEn = wn.ContainsKey("en") ? List(wn, "en") : new List<string>()
            };
            // Parse checks only shape, types and product. Value rules such as names, hashes and
            // sizes are left to Problem, which Parse does not call.
            if (f.Product != "Mehwar ERP") throw new FormatException("ملف latest.json لمنتج آخر.");
            return f;
        }

        /// <summary>
        /// A missing key and a non-object value raise the same message.
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || !(o is Dictionary<string, object>))
                throw new FormatException("الحقل «" + k + "» ناقص في latest.json.");
            return (Dictionary<string, object>)o;
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || !(o is string)) throw new FormatException("الحقل «" + k + "» ناقص أو ليس نصًا في latest.json.");
            return (string)o;
        }

        /// <summary>
        /// Only int, long and decimal values are accepted, so a quoted "5" fails. A whole value
        /// written as 2.0 passes as 2, while 1.5, negative numbers and values above long.MaxValue
        /// are rejected.
        /// </summary>
        private static long Num(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || !(o is int || o is long || o is decimal))
                throw new FormatException("الحقل «" + k + "» ناقص أو ليس رقمًا في latest.json.");
            var v = Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            if (v != decimal.Truncate(v) || v < 0 || v > long.MaxValue)
                throw new FormatException("الحقل «" + k + "» ليس عددًا صحيحًا.");
            return (long)v;
        }

        /// <summary>
        /// Only a JSON boolean passes; the string "true" does not.
        /// </summary>
        private static bool Bool(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || !(o is bool)) throw new FormatException("الحقل «" + k + "» ناقص أو ليس true / false في latest.json.");
            return (bool)o;
        }

        /// <summary>
        /// Every element must be a string; a JSON null element fails because null is not a string.
        /// </summary>
        private static List<string> List(Dictionary<string, object> d, string k)
        {
            object o;
            if (!d.TryGetValue(k, out o) || !(o is object[]) || ((object[])o).Any(x => !(x is string)))
                throw new FormatException("الحقل «" + k + "» ليس قائمة نصوص في latest.json.");
            return ((object[])o).Cast<string>().ToList();
        }
    }

    // ---------------------------------------------------------------- التوقيع المنفصل

    /// <summary>توقيع ملف الفهرس في ملف منفصل: معرّف المفتاح وبصمة الملف وتوقيع ECDSA
    /// (SHA-256) على سياق ثابت يسبق المحتوى.</summary>
    public static class SiteFeedSignature
    {
        public const string Begin = "-----BEGIN MEHWAR SITE FEED SIGNATURE-----";
        public const string End = "-----END MEHWAR SITE FEED SIGNATURE-----";
        /// <summary>
        /// Twenty ASCII bytes including the newline. Prefixing them ties each signature to this
        /// feed purpose, so a signature made by the same key over unprefixed content does not
        /// verify here.
        /// </summary>
        public const string Context = "mehwar-site-feed-v1\n";

        /// <summary>
        /// The result is the context bytes followed by the JSON bytes unchanged; the signer and
        /// Problem must both use this exact concatenation.
        /// </summary>
        public static byte[] SignedBytes(byte[] json)
        {
            byte[] ctx = Encoding.ASCII.GetBytes(Context);
            byte[] all = new byte[ctx.Length + json.Length];
            Buffer.BlockCopy(ctx, 0, all, 0, ctx.Length);
            Buffer.BlockCopy(json, 0, all, ctx.Length, json.Length);
            return all;
        }

        /// <summary>
        /// Writes the Begin marker, then key, sha256 and base64 sig lines, then the End marker, all
        /// with CRLF; Problem reads the lines back as key=value pairs.
        /// </summary>
        public static string Encode(string keyId, byte[] json, byte[] signature)
            => Begin + "\r\nkey=" + keyId + "\r\nsha256=" + UpdateVerifier.Sha256(json) +
               "\r\nsig=" + Convert.ToBase64String(signature) + "\r\n" + End + "\r\n";

        /// <summary>سبب الرفض أو null. المفتاح يجب أن يكون معروفًا برتبة 1 فأكثر وغير ملغى.</summary>
        public static string Problem(byte[] json, string sigText)
        {
            // Checks run from cheapest to costliest: presence, available keys, markers, fields,
            // key approval, revocation, hash, and finally the cryptographic signature.
            if (json == null || string.IsNullOrEmpty(sigText)) return "ملف التوقيع latest.json.sig غير موجود.";
            if (UpdateKeys.Public.Count == 0) return "هذه النسخة لا تحتوي مفتاح تحقق للتحديثات.";
            // Only the first Begin and the first End are used, and End must not come before Begin.
            int bi = sigText.IndexOf(Begin, StringComparison.Ordinal);
            int ei = sigText.IndexOf(End, StringComparison.Ordinal);
            if (bi < 0 || ei < bi) return "ملف التوقيع تالف.";
            var kv = new Dictionary<string, string>();
            string body = sigText.Substring(bi + Begin.Length, ei - bi - Begin.Length);
            foreach (string line in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split is at the first '=' so base64 padding in the sig value survives. Lines
                // with no key are skipped, and a repeated key keeps its last value.
                int i = line.IndexOf('=');
                if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            string keyId, sha, sigB64;
            if (!kv.TryGetValue("key", out keyId) || !kv.TryGetValue("sha256", out sha)
                || !kv.TryGetValue("sig", out sigB64)) return "ملف التوقيع ناقص.";
            byte[] blob;
            // The key must be listed and have rank 1 or higher; revocation is checked separately
            // after that.
            if (!UpdateKeys.Public.TryGetValue(keyId, out blob) || UpdateKeyRank.Rank(keyId) < 1)
                return "latest.json موقّع بمفتاح غير معتمد (" + keyId + ").";
            if (RevokedUpdateKeys.IsRevoked(keyId))
                return "مفتاح توقيع latest.json ألغاه المالك (" + keyId + ").";
            // مطابقة البصمة أولًا ليظهر للمستخدم السبب المفهوم قبل فحص التوقيع.
            if (!string.Equals(sha, UpdateVerifier.Sha256(json), StringComparison.OrdinalIgnoreCase))
                return "latest.json لا يطابق ملف توقيعه (الملف تغيّر أو يُرفع الآن — أعد المحاولة بعد دقيقة).";
            bool ok;
            try
            {
                // Any failure while importing the public blob, decoding the base64 signature or
                // verifying counts as a bad signature rather than escaping as an exception.
                using (var pub = System.Security.Cryptography.CngKey
                    .Import(blob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var e = new System.Security.Cryptography.ECDsaCng(pub)
                    { HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256 })
                    ok = e.VerifyData(SignedBytes(json), Convert.FromBase64String(sigB64));
            }
            catch { ok = false; }
            return ok ? null : "توقيع latest.json غير صحيح (الملف معدّل أو غير صادر من المالك).";
        }
    }

    /// <summary>مرجع ملف الإعداد الكامل الذي يصحب التحديث: الاسم والرابط والبصمة والحجم.</summary>
    public sealed class SetupRef
    {
        public string Name;
        public string Url;
        public string Sha256;
        public long Size;
        public bool Required;

        /// <summary>
        /// Returns null when there is no manifest or no setup name. Required is true only for the
        /// exact text "1".
        /// </summary>
        public static SetupRef From(UpdateManifest m)
        {
            if (m == null || string.IsNullOrEmpty(m.Payload.Get("setup.name"))) return null;
            return new SetupRef { Name = m.SetupName, Url = m.SetupUrl, Sha256 = m.SetupSha256,
                Size = m.SetupSize, Required = m.Payload.Get("setup.required") == "1" };
        }

        /// <summary>
        /// Writes the same five keys that From and Problem read. Null strings become empty, the
        /// hash is uppercased, and the flag becomes "1" or "0".
        /// </summary>
        public void AddTo(Licensing.Fields payload)
            => payload.Add("setup.name", Name ?? "").Add("setup.url", Url ?? "")
                      .Add("setup.sha256", (Sha256 ?? "").ToUpperInvariant())
                      .Add("setup.size", Size.ToString(CultureInfo.InvariantCulture))
                      .Add("setup.required", Required ? "1" : "0");

        /// <summary>سبب رفض هوية الإعداد أو null: الاسم الرسمي لإصدار التحديث، وبصمة SHA-256
        /// كاملة، ورابط مقبول مساره مفتاح الملف نفسه، وحجم موجب في الحد، وsetup.required بقيمة 0 أو 1.</summary>
        public static string Problem(UpdateManifest m)
        {
            // A manifest with an empty setup name and no setup.url key carries no setup reference
            // and passes. If only the URL is present, the name check below fails it. Failures come
            // back as short tags rather than user messages.
            if (string.IsNullOrEmpty(m.Payload.Get("setup.name")) && m.Payload.Get("setup.url") == null) return null;
            if (m.Version == null || m.SetupName != DownloadSite.SetupNameFor(m.Version)) return "setup name";
            if (m.SetupSha256.Length != 64 || !m.SetupSha256.All(Uri.IsHexDigit)) return "setup sha256";
            string canonical = DownloadSite.CanonicalSetupUrl(m.SetupUrl);
            // The URL path must equal the key built from this name and hash. For example, a hash
            // beginning ABCDEF0123456789 requires /setup/abcdef0123456789/ followed by the name,
            // so /setup/latest fails here even though CanonicalSetupUrl accepts it.
            if (canonical == null || new Uri(canonical).AbsolutePath != "/" + DownloadSite.SetupKeyFor(m.SetupName, m.SetupSha256))
                return "setup url";
            if (m.SetupSize <= 0 || m.SetupSize > DownloadSite.MaxSetupBytes) return "setup size";
            string required = m.Payload.Get("setup.required");
            // The flag must be given explicitly; a missing value fails, unlike in the site feed,
            // where it defaults to false.
            if (required != "0" && required != "1") return "setup required";
            return null;
        }
    }

    /// <summary>تحديث جاهز على القرص.</summary>
    public sealed class ReadyUpdate
    {
        public UpdateManifest Manifest;
        public string ManifestText;
        public string ManifestFile;
        public string PackageFile;
        /// <summary>
        /// Reads through Manifest, so accessing it before Manifest is set throws.
        /// </summary>
        public Version Version { get { return Manifest.Version; } }
    }
}
