/*
 * Sets up the Arabic and English wording for the laundry and pharmacy features. Each call pairs a
 * dotted key with its Arabic text and then its English text. LoadLaundryTexts and
 * LoadPharmacyTexts are the internal entry points. Each one adds its permission, error, note and
 * report texts, calls its private screen loader partway through, and then adds its slip captions.
 * Keys are grouped by prefix, such as mnu, btn, msg, err or rpt. Placeholders such as {0} stay in
 * the text for callers to fill in.
 */
using System;
using System.Collections.Generic;
using System.Resources;

namespace Pelralin.Core.Localization
{
    /// <summary>
    /// Bilingual (Arabic / English) strings, registered by key.
    /// </summary>
    public static partial class L
    {
        // key -> [arabic, english], indexed by language
        private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>();

        /// <summary>
        /// Shared by the whole process because it is static. Every call below passes the Arabic
        /// text before the English, which is the same order the Table comment gives for its
        /// two-entry arrays.
        /// </summary>
        public static bool Arabic;

        /// <summary>
        /// Holds the texts for the laundry screen, the setup form and the menus. It is private, and
        /// within this class it is called from LoadLaundryTexts, between the report columns and the
        /// claim-ticket captions.
        /// </summary>
        private static void LoadLaundryScreenTexts()
        {
            // The menu, toolbar and form captions come first. The labels and buttons of the intake
            // tab follow, in roughly the order they appear on screen.
            A("mnu.laundryMenu", "المغسلة", "Laundry");
            A("mnu.laundry", "شاشة المغسلة (الاستلام والتسليم)", "Laundry screen (intake and delivery)");
            A("mnu.laundrySetup", "إعداد المغسلة (الخدمات والأسعار)", "Laundry setup (services and prices)");
            A("mnu.laundryReports", "تقارير المغسلة", "Laundry reports");
            A("tb.laundry", "المغسلة", "Laundry");
            A("frm.laundry", "شاشة المغسلة", "Laundry screen");
            A("tab.laundryIntake", "استلام جديد", "New intake");
            A("tab.laundryBoard", "الطلبات", "Orders");
            A("lbl.laundryCustName", "اسم العميل", "Customer name");
            A("lbl.laundryExpressBox", "مستعجل", "Express");
            A("lbl.laundryPrintTags", "طباعة ملصقات القطع", "Print piece tags");
            A("col.laundryGarment", "القطعة", "Garment");
            A("col.laundryNote", "ملاحظة", "Note");
            A("btn.laundryPlus", "+ قطعة", "+ piece");
            A("btn.laundryMinus", "− قطعة", "− piece");
            A("btn.laundryQty", "العدد", "Quantity");
            A("btn.laundryNote", "ملاحظة", "Note");
            A("btn.laundryRemove", "حذف السطر", "Remove line");
            A("lbl.laundryPromise", "موعد التسليم", "Promised");
            A("lbl.laundryPayment", "الدفع", "Payment");
            A("lbl.laundryDeposit", "العربون", "Deposit");
            A("lbl.laundryDepositMode", "طريقة العربون", "Deposit method");
            // Explains how a split payment works: the user types the cash amount and the rest of
            // the total is taken as paid by card.
            A("lbl.laundryCashPart", "المدفوع نقداً (والباقي شبكة)", "Paid in cash (rest by card)");
            A("btn.laundryReceive", "استلام وطباعة الإيصال", "Receive and print");
            A("lbl.laundryCashCard", "نقداً + شبكة", "Cash + card");
            A("lbl.laundryPayLater", "عند التسليم (آجل)", "At delivery (on account)");
            // The Arabic text quotes the setup menu name with guillemets, while the English uses
            // escaped double quotes, so both name the same screen.
            A("msg.laundryNoServices", "لا توجد خدمات بعد: أضفها من «إعداد المغسلة».", "No services yet: add them in \"Laundry setup\".");
            A("msg.laundryQtyAsk", "عدد القطع (أو الأمتار للسجاد والستائر):", "Number of pieces (or metres for carpets and curtains):");
            A("msg.laundryNoteAsk", "ملاحظة على القطعة (بقعة، زرار ناقص…):", "Note on the piece (stain, missing button…):");
            A("lbl.laundryNewCustomer", "عميل جديد — يُسجَّل برقم الجوال عند الحفظ.", "New customer — registered by mobile number on saving.");
            // Three placeholders, in the same positions in both languages. With String.Format and
            // the values Sara, 25.00 and 2, the English gives "Sara — balance 25.00 — open orders:
            // 2".
            A("lbl.laundryCustomerInfo", "{0} — رصيده {1} — طلبات مفتوحة: {2}", "{0} — balance {1} — open orders: {2}");
            A("err.laundryCashPart", "اكتب المبلغ النقدي (أقل من الإجمالي)؛ الباقي يُدفع بالشبكة.", "Enter the cash part (less than the total); the rest is paid by card.");
            A("msg.laundryReceived", "تم الاستلام. إيصال رقم {0} — موعد التسليم {1}.", "Received. Receipt {0} — promised {1}.");
            A("lbl.laundryTags", "ملصقات القطع", "Piece tags");
            A("lbl.laundryShow", "عرض:", "Show:");
            // These are the filter choices on the orders board. The single-letter suffixes R, P,
            // Y, D and C repeat the receipt status letters used by the ls keys in
            // LoadLaundryTexts. The two lists are registered separately, so editing one does not
            // change the other.
            A("lf.open", "المفتوحة (لم تُسلَّم)", "Open (not delivered)");
            A("lf.late", "المتأخرة", "Late");
            A("lf.R", "مستلم", "Received");
            A("lf.P", "تحت التشغيل", "In process");
            A("lf.Y", "جاهز للتسليم", "Ready");
            A("lf.D", "تم التسليم", "Delivered");
            A("lf.C", "ملغى", "Cancelled");
            // The 60-day span is written into the caption only. If the range the board actually
            // shows ever changes, both language strings must change with it.
            A("lf.all", "الكل (آخر 60 يوماً)", "All (last 60 days)");
            A("col.laundryReceivedAt", "وقت الاستلام", "Received at");
            A("btn.laundryInProcess", "تحت التشغيل", "In process");
            A("btn.laundryReady", "جاهز", "Ready");
            A("btn.laundryDeliver", "تسليم للعميل", "Hand over");
            A("btn.laundryPay", "سداد", "Payment");
            A("btn.laundryReprint", "إعادة طباعة الإيصال", "Reprint receipt");
            A("btn.laundryTagsAgain", "طباعة الملصقات", "Print tags");
            A("btn.laundryHistory", "التفاصيل والسجل", "Details and history");
            A("btn.laundryCancel", "إلغاء الإيصال", "Cancel receipt");
            // Four counters in a fixed order. For example, the values 5, 3, 2 and 1 give "Received
            // 5 · In process 3 · Ready 2 · Late 1". Both language versions keep {0} to {3} in the
            // same order, so one set of arguments fills either language.
            A("lbl.laundryCounts", "مستلم {0} · تحت التشغيل {1} · جاهز {2} · متأخر {3}", "Received {0} · In process {1} · Ready {2} · Late {3}");
            A("msg.laundrySelect", "اختر طلباً من القائمة.", "Select an order in the list.");
            A("frm.laundryCollect", "تحصيل المتبقي", "Collect what is due");
            A("msg.laundryDue", "المتبقي على العميل: {0}", "Still due from the customer: {0}");
            A("btn.laundryPayCash", "نقداً", "Cash");
            A("btn.laundryPayCard", "شبكة", "Card");
            A("btn.laundryNoPayment", "تسليم بدون سداد (آجل)", "Hand over unpaid (on account)");
            A("msg.laundryNothingDue", "لا يوجد مبلغ متبقٍّ على هذا الإيصال.", "Nothing is due on this receipt.");
            A("msg.laundryPayAsk", "المبلغ المدفوع (المتبقي {0}):", "Amount paid (due {0}):");
            A("msg.laundryCancelAsk", "سبب إلغاء الإيصال رقم {0}:", "Reason to cancel receipt {0}:");
            // Shown when cancelling a receipt that has a payment on it. {0} is the amount already
            // paid, which the text says becomes the customer's credit.
            A("msg.laundryCancelCredit", "المدفوع على هذا الإيصال ({0}) يصبح رصيداً دائناً للعميل: رُدّه له بسند صرف، أو يُخصم من إيصاله القادم.", "What was paid on this receipt ({0}) becomes the customer's credit: refund it with a payment voucher, or use it on his next receipt.");
            A("msg.laundryCancelRefund", "يُرد للعميل {0} بنفس طريقة الدفع (الصندوق / البنك).", "{0} is refunded the way it was paid (cash drawer / bank).");
            // {0} is the receipt number and {1} a second value shown in brackets. The English and
            // the Arabic both use both placeholders, so a caller must always pass two arguments.
            A("msg.laundryCancelConfirm", "سيُصدر إشعار دائن بكامل الإيصال رقم {0} ({1}). متابعة؟", "A credit note for the whole receipt {0} ({1}) will be issued. Continue?");
            A("frm.laundrySetup", "إعداد المغسلة", "Laundry setup");
            A("tab.laundryServices", "الخدمات", "Services");
            A("tab.laundryPrices", "قائمة الأسعار", "Price list");
            A("tab.laundryGeneral", "الاستعجال ومواعيد التسليم", "Express and turnaround");
            // There are two versions of the price-list hint, one for prices that include VAT and
            // one for prices before VAT. The screen that uses them decides which one to show.
            A("lbl.laundryPricesIncVat", "الأسعار شاملة الضريبة كما يراها العميل. اكتب السعر في الخانة واضغط Enter؛ خانة فارغة = الخدمة غير متاحة للقطعة.", "Prices include VAT, as the customer sees them. Type the price in the cell and press Enter; an empty cell = service not offered for the garment.");
            A("lbl.laundryPricesExVat", "الأسعار قبل الضريبة. اكتب السعر في الخانة واضغط Enter؛ خانة فارغة = الخدمة غير متاحة للقطعة.", "Prices before VAT. Type the price in the cell and press Enter; an empty cell = service not offered for the garment.");
            A("lbl.laundryGarment", "القطعة", "Garment");
            A("btn.laundryAddGarment", "إضافة قطعة", "Add garment");
            A("lbl.laundryExpressPct", "زيادة المستعجل ٪", "Express surcharge %");
            A("lbl.laundryHours", "مدة التسليم العادية (ساعات)", "Normal turnaround (hours)");
            A("lbl.laundryExpressHours", "مدة المستعجل (ساعات)", "Express turnaround (hours)");
            // The hint states the express rule: each piece's price goes up by the set percentage,
            // and an earlier promise time is suggested.
            A("lbl.laundryGeneralHint", "المستعجل يرفع سعر كل قطعة بالنسبة المحددة، ويقترح موعد تسليم أقرب. يمكن تعديل موعد التسليم لكل إيصال عند الاستلام.", "Express raises each piece's price by the percentage and suggests an earlier promise. The promised time can be changed on each receipt at intake.");
            A("msg.laundrySaved", "تم حفظ إعدادات المغسلة.", "Laundry settings saved.");
            A("lbl.laundryYes", "نعم", "Yes");
            A("lbl.laundryNo", "لا", "No");
        }

        /// <summary>
        /// Internal entry point for the laundry texts. It registers the permissions, statuses,
        /// errors, notes and report captions. It then calls LoadLaundryScreenTexts and finally adds
        /// the claim-ticket captions, so running it once covers every laundry key here.
        /// </summary>
        internal static void LoadLaundryTexts()
        {
            // permission captions shown in user management
            A("perm.laundry.use", "شاشة المغسلة (الاستلام والتسليم)", "Laundry screen (intake and delivery)");
            // Each perm key has a matching scr caption just below it, which gives a short form of
            // the same right.
            A("perm.laundry.unpaid", "تسليم الملابس قبل سداد المتبقي", "Hand over garments before the balance is paid");
            A("perm.laundry.cancel", "إلغاء إيصال مغسلة (إشعار دائن)", "Cancel a laundry receipt (credit note)");
            A("scr.laundry", "شاشة المغسلة", "Laundry screen");
            A("scr.laundryUnpaid", "تسليم قبل السداد", "Deliver before payment");
            A("scr.laundryCancel", "إلغاء إيصال المغسلة", "Cancel laundry receipt");
            // receipt statuses
            A("ls.R", "مستلم", "Received");
            A("ls.P", "تحت التشغيل", "In process");
            A("ls.Y", "جاهز للتسليم", "Ready");
            A("ls.D", "تم التسليم", "Delivered");
            A("ls.C", "ملغى", "Cancelled");
            // messages thrown by application code
            A("err.laundryItemUsed", "هذا الصنف مستخدم في إيصالات المغسلة ولا يُحذف؛ أوقفه بدلاً من ذلك.", "This item is used on laundry receipts and cannot be deleted; deactivate it instead.");
            // The limits in these error texts, from 0 to 300 percent, from 1 hour to 60 days, and
            // 9 to 15 phone digits, are plain text. Any check that raises them has to use the same
            // numbers.
            A("err.laundryExpressPct", "زيادة الاستعجال بين 0 و 300٪.", "Express surcharge between 0 and 300%.");
            A("err.laundryHours", "مدة التسليم العادية من ساعة حتى 60 يوماً، ومدة المستعجل لا تزيد عليها.", "Normal turnaround from 1 hour to 60 days; express not longer than normal.");
            A("err.laundryGarmentType", "القطعة يجب أن تكون صنفاً خدمياً (لا يحرّك المخزون).", "A garment must be a service item (no stock).");
            A("err.laundryPrice", "السعر لا يكون سالباً.", "The price cannot be negative.");
            A("err.laundryNoPieces", "أضف قطعة واحدة على الأقل.", "Add at least one piece.");
            // {0} is the garment and {1} the service. The English puts both in double quotes, and
            // the Arabic in guillemets.
            A("err.laundryNoPrice", "لا يوجد سعر لـ «{0}» بخدمة «{1}». أضفه من إعداد المغسلة (الأسعار).", "No price for \"{0}\" with \"{1}\". Add it in Laundry setup (prices).");
            A("err.laundryPhoneForCredit", "الدفع عند التسليم يحتاج رقم جوال العميل.", "Pay at delivery needs the customer's mobile number.");
            A("err.laundryPhone", "رقم الجوال غير صحيح (9 إلى 15 رقماً).", "Invalid mobile number (9 to 15 digits).");
            // The deposit rule in words: a deposit is allowed only with pay at delivery, and it
            // must be less than the receipt total.
            A("err.laundryDeposit", "العربون يكون مع «الدفع عند التسليم» فقط، وأقل من إجمالي الإيصال.", "A deposit goes with \"pay at delivery\" only, and less than the receipt total.");
            A("err.laundryPromisePast", "موعد التسليم لا يكون في وقت مضى.", "The promised time cannot be in the past.");
            // Tells the user that another station is issuing a receipt at the same time and that
            // retrying is the way to go on.
            A("err.laundryBusy", "جهاز آخر يصدر إيصالاً الآن؛ أعد المحاولة.", "Another station is issuing a receipt now; try again.");
            A("err.laundryPayMode", "طريقة الدفع غير صحيحة.", "Invalid payment method.");
            // Both placeholders name statuses, {0} the current one and {1} the one requested.
            A("err.laundryStatus", "لا يُنقل الطلب من «{0}» إلى «{1}».", "The order cannot move from \"{0}\" to \"{1}\".");
            A("err.laundryCancelled", "الإيصال ملغى.", "The receipt is cancelled.");
            // {0} is the amount still due, which is the upper limit of the allowed range. The
            // lower limit of 0.01 is fixed in the text.
            A("err.laundryPayAmount", "المبلغ بين 0.01 والمتبقي على الإيصال ({0}).", "The amount must be between 0.01 and what is still due ({0}).");
            A("err.laundryNotReady", "الطلب «{0}»: يُسلَّم بعد أن يصبح «جاهز للتسليم».", "The order is \"{0}\": hand it over once it is \"Ready\".");
            A("err.laundryCancelReason", "اكتب سبب الإلغاء.", "Give a reason for the cancellation.");
            A("err.laundryNotOpen", "الطلب «{0}» ولا يُلغى.", "The order is \"{0}\" and cannot be cancelled.");
            A("err.laundryDupService", "الخدمة «{0}» موجودة.", "The service \"{0}\" already exists.");
            A("lbl.laundryExpress", "مستعجل", "Express");
            // Description lines for money received against a receipt. {0} is the receipt number,
            // in the deposit case and in the later-payment case alike.
            A("lbl.laundryDepositOf", "عربون إيصال مغسلة رقم {0}", "Deposit on laundry receipt {0}");
            A("lbl.laundryPaymentOf", "سداد إيصال مغسلة رقم {0}", "Payment of laundry receipt {0}");
            // note recorded on a customer created from the laundry screen
            A("lbl.laundryCustomerOf", "عميل مغسلة {0}", "Laundry customer {0}");
            A("lbl.laundryCustomerNote", "أُنشئ من شاشة المغسلة برقم الجوال", "Created from the laundry screen by mobile number");
            // order notes recorded for laundry activity
            A("lbl.laundryDeliveredUnpaid", "سُلّم وعلى العميل {0}", "Delivered with {0} still due");
            A("lbl.laundryLate", "متأخر", "Late");
            A("lbl.laundryCreditedElsewhere", "أُصدر إشعار دائن بكامل الإيصال من شاشة المبيعات", "Fully credited from the sales screens");
            A("lbl.laundryCreditLeft", "المدفوع {0} أصبح رصيداً دائناً للعميل", "{0} paid is now the customer's credit");
            // report captions and columns
            A("rpt.laundryByService", "المغسلة: القطع حسب الخدمة", "Laundry: pieces by service");
            A("rpt.laundryDaily", "المغسلة: الاستلام والتسليم اليومي", "Laundry: daily intake and delivery");
            A("rpt.laundryPending", "المغسلة: الطلبات المتأخرة والجاهزة غير المستلمة", "Laundry: late orders and ready orders not collected");
            A("col.laundryService", "الخدمة", "Service");
            A("col.laundryOrders", "الإيصالات", "Receipts");
            A("col.laundryPieces", "القطع", "Pieces");
            A("col.laundryReceived", "مستلم", "Received");
            A("col.laundryDelivered", "مُسلَّم", "Delivered");
            A("col.laundryCancelled", "ملغى", "Cancelled");
            A("col.laundryTicket", "رقم الإيصال", "Receipt no.");
            A("col.laundryCustomer", "العميل", "Customer");
            A("col.laundryPromised", "موعد التسليم", "Promised");
            A("col.laundryOpen", "المتبقي", "Due");
            // The screen texts are added here, after the report columns and before the slip
            // captions. The order only affects registration, since each key is distinct.
            LoadLaundryScreenTexts();
            // claim ticket slip captions
            A("gal.tab.Slip.laundry", "تذكرة الاستلام", "Claim ticket");
            A("gal.family.Slip.laundry", "تذكرة الاستلام (المغسلة)", "Claim ticket (laundry)");
            A("lbl.laundryTicketTitle", "تذكرة استلام", "Claim ticket");
        }

        // pharmacy counter screen
        private static void LoadPharmacyScreenTexts() {
            // main form menu entries
            A("mnu.pharmacyMenu", "الصيدلية", "Pharmacy");
            // The pharmacy counter captions: menus, search, the results grid and its columns, the
            // line buttons, the prescription box and payment.
            A("mnu.pharmacy", "كاشير الصيدلية", "Pharmacy counter");
            A("mnu.pharmacySetup", "بطاقات الأدوية وإعداد الصيدلية", "Drug cards and pharmacy setup");
            A("mnu.pharmacyReports", "تقارير الصيدلية", "Pharmacy reports");
            A("tb.pharmacy", "الصيدلية", "Pharmacy");
            A("frm.pharmacy", "كاشير الصيدلية", "Pharmacy counter");
            A("lbl.pharmSearch", "بحث:", "Search:");
            A("cue.pharmSearch", "باركود، اسم تجاري أو علمي…", "Barcode, trade or scientific name…");
            A("col.pharmScientificShort", "الاسم العلمي", "Scientific name");
            A("col.pharmStrength", "التركيز", "Strength");
            A("col.pharmFlags", "تنبيهات", "Flags");
            A("col.pharmShelf", "الرف", "Shelf");
            A("btn.pharmFind", "بحث", "Search");
            A("btn.pharmAdd", "إضافة للفاتورة", "Add to sale");
            A("btn.pharmAlternatives", "البدائل", "Alternatives");
            A("btn.pharmCard", "بطاقة الدواء", "Drug card");
            A("btn.pharmPlus", "+ واحد", "+ one");
            A("btn.pharmMinus", "− واحد", "− one");
            A("btn.pharmQty", "الكمية", "Quantity");
            A("btn.pharmRemove", "حذف السطر", "Remove line");
            // The label says prescription details are needed for a prescription-only or controlled
            // drug. The matching error is err.pharmRxRequired in LoadPharmacyTexts.
            A("lbl.pharmRxBox", "بيانات الوصفة (مطلوبة لدواء يُصرف بوصفة أو مراقب)", "Prescription (required for a prescription-only or controlled drug)");
            A("lbl.pharmRxDate", "تاريخ الوصفة", "Prescription date");
            A("lbl.pharmFacility", "المنشأة الصحية", "Health facility");
            A("btn.pharmPay", "دفع وطباعة (F9)", "Pay and print (F9)");
            A("lbl.pharmCashPart", "النقدي (والباقي شبكة)", "Cash part (rest by card)");
            // Short flag words shown in the Flags column of the results grid. Each one has a
            // longer label among the drug card keys further down.
            A("flag.pharmCd", "مراقب", "Controlled");
            A("flag.pharmRx", "بوصفة", "Rx");
            A("flag.pharmFridge", "ثلاجة", "Fridge");
            A("flag.pharmZero", "صفرية", "Zero-rated");
            A("lbl.pharmResults", "نتائج البحث عن «{0}»", "Results for \"{0}\"");
            A("msg.pharmSelect", "اختر صنفاً من القائمة.", "Select an item in the list.");
            // The counter warns before adding an item, with {0} as the item name. The sale itself
            // is refused later, by the check that raises err.pharmExpiredStock.
            A("msg.pharmNoValid", "«{0}»: لا توجد كمية صالحة (غير منتهية) — لن يُقبل البيع. راجع البدائل.", "\"{0}\": no valid (unexpired) quantity — the sale will be refused. Check the alternatives.");
            // {0} is the item name and {1} its nearest expiry, shown without any date format of
            // its own.
            A("msg.pharmSoon", "تنبيه: «{0}» أقرب صلاحية له {1}.", "Note: \"{0}\" nearest expiry {1}.");
            A("msg.pharmNoAlternatives", "لا توجد بدائل مسجلة لـ «{0}» (نفس الاسم العلمي).", "No alternatives recorded for \"{0}\" (same scientific name).");
            A("lbl.pharmAlternativesOf", "بدائل «{0}» — {1}", "Alternatives of \"{0}\" — {1}");
            A("msg.pharmQtyAsk", "الكمية:", "Quantity:");
            A("frm.drugCard", "بطاقة الدواء", "Drug card");
            A("lbl.pharmForm", "الشكل الصيدلاني", "Dosage form");
            A("lbl.pharmMaker", "الشركة المصنعة", "Manufacturer");
            A("lbl.pharmRegNo", "رقم التسجيل", "Registration no.");
            A("lbl.pharmRxOnly", "يُصرف بوصفة طبية", "Prescription only");
            A("lbl.pharmControlled", "دواء مراقب", "Controlled drug");
            A("lbl.pharmFridge", "يُحفظ في الثلاجة", "Refrigerated");
            A("lbl.pharmZeroRated", "دواء خاضع للنسبة الصفرية", "Zero-rated medicine");
            // The Arabic text surrounds the article number and the percentage with U+200E
            // left-to-right marks. These keep the digits and the percent sign in order inside
            // right-to-left text. Removing them can change where the numbers appear on screen.
            A("lbl.pharmZeroHint", "النسبة الصفرية للأدوية والمعدات الطبية المؤهلة حسب المادة \u200E35\u200E من اللائحة التنفيذية لنظام ضريبة القيمة المضافة والقوائم المعتمدة؛ يحددها الصيدلي لكل صنف. مستحضرات التجميل والمكملات غير المؤهلة تبقى بنسبة \u200E15%\u200E.", "Zero rate for qualifying medicines and medical equipment per Article 35 of the VAT Implementing Regulations and the approved lists; the pharmacist decides per item. Cosmetics and non-qualifying supplements stay at 15%.");
            A("frm.pharmacySetup", "بطاقات الأدوية وإعداد الصيدلية", "Drug cards and pharmacy setup");
            A("lbl.pharmWarnDays", "تنبيه قبل انتهاء الصلاحية (أيام)", "Warn before expiry (days)");
            A("msg.pharmSaved", "تم الحفظ.", "Saved.");
            A("lbl.pharmVatex", "سبب النسبة الصفرية في الفاتورة الإلكترونية", "Zero-rate reason on e-invoices");
            // The button and the two status labels below it all describe whether the company's
            // zero-rate reason is set for e-invoices.
            A("btn.pharmSetVatex", "اعتماد «الأدوية والمعدات الطبية» (VATEX-SA-35)", "Use \"Medicines and medical equipment\" (VATEX-SA-35)");
            A("lbl.pharmVatexOk", "معتمد: الأدوية والمعدات الطبية (VATEX-SA-35)", "Set: medicines and medical equipment (VATEX-SA-35)");
            A("lbl.pharmVatexMissing", "غير محدد — مطلوب لفواتير المرحلة الثانية التي فيها أدوية بنسبة صفرية", "Not set — required for Phase 2 invoices with zero-rated medicines");
            // {0} is the company's current zero-rate reason. The text warns that it will be
            // replaced for every zero-rated invoice, not just this one.
            A("msg.pharmVatexReplace", "سبب النسبة الصفرية الحالي للشركة هو {0}، وسيُستبدل بـ «الأدوية والمعدات الطبية» لكل الفواتير ذات النسبة الصفرية. متابعة؟", "The company's current zero-rate reason is {0}; it will be replaced by \"medicines and medical equipment\" for every zero-rated invoice. Continue?");
            A("lbl.pharmNoCard", "(بدون بطاقة دواء)", "(no drug card)");
        }

        /// <summary>
        /// Internal entry point for the pharmacy texts, built the same way as LoadLaundryTexts. It
        /// adds the permissions, errors and report captions, calls LoadPharmacyScreenTexts, and
        /// finally adds the prescription slip captions.
        /// </summary>
        internal static void LoadPharmacyTexts() {
            // permission captions shown in user management
            A("perm.pharm.use", "كاشير الصيدلية", "Pharmacy counter");
            // dispensing prescription medicines and controlled drugs needs the pharmacist right on top
            A("perm.pharm.rx", "صرف الأدوية بوصفة والأدوية المراقبة (الصيدلي)", "Dispense prescription-only and controlled drugs (pharmacist)");

            // The scr captions are short forms of the two perm rights above: counter use, and
            // dispensing by prescription or controlled drug.
            A("scr.pharmacy", "كاشير الصيدلية", "Pharmacy counter");
            A("scr.pharmDispense", "صرف بوصفة / مراقب", "Prescription / controlled dispensing");
            // thrown from application code
            A("err.pharmDrugStock", "الدواء صنف مخزني بتواريخ صلاحية؛ لا يُغيَّر نوعه ولا يُلغى تتبع الصلاحية ما دامت له بطاقة دواء.", "A drug is a stock item with expiry dates; its type and expiry tracking cannot change while it has a drug card.");
            // As with the laundry limits, the range of 1 to 730 days is written into both language
            // strings. It has to match whatever check raises this message.
            A("err.pharmWarnDays", "أيام التنبيه قبل انتهاء الصلاحية بين 1 و 730.", "Warning days before expiry between 1 and 730.");
            A("err.pharmNoLines", "أضف صنفاً واحداً على الأقل.", "Add at least one item.");
            // The pharmacy counter takes immediate payment only. Sales on account are sent to the
            // normal sales invoice.
            A("err.pharmNoCredit", "كاشير الصيدلية للدفع الفوري؛ البيع الآجل من فاتورة المبيعات العادية.", "The pharmacy counter is for immediate payment; sell on account from the normal sales invoice.");
            A("err.pharmPayMode", "طريقة الدفع غير صحيحة.", "Invalid payment method.");
            A("err.pharmRxRequired", "هذا البيع فيه دواء يُصرف بوصفة: اكتب رقم الوصفة واسم الطبيب واسم المريض.", "This sale has a prescription-only drug: enter the prescription number, the doctor and the patient.");
            A("err.pharmRxFuture", "تاريخ الوصفة لا يكون في المستقبل.", "The prescription date cannot be in the future.");
            // Three placeholders: the item name, the valid quantity and the expired quantity. For
            // example, Panadol, 4 and 6 gives "Panadol: only 4 valid in stock (6 expired, never
            // sold)".
            A("err.pharmExpiredStock", "«{0}»: الكمية الصالحة المتاحة {1} فقط (يوجد {2} منتهي الصلاحية لا يُباع).", "\"{0}\": only {1} valid in stock ({2} expired, never sold).");
            // Raised when a prescription-only or controlled drug shows up on an invoice outside
            // the pharmacy counter. It points the user back to the counter.
            A("err.pharmCounterOnly", "هذه الفاتورة فيها دواء يُصرف بوصفة أو مراقب: يُباع من كاشير الصيدلية فقط (بالوصفة وصلاحية الصيدلي).", "This invoice has a prescription-only or controlled drug: sell it from the pharmacy counter only (with the prescription and the pharmacist's right).");
            A("col.pharmUnknown", "صلاحية غير معروفة", "Unknown expiry");
            A("err.pharmShortStock", "«{0}»: الكمية المتاحة {1} فقط.", "\"{0}\": only {1} in stock.");
            A("lbl.pharmScientific", "الاسم العلمي (المادة الفعالة)", "Scientific name (active ingredient)");
            // A lowercase fragment, so it reads as part of a longer sentence rather than standing
            // alone. {0} is the number of days.
            A("lbl.pharmWarnDaysOf", "تنبيه قبل الانتهاء بـ {0} يوماً", "warning {0} days before expiry");
            // The titles and column headers for the three pharmacy reports, followed by their
            // columns.
            A("rpt.pharmRx", "الصيدلية: الأدوية المصروفة بوصفة", "Pharmacy: prescription drugs dispensed");
            A("rpt.pharmControlled", "الصيدلية: سجل الأدوية المراقبة", "Pharmacy: controlled-drug register");
            A("rpt.pharmAttention", "الصيدلية: أدوية تحتاج متابعة (نفدت، منتهية، قاربت الانتهاء)", "Pharmacy: drugs needing attention (out, expired, expiring)");
            A("col.pharmInvoice", "رقم الفاتورة", "Invoice no.");
            A("col.pharmDrug", "الصنف", "Item");
            A("col.pharmRxNo", "رقم الوصفة", "Prescription no.");
            A("col.pharmDoctor", "الطبيب", "Doctor");
            A("col.pharmPatient", "المريض", "Patient");
            A("col.pharmValid", "صالح", "Valid");
            A("col.pharmExpired", "منتهي", "Expired");
            A("col.pharmSoon", "قارب الانتهاء", "Expiring soon");
            A("col.pharmNearest", "أقرب انتهاء", "Nearest expiry");
            A("col.pharmAlternatives", "بدائل متاحة", "Alternatives in stock");
            // The counter and setup screen texts are added here. The prescription slip captions
            // are added after them.
            LoadPharmacyScreenTexts();
            // prescription slip captions
            A("gal.tab.Slip.pharmacy", "بطاقة الوصفة", "Prescription slip");
            A("gal.family.Slip.pharmacy", "بطاقة الوصفة (الصيدلية)", "Prescription slip (pharmacy)");
            A("lbl.pharmRxSlipTitle", "بطاقة وصفة طبية", "Prescription slip");
        }

    }
}
