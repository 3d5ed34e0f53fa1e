/*
 * Drives the application's Windows Forms screens against a fresh company in test mode. Each test
 * opens a session through Open, shows a window, presses its buttons by name and fills its private
 * fields by reflection, then checks the database and the collected Ui.Messages. Modal dialogs are
 * answered by When, which must be armed before the click that opens them, because PerformClick
 * blocks inside the dialog's own message loop. Every test closes the company in a finally block,
 * so a failure does not leave AppState holding a session for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    [Collection("Company")]
    public class FormsTests
    {
        [Fact]
        public void Every_window_that_MainForm_opens_shows_on_a_session()
        {
            Open();
            var failures = new List<string>();
            try
            {
                var windows = new List<Func<Form>>();
                // Each foreach iteration has its own type variable, so every lambda builds a
                // DocumentForm of a different type when it runs later.
                foreach (string type in new[] { "SI", "PI", "SR", "RV", "JV", "TR" })
                    windows.Add(() => new DocumentForm(type, 0));
                windows.Add(() => new DocumentListForm("SI"));
                windows.Add(() => new PartyCardForm("C", 0));
                windows.Add(() => new ReportForm(ReportDefs.Journal));
                // Adds every concrete form in the application assembly that has a parameterless
                // constructor; windows that need arguments are added explicitly above.
                foreach (Type t in typeof(MainForm).Assembly.GetTypes()
                    .Where(x => typeof(Form).IsAssignableFrom(x) && !x.IsAbstract && x.GetConstructor(Type.EmptyTypes) != null
                        && !x.Namespace.Contains("EditionUi")))   // the edition screens need their edition (EditionTests)
                    windows.Add(() => (Form)Activator.CreateInstance(t));
                foreach (Func<Form> make in windows)
                {
                    // Closing the main window backs up and closes the company, as on exit: log in again.
                    if (AppState.Session == null)
                    {
                        var db = CompanyService.OpenCompany(AppState.CompanyPath);
                        AppState.Session = new UserService(db).Login("admin", "secret123", CompanyService.Load(db));
                    }
                    try
                    {
                        using (Form f = make())
                        {
                            f.Show();
                            Application.DoEvents();
                            f.Close();
                        }
                    }
                    catch (Exception ex) { failures.Add((ex.InnerException ?? ex).ToString()); }
                }
            }
            finally { AppState.CloseCompany(); }
            Assert.True(failures.Count == 0, string.Join("\n\n", failures));
        }

        /// <summary>
        /// Finds a button anywhere in the control tree by its Name; First throws if none matches.
        /// </summary>
        static Button Btn(Control c, string key) { return TestEnv.All(c).OfType<Button>().First(b => b.Name == key); }
        /// <summary>
        /// Reads a private instance field declared on the object's runtime type; a wrong name makes
        /// GetField return null, and GetValue then throws.
        /// </summary>
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        /// <summary>Answers the next dialog of type T once its own message loop shows it.</summary>
        static void When<T>(Action<T> answer) where T : Form
        {
            // Polls every 50 ms; the tick runs inside the dialog's modal loop, so it can act while
            // the click that opened the dialog is still blocked.
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible);
                if (f == null) return;
                // Disposing first stops further ticks, so the answer is given only once even if
                // the dialog stays open.
                t.Dispose();
                answer(f);
            };
            t.Start();
        }

        static Session Open()
        {
            Ui.TestMode = true;
            // Clearing the collected messages lets later Assert.Empty(Ui.Messages) checks see only
            // this test's output.
            Ui.Messages.Clear();
            AppState.Session = TestEnv.NewCompany();
            // The path is kept so the first test can reopen the company after a window closes it.
            AppState.CompanyPath = AppState.Session.Db.FilePath;
            return AppState.Session;
        }

        [Fact]
        public void Bank_reconciliation_starts_the_first_statement_matches_a_line_and_closes_it()
        {
            Session s = Open();
            try
            {
                int bank = new MasterService(s).CashBanks().First(c => c.Kind == "B").Id;
                DocumentService d = new DocumentService(s);
                Document rv = d.NewDraft("RV");
                rv.CashBankId = bank;
                // A posted receipt of 500 into the first bank account gives the statement one
                // ledger entry to match.
                rv.Lines.Add(new DocLine { PartyId = new PartyService(s).Save(new Party { Kind = "C", NameAr = "عميل البنك" }), Credit = 500 });
                d.SaveAndPost(rv);
                using (BankReconForm f = new BankReconForm())
                {
                    f.Show();
                    Application.DoEvents();
                    Assert.True(Btn(f, "btn.stmtNew").Enabled);
                    // The statement's closing balance of 500 equals both the one +500 line added
                    // next and the 500 receipt.
                    When<StatementDialog>(x => { Field<TextBox>(x, "_closing").Text = "500"; Btn(x, "btn.ok").PerformClick(); });
                    Btn(f, "btn.stmtNew").PerformClick();
                    bool titled = false;
                    When<StatementLineDialog>(x => { titled = TestEnv.All(x).OfType<Label>().Any(l => l.Text == L.T("frm.stmtLine")); Ui.Select(Field<ComboBox>(x, "_dir"), "+"); Field<TextBox>(x, "_amt").Text = "500"; Btn(x, "btn.ok").PerformClick(); });
                    Btn(f, "btn.stmtAddLine").PerformClick();
                    // Selecting the first row of both grids pairs the statement line with the
                    // receipt's entry for btn.match.
                    Field<DataGridView>(f, "_lines").Rows[0].Selected = true;
                    Field<DataGridView>(f, "_entries").Rows[0].Selected = true;
                    Btn(f, "btn.match").PerformClick();
                    Btn(f, "btn.stmtClose").PerformClick();
                    Assert.True(titled);
                }
                Assert.Empty(Ui.Messages);
                Assert.False(new BankReconService(s).Statements(bank).Single().IsOpen);
            }
            finally { AppState.CloseCompany(); }
        }

        [Fact]
        public void Fixed_assets_save_list_depreciate_and_one_is_disposed_from_their_window()
        {
            Session s = Open();
            try
            {
                using (FixedAssetsForm f = new FixedAssetsForm())
                {
                    f.Show();
                    Application.DoEvents();
                    // Each entry holds name, cost, salvage and life; the accumulated depreciation
                    // checked below is one period of (cost − salvage) / life: (60000 − 6000) / 60
                    // = 900 and (4800 − 0) / 48 = 100.
                    foreach (string[] a in new[] { new[] { "شاحنة", "60000", "6000", "60" }, new[] { "حاسب", "4800", "0", "48" } })
                    {
                        Btn(f, "btn.new").PerformClick();
                        Field<TextBox>(f, "_nameAr").Text = a[0]; Field<TextBox>(f, "_cost").Text = a[1];
                        Field<TextBox>(f, "_salvage").Text = a[2]; Field<TextBox>(f, "_life").Text = a[3];
                        Field<ComboBox>(f, "_assetAcc").SelectedIndex = 0; Field<ComboBox>(f, "_accumAcc").SelectedIndex = 1;
                        Field<ComboBox>(f, "_expAcc").SelectedIndex = 0;
                        Btn(f, "btn.saveF9").PerformClick();
                    }
                    TestEnv.All(f).OfType<TabControl>().Single().SelectedIndex = 1;
                    Btn(f, "btn.depreciate").PerformClick();
                    DataGridView g = Field<DataGridView>(f, "_grid");
                    Assert.Equal(new[] { 60000m, 4800m }, g.Rows.Cast<DataGridViewRow>().Select(r => (decimal)r.Cells["cost"].Value));
                    Assert.Equal(new[] { 900m, 100m }, g.Rows.Cast<DataGridViewRow>().Select(r => (decimal)r.Cells["acc"].Value));
                    // Making the second row current picks the 4800 asset for disposal, and its
                    // result account is set to the same account as its expense account.
                    g.CurrentCell = g.Rows[1].Cells[0];
                    Ui.Select(Field<ComboBox>(f, "_resultAcc"), Ui.IntVal(Field<ComboBox>(f, "_expAcc")));
                    Btn(f, "btn.dispose").PerformClick();
                }
                Assert.Empty(Ui.Messages);
                // In List order, only the second asset has a disposal date.
                Assert.Equal(new[] { false, true }, new FixedAssetService(s).List().Select(a => a.DisposedOn.HasValue));
            }
            finally { AppState.CloseCompany(); }
        }

        [Fact]
        public void Items_window_selects_an_item_by_code_and_closes_leaving_the_main_window()
        {
            Session s = Open();
            int piece = new MasterService(s).Units().First().Id;
            // Creates three items with codes A1, B2 and C3 in the first unit, keyed by code so the
            // test can select B2 by its saved id.
            Dictionary<string, int> ids = new[] { "A1", "B2", "C3" }.ToDictionary(code => code, code => new ItemService(s).Save(new Item { Code = code, NameAr = "صنف " + code,
                BaseUnitId = piece, ItemType = "S", VatRate = 15, SalePrice = 5, Units = { new ItemUnit { UnitId = piece, Factor = 1, IsBase = true, SalePrice = 5 } } }));
            MainForm main = new MainForm { Size = new System.Drawing.Size(1280, 900) };
            try
            {
                main.Show();
                Application.DoEvents();
                // MainForm.Open takes a key and a factory and returns the window it shows, cast
                // back to ItemsForm.
                ItemsForm f = (ItemsForm)main.Open("items", () => new ItemsForm());
                f.SelectItem(ids["B2"]);
                Assert.Equal("B2", Field<TextBox>(f, "_code").Text);
                f.Close();
                Application.DoEvents();
                // Closing the child disposes it, while the main window stays visible.
                Assert.True(f.IsDisposed);
                Assert.True(main.Visible);
                Assert.Empty(Ui.Messages);
            }
            finally { main.LogoutRequested = true; main.Close(); AppState.CloseCompany(); }
        }

        [Fact]
        public void Users_role_select_all_none_and_a_row_toggle_set_its_applicable_ticks()
        {
            Session s = Open();
            try
            {
                List<PermMatrix.Row> rows = PermMatrix.Rows();
                using (UsersForm f = new UsersForm())
                {
                    f.Show();
                    Application.DoEvents();
                    // A new non-admin role named كاشير is added, then located in the list by its
                    // Arabic name to read its id.
                    Field<TextBox>(f, "_roleName").Text = "كاشير";
                    Field<CheckBox>(f, "_isAdmin").Checked = false;
                    Btn(f, "btn.addRole").PerformClick();
                    ListBox roles = Field<ListBox>(f, "_roles");
                    roles.SelectedItem = roles.Items.Cast<Ui.Opt>().First(o => ((SimpleEntity)o.Value).NameAr == "كاشير");
                    int role = ((SimpleEntity)((Ui.Opt)roles.SelectedItem).Value).Id;
                    Btn(f, "btn.selectAll").PerformClick();
                    // Select all ticks every non-null permission code in every matrix row, plus
                    // one tick per policy.
                    Assert.Equal(rows.Sum(r => r.Codes.Count(c => c != null)) + Perm.Policies.Length, f.Selected().Count);
                    Btn(f, "btn.selectNone").PerformClick();
                    Assert.Empty(f.Selected());
                    // A row with a null code is chosen so the toggle shows that it ticks only the
                    // row's applicable codes; FindIndex returns -1 if no row has one, and rows[i]
                    // then throws.
                    int i = rows.FindIndex(r => r.Codes.Contains(null));
                    f.ToggleRow(i);
                    Btn(f, "btn.savePermissions").PerformClick();
                    Assert.Equal(rows[i].Codes.Where(c => c != null).OrderBy(c => c), new UserService(s.Db).PermissionsOf(role).OrderBy(c => c));
                }
                // The save is the only message: one INFO line with the localised saved text.
                Assert.Equal(new[] { "INFO: " + Pelralin.Core.Localization.L.T("msg.saved") }, Ui.Messages);
            }
            finally { AppState.CloseCompany(); }
        }
    }
}
