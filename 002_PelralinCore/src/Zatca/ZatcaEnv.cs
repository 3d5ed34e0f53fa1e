using System;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Zatca
{
    /// <summary>بيئات بوابة فاتورة: اسم العرض، قالب الشهادة، وعنوان الواجهة.</summary>
    public static class ZatcaEnv
    {
        /// <summary>يوجّه كل البيئات إلى عنوان آخر (خادم بديل للاختبار).</summary>
        public const string UrlVariable = "PELRALIN_ZATCA_URL";

        public static string Arabic(string env) { return L.T("p2env." + env); }

        /// <summary>اسم القالب في امتداد طلب الشهادة.</summary>
        public static string CertTemplate(string env)
        {
            switch (env)
            {
                case "PRODUCTION": return "ZATCA-Code-Signing";
                case "SIMULATION": return "PREZATCA-Code-Signing";
                default: return "TSTZATCA-Code-Signing";
            }
        }

        public static string BaseUrl(string env)
        {
            string over = Environment.GetEnvironmentVariable(UrlVariable);
            if (!string.IsNullOrWhiteSpace(over)) return over.Trim().TrimEnd('/');
            switch (env)
            {
                case "PRODUCTION": return "https://gw-fatoora.zatca.gov.sa/e-invoicing/core";
                case "SIMULATION": return "https://gw-fatoora.zatca.gov.sa/e-invoicing/simulation";
                default: return "https://gw-fatoora.zatca.gov.sa/e-invoicing/developer-portal";
            }
        }
    }

    /// <summary>حالة المستند الإلكتروني في ZatcaDocs: نص العرض.</summary>
    public static class ZatcaDocStatus
    {
        public static string Arabic(string s) { return L.T("rpt.stZ." + s); }
    }
}
