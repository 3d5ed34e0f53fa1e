/*
 * Builds a single-column panel where the user picks an activity profile and ticks optional
 * modules, and shows a summary and a list of suggested settings for the chosen profile. Picking a
 * profile runs ApplyProfileDefaults, which checks that profile's effective modules and refreshes
 * the text through Show. Ticking a module queues Normalize, which adds any missing requirements
 * and rewrites every checkbox through SetChecks. The shared _loading flag keeps programmatic
 * changes to the combo or the checkboxes from re-entering those handlers, and the ItemCheck
 * handler keeps core modules checked and unusable ones unchecked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>Shared activity + modules picker (used by company creation and the activity-change window).</summary>
    public sealed class ActivityPanel : TableLayoutPanel
    {
        private readonly ComboBox _profile;
        private readonly Label _summary, _suggest;
        private readonly CheckedListBox _mods;
        /// <summary>
        /// Public so the owning form can read whether the activity's extra accounts should be
        /// added; it is only placed on the panel for a new company.
        /// </summary>
        public readonly CheckBox AddAccounts;
        /// <summary>
        /// Decides whether profiles are filtered by the licence, and whether the price and account
        /// tips and the AddAccounts box are shown.
        /// </summary>
        private readonly bool _newCompany;
        /// <summary>
        /// True while code, not the user, changes the combo or the checkboxes, so the change
        /// handlers skip Normalize and ApplyProfileDefaults.
        /// </summary>
        private bool _loading;
        public event EventHandler ProfileChanged;

        public ActivityPanel(bool newCompany)
        {
            _newCompany = newCompany;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ColumnCount = 1;
            Dock = DockStyle.Top;
            Margin = new Padding(0);
            _profile = Ui.Combo(330);
            _profile.Name = "activity";
            // The buyer must not see what their plan excludes — only when creating a company.
            var ed = newCompany ? Editions.Licensed() : null;
            Ui.Fill(_profile, ActivityProfiles.All.Where(p => ed == null || ed.Allows(p.Id)).Select(p => new Ui.Opt(p.Id, p.Name(L.Arabic))), newCompany);
            _summary = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(600), 0), UseMnemonic = false, Margin = new Padding(3, 4, 3, 6), ForeColor = Color.FromArgb(40, 50, 70) };
            _suggest = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(600), 0), UseMnemonic = false, Margin = new Padding(3, 2, 3, 6), ForeColor = Color.DimGray };
            _mods = new CheckedListBox { CheckOnClick = true, IntegralHeight = false, Width = Ui.Px(600), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3) };
            AddAccounts = new CheckBox { Text = L.T("chk.addActivityAccounts"), AutoSize = true, Checked = true, Margin = new Padding(3, 4, 3, 3) };
            foreach (var m in Modules.All)
            {
                _mods.Items.Add(new ModItem { M = m });
            }
            // Sizes the list to show every module at once, so it never needs to scroll.
            _mods.Height = _mods.ItemHeight * _mods.Items.Count + Ui.Px(6);
            // This also runs for SetItemChecked calls from SetChecks, so the core and usable rules
            // hold for programmatic checks as well as clicks.
            _mods.ItemCheck += (s, e) =>
            {
                var m = (ModItem)_mods.Items[e.Index];
                if (m.M.Core)
                {
                    e.NewValue = CheckState.Checked;
                }
                else if (!m.Usable)
                {
                    e.NewValue = CheckState.Unchecked;
                }
                if (!_loading)
                {
                    // ItemCheck fires before the new state is stored, so SelectedModules would
                    // still see the old ticks; posting Normalize lets it run after the change is
                    // committed.
                    BeginInvoke(new Action(Normalize));
                }
            };
            Controls.Add(Ui.Lbl("lbl.activity", true));
            _profile.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _profile.Width = Ui.Px(330);
            Controls.Add(_profile);
            Controls.Add(_summary);
            Controls.Add(Ui.Lbl("lbl.modules", true));
            Controls.Add(_mods);
            Controls.Add(_suggest);
            if (newCompany)
            {
                Controls.Add(AddAccounts);
            }
            _profile.SelectedIndexChanged += (s, e) =>
            {
                if (_loading)
                {
                    return;
                }
                // ProfileChanged is raised only after the defaults are applied, so listeners see
                // the new profile's checks and can override them.
                ApplyProfileDefaults();
                if (ProfileChanged != null)
                {
                    ProfileChanged(this, EventArgs.Empty);
                }
            };
            // After font+scale, so the widths follow.
            FontChanged += (s, e) => Refit();
            // Starts with no profile: the module list and AddAccounts are disabled and both texts
            // are empty.
            Show(null);
        }

        /// <summary>Recompute sizes the common way after a font/scale change.</summary>
        public void Refit()
        {
            _mods.Height = _mods.ItemHeight * _mods.Items.Count + Ui.Px(8);
            _mods.Width = Ui.Px(600);
            _summary.MaximumSize = _suggest.MaximumSize = new Size(Ui.Px(600), 0);
            foreach (Control c in Controls)
            {
                c.PerformLayout();
                var t = c as TableLayoutPanel;
                if (t != null)
                {
                    // Nested tables get their own layout pass, because labels in them may wrap
                    // differently at the new size.
                    foreach (Control x in t.Controls) x.PerformLayout();
                }
            }
            PerformLayout();
        }

        public ComboBox ProfileBox { get { return _profile; } }

        public string ProfileId { get { return Ui.StrVal(_profile); } }

        public ActivityProfile Profile { get { return ProfileId == null ? null : ActivityProfiles.Get(ProfileId); } }

        /// <summary>Checkbox choices only — core modules are implied.</summary>
        public List<string> SelectedModules
        {
            get
            {
                var r = new List<string>();
                for (var i = 0; i < _mods.Items.Count; i++)
                {
                    var m = ((ModItem)_mods.Items[i]).M;
                    // Core modules are left out because they are always on; unavailable or
                    // edition-blocked modules are left out even if somehow checked.
                    if (_mods.GetItemChecked(i) && !m.Core && m.Available && Editions.AllowsModule(m.Id))
                    {
                        r.Add(m.Id);
                    }
                }
                return r;
            }
        }

        public void Select(string profileId, IEnumerable<string> enabled = null)
        {
            // Suppresses the combo's change handler so that a caller-supplied module list is not
            // overwritten by the profile defaults.
            _loading = true;
            Ui.Select(_profile, profileId);
            _loading = false;
            if (enabled == null)
            {
                ApplyProfileDefaults();
            }
            else
            {
                SetChecks(enabled);
                Show(Profile);
            }
        }

        private void ApplyProfileDefaults()
        {
            var p = Profile;
            // An empty selection still yields checked core modules, because SetChecks always
            // checks them.
            SetChecks(p == null ? new string[0] : ActivityService.Effective(p, null).ToArray());
            Show(p);
        }

        private void SetChecks(IEnumerable<string> enabled)
        {
            var set = new HashSet<string>(enabled);
            // Guarded so that each SetItemChecked does not queue another Normalize.
            _loading = true;
            for (var i = 0; i < _mods.Items.Count; i++)
            {
                var m = ((ModItem)_mods.Items[i]).M;
                // A module in the set ends up checked only if it is available and allowed by the
                // edition, so unknown ids in the set are silently ignored.
                _mods.SetItemChecked(i, m.Core || (m.Available && Editions.AllowsModule(m.Id) && set.Contains(m.Id)));
            }
            _loading = false;
        }

        /// <summary>Dependencies are always implied (sales needs inventory) — enabling one adds its requirements.</summary>
        private void Normalize()
        {
            // Without a picked profile, the legacy profile is the base the overrides are computed
            // against.
            var p = Profile ?? ActivityProfiles.LegacyProfile;
            var sel = SelectedModules;
            var eff = ActivityService.Effective(p, ActivityService.OverridesFor(p, sel));
            // sel grows inside the loop, and the bound is read each pass, so added requirements
            // are scanned too: ticking a module that needs inventory appends inventory, and
            // inventory's own requirements are then added.
            for (var i = 0; i < sel.Count; i++)
            {
                var m = sel[i];
                foreach (var r in Modules.Get(m).Requires)
                {
                    // Requirements that are not yet available are skipped instead of being added.
                    if (!sel.Contains(r) && Modules.Get(r).Available)
                    {
                        sel.Add(r);
                        eff = ActivityService.Effective(p, ActivityService.OverridesFor(p, sel));
                    }
                }
            }
            // Checks are replaced wholesale by the effective set, so anything the service drops
            // from the selection is unticked here.
            SetChecks(eff);
        }

        private void Show(ActivityProfile p)
        {
            _mods.Enabled = p != null;
            AddAccounts.Enabled = p != null;
            if (p == null)
            {
                _summary.Text = "";
                _suggest.Text = "";
                return;
            }
            _summary.Text = p.Summary(L.Arabic);
            var tips = new List<string>();
            // The print tip shows roll paper only when the profile maps SI to Roll80; a missing
            // entry or any other value falls back to A4.
            tips.Add(L.T("lbl.activityPrint", p.Papers.ContainsKey("SI") && p.Papers["SI"] == "Roll80" ? L.T("lbl.printRoll80") : L.T("lbl.printA4")));
            tips.Add(L.T("lbl.activityHome", Workspaces.Name(p.Workspace, L.Arabic)));
            if (_newCompany)
            {
                tips.Add(L.T("lbl.activityPrices", p.PricesIncludeVat ? L.T("lbl.pricesInc") : L.T("lbl.pricesEx")));
            }
            if (_newCompany && p.ChartAdditions.Length > 0)
            {
                // Each listed account is its code followed by the Arabic or English name; entries
                // whose sixth field is "G" are left out.
                tips.Add(L.T("lbl.activityAccounts", string.Join("، ", p.ChartAdditions.Where(a => a[5] != "G").Select(a => a[0] + " " + (L.Arabic ? a[2] : a[3])))));
            }
            _suggest.Text = L.T("lbl.activitySuggested") + ":" + Environment.NewLine + "• " + string.Join(Environment.NewLine + "• ", tips);
            // The add-accounts box only makes sense when a new company's profile brings extra
            // accounts.
            AddAccounts.Visible = _newCompany && p.ChartAdditions.Length > 0;
        }

        private sealed class ModItem
        {
            public ModuleDef M;
            public override string ToString()
            {
                // Text shown in the list: a planned tag for modules not yet available, or the
                // edition needed for modules the licence excludes.
                if (!M.Available)
                {
                    return M.Name(L.Arabic) + "  —  " + L.T("lbl.plannedTag");
                }
                if (!Editions.AllowsModule(M.Id))
                {
                    return M.Name(L.Arabic) + "  —  " + L.T("lbl.needsEdition", Editions.Get(Editions.EditionOfModule(M.Id)).Name(L.Arabic));
                }
                return M.Name(L.Arabic);
            }
            /// <summary>
            /// Drives the ItemCheck rule that forces the box unchecked.
            /// </summary>
            public bool Usable { get { return M.Available && Editions.AllowsModule(M.Id); } }
        }
    }
}
