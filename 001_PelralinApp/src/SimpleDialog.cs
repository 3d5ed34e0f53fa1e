/*
 * Shows a modal form that pairs each label key with an input control. It returns true only when
 * the user confirms with OK or Enter. In test mode the TestAnswer hook answers instead, keyed by
 * the title key.
 */
using System;
using System.Windows.Forms;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    /// A small modal question with labelled inputs, OK/Back, Enter = OK.
    public static class SimpleDialog
    {
        /// <summary>
        /// Consulted only when Ui.TestMode is on. It receives the title key, and its result is
        /// returned without building any form.
        /// </summary>
        public static Func<string, bool> TestAnswer;

        public static bool Show(IWin32Window owner, string titleKey, string[] labels, Control[] controls)
        {
            if (Ui.TestMode && TestAnswer != null)
            {
                return TestAnswer(titleKey);
            }
            using (var form = new Form())
            {
                Ui.Prepare(form, titleKey);
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowInTaskbar = false;
                var layout = Ui.Form2();
                // The loop runs over labels.Length, so controls needs at least as many entries.
                // Each label is paired with the control at the same index.
                for (int i = 0; i < labels.Length; i++)
                {
                    Ui.Add(layout, labels[i], controls[i]);
                }
                var bar = Ui.Bar(DockStyle.Bottom);
                var ok = Ui.Btn("btn.ok");
                ok.DialogResult = DialogResult.OK;
                var cancel = Ui.Btn("btn.back");
                cancel.DialogResult = DialogResult.Cancel;
                bar.Controls.Add(ok);
                bar.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Height grows by 36 per input, so two labels give 120 + 72 = 192.
                Ui.Dialog(form, Ui.Header(L.T(titleKey)), layout, bar, new System.Drawing.Size(560, 120 + 36 * labels.Length));
                return form.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
