/*
 * Signs and stores a phase-two e-invoice alongside an already issued sales document, without
 * changing the document itself. Issue first decides whether linking applies at all, refusing
 * issuance when the company is linked but this device or its settings cannot take part. It then
 * builds the UBL through ZatcaDocFactory, checks it, takes the next counter value, signs it and
 * records a PENDING row in ZatcaDocs. The unit's Icv and LastHash are shared state: each issued
 * invoice advances the counter, and its hash becomes the previous hash of the next invoice.
 */
using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;

namespace Pelralin.Core.Zatca
{
    /// <summary>
    /// طبقة الربط المستقلة للمرحلة الثانية: عند الإصدار لا تلمس
    /// قلب الفاتورة أو القيد، بل تبني وثيقة إلكترونية منفصلة وتخزنها في جدول ZatcaDocs.
    /// </summary>
    public static class ZatcaIssuer
    {
        /// <summary>
        /// When set, this is used instead of the current UTC time as the signing time.
        /// </summary>
        public static DateTime? ClockForTests; // ساعة بديلة (UTC) للاختبارات

        public static bool Enabled(Db db)
        {
            // True only when the table exists and EgsUnit.ActiveFor finds a unit for this device
            // name.
            return db.TableExists("ZatcaEgs") && EgsUnit.ActiveFor(db, db.DeviceName) != null;
        }

        /// <summary>بعد استعادة قاعدة من نسخة احتياطية تتوقف الوحدات حتى يُعاد الربط.</summary>
        public static void AfterRestore(Db db)
        {
            if (!db.TableExists("ZatcaEgs")) return;
            // ACTIVE and COMPLIANCE units both become RETIRED, which removes them from the ACTIVE
            // counts that Issue checks; the audit entry is written only when some row changed.
            int n = db.Execute("UPDATE ZatcaEgs SET Status=? WHERE Status IN (?,?)", "RETIRED", "ACTIVE", "COMPLIANCE");
            if (n > 0)
                new AuditService(db).Log(null, "zatcaRetiredOnRestore", "ZatcaEgs", null,
                    n + " unit(s) retired after restore — link again");
        }

        internal static void Issue(Db db, Document d, IssuedInvoice inv)
        {
            if (!db.TableExists("ZatcaEgs")) return;
            // A null inv means no tax invoice was issued; that is an error only for issued
            // document types while some unit is ACTIVE.
            if (inv == null)
            {
                // المنشأة مربوطة والفاتورة الضريبية غير مفعّلة: يُمنع الإصدار.
                if (TaxInvoiceService.IsIssuedType(d.DocType) && db.ScalarInt("SELECT COUNT(*) FROM ZatcaEgs WHERE Status=?", "ACTIVE") > 0)
                    throw new BusinessException("المنشأة مربوطة مع فاتورة (المرحلة الثانية): فعّل «الفاتورة الضريبية» في إعدادات الضريبة قبل إصدار الفواتير.");
                return; // الضريبة غير مفعّلة — لا أثر للربط
            }
            EgsUnit u = EgsUnit.ActiveFor(db, db.DeviceName);
            // With no unit on this device, issuance is blocked if any unit is active, or if a
            // production unit was ever activated, since ActivatedAt stays set on retired rows;
            // otherwise linking does not apply.
            if (u == null)
            {
                // منشأة مربوطة ولا وحدة نشطة على هذا الجهاز.
                if (db.ScalarInt("SELECT COUNT(*) FROM ZatcaEgs WHERE Status=?", "ACTIVE") > 0)
                    throw new BusinessException("المنشأة مربوطة مع فاتورة (المرحلة الثانية) والفواتير الضريبية تصدر من الجهاز المربوط فقط. هذا الجهاز غير مربوط.");
                // ربط إنتاج سابق زال (بعد استعادة نسخة أو تغيير الجهاز): يلزم إعادة الربط.
                if (db.ScalarInt("SELECT COUNT(*) FROM ZatcaEgs WHERE Env=? AND ActivatedAt IS NOT NULL", "PRODUCTION") > 0)
                    throw new BusinessException("هذه المنشأة كانت مربوطة فعليًا مع فاتورة، والربط متوقف (بعد استعادة نسخة احتياطية أو تغيير الجهاز). أعد الربط من «معالج الربط مع فاتورة» قبل إصدار الفواتير.");
                return; // لا ربط — لا أثر
            }
            CompanyInfo co = CompanyService.Load(db);
            Phase2Status ph = Phase2.Status(db, co);
            if (!ph.Active) throw new BusinessException("تفعيل الربط مع فاتورة (المرحلة الثانية) غير صالح على هذا الجهاز: " + ph.Message + Environment.NewLine + "تواصل مع مالك البرنامج.");
            // The unit must be registered for the invoice kind: simplified invoices need
            // u.Simplified, all others need u.Standard.
            if (inv.Simplified ? !u.Simplified : !u.Standard)
                throw new BusinessException(inv.Simplified
                    ? "وحدة الفوترة على هذا الجهاز غير مسجّلة لإصدار الفواتير المبسطة."
                    : "وحدة الفوترة على هذا الجهاز غير مسجّلة لإصدار الفواتير الضريبية (للمنشآت).");

            UblDoc u2 = ZatcaDocFactory.Build(db, d, inv);
            System.Collections.Generic.List<string> problems = UblWriter.Problems(u2);
            if (problems.Count > 0)
                throw new BusinessException("لا يمكن إصدار الفاتورة الإلكترونية:" + Environment.NewLine
                    + string.Join(Environment.NewLine, problems.Select(p => "• " + p)));

            // العدّاد الذري قبل التوقيع حتى لا يتكرر لو تداخلت نداءات متزامنة
            if (db.Execute("UPDATE ZatcaEgs SET Icv=Icv+1 WHERE Id=? AND Status=?", u.Id, "ACTIVE") != 1)
                throw new BusinessException("وحدة الفوترة لم تعد نشطة.");
            // The increment only succeeds while the unit is still ACTIVE; re-reading afterwards
            // makes the signed counter the value this update produced.
            u = EgsUnit.Get(db, u.Id);
            u2.Icv = u.Icv;
            // The first invoice of a unit, which has no LastHash yet, chains to a fixed base64
            // value instead.
            u2.Pih = string.IsNullOrEmpty(u.LastHash) ? "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==" : u.LastHash;
            u2.Uuid = Guid.NewGuid().ToString();

            // Secrets are keyed by company, unit and environment; the key object is disposed as
            // soon as signing ends.
            ZatcaSecrets.Bag secrets = ZatcaSecrets.Load(co.CompanyUid, u.Id, u.Env);
            SignedUbl s;
            using (EgsKey key = EgsKey.FromSec1Base64(secrets.Key))
                s = ZatcaSigner.Sign(u2, key, ZatcaCert.FromBase64(u.ProductionCert), ClockForTests ?? DateTime.UtcNow);

            // LastHash is stored before the ZatcaDocs row so that the next Issue chains to this
            // invoice's hash. The row starts PENDING with zero attempts and is due immediately;
            // these times are local, while the signing time is UTC.
            db.Execute("UPDATE ZatcaEgs SET LastHash=? WHERE Id=?", s.InvoiceHash, u.Id);
            db.Insert("ZatcaDocs", new Row()
                .Set("DocumentId", d.Id).Set("EgsId", u.Id).Set("Env", u.Env)
                .Set("Icv", (int)u2.Icv).Set("Uuid", u2.Uuid).Set("InvoiceHash", s.InvoiceHash).Set("Pih", u2.Pih)
                .Set("Kind", inv.Kind).Set("SignedXml", s.Xml).Set("Qr", s.Qr)
                .Set("Status", "PENDING").Set("Attempts", 0).Set("NextAttemptAt", DateTime.Now).Set("CreatedAt", DateTime.Now));
        }

    }
}
