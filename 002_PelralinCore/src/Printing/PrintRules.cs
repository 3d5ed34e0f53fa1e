using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Zatca;

namespace Pelralin.Core.Printing
{
    /// <summary>The print rules (dependency rules): which bindings each family must print, under
    /// which condition, and the static locks the designer derives from them.</summary>
    public static class PrintRules
    {
        /// <summary>Bumped whenever a rule changes, so stored lint results are judged again.</summary>
        public const int RulesVersion = 1;

        const string Vat = "اللائحة التنفيذية لنظام ضريبة القيمة المضافة — المادة 53";
        const string Product = "قاعدة المنتج (المحور)";

        static LockRuleDef R(string id, string register, string condition, params string[][] need)
        {
            return new LockRuleDef { Id = id, Register = register, Condition = condition, Need = need };
        }

        static string[] B(params string[] bindings) { return bindings; }

        /// <summary>Rules of every non-fiscal document: [0] issuer, [1] number, [2] date, [3] total.</summary>
        public static readonly List<LockRuleDef> NonFiscal = new List<LockRuleDef>
        {
            R("N-SELLER", Product, TplCond.Always, B("Company.NameAr", "Company.NameEn")),
            R("N-NO", Product, TplCond.Always, B("Doc.No")),
            R("N-DATE", Product, TplCond.Always, B("Doc.IssueDate")),
            R("N-TOTAL", Product, TplCond.Always, B("Totals.Total"))
        };

        /// <summary>The tax invoice and its notes (SalesDoc).</summary>
        public static readonly List<LockRuleDef> All = new List<LockRuleDef>
        {
            R(LockRule.Title, Vat, TplCond.Always, B("Doc.KindTitle", "Doc.KindTitleEn")),
            R(LockRule.No, Vat, TplCond.Always, B("Doc.No")),
            R(LockRule.Date, Vat, TplCond.Always, B("Doc.IssueDate")),
            R(LockRule.SellerName, Vat, TplCond.Always, B("Company.NameAr", "Company.NameEn")),
            R(LockRule.SellerAddr, Vat, TplCond.Always, B("Company.Address", "Company.AddressEn")),
            R(LockRule.SellerVat, Vat, TplCond.Always, B("Company.VatNo")),
            R(LockRule.BuyerName, Vat, TplCond.HasBuyer, B("Party.Name", "Party.NameEn")),
            R(LockRule.BuyerAddr, Vat, TplCond.HasBuyer, B("Party.Address")),
            R(LockRule.BuyerVat, Vat, TplCond.HasBuyer, B("Party.VatNo")),
            R(LockRule.LineDesc, Vat, TplCond.Always, B("Line.Description", "Line.ItemCell")),
            R(LockRule.LineQty, Vat, TplCond.Always, B("Line.Qty")),
            R(LockRule.LinePrice, Vat, TplCond.Always, B("Line.Price", "Line.GrossPrice")),
            R(LockRule.LineDisc, Vat, TplCond.HasDiscount, B("Line.DiscountAmt")),
            R(LockRule.Rate, Vat, TplCond.Always, B("Line.VatRate", "Totals.TaxableByRate")),
            R(LockRule.LineVat, Vat, TplCond.Always, B("Line.VatAmount")),
            R(LockRule.Taxable, Vat, TplCond.Always, B("Totals.TaxableByRate", "Totals.SubTotal")),
            R(LockRule.VatTotal, Vat, TplCond.Always, B("Totals.VatTotal")),
            R(LockRule.Incl, Vat, TplCond.Always, B("Tax.IncludesVatStatement")),
            R(LockRule.Gross, Vat, TplCond.Always, B("Totals.Total")),
            R(LockRule.Advance, Vat, TplCond.HasAdvance, B("Totals.AdvanceDeducted")),
            R(LockRule.Treatment, Vat, TplCond.HasValue, B("Tax.TreatmentNarration")),
            R(LockRule.Qr, Vat, TplCond.Always, B("Tax.QrPayload")),
            R(LockRule.Ref, Vat, TplCond.IsNote, B("Doc.SourceNo")),
            R(LockRule.Reason, Vat, TplCond.IsNote, B("Doc.NoteReason"))
        };

        public static readonly List<LockRuleDef> VoucherRules = new List<LockRuleDef> { NonFiscal[0], NonFiscal[1], NonFiscal[2], NonFiscal[3] };
        public static readonly List<LockRuleDef> JournalRules = new List<LockRuleDef> { NonFiscal[0], NonFiscal[1], NonFiscal[2] };
        public static readonly List<LockRuleDef> StockRules = new List<LockRuleDef> { NonFiscal[0], NonFiscal[1], NonFiscal[2] };
        /// <summary>A report frame carries no document content to require.</summary>
        public static readonly List<LockRuleDef> FrameRules = new List<LockRuleDef>();
        public static readonly List<LockRuleDef> StatementRules = new List<LockRuleDef> { NonFiscal[0] };

        /// <summary>Rules only a standard (B2B) tax invoice carries.</summary>
        static readonly string[] StandardOnly = { LockRule.BuyerName, LockRule.BuyerAddr, LockRule.BuyerVat, LockRule.LineDisc,
            LockRule.Rate, LockRule.LineVat, LockRule.Taxable, LockRule.VatTotal, LockRule.Treatment };

        /// <summary>A rule and the register it comes from, as the designer reports a lock.</summary>
        public sealed class StaticNeed
        {
            public string Rule;
            public string Register;
        }

        public static bool Phase2On(Db db) { return ZatcaIssuer.Enabled(db); }

        /// <summary>The smallest font (tenths of a point) mandatory content may shrink to.</summary>
        public static int MinFont(bool roll) { return roll ? 60 : 70; }

        public static LockRuleDef Get(string id)
        {
            return All.Concat(NonFiscal).Concat(TplFamily.Registered.SelectMany(f => f.Rules)).FirstOrDefault(r => r.Id == id);
        }

        static List<LockRuleDef> FamilyRules(string family)
        {
            var f = TplFamily.Def(family);
            return f == null ? new List<LockRuleDef>() : f.Rules;
        }

        public static List<LockRuleDef> RulesOf(string family, string binding)
        {
            return FamilyRules(family).Where(r => r.Bindings.Contains(binding)).ToList();
        }

        /// <summary>The fiscal rules that name the binding.</summary>
        public static List<LockRuleDef> RulesOf(string binding) { return All.Where(r => r.Bindings.Contains(binding)).ToList(); }

        /// <summary>The condition a ruled binding prints under; null when no rule of the family names it.</summary>
        public static string ConditionOf(string family, string binding)
        {
            if (string.IsNullOrEmpty(binding)) return null;
            var r = RulesOf(family, binding).FirstOrDefault();
            return r == null ? null : r.Condition;
        }

        /// <summary>Whether an element shown under visibleWhen still prints the binding whenever its rule needs it.</summary>
        public static bool ConditionKeeps(string family, string visibleWhen, string binding)
        {
            string c = ConditionOf(family, binding);
            return c == null || string.IsNullOrEmpty(visibleWhen) || visibleWhen == c || visibleWhen == TplCond.Always
                || visibleWhen == TplCond.FirstPage || visibleWhen == TplCond.LastPage;
        }

        /// <summary>Fixed captions of a fiscal binding; null when none are fixed.</summary>
        public static List<string> CaptionsOf(string binding)
        {
            List<string> r = null;
            string[] c;
            foreach (var x in All)
                if (x.Captions.TryGetValue(binding ?? "", out c)) (r = r ?? new List<string>()).AddRange(c);
            return r;
        }

        /// <summary>The bindings an element prints as text (its own, its visible rows and columns).</summary>
        public static List<string> PrintedBindings(TplElement e)
        {
            var r = new List<string>();
            if (e.Type == "Barcode" || e.Type == "Image") return r;
            if (!string.IsNullOrEmpty(e.Binding)) r.Add(e.Binding);
            else if (e.Type == "QR" || e.BlockKind == "QR") r.Add("Tax.QrPayload");
            r.AddRange(e.Rows.Where(x => x.Visible && !string.IsNullOrEmpty(x.Binding)).Select(x => x.Binding));
            r.AddRange(e.Columns.Where(x => x.Visible && !string.IsNullOrEmpty(x.Binding)).Select(x => x.Binding));
            return r;
        }

        /// <summary>Each group of the rule is met by any one of its bindings.</summary>
        public static List<string[]> NeedFor(LockRuleDef r, PrintData d) { return r.Need.ToList(); }

        /// <summary>Rule ids the printed data must satisfy; "A|B" is met by either rule.</summary>
        public static List<string> Required(PrintData d, string family)
        {
            var f = TplFamily.Def(family);
            var req = new List<string>();
            if (f == null) return req;
            if (!f.Fiscal || !d.Fiscal)
            {
                foreach (var r in f.Fiscal ? NonFiscal : f.Rules)
                    if (d.Cond(r.Condition, r.Need[0][0], false)) req.Add(r.Id);
                return req;
            }
            // As FiscalPrintFacts.For forces them.
            req.AddRange(new[] { LockRule.Title, LockRule.No, LockRule.Date, LockRule.SellerName, LockRule.SellerAddr, LockRule.SellerVat,
                LockRule.LineDesc, LockRule.LineQty, LockRule.LinePrice, LockRule.Gross });
            if (d.Qr != QrState.None) req.Add(LockRule.Qr);
            if (d.IsNote) { req.Add(LockRule.Ref); req.Add(LockRule.Reason); }
            if (d.HasAdvance) req.Add(LockRule.Advance);
            if (d.Standard)
            {
                req.AddRange(new[] { LockRule.BuyerName, LockRule.BuyerAddr, LockRule.Rate, LockRule.LineVat, LockRule.Taxable, LockRule.VatTotal });
                if (d.HasDiscount) req.Add(LockRule.LineDisc);
                if (d.Text("Tax.TreatmentNarration").Length > 0) req.Add(LockRule.Treatment);
                if (d.BuyerHasVat) req.Add(LockRule.BuyerVat);
            }
            else req.Add(LockRule.VatTotal + "|" + LockRule.Incl);
            return req;
        }

        // ---- static locks (designer) ----

        /// <summary>The family's rules that bind this template: standard-only rules need a standard kind,
        /// and the QR binds a standard-only template from phase 2 on.</summary>
        static IEnumerable<LockRuleDef> Binding(Tpl t, bool phase2)
        {
            var f = TplFamily.Def(t.Family);
            if (f == null) return Enumerable.Empty<LockRuleDef>();
            bool std = !f.Fiscal || t.Kinds.Contains(TplKind.Standard), simp = t.Kinds.Contains(TplKind.Simplified);
            return f.Rules.Where(r => (std || !StandardOnly.Contains(r.Id)) && (r.Id != LockRule.Qr || phase2 || simp));
        }

        /// <summary>How many shown elements print one of the group's bindings.</summary>
        static int Covering(Tpl t, string[] group)
        {
            return t.Elements.Count(e => e.VisibleWhen != TplCond.Never && PrintedBindings(e).Any(b => group.Contains(b)));
        }

        /// <summary>The rules that would break if the one element printing this binding went.</summary>
        public static List<StaticNeed> LocksOf(Tpl t, string binding, bool phase2)
        {
            var r = new List<StaticNeed>();
            if (string.IsNullOrEmpty(binding)) return r;
            foreach (var rule in Binding(t, phase2))
                if (rule.Need.Any(g => g.Contains(binding) && Covering(t, g) <= 1))
                    r.Add(new StaticNeed { Rule = rule.Id, Register = rule.Register });
            return r;
        }

        /// <summary>The first rule a change broke: a group printed before and by nothing after; null if none.</summary>
        public static StaticNeed Broken(Tpl before, Tpl after, bool phase2)
        {
            foreach (var rule in Binding(after, phase2))
                if (rule.Need.Any(g => Covering(before, g) > 0 && Covering(after, g) == 0))
                    return new StaticNeed { Rule = rule.Id, Register = rule.Register };
            return null;
        }

        /// <summary>A binding of the broken rule that the template no longer prints.</summary>
        public static string LostBinding(StaticNeed broken, Tpl t)
        {
            var rule = Get(broken.Rule);
            var g = rule == null ? null : rule.Need.FirstOrDefault(x => Covering(t, x) == 0);
            return g == null ? "" : g[0];
        }
    }
}
