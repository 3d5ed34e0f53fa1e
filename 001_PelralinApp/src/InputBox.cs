/*
 * Shows a modal prompt with one text or numeric box and returns the trimmed entry, or null on
 * cancel. In test mode a scripted TestAnswer, when set, answers from the prompt text and no dialog
 * opens.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    public static class InputBox
    {
        /// <summary>Tests replace the dialog with a scripted answer.</summary>
        public static Func<string, string> TestAnswer;

        /// <summary>Ask for short text. Returns null when the user cancels.</summary>
        public static string Ask(IWin32Window owner, string titleKey, string prompt, string value, bool numeric)
        {
            if (Ui.TestMode && TestAnswer != null) return TestAnswer(prompt);
            using (var f = new Form())
            {
                Ui.Prepare(f, titleKey);
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                // Numeric input is capped at 6 characters and free text at 120.
                var t = numeric ? Ui.Num(160) : Ui.Txt(360);
                t.Text = value ?? "";
                t.MaxLength = numeric ? 6 : 120;
                var p = Ui.Form2();
                var lbl = new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0),
                    Margin = new Padding(3, 6, 3, 8), UseMnemonic = false };
                p.Controls.Add(lbl);
                p.SetColumnSpan(lbl, 2);
                // The blank label fills the first cell of the row, so the input box lands in the
                // second column under the full-width prompt.
                p.Controls.Add(new Label());
                p.Controls.Add(t);

                var bar = Ui.Bar(DockStyle.Bottom);
                // OK sets the result and closes itself, while Cancel closes through its
                // DialogResult property.
                var ok = Ui.Btn("btn.ok", (s, e) => { f.DialogResult = DialogResult.OK; f.Close(); });
                bar.Controls.Add(ok);
                var cancel = Ui.Btn("btn.cancel");
                cancel.DialogResult = DialogResult.Cancel;
                bar.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                Ui.Dialog(f, Ui.Header(L.T(titleKey)), p, bar, new Size(500, 170));
                // Focus moves to the box only once the form is shown.
                f.Shown += (s, e) => t.Select();
                return f.ShowDialog(owner) == DialogResult.OK ? t.Text.Trim() : null;
            }
        }
    }
}
