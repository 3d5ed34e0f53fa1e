/*
 * Provides an offline activation dialog where the user enters the business legal name and fixed
 * identifier, generates a request code for this computer, copies or saves it, and later imports a
 * license file. The form reads the shared LicenseGate.Status when it is built and again after each
 * import, both to prefill the fields and to show the activation state. DeviceRequest builds the
 * request code from the current text of the two fields and places it in a read-only box. The copy
 * and save actions both use that box's text. Importing goes through LicenseVerifier, and the
 * status it returns decides whether a success or an error message is shown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Pelralin.Core.Licensing;

namespace Pelralin.App
{
    /// <summary>
    /// شاشة التفعيل المحلي (بدون إنترنت): إدخال بيانات المنشأة، إنشاء رمز الطلب لهذا الجهاز،
    /// حفظه/نسخه لإرساله للمالك، واستيراد ملف الترخيص.
    /// </summary>
    public sealed class ActivationForm : Form
    {
        /// <summary>
        /// The status line wraps at 720 pixels, and mnemonics are off so that an ampersand in a
        /// license message is shown as written rather than as an access key.
        /// </summary>
        private readonly Label _status = new Label
        {
            AutoSize = true,
            Font = Ui.BoldFont,
            Margin = new Padding(6, 8, 6, 8),
            MaximumSize = new Size(720, 0),
            UseMnemonic = false,
        };

        private readonly TextBox _name = Ui.Txt(420);
        private readonly TextBox _legal = Ui.Txt(260);
        /// <summary>
        /// Holds the encoded request and is read-only, so it only changes through MakeRequest. It
        /// is left-to-right and monospaced so the code is not laid out by the right-to-left
        /// direction of the rest of the form.
        /// </summary>
        private readonly TextBox _code = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Height = 90,
            Width = 700,
            Font = new Font("Consolas", 9f),
            RightToLeft = RightToLeft.No,
            Name = "requestCode",
        };

        public ActivationForm(string companyName, string legalId)
        {
            Ui.Prepare(this, "frm.activation");
            Text = "تفعيل البرنامج على هذا الجهاز";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _name.Name = "legalName";
            _legal.Name = "legalId";

            // تعبئة بيانات المنشأة إن وُجدت
            var st = LicenseGate.Status;
            // When a license is active, its stored company data takes precedence over the
            // constructor arguments, and a null from either source becomes empty text.
            _name.Text = st.Ok ? (st.License.CompanyName ?? "") : (companyName ?? "");
            _legal.Text = st.Ok ? (st.License.CompanyLegalId ?? "") : (legalId ?? "");

            var info = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(720, 0),
                Margin = new Padding(6, 4, 6, 8),
                UseMnemonic = false,
                Text = "خطوات التفعيل (مرة واحدة لكل جهاز، دون إنترنت):\r\n"
                     + "١) اكتب الاسم القانوني للمنشأة كما في السجل التجاري، والمعرّف الثابت (الرقم الضريبي أو رقم السجل التجاري).\r\n"
                     + "٢) اضغط \"إنشاء رمز الطلب\" ثم انسخه أو احفظه في ملف وأرسله إلى مالك البرنامج.\r\n"
                     + "٣) سيرسل لك المالك ملف ترخيص (.almolic) خاصاً بهذا الجهاز وهذه المنشأة؛ اضغط \"استيراد ملف الترخيص\" واختره.\r\n"
                     + "الترخيص دائم ولا يحتاج اتصالاً بالإنترنت. عند تغيير الجهاز أو اللوحة الأم يلزم ترخيص بديل من المالك.\r\n"
                     + "بدون تفعيل يمكنك الاطلاع على البيانات والتقارير وأخذ نسخة احتياطية، لكن لا يمكن تسجيل عمليات جديدة."
            };

            var fields = Ui.Form2();
            fields.Controls.Add(Ui.Lbl("الاسم القانوني للمنشأة"));
            fields.Controls.Add(_name);
            fields.Controls.Add(Ui.Lbl("المعرّف الثابت (الرقم الضريبي/السجل)"));
            fields.Controls.Add(_legal);

            var rows = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            rows.Controls.Add(Btn("إنشاء رمز الطلب", "makeRequest", (s, e) => MakeRequest()));
            // Copying is skipped while no code has been generated, because Clipboard.SetText
            // rejects empty text.
            rows.Controls.Add(Btn("نسخ الرمز", "copyRequest", (s, e) => { if (_code.Text.Length > 0) { Clipboard.SetText(_code.Text); Ui.Info("تم نسخ رمز الطلب."); } }));
            rows.Controls.Add(Btn("حفظ الرمز في ملف", "saveRequest", (s, e) => SaveRequest()));

            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(Btn("استيراد ملف الترخيص", "importLicense", (s, e) => Import()));
            bar.Controls.Add(Btn("إغلاق", "close", (s, e) => Close()));

            var body = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(10), Dock = DockStyle.Fill };
            body.Controls.Add(_status);
            body.Controls.Add(info);
            body.Controls.Add(fields);
            body.Controls.Add(rows);
            body.Controls.Add(_code);

            ShowStatus();
            Ui.Dialog(this, Ui.Header("تفعيل البرنامج"), body, bar, new Size(760, 560));
        }

        private static Button Btn(string text, string name, EventHandler h)
        {
            var b = new Button { Text = text, AutoSize = true, Name = name, Padding = new Padding(8, 3, 8, 3), Margin = new Padding(4) };
            b.Click += h;
            return b;
        }

        /// <summary>
        /// Rebuilds the status line from LicenseGate.Status. The license number is appended only
        /// when the status is active and carries a license, and the color switches between Ui.Ok
        /// and Ui.Warn.
        /// </summary>
        private void ShowStatus()
        {
            var s = LicenseGate.Status;
            _status.Text = (s.Ok ? "✔ مفعّل — " : "✖ غير مفعّل — ") + s.Message
                + (s.Ok && s.License != null ? "  (رقم الترخيص: " + s.License.LicenseId + ")" : "");
            _status.ForeColor = s.Ok ? Ui.Ok : Ui.Warn;
        }

        private void MakeRequest()
        {
            Ui.Run(() =>
            {
                // The request uses whatever is typed in the two fields at click time plus
                // AppState.Version. Editing the fields afterwards leaves the shown code unchanged
                // until it is generated again.
                var req = DeviceRequest.ForThisComputer(_name.Text, _legal.Text, AppState.Version);
                _code.Text = req.Encode();
            });
        }

        private void SaveRequest()
        {
            // Saving with no code first tries to generate one. The second check stops if the box
            // is still empty after that attempt, so an empty file is never written.
            if (_code.Text.Length == 0) MakeRequest();
            if (_code.Text.Length == 0) return;
            using (var dlg = new SaveFileDialog
            {
                Filter = "رمز طلب التفعيل|*.txt",
                FileName = "طلب-تفعيل-" + Environment.MachineName + ".txt",
            })
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    Ui.Run(() =>
                    {
                        // The file is written as UTF-8 without a byte order mark, so it holds only
                        // the code text.
                        File.WriteAllText(dlg.FileName, _code.Text, new UTF8Encoding(false));
                        Ui.Info("تم حفظ رمز الطلب في:\r\n" + dlg.FileName);
                    });
                }
            }
        }

        private void Import()
        {
            using (var dlg = new OpenFileDialog { Filter = "ملف ترخيص المحور المحاسبي|*.almolic|كل الملفات|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() =>
                {
                    // The status returned by the import decides which message is shown, while
                    // ShowStatus re-reads LicenseGate.Status for the status line.
                    var st = LicenseVerifier.Import(dlg.FileName);
                    ShowStatus();
                    if (st.Ok) Ui.Info("تم التفعيل بنجاح.\r\n" + st.Message);
                    else Ui.Error("لم يتم التفعيل: " + st.Message + (st.Detail != null ? "\r\n(" + st.Detail + ")" : ""));
                });
            }
        }
    }
}
