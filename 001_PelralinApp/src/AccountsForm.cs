/*
 * Shows the chart of accounts as a tree beside an editor panel, where users with edit permission
 * can create, save and delete accounts and open a statement report. Reload fetches all accounts,
 * builds one node per account, nests each under its parent and refills the parent combo with group
 * accounts. Selecting a node routes through Show, which copies the account into the editor and
 * sets _cur. NewChild, Save and Delete all act on _cur, and Save and Delete finish with Reload so
 * the tree matches stored data. Find searches node text across the whole tree, wrapping round from
 * the current selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// Chart-of-accounts manager — account tree with CRUD.
    public sealed class AccountsForm : Form
    {
        /// <summary>
        /// Reads AppState.Session on every access instead of holding its own copy.
        /// </summary>
        private Pelralin.Core.Services.Session S { get { return AppState.Session; } }

        private readonly TreeView _tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false, Font = Ui.BaseFont, FullRowSelect = true, ShowLines = true };
        private readonly TextBox _code = Ui.Txt(160), _nameAr = Ui.Txt(300), _nameEn = Ui.Txt(300), _notes = Ui.Txt(300), _search = Ui.Txt(200);
        private readonly ComboBox _parent = Ui.SearchCombo(300), _nature = Ui.Combo(160);
        private readonly CheckBox _group = new CheckBox { Text = L.T("lbl.isGroup"), AutoSize = true }, _active = new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true };
        private readonly Label _balance = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(6) }, _sys = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(6) };

        /// <summary>
        /// Either the selected node's Tag or an unsaved account with Id 0 made by NewChild; Save
        /// writes the editor values straight into this object.
        /// </summary>
        private Account _cur;
        /// <summary>
        /// The list from the last Reload; NewChild looks up parent accounts here.
        /// </summary>
        private List<Account> _all = new List<Account>();

        public AccountsForm()
        {
            Ui.Prepare(this, "frm.accounts");
            S.Demand("accounts.view");
            _tree.AfterSelect += (s, e) => Show(e.Node.Tag as Account);
            _tree.RightToLeftLayout = L.Arabic;
            Ui.Fill(_nature, new[] { "A", "L", "E", "R", "X" }.Select(n => new Ui.Opt(n, L.T("nature." + n))), false);

            // ── editor form ──
            var form = Ui.Form2(1);
            Ui.Add(form, "lbl.code", _code); Ui.Add(form, "lbl.nameAr", _nameAr); Ui.Add(form, "lbl.nameEn", _nameEn);
            Ui.Add(form, "lbl.parent", _parent); Ui.Add(form, "lbl.nature", _nature);
            // A blank Label takes the caption slot that Ui.Add fills for other fields, so each
            // checkbox sits in the same column as the inputs.
            form.Controls.Add(new Label()); form.Controls.Add(_group);
            form.Controls.Add(new Label()); form.Controls.Add(_active);
            Ui.Add(form, "lbl.notes", _notes);
            form.Controls.Add(Ui.Lbl("lbl.balance")); form.Controls.Add(_balance);
            form.Controls.Add(new Label()); form.Controls.Add(_sys);
            // Gates the four editing buttons and the F9 shortcut; statement, refresh and close
            // stay usable without it.
            bool canEdit = S.Can("accounts.edit");
            var bottom = Ui.Bar(DockStyle.Bottom);
            Button newSub = Ui.Btn("btn.newSub", (s, e) => NewChild(false)); newSub.Enabled = canEdit;
            Button newGroup = Ui.Btn("btn.newGroup", (s, e) => NewChild(true)); newGroup.Enabled = canEdit;
            Button save = Ui.Btn("btn.saveF9", (s, e) => Save()); save.Enabled = canEdit;
            Button delete = Ui.Btn("btn.delete", (s, e) => Delete()); delete.Enabled = canEdit;
            bottom.Controls.AddRange(new Control[] {
                newSub,
                newGroup,
                save,
                delete,
                Ui.Btn("btn.statement", (s, e) => Statement()),
                Ui.Btn("btn.refresh", (s, e) => Reload(_cur == null ? 0 : _cur.Id)),
                Ui.Btn("btn.close", (s, e) => Close())
            });
            // F9 saves only with edit permission, while Escape closes the form regardless.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F9 && canEdit) { Save(); e.Handled = true; return; } if (e.KeyCode == Keys.Escape) Close(); };

            // ── tree search bar ──
            var search = Ui.Bar(DockStyle.Top);
            search.Controls.Add(Ui.Lbl("lbl.search"));
            search.Controls.Add(_search);
            search.Controls.Add(Ui.Btn("btn.find", (s, e) => Find()));
            // SuppressKeyPress keeps the Enter key from also reaching the textbox after the search
            // runs.
            _search.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { Find(); e.SuppressKeyPress = true; } };

            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 420, FixedPanel = FixedPanel.None };
            split.Panel1.Controls.Add(_tree);
            // The search bar is added after the tree so it docks first and takes the top strip,
            // leaving the rest to the Fill tree.
            split.Panel1.Controls.Add(search);
            var right = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            right.Controls.Add(form);
            split.Panel2.Controls.Add(right);
            // The Fill split is added before the bottom bar and header, so the bars claim their
            // edges first and the split gets the remaining space.
            Controls.Add(split);
            Controls.Add(bottom);
            Controls.Add(Ui.Header(L.T("frm.accounts")));

            // Two fifths of the split width, never below 300; a 1000-pixel split gives 400.
            Ui.SplitWhenShown(this, split, () => Math.Max(300, split.Width * 2 / 5));
            Load += (s, e) => Reload(0);
        }

        private void Reload(int selectId)
        {
            _all = new Pelralin.Core.Services.AccountService(S).All();
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            var nodes = new Dictionary<int, TreeNode>();
            foreach (Account a in _all)
            {
                var n = new TreeNode(a.Code + "  " + a.Name(L.Arabic)) { Tag = a, ForeColor = a.IsActive ? (a.IsGroup ? Ui.Accent : Color.Black) : Color.Gray };
                if (a.IsGroup) n.NodeFont = Ui.BoldFont;
                nodes[a.Id] = n;
            }
            // A second pass is needed because a child may appear in the list before its parent;
            // accounts with no parent, or a parent absent from the list, become roots.
            foreach (Account a in _all)
            {
                if (a.ParentId.HasValue && nodes.ContainsKey(a.ParentId.Value)) nodes[a.ParentId.Value].Nodes.Add(nodes[a.Id]);
                else _tree.Nodes.Add(nodes[a.Id]);
            }
            // Only root nodes are expanded; deeper levels start collapsed.
            foreach (TreeNode n in _tree.Nodes) n.Expand();
            _tree.EndUpdate();
            Ui.Fill(_parent, _all.Where(a => a.IsGroup).Select(a => new Ui.Opt(a.Id, a.Code + " - " + a.Name(L.Arabic))), true);
            // Setting SelectedNode raises AfterSelect, which calls Show and refreshes the editor;
            // an unknown id falls back to the first root, and an empty tree selects nothing.
            if (selectId > 0 && nodes.ContainsKey(selectId)) { _tree.SelectedNode = nodes[selectId]; nodes[selectId].EnsureVisible(); }
            else if (_tree.Nodes.Count > 0) _tree.SelectedNode = _tree.Nodes[0];
        }

        private void Show(Account a)
        {
            _cur = a;
            if (a == null) return;
            _code.Text = a.Code; _nameAr.Text = a.NameAr; _nameEn.Text = a.NameEn; _notes.Text = a.Notes;
            Ui.Select(_parent, a.ParentId);
            Ui.Select(_nature, a.Nature);
            _group.Checked = a.IsGroup; _active.Checked = a.IsActive;
            // Only saved accounts are queried; zero or positive shows as debit and negative as
            // credit with the sign dropped, so -250 displays as 250 followed by the credit label.
            decimal bal = a.Id > 0 ? new Pelralin.Core.Services.AccountService(S).Balance(a.Id, null) : 0;
            _balance.Text = Money.F(Math.Abs(bal)) + " " + (bal >= 0 ? L.T("lbl.dr") : L.T("lbl.cr"));
            _sys.Text = string.IsNullOrEmpty(a.SystemKey) ? "" : L.T("msg.systemAccount");
            // Accounts with a SystemKey keep their code and group flag locked.
            _code.ReadOnly = !string.IsNullOrEmpty(a.SystemKey);
            _group.Enabled = string.IsNullOrEmpty(a.SystemKey);
        }

        private void NewChild(bool group)
        {
            // Uses the selected account itself when it is a group, otherwise its parent from _all;
            // a root non-group selection yields no parent.
            Account parent = _cur != null && _cur.IsGroup ? _cur : (_cur != null && _cur.ParentId.HasValue ? _all.First(x => x.Id == _cur.ParentId.Value) : null);
            if (parent == null) { Ui.Error(L.T("msg.selectGroup")); return; }
            var svc = new Pelralin.Core.Services.AccountService(S);
            // The second argument is 3 for any parent at level 2 or deeper and 1 otherwise, so a
            // level-1 parent gets 1 and a level-4 parent gets 3.
            var a = new Account { ParentId = parent.Id, Nature = parent.Nature, IsGroup = group, Code = svc.NextChildCode(parent.Id, parent.Level >= 3 ? 3 : (parent.Level == 2 ? 3 : 1)) };
            // Clearing the selection means clicking the previous node again raises AfterSelect,
            // and Find restarts from the first node.
            _tree.SelectedNode = null;
            Show(a);
            _nameAr.Focus();
        }

        private void Save()
        {
            if (_cur == null) return;
            Ui.Run(() =>
            {
                // The editor values go into _cur before the service call, so _cur keeps the edits
                // even if saving fails inside Ui.Run.
                _cur.Code = _code.Text; _cur.NameAr = _nameAr.Text; _cur.NameEn = _nameEn.Text; _cur.Notes = _notes.Text;
                _cur.ParentId = Ui.IntVal(_parent); _cur.Nature = Ui.StrVal(_nature);
                _cur.IsGroup = _group.Checked; _cur.IsActive = _active.Checked;
                var svc = new Pelralin.Core.Services.AccountService(S);
                int id = svc.Save(_cur);
                // Reloading with the returned id re-selects the saved account, including one that
                // was just created.
                Reload(id);
            });
        }

        private void Delete()
        {
            // An unsaved new account (Id 0) has nothing to delete.
            if (_cur == null || _cur.Id == 0) return;
            if (!Ui.Confirm(L.T("msg.confirmDelete", _cur.Code + " " + _cur.NameAr))) return;
            // Selects the deleted account's parent afterwards; for a root account this is 0, which
            // falls back to the first root.
            Ui.Run(() => { new Pelralin.Core.Services.AccountService(S).Delete(_cur.Id); Reload(_cur.ParentId ?? 0); });
        }

        private void Statement()
        {
            if (_cur == null || _cur.Id == 0) return;
            var m = MdiParent as MainForm;
            // The statement opens only when this form is an MDI child of MainForm.
            if (m != null) m.Report(ReportDefs.Statement, rf => rf.SetAccount(_cur.Id));
        }

        private void Find()
        {
            string q = _search.Text.Trim();
            if (q == "") return;
            TreeNode start = _tree.SelectedNode;
            var all = new List<TreeNode>();
            Action<TreeNodeCollection> walk = null;
            // walk is declared before assignment so the lambda can call itself; it lists nodes
            // depth-first, each parent before its children.
            walk = nc => { foreach (TreeNode n in nc) { all.Add(n); walk(n.Nodes); } };
            walk(_tree.Nodes);
            // Searching starts just after the selection; with 10 nodes and the last one selected,
            // from is 10 and the modulo wraps the first check to index 0.
            int from = start == null ? 0 : all.IndexOf(start) + 1;
            for (int i = 0; i < all.Count; i++)
            {
                TreeNode n = all[(from + i) % all.Count];
                // Node text holds both code and name, so either can match, ignoring case.
                if (n.Text.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                { _tree.SelectedNode = n; n.EnsureVisible(); _tree.Focus(); return; }
            }
            Ui.Info(L.T("msg.notFound"));
        }
    }
}
