/*
 * Talks to the Fatoora gateway. Each public call builds headers, posts a JSON body through the
 * transport to the environment's base URL, and turns the reply into a Csid or a SubmitResult.
 * Certificate requests throw a BusinessException on any reply other than 200: first
 * ComplianceCsid, then ProductionCsid, which uses the compliance Csid. Invoice submissions never
 * throw for a refusal and report it in the SubmitResult instead. Unreadable JSON becomes an empty
 * dictionary and missing keys become empty strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Zatca
{
    /// <summary>شهادة CSID كما تعيدها الهيئة: الرمز (binarySecurityToken) والسر ورقم الطلب والشهادة.</summary>
    public sealed class Csid
    {
        public string Token;
        public string Secret;
        public string RequestId;
        public string CertificateBase64;
    }

    /// <summary>رد الهيئة على فاتورة مرسلة.</summary>
    public sealed class SubmitResult
    {
        public int Http;
        public string Status = "";
        /// <summary>
        /// Set from the HTTP status alone (200 or 202), not from Status or the message lists.
        /// </summary>
        public bool Accepted;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
        public string ClearedXml;   // الفاتورة المعتمدة (في الاعتماد فقط)
        public string Body = "";
    }

    /// <summary>عميل واجهة فاتورة (Fatoora) فوق ناقل HTTP.</summary>
    public sealed class ZatcaApi
    {
        const int TimeoutMs = 30000;
        readonly string _base;
        readonly IZatcaTransport _t;

        public ZatcaApi(string env, IZatcaTransport t)
        {
            // The base URL, including any PELRALIN_ZATCA_URL override, is read once here, so a
            // later change to that variable does not reach an existing client.
            _base = ZatcaEnv.BaseUrl(env);
            // Callers without a transport of their own (the background sender) get the HTTP one.
            _t = t ?? new ZatcaHttp();
        }

        static Dictionary<string, string> Headers(Csid auth)
        {
            var h = new Dictionary<string, string> { { "Accept", "application/json" }, { "Content-Type", "application/json" },
                { "Accept-Version", "V2" }, { "Accept-Language", "en" } };
            // Basic credentials are the base64 of UTF-8 "token:secret". With no Csid, as in the
            // first certificate request, no Authorization header is sent.
            if (auth != null)
                h["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(auth.Token + ":" + auth.Secret));
            return h;
        }

        HttpResult Post(string path, Dictionary<string, string> headers, object body)
        {
            return _t.Send("POST", _base + path, headers, new JavaScriptSerializer().Serialize(body), TimeoutMs);
        }

        static Dictionary<string, object> Json(string body)
        {
            // A top-level array or scalar, or text the serializer rejects with ArgumentException,
            // yields an empty dictionary, so callers can look up keys without further checks.
            try { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(body) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch (ArgumentException) { return new Dictionary<string, object>(); }
        }

        static string Str(Dictionary<string, object> j, string key)
        {
            object v;
            // A JSON number such as 42 comes back as "42" in the invariant culture. A missing or
            // null key gives an empty string.
            return j.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : "";
        }

        /// <summary>رسائل الرد: "الرمز: النص" لكل رسالة في القائمة المسماة، أو في errors/message.</summary>
        static List<string> Messages(Dictionary<string, object> j, string list)
        {
            var r = new List<string>();
            object v;
            if (j.TryGetValue(list, out v) && v is IEnumerable && !(v is string))
                foreach (object m in (IEnumerable)v)
                {
                    var d = m as Dictionary<string, object>;
                    // The trim drops dangling separators. An entry with only code "X" gives "X",
                    // and one with only message "m" gives "m". Entries that are not dictionaries
                    // are converted as they are.
                    r.Add(d == null ? Convert.ToString(m) : (Str(d, "code") + ": " + Str(d, "message")).Trim(' ', ':'));
                }
            return r;
        }

        static BusinessException Failed(string what, HttpResult h)
        {
            // Reasons are tried in order: the transport's own error when nothing came back, then
            // the errors list, then a top-level message, then the raw body.
            if (h.NoAnswer) return new BusinessException(what + ": تعذّر الوصول إلى بوابة فاتورة. " + h.Error);
            var j = Json(h.Body);
            var m = Messages(j, "errors");
            if (m.Count == 0 && Str(j, "message") != "") m.Add(Str(j, "message"));
            if (m.Count == 0) m.Add(h.Body);
            return new BusinessException(what + " (HTTP " + h.Status + "): " + string.Join(Environment.NewLine, m));
        }

        Csid ReadCsid(string what, HttpResult h)
        {
            if (h.Status != 200) throw Failed(what, h);
            var j = Json(h.Body);
            string token = Str(j, "binarySecurityToken");
            // The token is the certificate's base64 text, base64-encoded once more.
            return new Csid { Token = token, Secret = Str(j, "secret"), RequestId = Str(j, "requestID"),
                CertificateBase64 = Encoding.ASCII.GetString(Convert.FromBase64String(token)) };
        }

        /// <summary>شهادة الامتثال: CSR (نص PEM مرمّز base64) ورمز OTP من بوابة فاتورة.</summary>
        public Csid ComplianceCsid(string csr, string otp)
        {
            var h = Headers(null);
            h["OTP"] = (otp ?? "").Trim();
            return ReadCsid("طلب شهادة الامتثال", Post("/compliance", h, new Dictionary<string, object> { { "csr", csr } }));
        }

        /// <summary>شهادة الإنتاج مقابل رقم طلب الامتثال، بمصادقة شهادة الامتثال.</summary>
        public Csid ProductionCsid(Csid compliance)
        {
            // The compliance request ID goes in the body, and the compliance token and secret
            // authenticate the call. So the Csid must come from ComplianceCsid with RequestId
            // filled.
            return ReadCsid("طلب شهادة الإنتاج", Post("/production/csids", Headers(compliance),
                new Dictionary<string, object> { { "compliance_request_id", compliance.RequestId } }));
        }

        public SubmitResult ComplianceInvoice(Csid c, string hash, string uuid, string xml)
        {
            return Submit("/compliance/invoices", c, hash, uuid, xml, null);
        }

        public SubmitResult Reporting(Csid c, string hash, string uuid, string xml)
        {
            return Submit("/invoices/reporting/single", c, hash, uuid, xml, "0");
        }

        public SubmitResult Clearance(Csid c, string hash, string uuid, string xml)
        {
            return Submit("/invoices/clearance/single", c, hash, uuid, xml, "1");
        }

        SubmitResult Submit(string path, Csid c, string hash, string uuid, string xml, string clearanceStatus)
        {
            var h = Headers(c);
            if (clearanceStatus != null) h["Clearance-Status"] = clearanceStatus;
            HttpResult res = Post(path, h, new Dictionary<string, object> {
                { "invoiceHash", hash }, { "uuid", uuid }, { "invoice", Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) } });
            var r = new SubmitResult { Http = res.Status, Body = res.Body ?? "" };
            // With no answer, Errors holds only the transport's error and Accepted stays false.
            if (res.NoAnswer) { r.Errors.Add(res.Error); return r; }
            var j = Json(res.Body);
            // Validation replies put their lists under validationResults. Other replies carry
            // errors or message at the top level.
            var v = j.ContainsKey("validationResults") ? j["validationResults"] as Dictionary<string, object> : null;
            if (v != null)
            {
                r.Errors = Messages(v, "errorMessages");
                r.Warnings = Messages(v, "warningMessages");
            }
            else
            {
                r.Errors = Messages(j, "errors");
                if (r.Errors.Count == 0 && Str(j, "message") != "") r.Errors.Add(Str(j, "message"));
            }
            // The status key follows the kind of call. Clearance reads clearanceStatus and
            // reporting reads reportingStatus. A compliance check tries reportingStatus, then
            // clearanceStatus, so a standard invoice sent for compliance ends with its clearance
            // status. validationResults.status is the last resort.
            r.Status = Str(j, clearanceStatus == "1" ? "clearanceStatus" : "reportingStatus");
            if (r.Status == "" && clearanceStatus == null) r.Status = Str(j, "clearanceStatus");
            if (r.Status == "" && v != null) r.Status = Str(v, "status");
            // 200 = accepted, 202 = accepted with warnings.
            r.Accepted = res.Status == 200 || res.Status == 202;
            string cleared = Str(j, "clearedInvoice");
            // When clearedInvoice is absent, ClearedXml stays null. When present, it is base64 of
            // UTF-8 XML.
            if (cleared != "") r.ClearedXml = Encoding.UTF8.GetString(Convert.FromBase64String(cleared));
            return r;
        }
    }
}
