/*
 * Checks for and fetches signed updates for activated copies. It downloads a small manifest over
 * HTTPS and has UpdateVerifier judge it against the installed version, the last accepted sequence
 * and the current license id. It then streams either the package or a full setup file into a
 * ".part" file, checks its size and SHA-256, and only then renames it into place. State is kept as
 * files under UpdatePaths.UserDir: the accepted sequence, a paused sequence, one failed version,
 * and one folder per version holding manifest.txt and package.exe. Both network downloads and
 * manual bundle imports save through Store, and Ready later picks the newest stored folder that
 * still verifies.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Licensing;

namespace Pelralin.Core.Updates
{
    // عميل التحديث التلقائي للنسخ المفعّلة.
    //
    // يجلب بيان النشر عبر HTTPS، ويُنزّل الحزمة، ولا يعتمدها إلا إذا طابقت بصمتها الموقّعة.
    public static class UpdateClient
    {
        // حزمة التحديث المجمّعة للنشر اليدوي من نافذة المطوّر.
        public const string BundleExt = ".mehwarupdate";

        // تقدّم التنزيل إلى ملف. يُرفع دوريًا أثناء Get.
        public static event Action<long, long> DownloadProgress;

        // عنوان بيان النشر.
        public static string ManifestUrl => "https://updates.vendor.example/manifest.txt";

        // مصدر الجلب: HTTPS فقط.
        public static bool AllowedUrl(Uri u)
        {
            if (u == null || !u.IsAbsoluteUri) return false;
            return u.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Buffers the whole body in memory and returns it. DownloadProgress is not raised on this
        /// path, since Get only reports progress when writing to a file.
        /// </summary>
        internal static byte[] GetBytes(Uri url, long maxBytes)
        {
            return Get(url, maxBytes, null);
        }

        // كتابة مباشرة إلى ملف — بذاكرة ثابتة مهما كبر الملف (تنزيل حزمة التحديث).
        internal static void GetToFile(Uri url, long maxBytes, string file)
        {
            // Get returns null for file targets, so the result is dropped. Deleting a partly
            // written file after a failure is left to the caller.
            Get(url, maxBytes, file);
        }

        // جلب بالمهل الافتراضية: 20 ثانية للاتصال و60 ثانية للقراءة/الكتابة.
        static byte[] Get(Uri url, long maxBytes, string toFile)
        {
            return Get(url, maxBytes, toFile, 20000, 60000);
        }

        // جلب منضبط: HTTPS فقط، ثلاث إعادات توجيه على الأكثر، بلا كاش، وحد أقصى للحجم.
        static byte[] Get(Uri url, long maxBytes, string toFile, int timeoutMs, int readWriteTimeoutMs)
        {
            // The check runs before any request is created, so an http or relative address never
            // reaches the network.
            if (!AllowedUrl(url))
            {
                throw new InvalidOperationException("عنوان التحديث غير آمن (يجب أن يكون HTTPS): " + url);
            }
            try
            {
                // The OR adds TLS 1.2 to the protocols already enabled rather than replacing them.
                // If the platform refuses the setting, the exception is swallowed and the defaults
                // stay.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // سياسة النظام أقوى — تركه تلقائيًا.
            }
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = readWriteTimeoutMs;
            // Redirects are followed automatically (at most three), so the scheme of the final
            // address is only known from resp.ResponseUri, which is checked below.
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 3;
            req.UserAgent = "MehwarUpdater/" + UpdateVersion.Text(UpdateVersion.Installed);
            // NoCacheNoStore makes every fetch go to the server, so a cached copy of an older
            // manifest can't be returned.
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                if (!AllowedUrl(resp.ResponseUri))
                {
                    throw new InvalidOperationException("تمت إعادة التوجيه إلى عنوان غير آمن.");
                }
                // ContentLength is -1 when the server sends no length, so this early check only
                // catches declared sizes. Undeclared ones are caught by the running total in the
                // loop.
                if (resp.ContentLength > maxBytes)
                {
                    throw new InvalidDataException("حجم الملف أكبر من المسموح.");
                }
                using (Stream s = resp.GetResponseStream())
                {
                    // File.Create creates or truncates the target. The finally block disposes it
                    // on every path, including the size-limit throw, which leaves the partial file
                    // on disk.
                    Stream target = toFile != null ? (Stream)File.Create(toFile) : new MemoryStream();
                    try
                    {
                        var buffer = new byte[81920];
                        long total = 0;
                        int n;
                        // With no declared length, maxBytes is used as the progress denominator,
                        // so the reported fraction may never reach the end before the final call.
                        long expected = resp.ContentLength > 0 ? resp.ContentLength : maxBytes;
                        // The step is one fiftieth of the expected size and at least 1. Example:
                        // with 10,000,000 bytes expected, step is 200,000, so the first report
                        // fires once total reaches 200,000. A read that brings total to 210,000
                        // sets next to 410,000.
                        long step = Math.Max(1, expected / 50); // ~2% خطوة بلاغ
                        long next = step;
                        // The event delegate is captured once, so handlers added mid-download are
                        // not called, and memory fetches never report.
                        var progress = toFile != null ? DownloadProgress : null;
                        while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            total += n;
                            // The limit is tested before the write, so no more than maxBytes bytes
                            // ever reach the target.
                            if (total > maxBytes)
                            {
                                throw new InvalidDataException("حجم الملف أكبر من المسموح.");
                            }
                            target.Write(buffer, 0, n);
                            if (progress != null && total >= next)
                            {
                                next = total + step;
                                // Handler exceptions are swallowed so a failing progress listener
                                // cannot abort the download.
                                try { progress(total, expected); } catch { }
                            }
                        }
                        // The closing report passes total for both arguments, so listeners see
                        // completion even when the length was unknown.
                        if (progress != null) { try { progress(total, total); } catch { } }
                        // The cast holds because a null toFile is exactly the case in which a
                        // MemoryStream was created.
                        return toFile == null ? ((MemoryStream)target).ToArray() : null;
                    }
                    finally { target.Dispose(); }
                }
            }
        }

        // مكان ملف الإعداد في مجلد التحديث، حسب الإصدار واسم الملف.
        public static string SetupFileFor(UpdateManifest m)
        {
            // The path is UserDir/full-setup/<version text>/<SetupName>. Store deletes every
            // UserDir subfolder except the one it keeps, so this folder is removed whenever a
            // package is stored.
            return Path.Combine(UpdatePaths.UserDir, "full-setup",
                UpdateVersion.Text(m.Version), m.SetupName);
        }

        // تنزيل ملف الإعداد واعتماده. يبقى غير مُشغَّل حتى يطابق بصمته الموقّعة، ثم يُنقل من .part دفعة واحدة.
        public static string DownloadSetup(UpdateManifest m)
        {
            // The setup URL is canonicalized first, and a null result counts as invalid. A null
            // manifest, a reported SetupRef problem or a manifest that does not require setup all
            // throw the same error.
            var url = m == null ? null : DownloadSite.CanonicalSetupUrl(m.SetupUrl);
            if (url == null || SetupRef.Problem(m) != null || !m.SetupRequired)
            {
                throw new InvalidOperationException("رابط ملف الإعداد غير صالح.");
            }
            string final = SetupFileFor(m);
            string part = final + ".part";
            // A final file that already matches the signed size and hash is reused without any
            // network access.
            if (SetupMatches(m, final)) return final; // نزل من قبل — لا إعادة تنزيل
            Directory.CreateDirectory(Path.GetDirectoryName(final));
            // Leftover .part files from interrupted runs are removed before a new download starts.
            if (File.Exists(part)) File.Delete(part);
            try
            {
                // Longer timeouts (30 s connect, 120 s read/write) are used, and the signed
                // SetupSize is the byte limit. A body larger than the signed size aborts before
                // the hash is computed.
                Get(new Uri(url), m.SetupSize, part, 30000, 120000);
            }
            catch
            {
                // The partial file is removed on any failure, and the original exception is
                // rethrown unchanged.
                try { File.Delete(part); } catch { }
                throw;
            }
            // Verification runs on the .part name, so the final name only ever holds a file that
            // matched the signed hash.
            if (!SetupMatches(m, part))
            {
                try { File.Delete(part); } catch { }
                throw new InvalidDataException("ملف الإعداد الذي تم تنزيله لا يطابق البصمة الموقّعة من المالك — حُذف ولم يُشغَّل.");
            }
            // File.Move throws if the destination exists, so any mismatching old file is deleted
            // first.
            if (File.Exists(final)) File.Delete(final);
            File.Move(part, final);
            return final;
        }

        /// <summary>
        /// The size check comes first because it is cheap; a wrong length skips hashing entirely.
        /// The hash comparison is ordinal, so the text case produced by Sha256 must match the
        /// manifest's exactly.
        /// </summary>
        public static bool SetupMatches(UpdateManifest m, string file)
        {
            if (!File.Exists(file) || new FileInfo(file).Length != m.SetupSize) return false;
            return string.Equals(UpdateVerifier.Sha256(file), m.SetupSha256, StringComparison.Ordinal);
        }

        // ذاكرة التسلسل المقبول — تمنع إعادة تشغيل بيان قديم بعد ظهور بيان أحدث.
        static string StateFile => Path.Combine(UpdatePaths.UserDir, "state.txt");
        /// <summary>
        /// A missing, unreadable or non-numeric state file yields 0, which is the fallback baseline
        /// for sequence checks.
        /// </summary>
        public static long LastAcceptedSequence()
        {
            try
            {
                long v;
                if (File.Exists(StateFile) && long.TryParse(File.ReadAllText(StateFile).Trim(), out v))
                {
                    return v;
                }
            }
            catch { }
            return 0;
        }

        public static void RememberSequence(long seq)
        {
            try
            {
                // The stored sequence only moves upward. Example: if 7 is stored,
                // RememberSequence(5) writes nothing and RememberSequence(9) writes "9". I/O
                // errors are swallowed.
                if (seq <= LastAcceptedSequence()) return;
                Directory.CreateDirectory(UpdatePaths.UserDir);
                File.WriteAllText(StateFile, seq.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // هوية الترخيص الحالي — تُمرَّر إلى خط التحقق حتى يرفض بصمة مقيّدة بترخيص آخر.
        public static string LicensedId()
        {
            var s = LicenseGate.Status;
            // Null means there is no valid license. Both check methods treat null as an
            // unactivated copy and stop before any fetch.
            return (s.Ok && s.License != null) ? s.License.LicenseId : null;
        }

        // تقييم بيان موقّع دون جلب (اختبارات)
        public static UpdateCheckResult Evaluate(string text)
        {
            // Verification uses the current UTC time, the installed version, the stored sequence
            // and the license id, so results can change as time passes or as state files are
            // updated.
            return UpdateVerifier.Check(text, DateTime.UtcNow, UpdateVersion.Installed, LastAcceptedSequence(), LicensedId());
        }

        // جلب البيان فقط — بلا تنزيل الحزمة.
        public static UpdateCheckResult CheckManifest(int timeoutMs, out string message)
        {
            message = null;
            try
            {
                // Unlicensed copies return before any network request.
                if (LicensedId() == null)
                {
                    message = "التحديث التلقائي يعمل على النسخ المفعّلة فقط.";
                    return null;
                }
                var url = ManifestUrl;
                if (string.IsNullOrEmpty(url)) { return null; }
                byte[] raw; // 404 = ملف بيان لم يُرفع بعد → صمت
                // The manifest is capped at 64 KiB, and the caller's single timeout applies to
                // both the connect and the read/write phases.
                try { raw = Get(new Uri(url), 65536, null, timeoutMs, timeoutMs); }
                catch (WebException wex)
                {
                    var httpEx = wex.Response as HttpWebResponse;
                    // A 404 returns null with message left null, so a manifest that has not been
                    // uploaded yet stays silent. Other HTTP errors reach the outer catch.
                    if (httpEx != null && httpEx.StatusCode == HttpStatusCode.NotFound) return null;
                    throw;
                }
                var r = Evaluate(Encoding.UTF8.GetString(raw));
                message = r.Message;
                if (!r.Ok)
                {
                    // A Paused verdict stores its sequence in paused.txt, and Ready then discards
                    // any stored package whose sequence is lower.
                    if (r.Verdict == UpdateVerdict.Paused) { NotePaused(r.Manifest.Sequence); }
                    // Manifests that verified but are not offered still advance the stored
                    // sequence. Rejected ones leave it unchanged.
                    if (!r.Rejected && r.Manifest != null) { RememberSequence(r.Manifest.Sequence); }
                    return null;
                }
                // A version recorded in failed.txt is held back until a manifest with a higher
                // sequence arrives.
                if (FailedBefore(r.Manifest))
                {
                    message = "تثبيت الإصدار " + UpdateVersion.Text(r.Manifest.Version) + " فشل على هذا الجهاز ورجع للإصدار السابق؛ ينتظر نشرًا جديدًا من المالك.";
                    return null;
                }
                return r;
            }
            catch (Exception ex)
            {
                // Every failure, including verifier or I/O exceptions, becomes a user message and
                // a null result rather than an exception.
                message = "تعذّر التحقق من التحديثات الآن (" + ex.Message + ").";
                return null;
            }
        }

        public static ReadyUpdate CheckAndDownload(out string message)
        {
            message = null;
            // Both static results are reset first, so a failed or early-returning check never
            // leaves a previous verdict or setup offer visible.
            LastVerdict = UpdateVerdict.Offer;
            LastSetupOffer = null;
            try
            {
                if (LicensedId() == null)
                {
                    message = "التحديث التلقائي يعمل على النسخ المفعّلة فقط.";
                    return null;
                }
                var url = ManifestUrl;
                if (string.IsNullOrEmpty(url))
                {
                    message = "لم يُضبط عنوان التحديثات في هذه النسخة؛ استخدم «تحديث من ملف».";
                    return null;
                }
                var baseUri = new Uri(url);
                string text;
                try
                {
                    // Uses the default 20 s/60 s timeouts and the 64 KiB cap. The text is kept
                    // because Store saves it byte-for-byte for later re-verification.
                    text = Encoding.UTF8.GetString(Get(baseUri, 65536, null));
                }
                catch (WebException wex)
                {
                    var httpEx = wex.Response as HttpWebResponse;
                    if (httpEx != null && httpEx.StatusCode == HttpStatusCode.NotFound)
                    {
                        message = null;
                        return null;
                    }
                    throw;
                }
                var result = Evaluate(text);
                message = result.Message;
                LastVerdict = result.Verdict;
                // بيان يتطلب ملف إعداد كامل → يُعرض تنزيل الإعداد في الواجهة.
                LastSetupOffer = result.Verdict == UpdateVerdict.NeedsFullSetup ? result.Manifest : null;
                if (!result.Ok)
                {
                    if (result.Verdict == UpdateVerdict.Paused) { NotePaused(result.Manifest.Sequence); }
                    if (!result.Rejected && result.Manifest != null) { RememberSequence(result.Manifest.Sequence); }
                    return null;
                }
                // إصدار ثبت فشله سابقًا — لا يُنزَّل حتى ينشر المالك إصلاحًا.
                if (FailedBefore(result.Manifest))
                {
                    message = "تثبيت الإصدار " + UpdateVersion.Text(result.Manifest.Version) + " فشل على هذا الجهاز ورجع للإصدار السابق؛ ينتظر نشرًا جديدًا من المالك.";
                    return null;
                }
                // Ready may delete stored folders that no longer verify while it searches.
                var ready = Ready();
                // If the newest valid stored package is already this version, it is returned as is
                // and only the sequence is recorded.
                if (ready != null && ready.Version == result.Manifest.Version)
                {
                    RememberSequence(result.Manifest.Sequence);
                    return ready; // نفس النسخة موجودة ومُعتمدة — لا إعادة تنزيل
                }
                // PackagePath is resolved relative to the manifest URL; an absolute path replaces
                // the base entirely. Get still enforces HTTPS on the result.
                var packageUri = new Uri(baseUri, result.Manifest.PackagePath);
                var dir = Path.Combine(UpdatePaths.UserDir, UpdateVersion.Text(result.Manifest.Version));
                Directory.CreateDirectory(dir);
                var pkg = Path.Combine(dir, "package.exe");
                var part = pkg + ".part";
                // A package.exe that already matches is kept, skipping the download; otherwise it
                // is fetched into .part with the signed PackageSize as the limit.
                if (!UpdateVerifier.PackageMatches(result.Manifest, pkg))
                {
                    if (File.Exists(part)) File.Delete(part);
                    // كتابة مباشرة إلى القرص — لا تحميل كامل في الذاكرة
                    Get(packageUri, result.Manifest.PackageSize, part);
                    if (!UpdateVerifier.PackageMatches(result.Manifest, part))
                    {
                        // A mismatching download is deleted and reported through message instead
                        // of throwing.
                        File.Delete(part);
                        message = "ملف التحديث الذي تم تنزيله لا يطابق البصمة الموقّعة — حُذف.";
                        return null;
                    }
                    if (File.Exists(pkg)) File.Delete(pkg);
                    // The rename happens only after verification, so package.exe is never a
                    // partial or unverified file.
                    File.Move(part, pkg); // نقل ذري: لا يبقى غير مكتمل إذا انقطع النت
                }
                return Store(result.Manifest, text, dir, pkg);
            }
            catch (Exception ex)
            {
                message = "تعذّر التحقق من التحديثات الآن (" + ex.Message + ").";
                return null;
            }
        }

        // حفظ حزمة موثّقة وتنظيف النسخ القديمة والفاشلة (يشترك فيه الجلب والاستيراد).
        static ReadyUpdate Store(UpdateManifest m, string text, string dir, string pkg)
        {
            // نحفظ البيان بنصه الموقّع كما هو، بلا BOM.
            var manifestFile = Path.Combine(dir, "manifest.txt");
            // The signed text is written unchanged and without a BOM so that Ready can verify it
            // again later from disk.
            File.WriteAllText(manifestFile, text, new UTF8Encoding(false));
            RememberSequence(m.Sequence); // ما جُلب وقُبل لا يعود يُعرض
            // نظّف أي حزم/نسخ أخرى (بما فيها بقايا تنزيل غير مكتمل)
            foreach (var d in Directory.GetDirectories(UpdatePaths.UserDir))
            {
                // Paths are fully resolved, trailing backslashes are trimmed and case is ignored
                // before comparing. Every other subfolder of UserDir (older versions, full-setup,
                // import-* temporaries) is deleted, and delete failures are ignored.
                var norm = Path.GetFullPath(d).TrimEnd('\\');
                if (!string.Equals(norm, Path.GetFullPath(dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                {
                    try { Directory.Delete(d, true); }
                    catch { }
                }
            }
            return new ReadyUpdate { Manifest = m, ManifestText = text, ManifestFile = manifestFile, PackageFile = pkg };
        }

        // الحزمة المحمّلة المعتمدة (للتثبيت بلا تنزيل). null إذا لا شيء جاهز.
        public static ReadyUpdate Ready()
        {
            try
            {
                if (!Directory.Exists(UpdatePaths.UserDir))
                {
                    return null;
                }
                // Folder names are parsed as versions and sorted newest first. Names that do not
                // parse, such as full-setup, sort as 0.0.0 and come last.
                var dirs = Directory.GetDirectories(UpdatePaths.UserDir)
                    .OrderByDescending(d => UpdateVersion.Parse(Path.GetFileName(d)) ?? new Version(0, 0, 0))
                    .ToList();
                foreach (var d in dirs)
                {
                    var mf = Path.Combine(d, "manifest.txt");
                    var pk = Path.Combine(d, "package.exe");
                    // Folders without both files are skipped and left in place.
                    if (File.Exists(mf) && File.Exists(pk))
                    {
                        var text = File.ReadAllText(mf, Encoding.UTF8);
                        // The stored manifest is verified again against the current time and
                        // installed version, so an expired or now-outdated package is no longer
                        // returned.
                        var c = UpdateVerifier.Installable(text, DateTime.UtcNow, UpdateVersion.Installed,
                            SubDevice && SubDeviceUpdates.IsMainDeviceUpdate(text));
                        // Only a package that verifies, is not paused, is not marked failed and
                        // matches its hash is returned. Any other folder with both files is
                        // deleted, and the search moves on to the next older one.
                        if (c.Ok && !PausedSince(c.Manifest) && !FailedBefore(c.Manifest)
                            && UpdateVerifier.PackageMatches(c.Manifest, pk))
                        {
                            return new ReadyUpdate
                            {
                                Manifest = c.Manifest,
                                ManifestText = text,
                                ManifestFile = mf,
                                PackageFile = pk
                            };
                        }
                        // موقوف/غير صالح/تالف: ينظّف ويبحث عن غيره — ولا يُركَّب أبدًا.
                        try { Directory.Delete(d, true); }
                        catch { }
                    }
                }
            }
            catch { }
            // Any exception during the scan, such as an I/O error, is treated as nothing ready.
            return null;
        }

        static string FailedFile { get { return Path.Combine(UpdatePaths.UserDir, "failed.txt"); } }

        // يسجّل إصدارًا فشل تثبيته مع آخر تسلسل مقبول؛ نشر بتسلسل أعلى وحده يتخطّاه.
        public static void MarkFailed(string version)
        {
            try
            {
                Directory.CreateDirectory(UpdatePaths.UserDir);
                // The record has the form "<version>|<sequence>", for example "2.4.0|12". Each
                // call overwrites the file, so only the most recent failure is tracked.
                File.WriteAllText(FailedFile, version + "|" + LastAcceptedSequence().ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        public static bool FailedBefore(UpdateManifest m)
        {
            try
            {
                if (!File.Exists(FailedFile))
                {
                    return false;
                }
                var parts = File.ReadAllText(FailedFile).Trim().Split('|');
                long failedSeq;
                // This matches only when the version text is identical and the sequence is at most
                // the recorded one. With "2.4.0|12", a 2.4.0 manifest with sequence 12 is blocked
                // and one with sequence 13 passes; a malformed file blocks nothing.
                return parts.Length == 2 && parts[0] == UpdateVersion.Text(m.Version)
                    && long.TryParse(parts[1], out failedSeq) && m.Sequence <= failedSeq;
            }
            catch { return false; }
        }

        // إيقاف الإصدار: أي بيان بتسلسل أقل من تسلسل الإيقاف موقوف، ونشر جديد برقم أعلى وحده يستعيد.
        static bool PausedSince(UpdateManifest m) { return m.Sequence < PausedSequence(); }

        static string PauseFile { get { return Path.Combine(UpdatePaths.UserDir, "paused.txt"); } }

        static long PausedSequence()
        {
            try
            {
                if (File.Exists(PauseFile))
                {
                    long s;
                    if (long.TryParse(File.ReadAllText(PauseFile).Trim(), out s)) return s;
                }
            }
            catch { }
            // With no readable pause file the threshold is 0.
            return 0;
        }

        /// <summary>
        /// The pause sequence is overwritten unconditionally; unlike RememberSequence, it can move
        /// downward.
        /// </summary>
        public static void NotePaused(long seq)
        {
            try
            {
                Directory.CreateDirectory(UpdatePaths.UserDir);
                File.WriteAllText(PauseFile, seq.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        // الجهاز الفرعي — ترخيص صالح بدور «sub».
        public static bool SubDevice
        {
            get
            {
                var s = LicenseGate.Status;
                // The role must equal "sub" exactly, including case, and the license status must
                // be Ok.
                return s.Ok && s.License != null && s.License.Role == "sub";
            }
        }

        // استيراد حزمة تحديث محلية (من ملف أُعطي يدويًا): يُتحقق منها بالتوقيع ذاته، وتُحفظ بالمسار الموحّد.
        public static ReadyUpdate ImportBundle(string bundleFile)
        {
            // The bundle size limit is the maximum package size plus the 64 KiB manifest cap plus
            // 4096 bytes for the zip structure. FileInfo.Length throws if the file does not exist.
            if (new FileInfo(bundleFile).Length > UpdateManifest.MaxPackageBytes + 65536 + 4096)
            {
                throw new BusinessException("ملف التحديث أكبر من المسموح.");
            }
            string text;
            var outerTemp = Path.Combine(UpdatePaths.UserDir, "import-" + Guid.NewGuid().ToString("N"));
            using (var bundleZip = ZipFile.OpenRead(bundleFile))
            {
                var me = bundleZip.GetEntry("manifest.txt");
                var se = bundleZip.GetEntry("package.exe");
                // The archive must contain exactly these two entry names and nothing else.
                if (me == null || se == null || bundleZip.Entries.Count != 2)
                {
                    throw new BusinessException("الملف ليس ملف تحديث للمحور.");
                }
                // Entry.Length is the uncompressed size, so the manifest cap holds before anything
                // is read.
                if (me.Length > 65536)
                {
                    throw new BusinessException("بيان التحديث أكبر من المسموح.");
                }
                using (var r = new StreamReader(me.Open(), Encoding.UTF8))
                {
                    text = r.ReadToEnd();
                }
                var c = UpdateVerifier.Installable(text, DateTime.UtcNow, UpdateVersion.Installed);
                if (!c.Ok)
                {
                    throw new BusinessException(c.Message);
                }
                // The package's uncompressed size is checked against the signed size before
                // extraction, so an oversized entry is never written to disk.
                if (se.Length != c.Manifest.PackageSize)
                {
                    throw new BusinessException("حجم ملف التحديث لا يطابق البيان الموقّع.");
                }
                // Extraction goes into a unique import-<guid> folder, so an unverified package
                // never sits in a version folder that Ready would scan.
                Directory.CreateDirectory(outerTemp);
                var extracted = Path.Combine(outerTemp, "package.exe");
                ZipFileExtensions.ExtractToFile(se, extracted, true);
                // A hash mismatch deletes the temporary folder before throwing.
                if (!UpdateVerifier.PackageMatches(c.Manifest, extracted))
                {
                    try { Directory.Delete(outerTemp, true); }
                    catch { }
                    throw new BusinessException("ملف التحديث لا يطابق البصمة الموقّعة — رُفض.");
                }
                var target = Path.Combine(UpdatePaths.UserDir, UpdateVersion.Text(c.Manifest.Version));
                // Directory.Move requires that the destination not exist, so an existing folder
                // for the same version is replaced.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.Move(outerTemp, target);
                return Store(c.Manifest, text, target, Path.Combine(target, "package.exe"));
            }
        }

        /// <summary>
        /// Builds the two-entry archive that ImportBundle expects: manifest.txt written without a
        /// BOM, and package.exe, both stored uncompressed. The existing file is deleted first
        /// because opening in Create mode fails if the file already exists.
        /// </summary>
        public static void WriteBundle(string manifestText, string packageFile, string bundleFile)
        {
            if (File.Exists(bundleFile))
            {
                File.Delete(bundleFile);
            }
            using (var zip = ZipFile.Open(bundleFile, ZipArchiveMode.Create))
            {
                var me = zip.CreateEntry("manifest.txt", CompressionLevel.NoCompression);
                using (var w = new StreamWriter(me.Open(), new UTF8Encoding(false)))
                {
                    w.Write(manifestText);
                }
                zip.CreateEntryFromFile(packageFile, "package.exe", CompressionLevel.NoCompression);
            }
        }

        // نتيجة المحدّث السابق — تُعاد مرّة واحدة لكل نتيجة بعد إعادة التشغيل.
        public static string TakeLastResult()
        {
            try
            {
                var file = UpdatePaths.ResultFile;
                var seen = Path.Combine(UpdatePaths.UserDir, "result-seen.txt");
                // With no result file there is nothing to report.
                if (!File.Exists(file))
                {
                    return null;
                }
                var text = File.ReadAllText(file, Encoding.UTF8).Trim();
                // Content identical to result-seen.txt was already shown, so null is returned. A
                // later result with the same text is therefore never reported again.
                if (File.Exists(seen) && File.ReadAllText(seen, Encoding.UTF8).Trim() == text)
                {
                    return null;
                }
                Directory.CreateDirectory(UpdatePaths.UserDir);
                // The text is recorded as seen before it is returned, which makes each distinct
                // result appear only once.
                File.WriteAllText(seen, text, Encoding.UTF8);
                return text;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Volatile because CheckAndDownload writes the verdict, which is then read elsewhere,
        /// possibly from a different thread.
        /// </summary>
        public static volatile UpdateVerdict LastVerdict = UpdateVerdict.Offer;
        // عرض ملف الإعداد: بيان موقّع يتطلب إعدادًا كاملًا.
        // تُصفّر في كل فحص.
        public static volatile UpdateManifest LastSetupOffer;
    }
}
