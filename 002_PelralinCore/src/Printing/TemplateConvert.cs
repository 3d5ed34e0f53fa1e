/*
 * Converts a parametric print template into a designer template and saves it as a draft.
 * FromParametric picks a gallery base by family and paper, builds it, and may move it to A5 or
 * Letter. It then applies the parametric settings through a TplEditor in this order: fonts and
 * margins, hidden rows, deleted blocks, column order, captions and visibility, and finally footer
 * text. Edits that throw a lock or business exception are skipped one by one, so a refused edit
 * does not stop the conversion. CreateDraft checks the design permission, converts, lints with the
 * same phase-2 flag, and passes the template, the lint result and a legacy key to TemplateStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// Auto conversion of a parametric PrintTemplate into a designer template.
    /// The result is saved as a draft that the
    /// user can edit in the designer.
    /// </summary>
    public static class TemplateConvert
    {
        /// <summary>Base gallery definition for a parametric template (family,
        /// orientation); null when the family has
        /// no conversion base.</summary>
        public static string BaseKey(string family, bool roll)
        {
            TplFamilyDef d = TplFamily.Def(family);
            if (d == null) return null;
            // The roll key wins only when a roll layout is asked for and the family defines one.
            // Otherwise the base key is used, and an empty key counts as no base.
            if (roll && !string.IsNullOrEmpty(d.ConvertRollKey)) return d.ConvertRollKey;
            return string.IsNullOrEmpty(d.ConvertBaseKey) ? null : d.ConvertBaseKey;
        }

        public static string KeyOf(string docType, string parametricName, string paper)
        {
            // A null parametric name becomes empty, so null and "" give the same key: ("X", null,
            // "A4") gives "legacy:X||A4".
            return "legacy:" + docType + "|" + (parametricName ?? "") + "|" + paper;
        }

        /// <summary>Maps a parametric column key to a line binding;
        /// null for unknown keys.</summary>
        public static string BindingOf(string key)
        {
            // Some keys are renamed rather than copied: item maps to Description and desc maps to
            // Memo. Any other key gives null.
            switch (key)
            {
                case "num": return "Line.Num";
                case "code": return "Line.Code";
                case "item": return "Line.Description";
                case "unit": return "Line.Unit";
                case "qty": return "Line.Qty";
                case "price": return "Line.Price";
                case "discount": return "Line.DiscountAmt";
                case "net": return "Line.Net";
                case "vatRate": return "Line.VatRate";
                case "vat": return "Line.VatAmount";
                case "total": return "Line.Total";
                case "acode": return "Line.AccountCode";
                case "account": return "Line.AccountName";
                case "desc": return "Line.Memo";
                case "debit": return "Line.Debit";
                case "credit": return "Line.Credit";
                default: return null;
            }
        }

        public static Tpl FromParametric(PrintTemplate pt, string docType, bool phase2)
        {
            string fam = TplFamily.Of(docType);
            if (fam == null) throw new BusinessException(L.T("lint.family", docType));
            // Roll80 paper selects the roll base only for the SalesDoc family. Other families on
            // Roll80 keep their normal base.
            bool roll = pt.Paper == "Roll80" && fam == "SalesDoc";
            GalleryEntry g = PrintGallery.Get(BaseKey(fam, roll));
            Tpl t = g.Build();
            // Only A5 and Letter are resized, and only when the family allows that paper. Any
            // other paper keeps the gallery base's paper.
            if (!roll && (pt.Paper == "A5" || pt.Paper == "Letter")
                && TplFamily.Def(fam).AllowsPaper(pt.Paper))
                t = PrintGallery.ToPaper(t, pt.Paper);

            TplEditor ed = new TplEditor(t, false, phase2);
            // Swallows TplLockException and BusinessException for a single edit, so one locked or
            // refused element is skipped and the remaining settings still apply.
            Action<Action> tryDo = delegate (Action a) { try { a(); } catch (TplLockException) { } catch (BusinessException) { } };

            /* ---- Template chrome ---- */
            ed.SetTemplate(delegate (Tpl x)
            {
                if (TemplateLinter.Fonts.Contains(pt.FontFamily)) x.FontFamily = pt.FontFamily;
                // Parametric point sizes are scaled by 10 and clamped. A FontSize of 9.5 gives 95,
                // and a FontSize of 5 gives 50, which is raised to 65 (70 on roll).
                x.BaseSize = Math.Max(roll ? 70 : 65, Math.Min(120, (int)Math.Round(pt.FontSize * 10f)));
                // A TitleSize of 14 gives 140, which stays within the 110 to 200 range.
                x.TitleSize = Math.Max(110, Math.Min(200, (int)Math.Round(pt.TitleSize * 10f)));
                if (!roll)
                {
                    // Margins are scaled by 10 and clamped: MarginTop 5 becomes 50, then 70. Roll
                    // templates keep the gallery margins.
                    x.MarginT = Math.Max(70, Math.Min(400, pt.MarginTop * 10));
                    x.MarginB = Math.Max(70, Math.Min(400, pt.MarginBottom * 10));
                    x.MarginL = Math.Max(50, Math.Min(300, pt.MarginLeft * 10));
                    x.MarginR = Math.Max(50, Math.Min(300, pt.MarginRight * 10));
                }
                x.Language = pt.BilingualHeaders ? "ArEn" : "Ar";
            });

            /* ---- Header / party rows hidden by parametric flags ---- */
            List<string> hide = new List<string>();
            if (!pt.ShowAddress) hide.Add("Company.Address");
            if (!pt.ShowVatNo) hide.Add("Company.VatNo");
            if (!pt.ShowCrNo) hide.Add("Company.CrNo");
            if (!pt.ShowPhone) hide.Add("Company.Phone");
            if (!pt.ShowPartyVat) hide.Add("Party.VatNo");
            if (!pt.ShowPartyAddress) hide.Add("Party.Address");
            if (!pt.ShowPartyPhone) hide.Add("Party.Phone");
            if (!pt.ShowWarehouse) { hide.Add("Doc.Warehouse"); hide.Add("Doc.ToWarehouse"); }
            if (!pt.ShowPayment) { hide.Add("Doc.PayMode"); hide.Add("Voucher.CashBank"); }
            if (!pt.ShowReference) hide.Add("Doc.Reference");
            // Elements are snapshotted with ToList so edits cannot disturb the loop. Distinct
            // hides each binding once per element even if several rows share it.
            foreach (TplElement e in ed.T.Elements.ToList())
                foreach (string b in e.Rows.Select(delegate (TplRow r) { return r.Binding; })
                    .Where(hide.Contains).Distinct().ToList())
                    tryDo(delegate { ed.SetRowVisible(e.Id, b, false); });

            /* ---- Whole blocks off ---- */
            Func<Func<TplElement, bool>, List<string>> Ids = delegate (Func<TplElement, bool> f)
            {
                // Ids are collected into a list before any delete runs, so removing elements does
                // not change the sequence being iterated.
                return ed.T.Elements.Where(f).Select(delegate (TplElement el) { return el.Id; }).ToList();
            };
            if (!pt.ShowLogo)
                foreach (string id in Ids(delegate (TplElement e) { return e.Type == "Image" && e.Binding == "Company.Logo" || e.BlockKind == "Logo"; }))
                    tryDo(delegate { ed.Delete(new List<string> { id }); });
            if (!pt.ShowParty)
                foreach (string id in Ids(delegate (TplElement e) { return e.BlockKind == "Buyer"; }))
                    tryDo(delegate { ed.Delete(new List<string> { id }); });
            if (!pt.ShowNotes)
                foreach (string id in Ids(delegate (TplElement e) { return e.BlockKind == "Notes"; }))
                    tryDo(delegate { ed.Delete(new List<string> { id }); });
            if (!pt.ShowAmountWords)
                foreach (string id in Ids(delegate (TplElement e) { return e.BlockKind == "AmountWords"; }))
                    tryDo(delegate { ed.Delete(new List<string> { id }); });
            if (!pt.ShowSignatures)
                foreach (string id in Ids(delegate (TplElement e) { return e.Type == "Text" && (e.Text ?? "").Contains("____"); }))
                    tryDo(delegate { ed.Delete(new List<string> { id }); });

            /* ---- LinesTable: order + captions + visible flags ---- */
            TplElement lt = ed.T.Elements.FirstOrDefault(delegate (TplElement e) { return e.BlockKind == "LinesTable"; });
            // Without a LinesTable all column settings are ignored.
            if (lt != null)
            {
                // n numbers matched columns 1, 2, 3 and so on, in parametric column order.
                // Parametric keys with no catalogue column do not advance it.
                int n = 0;
                foreach (PrintColumn pc in pt.Columns)
                {
                    string b = BindingOf(pc.Key);
                    // For vouchers, debit and credit both map to Line.Amount. A hidden one is
                    // skipped entirely. If both are visible, Amount is ordered twice, the later
                    // value wins and n advances twice.
                    if (fam == "Voucher" && (b == "Line.Debit" || b == "Line.Credit"))
                    {
                        if (!pc.Visible) continue;
                        b = "Line.Amount"; /* debit/credit columns map to the single amount column */
                    }
                    TplColumn col = lt.Columns.FirstOrDefault(delegate (TplColumn c) { return c.Binding == b; });
                    if (col == null) continue;
                    n++;
                    // The current counter is copied into o so the delegate records this column's
                    // position, not a later value of n.
                    string tid = lt.Id, bb = b; int o = n;
                    ed.Do("order", delegate (Tpl x)
                    {
                        // The column is looked up by id and binding inside the editor's template
                        // x, because the edit applies to x rather than to the lt snapshot.
                        TplColumn c = x.Elements.First(delegate (TplElement e) { return e.Id == tid; }).Columns.First(delegate (TplColumn cc) { return cc.Binding == bb; });
                        c.Order = o;
                    });
                    if (!pc.Visible) tryDo(delegate { ed.SetColumnVisible(tid, bb, false); });
                    // A caption is set only when the Arabic header is non-blank. A blank English
                    // header falls back to the catalogue's English caption.
                    if (!string.IsNullOrWhiteSpace(pc.HeaderAr))
                        tryDo(delegate { ed.SetRowCaption(tid, bb, pc.HeaderAr, string.IsNullOrWhiteSpace(pc.HeaderEn) ? col.CaptionEn : pc.HeaderEn); });
                }
                /* Catalogue columns without a parametric counterpart sit at the
                   end of the order in catalogue order without visibility change —
                   conversion does not hide data that was available. */
                foreach (TplColumn c in lt.Columns.Where(delegate (TplColumn c) { return !pt.Columns.Any(delegate (PrintColumn pc) { return BindingOf(pc.Key) == c.Binding || fam == "Voucher" && pc.Visible && c.Binding == "Line.Amount" && (pc.Key == "debit" || pc.Key == "credit"); }); }).ToList())
                {
                    // Numbering continues after the parametric columns, so unmatched catalogue
                    // columns follow in catalogue order. Line.Amount counts as matched for
                    // vouchers only when a visible debit or credit column exists.
                    n++;
                    string tid = lt.Id, bb = c.Binding; int o = n;
                    ed.Do("order", delegate (Tpl x)
                    {
                        x.Elements.First(delegate (TplElement e) { return e.Id == tid; }).Columns.First(delegate (TplColumn cc) { return cc.Binding == bb; }).Order = o;
                    });
                }
            }

            /* ---- FooterText: the classic template carried footer text on every
                  page; v2 uses the Summary band which appears once ---- */
            if (!string.IsNullOrWhiteSpace(pt.FooterText))
            {
                // Without a Summary band the footer text is dropped.
                TplBand sm = ed.T.Bands.FirstOrDefault(delegate (TplBand b) { return b.Type == "Summary"; });
                if (sm != null)
                {
                    // The new block goes 20 below the lowest element in the band. Elements ending
                    // at 100 and 140 give 160, and an empty band gives 20.
                    int y = ed.T.Elements.Where(delegate (TplElement e) { return e.BandId == sm.Id; })
                        .Select(delegate (TplElement e) { return e.Y + e.H; }).DefaultIfEmpty(0).Max() + 20;
                    tryDo(delegate
                    {
                        // The band grows to fit the 80-unit block but never shrinks below its
                        // current height.
                        ed.SetBandHeight(sm.Id, Math.Max(sm.Height, y + 80));
                        string id = ed.AddBlock("FooterText", sm.Id, 0, y);
                        ed.SetText(id, pt.FooterText.Trim());
                    });
                }
            }

            Tpl result = ed.T;
            // These fields are cleared so the draft carries none of the gallery base's system
            // identity or id.
            result.SystemKey = "";
            result.SystemRevision = 0;
            result.Id = "";
            // A blank name or the fixed default-name literal is replaced by the document type's
            // name.
            string baseName = string.IsNullOrWhiteSpace(pt.Name) || pt.Name == "افتراضي"
                ? DocType.Get(docType).Name(true) : pt.Name.Trim();
            result.Name = L.T("tpl.convertedName", baseName);
            // The localized name is cut to 80 characters.
            if (result.Name.Length > 80) result.Name = result.Name.Substring(0, 80);
            return result;
        }

        public static int CreateDraft(Session s, string docType, string parametricName, IPrintMeasurer m)
        {
            // The permission is checked before the parametric template is loaded.
            s.Demand("print.design");
            PrintTemplate pt = PrintTemplateService.Get(s.Db, docType, parametricName);
            return CreateDraft(s, docType, pt, m);
        }

        public static int CreateDraft(Session s, string docType, PrintTemplate pt, IPrintMeasurer m)
        {
            s.Demand("print.design");
            // The same phase-2 flag drives both conversion and linting, so the two see the same
            // rules.
            bool p2 = PrintRules.Phase2On(s.Db);
            Tpl t = FromParametric(pt, docType, p2);
            LintResult lint = TemplateLinter.Lint(t, m, Editions.Current.Id, p2);
            // The legacy key uses the converted template's paper, which may differ from pt.Paper
            // after resizing or the roll choice.
            return TemplateStore.CreateDraft(s, t, lint,
                "converted from parametric " + docType + " «" + (pt.Name ?? "") + "»", KeyOf(docType, pt.Name, t.Paper));
        }
    }
}
