/*
 * Exercises the card-terminal payment flow and a document send to a messaging server started
 * locally. Each instance points the terminal directory at the test root in its constructor.
 * Dispose clears the session, test mode, licence, and the outcome and URL variables, so
 * environment state set by one test does not reach the next. The payment test makes invoices with
 * Draft and charges them with Pay, then shows MainForm so its start-up recovery can be checked
 * through Ui.Messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    // The payment terminal (stubs/Terminal) through PaymentService as TerminalPayForm and the start run it, and a
    // document sent through MessageService as WhatsAppSendForm does, against the stand-in in stubs/WhatsApp.
    [Collection("Company")]
    public sealed class HostsTests : IDisposable
    {
        readonly string _root = TestEnv.Root;
        /// <summary>
        /// Captured at construction so Dispose can restore the test mode that the payment test
        /// switches on.
        /// </summary>
        readonly bool _testMode = Ui.TestMode;

        public HostsTests()
        {
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_DIR", Path.Combine(_root, "terminal"));
        }

        public void Dispose()
        {
            AppState.Session = null;
            Ui.TestMode = _testMode;
            TestEnv.Unlicensed();
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_OUTCOME", null);
            Environment.SetEnvironmentVariable("PELRALIN_WHATSAPP_URL", null);
        }

        // A draft cash sales invoice of one 115.00 service line.
        static int Draft(Session s)
        {
            int unit = new MasterService(s).Units()[0].Id;
            // A random six-character code suffix keeps item codes unique when Draft is called
            // several times in one company.
            Item it = new Item { Code = "S" + Guid.NewGuid().ToString("N").Substring(0, 6), NameAr = "خدمة", NameEn = "Service", BaseUnitId = unit, ItemType = "V", VatRate = 15m, SalePrice = 100m };
            it.Units.Add(new ItemUnit { UnitId = unit, Factor = 1, IsBase = true, SalePrice = 100m });
            int itemId = new ItemService(s).Save(it);
            DocumentService d = new DocumentService(s);
            Document si = d.NewDraft("SI"); si.PayMode = "C";
            si.Lines.Add(new DocLine { ItemId = itemId, UnitId = unit, Factor = 1, Qty = 1, GrossPrice = 115m, VatRate = 15 });
            return d.SaveDraft(si);
        }

        static PaymentAttempt Pay(Session s, int docId, string outcome, ITerminalAdapter t)
        {
            // The outcome is placed in the process environment before Begin and Execute run.
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_OUTCOME", outcome);
            PaymentService ps = new PaymentService(s);
            // Charges the amount PaymentService reports outstanding for the document rather than a
            // fixed sum.
            decimal amount = ps.Outstanding(new DocumentService(s).Get(docId));
            return ps.Execute(ps.Begin(docId, amount, t, ""), t);
        }

        [Fact]
        public void Terminal_approved_posts_declined_posts_nothing_lost_reply_is_recovered_at_the_next_start()
        {
            Session s = TestEnv.NewCompany("restaurant");
            // The clearing setting is pointed at the lowest CashBanks id before any payment is
            // made.
            CompanyService.SetSetting(s.Db, PaymentService.ClearingSetting, s.Db.ScalarInt("SELECT MIN(Id) FROM CashBanks").ToString());
            ITerminalAdapter t = new SimulatedTerminal();
            DocumentService ds = new DocumentService(s);
            PaymentService ps = new PaymentService(s);

            int approved = Draft(s);
            PaymentAttempt a = Pay(s, approved, "approve", t);
            Assert.Equal(PayState.Approved, a.State);
            // An approved payment posts the invoice itself, so its receipt id is the draft's id
            // and its status becomes P; a declined one leaves status D and no receipt.
            Assert.Equal(approved, a.ReceiptDocId);
            Assert.Equal("P", ds.Get(approved).Status);

            int declined = Draft(s);
            a = Pay(s, declined, "decline", t);
            Assert.Equal(PayState.Declined, a.State);
            Assert.Null(a.ReceiptDocId);
            Assert.Equal("D", ds.Get(declined).Status);

            // An approval whose draft total moved is left for a person; it does not stop the recovery of the others.
            int changed = Draft(s);
            Environment.SetEnvironmentVariable("PELRALIN_TERMINAL_OUTCOME", "approve");
            // Begin is called for 115 before the draft line is raised to 230, so Execute meets an
            // approval for a total that has moved; its message is kept to compare with the
            // start-up report.
            PaymentAttempt moved = ps.Begin(changed, 115m, t, "");
            Document cd = ds.Get(changed); cd.Lines[0].GrossPrice = 230m; ds.SaveDraft(cd);
            string why = Assert.Throws<BusinessException>(delegate { ps.Execute(moved, t); }).Message;

            int lost = Draft(s);
            a = Pay(s, lost, "timeout", t);
            Assert.Equal(PayState.Timeout, a.State);
            Assert.Throws<BusinessException>(delegate { Pay(s, lost, "approve", t); });   // no second charge while unresolved
            // MainForm's start-up needs test mode, a session and the company path; showing it and
            // pumping messages runs the recovery checked below.
            Ui.TestMode = true;
            AppState.Session = s;
            AppState.CompanyPath = s.Db.FilePath;
            MainForm main = new MainForm();
            main.Show();
            Application.DoEvents();
            // The start-up message lists the moved attempt with the reason from Execute, then the
            // timed-out attempt resolved by inquiry, joined by a newline.
            Assert.Contains("INFO: " + moved.AttemptKey + ": approval not posted (" + why + ")" + Environment.NewLine + a.AttemptKey + ": inquiry → APPROVED", Ui.Messages);
            Assert.Equal(t.Inquire(a.AttemptKey).ApprovalCode, ps.Get(a.Id).ApprovalCode);
            Assert.Equal(lost, ps.Get(a.Id).ReceiptDocId);
            Assert.Equal("P", ds.Get(lost).Status);
            // After recovery, only the moved attempt still needs attention.
            Assert.Equal(moved.Id, Assert.Single(ps.NeedingAttention()).Id);
            main.LogoutRequested = true;
            main.Close();
        }

        [Fact]
        public void WhatsApp_document_is_accepted_by_the_stand_in_and_recorded()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "WhatsApp"))) dir = Path.GetDirectoryName(dir);
            string proj = Path.Combine(dir, "stubs", "WhatsApp");
            string exe = Path.Combine(proj, "bin", "Release", "net48", "WhatsAppStandIn.exe");
            // Builds the server project only when its executable is absent, and waits for the
            // build to finish.
            if (!File.Exists(exe)) Process.Start(new ProcessStartInfo("dotnet", "build -c Release \"" + proj + "\"") { UseShellExecute = false }).WaitForExit();
            // Binding to port 0 lets the system choose a free port, which is read and then
            // released for the server to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            string waDir = Path.Combine(_root, "whatsapp");
            // The server receives the port, plus the token and phone number id that the provider
            // below sends; PELRALIN_WHATSAPP_DIR is where its messages.log is read from.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " tok123 555") { UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["PELRALIN_WHATSAPP_DIR"] = waDir;
            Session s = TestEnv.NewCompany();
            DocumentService ds = new DocumentService(s);
            Document doc = ds.Get(Draft(s));
            ds.SaveAndPost(doc);
            doc = ds.Get(doc.Id);
            string pdf = Path.Combine(_root, "doc.pdf");
            File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
            using (Process server = Process.Start(psi))
            {
                try
                {
                    // Blocks until the server writes its first line, so no request is sent before
                    // it listens.
                    server.StandardOutput.ReadLine(); // listening
                    Environment.SetEnvironmentVariable("PELRALIN_WHATSAPP_URL", "http://127.0.0.1:" + port);
                    WhatsAppCloudProvider p = new WhatsAppCloudProvider { PhoneNumberId = "555", Token = "tok123" };
                    MessageService ms = new MessageService(s);
                    string file = MessageService.FileNameFor(doc), key = Guid.NewGuid().ToString("N");
                    // A successful send returns the provider's message id and records the send
                    // under its key as ACCEPTED with that id.
                    string wamid = ms.SendViaProvider(p, doc, "966500000001", pdf, file, "فاتورة", key);
                    Assert.StartsWith("wamid.", wamid);
                    Assert.Equal("ACCEPTED", s.Db.Scalar("SELECT State FROM MessageSends WHERE SendKey=?", key));
                    Assert.Equal(wamid, s.Db.Scalar("SELECT ProviderId FROM MessageSends WHERE SendKey=?", key));
                    Assert.Contains(wamid, File.ReadAllText(Path.Combine(waDir, "messages.log")));
                    // Reusing the same send key is refused; a wrong token makes the send fail, and
                    // it is recorded as FAILED under the new key.
                    Assert.Throws<BusinessException>(delegate { ms.SendViaProvider(p, doc, "966500000001", pdf, file, null, key); });   // same send twice
                    p.Token = "wrong";
                    string key2 = Guid.NewGuid().ToString("N");
                    Assert.Throws<BusinessException>(delegate { ms.SendViaProvider(p, doc, "966500000001", pdf, file, null, key2); });
                    Assert.Equal("FAILED", s.Db.Scalar("SELECT State FROM MessageSends WHERE SendKey=?", key2));
                }
                finally { server.Kill(); }
            }
        }
    }
}
