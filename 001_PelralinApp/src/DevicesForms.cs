/*
 * Implements the desktop dialogs for managing linked devices, showing and saving a link code,
 * entering a link code on another machine, and a searchable pick list. DevicesForm lists devices
 * from DeviceService, gates every change behind an admin and main-machine check, and runs add,
 * reissue and revoke through AdminOps. Add and reissue hand the returned code to LinkCodeForm,
 * which can copy it or save it to a file. LinkDeviceForm decodes pasted or loaded code text,
 * previews it as it changes, and on Link stores the resulting company path in LinkedPath.
 * LookupDialog filters caller-supplied rows by search words and returns the id of the chosen row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class DevicesForm : Form
    {
        /// <summary>
        /// Read from AppState on every access, so each action uses whichever session is current at
        /// that moment.
        /// </summary>
        static Session S { get { return AppState.Session; } }

        readonly DataGridView _grid = Ui.Grid();
        readonly Label _state = new Label { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(8, 8, 8, 4), UseMnemonic = false };
        readonly Label _addr = new Label { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(8, 0, 8, 6), UseMnemonic = false, RightToLeft = RightToLeft.No, Name = "addresses" };
        /// <summary>
        /// Holds the devices in the same order as the grid rows, so a selected grid row index maps
        /// directly to a list entry.
        /// </summary>
        List<DeviceRow> _rows = new List<DeviceRow>();

        public DevicesForm()
        {
            Ui.Prepare(this, "frm.devices");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            _grid.Name = "devices";
            _grid.Columns.Add(Ui.Col("n", "lbl.deviceName", 1.6f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("m", "lbl.computer", 1.4f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("c", "lbl.created", 1.1f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("l", "lbl.lastSeen", 1.1f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("s", "lbl.state", 0.8f, ColKind.Text, true));
            _grid.Height = Ui.Px(200);
            _grid.Anchor = AnchorStyles.Left | AnchorStyles.Right;

            var hint = new Label { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(8, 4, 8, 8), UseMnemonic = false, ForeColor = Color.DimGray, Text = L.T("msg.devicesHelp") };

            var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6) };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // One auto-sized row for each of the four controls placed below: state, addresses,
            // grid and hint.
            for (int i = 0; i < 4; i++) body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.Controls.Add(_state, 0, 0);
            body.Controls.Add(_addr, 0, 1);
            body.Controls.Add(_grid, 0, 2);
            body.Controls.Add(hint, 0, 3);

            var bar = Ui.Bar(DockStyle.Bottom);
            var add = Ui.Btn("btn.addDevice", delegate { AddDevice(); });
            add.Name = "add";
            add.Font = Ui.BoldFont;
            var revoke = Ui.Btn("btn.revokeDevice", delegate { Revoke(); });
            revoke.Name = "revoke";
            var reissue = Ui.Btn("btn.reissueDevice", delegate { Reissue(); });
            reissue.Name = "reissue";
            var close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(add);
            bar.Controls.Add(revoke);
            bar.Controls.Add(reissue);
            bar.Controls.Add(close);
            CancelButton = close;

            Ui.Dialog(this, Ui.Header(L.T("frm.devices")), body, bar, new Size(780, 400));
            // Runs last so the grid and both labels are filled before the dialog is first shown.
            Reload();
        }

        public int RowCount { get { return _grid.Rows.Count; } }

        public void Reload()
        {
            // Replaces the list and rebuilds every grid row from it, so the two stay index-aligned
            // after each add, reissue or revoke.
            _rows = DeviceService.List(S.Db);
            _grid.Rows.Clear();
            foreach (var d in _rows)
                _grid.Rows.Add(d.Name, d.MachineName,
                    d.CreatedAt.HasValue ? d.CreatedAt.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "",
                    d.LastSeenAt.HasValue ? d.LastSeenAt.Value.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : L.T("lbl.never"),
                    L.T(d.Revoked ? "lbl.deviceStopped" : "lbl.deviceActive"));

            // Any exception from the network check is swallowed, so the state label falls back to
            // showing the network as off instead of breaking the reload.
            bool on = false;
            try { on = DeviceService.NetworkEnabled(); } catch { }
            _state.Text = L.T("msg.devicesState", L.T(on ? "lbl.networkOn" : "lbl.networkOff"));
            var lan = DeviceService.LanAddresses();
            // For example, addresses A and B give the machine name, then "   |   ", then "A   B";
            // with no addresses only the machine name is shown.
            _addr.Text = Environment.MachineName + (lan.Count > 0 ? "   |   " + string.Join("   ", lan) : "");
        }

        /// <summary>
        /// Returns null after showing an error when nothing is selected or the index falls outside
        /// the list; callers stop on null.
        /// </summary>
        DeviceRow Selected()
        {
            int r = Ui.SelectedRow(_grid);
            if (r < 0 || r >= _rows.Count) { Ui.Error(L.T("msg.selectRow")); return null; }
            return _rows[r];
        }

        /// <summary>
        /// Changes are refused for non-admin users, and also when the company is remote or this
        /// machine is a sub-device, with a different message for each case.
        /// </summary>
        bool Allowed()
        {
            if (!S.IsAdmin) { Ui.Error(L.T("err.permission", L.T("frm.devices"))); return false; }
            if (S.Company.Remote || Pelralin.Core.Licensing.LicenseGate.IsSubDevice)
            { Ui.Error(L.T("err.devicesOnMainOnly")); return false; }
            return true;
        }

        void AddDevice()
        {
            if (!Allowed()) return;
            // The suggested name counts the existing devices, so with three listed the default is
            // the cashier label formatted with 4; a cancelled or blank input ends here.
            string name = Microsoft.VisualBasic.Interaction.InputBox(L.T("msg.deviceNamePrompt"),
                L.T("btn.addDevice"), L.T("lbl.cashierN", _rows.Count + 1), -1, -1);
            if (string.IsNullOrWhiteSpace(name)) return;
            // The name is checked before any change is made; the flow continues only when Ui.Run
            // reports success.
            if (!Ui.Run(delegate { DeviceService.CheckName(S.Db, name); })) return;

            // When networking is off the user must confirm before going on; declining leaves
            // everything unchanged.
            if (!DeviceService.NetworkEnabled() && !Ui.Confirm(L.T("msg.enableNetworkConfirm"))) return;

            string code = null;
            Cursor = Cursors.WaitCursor;
            bool ok = Ui.Run(delegate
            {
                code = AdminOps.Run("add-device", new Dictionary<string, string>
                {
                    { "company", AppState.CompanyPath },
                    { "name", name.Trim() },
                    { "userId", S.User.Id.ToString() },
                    { "user", S.User.UserName }
                });
            });
            // The cursor is reset and the list reloaded whether or not the operation succeeded.
            Cursor = Cursors.Default;
            Reload();

            // The link code dialog opens only when the operation succeeded and returned a code.
            if (ok && code != null)
                using (var f = new LinkCodeForm(name.Trim(), code)) f.ShowDialog(this);
        }

        void Reissue()
        {
            if (!Allowed()) return;
            var d = Selected();
            if (d == null) return;
            // Unlike revoke, reissue is also offered for stopped devices, and the returned code is
            // shown in the same way as for a new device.
            if (!Ui.Confirm(L.T("msg.reissueConfirm", d.Name))) return;

            string code = null;
            bool ok = Ui.Run(delegate
            {
                code = AdminOps.Run("reissue-device", new Dictionary<string, string>
                {
                    { "company", AppState.CompanyPath },
                    { "id", d.Id.ToString() },
                    { "user", S.User.UserName }
                });
            });
            Reload();
            if (ok && code != null)
                using (var f = new LinkCodeForm(d.Name, code)) f.ShowDialog(this);
        }

        void Revoke()
        {
            if (!Allowed()) return;
            var d = Selected();
            if (d == null) return;
            // An already stopped device is ignored without any message.
            if (d.Revoked) return;
            if (!Ui.Confirm(L.T("msg.revokeConfirm", d.Name))) return;
            // The confirmation appears only when the revoke call succeeds, but the list is
            // reloaded either way.
            if (Ui.Run(delegate
            {
                AdminOps.Run("revoke-device", new Dictionary<string, string>
                {
                    { "company", AppState.CompanyPath },
                    { "id", d.Id.ToString() },
                    { "userId", S.User.Id.ToString() },
                    { "user", S.User.UserName }
                });
            }))
                Ui.Info(L.T("msg.deviceRevoked", d.Name));
            Reload();
        }
    }

    /// <summary>
    /// Modal display of one device's link code, with buttons to copy it, save it to a file, or
    /// close.
    /// </summary>
    public sealed class LinkCodeForm : Form
    {
        readonly TextBox _code = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Width = 700, Height = 110, Font = new Font("Consolas", 9f), RightToLeft = RightToLeft.No, Name = "code"
        };

        public LinkCodeForm(string deviceName, string code)
        {
            Ui.Prepare(this, "frm.linkCode");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // The code is shown read-only in a fixed-width font so it can be selected and copied
            // but not edited.
            _code.Text = code;

            var step = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(8), UseMnemonic = false,
                Text = L.T("msg.linkCodeSteps", deviceName) };
            var warn = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(8), UseMnemonic = false,
                ForeColor = Ui.Warn, Font = Ui.BoldFont, Text = L.T("msg.linkCodeSecret") };

            var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6) };
            body.Controls.Add(step);
            body.Controls.Add(_code);
            body.Controls.Add(warn);

            var bar = Ui.Bar(DockStyle.Bottom);
            // Copies the full code text to the clipboard and confirms with a message.
            bar.Controls.Add(Ui.Btn("btn.copy", delegate { Clipboard.SetText(_code.Text); Ui.Info(L.T("msg.copied", L.T("frm.linkCode"))); }));
            bar.Controls.Add(Ui.Btn("btn.saveToFile", delegate { SaveToFile(deviceName); }));
            var close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(close);
            CancelButton = close;

            Ui.Dialog(this, Ui.Header(L.T("frm.linkCode")), body, bar, new Size(740, 330));
        }

        /// <summary>
        /// Suggests a file name built from the device name; cancelling the save dialog writes
        /// nothing.
        /// </summary>
        void SaveToFile(string deviceName)
        {
            using (var sfd = new SaveFileDialog
            {
                Filter = L.T("flt.linkCode") + "|*.mehwarlink",
                FileName = AppPaths.SafeFileName(deviceName) + ".mehwarlink"
            })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(delegate
                {
                    // Written as UTF-8 without a byte order mark, and the confirmation is reached
                    // only if the write does not throw.
                    File.WriteAllText(sfd.FileName, _code.Text, new UTF8Encoding(false));
                    Ui.Info(L.T("msg.exported", sfd.FileName));
                });
            }
        }
    }

    /// <summary>
    /// Accepts a link code on the machine being linked and, on success, exposes the new company
    /// path through LinkedPath and closes with DialogResult.OK.
    /// </summary>
    public sealed class LinkDeviceForm : Form
    {
        /// <summary>
        /// Stays null unless Link completes successfully.
        /// </summary>
        public string LinkedPath;
        /// <summary>
        /// Inverted when passed to DeviceLink.Link, so setting it true turns the connection test
        /// off.
        /// </summary>
        public bool SkipConnectionTest;
        readonly TextBox _code = new TextBox
        {
            Multiline = true, ScrollBars = ScrollBars.Vertical,
            Width = 700, Height = 110, Font = new Font("Consolas", 9f), RightToLeft = RightToLeft.No, Name = "code"
        };
        readonly Label _info = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(8), UseMnemonic = false };

        public LinkDeviceForm()
        {
            Ui.Prepare(this, "frm.linkDevice");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            var step = new Label { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(8), UseMnemonic = false,
                Text = L.T("msg.linkDeviceSteps") };
            // Every edit, whether typed, set through SetCode or loaded from a file, re-runs the
            // preview.
            _code.TextChanged += delegate { Preview(); };

            var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6) };
            body.Controls.Add(step);
            body.Controls.Add(_code);
            body.Controls.Add(_info);

            var bar = Ui.Bar(DockStyle.Bottom);
            var link = Ui.Btn("btn.linkNow", delegate { Link(); });
            link.Font = Ui.BoldFont;
            link.Name = "link";
            bar.Controls.Add(link);
            bar.Controls.Add(Ui.Btn("btn.openCodeFile", delegate { OpenFile(); }));
            var cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(cancel);
            AcceptButton = link;
            CancelButton = cancel;

            Ui.Dialog(this, Ui.Header(L.T("frm.linkDevice")), body, bar, new Size(740, 340));
        }

        public void SetCode(string code) { _code.Text = code; }
        /// <summary>
        /// Blank text clears the preview. A BusinessException from decoding is shown in the warning
        /// colour; other exception types are not caught here.
        /// </summary>
        void Preview()
        {
            if (_code.Text.Trim().Length == 0) { _info.Text = ""; return; }
            try
            {
                var info = LinkCode.Decode(_code.Text);
                _info.ForeColor = Ui.Ok;
                _info.Text = L.T("msg.linkPreview", info.CompanyName, info.Computer, info.DeviceName);
            }
            catch (BusinessException x)
            { _info.ForeColor = Ui.Warn; _info.Text = x.Message; }
        }

        void OpenFile()
        {
            using (var ofd = new OpenFileDialog { Filter = L.T("flt.linkCode") + "|*.mehwarlink;*.txt" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // Setting the text raises TextChanged, so the loaded file is previewed at once;
                // read errors go through Ui.Run.
                Ui.Run(delegate { _code.Text = File.ReadAllText(ofd.FileName, Encoding.UTF8); });
            }
        }

        /// <summary>
        /// Decodes the text again instead of reusing the preview result, so invalid code is
        /// reported by Ui.Run and the dialog stays open.
        /// </summary>
        public void Link()
        {
            string path = null;
            Cursor = Cursors.WaitCursor;
            bool ok = Ui.Run(delegate
            {
                var info = LinkCode.Decode(_code.Text);
                path = DeviceLink.Link(info, AppPaths.CompaniesDir, !SkipConnectionTest);
            });
            Cursor = Cursors.Default;
            if (!ok) return;
            LinkedPath = path;
            Ui.Info(L.T("msg.linked"));
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Generic pick list in which each row's first element is an id and the remaining elements fill
    /// the visible columns.
    /// </summary>
    public sealed class LookupDialog : Form
    {
        readonly DataGridView _grid;
        readonly TextBox _q;
        /// <summary>
        /// Each array must have one more element than headers and kinds, because element 0 is kept
        /// out of the grid.
        /// </summary>
        readonly List<object[]> _rows;
        public int SelectedId;

        /// <summary>
        /// When set and Ui.TestMode is on, Pick calls this instead of showing the dialog.
        /// </summary>
        public static Func<string, List<object[]>, int> TestPick;

        LookupDialog(string title, string[] headers, ColKind[] kinds, List<object[]> rows, string initial)
        {
            Ui.Prepare(this, null);
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            Size = new System.Drawing.Size(860, 560); MinimumSize = new System.Drawing.Size(480, 320);
            MinimizeBox = false; ShowInTaskbar = false;
            Load += delegate { Ui.ClampToScreen(this); };
            _rows = rows;

            _grid = Ui.Grid();
            // The second column gets a wider weight of 2.5 against 1 for the others.
            for (int i = 0; i < headers.Length; i++)
                _grid.Columns.Add(Ui.Col("c" + i, headers[i], i == 1 ? 2.5f : 1f, kinds[i], true));

            var top = Ui.Bar(DockStyle.Top);
            top.Controls.Add(Ui.Lbl("lbl.search", false));
            _q = Ui.Txt(300);
            top.Controls.Add(_q);
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(Ui.Btn("btn.select", delegate { Accept(); }));
            bar.Controls.Add(Ui.Btn("btn.cancel", delegate { Close(); }));

            Controls.Add(_grid);
            Controls.Add(top);
            Controls.Add(bar);

            // Set before TextChanged is attached, so the initial filter is applied by the Load
            // handler rather than by this assignment.
            _q.Text = initial ?? "";
            _q.TextChanged += delegate { Fill(); };
            // Down moves focus into the grid when it has rows, and Enter accepts; SuppressKeyPress
            // stops the key from also reaching the text box.
            _q.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; return; }
                if (e.KeyCode == Keys.Return) { Accept(); e.SuppressKeyPress = true; }
            };
            _grid.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { Accept(); e.Handled = true; } };
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) Accept(); };
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
            Load += delegate { Fill(); _q.Focus(); _q.SelectionStart = _q.Text.Length; };
        }

        /// <summary>
        /// A row is kept only if every search word appears somewhere in its visible values,
        /// ignoring case; an empty query keeps all rows. For example, "ab 12" matches a row holding
        /// "Abc" and "x12", but not one holding only "Abc".
        /// </summary>
        void Fill()
        {
            // Only the query has its digits normalized; the row values are compared as they are.
            var words = Ui.NormalizeDigits(_q.Text.Trim()).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _grid.Rows.Clear();
            int count = 0;
            foreach (var r in _rows)
            {
                // The id in element 0 is left out, so searching by id alone matches nothing unless
                // it is also a visible value.
                string hay = string.Join(" ", r.Skip(1).Select(delegate(object x) { return Convert.ToString(x); }));
                if (words.Any(delegate(string w) { return hay.IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0; })) continue;
                int i = _grid.Rows.Add(r.Skip(1).ToArray());
                // The id is stored in the row's Tag so Accept can return it whatever rows the
                // filter has left.
                _grid.Rows[i].Tag = r[0];
                // Filling stops after 2000 matching rows.
                if (++count >= 2000) break;
            }
        }

        void Accept()
        {
            int r = Ui.SelectedRow(_grid);
            // With no selection and exactly one remaining row, that row is taken, so Enter accepts
            // a single match directly.
            if (r < 0 && _grid.Rows.Count == 1) r = 0;
            if (r < 0) return;
            SelectedId = Convert.ToInt32(_grid.Rows[r].Tag);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns the chosen row's id, or 0 when the dialog is closed without a choice.
        /// </summary>
        public static int Pick(IWin32Window owner, string title, string[] headerKeys, ColKind[] kinds, List<object[]> rows, string initial)
        {
            if (Ui.TestMode && TestPick != null) return TestPick(title, rows);
            using (var f = new LookupDialog(title, headerKeys, kinds, rows, initial))
                return f.ShowDialog(owner) == DialogResult.OK ? f.SelectedId : 0;
        }
    }
}
