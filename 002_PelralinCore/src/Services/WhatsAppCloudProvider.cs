/*
 * Sends a PDF to a WhatsApp number through the Graph API in two authenticated POSTs. First the
 * file is uploaded as multipart form data to the media endpoint. The returned media id then goes
 * into a message, either a template with a document header or a free-form document with a caption.
 * SendDocument returns the message id from the reply, or null when none is listed, and
 * MessageService records that as ACCEPTED or UNKNOWN. Save writes the settings to a file encrypted
 * with machine-scoped DPAPI; Load reads them back, filling phone number id, token and template
 * while language and API version keep their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// واتساب للأعمال — رسمي عبر Meta Cloud API (غير متصفح).
    /// </summary>
    public sealed class WhatsAppCloudProvider : IMessageProvider
    {
        public string Name { get { return "WhatsAppCloud"; } }

        // يُضبط من الإدارة ويحفظه النظام مشفراً على جهاز التشغيل
        public string PhoneNumberId;
        public string Token;
        public string TemplateName;        // فارغ = رسالة حرة
        public string TemplateLang = "ar";
        public string ApiVersion = "v21.0";
        /// <summary>
        /// An environment variable can replace the base address; trailing slashes are trimmed and
        /// one is added back, so both forms give the same request path.
        /// </summary>
        static string Graph { get { return (Environment.GetEnvironmentVariable("PELRALIN_WHATSAPP_URL") ?? "https://graph.facebook.com").TrimEnd('/') + "/"; } }

        public string SendDocument(string to, string pdfFile, string fileName, string caption)
        {
            // Checked before any network work, so missing settings never reach the API.
            if (string.IsNullOrEmpty(PhoneNumberId) || string.IsNullOrEmpty(Token))
                throw new BusinessException("إعدادات واتساب للأعمال غير مكتملة (معرّف الرقم ورمز الوصول).");
            // The OR adds TLS 1.2 to the process-wide enabled protocols without removing any
            // already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            /* 1) رفع الملف */
            string boundary = "----boundary" + Guid.NewGuid().ToString("N");
            var req = (HttpWebRequest)WebRequest.Create(Graph + ApiVersion + "/" + PhoneNumberId + "/media");
            req.Method = "POST";
            req.Headers["Authorization"] = "Bearer " + Token;
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            // 60000 ms, i.e. 60 seconds, applies to each of the two requests separately.
            req.Timeout = 60000;
            using (var s = req.GetRequestStream())
            {
                Action<string> w = x => { var b = Encoding.UTF8.GetBytes(x); s.Write(b, 0, b.Length); };
                w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"messaging_product\"\r\n\r\nwhatsapp\r\n");
                w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"type\"\r\n\r\napplication/pdf\r\n");
                // The uploaded part is always named document.pdf; the name the recipient sees
                // comes from fileName in the message body.
                w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"document.pdf\"\r\nContent-Type: application/pdf\r\n\r\n");
                // The whole PDF is read into memory; a file error is thrown as is, outside Call's
                // translation.
                byte[] data = File.ReadAllBytes(pdfFile); s.Write(data, 0, data.Length);
                // The closing boundary ends with "--", which ends the multipart body.
                w("\r\n--" + boundary + "--\r\n");
            }
            // The media id from the upload reply links the file to the message sent next.
            string mediaId = Json(Call(req))["id"].ToString();

            /* 2) إرسال مستند */
            var js = new JavaScriptSerializer();
            object body;
            // An empty or null TemplateName selects the free-form message; in template mode
            // caption is not sent at all.
            if (!string.IsNullOrEmpty(TemplateName))
            {
                body = new
                {
                    messaging_product = "whatsapp", to = to, type = "template",
                    template = new
                    {
                        name = TemplateName, language = new { code = TemplateLang },
                        components = new object[] { new { type = "header", parameters = new object[] { new { type = "document", document = new { id = mediaId, filename = fileName } } } } }
                    }
                };
            }
            else
            {
                body = new { messaging_product = "whatsapp", to = to, type = "document", document = new { id = mediaId, filename = fileName, caption = caption } };
            }
            var post = (HttpWebRequest)WebRequest.Create(Graph + ApiVersion + "/" + PhoneNumberId + "/messages");
            post.Method = "POST";
            post.Headers["Authorization"] = "Bearer " + Token;
            post.ContentType = "application/json";
            post.Timeout = 60000;
            using (var s = post.GetRequestStream())
            { var b = Encoding.UTF8.GetBytes(js.Serialize(body)); s.Write(b, 0, b.Length); }
            var r = Json(Call(post));
            var arr = r["messages"] as System.Collections.ArrayList;
            // Returns the id of the first listed message, or null when the reply has no messages
            // array or it is empty.
            return (arr != null && arr.Count > 0) ? ((Dictionary<string, object>)arr[0])["id"].ToString() : null;
        }

        /// <summary>
        /// Returns the response body as text. Any WebException, even one with no response such as a
        /// timeout (reading e.Response then fails and the text stays empty), is rethrown as a
        /// BusinessException carrying up to 300 characters of the provider's reply.
        /// </summary>
        private static string Call(HttpWebRequest r)
        {
            try
            {
                using (var resp = (HttpWebResponse)r.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream())) return sr.ReadToEnd();
            }
            catch (WebException e)
            {
                string err = "";
                try { using (var sr = new StreamReader(e.Response.GetResponseStream())) err = sr.ReadToEnd(); } catch { }
                throw new BusinessException("رفض مزوّد واتساب الطلب: " + (err.Length > 300 ? err.Substring(0, 300) : err));
            }
        }
        private static Dictionary<string, object> Json(string s) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s); }

        /* حفظ الإعداد مشفراً — مفتاح DPAPI على مستوى الجهاز */
        public static string SecretFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelralinSQL", "secrets", "whatsapp.dat"); } }

        /// <summary>
        /// Returns null when no settings file exists. A template saved as null comes back as an
        /// empty string, which SendDocument treats as free form.
        /// </summary>
        public static WhatsAppCloudProvider Load()
        {
            if (!File.Exists(SecretFile)) return null;
            // Unprotect with LocalMachine scope succeeds only on the machine that wrote the file.
            var clear = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(SecretFile), null, DataProtectionScope.LocalMachine));
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(clear);
            return new WhatsAppCloudProvider { PhoneNumberId = d["phone"], Token = d["token"], TemplateName = d.ContainsKey("template") ? d["template"] : null };
        }

        public static void Save(string phoneNumberId, string token, string template)
        {
            Licensing.OwnerMode.RefuseMachineWide();
            // Creates the secrets folder if it is missing, so the first save works on a fresh
            // machine.
            Directory.CreateDirectory(Path.GetDirectoryName(SecretFile));
            var d = new Dictionary<string, string> { { "phone", phoneNumberId }, { "token", token }, { "template", template ?? "" } };
            var clear = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(d));
            // Overwrites any earlier settings file as a whole; there is no merge with old values.
            File.WriteAllBytes(SecretFile, ProtectedData.Protect(clear, null, DataProtectionScope.LocalMachine));
        }
    }
}
