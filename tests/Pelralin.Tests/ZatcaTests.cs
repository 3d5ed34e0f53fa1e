using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Zatca;
using Xunit;

namespace Pelralin.Tests
{
    public class ZatcaTests
    {
        // ---------- Der ----------

        [Fact]
        public void Der_encodes_oid_and_long_lengths()
        {
            Assert.Equal("06-08-2A-86-48-CE-3D-04-03-02", BitConverter.ToString(Der.Oid("1.2.840.10045.4.3.2")));
            Assert.Equal("06-0A-09-92-26-89-93-F2-2C-64-01-01", BitConverter.ToString(Der.Oid("0.9.2342.19200300.100.1.1")));
            byte[] u = Der.Utf8(new string('x', 300));
            Assert.Equal(new byte[] { 0x0C, 0x82, 0x01, 0x2C }, u.Take(4).ToArray());
            Assert.Equal(304, u.Length);
            Assert.Equal(new byte[] { 0x03, 0x03, 0x00, 0xAB, 0xCD }, Der.Bits(new byte[] { 0xAB, 0xCD }));
            Assert.Equal(0xA4, Der.Context(4, true, new byte[0])[0]);
            Assert.Equal(0x80, Der.Context(0, false, new byte[0])[0]);
        }

        [Fact]
        public void Der_reads_back_what_it_writes()
        {
            byte[] seq = Der.Seq(Der.Oid("2.5.4.3"), Der.Set(Der.Printable("SA")), Der.Utf8(new string('y', 200)));
            Der.Node n = Der.Read(seq, 0);
            Assert.Equal(0x30, n.Tag);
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
            var d = new UblDoc
            {
                TypeCode = "388", Simplified = true, Id = "SI-1", Uuid = "3cf5ee18-ee25-44ea-a444-2c37ba7f28be", Icv = 1,
                Pih = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==",
                IssueLocal = new DateTime(2024, 3, 5, 10, 15, 42), PaymentMeans = "10",
                Seller = new UblParty { Name = "Test Co", VatNo = "300000000000003", IdScheme = "CRN", IdValue = "1010101010",
                    Street = "King Fahd", BuildingNo = "1234", District = "Olaya", City = "Riyadh", PostalCode = "12345", CountryCode = "SA" },
            };
            d.Lines.Add(new UblLine { No = 1, Name = "Item", Qty = 1, NetPrice = 100m, Net = 100m, VatRate = 15m, Vat = 15m, Category = "S" });
            return d;
        }

        /// <summary>A certificate for the unit's key, issued by a throw-away CA.</summary>
        static ZatcaCert CertFor(EgsKey key)
        {
            var g = new ECKeyPairGenerator("EC");
            g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, new SecureRandom()));
            AsymmetricCipherKeyPair ca = g.GenerateKeyPair();
            var c = new X509V3CertificateGenerator();
            c.SetSerialNumber(BigInteger.ValueOf(4242));
            c.SetIssuerDN(new X509Name("CN=Test CA"));
            c.SetSubjectDN(new X509Name("CN=EGS"));
            c.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            c.SetNotAfter(DateTime.UtcNow.AddYears(1));
            c.SetPublicKey(PublicKeyFactory.CreateKey(key.PublicKeyInfo()));
            X509Certificate x = c.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", ca.Private));
            return ZatcaCert.FromBase64(Convert.ToBase64String(x.GetEncoded()));
        }

        static Dictionary<int, byte[]> Tlv(string b64)
        {
            byte[] b = Convert.FromBase64String(b64);
            var r = new Dictionary<int, byte[]>();
            for (int p = 0; p < b.Length; p += 2 + b[p + 1]) r[b[p]] = b.Skip(p + 2).Take(b[p + 1]).ToArray();
            return r;
        }

        [Fact]
        public void Signer_hashes_known_invoice_and_builds_phase2_qr()
        {
            using (EgsKey key = EgsKey.Generate())
            {
                ZatcaCert cert = CertFor(key);
                SignedUbl s = ZatcaSigner.Sign(KnownInvoice(), key, cert, new DateTime(2024, 3, 5, 7, 15, 42));

                // The hash covers the invoice only: not the key, certificate, signing time or QR.
                Assert.Equal(KnownHash, s.InvoiceHash);
                Assert.Equal(KnownHash, Convert.ToBase64String(ZatcaSigner.InvoiceHash(s.Xml)));
                Assert.Contains("<ds:DigestValue>" + KnownHash + "</ds:DigestValue>", s.Xml);
                Assert.Contains("<ds:X509SerialNumber>4242</ds:X509SerialNumber>", s.Xml);
                Assert.DoesNotContain("<!--", s.Xml);

                Dictionary<int, byte[]> q = Tlv(s.Qr);
                Assert.Equal(Enumerable.Range(1, 9), q.Keys.OrderBy(k => k));
                Assert.Equal("Test Co", Encoding.UTF8.GetString(q[1]));
                Assert.Equal("300000000000003", Encoding.UTF8.GetString(q[2]));
                Assert.Equal("2024-03-05T10:15:42", Encoding.UTF8.GetString(q[3]));
                Assert.Equal("115.00", Encoding.UTF8.GetString(q[4]));
                Assert.Equal("15.00", Encoding.UTF8.GetString(q[5]));
                Assert.Equal(KnownHash, Encoding.ASCII.GetString(q[6]));
                Assert.Contains("<ds:SignatureValue>" + Encoding.ASCII.GetString(q[7]) + "</ds:SignatureValue>", s.Xml);
                Assert.Equal(cert.PublicKeyInfo, q[8]);
                Assert.Equal(cert.SignatureValue, q[9]);

                // Tag 7 is the unit's ECDSA signature over the hash.
                ISigner v = SignerUtilities.GetSigner("SHA-256withECDSA");
                v.Init(false, PublicKeyFactory.CreateKey(key.PublicKeyInfo()));
                byte[] h = Convert.FromBase64String(s.InvoiceHash);
                v.BlockUpdate(h, 0, h.Length);
                Assert.True(v.VerifySignature(Convert.FromBase64String(Encoding.ASCII.GetString(q[7]))));

                Assert.Equal(s.Qr, ZatcaSigner.QrOf(s.Xml));
                Assert.Equal("", ZatcaSigner.QrOf(""));
                Assert.Equal("", ZatcaSigner.QrOf(null));
            }
        }

        [Fact]
        public void Signer_hash_changes_with_the_invoice()
        {
            using (EgsKey key = EgsKey.Generate())
            {
                UblDoc d = KnownInvoice();
                d.Lines[0].Net = 200m; d.Lines[0].Vat = 30m;
                Assert.NotEqual(KnownHash, ZatcaSigner.Sign(d, key, CertFor(key), DateTime.UtcNow).InvoiceHash);
            }
        }

        [Fact]
        public void Key_survives_sec1_round_trip()
        {
            using (EgsKey key = EgsKey.Generate())
            using (EgsKey back = EgsKey.FromSec1Base64(Convert.ToBase64String(key.ToSec1())))
            {
                Assert.Equal(key.PublicPoint(), back.PublicPoint());
                Assert.Equal(65, key.PublicPoint().Length);
                Assert.Equal(key.PublicPoint(), CertFor(key).PublicPoint);
            }
        }

        const string KnownHash = "nbHONKd+wzXkbRQywVqCPg7ettJKOakMcKEmH4jbvDY=";

        // ---------- Outbox ----------

        sealed class FakeTransport : IZatcaTransport
        {
            public readonly Queue<HttpResult> Answers = new Queue<HttpResult>();
            public readonly List<string> Urls = new List<string>();
            public readonly List<IDictionary<string, string>> Headers = new List<IDictionary<string, string>>();
            public HttpResult Send(string method, string url, IDictionary<string, string> headers, string body, int timeoutMs)
            {
                Urls.Add(url);
                Headers.Add(headers);
                return Answers.Count > 0 ? Answers.Dequeue() : new HttpResult { Status = 0, Error = "no answer" };
            }
        }

        sealed class Box : IDisposable
        {
            public string Dir = Path.Combine(Path.GetTempPath(), "zatca-" + Guid.NewGuid().ToString("N"));
            public Db Db;
            public int Egs;
            public Box()
            {
                Directory.CreateDirectory(Dir);
                Environment.SetEnvironmentVariable("PELRALIN_LICENSE_DIR", Path.Combine(Dir, "License"));
                Environment.SetEnvironmentVariable(ZatcaEnv.UrlVariable, "http://zatca.test/e-invoicing");
                Db = Db.Open(Path.Combine(Dir, "zatca.amdb"));
                Db.Execute("CREATE TABLE Company (Id COUNTER PRIMARY KEY, Code TEXT(20), NameAr TEXT(150) NOT NULL, NameEn TEXT(150), VatNo TEXT(30), CrNo TEXT(30), Address TEXT(255), Phone TEXT(50), CurrencyAr TEXT(30), CurrencyEn TEXT(30), VatRate CURRENCY NOT NULL, PricesIncludeVat BIT, FiscalYearStart DATETIME, LockDate DATETIME, AllowNegativeStock BIT, CreatedAt DATETIME, CompanyUid TEXT(40))");
                Db.Execute("CREATE TABLE ZatcaEgs (Id COUNTER PRIMARY KEY, Env TEXT(12) NOT NULL, Device TEXT(60) NOT NULL, Status TEXT(12) NOT NULL, CommonName TEXT(64) NOT NULL, SerialNumber TEXT(120) NOT NULL, OrgUnit TEXT(64), InvoiceTypes TEXT(4) NOT NULL, Location TEXT(120), Industry TEXT(60), Icv LONG NOT NULL, LastHash TEXT(100) NOT NULL, KeyFile TEXT(120), ComplianceRequestId TEXT(64), ComplianceCert MEMO, ProductionCert MEMO, CertExpires DATETIME, CreatedAt DATETIME, ActivatedAt DATETIME, CreatedBy LONG, AuthId TEXT(60))");
                Db.Execute("CREATE TABLE ZatcaDocs (DocumentId LONG NOT NULL PRIMARY KEY, EgsId LONG NOT NULL, Env TEXT(12) NOT NULL, Icv LONG NOT NULL, Uuid TEXT(36) NOT NULL, InvoiceHash TEXT(100) NOT NULL, Pih TEXT(100) NOT NULL, Kind TEXT(12) NOT NULL, SignedXml MEMO NOT NULL, Qr MEMO NOT NULL, Status TEXT(12) NOT NULL, Attempts LONG NOT NULL, NextAttemptAt DATETIME, LastAttemptAt DATETIME, LastHttp LONG, LastResponse MEMO, ClearedXml MEMO, CreatedAt DATETIME, SentAt DATETIME, LockedUntil DATETIME)");
                Db.Insert("Company", new Row().Set("NameAr", "شركة").Set("VatRate", 15m).Set("CompanyUid", "uid-1"));
                Egs = Db.Insert("ZatcaEgs", new Row().Set("Env", "SIMULATION").Set("Device", "PC1").Set("Status", "ACTIVE")
                    .Set("CommonName", "EGS").Set("SerialNumber", "1-a|2-b|3-c").Set("InvoiceTypes", "1100").Set("Icv", 2).Set("LastHash", ""));
                ZatcaSecrets.Save("uid-1", Egs, "SIMULATION", new ZatcaSecrets.Bag { Key = "k", ProductionToken = "tok", ProductionSecret = "sec" });
            }
            public void Doc(int id, string kind, DateTime created)
            {
                Db.Insert("ZatcaDocs", new Row().Set("DocumentId", id).Set("EgsId", Egs).Set("Env", "SIMULATION").Set("Icv", id)
                    .Set("Uuid", "uuid-" + id).Set("InvoiceHash", "hash" + id).Set("Pih", "p").Set("Kind", kind)
                    .Set("SignedXml", "<Invoice/>").Set("Qr", "q").Set("Status", "PENDING").Set("Attempts", 0)
                    .Set("NextAttemptAt", created).Set("CreatedAt", created));
            }
            public string Status(int id) { return Db.Query("SELECT Status FROM ZatcaDocs WHERE DocumentId=?", r => Db.S(r, "Status"), id)[0]; }
            public int Attempts(int id) { return Db.ScalarInt("SELECT Attempts FROM ZatcaDocs WHERE DocumentId=?", id); }
            public void Dispose() { Db.Dispose(); try { Directory.Delete(Dir, true); } catch (IOException) { } }
        }

        static HttpResult Answer(int status, string json) { return new HttpResult { Status = status, Body = json }; }

        [Fact]
        public void Outbox_clears_standard_and_reports_simplified()
        {
            using (var b = new Box())
            {
                DateTime now = DateTime.Now;
                b.Doc(1, "standard", now.AddMinutes(-1));
                b.Doc(2, "simplified", now.AddMinutes(-1));
                var t = new FakeTransport();
                string cleared = Convert.ToBase64String(Encoding.UTF8.GetBytes("<Invoice>cleared</Invoice>"));
                t.Answers.Enqueue(Answer(200, "{\"validationResults\":{\"warningMessages\":[],\"errorMessages\":[],\"status\":\"PASS\"},\"clearanceStatus\":\"CLEARED\",\"clearedInvoice\":\"" + cleared + "\"}"));
                t.Answers.Enqueue(Answer(202, "{\"validationResults\":{\"warningMessages\":[{\"code\":\"BR-KSA-98\",\"message\":\"late\"}],\"errorMessages\":[],\"status\":\"WARNING\"},\"reportingStatus\":\"REPORTED\"}"));

                ZatcaOutbox.Round r = ZatcaOutbox.SendDue(b.Db, t, now, 50);

                Assert.Equal(2, r.Sent); Assert.Equal(2, r.Accepted); Assert.Equal(0, r.Rejected); Assert.Equal(0, r.Deferred);
                Assert.Equal("http://zatca.test/e-invoicing/invoices/clearance/single", t.Urls[0]);
                Assert.Equal("http://zatca.test/e-invoicing/invoices/reporting/single", t.Urls[1]);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("tok:sec")), t.Headers[0]["Authorization"]);
                Assert.Equal("CLEARED", b.Status(1));
                Assert.Equal("WARNING", b.Status(2));
                Assert.Contains("BR-KSA-98: late", r.Messages);
                Assert.Equal("<Invoice>cleared</Invoice>", b.Db.Query("SELECT ClearedXml FROM ZatcaDocs WHERE DocumentId=?", x => Db.S(x, "ClearedXml"), 1)[0]);
                Assert.Equal(new[] { 0, 0, 0 }, ZatcaOutbox.Counts(b.Db, now));
            }
        }

        [Fact]
        public void Outbox_defers_without_answer_and_retries_later()
        {
            using (var b = new Box())
            {
                DateTime now = DateTime.Now;
                b.Doc(1, "simplified", now.AddMinutes(-1));
                var t = new FakeTransport();

                ZatcaOutbox.Round r = ZatcaOutbox.SendDue(b.Db, t, now, 50);
                Assert.Equal(1, r.Deferred); Assert.Equal(0, r.Accepted);
                Assert.Equal("PENDING", b.Status(1));
                Assert.Equal(1, b.Attempts(1));
                Assert.NotEmpty(r.Messages);

                // Not due yet for the timer; a user-initiated send goes at once.
                Assert.Equal(0, ZatcaOutbox.SendDue(b.Db, t, now.AddMinutes(1), 50).Sent);
                t.Answers.Enqueue(Answer(503, "{\"message\":\"busy\"}"));
                r = ZatcaOutbox.SendDue(b.Db, t, now.AddMinutes(1), 50, true);
                Assert.Equal(1, r.Deferred);
                Assert.Equal(2, b.Attempts(1));

                // Once due, the timer sends it again.
                t.Answers.Enqueue(Answer(200, "{\"validationResults\":{\"warningMessages\":[],\"errorMessages\":[],\"status\":\"PASS\"},\"reportingStatus\":\"REPORTED\"}"));
                r = ZatcaOutbox.SendDue(b.Db, t, now.AddHours(7), 50);
                Assert.Equal(1, r.Accepted);
                Assert.Equal("REPORTED", b.Status(1));
                Assert.Equal(3, t.Urls.Count);
            }
        }

        [Fact]
        public void Outbox_marks_rejected_and_counts()
        {
            using (var b = new Box())
            {
                DateTime now = DateTime.Now;
                b.Doc(1, "standard", now.AddMinutes(-1));
                b.Doc(2, "simplified", now.AddDays(-2));
                b.Doc(3, "simplified", now.AddMinutes(-1));
                var t = new FakeTransport();
                t.Answers.Enqueue(Answer(400, "{\"validationResults\":{\"warningMessages\":[],\"errorMessages\":[{\"code\":\"BR-KSA-37\",\"message\":\"bad seller\"}],\"status\":\"ERROR\"},\"clearanceStatus\":\"NOT_CLEARED\"}"));

                ZatcaOutbox.Round r = ZatcaOutbox.SendDue(b.Db, t, now, 1);

                Assert.Equal(1, r.Sent); Assert.Equal(1, r.Rejected);
                Assert.Equal("REJECTED", b.Status(1));
                Assert.Contains("BR-KSA-37: bad seller", r.Messages);
                Assert.Equal(new[] { 2, 1, 1 }, ZatcaOutbox.Counts(b.Db, now));
            }
        }

        [Fact]
        public void Outbox_defers_refused_credentials()
        {
            using (var b = new Box())
            {
                DateTime now = DateTime.Now;
                b.Doc(1, "standard", now.AddMinutes(-1));
                var t = new FakeTransport();
                t.Answers.Enqueue(Answer(401, "{\"message\":\"Unauthorized\"}"));
                ZatcaOutbox.Round r = ZatcaOutbox.SendDue(b.Db, t, now, 50);
                Assert.Equal(1, r.Deferred);
                Assert.Equal("PENDING", b.Status(1));
                Assert.Contains("HTTP 401: Unauthorized", r.Messages);
            }
        }
    }
}
