using System;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public static class BarcodeDialog
    {
        /// <summary>
        /// Shows a modal dialog prefilled with value and returns the trimmed entry, or null when
        /// the user cancels or leaves the box blank.
        /// </summary>
        public static string Ask(IWin32Window owner, string label, string value)
        {
            using (var f = new Form())
            {
                Ui.Prepare(f, "btn.assignBarcode");
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                var tb = Ui.Txt(260);
                tb.Text = value;
                // Keeps the barcode text left-to-right even when the surrounding layout is
                // right-to-left.
                tb.RightToLeft = RightToLeft.No;
                tb.MaxLength = 48;
                var layout = Ui.Form2(1);
                var lbl = new Label { Text = label, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(3, 6, 3, 8), UseMnemonic = false };
                layout.Controls.Add(lbl);
                layout.SetColumnSpan(lbl, 2);
                Ui.Add(layout, "lbl.barcode2", tb);
                Button s = Ui.Btn("btn.suggestBarcode", delegate {
                    // Replaces whatever is typed with the suggestion built from the current
                    // session's database.
                    Ui.Run(() => { tb.Text = BarcodeRules.SuggestInternalEan13(AppState.Session.Db); });
                }, Keys.None);
                // Empty label fills one cell so the suggest button lands in the next column.
                layout.Controls.Add(new Label());
                layout.Controls.Add(s);
                var bar = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok", (s2, e2) => { f.DialogResult = DialogResult.OK; f.Close(); }, Keys.None);
                bar.Controls.Add(ok);
                // No click handler is needed, because the button's Cancel result closes the modal
                // form by itself.
                var c = Ui.Btn("btn.cancel", null, Keys.None);
                c.DialogResult = DialogResult.Cancel;
                bar.Controls.Add(c);
                f.AcceptButton = ok;
                f.CancelButton = c;
                Ui.Dialog(f, Ui.Header(L.T("btn.assignBarcode")), layout, bar, new Size(500, 200));
                f.Shown += (s2, e2) => tb.Select();
                // For example, OK with "  123 " returns "123", while OK with "   " returns null.
                return f.ShowDialog(owner) == DialogResult.OK && !string.IsNullOrWhiteSpace(tb.Text) ? tb.Text.Trim() : null;
            }
        }
    }
}
