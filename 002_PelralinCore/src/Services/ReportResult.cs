using System;
using System.Collections.Generic;

namespace Pelralin.Core.Services
{
    /// <summary>نتيجة تقرير: عنوان، أعمدة، سطور بروابطها، إجماليات وسطور تذييل.</summary>
    public sealed class ReportResult
    {
        public string Title, Subtitle;
        public bool Landscape;
        /// <summary>Statement reports: the account and the period end (for the aging print).</summary>
        public int? AccountId;
        public DateTime? PeriodTo;
        public List<ReportColumn> Columns = new List<ReportColumn>();
        public List<object[]> Rows = new List<object[]>();
        /// <summary>One link per row, same index as Rows.</summary>
        public List<RowLink> Links = new List<RowLink>();
        public object[] Totals;
        public List<string> FooterLines = new List<string>();
        /// <summary>Rows shown but left out of the totals.</summary>
        public HashSet<int> NoTotalRows = new HashSet<int>();
        /// <summary>Unformatted figures for programmatic use (statement opening/closing, VAT...).</summary>
        public Dictionary<string, decimal> Figures = new Dictionary<string, decimal>();

        public ReportResult Col(string header, ColKind kind, float weight = 1f)
        {
            Columns.Add(new ReportColumn(header, kind, weight));
            return this;
        }

        public ReportResult Col(string key, string header, ColKind kind, float weight, bool hidden)
        {
            Columns.Add(new ReportColumn(header, kind, weight) { Key = key, DefaultHidden = hidden });
            return this;
        }

        public void Add(RowLink link, params object[] values) { Rows.Add(values); Links.Add(link); }

        /// <summary>A row linked to its document (0 = no link).</summary>
        public void Add(int docId, params object[] values) { Add(docId > 0 ? new RowLink(RowLinkKind.Document, docId) : RowLink.None, values); }

        public void Add(params object[] values) { Add(RowLink.None, values); }

        public int ColIndex(string key) { return Columns.FindIndex(c => c.Id == key); }

        /// <summary>Removes columns (by position) from the columns, the rows and the totals.</summary>
        public void DropColumns(params int[] idx)
        {
            var drop = new HashSet<int>(idx);
            Func<object[], object[]> cut = row =>
            {
                if (row == null) return null;
                var l = new List<object>();
                for (int i = 0; i < row.Length; i++) if (!drop.Contains(i)) l.Add(row[i]);
                return l.ToArray();
            };
            for (int i = 0; i < Rows.Count; i++) Rows[i] = cut(Rows[i]);
            Totals = cut(Totals);
            for (int i = Columns.Count - 1; i >= 0; i--) if (drop.Contains(i)) Columns.RemoveAt(i);
        }
    }

    /// <summary>عمود تقرير.</summary>
    public sealed class ReportColumn
    {
        public readonly string Header;
        public readonly ColKind Kind;
        public readonly float Weight;
        /// <summary>Stable key for the user's column choice; null = the header.</summary>
        public string Key;
        /// <summary>Summed in a re-computed total; null = inferred (ReportView.IsAdditive).</summary>
        public bool? Additive;
        public bool DefaultHidden;

        public ReportColumn(string header, ColKind kind, float weight) { Header = header; Kind = kind; Weight = weight; }

        public string Id { get { return Key ?? Header; } }
    }

    /// <summary>رابط سطر التقرير (مستند، حساب، صنف، مركز تكلفة، يوم مبيعات).</summary>
    public sealed class RowLink
    {
        public static readonly RowLink None = new RowLink(RowLinkKind.None, 0);

        public readonly RowLinkKind Kind;
        public readonly int Id;
        public readonly DateTime Day;

        internal RowLink(RowLinkKind kind, int id) { Kind = kind; Id = id; }
        RowLink(DateTime day) { Kind = RowLinkKind.SalesDay; Day = day; }

        public static RowLink ToAccount(int id) { return new RowLink(RowLinkKind.Account, id); }
        public static RowLink ToCostCenter(int id) { return new RowLink(RowLinkKind.CostCenter, id); }
        public static RowLink ToItem(int id) { return new RowLink(RowLinkKind.Item, id); }
        public static RowLink ToSalesDay(DateTime d) { return new RowLink(d.Date); }
    }

    /// <summary>فلتر جدول المبيعات.</summary>
    public sealed class SalesTableFilter
    {
        public DateTime From, To;
        public bool ByDueDate;
        public SalesTableKind Kind;
        public int? PartyId, WarehouseId, SellerUserId, SalesRepId, CostCenterId, ShiftId;
        public string PayMode;
    }

    /// <summary>حالة عرض التقرير: الأعمدة المختارة والفرز والتصفية.</summary>
    public sealed class ReportViewState
    {
        /// <summary>Chosen column ids in the user's order; null = the report's defaults.</summary>
        public List<string> Columns;
        public int SortColumn = -1;
        public bool SortDescending;
        /// <summary>-1 = any column.</summary>
        public int FilterColumn = -1;
        public string FilterText = "";

        public bool Filtered { get { return !string.IsNullOrWhiteSpace(FilterText); } }
    }
}
