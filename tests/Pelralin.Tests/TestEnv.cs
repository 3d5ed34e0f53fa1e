using System;
using System.IO;
using System.Reflection;
using Pelralin.Core.Licensing;

namespace Pelralin.Tests
{
    /// <summary>Points the program's data folders at a fresh temporary folder, once per test run, and lets a
    /// test begin behind the licence gate by setting the gate's cached status (never done by the program).</summary>
    public static class TestEnv
    {
        static readonly object Lock = new object();
        static string _root;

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

        /// <summary>A valid main-device licence for the given company, set into LicenseGate's cache.</summary>
        public static void LicenseFor(string companyName, string legalId, string role = null, string activity = null)
        {
            var req = new DeviceRequest { RequestId = Guid.NewGuid().ToString("D"), Signals = new System.Collections.Generic.Dictionary<string, string>() };
            var lf = new LicenseFile { Payload = LicenseFile.BuildPayload("T-1", "test", req, companyName, legalId, DateTime.UtcNow, null, null, role, null, activity) };
            SetGate(new LicenseStatus { State = LicenseState.Valid, License = lf });
        }

        public static void Unlicensed() { LicenseGate.Reset(); }

        static void SetGate(LicenseStatus st)
        {
            typeof(LicenseGate).GetField("_cached", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, st);
        }
    }
}
