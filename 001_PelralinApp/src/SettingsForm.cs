/*
 * Shows and edits the company's settings in one scrollable form: company data and national
 * address, period lock, backup options, print identity, tax invoices, and the logo and watermark
 * images. The constructor fills each control from the session's company record and from named
 * settings read through CompanyService, BackupProtection, SessionPolicy and TaxInvoiceService,
 * then lays them out in group boxes. Save writes the values back through the same services. Image
 * buttons go through SetImage or ClearImage, and both then call LoadImages to refresh the two
 * previews.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using L = Pelralin.Core.Localization.L;

namespace Pelralin.App
{
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Reads AppState.Session on every access rather than keeping a copy, so each use sees
        /// whatever session is current at that moment.
        /// </summary>
        Session S { get { return AppState.Session; } }

        readonly TextBox _nameAr = Ui.Txt(300), _nameEn = Ui.Txt(300), _vatNo = Ui.Txt(200),
                         _cr = Ui.Txt(200), _addr = Ui.Txt(300), _phone = Ui.Txt(200),
                         _curAr = Ui.Txt(120), _curEn = Ui.Txt(120), _vat = Ui.Num(110),
                         _bdir = Ui.Txt(300), _keep = Ui.Num(110);
        readonly CheckBox _inc = new CheckBox { Text = L.T("lbl.pricesIncVat"), AutoSize = true },
                          _neg = new CheckBox { Text = L.T("lbl.allowNegative"), AutoSize = true },
                          _autoBc = new CheckBox { Text = L.T("lbl.autoBarcode"), AutoSize = true },
                          _onExit = new CheckBox { Text = L.T("lbl.backupOnExit"), AutoSize = true };
        readonly CheckBox _lockOn = new CheckBox { Text = L.T("lbl.lockDate"), AutoSize = true };
        readonly DateTimePicker _lock = Ui.Date();
        readonly TextBox _actAr = Ui.Txt(300), _actEn = Ui.Txt(300), _addrEn = Ui.Txt(300);
        readonly TextBox _seller = Ui.Txt(300);
        readonly CheckBox _taxOn = new CheckBox { Text = L.T("lbl.taxEnabled"), AutoSize = true };
        readonly TextBox _every = Ui.Num(110), _bdir2 = Ui.Txt(300), _idleMin = Ui.Num(110);
        readonly TextBox _country = Ui.Txt(200), _region = Ui.Txt(200), _city = Ui.Txt(200),
                         _district = Ui.Txt(200), _street = Ui.Txt(300), _building = Ui.Txt(90),
                         _addNo = Ui.Txt(90), _postal = Ui.Txt(90), _email = Ui.Txt(300);
        /// <summary>
        /// Holds the national-address message. It is shown only when the constructor finds a
        /// problem, and it is not recalculated while fields are edited.
        /// </summary>
        readonly Label _addrWarn = new Label { AutoSize = true, ForeColor = Ui.Warn,
                                                MaximumSize = new Size(600, 0), UseMnemonic = false,
                                                Name = "addressWarning" };
        readonly PictureBox _logoBox = new PictureBox { Size = new Size(220, 100), SizeMode = PictureBoxSizeMode.Zoom,
                                                         BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                                                         Name = "logoPreview" };
        // The watermark gets its own frame next to the logo, so a different image can be set
        // without wondering whether it replaces both.
        readonly PictureBox _wmBox = new PictureBox { Size = new Size(140, 100), SizeMode = PictureBoxSizeMode.Zoom,
                                                       BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                                                       Name = "watermarkPreview" };

        /// <summary>
        /// Layout order matters here. Each group box is built from a grid of label and control
        /// pairs, and blank Labels fill the label cell wherever a control has no caption of its
        /// own.
        /// </summary>
        public SettingsForm()
        {
            Ui.Prepare(this, "frm.settings");

            // The company fields come from the session's Company object, while the backup,
            // activity and tax values below are read as separate named settings from the database.
            var a = S.Company;
            _nameAr.Text = a.NameAr; _nameEn.Text = a.NameEn; _vatNo.Text = a.VatNo;
            _cr.Text = a.CrNo; _addr.Text = a.Address; _phone.Text = a.Phone;
            _curAr.Text = a.CurrencyAr; _curEn.Text = a.CurrencyEn;
            _vat.Text = a.VatRate.ToString("0.##");
            _inc.Checked = a.PricesIncludeVat;
            _neg.Checked = a.AllowNegativeStock;
            _autoBc.Checked = ItemService.AutoBarcode(S.Db);

            _lockOn.Checked = a.LockDate != null;
            // With no stored lock date, the picker starts at yesterday. Its value is saved only if
            // the check box is ticked.
            _lock.Value = a.LockDate ?? DateTime.Today.AddDays(-1);
            _lock.Enabled = _lockOn.Checked;
            // Keeps the picker's enabled state in step with the check box whenever the box is
            // toggled, matching the initial state set just above.
            _lockOn.CheckedChanged += (s, e) => _lock.Enabled = _lockOn.Checked;

            _bdir.Text = CompanyService.GetSetting(S.Db, "backup.dir", AppPaths.DefaultBackupDir());
            _keep.Text = CompanyService.GetSetting(S.Db, "backup.keep", "30");
            // The stored flag is compared with "1", and "1" is also the default, so backup on exit
            // starts ticked when the setting is absent.
            _onExit.Checked = CompanyService.GetSetting(S.Db, "backup.onExit", "1") == "1";

            var p = Ui.Form2(2);
            Ui.Add(p, "lbl.nameAr", _nameAr);
            Ui.Add(p, "lbl.nameEn", _nameEn);
            Ui.Add(p, "lbl.vatNo", _vatNo);
            Ui.Add(p, "lbl.crNo", _cr);
            Ui.Add(p, "lbl.phone", _phone);
            Ui.Add(p, "lbl.email", _email);
            Ui.Add(p, "lbl.currency", _curAr);
            Ui.Add(p, "lbl.currencyEn", _curEn);
            _country.Text = a.Country; _region.Text = a.Region; _city.Text = a.City;
            _district.Text = a.District; _street.Text = a.Street; _building.Text = a.BuildingNo;
            _addNo.Text = a.AdditionalNo; _postal.Text = a.PostalCode; _email.Text = a.Email;
            // Building number and additional number accept 4 characters, and the postal code
            // accepts 5.
            _building.MaxLength = 4; _addNo.MaxLength = 4; _postal.MaxLength = 5;
            // These fields are forced to left-to-right entry regardless of the form's direction.
            foreach (var c in new[] { _building, _addNo, _postal, _email })
                c.RightToLeft = RightToLeft.No;

            _city.Name = "city"; _district.Name = "district"; _street.Name = "street";
            _building.Name = "buildingNo"; _postal.Name = "postalCode";
            Ui.Section(p, "lbl.nationalAddress");
            Ui.Add(p, "lbl.country", _country);
            Ui.Add(p, "lbl.region", _region);
            Ui.Add(p, "lbl.city", _city);
            Ui.Add(p, "lbl.district", _district);
            Ui.Add(p, "lbl.street", _street);
            Ui.Add(p, "lbl.buildingNo", _building);
            Ui.Add(p, "lbl.additionalNo", _addNo);
            Ui.Add(p, "lbl.postalCode", _postal);
            Ui.Add(p, "lbl.addressOther", _addr);     // free text, may stay empty

            // The next blank Label takes the caption cell, so the warning starts in the control
            // column and spans three columns.
            Ui.MakeRoom(p, p.ColumnCount);
            p.Controls.Add(new Label());
            p.Controls.Add(_addrWarn); p.SetColumnSpan(_addrWarn, 3);
            // When the VAT number is empty, the problem check is skipped and detail stays null,
            // which hides the warning. Otherwise NationalAddress.Problem returns the detail text,
            // or null when nothing is wrong.
            string prob, detail = string.IsNullOrWhiteSpace(a.VatNo) ? null
                                  : NationalAddress.Problem(a, out prob);
            // With a detail such as "postal code", the text becomes the localized message followed
            // by " (postal code)".
            _addrWarn.Text = detail == null ? "" : L.T("msg.completeNationalAddress") + " (" + detail + ")";
            _addrWarn.Visible = detail != null;
            Ui.Add(p, "lbl.vatRate", _vat);
            p.Controls.Add(new Label()); p.Controls.Add(_inc);
            p.Controls.Add(new Label()); p.Controls.Add(_neg);
            p.Controls.Add(new Label()); p.Controls.Add(_autoBc);

            var g = new GroupBox { Text = L.T("lbl.companyData"), Dock = DockStyle.Top, AutoSize = true };
            g.Controls.Add(p);

            var lk = Ui.Form2(1);
            lk.Controls.Add(_lockOn); lk.Controls.Add(_lock);
            lk.Controls.Add(new Label());
            lk.Controls.Add(new Label { Text = L.T("msg.lockExplain"), AutoSize = true,
                                         ForeColor = Color.DimGray, MaximumSize = new Size(600, 0) });
            var g2 = new GroupBox { Text = L.T("lbl.periodLock"), Dock = DockStyle.Top, AutoSize = true };
            g2.Controls.Add(lk);

            var bk = Ui.Form2(1);
            Ui.Add(bk, "lbl.backupDir", _bdir);
            bk.Controls.Add(new Label());
            bk.Controls.Add(Ui.Btn("btn.browse", (s, e) =>
            {
                // The dialog opens at the current path text, and the box changes only on OK, so
                // cancelling keeps the typed value.
                using (var d = new FolderBrowserDialog { SelectedPath = _bdir.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _bdir.Text = d.SelectedPath;
            }));
            Ui.Add(bk, "lbl.keepBackups", _keep);
            bk.Controls.Add(new Label());
            bk.Controls.Add(_onExit);
            // The copy for a different disk.
            _every.Text = BackupProtection.EveryHours(S.Db).ToString();
            _bdir2.Text = CompanyService.GetSetting(S.Db, "backup.dir2", "");
            _idleMin.Text = SessionPolicy.IdleMinutes(S.Db).ToString();
            _every.Name = "backupEveryHours"; _bdir2.Name = "backupDir2"; _idleMin.Name = "idleMinutes";
            Ui.Add(bk, "lbl.backupEveryHours", _every);
            Ui.Add(bk, "lbl.backupDir2", _bdir2);
            bk.Controls.Add(new Label());
            bk.Controls.Add(Ui.Btn("btn.browse", (s, e) =>
            {
                // Same browse pattern as the first backup folder, writing into the
                // second-directory box.
                using (var d = new FolderBrowserDialog { SelectedPath = _bdir2.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _bdir2.Text = d.SelectedPath;
            }));
            Ui.Add(bk, "lbl.idleMinutes", _idleMin);
            var g3 = new GroupBox { Text = L.T("lbl.backupOptions"), Dock = DockStyle.Top, AutoSize = true };
            g3.Controls.Add(bk);

            // Company activity, labelled as Arabic and English separately.
            _actAr.Text = CompanyService.GetSetting(S.Db, "company.activityAr", "");
            _actEn.Text = CompanyService.GetSetting(S.Db, "company.activityEn", "");
            _addrEn.Text = CompanyService.GetSetting(S.Db, "company.addressEn", "");
            _taxOn.Checked = TaxInvoiceService.Enabled(S.Db);
            _seller.Text = CompanyService.GetSetting(S.Db, "tax.sellerName", "");
            // Shows the Arabic name label as a cue in the seller box while it is empty.
            Ui.Cue(_seller, "lbl.nameAr");
            var ac = Ui.Form2(2);
            Ui.Add(ac, "lbl.activityAr", _actAr);
            Ui.Add(ac, "lbl.activityEn", _actEn);
            Ui.Add(ac, "lbl.addressEn", _addrEn);
            var g4 = new GroupBox { Text = L.T("lbl.printIdentity"), Dock = DockStyle.Top, AutoSize = true };
            g4.Controls.Add(ac);

            // Tax invoices.
            var tx = Ui.Form2(1);
            tx.Controls.Add(new Label()); tx.Controls.Add(_taxOn);
            Ui.Add(tx, "lbl.legalSellerName", _seller);
            tx.Controls.Add(new Label());
            tx.Controls.Add(new Label { Text = L.T("msg.taxExplain"), AutoSize = true,
                                         ForeColor = Color.DimGray, MaximumSize = new Size(640, 0) });
            var g5 = new GroupBox { Text = L.T("lbl.taxGroupSettings"), Dock = DockStyle.Top,
                                     AutoSize = true, Name = "taxGroup" };
            g5.Controls.Add(tx);

            // Only settings.edit enables the four image buttons, whereas the Save button below
            // also accepts period.lock.
            bool canEdit = S.Can("settings.edit");
            var bd = Ui.Form2(2);
            var logoBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            var bChooseL = Ui.Btn("btn.chooseLogo", (s, e) => PickImage(false));
            var bClearL = Ui.Btn("btn.removeLogo", (s, e) => ClearImage(false));
            bChooseL.Enabled = bClearL.Enabled = canEdit; logoBtns.Controls.Add(bChooseL); logoBtns.Controls.Add(bClearL);
            var wmBtns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, Margin = new Padding(0) };
            var bChooseW = Ui.Btn("btn.chooseWatermark", (s, e) => PickImage(true));
            var bClearW = Ui.Btn("btn.removeWatermark", (s, e) => ClearImage(true));
            bChooseW.Enabled = bClearW.Enabled = canEdit; wmBtns.Controls.Add(bChooseW); wmBtns.Controls.Add(bClearW);
            var logoFrame = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            logoFrame.Controls.Add(_logoBox); logoFrame.Controls.Add(logoBtns);
            var wmFrame = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            wmFrame.Controls.Add(_wmBox); wmFrame.Controls.Add(wmBtns);
            bd.Controls.Add(Ui.Lbl("lbl.companyLogo", false)); bd.Controls.Add(logoFrame);
            bd.Controls.Add(Ui.Lbl("lbl.watermarkImage", false)); bd.Controls.Add(wmFrame);
            var bdNote = new Label { Text = L.T("msg.brandingExplain"), AutoSize = true,
                                     ForeColor = Color.DimGray, MaximumSize = new Size(700, 0) };
            bd.Controls.Add(new Label()); bd.Controls.Add(bdNote); bd.SetColumnSpan(bdNote, 3);
            var g6 = new GroupBox { Text = L.T("lbl.brandingGroup"), Dock = DockStyle.Top,
                                     AutoSize = true, Name = "brandingGroup" };
            g6.Controls.Add(bd);
            LoadImages();

            var bar = Ui.Bar(DockStyle.Bottom);
            var bSave = Ui.Btn("btn.save", (s, e) => Save());
            // Save stays enabled if the user holds either permission. Save itself checks each one
            // for its own part.
            if (!S.Can("settings.edit") && !S.Can("period.lock")) bSave.Enabled = false;
            bar.Controls.Add(bSave);
            bar.Controls.Add(Ui.Btn("btn.close", (s, e) => Close()));

            // The Fill panel is added to the form first so it takes whatever space the bar and
            // header leave. Inside it, top-docked groups added later sit higher, so the company
            // data group appears first and the backup group last.
            var col = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            col.Controls.Add(g3); col.Controls.Add(g2); col.Controls.Add(g5);
            col.Controls.Add(g6); col.Controls.Add(g4); col.Controls.Add(g);
            Controls.Add(col);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.settings")));
        }

        /// <summary>
        /// Called once from the constructor and again after every image change, so the previews
        /// always reflect the stored bytes.
        /// </summary>
        void LoadImages()
        {
            // DocumentPrinter.Img copies the Bitmap while its stream is open, and unreadable bytes give
            // an empty preview instead of an exception.
            var logo = CompanyService.GetLogo(S.Db);
            var wm = CompanyService.GetWatermark(S.Db);     // null => uses the same logo
            _logoBox.Image = DocumentPrinter.Img(logo);
            // With no watermark stored, the watermark preview shows the logo instead. The tooltip
            // below tells the user which case applies.
            _wmBox.Image = DocumentPrinter.Img(wm ?? logo);
            new ToolTip().SetToolTip(_wmBox, L.T(wm == null ? "lbl.watermarkUsesLogo" : "lbl.watermarkCustom"));
        }

        /// <summary>Validate, then store through CompanyService.</summary>
        public void SetImage(bool watermark, byte[] bytes)
        {
            // Image.FromStream throws on bytes that are not a readable image. In that case nothing
            // is stored and the previews are not reloaded. The decoded image is disposed at once
            // because it is only needed for this check.
            using (var ms = new MemoryStream(bytes)) using (Image.FromStream(ms)) { /* validates */ }
            // The whole session is passed rather than just the database, unlike the SetSetting
            // calls.
            if (watermark) CompanyService.SetWatermark(S, bytes); else CompanyService.SetLogo(S, bytes);
            LoadImages();
        }

        /// <summary>
        /// Reads the whole chosen file into memory and passes it to SetImage inside Ui.Run.
        /// </summary>
        void PickImage(bool watermark)
        {
            // The filter lists PNG and JPEG extensions only, though SetImage itself accepts any
            // format that Image.FromStream can read.
            using (var d = new OpenFileDialog { Filter = L.T("flt.images") + "|*.png;*.jpg;*.jpeg" })
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                    Ui.Run(() => SetImage(watermark, File.ReadAllBytes(d.FileName)));
            }
        }

        /// <summary>
        /// Removes the stored logo or watermark after confirmation.
        /// </summary>
        void ClearImage(bool watermark)
        {
            // Stops without change when the user declines. Otherwise passing null to the setter
            // removes the stored image.
            if (!Ui.Confirm(L.T(watermark ? "msg.confirmRemoveWatermark" : "msg.confirmRemoveLogo"))) return;
            Ui.Run(() =>
            {
                if (watermark) CompanyService.SetWatermark(S, null); else CompanyService.SetLogo(S, null);
                // Once the watermark is cleared, the reload makes its preview fall back to the
                // logo.
                LoadImages();
            });
        }

        /// <summary>
        /// Two independent parts. The settings.edit block writes company, backup, print and tax
        /// values, and the lock-date part runs for every user who reaches Save.
        /// </summary>
        void Save()
        {
            Ui.Run(() =>
            {
                if (S.Can("settings.edit"))
                {
                    // Loads a fresh company record and overwrites only the fields this form shows,
                    // so any stored fields not on the form keep their database values.
                    var c = CompanyService.Load(S.Db);
                    c.NameAr = _nameAr.Text; c.NameEn = _nameEn.Text; c.VatNo = _vatNo.Text;
                    c.CrNo = _cr.Text; c.Address = _addr.Text; c.Phone = _phone.Text;
                    c.CurrencyAr = _curAr.Text; c.CurrencyEn = _curEn.Text;
                    c.Country = _country.Text; c.Region = _region.Text; c.City = _city.Text;
                    c.District = _district.Text; c.Street = _street.Text; c.BuildingNo = _building.Text;
                    c.AdditionalNo = _addNo.Text; c.PostalCode = _postal.Text; c.Email = _email.Text;
                    // The VAT rate was shown with format "0.##", so 15 appears as "15" and 2.5 as
                    // "2.5", and the text is parsed back here.
                    c.VatRate = Ui.ParseDec(_vat.Text);
                    c.PricesIncludeVat = _inc.Checked;
                    c.AllowNegativeStock = _neg.Checked;
                    CompanyService.SetSetting(S.Db, "items.autoBarcode", _autoBc.Checked ? "1" : "0");
                    CompanyService.Save(S, c);

                    CompanyService.SetSetting(S.Db, "backup.dir", _bdir.Text.Trim());
                    // The cast truncates toward zero, so "30.9" is stored as "30".
                    CompanyService.SetSetting(S.Db, "backup.keep", ((int)Ui.ParseDec(_keep.Text)).ToString());
                    CompanyService.SetSetting(S.Db, "backup.onExit", _onExit.Checked ? "1" : "0");
                    // The backup interval and second folder are passed untrimmed, unlike the first
                    // directory, and their storage is left to BackupProtection.
                    BackupProtection.SaveSchedule(S, (int)Ui.ParseDec(_every.Text), _bdir2.Text);
                    SessionPolicy.SetIdleMinutes(S, (int)Ui.ParseDec(_idleMin.Text));
                    // This destination check runs after the backup settings have already been
                    // written.
                    var bd = BackupProtection.CheckDestination(S.Db, _bdir.Text.Trim());
                    // The message appears only when the primary folder is on the same disk as the
                    // data and no second folder is set.
                    if (bd.SameDiskAsData && string.IsNullOrWhiteSpace(_bdir2.Text))
                        Ui.Error(bd.Message);   // a backup beside the data is not one
                    CompanyService.SetSetting(S.Db, "company.activityAr", _actAr.Text.Trim());
                    CompanyService.SetSetting(S.Db, "company.activityEn", _actEn.Text.Trim());
                    CompanyService.SetSetting(S.Db, "company.addressEn", _addrEn.Text.Trim());
                    // The tax switch and legal seller name are stored through TaxInvoiceService
                    // rather than as plain settings.
                    TaxInvoiceService.SaveSettings(S, _taxOn.Checked, _seller.Text);
                }
                // .Date drops any time part, so only the calendar day is compared and stored.
                DateTime? l = _lockOn.Checked ? _lock.Value.Date : (DateTime?)null;
                var a = l; var b = S.Company.LockDate;
                // Compares against the session's current lock date and calls SetLockDate only on a
                // real change. For example, unticked with none stored skips the call, and ticked
                // with the same day also skips it.
                if (a.HasValue != b.HasValue || (a.HasValue && a.Value != b.Value))
                    CompanyService.SetLockDate(S, l);

                // The saved message shows only if execution reaches this line, after both parts
                // have run.
                Ui.Info(L.T("msg.saved"));
            });
        }
    }
}
