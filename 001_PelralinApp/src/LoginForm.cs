/*
 * Builds the start screen. When no company file is found, it offers first-run actions (activate,
 * new, restore, migrate, link, demo); otherwise it shows a company, user and password form. Each
 * action that yields a company path stores the path, with optional credentials, in static fields
 * and closes the form with Retry. The caller then builds a fresh LoginForm, which reads those
 * fields to preselect the company and fill the user and password, then clears them. A successful
 * login stores the session and company path in AppState and closes with OK. RecoveryForm restores
 * a chosen backup as a new company and hands its path back through RestoredPath.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // ------------------------------------------------------------------
    //  شاشة الدخول، أو شاشة البدء الأولى إن لم توجد شركة على هذا الجهاز.
    //  OK = logged in (AppState.Session set); Retry = show the login again (language, new company list).
    // ------------------------------------------------------------------
    public sealed class LoginForm : Form
    {
        // What the next login shows selected and filled (after a company is created, restored or linked).
        static string _nextPath, _nextUser, _nextPassword;

        /// <summary>
        /// Read once when the form is built. An empty list switches the whole layout to the
        /// first-run screen, and a company created later only appears after the Retry rebuild.
        /// </summary>
        readonly List<CompanyFile> _companies = CompanyService.ListCompanies(AppPaths.CompaniesDir);
        readonly ComboBox _company = Ui.Combo(320);
        readonly TextBox _user = Ui.Txt(220);
        readonly TextBox _password = Ui.Txt(220);
        /// <summary>
        /// Shown under the password box only while Caps Lock is on, refreshed on each key release
        /// in that box.
        /// </summary>
        readonly Label _caps = Ui.Lbl("lbl.capsLock");

        public LoginForm()
        {
            Ui.Prepare(this, "frm.login");
            StartPosition = FormStartPosition.CenterScreen;
            LicenseStatus st = LicenseGate.Status;

            var body = new TableLayoutPanel { ColumnCount = 1, Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(Ui.Px(10)) };
            var bar = Ui.Bar(DockStyle.Bottom);
            if (_companies.Count == 0)
            {
                body.Controls.Add(Ui.Lbl("lbl.firstRunHeading", true));
                body.Controls.Add(Ui.Lbl("lbl.firstRunHint"));
                // The warning line appears only when the licence status is not OK; every first-run
                // button stays available either way.
                if (!st.Ok) { Label na = Ui.Lbl("lbl.firstRunNotActivated"); na.ForeColor = Ui.Warn; body.Controls.Add(na); }
                var choices = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
                choices.Controls.Add(Ui.Btn("btn.activateLicence", delegate { ActivateLicence(); }));
                choices.Controls.Add(Ui.Btn("btn.newCompany", delegate { NewCompany(); }));
                choices.Controls.Add(Ui.Btn("frm.recovery", delegate { Restore(); }));
                choices.Controls.Add(Ui.Btn("btn.migrateOld", delegate { Migrate(); }));
                choices.Controls.Add(Ui.Btn("btn.linkMain", delegate { LinkMain(); }));
                choices.Controls.Add(Ui.Btn("btn.demoCompany", delegate { Demo(); }));
                foreach (Control c in choices.Controls) c.Width = Ui.Px(300);
                body.Controls.Add(choices);
            }
            else
            {
                body.Controls.Add(Ui.Lbl("lbl.loginSubtitle"));
                var g = Ui.Form2(1);
                // Each option carries the company file path as its value. The text is the Arabic
                // name in Arabic, otherwise the English name falling back to the Arabic one, plus
                // the note after two spaces when it isn't empty. For example, NameEn null, NameAr
                // "A" and Note "B" give "A  B" in English too.
                _company.Fill(_companies.Select(c => new Ui.Opt(c.Path, (L.Arabic ? c.NameAr : (c.NameEn ?? c.NameAr)) + (c.Note == "" ? "" : "  " + c.Note))));
                // FindIndex gives -1 when no path was handed over or it isn't listed, and Math.Max
                // turns that into 0, so the first company is selected.
                _company.SelectedIndex = Math.Max(0, _companies.FindIndex(c => c.Path == _nextPath));
                // Falls back to "admin" and an empty password unless the last action passed
                // credentials.
                _user.Text = _nextUser ?? "admin";
                _password.Text = _nextPassword ?? "";
                _password.UseSystemPasswordChar = true;
                _password.KeyUp += delegate { ShowCaps(); };
                _caps.ForeColor = Ui.Warn;
                _caps.Visible = false;
                Ui.Add(g, "lbl.selectCompany", _company);
                Ui.Add(g, "lbl.user", _user);
                Ui.Add(g, "lbl.password", _password);
                body.Controls.Add(g);
                body.Controls.Add(_caps);
                Button login = Ui.Btn("btn.login", delegate { Login(); });
                login.Font = Ui.BoldFont;
                bar.Controls.Add(login);
                AcceptButton = login;
                bar.Controls.Add(Ui.Btn("btn.demoCompany", delegate { Demo(); }));
            }
            // Cleared after use, so a later Retry that didn't go through Again, such as a language
            // switch, shows the defaults instead of earlier credentials.
            _nextPath = _nextUser = _nextPassword = null;
            // Shows the licensed company name when the licence is valid, otherwise the
            // not-activated text in the warning colour.
            Label lic = new Label { AutoSize = true, UseMnemonic = false, ForeColor = st.Ok ? Ui.Ok : Ui.Warn,
                Text = st.Ok ? L.T("lbl.licensedTo", st.License.CompanyName) : L.T("lbl.loginNotActivated") };
            body.Controls.Add(lic);
            body.Controls.Add(new Label { AutoSize = true, ForeColor = Color.DimGray, Text = L.T("lbl.versionN", AppState.Version) });

            Button options = Ui.Btn("btn.loginOptions", delegate { Options(); }, Keys.F10);
            bar.Controls.Add(options);
            if (OwnerMode.Active) bar.Controls.Add(Ui.Btn("btn.ownerOpenEdition", delegate { OwnerEdition(); }));
            bar.Controls.Add(Ui.Btn(L.Arabic ? "btn.english" : "btn.arabic", delegate
            {
                // Stores the other language only; the Retry loop in Program reads it back into
                // L.Arabic and rebuilds this form in that language.
                AppState.Language = L.Arabic ? "en" : "ar";
                DialogResult = DialogResult.Retry;
            }));
            Button exit = Ui.Btn("btn.exit");
            exit.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(exit);
            CancelButton = exit;
            // F10 is also handled on the form's own KeyDown, opening the same menu as the options
            // button.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F10) { e.Handled = true; Options(); } };
            // The first-run screen gets a taller dialog (520 instead of 380) for its column of
            // buttons.
            Ui.Dialog(this, Ui.Header(L.T(_companies.Count == 0 ? "lbl.firstRunTitle" : "lbl.loginTitle")), body, bar, new Size(620, _companies.Count == 0 ? 520 : 380));
        }

        void ShowCaps()
        {
            // Any failure reading the key state is ignored and leaves the label as it was.
            try { _caps.Visible = Control.IsKeyLocked(Keys.CapsLock); } catch { }
        }

        // The login as MainForm.ReopenCompany does it, plus the copy and owner checks at login.
        void Login()
        {
            // The selected option's value, a company file path; with nothing selected nothing
            // happens.
            string path = Ui.StrVal(_company);
            if (path == null) return;
            Ui.Busy(this, delegate
            {
                // Opened first because the copy check, the owner sync and the login all work on
                // this database.
                Db db = CompanyService.OpenCompany(path);
                // Only the failure path disposes the Db here, so a rejected login or failed check
                // releases the company file and the exception travels on unchanged; on success the
                // Db is left open.
                try
                {
                    // The archive-copy check runs only when the edition doesn't use Jet, and its
                    // result marks the Db as an archive copy.
                    if (!Edition.UseJet) db.ArchiveCopy = CompanyCopies.CheckAtLogin(db, path);
                    OwnerMode.SyncAtLogin(db);
                    // The user name is trimmed but the password is passed as typed, together with
                    // the company settings loaded from the same database.
                    Session s = new UserService(db).Login(_user.Text.Trim(), _password.Text, CompanyService.Load(db));
                    // Session and path are set before OK, since Program opens MainForm as soon as
                    // this dialog closes.
                    AppState.Session = s;
                    AppState.CompanyPath = path;
                    DialogResult = DialogResult.OK;
                }
                catch { db.Dispose(); throw; }
            });
        }

        void Options()
        {
            // The menu follows the form's right-to-left setting and opens at the mouse pointer.
            var m = new ContextMenuStrip { RightToLeft = RightToLeft };
            m.Items.Add(L.T("mnu.activation"), null, delegate { ActivateLicence(); });
            m.Items.Add(L.T("btn.newCompany"), null, delegate { NewCompany(); });
            m.Items.Add(L.T("frm.recovery"), null, delegate { Restore(); });
            m.Items.Add(L.T("btn.migrateOld"), null, delegate { Migrate(); });
            m.Items.Add(L.T("btn.linkMain"), null, delegate { LinkMain(); });
            m.Items.Add(L.T("mnu.systemInfo"), null, delegate
            {
                Ui.Info(L.T("msg.systemInfo", L.T("app.title"), AppState.Version, AppPaths.DataRoot, Environment.MachineName));
            });
            m.Show(this, PointToClient(Cursor.Position));
        }

        void ActivateLicence()
        {
            // On the first-run screen the list is empty, so this is null and the activation form
            // gets an empty name and legal id.
            CompanyFile c = _companies.FirstOrDefault(x => x.Path == Ui.StrVal(_company));
            string legal = null;
            // Opens the company briefly only to read its legal id; the using block closes it
            // again.
            if (c != null) Ui.Run(delegate { using (Db db = CompanyService.OpenCompany(c.Path)) legal = CompanyService.Load(db).LegalId; });
            using (var f = new ActivationForm(c == null ? "" : c.NameAr, legal ?? "")) f.ShowDialog(this);
            // Always Retry after the activation dialog, whatever its result, so the screen is
            // rebuilt with the current licence status.
            DialogResult = DialogResult.Retry;
        }

        void NewCompany()
        {
            // Only an OK with a created path moves on; the admin user name is prefilled and the
            // password left blank.
            using (var f = new NewCompanyForm())
                if (f.ShowDialog(this) == DialogResult.OK && f.CreatedPath != null) Again(f.CreatedPath, f.AdminUser, null);
        }

        void Restore()
        {
            using (var f = new RecoveryForm())
                if (f.ShowDialog(this) == DialogResult.OK) Again(f.RestoredPath, null, null);
        }

        void Migrate()
        {
            using (var ofd = new OpenFileDialog { Filter = "*.amdb;*.ambak|*.amdb;*.ambak" })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                MigrationService.Result r = null;
                // r stays null if the busy wrapper doesn't complete the run, and then nothing more
                // is shown.
                Ui.Busy(this, delegate { r = MigrationService.Run(ofd.FileName, AppPaths.CompaniesDir, AppPaths.LogsDir); });
                if (r == null) return;
                // The migration report is shown whether it succeeded or not; only success moves on
                // to the new company pointer.
                Ui.Info(string.Join(Environment.NewLine, r.Lines));
                if (r.Ok) Again(r.Pointer, null, null);
            }
        }

        void LinkMain()
        {
            using (var f = new LinkDeviceForm())
                if (f.ShowDialog(this) == DialogResult.OK && f.LinkedPath != null) Again(f.LinkedPath, null, null);
        }

        void Demo()
        {
            string path = null;
            Ui.Busy(this, delegate { path = DemoData.Create(AppPaths.CompaniesDir); });
            // Prefilled with admin and the demo password, so a single Login opens the demo
            // company.
            if (path != null) Again(path, "admin", DemoData.DemoPassword);
        }

        void OwnerEdition()
        {
            var m = new ContextMenuStrip { RightToLeft = RightToLeft };
            foreach (EditionInfo ed in Editions.All)
            {
                // Copied to a local so each menu item's handler opens its own edition.
                string id = ed.Id;
                m.Items.Add(ed.Name(L.Arabic), null, delegate
                {
                    string path = null, user = null, pwd = null;
                    // OwnerMode.Open returns the company path plus the user and password to
                    // prefill; a null path leaves the screen as it is.
                    Ui.Busy(this, delegate { path = OwnerMode.Open(id, out user, out pwd); });
                    if (path != null) Again(path, user, pwd);
                });
            }
            m.Show(this, PointToClient(Cursor.Position));
        }

        void Again(string path, string user, string password)
        {
            // Hands the values to the next LoginForm through the static fields, then closes this
            // one with Retry.
            _nextPath = path; _nextUser = user; _nextPassword = password;
            DialogResult = DialogResult.Retry;
        }
    }

    // ------------------------------------------------------------------
    //  استعادة البيانات بعد عطل الجهاز: نسخ مجلد النسخ الافتراضي، أو ملف نسخة آخر، كشركة جديدة.
    // ------------------------------------------------------------------
    public sealed class RecoveryForm : Form
    {
        /// <summary>
        /// Set only on a successful restore, just before the form closes with OK.
        /// </summary>
        public string RestoredPath;
        readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        /// <summary>
        /// Listed once; the list box rows are added in the same order, so SelectedIndex indexes
        /// this list directly.
        /// </summary>
        readonly List<BackupInfo> _backups = BackupService.List(AppPaths.DefaultBackupDir());

        public RecoveryForm()
        {
            Ui.Prepare(this, "frm.recovery");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            foreach (BackupInfo b in _backups)
                _list.Items.Add(b.Manifest.CompanyName + "  —  " + b.Manifest.CreatedAt + "  —  " + Path.GetFileName(b.Path));
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(Ui.Btn("btn.restoreSelected", delegate
            {
                // SelectedIndex is -1 when nothing is selected, so the button then does nothing.
                if (_list.SelectedIndex >= 0) RestoreFrom(_backups[_list.SelectedIndex].Path);
            }));
            bar.Controls.Add(Ui.Btn("btn.otherBackupFile", delegate
            {
                using (var ofd = new OpenFileDialog { Filter = "*.amsbak;*.ambak|*.amsbak;*.ambak" })
                    if (ofd.ShowDialog(this) == DialogResult.OK) RestoreFrom(ofd.FileName);
            }));
            Button cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(cancel);
            CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("frm.recovery")), _list, bar, new Size(640, 400));
        }

        void RestoreFrom(string file)
        {
            string p = null;
            // p stays null when the restore fails or doesn't complete, and the form then stays
            // open for another choice.
            Ui.Busy(this, delegate { p = BackupService.RestoreAsNew(file, AppPaths.CompaniesDir); });
            if (p == null) return;
            Ui.Info(L.T("msg.restoredAsNew", Path.GetFileName(p)));
            RestoredPath = p;
            DialogResult = DialogResult.OK;
        }
    }
}
