/*
 * Drives the WinForms start-up flow with Ui.TestMode on. It covers switching language on the login
 * window, a wrong and then a right password, logout from the main menu, a restore over the open
 * company from the backup window, and a refused company creation without a licence. Messages the
 * app shows are read back from Ui.Messages, with ERROR: or INFO: at the front. Menu items are
 * found by their Tag key, so clicks do not depend on the display language.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    [Collection("Company")]
    public class StartTests
    {

        /// <summary>
        /// Searches the menu tree depth-first for the item whose Tag equals key, and returns the
        /// first match or null. OfType skips separators and other non-menu items.
        /// </summary>
        static ToolStripMenuItem Menu(ToolStripItemCollection items, string key)
        {
            foreach (ToolStripMenuItem mi in items.OfType<ToolStripMenuItem>())
            {
                if ((mi.Tag as string) == key) return mi;
                ToolStripMenuItem sub = Menu(mi.DropDownItems, key);
                if (sub != null) return sub;
            }
            return null;
        }

        [Fact]
        public void Login_opens_the_main_window_as_admin_and_logout_returns_to_the_login()
        {
            Ui.TestMode = true;
            Session s = TestEnv.NewCompany();
            // After this point the company is opened again only through the login form, using this
            // path.
            string path = s.Db.FilePath;
            s.Db.Dispose();
            string lang = AppState.Language;
            Pelralin.Core.Localization.L.Arabic = lang != "en";   // as Main sets it
            using (var login = new LoginForm())
            {
                login.Show();
                // Either language button closes the form with Retry and flips AppState.Language.
                // The language is set back before the real login.
                TestEnv.All(login).OfType<Button>().First(b => b.Name == "btn.english" || b.Name == "btn.arabic").PerformClick();
                Assert.Equal(DialogResult.Retry, login.DialogResult);   // the login opens again in the other language
                Assert.NotEqual(lang, AppState.Language);
                AppState.Language = lang;
            }
            Pelralin.Core.Localization.L.Arabic = false;   // the tests read the English texts
            using (var login = new LoginForm())
            {
                login.Show();
                // Selects the new company by its file path in the first combo box.
                Ui.Select(TestEnv.All(login).OfType<ComboBox>().First(), path);
                TextBox pwd = TestEnv.All(login).OfType<TextBox>().First(t => t.UseSystemPasswordChar);
                Button go = TestEnv.All(login).OfType<Button>().First(b => b.Name == "btn.login");
                pwd.Text = "wrong-pass";
                go.PerformClick();
                // A wrong password leaves no session and records an ERROR message.
                Assert.Null(AppState.Session);
                Assert.Contains(Ui.Messages, m => m.StartsWith("ERROR:"));
                pwd.Text = "secret123";
                go.PerformClick();
                Assert.Equal(DialogResult.OK, login.DialogResult);
            }
            Assert.True(AppState.Session.IsAdmin);
            var main = new MainForm();
            main.Show();
            // Lets the shown form process its pending messages before the menu click.
            Application.DoEvents();
            Menu(main.MainMenuStrip.Items, "mnu.logout").PerformClick();
            Assert.True(main.LogoutRequested);
            // The form only flags the logout, and CloseCompany is what clears the session.
            AppState.CloseCompany();
            Assert.Null(AppState.Session);
        }

        [Fact]
        public void Restore_over_the_open_company_from_the_backup_window_logs_out_with_its_own_message_only()
        {
            bool testMode = Ui.TestMode;
            Ui.TestMode = true;
            Session s = TestEnv.NewCompany();
            // Backups go to a folder for this company, stored as its backup.dir setting.
            string dir = Path.Combine(TestEnv.Root, "backups-" + s.Company.Code);
            CompanyService.SetSetting(s.Db, "backup.dir", dir);
            DocumentTests.Stocked(s, 10, 1m);
            // The backup is taken between the two stockings, so the restore must bring the company
            // back to this point.
            SqlBackup.Create(s.Db, dir, "admin", "1.0");
            DocumentTests.Stocked(s, 5, 1m);
            AppState.Session = s;
            AppState.CompanyPath = s.Db.FilePath;
            try
            {
                var main = new MainForm();
                main.Show();
                Application.DoEvents();
                Menu(main.MainMenuStrip.Items, "mnu.backup").PerformClick();
                BackupForm f = main.MdiChildren.OfType<BackupForm>().Single();
                DataGridView grid = TestEnv.All(f).OfType<DataGridView>().Single();
                // Selects the first backup row for the restore.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                // The messages are cleared so that Last() is the restore's own message.
                Ui.Messages.Clear();
                TestEnv.All(f).OfType<Button>().First(b => b.Name == "btn.restoreReplace").PerformClick();
                Assert.True(main.LogoutRequested);
                // The message names the one safety copy found under the backup folder's safety
                // subfolder.
                Assert.Equal("INFO: " + L.T("msg.restoredReplace", Directory.GetFiles(Path.Combine(dir, "safety")).Single()), Ui.Messages.Last());
                // Opens the replaced file again. A count of one document shows the stocking made
                // after the backup is gone.
                using (Db db = CompanyService.OpenCompany(AppState.CompanyPath)) Assert.Equal(1, db.ScalarInt("SELECT COUNT(*) FROM Documents"));
            }
            finally { AppState.CloseCompany(); Ui.TestMode = testMode; }
        }

        [Fact]
        public void Unlicensed_new_company_is_refused_with_the_licence_message()
        {
            string root = TestEnv.Root;
            // Switches the test environment to having no licence before AdminOps is asked to
            // create a company.
            TestEnv.Unlicensed();
            var req = new NewCompanyRequest { Code = "NL1", NameAr = "شركة غير مرخصة", AdminUser = "admin", AdminPassword = "secret123" };
            // The create request is sent to AdminOps as a JSON string in the "request" entry, next
            // to the companies folder.
            var ex = Assert.Throws<LicenseRequiredException>(() => AdminOps.Run("create-company", new Dictionary<string, string> {
                { "dir", AppPaths.CompaniesDir }, { "request", new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(req) } }));
            // The exception carries the same text as the licence gate's current status.
            Assert.Equal(LicenseGate.Status.Message, ex.Message);
        }
    }
}
