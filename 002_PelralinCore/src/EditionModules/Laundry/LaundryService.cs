/*
 * Runs a laundry counter on top of the general document engine. It keeps a catalogue of services
 * and of per-garment prices. Intake prices the lines as an "SI" invoice, posts it and records an
 * order with a ticket number and its lines. Later steps move the status, take payments through
 * "RV" receipts allocated to that invoice, and end in delivery or in cancellation by credit note.
 * Writes run inside Db.InTransaction, and order changes begin with Lock, which re-reads the order
 * with balances derived from allocations and linked documents. Quote serves both the preview and
 * Receive, so both price lines the same way, and Board, Counts, History and three reports read the
 * same tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Laundry
{
    public sealed class LaundryService
    {
        /// <summary>
        /// Setting keys kept through CompanyService. Values are written and parsed with the
        /// invariant culture, and laundry.lastTicket holds the last issued ticket number as text.
        /// </summary>
        public const string KeyExpressPct = "laundry.expressPct";
        public const string KeyPromiseHours = "laundry.promiseHours";
        public const string KeyExpressHours = "laundry.expressHours";
        public const string KeyLastTicket = "laundry.lastTicket";

        /// <summary>
        /// Joins each order to its invoice for DocNo, Total and PayMode. Board cuts off the first
        /// six characters to insert a TOP clause, so this text must keep starting with "SELECT".
        /// </summary>
        const string Select =
            "SELECT o.*, d.DocNo, d.Total, d.PayMode"
            + " FROM LaundryOrders o INNER JOIN Documents d ON d.Id=o.DocumentId";

        readonly Session _s;
        Db Db { get { return _s.Db; } }

        public LaundryService(Session s) { _s = s; }

        DocumentService Docs
        {
            // A fresh DocumentService tagged with Caller "laundry" is built on every access, so no
            // state carries from one use to the next.
            get { return new DocumentService(_s) { Caller = "laundry" }; }
        }

        void RequireModule() { ActivityService.Require(Db, "laundry"); }
        void RequireUse() { _s.Demand("laundry.use"); RequireModule(); }
        /// <summary>
        /// Reading passes with either laundry.use or masters.view. With neither, the laundry.use
        /// demand is made, and the module check runs in every case.
        /// </summary>
        void RequireRead()
        {
            if (!_s.Can("laundry.use") && !_s.Can("masters.view")) _s.Demand("laundry.use");
            RequireModule();
        }

        /// <summary>
        /// Defaults apply when a setting is absent or not a number: a 50 % surcharge, 24 normal
        /// hours and 4 express hours. The hour values are truncated to int, so a stored "4.9" gives
        /// 4.
        /// </summary>
        public decimal ExpressPct { get { return Dec(KeyExpressPct, 50m); } }
        public int PromiseHours { get { return (int)Dec(KeyPromiseHours, 24); } }
        public int ExpressHours { get { return (int)Dec(KeyExpressHours, 4); } }

        decimal Dec(string key, decimal def)
        {
            decimal v;
            // Uses NumberStyles.Number with the invariant culture, matching how SaveSettings
            // writes the values.
            return decimal.TryParse(CompanyService.GetSetting(Db, key, ""), NumberStyles.Number,
                CultureInfo.InvariantCulture, out v) ? v : def;
        }

        public void SaveSettings(decimal expressPct, int promiseHours, int expressHours)
        {
            _s.Demand("settings.edit"); RequireModule();
            // Allowed ranges are a surcharge of 0 to 300 %, a normal promise of 1 to 1440 hours,
            // and an express promise from 1 hour up to the normal one. For example, 24 normal
            // hours with 30 express hours is rejected.
            if (expressPct < 0 || expressPct > 300)
                throw new BusinessException(L.T("err.laundryExpressPct"));
            if (promiseHours < 1 || promiseHours > 1440 || expressHours < 1 || expressHours > promiseHours)
                throw new BusinessException(L.T("err.laundryHours"));
            // The three settings and the audit entry are written together in one transaction.
            Db.InTransaction(delegate
            {
                CompanyService.SetSetting(Db, KeyExpressPct,
                    expressPct.ToString(CultureInfo.InvariantCulture));
                CompanyService.SetSetting(Db, KeyPromiseHours,
                    promiseHours.ToString(CultureInfo.InvariantCulture));
                CompanyService.SetSetting(Db, KeyExpressHours,
                    expressHours.ToString(CultureInfo.InvariantCulture));
                new AuditService(Db).Log(_s.User, "update", "LaundrySettings", 0,
                    expressPct + "% / " + promiseHours + "h / " + expressHours + "h");
            });
        }

        public DateTime DefaultPromise(bool express)
        {
            // Reads the configured hours at call time, so a settings change affects only promises
            // computed after it.
            return DateTime.Now.AddHours(express ? ExpressHours : PromiseHours);
        }

        // ---------- الكتالوج ----------

        public List<LaundryServiceDef> Services(bool activeOnly = true)
        {
            RequireRead();
            // Ordered by SortNo and then Id, which gives a stable display order when sort numbers
            // repeat.
            return Db.Query<LaundryServiceDef>(
                "SELECT * FROM LaundryServices" + (activeOnly ? " WHERE IsActive=True" : "")
                + " ORDER BY SortNo, Id",
                delegate(IDataRecord r)
                {
                    return new LaundryServiceDef
                    {
                        Id = Db.I(r, "Id"), NameAr = Db.S(r, "NameAr"), NameEn = Db.S(r, "NameEn"),
                        SortNo = Db.I(r, "SortNo"), IsActive = Db.B(r, "IsActive")
                    };
                });
        }

        public int SaveService(LaundryServiceDef d)
        {
            _s.Demand("masters.edit"); RequireModule();
            // Only the Arabic name is required. It must be unique after trimming, and Id<>? leaves
            // the service itself out of the count, while a new service with Id 0 is checked
            // against all rows.
            if (string.IsNullOrWhiteSpace(d.NameAr))
                throw new BusinessException(L.T("err.required", L.T("lbl.nameAr")));
            if (Db.ScalarInt("SELECT COUNT(*) FROM LaundryServices WHERE NameAr=? AND Id<>?",
                d.NameAr.Trim(), d.Id) > 0)
                throw new BusinessException(L.T("err.laundryDupService", d.NameAr.Trim()));
            Row row = new Row()
                .Set("NameAr", d.NameAr.Trim()).Set("NameEn", (d.NameEn ?? "").Trim())
                .Set("SortNo", d.SortNo).Set("IsActive", d.IsActive);
            Db.InTransaction(delegate
            {
                // Id 0 means a new service. The generated id is written back into d, so the audit
                // line and the caller both receive it.
                if (d.Id == 0) d.Id = Db.Insert("LaundryServices", row);
                else Db.Update("LaundryServices", row, "Id=?", d.Id);
                new AuditService(Db).Log(_s.User, "save", "LaundryService", d.Id, d.NameAr);
            });
            return d.Id;
        }

        public List<LaundryGarment> Garments(bool all = false)
        {
            RequireRead();
            // Prices are stored net of VAT. When the company enters prices including VAT, each
            // price is shown grossed up by the item's own rate: net 10 at 15 % gives 10 × 115 /
            // 100 = 11.5 before Money.R2.
            bool incVat = _s.Company.PricesIncludeVat;
            // Garments are active items of type "V". The English name is used only when L.Arabic
            // is false and an English name exists.
            var items = Db.Query(
                "SELECT Id, Code, NameAr, NameEn, CategoryId, VatRate FROM Items"
                + " WHERE IsActive=True AND ItemType='V' ORDER BY Code",
                r => new
                {
                    G = new LaundryGarment
                    {
                        ItemId = Db.I(r, "Id"), Code = Db.S(r, "Code"),
                        Name = L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn"),
                        CategoryId = Db.NI(r, "CategoryId")
                    },
                    Vat = Db.D(r, "VatRate")
                });
            var prices = Db.Query(
                "SELECT ItemId, ServiceId, NetPrice FROM LaundryPrices",
                r => new { I = Db.I(r, "ItemId"), S = Db.I(r, "ServiceId"), P = Db.D(r, "NetPrice") });
            var list = new List<LaundryGarment>();
            foreach (var it in items)
            {
                // The whole price table is read once and matched in memory, rather than running
                // one query per garment.
                foreach (var p in prices.Where(x => x.I == it.G.ItemId))
                    it.G.Prices[p.S] = incVat ? Money.R2(p.P * (100 + it.Vat) / 100m) : Money.R2(p.P);
                // Unless all is set, garments with no price for any service are left out, so the
                // list holds only what Quote can price.
                if (all || it.G.Prices.Count > 0) list.Add(it.G);
            }
            return list;
        }

        public void SetPrice(int itemId, int serviceId, decimal? price)
        {
            _s.Demand("items.edit"); RequireModule();
            Item it = new ItemService(_s).Get(itemId);
            // Only items of type "V" can carry laundry prices.
            if (it == null || it.ItemType != "V")
                throw new BusinessException(L.T("err.laundryGarmentType"));
            if (Db.ScalarInt("SELECT COUNT(*) FROM LaundryServices WHERE Id=?", serviceId) == 0)
                throw new BusinessException(L.T("err.notFound"));
            // Null or zero removes the price. A negative price is rejected before anything is
            // written.
            if (price != null && price < 0) throw new BusinessException(L.T("err.laundryPrice"));
            Db.InTransaction(delegate
            {
                // The existing row for the pair is deleted first, so at most one price per garment
                // and service remains, and null or zero leaves none.
                Db.Execute("DELETE FROM LaundryPrices WHERE ItemId=? AND ServiceId=?", itemId, serviceId);
                if (price != null && price > 0)
                {
                    // The price arrives as the user sees it and is stored net. With prices
                    // including VAT, 11.50 at 15 % is stored as 11.50 × 100 / 115 = 10.0000,
                    // rounded to four places away from zero.
                    decimal net = _s.Company.PricesIncludeVat
                        ? Math.Round(price.Value * 100 / (100 + it.VatRate), 4, MidpointRounding.AwayFromZero)
                        : price.Value;
                    Db.Insert("LaundryPrices", new Row().Set("ItemId", itemId).Set("ServiceId", serviceId)
                        .Set("NetPrice", net));
                }
                // The audit text records the price as entered, before any VAT is removed, or "-"
                // when the price was cleared.
                new AuditService(Db).Log(_s.User, "update", "LaundryPrice", itemId,
                    serviceId + "=" + (price == null ? "-" : Money.F(price.Value)));
            });
        }

        // قطعة جديدة (قميص/بنطال...) بوحدة أساسية واحدة ورمز G متسلسل.
        public int CreateGarment(string nameAr, string nameEn, int? categoryId)
        {
            _s.Demand("items.edit"); RequireModule();
            MasterService mast = new MasterService(_s);
            // At least one unit must exist, because the new item needs a base unit.
            List<SimpleEntity> units = mast.Units();
            if (units.Count == 0) throw new BusinessException(L.T("err.notFound"));
            // الوحدة المفردة الافتراضية: «قطعة» إن وُجدت وإلا أول وحدة في القائمة.
            int unitId = (units.FirstOrDefault(u => u.NameEn == "Piece") ?? units[0]).Id;
            ItemService items = new ItemService(_s);
            // Numbering starts after the count of codes beginning with G and steps up until a code
            // is free. With 12 such items it tries G013, then G014 if that is taken, and past 999
            // the format gives four digits, such as G1000.
            int n = Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Code LIKE 'G%'") + 1;
            string code;
            do { code = "G" + (n++).ToString("000"); }
            while (Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Code=?", code) > 0);
            // The item's own sale price stays 0 because laundry prices are kept per service in
            // LaundryPrices. The company VAT rate is copied onto the item.
            var it = new Item
            {
                Code = code, NameAr = (nameAr ?? "").Trim(), NameEn = (nameEn ?? "").Trim(),
                ItemType = "V", BaseUnitId = unitId,
                CategoryId = categoryId, VatRate = _s.Company.VatRate, SalePrice = 0
            };
            it.Units.Add(new ItemUnit { UnitId = unitId, Factor = 1, IsBase = true, SalePrice = 0, Barcode = "" });
            return items.Save(it);
        }

        decimal NetPrice(int itemId, int serviceId)
        {
            object v = Db.Scalar("SELECT NetPrice FROM LaundryPrices WHERE ItemId=? AND ServiceId=?",
                itemId, serviceId);
            // Returns -1 when there is no row or the value is null. Quote treats any negative
            // result as no price.
            return v == null || v is DBNull ? -1 : Convert.ToDecimal(v);
        }

        // عرض سعر فاتورة الاستلام دون كتابة
        public Document Quote(Intake x)
        {
            RequireUse();
            if (x.Lines == null || x.Lines.Count == 0) throw new BusinessException(L.T("err.laundryNoPieces"));
            // Receive saves this draft after setting payment, reference and notes on it.
            Document d = Docs.NewDraft("SI");
            d.PartyId = x.PartyId;
            ItemService items = new ItemService(_s);
            // All services, active or not, are loaded once, so each line is a dictionary lookup.
            // An inactive service fails with the same error as an unknown id.
            var services = Services(false).ToDictionary(s => s.Id);
            int n = 0;
            foreach (IntakeLine l in x.Lines)
            {
                n++;
                // n is the 1-based line number passed into the error. The quantity must be above 0
                // and at most 10000.
                if (l.Qty <= 0 || l.Qty > 10000) throw new BusinessException(L.T("err.qtyPositive", n));
                LaundryServiceDef svc;
                if (!services.TryGetValue(l.ServiceId, out svc) || !svc.IsActive)
                    throw new BusinessException(L.T("err.notFound"));
                Item it = items.Get(l.ItemId);
                if (it == null || !it.IsActive || it.ItemType != "V")
                    throw new BusinessException(L.T("err.laundryGarmentType"));
                decimal net = NetPrice(l.ItemId, l.ServiceId);
                if (net < 0)
                    throw new BusinessException(L.T("err.laundryNoPrice",
                        it.Name(L.Arabic), svc.Name(L.Arabic)));
                // The express surcharge is applied to the net price of each line: net 10 with a 50
                // % surcharge gives 10 × 150 / 100 = 15.0000.
                if (x.Express) net = Math.Round(net * (100 + ExpressPct) / 100, 4, MidpointRounding.AwayFromZero);
                // The unit flagged as base is preferred, then the first unit. With no units at
                // all, the line gets no unit and a factor of 1.
                ItemUnit un = it.Units.FirstOrDefault(z => z.IsBase) ?? it.Units.FirstOrDefault();
                // Joins garment, service, an express tag and the trimmed note. The line keeps at
                // most 200 characters of it.
                string desc = it.Name(L.Arabic) + " — " + svc.Name(L.Arabic)
                    + (x.Express ? " (" + L.T("lbl.laundryExpress") + ")" : "")
                    + (string.IsNullOrWhiteSpace(l.Note) ? "" : " — " + l.Note.Trim());
                var line = new DocLine
                {
                    ItemId = it.Id, UnitId = un == null ? (int?)null : un.UnitId,
                    Factor = un == null ? 1 : un.Factor, Qty = l.Qty,
                    VatRate = it.VatRate, TaxCategory = it.TaxCategory,
                    Description = desc.Length > 200 ? desc.Substring(0, 200) : desc
                };
                // On a document priced including VAT, the net is grossed up, so 15 at 15 % gives
                // 17.25 before Money.R2. Otherwise the net becomes the unit price.
                if (d.PricesIncVat) line.GrossPrice = Money.R2(net * (100 + it.VatRate) / 100);
                else line.UnitPrice = net;
                d.Lines.Add(line);
            }
            DocumentService.Calculate(d);
            return d;
        }

        public int Receive(Intake x)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            // The phone is normalised once here, and this form is what gets stored on the order
            // and later compared by OpenOrdersOf.
            string phone = NormalizePhone(x.Phone);
            bool payLater = x.PayMode == "R";
            // A credit order needs someone to charge: either a phone, so a customer can be found
            // or created, or an explicit party.
            if (payLater && phone == "" && x.PartyId == null)
                throw new BusinessException(L.T("err.laundryPhoneForCredit"));
            // A phone is optional for paid orders, but when one is given it must have 9 to 15
            // digits after normalising.
            if (phone != "" && (phone.Length < 9 || phone.Length > 15))
                throw new BusinessException(L.T("err.laundryPhone"));
            // Only credit orders may carry a deposit. The upper bound depends on the priced total,
            // so it is checked later, inside the transaction.
            if (!payLater && x.Deposit != 0)
                throw new BusinessException(L.T("err.laundryDeposit"));
            // With no explicit promise, the default of now plus the express or normal hours is
            // used.
            DateTime promised = x.PromisedAt ?? DefaultPromise(x.Express);
            // بهامش صغير لفروق الساعة.
            if (promised < DateTime.Now.AddMinutes(-5))
                throw new BusinessException(L.T("err.laundryPromisePast"));
            int orderId = 0;
            Db.InTransaction(delegate
            {
                // The customer is looked up or created inside the same transaction as the invoice
                // and the order.
                int? partyId = x.PartyId;
                if (partyId == null && phone != "") partyId = CustomerByPhone(phone, x.CustomerName);
                // ألّا تُحفظ فاتورة غير التي عُرضت على المستخدم.
                Document priced = Quote(new Intake { PartyId = partyId, Lines = x.Lines, Express = x.Express });
                // A total that differs from the one shown aborts with the new total in the
                // message, for example when a price was edited between preview and save.
                if (x.ExpectedTotal != null && priced.Total != x.ExpectedTotal.Value)
                    throw new BusinessException(L.T("err.orderChanged", Money.F(priced.Total)));
                // A credit deposit must be at least 0 and below the total, so a credit order
                // always leaves something open. A total of 100 allows deposits from 0 up to 99.99.
                if (payLater && (x.Deposit < 0 || x.Deposit >= priced.Total))
                    throw new BusinessException(L.T("err.laundryDeposit"));
                // In credit mode ApplyPayment requires the invoice party, which is why partyId is
                // resolved before pricing.
                ApplyPayment(priced, x.PayMode, x.CashBankId, x.Parts);
                // الرقم آخر خطوة قبل الحفظ.
                int ticket = NextTicket();
                // The ticket number also becomes the invoice reference, as "L-" followed by the
                // number.
                priced.Reference = "L-" + ticket;
                priced.Notes = Trim(x.Notes, 200);
                // The invoice is posted before the order row is written, so the order can store
                // its document id.
                int docId = Docs.SaveAndPost(priced);
                // When a party is set, its Arabic name is stored as the customer name instead of
                // the typed one.
                Party cust = partyId == null ? null
                    : new PartyService(_s).Get(partyId.Value);
                // Pieces adds up each line quantity rounded up, so 1.5 and 2 give 4. Every new
                // order starts in status "R", with a matching log row written below.
                orderId = Db.Insert("LaundryOrders", new Row()
                    .Set("DocumentId", docId).Set("TicketNo", ticket)
                    .Set("PartyId", Db.N(partyId))
                    .Set("CustomerName", Trim(cust != null ? cust.NameAr : x.CustomerName, 80))
                    .Set("Phone", phone)
                    .Set("ReceivedAt", DateTime.Now).Set("PromisedAt", promised)
                    .Set("IsExpress", x.Express)
                    .Set("Pieces", x.Lines.Sum(l => (int)Math.Ceiling(l.Qty)))
                    .Set("Status", "R").Set("StatusAt", DateTime.Now)
                    .Set("Notes", Trim(x.Notes, 200)).Set("CreatedBy", _s.User.Id));
                // Lines are numbered from 1 in intake order, and Get reads them back in that
                // order.
                int n = 0;
                foreach (IntakeLine l in x.Lines)
                    Db.Insert("LaundryOrderLines", new Row().Set("OrderId", orderId).Set("LineNum", ++n)
                        .Set("ItemId", l.ItemId).Set("ServiceId", l.ServiceId).Set("Qty", l.Qty)
                        .Set("LineNote", Trim(l.Note, 120)));
                Log(orderId, "R", null);
                // The deposit is taken last, as a receipt allocated to the invoice. partyId is
                // non-null here because credit mode made ApplyPayment require it.
                if (payLater && x.Deposit > 0)
                    Collect(docId, partyId.Value, x.Deposit, x.DepositMode, x.DepositBoxId,
                        L.T("lbl.laundryDepositOf", ticket));
            });
            return orderId;
        }

        static string Trim(string s, int max)
        {
            // Null becomes an empty string. Text is trimmed first and then cut to max characters.
            s = (s ?? "").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        // ---------- الزبون بالهاتف ----------

        // أرقام فقط، وتوحّد أشكال السعودية: أرقام هندية/محشوّة بمسافات أو شرطات، وصيغة 966.
        public static string NormalizePhone(string s)
        {
            // Only digits are kept. ASCII, Arabic-Indic and Extended Arabic-Indic digits all map
            // to 0–9, and everything else, a leading + included, is dropped.
            StringBuilder b = new StringBuilder();
            foreach (char c in s ?? "")
            {
                if (c >= '0' && c <= '9') b.Append(c);
                else if (c >= '٠' && c <= '٩') b.Append((char)('0' + (c - '٠')));
                else if (c >= '۰' && c <= '۹') b.Append((char)('0' + (c - '۰')));
            }
            string p = b.ToString();
            // International prefixes become a leading 0: "00966501234567" and "966501234567" both
            // give "0501234567". The bare 966 form converts only at exactly 12 digits, so a
            // shorter number that happens to start with 966 is kept as it is.
            if (p.StartsWith("00966")) p = "0" + p.Substring(5);
            else if (p.StartsWith("966") && p.Length == 12) p = "0" + p.Substring(3);
            return p;
        }

        // زبون الهاتف: بطاقة موجودة، أو جديدة تُنشأ. الزبون المعطّل يُرفض.
        public int CustomerByPhone(string phone, string name)
        {
            // Demands laundry.use itself, so a screen can call it directly as well as through
            // Receive.
            RequireUse();
            phone = NormalizePhone(phone);
            Party p = ByPhone(phone);
            if (p != null)
            {
                if (!p.IsActive) throw new BusinessException(L.T("err.partyBlocked", p.Name(L.Arabic)));
                return p.Id;
            }
            // New cards are created as customers of kind "C". Without a name, the
            // lbl.laundryCustomerOf text filled with the phone becomes the Arabic name.
            Party c = new Party
            {
                Kind = "C",
                NameAr = string.IsNullOrWhiteSpace(name) ? L.T("lbl.laundryCustomerOf", phone)
                    : name.Trim(),
                Mobile = phone, Notes = L.T("lbl.laundryCustomerNote")
            };
            return new PartyService(_s).CreateForEdition(c);
        }

        // مطابقة الهاتف بالأرقام ذاتها: «50 123 4567» هي نفسها «501234567» —
        // تحوّل الهاتف إليها قبل SQL، والمقارنة لا تتأثر بمسافات الإدخال.
        public Party FindCustomer(string phone)
        {
            RequireUse();
            phone = NormalizePhone(phone);
            // Fewer than 9 digits returns null without querying, since matching works on a 9-digit
            // tail.
            return phone.Length < 9 ? null : ByPhone(phone);
        }

        Party ByPhone(string phone)
        {
            // نطابق آخر تسعة (محلي سعودي) حتى لو حُفظ الرقم بلا الصفر أو بصيغة 966.
            string tail = PhoneTail(phone);
            // The LIKE clauses only narrow the candidates: the tail appears anywhere in Mobile or
            // Phone, either plain or spread out with wildcards. The Where keeps rows whose
            // normalised number equals the phone or ends in the same nine digits, and active cards
            // come first, then the lowest id.
            var m = Db.Query(
                "SELECT Id, Mobile, Phone, IsActive FROM Parties WHERE Kind='C'"
                + " AND (Mobile LIKE ? OR Phone LIKE ? OR Mobile LIKE ? OR Phone LIKE ?) ORDER BY Id",
                delegate(IDataRecord r)
                {
                    return new
                    {
                        Id = Db.I(r, "Id"),
                        M = NormalizePhone(Db.S(r, "Mobile")), P = NormalizePhone(Db.S(r, "Phone")),
                        A = Db.B(r, "IsActive")
                    };
                },
                "%" + tail + "%", "%" + tail + "%", "%" + Spaced(tail) + "%", "%" + Spaced(tail) + "%")
                .Where(x => x.M == phone || x.P == phone || PhoneTail(x.M) == tail || PhoneTail(x.P) == tail)
                .OrderBy(x => x.A ? 0 : 1).ThenBy(x => x.Id).ToList();
            return m.Count == 0 ? null : new PartyService(_s).Get(m[0].Id);
        }

        static string PhoneTail(string p)
        {
            // Keeps the last 9 digits, or the whole string when it is shorter; "0501234567" gives
            // "501234567".
            return p.Length > 9 ? p.Substring(p.Length - 9) : p;
        }

        // الشكل المفصول: 50 123 4567 — الأرقام المحفوظة بمسافات تمنع المطابقة المباشرة.
        static string Spaced(string tail)
        {
            // Only a 9-digit tail is split, into 2, 3 and 4 digits: "501234567" becomes
            // "50%123%4567", which also matches a stored "50-123-4567".
            return tail.Length != 9 ? tail
                : tail.Substring(0, 2) + "%" + tail.Substring(2, 3) + "%" + tail.Substring(5);
        }

        // طلبات مفتوحة لهاتف الزبون — تنبيه في شاشة الاستقبال، لا يمنع.
        public int OpenOrdersOf(string phone)
        {
            RequireUse();
            // Plain equality works because Receive stores phones already normalised. Only statuses
            // R, P and Y are counted.
            return Db.ScalarInt(
                "SELECT COUNT(*) FROM LaundryOrders WHERE Phone=? AND Status IN ('R','P','Y')",
                NormalizePhone(phone));
        }

        // رقم الطلب: عدّاد في الإعدادات يبدأ بعد أكبر رقم موجود.
        int NextTicket()
        {
            // Works as an optimistic counter: the update succeeds only while the stored text still
            // equals what was read, for example read "41" and write "42" where SVal="41". If
            // another intake moved it first, no row changes and the loop reads again; after five
            // misses err.laundryBusy is thrown.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                object v = Db.Scalar("SELECT SVal FROM Settings WHERE SKey=?", KeyLastTicket);
                // When the key is missing, the row is inserted holding max + 1 and that value is
                // returned without the compare step, so a highest ticket of 57 gives 58.
                if (v == null)
                {
                    int max = Db.ScalarInt("SELECT MAX(TicketNo) FROM LaundryOrders");
                    Db.Execute("INSERT INTO Settings (SKey, SVal) VALUES (?, ?)",
                        KeyLastTicket, (max + 1).ToString());
                    return max + 1;
                }
                int last;
                int.TryParse(Convert.ToString(v), out last);
                if (Db.Execute("UPDATE Settings SET SVal=? WHERE SKey=? AND SVal=?",
                    (last + 1).ToString(), KeyLastTicket, Convert.ToString(v)) == 1) return last + 1;
            }
            throw new BusinessException(L.T("err.laundryBusy"));
        }

        void ApplyPayment(Document d, string payMode, int? cashBankId, IList<DocPayment> parts)
        {
            // Mixed payment needs at least two parts. They are copied into new DocPayment objects,
            // and the box of the first part becomes the document's box.
            if (payMode == "M")
            {
                if (parts == null || parts.Count < 2) throw new BusinessException(L.T("err.mixedParts"));
                d.PayMode = "M";
                d.Payments = parts.Select(p => new DocPayment
                {
                    PayMode = p.PayMode, CashBankId = p.CashBankId, Amount = p.Amount
                }).ToList();
                d.CashBankId = d.Payments[0].CashBankId;
                return;
            }
            d.Payments = new List<DocPayment>();
            // Credit needs a party and carries no box. Every mode other than mixed leaves the
            // payments list empty.
            if (payMode == "R")
            {
                if (d.PartyId == null) throw new BusinessException(L.T("err.noParty", L.T("party.C")));
                d.PayMode = "R";
                d.CashBankId = null;
                return;
            }
            d.PayMode = payMode;
            d.CashBankId = Box(payMode, cashBankId);
        }

        int Box(string payMode, int? cashBankId)
        {
            // Only modes C, K and T pass. "C" needs a CashBanks row of Kind "C", while "K" and "T"
            // need Kind "B", and an unknown id gives a kind matching neither, failing with
            // err.payBoxKind.
            if (payMode != "C" && payMode != "K" && payMode != "T")
                throw new BusinessException(L.T("err.laundryPayMode"));
            if (cashBankId == null) throw new BusinessException(L.T("err.payBox"));
            string kind = Convert.ToString(Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", cashBankId.Value));
            if (payMode == "C" ? kind != "C" : kind != "B")
                throw new BusinessException(L.T("err.payBoxKind"));
            return cashBankId.Value;
        }

        // سند قبض على الزبون مخصّص لفاتورة الطلب.
        int Collect(int invoiceId, int partyId, decimal amount, string payMode, int? boxId, string text)
        {
            // The receipt has a single credit line on the customer. After posting, the same
            // rounded amount is allocated to the invoice, and that allocation is what Amounts
            // counts as collected.
            Document rv = Docs.NewDraft("RV");
            rv.CashBankId = Box(payMode, boxId);
            rv.Lines.Add(new DocLine { PartyId = partyId, Credit = Money.R2(amount), Description = text });
            int rvId = Docs.SaveAndPost(rv);
            Docs.Allocate(rvId, invoiceId, Money.R2(amount));
            return rvId;
        }

        void Log(int orderId, string status, string note)
        {
            // Each row records the status, time and user. The note is trimmed to 120 characters,
            // and null becomes empty.
            Db.Insert("LaundryStatusLog", new Row().Set("OrderId", orderId).Set("Status", status)
                .Set("LoggedAt", DateTime.Now).Set("UserId", _s.User.Id).Set("LogNote", Trim(note, 120)));
        }

        // يقفل صفّ الطلب قبل قراءته داخل المعاملة.
        LaundryOrder Lock(int orderId)
        {
            // The first update only confirms that the order exists, by requiring one affected row.
            // The two Pieces updates cancel out, leaving the count as it was while the row has
            // been modified inside this transaction before Load reads it.
            if (Db.Execute("UPDATE LaundryOrders SET StatusAt=StatusAt WHERE Id=?", orderId) != 1)
                throw new BusinessException(L.T("err.notFound"));
            Db.Execute("UPDATE LaundryOrders SET Pieces=Pieces+1 WHERE Id=?", orderId);
            Db.Execute("UPDATE LaundryOrders SET Pieces=Pieces-1 WHERE Id=?", orderId);
            LaundryOrder o = Load(orderId);
            // A full return found during loading is written back here, so callers act on status
            // "C".
            if (o.CreditedElsewhere) MarkCredited(o);
            return o;
        }

        // سداد من متبقّي الطلب بسند قبض مخصّص لفاتورته.
        public int Pay(int orderId, decimal amount, string payMode, int? boxId)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("RV"));
            return Db.InTransaction<int>(delegate
            {
                LaundryOrder o = Lock(orderId);
                // Cancelled orders take no payment. The amount must be positive and no more than
                // the open balance, which is 0 for non-credit invoices, so those always fail here.
                if (o.Status == "C")
                    throw new BusinessException(L.T("err.laundryCancelled"));
                if (amount <= 0 || amount > o.Open)
                    throw new BusinessException(L.T("err.laundryPayAmount", Money.F(o.Open)));
                return Collect(o.DocumentId, o.PartyId.Value, amount, payMode, boxId,
                    L.T("lbl.laundryPaymentOf", o.TicketNo));
            });
        }

        // ---------- الحالة والتسليم والإلغاء ----------

        public void SetStatus(int orderId, string status, string note = null)
        {
            RequireUse();
            Db.InTransaction(delegate
            {
                LaundryOrder o = Lock(orderId);
                // Allowed moves are R to P or Y, P to Y, and Y back to P. Anything else is
                // rejected with both status labels, including staying in the same status or
                // leaving D or C.
                bool ok = (o.Status == "R" && (status == "P"
                        || status == "Y"))
                    || (o.Status == "P" && status == "Y")
                    || (o.Status == "Y" && status == "P");
                if (!ok)
                    throw new BusinessException(L.T("err.laundryStatus",
                        L.T("ls." + o.Status), L.T("ls." + status)));
                Db.Execute("UPDATE LaundryOrders SET Status=?, StatusAt=? WHERE Id=?",
                    status, DateTime.Now, orderId);
                Log(orderId, status, note);
            });
        }

        // التسليم: يغلق المتبقي نقداً أو بشبكة/تحويل (سند قبض على الفاتورة) أو يُسلَّم آجلاً،
        // والتسليم الآجل بصلاحية مستقلة. لا عودة عن «مُسلّم».
        public void Deliver(int orderId, string payMode, int? boxId)
        {
            RequireUse();
            Db.InTransaction(delegate
            {
                LaundryOrder o = Lock(orderId);
                // Only ready orders can be delivered.
                if (o.Status != "Y")
                    throw new BusinessException(L.T("err.laundryNotReady",
                        L.T("ls." + o.Status)));
                // With an open balance, a missing payMode hands the order over on credit under the
                // laundry.unpaid demand. Otherwise the whole open amount, never part of it, is
                // collected by a receipt, which also needs RV create rights.
                if (o.Open > 0)
                {
                    if (string.IsNullOrEmpty(payMode)) _s.Demand("laundry.unpaid");
                    else
                    {
                        _s.Demand(Perm.DocCreate("RV"));
                        Collect(o.DocumentId, o.PartyId.Value, o.Open, payMode, boxId,
                            L.T("lbl.laundryPaymentOf", o.TicketNo));
                    }
                }
                Db.Execute("UPDATE LaundryOrders SET Status=?, StatusAt=?, DeliveredAt=?, DeliveredBy=?"
                    + " WHERE Id=?", "D", DateTime.Now, DateTime.Now, _s.User.Id, orderId);
                // The log note records the unpaid amount only when the order was handed over on
                // credit.
                Log(orderId, "D", o.Open > 0 && string.IsNullOrEmpty(payMode)
                    ? L.T("lbl.laundryDeliveredUnpaid", Money.F(o.Open)) : null);
            });
        }

        // إلغاء الطلب المفتوح بإشعار دائن؛ ما حُصّل منه يُفكّ تخصيصه ويبقى رصيداً للزبون.
        public int Cancel(int orderId, string reason)
        {
            RequireUse();
            _s.Demand("laundry.cancel");
            _s.Demand(Perm.DocCancel("SI"));
            // All permissions and the non-blank reason are checked before the transaction starts.
            if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException(L.T("err.laundryCancelReason"));
            return Db.InTransaction<int>(delegate
            {
                LaundryOrder o = Lock(orderId);
                // Only orders in R, P or Y can be cancelled, so delivered ones are refused.
                if (!LaundryStatus.IsOpen(o.Status))
                    throw new BusinessException(L.T("err.laundryNotOpen", L.T("ls." + o.Status)));
                // The allocated amount is read before the credit note is issued, so it can be
                // reported after the allocations are deleted. The method returns the credit note
                // id.
                decimal alloc = Db.ScalarDec("SELECT SUM(Amount) FROM Allocations WHERE InvoiceDocId=?",
                    o.DocumentId);
                int cn = Docs.CancelByCreditNote(o.DocumentId, DateTime.Today, reason);
                if (alloc > 0)
                {
                    // Allocations are deleted only after the credit note exists, and an audit
                    // entry records the ticket and the amount.
                    Db.Execute("DELETE FROM Allocations WHERE InvoiceDocId=?", o.DocumentId);
                    new AuditService(Db).Log(_s.User, "delete", "Allocation", o.DocumentId,
                        "laundry cancel L-" + o.TicketNo + " " + Money.F(alloc));
                }
                Db.Execute("UPDATE LaundryOrders SET Status=?, StatusAt=? WHERE Id=?",
                    "C", DateTime.Now, orderId);
                Log(orderId, "C", reason + (alloc > 0
                    ? " — " + L.T("lbl.laundryCreditLeft", Money.F(alloc)) : ""));
                return cn;
            });
        }

        // ---------- قراءات الشاشة ----------

        LaundryOrder Map(IDataRecord r)
        {
            // Total and PayMode come from the joined invoice. Paid, Open and Returned stay 0 until
            // Amounts runs.
            return new LaundryOrder
            {
                Id = Db.I(r, "Id"), DocumentId = Db.I(r, "DocumentId"), TicketNo = Db.I(r, "TicketNo"),
                DocNo = Db.I(r, "DocNo"), PartyId = Db.NI(r, "PartyId"),
                Customer = Db.S(r, "CustomerName"), Phone = Db.S(r, "Phone"),
                ReceivedAt = Db.T(r, "ReceivedAt"), PromisedAt = Db.T(r, "PromisedAt"),
                StatusAt = Db.T(r, "StatusAt"), DeliveredAt = Db.NT(r, "DeliveredAt"),
                Express = Db.B(r, "IsExpress"), Pieces = Db.I(r, "Pieces"),
                Status = Db.S(r, "Status"), Notes = Db.S(r, "Notes"),
                Total = Db.D(r, "Total"), PayMode = Db.S(r, "PayMode")
            };
        }

        void MarkCredited(LaundryOrder o)
        {
            // إشعار دائن بكامل القيمة صدر من خارج المغسلة: يُثبت الطلب ملغى.
            Db.InTransaction(delegate
            {
                // The Status IN guard makes the write conditional, so a log row is added only when
                // this call actually changed the order. The in-memory flag is cleared either way.
                if (Db.Execute("UPDATE LaundryOrders SET Status=?, StatusAt=?"
                    + " WHERE Id=? AND Status IN ('R','P','Y')",
                    "C", DateTime.Now, o.Id) == 1)
                    Log(o.Id, "C", L.T("lbl.laundryCreditedElsewhere"));
            });
            o.CreditedElsewhere = false;
        }

        // المحصّل والمرتجع والمتبقي لكل فاتورة بقراءتين مجمّعتين.
        void Amounts(List<LaundryOrder> orders)
        {
            // Empty input returns early, so no query is built with an empty IN list.
            if (orders.Count == 0) return;
            // Ids are integers, formatted with the invariant culture and deduplicated, so the
            // concatenated IN list holds only numbers.
            string ids = string.Join(",", orders.Select(o => o.DocumentId.ToString(CultureInfo.InvariantCulture)).Distinct().ToArray());
            var al = Db.Query("SELECT InvoiceDocId, SUM(Amount) AS A FROM Allocations"
                + " WHERE InvoiceDocId IN (" + ids + ") GROUP BY InvoiceDocId",
                r => new { I = Db.I(r, "InvoiceDocId"), A = Db.D(r, "A") })
                .ToDictionary(x => x.I, x => x.A);
            // Sums only documents with Status "P" that name one of these invoices as SourceDocId,
            // grouped by type and pay mode.
            var docs = Db.Query("SELECT SourceDocId, DocType, PayMode, SUM(Total) AS T FROM Documents"
                + " WHERE SourceDocId IN (" + ids + ") AND Status=? GROUP BY SourceDocId, DocType, PayMode",
                r => new { I = Db.I(r, "SourceDocId"), D = Db.S(r, "DocType"), P = Db.S(r, "PayMode"),
                    T = Db.D(r, "T") }, "P");
            foreach (LaundryOrder o in orders)
            {
                var mine = docs.Where(n => n.I == o.DocumentId).ToList();
                // Returned is the sum of linked documents of type "SR".
                o.Returned = mine.Where(n => n.D == "SR").Sum(n => n.T);
                // مرتجع بكامل القيمة على طلب مفتوح = إلغاء من خارج المغسلة.
                if (LaundryStatus.IsOpen(o.Status) && o.Total > 0 && o.Returned >= o.Total)
                {
                    o.Status = "C";
                    o.CreditedElsewhere = true;
                }
                decimal collected;
                al.TryGetValue(o.DocumentId, out collected);
                // Only credit invoices have a receivable. It is the total minus allocations, minus
                // linked non-"SD" documents in mode "R", plus linked "SD" documents in mode "R".
                // For example, a total of 100 with 30 allocated and an "SR" of 20 on credit gives
                // 100 - 30 - 20 = 50.
                decimal receivable = o.PayMode == "R"
                    ? o.Total - collected
                      - mine.Where(n => n.D != "SD" && n.P == "R").Sum(n => n.T)
                      + mine.Where(n => n.D == "SD" && n.P == "R").Sum(n => n.T)
                    : 0m;
                // Cancelled orders show nothing open or paid. Otherwise negatives are clamped to
                // 0, and Paid is what remains: 100 - 20 returned - 50 open = 30.
                o.Open = o.Status == "C" ? 0 : Math.Max(0, receivable);
                o.Paid = o.Status == "C" ? 0 : Math.Max(0, o.Total - o.Returned - o.Open);
            }
        }

        LaundryOrder Load(int orderId)
        {
            // Throws err.notFound for an unknown id. The single row still goes through Amounts, so
            // Open and Status reflect any returns.
            List<LaundryOrder> l = Db.Query(Select + " WHERE o.Id=?", Map, orderId);
            if (l.Count == 0) throw new BusinessException(L.T("err.notFound"));
            Amounts(l);
            return l[0];
        }

        public LaundryOrder Get(int orderId)
        {
            RequireRead();
            LaundryOrder o = Load(orderId);
            // Lines come back in LineNum order. Garment and service names follow L.Arabic and fall
            // back to Arabic when the English name is empty.
            o.Lines = Db.Query(
                "SELECT l.ItemId, l.ServiceId, l.Qty, l.LineNote, i.NameAr, i.NameEn,"
                + " s.NameAr AS SAr, s.NameEn AS SEn FROM (LaundryOrderLines l"
                + " INNER JOIN Items i ON i.Id=l.ItemId) INNER JOIN LaundryServices s"
                + " ON s.Id=l.ServiceId WHERE l.OrderId=? ORDER BY l.LineNum",
                delegate(IDataRecord r)
                {
                    return new LaundryOrderLine
                    {
                        ItemId = Db.I(r, "ItemId"), ServiceId = Db.I(r, "ServiceId"), Qty = Db.D(r, "Qty"),
                        Note = Db.S(r, "LineNote"),
                        Garment = L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn"),
                        Service = L.Arabic || Db.S(r, "SEn") == "" ? Db.S(r, "SAr") : Db.S(r, "SEn")
                    };
                }, orderId);
            return o;
        }

        // طلب المغسلة الذي أنشأ الفاتورة، أو null.
        public int? OrderOfDocument(int documentId)
        {
            RequireRead();
            object v = Db.Scalar("SELECT Id FROM LaundryOrders WHERE DocumentId=?", documentId);
            // Null when no order points at the document.
            return v == null || v is DBNull ? (int?)null : Convert.ToInt32(v);
        }

        public List<LaundryOrder> Board(string status, string search, int max = 300)
        {
            RequireRead();
            List<string> where = new List<string>();
            List<object> p = new List<object>();
            // "open" and "late" share the open-status filter, and "late" also requires a promise
            // before now. Any other value lists orders whose status changed in the last 60 days,
            // filtered to that status code when it is not empty.
            bool open = status == "open" || status == "late";
            if (open)
            {
                where.Add("o.Status IN ('R','P','Y')");
                if (status == "late") { where.Add("o.PromisedAt<?"); p.Add(DateTime.Now); }
            }
            else
            {
                if (!string.IsNullOrEmpty(status)) { where.Add("o.Status=?"); p.Add(status); }
                where.Add("o.StatusAt>=?"); p.Add(DateTime.Today.AddDays(-60)); // المنجز قصير الأمد
            }
            string q = (search ?? "").Trim();
            if (q != "")
            {
                string ph = NormalizePhone(q);
                // الأرقام وحدها (مع مسافات/+/-): رقم طلب إن قصرت، وإلا جزء من الهاتف؛ وغيرها أجزاء الاسم.
                string bare = q.Replace(" ", "").Replace("+", "").Replace("-", "");
                int ticket;
                // The ticket branch takes 1 to 7 digits, so "1234" matches ticket 1234. Eight or
                // more digits go to the phone LIKE, for example "0501234567". Any other character
                // makes the lengths differ and leads to the name search.
                if (ph.Length == bare.Length && ph.Length > 0 && ph.Length <= 7 && int.TryParse(ph, out ticket))
                { where.Add("o.TicketNo=?"); p.Add(ticket); }
                else if (ph.Length >= 4 && ph.Length == bare.Length)
                { where.Add("o.Phone LIKE ?"); p.Add("%" + ph + "%"); }
                else
                {
                    string n = TextSearch.Normalize(q);
                    // Each word, up to five, adds its own LIKE condition joined by AND, so every
                    // word must occur in the customer name.
                    foreach (string word in n.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Take(5))
                    {
                        where.Add("o.CustomerName LIKE ?");
                        p.Add("%" + TextSearch.LikePattern(word) + "%");
                    }
                }
            }
            // max is clamped to 1–5000 and concatenated as an integer, while all search values
            // stay parameters.
            max = Math.Max(1, Math.Min(max, 5000));
            List<LaundryOrder> l = Db.Query(
                "SELECT TOP " + max + Select.Substring(6) + " WHERE " + string.Join(" AND ", where.ToArray())
                + (open ? " ORDER BY o.PromisedAt, o.TicketNo" : " ORDER BY o.StatusAt DESC, o.TicketNo DESC"),
                Map, p.ToArray());
            // Amounts runs after the query, so orders returned by the open-status SQL filter can
            // still turn out cancelled here.
            Amounts(l);
            // ما ظهر ملغى بإشعار دائن من خارج المغسلة يُثبت.
            foreach (LaundryOrder o in l.Where(x => x.CreditedElsewhere).ToList()) MarkCredited(o);
            // اللوحة المفتوحة تبقى للمفتوح: المرتجع الجزئي لا يخرج الفاتورة
            // (يظهر إلى أن يغطيها دائن كامل فيتحول الطلب إلى ملغى).
            if (open) l = l.Where(x => LaundryStatus.IsOpen(x.Status)).ToList();
            return l;
        }

        // عدد الطلبات المفتوحة بحالتها، والمتأخّرة منها.
        public Dictionary<string, int> Counts()
        {
            RequireRead();
            var c = Db.Query("SELECT Status, COUNT(*) AS N FROM LaundryOrders"
                + " WHERE Status IN ('R','P','Y') GROUP BY Status",
                r => new { S = Db.S(r, "Status"), N = Db.I(r, "N") })
                .ToDictionary(x => x.S, x => x.N);
            // Keys are the status codes that have open orders, plus "late". A status with no
            // orders has no key, so indexing it directly would throw.
            c["late"] = Db.ScalarInt("SELECT COUNT(*) FROM LaundryOrders WHERE Status IN ('R','P','Y')"
                + " AND PromisedAt<?", DateTime.Now);
            return c;
        }

        public List<string[]> History(int orderId)
        {
            RequireRead();
            // Each row holds the status label, the time as yyyy-MM-dd HH:mm, the user name from
            // the left join and the note, in insertion order.
            return Db.Query(
                "SELECT g.Status, g.LoggedAt, g.LogNote, u.UserName FROM LaundryStatusLog g"
                + " LEFT JOIN Users u ON u.Id=g.UserId WHERE g.OrderId=? ORDER BY g.Id",
                r => new[] { L.T("ls." + Db.S(r, "Status")), Db.T(r, "LoggedAt").ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Db.S(r, "UserName"), Db.S(r, "LogNote") }, orderId);
        }

        // ---------- التقارير ----------

        void RequireReports() { _s.Demand("reports.view"); RequireModule(); }

        static string Period(DateTime from, DateTime to)
        {
            return L.T("lbl.period", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        public ReportResult ByService(DateTime from, DateTime to)
        {
            RequireReports();
            ReportResult r = new ReportResult { Title = L.T("rpt.laundryByService"),
                Subtitle = Period(from, to) };
            r.Col(L.T("col.laundryService"), ColKind.Text, 2f)
                .Col(L.T("col.laundryOrders"), ColKind.Int, .8f)
                .Col(L.T("col.laundryPieces"), ColKind.Qty, .9f);
            // Covers whole days, from from.Date up to but not including the day after to.
            // Cancelled orders are excluded.
            var l = Db.Query(
                "SELECT l.OrderId, l.Qty, s.Id AS SId, s.SortNo, s.NameAr, s.NameEn"
                + " FROM (LaundryOrderLines l INNER JOIN LaundryOrders o ON o.Id=l.OrderId)"
                + " INNER JOIN LaundryServices s ON s.Id=l.ServiceId"
                + " WHERE o.Status<>'C' AND o.ReceivedAt>=? AND o.ReceivedAt<?",
                x => new { O = Db.I(x, "OrderId"), Q = Db.D(x, "Qty"), S = Db.I(x, "SId"),
                    Sort = Db.I(x, "SortNo"),
                    N = L.Arabic || Db.S(x, "NameEn") == "" ? Db.S(x, "NameAr") : Db.S(x, "NameEn") },
                from.Date, to.Date.AddDays(1));
            decimal pieces = 0;
            // Services are ordered by SortNo and then id. The orders column counts distinct orders
            // per service while the total counts distinct orders overall, so an order using two
            // services appears in both rows but only once in the total.
            foreach (var g in l.GroupBy(x => x.S).OrderBy(g => g.First().Sort).ThenBy(g => g.Key))
            {
                decimal q = g.Sum(x => x.Q);
                r.Add(0, g.First().N, g.Select(x => x.O).Distinct().Count(), q);
                pieces += q;
            }
            r.Totals = new object[] { L.T("lbl.total"), l.Select(x => x.O).Distinct().Count(), pieces };
            return r;
        }

        public ReportResult Daily(DateTime from, DateTime to)
        {
            RequireReports();
            ReportResult r = new ReportResult { Title = L.T("rpt.laundryDaily"), Subtitle = Period(from, to) };
            r.Col(L.T("col.date"), ColKind.Text, 1.2f).Col(L.T("col.laundryReceived"), ColKind.Int, .9f)
                .Col(L.T("col.laundryPieces"), ColKind.Int, .8f).Col(L.T("col.total"), ColKind.Money, 1.2f)
                .Col(L.T("col.laundryDelivered"), ColKind.Int, .9f)
                .Col(L.T("col.laundryCancelled"), ColKind.Int, .9f);
            // Orders are grouped by the day they were received. Deliveries are counted separately,
            // on their own delivery day.
            var l = Db.Query(
                "SELECT o.ReceivedAt, o.Pieces, o.Status, d.Total FROM LaundryOrders o"
                + " INNER JOIN Documents d ON d.Id=o.DocumentId WHERE o.ReceivedAt>=? AND o.ReceivedAt<?",
                x => new { D = Db.T(x, "ReceivedAt").Date, P = Db.I(x, "Pieces"),
                    S = Db.S(x, "Status"), T = Db.D(x, "Total") }, from.Date, to.Date.AddDays(1));
            var deliv = Db.Query(
                "SELECT DeliveredAt FROM LaundryOrders WHERE DeliveredAt>=? AND DeliveredAt<?",
                x => Db.T(x, "DeliveredAt").Date, from.Date, to.Date.AddDays(1));
            int a = 0, b = 0, c = 0, cx = 0; decimal t = 0;
            // Each day in the range is visited, and days with nothing received, delivered or
            // cancelled are skipped. Cancelled orders are counted on the day they were received
            // and kept out of the received, pieces and amount columns.
            for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1))
            {
                var recv = l.Where(x => x.D == day && x.S != "C").ToList();
                int cnc = l.Count(x => x.D == day && x.S == "C");
                int dv = deliv.Count(x => x == day);
                if (recv.Count == 0 && dv == 0 && cnc == 0) continue;
                decimal tot = recv.Sum(x => x.T);
                int pc = recv.Sum(x => x.P);
                r.Add(0, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), recv.Count, pc, tot, dv, cnc);
                a += recv.Count; b += pc; t += tot; c += dv; cx += cnc;
            }
            r.Totals = new object[] { L.T("lbl.total"), a, b, t, c, cx };
            return r;
        }

        public ReportResult Pending()
        {
            RequireReports();
            ReportResult r = new ReportResult { Title = L.T("rpt.laundryPending"),
                Subtitle = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) };
            r.Col(L.T("col.laundryTicket"), ColKind.Int, .7f).Col(L.T("col.laundryCustomer"), ColKind.Text, 1.8f)
                .Col(L.T("col.phone"), ColKind.Text, 1.1f).Col(L.T("col.status"), ColKind.Text, 1f)
                .Col(L.T("col.laundryPromised"), ColKind.Text, 1.2f).Col(L.T("col.laundryPieces"), ColKind.Int, .6f)
                .Col(L.T("col.total"), ColKind.Money, 1f).Col(L.T("col.laundryOpen"), ColKind.Money, 1f);
            decimal t = 0, o = 0;
            // Takes up to 2000 open orders from Board and keeps those that are late or ready,
            // adding the late tag to the status text.
            foreach (LaundryOrder x in Board("open", null, 2000)
                .Where(x => x.Late || x.Status == "Y"))
            {
                r.Add(x.DocumentId, x.TicketNo, x.Customer, x.Phone,
                    L.T("ls." + x.Status) + (x.Late ? " — " + L.T("lbl.laundryLate") : ""),
                    x.PromisedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), x.Pieces, x.Total, x.Open);
                t += x.Total; o += x.Open;
            }
            // Totals line up with the columns: the label, five blanks, then the summed Total and
            // Open.
            r.Totals = new object[] { L.T("lbl.total"), null, null, null, null, null, t, o };
            return r;
        }
    }
}
