/*
 * Manages label templates, which are built-in sizes overlaid by templates saved as JSON in
 * Settings under the key "label.tpl." plus the name, together with a separate key naming the
 * default template. Get prefers saved JSON over a built-in of the same name, and Save runs
 * Validate before it writes. For printing, FromDocument turns the goods lines of a document into
 * item/unit/copies requests. Resolve turns requests into label data with the current name, unit,
 * price and barcode from the item, and records barcode problems on each entry. SuggestLabelPrinter
 * picks a printer by matching hints in its name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    // Label templates: page geometry (grid) + per-component layout percentages,
    // all stored as one JSON value under Settings, plus "printer remembered
    // for template". Print requests are resolved to live labels — current
    // name/price/barcode straight from the database — so a printed sheet
    // always matches the item card.
    public static class LabelService
    {
        /// <summary>
        /// Template names containing "." are rejected by Validate, so the part after this prefix is
        /// exactly the name.
        /// </summary>
        const string Prefix = "label.tpl.";
        const string DefaultKey = "label.default";

        // Built-in templates — common retail sizes, titled by size, not brand.
        public static List<LabelTemplate> BuiltIns()
        {
            // The top margin is also used for the bottom, and the left margin for the right, so
            // built-ins are symmetric.
            Func<string, string, float, float, float, float, int, int, float, float, float, float, LabelTemplate> mk =
                (n, k, pw, ph, lw, lh, c, r, mt, ml, hg, vg) => new LabelTemplate {
                    Name = n, Kind = k, PageWidthMm = pw, PageHeightMm = ph,
                    LabelWidthMm = lw, LabelHeightMm = lh, Columns = c, Rows = r,
                    MarginTopMm = mt, MarginBottomMm = mt, MarginLeftMm = ml, MarginRightMm = ml,
                    HGapMm = hg, VGapMm = vg };
            var list = new List<LabelTemplate> {
                mk(L.T("lbl.tplThermal") + " 50×25", "Thermal", 50, 25, 48, 23, 1, 1, 1, 1, 0, 0),
                mk(L.T("lbl.tplThermal") + " 40×30", "Thermal", 40, 30, 38, 28, 1, 1, 1, 1, 0, 0),
                mk(L.T("lbl.tplThermal") + " 38×25", "Thermal", 38, 25, 36, 23, 1, 1, 1, 1, 0, 0),
                mk(L.T("lbl.tplThermal") + " 58×40", "Thermal", 58, 40, 56, 38, 1, 1, 1, 1, 0, 0),
                mk(L.T("lbl.tplSheet") + " A4 3×8 (70×37)", "Sheet", 210, 297, 70, 37, 3, 8, 0.5f, 0, 0, 0),
                mk(L.T("lbl.tplSheet") + " A4 4×10 (48.5×25.4)", "Sheet", 210, 297, 48.5f, 25.4f, 4, 10, 21.5f, 8, 0, 0)
            };
            // Overrides are applied by position: index 3 is the 58×40 thermal entry and index 4 is
            // the A4 3×8 sheet. Reordering the list moves these font and barcode sizes onto other
            // templates.
            LabelTemplate twentyFive = list[3];
            twentyFive.NameFontSize = 9;
            twentyFive.PriceFontSize = 11;
            twentyFive.CompanyFontSize = 7.5f;
            twentyFive.BarcodeHeightMm = 14;
            LabelTemplate small = list[4];
            small.NameFontSize = 9;
            small.PriceFontSize = 11;
            small.CompanyFontSize = 7.5f;
            small.BarcodeHeightMm = 13;
            return list;
        }

        public static List<string> Names(Db db)
        {
            // Built-in names come first. A saved template that shares a built-in's name overrides
            // it in Get but is listed only once.
            var names = BuiltIns().Select(x => x.Name).ToList();
            const string likeSql = "SELECT SKey FROM Settings WHERE SKey LIKE ?";
            Func<IDataRecord, string> mapper = r => Db.S(r, "SKey").Substring(Prefix.Length);
            object likeParam = Prefix + "%";
            foreach (string n in db.Query(likeSql, mapper, likeParam))
                if (!names.Contains(n)) names.Add(n);
            return names;
        }

        public static LabelTemplate Get(Db db, string name)
        {
            // When saved JSON exists, the name is taken from the settings key and replaces
            // whatever name is inside the JSON.
            string json = CompanyService.GetSetting(db, Prefix + name, null);
            if (json != null)
            {
                LabelTemplate saved = LabelTemplate.FromJson(json);
                saved.Name = name;
                return saved;
            }
            // An unknown name falls back to a copy of the first built-in, which keeps that
            // built-in's own name rather than the requested one.
            return (BuiltIns().FirstOrDefault(x => x.Name == name) ?? BuiltIns()[0]).Clone();
        }

        /// <summary>
        /// When no default has been set, the first built-in's name is used.
        /// </summary>
        public static string DefaultName(Db db) => CompanyService.GetSetting(db, DefaultKey, BuiltIns()[0].Name);

        public static LabelTemplate Default(Db db) => Get(db, DefaultName(db));

        // Grid must fit on the page and component sizes must stay in range;
        // violations block saving.
        public static void Validate(LabelTemplate t)
        {
            var e = new List<string>();
            if (string.IsNullOrWhiteSpace(t.Name) || t.Name.Contains(".")) e.Add(L.T("err.templateName"));
            // Landscape swaps the page dimensions before the fit check.
            float pw = t.Landscape ? t.PageHeightMm : t.PageWidthMm;
            float ph = t.Landscape ? t.PageWidthMm : t.PageHeightMm;
            if (t.LabelWidthMm < 15 || t.LabelHeightMm < 10) e.Add(L.T("err.labelTooSmall"));
            if (t.Columns < 1 || t.Rows < 1 || t.Columns > 20 || t.Rows > 40) e.Add(L.T("err.labelGrid"));
            // A4 3×8 gives width 3×70 = 210 and height 0.5+0.5+8×37 = 297, an exact fit. The 0.05
            // mm tolerance absorbs float rounding in cases like this.
            float gridW = t.MarginLeftMm + t.MarginRightMm + t.Columns * t.LabelWidthMm + (t.Columns - 1) * t.HGapMm;
            float gridH = t.MarginTopMm + t.MarginBottomMm + t.Rows * t.LabelHeightMm + (t.Rows - 1) * t.VGapMm;
            if (gridW > pw + 0.05f || gridH > ph + 0.05f)
                e.Add(L.T("err.labelNoFit", gridW.ToString("0.#"), gridH.ToString("0.#"), pw.ToString("0.#"), ph.ToString("0.#")));
            if (t.ModuleMm < 0.13f || t.ModuleMm > 1.0f || t.BarcodeHeightMm < 5) e.Add(L.T("err.labelBarcodeSize"));
            float[] fonts = { t.CompanyFontSize, t.NameFontSize, t.PriceFontSize, t.DigitsFontSize };
            if (fonts.Any(f => f < 4 || f > 30)) e.Add(L.T("err.templateValues"));
            // All violations are collected first and then reported together, one per line, in a
            // single exception.
            if (e.Count > 0) throw new BusinessException(string.Join(Environment.NewLine, e));
        }

        public static void Save(Session s, LabelTemplate t)
        {
            s.Demand("settings.edit");
            // A null name becomes empty and is then rejected by Validate.
            t.Name = (t.Name ?? "").Trim();
            Validate(t);
            // Overwrites any saved template with the same name. Saving under a built-in's name
            // creates an override for it.
            CompanyService.SetSetting(s.Db, Prefix + t.Name, t.ToJson());
            new AuditService(s.Db).Log(s.User, "update", "LabelTemplate", null, t.Name);
        }

        // The printer is a workstation fact, not a template fact: remember the
        // last used per template without dirtying the list.
        public static void RememberPrinter(Db db, LabelTemplate t, string printer)
        {
            // Skips the permission check, validation and audit. It writes the whole template JSON,
            // so any other unsaved changes on t are persisted as well.
            t.PrinterName = printer ?? "";
            CompanyService.SetSetting(db, Prefix + t.Name, t.ToJson());
        }

        public static void Delete(Session s, string name)
        {
            s.Demand("settings.edit");
            // Only the saved entry is removed, so a built-in name stays listed and reverts to its
            // built-in form. If the deleted template was the default, the default key is cleared
            // as well.
            s.Db.Execute("DELETE FROM Settings WHERE SKey=?", Prefix + name);
            if (DefaultName(s.Db) == name) s.Db.Execute("DELETE FROM Settings WHERE SKey=?", DefaultKey);
        }

        public static void SetDefault(Session s, string name)
        {
            s.Demand("settings.edit");
            CompanyService.SetSetting(s.Db, DefaultKey, name);
        }

        // Print-from-document: one label row per goods line (rounded up).
        public static List<LabelRequest> FromDocument(Session s, int documentId)
        {
            Document d = new DocumentService(s).Get(documentId);
            if (d == null) throw new BusinessException(L.T("err.docMissing"));
            if (d.Type.Lines != LineKind.Items)
                throw new BusinessException(L.T("err.labelsNoItems"));
            var list = new List<LabelRequest>();
            foreach (DocLine l in d.Lines)
            {
                // Lines without an item or with zero or negative quantity produce no labels.
                if (!l.ItemId.HasValue || l.Qty <= 0) continue;
                // Only items whose ItemType is "S" get labels; other item types are skipped.
                if (Convert.ToString(s.Db.Scalar("SELECT ItemType FROM Items WHERE Id=?", l.ItemId.Value)) != "S") continue;
                // A line without a unit uses the item's base unit.
                int unit = l.UnitId ?? s.Db.ScalarInt("SELECT BaseUnitId FROM Items WHERE Id=?", l.ItemId.Value);
                int copies = (int)Math.Min(9999, Math.Ceiling(l.Qty)); // qty 4.5 → 5 labels
                // Lines for the same item and unit are merged: quantities 3 and 2.5 give 3 + 3 = 6
                // copies. Both each line and the merged total are capped at 9999.
                LabelRequest exist = list.FirstOrDefault(x => x.ItemId == l.ItemId.Value && x.UnitId == unit);
                if (exist != null) exist.Copies = Math.Min(9999, exist.Copies + copies);
                else list.Add(new LabelRequest { ItemId = l.ItemId.Value, UnitId = unit, Copies = copies });
            }
            return list;
        }

        // First installed printer that looks like a dedicated label printer;
        // null when none is recognizable (caller falls back to the plain list).
        public static string SuggestLabelPrinter(IEnumerable<string> installed)
        {
            // Hints are matched as lowercase substrings. The first printer in installed order that
            // matches any hint wins.
            string[] hints = { "barcode", "label", "zebra", "tsc", "xprinter", "godex", "argox", "4b-", "sato", "bixolon", "dymo", "brother ql", "rongta", "honeywell" };
            foreach (string p in installed)
            {
                var lower = (p ?? "").ToLowerInvariant();
                foreach (string h in hints) if (lower.Contains(h)) return p;
            }
            return null;
        }

        // Resolve live data for the requested rows; unknown items are skipped so
        // one bad ID never empties the whole sheet. Returns one entry per
        // existing request row (in order); a missing or invalid barcode is
        // reported in the entry's Problem.
        public static List<LabelData> Resolve(Session s, IEnumerable<LabelRequest> requests, LabelTemplate t)
        {
            // This activity check runs before any lookup, so a failure returns nothing.
            ActivityService.Require(s.Db, "labels"); // label printing is a frontline duty
            ItemService items = new ItemService(s);
            // Units are loaded once and looked up by id for each request.
            Dictionary<int, SimpleEntity> units = new MasterService(s).Units().ToDictionary(u => u.Id);
            CompanyInfo c = s.Company;
            // The Arabic company name is preferred; the English name is used when the Arabic one
            // is blank.
            string coA = string.IsNullOrWhiteSpace(c.NameAr) ? c.NameEn : c.NameAr;
            var list = new List<LabelData>();
            foreach (LabelRequest r in requests)
            {
                Item it = items.Get(r.ItemId);
                if (it == null) continue;
                // The unit is the requested one, else the base unit, else any unit. It is null
                // only when the item has no units.
                ItemUnit u = it.Units.FirstOrDefault(x => x.UnitId == r.UnitId) ?? it.Units.FirstOrDefault(x => x.IsBase) ?? it.Units.FirstOrDefault();
                var ld = new LabelData {
                    ItemId = it.Id, UnitId = u == null ? it.BaseUnitId : u.UnitId,
                    Company = coA,
                    Name = it.NameAr, Code = it.Code, Copies = Math.Max(0, r.Copies)
                };
                ld.UnitName = u != null && units.ContainsKey(u.UnitId) ? units[u.UnitId].NameAr : "";
                ld.Barcode = u == null ? "" : (u.Barcode ?? "");
                // Without a unit, the minimum sale price is used when the template asks for "Min"
                // and that price is positive; otherwise the sale price is used. With a unit,
                // PriceService decides the price.
                decimal unitPrice = u == null ? t.PriceType == "Min" && it.MinSalePrice > 0 ? it.MinSalePrice : it.SalePrice : PriceService.SalePrice(it, u, t.PriceType);
                // For example, unit price 10 with VatRate 15 gives 11.50, rounded to Money.MoneyDp
                // with midpoints rounded away from zero.
                ld.Price = t.PriceIncludesVat ? Math.Round(unitPrice * (1 + it.VatRate / 100m), Money.MoneyDp, MidpointRounding.AwayFromZero)
                    : Math.Round(unitPrice, Money.MoneyDp, MidpointRounding.AwayFromZero);
                // A fixed riyal abbreviation is used when the Arabic currency name is empty or the
                // English currency code is SAR.
                ld.PriceText = Money.F(ld.Price) + " " + (string.IsNullOrEmpty(c.CurrencyAr) || c.CurrencyEn == "SAR" ? "ر.س" : c.CurrencyAr);
                ld.VatNote = it.VatRate == 0 ? L.T("lbl.vatExempt") : (t.PriceIncludesVat ? L.T("lbl.priceIncVat") : L.T("lbl.priceExVat"));
                if (string.IsNullOrWhiteSpace(ld.Barcode))
                    ld.Problem = L.T("err.noBarcodeItem", it.Code, it.NameAr);
                else
                {
                    // Choose is called only to validate the barcode; its result is discarded, and
                    // its message becomes Problem. Entries with a problem are still added to the
                    // list.
                    try { BarcodeRules.Choose(ld.Barcode); }
                    catch (BusinessException ex) { ld.Problem = ex.Message; }
                }
                list.Add(ld);
            }
            return list;
        }
    }
}
