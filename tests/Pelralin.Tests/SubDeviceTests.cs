/*
 * Covers linking a sub-device to a main PC's company. The main adds, lists, revokes and reissues
 * devices, and the sub-device turns a link code into a company pointer and opens the remote
 * database under the device's own SQL login. Each test gets a new instance: its constructor puts
 * stubs/bin first on PATH and turns on test mode, and Dispose clears the session, restores test
 * mode and removes any licence a test installed. Link and Refused drive the link dialog, and a
 * refusal is read from the last ERROR message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    // Sub-devices on the SQL Server stand-in: the main PC runs DeviceService as AdminOps does for add-device,
    // revoke-device and reissue-device (EnableNetwork through stubs/bin's netsh and net); the sub-device links with
    // the code and opens the main's company over tcp: with the device's SQL login.
    [Collection("Company")]
    public sealed class SubDeviceTests : IDisposable
    {
        /// <summary>
        /// Holds the test mode as it was before this instance, and Dispose puts it back.
        /// </summary>
        readonly bool _testMode = Ui.TestMode;

        public SubDeviceTests()
        {
            // Walks up from the test binaries' folder until it reaches a folder that contains
            // stubs/bin.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string bin = Path.Combine(dir, "stubs", "bin"), path = Environment.GetEnvironmentVariable("PATH");
            // PATH is process-wide and every test builds a new instance, so the folder is added
            // only if it is not already there.
            if (!path.Split(Path.PathSeparator).Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            Ui.TestMode = true;
        }

        /// <summary>
        /// Unlicensed undoes any licence a test installed with LicenseFor.
        /// </summary>
        public void Dispose() { AppState.Session = null; Ui.TestMode = _testMode; TestEnv.Unlicensed(); }

        // The sub-device's "link to a main PC" dialog: paste the code, link (with the connection test).
        static string Link(string code)
        {
            // LinkedPath is the path of the new pointer file, or null when the link is refused.
            using (LinkDeviceForm f = new LinkDeviceForm()) { f.SetCode(code); f.Link(); return f.LinkedPath; }
        }

        static void Refused(string code, string message)
        {
            // A refusal must leave no linked path and must make the expected text the last ERROR
            // message.
            Assert.Null(Link(code));
            Assert.Equal("ERROR: " + message, Ui.Messages.Last());
        }

        [Fact]
        public void Main_adds_and_lists_a_device_and_the_sub_device_links_and_opens_the_company()
        {
            Session s = TestEnv.NewCompany();
            CompanyInfo company = CompanyService.Load(s.Db);
            // The name is passed with surrounding spaces, and the code carries it trimmed as
            // "Cashier 1".
            string code = DeviceService.AddDevice(s.Db.FilePath, " Cashier 1 ", s.User.Id, s.User.UserName);
            Assert.True(DeviceService.NetworkEnabled());
            DeviceRow d = DeviceService.List(s.Db).Single();
            // Each device's SQL login is the fixed prefix followed by its row Id.
            Assert.Equal("mehwar_dev_" + d.Id, d.Login);
            // "CASHIER 1" clashes with the saved "Cashier 1", and the message repeats the name as
            // it was passed.
            Assert.Equal(L.T("err.deviceNameUsed", "CASHIER 1"), Assert.Throws<BusinessException>(() => DeviceService.CheckName(s.Db, "CASHIER 1")).Message);
            // The main PC's own machine name in lower case is refused, and so is a blank name.
            Assert.Throws<BusinessException>(() => DeviceService.CheckName(s.Db, Environment.MachineName.ToLowerInvariant()));
            Assert.Throws<BusinessException>(() => DeviceService.CheckName(s.Db, "  "));

            AppState.Session = s;
            using (DevicesForm f = new DevicesForm())
            {
                Assert.Equal(1, f.RowCount);
                Assert.NotEmpty(DeviceService.LanAddresses());
                // The devices window lists every LAN address in its "addresses" control.
                Assert.All(DeviceService.LanAddresses(), a => Assert.Contains(a, f.Controls.Find("addresses", true)[0].Text));
            }

            LinkInfo info = LinkCode.Decode(code);
            // The code carries the main's computer name, the device name, the login, and the
            // company code and Arabic name, along with the LAN addresses.
            Assert.Equal(new object[] { Environment.MachineName, "Cashier 1", d.Login, company.Code, company.NameAr },
                new object[] { info.Computer, info.DeviceName, info.Login, info.CompanyCode, info.CompanyName });
            Assert.Equal(DeviceService.LanAddresses(), info.Addresses);

            // A licence with the sub role is installed for this company before linking.
            TestEnv.LicenseFor(company.NameAr, company.LegalId, LicenseFile.RoleSub);
            string pointer = Link(code);
            Assert.True(CompanyService.ListCompanies(AppPaths.CompaniesDir).Single(c => c.Path == pointer).Remote);
            using (Db remote = CompanyService.OpenCompany(pointer))
            {
                Assert.True(remote.IsRemote);
                // SUSER_SNAME returns the login of the current connection, so this shows the
                // remote database is opened with the device's login.
                Assert.Equal(d.Login, remote.Scalar("SELECT SUSER_SNAME()"));
                CompanyInfo c = CompanyService.Load(remote);
                Assert.Equal(company.Code, c.Code);
                new UserService(remote).Login("admin", "secret123", c);
                // Writing is allowed, but operations reserved for the main device are refused on
                // the sub-device.
                LicenseGate.RequireWrite(c);
                Assert.Throws<LicenseRequiredException>(() => LicenseGate.RequireMainDevice());
            }
            d = DeviceService.List(s.Db).Single();
            // Opening from the sub-device records the time it was last seen and the machine it
            // came from.
            Assert.True(d.LastSeenAt.HasValue);
            Assert.Equal(Environment.MachineName, d.MachineName);

            // A main PC whose name does not answer is reached through the LAN addresses in the code.
            info.Computer = "198.51.100.7";
            Assert.NotNull(Link(LinkCode.Encode(info)));
        }

        [Fact]
        public void Revoked_device_is_refused_until_reissued_and_a_wrong_code_is_refused()
        {
            Session s = TestEnv.NewCompany();
            string code = DeviceService.AddDevice(s.Db.FilePath, "Cashier", s.User.Id, s.User.UserName);
            int id = DeviceService.List(s.Db).Single().Id;
            string pointer = Link(code);
            // This connection is opened before the revoke to show that it stops working.
            Db open = CompanyService.OpenCompany(pointer);

            DeviceService.Revoke(s.Db.FilePath, id, s.User.Id, s.User.UserName);
            Assert.True(DeviceService.List(s.Db).Single().Revoked);
            // Revoking also cuts the connection that is already open.
            Assert.ThrowsAny<Exception>(() => open.Scalar("SELECT COUNT(*) FROM Devices"));
            open.Dispose();
            // A fresh open is refused with the revoked-device message.
            Assert.Equal(SqlCompany.DeviceRevokedMessage, Assert.Throws<DatabaseUnavailableException>(() => CompanyService.OpenCompany(pointer)).Message);

            string code2 = DeviceService.Reissue(s.Db.FilePath, id, s.User.UserName);
            Assert.False(DeviceService.List(s.Db).Single().Revoked);
            // The old code's password is replaced: relinking with it fails and leaves no pointer or key behind.
            Refused(code, SqlCompany.DeviceRevokedMessage);
            Assert.False(File.Exists(pointer) || File.Exists(DeviceSecret.FileFor(pointer)));
            // Two decoded copies of the reissued code are made: one points only at unreachable
            // addresses, and the other names a database that does not exist.
            LinkInfo far = LinkCode.Decode(code2), gone = LinkCode.Decode(code2);
            far.Computer = "198.51.100.7";
            far.Addresses = new List<string> { "198.51.100.8" };
            gone.Database = "PelralinSQL_Gone";
            Refused(LinkCode.Encode(far), SqlCompany.MainUnavailableMessage);
            Refused(LinkCode.Encode(gone), SqlCompany.MainDatabaseMissingMessage);
            // Line breaks and spaces pasted into the code are ignored, and relinking gives the
            // same pointer path.
            Assert.Equal(pointer, Link(code2.Insert(30, "\r\n ")));

            // Swaps the character at position 20 between A and B, so the code's content no longer
            // matches.
            string tampered = code2.Substring(0, 20) + (code2[20] == 'A' ? 'B' : 'A') + code2.Substring(21);
            // A tampered code, a bare header with nothing after it, and the body without its
            // header all give the same link-code error.
            foreach (string bad in new[] { tampered, "MEHWAR-LINK1:", code2.Substring(LinkCode.Head.Length) })
                Refused(bad, L.T("err.linkCode"));
        }

        [Fact]
        public void Owner_mode_refuses_the_machine_wide_device_setup()
        {
            // Installs an owner-role licence built from the owner name prefix and the demo legal
            // id.
            TestEnv.LicenseFor(OwnerMode.NamePrefix + " - x", OwnerMode.DemoLegalId, LicenseFile.RoleOwner);
            Assert.Equal(OwnerMode.MachineWideMessage, Assert.Throws<BusinessException>(() => DeviceService.EnableNetwork()).Message);
            // Adding a device is refused with the same owner-mode message.
            Assert.Equal(OwnerMode.MachineWideMessage, Assert.Throws<BusinessException>(() => DeviceService.AddDevice("none.amsql", "Cashier", 1, "admin")).Message);
        }
    }
}
