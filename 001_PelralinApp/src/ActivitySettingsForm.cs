/*
 * Dialog for changing the current company's activity and modules: it loads the stored setting,
 * seeds an ActivityPanel with it, and lets the user apply a change only after previewing it.
 * ShowPreview asks ActivityService what would be enabled, disabled or blocked, and enables Apply
 * only when the preview allows it and the session holds settings.edit. Picking another profile
 * clears the preview and disables Apply again. ApplyChange commits through ActivityService, sets
 * Applied and closes with OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// The in-company change tool: pick an activity or tick module checkboxes → preview what would change
    /// → Apply. All the compatibility rules live in ActivityService.
    /// </summary>
    public sealed class ActivitySettingsForm : Form
    {
        private readonly ActivityPanel _panel;
        private readonly TextBox _preview;
        private readonly Button _apply;
        /// <summary>
        /// Set only after a successful apply, so the caller can tell whether anything was changed.
        /// </summary>
        public bool Applied;
        /// <summary>
        /// Read on each access, so every call uses the session in AppState at that moment.
        /// </summary>
        private Session S { get { return AppState.Session; } }

        public ActivitySettingsForm()
        {
            Ui.Prepare(this, "frm.activitySettings");
            var cur = ActivityService.Load(S.Db);
            _panel = new ActivityPanel(false);
            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(8) };
            root.Controls.Add(new Label { AutoSize = true, Font = Ui.BoldFont, UseMnemonic = false, Text = L.T("lbl.currentActivity", cur.Profile.Name(L.Arabic)), Margin = new Padding(3, 3, 3, 2) });
            if (cur.IsLegacy)
            {
                // Shown only when the stored setting has no activity profile, explaining why none
                // is selected.
                root.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(600), 0), UseMnemonic = false, ForeColor = Color.DimGray, Text = L.T("lbl.activityLegacyHint"), Margin = new Padding(3, 0, 3, 6) });
            }
            root.Controls.Add(_panel);
            _preview = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = Ui.Px(130), Width = Ui.Px(600), Margin = new Padding(3), BackColor = SystemColors.Window };
            root.Controls.Add(_preview);
            if (cur.IsLegacy)
            {
                // A legacy setting selects no profile, so the panel shows the stored modules with
                // the list disabled until a profile is picked.
                _panel.Select(null, cur.Enabled);
            }
            else
            {
                _panel.Select(cur.Profile.Id, cur.Enabled);
            }
            _panel.ProfileChanged += (s, e) =>
            {
                // Switching the picked profile resets the checkboxes to that profile's suggestion.
                var p = _panel.Profile;
                if (p != null)
                {
                    // Carries the company's current overrides onto the newly picked profile,
                    // replacing the panel's own default checks.
                    _panel.Select(p.Id, ActivityService.Effective(p, cur.Overrides));
                }
                // A preview made for the previous profile no longer applies, so the user must
                // preview again before Apply becomes available.
                _apply.Enabled = false;
                _preview.Text = "";
            };
            var bottom = Ui.Bar(DockStyle.Bottom);
            // Without settings.edit the user cannot even preview, so Apply can never become
            // enabled.
            var preV = S.Can("settings.edit");
            var pre = Ui.Btn("btn.previewChange", (s, e) => Ui.Run(ShowPreview));
            pre.Enabled = preV;
            _apply = Ui.Btn("btn.applyChange", (s, e) => Ui.Run(ApplyChange));
            _apply.Enabled = false;
            _apply.Font = Ui.BoldFont;
            var close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            bottom.Controls.Add(pre);
            bottom.Controls.Add(_apply);
            bottom.Controls.Add(close);
            CancelButton = close;
            Load += (s, e) =>
            {
                // Runs once the form's font and scaling are in place, so the panel and preview box
                // are sized at the final scale.
                _panel.Refit();
                _preview.Width = Ui.Px(600);
                _preview.Height = Ui.Px(130);
            };
            Ui.Dialog(this, Ui.Header(L.T("frm.activitySettings")), root, bottom, new Size(660, 560));
        }

        private void ShowPreview()
        {
            var p = ActivityService.Preview(S.Db, _panel.ProfileId, _panel.SelectedModules);
            var lines = new System.Collections.Generic.List<string>();
            if (p.Enabling.Count == 0 && p.Disabling.Count == 0)
            {
                lines.Add(L.T("lbl.noModuleChange"));
            }
            if (p.Enabling.Count > 0)
            {
                lines.Add(L.T("lbl.willEnable", string.Join("، ", p.Enabling.Select(m => Modules.Get(m).Name(L.Arabic)))));
            }
            if (p.Disabling.Count > 0)
            {
                lines.Add(L.T("lbl.willDisable", string.Join("، ", p.Disabling.Select(m => Modules.Get(m).Name(L.Arabic)))));
            }
            foreach (var n in p.Notes)
            {
                lines.Add("• " + n);
            }
            if (p.Blocking.Count > 0)
            {
                lines.Add("");
                lines.Add(L.T("lbl.blocking"));
                foreach (var b in p.Blocking)
                {
                    lines.Add("✖ " + b);
                }
            }
            _preview.Text = string.Join(Environment.NewLine, lines);
            // The permission is checked again here as well as on the preview button, so Apply is
            // enabled only when both the service and the permission allow it.
            _apply.Enabled = p.CanApply && S.Can("settings.edit");
        }

        private void ApplyChange()
        {
            // Sends the panel's current profile and modules, which are what the user last saw in
            // the preview unless they ticked modules afterwards.
            ActivityService.Apply(S, _panel.ProfileId, _panel.SelectedModules);
            Applied = true;
            Ui.Info(L.T("msg.activityApplied"));
            // Setting DialogResult already ends a modal dialog; Close also covers the form being
            // shown modelessly.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
