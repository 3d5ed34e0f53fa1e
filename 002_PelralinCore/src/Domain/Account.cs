/*
 * Plain data records for the ledger and master files: accounts, customers and suppliers, items
 * with their units, flat item match rows and generic named entities. Each type exposes public
 * fields and a Name(bool) picker. The picker returns the English name only when Arabic is not
 * asked for and the English name is non-empty, and otherwise returns NameAr. Read-only properties
 * derive an address line and default purchase and stock prices from the stored fields. No method
 * here changes any field. Item.Units holds ItemUnit rows, whose LevelPrice picks one of five price
 * columns.
 */
namespace Pelralin.Core.Domain
{
    public class Account
    {
        public int Id;
        public string Code;
        public string NameAr;
        public string NameEn;
        public int? ParentId;
        public int Level;
        /// <summary>
        /// The codes match the Nature constants, which Nature.IsBalanceSheet and Nature.DebitNormal
        /// interpret.
        /// </summary>
        public string Nature;   // A/L/E/R/X
        public bool IsGroup;
        public bool IsActive = true;
        public string SystemKey;
        public string Notes;
        /// <summary>
        /// Falls back to NameAr when NameEn is null or empty, so the result can still be null if
        /// NameAr is null.
        /// </summary>
        public string Name(bool ar) { return !ar && !string.IsNullOrEmpty(NameEn) ? NameEn : NameAr; }
    }

    /// <summary>
    /// The national address parts default to "" while Address defaults to null. AddressLine handles
    /// both, because IsNullOrWhiteSpace accepts null.
    /// </summary>
    public class Party
    {
        // --- بيانات العنوان الوطني ---
        public string Country = "";       // ISO-3166-1 alpha-2 (SA)
        public string Region = "";
        public string City = "";
        public string District = "";
        public string Street = "";
        public string BuildingNo = "";    // رقم المبنى
        public string AdditionalNo = "";
        public string PostalCode = "";
        public string IdType = "";        // national id / iqama / crn / vat
        public string IdNumber = "";      // العميل/المورد
        public string Gln = "";
        public string Iban = "";

        /// <summary>
        /// Joins the non-blank parts, trimmed, in the order District, Street, BuildingNo, City,
        /// separated by " - ". For example, District "North", Street "  ", BuildingNo "12" and City
        /// "C" give "North - 12 - C". When every part is blank it returns the free-text Address, or
        /// "" if that is null.
        /// </summary>
        public string AddressLine
        {
            get
            {
                System.Collections.Generic.List<string> p = new System.Collections.Generic.List<string>();
                foreach (string x in new string[] { District, Street, BuildingNo, City })
                    if (!string.IsNullOrWhiteSpace(x)) p.Add(x.Trim());
                // The order and separator differ from CompanyInfo.NationalAddressLine, which puts
                // the building number first and adds the postal code.
                return p.Count > 0 ? string.Join(" - ", p) : (Address ?? "");
            }
        }
        public int Id;
        public string Kind;     // 'C' or 'S'
        public string Code;
        public string NameAr;
        public string NameEn;
        public string Phone;
        public string Mobile;
        public string Email;
        public string Address;
        public string VatNo;
        public string CrNo;
        public string Notes;
        /// <summary>
        /// This is a plain int, so a party built without an account carries 0.
        /// </summary>
        public int AccountId;
        public bool IsActive = true;

        // --- البيانات الإضافية للعميل ---
        public decimal CreditLimit;   // الحد الائتماني للعميل
        public int PaymentDays;       // مدة السداد المسموح بها بالأيام
        public decimal DiscountPct;   // نسبة الخصم المسموح بها
        public int OverdueDays;       // الأيام التي تعتبر المستحقات متأخرة
        public bool IsTaxCustomer;    // هل هو عميل لديه ضريبة؟
        public int? SalesUserId;      // المستخدم المسؤول عن العميل (من جدول المستخدمين)
        public string Category = "";  // تصنيف العميل
        public int? SalesRepId;         // كود مندوب المبيعات المسؤول عن العميل
        public string SalesRep = "";    // اسم المندوب
        public string PartyType = "";   // lead/prospect/customer/potential_customer
        public string PriceBasis = "Sale"; // Sale | Cost
        public string Website = "";     // موقع العميل الإلكتروني

        /// <summary>
        /// Same result as Account.Name, written with the condition the other way round.
        /// </summary>
        public string Name(bool ar) { return ar ? NameAr : (string.IsNullOrEmpty(NameEn) ? NameAr : NameEn); }
    }

    public class Item
    {
        public int Id;
        public string Code;
        public string NameAr;
        public string NameEn;
        /// <summary>
        /// The "S" here means stock, as IsStock tests. It is a different code set from TaxCategory,
        /// whose default is also "S", meaning standard.
        /// </summary>
        public string ItemType = "S"; // 'S' stock
        public int? CategoryId;
        public int BaseUnitId;
        public string TaxCategory = TaxCat.Standard; // 'S'standard 'Z'zero 'E'exempt 'O'out of scope
        public decimal VatRate;
        public decimal SalePrice;
        public decimal MinSalePrice;
        public decimal LastPurchasePrice;
        public decimal AvgCost;
        public decimal MinQty;
        public decimal MaxQty;
        public decimal StdCost;
        public decimal Weight;
        public bool TrackExpiry;
        public bool IsAddon;
        public bool IsActive = true;
        public string ShelfLocation = "";
        public string Manufacturer = "";
        public string Origin = "";
        public string Warranty = "";
        public string Notes;
        // les promotions et les remises : الخصم a l'article et l'offre a quantite
        public decimal DiscountPct;   // الخصم (%) appliqué au prix de l'article
        public decimal OfferQty;      // العرض / Offre : le client recoit cette quantité offerte...
        public decimal OfferPrice;    // ...au prix de l'offre
        public System.DateTime? OfferFrom, OfferTo;  // la période de l'offre

        /// <summary>
        /// Starts as an empty list, so callers can add units without a null check.
        /// </summary>
        public System.Collections.Generic.List<ItemUnit> Units =
            new System.Collections.Generic.List<ItemUnit>();

        /// <summary>
        /// Uses LastPurchasePrice only when it is above zero; otherwise it uses StdCost. For
        /// example, LastPurchasePrice 0 and StdCost 8.50 give 8.50. A negative last price also
        /// falls back.
        /// </summary>
        public decimal PurchaseDefault
        {
            get { return LastPurchasePrice > 0 ? LastPurchasePrice : StdCost; }
        }
        /// <summary>
        /// Same rule on AvgCost: AvgCost 0 and StdCost 5 give 5, while AvgCost 4.2 gives 4.2.
        /// </summary>
        public decimal StockDefault { get { return AvgCost > 0 ? AvgCost : StdCost; } }

        /// <summary>
        /// Exact, case-sensitive compare: "s" or a null ItemType is not stock.
        /// </summary>
        public bool IsStock { get { return ItemType == "S"; } }

        public string Name(bool ar) { return ar ? NameAr : (string.IsNullOrEmpty(NameEn) ? NameAr : NameEn); }
    }

    /// <summary>
    /// A flat row carrying the item's identity, the unit and barcode it matched, its rank, prices
    /// and on-hand quantity. It repeats Item's default-price rules, so a caller gets the same
    /// fallbacks without loading an Item.
    /// </summary>
    public class ItemMatch
    {
        public int Id;
        public string Code;
        public string NameAr;
        public string NameEn;
        public string ItemType;
        public int BaseUnitId; public int Rank; public int? BarcodeUnitId;
        public string UnitName;
        public string MatchedBarcode;
        public decimal SalePrice;
        public decimal LastPurchasePrice;
        public decimal AvgCost;
        public decimal VatRate;
        public decimal OnHand;
        public decimal StdCost;
        /// <summary>
        /// Identical rule to Item.PurchaseDefault, and it must stay in step with it.
        /// </summary>
        public decimal PurchaseDefault
        {
            get { return LastPurchasePrice > 0 ? LastPurchasePrice : StdCost; }
        }
        public decimal StockDefault { get { return AvgCost > 0 ? AvgCost : StdCost; } }

        public string Name(bool ar)
        { return ar ? NameAr : (string.IsNullOrEmpty(NameEn) ? NameAr : NameEn); }
    }

    public class ItemUnit
    {
        public int Id;
        public int ItemId;
        public int UnitId;
        public string UnitName;
        /// <summary>
        /// Defaults to 1, so a unit row built without a factor counts one-to-one.
        /// </summary>
        public decimal Factor = 1;
        public string Barcode;
        public decimal SalePrice;
        public bool IsBase;
        /// <summary>Price list n (2..5). Level 1 is SalePrice, the row's own column.</summary>
        public decimal Price2, Price3, Price4, Price5;

        /// <summary>
        /// Levels 2 to 5 map to Price2 to Price5. Any other value, including 1, 0 or 6, returns
        /// SalePrice. For example, LevelPrice(3) gives Price3 and LevelPrice(9) gives SalePrice.
        /// </summary>
        public decimal LevelPrice(int level)
        {
            switch (level)
            {
                case 2: return Price2;
                case 3: return Price3;
                case 4: return Price4;
                case 5: return Price5;
                default: return SalePrice;
            }
        }
    }

    public class SimpleEntity
    {
        public int Id;
        public string Code;
        public string NameAr;
        public string NameEn;
        public string Kind;
        public string Address;     // branch address, printed on documents.
        public bool IsActive = true;
        public int? ParentId;
        public int AccountId;

        public string Name(bool ar) { return ar ? NameAr : (string.IsNullOrEmpty(NameEn) ? NameAr : NameEn); }

        /// <summary>
        /// Always shows the Arabic name whatever the language, and yields null when NameAr is null.
        /// </summary>
        public override string ToString() { return NameAr; }
    }
}
