using System;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Input for one report run; each report uses the filters that apply to it.
    /// </summary>
    public sealed class ReportParams
    {
        public DateTime From, To;
        public int AccountId, ItemId;
        /// <summary>
        /// Null leaves that filter unapplied.
        /// </summary>
        public int? WarehouseId, PartyId, CostCenterId, ProjectId, RepId;
        /// <summary>
        /// Level starts at 4 unless a report sets it.
        /// </summary>
        public int Level = 4;
        public bool LeavesOnly, IncludeZero;
        public SalesTableFilter Sales;
    }

    /// <summary>One report: its id, its title key, its parameters, its runner and whether it defaults to a month.</summary>
    public sealed class ReportDef
    {
        public string Id, TitleKey;
        public RP Params;
        /// <summary>
        /// Builds the result from the service and parameters.
        /// </summary>
        public Func<ReportService, ReportParams, ReportResult> Run;
        /// <summary>
        /// When true, the report's period defaults to a month.
        /// </summary>
        public bool MonthDefault;
    }
}
