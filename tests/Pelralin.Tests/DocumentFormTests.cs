/*
 * Opens the sales-invoice form (type "SI", id 0) on a fresh company in UI test mode. It drives the
 * form as a user would: it picks a customer, types a code, a quantity and a price into the entry
 * grid, and then clicks the save-draft and post buttons. After each click it reloads the document
 * through DocumentService using the form's DocId and checks the stored totals, VAT and stock. It
 * also checks that no message beginning with ERROR was recorded. AppState.Session is set before
 * the form is built, and CloseCompany in the finally block clears it even when an assertion fails.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.App;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Xunit;

namespace Pelralin.Tests
{
    [Collection("Company")]
    public class DocumentFormTests
    {

        /// <summary>Types into a cell as the user does: edit, text, leave (a row added first, as the lookup does).</summary>
        static void Type(DataGridView g, int row, string col, string text)
        {
            // Only the grid's placeholder new row is replaced. Typing into a row that already
            // exists does not add a second row.
            if (g.Rows[row].IsNewRow) g.Rows.Add();
            g.CurrentCell = g.Rows[row].Cells[col];
            g.BeginEdit(true);
            // Setting the editing control's text and then calling EndEdit commits the value
            // through the grid's normal edit path, not by writing to the cell value directly.
            g.EditingControl.Text = text;
            g.EndEdit();
            // Processes pending window messages before the caller types into the next cell or
            // clicks a button.
            Application.DoEvents();
        }

        [Fact]
        public void Sales_invoice_typed_into_the_form_saves_and_posts_through_its_buttons()
        {
            // Test mode is set before anything else so that the form's messages go to Ui.Messages,
            // which the final assertion checks.
            Ui.TestMode = true;
            Session s = AppState.Session = TestEnv.NewCompany();
            try
            {
                // Stocked posts a purchase of 10 units of a new item, so the sale below has stock
                // to draw from.
                int item = DocumentTests.Stocked(s, 10, 4m), cust = DocumentTests.Party(s, "C");
                int wh = new MasterService(s).Warehouses()[0].Id;
                Ui.Messages.Clear();
                using (var f = new DocumentForm("SI", 0) { Size = new Size(1280, 900) })
                {
                    f.Show();
                    Application.DoEvents();
                    // Sets the picker's selected id directly instead of searching for the
                    // customer.
                    TestEnv.All(f).OfType<PartyPicker>().Single().SelectedId = cust;
                    // A new customer with no documents shows a balance of zero on the debit side.
                    Assert.Contains(TestEnv.All(f).OfType<Label>(), l => l.Text == L.T("lbl.balance") + ": " + Money.F(0) + " " + L.T("lbl.dr"));
                    DataGridView g = TestEnv.All(f).OfType<EntryGrid>().Single();
                    Type(g, 0, "code", new ItemService(s).Get(item).Code);
                    Type(g, 0, "qty", "2");
                    Type(g, 0, "price", "11.50");
                    // Buttons are found by their Name, not by their caption text.
                    TestEnv.All(f).OfType<Button>().Single(b => b.Name == "btn.saveDraftF9").PerformClick();
                    Document d = new DocumentService(s).Get(f.DocId);
                    Assert.True(d.IsDraft);
                    Assert.Equal(cust, d.PartyId);
                    Assert.Equal(new[] { 2m }, d.Lines.Select(l => l.Qty));
                    // 2 × 11.50 = 23.00, stored as the draft's total.
                    Assert.Equal(23m, d.Total);

                    TestEnv.All(f).OfType<Button>().Single(b => b.Name == "btn.postF10").PerformClick();
                    d = new DocumentService(s).Get(f.DocId);
                    Assert.Equal("P", d.Status);
                    // The typed price includes VAT: 23 / 1.15 = 20 net, so the VAT is 3.
                    Assert.Equal(3m, d.VatTotal);
                    // 10 units purchased by Stocked, less the 2 sold here.
                    Assert.Equal(8m, new InventoryService(s).OnHand(item, wh));
                    Assert.False(g.AllowUserToAddRows);   // a posted document is shown locked
                }
                // This check runs after the form has been disposed, so it also covers messages
                // raised while the form was closing.
                Assert.DoesNotContain(Ui.Messages, m => m.StartsWith("ERROR"));
            }
            finally { AppState.CloseCompany(); }
        }
    }
}
