/*
 * Shares a document as an A4 PDF over WhatsApp, either manually through a wa.me chat link plus the
 * clipboard and a drag source, or through a business-platform provider when one is configured. The
 * phone box is re-normalized on every edit for display, and Phone applies the same check but
 * throws before any send. MakePdf writes the file into a per-user folder and stores its path in
 * _pdf, which the drag label, the folder button, the preview and both send paths read afterwards.
 * The public static members let tests redirect the output folder, process launches and the
 * clipboard.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // نافذة إرسال مستند (فاتورة/سند) عبر واتساب. الرقم الافتراضي من بطاقة العميل
    // (رقم واتساب ثم الجوال ثم الهاتف). «مشاركة يدوية» تفتح
    // المحادثة مع الرقم وتنسخ الملف ليُلصق. لا يُفترض حساب تجاري في الوضع اليدوي.
    public sealed class WhatsAppSendForm : Form
    {
        readonly Document _d;
        readonly TextBox _phone = Ui.Txt(220), _msg = new TextBox { Multiline = true, Width = 620, Height = 80 };
        readonly TextBox _file = Ui.Txt(420);
        readonly Label _norm = DialogKit.Note("");
        readonly Label _drag = new Label
        {
            AutoSize = false, Width = 620, Height = 64, BorderStyle = BorderStyle.FixedSingle,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter, Visible = false,
            Cursor = Cursors.Hand, Name = "dragPdf", BackColor = System.Drawing.Color.FromArgb(234, 242, 251),
            Margin = new Padding(3, 8, 3, 3)
        };
        Core.Domain.Party _party;
        string _pdf;            // مسار ملف PDF الناتج للمعاينة/المشاركة اليدوية
        readonly Button _folder;
        public static string PdfDirOverride;                                     // اختبارات فقط
        public static Action<string> OpenForTests;                               // اختبارات: يسجّل بدل التشغيل
        public static Action<string> ClipboardForTests;                          // اختبارات: بديل الحافظة

        public WhatsAppSendForm(Document d) : base()
        {
            _d = d;
            var s = AppState.Session;
            _party = d.PartyId.HasValue ? new PartyService(s).Get(d.PartyId.Value) : null;
            var wa = Core.Services.MessageService.WhatsAppNumberFor(_party);
            // The starting number comes from the party's WhatsApp number, then a non-empty Mobile,
            // then Phone, and a document without a party starts with an empty box.
            _phone.Text = wa ?? (_party == null
                ? "" : (_party.Mobile != "" ? _party.Mobile : _party.Phone));
            _phone.Name = "phone";
            _msg.Text = "السلام عليكم ورحمة الله،\r\n" + "مرفق " + d.Type.NameAr + " رقم "
                        + d.DocNo + " بمبلغ " + Money.F(d.Total) + " ريال.\r\n" + s.Company.NameAr;
            _file.Text = Core.Services.MessageService.FileNameFor(d);
            // Norm runs on every edit and once now, so the normalized preview shows before the
            // user types.
            _phone.TextChanged += (x, e) => Norm();
            Norm();
            var f = Ui.Form2(1);
            f.Controls.Add(Ui.Lbl("lbl.mobile", false)); f.Controls.Add(_phone);
            f.Controls.Add(new Label());                             // جملة الرقم الدولي (كسر عمود)
            f.Controls.Add(_norm);
            f.Controls.Add(Ui.Lbl("lbl.notes", false)); f.Controls.Add(_msg);
            f.Controls.Add(new Label { Text = "اسم الملف", AutoSize = true }); f.Controls.Add(_file);
            f.Controls.Add(new Label());
            f.Controls.Add(DialogKit.Note("الرقم المعدّل هنا للإرسال فقط ولا يغيّر بطاقة العميل. الإرسال لا يرحّل المستند ولا ينشئ أي قيد.", System.Drawing.Color.DimGray));
            // سحب الملف وإفلاته داخل واتساب (مسار متوافق مع المتصفح لا يعتمد على API).
            _drag.MouseDown += (x, e) =>
            {
                // A drag starts only on a left-button press and only once the PDF exists on disk,
                // and the file is offered as a FileDrop copy so it can be dropped into a chat
                // window.
                if (e.Button != MouseButtons.Left || _pdf == null || !File.Exists(_pdf)) return;
                _drag.DoDragDrop(new DataObject(DataFormats.FileDrop, new[] { _pdf }), DragDropEffects.Copy);
            };
            _folder = DialogKit.Btn("فتح مجلد الملف", "openFolder", (x, e) => Ui.Run(delegate
            {
                // The /select switch opens the folder with the file highlighted, and the path is
                // quoted so spaces in it survive.
                if (_pdf != null && File.Exists(_pdf)) Open("explorer.exe", "/select,\"" + _pdf + "\"");
            }));
            _folder.Visible = false;
            f.Controls.Add(new Label()); f.Controls.Add(_drag);
            f.Controls.Add(new Label()); f.Controls.Add(_folder);
            var bar = Ui.Bar(DockStyle.Bottom);
            bar.Controls.Add(DialogKit.Btn("معاينة PDF", "preview", (x, e) => Ui.Run(delegate
            {
                // Preview regenerates the PDF each time, so a changed file name takes effect, then
                // reveals the drag label and opens the file with its default program.
                MakePdf();
                ShowDrag();
                Open(_pdf);
            })));
            bar.Controls.Add(DialogKit.Btn("مشاركة يدوية عبر واتساب", "manual", (x, e) => Ui.Run(Manual)));
            var api = DialogKit.Btn("إرسال عبر واتساب للأعمال", "api", (x, e) => Ui.Run(delegate
            {
                var p = WhatsAppCloudProvider.Load();
                // With no provider loaded, the button explains how to enable one instead of
                // sending.
                if (p != null) Api(p); else ExplainApi();
            }));
            bar.Controls.Add(api);
            bar.Controls.Add(DialogKit.Btn("إغلاق", "close", (x, e) => Close()));
            DialogKit.Dlg(this, "إرسال " + d.Type.NameAr + " رقم " + d.DocNo + " عبر واتساب", f, bar,
                new System.Drawing.Size(780, 460));
        }

        string Phone()
        {
            string r;
            // NormalizePhone returns the international digits without a plus sign, or null with a
            // reason in r, and that reason becomes the exception message.
            var e164 = Core.Services.MessageService.NormalizePhone(_phone.Text, out r);
            if (e164 == null) throw new BusinessException(r);
            return e164;
        }

        void Norm()
        {
            string r;
            var e164 = Core.Services.MessageService.NormalizePhone(_phone.Text, out r);
            // A valid number is shown as +digits in green and an invalid one shows the reason in
            // red.
            _norm.Text = e164 != null ? "الرقم الدولي: +" + e164 : r;
            _norm.ForeColor = e164 != null ? System.Drawing.Color.DarkGreen : System.Drawing.Color.DarkRed;
        }

        // إنشاء PDF باسم الملف المحدد، جاهز للمشاركة اليدوية.
        string MakePdf()
        {
            // The default folder sits under the user's Personal (Documents) folder, and
            // PdfDirOverride replaces it when set.
            var dir = PdfDirOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal), "المحور-واتساب");
            Directory.CreateDirectory(dir);
            // An empty name box falls back to FileNameFor, the result is passed through
            // SafeFileName, and .pdf is appended when missing, so "INV-12" becomes "INV-12.pdf".
            var name = AppPaths.SafeFileName(_file.Text.Trim().Length == 0
                ? Core.Services.MessageService.FileNameFor(_d) : _file.Text.Trim());
            if (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name += ".pdf";
            _pdf = Path.Combine(dir, name);
            // A file with the same name is deleted first so the wait loop below cannot mistake the
            // old file for the new output.
            if (File.Exists(_pdf)) File.Delete(_pdf);
            // الطباعة الحرارية ليست مناسبة للمشاركة (بكرة)؛ يُطبع بتنسيق A4.
            var doc = DocPrint.Create(new DocumentService(AppState.Session).Get(_d.Id), false);
            Printing.ToPdf(doc, _pdf, false);
            // Polls every 100 ms, at most 100 times (about 10 seconds), until the file exists and
            // is non-empty.
            for (int i = 0; i < 100 && (!File.Exists(_pdf) || new FileInfo(_pdf).Length == 0); i++)
                System.Threading.Thread.Sleep(100);
            if (!File.Exists(_pdf))
                throw new BusinessException("تعذّر إنشاء ملف PDF (طابعة Microsoft Print to PDF غير متاحة).");
            return _pdf;
        }

        // المسار الرسمي المجاني: ينشئ الملف، يفتح واتساب على الرقم مع النص، ويضع
        // الملف في الحافظة. لا إرسال تلقائيًا ولا حساب تجاري مفترض.
        void Manual()
        {
            // The number is validated first, so an invalid number aborts before any PDF is written
            // or chat is opened.
            var phone = Phone();
            MakePdf();
            if (ClipboardForTests != null) ClipboardForTests(_pdf);
            else
            {
                // A clipboard failure is logged and swallowed so the chat still opens, and the
                // drag label remains another way to attach the file.
                try { Clipboard.SetFileDropList(new StringCollection { _pdf }); }
                catch (Exception ex) { Ui.LogError(ex); }
            }
            // The link carries the digits without a plus sign and the message URL-encoded, so the
            // chat opens with the text prefilled but nothing is sent.
            Open("https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(_msg.Text));
            // Records the share against the document with status MANUAL and the file name.
            new MessageService(AppState.Session).Record(_d.Id, "wa-manual", phone,
                Path.GetFileName(_pdf), "MANUAL", null, "manual share opened", null);
            OfferToSaveMobile(phone);
            ShowDrag();
        }

        // تنبيه سحب الملف (عرض فقط؛ لا ضغط على أي زر إرسال الملف).
        void ShowDrag()
        {
            if (_pdf == null || !File.Exists(_pdf)) return;
            _drag.Text = Path.GetFileName(_pdf) +
                "\r\nاسحب الملف من هنا وأفلته في محادثة واتساب — أو اضغط Ctrl+V داخل المحادثة. (الإرسال بيدك؛ لم يُرسل شيء تلقائيًا)";
            _drag.Visible = true;
            _folder.Visible = true;
        }

        static void Open(string target, string args = null)
        {
            // When the test hook is set, the target and the arguments are passed as one
            // space-joined string and no process starts.
            if (OpenForTests != null) { OpenForTests(target + (args == null ? "" : " " + args)); return; }
            if (args == null) Process.Start(target);
            else Process.Start(target, args);
        }

        void ExplainApi()
        {
            var msg = "الإرسال التلقائي للفاتورة (PDF مرفق تلقائيًا) يتم عبر خدمة واتساب للأعمال الرسمية من Meta " +
                "(WhatsApp Business Platform)، وهي غير مفعّلة على هذا الجهاز بعد.\r\n\r\n" +
                "للتفعيل: اشترك في الخدمة برقم واتساب الأعمال الخاص بالمنشأة، ثم أدخل «معرّف الرقم» و«رمز الوصول» من حساب Meta في: الإعدادات ← إعدادات الربط.\r\n" +
                "(قد تحتسب Meta رسومًا على المحادثات.)\r\n\r\n" +
                "حتى ذلك الحين استخدم «مشاركة يدوية عبر واتساب»: تُفتح المحادثة والفاتورة منسوخة — اضغط Ctrl+V ثم إرسال.";
            // Only users with settings.edit are offered to open the integration settings, while
            // others only see the explanation.
            if (AppState.Session.Can("settings.edit"))
            {
                if (Ui.Confirm(msg + "\r\n\r\nفتح إعدادات الربط الآن؟"))
                    using (var f = new IntegrationSettingsForm()) f.ShowDialog(this);
            }
            else Ui.Info(msg);
        }

        // يعرض حفظ الجوال الدولي إلى البطاقة عند اختلافه.
        void OfferToSaveMobile(string to)
        {
            // Saving is offered only for a known party, a number starting with 9665 that differs
            // from the party's current WhatsApp number, and a user with parties.edit.
            if (_party == null || !to.StartsWith("9665")
                || Core.Services.MessageService.WhatsAppNumberFor(_party) == to
                || !AppState.Session.Can("parties.edit")) return;
            if (!Ui.Confirm("حفظ الرقم 0" + to.Substring(3) + " كجوال (واتساب) في بطاقة العميل «"
                           + _party.NameAr + "»؟")) return;
            var ps = new PartyService(AppState.Session);
            // The party is re-read so Mobile is changed on the latest stored copy, and _party is
            // then replaced so later checks compare against the saved number.
            var p2 = ps.Get(_party.Id);
            // Removes the first three digits and prefixes a zero, so 966512345678 is saved as
            // 0512345678.
            p2.Mobile = "0" + to.Substring(3);
            ps.Save(p2);
            _party = p2;
        }

        void Api(WhatsAppCloudProvider p)
        {
            var to = Phone();
            MakePdf();
            if (!Ui.Confirm("سيتم إرسال " + Path.GetFileName(_pdf) + " إلى +" + to
                           + " عبر واتساب للأعمال (قد تُحتسب رسوم). متابعة؟"))
                return;
            var ms = new MessageService(AppState.Session);
            var doc = new DocumentService(AppState.Session).Get(_d.Id);
            // Each confirmed send gets a new 32-hex-digit key, which is passed to SendViaProvider.
            var key = Guid.NewGuid().ToString("N");
            var r = ms.SendViaProvider(p, doc, to, _pdf, Path.GetFileName(_pdf), _msg.Text, key);
            OfferToSaveMobile(to);
            // The value returned by SendViaProvider is shown as the provider's reference, and the
            // message states that acceptance is not delivery.
            Ui.Info("قُبلت الرسالة لدى مزوّد واتساب (رقم " + r + ").\r\n"
                    + "هذا لا يعني التسليم؛ تأكيد التسليم يتطلب ربط Webhook غير مفعّل في هذا الإصدار.");
        }
    }
}
