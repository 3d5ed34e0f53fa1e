// Stand-in for the ZATCA Fatoora e-invoicing API (Phase 2): the real gateway cannot be reached from here.
// Listens on http://127.0.0.1:<port>/ (port = first argument, else FATOORA_PORT, else 17443) under any path prefix and
// serves the five endpoints the client calls: /compliance (CSID from a CSR + OTP), /compliance/invoices,
// /production/csids, /invoices/reporting/single and /invoices/clearance/single. It issues real X.509 certificates
// (its own secp256k1 CA, made at start) for the CSR's key, recomputes each invoice's hash, checks it against the
// request and the signature block, verifies the ECDSA signature with the certificate issued to the caller, and
// answers accepted/rejected in the API's JSON shape. State (CSIDs) lives in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Fatoora.StandIn
{
    sealed class Csid { public string Token, Secret, RequestId, CertB64; public bool Production; }

    static class Program
    {
        static readonly SecureRandom Rnd = new SecureRandom();
        static AsymmetricCipherKeyPair _ca;
        static readonly X509Name CaName = new X509Name("CN=Fatoora Stand-in CA, O=Stand-in, C=SA");
        static readonly Dictionary<string, Csid> Csids = new Dictionary<string, Csid>();
        static readonly HashSet<string> Reported = new HashSet<string>();
        static int _requestNo = 1234567;

        static int Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : (Environment.GetEnvironmentVariable("FATOORA_PORT") ?? "17443");
            var g = new ECKeyPairGenerator("EC");
            g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256k1, Rnd));
            _ca = g.GenerateKeyPair();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            Console.WriteLine("Fatoora stand-in listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                int status; object answer;
                try { status = Handle(c.Request, out answer); }
                catch (Exception e) { status = 500; answer = new Dictionary<string, object> { { "code", "500" }, { "message", e.Message } }; }
                byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(answer));
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + status);
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        static Dictionary<string, object> Err(string code, string message)
        {
            return new Dictionary<string, object> { { "code", code }, { "message", message } };
        }

        static int Handle(HttpListenerRequest q, out object answer)
        {
            string path = q.Url.AbsolutePath.TrimEnd('/');
            string text;
            using (var r = new StreamReader(q.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            answer = Err("404", "Not found");
            if (q.HttpMethod != "POST") return 404;
            var body = (new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text == "" ? "{}" : text) as Dictionary<string, object>)
                       ?? new Dictionary<string, object>();
            if (q.Headers["Accept-Version"] != "V2") { answer = Err("Invalid-Version", "Accept-Version must be V2"); return 400; }

            if (path.EndsWith("/compliance", StringComparison.Ordinal))
            {
                string otp = q.Headers["OTP"] ?? "";
                // Any six digits pass here. The real gateway accepts only an OTP issued for the
                // taxpayer on its portal.
                if (otp.Length != 6 || !otp.All(char.IsDigit)) { answer = Err("Invalid-OTP", "The provided OTP is invalid"); return 400; }
                Pkcs10CertificationRequest csr;
                try
                {
                    string pem = Encoding.ASCII.GetString(Convert.FromBase64String(Str(body, "csr")));
                    csr = new Pkcs10CertificationRequest(Convert.FromBase64String(string.Concat(pem.Split('\n').Where(s => !s.StartsWith("-----")).Select(s => s.Trim()))));
                }
                catch (Exception) { answer = new Dictionary<string, object> { { "errors", new[] { Err("Invalid-CSR", "The provided CSR is invalid") } } }; return 400; }
                if (!csr.Verify()) { answer = new Dictionary<string, object> { { "errors", new[] { Err("Invalid-CSR", "The CSR signature does not verify") } } }; return 400; }
                CertificationRequestInfo info = csr.GetCertificationRequestInfo();
                return Issue(info.Subject, csr.GetPublicKey(), false, out answer);
            }
            if (path.EndsWith("/production/csids", StringComparison.Ordinal))
            {
                Csid c = Auth(q, false);
                if (c == null) { answer = Err("401", "Unauthorized"); return 401; }
                if (Str(body, "compliance_request_id") != c.RequestId) { answer = Err("Invalid-Request-ID", "compliance_request_id does not match the CSID"); return 400; }
                var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(c.CertB64));
                return Issue(cert.SubjectDN, cert.GetPublicKey(), true, out answer);
            }
            bool compliance = path.EndsWith("/compliance/invoices", StringComparison.Ordinal);
            bool reporting = path.EndsWith("/invoices/reporting/single", StringComparison.Ordinal);
            bool clearance = path.EndsWith("/invoices/clearance/single", StringComparison.Ordinal);
            if (!compliance && !reporting && !clearance) return 404;
            Csid who = Auth(q, !compliance);
            if (who == null) { answer = Err("401", "Unauthorized"); return 401; }
            return Check(body, who, compliance, clearance, out answer);
        }

        static string Str(Dictionary<string, object> j, string k) { object v; return j.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : ""; }

        /// <summary>Basic auth: base64(binarySecurityToken:secret) of a CSID this process issued, of the right kind.</summary>
        static Csid Auth(HttpListenerRequest q, bool production)
        {
            string h = q.Headers["Authorization"] ?? "";
            if (!h.StartsWith("Basic ")) return null;
            string[] p;
            try { p = Encoding.UTF8.GetString(Convert.FromBase64String(h.Substring(6))).Split(new[] { ':' }, 2); } catch (FormatException) { return null; }
            Csid c;
            return p.Length == 2 && Csids.TryGetValue(p[0], out c) && c.Secret == p[1] && c.Production == production ? c : null;
        }

        static int Issue(X509Name subject, AsymmetricKeyParameter key, bool production, out object answer)
        {
            var g = new X509V3CertificateGenerator();
            g.SetSerialNumber(new BigInteger(64, Rnd).Add(BigInteger.One));
            g.SetIssuerDN(CaName);
            g.SetSubjectDN(subject);
            g.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            g.SetNotAfter(DateTime.UtcNow.AddYears(production ? 5 : 1));
            g.SetPublicKey(key);
            g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
            Org.BouncyCastle.X509.X509Certificate cert = g.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", _ca.Private, Rnd));
            string b64 = Convert.ToBase64String(cert.GetEncoded());
            var c = new Csid { CertB64 = b64, Production = production, RequestId = (_requestNo++).ToString(),
                Token = Convert.ToBase64String(Encoding.ASCII.GetBytes(b64)), Secret = Convert.ToBase64String(SecureRandom.GetNextBytes(Rnd, 24)) };
            Csids[c.Token] = c;
            answer = new Dictionary<string, object> { { "requestID", long.Parse(c.RequestId) }, { "dispositionMessage", "ISSUED" },
                { "binarySecurityToken", c.Token }, { "secret", c.Secret }, { "errors", null } };
            return 200;
        }

        static Dictionary<string, object> Msg(string type, string code, string category, string message)
        {
            return new Dictionary<string, object> { { "type", type }, { "code", code }, { "category", category }, { "message", message }, { "status", type == "ERROR" ? "ERROR" : "PASS" } };
        }

        /// <summary>Recomputes the invoice hash and checks it, the signature block and the ECDSA signature.</summary>
        static int Check(Dictionary<string, object> body, Csid who, bool compliance, bool clearance, out object answer)
        {
            var errors = new List<object>();
            var warnings = new List<object>();
            string xml = null;
            XmlDocument doc = null;
            var ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
            ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
            ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
            try
            {
                xml = Encoding.UTF8.GetString(Convert.FromBase64String(Str(body, "invoice")));
                doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(xml);
            }
            catch (Exception e) { errors.Add(Msg("ERROR", "invalid-invoice", "XSD validation", "The invoice is not base64 XML: " + e.Message)); }
            bool simplified = false;
            if (doc != null)
            {
                Func<string, string> sel = delegate (string x) { XmlNode n = doc.SelectSingleNode(x, ns); return n == null ? "" : n.InnerText.Trim(); };
                XmlNode type = doc.SelectSingleNode("/*/cbc:InvoiceTypeCode", ns);
                simplified = type != null && type.Attributes["name"] != null && type.Attributes["name"].Value.StartsWith("02");
                // Only UUID, hash, signature, certificate, QR presence and invoice type are
                // checked here. The real gateway also validates the UBL schema and business rules
                // such as totals and VAT.
                if (sel("/*/cbc:UUID") != Str(body, "uuid")) errors.Add(Msg("ERROR", "BR-KSA-03", "KSA", "The UUID in the invoice does not match the request"));
                string hash = Hash(doc, ns);
                if (hash != Str(body, "invoiceHash")) errors.Add(Msg("ERROR", "invalid-invoice-hash", "INVOICE_HASHING_ERRORS", "The invoice hash API body does not match the (calculated) Hash of the XML"));
                if (sel("//ds:Reference[@Id='invoiceSignedData']/ds:DigestValue") != hash) errors.Add(Msg("ERROR", "invoice-hash-mismatch", "SIGNATURE_ERRORS", "The signed invoice digest does not match the invoice"));
                string certB64 = sel("//ds:X509Certificate");
                if (certB64 != who.CertB64) errors.Add(Msg("ERROR", "certificate-mismatch", "CERTIFICATE_ERRORS", "The signing certificate is not the one issued to this CSID"));
                else
                {
                    try
                    {
                        ISigner v = SignerUtilities.GetSigner("SHA-256withECDSA");
                        v.Init(false, new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certB64)).GetPublicKey());
                        byte[] h = Convert.FromBase64String(hash);
                        v.BlockUpdate(h, 0, h.Length);
                        if (!v.VerifySignature(Convert.FromBase64String(sel("//ds:SignatureValue"))))
                            errors.Add(Msg("ERROR", "signature-invalid", "SIGNATURE_ERRORS", "The invoice signature does not verify"));
                    }
                    catch (Exception e) { errors.Add(Msg("ERROR", "signature-invalid", "SIGNATURE_ERRORS", "The invoice signature cannot be read: " + e.Message)); }
                }
                if (sel("/*/cac:AdditionalDocumentReference[cbc:ID='QR']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject") == "")
                    warnings.Add(Msg("WARNING", "BR-KSA-27", "KSA", "The invoice should contain a QR code"));
                if (!compliance && clearance == simplified)
                    errors.Add(Msg("ERROR", "invoice-type", "KSA", clearance ? "Simplified invoices are reported, not cleared" : "Standard invoices are cleared, not reported"));
                if (!compliance && errors.Count == 0 && !Reported.Add(Str(body, "uuid")))
                    warnings.Add(Msg("WARNING", "duplicate-invoice", "KSA", "This invoice was already submitted"));
            }
            string state = errors.Count > 0 ? "ERROR" : warnings.Count > 0 ? "WARNING" : "PASS";
            // The XSD info message is fixed and no schema check stands behind it, unlike the real
            // gateway.
            var result = new Dictionary<string, object>
            {
                { "validationResults", new Dictionary<string, object> {
                    { "infoMessages", new[] { Msg("INFO", "XSD_ZATCA_VALID", "XSD validation", "Complied with UBL 2.1 standards in line with ZATCA specifications") } },
                    { "warningMessages", warnings }, { "errorMessages", errors }, { "status", state } } },
                { "reportingStatus", simplified && !clearance ? (errors.Count > 0 ? "NOT_REPORTED" : "REPORTED") : null },
                { "clearanceStatus", !simplified || clearance ? (errors.Count > 0 ? "NOT_CLEARED" : "CLEARED") : null },
                { "qrSellertStatus", null }, { "qrBuyertStatus", null },
            };
            // A cleared invoice comes back whole: here the submitted invoice, already carrying its stamp and QR.
            if (clearance && errors.Count == 0) result["clearedInvoice"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
            answer = result;
            return errors.Count > 0 ? 400 : warnings.Count > 0 ? 202 : 200;
        }

        /// <summary>ZATCA's rule: SHA-256 over the C14N invoice without UBLExtensions, cac:Signature and the QR reference.</summary>
        static string Hash(XmlDocument original, XmlNamespaceManager ns)
        {
            var doc = (XmlDocument)original.CloneNode(true);
            foreach (string x in new[] { "/*/ext:UBLExtensions", "/*/cac:Signature", "/*/cac:AdditionalDocumentReference[cbc:ID='QR']" })
                foreach (XmlNode n in doc.SelectNodes(x, ns).Cast<XmlNode>().ToList()) n.ParentNode.RemoveChild(n);
            var t = new XmlDsigC14NTransform(false);
            t.LoadInput(doc);
            using (var s = (Stream)t.GetOutput(typeof(Stream)))
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(s));
        }
    }
}
