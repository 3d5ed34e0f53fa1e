using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    // The payment terminal (stubs/Terminal) through PaymentService, and the WhatsApp Cloud API
    // provider against the stand-in in stubs/WhatsApp.
    public sealed class HostsTests : IDisposable
    {
        readonly string _root = TestEnv.Root;
        Db _db;

        public HostsTests()
        {
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_DIR", Path.Combine(_root, "terminal"));
        }

        public void Dispose()
        {
            if (_db != null) _db.Dispose();
            TestEnv.Unlicensed();
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_OUTCOME", null);
            Environment.SetEnvironmentVariable("PELRALIN_WHATSAPP_URL", null);
        }

        // A test company behind a valid test licence, a clearing cash box, and a draft cash sales invoice of one service line.
        Session Company(out int docId)
        {
            string name = "شركة اختبار " + Guid.NewGuid().ToString("N").Substring(0, 6), vat = "300000000000003";
            TestEnv.LicenseFor(name, vat);
            string path = CompanyService.Create(AppPaths.CompaniesDir, new NewCompanyRequest { NameAr = name, VatNo = vat, AdminUser = "admin", AdminPassword = "secret123", AdminFullName = "admin" });
            _db = CompanyService.OpenCompany(path);
            Session s = new UserService(_db).Login("admin", "secret123", CompanyService.Load(_db));
            CompanyService.SetSetting(_db, PaymentService.ClearingSetting, _db.ScalarInt("SELECT MIN(Id) FROM CashBanks").ToString());
            int unit = new MasterService(s).Units()[0].Id;
            Item it = new Item { Code = "S1", NameAr = "خدمة", NameEn = "Service", BaseUnitId = unit, ItemType = "V", VatRate = 15m, SalePrice = 100m };
            it.Units.Add(new ItemUnit { UnitId = unit, Factor = 1, IsBase = true, SalePrice = 100m });
            int itemId = new ItemService(s).Save(it);
            DocumentService d = new DocumentService(s);
            Document si = d.NewDraft("SI"); si.PayMode = "C";
            si.Lines.Add(new DocLine { ItemId = itemId, UnitId = unit, Factor = 1, Qty = 1, GrossPrice = 115m, VatRate = 15 });
            docId = d.SaveDraft(si);
            return s;
        }

        PaymentAttempt Pay(Session s, int docId, string outcome, ITerminalAdapter t)
        {
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_OUTCOME", outcome);
            PaymentService ps = new PaymentService(s);
            decimal amount = ps.Outstanding(new DocumentService(s).Get(docId));
            return ps.Execute(ps.Begin(docId, amount, t, ""), t);
        }

        [Fact]
        public void Terminal_Approved_PostsTheInvoice()
        {
            int docId; Session s = Company(out docId);
            PaymentAttempt a = Pay(s, docId, "approve", new SimulatedTerminal());
            Assert.Equal(PayState.Approved, a.State);
            Assert.NotNull(a.ReceiptDocId);
            Assert.Equal("P", new DocumentService(s).Get(docId).Status);
        }

        [Fact]
        public void Terminal_Declined_PostsNothing()
        {
            int docId; Session s = Company(out docId);
            PaymentAttempt a = Pay(s, docId, "decline", new SimulatedTerminal());
            Assert.Equal(PayState.Declined, a.State);
            Assert.Null(a.ReceiptDocId);
            Assert.Equal("D", new DocumentService(s).Get(docId).Status);
        }

        [Fact]
        public void Terminal_LostReply_IsRecoveredByInquiry()
        {
            int docId; Session s = Company(out docId);
            ITerminalAdapter t = new SimulatedTerminal();
            PaymentAttempt a = Pay(s, docId, "timeout", t);
            Assert.Equal(PayState.Timeout, a.State);
            PaymentService ps = new PaymentService(s);
            Assert.Contains(a.AttemptKey + ": inquiry → APPROVED", ps.Recover(t));
            Assert.NotNull(ps.Get(a.Id).ReceiptDocId);
            Assert.Empty(ps.NeedingAttention());
        }

        [Fact]
        public void WhatsApp_SendDocument_ThroughTheStandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "WhatsApp"))) dir = Path.GetDirectoryName(dir);
            string proj = Path.Combine(dir, "stubs", "WhatsApp");
            string exe = Path.Combine(proj, "bin", "Release", "net48", "WhatsAppStandIn.exe");
            if (!File.Exists(exe)) Process.Start(new ProcessStartInfo("dotnet", "build -c Release \"" + proj + "\"") { UseShellExecute = false }).WaitForExit();
            TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " tok123 555") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["PELRALIN_WHATSAPP_DIR"] = Path.Combine(_root, "whatsapp");
            using (Process server = Process.Start(psi))
            {
                try
                {
                    server.StandardOutput.ReadLine(); // listening
                    Environment.SetEnvironmentVariable("PELRALIN_WHATSAPP_URL", "http://127.0.0.1:" + port);
                    string pdf = Path.Combine(_root, "doc.pdf");
                    File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
                    WhatsAppCloudProvider p = new WhatsAppCloudProvider { PhoneNumberId = "555", Token = "tok123" };
                    Assert.StartsWith("wamid.", p.SendDocument("966500000001", pdf, "INV-1.pdf", "فاتورة"));
                    Assert.Contains("INV-1.pdf", File.ReadAllText(Path.Combine(_root, "wa", "messages.log")));
                    p.Token = "wrong";
                    Assert.Throws<BusinessException>(delegate { p.SendDocument("966500000001", pdf, "INV-1.pdf", null); });
                }
                finally { server.Kill(); }
            }
        }
    }
}
