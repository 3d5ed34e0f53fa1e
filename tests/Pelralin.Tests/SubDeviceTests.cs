using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
        public SubDeviceTests()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string bin = Path.Combine(dir, "stubs", "bin"), path = Environment.GetEnvironmentVariable("PATH");
            if (!path.Split(Path.PathSeparator).Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        }

        public void Dispose() { AppState.Session = null; TestEnv.Unlicensed(); }

        static string SubDir() { return Path.Combine(TestEnv.Root, "sub-" + Guid.NewGuid().ToString("N").Substring(0, 6)); }

        [Fact]
        public void Main_adds_and_lists_a_device_and_the_sub_device_links_and_opens_the_company()
        {
            Session s = TestEnv.NewCompany();
            CompanyInfo company = CompanyService.Load(s.Db);
            string code = DeviceService.AddDevice(s.Db.FilePath, " Cashier 1 ", s.User.Id, s.User.UserName);
            Assert.True(DeviceService.NetworkEnabled());
            DeviceRow d = DeviceService.List(s.Db).Single();
            Assert.Equal("mehwar_dev_" + d.Id, d.Login);
            Assert.Equal(L.T("err.deviceNameUsed", "CASHIER 1"), Assert.Throws<BusinessException>(() => DeviceService.CheckName(s.Db, "CASHIER 1")).Message);
            Assert.Throws<BusinessException>(() => DeviceService.CheckName(s.Db, Environment.MachineName.ToLowerInvariant()));
            Assert.Throws<BusinessException>(() => DeviceService.CheckName(s.Db, "  "));

            AppState.Session = s;
            using (DevicesForm f = new DevicesForm())
            {
                Assert.Equal(1, f.RowCount);
                Assert.NotEmpty(DeviceService.LanAddresses());
                Assert.All(DeviceService.LanAddresses(), a => Assert.Contains(a, f.Controls.Find("addresses", true)[0].Text));
            }

            LinkInfo info = LinkCode.Decode(code);
            Assert.Equal(new object[] { Environment.MachineName, "Cashier 1", d.Login, company.Code },
                new object[] { info.Computer, info.DeviceName, info.Login, info.CompanyCode });
            Assert.Equal(DeviceService.LanAddresses(), info.Addresses);

            TestEnv.LicenseFor(company.NameAr, company.LegalId, LicenseFile.RoleSub);
            string pointer = DeviceLink.Link(info, SubDir(), true);
            using (Db remote = CompanyService.OpenCompany(pointer))
            {
                Assert.True(remote.IsRemote);
                Assert.Equal(d.Login, remote.Scalar("SELECT SUSER_SNAME()"));
                CompanyInfo c = CompanyService.Load(remote);
                Assert.Equal(company.Code, c.Code);
                LicenseGate.RequireWrite(c);
                Assert.Throws<LicenseRequiredException>(() => LicenseGate.RequireMainDevice());
                DeviceService.TouchLastSeen(remote);
            }
            d = DeviceService.List(s.Db).Single();
            Assert.True(d.LastSeenAt.HasValue);
            Assert.Equal(Environment.MachineName, d.MachineName);

            // A main PC whose name does not answer is reached through the LAN addresses in the code.
            info.Computer = "198.51.100.7";
            using (Db remote = CompanyService.OpenCompany(DeviceLink.Link(info, SubDir(), true))) Assert.True(remote.IsRemote);
        }

        [Fact]
        public void Revoked_device_is_refused_until_reissued_and_a_wrong_code_is_refused()
        {
            Session s = TestEnv.NewCompany();
            string code = DeviceService.AddDevice(s.Db.FilePath, "Cashier", s.User.Id, s.User.UserName);
            int id = DeviceService.List(s.Db).Single().Id;
            string dir = SubDir(), pointer = DeviceLink.Link(LinkCode.Decode(code), dir, true);
            Db open = CompanyService.OpenCompany(pointer);

            DeviceService.Revoke(s.Db.FilePath, id, s.User.Id, s.User.UserName);
            Assert.True(DeviceService.List(s.Db).Single().Revoked);
            Assert.ThrowsAny<Exception>(() => open.Scalar("SELECT COUNT(*) FROM Devices"));
            open.Dispose();
            Assert.Equal(SqlCompany.DeviceRevokedMessage, Assert.Throws<DatabaseUnavailableException>(() => CompanyService.OpenCompany(pointer)).Message);

            string code2 = DeviceService.Reissue(s.Db.FilePath, id, s.User.UserName);
            Assert.False(DeviceService.List(s.Db).Single().Revoked);
            // The old code's password is replaced: relinking with it fails and leaves no pointer or key behind.
            Assert.Equal(SqlCompany.DeviceRevokedMessage, Assert.Throws<DatabaseUnavailableException>(() => DeviceLink.Link(LinkCode.Decode(code), dir, true)).Message);
            Assert.False(File.Exists(pointer) || File.Exists(DeviceSecret.FileFor(pointer)));
            using (Db remote = CompanyService.OpenCompany(DeviceLink.Link(LinkCode.Decode(code2.Insert(30, "\r\n ")), dir, true))) Assert.True(remote.IsRemote);

            string tampered = code2.Substring(0, 20) + (code2[20] == 'A' ? 'B' : 'A') + code2.Substring(21);
            foreach (string bad in new[] { tampered, "MEHWAR-LINK1:", code2.Substring(LinkCode.Head.Length) })
                Assert.Equal(L.T("err.linkCode"), Assert.Throws<BusinessException>(() => LinkCode.Decode(bad)).Message);
            Assert.Throws<BusinessException>(() => DeviceService.Reissue(s.Db.FilePath, id + 1, s.User.UserName));
        }

        [Fact]
        public void Owner_mode_refuses_the_machine_wide_device_setup()
        {
            TestEnv.LicenseFor(OwnerMode.NamePrefix + " - x", OwnerMode.DemoLegalId, LicenseFile.RoleOwner);
            Assert.Equal(OwnerMode.MachineWideMessage, Assert.Throws<BusinessException>(() => DeviceService.EnableNetwork()).Message);
            Assert.Equal(OwnerMode.MachineWideMessage, Assert.Throws<BusinessException>(() => DeviceService.AddDevice("none.amsql", "Cashier", 1, "admin")).Message);
        }
    }
}
