/*
 * Lets the user choose which report columns are shown and in what order, and returns their ids to
 * the caller. Ask builds the dialog from the report's columns and the indices that are visible
 * now. The up and down buttons reorder entries in place. After an OK close, Ask reads the checked
 * entries back in list order. The default button sets a flag before closing, which Ask turns into
 * an empty list, while a cancelled dialog gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App {

    public sealed class ColumnsDialog : Form {
        readonly ReportResult _r;
        /// <summary>
        /// Set only by the default button; it makes Ask ignore the checkboxes.
        /// </summary>
        bool _default;
        readonly CheckedListBox _list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        ColumnsDialog(ReportResult r, List<int> visible) {
            _r = r;
            Ui.Prepare(this, "ttl.vColumns");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // Visible columns come first in their given order, then the rest by index: with
            // visible [2, 0] and four columns the order is [2, 0, 1, 3].
            List<int> order = visible.Concat(Enumerable.Range(0, r.Columns.Count).Where(i => !visible.Contains(i))).ToList();
            foreach (int i in order)
                _list.Items.Add(new Ui.Opt(r.Columns[i].Id, r.Columns[i].Header), visible.Contains(i));
            var hint = new Label { Text = L.T("lbl.vColumnsHint"), Dock = DockStyle.Top, AutoSize = true, MaximumSize = new System.Drawing.Size(Ui.Px(420), 0), Padding = new Padding(6), UseMnemonic = false };
            var up = Ui.Btn("btn.up", (s, e) => Move(-1));
            var down = Ui.Btn("btn.down", (s, e) => Move(1));
            var def = Ui.Btn("btn.vDefault", (s, e) => { _default = true; DialogResult = DialogResult.OK; Close(); });
            var side = Ui.Bar(DockStyle.Right);
            side.FlowDirection = FlowDirection.TopDown;
            side.WrapContents = false;
            side.Controls.Add(up);
            side.Controls.Add(down);
            side.Controls.Add(def);
            var body = new Panel { Dock = DockStyle.Fill };
            body.Controls.Add(_list);
            // Docking lays out the last-added controls first, so hint and side claim their edges
            // before the list fills what is left.
            body.Controls.Add(side);
            body.Controls.Add(hint);
            var actions = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.ok", (s, e) => { DialogResult = DialogResult.OK; Close(); });
            var back = Ui.Btn("btn.back");
            back.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(ok);
            actions.Controls.Add(back);
            AcceptButton = ok;
            CancelButton = back;
            Ui.Dialog(this, Ui.Header(L.T("ttl.vColumns")), body, actions, new System.Drawing.Size(520, 560));
        }

        void Move(int d) {
            int i = _list.SelectedIndex, j = i + d;
            if (i < 0 || j < 0 || j >= _list.Items.Count) return;
            object item = _list.Items[i];
            // The check state is saved because the reinserted item comes back unchecked;
            // reselecting it at its new index lets repeated presses keep moving the same entry.
            bool k = _list.GetItemChecked(i);
            _list.Items.RemoveAt(i);
            _list.Items.Insert(j, item);
            _list.SetItemChecked(j, k);
            _list.SelectedIndex = j;
        }

        public static List<string> Ask(IWin32Window owner, ReportResult r, List<int> visible) {
            using (var f = new ColumnsDialog(r, visible)) {
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                if (f._default) return new List<string>();
                var o = new List<string>();
                for (int i = 0; i < f._list.Items.Count; i++)
                    if (f._list.GetItemChecked(i)) o.Add(Convert.ToString(((Ui.Opt)f._list.Items[i]).Value));
                // Nothing checked gives the same empty list as the default button, so callers
                // cannot tell the two apart.
                return o.Count == 0 ? new List<string>() : o;
            }
        }
    }
}
