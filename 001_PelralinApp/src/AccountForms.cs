/*
 * Two modal dialogs that work on the signed-in user's password through AppState.Session. The first
 * changes the user's own password after checking that the two new entries match. The second blocks
 * the app until the session's user enters their password again or chooses to sign out. Both build
 * their layout with Ui helpers and pass the real check to UserService inside Ui.Run, acting only
 * when that call reports success.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>تغيير كلمة المرور.</summary>
    public sealed class ChangePasswordForm : Form
    {
        private readonly TextBox _old, _new, _new2;
        public ChangePasswordForm()
        {
            _old = Ui.Txt(200); _new = Ui.Txt(200); _new2 = Ui.Txt(200);
            Ui.Prepare(this, "frm.changePwd");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            foreach (TextBox t in new[] { _old, _new, _new2 }) t.UseSystemPasswordChar = true;
            Ui.Cue(_new, "hint.password");

            TableLayoutPanel g = Ui.Form2(1);
            Ui.Add(g, "lbl.oldPassword", _old);
            Ui.Add(g, "lbl.newPassword", _new);
            Ui.Add(g, "lbl.confirmPassword", _new2);

            FlowLayoutPanel b = Ui.Bar(DockStyle.Bottom);
            Button save = Ui.Btn("btn.save", delegate (object s, EventArgs e) {
                // Clear the earlier error mark first, so a corrected confirmation does not stay
                // flagged.
                Ui.MarkError(_new2, false);
                // A mismatch is caught here, before any service call; the confirm box is flagged
                // and focused, and the dialog stays open.
                if (_new.Text != _new2.Text)
                {
                    Ui.MarkError(_new2, true);
                    Ui.Error(L.T("msg.pwdMismatch")); _new2.Select(); return;
                }
                // Ui.Run's result decides the outcome: only when it returns true does the form
                // show the saved message and close with OK, otherwise it stays open for another
                // try.
                if (Ui.Run(delegate
                {
                    new UserService(AppState.Session.Db).ChangeOwnPassword(AppState.Session, _old.Text, _new.Text);
                }))
                { Ui.Info(L.T("msg.saved")); DialogResult = DialogResult.OK; Close(); }
            });
            Button cancel = Ui.Btn("btn.cancel", null);
            cancel.DialogResult = DialogResult.Cancel;
            b.Controls.Add(save); b.Controls.Add(cancel);
            AcceptButton = save; CancelButton = cancel;

            Ui.Dialog(this, Ui.Header(L.T("frm.changePwd")), g, b, new Size(460, 240));
            // Puts the cursor in the old password box once the form is shown.
            Shown += delegate { _old.Select(); };
        }
    }

    /// <summary>نافذة قفل الجلسة.</summary>
    public sealed class SessionLockForm : Form
    {
        private readonly TextBox _pwd;
        public bool Unlocked { get; private set; }
        public bool SignOut { get; private set; }

        /// <summary>
        /// Passes -1 as the idle time, which the hint text below treats as a manual lock.
        /// </summary>
        public SessionLockForm(string userName) : this(-1, userName) { }

        public SessionLockForm(int idleMinutes, string userName)
        {
            _pwd = Ui.Txt(220);
            Ui.Prepare(this, "frm.sessionLocked");
            StartPosition = FormStartPosition.CenterScreen;
            // Without a control box, the two buttons are the only visible way out of the dialog.
            ShowInTaskbar = false; ControlBox = false;
            _pwd.UseSystemPasswordChar = true;
            _pwd.Name = "lockPassword";

            // A negative idleMinutes picks the manual-lock text; otherwise, for example, 5 fills
            // the idle-lock text with 5 and the user name.
            Label hint = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(420), 0),
                Text = idleMinutes < 0 ? L.T("lbl.sessionLockedManual", userName) : L.T("lbl.sessionLockedHint", idleMinutes, userName),
                Margin = new Padding(3, 3, 3, 9) };
            TableLayoutPanel g = Ui.Form2(1);
            g.Controls.Add(hint); g.SetColumnSpan(hint, 2);
            Ui.Add(g, "lbl.password", _pwd);

            FlowLayoutPanel b = Ui.Bar(DockStyle.Bottom);
            Button unlock = Ui.Btn("btn.unlock", delegate {
                Session sl = AppState.Session;
                // Unlocking runs Login again with the session's stored user name and company plus
                // the typed password; on failure the text is selected so it can be retyped.
                if (Ui.Run(delegate { new UserService(sl.Db).Login(sl.User.UserName, _pwd.Text, sl.Company); }))
                { Unlocked = true; DialogResult = DialogResult.OK; }
                else { _pwd.SelectAll(); _pwd.Select(); }
            });
            // Sets SignOut before closing with Cancel, so a sign-out can be told apart from an
            // unlock.
            Button logout = Ui.Btn("mnu.logout", delegate { SignOut = true; DialogResult = DialogResult.Cancel; });
            b.Controls.Add(unlock); b.Controls.Add(logout);
            // No CancelButton is set, so Escape does not dismiss the lock.
            AcceptButton = unlock;

            Ui.Dialog(this, Ui.Header(L.T("frm.sessionLocked")), g, b, new Size(600, 250));
            Shown += delegate { _pwd.Select(); };
        }
    }
}
