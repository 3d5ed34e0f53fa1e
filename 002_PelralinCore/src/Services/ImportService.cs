/*
 * Turns a CSV of customers, suppliers or items into a checked preview, and then into saved
 * records. Preview reads the file and pads each row to eight trimmed cells. It records per-row
 * errors and warnings and sums the opening values without writing anything. Commit takes that same
 * preview and skips every row number that has an error. It saves the remaining masters and adds
 * their opening quantities or balances as lines of one draft document, which is posted only if it
 * has lines. Both methods require the import permission, and Commit runs inside one database
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// Holds what Preview found; Rows and RowNumbers are parallel lists, and Commit matches issues
    /// to rows through those row numbers.
    /// </summary>
    public sealed class ImportPreview
    {
        public List<string[]> Rows = new List<string[]>();
        public List<ImportIssue> Issues = new List<ImportIssue>();
        public string Kind;                 // C customers | S suppliers | I items
        public decimal OpeningTotal;
        public List<int> RowNumbers = new List<int>();
        /// <summary>
        /// Row count minus the distinct rows with at least one error; warnings don't count, so a
        /// row with two errors and a warning lowers it by one.
        /// </summary>
        public int Valid { get { return Rows.Count - Issues.Where(i => i.IsError).Select(i => i.Row).Distinct().Count(); } }
    }

    /// Spreadsheet imports: preview validation — nothing written
    /// until you commit, errors per row, and the opening balances land as one opening
    /// document instead of hand entry.
    public sealed class ImportService
    {
        private readonly Session _s;
        public ImportService(Session s) { _s = s; }
        private Db Db { get { return _s.Db; } }

        public static string Template(string kind)
        {
            return kind == "I"
                ? "code,nameAr,nameEn,unit,salePrice,cost,barcode,openingQty"
                : "code,nameAr,nameEn,phone,vatNo,address,openingBalance";
        }

        public ImportPreview Preview(string kind, string csvPath)
        {
            _s.Demand("import.run");
            var rows = Csv.Read(csvPath);
            var p = new ImportPreview { Kind = kind };
            if (rows.Count == 0) return p;
            // Optional header row: skip when first row matches the known header names.
            int start = rows[0].Length > 1 && (rows[0][0].Trim().ToLowerInvariant() == "code" || rows[0][1].Trim().ToLowerInvariant() == "namear") ? 1 : 0;
            // Codes compare case-insensitively within the file, so A1 and a1 collide, while
            // barSeen compares barcodes case-sensitively.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var barSeen = new HashSet<string>();
            var units = new MasterService(_s).Units();
            for (int i = start; i < rows.Count; i++)
            {
                // row is the 1-based line in the file, counting a skipped header, so messages
                // point at the spreadsheet line.
                var c = rows[i]; int row = i + 1;
                var cells = new string[8];
                // Missing trailing cells become empty, and cells beyond the eighth are dropped.
                for (int k = 0; k < 8; k++) cells[k] = k < c.Length ? c[k].Trim() : "";
                p.Rows.Add(cells); p.RowNumbers.Add(row);
                Action<string, bool> issue = (m, e) => p.Issues.Add(new ImportIssue { Row = row, Message = m, IsError = e });
                if (cells[1] == "") issue(L.T("err.required", "nameAr"), true);
                // An empty code skips both the in-file and the database duplicate checks.
                if (cells[0] != "")
                {
                    if (!seen.Add(cells[0])) issue(L.T("imp.dupInFile", cells[0]), true);
                    bool taken = kind == "I"
                        ? Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE Code=?", cells[0]) > 0
                        : Db.ScalarInt("SELECT COUNT(*) FROM Parties WHERE Kind=? AND Code=?", kind, cells[0]) > 0;
                    if (taken) issue(L.T("imp.exists", cells[0]), true);
                }
                if (kind == "I")
                {
                    bool ok; Num(cells[4], out ok); if (!ok) issue(L.T("imp.badNumber", "salePrice"), true);
                    Num(cells[5], out ok); if (!ok) issue(L.T("imp.badNumber", "cost"), true);
                    decimal qty = Num(cells[7], out ok); if (!ok) issue(L.T("imp.badNumber", "openingQty"), true);
                    if (qty < 0) issue(L.T("imp.badNumber", "openingQty"), true);
                    // An unknown unit is only a warning, because Commit creates it.
                    if (cells[3] != "" && !units.Exists(u => u.NameAr == cells[3] || u.NameEn.Equals(cells[3], StringComparison.OrdinalIgnoreCase)))
                        issue(L.T("imp.newUnit", cells[3]), false);
                    // Optional extra-barcode column: unique within file and vs the DB.
                    if (cells[6] != "")
                    {
                        if (!barSeen.Add(cells[6])) issue(L.T("err.duplicateBarcode", cells[6]), true);
                        if (Db.ScalarInt("SELECT COUNT(*) FROM ItemUnits WHERE Barcode=?", cells[6]) > 0)
                            issue(L.T("err.duplicateBarcode", cells[6]), true);
                    }
                    decimal cost = Num(cells[5], out ok);
                    // Opening stock value is quantity times cost rounded to two places, e.g. 4 ×
                    // 1.333 = 5.332 → 5.33; it is added for every row, including rows with errors.
                    p.OpeningTotal += Money.R2(qty * cost);
                }
                else
                {
                    bool ok; decimal ob = Num(cells[6], out ok); if (!ok) issue(L.T("imp.badNumber", "openingBalance"), true);
                    p.OpeningTotal += ob;
                }
            }
            return p;
        }

        /// <summary>
        /// Empty text counts as a valid zero, and text that fails invariant-culture parsing sets ok
        /// to false and returns zero. NumberStyles.Number allows a sign, a decimal point and
        /// thousands commas, so "1,250.50" gives 1250.50.
        /// </summary>
        private static decimal Num(string s, out bool ok)
        {
            ok = string.IsNullOrWhiteSpace(s) || decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out _);
            return ok && !string.IsNullOrWhiteSpace(s) ? decimal.Parse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture) : 0m;
        }

        /// Commit: rows without errors become master records and all opening values
        /// go through one posted opening document.
        /// Returns the number of masters created.
        public int Commit(ImportPreview p, DateTime openingDate, int warehouseId)
        {
            _s.Demand("import.run");
            // Failing rows are identified by file row number, not list index, which is why the
            // loop looks them up through RowNumbers[i].
            var bad = new HashSet<int>(p.Issues.Where(i => i.IsError).Select(i => i.Row));
            int created = 0;
            Db.InTransaction(() =>
            {
                var svc = new DocumentService(_s);
                // Items feed an OS draft with quantity lines, and parties feed an OB draft with
                // debit or credit lines.
                var doc = p.Kind == "I" ? svc.NewDraft("OS") : svc.NewDraft("OB");
                doc.DocDate = openingDate; doc.WarehouseId = warehouseId;
                doc.Notes = L.T("imp.openingNote");
                var msvc = new MasterService(_s);
                for (int i = 0; i < p.Rows.Count; i++)
                {
                    var c = p.Rows[i];
                    if (bad.Contains(p.RowNumbers[i])) continue;
                    if (p.Kind == "I")
                    {
                        // Units are reloaded for each row, so a unit created for an earlier row is
                        // found and not created twice.
                        var units = msvc.Units();
                        // An empty unit cell takes the first unit in the list.
                        var unit = c[3] == "" ? units[0] : units.Find(u => u.NameAr == c[3] || u.NameEn.Equals(c[3], StringComparison.OrdinalIgnoreCase));
                        int unitId = unit != null ? unit.Id : msvc.SaveSimple("Units", new SimpleEntity { NameAr = c[3], NameEn = c[3] });
                        var it = new Item { Code = c[0], NameAr = c[1], NameEn = c[2], BaseUnitId = unitId, ItemType = "S", VatRate = _s.Company.VatRate, SalePrice = Num(c[4], out _) };
                        // A provided barcode goes on the base unit.
                        it.Units.Add(new ItemUnit { UnitId = unitId, Factor = 1m, Barcode = c[6], IsBase = true, SalePrice = it.SalePrice });
                        new ItemService(_s).Save(it);
                        decimal qty = Num(c[7], out _);
                        // Only a positive quantity becomes a stock line, priced at the cost
                        // column.
                        if (qty > 0) doc.Lines.Add(new DocLine { ItemId = it.Id, UnitId = unitId, Factor = 1m, Qty = qty, UnitPrice = Num(c[5], out _) });
                    }
                    else
                    {
                        var pt = new Party { Kind = p.Kind, Code = c[0], NameAr = c[1], NameEn = c[2], Phone = c[3], VatNo = c[4], Address = c[5] };
                        new PartyService(_s).Save(pt);
                        decimal ob = Num(c[6], out _);
                        if (ob != 0m)
                        {
                            // A positive customer balance is a debit, while a positive supplier
                            // balance is a credit: customer 500 → Debit 500, supplier 500 → Credit
                            // 500, customer -200 → Credit 200.
                            bool asDebit = p.Kind == "C" ? ob > 0 : ob < 0;
                            doc.Lines.Add(new DocLine { PartyId = pt.Id, Debit = asDebit ? Math.Abs(ob) : 0m, Credit = asDebit ? 0m : Math.Abs(ob),
                                Description = L.T("lbl.openingBalance") });
                        }
                    }
                    // Counts every saved master, including those with no opening value.
                    created++;
                }
                // When there are no opening values nothing is posted, but the masters saved above
                // remain.
                if (doc.Lines.Count > 0) svc.SaveAndPost(doc);
                new AuditService(Db).Log(_s.User, "import", p.Kind, null, created + " rows");
            });
            return created;
        }
    }
}
