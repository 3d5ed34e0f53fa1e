/*
 * Holds one static, read-only report definition per report. Each definition pairs an Id and a
 * TitleKey with the RP flags of the inputs that report takes and a Run delegate. Run maps the
 * filled-in parameter object (second argument) onto one query call. Most Run delegates call a
 * method on their first argument. The rest ignore it and build a service from AppState.Session at
 * the moment they run. MonthDefault is set only on some entries and is otherwise left at its
 * default.
 */
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Services;

namespace Pelralin.App {
    // ordered registry of reports: each entry says what it needs and how to run
    public static class ReportDefs {
        /// <summary>
        /// The cost centre and project values are passed through as they are, so a null centre or
        /// project reaches AccountStatement unchanged. That matches the CcFilter and PjFilter
        /// flags, unlike the CostCenter flag used by entries that coerce a missing centre to 0.
        /// </summary>
        public static readonly ReportDef Statement = new ReportDef {
            Id = "statement", TitleKey = "rpt.statement",
            Params = RP.Dates | RP.Account | RP.CcFilter | RP.PjFilter,
            Run = (r, p) => r.AccountStatement(p.AccountId, p.From, p.To, p.CostCenterId, p.ProjectId)
        };
        /// <summary>
        /// The first lambda argument is ignored. A new ShiftService is built from AppState.Session
        /// on every run, so it uses whatever session is current when the report runs, not when this
        /// field was initialised.
        /// </summary>
        public static readonly ReportDef Shifts = new ReportDef {
            Id = "shifts", TitleKey = "rpt.shifts",
            Params = RP.Dates, MonthDefault = true,
            Run = (r, p) => new ShiftService(AppState.Session).ListReport(p.From, p.To)
        };
        public static readonly ReportDef Journal = new ReportDef {
            Id = "journal", TitleKey = "rpt.journal",
            Params = RP.Dates, MonthDefault = true,
            Run = (r, p) => r.JournalDetail(p.From, p.To)
        };
        /// <summary>
        /// Has the same Params and the same TrialBalance call as TrialMonthly below. An edit to the
        /// call or its flags here has to be repeated there, or the two menu entries will return
        /// different data for the same inputs.
        /// </summary>
        public static readonly ReportDef Trial = new ReportDef {
            Id = "trial", TitleKey = "rpt.trialBalance",
            Params = RP.Dates | RP.Level | RP.Leaves | RP.CcFilter | RP.PjFilter,
            Run = (r, p) => r.TrialBalance(p.From, p.To, p.Level, p.LeavesOnly, p.CostCenterId, p.ProjectId)
        };
        /// <summary>
        /// Differs from Trial only in Id, TitleKey and MonthDefault being true.
        /// </summary>
        public static readonly ReportDef TrialMonthly = new ReportDef {
            Id = "trialm", TitleKey = "mnu.trialMonthly",
            Params = RP.Dates | RP.Level | RP.Leaves | RP.CcFilter | RP.PjFilter,
            MonthDefault = true,
            Run = (r, p) => r.TrialBalance(p.From, p.To, p.Level, p.LeavesOnly, p.CostCenterId, p.ProjectId)
        };
        public static readonly ReportDef Income = new ReportDef {
            Id = "income", TitleKey = "rpt.income",
            Params = RP.Dates, Run = (r, p) => r.IncomeStatement(p.From, p.To)
        };
        // income statement cut to one cost centre; the centre comes from the
        // parameter strip.
        public static readonly ReportDef IncomeByCostCenter = new ReportDef {
            Id = "incomecc", TitleKey = "rpt.incomeByCostCenter",
            Params = RP.Dates | RP.CostCenter | RP.PjFilter,
            Run = (r, p) => r.IncomeStatement(p.From, p.To, p.CostCenterId ?? 0, p.ProjectId)
        };
        /// <summary>
        /// With the AsOf flag, the single date reaches the query through p.To; p.From is not used.
        /// </summary>
        public static readonly ReportDef AssetSchedule = new ReportDef {
            Id = "assets", TitleKey = "rpt.assetSchedule",
            Params = RP.AsOf, Run = (r, p) => new FixedAssetService(AppState.Session).Schedule(p.To)
        };
        public static readonly ReportDef CostCenterSummary = new ReportDef {
            Id = "ccsum", TitleKey = "rpt.costCenterSummary",
            Params = RP.Dates, Run = (r, p) => r.CostCenterSummary(p.From, p.To)
        };
        /// <summary>
        /// With the CostCenter flag, an unset centre is turned into 0 by ?? before the call, so
        /// CostCenterStatement never receives null for it. The fourth argument is always null here,
        /// and only the project filter stays nullable.
        /// </summary>
        public static readonly ReportDef CcStatement = new ReportDef {
            Id = "ccstmt", TitleKey = "rpt.ccStatement", MonthDefault = true,
            Params = RP.Dates | RP.CostCenter | RP.PjFilter,
            Run = (r, p) => r.CostCenterStatement(p.CostCenterId ?? 0, p.From, p.To, null, p.ProjectId)
        };
        /// <summary>
        /// Unlike CcStatement, the nullable CostCenterId is passed on unchanged, so with no centre
        /// chosen the query gets null.
        /// </summary>
        public static readonly ReportDef CcExpenses = new ReportDef {
            Id = "ccexp", TitleKey = "rpt.ccExpenses",
            Params = RP.Dates | RP.CcFilter,
            Run = (r, p) => r.ExpensesByCostCenter(p.From, p.To, p.CostCenterId)
        };
        public static readonly ReportDef CcAnalysis = new ReportDef {
            Id = "ccana", TitleKey = "rpt.ccAnalysis",
            Params = RP.Dates | RP.PjFilter,
            Run = (r, p) => r.CostCenterAnalysis(p.From, p.To, p.ProjectId)
        };
        public static readonly ReportDef CcTree = new ReportDef {
            Id = "cctree", TitleKey = "rpt.ccTree",
            Params = RP.Dates, Run = (r, p) => r.CostCenterTree(p.From, p.To)
        };
        public static readonly ReportDef CcCompare = new ReportDef {
            Id = "cccmp", TitleKey = "rpt.ccCompare", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.CostCenterCompare(p.From, p.To)
        };
        /// <summary>
        /// Same pattern as CcStatement: an unset project becomes 0 rather than null before it
        /// reaches ProjectCosts.
        /// </summary>
        public static readonly ReportDef ProjectCosts = new ReportDef {
            Id = "pjcost", TitleKey = "rpt.projectCosts",
            Params = RP.Dates | RP.Project,
            Run = (r, p) => r.ProjectCosts(p.ProjectId ?? 0, p.From, p.To)
        };
        public static readonly ReportDef ProjectCentres = new ReportDef {
            Id = "pjcc", TitleKey = "rpt.projectCentres",
            Params = RP.Dates | RP.PjFilter,
            Run = (r, p) => r.ProjectCentres(p.From, p.To, p.ProjectId)
        };
        public static readonly ReportDef CcUnallocated = new ReportDef {
            Id = "ccnone", TitleKey = "rpt.ccUnallocated", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.UnallocatedEntries(p.From, p.To)
        };
        public static readonly ReportDef CcAllocations = new ReportDef {
            Id = "ccalloc", TitleKey = "rpt.ccAllocations", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.Allocations(p.From, p.To)
        };
        /// <summary>
        /// Takes no dates at all. Only PartyId is passed, as it stands.
        /// </summary>
        public static readonly ReportDef OpenAdvances = new ReportDef {
            Id = "advances", TitleKey = "rpt.openAdvances",
            Params = RP.Customer,
            Run = (r, p) => r.OpenAdvances(p.PartyId)
        };
        public static readonly ReportDef CashFlow = new ReportDef {
            Id = "cashflow", TitleKey = "rpt.cashFlow",
            Params = RP.Dates, Run = (r, p) => r.CashFlow(p.From, p.To)
        };
        /// <summary>
        /// The balance date comes from p.To, as in every AsOf entry in this class.
        /// </summary>
        public static readonly ReportDef BalanceSheet = new ReportDef {
            Id = "bs", TitleKey = "rpt.balanceSheet",
            Params = RP.AsOf, Run = (r, p) => r.BalanceSheet(p.To)
        };
        /// <summary>
        /// CustomerBalances and SupplierBalances call the same PartyBalances method. They differ
        /// only in the literal first argument, "C" here and "S" below.
        /// </summary>
        public static readonly ReportDef CustomerBalances = new ReportDef {
            Id = "cbal", TitleKey = "rpt.customerBalances",
            Params = RP.AsOf, Run = (r, p) => r.PartyBalances("C", p.To)
        };
        public static readonly ReportDef SupplierBalances = new ReportDef {
            Id = "sbal", TitleKey = "rpt.supplierBalances",
            Params = RP.AsOf, Run = (r, p) => r.PartyBalances("S", p.To)
        };
        /// <summary>
        /// Aging follows the same split as the balances, with "C" here and "S" in SupplierAging.
        /// </summary>
        public static readonly ReportDef CustomerAging = new ReportDef {
            Id = "cage", TitleKey = "rpt.customerAging",
            Params = RP.AsOf, Run = (r, p) => r.Aging("C", p.To)
        };
        public static readonly ReportDef SupplierAging = new ReportDef {
            Id = "sage", TitleKey = "rpt.supplierAging",
            Params = RP.AsOf, Run = (r, p) => r.Aging("S", p.To)
        };
        /// <summary>
        /// IncludeZero comes from the Zero flag, so the user chooses it. ItemList below calls this
        /// same method with true fixed in its place and has no Zero flag.
        /// </summary>
        public static readonly ReportDef StockBalance = new ReportDef {
            Id = "stock", TitleKey = "rpt.stockBalance",
            Params = RP.AsOf | RP.Warehouse | RP.Zero,
            Run = (r, p) => r.StockBalance(p.WarehouseId, p.To, p.IncludeZero)
        };
        public static readonly ReportDef ItemData = new ReportDef {
            Id = "itemdata", TitleKey = "rpt.itemData", Params = RP.AsOf,
            Run = (r, p) => r.ItemData(p.To)
        };
        // item list: the stock balance with zero balances included
        public static readonly ReportDef ItemList = new ReportDef {
            Id = "itemlist", TitleKey = "mnu.itemList",
            Params = RP.AsOf | RP.Warehouse,
            Run = (r, p) => r.StockBalance(p.WarehouseId, p.To, true)
        };
        /// <summary>
        /// RP.None means no inputs are collected. The parameter object is ignored and
        /// InventoryValuation takes no arguments.
        /// </summary>
        public static readonly ReportDef Valuation = new ReportDef {
            Id = "valuation", TitleKey = "rpt.valuation", Params = RP.None,
            Run = (r, p) => r.InventoryValuation()
        };
        /// <summary>
        /// The item, the warehouse and the date range are all handed to ItemCard in that order.
        /// </summary>
        public static readonly ReportDef ItemCard = new ReportDef {
            Id = "itemcard", TitleKey = "rpt.itemCard",
            Params = RP.Dates | RP.Item | RP.Warehouse,
            Run = (r, p) => r.ItemCard(p.ItemId, p.WarehouseId, p.From, p.To)
        };
        /// <summary>
        /// ItemSales and ItemPurchases share ItemDocLines and differ only in the final literal, "S"
        /// here and "P" in ItemPurchases.
        /// </summary>
        public static readonly ReportDef ItemSales = new ReportDef {
            Id = "itemsales", TitleKey = "rpt.itemSales",
            Params = RP.Dates | RP.Item,
            Run = (r, p) => r.ItemDocLines(p.ItemId, p.From, p.To, "S")
        };
        public static readonly ReportDef ItemPurchases = new ReportDef {
            Id = "itempurch", TitleKey = "rpt.itemPurchases",
            Params = RP.Dates | RP.Item,
            Run = (r, p) => r.ItemDocLines(p.ItemId, p.From, p.To, "P")
        };
        /// <summary>
        /// Only the date comes from the parameters. The second argument is the literal 90, so it
        /// cannot be changed from the parameter strip.
        /// </summary>
        public static readonly ReportDef Expiry = new ReportDef {
            Id = "expiry", TitleKey = "rpt.expiry", Params = RP.AsOf,
            Run = (r, p) => r.ExpiryReport(p.To, 90)
        };
        /// <summary>
        /// BelowMin and AboveMax run the same StockLimits query. The boolean alone picks the
        /// variant: true here, false in AboveMax.
        /// </summary>
        public static readonly ReportDef BelowMin = new ReportDef {
            Id = "belowmin", TitleKey = "rpt.belowMin", Params = RP.None,
            Run = (r, p) => r.StockLimits(true)
        };
        public static readonly ReportDef AboveMax = new ReportDef {
            Id = "abovemax", TitleKey = "rpt.aboveMax", Params = RP.None,
            Run = (r, p) => r.StockLimits(false)
        };
        /// <summary>
        /// Although Dates is among the flags, Run passes only p.Sales to the query, not p.From or
        /// p.To.
        /// </summary>
        public static readonly ReportDef SalesTable = new ReportDef {
            Id = "salestable", TitleKey = "mnu.rptSalesTable",
            Params = RP.Dates | RP.SalesTable, MonthDefault = true,
            Run = (r, p) => r.SalesInvoiceTable(p.Sales)
        };
        /// <summary>
        /// SalesRegister and PurchaseRegister share InvoiceRegister, passing "SI" and "PI"
        /// respectively. Both read the party from PartyId, while one declares the Customer flag and
        /// the other the Supplier flag.
        /// </summary>
        public static readonly ReportDef SalesRegister = new ReportDef {
            Id = "salesreg", TitleKey = "mnu.rptSales",
            Params = RP.Dates | RP.Customer, MonthDefault = true,
            Run = (r, p) => r.InvoiceRegister("SI", p.From, p.To, p.PartyId)
        };
        public static readonly ReportDef PurchaseRegister = new ReportDef {
            Id = "purchreg", TitleKey = "mnu.rptPurchases",
            Params = RP.Dates | RP.Supplier, MonthDefault = true,
            Run = (r, p) => r.InvoiceRegister("PI", p.From, p.To, p.PartyId)
        };
        public static readonly ReportDef DailySales = new ReportDef {
            Id = "daily", TitleKey = "rpt.dailySales",
            Params = RP.Dates, MonthDefault = true,
            Run = (r, p) => r.DailySales(p.From, p.To)
        };
        public static readonly ReportDef Vat = new ReportDef {
            Id = "vat", TitleKey = "rpt.vat",
            Params = RP.Dates, Run = (r, p) => r.VatSummary(p.From, p.To)
        };
        /// <summary>
        /// Dates only. Both bounds go straight to PurchasesWithoutEvidence.
        /// </summary>
        public static readonly ReportDef PurchaseEvidence = new ReportDef {
            Id = "a49ev", TitleKey = "rpt.a49Evidence",
            Params = RP.Dates, Run = (r, p) => r.PurchasesWithoutEvidence(p.From, p.To)
        };
        // cost centres of the VAT return
        public static readonly ReportDef VatCc = new ReportDef {
            Id = "vatcc", TitleKey = "mnu.vatCcAnalysis", MonthDefault = true,
            Params = RP.Dates,
            Run = (r, p) => new VatReturnService(AppState.Session).CostCentreAnalysis(p.From, p.To)
        };
        /// <summary>
        /// This entry and the three after it each build a new CommissionService from
        /// AppState.Session per run instead of using the first lambda argument.
        /// </summary>
        public static readonly ReportDef RepSummary = new ReportDef {
            Id = "repsum", TitleKey = "rpt.repSummary", MonthDefault = true,
            Params = RP.Dates,
            Run = (r, p) => new CommissionService(AppState.Session).Summary(p.From, p.To)
        };
        /// <summary>
        /// RepId is passed as nullable here and in CommRuns, matching their Rep flag.
        /// </summary>
        public static readonly ReportDef RepDocuments = new ReportDef {
            Id = "repdocs", TitleKey = "rpt.repDocuments", MonthDefault = true,
            Params = RP.Dates | RP.Rep,
            Run = (r, p) => new CommissionService(AppState.Session).Documents(p.From, p.To, p.RepId)
        };
        public static readonly ReportDef CommRuns = new ReportDef {
            Id = "commruns", TitleKey = "rpt.commRuns",
            Params = RP.Dates | RP.Rep,
            Run = (r, p) => new CommissionService(AppState.Session).Register(p.From, p.To, p.RepId)
        };
        /// <summary>
        /// p.RepId.Value throws InvalidOperationException when no rep is set. So this run depends
        /// on a rep being present, and it is the one commission entry declaring RepReq instead of
        /// Rep.
        /// </summary>
        public static readonly ReportDef RepStatement = new ReportDef {
            Id = "repstmt", TitleKey = "rpt.repStatement",
            Params = RP.Dates | RP.RepReq,
            Run = (r, p) => new CommissionService(AppState.Session).Statement(p.RepId.Value, p.From, p.To)
        };
        /// <summary>
        /// Also ignores the first argument and builds a new ClearingService from the current
        /// session.
        /// </summary>
        public static readonly ReportDef Settlements = new ReportDef {
            Id = "settlements", TitleKey = "rpt.settlements", MonthDefault = true,
            Params = RP.Dates,
            Run = (r, p) => new ClearingService(AppState.Session).Register(p.From, p.To)
        };
        public static readonly ReportDef ItemProfit = new ReportDef {
            Id = "profit", TitleKey = "rpt.itemProfit",
            Params = RP.Dates, Run = (r, p) => r.ItemProfit(p.From, p.To)
        };
        /// <summary>
        /// Receipts, Payments and Journals share VoucherRegister and differ only in the literal
        /// type code: "RV", "PV" and "JV".
        /// </summary>
        public static readonly ReportDef Receipts = new ReportDef {
            Id = "rv", TitleKey = "mnu.rptReceipts", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.VoucherRegister("RV", p.From, p.To)
        };
        public static readonly ReportDef Payments = new ReportDef {
            Id = "pv", TitleKey = "mnu.rptPayments", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.VoucherRegister("PV", p.From, p.To)
        };
        public static readonly ReportDef Journals = new ReportDef {
            Id = "jv", TitleKey = "mnu.rptJournals", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.VoucherRegister("JV", p.From, p.To)
        };
        /// <summary>
        /// Date range only. The audit query is called with both bounds as they are.
        /// </summary>
        public static readonly ReportDef Audit = new ReportDef {
            Id = "audit", TitleKey = "rpt.audit", MonthDefault = true,
            Params = RP.Dates, Run = (r, p) => r.AuditTrail(p.From, p.To)
        };
    }
}
