// Stand-in for the WhatsApp Cloud API (Meta Graph): the real server cannot be reached from this host.
// Serves POST /{version}/{phone-number-id}/media (multipart upload) and /messages (JSON) on 127.0.0.1,
// checks the bearer token, the phone number id and the request bodies, keeps the uploaded files and the
// accepted messages in a folder, and answers with the Graph API's JSON shapes and error objects.
// Usage: mono WhatsAppStandIn.exe <port> [token] [phone-number-id]
//   token from PELRALIN_WHATSAPP_TOKEN when not given; any phone id is accepted when none is given;
//   folder: PELRALIN_WHATSAPP_DIR, else <temp>/pelralin-whatsapp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Pelralin.Stubs.WhatsApp
{
    sealed class HttpError : Exception
    {
        public readonly int Status, Code;
        public HttpError(int status, int code, string message) : base(message) { Status = status; Code = code; }
    }

    static class Program
    {
        static string _token, _phoneId, _dir;
        static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: WhatsAppStandIn.exe <port> [token] [phone-number-id]"); return 2; }
            _token = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("PELRALIN_WHATSAPP_TOKEN");
            _phoneId = args.Length > 2 ? args[2] : null;
            if (string.IsNullOrEmpty(_token)) { Console.Error.WriteLine("no token: pass it or set PELRALIN_WHATSAPP_TOKEN"); return 2; }
            _dir = Environment.GetEnvironmentVariable("PELRALIN_WHATSAPP_DIR");
            if (string.IsNullOrEmpty(_dir)) _dir = Path.Combine(Path.GetTempPath(), "pelralin-whatsapp");
            Directory.CreateDirectory(Path.Combine(_dir, "media"));
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            l.Start();
            Console.WriteLine("WhatsApp Cloud API stand-in on http://127.0.0.1:" + args[0] + "/ (folder " + _dir + ")");
            while (true)
            {
                var c = l.GetContext();
                int status = 200; object reply;
                try { reply = Handle(c.Request); }
                catch (HttpError e) { status = e.Status; reply = Error(e.Code, e.Message); }
                catch (Exception e) { status = 500; reply = Error(1, "An unknown error occurred: " + e.Message); }
                Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + status);
                byte[] b = Encoding.UTF8.GetBytes(Js.Serialize(reply));
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        static object Error(int code, string message)
        {
            return new { error = new { message = message, type = code == 190 ? "OAuthException" : "GraphMethodException", code = code, fbtrace_id = Guid.NewGuid().ToString("N").Substring(0, 22) } };
        }

        static object Handle(HttpListenerRequest q)
        {
            string auth = q.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ")) throw new HttpError(400, 2500, "An active access token must be used to query information about the current user.");
            if (auth.Substring(7) != _token) throw new HttpError(401, 190, "Invalid OAuth access token - Cannot parse access token");
            var m = Regex.Match(q.Url.AbsolutePath, @"^/v\d+\.\d+/([^/]+)/(media|messages)$");
            if (q.HttpMethod != "POST" || !m.Success) throw new HttpError(400, 100, "Unknown path components: " + q.Url.AbsolutePath);
            if (_phoneId != null && m.Groups[1].Value != _phoneId)
                throw new HttpError(400, 100, "Unsupported post request. Object with ID '" + m.Groups[1].Value + "' does not exist, cannot be loaded due to missing permissions, or does not support this operation");
            byte[] body;
            using (var ms = new MemoryStream()) { q.InputStream.CopyTo(ms); body = ms.ToArray(); }
            return m.Groups[2].Value == "media" ? Upload(q.ContentType ?? "", body) : Message(Encoding.UTF8.GetString(body));
        }

        // Multipart fields: messaging_product=whatsapp, type (MIME type), file.
        static object Upload(string contentType, byte[] body)
        {
            var bm = Regex.Match(contentType, @"multipart/form-data;\s*boundary=""?([^"";]+)""?");
            if (!bm.Success) throw new HttpError(400, 100, "(#100) The parameter messaging_product is required.");
            var fields = new Dictionary<string, string>();
            string fileData = null;
            foreach (string part in Latin1.GetString(body).Split(new[] { "--" + bm.Groups[1].Value }, StringSplitOptions.None))
            {
                int h = part.IndexOf("\r\n\r\n");
                if (h < 0) continue;
                var nm = Regex.Match(part.Substring(0, h), @"name=""([^""]*)""");
                if (!nm.Success) continue;
                string v = part.Substring(h + 4);
                if (v.EndsWith("\r\n")) v = v.Substring(0, v.Length - 2);
                if (nm.Groups[1].Value == "file") fileData = v; else fields[nm.Groups[1].Value] = v;
            }
            string f;
            if (!fields.TryGetValue("messaging_product", out f) || f != "whatsapp") throw new HttpError(400, 100, "(#100) The parameter messaging_product is required.");
            // This stub accepts only these four media types; the real Cloud API also takes audio,
            // video, sticker and further document types, so such uploads get error 100 here only.
            if (!fields.TryGetValue("type", out f) || f != "application/pdf" && f != "image/jpeg" && f != "image/png" && f != "text/plain")
                throw new HttpError(400, 100, "(#100) Param type must be a supported media type.");
            if (string.IsNullOrEmpty(fileData)) throw new HttpError(400, 100, "(#100) The parameter file is required.");
            if (f == "application/pdf" && !fileData.StartsWith("%PDF")) throw new HttpError(400, 131053, "Media upload error: the file is not a PDF document.");
            string id = DateTime.UtcNow.Ticks.ToString() + new Random().Next(100, 999);
            File.WriteAllBytes(Path.Combine(_dir, "media", id), Latin1.GetBytes(fileData));
            return new { id = id };
        }

        static object Message(string json)
        {
            Dictionary<string, object> b;
            try { b = Js.Deserialize<Dictionary<string, object>>(json); }
            catch (Exception) { throw new HttpError(400, 100, "(#100) Invalid JSON in the request body."); }
            if (b == null || Get(b, "messaging_product") as string != "whatsapp") throw new HttpError(400, 100, "(#100) The parameter messaging_product is required.");
            string to = Get(b, "to") as string;
            if (string.IsNullOrEmpty(to) || !Regex.IsMatch(to, @"^\+?\d{8,15}$")) throw new HttpError(400, 100, "(#100) Invalid parameter: to");
            string type = Get(b, "type") as string;
            string mediaId;
            if (type == "document") mediaId = Get(Get(b, "document") as Dictionary<string, object>, "id") as string;
            else if (type == "template")
            {
                var t = Get(b, "template") as Dictionary<string, object>;
                // Any non-empty template name passes in this stub; the real API refuses a name
                // that is not an approved template of the business account.
                if (string.IsNullOrEmpty(Get(t, "name") as string)) throw new HttpError(400, 100, "(#100) The parameter template['name'] is required.");
                if (string.IsNullOrEmpty(Get(Get(t, "language") as Dictionary<string, object>, "code") as string)) throw new HttpError(400, 100, "(#100) The parameter template['language'] is required.");
                // The document travels in the header component's parameter.
                var header = ((Get(t, "components") as System.Collections.ArrayList) ?? new System.Collections.ArrayList()).OfType<Dictionary<string, object>>()
                    .FirstOrDefault(x => Get(x, "type") as string == "header");
                var p = ((Get(header, "parameters") as System.Collections.ArrayList) ?? new System.Collections.ArrayList()).OfType<Dictionary<string, object>>().FirstOrDefault();
                mediaId = Get(Get(p, "document") as Dictionary<string, object>, "id") as string;
            }
            else throw new HttpError(400, 100, "(#100) Param type must be one of {AUDIO, CONTACTS, DOCUMENT, IMAGE, INTERACTIVE, LOCATION, REACTION, STICKER, TEMPLATE, TEXT, VIDEO} - got \"" + type + "\".");
            // The media id must name a file uploaded to this stub's folder; the real API also
            // accepts a document given by link, which here has no id and fails with 131053.
            if (string.IsNullOrEmpty(mediaId) || mediaId.Contains("/") || mediaId.Contains("\\") || !File.Exists(Path.Combine(_dir, "media", mediaId)))
                throw new HttpError(400, 131053, "Media upload error: the media id is not valid.");
            string wamid = "wamid." + Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
            File.AppendAllText(Path.Combine(_dir, "messages.log"), wamid + "\t" + json + "\n");
            string wa = to.TrimStart('+');
            if (type == "template")
                return new { messaging_product = "whatsapp", contacts = new[] { new { input = to, wa_id = wa } }, messages = new[] { new { id = wamid, message_status = "accepted" } } };
            return new { messaging_product = "whatsapp", contacts = new[] { new { input = to, wa_id = wa } }, messages = new[] { new { id = wamid } } };
        }

        static object Get(Dictionary<string, object> d, string k)
        {
            object v; return d != null && d.TryGetValue(k, out v) ? v : null;
        }
    }
}
