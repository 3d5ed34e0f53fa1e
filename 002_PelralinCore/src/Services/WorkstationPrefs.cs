using System;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// تفضيلات المحطة (الجهاز) لكل مستخدم: الشاشة الابتدائية، طابعة الإيصال 80 مم، وضع اللمس/السكنر.
    /// تُخزَّن في جدول Settings بمفتاح يتضمن اسم الجهاز ومعرّف المستخدم (Settings عامة للشركة).
    /// </summary>
    public static class WorkstationPrefs
    {
        public const string Home = "home", ReceiptPrinter = "receiptPrinter", TouchMode = "touchMode";
        public const string DocPrinter = "docPrinter", LabelPrinter = "labelPrinter", Ribbon = "ribbon";
        static string Key(int userId, string name)
        {
            // The key uses the machine name in upper case, so each user keeps separate preferences
            // on each computer.
            var device = (Environment.MachineName ?? "PC").ToUpperInvariant();
            var clean = new System.Text.StringBuilder();
            // Any character except letters, digits and '-' becomes '_' to keep the key format.
            // Example: "SHOP PC.1" becomes "SHOP_PC_1".
            foreach (var c in device) clean.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
            // Example: user 7 on SHOP-1 with home gives "ws.SHOP-1.7.home".
            return "ws." + clean + "." + userId + "." + name;
        }
        public static string Get(Db db, int userId, string name, string def)
        {
            return CompanyService.GetSetting(db, Key(userId, name), def);
        }
        public static void Set(Session s, string name, string value)
        {
            // Only the six known names are accepted, so no other key can be written under the ws
            // prefix.
            if (name != Home && name != ReceiptPrinter && name != TouchMode
                && name != DocPrinter && name != LabelPrinter && name != Ribbon)
                throw new BusinessException("Unknown preference " + name);
            // الشاشة الابتدائية يجب أن تكون إحدى الشاشات المعروفة.
            if (name == Home && !Workspaces.All.Contains(value))
                throw new BusinessException("Unknown workspace " + value);
            // Null is stored as an empty string, and HomeFor treats that as unset.
            CompanyService.SetSetting(s.Db, Key(s.User.Id, name), value ?? "");
        }
        /// <summary>الشاشة الابتدائية الفعلية للمستخدم على هذا الجهاز: اختياره إن كان صالحًا وإلا شاشة النشاط.</summary>
        public static string HomeFor(Session s)
        {
            var pref = Get(s.Db, s.User.Id, Home, null);
            // A stored screen that is no longer known falls back to the activity's screen.
            if (!string.IsNullOrEmpty(pref) && Workspaces.All.Contains(pref)) return pref;
            return ActivityService.Load(s.Db).Profile.Workspace;
        }
    }
}
