/*
 * TemplateJob holds a template and its print data. It copies the template's pictures into
 * Data.Images, checks fonts and lays out with the shared GDI measurer, lints the layout, and
 * dry-runs by painting every page onto a tiny bitmap. Build runs these steps in order; Check and
 * DryRun depend on Layout, which only Lay sets. DocPrint decides between TemplatePrintDocument and
 * the legacy DocumentPrinter. Each Create overload leads into the ResolveContext overload, which
 * demands permissions and then uses assignments, earlier engine prints, fiscal facts and the
 * original print's template version to resolve a template. Fallback records each reason in
 * LastFallback and the audit log, and can raise FallbackNotice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// مهمة طباعة القالب: تخطيط ⇒ فحص ⇒ رسم تجريبي خارج مرور الطباعة.
    /// </summary>
    public sealed class TemplateJob
    {
        public readonly Tpl Template;
        public readonly PrintData Data;
        /// <summary>
        /// Null until Lay runs; Check and DryRun read it.
        /// </summary>
        public DisplayList Layout { get; private set; }
        public TemplateJob(Tpl template, PrintData data) { Template = template; Data = data; }

        /// <summary>تحميل صور القالب إلى بيانات الطباعة.</summary>
        public TemplateJob WithPictures(Db db)
        {
            Dictionary<string, byte[]> imgs = TemplateImages.Load(db, TemplateImages.HashesOf(Template));
            // Loaded images overwrite any existing entries with the same key.
            foreach (KeyValuePair<string, byte[]> kv in imgs) Data.Images[kv.Key] = kv.Value;
            return this;
        }

        /// <summary>كل خطوط القالب يجب أن تكون مثبّتة على الجهاز، وإلا فشل الفحص.</summary>
        public void CheckFonts()
        {
            GdiMeasurer gm = DocPrint.Measurer;
            // The fonts checked are the template font plus every element style font, with empty
            // and null names dropped and duplicates removed. The first missing font throws.
            foreach (string f in new[] { Template.FontFamily }
                .Concat(Template.Elements.Select(delegate(TplElement e) { return e.Style == null ? "" : e.Style.Font; }))
                .Where(delegate(string x) { return !string.IsNullOrEmpty(x); })
                .Distinct())
            {
                if (!gm.FontExists(f)) throw new InvalidOperationException("font missing: " + f);
            }
        }

        /// <summary>تخطيط القالب بمقياس GDI بعد فحص الخطوط.</summary>
        public DisplayList Lay(LayoutOptions o)
        {
            CheckFonts();
            // Null options are replaced with defaults.
            Layout = LayoutEngine.Lay(Template, Data, DocPrint.Measurer, o ?? new LayoutOptions());
            return Layout;
        }

        /// <summary>فحص التخطيط؛ أي خطأ يرمي استثناءً يذكر أول ثلاثة أخطاء.</summary>
        public void Check(string context)
        {
            LintResult r = TemplateLinter.CheckLayout(Template, Data, Layout, context);
            // Only the first three errors appear in the message; for example, five errors produce
            // three texts joined by "; ".
            if (!r.Ok) throw new InvalidOperationException("print-time check: "
                + string.Join("; ", Array.ConvertAll(r.Errors.Take(3).ToArray(), delegate(LintIssue x) { return x.ToString(); })));
        }

        /// <summary>رسم كل الصفحات على صورة صغيرة دون طباعة لكشف أخطاء الرسم مبكرًا.</summary>
        public void DryRun()
        {
            using (Bitmap bmp = new Bitmap(8, 8))
            using (Graphics g = Graphics.FromImage(bmp))
            using (DisplayListPainter paint = new DisplayListPainter(Data.Logo, Data.Images))
            {
                // Drawing units become 0.1 mm. Drawing onto an 8x8 bitmap clips nearly everything,
                // but every page's painting code still runs, so drawing exceptions surface here.
                g.PageUnit = GraphicsUnit.Millimeter;
                g.PageScale = 0.1f;
                foreach (DlPage p in Layout.Pages) paint.Paint(g, p);
            }
        }

        /// <summary>تخطيط ثم فحص ورسم تجريبي؛ checkContext=null يتخطى الفحص والرسم التجريبي.</summary>
        public DisplayList Build(LayoutOptions o, string checkContext)
        {
            Lay(o);
            // A null context skips both the check and the dry run.
            if (checkContext != null) { Check(checkContext); DryRun(); }
            return Layout;
        }
    }

    /// <summary>
    /// حلّ القالب للمستند واستدعاء محرّك القوالب أو المولّد القديم حسب الطلب.
    /// </summary>
    public static class DocPrint
    {
        private static GdiMeasurer _measurer;
        /// <summary>
        /// Created lazily on first use and shared by every caller, without a lock.
        /// </summary>
        public static GdiMeasurer Measurer { get { return _measurer ?? (_measurer = new GdiMeasurer()); } }

        /// <summary>مستند الطباعة: قالب مُسند ⇒ TemplatePrintDocument، وإلا DocumentPrinter.</summary>
        public static PrintDocument Create(Document d, bool roll)
        {
            return Create(d, roll, null);
        }

        /// <summary>explicitTemplateId: قالب بعينه يحتاج الصلاحية print.choose.</summary>
        public static PrintDocument Create(Document d, bool roll, int? explicitTemplateId)
        {
            return Create(d, roll, explicitTemplateId, false);
        }

        /// <summary>currentTemplate: إعادة الطباعة بالقالب الحالي بدل قالب الطباعة الأصلية؛
        /// يحتاج الصلاحية print.reprint.other.</summary>
        public static PrintDocument Create(Document d, bool roll, int? explicitTemplateId, bool currentTemplate)
        {
            ResolveContext context = new ResolveContext
            {
                Family = TplFamily.Of(d.DocType) ?? "",
                DocType = d.DocType,
                Channel = roll ? "Receipt" : "Doc",
                ExplicitTemplateId = explicitTemplateId
            };
            return Create(d, context, currentTemplate);
        }

        /// <summary>
        /// التحقق من الصلاحيات ثم حل القالب؛ رفض الصلاحية يُرمى، وأي فشل آخر ⇒ DocumentPrinter.
        /// </summary>
        public static PrintDocument Create(Document d, ResolveContext request, bool currentTemplate)
        {
            Session s = AppState.Session;
            bool roll = request.Channel == "Receipt";
            int? explicitId = request.ExplicitTemplateId;
            string family = string.IsNullOrEmpty(request.Family) ? null : request.Family;
            // A defined family whose Kind is not "Document", such as a slip family, is dropped, so
            // the legacy printer is used. Names with no definition are kept.
            if (family != null && TplFamily.Def(family) != null && TplFamily.Def(family).Kind != "Document") family = null;
            // With no session or no family, DocumentPrinter is returned before any permission is
            // demanded.
            if (s == null || family == null) return new DocumentPrinter(d, roll);
            // The demands sit outside the try, so a PermissionDeniedException reaches the caller;
            // inside the try it is also rethrown.
            s.Demand(Perm.DocPrint(d.DocType));
            string priceRight = Perm.PriceRightFor(d.DocType);
            if (priceRight != null) s.Demand(priceRight);
            if (explicitId != null) s.Demand("print.choose");
            if (currentTemplate) s.Demand("print.reprint.other");
            try
            {
                if (!s.Db.TableExists("PrintAssignments")) return new DocumentPrinter(d, roll);
                // لا قالب مُسند للعائلة ولا طباعة سابقة بالمحرك الجديد ⇒ DocumentPrinter
                if (explicitId == null && s.Db.ScalarInt("SELECT COUNT(*) FROM PrintAssignments WHERE Family=?", family) <= 0
                    && s.Db.ScalarInt("SELECT COUNT(*) FROM PrintEvents WHERE DocumentId=? AND Engine=?", d.Id, "v2") <= 0)
                    return new DocumentPrinter(d, roll);
                FiscalPrintFacts ff = FiscalPrintFacts.For(s.Db, d, null, true);
                // Fiscal families resolve with Kind "Standard" or "Simplified" according to
                // ff.Standard; all other families use "*".
                string kind = !TplFamily.Fiscal(family) ? "*" : (ff.Standard ? "Standard" : "Simplified");
                // قالب الطباعة الأصلية يُتجاهل عند اختيار قالب بعينه أو الطباعة بالقالب الحالي
                int? origV = null; bool origLegacyV = false;
                // The original print is looked up only for saved documents (Id > 0). OriginalOf
                // fills origV and origLegacyV.
                bool hasOrig = d.Id > 0 && PrintEventLog.OriginalOf(s.Db, d.Id, out origV, out origLegacyV);
                List<string> warn = new List<string>();
                ResolveContext c = new ResolveContext
                {
                    Family = family,
                    DocType = d.DocType,
                    Kind = kind,
                    Channel = roll ? "Receipt" : "Doc",
                    ExplicitTemplateId = explicitId,
                    OriginalVersionId = (explicitId != null || currentTemplate) ? (int?)null : origV,
                    OriginalLegacy = (explicitId != null || currentTemplate) ? false : (hasOrig && origLegacyV),
                    UserId = s.User == null ? 0 : s.User.Id
                };
                ResolvedTpl rt = TemplateStore.Resolve(s.Db, c, Measurer, warn);
                // Resolve warnings notify the user only when a template was chosen explicitly.
                if (warn.Count > 0) Fallback(d, "resolve: " + string.Join("; ", warn.ToArray()), explicitId != null);
                // Logged only for a current-template reprint of a document that has an original,
                // with text such as "Name v3 instead of version 2". Audit failures are ignored.
                if (currentTemplate && hasOrig)
                    try
                    {
                        new AuditService(s.Db).Log(s.User, "reprintCurrent", "PrintTemplate", d.Id,
                            (rt == null ? "legacy" : rt.Info.Name + " v" + rt.Version.VersionNo)
                            + (origV != null ? " instead of version " + origV.Value : origLegacyV ? " instead of legacy" : ""));
                    }
                    catch (Exception) { }
                // A null resolution means DocumentPrinter is used.
                if (rt == null) return new DocumentPrinter(d, roll);
                return new TemplatePrintDocument(d, rt, roll, ff);
            }
            catch (PermissionDeniedException) { throw; }
            catch (Exception ex)
            {
                // Any other failure is logged with a notification, and the legacy printer is used.
                Fallback(d, ex.GetType().Name + ": " + ex.Message, true);
                return new DocumentPrinter(d, roll);
            }
        }

        /// <summary>
        /// Overwritten on every fallback and holds the full, untruncated reason.
        /// </summary>
        public static string LastFallback;
        public static event Action<string> FallbackNotice;

        internal static void Fallback(Document d, string reason, bool notify)
        {
            LastFallback = reason;
            try
            {
                Session s = AppState.Session;
                // The audit text is cut to 250 characters. With no session, the resulting
                // exception is swallowed.
                new AuditService(s.Db).Log(s.User, "fallback", "PrintTemplate", d.Id,
                    reason.Length > 250 ? reason.Substring(0, 250) : reason);
            }
            catch (Exception) { }
            if (notify)
                try
                {
                    // The local copy keeps the handler from becoming null between the check and
                    // the call. The notice text is cut to 120 characters, and handler exceptions
                    // are swallowed.
                    Action<string> h = FallbackNotice;
                    if (h != null) h(L.T("msg.tplFallback", reason.Length > 120 ? reason.Substring(0, 120) : reason));
                }
                catch (Exception) { }
        }
    }
}
