/*
 * Adds pharmacy rules on top of items, stock and sales documents for one Session: drug cards in
 * PharmDrugs keyed by item id, a near-expiry window setting, and the exemption reason stored for
 * VAT category Z. The lookups (Search, Row, Alternatives, Drugs) share one SELECT joining Items to
 * PharmDrugs and map each record through MapRow. They then pass the page through Fill, which adds
 * on-hand, expired, near-expiry and undated quantities from the first warehouse. A sale runs Quote
 * to build and calculate an unsaved SI document, and Sell checks prescription needs, applies the
 * payment mode, saves and posts through DocumentService and stores the prescription, all in one
 * transaction. The reports reuse Drugs and Fill, or query posted invoices directly, and most
 * public members check permissions and the module before touching data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Pelralin.Core.Zatca;

namespace Pelralin.Core.EditionModules.Pharmacy
{
    // Pharmacy edition.  DrugCard is an edition child of the Item, keyed by ItemId, so nothing in the
    // shared catalogue changes.  Sales go through DocumentService.  The extra rules here are the
    // zero-rating reason (VATEX-SA-35) and the handling of prescription and controlled drugs.
    public sealed class PharmacyService
    {
        /// <summary>
        /// Setting key for the near-expiry window; WarnDays falls back to 90 when it is unset or
        /// unusable.
        /// </summary>
        public const string KeyWarnDays = "pharm.warnDays";
        public const string Vatex35 = "VATEX-SA-35";

        private readonly Session _s;
        public PharmacyService(Session s) { this._s = s; }
        private Db Db { get { return this._s.Db; } }
        /// <summary>
        /// Every access builds a fresh DocumentService tagged with Caller "pharmacy", so Quote's
        /// draft and Sell's SaveAndPost use separate instances on the same session.
        /// </summary>
        private DocumentService Docs { get { return new DocumentService(this._s) { Caller = "pharmacy" }; } }

        private void RequireModule() { ActivityService.Require(this.Db, "pharmacy"); }
        private void RequireUse() { this._s.Demand("pharm.use"); this.RequireModule(); }
        /// <summary>
        /// Either pharm.use or items.view is enough to read; only when the user has neither is
        /// Demand called, and the demand it reports is for pharm.use.
        /// </summary>
        private void RequireRead() { if (!this._s.Can("pharm.use") && !this._s.Can("items.view")) { this._s.Demand("pharm.use"); } this.RequireModule(); }

        // Days before expiry at which a batch counts as "near expiry" — a setting, not a constant.
        public int WarnDays
        {
            // A missing, non-numeric, zero or negative stored value gives 90: "45" yields 45, "0"
            // or "abc" yields 90. The 730-day ceiling is enforced only by SaveWarnDays, not here.
            get { int d; int v = int.TryParse(CompanyService.GetSetting(this.Db, KeyWarnDays, "90"), out d) && d > 0 ? d : 90; return v; }
        }
        public void SaveWarnDays(int days)
        {
            _s.Demand("settings.edit");
            this.RequireModule();
            // Accepts 1 to 730 days; anything else is rejected before any write.
            if (days < 1 || days > 730) { throw new BusinessException(L.T("err.pharmWarnDays")); }
            // The setting and its audit entry commit together or not at all.
            this.Db.InTransaction(delegate
            {
                CompanyService.SetSetting(this.Db, KeyWarnDays, days.ToString(CultureInfo.InvariantCulture));
                new AuditService(this.Db).Log(this._s.User, "update", "PharmSettings", 0, "warnDays=" + days);
            });
        }

        // The zero-rating reason is read from and written to the shared key for category Z.
        public string CurrentZeroReason { get { return CompanyService.GetSetting(this.Db, ZatcaVatex.SettingKey("Z"), ""); } }
        /// <summary>
        /// Exact string comparison, so an empty default or any other reason code gives false.
        /// </summary>
        public bool ZeroReasonIsMedicines { get { return CompanyService.GetSetting(this.Db, ZatcaVatex.SettingKey("Z"), "") == Vatex35; } }
        public void SetZeroReasonMedicines()
        {
            // Overwrites whatever reason is stored under the shared Z key, which every edition
            // reads.
            this._s.Demand("settings.edit");
            this.RequireModule();
            this.Db.InTransaction(delegate
            {
                CompanyService.SetSetting(this.Db, ZatcaVatex.SettingKey("Z"), Vatex35);
                new AuditService(this.Db).Log(this._s.User, "update", "Setting", 0, ZatcaVatex.SettingKey("Z") + "=" + Vatex35);
            });
        }

        public DrugCard Get(int itemId)
        {
            // Throws when the item itself is missing, but returns null when the item exists
            // without a drug card.
            this.RequireRead();
            var it = new ItemService(this._s).Get(itemId);
            if (it == null) { throw new BusinessException(L.T("err.notFound")); }
            // ItemId is taken from the argument rather than the record.
            var cards = this.Db.Query<DrugCard>("SELECT * FROM PharmDrugs WHERE ItemId=?", delegate(System.Data.IDataRecord r)
            {
                return new DrugCard
                {
                    ItemId = itemId,
                    ScientificName = Db.S(r, "ScientificName"),
                    Strength = Db.S(r, "Strength"),
                    DosageForm = Db.S(r, "DosageForm"),
                    Manufacturer = Db.S(r, "Manufacturer"),
                    RegNo = Db.S(r, "RegNo"),
                    Shelf = Db.S(r, "Shelf"),
                    RxOnly = Db.B(r, "RxOnly"),
                    Controlled = Db.B(r, "IsControlled"),
                    Refrigerated = Db.B(r, "Refrigerated")
                };
            }, itemId);
            var card = cards.Count > 0 ? cards[0] : null;
            // ZeroRated is not a PharmDrugs column; it is derived from the item's current tax
            // category.
            if (card != null) { card.ZeroRated = it.TaxCategory == "Z"; }
            return card;
        }
        public void SaveDrug(DrugCard c)
        {
            this._s.Demand("items.edit");
            this.RequireModule();
            if (string.IsNullOrWhiteSpace(c.ScientificName))
            {
                throw new BusinessException(L.T("err.required", L.T("lbl.pharmScientific")));
            }
            var items = new ItemService(this._s);
            var it = items.Get(c.ItemId);
            if (it == null) { throw new BusinessException(L.T("err.notFound")); }
            // Only stock items (ItemType "S") can carry a drug card, since expiry tracking needs
            // lots.
            if (it.ItemType != "S") { throw new BusinessException(L.T("err.pharmDrugStock")); }
            // A controlled drug is always Rx; the flag only makes that explicit.
            if (c.Controlled) { c.RxOnly = true; }
            this.Db.InTransaction(delegate
            {
                // Zero-rated goes to Z; not zero-rated but currently Z goes back to S; any other
                // category is left as it is. For example, unticking ZeroRated on a Z item gives S,
                // while an item already in S stays S.
                var newCat = c.ZeroRated ? "Z" : it.TaxCategory == "Z" ? "S" : it.TaxCategory;
                // The item is rewritten only when expiry tracking must be switched on or its
                // category changes; otherwise just the card is saved.
                if (!it.TrackExpiry || newCat != it.TaxCategory)
                {
                    it.TrackExpiry = true;    // a pharmacy is by lot and expiry, no switch involved
                    if (newCat != it.TaxCategory)
                    {
                        // With VAT-inclusive prices, moving a drug between zero and standard rating rescales
                        // its prices by the ratio of the two rates.
                        decimal oldRate = it.TaxCategory == "S" ? it.VatRate : 0, newRate = newCat == "S" ? _s.Company.VatRate : 0;
                        it.TaxCategory = newCat;
                        it.VatRate = newRate;  // never keep a stale rate
                        if (_s.Company.PricesIncludeVat && oldRate != newRate)
                        {
                            // On a VAT-inclusive till the stored price is net and the shown price
                            // adds VAT, so this factor keeps the customer price unchanged. With a
                            // 15% rate, moving from zero to standard gives f = 100/115: stored
                            // 11.50 becomes 10.0000, which shows as 11.50 again.
                            var f = (100 + oldRate) / (100 + newRate);
                            // Rounds to four decimals, away from zero on a midpoint, so repeated
                            // switches drift as little as possible.
                            Func<decimal, decimal> rp = delegate(decimal v) { return Math.Round(v * f, 4, MidpointRounding.AwayFromZero); };
                            it.SalePrice = rp(it.SalePrice); it.MinSalePrice = rp(it.MinSalePrice);
                            // Every unit and every price level is rescaled with the same factor,
                            // so the levels stay in proportion.
                            foreach (var u in it.Units) { u.SalePrice = rp(u.SalePrice); u.Price2 = rp(u.Price2); u.Price3 = rp(u.Price3); u.Price4 = rp(u.Price4); u.Price5 = rp(u.Price5); }
                        }
                    }
                    items.Save(it);
                }
                // Each text field is trimmed and cut to its column length through T.
                var row = new Row()
                    .Set("ItemId", c.ItemId)
                    .Set("ScientificName", T(c.ScientificName, 120))
                    .Set("Strength", T(c.Strength, 40))
                    .Set("DosageForm", T(c.DosageForm, 40))
                    .Set("Manufacturer", T(c.Manufacturer, 80))
                    .Set("RegNo", T(c.RegNo, 40))
                    .Set("Shelf", T(c.Shelf, 30))
                    .Set("RxOnly", c.RxOnly)
                    .Set("IsControlled", c.Controlled)
                    .Set("Refrigerated", c.Refrigerated);
                // Insert or update by ItemId, so a card is created on its first save and replaced
                // afterwards.
                bool exists = this.Db.ScalarInt("SELECT COUNT(*) FROM PharmDrugs WHERE ItemId=?", c.ItemId) > 0;
                if (!exists) { this.Db.Insert("PharmDrugs", row); }
                else { this.Db.Update("PharmDrugs", row, "ItemId=?", c.ItemId); }
                // The audit text records the code, scientific name, Rx and CD markers and the
                // resulting category.
                new AuditService(this.Db).Log(this._s.User, "save", "DrugCard", c.ItemId, it.Code + " " + c.ScientificName + (c.RxOnly ? " Rx" : "") + (c.Controlled ? " CD" : "") + " " + newCat);
            });
        }
        /// <summary>
        /// Null becomes empty, the text is trimmed, then cut to max characters; for example "
        /// abcdef " with max 3 gives "abc".
        /// </summary>
        private static string T(string s, int max)
        {
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // ---------------------------------------------------------------- lookup / availability
        private int Warehouse()
        {
            // The pharmacy sells from the first warehouse.
            var list = new MasterService(this._s).Warehouses();
            // With no warehouse at all, every lookup that needs stock fails with not-found.
            if (list.Count == 0) { throw new BusinessException(L.T("err.notFound")); }
            return list[0].Id;
        }
        // One pass fills stock and its lots for a page of drugs.
        private void Fill(List<DrugRow> rows, int wh)
        {
            // Items without expiry tracking take a plain StockMoves balance; tracked items take
            // their lots from PharmStock.Of.
            var plain = rows.Where(d => !d.TrackExpiry).Select(d => d.ItemId).Distinct().ToList();
            // One lot pass for the page (PharmStock.Of).
            var lotsByItem = PharmStock.Of(this.Db, rows.Where(d => d.TrackExpiry).Select(d => d.ItemId).ToList(), wh);
            // The ids are numeric and formatted with the invariant culture; an empty list skips
            // the query, so no empty IN () is ever sent.
            var simple = plain.Count == 0 ? new Dictionary<int, decimal>()
                : this.Db.Query("SELECT ItemId, SUM(QtyIn-QtyOut) AS Q FROM StockMoves WHERE WarehouseId=? AND ItemId IN (" + string.Join(",", plain.Select(delegate(int i) { return i.ToString(CultureInfo.InvariantCulture); }).ToArray()) + ") GROUP BY ItemId", delegate(System.Data.IDataRecord r)
                {
                    return new { I = Db.I(r, "ItemId"), Q = Db.D(r, "Q") };
                }, wh).ToDictionary(x => x.I, x => x.Q);
            var today = DateTime.Today;
            int warn = this.WarnDays;
            foreach (var d in rows)
            {
                // Counters are reset first, so filling the same rows twice does not add Soon
                // quantities twice.
                d.Expired = d.Soon = d.Unknown = 0;
                d.NearestExpiry = null;
                ExpiryStock ls;
                // A tracked item with no lots entry also lands here, and because simple holds only
                // untracked items, its on-hand comes out as 0.
                if (!d.TrackExpiry || !lotsByItem.TryGetValue(d.ItemId, out ls))
                {
                    decimal q; simple.TryGetValue(d.ItemId, out q);
                    // OnHand keeps a negative balance while Valid is clamped to zero: a balance of
                    // -3 shows OnHand -3 and Valid 0.
                    d.OnHand = q; d.Valid = Math.Max(0, q);
                    continue;
                }
                d.OnHand = ls.OnHand;
                d.Expired = ls.ExpiredAt(today);
                d.Unknown = ls.Unknown;
                d.Valid = ls.ValidAt(today);
                // Only dated lots expiring today or later are considered; undated and already
                // expired lots are counted by the ExpiryStock totals above instead.
                foreach (var b in ls.Batches.Where(delegate(KeyValuePair<DateTime?, decimal> x) { return x.Key != null && x.Key.Value >= today; }))
                {  // NearestExpiry is the earliest lot that can still be dispensed
                    if (!d.NearestExpiry.HasValue || b.Key.Value < d.NearestExpiry.Value) { d.NearestExpiry = b.Key.Value; }
                    // The window is inclusive and measured from today's midnight: with 90 warn
                    // days, a lot expiring in 90 days counts as soon, one in 91 does not.
                    if ((b.Key.Value - today).TotalDays <= warn) { d.Soon += b.Value; }
                }
            }
        }
        // The shown price follows the lane: on a VAT-inclusive till the stored price with VAT added, as the
        // sale charges it; on a net till the stored price.
        private DrugRow MapRow(System.Data.IDataRecord r)
        {
            // For example, a stored 10.00 at a 15% rate shows 11.50 on a VAT-inclusive till and
            // 10.00 on a net one. The name falls back to Arabic when the English name is empty.
            var grossLane = _s.Company.PricesIncludeVat;
            var stored = Db.D(r, "SalePrice"); var vat = Db.D(r, "VatRate");
            return new DrugRow
            {
                ItemId = Db.I(r, "Id"),
                Code = Db.S(r, "Code"),
                Name = L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn"),
                Scientific = Db.S(r, "ScientificName"),
                Strength = Db.S(r, "Strength"),
                Form = Db.S(r, "DosageForm"),
                Shelf = Db.S(r, "Shelf"),
                TaxCategory = Db.S(r, "TaxCategory"),
                IsDrug = Db.NI(r, "DrugId").HasValue,
                RxOnly = Db.B(r, "RxOnly"),
                Controlled = Db.B(r, "IsControlled"),
                Refrigerated = Db.B(r, "Refrigerated"),
                TrackExpiry = Db.B(r, "TrackExpiry"),
                Price = grossLane ? Money.R2(stored * (100 + vat) / 100) : Money.R2(stored)
            };
        }
        /// <summary>
        /// The text begins with the word SELECT, so callers use Substring(6) to splice a TOP clause
        /// right after it.
        /// </summary>
        private const string RowSelect = "SELECT i.Id, i.Code, i.NameAr, i.NameEn, i.SalePrice, i.VatRate, i.TaxCategory, i.TrackExpiry, p.ScientificName, p.Strength, p.DosageForm, p.Shelf, p.RxOnly, p.IsControlled, p.Refrigerated, p.ItemId AS DrugId FROM Items i LEFT JOIN PharmDrugs p ON p.ItemId=i.Id";

        // Code or barcode first; otherwise name, code or scientific name, word by word.
        public List<DrugRow> Search(string text, int max = 60)
        {
            this.RequireUse();
            text = (text ?? "").Trim();
            // The warehouse is resolved before the empty-text check, so a company without
            // warehouses fails even on a blank search.
            int wh = this.Warehouse();
            var list = new List<DrugRow>();
            if (text == "") { return list; }
            ItemUnit u;
            // An exact code or barcode hit on an active item returns just that item; an inactive
            // hit falls through to the text search, which excludes inactive items.
            var it = new ItemService(this._s).FindByCodeOrBarcode(text, out u);
            if (it != null && it.IsActive)
            {
                list.AddRange(this.Db.Query<DrugRow>(RowSelect + " WHERE i.Id=?", this.MapRow, it.Id));
            }
            else
            {
                var where = new List<string> { "i.IsActive=True" };
                var args = new List<object>();
                // At most five tokens are used and each must match one of four columns, so "amox
                // 500" needs both words somewhere in the name, code or scientific name. Four
                // arguments are added per token, in placeholder order.
                var tokens = TextSearch.Normalize(text).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var tok in tokens.Take(5))
                {
                    var p = "%" + TextSearch.LikePattern(tok) + "%";
                    where.Add("(i.NameAr LIKE ? OR i.NameEn LIKE ? OR i.Code LIKE ? OR p.ScientificName LIKE ?)");
                    for (int n = 0; n < 4; n++) { args.Add(p); }
                }
                // The row limit is clamped between 1 and 300.
                list.AddRange(this.Db.Query<DrugRow>(
                    "SELECT TOP " + Math.Max(1, Math.Min(max, 300)) + RowSelect.Substring(6)
                    + " WHERE " + string.Join(" AND ", where.ToArray()) + " ORDER BY i.NameAr",
                    this.MapRow, args.ToArray()));
            }
            this.Fill(list, wh);
            return list;
        }
        public DrugRow Row(int itemId)
        {
            this.RequireRead();
            // No active filter, so a deactivated item can still be opened by id.
            var list = this.Db.Query<DrugRow>(RowSelect + " WHERE i.Id=?", this.MapRow, itemId);
            if (list.Count == 0) { throw new BusinessException(L.T("err.notFound")); }
            this.Fill(list, this.Warehouse());
            return list[0];
        }
        // Other active drugs with the same scientific name, plus the items marked as alternatives.
        public List<DrugRow> Alternatives(int itemId)
        {
            this.RequireRead();
            // A missing card or a null scientific name both give an empty name, which skips the
            // name match.
            var sci = (Convert.ToString(this.Db.Scalar("SELECT ScientificName FROM PharmDrugs WHERE ItemId=?", itemId)) ?? "").Trim();
            // Items without a card have a null ScientificName, so only other drug cards match
            // here.
            var list = sci == "" ? new List<DrugRow>() : this.Db.Query<DrugRow>(RowSelect + " WHERE i.IsActive=True AND i.Id<>? AND p.ScientificName=?", this.MapRow, itemId, sci);
            // Items linked as alternatives are added one at a time, skipping the item itself and
            // anything already listed; inactive links return no row.
            foreach (var id in new ItemAlternativeService(this._s).Ids(itemId))
            { if (id != itemId && !list.Any(delegate(DrugRow x) { return x.ItemId == id; })) { list.AddRange(this.Db.Query<DrugRow>(RowSelect + " WHERE i.IsActive=True AND i.Id=?", this.MapRow, id)); } }
            if (list.Count == 0) { return list; }
            this.Fill(list, this.Warehouse());
            // In stock first, then by strength, then by price.
            return list.OrderByDescending(delegate(DrugRow d) { return d.Valid > 0; }).ThenBy(delegate(DrugRow d) { return d.Strength; }).ThenBy(delegate(DrugRow d) { return d.Price; }).ToList();
        }

        // ---------------------------------------------------------------- sale
        // The unsaved invoice for the lines on the counter, calculated as a saved one would be.
        public Document Quote(PharmSale x)
        {
            this.RequireUse();
            if (x.Lines == null || x.Lines.Count == 0) { throw new BusinessException(L.T("err.pharmNoLines")); }
            // A new unsaved draft; nothing is written until Sell saves it.
            var d = this.Docs.NewDraft("SI");
            var items = new ItemService(this._s);
            var basis = this._s.SaleBasisFor(null);   // no customer on the counter
            int n = 0;
            foreach (var l in x.Lines)
            {
                // Quantities must be positive and at most 100000.
                n++;
                // n is the 1-based line number, passed into the message so the till can point at
                // the bad line.
                if (l.Qty <= 0 || l.Qty > 100000) { throw new BusinessException(L.T("err.qtyPositive", n)); }
                var it = items.Get(l.ItemId);
                if (it == null || !it.IsActive) { throw new BusinessException(L.T("err.notFound")); }
                // Unit choice: the requested unit if the item has it, otherwise the base unit,
                // otherwise the first unit. With no units at all, the item's SalePrice is used
                // with factor 1.
                var u = (l.UnitId == null ? null : it.Units.FirstOrDefault(delegate(ItemUnit z) { return z.UnitId == l.UnitId.Value; }))
                    ?? it.Units.FirstOrDefault(delegate(ItemUnit z) { return z.IsBase; })
                    ?? it.Units.FirstOrDefault();
                var price = u == null ? it.SalePrice : PriceService.SalePrice(it, u, basis);
                var dl = new DocLine { ItemId = it.Id, UnitId = u == null ? (int?)null : u.UnitId, Factor = u == null ? 1 : u.Factor, Qty = l.Qty };
                dl.VatRate = it.VatRate; dl.TaxCategory = it.TaxCategory;
                // On a VAT-inclusive document the line is priced gross, rounded to two decimals:
                // 10.00 at 15% gives 11.50; otherwise the net price is used.
                if (d.PricesIncVat) { dl.GrossPrice = Money.R2(price * (100 + it.VatRate) / 100); }
                else { dl.UnitPrice = price; }
                d.Lines.Add(dl);
            }
            // Calculate fills the line and document totals that Sell compares with ExpectedTotal.
            DocumentService.Calculate(d);
            return d;
        }

        // Any drug on the lines marked Rx or controlled asks for the prescription fields.
        public bool NeedsPrescription(IEnumerable<int> itemIds)
        {
            // Duplicates are removed and an empty list answers false without querying; no
            // permission is checked here.
            var ids = itemIds.Distinct().ToList();
            if (ids.Count == 0) { return false; }
            return this.Db.ScalarInt("SELECT COUNT(*) FROM PharmDrugs WHERE (RxOnly=True OR IsControlled=True) AND ItemId IN (" + string.Join(",", ids.Select(delegate(int i) { return i.ToString(CultureInfo.InvariantCulture); }).ToArray()) + ")") > 0;
        }

        // The whole sale in one transaction: quote, payment, save and post, and the prescription with it.
        public int Sell(PharmSale x)
        {
            this.RequireUse();
            this._s.Demand(Perm.DocCreate("SI"));
            if (x == null || x.Lines == null || x.Lines.Count == 0) { throw new BusinessException(L.T("err.pharmNoLines")); }
            // Credit ("R") is refused because the counter sale has no customer.
            if (x.PayMode == "R") { throw new BusinessException(L.T("err.pharmNoCredit")); }
            bool rx = this.NeedsPrescription(x.Lines.Select(delegate(PharmLine l) { return l.ItemId; }));
            if (rx)
            {
                this._s.Demand("pharm.rx");
                // Rx number, doctor and patient are all required; the date is optional but may not
                // be later than today.
                if (x.Rx == null || string.IsNullOrWhiteSpace(x.Rx.RxNo) || string.IsNullOrWhiteSpace(x.Rx.Doctor) || string.IsNullOrWhiteSpace(x.Rx.Patient))
                {
                    throw new BusinessException(L.T("err.pharmRxRequired"));
                }
                if (x.Rx.RxDate != null && x.Rx.RxDate.Value.Date > DateTime.Today) { throw new BusinessException(L.T("err.pharmRxFuture")); }
            }
            return this.Db.InTransaction(delegate
            {
                // The quote is rebuilt inside the transaction, so prices are read at the moment of
                // saving. If the till sent an expected total and it differs, the whole sale is
                // rolled back.
                var d = this.Quote(x);
                if (x.ExpectedTotal != null && d.Total != x.ExpectedTotal.Value)
                { throw new BusinessException(L.T("err.orderChanged", Money.F(d.Total))); }
                this.ApplyPayment(d, x.PayMode, x.CashBankId, x.Parts);
                // The reference is set only when a prescription was required.
                if (rx) { d.Reference = "Rx " + T(x.Rx.RxNo, 30); }
                int id = this.Docs.SaveAndPost(d);
                // A prescription row is stored whenever an Rx number was entered, even if no line
                // needed one, and is linked by the new document id.
                if (x.Rx != null && !string.IsNullOrWhiteSpace(x.Rx.RxNo))
                {
                    this.Db.Insert("PharmPrescriptions", new Row()
                        .Set("DocumentId", id)
                        .Set("RxNo", T(x.Rx.RxNo, 40))
                        .Set("RxDate", Db.N(x.Rx.RxDate))
                        .Set("DoctorName", T(x.Rx.Doctor, 80))
                        .Set("Facility", T(x.Rx.Facility, 80))
                        .Set("PatientName", T(x.Rx.Patient, 80))
                        .Set("PatientPhone", T(x.Rx.PatientPhone, 30))
                        .Set("RxNotes", T(x.Rx.Notes, 200))
                        .Set("CreatedAt", DateTime.Now)
                        .Set("CreatedBy", this._s.User.Id));
                }
                return id;
            });
        }
        /// <summary>
        /// Mixed mode needs at least two parts and copies them; the document's own box is taken
        /// from the first part.
        /// </summary>
        private void ApplyPayment(Document d, string payMode, int? cashBankId, IList<DocPayment> parts)
        {
            if (payMode == "M")
            {
                if (parts == null || parts.Count < 2) { throw new BusinessException(L.T("err.mixedParts")); }
                // Only the mode, box and amount of each part are taken over.
                d.PayMode = "M";
                d.Payments = parts.Select(delegate(DocPayment p) { return new DocPayment { PayMode = p.PayMode, CashBankId = p.CashBankId, Amount = p.Amount }; }).ToList();
                d.CashBankId = d.Payments[0].CashBankId;
                return;
            }
            // Apart from mixed mode, only cash ("C") and card ("K") are accepted.
            if (payMode != "C" && payMode != "K") { throw new BusinessException(L.T("err.pharmPayMode")); }
            if (cashBankId == null) { throw new BusinessException(L.T("err.payBox")); }
            // Cash goes into a cash box, card into a bank.
            var kind = Convert.ToString(this.Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", cashBankId.Value));
            if (payMode == "C" && kind != "C") { throw new BusinessException(L.T("err.payBoxKind")); }
            if (payMode == "K" && kind != "B") { throw new BusinessException(L.T("err.payBoxKind")); }
            // A single-mode sale carries no payment parts, only the mode and the box.
            d.Payments = new List<DocPayment>();
            d.PayMode = payMode;
            d.CashBankId = cashBankId;
        }

        /// <summary>
        /// Returns null when the invoice has no stored prescription.
        /// </summary>
        public Prescription PrescriptionOf(int documentId)
        {
            this._s.Demand("pharm.rx");
            this.RequireModule();
            var l = this.Db.Query<Prescription>("SELECT * FROM PharmPrescriptions WHERE DocumentId=?", delegate(System.Data.IDataRecord r)
            {
                return new Prescription
                {
                    RxNo = Db.S(r, "RxNo"),
                    RxDate = Db.NT(r, "RxDate"),
                    Doctor = Db.S(r, "DoctorName"),
                    Facility = Db.S(r, "Facility"),
                    Patient = Db.S(r, "PatientName"),
                    PatientPhone = Db.S(r, "PatientPhone"),
                    Notes = Db.S(r, "RxNotes")
                };
            }, documentId);
            return l.Count == 0 ? null : l[0];
        }

        // The catalogue of drugs: the drug fields beside the stock, one row per item.  Cards only, or every
        // stocked item (drug fields unset) for creating new cards.
        public List<DrugRow> Drugs(bool cardsOnly)
        {
            this.RequireRead();
            // Up to 2000 active stock items ordered by code; cardsOnly keeps only rows whose card
            // join matched.
            var list = this.Db.Query<DrugRow>("SELECT TOP 2000" + RowSelect.Substring(6) + " WHERE i.IsActive=True AND i.ItemType='S'" + (cardsOnly ? " AND p.ItemId IS NOT NULL" : "") + " ORDER BY i.Code", MapRow);
            this.Fill(list, this.Warehouse());
            return list;
        }

        // ---------------------------------------------------------------- reports
        private void RequireReports() { this._s.Demand("reports.view"); this.RequireModule(); }
        /// <summary>
        /// Dates are formatted as yyyy-MM-dd with the invariant culture, whatever the UI language.
        /// </summary>
        private static string Period(DateTime from, DateTime to) { return L.T("lbl.period", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        public ReportResult RxRegister(DateTime from, DateTime to, bool controlledOnly)
        {
            this.RequireReports();
            this._s.Demand("pharm.rx");
            var r = new ReportResult { Title = L.T(controlledOnly ? "rpt.pharmControlled" : "rpt.pharmRx"), Subtitle = Period(from, to), Landscape = true };
            r.Col(L.T("col.date"), ColKind.Text, 1).Col(L.T("col.pharmInvoice"), ColKind.Int, 0.7f)
             .Col(L.T("col.pharmDrug"), ColKind.Text, 2).Col(L.T("col.qty"), ColKind.Qty, 0.6f)
             .Col(L.T("col.pharmRxNo"), ColKind.Text, 1).Col(L.T("col.pharmDoctor"), ColKind.Text, 1.4f)
             .Col(L.T("col.pharmPatient"), ColKind.Text, 1.4f).Col(L.T("col.phone"), ColKind.Text, 1);
            // One row per invoice line of an Rx or controlled drug on SI documents in status "P"
            // within the date range. Qty times Factor gives base units: 2 boxes of factor 10
            // report 20. The LEFT JOIN keeps invoices without a stored prescription, with blank
            // fields.
            var rows = this.Db.Query(
                "SELECT d.Id, d.DocDate, d.DocNo, l.Qty, l.Factor, i.NameAr, i.NameEn, p.IsControlled, x.RxNo, x.DoctorName, x.PatientName, x.PatientPhone FROM (((Documents d INNER JOIN DocLines l ON l.DocumentId=d.Id) INNER JOIN Items i ON i.Id=l.ItemId) INNER JOIN PharmDrugs p ON p.ItemId=l.ItemId) LEFT JOIN PharmPrescriptions x ON x.DocumentId=d.Id WHERE d.DocType='SI' AND d.Status=? AND d.DocDate>=? AND d.DocDate<=? AND (p.RxOnly=True OR p.IsControlled=True) ORDER BY d.DocDate, d.DocNo",
                delegate(System.Data.IDataRecord x)
                {
                    return new
                    {
                        Id = Db.I(x, "Id"),
                        D = Db.T(x, "DocDate"),
                        No = Db.I(x, "DocNo"),
                        Q = Db.D(x, "Qty") * Db.D(x, "Factor"),
                        N = L.Arabic || Db.S(x, "NameEn") == "" ? Db.S(x, "NameAr") : Db.S(x, "NameEn"),
                        C = Db.B(x, "IsControlled"),
                        Rx = Db.S(x, "RxNo"),
                        Dr = Db.S(x, "DoctorName"),
                        Pt = Db.S(x, "PatientName"),
                        Ph = Db.S(x, "PatientPhone")
                    };
                }, "P", from.Date, to.Date);
            // The controlled-only filter is applied in memory, after the query.
            foreach (var x in rows.Where(z => !controlledOnly || z.C))
            {
                r.Add(x.Id, x.D.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), x.No, x.N, x.Q, x.Rx, x.Dr, x.Pt, x.Ph);
            }
            // Only the quantity column is totalled, over the same filtered rows as the body.
            r.Totals = new object[] { L.T("lbl.total"), null, null, rows.Where(z => !controlledOnly || z.C).Sum(z => z.Q), null, null, null, null };
            return r;
        }
        // Drugs needing attention: nothing valid on hand, expired, near expiry, or expiry not recorded —
        // each with the count of alternatives in stock.
        public ReportResult Attention()
        {
            this.RequireReports();
            var r = new ReportResult
            {
                Title = L.T("rpt.pharmAttention"),
                Subtitle = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " — " + L.T("lbl.pharmWarnDaysOf", this.WarnDays),
                Landscape = true
            };
            r.Col(L.T("col.code"), ColKind.Text, 0.8f).Col(L.T("col.pharmDrug"), ColKind.Text, 2)
             .Col(L.T("lbl.pharmScientific"), ColKind.Text, 1.6f).Col(L.T("col.pharmValid"), ColKind.Qty, 0.8f)
             .Col(L.T("col.pharmExpired"), ColKind.Qty, 0.8f).Col(L.T("col.pharmSoon"), ColKind.Qty, 0.8f)
             .Col(L.T("col.pharmUnknown"), ColKind.Qty, 0.8f).Col(L.T("col.pharmNearest"), ColKind.Text, 1)
             .Col(L.T("col.pharmAlternatives"), ColKind.Int, 0.8f);
            // Reuses Drugs(true), so the report sees the same 2000-row cap and first-warehouse
            // stock.
            var cards = this.Drugs(true);
            // A drug is listed when it has no valid stock, or has any expired, near-expiry or
            // undated quantity.
            foreach (var d in cards.Where(delegate(DrugRow x) { return x.Valid <= 0 || x.Expired > 0 || x.Soon > 0 || x.Unknown > 0; }))
            {
                // Alternatives here are other cards with valid stock and the same trimmed
                // scientific name, compared case-insensitively; linked alternatives used by
                // Alternatives are not counted.
                int alt = cards.Count(delegate(DrugRow a) { return a.ItemId != d.ItemId && a.Valid > 0 && string.Equals(a.Scientific.Trim(), d.Scientific.Trim(), StringComparison.OrdinalIgnoreCase); });
                r.Add(RowLink.ToItem(d.ItemId), d.Code, d.Name, d.Scientific, d.Valid, d.Expired, d.Soon, d.Unknown, d.NearestExpiry == null ? "" : d.NearestExpiry.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), alt);
            }
            return r;
        }
    }
}
