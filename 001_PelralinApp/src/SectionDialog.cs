/*
 * Shows two small modal prompts for sections: one edits a pair of Arabic and English names, the
 * other picks a target section from a combo box. Each first checks static test fields and, when
 * they are set, returns their values without showing a form. Both build the form through the
 * shared Ui helpers and read the controls back only after an OK close.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App {

    public static class SectionDialog {
        /// <summary>
        /// When TestNameAr is non-null, Ask returns these names at once, and a null TestNameEn
        /// becomes an empty string.
        /// </summary>
        public static string TestNameAr, TestNameEn;
        public static int? TestPick;
        /// <summary>
        /// TestPickSet, not TestPick, switches Pick to test mode, so Pick can return true with a
        /// null section.
        /// </summary>
        public static bool TestPickSet;
        public static bool Ask(IWin32Window owner, string title, ref string nameAr, ref string nameEn) {
            if (TestNameAr != null) {
                nameAr = TestNameAr;
                nameEn = TestNameEn ?? "";
                return true;
            }
            using (var f = new Form()) {
                Ui.Prepare(f, "frm.newSection");
                f.Text = title;
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                var ar = Ui.Txt(320);
                ar.Text = nameAr;
                ar.Name = "nameAr";
                var en = Ui.Txt(320);
                en.Text = nameEn;
                en.Name = "nameEn";
                en.RightToLeft = RightToLeft.No;
                var grid = Ui.Form2(1);
                Ui.Add(grid, "lbl.sectionNameAr", ar);
                Ui.Add(grid, "lbl.sectionNameEn", en);
                var actions = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok");
                ok.DialogResult = DialogResult.OK;
                var cancel = Ui.Btn("btn.cancel");
                cancel.DialogResult = DialogResult.Cancel;
                actions.Controls.Add(cancel);
                actions.Controls.Add(ok);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                Ui.Dialog(f, Ui.Header(title), grid, actions, new System.Drawing.Size(480, 180));
                if (f.ShowDialog(owner) != DialogResult.OK) return false;
                // Names are trimmed and written back even when the Arabic one is blank, yet a
                // blank Arabic name makes Ask return false; a cancel leaves both refs untouched.
                nameAr = ar.Text.Trim();
                nameEn = en.Text.Trim();
                return nameAr.Length > 0;
            }
        }

        public static bool Pick(IWin32Window owner, List<SimpleEntity> sections, out int? section) {
            section = null;
            if (TestPickSet) { section = TestPick; return true; }
            using (var f = new Form()) {
                Ui.Prepare(f, "frm.moveItems");
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                var cb = Ui.Combo(420);
                cb.Name = "toSection";
                // Options show each section's path in the current language, sorted by that text
                // with ordinal comparison, so the order follows character codes rather than
                // culture rules.
                Ui.Fill(cb, System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Select(sections, c => new Ui.Opt(c.Id, ItemSections.PathOf(sections, c.Id, L.Arabic))), o => o.Text, StringComparer.Ordinal), false);
                var grid = Ui.Form2(1);
                Ui.Add(grid, "lbl.toSection", cb);
                var actions = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok");
                ok.DialogResult = DialogResult.OK;
                var cancel = Ui.Btn("btn.cancel");
                cancel.DialogResult = DialogResult.Cancel;
                actions.Controls.Add(cancel);
                actions.Controls.Add(ok);
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                Ui.Dialog(f, Ui.Header(L.T("frm.moveItems")), grid, actions, new System.Drawing.Size(520, 150));
                // Having no selection counts like a cancel and leaves section null.
                if (f.ShowDialog(owner) != DialogResult.OK || cb.SelectedIndex < 0) return false;
                section = Ui.IntVal(cb);
                return true;
            }
        }
    }
}
