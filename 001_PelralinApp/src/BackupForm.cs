/*
 * Provides the window for backing up, checking and restoring the open company's data files. The
 * grid lists the backups found in the chosen folder, and each row's Tag holds the file's full path
 * for the actions to use. Backing up and replace-restoring first close every other MDI child
 * window, then close the company through AppState. Backup always reopens the company afterwards.
 * Replace-restore reopens it only on failure, and on success closes the main window with a logout
 * request.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class BackupForm : Form
    {
        /// <summary>
        /// Used to reach sibling MDI windows and to reopen or close the main window around file
        /// operations.
        /// </summary>
        private readonly MainForm _main;
        /// <summary>
        /// Reads AppState.Session on every access, so after the company is closed and reopened it
        /// gives the current session, not one captured when the form was built.
        /// </summary>
        private Session S { get { return AppState.Session; } }
        private readonly TextBox _dir = Ui.Txt(420);
        private readonly DataGridView _grid = Ui.Grid();

        public BackupForm(MainForm main)
        {
            _main = main;
            Ui.Prepare(this, "frm.backup");
            // The saved folder setting wins, and AppPaths.DefaultBackupDir() is used only when the
            // setting is absent.
            _dir.Text = CompanyService.GetSetting(S.Db, "backup.dir", AppPaths.DefaultBackupDir());

            _grid.Columns.Add(Ui.Col("f", "lbl.file", 2.5f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("c", "lbl.company", 1.5f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("d", "lbl.created", 1.2f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("s", "lbl.size", 0.7f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("v", "lbl.version", 0.6f, ColKind.Text, true));

            var top = Ui.Bar(DockStyle.Top);
            top.Controls.Add(Ui.Lbl("lbl.backupDir", false));
            top.Controls.Add(_dir);
            top.Controls.Add(Ui.Btn("btn.browse", (s, e) =>
            {
                using (var fd = new FolderBrowserDialog { SelectedPath = _dir.Text })
                    if (fd.ShowDialog(this) == DialogResult.OK) { _dir.Text = fd.SelectedPath; Reload(); }
            }));
            top.Controls.Add(Ui.Btn("btn.refresh", (s, e) => Reload()));

            var bottom = Ui.Bar(DockStyle.Bottom);
            var bk = Ui.Btn("btn.backupNow", (s, e) => Ui.Busy(s as Control, BackupNow));
            bk.Font = Ui.BoldFont;
            // These permission checks only grey out buttons; the handlers below repeat them with
            // S.Demand when clicked.
            bk.Enabled = S.Can("backup.run");
            var vr = Ui.Btn("btn.verify", (s, e) => Ui.Busy(s as Control, VerifySel));
            var ra = Ui.Btn("btn.restoreAsNew", (s, e) => Ui.Busy(s as Control, () => RestoreSel(false)));
            var rr = Ui.Btn("btn.restoreReplace", (s, e) => Ui.Busy(s as Control, () => RestoreSel(true)));
            ra.Enabled = S.Can("backup.restore");
            rr.Enabled = S.Can("backup.restore");
            bottom.Controls.AddRange(new Control[] {
                bk, vr, ra, rr, Ui.Btn("btn.openFolder", (s, e) =>
                {
                    // Explorer is started from the Windows folder, and the path is wrapped in
                    // quotes so a folder name with spaces arrives as one argument.
                    if (Directory.Exists(_dir.Text))
                        Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                        "\"" + _dir.Text + "\"");
                }),
                Ui.Btn("btn.close", (s, e) => Close())
            });

            var expl = new Label
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8),
                ForeColor = System.Drawing.Color.DimGray, Text = L.T("msg.backupExplain")
            };

            // WinForms docks controls from the last added inward, so the header added last ends up
            // outermost and the grid added first gets the space left over.
            Controls.Add(_grid);
            Controls.Add(expl);
            Controls.Add(top);
            Controls.Add(bottom);
            Controls.Add(Ui.Header(L.T("frm.backup")));
            Load += (s, e) => Reload();
        }

        private void Reload()
        {
            _grid.Rows.Clear();
            foreach (var b in BackupService.List(_dir.Text.Trim()))
            {
                // Size is divided with integer division, so 1536 bytes shows as "1 KB" and
                // anything under 1024 bytes as "0 KB".
                var i = _grid.Rows.Add(new object[]
                {
                    Path.GetFileName(b.Path), b.Manifest.CompanyName,
                    b.Manifest.CreatedAt.Replace("T", " "), (b.Size / 1024) + " KB",
                    b.Manifest.AppVersion
                });
                _grid.Rows[i].Tag = b.Path;
            }
        }

        private bool CloseOthers()
        {
            foreach (Form f in _main.MdiChildren)
                if (f != this) { f.Close(); if (!f.IsDisposed) return false; }
            return true;
        }

        private void BackupNow()
        {
            S.Demand("backup.run");
            // Stops quietly if another window refused to close, so no open editor loses its data.
            if (!CloseOthers()) return;
            var dir = _dir.Text.Trim();
            // These values are captured while the company is open, because the session is closed a
            // few lines below.
            var cpath = AppState.CompanyPath;
            var code = S.Company.Code;
            var user = S.User;
            int keep;
            // If the setting is not a number, TryParse leaves keep at 0.
            int.TryParse(CompanyService.GetSetting(S.Db, "backup.keep", "30"), out keep);
            // The folder setting and the audit entry are written now, because S.Db is not usable
            // once the company is closed.
            CompanyService.SetSetting(S.Db, "backup.dir", dir);
            new AuditService(S.Db).Log(user, "backup", "Company", null, dir);

            AppState.CloseCompany();
            BackupInfo info; ProtectedBackupResult protected_;
            try
            {
                protected_ = BackupProtection.Run(cpath, dir, user.UserName, keep);
                info = protected_.Backup;
            }
            finally
            {
                // Reopening in finally restores the session even if the backup throws; the
                // exception then propagates, skipping the reload and the message.
                _main.ReopenCompany(user);
            }
            Reload();
            var msg = L.T("msg.backupDone", info.Path);
            Ui.Info(msg + (protected_.Warnings.Count > 0
                ? Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, protected_.Warnings)
                : ""));
        }

        private string Selected
        {
            get
            {
                var i = Ui.SelectedRow(_grid);
                // Returns null when no row is selected; otherwise the full path kept in the row's
                // Tag.
                return i < 0 ? null : (string)_grid.Rows[i].Tag;
            }
        }

        private void VerifySel()
        {
            if (Selected == null) return;
            var b = BackupService.Verify(Selected);
            // Shows 0 documents when the manifest has no "Documents" count.
            Ui.Info(L.T("msg.backupValid", b.Manifest.CompanyName, b.Manifest.CreatedAt,
                b.Manifest.RowCounts.ContainsKey("Documents") ? b.Manifest.RowCounts["Documents"] : 0));
        }

        private void RestoreSel(bool replace)
        {
            if (Selected == null) return;
            S.Demand("backup.restore");
            // Restoring as a new company leaves the open company untouched, so no windows are
            // closed here.
            if (!replace)
            {
                var fileCompany = BackupProtection.BackupCompany(BackupService.Peek(Selected));
                // Asks for confirmation only when an existing company has the same Arabic name as
                // the one in the backup file; a backup whose company cannot be read skips the
                // question.
                if (fileCompany != null && CompanyService.ListCompanies(AppPaths.CompaniesDir).Any(c => c.NameAr == fileCompany.NameAr)
                    && !Ui.Confirm(L.T("msg.restoreAsNewDuplicate", fileCompany.NameAr))) return;
                var p = BackupService.RestoreAsNew(Selected, AppPaths.CompaniesDir);
                Ui.Info(L.T("msg.restoredAsNew", Path.GetFileName(p)));
                return;
            }
            if (!Ui.Confirm(L.T("msg.confirmReplace"))) return;
            if (!CloseOthers()) return;
            var path = Selected;
            var cpath = AppState.CompanyPath;
            var dir = _dir.Text.Trim();
            var user = S.User;
            AppState.CloseCompany();
            string safety;
            try
            {
                safety = BackupService.RestoreReplace(path, cpath, Path.Combine(dir, "safety"), user.UserName);
            }
            catch
            {
                _main.ReopenCompany(user);
                throw;
            }
            Ui.Info(L.T("msg.restoredReplace", safety));
            // On success the company is not reopened here; the main window closes with a logout
            // request, so the next sign-in loads the restored data.
            _main.LogoutRequested = true;
            _main.Close();
        }
    }
}
