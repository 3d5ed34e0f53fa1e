using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;
using Xunit;

// The tests share process-wide state (environment, licence cache, the stand-in server): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelralin.Tests
{
    /// <summary>Points the program's data folders at a fresh temporary folder, once per test run, and lets a
    /// test begin behind the licence gate by setting the gate's cached status (never done by the program).</summary>
    public static class TestEnv
    {
        static readonly object Lock = new object();
        static string _root;
        static int _n;

        public static string Root
        {
            get
            {
                lock (Lock)
                {
                    if (_root != null) return _root;
                    _root = Path.Combine(Path.GetTempPath(), "pelralin-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    foreach (var v in new[] { "PELRALIN_DATA", "PELRALIN_LICENSE_DIR", "PELRALIN_SQL_STAGING", "PELRALIN_SQLSERVER_DIR" })
                    {
                        string d = Path.Combine(_root, v.Substring(9).ToLowerInvariant());
                        Directory.CreateDirectory(d);
                        Environment.SetEnvironmentVariable(v, d);
                    }
                    return _root;
                }
            }
        }

        /// <summary>A valid licence for the given company, set into LicenseGate's cache.</summary>
        public static void LicenseFor(string companyName, string legalId, string role = null, string activity = null)
        {
            var req = new DeviceRequest { RequestId = Guid.NewGuid().ToString("D"), Signals = new System.Collections.Generic.Dictionary<string, string>() };
            var lf = new LicenseFile { Payload = LicenseFile.BuildPayload("T-1", "test", req, companyName, legalId, DateTime.UtcNow, null, null, role, null, activity) };
            typeof(LicenseGate).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new LicenseStatus { State = LicenseState.Valid, License = lf });
        }

        public static void Unlicensed() { LicenseGate.Reset(); }

        /// <summary>A window's controls, nested ones included.</summary>
        public static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

        /// <summary>A new VAT-registered company, created and opened as the program does, behind a licence for
        /// it, logged in as its admin.</summary>
        public static Session NewCompany(string activity = null)
        {
            string root = Root;
            int n = System.Threading.Interlocked.Increment(ref _n);
            var req = new NewCompanyRequest
            {
                Code = "T" + n + Guid.NewGuid().ToString("N").Substring(0, 6), NameAr = "شركة اختبار " + n + root.Substring(root.Length - 8),
                VatNo = "300000000000003", City = "الرياض", District = "العليا", Street = "العليا", BuildingNo = "1234", PostalCode = "12345",
                AdminUser = "admin", AdminPassword = "secret123", AdminFullName = "admin", Activity = activity,
            };
            LicenseFor(req.NameAr, req.VatNo, null, activity);
            string path = CompanyService.Create(AppPaths.CompaniesDir, req);
            Db db = CompanyService.OpenCompany(path);
            return new UserService(db).Login("admin", "secret123", CompanyService.Load(db));
        }
    }

    /// <summary>Tests that set the licence cache or the environment run one at a time.</summary>
    [CollectionDefinition("Company", DisableParallelization = true)]
    public class CompanyCollection { }
}
