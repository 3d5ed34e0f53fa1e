/*
 * Data records for a user account and the company profile. CompanyInfo starts with Arabic currency
 * and country names, SAR and a VAT rate of 15, and builds a one-line national address from its
 * parts.
 */
namespace Pelralin.Core.Domain
{
    public class User
    {
        public int Id;
        public int RoleId;
        public string UserName;
        public string FullName;
        public bool MustChangePwd;
        public bool IsAdmin;
        public bool IsActive = true;
    }

    public class CompanyInfo
    {
        public int Id;
        public string Code;
        public string NameAr;
        public string NameEn;
        public string CurrencyAr = "ريال سعودي";
        public string CurrencyEn = "SAR";
        public string VatNo;
        public string CrNo;
        public string LegalId = "";
        public string CompanyUid = "";
        public string Address;
        public string Country = "المملكة العربية السعودية";
        public string Region = "";
        public string City = "";
        public string District = "";
        public string Street = "";
        public string BuildingNo = "";
        public string AdditionalNo = "";
        public string PostalCode = "";
        public string Phone;
        public string Email = "";
        public decimal VatRate = 15;
        public bool Remote;
        public bool PricesIncludeVat;
        public bool AllowNegativeStock;
        public System.DateTime FiscalYearStart;
        public System.DateTime? LockDate;    // period closing — LOCK_DATE.

        /// <summary>
        /// Starts with the building number, then Street, District and City, then the postal code
        /// with any additional number after a hyphen. Blank parts are skipped, and the rest are
        /// joined with the Arabic comma "، ". For example, BuildingNo "12", Street "", District
        /// "North", City "C", PostalCode "11564" and AdditionalNo "7" give "12، North، C، 11564-7".
        /// </summary>
        public string NationalAddressLine
        {
            get
            {
                System.Collections.Generic.List<string> p = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(BuildingNo)) p.Add(BuildingNo.Trim());
                foreach (string x in new string[] { Street, District, City })
                    if (!string.IsNullOrWhiteSpace(x)) p.Add(x.Trim());
                // The additional number is only printed as the suffix of the postal code, so it is
                // dropped when PostalCode is blank. When every part is blank the result is "",
                // with no fallback to Address.
                if (!string.IsNullOrWhiteSpace(PostalCode))
                    p.Add(PostalCode.Trim() + (string.IsNullOrWhiteSpace(AdditionalNo) ? "" : "-" + AdditionalNo.Trim()));
                return string.Join("، ", p);
            }
        }
    }

}
