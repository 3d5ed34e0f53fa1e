using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Pelralin.Core.Services;

namespace Pelralin.Core.Licensing
{
    public sealed class LicenseStatus
    {
        public LicenseState State;
        public string Message;
        public string Detail;          // the matched signal name
        public LicenseFile License;
        /// <summary>For a device-bound trial license: its end date, and the days left.</summary>
        public DateTime? TrialEnd;
        public int TrialDaysLeft;
        public bool Ok { get { return State == LicenseState.Valid; } }
    }

    /// <summary>
    /// Remembers the last day seen on this machine, so that setting the clock back does not extend a trial.
    /// It is not tamper-proof offline.
    /// </summary>
    public static class TrialClock
    {
        public static string FilePath { get { return Path.Combine(AppPaths.LicenseDir, "trial-clock.dat"); } }

        public static DateTime LastSeen()
        {
            try
            {
                DateTime d;
                if (File.Exists(FilePath) && DateTime.TryParseExact(File.ReadAllText(FilePath).Trim(),
                    "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            }
            catch { }
            // A missing, unreadable or malformed clock file counts as "never seen", so Today falls
            // back to the real clock.
            return DateTime.MinValue;
        }

        /// <summary>The valid "today": the real clock, or the day this machine last saw, when the clock was moved back.</summary>
        public static DateTime Today()
        {
            // Taking the later of the real day and the remembered day means moving the clock back
            // never moves "today" earlier than a day already seen.
            DateTime now = DateTime.Today;
            DateTime seen = LastSeen();
            return seen > now ? seen : now;
        }

        /// <summary>True when the clock was set back far enough that the remembered date is now in the past (display only).</summary>
        public static bool ClockSetBack() { return LastSeen() > DateTime.Today.AddDays(1); }

        /// <summary>Remember today, once per day. Failures are ignored.</summary>
        public static void Touch()
        {
            try
            {
                // Only moves the remembered day forward; a clock set back never overwrites a later
                // date.
                if (DateTime.Today <= LastSeen()) return;
                Directory.CreateDirectory(AppPaths.LicenseDir);
                File.WriteAllText(FilePath, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            catch { }
        }
    }

    public static class LicenseVerifier
    {
        public const string FileName = "device.almolic";

        public static string LicensePath { get { return Path.Combine(AppPaths.LicenseDir, FileName); } }

        /// <summary>Pure verification of license text against a device signal set. No I/O besides reading keys.</summary>
        public static LicenseStatus Check(string text, Dictionary<string, string> device)
        {
            LicenseFile lf;
            try { lf = LicenseFile.Parse(text); }
            catch { return new LicenseStatus { State = LicenseState.Corrupt, Message = "ملف الترخيص تالف أو ليس ملف ترخيص لهذا البرنامج." }; }

            byte[] pub;
            // An unknown key id is reported as a bad signature, not as corrupt, so a license
            // signed with a key this build lacks reads as untrusted.
            if (lf.KeyId == null || !LicenseKeys.Public.TryGetValue(lf.KeyId, out pub))
                return new LicenseStatus { State = LicenseState.BadSignature, License = lf,
                    Message = "ملف الترخيص موقّع بمفتاح غير معتمد لهذا الإصدار." };

            bool sigOk;
            // Any exception from key import or verification counts as a failed signature rather
            // than escaping.
            try { sigOk = lf.VerifySignature(pub); } catch { sigOk = false; }
            if (!sigOk)
                return new LicenseStatus { State = LicenseState.BadSignature, License = lf,
                    Message = "توقيع ملف الترخيص غير صحيح (الملف معدّل أو غير صادر من المالك)." };

            var p = lf.Payload;
            bool ownerLic = p.Get("device.role") == "owner"; // the owner's own device
            // Owner licenses must carry format 2 and all others format 1. A license must be either
            // perpetual or a trial whose expires field parses, so a trial with a bad date is
            // rejected here before Expires.Value is read.
            if (p.Get("format") != (ownerLic ? "2" : "1") || p.Get("product") != "PELRALIN" || p.Get("edition") != "SQLSERVER-1C1D"
                || (p.Get("entitlement") != "PERPETUAL" && !(lf.IsTrial && lf.Expires != null)))
                return new LicenseStatus { State = LicenseState.WrongProduct, License = lf,
                    Message = "ملف الترخيص صادر لمنتج أو إصدار آخر." };

            string pol = p.Get("device.policy");
            if (pol != "1")
                return new LicenseStatus { State = LicenseState.WrongProduct, License = lf,
                    Message = "صيغة ربط الجهاز في الترخيص غير مدعومة في هذا الإصدار." };

            string matched;
            // matched is returned in Detail so the caller can show which device signal decided the
            // result.
            if (!DeviceIdentity.Matches(lf.Signals, device, out matched))
                return new LicenseStatus { State = LicenseState.WrongDevice, License = lf, Detail = matched,
                    Message = "هذا الترخيص صادر لجهاز آخر. أرسل رمز طلب هذا الجهاز إلى المالك للحصول على ترخيص له." };

            // A trial is bound to the device, the company and a signed end date; when the clock was set back,
            // the remembered day counts instead.
            if (lf.IsTrial)
            {
                DateTime end = lf.Expires.Value, today = TrialClock.Today();
                // The end date is inclusive: the license still works on the end day and fails from
                // the next day.
                if (today > end)
                    return new LicenseStatus { State = LicenseState.Expired, License = lf, Detail = matched, TrialEnd = end,
                        Message = "انتهت الفترة التجريبية في " + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                            + (TrialClock.ClockSetBack() ? " (تاريخ الجهاز أُرجع للخلف)" : "")
                            + ". البرنامج الآن للعرض والتقارير والنسخ الاحتياطي فقط، وبياناتك محفوظة كاملة. للتفعيل الدائم تواصل مع مالك البرنامج." };
                // Both dates are midnight values and today is at most end here, so the difference
                // is whole days: end 2024-03-10, today 2024-03-07 gives 3, and the last day itself
                // shows 0.
                int left = (int)(end - today).TotalDays; // never negative
                return new LicenseStatus { State = LicenseState.Valid, License = lf, Detail = matched,
                    TrialEnd = end, TrialDaysLeft = left,
                    Message = "نسخة تجريبية للمنشأة: " + lf.CompanyName + " — حتى " + end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        + " (متبقي " + left + " يوم)" + EditionText(lf) };
            }

            // The owner's own device: everything unlocks, but ONLY on the demo company (checked in LicenseGate).
            if (lf.Role == "owner")
                return new LicenseStatus { State = LicenseState.Valid, License = lf, Detail = matched,
                    Message = "وضع المالك على هذا الجهاز — كل الإصدارات، شركات التجربة فقط" };

            return new LicenseStatus { State = LicenseState.Valid, License = lf, Detail = matched,
                Message = "مرخّص للمنشأة: " + lf.CompanyName + " (" + lf.CompanyLegalId + ")" + EditionText(lf) };
        }

        /// <summary>Reads the installed license with the live device signals.</summary>
        public static LicenseStatus Current()
        {
            string p = LicensePath;
            if (!File.Exists(p)) return new LicenseStatus { State = LicenseState.Missing, Message = "البرنامج غير مفعّل على هذا الجهاز." };
            string text;
            try { text = File.ReadAllText(p, Encoding.UTF8); }
            catch (Exception ex) { return new LicenseStatus { State = LicenseState.Corrupt, Message = "تعذّرت قراءة ملف الترخيص: " + ex.Message }; }
            // The clock is touched before Check, so today's date is remembered even when the
            // license then fails.
            TrialClock.Touch();
            return Check(text, DeviceIdentity.Current());
        }

        /// <summary>Validates a license file and installs it (validate + backup + move). Returns the new status.</summary>
        public static LicenseStatus Import(string sourceFile)
        {
            string text = File.ReadAllText(sourceFile, Encoding.UTF8);
            var st = Check(text, DeviceIdentity.Current());
            if (!st.Ok) return st;
            // Owner licenses are imported only when the environment variable redirects the license
            // directory; otherwise this throws after validation and before anything is written.
            if (st.License.Role == "owner" && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PELRALIN_LICENSE_DIR")))
                throw new Domain.BusinessException("ترخيص وضع المالك لا يُستورد هنا؛ يُفعَّل من أداة المالك في بيئة منفصلة.");
            Directory.CreateDirectory(AppPaths.LicenseDir);
            string tmp = LicensePath + ".new";
            // Writes to a side file first, so a failed write leaves the installed license
            // untouched. File.Replace keeps the old one as .previous.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(LicensePath)) File.Replace(tmp, LicensePath, LicensePath + ".previous");
            else File.Move(tmp, LicensePath);
            // Clears the cached status so the next Status read verifies the newly installed file.
            LicenseGate.Reset();
            return st;
        }

        static string EditionText(LicenseFile lf)
        {
            var e = Editions.Get(lf.Activity); return e == null ? "" : " — " + e.NameAr;
        }
    }
}
