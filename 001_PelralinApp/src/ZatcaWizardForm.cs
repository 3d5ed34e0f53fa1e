/*
 * Walks the user through five pages, numbered 0 to 4 and tracked in _page: a readiness checklist,
 * loading an authorisation file, entering the unit's certificate request data with an OTP, running
 * compliance checks, and activation. Show rebuilds the host panel for a page and configures the
 * Next button. Next acts on the current page, calling ZatcaOnboarding with the shared Transport,
 * and advances only when the call succeeds. The authorisation text, environment, request data and
 * created unit are kept in fields across pages. A device that already has a unit in COMPLIANCE
 * status reopens at the checks page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Pelralin.Core.Zatca;

namespace Pelralin.App
{
    /// The onboarding wizard: readiness → authorisation → unit data →
    /// compliance checks → activation. Progress is saved at each step, so the
    /// wizard can be closed and continued later.
    public sealed class ZatcaWizardForm : Form
    {
        /// <summary>
        /// Reads the current AppState session on every access instead of caching it.
        /// </summary>
        private Session S { get { return AppState.Session; } }

        private readonly Label _step = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(8), Name = "step" };
        private readonly Panel _host = new Panel { Width = 720, Height = 380, Name = "host" };
        private readonly Button _back;
        private readonly Button _next;
        /// <summary>
        /// Index of the page on screen, from 0 to 4. Next switches on it, and Back shows _page - 1.
        /// </summary>
        private int _page;
        /// <summary>
        /// Raw authorisation file text. It is set together with _env once the file is accepted, and
        /// passed to ZatcaOnboarding.Start on page 2.
        /// </summary>
        private string _authText;
        /// <summary>
        /// Environment the authorisation is valid for. It is null until a file is accepted, and
        /// Next on page 1 proceeds only when it is set.
        /// </summary>
        private string _env;
        /// <summary>
        /// Unit created by Start or found at construction. RunChecks and Activate use its Id, and
        /// Activate replaces it with the unit it returns.
        /// </summary>
        private EgsUnit _unit;
        /// <summary>
        /// Certificate request data. It is filled once from ZatcaOnboarding.Suggested, then updated
        /// from the text boxes when Next is pressed on page 2.
        /// </summary>
        private CsrInfo _info;
        /// <summary>
        /// Static and public, so one assignment changes the transport used by all three onboarding
        /// calls in every wizard instance.
        /// </summary>
        public static IZatcaTransport Transport = new ZatcaHttp();

        private readonly TextBox _cn = Ui.Txt(420);
        private readonly TextBox _serial = Ui.Txt(420);
        private readonly TextBox _vat = Ui.Txt(200);
        private readonly TextBox _branch = Ui.Txt(300);
        private readonly TextBox _org = Ui.Txt(420);
        private readonly TextBox _location = Ui.Txt(420);
        private readonly TextBox _industry = Ui.Txt(300);
        private readonly TextBox _otp = Ui.Txt(120);
        private readonly CheckBox _std = new CheckBox { AutoSize = true, Checked = true };
        private readonly CheckBox _simp = new CheckBox { AutoSize = true, Checked = true };

        public ZatcaWizardForm()
        {
            Ui.Prepare(this, "frm.zatcaWizard");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            // Serial and VAT number are read-only. Next on page 2 copies only the other text
            // fields back into _info, so these two keep their suggested values.
            _serial.ReadOnly = true;
            // Serial/VAT are technical digit strings, and the OTP is digits too.
            // Forced left-to-right so they never reverse inside the RTL UI.
            _vat.ReadOnly = true;
            _vat.RightToLeft = RightToLeft.No;
            _serial.RightToLeft = RightToLeft.No;
            _otp.RightToLeft = RightToLeft.No;
            _cn.RightToLeft = RightToLeft.No;
            _std.Text = L.T("lbl.typeStandard");
            _simp.Text = L.T("lbl.typeSimplified");

            var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6) };
            layout.Controls.Add(_step);
            layout.Controls.Add(_host);
            var bar = Ui.Bar(DockStyle.Bottom);
            var close = Ui.Btn("btn.close");
            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            _next = Ui.Btn("btn.next", delegate { Next(); });
            // Show ignores negative pages, so Back on page 0 does nothing.
            _back = Ui.Btn("btn.back", delegate { Show(_page - 1); });
            bar.Controls.Add(close);
            bar.Controls.Add(_next);
            bar.Controls.Add(_back);
            Ui.Dialog(this, Ui.Header(L.T("frm.zatcaWizard")), layout, bar, new Size(760, 520));

            // Units are queried only when the ZatcaEgs table exists, so the wizard can open on a
            // database that has no such table yet.
            var env = S.Db.TableExists("ZatcaEgs") ? EgsUnit.All(S.Db) : new List<EgsUnit>();
            // If several units on this device match, the last one in the list is resumed.
            _unit = env.LastOrDefault(u => u.Device == S.Db.DeviceName && u.Status == "COMPLIANCE");
            // A unit in COMPLIANCE status resumes at the checks page (3); otherwise the wizard
            // starts at readiness (0).
            Show(_unit != null ? 3 : 0);
        }

        private static Label Text(string s, Color? color = null)
        {
            // A MaximumSize width of 700 with height 0 makes long text wrap. UseMnemonic false
            // keeps any & in a message visible instead of turning it into an access key.
            return new Label { AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(6, 4, 6, 4), ForeColor = color ?? SystemColors.ControlText, UseMnemonic = false, Text = s };
        }

        private void Show(int page)
        {
            if (page < 0)
            {
                return;
            }
            _page = page;
            // Each page is rebuilt in a new panel. The input boxes are fields, so values typed on
            // page 2 survive leaving the page and coming back.
            _host.Controls.Clear();
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            _host.Controls.Add(panel);
            // Back works only on pages 1 and 2, so once a unit exists (page 3 onwards) the wizard
            // cannot step back to re-enter its data.
            _back.Enabled = page > 0 && page < 3;
            // Next is reset to enabled with its default caption. Each page method then overrides
            // the caption or the enabled state as it needs.
            _next.Enabled = true;
            _next.Text = L.T("btn.next");
            switch (page)
            {
                case 0: Readiness(panel); break;
                case 1: Authorisation(panel); break;
                case 2: UnitData(panel); break;
                case 3: Checks(panel); break;
                case 4: Activation(panel); break;
            }
        }

        private void Readiness(FlowLayoutPanel f)
        {
            _step.Text = L.T("msg.p2Step1");
            var c = S.Company;
            var license = Phase2.Status(S.Db, c);
            string problem;
            var address = NationalAddress.Problem(c, out problem);
            // Six conditions, each a pass flag with its display text. The address entry passes
            // when NationalAddress.Problem returns null, and otherwise shows the returned message.
            var items = new List<KeyValuePair<bool, string>>
            {
                new KeyValuePair<bool, string>(license.Active, license.Active ? "تفعيل خدمة الربط من مالك البرنامج: مفعّل" : "تفعيل خدمة الربط من مالك البرنامج: " + license.Message),
                new KeyValuePair<bool, string>(S.User.IsAdmin, "المستخدم مدير النظام"),
                new KeyValuePair<bool, string>(!c.Remote, "هذا هو الجهاز الرئيسي (عليه قاعدة البيانات)"),
                new KeyValuePair<bool, string>(ZatcaIds.ValidVat(c.VatNo), "الرقم الضريبي 15 رقمًا يبدأ وينتهي بـ 3: " + c.VatNo),
                new KeyValuePair<bool, string>(!string.IsNullOrWhiteSpace(c.CrNo), "رقم السجل التجاري مسجّل في إعدادات المنشأة"),
                new KeyValuePair<bool, string>(address == null, address ?? "العنوان الوطني للمنشأة مكتمل")
            };
            foreach (var it in items)
            {
                f.Controls.Add(Text((it.Key ? "✔ " : "✖ ") + it.Value, it.Key ? Ui.Ok : Ui.Warn));
            }
            var existing = S.Db.TableExists("ZatcaEgs") ? EgsUnit.All(S.Db) : new List<EgsUnit>();
            // An already active unit on this device is only reported and does not block the
            // wizard.
            var active = existing.FirstOrDefault(u => u.Device == S.Db.DeviceName && u.Status == "ACTIVE");
            if (active != null)
            {
                f.Controls.Add(Text("هذا الجهاز مربوط حاليًا في " + ZatcaEnv.Arabic(active.Env) + " (الوحدة " + active.CommonName + "). الربط الجديد يستبدله بعد نجاحه.", Ui.Accent));
            }
            f.Controls.Add(Text(L.T("msg.p2NotForProduction"), Color.DimGray));
            // Next is enabled only when all six conditions pass.
            _next.Enabled = items.All(k => k.Key);
        }

        private void Authorisation(FlowLayoutPanel f)
        {
            _step.Text = L.T("msg.p2Step2");
            f.Controls.Add(Text(L.T("msg.p2AuthHelp")));
            var state = Text(_env == null ? "لم يتم اختيار ملف تفويض بعد." : "✔ تفويض صالح للربط في: " + ZatcaEnv.Arabic(_env), _env == null ? Ui.Warn : Ui.Ok);
            f.Controls.Add(Ui.Btn("btn.chooseAuth", delegate
            {
                using (var dialog = new OpenFileDialog { Filter = L.T("flt.p2Auth") + "|*.almoauth|*.*|*.*" })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        Ui.Run(delegate
                        {
                            // _env and _authText are assigned only after AuthorisedEnvironment
                            // returns. If it throws, any earlier accepted authorisation stays in
                            // place.
                            var text = File.ReadAllText(dialog.FileName, Encoding.UTF8);
                            _env = ZatcaOnboarding.AuthorisedEnvironment(S, text, "ONBOARD");
                            _authText = text;
                            state.Text = "✔ تفويض صالح للربط في: " + ZatcaEnv.Arabic(_env);
                            state.ForeColor = Ui.Ok;
                            _next.Enabled = true;
                        });
                    }
                }
            }));
            f.Controls.Add(state);
            f.Controls.Add(Text("مدة صلاحية التفويض يحددها مالك البرنامج (حتى 7 أيام).", Color.DimGray));
            // Revisiting this page keeps Next enabled if a file was accepted earlier.
            _next.Enabled = _env != null;
        }

        private void UnitData(FlowLayoutPanel f)
        {
            _step.Text = L.T("msg.p2Step3");
            // Suggested values load only the first time, so edits made before going back to page 2
            // are not overwritten.
            if (_info == null)
            {
                _info = ZatcaOnboarding.Suggested(S, AppState.Version);
                _cn.Text = _info.CommonName;
                _serial.Text = _info.SerialNumber;
                _vat.Text = _info.OrganizationIdentifier;
                _branch.Text = _info.OrgUnit;
                _org.Text = _info.Organization;
                _location.Text = _info.Location;
                _industry.Text = _info.Industry;
            }
            var layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            Action<string, Control> add = delegate(string k, Control c)
            {
                layout.Controls.Add(Ui.Lbl(k, false));
                layout.Controls.Add(c);
            };
            add("lbl.unitName", _cn);
            add("lbl.unitSerial", _serial);
            add("lbl.vatNo", _vat);
            add("lbl.orgName", _org);
            add("lbl.branch", _branch);
            var types = new FlowLayoutPanel { AutoSize = true };
            types.Controls.Add(_std);
            types.Controls.Add(_simp);
            add("lbl.invoiceTypes", types);
            add("lbl.branchAddress", _location);
            add("lbl.industry", _industry);
            add("lbl.otp", _otp);
            f.Controls.Add(Text("البيئة: " + ZatcaEnv.Arabic(_env), Ui.Accent));
            f.Controls.Add(layout);
            f.Controls.Add(Text(L.T("msg.p2OtpHelp"), Color.DimGray));
            _next.Text = L.T("btn.requestCsid");
        }

        private void Checks(FlowLayoutPanel f)
        {
            _step.Text = L.T("msg.p2Step4");
            f.Controls.Add(Text(L.T("msg.p2ChecksHelp")));
            if (_unit != null)
            {
                f.Controls.Add(Text("الوحدة: " + _unit.CommonName + " — " + ZatcaEnv.Arabic(_unit.Env), Ui.Accent));
            }
            var grid = Ui.Grid();
            grid.Width = 690;
            grid.Height = 200;
            grid.Name = "checks";
            f.Controls.Add(grid);
            _next.Text = L.T("btn.runChecks");
            _next.Tag = grid;
        }

        private void Activation(FlowLayoutPanel f)
        {
            _step.Text = L.T("msg.p2Step5");
            f.Controls.Add(Text(L.T("msg.p2ActivateHelp")));
            f.Controls.Add(Text(L.T("msg.p2NotForProduction"), Color.DimGray));
            _next.Text = L.T("btn.activateUnit");
        }

        private void Next()
        {
            switch (_page)
            {
                case 0: Show(1); return;
                case 1: if (_env != null) { Show(2); } return;
                case 2:
                    Ui.Run(delegate
                    {
                        _info.CommonName = _cn.Text.Trim();
                        _info.OrgUnit = _branch.Text.Trim();
                        _info.Organization = _org.Text.Trim();
                        _info.Location = _location.Text.Trim();
                        _info.Industry = _industry.Text.Trim();
                        // Builds a four-character flag string: the first digit is standard, the
                        // second is simplified, and then "00" follows. Both ticked gives "1100";
                        // only simplified gives "0100".
                        _info.InvoiceType = (_std.Checked ? "1" : "0") + (_simp.Checked ? "1" : "0") + "00";
                        // All validation problems are joined into one BusinessException, so
                        // nothing is sent until every problem is resolved.
                        var problems = _info.Problems();
                        if (problems.Count > 0)
                        {
                            throw new BusinessException(string.Join(Environment.NewLine, problems));
                        }
                        Cursor = Cursors.WaitCursor;
                        // The finally block restores the cursor even when Start throws. Show(3)
                        // runs only after Start returns a unit.
                        try
                        {
                            _unit = ZatcaOnboarding.Start(S, _authText, _info, _otp.Text, Transport);
                        }
                        finally
                        {
                            Cursor = Cursors.Default;
                        }
                        Show(3);
                    });
                    return;
                case 3:
                    Ui.Run(delegate
                    {
                        Cursor = Cursors.WaitCursor;
                        List<ComplianceCheck> results;
                        try
                        {
                            results = ZatcaOnboarding.RunChecks(S, _unit.Id, Transport);
                        }
                        finally
                        {
                            Cursor = Cursors.Default;
                        }
                        // The grid created by Checks is carried on the Next button's Tag, because
                        // the page rebuild keeps no other reference to it.
                        var grid = (DataGridView)_next.Tag;
                        grid.DataSource = results.Select(r => new { r.Name, Result = r.Passed ? "✔ مقبول" : "✖ مرفوض", Response = r.Http + " " + r.Status, Notes = string.Join(" | ", r.Errors.Concat(r.Warnings)) }).ToList();
                        // Advances to activation only when every check passed, and an empty result
                        // list also counts as all passed. On any rejection the wizard stays on
                        // page 3 so the checks can be rerun.
                        if (results.All(r => r.Passed))
                        {
                            Show(4);
                        }
                        else
                        {
                            Ui.Error("بعض مستندات الفحص رُفضت. راجع الملاحظات وصحّح بيانات المنشأة ثم أعد الفحص.");
                        }
                    });
                    return;
                case 4:
                    Ui.Run(delegate
                    {
                        Cursor = Cursors.WaitCursor;
                        try
                        {
                            _unit = ZatcaOnboarding.Activate(S, _unit.Id, Transport);
                        }
                        finally
                        {
                            Cursor = Cursors.Default;
                        }
                        Ui.Info(L.T("msg.p2Activated", ZatcaEnv.Arabic(_unit.Env)));
                        // Setting DialogResult closes the modal wizard with OK after the
                        // confirmation message.
                        DialogResult = DialogResult.OK;
                    });
                    return;
            }
        }
    }
}
