/*
 * Tests the Phase-2 e-invoicing pieces from the bottom up: the DER encoder and reader, the
 * signer's invoice hash and QR code on a fixed invoice, the licence gate in front of onboarding
 * and posting, and a full round against a local Fatoora server process. KnownInvoice and CertFor
 * feed ZatcaSigner, Tlv unpacks its QR, and Draft and ActiveUnit set up draft invoices and an EGS
 * unit row in a new company. The last test carries one key, one certificate chain and one ICV/PIH
 * chain across onboarding, signing and the outbox, so its steps only work in the written order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;
using Pelralin.Core.Zatca;
using Xunit;

namespace Pelralin.Tests
{
    /// <summary>
    /// Shares the collection with tests that set the licence cache and environment variables, so
    /// none of them run in parallel.
    /// </summary>
    [Collection("Company")]
    public class ZatcaTests
    {
        // ---------- Der ----------

        [Fact]
        public void Der_encodes_oid_and_long_lengths_and_reads_back()
        {
            // OID encoding: the first two arcs become 40*1+2 = 0x2A, and 840 = 6*128+72 is split
            // into base-128 digits with the high bit on all but the last, giving 0x86 0x48.
            Assert.Equal("06-08-2A-86-48-CE-3D-04-03-02", BitConverter.ToString(Der.Oid("1.2.840.10045.4.3.2")));
            // Here the first byte is 0*40+9 = 0x09, and 19200300 = 9*128^3+19*128^2+114*128+44
            // gives 0x89 0x93 0xF2 0x2C, so multi-byte arcs are checked too.
            Assert.Equal("06-0A-09-92-26-89-93-F2-2C-64-01-01", BitConverter.ToString(Der.Oid("0.9.2342.19200300.100.1.1")));
            // A 300-byte string needs the long length form: 0x82 says two length bytes follow,
            // 0x01 0x2C = 300, so the total is 4 + 300 = 304.
            byte[] u = Der.Utf8(new string('x', 300));
            Assert.Equal(new byte[] { 0x0C, 0x82, 0x01, 0x2C }, u.Take(4).ToArray());
            Assert.Equal(304, u.Length);
            // A BIT STRING carries a leading unused-bits count of 0, so two data bytes give length
            // 3.
            Assert.Equal(new byte[] { 0x03, 0x03, 0x00, 0xAB, 0xCD }, Der.Bits(new byte[] { 0xAB, 0xCD }));
            // Context tags are 0x80 plus the tag number, with 0x20 added when constructed:
            // 0x80|0x20|4 = 0xA4.
            Assert.Equal(0xA4, Der.Context(4, true, new byte[0])[0]);
            Assert.Equal(0x80, Der.Context(0, false, new byte[0])[0]);

            // The 200-byte child pushes both it and the enclosing sequence past 127 content bytes,
            // so Read and Children must handle long-form lengths on nested nodes.
            byte[] seq = Der.Seq(Der.Oid("2.5.4.3"), Der.Set(Der.Printable("SA")), Der.Utf8(new string('y', 200)));
            Der.Node n = Der.Read(seq, 0);
            Assert.Equal(0x30, n.Tag);
            // Whole is the complete encoding, header included, so it equals the input sequence
            // byte for byte.
            Assert.Equal(seq, n.Whole);
            List<Der.Node> kids = Der.Children(n);
            Assert.Equal(3, kids.Count);
            Assert.Equal(0x06, kids[0].Tag);
            Assert.Equal(0x31, kids[1].Tag);
            Assert.Equal("SA", Encoding.ASCII.GetString(Der.Children(kids[1])[0].Value));
            Assert.Equal(200, kids[2].Value.Length);
        }

        // ---------- Signer ----------

        static UblDoc KnownInvoice()
        {
            // Every field is fixed, including the UUID and PIH, so the signer's hash comes out as
            // KnownHash on every run.
            var d = new UblDoc
            {
                TypeCode = "388", Simplified = true, Id = "SI-1", Uuid = "3cf5ee18-ee25-44ea-a444-2c37ba7f28be", Icv = 1,
                Pih = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==",
                IssueLocal = new DateTime(2024, 3, 5, 10, 15, 42), PaymentMeans = "10",
                Seller = new UblParty { Name = "Test Co", VatNo = "300000000000003", IdScheme = "CRN", IdValue = "1010101010",
                    Street = "King Fahd", BuildingNo = "1234", District = "Olaya", City = "Riyadh", PostalCode = "12345", CountryCode = "SA" },
            };
            // One line of 100 net at 15% gives the QR totals asserted below: 115.00 with VAT and
            // 15.00 VAT.
            d.Lines.Add(new UblLine { No = 1, Name = "Item", Qty = 1, NetPrice = 100m, Net = 100m, VatRate = 15m, Vat = 15m, Category = "S" });
            return d;
        }

        /// <summary>A certificate for the unit's key, issued by a throw-away CA.</summary>
        static ZatcaCert CertFor(EgsKey key)
        {
            // A fresh CA key pair on each call; only the certificate's signature depends on it,
            // which the hash does not cover.
            var g = new ECKeyPairGenerator("EC");
            g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, new SecureRandom()));
            AsymmetricCipherKeyPair ca = g.GenerateKeyPair();
            var c = new X509V3CertificateGenerator();
            // Serial 4242 is what the signed XML must show as X509SerialNumber.
            c.SetSerialNumber(BigInteger.ValueOf(4242));
            c.SetIssuerDN(new X509Name("CN=Test CA"));
            c.SetSubjectDN(new X509Name("CN=EGS"));
            c.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            c.SetNotAfter(DateTime.UtcNow.AddYears(1));
            // The certificate carries the unit's public key, so QR tag 8 and the signature check
            // below refer to the same key.
            c.SetPublicKey(PublicKeyFactory.CreateKey(key.PublicKeyInfo()));
            X509Certificate x = c.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", ca.Private));
            return ZatcaCert.FromBase64(Convert.ToBase64String(x.GetEncoded()));
        }

        static Dictionary<int, byte[]> Tlv(string b64)
        {
            byte[] b = Convert.FromBase64String(b64);
            var r = new Dictionary<int, byte[]>();
            // Each entry is one tag byte, one length byte, then that many value bytes; for tag 1
            // with "Test Co" the next entry starts at p = 2 + 7 = 9. Only single-byte lengths are
            // read.
            for (int p = 0; p < b.Length; p += 2 + b[p + 1]) r[b[p]] = b.Skip(p + 2).Take(b[p + 1]).ToArray();
            return r;
        }

        [Fact]
        public void Signer_hashes_known_invoice_and_builds_phase2_qr()
        {
            using (EgsKey key = EgsKey.Generate())
            {
                ZatcaCert cert = CertFor(key);
                // The signing time is three hours before IssueLocal, so QR tag 3 showing 10:15:42
                // proves the QR uses the issue time, not the signing time.
                SignedUbl s = ZatcaSigner.Sign(KnownInvoice(), key, cert, new DateTime(2024, 3, 5, 7, 15, 42));

                // The hash covers the invoice only: not the key, certificate, signing time or QR.
                Assert.Equal(KnownHash, s.InvoiceHash);
                // Hashing the finished XML again gives the same value, so the signature,
                // certificate and QR parts added during signing are left out of the hash.
                Assert.Equal(KnownHash, Convert.ToBase64String(ZatcaSigner.InvoiceHash(s.Xml)));
                Assert.Contains("<ds:DigestValue>" + KnownHash + "</ds:DigestValue>", s.Xml);
                Assert.Contains("<ds:X509SerialNumber>4242</ds:X509SerialNumber>", s.Xml);
                Assert.DoesNotContain("<!--", s.Xml);

                Dictionary<int, byte[]> q = Tlv(s.Qr);
                // The QR has exactly tags 1 to 9, no more and none missing.
                Assert.Equal(Enumerable.Range(1, 9), q.Keys.OrderBy(k => k));
                Assert.Equal("Test Co", Encoding.UTF8.GetString(q[1]));
                Assert.Equal("300000000000003", Encoding.UTF8.GetString(q[2]));
                Assert.Equal("2024-03-05T10:15:42", Encoding.UTF8.GetString(q[3]));
                Assert.Equal("115.00", Encoding.UTF8.GetString(q[4]));
                Assert.Equal("15.00", Encoding.UTF8.GetString(q[5]));
                // Tags 6 and 7 hold base64 text as ASCII bytes, not the raw hash and signature
                // bytes.
                Assert.Equal(KnownHash, Encoding.ASCII.GetString(q[6]));
                Assert.Contains("<ds:SignatureValue>" + Encoding.ASCII.GetString(q[7]) + "</ds:SignatureValue>", s.Xml);
                // Tag 8 is the certificate's public-key info and tag 9 the CA's signature on the
                // certificate, both raw bytes.
                Assert.Equal(cert.PublicKeyInfo, q[8]);
                Assert.Equal(cert.SignatureValue, q[9]);

                // Tag 7 is the unit's ECDSA signature over the hash.
                ISigner v = SignerUtilities.GetSigner("SHA-256withECDSA");
                // The verifier is fed the decoded hash bytes as its message, so the signature is
                // ECDSA over SHA-256 of the 32-byte hash.
                v.Init(false, PublicKeyFactory.CreateKey(key.PublicKeyInfo()));
                byte[] h = Convert.FromBase64String(s.InvoiceHash);
                v.BlockUpdate(h, 0, h.Length);
                Assert.True(v.VerifySignature(Convert.FromBase64String(Encoding.ASCII.GetString(q[7]))));

                // QrOf reads the QR back out of signed XML; empty or null XML gives an empty
                // string rather than an exception.
                Assert.Equal(s.Qr, ZatcaSigner.QrOf(s.Xml));
                Assert.Equal("", ZatcaSigner.QrOf(""));
                Assert.Equal("", ZatcaSigner.QrOf(null));

                UblDoc d = KnownInvoice();
                // Changing only the line amounts changes the hash, so the hash does cover the
                // invoice body.
                d.Lines[0].Net = 200m; d.Lines[0].Vat = 30m;
                Assert.NotEqual(KnownHash, ZatcaSigner.Sign(d, key, cert, DateTime.UtcNow).InvoiceHash);
            }
        }

        // Inclusive C14N of the invoice without UBLExtensions, cac:Signature and the QR reference, SHA-256 (checked apart from the signer).
        const string KnownHash = "nbHONKd+wzXkbRQywVqCPg7ettJKOakMcKEmH4jbvDY=";

        // ---------- Phase-2 gate, then onboarding, signing, reporting and clearance against the Fatoora stand-in ----------

        sealed class Calls : IZatcaTransport
        {
            /// <summary>
            /// Counts calls and returns an empty result, so a test can prove the gate stopped a
            /// step before anything was sent.
            /// </summary>
            public int N;
            public HttpResult Send(string method, string url, IDictionary<string, string> headers, string body, int timeoutMs) { N++; return new HttpResult(); }
        }

        /// <summary>
        /// The same PIH as KnownInvoice; it starts every ICV chain in this file at ICV 1.
        /// </summary>
        static readonly string Pih0 = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";

        /// <summary>A draft cash (or, with a buyer, credit) sales invoice of one line, 100 + 15 VAT.</summary>
        static int Draft(Session s, int? buyer)
        {
            int unit = new MasterService(s).Units()[0].Id;
            // Gross price 115 at 15% VAT gives 100 net plus 15 VAT.
            Item it = new Item { Code = "S" + Guid.NewGuid().ToString("N").Substring(0, 6), NameAr = "خدمة", NameEn = "Service", BaseUnitId = unit, ItemType = "V", VatRate = 15m, SalePrice = 100m };
            it.Units.Add(new ItemUnit { UnitId = unit, Factor = 1, IsBase = true, SalePrice = 100m });
            int item = new ItemService(s).Save(it);
            DocumentService d = new DocumentService(s);
            // No buyer makes a cash sale to no party, which is issued as a simplified invoice; a
            // buyer makes a credit sale to that party, issued as standard.
            Document si = d.NewDraft("SI"); si.PayMode = buyer == null ? "C" : "R"; si.PartyId = buyer;
            si.Lines.Add(new DocLine { ItemId = item, UnitId = unit, Factor = 1, Qty = 1, GrossPrice = 115m, VatRate = 15 });
            // Returns the draft document's id; nothing is posted here.
            return d.SaveDraft(si);
        }

        static EgsUnit ActiveUnit(Session s, string complianceCert, string productionCert)
        {
            // Inserts an ACTIVE unit row directly, skipping the wizard, with ICV 0, an empty last
            // hash and the certificates the caller passes.
            return EgsUnit.Get(s.Db, s.Db.Insert("ZatcaEgs", new Row().Set("Env", "SIMULATION").Set("Device", s.Db.DeviceName).Set("Status", "ACTIVE")
                .Set("CommonName", "EGS").Set("SerialNumber", "1-a|2-b|3-c").Set("InvoiceTypes", "1100").Set("Icv", 0).Set("LastHash", "")
                .Set("ComplianceCert", complianceCert).Set("ProductionCert", productionCert).Set("CreatedAt", DateTime.Now)));
        }

        [Fact]
        public void Wizard_steps_and_issuing_are_refused_without_phase2_entitlement()
        {
            Session s = TestEnv.NewCompany();
            // TestEnv's licence carries no Phase-2 entitlement, so the gate is closed.
            Assert.False(Phase2.Status(s.Db, s.Company).Active);
            var t = new Calls();
            // Each wizard step throws before using the transport: the call count stays 0 and no
            // unit row is written.
            Assert.Throws<LicenseRequiredException>(() => ZatcaOnboarding.Start(s, "", ZatcaOnboarding.Suggested(s, "1.0"), "123456", t));
            Assert.Throws<LicenseRequiredException>(() => ZatcaOnboarding.RunChecks(s, 1, t));
            Assert.Throws<LicenseRequiredException>(() => ZatcaOnboarding.Activate(s, 1, t));
            Assert.Equal(0, t.N);
            Assert.Equal(0, s.Db.ScalarInt("SELECT COUNT(*) FROM ZatcaEgs"));

            // An active unit without a valid entitlement stops tax invoices from being issued.
            ActiveUnit(s, "", "");
            // With an active unit but no entitlement, posting is refused and the document stays a
            // draft ("D").
            int id = Draft(s, null);
            Assert.StartsWith("تفعيل الربط مع فاتورة (المرحلة الثانية) غير صالح", Assert.Throws<BusinessException>(() => new DocumentService(s).Post(id)).Message);
            Assert.Equal("D", new DocumentService(s).Get(id).Status);
        }

        [Fact]
        public void Unit_is_onboarded_and_invoices_are_reported_cleared_or_rejected_through_the_stand_in()
        {
            // Walks up from the test binaries until a folder holding stubs/Fatoora is found.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "Fatoora"))) dir = Path.GetDirectoryName(dir);
            string proj = Path.Combine(dir, "stubs", "Fatoora"), exe = Path.Combine(proj, "bin", "Release", "net48", "Fatoora.exe");
            // The server is built only when its executable is missing, and the build is waited on
            // before going further.
            if (!File.Exists(exe)) Process.Start(new ProcessStartInfo("dotnet", "build -c Release \"" + proj + "\"") { UseShellExecute = false }).WaitForExit();
            // Listening on port 0 makes the OS pick a free port; the listener is stopped at once
            // so the server process can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            // Points the API base URL at that port, so every ZATCA call in this test goes to the
            // local server.
            Environment.SetEnvironmentVariable(ZatcaEnv.UrlVariable, "http://127.0.0.1:" + port + "/e-invoicing/simulation");
            Session s = TestEnv.NewCompany();
            Db db = s.Db;
            // A buyer with a VAT number and full address, so its invoice is issued as standard.
            int buyer = new PartyService(s).Save(new Party { Kind = "C", NameAr = "عميل", VatNo = "311111111100003", Country = "SA", City = "الرياض",
                District = "الملز", Street = "الستين", BuildingNo = "2222", PostalCode = "12629" });
            var docs = new List<int> { Draft(s, null), Draft(s, buyer), Draft(s, null) };   // simplified, standard, simplified (tampered)
            foreach (int id in docs) new DocumentService(s).Post(id);   // no unit yet: posting has no Phase-2 effect
            Assert.Equal(0, db.ScalarInt("SELECT COUNT(*) FROM ZatcaDocs"));

            // The server takes its port as the only argument; standard output is redirected so its
            // first line can be waited on.
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // Blocks until the server prints its first line, so no request below reaches the
                // port before it listens.
                server.StandardOutput.ReadLine();   // listening
                // Onboarding below the gate: the wizard's steps through ZatcaCsr/ZatcaApi/ZatcaSigner.
                CsrInfo info = ZatcaOnboarding.Suggested(s, "1.0");
                var api = new ZatcaApi("SIMULATION", null);
                using (EgsKey key = EgsKey.Generate())
                {
                    // The server refuses OTP "12" and accepts "123456".
                    Assert.Throws<BusinessException>(() => api.ComplianceCsid(ZatcaCsr.ForApi(ZatcaCsr.Build(info, key, "SIMULATION")), "12"));
                    Csid cc = api.ComplianceCsid(ZatcaCsr.ForApi(ZatcaCsr.Build(info, key, "SIMULATION")), "123456");
                    // Later compliance calls authenticate with a token derived from the compliance
                    // certificate plus the returned secret.
                    var comp = new Csid { Token = ZatcaOnboarding.Token(cc.CertificateBase64), Secret = cc.Secret, RequestId = cc.RequestId };
                    long icv = 1; string pih = Pih0;
                    // Six samples, standard and simplified for each of type codes 388, 381 and
                    // 383, sent in one ICV/PIH chain: ICV rises from 1, and each sample's PIH is
                    // the previous sample's hash.
                    foreach (bool simplified in new[] { false, true })
                        foreach (string type in new[] { "388", "381", "383" })
                        {
                            UblDoc sample = ZatcaOnboarding.Sample(s, type, simplified, icv++, pih);
                            SignedUbl su = ZatcaSigner.Sign(sample, key, ZatcaCert.FromBase64(cc.CertificateBase64), DateTime.UtcNow);
                            SubmitResult r = api.ComplianceInvoice(comp, su.InvoiceHash, sample.Uuid, su.Xml);
                            Assert.True(r.Accepted, type + " " + simplified + ": " + string.Join("; ", r.Errors));
                            pih = su.InvoiceHash;
                        }
                    Csid prod = api.ProductionCsid(comp);
                    // The production certificate is issued for the same key that signed the
                    // samples.
                    Assert.Equal(key.PublicPoint(), ZatcaCert.FromBase64(prod.CertificateBase64).PublicPoint);
                    EgsUnit u = ActiveUnit(s, cc.CertificateBase64, prod.CertificateBase64);
                    string uid = s.Company.CompanyUid;
                    // The production secret is stored wrong on purpose, so the first round that
                    // reaches the server is refused with 401.
                    ZatcaSecrets.Save(uid, u.Id, u.Env, new ZatcaSecrets.Bag { Key = Convert.ToBase64String(key.ToSec1()), ProductionToken = prod.Token, ProductionSecret = "wrong" });

                    // The posted invoices are signed and queued as ZatcaIssuer does once Phase 2 is entitled.
                    pih = Pih0; icv = 1;
                    foreach (int id in docs)
                    {
                        IssuedInvoice inv = TaxInvoiceService.Get(db, id);
                        UblDoc x = ZatcaDocFactory.Build(db, new DocumentService(s).Get(id), inv);
                        Assert.Empty(UblWriter.Problems(x));
                        // A fresh chain from ICV 1 and Pih0 with new UUIDs, as the unit's first
                        // issued invoices.
                        x.Icv = icv; x.Pih = pih; x.Uuid = Guid.NewGuid().ToString();
                        SignedUbl su = ZatcaSigner.Sign(x, key, ZatcaCert.FromBase64(u.ProductionCert), DateTime.UtcNow);
                        // Rows are queued PENDING and due now; the third row's XML has an amount
                        // edited after signing, so its stored hash no longer matches and the
                        // server rejects it with invalid-invoice-hash.
                        db.Insert("ZatcaDocs", new Row().Set("DocumentId", id).Set("EgsId", u.Id).Set("Env", u.Env).Set("Icv", (int)icv++).Set("Uuid", x.Uuid)
                            .Set("InvoiceHash", su.InvoiceHash).Set("Pih", pih).Set("Kind", inv.Kind).Set("Qr", su.Qr).Set("Status", "PENDING").Set("Attempts", 0)
                            .Set("SignedXml", id == docs[2] ? su.Xml.Replace(">100.00<", ">10.00<") : su.Xml).Set("NextAttemptAt", DateTime.Now).Set("CreatedAt", DateTime.Now));
                        pih = su.InvoiceHash;
                    }
                    Assert.Equal(new[] { "simplified", "standard", "simplified" }, docs.Select(id => TaxInvoiceService.Get(db, id).Kind));

                    // No answer, then refused credentials: deferred and retried once due; a user's send goes at once.
                    string url = Environment.GetEnvironmentVariable(ZatcaEnv.UrlVariable);
                    // Nothing answers on port 1, so every send fails to connect.
                    Environment.SetEnvironmentVariable(ZatcaEnv.UrlVariable, "http://127.0.0.1:1/e-invoicing/simulation");
                    DateTime now = DateTime.Now;
                    // A failed send defers the row instead of failing it: all three are deferred
                    // and the first message reports them unsent.
                    ZatcaOutbox.Round round = ZatcaOutbox.SendDue(db, null, now, 50);
                    Assert.Equal(3, round.Deferred);
                    Assert.StartsWith("لم تُرسل", round.Messages[0]);
                    // Two days later all three are still waiting and all three count as late; none
                    // is rejected.
                    Assert.Equal(new[] { 3, 3, 0 }, ZatcaOutbox.Counts(db, now.AddDays(2)));
                    Environment.SetEnvironmentVariable(ZatcaEnv.UrlVariable, url);
                    // Back on the working URL, a normal round at the same time sends nothing,
                    // because the deferred rows are not yet due.
                    Assert.Equal(0, ZatcaOutbox.SendDue(db, null, now, 50).Sent);
                    // The trailing true sends regardless of due time; the wrong secret makes all
                    // three fail with HTTP 401 and be deferred again.
                    round = ZatcaOutbox.SendDue(db, null, now, 50, true);
                    Assert.Equal(3, round.Deferred);
                    Assert.Contains("HTTP 401: Unauthorized", round.Messages);
                    ZatcaSecrets.Save(uid, u.Id, u.Env, new ZatcaSecrets.Bag { Key = Convert.ToBase64String(key.ToSec1()), ProductionToken = prod.Token, ProductionSecret = prod.Secret });
                    // An hour later the rows are due; with the right secret all three go out, two
                    // accepted and the edited one rejected.
                    round = ZatcaOutbox.SendDue(db, null, now.AddHours(1), 50);
                    Assert.Equal(3, round.Sent); Assert.Equal(2, round.Accepted); Assert.Equal(1, round.Rejected);
                    Assert.Contains(round.Messages, m => m.StartsWith("invalid-invoice-hash"));
                    // Simplified invoices end as REPORTED, the standard one as CLEARED, and the
                    // edited one as REJECTED.
                    Assert.Equal(new[] { "REPORTED", "CLEARED", "REJECTED" }, docs.Select(id => TaxInvoiceService.Get(db, id).Phase2Status));
                    Assert.Equal(new[] { 0, 0, 1 }, ZatcaOutbox.Counts(db, now));
                    // The status form reads its data from AppState.Session, so it is set only
                    // while the form exists.
                    Pelralin.App.AppState.Session = s;
                    using (var f = new Pelralin.App.ZatcaStatusForm())
                    {
                        // The summary and the grid are found by control name; after the round only
                        // the rejected row remains counted.
                        Assert.Contains("بانتظار الإرسال: 0   متأخر أكثر من 24 ساعة: 0   مرفوض: 1", f.Controls.Find("summary", true)[0].Text);
                        Assert.Equal(3, ((System.Windows.Forms.DataGridView)f.Controls.Find("docs", true)[0]).RowCount);
                    }
                    Pelralin.App.AppState.Session = null;
                    // For the cleared invoice the server returned the XML unchanged, so ClearedXml
                    // equals the signed XML.
                    Assert.Equal(db.Scalar("SELECT SignedXml FROM ZatcaDocs WHERE DocumentId=?", docs[1]), db.Scalar("SELECT ClearedXml FROM ZatcaDocs WHERE DocumentId=?", docs[1]));
                    // The first invoice was tried three times: failed connection, 401, then
                    // success.
                    Assert.Equal(3, db.ScalarInt("SELECT Attempts FROM ZatcaDocs WHERE DocumentId=?", docs[0]));
                }
            }
            finally { server.Kill(); Environment.SetEnvironmentVariable(ZatcaEnv.UrlVariable, null); }
        }
    }
}
