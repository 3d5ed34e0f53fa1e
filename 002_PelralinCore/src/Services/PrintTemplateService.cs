/*
 * Defines the printable layout of documents: a column descriptor, a template holding page, header,
 * party, footer, watermark, QR and table settings, and a static service that builds, loads, saves
 * and adjusts templates. Saved templates live as JSON rows in Settings under
 * "print.tpl.{docType}.{name}", and a separate "print.default.{docType}" row holds the name of the
 * default template for that type. Get reads a row and merges its columns with the code-built
 * template for the type, or returns that code-built template when no row exists. Before a fiscal
 * document prints, ApplyTaxRules returns a copy with mandatory fields switched on. Save, Delete,
 * SetDefault and RestoreBuiltIn all require the "settings.edit" permission.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;

namespace Pelralin.Core.Services
{
    // عمود من جدول المستند — يُخفى ما لا يحتاجه كل مستند.
    public sealed class PrintColumn
    {
        /// <summary>
        /// Normalize keeps only keys that BuiltIn defines for the document type, and ApplyForcedSet
        /// matches these exact strings, so a new key must be added in both places.
        /// </summary>
        public string Key;                              // num|code|item|unit|qty|price|discount|net|vatRate|vat|total|acode|account|desc|debit|credit
        public string HeaderAr;                         // فارغ = الترجمة الافتراضية
        public string HeaderEn;
        public string Align = "Auto";                   // Auto|Right|Center|Left
        public bool Visible = true;
        public float Width = 1;                         // وزن العرض النسبي

        public string Header(bool ar)
        {
            string custom = ar ? HeaderAr : HeaderEn;
            // An empty custom header for the requested language falls back to the localized text.
            // For example, Key "qty" with an empty HeaderEn looks up "pcol.qty".
            return string.IsNullOrEmpty(custom) ? L.T("pcol." + Key) : custom;
        }
    }

    // قالب الطباعة — يُخزَّن JSON في Settings بمفتاح «print.tpl.{نوع المستند}.{الاسم}».
    // القالب المضمَّن يُبنى في الشيفرة، ويمكن حفظ نسخة معدَّلة منه باسمه.
    public sealed class PrintTemplate
    {
        public string Name = "";
        public string DocType = "SI";
        public string Paper = "A4";                       // A4|A5|Letter
        public bool Landscape;
        public bool WatermarkEnabled;
        public int MarginTop = 12, MarginRight = 12, MarginBottom = 12, MarginLeft = 12;   // مم
        public string FontFamily = "Segoe UI";
        public float FontSize = 9;
        public float TitleSize = 15;

        // الترويسة
        public string HeaderAlign = "Center";             // Center|Split
        public bool ShowLogo = true;
        public string LogoPosition = "Right";             // Left|Right
        public int LogoHeightMm = 22;
        public bool ShowCompanyName = true, ShowAddress = true, ShowVatNo = true;
        public bool ShowCrNo = true, ShowPhone = true;
        public string Title = "";
        public string HeaderNote = "";

        // الطرف والمستند
        public bool ShowParty = true, ShowPartyVat = true, ShowPartyAddress = true, ShowPartyPhone = true;
        public bool ShowWarehouse = true, ShowPayment = true, ShowReference = true, ShowNotes = true;

        // التذييل
        public bool ShowPaymentTerms = true;
        public string FooterText = "";
        public bool ShowSignatures = true;
        public string SignatureLeft = "";
        public string SignatureRight = "";
        public bool ShowPageNumbers = true;
        public bool ShowStatusWatermark = true;

        public string TermsText = "";
        public int ValidityDays = 7;

        // العلامة المائية
        public string WatermarkSource = "Logo";      // Logo|Text
        public int WatermarkOpacity = 8;             // 2..40 %
        public int WatermarkSizePct = 55;            // 10..100 %
        public string WatermarkPosition = "Center";

        // التصميم
        public string Style = "Boxed";                    // Boxed|Elegant|Compact|Plain
        public float HeaderFontSize = 9.5f;               // حجم حقول الترويسة

        // QR
        public bool ShowQr = true;
        public int QrSizeMm = 32;
        public string QrPosition = "BottomLeft";          // BottomLeft|BottomRight|TopLeft|TopRight
        public bool ShowAmountWords = true;               // المبلغ كتابةً
        public bool BilingualHeaders = true;              // عنوان عربي مع EN (المستند وترويسة الجدول)
        public bool BoldTable = true;

        // الجدول
        public List<PrintColumn> Columns = new List<PrintColumn>();

        /// <summary>
        /// A JSON round trip produces a deep copy with a new Columns list and new PrintColumn
        /// objects. ApplyForcedSet relies on this to change column visibility without touching the
        /// caller's template.
        /// </summary>
        public PrintTemplate Clone()
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<PrintTemplate>(serializer.Serialize(this));
        }

        public string ToJson()
        {
            return new JavaScriptSerializer().Serialize(this);
        }

        /// <summary>
        /// The object is created with its default constructor before the JSON values are applied,
        /// so fields missing from older saved JSON keep the initial values declared in this class.
        /// </summary>
        public static PrintTemplate FromJson(string s)
        {
            return new JavaScriptSerializer().Deserialize<PrintTemplate>(s);
        }
    }

    public static class PrintTemplateService
    {
        /// <summary>
        /// This string is used as the display name and also as the key suffix when an edited copy
        /// of the built-in template is saved.
        /// </summary>
        public const string BuiltInName = "افتراضي";
        /// <summary>
        /// Save rejects any QrSizeMm outside this 25–60 mm range.
        /// </summary>
        public const int MinQrMm = 25, MaxQrMm = 60;
        /// <summary>
        /// Save rejects template names that contain a dot, so the name is always the final segment
        /// of the key and Names can strip everything before it.
        /// </summary>
        private const string Prefix = "print.tpl.";
        private const string DefaultPrefix = "print.default.";
        public static bool ItemDoc(string docType)
        {
            return DocType.Get(docType).Lines == LineKind.Items;
        }

        /// <summary>الإعداد الافتراضي لكل نوع — المرجع عند إضافة قالب جديد أو استعادة المضمَّن.</summary>
        public static PrintTemplate BuiltIn(string docType)
        {
            // These values override the class defaults. Margins are 10 mm instead of 12, and
            // signatures are hidden only on SI and QT.
            var t = new PrintTemplate
            {
                Name = BuiltInName,
                DocType = docType,
                Title = "",
                HeaderNote = "",
                FooterText = "",
                SignatureLeft = L.T("lbl.signature"),
                SignatureRight = L.T("lbl.receiver"),
                ShowSignatures = docType != "SI" && docType != "QT",
                MarginTop = 10, MarginBottom = 10, MarginLeft = 10, MarginRight = 10,
            };
            var def = DocType.Get(docType);
            if (def.Lines == LineKind.Items)
            {
                // Transfer and stock-count documents get no price, net, VAT or total columns. Net
                // and VAT are also hidden when the type has no VAT.
                bool cost = def.Stock != StockEffect.Transfer && def.Stock != StockEffect.Count;
                t.Columns.Add(new PrintColumn { Key = "num", Width = 0.5f });
                t.Columns.Add(new PrintColumn { Key = "code", Width = 0.9f });
                t.Columns.Add(new PrintColumn { Key = "item", Width = 3.2f });
                t.Columns.Add(new PrintColumn { Key = "unit", Width = 0.8f });
                t.Columns.Add(new PrintColumn { Key = "qty", Width = 0.75f });
                t.Columns.Add(new PrintColumn { Key = "price", Width = 1.0f, Visible = cost });
                t.Columns.Add(new PrintColumn { Key = "discount", Width = 0.8f, Visible = false });
                t.Columns.Add(new PrintColumn { Key = "net", Width = 1.0f, Visible = cost && def.HasVat });
                t.Columns.Add(new PrintColumn { Key = "vatRate", Width = 0.5f, Visible = false });
                t.Columns.Add(new PrintColumn { Key = "vat", Width = 0.9f, Visible = cost && def.HasVat });
                t.Columns.Add(new PrintColumn { Key = "total", Width = 1.1f, Visible = cost });
            }
            else
            {
                // Account-line documents use a separate set of columns. The debit column is hidden
                // on RV and the credit column on PV, so each of those vouchers shows one amount
                // column.
                t.Columns.Add(new PrintColumn { Key = "acode", Width = 1.0f });
                t.Columns.Add(new PrintColumn { Key = "account", Width = 2.4f });
                t.Columns.Add(new PrintColumn { Key = "desc", Width = 3.0f });
                t.Columns.Add(new PrintColumn { Key = "debit", Width = 1.1f, Visible = docType != "RV" });
                t.Columns.Add(new PrintColumn { Key = "credit", Width = 1.1f, Visible = docType != "PV" });
                t.ShowWarehouse = false;
                t.ShowPaymentTerms = false;
            }
            return t;
        }

        /// <summary>أسماء القوالب المحفوظة لنوع المستند + المضمَّن في المقدمة.</summary>
        public static List<string> Names(Db db, string docType)
        {
            // Each matching key has the prefix and document type removed, leaving only the
            // template name.
            var names = db.Query(
                "SELECT SKey FROM Settings WHERE SKey LIKE ?",
                r => Db.S(r, "SKey").Substring((Prefix + docType + ".").Length), Prefix + docType + ".%");
            // An ordinal sort keeps the order the same whatever the UI culture is.
            names.Sort(StringComparer.Ordinal);
            names.Insert(0, BuiltInName);
            // Distinct removes the second entry when an edited copy of the built-in template is
            // stored under BuiltInName, so that name appears once, at the front.
            return names.Distinct().ToList();
        }

        public static PrintTemplate Get(Db db, string docType, string name)
        {
            // For an empty name or the built-in name, a saved copy of the built-in takes priority.
            // Without one, the template built in code is returned.
            if (string.IsNullOrEmpty(name) || name == BuiltInName)
            {
                string default_ = CompanyService.GetSetting(db, Prefix + docType + "." + BuiltInName, null);
                return default_ != null ? Normalize(PrintTemplate.FromJson(default_), docType) : BuiltIn(docType);
            }
            string json = CompanyService.GetSetting(db, Prefix + docType + "." + name, null);
            // When the requested name has no row, the result is the built-in template, whose Name
            // is BuiltInName and not the requested name.
            return json != null ? Normalize(PrintTemplate.FromJson(json), docType) : BuiltIn(docType);
        }

        /// <summary>
        /// The DocType from the argument overwrites the stored one. Columns whose key BuiltIn does
        /// not define are dropped, and missing built-in columns are added at the end with their
        /// default width and visibility. For example, a stored SI list [item, qty, old] becomes
        /// [item, qty, num, code, unit, price, discount, net, vatRate, vat, total].
        /// </summary>
        private static PrintTemplate Normalize(PrintTemplate t, string docType)
        {
            var builtIn = BuiltIn(docType);
            t.DocType = docType;
            // JSON that holds a null column list would otherwise throw in the filter below.
            if (t.Columns == null) t.Columns = new List<PrintColumn>();
            // القالب المحفوظ مقطوع من زمن سابق يفتقد مفاتيح جاءت لاحقًا — تُكمَّل من المضمَّن.
            t.Columns = t.Columns.Where(c => builtIn.Columns.Any(x => x.Key == c.Key)).ToList();
            foreach (var c in builtIn.Columns)
            {
                if (!t.Columns.Any(x => x.Key == c.Key)) t.Columns.Add(c);
            }

            return t;
        }

        /// <summary>يفرض الحقول الإلزامية للمستند الضريبي على القالب.</summary>
        public static PrintTemplate ApplyTaxRules(Db db, Domain.Document d, PrintTemplate t)
        {
            // No issued invoice is passed here, and the template's own ShowQr setting is handed to
            // the fiscal facts.
            return ApplyForcedSet(FiscalPrintFacts.For(db, d, null, t.ShowQr), t);
        }

        /// <summary>تطبيق الحقول المفروضة على نسخة من القالب؛ يُعاد القالب كما هو لغير المستند الضريبي.</summary>
        public static PrintTemplate ApplyForcedSet(FiscalPrintFacts f, PrintTemplate t)
        {
            // Non-fiscal documents get back the same instance rather than a copy.
            if (!f.IsFiscal) return t;
            var result = t.Clone();
            if (f.ForceSeller)
            {
                result.ShowCompanyName = true;
                result.ShowAddress = true;
                result.ShowVatNo = true;
            }

            if (f.ForceBuyer)
            {
                result.ShowParty = true;
                result.ShowPartyAddress = true;
                result.ShowPartyVat = true;
            }

            // Forcing only ever turns columns on. A forced key that is not in the list, such as
            // "vat" on an account-line template, has no effect.
            foreach (var col in result.Columns)
            {
                if (f.ForceItemQtyPrice && (col.Key == "item" || col.Key == "qty" || col.Key == "price")) col.Visible = true;
                if (f.ForceLineVat && col.Key == "vat") col.Visible = true;
                if (f.ForceRateColumn && col.Key == "vatRate") col.Visible = true;
                if (f.ForceDiscountColumn && col.Key == "discount") col.Visible = true;
            }

            return result;
        }

        /// <summary>هل المستند فاتورة ضريبية قياسية: من الفاتورة الصادرة، أو من فاتورة الأصل
        /// للإشعار، أو من الرقم الضريبي للطرف.</summary>
        public static bool StandardKind(Db db, Domain.Document d, IssuedInvoice issued)
        {
            // Checks run in order: the issued invoice's kind, then the source invoice's kind for a
            // sales note, then the party. When the source invoice is not found, the check falls
            // through to the party.
            if (issued != null) return issued.Kind == "standard";
            var id = d.PartyId;
            if (DocumentService.IsSalesNote(d.DocType) && d.SourceDocId.HasValue)
            {
                var src = TaxInvoiceService.Get(db, d.SourceDocId.Value);
                if (src != null) return src.Kind == "standard";
            }

            if (!id.HasValue) return false;
            var pp = db.Query("SELECT * FROM Parties WHERE Id=?", PartyService.Map, id.Value);
            // The party counts as standard if it has a non-blank VAT number or is flagged as a tax
            // customer.
            return pp.Count > 0 && (!string.IsNullOrWhiteSpace(pp[0].VatNo) || pp[0].IsTaxCustomer);
        }

        /// <summary>القالب الافتراضي لنوع المستند.</summary>
        public static string DefaultName(Db db, string docType)
        {
            // With no default stored for the type, the built-in template is the default.
            return CompanyService.GetSetting(db, DefaultPrefix + docType, BuiltInName);
        }

        /// <summary>القالب الفعلي الذي تطبَعه الأوامر الأخرى.</summary>
        public static PrintTemplate Default(Db db, string docType)
        {
            // If the stored default names a template with no row, Get falls back to the built-in
            // template.
            return Get(db, docType, DefaultName(db, docType));
        }

        public static void Save(Session s, PrintTemplate t)
        {
            s.Demand("settings.edit");
            if (string.IsNullOrWhiteSpace(t.Name)) throw new BusinessException(L.T("err.required", L.T("lbl.templateName")));
            // The name is trimmed before the dot check and before it is used in the key, so
            // surrounding spaces never reach the key.
            t.Name = t.Name.Trim();
            if (t.Name.Contains(".")) throw new BusinessException(L.T("err.templateName"));
            // Accepted ranges are: margins at least 0, font 5–30, QR 25–60 mm, watermark opacity
            // 2–40, watermark size 10–100, header font 5–30, title 5–40 and validity 0–3650 days.
            if (t.MarginTop < 0 || t.MarginBottom < 0 || t.MarginLeft < 0 || t.MarginRight < 0
                || t.FontSize < 5 || t.FontSize > 30) throw new BusinessException(L.T("err.templateValues"));
            // A template with every column hidden would print an empty table, so it is rejected.
            if (!t.Columns.Any(c => c.Visible)) throw new BusinessException(L.T("err.templateColumns"));
            if (t.QrSizeMm < MinQrMm || t.QrSizeMm > MaxQrMm)
                throw new BusinessException(L.T("err.qrSizeMin", MinQrMm, MaxQrMm));
            // A sales invoice template cannot turn off the QR code.
            if (t.DocType == "SI" && !t.ShowQr) throw new BusinessException(L.T("err.qrRequired"));
            if (t.WatermarkOpacity < 2 || t.WatermarkOpacity > 40 || t.WatermarkSizePct < 10 || t.WatermarkSizePct > 100)
                throw new BusinessException(L.T("err.watermarkValues"));
            if (t.HeaderFontSize < 5 || t.HeaderFontSize > 30 || t.TitleSize < 5 || t.TitleSize > 40 || t.ValidityDays < 0 || t.ValidityDays > 3650)
                throw new BusinessException(L.T("err.templateValues"));
            // The key comes from t.DocType, so the caller must set it. Saving under BuiltInName
            // creates the copy that Get reads for the built-in template.
            CompanyService.SetSetting(s.Db, Prefix + t.DocType + "." + t.Name, t.ToJson());
            new AuditService(s.Db).Log(s.User, "update", nameof(PrintTemplate), null, t.DocType + "/" + t.Name);
        }

        public static void Delete(Session s, string docType, string name)
        {
            s.Demand("settings.edit");
            s.Db.Execute("DELETE FROM Settings WHERE SKey=?", Prefix + docType + "." + name);
            // The default is moved back to the built-in template only when the deleted template
            // was the default.
            if (DefaultName(s.Db, docType) == name) CompanyService.SetSetting(s.Db, DefaultPrefix + docType, BuiltInName);
            new AuditService(s.Db).Log(s.User, "delete", nameof(PrintTemplate), null, docType + "/" + name);
        }

        public static void SetDefault(Session s, string docType, string name)
        {
            s.Demand("settings.edit");
            // The name is not checked against saved templates. Default then resolves it through
            // Get.
            CompanyService.SetSetting(s.Db, DefaultPrefix + docType, name);
            new AuditService(s.Db).Log(s.User, "update", nameof(PrintTemplate) + "Default", null, docType + "/" + name);
        }

        public static PrintTemplate RestoreBuiltIn(Session s, string docType, string name)
        {
            s.Demand("settings.edit");
            if (name == BuiltInName)
            {
                // Deleting the saved copy makes Get return the template built in code again. This
                // branch writes no audit entry.
                s.Db.Execute("DELETE FROM Settings WHERE SKey=?", Prefix + docType + "." + BuiltInName);
                return BuiltIn(docType);
            }

            var t = BuiltIn(docType);
            t.Name = name;
            // Going through Save applies the same validation and audit entry as a user edit.
            Save(s, t);   // يستبدل القالب المحفوظ بهذا الاسم بإعدادات المضمَّن
            return t;
        }
    }
}
