using Pelralin.Core;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// نتيجة النداء: Status = 0 معناها لم يُرَ الخادم (لا إنترنت/جدار).
    /// </summary>
    public sealed class HttpResult
    {
        /// <summary>
        /// The HTTP status code. Zero means no response arrived at all.
        /// </summary>
        public int Status;
        public string Body = "";
        public string Error = "";
        public bool NoAnswer { get { return Status == 0; } }
    }
}
