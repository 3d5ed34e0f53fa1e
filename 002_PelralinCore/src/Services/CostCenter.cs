namespace Pelralin.Core.Services
{
    /// <summary>A cost-center / department (analysis dimension). Hierarchical; one may be flagged as the default.</summary>
    public sealed class CostCenter
    {
        public int Id;
        public string Code, NameAr, NameEn, Notes;
        public int? ParentId;
        public bool IsDefault, IsActive = true, IsGroup;
        public int Level = 1;            // depth in hierarchy (1 = top)
        /// <summary>
        /// English is returned only when requested and non-empty. Otherwise this falls back to
        /// NameAr, even if that is null.
        /// </summary>
        public string Name(bool ar) { return (!ar && !string.IsNullOrEmpty(NameEn)) ? NameEn : NameAr; }
        /// <summary>
        /// Always shows the Arabic name, whatever language the caller uses.
        /// </summary>
        public override string ToString() { return Code + " - " + NameAr; }
    }

    /// <summary>A project (analysis dimension).</summary>
    public sealed class Project
    {
        public int Id;
        public string Code, NameAr, NameEn, Notes;
        public bool IsActive = true;
        public string Name(bool ar) { return (!ar && !string.IsNullOrEmpty(NameEn)) ? NameEn : NameAr; }
        public override string ToString() { return Code + " - " + NameAr; }
    }

    /// <summary>One receiving cost-center in an allocation rule: a percentage or a fixed amount
    /// routed to that cost-center.</summary>
    public sealed class AllocShare
    {
        public int CostCenterId;
        public decimal Pct;      // percent of contributing amount
        public decimal Amount;   // fixed amount
        public AllocShare() { }
        /// <summary>
        /// Sets only one of Amount or Pct. The other stays zero, so a share holds either a
        /// percentage or a fixed amount.
        /// </summary>
        public AllocShare(int costCenterId, decimal pctOrAmount, bool isAmount)
        { CostCenterId = costCenterId; if (isAmount) Amount = pctOrAmount; else Pct = pctOrAmount; }
    }
}
