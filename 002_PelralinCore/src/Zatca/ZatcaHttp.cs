/*
 * Sends one HTTP request and returns its outcome as an HttpResult, with the status and body when
 * the server answered and only an error message when it did not. Headers are set first, then the
 * UTF-8 body is written, then Read fills the result from the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Pelralin.Core.Zatca
{
    /// <summary>الناقل الفعلي: HTTP عبر HttpWebRequest (يعمل تحت Mono أيضًا).</summary>
    public sealed class ZatcaHttp : IZatcaTransport
    {
        public HttpResult Send(string method, string url, IDictionary<string, string> headers, string body, int timeoutMs)
        {
            var res = new HttpResult();
            try
            {
                var q = (HttpWebRequest)WebRequest.Create(url);
                q.Method = method;
                // The same timeoutMs covers waiting for the response and each stream read or
                // write, so a slow body can take longer than timeoutMs in total.
                q.Timeout = timeoutMs;
                q.ReadWriteTimeout = timeoutMs;
                foreach (KeyValuePair<string, string> h in headers ?? new Dictionary<string, string>())
                {
                    // Content-Type and Accept are restricted headers: they go through their properties.
                    if (h.Key == "Content-Type") q.ContentType = h.Value;
                    else if (h.Key == "Accept") q.Accept = h.Value;
                    else q.Headers[h.Key] = h.Value;
                }
                // A null body sends nothing, while an empty string sends Content-Length 0.
                if (body != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    q.ContentLength = b.Length;
                    using (Stream s = q.GetRequestStream()) s.Write(b, 0, b.Length);
                }
                using (var r = (HttpWebResponse)q.GetResponse()) Read(r, res);
            }
            catch (WebException e)
            {
                // A 4xx/5xx answer still has a status and body; without a response the server was not reached.
                var r = e.Response as HttpWebResponse;
                // Error stays unset here, so callers tell 4xx/5xx answers apart by Status.
                if (r != null) using (r) Read(r, res);
                else res.Error = e.Message;
            }
            return res;
        }

        static void Read(HttpWebResponse r, HttpResult res)
        {
            res.Status = (int)r.StatusCode;
            // The body is decoded as UTF-8 whatever charset the response declares.
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) res.Body = sr.ReadToEnd();
        }
    }
}
