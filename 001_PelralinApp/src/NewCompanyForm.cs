/*
 * Collects a new company's identity, national address, tax settings, admin login and activity
 * profile, then asks the "create-company" admin operation to build the company under TargetDir.
 * The constructor lays out the grid, pre-fills and locks fields from the active license, and wires
 * the footer so the create button calls Create. Create runs Check, which clears old error marks,
 * builds a NewCompanyRequest and stops at the first failed rule through Fail, returning null. On
 * success the request goes to AdminOps.Run as JSON inside Ui.Busy. The returned path and the admin
 * user name are stored in the public fields before the dialog closes with OK.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Licensing;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App {
    // Create-a-company form: creates a new company's folder under TargetDir.
    public sealed class NewCompanyForm : Form {
        readonly TextBox _nameAr = Ui.Txt(240), _nameEn = Ui.Txt(240), _vat = Ui.Txt(200), _cr = Ui.Txt(200), _addr = Ui.Txt(240),
            _phone = Ui.Txt(200), _user = Ui.Txt(200), _pwd = Ui.Txt(200), _pwd2 = Ui.Txt(200), _code = Ui.Txt(200), _vatRate = Ui.Num(120);
        readonly TextBox _country = Ui.Txt(200), _region = Ui.Txt(200), _city = Ui.Txt(200), _district = Ui.Txt(200),
            _street = Ui.Txt(240), _building = Ui.Txt(90), _addNo = Ui.Txt(90), _postal = Ui.Txt(90), _email = Ui.Txt(240);
        readonly DateTimePicker _fy = Ui.Date();
        readonly CheckBox _inc = new CheckBox { Text = L.T("lbl.pricesIncVat"), AutoSize = true, Checked = true,
            Margin = new Padding(3, 6, 3, 3) };
        /// <summary>
        /// Footer error line, hidden until Fail fills it; a maximum height of 0 leaves height
        /// unbounded, so long messages wrap within 420 pixels.
        /// </summary>
        readonly Label _err = new Label { AutoSize = true, ForeColor = Ui.Warn, Font = Ui.BoldFont,
            Margin = new Padding(12, 9, 8, 2), UseMnemonic = false, Visible = false, MaximumSize = new System.Drawing.Size(420, 0) };
        readonly ActivityPanel _act = new ActivityPanel(true);
        /// <summary>
        /// Assigned in the constructor, because its click handler refers to Create on this
        /// instance.
        /// </summary>
        readonly Button _ok;
        // Out: the created folder and the admin login that was just set.
        public string CreatedPath;
        public string AdminUser;
        /// <summary>
        /// Read by both Check and Create when the button is pressed, so a caller may change it any
        /// time before that.
        /// </summary>
        public string TargetDir = AppPaths.CompaniesDir;

        public NewCompanyForm() {
            Ui.Prepare(this, "frm.newCompany");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _pwd.UseSystemPasswordChar = true; _pwd2.UseSystemPasswordChar = true;
            _user.Text = "admin"; _vatRate.Text = "15"; _code.MaxLength = 20;
            _nameAr.MaxLength = 150; _nameEn.MaxLength = 150; _vat.MaxLength = 30;
            _cr.MaxLength = 30; _phone.MaxLength = 50; _addr.MaxLength = 255; _user.MaxLength = 40;
            // The fiscal year start defaults to 1 January of the current year.
            _fy.Value = new System.DateTime(System.DateTime.Today.Year, 1, 1);
            // V-R3: license-bound name/VAT are locked.
            { LicenseStatus s = LicenseGate.Status;
              if (s.Ok) { _nameAr.Text = s.License.CompanyName; _nameAr.ReadOnly = true;
                // The license legal id is routed by its normalized length: 15 characters fills and
                // locks the VAT box, any other length fills and locks the CR box instead.
                if (CompanyIdentity.NormId(s.License.CompanyLegalId).Length == 15) { _vat.Text = s.License.CompanyLegalId; _vat.ReadOnly = true; }
                else { _cr.Text = s.License.CompanyLegalId; _cr.ReadOnly = true; } } }
            _country.Text = "المملكة العربية السعودية";
            _building.MaxLength = 4; _addNo.MaxLength = 4; _postal.MaxLength = 5; _email.MaxLength = 100;
            // These fields hold digits or an email address, so they stay left-to-right inside the
            // Arabic layout.
            foreach (TextBox x in new[] { _building, _addNo, _postal, _email }) x.RightToLeft = RightToLeft.No;
            _country.Name = "country"; _region.Name = "region"; _city.Name = "city"; _district.Name = "district";
            _street.Name = "street"; _building.Name = "buildingNo"; _addNo.Name = "additionalNo";
            _postal.Name = "postalCode"; _email.Name = "email"; _err.Name = "err"; _addr.Name = "address";
            _nameAr.Name = "nameAr"; _code.Name = "code"; _user.Name = "user"; _pwd.Name = "pwd";
            _pwd2.Name = "pwd2"; _vatRate.Name = "vatRate";
            Ui.Cue(_code, "hint.companyCode");
            Ui.Cue(_pwd, "hint.password");
            TableLayoutPanel grid = Ui.Form2(2);
            Ui.Section(grid, "lbl.companyGroup");
            Ui.Add(grid, "lbl.nameAr", _nameAr); Ui.Add(grid, "lbl.nameEn", _nameEn);
            Ui.Add(grid, "lbl.code", _code); Ui.Add(grid, "lbl.phone", _phone);
            Ui.Add(grid, "lbl.vatNo", _vat); Ui.Add(grid, "lbl.crNo", _cr);
            Ui.Add(grid, "lbl.email", _email); grid.SetColumnSpan(_email, 3);
            Ui.Section(grid, "lbl.nationalAddress");
            Ui.Add(grid, "lbl.country", _country); Ui.Add(grid, "lbl.region", _region);
            Ui.Add(grid, "lbl.city", _city); Ui.Add(grid, "lbl.district", _district);
            Ui.Add(grid, "lbl.street", _street); Ui.Add(grid, "lbl.buildingNo", _building);
            Ui.Add(grid, "lbl.additionalNo", _addNo); Ui.Add(grid, "lbl.postalCode", _postal);
            Ui.Add(grid, "lbl.addressOther", _addr); grid.SetColumnSpan(_addr, 3);
            Ui.Section(grid, "lbl.taxGroup");
            Ui.Add(grid, "lbl.vatRate", _vatRate); Ui.Add(grid, "lbl.fiscalStart", _fy);
            // The blank label takes the caption cell, so the checkbox sits in a value cell and
            // spans three columns.
            grid.Controls.Add(new Label { AutoSize = true }); grid.Controls.Add(_inc);
            grid.SetColumnSpan(_inc, 3);
            Ui.Section(grid, "lbl.adminGroup");
            Ui.Add(grid, "lbl.userName", _user); grid.SetColumnSpan(_user, 3);
            Ui.Add(grid, "lbl.password", _pwd); Ui.Add(grid, "lbl.confirmPassword", _pwd2);
            Ui.Section(grid, "lbl.activityGroup");
            grid.Controls.Add(_act); grid.SetColumnSpan(_act, grid.ColumnCount);
            // Picking a profile resets the prices-include-VAT box to that profile's default and
            // clears any earlier "activity required" mark; a null profile leaves the checkbox
            // unchanged.
            _act.ProfileChanged += (s, e) => { if (_act.Profile != null) _inc.Checked = _act.Profile.PricesIncludeVat; Ui.MarkError(_act.ProfileBox, false); };
            Load += (s, e) => _act.Refit();
            // VAT rate / fiscal start are not dock-filling cells.
            _vatRate.Anchor = AnchorStyles.Left; _fy.Anchor = AnchorStyles.Left;
            // Footer inside the dialog.
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            _ok = Ui.Btn("btn.create", delegate { Create(); });
            _ok.Font = Ui.BoldFont;
            Button cancel = Ui.Btn("btn.cancel");
            cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(_ok); bar.Controls.Add(cancel); bar.Controls.Add(_err);
            AcceptButton = _ok; CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("frm.newCompany")), grid, bar, new System.Drawing.Size(640, 420));
            // Typing in a box clears its red mark; this list matches the one Check resets.
            foreach (TextBox t in new[] { _nameAr, _code, _user, _pwd, _pwd2, _vatRate, _vat,
                _country, _city, _district, _street, _building, _postal })
                t.TextChanged += delegate(object s, EventArgs e) { Ui.MarkError((Control)s, false); };
            Shown += delegate { _nameAr.Select(); };
        }

        /// <summary>
        /// Returns a complete request, or null after reporting exactly one problem, so the order of
        /// the checks decides which error the user sees first.
        /// </summary>
        NewCompanyRequest Check() {
            foreach (Control c in new Control[] { _nameAr, _code, _user, _pwd, _pwd2, _vatRate, _vat,
                _country, _city, _district, _street, _building, _postal })
                Ui.MarkError(c, false);
            _err.Visible = false;
            decimal vat;
            // The rate is parsed before the request is built because the request needs the
            // decimal; a parse error is shown on the rate box.
            try { vat = Ui.ParseDec(_vatRate.Text); } catch (BusinessException ex) { Fail(_vatRate, ex.Message); return null; }
            var req = new NewCompanyRequest {
                LegalId = LicenseGate.Status.Ok ? LicenseGate.Status.License.CompanyLegalId : null,
                Code = _code.Text.Trim(), NameAr = _nameAr.Text.Trim(), NameEn = _nameEn.Text.Trim(),
                VatNo = _vat.Text.Trim(), CrNo = _cr.Text.Trim(), Address = _addr.Text.Trim(), Phone = _phone.Text.Trim(),
                VatRate = vat, PricesIncludeVat = _inc.Checked,
                FiscalYearStart = _fy.Value.Date, AdminUser = _user.Text.Trim(), AdminPassword = _pwd.Text,
                AdminFullName = L.T("lbl.admin"),
                Country = _country.Text.Trim(), Region = _region.Text.Trim(), City = _city.Text.Trim(),
                District = _district.Text.Trim(), Street = _street.Text.Trim(), BuildingNo = _building.Text.Trim(),
                AdditionalNo = _addNo.Text.Trim(), PostalCode = _postal.Text.Trim(), Email = _email.Text.Trim()
            };
            if (req.NameAr.Length == 0) { Fail(_nameAr, L.T("err.required", L.T("lbl.nameAr"))); return null; }
            if (req.AdminUser.Length == 0) { Fail(_user, L.T("err.required", L.T("lbl.userName"))); return null; }
            // At least 6 characters: "abc12" fails, while "abc123" passes on to the match check.
            if (_pwd.Text.Length < 6) { Fail(_pwd, L.T("err.pwdWeak")); return null; }
            if (_pwd.Text != _pwd2.Text) { Fail(_pwd2, L.T("msg.pwdMismatch")); return null; }
            // Inclusive range: 0 and 100 pass, 100.5 fails.
            if (vat < 0 || vat > 100) { Fail(_vatRate, L.T("err.vatRange")); return null; }
            // The VAT number is optional, and its format is checked only when something was
            // entered.
            if (req.VatNo.Length > 0 && !ZatcaQr.ValidVatNumber(req.VatNo)) { Fail(_vat, L.T("err.qrVatFormat", req.VatNo)); return null; }
            if (_act.ProfileId == null) { Fail(_act.ProfileBox, L.T("err.activityRequired")); return null; }
            req.Activity = _act.ProfileId; req.Modules = _act.SelectedModules;
            req.AddActivityAccounts = _act.AddAccounts.Checked;
            try { CompanyService.Validate(TargetDir, req); }
            catch (BusinessException ex) { Fail(req.Code.Length > 20 || ex.Message.Contains(req.Code) ? (Control)_code : _nameAr, ex.Message); return null; }
            // Problem returns a message and, through bad, the label key of the offending field;
            // the map turns that key into its control, and a null or unmapped key falls back to
            // the city box.
            string bad; string msg = NationalAddress.Problem(req, out bad);
            if (msg != null) {
                var fields = new System.Collections.Generic.Dictionary<string, Control> {
                    { "lbl.country", _country }, { "lbl.city", _city }, { "lbl.district", _district },
                    { "lbl.street", _street }, { "lbl.buildingNo", _building }, { "lbl.postalCode", _postal } };
                Fail(bad != null && fields.ContainsKey(bad) ? fields[bad] : (Control)_city, msg); return null;
            }
            return req;
        }

        /// <summary>
        /// Marks the control, shows the message, focuses the control and selects any text so it can
        /// be retyped; in test mode the message is also recorded.
        /// </summary>
        void Fail(Control c, string msg) {
            Ui.MarkError(c, true); _err.Text = msg; _err.Visible = true; c.Select();
            if (c is TextBox) ((TextBox)c).SelectAll();
            if (Ui.TestMode) Ui.Messages.Add("ERROR: " + msg);
        }

        void Create() {
            NewCompanyRequest req = Check();
            // Setting None keeps the dialog open after a failed check so the user can correct the
            // marked field.
            if (req == null) { DialogResult = DialogResult.None; return; }
            Ui.Busy(_ok, delegate {
                // The result of the admin operation becomes CreatedPath; the request travels as a
                // JavaScriptSerializer JSON string next to the target directory.
                CreatedPath = AdminOps.Run("create-company", new System.Collections.Generic.Dictionary<string, string> {
                    { "dir", TargetDir }, { "request", new JavaScriptSerializer().Serialize(req) } });
                AdminUser = req.AdminUser;
                // Both output fields are set before the OK result, so a caller reads them after
                // ShowDialog returns.
                DialogResult = DialogResult.OK; Close();
            });
        }
    }
}
