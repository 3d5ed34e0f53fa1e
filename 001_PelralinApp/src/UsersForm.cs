/*
 * Edits user accounts and roles in one window. The top half lists users and edits the selected
 * one; the bottom half lists roles and shows a grid with one row per screen and one checkbox
 * column per operation, plus a strip of policy checkboxes. Picking a role loads its stored
 * permission codes into the grid and checkboxes. Selected() reads them back as a flat code list,
 * which SavePerms passes to UserService. The _locked flag, set while a role of Kind "A" is shown,
 * blocks every matrix edit, and Reload refreshes all lists after each save.
 */
using System.Linq; // needed for Where/FirstOrDefault (Select too)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core.Services;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// <summary>Users and roles, with the role × permission matrix.</summary>
    public sealed class UsersForm : Form
    {
        /// <summary>
        /// Read from AppState on every access, so the form always uses the current session rather
        /// than one captured at construction.
        /// </summary>
        Session S { get { return AppState.Session; } }

        readonly DataGridView _users;
        readonly TextBox _uname;
        readonly TextBox _full;
        readonly TextBox _pwd;
        readonly ComboBox _role;
        readonly CheckBox _active;
        readonly CheckBox _isAdmin;

        readonly TextBox _roleName;
        readonly ListBox _roles;
        readonly DataGridView _matrix;
        readonly ComboBox _basis;
        readonly FlowLayoutPanel _policyBox;
        readonly Dictionary<string, CheckBox> _policy;
        /// <summary>
        /// Built once in the constructor before BuildMatrix runs; its order fixes the grid's row
        /// order, and each grid row keeps its entry in Tag.
        /// </summary>
        List<Pelralin.Core.Services.PermMatrix.Row> _rows;
        /// <summary>
        /// True while an admin-kind role is displayed: CellBeginEdit cancels edits and
        /// ToggleColumn, ToggleRow and SetAll return early. Selected() does not consult it.
        /// </summary>
        bool _locked;

        public UsersForm()
        {
            Ui.Prepare(this, "frm.users");
            // Checked before any control is built.
            S.Demand("users.manage");

            _users = Ui.Grid();
            _users.Columns.Add(Ui.Col("u", "lbl.userName", 1f));
            _users.Columns.Add(Ui.Col("f", "lbl.fullName", 1.5f));
            _users.Columns.Add(Ui.Col("r", "lbl.role", 1f));
            _users.Columns.Add(Ui.Col("a", "col.active", 0.5f));
            // Also fires while Reload clears and refills the rows; ShowUser returns early when no
            // row is selected.
            _users.SelectionChanged += delegate { ShowUser(); };

            _uname = Ui.Txt(160);
            _full = Ui.Txt(220);
            _pwd = Ui.Txt(160);
            // Masked input whose text is sent only by AddUser (on create) and ResetPwd.
            _pwd.UseSystemPasswordChar = true;
            _role = Ui.Combo(180);
            _active = new CheckBox { Text = L.T("lbl.active"), AutoSize = true, Checked = true };
            _isAdmin = new CheckBox { Text = L.T("lbl.isAdminRole"), AutoSize = true };
            TableLayoutPanel user = Ui.Form2(1);
            Ui.Add(user, "lbl.userName", _uname);
            Ui.Add(user, "lbl.fullName", _full);
            Ui.Add(user, "lbl.role", _role);
            Ui.Add(user, "lbl.newPassword", _pwd);
            user.Controls.Add(new Label());
            user.Controls.Add(_active);

            FlowLayoutPanel ub = Ui.Bar(DockStyle.Bottom);
            ub.Controls.Add(Ui.Btn("btn.addUser", delegate { AddUser(); }));
            ub.Controls.Add(Ui.Btn("btn.saveUser", delegate { SaveUser(); }));
            ub.Controls.Add(Ui.Btn("btn.resetPassword", delegate { ResetPwd(); }));

            GroupBox gbUsers = new GroupBox { Text = L.T("lbl.users"), Dock = DockStyle.Fill };
            gbUsers.Controls.Add(_users);
            gbUsers.Controls.Add(user);
            gbUsers.Controls.Add(ub);
            user.Dock = DockStyle.Bottom;

            // role half: name + admin flag, the group price basis, and the matrix
            _rows = Pelralin.Core.Services.PermMatrix.Rows();
            // Created only after _rows is assigned, because BuildMatrix adds one grid row per
            // entry.
            _matrix = new DataGridView { Name = "permMatrix" };
            BuildMatrix();

            _policyBox = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
                Name = "groupPolicies", Padding = new Padding(4)
            };
            _policy = new Dictionary<string, CheckBox>();
            // One checkbox per policy key; the key itself is the code stored for the role, so
            // _policy maps stored codes to their boxes.
            foreach (string k in Pelralin.Core.Services.Perm.Policies)
            {
                CheckBox cb = new CheckBox
                {
                    Text = Pelralin.Core.Services.Perm.Describe(k),
                    AutoSize = true, Name = "pol_" + k, Margin = new Padding(6, 3, 12, 3)
                };
                _policy[k] = cb;
                _policyBox.Controls.Add(cb);
            }
            _roles = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _roles.SelectedIndexChanged += delegate { ShowRole(); };

            _roleName = Ui.Txt(200);
            _basis = Ui.Combo(200);
            // The combo values are the raw basis keys and the labels are localized, so
            // Ui.StrVal(_basis) in SavePerms returns a key.
            Ui.Fill(_basis, Pelralin.Core.Services.PriceService.Bases.Select(
                delegate(string k) { return new Ui.Opt(k, L.T("lbl.priceType." + k)); }), false);
            _basis.Name = "groupPriceBasis";
            TableLayoutPanel editor = Ui.Form2(2);
            Ui.Add(editor, "lbl.name", _roleName);
            Ui.Add(editor, "lbl.groupPriceBasis", _basis);
            editor.Controls.Add(new Label());
            editor.Controls.Add(_isAdmin);
            editor.Dock = DockStyle.Top;

            FlowLayoutPanel rb = Ui.Bar(DockStyle.Bottom);
            rb.Controls.Add(Ui.Btn("btn.addRole", delegate { AddRole(); }));
            rb.Controls.Add(Ui.Btn("btn.savePermissions", delegate { SavePerms(); }));
            rb.Controls.Add(Ui.Btn("btn.selectAll", delegate { SetAll(true); }));
            rb.Controls.Add(Ui.Btn("btn.selectNone", delegate { SetAll(false); }));

            Label hint = new Label
            {
                Text = L.T("lbl.permMatrixHint"), AutoSize = true, Dock = DockStyle.Top,
                Padding = new Padding(4), ForeColor = Color.DimGray, Name = "permHint"
            };
            SplitContainer roleSplit = new SplitContainer { Dock = DockStyle.Fill };
            roleSplit.Panel1.Controls.Add(_roles);
            roleSplit.Panel2.Controls.Add(_matrix);
            roleSplit.Panel2.Controls.Add(hint);
            roleSplit.Panel2.Controls.Add(_policyBox);
            GroupBox gbRoles = new GroupBox { Text = L.T("lbl.rolesPerms"), Dock = DockStyle.Fill };
            gbRoles.Controls.Add(roleSplit);
            gbRoles.Controls.Add(editor);
            gbRoles.Controls.Add(rb);

            SplitContainer main = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            main.Panel1.Controls.Add(gbUsers);
            main.Panel2.Controls.Add(gbRoles);

            FlowLayoutPanel foot = Ui.Bar(DockStyle.Bottom);
            foot.Controls.Add(Ui.Btn("btn.close", delegate { Close(); }));

            Controls.Add(main);
            Controls.Add(foot);
            Controls.Add(Ui.Header(L.T("frm.users")));
            // Splitter positions are computed once the form has a real size, giving the user list
            // about two fifths of the height.
            Ui.SplitWhenShown(this, main, delegate { return main.Height * 2 / 5; });
            // The role list gets a sixth of the width but never less than 160 pixels: at 1200 wide
            // that is 200, at 600 wide it is 160.
            Ui.SplitWhenShown(this, roleSplit, delegate { return Math.Max(160, roleSplit.Width / 6); });
            // Data is loaded on Load rather than in the constructor, after every control exists.
            Load += delegate { Reload(); };
        }

        /// <summary>
        /// Column 0 holds the screen title and columns 1..n hold one operation each, so cell k+1 of
        /// a row stands for that row's Codes[k].
        /// </summary>
        void BuildMatrix()
        {
            Ui.StyleGrid(_matrix);
            _matrix.AllowUserToAddRows = false;
            _matrix.AllowUserToDeleteRows = false;
            _matrix.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _matrix.MultiSelect = false;
            _matrix.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "screen", HeaderText = L.T("col.screen"), ReadOnly = true, FillWeight = 260f,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            for (int k = 0; k < Pelralin.Core.Services.PermMatrix.OpKeys.Length; k++)
            {
                _matrix.Columns.Add(new DataGridViewCheckBoxColumn
                {
                    Name = "op" + k, HeaderText = L.T(Pelralin.Core.Services.PermMatrix.OpKeys[k]),
                    FillWeight = 70f, SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            foreach (Pelralin.Core.Services.PermMatrix.Row r in _rows)
            {
                int i = _matrix.Rows.Add();
                DataGridViewRow row = _matrix.Rows[i];
                row.Cells[0].Value = r.Title;
                row.Tag = r;
                for (int k = 0; k < r.Codes.Length; k++)
                {
                    // A null code means the operation has no meaning for this screen; the checkbox
                    // cell is replaced by a read-only grey text cell so Applicable rejects it.
                    if (r.Codes[k] == null)
                    {
                        DataGridViewTextBoxCell na = new DataGridViewTextBoxCell { Value = "" };
                        row.Cells[k + 1] = na;
                        na.ReadOnly = true;
                        na.Style.BackColor = Color.FromArgb(236, 236, 236);
                        continue;
                    }
                    // Every applicable cell starts unchecked; ShowRole writes the real values.
                    row.Cells[k + 1].Value = false;
                }
            }
            // Commits a checkbox click at once, so the cell's Value is current before any other
            // handler or Selected() reads it.
            _matrix.CurrentCellDirtyStateChanged += delegate
            {
                if (_matrix.IsCurrentCellDirty) _matrix.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _matrix.CellBeginEdit += delegate(object s, DataGridViewCellCancelEventArgs e)
            {
                if (_locked) e.Cancel = true;
            };
            _matrix.ColumnHeaderMouseClick += delegate(object s, DataGridViewCellMouseEventArgs e)
            {
                // Index 0 is the title column, which has no operation to flip.
                if (e.ColumnIndex >= 1) ToggleColumn(e.ColumnIndex);
            };
            _matrix.CellClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // RowIndex is -1 for a header click, which ToggleColumn already handles.
                if (e.ColumnIndex == 0 && e.RowIndex >= 0) ToggleRow(e.RowIndex);
            };
        }

        /// <summary>
        /// Only checkbox cells count; the grey placeholder cells built for null codes fail this
        /// test.
        /// </summary>
        static bool Applicable(DataGridViewCell c) { return c is DataGridViewCheckBoxCell; }
        /// <summary>
        /// A null or non-bool value counts as off.
        /// </summary>
        static bool On(DataGridViewCell c) { return c.Value is bool && (bool)c.Value; }

        /// <summary>Header click: flip a whole operation column.</summary>
        public void ToggleColumn(int col)
        {
            // EndEdit first, so an edit still in progress is counted. If every applicable cell is
            // on, all are turned off; otherwise all are turned on. With 3 of 5 ticked, all 5
            // become ticked; with 5 of 5 ticked, all become clear.
            if (_locked) return;
            _matrix.EndEdit();
            bool allOn = true;
            foreach (DataGridViewRow row in _matrix.Rows)
                if (Applicable(row.Cells[col]) && !On(row.Cells[col])) allOn = false;
            foreach (DataGridViewRow row in _matrix.Rows)
                if (Applicable(row.Cells[col])) row.Cells[col].Value = !allOn;
        }

        /// <summary>Row title click: all of that screen's applicable columns.</summary>
        public void ToggleRow(int row)
        {
            // Same rule as ToggleColumn, applied across one screen's row: any unticked applicable
            // cell makes the click tick them all.
            if (_locked) return;
            _matrix.EndEdit();
            DataGridViewRow r = _matrix.Rows[row];
            bool allOn = true;
            for (int c = 1; c < _matrix.ColumnCount; c++)
                if (Applicable(r.Cells[c]) && !On(r.Cells[c])) allOn = false;
            for (int c = 1; c < _matrix.ColumnCount; c++)
                if (Applicable(r.Cells[c])) r.Cells[c].Value = !allOn;
        }

        void SetAll(bool on)
        {
            if (_locked) return;
            _matrix.EndEdit();
            foreach (DataGridViewRow row in _matrix.Rows)
                for (int c = 1; c < _matrix.ColumnCount; c++)
                    if (Applicable(row.Cells[c])) row.Cells[c].Value = on;
            // Select all / none also covers the policy checkboxes, not just the grid.
            foreach (CheckBox cb in _policy.Values) cb.Checked = on;
        }

        /// <summary>The matrix's current state as stored codes (policies included).</summary>
        public List<string> Selected()
        {
            // Cells whose code is null are skipped; each ticked cell adds its row's code for that
            // operation, then every ticked policy key is added.
            _matrix.EndEdit();
            List<string> codes = new List<string>();
            foreach (DataGridViewRow row in _matrix.Rows)
            {
                Pelralin.Core.Services.PermMatrix.Row r =
                    (Pelralin.Core.Services.PermMatrix.Row)row.Tag;
                for (int k = 0; k < r.Codes.Length; k++)
                    if (r.Codes[k] != null && On(row.Cells[k + 1])) codes.Add(r.Codes[k]);
            }
            foreach (KeyValuePair<string, CheckBox> cb in _policy)
                if (cb.Value.Checked) codes.Add(cb.Key);
            return codes;
        }

        void Reload()
        {
            UserService svc = new UserService(S.Db);
            List<SimpleEntity> roles = svc.Roles();
            // Sessions that are not admin never see Kind "A" roles in the user's role combo,
            // though the role list below still shows them.
            Ui.Fill(_role, roles.Where(delegate(SimpleEntity r) { return S.IsAdmin || r.Kind != "A"; }).
                Select(delegate(SimpleEntity r) { return new Ui.Opt(r.Id, r.Name(L.Arabic)); }), false);
            // Greys out the checkbox only; AddRole also ignores it unless the session is admin.
            _isAdmin.Enabled = S.IsAdmin; // only the admin may mint another admin

            // The primary admin is marked by a star and tag in the name column; ShowUser reads the
            // name from the tagged User, not from the cell text.
            int primary = svc.PrimaryAdminId();
            _roles.Items.Clear();
            foreach (SimpleEntity r in roles)
                _roles.Items.Add(new Ui.Opt(r, r.Name(L.Arabic) + (r.Kind == "A" ? " ★" : "")));
            _users.Rows.Clear();
            foreach (User u in svc.List())
            {
                SimpleEntity role = roles.FirstOrDefault(delegate(SimpleEntity x) { return x.Id == u.RoleId; });
                int i = _users.Rows.Add(u.UserName + (u.Id == primary ? "  ★ " + L.T("lbl.primaryAdminTag") : ""),
                    u.FullName, role == null ? "" : role.Name(L.Arabic), u.IsActive ? "✓" : "✗");
                _users.Rows[i].Tag = u;
            }
            // Items.Clear dropped the selection, so this reselects the first role and ShowRole
            // reloads the matrix; after a save the view returns to the first role.
            if (_roles.Items.Count > 0) _roles.SelectedIndex = 0;
        }

        User CurUser
        {
            get
            {
                // A negative index means no row is selected.
                int i = Ui.SelectedRow(_users);
                return i < 0 ? null : _users.Rows[i].Tag as User;
            }
        }

        void ShowUser()
        {
            User u = CurUser;
            if (u == null) return;
            _uname.Text = u.UserName;
            // A read-only user name marks edit mode; AddUser and SaveUser treat it as the flag
            // between editing an existing user and creating one.
            _uname.ReadOnly = true;
            _full.Text = u.FullName;
            Ui.Select(_role, u.RoleId);
            _active.Checked = u.IsActive;
            // Cleared so that a reset always needs a freshly typed password.
            _pwd.Text = "";
        }

        void AddUser()
        {
            // Two-step add: the first click in edit mode clears the fields and unlocks the name; a
            // second click creates the user from the typed fields, with role id 0 when none is
            // selected.
            if (_uname.ReadOnly) // switch to adding a new one
            {
                _uname.ReadOnly = false;
                _uname.Text = _full.Text = _pwd.Text = "";
                _users.ClearSelection();
                _uname.Focus();
                return;
            }
            Ui.Run(delegate
            {
                new UserService(S.Db).CreateUser(S, _uname.Text, _full.Text, _pwd.Text, Ui.IntVal(_role) ?? 0);
                Reload();
                Ui.Info(L.T("msg.saved"));
            });
        }

        void SaveUser()
        {
            User u = CurUser;
            // With no selection, or while the form is in new-user mode, the click behaves as Add.
            if (u == null || !_uname.ReadOnly) { AddUser(); return; }
            Ui.Run(delegate
            {
                // The user name is never sent, so it cannot be changed here; an empty role combo
                // keeps the user's current role.
                new UserService(S.Db).UpdateUser(S, u.Id, _full.Text, Ui.IntVal(_role) ?? u.RoleId, _active.Checked);
                Reload();
                Ui.Info(L.T("msg.saved"));
            });
        }

        void ResetPwd()
        {
            User u = CurUser;
            if (u == null) return;
            Ui.Run(delegate
            {
                // The box text is sent as-is, even when empty; any check on it is left to
                // SetPassword.
                new UserService(S.Db).SetPassword(S, u.Id, _pwd.Text);
                _pwd.Text = "";
                Ui.Info(L.T("msg.saved"));
            });
        }

        SimpleEntity CurRole
        {
            get
            {
                Ui.Opt o = _roles.SelectedItem as Ui.Opt;
                // Opt.Value holds the SimpleEntity put there by Reload.
                return o == null ? null : (SimpleEntity)o.Value;
            }
        }

        void ShowRole()
        {
            SimpleEntity r = CurRole;
            if (r == null) return;
            _roleName.Text = r.NameAr;
            _isAdmin.Checked = r.Kind == "A";

            UserService svc = new UserService(S.Db);
            bool admin = r.Kind == "A";
            // Held in a HashSet so each cell's code is a constant-time lookup.
            HashSet<string> perms = new HashSet<string>(svc.PermissionsOf(r.Id));

            // Cells are written while unlocked; only afterwards is the role's lock applied.
            _locked = false;
            foreach (DataGridViewRow row in _matrix.Rows)
            {
                Pelralin.Core.Services.PermMatrix.Row pr =
                    (Pelralin.Core.Services.PermMatrix.Row)row.Tag;
                for (int k = 0; k < pr.Codes.Length; k++)
                    if (pr.Codes[k] != null) row.Cells[k + 1].Value = admin || perms.Contains(pr.Codes[k]);
            }
            foreach (KeyValuePair<string, CheckBox> cb in _policy)
            {
                // For an admin-kind role every policy shows ticked and disabled, whatever is
                // stored.
                cb.Value.Checked = admin || perms.Contains(cb.Key);
                cb.Value.Enabled = !admin;
            }
            Ui.Select(_basis, svc.RolePriceBasis(r.Id));

            // Set after the values are written, so the admin role shows every box ticked yet
            // uneditable.
            _locked = admin; // the Administration role takes every permission
            _matrix.DefaultCellStyle.ForeColor = admin ? Color.Gray : SystemColors.ControlText;
        }

        void AddRole()
        {
            Ui.Run(delegate
            {
                // The same text fills both name arguments, and the admin flag counts only when the
                // session itself is admin.
                new UserService(S.Db).CreateRole(S, _roleName.Text, _roleName.Text, S.IsAdmin && _isAdmin.Checked);
                Reload();
            });
        }

        void SavePerms()
        {
            SimpleEntity r = CurRole;
            if (r == null) return;
            // Captures the grid state at the moment of the click.
            List<string> sel = Selected();
            Ui.Run(delegate
            {
                UserService svc = new UserService(S.Db);
                // Permissions of a Kind "A" role are never rewritten, but its price basis still
                // is.
                if (r.Kind != "A") svc.SetRolePermissions(S, r.Id, sel); // the admin role's already total
                svc.SetRolePriceBasis(S, r.Id, Ui.StrVal(_basis));
                Ui.Info(L.T("msg.saved"));
            });
        }
    }
}
