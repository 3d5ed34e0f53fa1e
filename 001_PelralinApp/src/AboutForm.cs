/*
 * Builds a modal information dialog that shows the version, the licence state, support contacts
 * and the companies data folder as caption and value label pairs under a logo band. The
 * constructor assembles the header, the layout and the button bar, then hands all three to
 * Ui.Dialog at the end, so every control is added before that call. OpenWhatsApp and OpenWebsite
 * pass the published links to the shell's default handler. OpenWebsite is public and static, so
 * other forms can call it too.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Licensing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed class AboutForm : Form
    {
        // Published support contact
        public const string Phone = "+10005550100";
        public const string WhatsApp = "https://wa.me/10005550100";
        public const string Website = "https://erp-vendor.example";

        public AboutForm()
        {
            Ui.Prepare(this, "frm.about");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            // The title order follows the active language: the Arabic half leads when L.Arabic is
            // set, and otherwise the Latin half leads.
            var head = Ui.LogoBand(130, L.Arabic ? "المحور المحاسبي  ·  Mehwar ERP" : "Mehwar ERP  ·  المحور المحاسبي");

            var layout = Ui.Form2(1);
            layout.Controls.Add(Ui.Lbl("lbl.version", false));
            // The version is forced left-to-right so its digits and dots are not reordered inside
            // the right-to-left layout.
            layout.Controls.Add(new Label { Text = AppState.Version, AutoSize = true,
                Margin = new Padding(3, 7, 3, 3), RightToLeft = RightToLeft.No });

            // The role text maps "sub" to lbl.licenceRoleSub, "owner" to mnu.ownerMode and any
            // other role to lbl.licenceRoleMain. A status that is not Ok, or a null licence, shows
            // lbl.notActivated instead.
            var st = LicenseGate.Status;
            layout.Controls.Add(Ui.Lbl("lbl.licenceNo", false));
            layout.Controls.Add(new Label
            {
                Text = st.Ok && st.License != null
                    ? st.License.LicenseId + "  —  " + L.T(st.License.Role == "sub" ? "lbl.licenceRoleSub"
                        : st.License.Role == "owner" ? "mnu.ownerMode" : "lbl.licenceRoleMain")
                    : L.T("lbl.notActivated"),
                AutoSize = true, Margin = new Padding(3, 7, 3, 3)
            });

            layout.Controls.Add(Ui.Lbl("lbl.developer", false));
            layout.Controls.Add(new Label { Text = "المحور المحاسبي — Mehwar ERP", AutoSize = true,
                Margin = new Padding(3, 7, 3, 3), Font = Ui.BoldFont });

            // LTR strings (phone, link) must read left-to-right within the RTL form.
            var phoneLbl = new Label { Text = Phone, AutoSize = true, Margin = new Padding(3, 7, 3, 3),
                RightToLeft = RightToLeft.No, Font = Ui.BoldFont };
            layout.Controls.Add(Ui.Lbl("lbl.support", false));
            layout.Controls.Add(phoneLbl);

            var wa = new LinkLabel { Text = WhatsApp, AutoSize = true, Margin = new Padding(3, 7, 3, 3),
                RightToLeft = RightToLeft.No };
            wa.LinkClicked += (s, e) => OpenWhatsApp();
            layout.Controls.Add(Ui.Lbl("lbl.whatsapp", false));
            layout.Controls.Add(wa);

            var web = new LinkLabel { Text = "erp-vendor.example", AutoSize = true,
                Margin = new Padding(3, 7, 3, 3), RightToLeft = RightToLeft.No };
            web.LinkClicked += (s, e) => OpenWebsite();
            layout.Controls.Add(Ui.Lbl("lbl.website", false));
            layout.Controls.Add(web);

            layout.Controls.Add(Ui.Lbl("lbl.dataFolder", false));
            // The path is capped at 480 pixels wide so a long folder wraps instead of widening the
            // dialog.
            layout.Controls.Add(new Label { Text = AppPaths.CompaniesDir, AutoSize = true,
                Margin = new Padding(3, 7, 3, 3), RightToLeft = RightToLeft.No, MaximumSize = new Size(480, 0) });

            var bar = Ui.Bar();
            bar.Controls.Add(Ui.Btn("btn.copyPhone", (s, e) =>
            {
                Clipboard.SetText(Phone);
                Ui.Info(L.T("msg.copied", Phone));
            }));
            bar.Controls.Add(Ui.Btn("btn.whatsapp", (s, e) => OpenWhatsApp()));
            // Giving the close button DialogResult.Cancel and making it CancelButton lets both a
            // click and the Esc key dismiss the dialog without an extra handler.
            var close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(close);
            CancelButton = close;

            var notice = new Label { Text = L.T("msg.aboutNotice"), AutoSize = true,
                MaximumSize = new Size(580, 0), ForeColor = Color.DimGray, Margin = new Padding(10) };
            layout.Controls.Add(notice);
            // Spanning both columns lets the notice run under the captions and the values alike
            // instead of being squeezed into one cell.
            layout.SetColumnSpan(notice, 2);

            Ui.Dialog(this, head, layout, bar, new Size(620, 420));
        }

        private static void OpenWhatsApp()
        {
            // UseShellExecute must be true so the URL goes to the shell's default handler rather
            // than being started as an executable.
            Ui.Run(() => Process.Start(new ProcessStartInfo(WhatsApp) { UseShellExecute = true }));
        }

        public static void OpenWebsite()
        {
            // In test mode the link that would be opened is recorded in Ui.Messages and nothing is
            // launched.
            if (Ui.TestMode) { Ui.Messages.Add("OPEN: " + "https://erp-vendor.example"); return; }
            Ui.Run(() => Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }));
        }
    }
}
