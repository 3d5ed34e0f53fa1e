/*
 * Edition-specific user interface modules plug into the app through an abstract base whose virtual
 * hooks do nothing by default: no menus or buttons, a null command module, an unhandled workspace
 * and no item card changes. A static registry holds the restaurant, laundry and pharmacy modules
 * in a fixed order. It passes each command key or workspace request to them in that order, and the
 * first module that handles the request wins.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.App.EditionUi.Laundry;
using Pelralin.App.EditionUi.Pharmacy;
using Pelralin.App.EditionUi.Restaurant;

namespace Pelralin.App.EditionUi
{
    /// <summary>
    /// طبقة الواجهة للإصدارات.
    /// </summary>
    public abstract class AppEditionModule
    {
        /// <summary>معرّف الإصدار.</summary>
        public abstract string EditionId { get; }
        /// <summary>
        /// Each default returns a fresh empty array, so callers can enumerate the result without a
        /// null check.
        /// </summary>
        public virtual IEnumerable<ToolStripItem> Menus(MainForm host) { return new ToolStripItem[0]; }
        public virtual IEnumerable<ToolStripItem> ToolbarButtons(MainForm host) { return new ToolStripItem[0]; }
        /// <summary>يفسّر مفاتيح الأوامر الخاصة بالإصدار.</summary>
        public virtual string ModuleOfCommand(string key) { return null; }
        /// <summary>
        /// Returning true means this module handled the workspace, and the registry then stops
        /// asking later modules.
        /// </summary>
        public virtual bool OpenWorkspace(MainForm host, string workspace) { return false; }
        /// <summary>حقول إضافية في بطاقة الصنف.</summary>
        public virtual void ExtendItemCard(ItemsForm host, TableLayoutPanel fields, FlowLayoutPanel buttons) { }
        /// <summary>يطلق بعد تحميل الصنف — عرض القيم الخاصة.</summary>
        public virtual void ItemLoaded(ItemsForm host, Item it) { }
        /// <summary>يطلق قبل الحفظ — التقاط القيم الخاصة في كائن الصنف.</summary>
        public virtual void ItemSaving(ItemsForm host, Item it) { }
    }

    public static class AppEditionRegistry
    {
        /// <summary>
        /// List order sets precedence: when two modules answer the same key or workspace, the
        /// earlier one wins.
        /// </summary>
        public static readonly List<AppEditionModule> Modules = new List<AppEditionModule>
        {
            new RestaurantUi(), new LaundryUi(), new PharmacyUi(),
        };

        public static string ModuleOfCommand(string key)
        {
            // Returns null when no module recognises the key, including when the list is empty.
            foreach (AppEditionModule m in Modules) { string mod = m.ModuleOfCommand(key); if (mod != null) return mod; }
            return null;
        }
        /// <summary>
        /// Any short-circuits, so modules after the first one returning true are never called. The
        /// result is false when none handles the workspace.
        /// </summary>
        public static bool OpenWorkspace(MainForm host, string ws) { return Modules.Any(m => m.OpenWorkspace(host, ws)); }
    }
}
