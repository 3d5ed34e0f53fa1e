/*
 * Shows a dialog that loads per-user workstation preferences into three printer lists, a
 * home-screen list and an update checkbox, then writes them back when the user saves. The
 * constructor builds the home-screen options from workspaces allowed by the company's activity
 * flags. It fills each printer list from the printers installed on this machine, plus an empty "no
 * printer" entry. Save stores each choice under a fixed key through WorkstationPrefs and sets the
 * update-at-start flag. The static PrinterFor reads a stored printer name back and returns it only
 * if that printer is installed here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>"This computer / user profile" — per-user workstation preferences: home screen,
    /// document, receipt and label printers, and automatic updates at start.</summary>
    public sealed class WorkstationForm : Form
    {
        /// <summary>
        /// Every preference read and write goes through the current application session's database
        /// and user id.
        /// </summary>
        Session S { get { return AppState.Session; } }
        readonly ComboBox _home = Ui.Combo(330);
        readonly ComboBox _printer = Ui.Combo(330);
        readonly ComboBox _docPrinter = Ui.Combo(330);
        readonly ComboBox _labelPrinter = Ui.Combo(330);
        /// <summary>
        /// Touch mode is shown disabled and is never read or saved.
        /// </summary>
        readonly CheckBox _touch = new CheckBox { Text = L.T("lbl.touchMode") + "  —  " + L.T("lbl.plannedTag"), AutoSize = true, Enabled = false, Margin = new Padding(3, 6, 3, 3) };
        readonly CheckBox _autoUpdate = new CheckBox { Name = "autoUpdate", Text = L.T("set.autoUpdateAtStart"), AutoSize = true, Margin = new Padding(3, 6, 3, 3) };

        public WorkstationForm()
        {
            Ui.Prepare(this, "frm.workstation");
            _home.Name = "home"; _printer.Name = "receiptPrinter"; _docPrinter.Name = "docPrinter"; _labelPrinter.Name = "labelPrinter";
            CompanyActivity act = ActivityService.Load(S.Db);
            // "home" is always offered; restaurant needs the touch-pos activity, laundry and
            // pharmacy need their own activity, and every other workspace needs sales.
            Ui.Fill(_home, Workspaces.All.Where(w => (w == "home" || (w == "restaurant" ? act.Has("touch-pos") : (w == "laundry" ? act.Has("laundry") : (w == "pharmacy" ? act.Has("pharmacy") : act.Has("sales")))))).Select(w => new Ui.Opt(w, Workspaces.Name(w, L.Arabic))), false);
            Ui.Select(_home, WorkstationPrefs.HomeFor(S));
            // The empty value sits at index 0, so a stored "" selects "no printer" and Save writes
            // "" back for it.
            List<Ui.Opt> pr = new List<Ui.Opt> { new Ui.Opt("", L.T("lbl.noPrinter")) };
            foreach (string p in PrinterSettings.InstalledPrinters) pr.Add(new Ui.Opt(p, p));
            Ui.Fill(_printer, pr, false);
            Ui.Select(_printer, WorkstationPrefs.Get(S.Db, S.User.Id, "receiptPrinter", ""));
            // If nothing ended up selected, such as when the saved printer is not installed on
            // this machine, this falls back to "no printer".
            if (_printer.SelectedIndex < 0) _printer.SelectedIndex = 0;
            // ToList gives each combo its own list, so the three combos do not share one list
            // object.
            Ui.Fill(_docPrinter, pr.ToList(), false);
            Ui.Select(_docPrinter, WorkstationPrefs.Get(S.Db, S.User.Id, "docPrinter", ""));
            if (_docPrinter.SelectedIndex < 0) _docPrinter.SelectedIndex = 0;
            Ui.Fill(_labelPrinter, pr.ToList(), false);
            Ui.Select(_labelPrinter, WorkstationPrefs.Get(S.Db, S.User.Id, "labelPrinter", ""));
            if (_labelPrinter.SelectedIndex < 0) _labelPrinter.SelectedIndex = 0;

            TableLayoutPanel grid = Ui.Form2(1);
            // The computer's name + who's signed in.
            grid.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false, ForeColor = Color.DimGray,
                Text = L.T("lbl.workstationHelp") + Environment.NewLine + Environment.MachineName + "  ·  " + S.User.UserName,
                Margin = new Padding(3, 3, 3, 8) }); grid.SetColumnSpan(grid.Controls[0], 2);
            Ui.Add(grid, "lbl.homeScreen", _home); Ui.Add(grid, "lbl.docPrinter", _docPrinter); Ui.Add(grid, "lbl.receiptPrinter", _printer); Ui.Add(grid, "lbl.labelPrinter", _labelPrinter);
            // The empty label takes the label column, so the checkbox lines up under the printer
            // combos.
            grid.Controls.Add(new Label()); grid.Controls.Add(_touch);
            // On a sub-device the checkbox is hidden, but Save still writes its checked state.
            _autoUpdate.Checked = UpdateAgent.AutoAtStart; _autoUpdate.Visible = !Pelralin.Core.Updates.UpdateClient.SubDevice;
            grid.Controls.Add(new Label()); grid.Controls.Add(_autoUpdate);
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button save = Ui.Btn("btn.save", (s, e) => Ui.Run(Save), Keys.None);
            save.Font = Ui.BoldFont;
            Button close = Ui.Btn("btn.close", null, Keys.None);
            // With DialogResult set to Cancel and the form's CancelButton pointing here, both the
            // button and Escape close the dialog as cancelled.
            close.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(save);
            bar.Controls.Add(close);
            CancelButton = close;
            Ui.Dialog(this, Ui.Header(L.T("frm.workstation")), grid, bar, new Size(560, 380));
        }

        void Save()
        {
            // A null selection stores "home" for the home screen and "" for each printer.
            WorkstationPrefs.Set(S, "home", Ui.StrVal(_home) ?? "home");
            WorkstationPrefs.Set(S, "receiptPrinter", Ui.StrVal(_printer) ?? "");
            WorkstationPrefs.Set(S, "docPrinter", Ui.StrVal(_docPrinter) ?? "");
            WorkstationPrefs.Set(S, "labelPrinter", Ui.StrVal(_labelPrinter) ?? "");
            UpdateAgent.AutoAtStart = _autoUpdate.Checked;
            // OK is set before closing so the caller can tell a save from a cancel.
            Ui.Info(L.T("msg.workstationSaved")); DialogResult = DialogResult.OK; Close();
        }

        /// <summary>The receipt printer this machine should use (or null). Falls back to null if it isn't installed here.</summary>
        public static string ReceiptPrinterFor(Session s) { return PrinterFor(s, "receiptPrinter"); }

        /// <summary>The printer this machine should use for a given kind ("receiptPrinter"/"docPrinter"), or null.</summary>
        public static string PrinterFor(Session s, string kind)
        {
            string p = WorkstationPrefs.Get(s.Db, s.User.Id, kind, "");
            // A missing or empty preference means no printer is configured.
            if (string.IsNullOrEmpty(p)) return null;
            // The match is an exact, case-sensitive string comparison. A name saved on another
            // computer but absent here falls through, and the method returns null.
            foreach (string x in PrinterSettings.InstalledPrinters) if (x == p) return p;
            return null;
        }
    }
}
