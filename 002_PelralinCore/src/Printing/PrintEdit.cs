using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.Core.Printing
{
    /// <summary>What the print-edit screens should work on for one document: an existing managed
    /// template or, when no managed template serves that paper, the engine's own
    /// parametric layout converted into a saveable draft.</summary>
    public sealed class PrintEditTarget
    {
        public int TemplateId;
        /// <summary>True when nothing managed existed and the parametric layout was converted
        /// (or re-used from a previous conversion) for editing.</summary>
        public bool Converted;
        /// <summary>Management resolution order as reported by <see cref="TemplateStore.Resolve"/>;
        /// "converted" when <see cref="Converted"/> is true.</summary>
        public string Source = "";
    }

    /// <summary>Edit-target resolution and the real-document preview feed.
    /// <list type="bullet"><item>The designer works on the template served for the document: the
    /// best-matching managed template (see <see cref="TemplateStore.Resolve"/>).</item>
    /// <item>Where no managed template serves, the parametric layout is converted into a
    /// saveable draft. The conversion is looked up by its origin marker (or by name and paper)
    /// so a repeat targets the same draft.</item>
    /// <item>Preview renders the given real document.</item></list></summary>
    public static class PrintEdit
    {
        /// <summary>
        /// Demands the design permission before any lookup, so a user without it never reaches the
        /// conversion that may write a new draft.
        /// </summary>
        public static PrintEditTarget TargetFor(Session s, Document d, bool roll, IPrintMeasurer m)
        {
            s.Demand("print.design");
            var db = s.Db;
            var fam = TplFamily.Of(d.DocType);
            if (fam == null) throw new BusinessException(L.T("des.noFamily"));
            var ff = FiscalPrintFacts.For(db, d, null, true);
            // Only fiscal families split by kind; every other family resolves with the "*" kind.
            string kind = TplFamily.Fiscal(fam) ? (ff.Standard ? "Standard" : "Simplified") : "*";
            var ctx = new ResolveContext {
                Family = fam, DocType = d.DocType, Kind = kind,
                Channel = roll ? "Receipt" : "Doc",
                UserId = s.User == null ? 0 : s.User.Id
            };
            var resolved = TemplateStore.Resolve(db, ctx, m, null);
            if (resolved != null)
                return new PrintEditTarget { TemplateId = resolved.Info.Id, Source = resolved.Source };

            // Nothing managed serves this document: convert the parametric layout it prints
            // with into an editable draft.
            var param = PrintTemplateService.Get(db, d.DocType,
                PrintTemplateService.DefaultName(db, d.DocType)).Clone();
            // A receipt-channel edit converts the roll paper, so the marker and the name-and-paper
            // match both carry "Roll80" rather than the layout's own paper.
            if (roll) param.Paper = "Roll80";
            // The probe is built only to learn the converted name and paper; the draft itself is
            // created from the layout further down.
            var probe = TemplateConvert.FromParametric(param, d.DocType, PrintRules.Phase2On(db));
            string marker = TemplateConvert.KeyOf(d.DocType, param.Name, probe.Paper);
            // Where the ConvertedFrom column is absent the marker lookup is skipped and only the
            // name-and-paper match can find an earlier conversion.
            int cached = db.ColumnExists("PrintTemplates", "ConvertedFrom")
                ? db.ScalarInt("SELECT MIN(Id) FROM PrintTemplates WHERE ConvertedFrom=? AND Family=? AND (IsArchived=False OR IsArchived IS NULL)",
                    marker, fam)
                : 0;
            // MIN(Id) picks the earliest live conversion when several share a marker; archived
            // drafts are never reused.
            if (cached > 0) return new PrintEditTarget { TemplateId = cached, Converted = true, Source = "converted" };
            // Fallback for drafts that carry no marker: the first listed template of the family
            // with the same name and paper counts as the earlier conversion.
            var same = TemplateStore.List(db, fam).FirstOrDefault(
                x => x.Name == probe.Name && x.Paper == probe.Paper);
            if (same != null) return new PrintEditTarget { TemplateId = same.Id, Converted = true, Source = "converted" };
            // Reached only when neither lookup matched, so each document type, layout and paper
            // gets at most one draft through this path.
            int id = TemplateConvert.CreateDraft(s, d.DocType, param, m);
            return new PrintEditTarget { TemplateId = id, Converted = true, Source = "converted" };
        }

        /// <summary>The print data of the given document, with its labels and the company logo
        /// where they are available.</summary>
        public static PrintData RealData(Session s, Document d)
        {
            s.Demand(Perm.DocView(d.DocType));
            var db = s.Db;
            var ff = FiscalPrintFacts.For(db, d, null, true);
            DocLabels lab = null;
            // Labels are optional for preview; any failure to load them yields data without labels
            // rather than no preview.
            try { lab = PrintLabels.Get(db, d, false); } catch (Exception) { lab = null; }
            // Amounts are included only when the session may see them for this document type.
            var data = PrintData.For(db, d, ff, lab, Perm.CanSeeAmounts(s, d.DocType));
            try { data.Logo = CompanyService.GetLogo(db); } catch (Exception) { /* no logo → fallback */ }
            return data;
        }
    }
}
