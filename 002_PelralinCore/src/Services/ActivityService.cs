/*
 * Keeps a company's activity profile, its config version and a map of per-module on/off choices as
 * three company settings, and derives the set of enabled modules from them. Load reads the
 * settings and passes them to Effective. OverridesFor works the other way: it keeps only the
 * choices that differ from the profile default, so passing them back to Effective gives the wanted
 * set, trimmed by availability, licence and dependencies. The Require methods and IsEnabled reload
 * the settings on every check. Preview builds a change plan without writing anything, and Apply
 * re-runs Preview before it writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Services
{
    /// <summary>
    /// إعداد نشاط الشركة: ملف النشاط وإصداره والوحدات المخصّصة، وحساب الوحدات الفعّالة منها،
    /// وتطبيقه على شركة جديدة أو عند تغيير النشاط.
    /// </summary>
    public static class ActivityService
    {
        /// <summary>
        /// The setting keys hold the profile id, the profile's config version as integer text, and
        /// a JSON object mapping module id to bool.
        /// </summary>
        const string KProfile = "activity.profile", KVersion = "activity.configVersion", KOverrides = "activity.modules.override";

        /// <summary>قراءة الإعداد من قاعدة البيانات مع حساب الوحدات الفعّالة.</summary>
        public static CompanyActivity Load(Db db)
        {
            var a = new CompanyActivity();
            // The stored id goes to ActivityProfiles.Get as it is, including null when the setting
            // is absent.
            var id = CompanyService.GetSetting(db, KProfile, null);
            a.Profile = ActivityProfiles.Get(id);
            // A missing or non-numeric version leaves v at 0, because TryParse sets its out value
            // to 0 on failure.
            int v; int.TryParse(CompanyService.GetSetting(db, KVersion, "0"), out v); a.ConfigVersion = v;
            var json = CompanyService.GetSetting(db, KOverrides, null);
            if (!string.IsNullOrEmpty(json))
            {
                // Malformed JSON, or JSON that deserializes to null, gives an empty map instead of
                // making Load throw.
                try { a.Overrides = new JavaScriptSerializer().Deserialize<Dictionary<string, bool>>(json) ?? new Dictionary<string, bool>(); }
                catch { a.Overrides = new Dictionary<string, bool>(); }
            }
            a.Enabled = Effective(a.Profile, a.Overrides);
            return a;
        }

        /// <summary>
        /// مجموعة الوحدات الفعّالة = (افتراضي النشاط مُدمَجًا مع التخصيصات) ∩ (المتاحة) ∩ (ما يسمح به
        /// الترخيص) + النواة.
        /// </summary>
        public static HashSet<string> Effective(ActivityProfile p, IDictionary<string, bool> overrides)
        {
            // Core modules seed the set and the profile's modules are added to them. Overrides
            // skip core ids, but the dependency pass below can still drop them.
            var set = new HashSet<string>(Modules.All.Where(m => m.Core).Select(m => m.Id));
            foreach (var m in p.AvailableModules) set.Add(m);
            if (overrides != null)
                foreach (var kv in overrides)
                {
                    var m = Modules.Get(kv.Key);
                    if (m == null || m.Core) continue;
                    // A true override adds a module only if it is available. A false override
                    // removes it even when the profile enables it by default.
                    if (kv.Value && m.Available) set.Add(kv.Key);
                    else if (!kv.Value) set.Remove(kv.Key);
                }
            // الوحدة لا تفعّل بدون تبعياتها
            bool changed = true;
            // This repeats to a fixed point because removing one module can break another module's
            // requirement. For example, if A requires B, B requires C and C is not licensed, a
            // single pass that visits A first keeps A. A later pass removes it. The set only
            // shrinks, so the loop ends. ToList iterates a snapshot so the set can be changed
            // during the pass.
            while (changed)
            {
                changed = false;
                foreach (var id in set.ToList())
                {
                    var m = Modules.Get(id);
                    // Any id that is unregistered, unavailable or refused by the licence is
                    // dropped here, including seeded core ids.
                    if (m == null || !m.Available || !Editions.AllowsModule(id)) { set.Remove(id); changed = true; continue; }
                    if (m.Requires.Any(r => !set.Contains(r))) { set.Remove(id); changed = true; }
                }
            }
            return set;
        }

        /// <summary>التخصيصات المطلوبة: تُخزَّن فقط الوحدات التي خالفت افتراضي النشاط.</summary>
        public static Dictionary<string, bool> OverridesFor(ActivityProfile p, IEnumerable<string> wanted)
        {
            // A null wanted list counts as empty, so every default module receives a false entry.
            var w = new HashSet<string>(wanted ?? new string[0]);
            var default1 = Effective(p, null);
            var d = new Dictionary<string, bool>();
            // Only non-core available modules can get an entry. For example, with default {A,B}
            // and wanted {A,C}, the result is {B:false, C:true}.
            foreach (var m in Modules.All.Where(x => !x.Core && x.Available))
            {
                bool want = w.Contains(m.Id), def = default1.Contains(m.Id);
                if (want != def) d[m.Id] = want;
            }
            return d;
        }

        /// <summary>هل الوحدة مفعّلة الآن (للفحص قبل تنفيذ عملية).</summary>
        public static bool IsEnabled(Db db, string module)
        {
            var m = Modules.Get(module);
            if (m == null) return false;
            // A registered core module counts as enabled without reading any settings.
            if (m.Core) return true;
            return Load(db).Has(module);
        }

        /// <summary>ضمان تفعيل وحدة قبل تنفيذ عملية فيها.</summary>
        public static void RequireDocType(Db db, string docType)
        {
            // The module is looked up from the document type, and the error message uses the
            // module's name in the current language.
            var mod = Modules.ForDocType(docType);
            if (!IsEnabled(db, mod))
                throw new BusinessException(L.T("err.moduleDisabled", Modules.Get(mod).Name(Localization.L.Arabic)));
        }

        /// <summary>
        /// Works like RequireDocType but takes a module id directly. If the id is not registered,
        /// the message falls back to the raw id.
        /// </summary>
        public static void Require(Db db, string module)
        {
            if (!IsEnabled(db, module))
            {
                var m = Modules.Get(module);
                throw new BusinessException(L.T("err.moduleDisabled", m == null ? module : m.Name(Localization.L.Arabic)));
            }
        }

        /// <summary>
        /// عند فتح شركة جديدة: ملف النشاط والوحدات وفقه، و(اختياريًا) حسابات النشاط وأصنافه،
        /// وقوالب الطباعة.
        /// </summary>
        public static void ApplyToNewCompany(Db db, NewCompanyRequest req)
        {
            var p = ActivityProfiles.Get(req.Activity);
            // Returns before any write or licence check, so choosing no activity leaves the
            // company untouched.
            if (p.Id == "legacy") return;                       // لا تغيير لمن لا يختار نشاطًا
            Editions.RequireProfile(p.Id);
            // A null module list means all of the profile's available modules.
            var wanted = req.Modules ?? p.AvailableModules.ToList();
            // التحقق من الوحدات المطلوبة قبل تغيير أي إعداد.
            foreach (var id in wanted)
            {
                var m = Modules.Get(id);
                if (m == null) throw new BusinessException(L.T("err.moduleUnknown", id));
                if (!m.Available) throw new BusinessException(L.T("err.modulePlanned", m.Name(Localization.L.Arabic)));
            }
            // All requested ids were validated first, so an unknown or planned module throws
            // before any setting is written.
            CompanyService.SetSetting(db, KProfile, p.Id);
            CompanyService.SetSetting(db, KVersion, p.ConfigVersion.ToString());
            CompanyService.SetSetting(db, KOverrides, new JavaScriptSerializer().Serialize(OverridesFor(p, wanted)));
            // eff uses the same overrides that were stored. It decides the SERVICE_REV mapping and
            // the audit text.
            var eff = Effective(p, OverridesFor(p, wanted));

            // Each chart row is code, parent code, Arabic name, English name, nature, "G" for a
            // group, and system key. Categories are added only inside this branch.
            if (req.AddActivityAccounts && p.ChartAdditions.Length > 0)
            {
                foreach (var c in p.ChartAdditions)
                {
                    // An existing code is skipped, so running this again adds nothing twice.
                    if (db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE Code=?", c[0]) > 0) continue;   // لا تكرار أبدًا
                    var sys = c[6];
                    // The SERVICE_REV system key is given only when service-billing ends up
                    // enabled.
                    if (sys == "SERVICE_REV" && !eff.Contains("service-billing")) sys = "";
                    int parent = db.ScalarInt("SELECT Id FROM Accounts WHERE Code=?", c[1]);
                    // The level comes from the code length. For example, "31" gives level 2,
                    // "3101" gives level 3 and "310101" gives level 4.
                    int lvl = c[0].Length <= 2 ? 2 : c[0].Length <= 5 ? 3 : 4;   // مستوى الفرع حسب طول الرمز
                    // The key is cleared from every account first, so the new account becomes its
                    // only holder.
                    if (sys != "") db.Execute("UPDATE Accounts SET SystemKey=NULL WHERE SystemKey=?", sys);
                    // Only nature "X" gets a class: codes starting with "31" get COS, and all
                    // others get OPEX.
                    db.Insert("Accounts", new Row().Set("Code", c[0]).Set("NameAr", c[2]).Set("NameEn", c[3]).Set("ParentId", parent).Set("AccLevel", lvl)
                        .Set("IsGroup", c[5] == "G").Set("Nature", c[4]).Set("SystemKey", sys == "" ? (object)DBNull.Value : sys).Set("IsActive", true).Set("Notes", "")
                        .Set("AccClass", c[4] != "X" ? (object)DBNull.Value : c[0].StartsWith("31") ? "COS" : "OPEX"));
                }
                // Each category row is code, Arabic name, English name and revenue account code. A
                // row is skipped if its code exists or its revenue account is missing.
                foreach (var c in p.Categories)
                {
                    if (db.ScalarInt("SELECT COUNT(*) FROM Categories WHERE Code=?", c[0]) > 0) continue;
                    var revId = db.Scalar("SELECT Id FROM Accounts WHERE Code=?", c[3]);
                    if (revId == null) continue;
                    db.Insert("Categories", new Row().Set("Code", c[0]).Set("NameAr", c[1]).Set("NameEn", c[2]).Set("ParentId", DBNull.Value).Set("RevenueAccountId", Convert.ToInt32(revId)));
                }
            }

            // قوالب الطباعة.
            foreach (var t in p.Papers)
            {
                var tpl = PrintTemplateService.BuiltIn(t.Key);
                // Each entry maps a document type to a paper name. Roll80 gets the localized
                // receipt name, and other papers use the paper name as the template name. The
                // template is stored and then made the default for that type.
                tpl.Name = t.Value == "Roll80" ? L.T("tpl.receipt80") : t.Value;
                tpl.Paper = t.Value; tpl.MarginTop = tpl.MarginBottom = 3; tpl.MarginLeft = tpl.MarginRight = 3;
                CompanyService.SetSetting(db, "print.tpl." + t.Key + "." + tpl.Name, tpl.ToJson());
                CompanyService.SetSetting(db, "print.default." + t.Key, tpl.Name);
            }
            // A quotation template is written only when the validity differs from 7 days. It is
            // stored under a fixed name and is not set as the default.
            if (p.QuotationValidityDays != 7)
            {
                var tpl = PrintTemplateService.BuiltIn("QT"); tpl.ValidityDays = p.QuotationValidityDays;
                CompanyService.SetSetting(db, "print.tpl.QT." + "افتراضي", tpl.ToJson());
            }
            // Audited with no user and entity id 1. Module ids are sorted so the text is stable.
            new AuditService(db).Log(null, "activity", "Company", 1, p.Id + " v" + p.ConfigVersion + " modules=" + string.Join(",", eff.OrderBy(x => x)));
        }

        /// <summary>
        /// معاينة الانتقال: ما سيُفعَّل وما سيُوقَف وما يمنع (مسودات لوحدة ستُوقَف) وما يبقى.
        /// لا يعدّل شيئاً — الواجهة تعرضها وتطلب التأكيد قبل تنفيذ <see cref="Apply"/>.
        /// </summary>
        public static ActivityChangePreview Preview(Db db, string profileId, IEnumerable<string> wantedModules)
        {
            var cur = Load(db);
            var p = ActivityProfiles.Get(profileId);
            var b = new ActivityChangePreview();
            if (p.Id == "legacy") b.Blocking.Add(L.T("err.activityRequired"));
            var ed = Editions.Licensed();
            if (ed != null && !ed.Allows(p.Id)) b.Blocking.Add(L.T("err.editionProfile", ed.NameAr));
            // A null list applies the current overrides to the new profile. Core ids are filtered
            // out, while unknown ids are kept so they are reported as blocking.
            var wanted = new HashSet<string>((wantedModules ?? Effective(p, cur.Overrides)).Where(x => Modules.Get(x) == null || !Modules.Get(x).Core));
            foreach (var id in wanted)
            {
                var m = Modules.Get(id);
                if (m == null) b.Blocking.Add(L.T("err.moduleUnknown", id));
                else if (!m.Available) b.Blocking.Add(L.T("err.modulePlanned", m.Name(Localization.L.Arabic)));
            }
            // Unknown and planned ids are dropped before next is computed, so the enabling and
            // disabling lists are filled even when the change is blocked.
            var next = Effective(p, OverridesFor(p, wanted.Where(x => Modules.Get(x) != null && Modules.Get(x).Available)));
            foreach (var id in next.Where(x => !cur.Enabled.Contains(x))) b.Enabling.Add(id);
            foreach (var id in cur.Enabled.Where(x => !next.Contains(x))) b.Disabling.Add(id);
            foreach (var id in b.Disabling)
            {
                var m = Modules.Get(id);
                if (m.DocTypes.Length == 0) continue;
                var types = string.Join(",", m.DocTypes.Select(t => "?"));
                // One placeholder is added per document type, with "D" bound first. For example,
                // two types give "IN (?,?)" with the parameters "D", t1, t2.
                int drafts = db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE Status=? AND DocType IN (" + types + ")", new object[] { "D" }.Concat(m.DocTypes).ToArray());
                int any = db.ScalarInt("SELECT COUNT(*) FROM Documents WHERE DocType IN (" + types + ")", m.DocTypes.Cast<object>().ToArray());
                // Drafts block the change. Other existing documents only produce a note that their
                // history stays.
                if (drafts > 0) b.Blocking.Add(L.T("msg.activityDrafts", m.Name(Localization.L.Arabic), drafts));
                if (any > 0) b.Notes.Add(L.T("msg.activityKeepsHistory", m.Name(Localization.L.Arabic), any));
            }
            foreach (var id in p.PlannedModules) b.Notes.Add(L.T("msg.activityPlanned", Modules.Get(id).Name(Localization.L.Arabic)));
            // Adds a note when service-billing will be on but no account holds the SERVICE_REV
            // key.
            if (next.Contains("service-billing") && db.ScalarInt("SELECT COUNT(*) FROM Accounts WHERE SystemKey=?", "SERVICE_REV") == 0)
                b.Notes.Add(L.T("msg.activityMissingMapping", Localization.L.Arabic ? "إيرادات الخدمات والصيانة" : "Service revenue"));
            b.Notes.Add(L.T("msg.activityNoFinancialChange"));
            return b;
        }

        /// <summary>تطبيق التغيير بعد تأكيد صاحب صلاحية الإعدادات، بمعاملة واحدة وتدقيق.</summary>
        public static void Apply(Session s, string profileId, IEnumerable<string> wantedModules)
        {
            s.Demand("settings.edit");
            // Preview runs again here, so blocking conditions are checked against the state at
            // apply time. All its blocking messages are joined into one exception.
            var pv = Preview(s.Db, profileId, wantedModules);
            if (!pv.CanApply) throw new BusinessException(string.Join(Environment.NewLine, pv.Blocking));
            var p = ActivityProfiles.Get(profileId);
            var before = Load(s.Db);
            var wanted = (wantedModules ?? Effective(p, before.Overrides)).Where(x => !Modules.Get(x).Core).ToList();
            var ov = OverridesFor(p, wanted);
            // Only the three settings and the audit row are written, together in one transaction.
            // No accounts, categories or documents change.
            s.Db.InTransaction(() =>
            {
                CompanyService.SetSetting(s.Db, KProfile, p.Id);
                CompanyService.SetSetting(s.Db, KVersion, p.ConfigVersion.ToString());
                CompanyService.SetSetting(s.Db, KOverrides, new JavaScriptSerializer().Serialize(ov));
                new AuditService(s.Db).Log(s.User, "activity", "Company", s.Company.Id,
                    before.Profile.Id + " → " + p.Id + " v" + p.ConfigVersion + "; +[" + string.Join(",", pv.Enabling) + "] -[" + string.Join(",", pv.Disabling) + "]");
            });
        }
    }
}
