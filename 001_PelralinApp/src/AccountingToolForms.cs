/*
 * Builds four accounting dialogs: posting-account mapping, reconciliation, year-end closing, and
 * payment-device and WhatsApp settings. DialogKit supplies their buttons, notes and read-only
 * grids, and its Dlg method applies the shared Ui preparation and layout. Each form reads from
 * AppState.Session and creates service objects on that session when it loads or runs an action.
 * Most action buttons route their handlers through Ui.Run. The grids are rebuilt from anonymous
 * projections whenever data reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;
using Pelralin.Core.Localization;

namespace Pelralin.App
{
    internal static class DialogKit
    {
        public static System.Windows.Forms.Button Btn(string text, string name, EventHandler h)
        {
            // Autosized with padding so Arabic captions are not clipped; the handler is attached
            // before the button is returned, so callers can add it inline.
            var btn = new Button { Text = text, AutoSize = true, Name = name, Padding = new Padding(8, 3, 8, 3), Margin = new Padding(4) };
            btn.Click += h;
            return btn;
        }
        public static Label Note(string t, Color? c = null)
        {
            // MaximumSize with zero height wraps text at 760 pixels while letting the height grow.
            // UseMnemonic false shows ampersands literally. The colour falls back to black when c
            // is null.
            return new Label { Text = t, AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(6), UseMnemonic = false, ForeColor = c ?? System.Drawing.Color.Black };
        }
        /// <summary>
        /// Returns the same label so docking can be set inside an Add call.
        /// </summary>
        public static Label Top(Label l) { l.Dock = DockStyle.Top; return l; }
        public static DataGridView Grid()
        {
            // FullRowSelect with MultiSelect off keeps CurrentRow as the single chosen row, which
            // the forms read as their selected item.
            var g = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, MultiSelect = false };
            Ui.StyleGrid(g); return g;
        }
        public static Form Dlg(Form f, string title, Control body, Control bar, Size size)
        {
            // Ui.Prepare runs before the title and layout are set; Ui.Dialog then places the
            // header, body and button bar at the given size.
            Ui.Prepare(f, "frm.activation");
            f.Text = title; f.StartPosition = FormStartPosition.CenterParent; f.ShowInTaskbar = false;
            Ui.Dialog(f, Ui.Header(title), body, bar, size);
            return f;
        }
    }

    // -------- ربط حسابات الترحيل --------
    public sealed class AccountMappingForm : Form
    {
        readonly DataGridView _g = DialogKit.Grid();
        readonly ComboBox _acc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420 };
        /// <summary>
        /// Filled in the same order as the grid rows, so a row index is used directly as an index
        /// into this list.
        /// </summary>
        List<Pelralin.Core.Services.AccountMappingService.Mapping> _list;

        public AccountMappingForm()
        {
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(DialogKit.Btn("ربط الحساب المحدد", "setMapping", (s, e) => Ui.Run(SetSelected)));
            bar.Controls.Add(_acc);
            bar.Controls.Add(DialogKit.Btn("إغلاق", "close", (s, e) => Close()));
            var main = new Panel { Dock = DockStyle.Fill };
            // The grid is added before the top note; docking handles later-added controls first,
            // so the note takes the top strip and the grid fills the rest.
            main.Controls.Add(_g);
            main.Controls.Add(DialogKit.Top(DialogKit.Note("تحدد هذه الشاشة الحسابات التي تُرحَّل إليها العمليات القادمة. تغيير الربط لا يعدّل القيود المرحّلة سابقاً. حسابات المراقبة (العملاء/الموردين) يجب أن تكون حسابات تجميعية تتفرع منها حسابات الأطراف.")));
            // Each selection change rebuilds the account choices for the mapping in the selected
            // row.
            _g.SelectionChanged += (s, e) => FillAccounts();
            DialogKit.Dlg(this, "ربط حسابات الترحيل", main, bar, new Size(860, 520));
            // Runs after Dlg so the grid has data when the form first shows.
            Reload();
        }

        void Reload()
        {
            _list = new Pelralin.Core.Services.AccountMappingService(AppState.Session).List();
            // An unbound mapping shows the optional text when Optional is set, and the cross mark
            // otherwise. The type column reflects GroupAccount.
            _g.DataSource = _list.Select(m => new { م = m.Ar, الحساب = m.Account == null ? (m.Optional ? "(غير مربوط — اختياري)" : "✖ غير مربوط") : m.Account.Code + " - " + m.Account.NameAr, النوع = m.GroupAccount ? "تجميعي" : "فرعي" }).ToList();
        }

        void FillAccounts()
        {
            // Clearing first leaves the combo empty when no row is current.
            _acc.Items.Clear();
            if (_g.CurrentRow == null) return;
            var m = _list[_g.CurrentRow.Index];
            // Lists only active accounts whose group flag equals the mapping's GroupAccount and
            // whose nature is in Natures. A group mapping therefore never offers leaf accounts.
            foreach (var a in new Pelralin.Core.Services.AccountService(AppState.Session).All().Where(a => a.IsActive && a.IsGroup == m.GroupAccount && m.Natures.Contains(a.Nature)))
                _acc.Items.Add(new Ui.Opt(a.Id.ToString(), a.Code + " - " + a.NameAr));
        }

        void SetSelected()
        {
            // Needs both a selected row and a chosen account; otherwise it throws a
            // BusinessException carrying the prompt.
            if (_g.CurrentRow == null || _acc.SelectedItem == null) throw new BusinessException("اختر البند ثم الحساب.");
            var m = _list[_g.CurrentRow.Index];
            // Options store the account Id as a string, so it is parsed back to int for Set.
            new Pelralin.Core.Services.AccountMappingService(AppState.Session).Set(m.Key, int.Parse((string)((Ui.Opt)_acc.SelectedItem).Value));
            // Reloading rebinds the grid so the row shows the newly bound account.
            Reload(); Ui.Info("تم الربط. تُرحَّل العمليات القادمة إلى الحساب الجديد.");
        }
    }

    // -------- المطابقة --------
    public sealed class ReconciliationForm : Form
    {
        readonly DataGridView _g = DialogKit.Grid();
        /// <summary>
        /// Supplies the as-of date; Run uses only its date part.
        /// </summary>
        readonly DateTimePicker _d = Ui.Date();
        public ReconciliationForm()
        {
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(DialogKit.Btn("تشغيل المطابقة", "run", (s, e) => Ui.Run(Run)));
            bar.Controls.Add(_d);
            // GetClipboardContent can return null, so the clipboard is set only when content
            // exists.
            bar.Controls.Add(DialogKit.Btn("نسخ النتائج", "copy", (s, e) => { _g.SelectAll(); var dao = _g.GetClipboardContent(); if (dao != null) System.Windows.Forms.Clipboard.SetDataObject(dao); }));
            bar.Controls.Add(DialogKit.Btn("إغلاق", "close", (s, e) => Close()));
            var main = new Panel { Dock = DockStyle.Fill };
            main.Controls.Add(_g);
            main.Controls.Add(DialogKit.Top(DialogKit.Note("تتحقق المطابقة من توازن القيود، ومطابقة أرصدة العملاء والموردين لحسابات المراقبة، والمخزون للأستاذ العام، والضريبة للفواتير، وإجماليات الفواتير لقيودها. عند وجود فرق يظهر التفسير ولا يُنشأ أي قيد تسوية تلقائي.")));
            DialogKit.Dlg(this, "مطابقة الحسابات", main, bar, new Size(1000, 560));
            // Runs once on open with the picker's initial value. Unlike the button, this call is
            // not wrapped in Ui.Run.
            Run();
        }
        void Run()
        {
            var res = new Pelralin.Core.Services.ReconciliationService(AppState.Session).Run(_d.Value.Date);
            _g.DataSource = res.Select(x => new { الحالة = x.Ok ? "✔ مطابق" : "✖ فرق", البند = x.Name, المتوقع = Money.F(x.Expected), الفعلي = Money.F(x.Actual), الفرق = Money.F(x.Difference), التفسير = x.Explanation }).ToList();
            // Colours each row by the status text in cell 0, which is the first projected
            // property. A check mark gives green; anything else gives red.
            foreach (System.Windows.Forms.DataGridViewRow r in _g.Rows) r.DefaultCellStyle.ForeColor = System.Convert.ToString(r.Cells[0].Value).StartsWith("✔") ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed;
        }
    }

    // -------- إقفال السنة --------
    public sealed class YearEndForm : Form
    {
        readonly DateTimePicker _d = Ui.Date();
        public YearEndForm()
        {
            var c = AppState.Session.Company;
            // Defaults to the day before the next fiscal-year start. With a January first start,
            // this gives the last day of December of that year.
            _d.Value = c.FiscalYearStart.AddYears(1).AddDays(-1);
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(DialogKit.Btn("إقفال السنة", "close-year", (s, e) => Ui.Run(Run)));
            bar.Controls.Add(DialogKit.Btn("إلغاء", "cancel", (s, e) => Close()));
            var main = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            main.Controls.Add(DialogKit.Note("يُنشئ الإقفال قيداً واحداً (قيد إقفال السنة) يُقفل أرصدة الإيرادات والمصروفات حتى تاريخ نهاية السنة في حساب الأرباح المبقاة، ثم تُقفل الفترة فلا يمكن الترحيل بتاريخ سابق لها.\r\nقائمة الدخل للسنة المقفلة تبقى تُظهر نتيجتها. يجب ترحيل أو حذف المسودات أولاً، ولا يمكن إقفال نفس السنة مرتين."));
            main.Controls.Add(Ui.Lbl("lbl.date", false)); main.Controls.Add(_d);
            DialogKit.Dlg(this, "إقفال السنة المالية", main, bar, new Size(640, 320));
        }
        /// <summary>
        /// Runs in three steps: confirmation, an optional VAT-period warning, then closing.
        /// Declining either prompt returns without closing.
        /// </summary>
        void Run()
        {
            if (!Ui.Confirm("سيتم إقفال السنة المنتهية في " + _d.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " وقفل الفترة. متابعة؟")) return;
            // تنبيه عند وجود فترات ضريبية تغطي السنة ولم تُعتمد (لا يمنع الإقفال)
            if (AppState.Session.Can("vat.return.view"))
            {
                // The range runs from the day after the date one year earlier up to the year-end
                // date. An end on the last day of December covers January first through that day.
                var open = new Pelralin.Core.Services.VatReturnService(AppState.Session).OpenPeriods(_d.Value.Date.AddYears(-1).AddDays(1), _d.Value.Date);
                // Each open period is a start and end pair. The pairs are formatted and joined
                // with Arabic commas into the warning text.
                if (open.Count > 0 && !Ui.Confirm(L.T("vr.yearEndWarn", string.Join("، ", open.Select(p => Money.Dt(p[0]) + " – " + Money.Dt(p[1])).ToArray()))))
                    return;
            }
            // Close returns the new entry's id, which is then looked up to show its document
            // number.
            int id = new Pelralin.Core.Services.YearEndService(AppState.Session).Close(_d.Value.Date);
            Ui.Info("تم الإقفال (قيد رقم " + new Pelralin.Core.Services.DocumentService(AppState.Session).Get(id).DocNo + ").");
            Close();
        }
    }

    // -------- إعدادات أجهزة الدفع (مدى…) / واتساب --------
    public sealed class IntegrationSettingsForm : Form
    {
        readonly ComboBox _clearing = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
        readonly TextBox _phoneId = Ui.Txt(260), _token = Ui.Txt(420), _tpl = Ui.Txt(200);
        public IntegrationSettingsForm()
        {
            var s = AppState.Session;
            _token.UseSystemPasswordChar = true;
            foreach (var sb in new Pelralin.Core.Services.MasterService(s).CashBanks()) _clearing.Items.Add(new Ui.Opt(sb.Id.ToString(), sb.NameAr));
            // The default "0" is used when the setting is absent. If no cash or bank option has a
            // matching Id, the combo stays unselected.
            var cur = Pelralin.Core.Services.CompanyService.GetSetting(s.Db, "payment.clearingCashBankId", "0");
            foreach (Ui.Opt o in _clearing.Items) if ((string)o.Value == cur) _clearing.SelectedItem = o;
            // The token box is always left empty on load; only the phone ID and template are
            // restored.
            var w = Pelralin.Core.Services.WhatsAppCloudProvider.Load(); if (w != null) { _phoneId.Text = w.PhoneNumberId; _tpl.Text = w.TemplateName; _token.Text = ""; }
            var g = Ui.Form2(1);
            // The heading added by Section is assumed to be the last control, so its text is
            // overwritten with this group's title.
            Ui.Section(g, "lbl.companyGroup"); g.Controls[g.Controls.Count - 1].Text = "أجهزة الدفع (مدى وغيرها)";
            g.Controls.Add(Ui.Lbl("حساب التسوية لمدفوعات الأجهزة", false)); g.Controls.Add(_clearing); g.Controls.Add(new Label());
            g.Controls.Add(DialogKit.Note("لا يوجد في هذا الإصدار جهاز دفع مُعتمد مُتحقق منه. ربط أي جهاز (Hala، A920، NAMI، SURE…) يتطلب: الطراز الدقيق، المزوّد/البنك المُستحوِذ، وثائق التكامل الرسمية (ECR/SDK)، وتهيئة التاجر — ثم يُضاف كمحوّل معتمد ويُختبر على الجهاز الحقيقي. لا تُخزَّن أرقام البطاقات أو الرقم السري.", Color.DarkOrange));
            Ui.Section(g, "lbl.companyGroup"); g.Controls[g.Controls.Count - 1].Text = "واتساب للأعمال (اختياري)";
            g.Controls.Add(Ui.Lbl("معرّف رقم الهاتف (Phone number ID)", false)); g.Controls.Add(_phoneId);
            g.Controls.Add(Ui.Lbl("رمز الوصول (لا يُعرض بعد الحفظ)", false)); g.Controls.Add(_token);
            g.Controls.Add(Ui.Lbl("اسم القالب المعتمد (خارج نافذة 24 ساعة)", false)); g.Controls.Add(_tpl);
            g.Controls.Add(new Label());
            g.Controls.Add(DialogKit.Note("يتطلب الإرسال الآلي حساب WhatsApp Business Platform لدى Meta (أو مزوّد معتمد) برقم مسجّل ورمز وصول دائم، وقد تُفرض رسوم لكل محادثة. حالة \"تم التسليم/القراءة\" تحتاج Webhook على خادم إنترنت عام وليست ضمن هذا الإصدار؛ لذلك تظهر الرسائل المرسلة بحالة \"قُبلت لدى المزوّد\". بدون هذه الإعدادات تبقى \"المشاركة اليدوية\" متاحة.", Color.DimGray));
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(DialogKit.Btn("حفظ", "save", (s2, e) => Ui.Run(Save)));
            bar.Controls.Add(DialogKit.Btn("إغلاق", "close", (s2, e) => Close()));
            DialogKit.Dlg(this, "إعدادات أجهزة الدفع وواتساب", g, bar, new Size(820, 560));
        }
        void Save()
        {
            // The permission check happens before any setting is written.
            var s = AppState.Session; s.Demand("settings.edit");
            // The clearing account is written only when one is selected; otherwise the stored
            // value is kept.
            if (_clearing.SelectedItem != null) Pelralin.Core.Services.CompanyService.SetSetting(s.Db, "payment.clearingCashBankId", (string)((Ui.Opt)_clearing.SelectedItem).Value);
            // Credentials are saved only when both the phone ID and the token are non-empty; the
            // template may be blank. Because the token is never reloaded, saving without retyping
            // it leaves the stored credentials untouched.
            if (_phoneId.Text.Trim() != "" && _token.Text.Trim() != "")
            {
                // The elevation check throws before anything is written, so a non-elevated run
                // keeps the old credentials.
                if (!AdminOps.IsElevated) throw new BusinessException("حفظ بيانات اعتماد واتساب يتطلب تشغيل البرنامج كمسؤول (تُحفظ مشفّرة على مستوى الجهاز).");
                Pelralin.Core.Services.WhatsAppCloudProvider.Save(_phoneId.Text.Trim(), _token.Text.Trim(), _tpl.Text.Trim());
            }
            // The audit entry is written on every save, even when only the clearing account or
            // nothing changed. Its text holds no credential values.
            new Pelralin.Core.Services.AuditService(s.Db).Log(s.User, "settings", "Integrations", null, "clearing/whatsapp settings updated (no secrets logged)");
            Ui.Info("تم الحفظ."); Close();
        }
    }
}
