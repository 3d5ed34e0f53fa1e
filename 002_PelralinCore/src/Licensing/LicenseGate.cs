using Pelralin.Core.Domain;
using Pelralin.Core.Services;

namespace Pelralin.Core.Licensing
{
    /// <summary>The app's single source of license truth, cached per process (cleared when activation changes it).</summary>
    public static class LicenseGate
    {
        public const string SubDeviceMessage = "هذا الجهاز مرخّص كجهاز فرعي (نقطة بيع تعمل على قاعدة بيانات الجهاز الرئيسي)، ولا يمكن إنشاء شركة أو استعادة نسخة أو ترحيل بيانات أو تسجيل عمليات في شركة على هذا الجهاز. استخدم «ربط بجهاز رئيسي»، أو اطلب من مالك البرنامج ترخيص جهاز رئيسي.";

        private static readonly object Lock = new object();
        private static LicenseStatus _cached;

        public static LicenseStatus Status
        {
            get
            {
                lock (Lock)
                {
                    // The first reader loads the status, and every later caller gets that same
                    // object until Reset. A trial that runs out while the process is running stays
                    // valid until then.
                    if (_cached == null) _cached = LicenseVerifier.Current();
                    return _cached;
                }
            }
        }

        public static void Reset() { lock (Lock) _cached = null; }

        /// <summary>Read-only permissions: browsing, reports and taking a backup.</summary>
        public static bool IsReadOnlyPerm(string perm)
        {
            return perm == "accounts.view" || perm == "reports.view" || perm == "reports.financial"
                || perm == "backup.run" || perm == "audit.view" || Perm.IsReadOnly(perm);
        }

        /// <summary>True when this device holds a valid sub-device (sale-point) license.</summary>
        public static bool IsSubDevice { get { LicenseStatus s = Status; return s.Ok && s.License != null && s.License.Role == LicenseFile.RoleSub; } }
        public static void RequireMainDevice() { if (IsSubDevice) throw new LicenseRequiredException(SubDeviceMessage); }

        /// <summary>Throws unless this device's licensed company is the opened one (or it is a valid OWNER device — the product's own trial
        /// device — on the one demo company).</summary>
        public static void RequireWrite(CompanyInfo company)
        {
            var s = Status;
            // A sub device is refused only on a local company; a company with Remote set passes to
            // the normal checks below.
            if (s.Ok && company != null && !company.Remote && s.License != null && s.License.Role == LicenseFile.RoleSub)
                throw new LicenseRequiredException(SubDeviceMessage);
            if (!s.Ok)
                throw new LicenseRequiredException(s.Message
                    + "\r\nيمكنك الاطلاع على البيانات وطباعة التقارير وأخذ نسخة احتياطية، لكن تسجيل العمليات يتطلب التفعيل.");
            // Reached only when s.Ok, and every valid status carries a License, so s.License is
            // not null here.
            if (s.License.Role == LicenseFile.RoleOwner)
            {
                // A null company skips both company checks, so only the license state is enforced.
                if (company != null && !OwnerMode.IsDemoCompany(company.NameAr, company.LegalId))
                    throw new LicenseRequiredException("ترخيص هذا الجهاز للتجربة فقط ولا يعمل على هذه الشركة.");
                return;
            }
            if (company != null && !CompanyIdentity.Same(company.NameAr, company.LegalId, s.License.CompanyName, s.License.CompanyLegalId))
                throw new LicenseRequiredException("هذه الشركة (" + company.NameAr + " / " + (company.LegalId ?? "")
                    + ") ليست المنشأة المرخّصة على هذا الجهاز (" + s.License.CompanyName + " / " + s.License.CompanyLegalId + ").");
        }

        /// <summary>Throws unless this device is licensed for that company.</summary>
        public static void RequireCompany(string nameAr, string legalId)
        {
            var s = Status;
            if (!s.Ok) throw new LicenseRequiredException(s.Message);
            if (s.License.Role == LicenseFile.RoleOwner)
            {
                if (!OwnerMode.IsDemoCompany(nameAr, legalId))
                    throw new LicenseRequiredException("ترخيص هذا الجهاز للتجربة فقط ولا يعمل على هذه الشركة.");
                return;
            }
            if (!CompanyIdentity.Same(nameAr, legalId, s.License.CompanyName, s.License.CompanyLegalId))
                throw new LicenseRequiredException("الترخيص صادر للمنشأة \"" + s.License.CompanyName + "\" (" + s.License.CompanyLegalId
                    + ") ولا يسمح بشركة أخرى. لتصحيح الاسم القانوني أو المعرّف يلزم ترخيص تصحيح من المالك.");
        }
    }

    /// <summary>Thrown when the license does not allow an operation.</summary>
    public sealed class LicenseRequiredException : BusinessException
    {
        public LicenseRequiredException(string message) : base(message) { }
    }
}
