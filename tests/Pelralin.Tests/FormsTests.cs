using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App;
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
            Ui.TestMode = true;
            AppState.Session = TestEnv.NewCompany();
            AppState.CompanyPath = AppState.Session.Db.FilePath;
            var failures = new List<string>();
            try
            {
                var windows = new List<Func<Form>>();
                foreach (string type in new[] { "SI", "PI", "SR", "RV", "JV", "TR" })
                    windows.Add(() => new DocumentForm(type, 0));
                windows.Add(() => new DocumentListForm("SI"));
                windows.Add(() => new PartyCardForm("C", 0));
                windows.Add(() => new ReportForm(ReportDefs.Journal));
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
    }
}
