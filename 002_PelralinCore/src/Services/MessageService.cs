using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    public sealed class MessageService
    {
        private readonly Session _s; private Db Db { get { return _s.Db; } }
        public MessageService(Session s) { _s = s; }

        /// <summary>يطبّع أي صورة رقم (أرقام عربية-هندية، +، مسافات...) إلى صيغة دولية بلا +:
        /// الجوال السعودي 05XXXXXXXX → 9665XXXXXXXX (واتساب يرفض 966005...)؛ الدولة 00-صيغة ← بدون 00.</summary>
        public static string NormalizePhone(string input, out string error)
        {
            error = null;
            /* الأرقام العربية (٠١٢٣ / ۰۱۲۳) إلى العربية-اللاتينية قبل تصفية الأحرف —
               وإلا اختفت وظهر الرقم فارغاً بلا رسالة */
            string d = new string((input ?? "")
                .Select(c => c >= '\u0660' && c <= '\u0669' ? (char)('0' + (c - '\u0660')) :
                             c >= '\u06F0' && c <= '\u06F9' ? (char)('0' + (c - '\u06F0')) : c)
                .Where(c => c >= '0' && c <= '9').ToArray());
            // Example: 00201001234567 becomes 201001234567.
            if (d.StartsWith("00")) d = d.Substring(2);
            /* صفر محلي بعد رمز الدولة: 9660XXXXXXXXX → 966XXXXXXXXX */
            if (d.StartsWith("9660") && d.Length == 13) d = "966" + d.Substring(4);
            // Example: 0512345678 becomes 966512345678. A bare 512345678 (9 digits) gets the same
            // prefix.
            if (d.StartsWith("05") && d.Length == 10) d = "966" + d.Substring(1);
            else if (d.StartsWith("5") && d.Length == 9) d = "966" + d;
            // Any leading 0 still present after the conversions above is a local number that could
            // not be resolved.
            if (d.StartsWith("0")) { error = "رقم محلي غير صحيح: الجوال السعودي يبدأ بـ 05، أو اكتب الرقم الدولي كاملاً."; return null; }
            if (d.StartsWith("966"))
            {
                // A number with the 966 prefix must be a mobile: 9665 followed by exactly 8
                // digits, 12 digits in all.
                if (!System.Text.RegularExpressions.Regex.IsMatch(d, "^9665\\d{8}$"))
                { error = "رقم جوال سعودي غير صحيح (يجب أن يكون 05XXXXXXXX)."; return null; }
            }
            else if (d.Length < 8 || d.Length > 15)
            { error = "اكتب الرقم كاملاً مع رمز الدولة."; return null; }
            return d;
        }

        /// <summary>يجلب رقم الواتساب للطرف: الجوال أولاً وإلا الهاتف إن كان جوالاً سعودياً.</summary>
        public static string WhatsAppNumberFor(Party p)
        {
            if (p == null) return null;
            string err;
            // Empty or invalid input returns null and the error is ignored here. The code falls
            // back to Phone, which is accepted only if it is a Saudi mobile.
            string m = NormalizePhone(p.Mobile, out err);
            if (m != null) return m;
            string ph = NormalizePhone(p.Phone, out err);
            return (ph != null && ph.StartsWith("9665")) ? ph : null;
        }

        /// <summary>اسم ملف أنيق للمرفق.</summary>
        public static string FileNameFor(Document d)
        {
            return AppPaths.SafeFileName(d.Type.NameAr + " رقم " + d.DocNo) + ".pdf";
        }

        public int Record(int docId, string channel, string recipient, string fileName, string state, string providerId, string message, string sendKey)
        {
            // Channel is cut to 12 characters and Message to 255. A null sendKey gets a fresh
            // GUID, so recording never collides on a missing key.
            return Db.Insert("MessageSends", new Row().Set("SendKey", sendKey ?? Guid.NewGuid().ToString("N"))
                .Set("DocumentId", docId).Set("Channel", channel.Length > 12 ? channel.Substring(0, 12) : channel)
                .Set("Recipient", recipient).Set("FileName", fileName ?? "").Set("State", state).Set("ProviderId", providerId ?? "")
                .Set("Message", (message ?? "").Length > 255 ? message.Substring(0, 255) : message ?? "")
                .Set("CreatedAt", DateTime.Now).Set("CreatedBy", _s.User.Id));
        }

        /// <summary>مسار الإرسال عبر مزوّد رسمي (بريد/واتساب API): سجل PENDING أولاً ثم تسليم ثم تحديث —
        /// إن انقطع الاتصال في منتصف التسليم تبقى الحالة "غير معروف" فلا تُكرَّر الرسالة بالخطأ.</summary>
        public string SendViaProvider(IMessageProvider p, Document d, string phoneE164, string pdf, string fileName, string caption, string sendKey)
        {
            Licensing.OwnerMode.RefuseMachineWide();
            ActivityService.Require(Db, "whatsapp");
            if (d.Status == "D") throw new BusinessException("احفظ المستند (وأصدره) قبل إرساله.");
            /* مفتاح الإرسال يمنع إرسالاً مزدوجاً عند نقرة مزدوجة أو إعادة استدعاء. */
            if (Db.ScalarInt("SELECT COUNT(*) FROM MessageSends WHERE SendKey=?", sendKey) > 0)
                throw new BusinessException("تم تنفيذ هذا الإرسال مسبقاً.");
            // The PENDING row is written before the network call. A crash during delivery
            // therefore still leaves a trace instead of silently allowing a resend.
            int segId = Record(d.Id, "whatsapp", phoneE164, fileName, "PENDING", null, null, sendKey);
            try
            {
                string providerId = p.SendDocument(phoneE164, pdf, fileName, caption);
                // ACCEPTED only when the provider returned a message id. Otherwise the state is
                // UNKNOWN.
                Db.Execute("UPDATE MessageSends SET State=?, ProviderId=?, UpdatedAt=? WHERE Id=?", providerId == null ? "UNKNOWN" : "ACCEPTED", providerId ?? "", DateTime.Now, segId);
                return providerId;
            }
            catch (System.Net.WebException e)
            {
                Db.Execute("UPDATE MessageSends SET State=?, Message=?, UpdatedAt=? WHERE Id=?", "UNKNOWN", "network: " + e.Status, DateTime.Now, segId);
                throw new BusinessException("انقطع الاتصال أثناء الإرسال؛ حالة الرسالة غير معروفة — تحقق من واتساب قبل إعادة الإرسال.");
            }
            catch (BusinessException e)
            {
                Db.Execute("UPDATE MessageSends SET State=?, Message=?, UpdatedAt=? WHERE Id=?", "FAILED", e.Message.Length > 255 ? e.Message.Substring(0, 255) : e.Message, DateTime.Now, segId);
                throw;
            }
        }

    }
}
