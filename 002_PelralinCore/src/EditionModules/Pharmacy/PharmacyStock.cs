/*
 * Plain data holders for the pharmacy module, with fields and defaults only and no methods.
 * DrugCard holds an item's drug details. DrugRow holds its stock split by expiry state.
 * Prescription holds prescription details, and PharmSale is a sale made of lines, payment and a
 * prescription.
 */
using System;
using System.Collections.Generic;
using Pelralin.Core.Domain;

namespace Pelralin.Core.EditionModules.Pharmacy
{
    /// <summary>بطاقة الدواء لصنف: الاسم العلمي والتركيز والشكل والتسجيل والتصنيفات.</summary>
    public sealed class DrugCard
    {
        public int ItemId;
        public string ScientificName;
        public string Strength;
        public string DosageForm;
        public string Manufacturer;
        public string RegNo;
        public string Shelf;
        public bool RxOnly;
        public bool Controlled;
        public bool Refrigerated;
        public bool ZeroRated;
    }

    /// <summary>صف دواء بأرصدته حسب الصلاحية.</summary>
    public sealed class DrugRow
    {
        public int ItemId;
        public string Code;
        public string Name;
        public string Scientific;
        public string Strength;
        public string Form;
        public string Shelf;
        public string TaxCategory;
        public bool IsDrug;
        public bool RxOnly;
        public bool Controlled;
        public bool Refrigerated;
        public bool TrackExpiry;
        public decimal Price;
        public decimal OnHand;
        /// <summary>
        /// Valid, Expired, Soon and Unknown are quantities by expiry state, kept alongside the
        /// total OnHand.
        /// </summary>
        public decimal Valid;
        public decimal Expired;
        public decimal Soon;
        public decimal Unknown;
        public DateTime? NearestExpiry;
    }

    /// <summary>معطيات الوصفة الطبية.</summary>
    public sealed class Prescription
    {
        public string RxNo;
        public DateTime? RxDate;
        public string Doctor;
        public string Facility;
        public string Patient;
        public string PatientPhone;
        public string Notes;
    }

    /// <summary>سطر بيع صيدلية.</summary>
    public sealed class PharmLine
    {
        public int ItemId;
        public int? UnitId;
        /// <summary>
        /// Qty defaults to one, so a line created without setting it counts one unit.
        /// </summary>
        public decimal Qty = 1m;
    }

    /// <summary>بيع صيدلية بسطوره ودفعه ووصفته.</summary>
    public sealed class PharmSale
    {
        public int? CashBankId;
        public List<DocPayment> Parts;
        public Prescription Rx;
        public decimal? ExpectedTotal;
        /// <summary>
        /// Lines starts as an empty list that callers can add to directly, while Parts and Rx start
        /// null.
        /// </summary>
        public List<PharmLine> Lines = new List<PharmLine>();
        /// <summary>
        /// PayMode defaults to C.
        /// </summary>
        public string PayMode = "C";
    }
}
