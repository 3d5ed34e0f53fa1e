/*
 * Keeps one fixed list of edition modules and fans each registry call out to them. Lookups return
 * the first matching module, and aggregate properties concatenate what every module reports.
 * Lifecycle hooks for drafts, posting and items run in list order, and a module can veto an action
 * by throwing. Print families and gallery entries are gathered once and then reused from static
 * fields. Print data for a document comes only from the current edition's module and is filtered
 * to that module's own field keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.EditionModules.Laundry;
using Pelralin.Core.EditionModules.Pharmacy;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.Core.EditionModules
{
    /// <summary>سجل الطبقات — قائمة ثابتة.</summary>
    public static class EditionRegistry
    {
        /// <summary>
        /// List order matters: Get and EditionOfModule return the first match, and every fan-out
        /// hook visits modules in this order, so an exception from an earlier module stops the
        /// later ones.
        /// </summary>
        public static readonly List<EditionModule> Modules = new List<EditionModule>
        {
            new RestaurantModule(),
            new LaundryModule(),
            new PharmacyModule()
        };

        /// <summary>
        /// Returns null for an unknown id, and the methods below treat null as "no edition module".
        /// </summary>
        public static EditionModule Get(string editionId) { return Modules.FirstOrDefault(m => m.EditionId == editionId); }
        public static string EditionOfModule(string moduleId)
        {
            // If two modules license the same id, the earlier one in the list wins; returns null
            // when none does.
            var m = Modules.FirstOrDefault(x => x.LicensedModules.Contains(moduleId));
            return m == null ? null : m.EditionId;
        }

        /// <summary>إصدار النواة.</summary>
        public const string CoreVersion = "3.17.0";


        public static IEnumerable<string> PermissionCodes { get { return Modules.SelectMany(m => m.PermissionCodes); } }
        public static void LoadTexts() { foreach (var m in Modules) m.LoadTexts(); }
        public static IEnumerable<string[]> CopyOrderKeys { get { return Modules.SelectMany(m => m.CopyOrderKeys()); } }
        public static IEnumerable<SchemaTrack> SchemaTracks { get { return Modules.Where(m => m.Schema != null).Select(m => m.Schema); } }

        /// <summary>
        /// Throws if any module other than the caller claims the draft, either a stored one (a
        /// documentId of 0 skips this check) or the unsaved newDraft; the message key ends with the
        /// owning module's EditionId.
        /// </summary>
        public static void CheckDraftOwner(Db db, int documentId, Document newDraft, string caller)
        {
            foreach (var m in Modules)
            {
                if (m.EditionId == caller) continue;
                bool owns = (documentId != 0 && m.OwnsDraft(db, documentId)) || (newDraft != null && m.OwnsNewDraft(newDraft));
                if (owns) throw new BusinessException(L.T("err.editionOwnsDraft." + m.EditionId));
            }
        }
        public static void OnDraftDeleted(Db db, Document d) { foreach (var m in Modules) m.OnDraftDeleted(db, d); }
        public static void BeforePost(Db db, Document d, string caller) { foreach (var m in Modules) m.BeforePost(db, d, caller); }

        /// <summary>
        /// Every module writes into the same dictionary, so a later module sees what earlier ones
        /// added; an empty result means no module reported anything for these items.
        /// </summary>
        public static Dictionary<int, List<KeyValuePair<int, decimal>>> Components(Db db, IList<int> itemIds)
        {
            var result = new Dictionary<int, List<KeyValuePair<int, decimal>>>();
            foreach (var m in Modules) m.AddComponents(db, itemIds, result);
            return result;
        }

        public static bool DemoUsesTradingSample(string editionId)
        {
            var m = Get(editionId);
            // An unknown edition falls back to true.
            return m == null ? true : m.DemoUsesTradingSample;
        }
        public static void SeedDemo(string editionId, Session s)
        {
            var m = Get(editionId);
            // An unknown edition seeds nothing here.
            if (m != null) m.SeedDemo(s);
        }
        public static void BeforeItemDelete(Db db, int itemId) { foreach (var m in Modules) m.BeforeItemDelete(db, itemId); }
        public static void OnItemDeleted(Db db, int itemId) { foreach (var m in Modules) m.OnItemDeleted(db, itemId); }

        public static void BeforeItemSave(Db db, Item it) { foreach (var m in Modules) m.BeforeItemSave(db, it); }
        public static IEnumerable<PrintField> PrintFields() { return Modules.SelectMany(m => m.PrintFields()); }
        public static void FillPrintLabels(Db db, Document d, IDictionary<string, string> bag)
        { foreach (var m in Modules) m.FillPrintLabels(db, d, bag); }
        private static List<TplFamilyDef> _families;
        private static List<GalleryEntry> _gallery;
        /// <summary>عائلات القوالب التي تضيفها الطبقات. مخزنة مؤقتاً.</summary>
        public static IEnumerable<TplFamilyDef> PrintFamilies()
        {
            // Built on the first call and then returned unchanged on every later call.
            if (_families == null)
            {
                var all = new List<TplFamilyDef>();
                foreach (var m in Modules) all.AddRange(m.PrintFamilies());
                _families = all;
            }
            return _families;
        }
        /// <summary>نماذج جاهزة تضيفها الطبقات إلى المعرض.</summary>
        public static IEnumerable<GalleryEntry> GalleryTemplates()
        {
            if (_gallery == null)
            {
                var all = new List<GalleryEntry>();
                foreach (var m in Modules) all.AddRange(m.GalleryTemplates());
                _gallery = all;
            }
            return _gallery;
        }

        /// <summary>يضيف حقول نشاط العميل الحالي إلى وثيقة الطباعة.</summary>
        public static void FillPrintData(Db db, Document d, PrintData p)
        {
            // Only the current edition contributes; if Editions.Current.Id matches no module, p is
            // left untouched.
            var m = Get(Editions.Current.Id);
            if (m == null) return;
            var bag = new Dictionary<string, object>(System.StringComparer.Ordinal);
            m.FillPrintData(db, d, bag);
            if (bag.Count == 0) return;
            // Keys the module puts in the bag that are not among its own PrintFields are dropped,
            // so it cannot overwrite other entries in p.Values.
            var own = new HashSet<string>(m.PrintFields().Select(f => f.Key), System.StringComparer.Ordinal);
            foreach (var kv in bag)
            {
                if (own.Contains(kv.Key)) p.Values[kv.Key] = kv.Value;   // الحقول خاصته فقط
            }
        }

        /// <summary>
        /// Searches the fields of every module, not only the current edition's.
        /// </summary>
        public static bool IsEditionField(string key) { return PrintFields().Any(f => f.Key == key); }


        public static List<string> CompatibilityProblems()
        {
            var problems = new List<string>();
            foreach (var m in Modules)
            {
                // A module is reported only when the core is older than it requires; with core
                // "3.17.0" and a module needing "3.8.0", Compare returns a positive value, so
                // nothing is added.
                if (Compare(CoreVersion, m.RequiredCore) < 0)
                    problems.Add(m.EditionId + " " + m.Version + " needs core " + m.RequiredCore + " (this core: " + CoreVersion + ")");
            }
            return problems;
        }
        /// <summary>
        /// Compares numerically, segment by segment. A missing segment counts as 0, so "3.8" equals
        /// "3.8.0", and null counts as "0". For "3.17.0" against "3.8.0", the first segments are
        /// equal and 17 against 8 decides the result as positive, where a plain string comparison
        /// would put "3.17" first. A non-numeric segment makes int.Parse throw.
        /// </summary>
        public static int Compare(string a, string b)
        {
            var pa = (a ?? "0").Split('.');
            var pb = (b ?? "0").Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = i < pa.Length ? int.Parse(pa[i]) : 0, y = i < pb.Length ? int.Parse(pb[i]) : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
