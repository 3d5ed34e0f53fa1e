/*
 * Builds the modal dialog for the Phase-2 e-invoicing steps. The user generates an entitlement
 * request code, imports an entitlement file, and generates an authorisation request for a chosen
 * operation and environment. An authorisation file can be checked against the current session. The
 * dialog also stores the per-category VATEX exemption reasons as company settings. Request text
 * lands in the read-only code box, from which the copy and save buttons take it. ShowState
 * re-reads the entitlement and device-unit status after each import and after the wizard closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Zatca;
using L = Pelralin.Core.Localization.L;

namespace Pelralin.App
{
    /// <summary>The Phase-2 entitlement request and authorisation import.</summary>
    public sealed class Phase2Form : Form
    {
        /// <summary>
        /// The session is read from AppState on every access rather than cached, so each handler
        /// uses whatever session is current when it runs.
        /// </summary>
        private Core.Services.Session S { get { return AppState.Session; } }

        /// <summary>
        /// Status line filled by ShowState; width is capped at 700 so long messages wrap instead of
        /// widening the dialog.
        /// </summary>
        private readonly Label _state = new Label
        {
            AutoSize = true,
            MaximumSize = new System.Drawing.Size(700, 0),
            Margin = new Padding(8),
            UseMnemonic = false,
            Font = Ui.BoldFont,
            Name = "state",
        };
        /// <summary>
        /// Holds the last generated request text; the copy and save buttons act only when it is
        /// non-empty, and it is forced left-to-right because the code is not Arabic prose.
        /// </summary>
        private readonly TextBox _code = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Width = 700,
            Height = 90,
            Font = new Font("Consolas", 9.0F),
            RightToLeft = RightToLeft.No,
            Name = "code",
        };
        private readonly ComboBox _op = Ui.Combo(260);
        private readonly ComboBox _env = Ui.Combo(160);

        public Phase2Form()
        {
            Ui.Prepare(this, "frm.phase2");
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            // Each Opt keeps the raw operation code as its value for Phase2 calls and shows the
            // localized label; the first operation in Phase2.Operations starts selected.
            foreach (string op in Phase2.Operations) _op.Items.Add(new Ui.Opt(op, L.T("p2op." + op)));
            _op.SelectedIndex = 0;
            _env.Items.Add(new Ui.Opt("DEVELOPER", L.T("p2env.DEVELOPER")));
            _env.Items.Add(new Ui.Opt("SIMULATION", L.T("p2env.SIMULATION")));
            _env.Items.Add(new Ui.Opt("PRODUCTION", L.T("p2env.PRODUCTION")));
            // Index 1 makes SIMULATION the default environment.
            _env.SelectedIndex = 1;

            Label help = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(700, 0),
                Margin = new Padding(8, 4, 8, 8),
                UseMnemonic = false,
                ForeColor = Color.DimGray,
                Text = L.T("msg.phase2Help"),
            };

            FlowLayoutPanel row1 = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            row1.Controls.Add(Ui.Btn("btn.p2Request", (s, e) => Ui.Run(delegate
            {
                // Replaces the code box with a fresh entitlement request built from the current
                // session.
                _code.Text = Phase2.EntitlementRequest(S);
            })));
            row1.Controls.Add(Ui.Btn("btn.p2Import", (s, e) => ImportEntitlement()));

            FlowLayoutPanel row2 = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            row2.Controls.Add(Ui.Lbl("lbl.p2Operation", false));
            row2.Controls.Add(_op);
            row2.Controls.Add(Ui.Lbl("lbl.p2Environment", false));
            row2.Controls.Add(_env);
            row2.Controls.Add(Ui.Btn("btn.p2AuthRequest", (s, e) => Ui.Run(delegate
            {
                // Passes the raw codes of the selected operation and environment, not their
                // localized labels.
                _code.Text = Phase2.AuthorisationRequest(S, Ui.StrVal(_op), Ui.StrVal(_env));
            })));
            row2.Controls.Add(Ui.Btn("btn.p2AuthCheck", (s, e) => CheckAuthorisation()));
            row2.Controls.Add(Ui.Btn("btn.p2Wizard", (s, e) =>
            {
                using (var f = new ZatcaWizardForm())
                {
                    f.ShowDialog(this);
                }
                // Refreshes the status line after the wizard closes, so a device unit registered
                // there shows at once; the status form does not trigger a refresh.
                ShowState();
            }));
            row2.Controls.Add(Ui.Btn("btn.p2Status", (s, e) =>
            {
                using (var f = new ZatcaStatusForm())
                {
                    f.ShowDialog(this);
                }
            }));
            TableLayoutPanel vatex = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Name = "vatex" };
            vatex.Controls.Add(new Label
            {
                AutoSize = true,
                Font = Ui.BoldFont,
                Text = "أسباب الإعفاء في الفاتورة الإلكترونية (VATEX)",
                Margin = new Padding(4, 8, 4, 4),
            });
            // Spans the heading, which is the first control added, across both columns above the
            // label/combo pairs.
            vatex.SetColumnSpan(vatex.Controls[0], 2);
            foreach (string cat in new[] { "Z", "E", "O" })
            {
                ComboBox combo = Ui.Combo(520);
                combo.Name = "vatex" + cat;
                // The "—" entry has an empty value and stands for no exemption reason chosen.
                combo.Items.Add(new Ui.Opt("", "—"));
                foreach (ZatcaVatex.Code code in ZatcaVatex.ForCategory(cat))
                    combo.Items.Add(new Ui.Opt(code.Id, code.Id + " — " + code.Ar));
                // Reads the stored code for this category; an unset setting yields "", which
                // matches the "—" entry.
                string current = Core.Services.CompanyService.GetSetting(S.Db, ZatcaVatex.SettingKey(cat), "");
                combo.SelectedIndex = 0;
                // Selects the entry whose value equals the stored code; a stored code not in the
                // list leaves "—" selected.
                for (int i = 0; i < combo.Items.Count; i = i + 1)
                {
                    if (((Ui.Opt)combo.Items[i]).Value as string == current) combo.SelectedIndex = i;
                }
                string cat2 = cat;
                // The handler is attached only after the initial selection, so loading the dialog
                // does not write settings back.
                combo.SelectedIndexChanged += delegate
                {
                    Ui.Run(delegate
                    {
                        // The permission check runs before the setting is written.
                        S.Demand("settings.edit");
                        // Clearing to "—" stores an empty string rather than null.
                        Core.Services.CompanyService.SetSetting(S.Db, ZatcaVatex.SettingKey(cat2), Ui.StrVal(combo) ?? "");
                    });
                };
                // Each of Z, E and O gets its own Arabic caption placed before its combo.
                vatex.Controls.Add(new Label
                {
                    AutoSize = true,
                    Text = cat == "Z" ? "نسبة صفر" : (cat == "E" ? "معفاة" : "خارج النطاق"),
                    Margin = new Padding(4, 8, 4, 4),
                });
                vatex.Controls.Add(combo);
            }
            TextBox other = Ui.Txt(520);
            other.Text = Core.Services.CompanyService.GetSetting(S.Db, "zatca.vatex.O.text", "");
            // Saves the trimmed free-text reason each time focus leaves the box, whether or not it
            // changed.
            other.Leave += delegate
            {
                Ui.Run(delegate
                {
                    S.Demand("settings.edit");
                    Core.Services.CompanyService.SetSetting(S.Db, "zatca.vatex.O.text", other.Text.Trim());
                });
            };
            vatex.Controls.Add(new Label
            {
                AutoSize = true,
                Text = "سبب «خارج النطاق»",
                Margin = new Padding(4, 8, 4, 4),
            });
            vatex.Controls.Add(other);

            FlowLayoutPanel row3 = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
            row3.Controls.Add(Ui.Btn("btn.copy", (s, e) =>
            {
                // The guard matters because Clipboard.SetText rejects empty text.
                if (_code.Text.Length > 0)
                {
                    Clipboard.SetText(_code.Text);
                    Ui.Info(L.T("msg.copied", L.T("lbl.p2Code")));
                }
            }));
            row3.Controls.Add(Ui.Btn("btn.saveToFile", (s, e) => SaveCode()));

            TableLayoutPanel layout = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                Padding = new Padding(6),
            };
            // Rows are stacked top to bottom in this order, with the VATEX table last.
            layout.Controls.Add(_state);
            layout.Controls.Add(help);
            layout.Controls.Add(row1);
            layout.Controls.Add(row2);
            layout.Controls.Add(_code);
            layout.Controls.Add(row3);
            layout.Controls.Add(vatex);

            FlowLayoutPanel actions = Ui.Bar(DockStyle.Bottom);
            Button close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            actions.Controls.Add(close);
            // Lets Esc close the dialog through the same button.
            this.CancelButton = close;

            Ui.Dialog(this, Ui.Header(L.T("frm.phase2")), layout, actions, new System.Drawing.Size(760, 560));
            ShowState();
        }

        public void ShowState()
        {
            // Builds the status line: a ✔ or ✖ mark and the status message, with the entitlement
            // id only when active. A second line names the environment and unit when this device
            // has an active unit.
            Phase2Status st = Phase2.Status(S.Db, S.Company);
            // The table check keeps databases without ZatcaEgs from being queried for a unit; in
            // that case no device line is shown.
            var unit = S.Db.TableExists("ZatcaEgs") ? EgsUnit.ActiveFor(S.Db, S.Db.DeviceName) : null;
            _state.Text = (st.Active ? "✔ " : "✖ ") + st.Message
                + (st.Active ? "  (" + st.EntitlementId + ")" : "")
                + (unit != null
                    ? Environment.NewLine + "✔ هذا الجهاز مربوط بالهيئة في "
                        + ZatcaEnv.Arabic(unit.Env) + " — الوحدة " + unit.CommonName
                    : "");
            _state.ForeColor = st.Active ? Ui.Ok : Ui.Warn;
        }

        private void ImportEntitlement()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = L.T("flt.p2Entitlement") + "|*.almoent|*.*|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                Ui.Run(delegate
                {
                    // Reads the chosen file as UTF-8 and hands its whole text to the import. The
                    // status is refreshed before the result message appears.
                    Phase2Status st = Phase2.ImportEntitlement(S, File.ReadAllText(path, Encoding.UTF8));
                    ShowState();
                    Ui.Info(st.Message);
                });
            }
        }

        private void CheckAuthorisation()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Filter = L.T("flt.p2Auth") + "|*.almoauth|*.*|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                Ui.Run(delegate
                {
                    SignedDoc doc;
                    // The read is inside the try as well, so unreadable files and badly formed
                    // documents both surface as the single "not an authorisation" error.
                    try
                    {
                        doc = SignedDoc.Parse(File.ReadAllText(path, Encoding.UTF8), Phase2.AuthBegin, Phase2.AuthEnd);
                    }
                    catch
                    {
                        throw new BusinessException(L.T("err.p2NotAuth"));
                    }
                    // The operation to check comes from the document's own payload. A null result
                    // means the authorisation is accepted as of the current UTC time.
                    string refusal = Phase2.CheckAuthorisation(S, doc, doc.Payload.Get("operation"), DateTime.UtcNow);
                    if (refusal != null) throw new LicenseRequiredException(refusal);
                    // Reports the accepted operation and environment with localized labels, plus
                    // the payload's notafter value as stored.
                    Ui.Info(L.T("msg.p2AuthOk", L.T("p2op." + doc.Payload.Get("operation")),
                        L.T("p2env." + doc.Payload.Get("environment")), doc.Payload.Get("notafter")));
                });
            }
        }

        private void SaveCode()
        {
            // Nothing is written when no request has been generated.
            if (_code.Text.Length == 0) return;
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "txt|*.txt",
                FileName = "طلب-فاتورة-" + Environment.MachineName + ".txt",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string path = dlg.FileName;
                Ui.Run(delegate
                {
                    // Writes UTF-8 without a byte-order mark.
                    File.WriteAllText(path, _code.Text, new UTF8Encoding(false));
                    Ui.Info(L.T("msg.exported", path));
                });
            }
        }
    }
}
