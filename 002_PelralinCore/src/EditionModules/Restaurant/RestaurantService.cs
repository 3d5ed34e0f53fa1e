using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules.Restaurant
{
    /// <summary>
    /// Operator brain of the restaurant edition. Sits on top of the
    /// standard tax-invoice machinery: an order is just a draft invoice
    /// that stays open until the cashier closes it, so every rule the
    /// counter sale enforces (stock, units, VAT, tax-invoice numbering)
    /// applies here without being rewritten.
    /// </summary>
    public sealed class RestaurantService
    {
        // --- settings keys ---
        public const string KeyDefaultPrinter = "rest.kitchenPrinter";
        public const string KeyDeliveryItem = "rest.deliveryItem";
        public const string KeyOrderSeqPrefix = "rest.orderSeq.prefix";
        public const string KeyOrderSeqWrap = "rest.orderSeq.wrap";
        public const string KeyOrderSeqPerDevice = "rest.orderSeq.perDevice";
        public const string KeyOrderSeqDayStart = "rest.orderSeq.dayStartHour";

        // --- KitchenNotices kinds ---
        public const string NoticeVoid = "V";
        public const string NoticeNote = "N";
        public const string NoticeMove = "M";

        public const string KeyMaxDiscount = "rest.maxDiscount";

        private readonly Session _s;
        private Db Db { get { return _s.Db; } }

        public RestaurantService(Session s) { _s = s; }

        private DocumentService Docs { get { return new DocumentService(_s) { Caller = "restaurant" }; } }

        /// <summary>The daily counter key that hands out order numbers: one per device when
        /// numbering is per device, else one shared "*" counter.</summary>
        public static string OrderCounterKey(Db db)
        {
            // With per-device numbering each device has its own counter; otherwise all share "*".
            return "rest.order" + "|" + (CompanyService.GetSetting(db, KeyOrderSeqPerDevice, "0") == "1" ? db.DeviceName : "*");
        }

        public static void GiveOrderNumber(Db db, Document d)
        {
            // A number once given is kept, so saving again never renumbers.
            if (d.OrderSeq.HasValue) return;
            // Any wrap setting other than "99" counts as 999.
            int wrap = CompanyService.GetSetting(db, KeyOrderSeqWrap, "999") == "99" ? 99 : 999;
            int dayStart; int.TryParse(CompanyService.GetSetting(db, KeyOrderSeqDayStart, "0"), out dayStart);
            DateTime day = DailyCounters.BusinessDay(db, dayStart);
            DateTime usedOn;
            // The counter skips numbers held by an open order of the same business day; usedOn is
            // the day actually used.
            d.OrderSeq = DailyCounters.Next(db, OrderCounterKey(db), day, wrap,
                n => db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE DocType='SI' AND Status=? AND OrderSeqDate=? AND OrderSeq=?", "D", day, n) > 0,
                out usedOn);
            d.OrderSeqDate = usedOn;
        }

        /// <summary>The number as the customer sees it: "17", or "T17"/"D17"/"A17" when prefix is on.</summary>
        public static string OrderNoText(Document d, Db db)
        {
            if (d == null || !d.OrderSeq.HasValue) return "";
            string n = d.OrderSeq.Value.ToString(CultureInfo.InvariantCulture);
            if (CompanyService.GetSetting(db, KeyOrderSeqPrefix, "0") != "1") return n;
            // Any type other than take-away or delivery, dine-in included, prints with "A".
            string l = d.OrderType == "T" ? "T" : d.OrderType == "L" ? "D" : "A";
            return l + n;
        }

        /// <summary>The restaurant permission plus the touch-POS activity.</summary>
        private void RequireUse()
        {
            _s.Demand("rest.use");
            ActivityService.Require(Db, "touch-pos");
        }

        private void RequireKitchen()
        {
            RequireUse();
            ActivityService.Require(Db, "kitchen-routing");
        }

        /// <summary>Reading the restaurant's setup lists needs rest.use, or masters.view
        /// for the setup screens.</summary>
        private void RequireRead()
        {
            // The extra Demand only raises the usual refusal when neither right is held.
            if (!_s.Can("rest.use") && !_s.Can("masters.view")) _s.Demand("rest.use");
        }

        private void RequireSetup(string perm)
        {
            _s.Demand(perm);
            ActivityService.Require(Db, "touch-pos");
        }

        // ------------------------------------------------------------------
        // Reads
        // ------------------------------------------------------------------

        public List<RestArea> Areas(bool activeOnly = true)
        {
            RequireRead();
            return Db.Query("SELECT * FROM RestAreas" + (activeOnly ? " WHERE IsActive=True" : "") + " ORDER BY SortNo, Id",
                r => new RestArea { Id = Db.I(r,"Id"), Name = Db.S(r,"NameAr"), SortNo = Db.I(r,"SortNo"), IsActive = Db.B(r,"IsActive") });
        }

        public List<RestTable> Tables(int? areaId = null, bool activeOnly = true)
        {
            RequireRead();
            return Db.Query("SELECT * FROM RestTables WHERE 1=1" + (activeOnly ? " AND IsActive=True" : "")
                + (areaId.HasValue ? " AND AreaId=" + areaId.Value : "") + " ORDER BY SortNo, Id",
                r => new RestTable { Id = Db.I(r,"Id"), AreaId = Db.I(r,"AreaId"), Name = Db.S(r,"NameAr"),
                    Seats = Db.I(r,"Seats"), SortNo = Db.I(r,"SortNo"), IsActive = Db.B(r,"IsActive") });
        }

        public List<RestDriver> Drivers(bool activeOnly = true)
        {
            RequireRead();
            return Db.Query("SELECT * FROM RestDrivers" + (activeOnly ? " WHERE IsActive=True" : "") + " ORDER BY NameAr",
                r => new RestDriver { Id = Db.I(r,"Id"), Name = Db.S(r,"NameAr"), Phone = Db.S(r,"Phone"), IsActive = Db.B(r,"IsActive") });
        }

        // ------------------------------------------------------------------
        // Setup masters
        // ------------------------------------------------------------------

        public int SaveArea(RestArea a)
        {
            RequireSetup("masters.edit");
            // A blank name is refused before anything is written.
            if (string.IsNullOrWhiteSpace(a.Name)) throw new BusinessException(L.T("err.required", L.T("lbl.name")));
            // An area with open orders on its tables must have them settled or moved before it can be switched off.
            if (a.Id != 0 && !a.IsActive &&
                Db.ScalarInt("SELECT COUNT(*) FROM Documents d INNER JOIN RestTables t ON t.Id=d.RestTableId"
                             + " WHERE t.AreaId=? AND d.DocType='SI' AND d.Status=?", a.Id, "D") > 0)
                throw new BusinessException(L.T("err.areaBusy"));
            if (a.Id == 0)
                a.Id = Db.Insert("RestAreas", new Row().Set("NameAr", a.Name.Trim()).Set("SortNo", a.SortNo)
                    .Set("IsActive", a.IsActive));
            else
                Db.Update("RestAreas", new Row().Set("NameAr", a.Name.Trim()).Set("SortNo", a.SortNo)
                    .Set("IsActive", a.IsActive), "Id=?", a.Id);
            new AuditService(Db).Log(_s.User, "save", "RestArea", a.Id, a.Name);
            return a.Id;
        }

        public int SaveTable(RestTable t)
        {
            RequireSetup("masters.edit");
            if (string.IsNullOrWhiteSpace(t.Name)) throw new BusinessException(L.T("err.required", L.T("lbl.name")));
            if (Db.ScalarInt("SELECT COUNT(*) FROM RestAreas WHERE Id=?", t.AreaId) == 0)
                throw new BusinessException(L.T("err.required", L.T("lbl.restArea")));
            if (Db.ScalarInt("SELECT COUNT(*) FROM RestTables WHERE AreaId=? AND NameAr=? AND Id<>?",
                t.AreaId, t.Name.Trim(), t.Id) > 0)
                throw new BusinessException(L.T("err.duplicateCode", t.Name));
            // An open order on a table must be settled or moved first - switching it off would
            // strand the bill with no table to find it by.
            if (t.Id != 0 && !t.IsActive && OpenOrderOf(t.Id).HasValue)
                throw new BusinessException(L.T("err.tableBusy", t.Name));
            Row r = new Row().Set("AreaId", t.AreaId).Set("NameAr", t.Name.Trim()).Set("Seats", t.Seats)
                .Set("SortNo", t.SortNo).Set("IsActive", t.IsActive);
            if (t.Id == 0) t.Id = Db.Insert("RestTables", r); else Db.Update("RestTables", r, "Id=?", t.Id);
            new AuditService(Db).Log(_s.User, "save", "RestTable", t.Id, t.Name);
            return t.Id;
        }

        public int SaveDriver(RestDriver d)
        {
            RequireSetup("masters.edit");
            if (string.IsNullOrWhiteSpace(d.Name)) throw new BusinessException(L.T("err.required", L.T("lbl.name")));
            Row r = new Row().Set("NameAr", d.Name.Trim()).Set("Phone", (d.Phone ?? "").Trim())
                .Set("IsActive", d.IsActive);
            if (d.Id == 0) d.Id = Db.Insert("RestDrivers", r); else Db.Update("RestDrivers", r, "Id=?", d.Id);
            return d.Id;
        }

        // ------------------------------------------------------------------
        // Printers
        // ------------------------------------------------------------------

        /// <summary>One printer per menu category. A category with no route
        /// of its own falls back to the default kitchen printer.</summary>
        public void SetRoute(int categoryId, string printer)
        {
            RequireSetup("settings.edit");
            Db.InTransaction(delegate
            {
                Db.Execute("DELETE FROM KitchenRoutes WHERE CategoryId=?", categoryId);
                if (!string.IsNullOrWhiteSpace(printer))
                    Db.Insert("KitchenRoutes", new Row().Set("CategoryId", categoryId).Set("PrinterName", printer.Trim()));
            });
        }

        public Dictionary<int, string> Routes()
        {
            RequireRead();
            return Db.Query("SELECT CategoryId, PrinterName FROM KitchenRoutes",
                r => new KeyValuePair<int, string>(Db.I(r, "CategoryId"), Db.S(r, "PrinterName")))
                .ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>Everything the service screen needs, in one round trip.</summary>
        public List<MenuEntry> Menu()
        {
            RequireUse();
            string basis = _s.SaleBasisFor(null);
            bool inc = _s.Company.PricesIncludeVat;
            return new List<MenuEntry>(new ItemService(_s).List(true).Select(delegate(Item it)
            {
                ItemUnit bu = it.Units.FirstOrDefault(x => x.IsBase) ?? it.Units.FirstOrDefault();
                decimal p = bu == null ? it.SalePrice : PriceService.SalePrice(it, bu, basis);
                return new MenuEntry
                {
                    Id = it.Id, CategoryId = it.CategoryId, Code = it.Code, Name = it.Name(L.Arabic),
                    IsAddon = it.IsAddon, Price = inc ? Money.R2(p * (100 + it.VatRate) / 100m) : p
                };
            }));
        }

        public List<SimpleEntity> Categories()
        {
            RequireUse();
            return new List<SimpleEntity>(new MasterService(_s).Categories().Where(c => c.IsActive));
        }

        public Document GetOrder(int orderId)
        {
            RequireUse();
            return Open(orderId);
        }

        public string TableName(int? tableId)
        {
            if (!tableId.HasValue) return "";
            return Db.Query("SELECT NameAr FROM RestTables WHERE Id=?", r => Db.S(r, "NameAr"), tableId.Value).FirstOrDefault() ?? "";
        }

        public int? OpenOrderOf(int tableId)
        {
            List<int> ids = Db.Query("SELECT Id FROM Documents WHERE RestTableId=? AND Status=? AND DocType='SI' ORDER BY Id",
                r => Db.I(r, "Id"), tableId, "D");
            // If two open orders share a table, the lowest id counts as the table's order.
            return ids.Count == 0 ? (int?)null : ids[0];
        }

        /// <summary>Open orders keyed by table, for the floor map.</summary>
        public List<TableState> Map(int? areaId)
        {
            RequireUse();
            var open = Db.Query("SELECT d.Id, d.RestTableId, d.Total, d.CreatedAt, d.GuestCount, u.UserName FROM Documents d LEFT JOIN Users u ON u.Id=d.WaiterId WHERE d.DocType='SI' AND d.Status=? AND d.RestTableId IS NOT NULL",
                r => new { Id = Db.I(r,"Id"), T = Db.I(r,"RestTableId"), Total = Db.D(r,"Total"),
                           At = Db.NT(r,"CreatedAt"), G = Db.I(r,"GuestCount"), W = Db.S(r,"UserName") }, "D");
            return new List<TableState>(Tables(areaId).Select(t =>
            {
                var o = open.FirstOrDefault(x => x.T == t.Id);
                return new TableState { Table = t, OrderId = o == null ? (int?)null : o.Id,
                    Amount = o == null ? 0 : o.Total, OpenedAt = o == null ? (DateTime?)null : o.At,
                    Guests = o == null ? 0 : o.G, Waiter = o == null ? "" : o.W };
            }));
        }

        /// <summary>Open orders across every counter not bound to a table - take-away and delivery - for the
        /// cashier to finish from its own list.</summary>
        public List<DocListRow> OpenCounterOrders()
        {
            RequireUse();
            bool prefix = CompanyService.GetSetting(Db, KeyOrderSeqPrefix, "0") == "1";
            return Db.Query("SELECT Id, DocNo, Total, OrderType, CreatedAt, OrderSeq FROM Documents WHERE DocType='SI' AND Status=? AND RestTableId IS NULL AND OrderType IN ('T','L') ORDER BY Id",
                r => new DocListRow { Id = Db.I(r,"Id"), DocNo = Db.I(r,"DocNo"), DocType = "SI",
                    Status = "D", Total = Db.D(r,"Total"), Reference = Db.S(r,"OrderType"), DocDate = Db.T(r,"CreatedAt"),
                    Label = Db.NI(r,"OrderSeq").HasValue ? (prefix ? (Db.S(r,"OrderType")=="T" ? "T" : "D") : "") + Db.NI(r,"OrderSeq").Value.ToString(CultureInfo.InvariantCulture) : "" }, "D");
        }

        private Document Open(int orderId)
        {
            Document d = Docs.Get(orderId);
            if (d == null || d.DocType != "SI" || !d.IsDraft || !OrderTypes.Valid(d.OrderType))
                throw new BusinessException(L.T("err.orderNotOpen"));
            return d;
        }

        /// <summary>Two waiters must never seat guests on the same table. A no-op
        /// update takes the table row's lock.</summary>
        private void LockTable(int tableId)
        {
            // The pair of updates leaves Seats unchanged but holds the table row locked until the
            // transaction ends, so a second waiter's OpenOrderOf waits instead of opening a
            // parallel order.
            Db.Execute("UPDATE RestTables SET Seats=Seats+1 WHERE Id=?", tableId);
            Db.Execute("UPDATE RestTables SET Seats=Seats-1 WHERE Id=?", tableId);
        }

        /// <summary>Takes the order's row lock and checks it is still an open draft.</summary>
        private Document Lock(int orderId)
        {
            // The guarded update both takes the row lock and proves the order is still an open
            // draft; anything other than one affected row means it was paid, deleted or merged
            // away.
            if (Db.Execute("UPDATE Documents SET ModifiedAt=? WHERE Id=? AND Status=? AND DocType='SI'",
                DateTime.Now, orderId, "D") != 1)
                throw new BusinessException(L.T("err.orderNotOpen"));
            return Open(orderId);
        }

        private DocLine NewLine(Document d, int itemId, decimal qty, string note, string parentKey)
        {
            Item it = new ItemService(_s).Get(itemId);
            if (it == null || !it.IsActive) throw new BusinessException(L.T("err.notFound"));
            ItemUnit bu = it.Units.FirstOrDefault(x => x.IsBase) ?? it.Units.FirstOrDefault();
            string basis = _s.SaleBasisFor(d.PartyId.HasValue ? new PartyService(_s).Get(d.PartyId.Value).PriceBasis : null);
            decimal p = bu == null ? it.SalePrice : PriceService.SalePrice(it, bu, basis);
            DocLine l = new DocLine
            {
                ItemId = it.Id, UnitId = bu == null ? (int?)null : bu.UnitId,
                Factor = bu == null ? 1m : bu.Factor, Qty = qty,
                VatRate = it.VatRate, TaxCategory = it.TaxCategory,
                LineKey = DocumentService.NewLineKey(), ParentKey = parentKey ?? "", KitchenNote = (note ?? "").Trim()
            };
            if (d.PricesIncVat) l.GrossPrice = Money.R2(p * (100 + it.VatRate) / 100m);
            else l.UnitPrice = p;
            return l;
        }

        /// <summary>Add one line. An add-on must point at a plate line on the
        /// same order. Returns the new line's key so the tablet can recolour
        /// exactly that row.</summary>
        public int AddItem(int orderId, int? tableId, string orderType, int itemId, decimal qty, string note,
            string addonOf, out string lineKey)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            if (qty <= 0) throw new BusinessException(L.T("err.qtyPositive", 1));
            string key = null; int id = 0;
            Reservation seated = null;
            Db.InTransaction(delegate
            {
                Document d;
                if (orderId == 0)
                {
                    if (!OrderTypes.Valid(orderType)) throw new BusinessException(L.T("err.orderType"));
                    if (tableId.HasValue)
                    {
                        // An inactive table keeps its id and keeps its old orders,
                        // and the seat lock below does not look at the IsActive flag.
                        List<string> live = Db.Query("SELECT NameAr FROM RestTables WHERE Id=? AND IsActive=True",
                            r => Db.S(r, "NameAr"), tableId.Value);
                        if (live.Count == 0) throw new BusinessException(L.T("err.notFound"));
                        LockTable(tableId.Value);
                        int? open = OpenOrderOf(tableId.Value);
                        d = open.HasValue ? Lock(open.Value) : Docs.NewDraft("SI");
                    }
                    else d = Docs.NewDraft("SI");

                    // Only a new draft gets table, type, waiter and number; adding to an existing
                    // order keeps them.
                    if (d.Id == 0)
                    {
                        d.TableId = tableId;
                        // A table order is always dine-in, whatever type was passed.
                        d.OrderType = tableId.HasValue ? "D" : orderType;
                        d.WaiterId = _s.User.Id;
                        GiveOrderNumber(Db, d);
                    }
                    // A reservation already seated this table, with no order on it yet: carry its head count
                    // and customer into the first order, and link the reservation to it.
                    if (d.Id == 0 && tableId.HasValue)
                    {
                        seated = ReservationService.SeatedWithoutOrder(Db, tableId.Value);
                        if (seated != null)
                        {
                            d.GuestCount = seated.Guests;
                            if (seated.PartyId.HasValue) d.PartyId = seated.PartyId;
                        }
                    }
                    // A stand-alone delivery carries its fee from the first item,
                    // so it rises and falls with the basket.
                    if (d.Id == 0 && d.OrderType == "L" && itemId != DeliveryItem())
                        EnsureFee(d, true);
                }
                else d = Lock(orderId);

                if (!string.IsNullOrEmpty(addonOf))
                {
                    DocLine parent = d.Lines.FirstOrDefault(x => x.LineKey == addonOf);
                    if (parent == null) throw new BusinessException(L.T("err.notFound"));
                    Item ao = new ItemService(_s).Get(itemId);
                    if (ao == null || !ao.IsAddon)
                        throw new BusinessException(L.T("err.notAddon", ao == null ? itemId.ToString() : ao.Name(L.Arabic)));
                }
                DocLine nl = NewLine(d, itemId, qty, note, addonOf);
                d.Lines.Add(nl);
                Order(d);
                id = Docs.SaveDraft(d);
                key = nl.LineKey;
                if (seated != null)
                    Db.Execute("UPDATE RestReservations SET OrderId=? WHERE Id=? AND OrderId IS NULL", id, seated.Id);
            });
            lineKey = key; return id;
        }

        /// <summary>Keep plates together: every add-on straight under its plate.</summary>
        private static void Order(Document d)
        {
            var ordered = new List<DocLine>();
            // Plates keep their order, each followed by its add-ons.
            foreach (DocLine l in d.Lines.Where(x => string.IsNullOrEmpty(x.ParentKey)))
            {
                ordered.Add(l);
                ordered.AddRange(d.Lines.Where(x => x.ParentKey == l.LineKey));
            }
            // Add-ons whose plate is gone are kept at the end, not lost.
            ordered.AddRange(d.Lines.Where(x => !string.IsNullOrEmpty(x.ParentKey) && !ordered.Contains(x)));
            d.Lines.Clear(); d.Lines.AddRange(ordered);
        }

        /// <summary>Qty already printed to a kitchen for one line.</summary>
        public decimal SentQty(int orderId, string lineKey)
        {
            return Db.ScalarDec("SELECT SUM(QtySent) FROM KitchenSent WHERE DocumentId=? AND LineKey=?", orderId, lineKey);
        }

        /// <summary>Change a line's quantity. ZERO OR LOWER REMOVES IT.
        /// Dropping the quantity under what the kitchen received needs a
        /// reason, tells that kitchen with a void notice and writes a
        /// negative KitchenSent row.</summary>
        public void SetQty(int orderId, string lineKey, decimal qty, string reason)
        {
            ChangeQty(orderId, lineKey, q => qty, reason);
        }

        /// <summary>The "−" button: one step down, and out of the order at zero.</summary>
        public void AdjustQty(int orderId, string lineKey, decimal delta, string reason)
        {
            ChangeQty(orderId, lineKey, q => q + delta, reason);
        }

        private void ChangeQty(int orderId, string lineKey, Func<decimal, decimal> newQty, string reason)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                DocLine l = d.Lines.FirstOrDefault(x => x.LineKey == lineKey);
                if (l == null) throw new BusinessException(L.T("err.notFound"));
                decimal q = newQty(l.Qty);
                // Zero or below takes the removal path, which drops the add-ons too.
                if (q <= 0) { RemoveLocked(d, lineKey, reason); return; }
                decimal sent = SentQty(orderId, lineKey);
                if (q < sent)
                {
                    // Going under what the kitchen got needs rest.void and a reason, and the gap
                    // is voided: 5 sent, set to 3, voids 2.
                    VoidCheck(reason, d, l, sent - q);
                    // Say it on the printer that already cooked it -
                    // that is the kitchen the food is coming out of.
                    NoticeLineOf(d, NoticeVoid, l, sent - q, reason);
                    // A negative row (3 - 5 = -2) keeps SUM(QtySent) equal to the new quantity, so
                    // the next send does not reprint it.
                    Db.Insert("KitchenSent", new Row().Set("DocumentId", orderId).Set("LineKey", l.LineKey)
                        .Set("QtySent", q - sent).Set("SentAt", DateTime.Now).Set("SentBy", _s.User.Id));
                }
                // A percentage discount is redone for the new quantity before Qty changes.
                if (l.DiscountPct > 0) l.DiscountAmt = DiscountOf(d, l, q);
                l.Qty = q;
                Docs.SaveDraft(d);
            });
        }

        public void SetNote(int orderId, string lineKey, string note)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                DocLine l = d.Lines.FirstOrDefault(x => x.LineKey == lineKey);
                if (l == null) throw new BusinessException(L.T("err.notFound"));
                string n = (note ?? "").Trim();
                // A note changed after the kitchen got the ticket is not on it unless that kitchen
                // hears again, so the printer that carries the line gets a note notice.
                if (n != (l.KitchenNote ?? "") && SentQty(d.Id, l.LineKey) > 0)
                    NoticeLineOf(d, NoticeNote, l, l.Qty, n);
                l.KitchenNote = n;
                Docs.SaveDraft(d);
            });
        }

        // ------------------------------------------------------------------
        // Kitchen routing
        // ------------------------------------------------------------------

        private string OrderLabel(Document d)
        {
            return (d.TableId.HasValue ? L.T("lbl.restTable") + " " + TableName(d.TableId) : L.T("ot." + d.OrderType))
                + " — " + L.T("lbl.orderNo", d.OrderSeq.HasValue ? OrderNoText(d, Db) : d.Id.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Today's route for an item's category, else the default kitchen printer.</summary>
        private string PrinterOf(int itemId)
        {
            Item it = new ItemService(_s).Get(itemId);
            List<KeyValuePair<int, string>> routes = Db.Query("SELECT CategoryId, PrinterName FROM KitchenRoutes",
                r => new KeyValuePair<int, string>(Db.I(r, "CategoryId"), Db.S(r, "PrinterName")));
            int route = it != null && it.CategoryId.HasValue
                ? routes.FindIndex(x => x.Key == it.CategoryId.Value) : -1;
            return route < 0 ? CompanyService.GetSetting(Db, KeyDefaultPrinter, "") : routes[route].Value;
        }

        /// <summary>The item a line's station is chosen by - its own, or the plate an add-on belongs to.</summary>
        private static int? TicketItem(Document d, DocLine l)
        {
            if (string.IsNullOrEmpty(l.ParentKey)) return l.ItemId;
            DocLine p = d.Lines.FirstOrDefault(x => x.LineKey == l.ParentKey);
            return p == null ? l.ItemId : p.ItemId;
        }

        private void Notice(int docId, string label, string kind, int? itemId, decimal qty, string text, string printer)
        {
            // Without a printer, or with kitchen routing off, no notice is written.
            if (string.IsNullOrWhiteSpace(printer) || !ActivityService.IsEnabled(Db, "kitchen-routing")) return;
            Db.Insert("KitchenNotices", new Row().Set("DocumentId", docId)
                .Set("Printer", printer.Trim()).Set("Kind", kind).Set("ItemId", Db.N(itemId))
                .Set("Qty", qty).Set("OrderLabel", Cut(label, 80)).Set("NoticeText", Cut(text, 255))
                .Set("CreatedAt", DateTime.Now).Set("CreatedBy", _s.User.Id));
        }

        private static string Cut(string s, int n)
        {
            s = (s ?? "").Trim();
            return s.Length <= n ? s : s.Substring(0, n);
        }

        /// <summary>The printer the food was cooked on, read off the ledger the kitchen wrote when it
        /// was sent. Only when nothing was ever sent for it is the printer re-derived from the live
        /// route of the line's ticket item (an add-on goes with its plate), failing that the default printer.</summary>
        private string SentPrinter(Document d, DocLine l)
        {
            List<string> ps = Db.Query(
                "SELECT Printer FROM KitchenSent WHERE DocumentId=? AND LineKey=? AND QtySent>0 ORDER BY Id DESC",
                r => Db.S(r, "Printer"), d.Id, l.LineKey);
            // The newest positive claim with a printer wins; older rows without one are skipped.
            string remembered = ps.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (remembered != null) return remembered;
            int? item = TicketItem(d, l);
            return item == null ? null : PrinterOf(item.Value);
        }

        /// <summary>A notice about one line, on the printer that cooked it.</summary>
        private void NoticeLineOf(Document d, string kind, DocLine l, decimal qty, string text)
        {
            if (l.ItemId.HasValue)
                Notice(d.Id, OrderLabel(d), kind, l.ItemId, qty, text, SentPrinter(d, l));
        }

        /// <summary>A change of the whole order - moved, became delivery, or merged - is news to every
        /// kitchen that cooked any of it: their tickets carry the table or the type.</summary>
        private void NoticeAllPrinters(Document d, int noticeDocId, string label, string text)
        {
            HashSet<string> sent = new HashSet<string>(Db.Query(
                "SELECT LineKey FROM KitchenSent WHERE DocumentId=? GROUP BY LineKey HAVING SUM(QtySent)>0",
                r => Db.S(r, "LineKey"), d.Id));
            HashSet<string> printers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DocLine l in d.Lines.Where(x => sent.Contains(x.LineKey)))
            {
                string p = SentPrinter(d, l);
                if (!string.IsNullOrWhiteSpace(p)) printers.Add(p.Trim());
            }
            foreach (string printer in printers)
                Notice(noticeDocId, label, NoticeMove, null, 0, text, printer);
        }

        /// <summary>
        /// Take the notices no printer has taken yet, as one ticket per
        /// printer. PrintedAt is the claim: the conditional update is what
        /// stops two devices printing the same notice twice.
        /// </summary>
        public List<NoticeTicket> ClaimNotices(int orderId)
        {
            RequireKitchen();
            return Db.InTransaction(delegate
            {
                // One clock for the ticket and its rows, cut to whole seconds to match
                // a timestamp column's precision.
                DateTime at = DateTime.Now; at = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerSecond));
                var rows = Db.Query("SELECT Id, Printer, Kind, ItemId, Qty, OrderLabel, NoticeText FROM KitchenNotices"
                    + " WHERE DocumentId=? AND PrintedAt IS NULL ORDER BY Id",
                    r => new { Id = Db.I(r, "Id"), P = Db.S(r, "Printer"), Kind = Db.S(r, "Kind"),
                        Item = Db.NI(r, "ItemId"), Qty = Db.D(r, "Qty"), Lbl = Db.S(r, "OrderLabel"),
                        Text = Db.S(r, "NoticeText") }, orderId);
                Dictionary<string, NoticeTicket> byPrinter = new Dictionary<string, NoticeTicket>(StringComparer.OrdinalIgnoreCase);
                ItemService ir = new ItemService(_s);
                foreach (var nr in rows)
                {
                    // The conditional update is the claim: a row another device already stamped
                    // affects zero rows and is skipped, so each notice lands on one ticket only.
                    if (Db.Execute("UPDATE KitchenNotices SET PrintedAt=?, ClaimedBy=? WHERE Id=? AND PrintedAt IS NULL",
                        at, _s.User.Id, nr.Id) != 1) continue;
                    NoticeTicket tk;
                    if (!byPrinter.TryGetValue(nr.P, out tk))
                        byPrinter[nr.P] = tk = new NoticeTicket { Printer = nr.P, OrderLabel = nr.Lbl, OrderId = orderId, At = at };
                    Item it = nr.Item.HasValue ? ir.Get(nr.Item.Value) : null;
                    tk.Lines.Add(new NoticeLine { Kind = nr.Kind, Qty = nr.Qty, Text = nr.Text,
                        Item = it == null ? "" : it.Name(L.Arabic) });
                    tk.Ids.Add(nr.Id);
                }
                return byPrinter.Values.ToList();
            });
        }

        /// <summary>Give notices back so they are not lost when the printer
        /// itself failed to produce paper.</summary>
        public void ReleaseNotices(NoticeTicket t)
        {
            RequireKitchen();
            Db.InTransaction(delegate
            {
                foreach (int id in t.Ids)
                    Db.Execute("UPDATE KitchenNotices SET PrintedAt=NULL, ClaimedBy=NULL WHERE Id=? AND DocumentId=? AND ClaimedBy=?",
                        id, t.OrderId, _s.User.Id);
            });
        }

        public int PendingNotices(int orderId)
        {
            RequireUse();
            return Db.ScalarInt("SELECT COUNT(*) FROM KitchenNotices WHERE DocumentId=? AND PrintedAt IS NULL", orderId);
        }

        /// <summary>Orders still owing a printer a notice, so a tablet that was
        /// not the one that sent them can still see them printed.</summary>
        public List<int> PendingNoticeOrders()
        {
            RequireUse();
            return Db.Query("SELECT DISTINCT DocumentId FROM KitchenNotices WHERE PrintedAt IS NULL",
                r => Db.I(r, "DocumentId"));
        }

        private void VoidCheck(string reason, Document d, DocLine l, decimal qty)
        {
            _s.Demand("rest.void");
            if (string.IsNullOrWhiteSpace(reason)) throw new BusinessException(L.T("err.voidReason"));
            new AuditService(Db).Log(_s.User, "kitchenVoid", "Document", d.Id,
                "item " + l.ItemId + " qty " + qty + ": " + reason.Trim());
        }

        /// <summary>Remove a line (and its add-ons). Anything the kitchen
        /// already printed is cooked - removing it needs rest.void and a
        /// reason, and the kitchen gets a void notice.</summary>
        public void RemoveLine(int orderId, string lineKey, string reason)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            Db.InTransaction(delegate { RemoveLocked(Lock(orderId), lineKey, reason); });
        }

        private void RemoveLocked(Document d, string lineKey, string reason)
        {
            List<DocLine> gone = d.Lines.Where(x => x.LineKey == lineKey || x.ParentKey == lineKey).ToList();
            if (gone.Count == 0) throw new BusinessException(L.T("err.notFound"));
            foreach (DocLine l in gone)
            {
                // Each line and add-on is checked by itself, so only cooked food needs the void
                // right and a reason.
                decimal s = SentQty(d.Id, l.LineKey);
                if (s > 0)
                {
                    VoidCheck(reason, d, l, s);
                    // On the printer that cooked it: an unvoided instruction is a dish made twice.
                    NoticeLineOf(d, NoticeVoid, l, s, reason);
                }
            }
            foreach (DocLine l in gone) d.Lines.Remove(l);
            // An order with no lines left is deleted, not kept as an empty draft.
            if (d.Lines.Count == 0) Docs.DeleteDraft(d.Id);
            else Docs.SaveDraft(d);
        }

        /// <summary>Move the whole order to another free table. It becomes a dine-in order,
        /// and every kitchen that cooked for it is told.</summary>
        public void MoveTable(int orderId, int toTableId)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            Db.InTransaction(delegate
            {
                if (Db.ScalarInt("SELECT COUNT(*) FROM RestTables WHERE Id=? AND IsActive=True", toTableId) != 1)
                    throw new BusinessException(L.T("err.notFound"));
                LockTable(toTableId);
                int? busy = OpenOrderOf(toTableId);
                if (busy.HasValue && busy.Value != orderId)
                    throw new BusinessException(L.T("err.tableBusy",
                        Db.Query("SELECT NameAr FROM RestTables WHERE Id=?", r => Db.S(r, "NameAr"), toTableId).FirstOrDefault()));
                Document d = Lock(orderId);
                string was = OrderLabel(d);
                d.TableId = toTableId;
                d.OrderType = "D";
                // A dine-in order drops an unsent fee; a sent one stays.
                EnsureFee(d, false);
                NoticeAllPrinters(d, d.Id, OrderLabel(d), L.T("lbl.noticeMoved", was));
                Docs.SaveDraft(d);
                new AuditService(Db).Log(_s.User, "moveTable", "Document", orderId, "to table " + toTableId);
            });
        }

        /// <summary>Fold one open order into another: lines, guests, kitchen records and
        /// unprinted notices move over, and the emptied order is deleted.</summary>
        public void Merge(int fromId, int intoId)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            if (fromId == intoId) return;
            Db.InTransaction(delegate
            {
                // Both orders are locked in id order.
                Document first = Lock(Math.Min(fromId, intoId));
                Document second = Lock(Math.Max(fromId, intoId));
                Document src = first.Id == fromId ? first : second;
                Document dst = first.Id == intoId ? first : second;
                // Notices are written under the destination id, since the source order is deleted
                // below.
                NoticeAllPrinters(src, dst.Id, OrderLabel(src), L.T("lbl.noticeMerged", OrderLabel(dst)));
                dst.Lines.AddRange(src.Lines);
                dst.GuestCount += src.GuestCount;
                int fee = DeliveryItem();
                if (fee != 0)
                {
                    // At most one delivery fee, and only on a delivery.
                    List<DocLine> fees = dst.Lines.Where(x => x.ItemId == fee && string.IsNullOrEmpty(x.ParentKey)).ToList();
                    // A delivery keeps its first fee; any other order type drops all of them.
                    foreach (DocLine f in fees.Skip(dst.OrderType == "L" ? 1 : 0))
                        dst.Lines.Remove(f);
                }
                Order(dst);
                Docs.SaveDraft(dst);
                // Kitchen history and unprinted notices follow the lines to the surviving order
                // before the source is deleted; printed notices stay where they were.
                Db.Execute("UPDATE KitchenSent SET DocumentId=? WHERE DocumentId=?", intoId, fromId);
                Db.Execute("UPDATE KitchenNotices SET DocumentId=? WHERE DocumentId=? AND PrintedAt IS NULL", intoId, fromId);
                Docs.DeleteDraft(fromId);
                new AuditService(Db).Log(_s.User, "mergeOrders", "Document", intoId, "merged " + fromId);
            });
        }

        /// <summary>Turn the order into a delivery for a customer and driver. An order that was
        /// not a delivery yet frees its table, tells its kitchens and picks up the fee.</summary>
        public void SetDelivery(int orderId, int? partyId, int? driverId)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                bool becomesDelivery = d.OrderType != "L";
                string was = OrderLabel(d);
                d.OrderType = "L";
                d.TableId = null;
                d.PartyId = partyId;
                d.DriverId = driverId;
                if (becomesDelivery)
                {
                    NoticeAllPrinters(d, d.Id, OrderLabel(d), L.T("lbl.noticeDelivery", was));
                    EnsureFee(d, true);
                }
                Docs.SaveDraft(d);
            });
        }

        /// <summary>Change the order's head count once the party is seated.</summary>
        public void SetGuests(int orderId, int guests)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                d.GuestCount = Math.Max(0, guests);
                Docs.SaveDraft(d);
            });
        }

        // ------------------------------------------------------------------
        // Kitchen tickets
        // ------------------------------------------------------------------

        public List<KitchenTicket> PendingTickets(int orderId)
        {
            RequireKitchen();
            return BuildTickets(Open(orderId));
        }

        private List<KitchenTicket> BuildTickets(Document d)
        {
            Dictionary<int, string> routes = Routes();
            int delivery = DeliveryItem();
            string fallback = CompanyService.GetSetting(Db, KeyDefaultPrinter, "");
            var items = new ItemService(_s);
            var byPrinter = new Dictionary<string, KitchenTicket>(StringComparer.OrdinalIgnoreCase);
            string table = d.TableId.HasValue
                ? Db.Query("SELECT NameAr FROM RestTables WHERE Id=?", r => Db.S(r, "NameAr"), d.TableId.Value).FirstOrDefault()
                : "";

            foreach (DocLine l in d.Lines.Where(x => string.IsNullOrEmpty(x.ParentKey) && x.ItemId.HasValue))
            {
                if (l.ItemId.Value == delivery) continue;           // the fee never reaches the kitchen
                // What is left to cook is ordered quantity minus net sent; negative rows from
                // voids and splits count here.
                decimal todo = l.Qty - SentQty(d.Id, l.LineKey);
                // A plate already sent goes out again, as a reprint, when one of its
                // add-ons has not been sent yet.
                List<DocLine> addons = d.Lines.Where(x => x.ParentKey == l.LineKey && x.ItemId.HasValue).ToList();
                // A plate counts as due when it or any add-on has quantity unsent.
                bool due = todo > 0 || addons.Any(a => a.Qty - SentQty(d.Id, a.LineKey) > 0);
                if (todo <= 0 && !due)
                    continue;

                Item it = items.Get(l.ItemId.Value);
                string printer = it.CategoryId.HasValue && routes.ContainsKey(it.CategoryId.Value)
                    ? routes[it.CategoryId.Value] : fallback;
                // With no route and no default printer the line is left out and stays pending.
                if (string.IsNullOrWhiteSpace(printer)) continue;

                KitchenTicket tk;
                if (!byPrinter.TryGetValue(printer, out tk))
                    byPrinter[printer] = tk = new KitchenTicket { Printer = printer, OrderId = d.Id,
                        OrderNo = d.DocNo, Table = table, OrderType = d.OrderType,
                        At = DateTime.Now, Waiter = _s.User.UserName, DailyNo = OrderNoText(d, Db) };

                KitchenLine kl = new KitchenLine { LineKey = l.LineKey, Item = it.Name(L.Arabic), Note = l.KitchenNote, Qty = todo > 0 ? todo : l.Qty, Reprint = todo <= 0 };
                if (todo > 0) kl.Todo[l.LineKey] = todo;
                foreach (DocLine a in addons)
                {
                    kl.Addons.Add(items.Get(a.ItemId.Value).Name(L.Arabic) + (a.Qty != 1 ? " ×" + Money.Q(a.Qty) : ""));
                    decimal atodo = a.Qty - SentQty(d.Id, a.LineKey);
                    if (atodo > 0) kl.Todo[a.LineKey] = atodo;
                }
                tk.Lines.Add(kl);
            }
            return byPrinter.Values.ToList();
        }

        /// <summary>Take the pending quantities for printing, and say so in
        /// the database - that is the whole fight over printing twice: two
        /// tablets tapping Send at once cannot both get printed paper, one of
        /// them simply finds nothing left to claim.</summary>
        public List<KitchenTicket> ClaimTickets(int orderId)
        {
            RequireKitchen();
            return Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                var tickets = BuildTickets(d);
                // Each claim row carries its printer and item, so a release and the
                // kitchen report can read them without the draft.
                var rowItem = d.Lines.Where(x => x.ItemId.HasValue).ToDictionary(x => x.LineKey, x => x.ItemId.Value);

                DateTime at = DateTime.Now;
                foreach (KitchenTicket tk in tickets)
                    foreach (KitchenLine kl in tk.Lines)
                        foreach (var kv in kl.Todo)
                            tk.ClaimIds.Add(Db.Insert("KitchenSent", new Row().Set("DocumentId", orderId)
                                .Set("LineKey", kv.Key).Set("QtySent", kv.Value)
                                .Set("SentAt", at).Set("SentBy", _s.User.Id)
                                .Set("Printer", tk.Printer)
                                .Set("ItemId", rowItem.ContainsKey(kv.Key) ? (object)rowItem[kv.Key] : DBNull.Value)));
                return tickets;
            });
        }

        /// <summary>Claims the pending tickets without handing them back.</summary>
        public void MarkSent(int orderId)
        {
            ClaimTickets(orderId);
        }

        /// <summary>Give a claimed ticket back when the printer produced no
        /// paper - otherwise the kitchen is quietly one ticket down while
        /// every screen says it was dealt with.</summary>
        public void ReleaseTicket(KitchenTicket t)
        {
            RequireKitchen();
            Db.InTransaction(delegate
            {
                foreach (int id in t.ClaimIds)
                {
                    var prev = Db.Query("SELECT LineKey, QtySent, Printer, ItemId FROM KitchenSent WHERE Id=? AND DocumentId=? AND SentBy=?",
                        r => new { K = Db.S(r, "LineKey"), Q = Db.D(r, "QtySent"), P = Db.S(r, "Printer"), I = Db.NI(r, "ItemId") }, id, t.OrderId, _s.User.Id).FirstOrDefault();
                    // A row not claimed by this user, or not in this order, is passed over.
                    if (prev == null || prev.Q <= 0) continue;
                    // Never reverse more than is still booked for the line.
                    decimal give = Math.Min(prev.Q, Math.Max(0, SentQty(t.OrderId, prev.K)));
                    if (give <= 0) continue;
                    Db.Insert("KitchenSent", new Row().Set("DocumentId", t.OrderId).Set("LineKey", prev.K)
                        .Set("QtySent", -give).Set("SentAt", DateTime.Now).Set("SentBy", _s.User.Id)
                        // The same printer and item as the claim it reverses.
                        .Set("Printer", prev.P).Set("ItemId", Db.N(prev.I)));
                }
            });
        }

        /// <summary>The largest discount percentage a non-admin user may give.</summary>
        public decimal MaxDiscount()
        {
            decimal d;
            return decimal.TryParse(CompanyService.GetSetting(Db, KeyMaxDiscount, "10"),
                NumberStyles.Number, CultureInfo.InvariantCulture, out d) ? d : 10m;
        }

        public void SetMaxDiscount(decimal pct)
        {
            _s.Demand("users.manage");
            if (pct < 0 || pct > 100) throw new BusinessException(L.T("err.discountPct"));
            CompanyService.SetSetting(Db, KeyMaxDiscount, pct.ToString(CultureInfo.InvariantCulture));
            new AuditService(Db).Log(_s.User, "restMaxDiscount", "Settings", 0, Money.Q(pct) + "%");
        }

        /// <summary>A discount on one line (lineKey) or the whole order
        /// (lineKey=null). Zero clears it and needs no reason; anything
        /// else is refused past the cashier's own ceiling and logged when
        /// it is - a waiter who can discount freely is a till that never
        /// balances.</summary>
        public void SetDiscount(int orderId, string lineKey, decimal pct, string reason)
        {
            RequireUse(); _s.Demand("rest.discount");
            if (pct < 0 || pct > 100) throw new BusinessException(L.T("err.discountPct"));
            // Admins skip the ceiling but keep the 0 to 100 range.
            if (!_s.User.IsAdmin && pct > MaxDiscount())
                throw new BusinessException(L.T("err.discountMax", Money.Q(MaxDiscount())));
            // Zero clears the discount and needs no reason.
            if (pct > 0 && string.IsNullOrWhiteSpace(reason)) throw new BusinessException(L.T("err.discountReason"));
            Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                // Null means the whole order, add-ons and fee included.
                List<DocLine> lines = lineKey == null ? d.Lines.ToList()
                    : d.Lines.Where(x => x.LineKey == lineKey).ToList();
                if (lines.Count == 0) throw new BusinessException(L.T("err.notFound"));
                foreach (DocLine l in lines)
                {
                    l.DiscountPct = pct;
                    l.DiscountAmt = DiscountOf(d, l, l.Qty);
                }
                Docs.SaveDraft(d);
                new AuditService(Db).Log(_s.User, "restDiscount", "Document", d.Id,
                    Money.Q(pct) + "% " + (lineKey == null ? "order" : "line " + lineKey) + ": " + (reason ?? "").Trim());
            });
        }

        private static decimal DiscountOf(Document d, DocLine l, decimal qty)
        {
            return Money.R2(qty * (d.PricesIncVat ? l.GrossPrice : l.UnitPrice) * l.DiscountPct / 100m);
        }

        public int DeliveryItem()
        {
            int id; int.TryParse(CompanyService.GetSetting(Db, KeyDeliveryItem, ""), out id);
            return id;
        }

        public void SetDeliveryItem(int? itemId)
        {
            RequireSetup("settings.edit");
            if (itemId.HasValue)
            {
                Item it = new ItemService(_s).Get(itemId.Value);
                if (it == null) throw new BusinessException(L.T("err.notFound"));
                // It must behave like a stock-free service row: no stock (or it would
                // block every delivery with "insufficient stock"), no recipe to walk,
                // not an add-on (which needs a plate to hang off - nothing does - and
                // would only ever be silently cleared from an order again).
                if (!it.IsActive || it.ItemType == "S" || it.IsAddon || new RecipeService(_s).HasRecipe(it.Id))
                    throw new BusinessException(L.T("err.feeItem"));
            }
            CompanyService.SetSetting(Db, KeyDeliveryItem, itemId.HasValue ? itemId.Value.ToString() : "");
        }

        /// <summary>Add the delivery fee line when wanted, or drop it when not
        /// wanted and not yet sent to the kitchen.</summary>
        private void EnsureFee(Document d, bool want)
        {
            int fee = DeliveryItem();
            if (fee == 0) return;
            // A fee item gone inactive is not added.
            if (want && 0 == Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Id=? AND IsActive=True", fee)) return;

            DocLine l = d.Lines.FirstOrDefault(x => x.ItemId == fee && string.IsNullOrEmpty(x.ParentKey));
            if (want && l == null) d.Lines.Add(NewLine(d, fee, 1, null, null));
            else if (!want && l != null && (d.Id == 0 || SentQty(d.Id, l.LineKey) == 0)) d.Lines.Remove(l);
        }

        // ------------------------------------------------------------------
        // Split
        // ------------------------------------------------------------------

        private static DocLine Part(DocLine l, decimal q)
        {
            return new DocLine { ItemId = l.ItemId, UnitId = l.UnitId, Factor = l.Factor, Qty = q,
                GrossPrice = l.GrossPrice, UnitPrice = l.UnitPrice, VatRate = l.VatRate,
                TaxCategory = l.TaxCategory, Description = l.Description, KitchenNote = l.KitchenNote,
                LineKey = DocumentService.NewLineKey(), ParentKey = "", DiscountPct = l.DiscountPct,
                DiscountAmt = l.Qty == 0 ? 0 : Money.R2(l.DiscountAmt * q / l.Qty) };
        }

        private Document BuildPart(Document d, IDictionary<string, decimal> take, Dictionary<DocLine, DocLine> map)
        {
            Document part = Docs.NewDraft("SI");
            part.OrderType = d.OrderType;
            part.TableId = null;
            part.WaiterId = d.WaiterId; part.PartyId = d.PartyId;
            part.DriverId = d.DriverId; part.PricesIncVat = d.PricesIncVat;
            part.OrderSeq = d.OrderSeq; part.OrderSeqDate = d.OrderSeqDate; part.WarehouseId = d.WarehouseId; part.CostCenterId = d.CostCenterId;

            foreach (var kv in take)
            {
                if (kv.Value <= 0) continue;
                DocLine l = d.Lines.FirstOrDefault(x => x.LineKey == kv.Key);
                if (l == null) throw new BusinessException(L.T("err.notFound"));
                // More than the line holds is refused; zero or negative quantities are skipped.
                if (kv.Value > l.Qty) throw new BusinessException(L.T("err.splitQty", Money.Q(l.Qty)));
                DocLine pl = Part(l, kv.Value);
                map[l] = pl;
                part.Lines.Add(pl);
            }
            // Keep each add-on with its plate when both land in the part.
            foreach (var kv in map)
                if (!string.IsNullOrEmpty(kv.Key.ParentKey))
                {
                    DocLine parent = map.Keys.FirstOrDefault(x => x.LineKey == kv.Key.ParentKey);
                    // An add-on keeps its plate only when the plate is in the same part.
                    if (parent != null) kv.Value.ParentKey = map[parent].LineKey;
                }
            if (part.Lines.Count == 0) throw new BusinessException(L.T("err.splitNothing"));
            return part;
        }

        /// <summary>What a part would cost, for the split dialog.</summary>
        public decimal PartTotal(int orderId, IDictionary<string, decimal> take)
        {
            RequireUse();
            Document part = BuildPart(Open(orderId), take, new Dictionary<DocLine, DocLine>());
            DocumentService.Calculate(part);
            return part.Total;
        }

        /// <summary>Pay one seat, leave the rest sitting on the table. The
        /// paid half is its own invoice with its own number.</summary>
        public int PayPart(int orderId, IDictionary<string, decimal> take, string payMode,
            int? cashBankId, decimal? expectedTotal, IList<DocPayment> parts = null)
        {
            RequireUse();
            _s.Demand(Perm.DocCreate("SI"));
            return Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                var map = new Dictionary<DocLine, DocLine>();
                Document rest = BuildPart(d, take, map);
                // Taking every line in full would pay the whole order as a split; Pay is the path
                // for that.
                if (map.All(kv => kv.Value.Qty >= kv.Key.Qty) && map.Count == d.Lines.Count)
                    throw new BusinessException(L.T("err.splitAll"));

                // What the kitchen already received for the paid part moves with it:
                // taken off the open order's record and written on the paid invoice.
                var sold = new List<KeyValuePair<string, decimal>>();
                foreach (var kv in map)
                {
                    DocLine ol = kv.Key, pl = kv.Value;
                    // Only what the kitchen got, and no more than the part takes, moves: 3 sent of
                    // 5, paying 4, moves 3.
                    decimal s = Math.Min(pl.Qty, SentQty(d.Id, ol.LineKey));
                    if (s > 0)
                    {
                        // A negative row takes the moved quantity off the open order's ledger so
                        // it is not counted twice.
                        Db.Insert("KitchenSent", new Row().Set("DocumentId", orderId).Set("LineKey", ol.LineKey)
                            .Set("QtySent", -s).Set("SentAt", DateTime.Now).Set("SentBy", _s.User.Id));
                        sold.Add(new KeyValuePair<string, decimal>(pl.LineKey, s));
                    }
                    ol.Qty -= pl.Qty;
                    // A percentage discount is recomputed on the smaller quantity; a fixed amount
                    // loses the share the part took.
                    ol.DiscountAmt = ol.DiscountPct > 0 ? DiscountOf(d, ol, ol.Qty) : ol.DiscountAmt - pl.DiscountAmt;
                }
                d.Lines.RemoveAll(x => x.Qty <= 0);
                foreach (DocLine l in d.Lines)
                    if (!string.IsNullOrEmpty(l.ParentKey) && !d.Lines.Any(x => x.LineKey == l.ParentKey)) l.ParentKey = "";
                Docs.SaveDraft(d);

                ApplyPayment(rest, payMode, cashBankId, parts);
                rest.DocDate = DateTime.Today;
                DocumentService.Calculate(rest);
                // The total is checked after payment and recalculation so a change made meanwhile
                // on another device aborts the whole transaction.
                if (expectedTotal.HasValue && rest.Total != expectedTotal.Value)
                    throw new BusinessException(L.T("err.orderChanged", Money.F(rest.Total)));
                int id = Docs.SaveAndPost(rest);

                // The paid invoice gets the sent quantities under its new line keys, after posting
                // gives it an id.
                foreach (var s in sold)
                    Db.Insert("KitchenSent", new Row().Set("DocumentId", id).Set("LineKey", s.Key)
                        .Set("QtySent", s.Value).Set("SentAt", DateTime.Now).Set("SentBy", _s.User.Id));
                new AuditService(Db).Log(_s.User, "splitPay", "Document", d.Id, "paid part as invoice " + id);
                return id;
            });
        }

        private void ApplyPayment(Document d, string payMode, int? cashBankId, IList<DocPayment> parts)
        {
            if (payMode == "M")
            {
                if (parts == null || parts.Count < 2) throw new BusinessException(L.T("err.mixedParts"));
                d.PayMode = "M";
                d.Payments = parts.Select(p => new DocPayment { PayMode = p.PayMode, CashBankId = p.CashBankId, Amount = p.Amount }).ToList();
                // The first part's box stands as the document's box.
                d.CashBankId = d.Payments[0].CashBankId;
            }
            else
            {
                d.Payments = new List<DocPayment>();
                if (payMode == "R")
                {
                    if (!d.PartyId.HasValue) throw new BusinessException(L.T("err.noParty", L.T("party.C")));
                    d.PayMode = "R"; d.CashBankId = null;
                }
                else
                {
                    if (!cashBankId.HasValue) throw new BusinessException(L.T("err.payBox"));
                    string kind = Convert.ToString(Db.Scalar("SELECT Kind FROM CashBanks WHERE Id=?", cashBankId.Value));
                    // Cash pays into a cash box only, any other mode into a bank.
                    if (payMode == "C" ? kind != "C" : kind != "B")
                        throw new BusinessException(L.T("err.payBoxKind"));
                    d.PayMode = payMode; d.CashBankId = cashBankId;
                }
            }
        }

        // ------------------------------------------------------------------
        // Kitchen waste: food ordered but burned or thrown away ("food
        // wasted by preparation") becomes an adjustment-out. It runs
        // inventory value down and HITS COGS - which is the point: the
        // month's profit must show the loss, not hide it.
        // ------------------------------------------------------------------

        /// <summary>
        /// Draft an adjustment from the kitchen's void notices in a window,
        /// so burned food is written off exactly once however many times the
        /// cashier stamps the button. Returns the draft's id, 0 if nothing
        /// new had been voided.
        /// </summary>
        public int WasteDraft(DateTime from, DateTime to)
        {
            _s.Demand(Perm.DocCreate("AO"));
            ActivityService.Require(Db, "touch-pos");
            return Db.InTransaction(delegate
            {
                // Writing the lock setting first makes a competing run wait on that row,
                // so two runs cannot claim the same notices.
                CompanyService.SetSetting(Db, "rest.wasteLock", DateTime.Now.Ticks.ToString());
                // Only cancellations of food the kitchen already received.
                var rows = Db.Query("SELECT Id, ItemId, Qty, WasteDocId FROM KitchenNotices"
                    + " WHERE Kind=? AND ItemId IS NOT NULL AND CreatedAt>=? AND CreatedAt<?",
                    r => new { Id = Db.I(r, "Id"), Item = Db.I(r, "ItemId"), Qty = Db.D(r, "Qty"),
                        W = Db.NI(r, "WasteDocId") }, NoticeVoid, from.Date, to.Date.AddDays(1));
                // A notice is taken only while the adjustment that claimed it is live; one claimed
                // by a cancelled adjustment can be claimed again.
                List<int> claimedBy = rows.Where(x => x.W.HasValue).Select(x => x.W.Value).Distinct().ToList();
                HashSet<int> live = new HashSet<int>(claimedBy.Count == 0 ? new List<int>()
                    : Db.Query("SELECT Id FROM Documents WHERE DocType='AO' AND Status<>'C' AND Id IN (" + string.Join(",", claimedBy.Select(x => x.ToString()).ToArray()) + ")", r => Db.I(r, "Id")));
                // Notices never claimed, or claimed by an adjustment now cancelled, are taken;
                // ones held by a live adjustment are skipped so food is written off once.
                var todo = rows.Where(x => !x.W.HasValue || !live.Contains(x.W.Value)).ToList();
                var byItem = new ItemService(_s);
                SortedDictionary<int, decimal> want = new SortedDictionary<int, decimal>();
                var claimed = new List<int>();
                foreach (var nr in todo)
                {
                    var comps = RecipeService.Components(Db, nr.Item);
                    Item it = byItem.Get(nr.Item);
                    if (comps.Count > 0)
                    {
                        // Recipe components scale by the voided quantity: 2 burgers voided with
                        // 0.15 of mince each add 0.3 to the mince line.
                        foreach (var c in comps) { decimal t; want.TryGetValue(c.Key, out t); want[c.Key] = t + c.Value * nr.Qty; }
                    }
                    else if (it != null && it.ItemType == "S")
                    {
                        decimal t; want.TryGetValue(nr.Item, out t); want[nr.Item] = t + nr.Qty;
                    }
                    else continue;                      // not stock, no recipe: nothing on the shelf
                    claimed.Add(nr.Id);
                }
                if (want.Count == 0) return 0;

                Document d = Docs.NewDraft("AO");
                // A window ending in the future is dated today.
                d.DocDate = to.Date > DateTime.Today ? DateTime.Today : to.Date;
                d.Reference = L.T("lbl.kitchenWaste");
                d.Notes = L.T("lbl.wasteNotes", Money.Dt(from), Money.Dt(to), claimed.Count);
                foreach (var kv in want)
                {
                    Item it = byItem.Get(kv.Key);
                    d.Lines.Add(new DocLine { ItemId = kv.Key, UnitId = it.BaseUnitId, Factor = 1,
                        Qty = Money.R4(kv.Value) });
                }
                int id = Docs.SaveDraft(d);
                foreach (int n in claimed)
                    Db.Execute("UPDATE KitchenNotices SET WasteDocId=? WHERE Id=?", id, n);
                new AuditService(Db).Log(_s.User, "kitchenWaste", "Document", id, claimed.Count + " cancellations");
                return id;
            });
        }

        // ------------------------------------------------------------------
        // Reports
        // ------------------------------------------------------------------

        private void RequireReports()
        {
            _s.Demand("reports.view");
            ActivityService.Require(Db, "touch-pos");
        }

        private static string Period(DateTime from, DateTime to)
        {
            return L.T("lbl.from") + " " + Money.Dt(from) + "  " + L.T("lbl.to") + " " + Money.Dt(to);
        }

        public ReportResult SalesByOrderType(DateTime from, DateTime to)
        {
            RequireReports();
            ReportResult rep = new ReportResult { Title = L.T("rpt.restByType"), Subtitle = Period(from, to) };
            rep.Col(L.T("col.orderType"), ColKind.Text, 2).Col(L.T("col.count"), ColKind.Int, .8f)
               .Col(L.T("col.net"), ColKind.Money, 1.2f).Col(L.T("col.vat"), ColKind.Money, 1).Col(L.T("col.total"), ColKind.Money, 1.2f);
            var rows = Db.Query("SELECT OrderType, COUNT(*) AS N, SUM(Total) AS T, SUM(VatTotal) AS V FROM Documents WHERE DocType='SI' AND Status=? AND DocDate>=? AND DocDate<=? GROUP BY OrderType",
                r => new { OrderType = Db.S(r,"OrderType"), N = Db.I(r,"N"), T = Db.D(r,"T"), V = Db.D(r,"V") }, "P", from.Date, to.Date);
            int n = 0; decimal net = 0, vat = 0, tot = 0;
            // Invoices with no order type get a row of their own.
            foreach (string type in new[] { "D", "T", "L", "" })
            {
                var s = rows.Where(x => (x.OrderType ?? "") == type).ToList();
                if (s.Count == 0) continue;
                int c = s.Sum(x => x.N); decimal t = s.Sum(x => x.T), v = s.Sum(x => x.V);
                rep.Add(0, type == "" ? L.T("ot.none") : L.T("ot." + type), c, t - v, v, t);
                n += c; net += t - v; vat += v; tot += t;
            }
            rep.Totals = new object[] { L.T("lbl.total"), n, net, vat, tot };
            rep.FooterLines.Add(L.T("lbl.restReportNote"));
            return rep;
        }

        public ReportResult SalesByWaiter(DateTime from, DateTime to)
        {
            RequireReports();
            ReportResult rep = new ReportResult { Title = L.T("rpt.restByWaiter"), Subtitle = Period(from, to) };
            rep.Col(L.T("col.user"), ColKind.Text, 2).Col(L.T("col.count"), ColKind.Int, .8f).Col(L.T("col.guests"), ColKind.Int, .8f)
               .Col(L.T("col.total"), ColKind.Money, 1.2f).Col(L.T("col.average"), ColKind.Money, 1.2f);
            var rows = Db.Query("SELECT d.WaiterId, u.UserName, COUNT(*) AS N, SUM(d.GuestCount) AS G, SUM(d.Total) AS T FROM Documents d LEFT JOIN Users u ON u.Id=d.WaiterId WHERE d.DocType='SI' AND d.Status=? AND d.DocDate>=? AND d.DocDate<=? AND d.WaiterId IS NOT NULL GROUP BY d.WaiterId, u.UserName ORDER BY u.UserName",
                r => new { U = Db.S(r,"UserName"), N = Db.I(r,"N"), G = Db.I(r,"G"), T = Db.D(r,"T") }, "P", from.Date, to.Date);
            foreach (var x in rows)
                rep.Add(0, x.U, x.N, x.G, x.T, x.N == 0 ? 0 : Money.R2(x.T / x.N));
            rep.Totals = new object[] { L.T("lbl.total"), rows.Sum(x => x.N), rows.Sum(x => x.G), rows.Sum(x => x.T), null };
            rep.FooterLines.Add(L.T("lbl.restReportNote"));
            return rep;
        }

        /// <summary>The delivery tally, bundled by driver: who handed which
        /// orders over, how much each was worth, and what came back cash.</summary>
        public ReportResult DeliveryByDriver(DateTime from, DateTime to)
        {
            RequireReports();
            ReportResult rep = new ReportResult { Title = L.T("rpt.restDelivery"), Subtitle = Period(from, to), Landscape = true };
            rep.Col(L.T("lbl.driver"), ColKind.Text, 1.6f).Col(L.T("col.date"), ColKind.Date, 1)
               .Col(L.T("col.no"), ColKind.Int, .8f).Col(L.T("lbl.customer"), ColKind.Text, 2)
               .Col(L.T("lbl.payMode"), ColKind.Text, 1).Col(L.T("col.total"), ColKind.Money, 1.2f);
            var rows = Db.Query(
                "SELECT d.Id, d.DocDate, d.DocNo, d.PayMode, d.Total, dr.NameAr AS Driver, p.NameAr AS PName, p.NameEn AS PNameEn"
                + " FROM (Documents d LEFT JOIN RestDrivers dr ON dr.Id=d.DriverId) LEFT JOIN Parties p ON p.Id=d.PartyId"
                + " WHERE d.DocType='SI' AND d.Status=? AND d.OrderType=? AND d.DocDate>=? AND d.DocDate<=? ORDER BY dr.NameAr, d.DocDate, d.DocNo",
                r => new { Id = Db.I(r,"Id"), D = Db.T(r,"DocDate"), No = Db.I(r,"DocNo"), Pm = Db.S(r,"PayMode"),
                           T = Db.D(r,"Total"), Dr = Db.S(r,"Driver"),
                           P = L.Arabic || Db.S(r,"PNameEn")=="" ? Db.S(r,"PName") : Db.S(r,"PNameEn") },
                "P", "L", from.Date, to.Date);
            foreach (var x in rows)
                rep.Add(x.Id, x.Dr == "" ? L.T("lbl.noDriver") : x.Dr, x.D, x.No, x.P,
                    string.IsNullOrEmpty(x.Pm) ? "" : L.T("pay." + x.Pm), x.T);
            rep.Totals = new object[] { L.T("lbl.total"), null, rows.Count, null, null, rows.Sum(x => x.T) };

            foreach (var g in rows.GroupBy(x => x.Dr))
            {
                decimal cash = g.Where(x => x.Pm == "C").Sum(x => x.T)
                    + g.Where(x => x.Pm == "M").Sum(x => Db.ScalarDec(
                        "SELECT SUM(Amount) FROM DocPayments WHERE DocumentId=? AND PayMode=?", x.Id, "C"));
                rep.FooterLines.Add((g.Key == "" ? L.T("lbl.noDriver") : g.Key) + ": " + g.Count()
                    + " — " + Money.F(g.Sum(x => x.T)) + "  (" + L.T("pay." + "C") + " " + Money.F(cash) + ")");
            }
            return rep;
        }

        /// <summary>How many of each plate each kitchen printer was sent in the
        /// window, with the quantities voided there and the net.</summary>
        public ReportResult KitchenReport(DateTime from, DateTime to)
        {
            RequireReports();
            ReportResult rep = new ReportResult { Title = L.T("rpt.restKitchen"), Subtitle = Period(from, to), Landscape = true };
            rep.Col(L.T("col.printer"), ColKind.Text, 1.4f).Col(L.T("col.item"), ColKind.Text, 2.4f)
               .Col(L.T("col.kitchenSent"), ColKind.Qty, 1).Col(L.T("col.kitchenCancelled"), ColKind.Qty, 1)
               .Col(L.T("col.kitchenNet"), ColKind.Qty, 1);
            // Only KitchenSent rows that carry both a printer and an item are counted.
            var sent = Db.Query("SELECT Printer, ItemId, SUM(QtySent) AS Q FROM KitchenSent WHERE Printer IS NOT NULL AND ItemId IS NOT NULL AND SentAt>=? AND SentAt<?"
                + " GROUP BY Printer, ItemId",
                r => new { P = Db.S(r,"Printer"), I = Db.I(r,"ItemId"), Q = Db.D(r,"Q") }, from.Date, to.Date.AddDays(1));
            var void_ = Db.Query("SELECT Printer, ItemId, SUM(Qty) AS Q FROM KitchenNotices WHERE Kind=? AND ItemId IS NOT NULL AND CreatedAt>=? AND CreatedAt<? GROUP BY Printer, ItemId",
                r => new { P = Db.S(r,"Printer"), I = Db.I(r,"ItemId"), Q = Db.D(r,"Q") }, NoticeVoid, from.Date, to.Date.AddDays(1));
            var stations = sent.Select(x => x.P + "|" + x.I).Union(void_.Select(x => x.P + "|" + x.I))
                .Distinct().ToList();
            ItemService items = new ItemService(_s);
            decimal sQty = 0, wQty = 0;
            foreach (string key in stations.OrderBy(x => x))
            {
                // The last '|' splits, so a printer name with '|' stays whole.
                string p = key.Substring(0, key.LastIndexOf('|'));
                int item = int.Parse(key.Substring(key.LastIndexOf('|') + 1));
                decimal s = sent.Where(x => x.P == p && x.I == item).Sum(x => x.Q);
                decimal v = void_.Where(x => x.P == p && x.I == item).Sum(x => x.Q);
                Item it = items.Get(item);
                rep.Add(RowLink.ToItem(item), p, it == null ? item.ToString() : it.Name(L.Arabic), s, v, s - v);
                sQty += s; wQty += v;
            }
            rep.Totals = new object[] { L.T("lbl.total"), null, sQty, wQty, sQty - wQty };
            return rep;
        }

        /// <summary>Everything thrown back at the kitchen - and why.</summary>
        public ReportResult KitchenVoids(DateTime from, DateTime to)
        {
            _s.Demand("audit.view");
            ActivityService.Require(Db, "touch-pos");
            ReportResult rep = new ReportResult { Title = L.T("rpt.restVoids"), Subtitle = Period(from, to), Landscape = true };
            rep.Col(L.T("col.time"), ColKind.Text, 1.3f).Col(L.T("col.user"), ColKind.Text, 1.2f)
               .Col(L.T("lbl.orderNoShort"), ColKind.Int, .8f).Col(L.T("col.description"), ColKind.Text, 4);
            var rows = Db.Query("SELECT LoggedAt, UserName, EntityId, Details FROM AuditLog WHERE ActionCode='kitchenVoid' AND LoggedAt>=? AND LoggedAt<? ORDER BY LoggedAt",
                r => new { At = Db.T(r,"LoggedAt"), U = Db.S(r,"UserName"), Id = Db.I(r,"EntityId"), D = Db.S(r,"Details") },
                from.Date, to.Date.AddDays(1));
            foreach (var x in rows)
                rep.Add(x.Id, x.At.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), x.U, x.Id, x.D);
            rep.Totals = new object[] { L.T("lbl.total"), null, rows.Count, null };
            return rep;
        }

        public int Pay(int orderId, string payMode, int? cashBankId, decimal? expectedTotal = null,
            IList<DocPayment> parts = null)
        {
            RequireUse();
            return Db.InTransaction(delegate
            {
                Document d = Lock(orderId);
                // A total changed since the screen showed it aborts payment.
                if (expectedTotal.HasValue && d.Total != expectedTotal.Value)
                    throw new BusinessException(L.T("err.orderChanged", Money.F(d.Total)));
                ApplyPayment(d, payMode, cashBankId, parts);
                d.DocDate = DateTime.Today;
                return Docs.SaveAndPost(d);
            });
        }
    }
}
