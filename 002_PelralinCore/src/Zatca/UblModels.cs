/*
 * Plain data holders for UBL invoice parts: a party with its address and VAT number, an invoice
 * line, and a prepayment. No code here computes or checks any value.
 */
using System;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// String fields start empty and Category starts as "S", so a holder built without setting them
    /// never has null there; ExemptionCode and ExemptionText have no default.
    /// </summary>
    public sealed class UblParty
    {
        public string Name = "";
        public string VatNo = "";
        public string IdScheme = "";
        public string IdValue = "";
        public string Street = "";
        public string BuildingNo = "";
        public string AdditionalNo = "";
        public string District = "";
        public string City = "";
        public string PostalCode = "";
        public string CountryCode = "";
        public string Region = "";
    }

    public sealed class UblLine
    {
        public int No;
        public decimal Qty;
        public decimal NetPrice;
        public decimal Allowance;
        public decimal Net;
        public decimal Vat;
        public decimal VatRate;
        public string Name = "";
        public string Category = "S";
    }

    public sealed class UblPrepayment
    {
        public DateTime IssueLocal;
        public decimal Net;
        public decimal Vat;
        public decimal VatRate;
        public string ExemptionCode;
        public string ExemptionText;
        public string Id = "";
        public string Uuid = "";
        public string Name = "";
        public string Category = "S";
    }
}
