/*
 * Reads goods documents from the database and prepares new unsaved drafts, all through the
 * session's database. Get loads a header row through MapDoc, then its lines through MapLine in
 * line order, plus payment split rows when PayMode is "M" and advance settlement rows when the
 * type is "SI". GetByNo turns a type and number into an id and hands off to Get. List checks view
 * permission, then relies on ListAll, which builds a parameterized query from the filter, filters
 * free text in memory and fills open balances. NewDraft fills defaults from the document type,
 * company settings, the first warehouse, a cash box, the default cost center and the quote
 * template.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // خدمة مستندات البضاعة.
    public sealed partial class DocumentService
    {
        private const string EvidenceLockKey = "a49.evidenceLock";

        /// <summary>
        /// The session supplies the database and the permission checks; the Db property reads it
        /// again on every access rather than caching it.
        /// </summary>
        private readonly Session _s;
        private Db Db { get { return _s.Db; } }
        public DocumentService(Session s) { _s = s; }

        public static string FailurePoint;

        internal bool VatSettlement;
        internal string Caller;

        internal bool SystemPosting;
        internal bool CommissionCancel;

        private int _carriesAnalyticsDocId;

        private int _evidenceDupOkDocId;

        /// <summary>
        /// Maps one Documents row by column name, so any query passed here must return every column
        /// listed, which is why Get selects all columns. An empty string read for ZeroReason or
        /// ExemptReason becomes null, so "no reason" has a single form on the object.
        /// </summary>
        private static Document MapDoc(IDataRecord r) => new Document
        {
            Id = Db.I(r, "Id"), DocType = Db.S(r, "DocType"), DocNo = Db.I(r, "DocNo"),
            DocDate = Db.T(r, "DocDate"), Status = Db.S(r, "Status"),
            PartyId = Db.NI(r, "PartyId"), WarehouseId = Db.NI(r, "WarehouseId"),
            ToWarehouseId = Db.NI(r, "ToWarehouseId"), PayMode = Db.S(r, "PayMode"),
            CashBankId = Db.NI(r, "CashBankId"), SourceDocId = Db.NI(r, "SourceDocId"),
            PricesIncVat = Db.B(r, "PricesIncVat"), Reference = Db.S(r, "Reference"),
            Notes = Db.S(r, "Notes"),
            SubTotal = Db.D(r, "SubTotal"), DiscountTotal = Db.D(r, "DiscountTotal"),
            VatTotal = Db.D(r, "VatTotal"), Total = Db.D(r, "Total"),
            VatNonRecoverable = Db.B(r, "VatNonRecoverable"),
            PostedAt = Db.NT(r, "PostedAt"), CancelledAt = Db.NT(r, "CancelledAt"),
            CancelDate = Db.NT(r, "CancelDate"), CancelReason = Db.S(r, "CancelReason"),
            NoteReason = Db.S(r, "NoteReason"),
            CostCenterId = Db.NI(r, "CostCenterId"), ProjectId = Db.NI(r, "ProjectId"),
            ZeroReason = Db.S(r, "ZeroReason") == "" ? null : Db.S(r, "ZeroReason"),
            ExemptReason = Db.S(r, "ExemptReason") == "" ? null : Db.S(r, "ExemptReason"),
            ChequeNo = Db.S(r, "ChequeNo"), ChequeBank = Db.S(r, "ChequeBank"),
            ChequeDue = Db.NT(r, "ChequeDue"), ChequeState = Db.S(r, "ChequeState"),
            ChequeSettleDocId = Db.NI(r, "ChequeSettleDocId"),
            ValueOnly = Db.B(r, "ValueOnly"),
            // التكلفة المحمّلة للوارد.
            LandedCost = Db.D(r, "LandedCost"), LandedAccountId = Db.NI(r, "LandedAccountId"),
            CreatedBy = Db.NI(r, "CreatedBy"), PostedBy = Db.NI(r, "PostedBy"),
            // أعمدة المطعم على المستند.
            TableId = Db.NI(r, "RestTableId"), DriverId = Db.NI(r, "DriverId"),
            // النادل + نوع الطلب على مستوى الرأس، وعدد الضيوف.
            WaiterId = Db.NI(r, "WaiterId"), OrderType = Db.S(r, "OrderType"),
            GuestCount = Db.I(r, "GuestCount"), OrderSeq = Db.NI(r, "OrderSeq"),
            OrderSeqDate = Db.NT(r, "OrderSeqDate"),
            // الدفعة المستلمة.
            IsAdvance = Db.B(r, "IsAdvance"), Prepaid = Db.D(r, "Prepaid"),
            // أعمدة ضريبة الاستيراد والجمارك.
            ImportVat = Db.S(r, "ImportVat"), ImportVatBase = Db.D(r, "ImportVatBase"),
            ImportVatRate = Db.D(r, "ImportVatRate"), ImportVatAmount = Db.D(r, "ImportVatAmount"),
            CustomsDeclNo = Db.S(r, "CustomsDeclNo"), CustomsDeclDate = Db.NT(r, "CustomsDeclDate"),
            ImportVatAccountId = Db.NI(r, "ImportVatAccountId"),
            CustomsPaidDate = Db.NT(r, "CustomsPaidDate"),
            // مندوب المبيعات على المستند + بيانات عرض السعر.
            SalesRepId = Db.NI(r, "SalesRepId"), CustomerPoNo = Db.S(r, "CustomerPoNo"),
            DueDate = Db.NT(r, "DueDate"),
            QtAttention = Db.S(r, "QtAttention"), QtPhone = Db.S(r, "QtPhone"),
            QtEmail = Db.S(r, "QtEmail"), QtSubject = Db.S(r, "QtSubject"),
            ValidUntil = Db.NT(r, "ValidUntil"), DeliveryDate = Db.NT(r, "DeliveryDate"),
            TermsSignPct = Db.D(r, "TermsSignPct"), TermsSupplyPct = Db.D(r, "TermsSupplyPct"),
            TermsDeliveryPct = Db.D(r, "TermsDeliveryPct"),
            ConvertedFromId = Db.NI(r, "ConvertedFromId"),
            SupplierName = Db.S(r, "SupplierName"), SupplierVatNo = Db.S(r, "SupplierVatNo"),
            SupplierInvNo = Db.S(r, "SupplierInvNo"),
            SupplierInvNoKey = Db.S(r, "SupplierInvNoKey"),
            SupplierInvDate = Db.NT(r, "SupplierInvDate"),
            SupplierSupplyDate = Db.NT(r, "SupplierSupplyDate"),
            SupplierInvVat = Db.D(r, "SupplierInvVat"),
            // بيانات الفاتورة الورقية والدفع + السند الرسمي.
            EvidenceKind = Db.S(r, "EvidenceKind"), EvidenceNote = Db.S(r, "EvidenceNote"),
            EvidencePayRef = Db.S(r, "EvidencePayRef"),
            SupplierNoteNo = Db.S(r, "SupplierNoteNo"),
            SupplierNoteDate = Db.NT(r, "SupplierNoteDate"),
            EvidenceCompletedAt = Db.NT(r, "EvidenceCompletedAt"),
            EvidenceCompletedBy = Db.NI(r, "EvidenceCompletedBy"),
        };

        /// <summary>
        /// Maps one DocLines row by column name. PriceEntry keeps only "T" and turns any other
        /// value into null. VatBase checks DBNull directly, so a missing base stays null and is
        /// kept apart from a stored base of 0.
        /// </summary>
        private static DocLine MapLine(IDataRecord r) => new DocLine
        {
            Id = Db.I(r, "Id"), LineNum = Db.I(r, "LineNum"),
            ItemId = Db.NI(r, "ItemId"), UnitId = Db.NI(r, "UnitId"),
            Factor = Db.D(r, "Factor"), Qty = Db.D(r, "Qty"), BaseQty = Db.D(r, "BaseQty"),
            GrossPrice = Db.D(r, "GrossPrice"), UnitPrice = Db.D(r, "UnitPrice"),
            DiscountAmt = Db.D(r, "DiscountAmt"), DiscountPct = Db.D(r, "DiscountPct"),
            NetAmount = Db.D(r, "NetAmount"), VatRate = Db.D(r, "VatRate"),
            VatAmount = Db.D(r, "VatAmount"), LineTotal = Db.D(r, "LineTotal"),
            UnitCost = Db.D(r, "UnitCost"), CostAmount = Db.D(r, "CostAmount"),
            AccountId = Db.NI(r, "AccountId"), PartyId = Db.NI(r, "PartyId"),
            Debit = Db.D(r, "Debit"), Credit = Db.D(r, "Credit"),
            Description = Db.S(r, "Description"),
            SourceLineId = Db.NI(r, "SourceLineId"),
            CountedQty = Db.D(r, "CountedQty"),
            // وضع إدخال السعر — «T» أو NULL.
            PriceEntry = Db.S(r, "PriceEntry") == "T" ? "T" : null,
            TaxCategory = Db.S(r, "TaxCategory") == "" ? null : Db.S(r, "TaxCategory"),
            VatNonRecoverable = Db.B(r, "VatNonRecoverable"),
            CostCenterId = Db.NI(r, "CostCenterId"), ProjectId = Db.NI(r, "ProjectId"),
            // قاعدة توزيع التكلفة على البند.
            AllocRuleId = Db.NI(r, "AllocRuleId"),
            AllocBasis = Db.S(r, "AllocBasis") == "" ? null : Db.S(r, "AllocBasis"),
            // lot/expiry.
            BatchNo = Db.S(r, "BatchNo"), ExpiryDate = Db.NT(r, "ExpiryDate"),
            // مفتاح البند + الأصل + ملاحظة المطبخ.
            LineKey = Db.S(r, "LineKey"), ParentKey = Db.S(r, "ParentKey"),
            KitchenNote = Db.S(r, "KitchenNote"),
            LineNote = Db.S(r, "LineNote"),
            VatBase = r["VatBase"] != DBNull.Value ? (decimal?)Db.D(r, "VatBase") : null,
            VatBox = Db.NI(r, "VatBox"),
        };

        public Document Get(int id)
        {
            // Returns null when no header row matches the id; lines and extra rows are only read
            // once the header exists.
            var list = Db.Query("SELECT * FROM Documents WHERE Id=?", (IDataRecord r) => MapDoc(r), id);
            if (list.Count == 0) return null;
            var d = list[0];
            // Lines come back sorted by LineNum, so callers see them in entry order rather than
            // insertion order.
            d.Lines = Db.Query("SELECT * FROM DocLines WHERE DocumentId=? ORDER BY LineNum",
                (IDataRecord r) => MapLine(r), id);
            // توزيع السداد على أوضاع الدفع (M = صفوف تفصيل).
            if (d.PayMode == "M")
            {
                // Payment split rows are read only for the multi-mode "M" documents; for other pay
                // modes Payments keeps whatever the Document object starts with.
                d.Payments = Db.Query("SELECT PayMode, CashBankId, Amount FROM DocPayments WHERE DocumentId=? ORDER BY Id",
                    (IDataRecord r) => new DocPayment { PayMode = Db.S(r, "PayMode"), CashBankId = Db.I(r, "CashBankId"),
                        Amount = Db.D(r, "Amount") }, id);
            }
            // تسويات الدفع المقدّم لفاتورة المبيعات — (مستند دفعة +
            // نوع ضريبتها + المبالغ المُستخدمة فيها).
            if (d.DocType == "SI")
            {
                // Advance settlement rows are read only for "SI" documents, each giving the
                // advance document and the net and VAT amounts used against it.
                d.Advances = Db.Query("SELECT AdvanceDocId, TaxCategory, VatRate, NetAmount, VatAmount FROM DocAdvances WHERE DocumentId=? ORDER BY Id",
                    (IDataRecord r) => new DocAdvance { AdvanceDocId = Db.I(r, "AdvanceDocId"),
                        TaxCategory = Db.S(r, "TaxCategory"), VatRate = Db.D(r, "VatRate"),
                        NetAmount = Db.D(r, "NetAmount"), VatAmount = Db.D(r, "VatAmount") }, id);
            }
            return d;
        }

        public Document GetByNo(string type, int no)
        {
            // An id of 0 is taken as "not found", so the method returns null instead of calling
            // Get.
            int id = Db.ScalarInt("SELECT Id FROM Documents WHERE DocType=? AND DocNo=?", type, no);
            return id == 0 ? null : Get(id);
        }

        // فهرس المستندات. المبالغ تُصفَّر عندما لا تُطابق صلاحية الرؤية.
        public List<DocListRow> List(DocFilter f)
        {
            // When a type is asked for by name, Demand runs first; without a type, rows the user
            // may not view are dropped quietly by the filter below.
            if (!string.IsNullOrEmpty(f.DocType)) _s.Demand(Perm.DocView(f.DocType));
            var rows = ListAll(f).FindAll(x => _s.Can(Perm.DocView(x.DocType)));
            foreach (var r in rows)
            {
                // Example: a row the user may view but whose amounts are not visible to them keeps
                // its number and party, but Total and Open are set to 0 and AmountsHidden marks
                // that the 0 is a mask, not a real value.
                if (!Perm.CanSeeAmounts(_s, r.DocType))
                {
                    // AmountsHidden — المبالغ مخفية وليست «صفراً».
                    r.Total = 0; r.Open = 0;
                    r.AmountsHidden = true;
                }
            }
            return rows;
        }

        /// <summary>
        /// Adds each condition and its argument together, so the order of the ? marks always
        /// matches args. Example: DocType "SI" and From set gives "WHERE d.DocType=? AND
        /// d.DocDate&gt;=?" with args ["SI", date]; with no filter at all, every document is
        /// returned, newest first.
        /// </summary>
        private List<DocListRow> ListAll(DocFilter f)
        {
            var where = new List<string>();
            var args = new List<object>();
            if (!string.IsNullOrEmpty(f.DocType)) { where.Add("d.DocType=?"); args.Add(f.DocType); }
            // Only the date part of From and To is passed, so any time of day on the filter values
            // is dropped.
            if (f.From.HasValue) { where.Add("d.DocDate>=?"); args.Add(f.From.Value.Date); }
            if (f.To.HasValue) { where.Add("d.DocDate<=?"); args.Add(f.To.Value.Date); }
            if (f.PartyId.HasValue) { where.Add("d.PartyId=?"); args.Add(f.PartyId.Value); }
            if (!string.IsNullOrEmpty(f.Status)) { where.Add("d.Status=?"); args.Add(f.Status); }
            var sql = "SELECT d.Id, d.DocNo, d.DocType, d.Status, d.PayMode, d.DocDate, d.Total, d.Reference,"
                + " d.SupplierName, p.NameAr, p.NameEn FROM Documents d LEFT JOIN Parties p ON p.Id=d.PartyId"
                + (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "")
                + " ORDER BY d.DocDate DESC, d.DocNo DESC";
            // PartyName falls back to SupplierName when NameAr is empty, which covers documents
            // with no linked party. Otherwise the Arabic name is used in an Arabic UI or when no
            // English name is stored, and the English name in all other cases.
            var rows = Db.Query(sql, (IDataRecord r) => new DocListRow
            {
                Id = Db.I(r, "Id"), DocNo = Db.I(r, "DocNo"), DocType = Db.S(r, "DocType"),
                Status = Db.S(r, "Status"), PayMode = Db.S(r, "PayMode"), DocDate = Db.T(r, "DocDate"),
                Total = Db.D(r, "Total"), Reference = Db.S(r, "Reference"),
                PartyName = Db.S(r, "NameAr") == "" ? Db.S(r, "SupplierName")
                    : (L.Arabic || Db.S(r, "NameEn") == "" ? Db.S(r, "NameAr") : Db.S(r, "NameEn")),
            }, args.ToArray());
            // The text search runs in memory after the query: it matches an exact document number,
            // or a case-insensitive substring of the party name or reference. Null names count as
            // empty strings.
            if (!string.IsNullOrWhiteSpace(f.Text))
            {
                var t = f.Text.Trim();
                rows = rows.FindAll(x => x.DocNo.ToString() == t
                    || (x.PartyName ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0
                    || (x.Reference ?? "").IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            foreach (var r in rows)
            {
                // The open balance is worked out only for posted ("P") sales and purchase
                // invoices, one OpenAmount call per row; every other row keeps Open at its
                // default.
                if (r.Status == "P" && (r.DocType == "SI" || r.DocType == "PI")) r.Open = OpenAmount(r.Id);
            }
            return rows;
        }

        // ---------- NewDraft ----------
        public Document NewDraft(string type)
        {
            // The document type definition decides which defaults apply; the draft has no id and
            // nothing is written to the database here.
            var dt = DocType.Get(type);
            var d = new Document
            {
                DocType = type,
                DocDate = DateTime.Today,
                PricesIncVat = _s.Company.PricesIncludeVat,
            };
            // Types that carry a pay mode start as cash, "C".
            if (dt.HasPayMode) d.PayMode = "C";
            var whs = new MasterService(_s).Warehouses();
            // The first warehouse returned becomes the default for types with a stock effect or
            // with non-item lines; with no warehouses it stays null.
            if (dt.Stock != StockEffect.None || dt.Lines != LineKind.Items) d.WarehouseId = whs.Count > 0 ? whs[0].Id : (int?)null;
            var banks = new MasterService(_s).CashBanks();
            // A cash box of Kind "C" is preferred, and the first cash/bank entry is used when
            // there is none, but only for types that use a pay mode or a cash/bank account.
            if (banks.Count > 0 && (dt.HasPayMode || dt.HasCashBank))
                d.CashBankId = (banks.Find(x => x.Kind == "C") ?? banks[0]).Id;
            // مركز التكلفة الافتراضي في المسودة الجديدة.
            if (dt.Posts && type != "YC" && type != "OB"
                && type != "OS" && type != "VR")
                d.CostCenterId = new CostCenterService(_s).DefaultId();
            // صلاحيّة عرض السعر حسب القالب (0 = بلا صلاحيّة).
            if (type == "QT")
            {
                // Example: a template validity of 30 days on a draft dated today gives ValidUntil
                // today plus 30 days; 0 or less leaves it null, meaning the quote does not expire.
                int vd = Pelralin.Core.Services.PrintTemplateService.Default(Db, "QT").ValidityDays;
                d.ValidUntil = vd > 0 ? d.DocDate.AddDays(vd) : (DateTime?)null;
            }
            return d;
        }
    }
}
