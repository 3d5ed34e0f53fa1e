/*
 * Checks a company's national address before it is saved, and returns a localized message plus the
 * label key of the first faulty field, or null with no key when all is well. Missing requires all
 * six fields in a fixed order, then hands off to FormatProblem, which checks only the building and
 * postal numbers that are filled in. A new-company request with no VAT number gets just the format
 * check. One with a VAT number, or stored company info, must pass the full check. Latin turns
 * Arabic digit forms into ASCII so the digit checks can accept them. NewCompanyRequest carries
 * new-company input with its defaults.
 */
using System;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    public static class NationalAddress
    {
        /// <summary>
        /// Each Arabic-Indic or Extended Arabic-Indic digit is mapped to ASCII by its offset from
        /// zero, e.g. '٣' minus '٠' is 3, giving '3'. Other characters are kept.
        /// </summary>
        public static string Latin(string s)
        {
            if (s == null) return null;
            var ch = ItemService.StripMarks(s).Trim().ToCharArray();
            for (int i = 0; i < ch.Length; i++)
                if (ch[i] >= '٠' && ch[i] <= '٩') ch[i] = (char)('0' + (ch[i] - '٠'));
                else if (ch[i] >= '۰' && ch[i] <= '۹') ch[i] = (char)('0' + (ch[i] - '۰'));
            return new string(ch);
        }

        /// <summary>
        /// Needs exactly n ASCII digits after trimming, so a null or an Arabic-digit value fails
        /// unless it is converted first.
        /// </summary>
        static bool Digits(string s, int n)
        {
            s = (s ?? "").Trim();
            if (s.Length != n) return false;
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        public static string FormatProblem(string buildingNo, string postalCode, out string fieldKey)
        {
            fieldKey = null;
            // Blank values pass here. When both numbers are wrong, only the building-number error
            // is reported.
            if (!string.IsNullOrWhiteSpace(buildingNo) && !Digits(buildingNo, 4)) { fieldKey = "lbl.buildingNo"; return L.T("err.buildingNo4"); }
            if (!string.IsNullOrWhiteSpace(postalCode) && !Digits(postalCode, 5)) { fieldKey = "lbl.postalCode"; return L.T("err.postalCode5"); }
            return null;
        }

        public static string Missing(string country, string city, string district, string street,
            string buildingNo, string postalCode, out string fieldKey)
        {
            var pairs = new[] {
                new[]{"lbl.country", country}, new[]{"lbl.city", city}, new[]{"lbl.district", district},
                new[]{"lbl.street", street}, new[]{"lbl.buildingNo", buildingNo}, new[]{"lbl.postalCode", postalCode} };
            // The first blank field in this order wins, and its localized label is put into the
            // message.
            foreach (var p in pairs)
                if (string.IsNullOrWhiteSpace(p[1])) { fieldKey = p[0]; return L.T("err.natAddrRequired", L.T(p[0])); }
            return FormatProblem(buildingNo, postalCode, out fieldKey);
        }

        public static string Problem(NewCompanyRequest r, out string fieldKey)
        {
            fieldKey = null;
            if (string.IsNullOrWhiteSpace(r.VatNo)) return FormatProblem(r.BuildingNo, r.PostalCode, out fieldKey);
            return Missing(r.Country, r.City, r.District, r.Street, r.BuildingNo, r.PostalCode, out fieldKey);
        }

        public static string Problem(Pelralin.Core.Domain.CompanyInfo c, out string fieldKey)
        {
            return Missing(c.Country, c.City, c.District, c.Street, c.BuildingNo, c.PostalCode, out fieldKey);
        }
    }

    public sealed class NewCompanyRequest
    {
        public string Code, NameAr, NameEn, VatNo, CrNo, Address, Phone;
        public string LegalId;     // الرقم الموحد
        public string Region = "", City = "", District = "", Street = "", BuildingNo = "", AdditionalNo = "", PostalCode = "";
        public string Country = "المملكة العربية السعودية";
        public string Email = "";
        public decimal VatRate = 15;
        public bool PricesIncludeVat = true;
        /// <summary>
        /// Set when the request is built, to 1 January of the current year.
        /// </summary>
        public DateTime FiscalYearStart = new DateTime(DateTime.Today.Year, 1, 1);
        public string AdminUser = "admin", AdminPassword, AdminFullName;
        public string Activity;                       // نشاط الشركة
        public System.Collections.Generic.List<string> Modules;
        public bool AddActivityAccounts = true;
    }
}
