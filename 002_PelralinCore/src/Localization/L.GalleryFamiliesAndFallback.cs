/*
 * Fills the localisation table of the partial class L from one loader that calls A once per key,
 * with the Arabic text first and the English text second. Keys fall into groups by prefix: scr.
 * and perm. for the reprint screen and its permission, gal.family. for document families, mnu.,
 * frm., btn. and gal. for the entry points and gallery, lay. and tpl. for converting the fallback
 * settings, and des. and lint. for designer settings and checks. Texts holding {0} expect a value
 * to be filled in by the caller, and both language versions of such a text carry the same
 * placeholder.
 */
namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Registers the texts for the reprint permission, the document families, the gallery and
        /// designer entry points, and the fallback settings. It also registers more designer
        /// settings, some under keys that LoadTemplateDesignerTexts registers too.
        /// </summary>
        private static void LoadGalleryFamilyAndFallbackTexts()
        {
            // The screen key and the permission key below it name one action: reprinting with the
            // current template instead of the one the document was first printed with.
            A("scr.printReprintOther", "نماذج الطباعة: إعادة الطباعة بالنموذج الحالي", "Print templates: reprint with the current template");
            A("perm.print.reprint.other", "إعادة طباعة مستند بالنموذج الحالي بدل نموذج طباعته الأولى", "Reprint a document with the current template instead of its original one");
            // The six family names use the gal.family. prefix with a suffix per document kind.
            // LoadTemplateDesignerTexts registers three of the same texts under gal.familySales,
            // gal.familyQuote and gal.familyPurchase, so a wording change here is not seen under
            // those keys.
            A("gal.family.SalesDoc", "فواتير المبيعات والإشعارات", "Sales invoices and notes");
            A("gal.family.Quote", "عروض الأسعار والطلبيات", "Quotations and orders");
            A("gal.family.PurchaseDoc", "المشتريات", "Purchases");
            A("gal.family.Voucher", "سندات القبض والصرف", "Receipt and payment vouchers");
            A("gal.family.Journal", "القيود", "Journal entries");
            A("gal.family.StockDoc", "مستندات المخزون", "Stock documents");

            // mnu.printGallery and mnu.printSetup carry the same text, so both menu entries read
            // alike; frm.printGallery is the window title.
            A("mnu.printGallery", "تصميم نماذج الطباعة", "Print template designer");
            A("frm.printGallery", "تصميم نماذج الطباعة — المعرض والمصمّم", "Print template designer — gallery and designer");
            A("mnu.printSetup", "تصميم نماذج الطباعة", "Print template designer");
            A("frm.printLayout", "الإعداد الاحتياطي للطباعة (القديم)", "Fallback print settings (classic)");
            A("gal.legacy", "الإعداد الاحتياطي (القديم)…", "Fallback settings (classic)…");
            A("gal.legacyTip", "الشكل الأصلي للبرنامج الذي يُطبع به أي مستند لم تختر له نموذجًا، أو عند تعذّر نموذجك — ومنه «حوّل إلى المصمّم».", "The approved layout used for any document without a template of yours, or when your template cannot be used — and «Convert to the designer».");
            A("lay.convert", "حوّل إلى المصمّم", "Convert to the designer");
            A("lay.convertTip", "ينشئ مسودة في المصمّم الجديد بنفس الورق والهوامش والخط والأعمدة والنصوص — لتراجعها وتنشرها. لا يتغيّر شيء في الطباعة الحالية.", "Creates a draft in the new designer with the same paper, margins, font, columns and texts — review and publish it. Current printing does not change.");
            // {0} is the name of the draft made by the conversion, and the text tells the user the
            // steps still needed before it prints: review, publish, then make it the default.
            A("lay.converted", "أُنشئت مسودة «{0}». راجعها هنا ثم «نشر»، ومن «تصميم نماذج الطباعة» اختر «اجعله الافتراضي».", "Draft «{0}» created. Review it here, «Publish» it, then «Make it the default» in «Print template designer».");
            A("lay.fallbackNote", "هذا هو الإعداد الاحتياطي: يُطبع به الشكل الأصلي لأي مستند لم يُعيَّن له نموذج من «تصميم نماذج الطباعة»، وعند تعذّر النموذج.", "These are the fallback settings: the approved layout for any document without a template from «Print template designer», and when a template cannot be used.");
            // {0} takes the source name, so a source named Invoice gives «Invoice — converted from
            // the classic settings».
            A("tpl.convertedName", "{0} — محوّل من الإعداد القديم", "{0} — converted from the classic settings");
            A("gal.paper", "المقاس", "Paper");
            // The Arabic version wraps {0} in U+200E left-to-right marks so a paper name such as
            // A4 keeps its left-to-right order inside right-to-left text; the English version
            // needs no marks.
            A("gal.paperOf", "\u200E{0}\u200E", "{0}");
            A("gal.roll80", "80 مم", "80 mm");
            A("gal.roll58", "58 مم", "58 mm");
            A("gal.scopeUser", "أنا فقط ({0})", "Only me ({0})");
            A("prt2.manyParties", "متعددون (انظر السطور)", "Several (see the lines)");

            // In the Arabic text the example colour is wrapped in U+200E marks so the # stays at
            // its start when shown right to left.
            A("des.accentInvalid", "لون غير صحيح — اكتبه مثل \u200E#1F4E79\u200E أو اختر من «…».", "Invalid colour — type it like #1F4E79 or pick with «…».");
            A("des.pickColour", "…", "…");
            A("gal.scopeUserOf", "المستخدم {0}", "User {0}");
            A("lint.paper", "مقاس الورق «{0}» غير مسموح لهذا النوع من المستندات.", "Paper «{0}» is not allowed for this kind of document.");
            A("lint.digits", "الأرقام إما لاتينية أو هندية في المستند كله.", "Digits are either Latin or Hindi in the whole document.");
            // This key is also registered in LoadTemplateDesignerTexts with a different version number. Which text
            // is shown depends on how A handles a repeated key and on which loader runs last.
            A("err.tplImagesLater", "الملف يحتوي على صور — الصور داخل النماذج تأتي في الإصدار 3.29.2.", "The file carries images — template images arrive with version 3.29.2.");
            A("btn.templateGallery", "تصميم نماذج الطباعة…", "Print template designer…");
            A("btn.printCurrentTemplate", "طباعة بالنموذج الحالي…", "Print with the current template…");

            A("des.settings", "إعدادات النموذج…", "Template settings…");
            // These keys (des.font, des.baseSize, des.accent, des.language, des.langAr,
            // des.langArEn) are also registered in LoadTemplateDesignerTexts, some with different wording. The
            // same dependency on A and load order applies.
            A("des.font", "الخط", "Font");
            A("des.baseSize", "حجم الخط الأساسي (نقطة)", "Base font size (pt)");
            A("des.accent", "لون التمييز", "Accent colour");
            A("des.language", "لغة العناوين", "Captions");
            A("des.langAr", "عربي", "Arabic");
            A("des.langArEn", "عربي وإنجليزي", "Arabic and English");
            A("des.digits", "الأرقام", "Digits");
            A("des.digitsLatin", "عربية 123", "Western 123");
            A("des.digitsHindi", "هندية ١٢٣", "Arabic-Indic ١٢٣");
            A("des.accentBad", "اكتب اللون بالشكل #RRGGBB", "Type the colour as #RRGGBB");
        }
    }
}
