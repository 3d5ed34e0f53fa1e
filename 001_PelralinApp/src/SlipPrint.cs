/*
 * Chooses and runs the print document for receipt and payment slips. Create returns a
 * TemplateSlipDocument only when all of the following hold: a session and a document exist; the
 * family is a Slip family of the current edition that claims the document type; PrintAssignments
 * exists and has a row for the family; and resolution returns a template. Every other case, and
 * any exception, returns the legacy document the caller passed in. Print prints directly and
 * retries once with the legacy document. It does not retry when the legacy document is what
 * failed, when there is none, or when the error is a permission denial.
 */
using System;
using System.Drawing.Printing;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// طباعة إيصالات الاستلام/الصرف عبر القالب المُسند، مع الرجوع إلى المستند القديم.
    /// </summary>
    public static class SlipPrint
    {
        public static PrintDocument Create(Document d, string family, PrintDocument legacy)
        {
            try
            {
                Session s = AppState.Session;
                TplFamilyDef fd = TplFamily.Def(family);
                // عائلة إيصال من هذه النسخة وتخص نوع المستند؛ غير ذلك ⇒ المستند القديم
                if (s == null || d == null || fd == null || fd.Kind != "Slip" || fd.Edition != Editions.Current.Id
                    || !fd.Claims(d.DocType)) return legacy;
                if (!s.Db.TableExists("PrintAssignments")
                    || s.Db.ScalarInt("SELECT COUNT(*) FROM PrintAssignments WHERE Family=?", family) == 0) return legacy;
                var warn = new System.Collections.Generic.List<string>();
                // Slips always resolve with Kind "*" and Channel "Receipt". UserId is 0 when the
                // session has no user.
                ResolveContext c = new ResolveContext
                {
                    Family = family,
                    DocType = d.DocType,
                    Kind = "*",
                    Channel = "Receipt",
                    UserId = s.User == null ? 0 : s.User.Id
                };
                ResolvedTpl rt = TemplateStore.Resolve(s.Db, c, DocPrint.Measurer, warn);
                // Resolve warnings are logged without notifying the user (notify false), and
                // resolution continues with whatever result was returned.
                if (warn.Count > 0) DocPrint.Fallback(d, "slip resolve: " + string.Join("; ", warn.ToArray()), false);
                if (rt == null) return legacy;
                return new TemplateSlipDocument(d, rt, legacy);
            }
            catch (Exception ex)
            {
                // The failure is logged, with notification, only when d is present, because
                // Fallback reads d.Id.
                if (d != null) DocPrint.Fallback(d, "slip " + family + ": " + ex.GetType().Name + ": " + ex.Message, true);
                return legacy;
            }
        }

        /// <summary>
        /// طباعة مباشرة؛ عند الفشل يُطبع المستند القديم، إلا إذا كان هو نفسه المطبوع أو غاب
        /// أو كان الخطأ رفض صلاحية.
        /// </summary>
        public static void Print(PrintDocument doc, PrintDocument legacy, Document d, IWin32Window owner)
        {
            if (doc == null) return;
            try
            {
                Printing.PrintDirect(doc, owner, true);
            }
            catch (Exception ex)
            {
                // Rethrowing keeps the original exception when a retry would repeat the same print
                // or has nothing to print, and lets permission denials reach the caller unchanged.
                if (ReferenceEquals(doc, legacy) || legacy == null || ex is PermissionDeniedException) throw;
                DocPrint.Fallback(d, "slip print: " + ex.GetType().Name + ": " + ex.Message, true);
                // The legacy print is not wrapped, so an exception from it propagates to the
                // caller.
                Printing.PrintDirect(legacy, owner, true);
            }
        }
    }
}
