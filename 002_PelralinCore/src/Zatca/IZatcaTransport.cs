using System.Collections.Generic;

namespace Pelralin.Core.Zatca {
    /// <summary>ناقل HTTP يستخدمه عميل ZATCA لإرسال الطلبات.</summary>
    public interface IZatcaTransport
    {
        /// <summary>
        /// The method is passed as a string and the timeout in milliseconds. The caller supplies
        /// the headers and body, and the transport returns the HTTP result without parsing it.
        /// </summary>
        HttpResult Send(string method, string url,
                        IDictionary<string, string> headers, string body, int timeoutMs);
    }
}
