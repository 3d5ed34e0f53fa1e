/*
 * Keeps a fixed in-memory table of VAT exemption reason codes, each with an id, a tax category
 * letter, and English and Arabic text. It offers lookups by id and by category. The table is built
 * once during type initialisation through the private C helper, and Find and ForCategory scan it
 * linearly. SettingKey builds per-category configuration key names under the same "zatca.vatex."
 * prefix that OosTextKey uses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pelralin.Core.Domain;
using System.Collections.Generic;

namespace Pelralin.Core.Zatca {
    /// <summary>
    /// ZATCA VAT Exemption Reason Codes (رمز سبب الإعفاء من الضريبة).
    /// Each code belongs to a tax category: E (exempt), Z (zero-rated) or O (free text).
    /// </summary>
    public static class ZatcaVatex
    {
        /// <summary>
        /// Fields are public and writable, and Find and ForCategory hand back the same objects held
        /// in All, not copies.
        /// </summary>
        public sealed class Code { public string Id, Category, En, Ar; }

        /// <summary>مفتاح إعداد نص السبب الحر للفئة O.</summary>
        public const string OosTextKey = "zatca.vatex.O.text";

        /// <summary>
        /// Private factory used by the All initialiser so that each table row fits on one line.
        /// </summary>
        static Code C(string id, string cat, string en, string ar)
        { return new Code { Id = id, Category = cat, En = en, Ar = ar }; }

        /// <summary>
        /// Returns the first entry whose Id matches by ordinal, case-sensitive comparison, or null
        /// when none does; a null id also gives null because no entry has a null Id.
        /// </summary>
        public static Code Find(string id) { return All.FirstOrDefault(c => c.Id == id); }

        /// <summary>
        /// Where runs lazily, so All is rescanned on each enumeration; the table uses only E, Z and
        /// O, and any other value gives an empty sequence.
        /// </summary>
        public static IEnumerable<Code> ForCategory(string cat) { return All.Where(c => c.Category == cat); }

        /// <summary>
        /// For example, SettingKey("E") gives "zatca.vatex.E"; OosTextKey is the key for "O" with
        /// ".text" appended.
        /// </summary>
        public static string SettingKey(string cat) { return "zatca.vatex." + cat; }

        /// <summary>
        /// Readonly fixes only the list reference, so entries can still be added or removed through
        /// it. VATEX-SA-OOS is the only entry in category O.
        /// </summary>
        public static readonly List<Code> All = new List<Code>
        {
            C("VATEX-SA-29",   "E", "Financial services mentioned in Article 29 of the VAT Regulations",                              "الخدمات المالية"),
            C("VATEX-SA-29-7", "E", "Life insurance services mentioned in Article 29 of the VAT Regulations",                         "عقد تأمين على الحياة"),
            C("VATEX-SA-30",   "E", "Real estate transactions mentioned in Article 30 of the VAT Regulations",                            "التوريدات العقارية المعفاة من الضريبة"),
            C("VATEX-SA-32",   "Z", "Export of goods",                                                                                    "صادرات السلع من المملكة"),
            C("VATEX-SA-33",   "Z", "Export of services",                                                                                 "صادرات الخدمات من المملكة"),
            C("VATEX-SA-34-1", "Z", "The international transport of Goods",                                                              "النقل الدولي للسلع"),
            C("VATEX-SA-34-2", "Z", "international transport of passengers",                                                             "النقل الدولي للركاب"),
            C("VATEX-SA-34-3", "Z", "services directly connected and incidental to a Supply of international passenger transport",       "الخدمات المرتبطة مباشرة أو عرضيًا بتوريد النقل الدولي للركاب"),
            C("VATEX-SA-34-4", "Z", "Supply of a qualifying means of transport",                                                          "توريد وسائل النقل المؤهلة"),
            C("VATEX-SA-34-5", "Z", "Any services relating to Goods or passenger transportation, as defined in article twenty five of these Regulations", "الخدمات ذات الصلة بنقل السلع أو الركاب، وفقاً للتعريف الوارد بالمادة الخامسة والعشرين من اللائحة التنفيذية لنظام ضريبة القيمة المضافة"),
            C("VATEX-SA-35",      "Z", "Medicines and medical equipment",          "الأدوية والمعدات الطبية"),
            C("VATEX-SA-36",      "Z", "Qualifying metals",                        "المعادن المؤهلة"),
            C("VATEX-SA-EDU",     "Z", "Private education to citizen",             "الخدمات التعليمية الخاصة للمواطنين"),
            C("VATEX-SA-HEA",     "Z", "Private healthcare to citizen",            "الخدمات الصحية الخاصة للمواطنين"),
            C("VATEX-SA-MLTRY",   "Z", "supply of qualified military goods",       "توريد السلع العسكرية المؤهلة"),
            C("VATEX-SA-OOS",     "O", "Reason is free text, to be provided by the taxpayer on case to case basis.", "السبب يتم تزويده من قبل المكلف على أساس كل حالة على حدة"),
        };
    }
}
