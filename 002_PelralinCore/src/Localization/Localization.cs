/*
 * Holds every visible UI text as a key mapped to an Arabic/English pair, and serves the text for
 * the language the Arabic flag currently selects. The static constructor fills the Table
 * dictionary once, through LoadCore and then LoadUi, before any member of L is first used. The
 * private helper A is the only writer shown: it stores a two-element array with Arabic at index 0
 * and English at index 1. T reads those pairs back, optionally passing them through string.Format,
 * and MissingTranslations scans them for a blank side. LoadRestaurantTexts registers the
 * restaurant/cafe texts through the same helper.
 */
using System;
using System.Collections.Generic;

namespace Pelralin.Core.Localization
{
    /// <summary>
    /// نظام الترجمة: كل نص ظاهر في الواجهة له مفتاح هنا بنسختين (عربي / English).
    ///   • المفاتيح تبدأ بتجميعة: btn. زر — lbl. وسم — col. عمود — frm. نافذة —
    ///     mnu. قائمة — gal. قالب تقرير — kind. نوع سجل. حركة.
    /// </summary>
    public static partial class L
    {
        /// <summary>
        /// The runtime runs this once per application domain, before the first access to any member
        /// of L, so lookups never see a half-built table unless a loader throws.
        /// </summary>
        static L()
        {
            // Loaders run in this order, and A overwrites on a repeated key, so a key defined by
            // both loaders keeps the text from LoadUi.
            LoadCore();
            LoadUi();
        }

        /// <summary>
        /// Registers or replaces one entry; a second call with the same key silently wins rather
        /// than failing, so duplicate keys across loaders never raise an error.
        /// </summary>
        private static void A(string key, string ar, string en)
        {
            // Index 0 is Arabic and index 1 is English; T and MissingTranslations both depend on
            // this fixed order and on the array always holding two elements.
            Table[key] = new[] { ar, en };
        }

        /// <summary>النص الحالي للمفتاح. إن لم يوجد المفتاح يُعاد المفتاح نفسه ليظهر الخطأ صراحة.</summary>
        public static string T(string key)
        {
            // Filled by TryGetValue only when the key exists; otherwise it is unused.
            string[] pair;
            // The language is read on every call rather than cached, so flipping the Arabic flag
            // changes the very next lookup without reloading the table.
            if (Table.TryGetValue(key, out pair)) return Arabic ? pair[0] : pair[1];
            // Falling back to the raw key makes an unregistered text show up on screen as
            // something like "btn.unknown" instead of an empty label.
            return key;
        }

        /// <summary>نص مع بدائل:  L.T("err.missing", "اسم العميل").</summary>
        public static string T(string key, params object[] args)
        {
            // The text is looked up first, then formatted; with English selected,
            // T("err.resClash", "Family", "20:00") yields: The table is booked for "Family" at
            // 20:00. A text holding {1} given only one argument throws FormatException, and a
            // missing key is returned as-is because it has no placeholders.
            return string.Format(T(key), args);
        }

        /// <summary>هل للمفتاح ترجمة (أياً كانت اللغة)؟</summary>
        public static bool Has(string key) { return Table.ContainsKey(key); }

        /// <summary>مفاتيح ناقصة الترجمة بإحدى اللغتين (للاختبار الشامل).</summary>
        public static List<string> MissingTranslations()
        {
            // Returns an empty list when every pair has both sides filled, or when the table holds
            // no entries.
            var missing = new List<string>();
            // Each entry keeps the key with its two-element pair, so both languages are checked in
            // a single pass.
            foreach (KeyValuePair<string, string[]> kv in Table)
            {
                // A side that is null or "" counts as missing; a text made only of spaces or an
                // invisible mark passes this test.
                if (string.IsNullOrEmpty(kv.Value[0]) || string.IsNullOrEmpty(kv.Value[1])) missing.Add(kv.Key);
            }
            // Keys appear in the dictionary's enumeration order, which is not sorted.
            return missing;
        }

        // ============================================================
        //  نصوص وحدات المطعم/الكافيه
        // ============================================================
        internal static void LoadRestaurantTexts()
        {
            // صلاحيات وشاشات
            A("perm.rest.use", "شاشة المطعم (الطاولات والطلبات)", "Restaurant screen (tables and orders)");
            // The permission label here and the screen label on the next lines are separate keys
            // with slightly different wording, so each must be edited on its own.
            A("perm.rest.void", "حذف صنف أُرسل للمطبخ", "Remove an item already sent to the kitchen");
            A("scr.restaurant", "شاشة المطعم", "Restaurant screen");
            // Like the other keys in this loader, this one goes through A, so a later registration
            // of the same key would replace this text.
            A("scr.restVoid", "حذف صنف أُرسل للمطبخ", "Remove item sent to the kitchen");

            // رسائل
            A("err.tableBusy", "الطاولة «{0}» عليها طلب مفتوح.", "Table \"{0}\" has an open order.");
            // Fixed messages without placeholders can still be passed to the formatting overload;
            // extra arguments are simply ignored by string.Format.
            A("err.orderNotOpen", "الطلب غير مفتوح (رُحّل أو حُذف).", "The order is not open (posted or deleted).");
            A("err.voidReason", "اكتب سبب حذف صنف أُرسل للمطبخ.", "Give a reason to remove an item already sent to the kitchen.");
            // The «» quotes in Arabic and the escaped double quotes in English wrap the same {0}
            // argument, so both languages take exactly one value.
            A("err.notAddon", "الصنف «{0}» ليس إضافة.", "\"{0}\" is not an add-on.");
            A("err.orderType", "نوع الطلب غير صحيح.", "Invalid order type.");
            A("lbl.restArea", "الصالة", "Area");
            A("lbl.restTable", "الطاولة", "Table");
            A("lbl.driver", "المندوب (السائق)", "Driver");
            // The three order-type entries differ only by the letter after "ot.", so a caller
            // building the key from that letter must use the same letter and case.
            A("ot.D", "محلي", "Dine-in");
            A("ot.T", "سفري", "Takeaway");
            A("ot.L", "توصيل", "Delivery");
            // This entry and err.restOrderElsewhere further down carry identical texts in both
            // languages; changing the wording means editing both keys.
            A("err.editionOwnsDraft.restaurant", "هذا طلب مطعم مفتوح: يُعدَّل ويُحذف ويُدفع من شاشة المطعم فقط.", "This is an open restaurant order: change, delete and pay it from the restaurant screen only.");
            A("rpt.restKitchen", "تقرير المطبخ (ما أُرسل وما أُلغي)", "Kitchen report (sent and cancelled)");
            A("col.kitchenSent", "أُرسل للمطبخ", "Sent to kitchen");
            A("col.kitchenCancelled", "أُلغي بعد المطبخ", "Cancelled after kitchen");
            A("col.kitchenNet", "صافي المُحضَّر", "Net prepared");
            // The limits are written inside both strings, so any change to them must be made in
            // each language.
            A("err.resGuests", "عدد الضيوف بين 1 و 500.", "Guests between 1 and 500.");
            A("err.resDuration", "مدة الحجز بين 15 دقيقة و 12 ساعة.", "Booking length between 15 minutes and 12 hours.");
            A("err.resPast", "لا يُحجز في وقت مضى.", "A booking cannot be in the past.");
            A("err.resClosed", "الحجز ليس قائمًا (جلس الضيوف أو أُلغي).", "The booking is not open (seated or cancelled).");
            // Takes two arguments in the same order in both languages: {0} is placed inside the
            // quotes and {1} after "at".
            A("err.resClash", "الطاولة محجوزة لـ «{0}» الساعة {1}.", "The table is booked for \"{0}\" at {1}.");

            // حجوزات الطاولات
            A("frm.reservations", "حجوزات الطاولات", "Table reservations");
            // The form title and the menu entry share the same text but stay separate keys, so
            // either can be renamed without touching the other.
            A("mnu.reservations", "حجوزات الطاولات", "Table reservations");
            A("btn.newReservation", "حجز جديد", "New booking");
            A("btn.seat", "جلس الضيوف", "Guests arrived");
            A("btn.noShow", "لم يحضر", "No-show");
            A("btn.cancelReservation", "إلغاء الحجز", "Cancel booking");
            A("lbl.resTime", "الموعد", "Time");
            A("lbl.resDuration", "المدة (دقيقة)", "Length (min)");
            A("lbl.resGuests", "عدد الضيوف", "Guests");
            A("lbl.resDay", "اليوم", "Day");
            A("col.resStatus", "الحالة", "Status");
            A("rs.B", "محجوز", "Booked");
            A("rs.S", "جلس", "Seated");
            A("rs.C", "ملغي", "Cancelled");
            A("rs.N", "لم يحضر", "No-show");
            // Formats a single value into the label, for example T("lbl.reservedAt", "20:00")
            // gives "Booked 20:00" in English.
            A("lbl.reservedAt", "محجوزة {0}", "Booked {0}");

            // دفع مختلط من شاشة المطعم
            A("lbl.mixedCashPart", "نقدًا من المبلغ (لدفع مختلط)", "Cash part (mixed payment)");
            // The text describes the rule a valid cash part must follow: above zero and below the
            // amount due, with the remainder going to card.
            A("err.mixedCashPart", "اكتب المبلغ النقدي (أكبر من صفر وأقل من المطلوب)؛ الباقي يُدفع شبكة.", "Type the cash part (above zero, below the amount due); the rest is paid by card.");

            // شاشة المطعم
            A("frm.restaurant", "المطعم — الطاولات والطلبات", "Restaurant — tables and orders");
            A("frm.restSetup", "إعداد المطعم", "Restaurant setup");
            A("mnu.restaurantMenu", "المطعم", "Restaurant");
            A("mnu.restaurant", "شاشة المطعم (الطاولات والطلبات)", "Restaurant screen (tables and orders)");
            A("mnu.restSetup", "إعداد المطعم (الصالات، الطاولات، المناديب، طابعات المطبخ)", "Restaurant setup (areas, tables, drivers, kitchen printers)");
            A("tb.restaurant", "المطعم", "Restaurant");
            A("ws.restaurant", "شاشة المطعم (الطاولات والطلبات)", "Restaurant screen (tables and orders)");
            A("btn.restTables", "الطاولات", "Tables");
            A("btn.restMenu", "الأصناف", "Menu");
            A("btn.newTakeaway", "سفري جديد", "New takeaway");
            A("btn.newDelivery", "توصيل جديد", "New delivery");
            A("btn.counterOrders", "طلبات السفري والتوصيل", "Takeaway & delivery orders");
            // The U+200E left-to-right mark at the start keeps "+1" reading with the sign first
            // when placed in right-to-left Arabic text.
            A("btn.qtyPlus", "\u200E+1", "+1");
            // Uses the same left-to-right mark as the plus button; the minus here is a typographic
            // minus sign rather than a hyphen, so matching on this text needs the same character.
            A("btn.qtyMinus", "\u200E−1", "−1");
            A("btn.lineNote", "ملاحظة", "Note");
            A("btn.removeItem", "حذف الصنف", "Remove item");
            A("btn.guests", "عدد الضيوف", "Guests");
            A("btn.moveTable", "نقل لطاولة", "Move table");
            A("btn.mergeOrder", "دمج طلب", "Merge order");
            A("btn.delivery", "توصيل / عميل", "Delivery / customer");
            A("btn.sendKitchen", "إرسال للمطبخ", "Send to kitchen");
            A("btn.preBill", "شيك (مبدئي)", "Pre-bill");
            A("btn.payOrder", "دفع", "Pay");
            A("btn.newOrder", "طلب جديد", "New order");
            A("lbl.allCats", "الكل", "All");
            A("lbl.addons", "الإضافات", "Add-ons");
            A("lbl.orderNone", "اختر طاولة، أو ابدأ طلب سفري أو توصيل.", "Pick a table, or start a takeaway or delivery order.");
            A("lbl.orderNew", "طلب جديد — اختر الأصناف", "New order — pick the items");
            A("lbl.orderNo", "طلب رقم {0}", "Order {0}");
            A("lbl.tableFree", "متاحة", "Free");
            // The count arrives already formatted through {0}; the Arabic and English texts have
            // no plural forms of their own, so one pattern serves every number.
            A("lbl.guestsN", "{0} ضيف", "{0} guests");
            A("lbl.minutesN", "{0} د", "{0} min");
            A("lbl.addonHint", "لإضافة «إضافة» على صنف: اختر الصنف في الطلب ثم اضغط الإضافة.", "To add an add-on to an item: select the item in the order, then tap the add-on.");
            // Ends with a colon because it is a prompt text followed by the user's input.
            A("msg.voidReasonAsk", "هذا الصنف أُرسل للمطبخ. اكتب سبب الحذف (يُسجَّل في سجل الحركات):", "This item was sent to the kitchen. Enter the reason (recorded in the audit trail):");
            A("msg.notePrompt", "ملاحظة للمطبخ (مثال: بدون بصل):", "Kitchen note (e.g. no onions):");
            A("msg.guestsPrompt", "عدد الضيوف على الطاولة:", "Number of guests at the table:");
            A("msg.kitchenSent", "أُرسل للمطبخ: {0}", "Sent to the kitchen: {0}");
            A("msg.kitchenNothing", "لا يوجد جديد يُرسل للمطبخ.", "Nothing new for the kitchen.");
            // Takes two arguments, {0} before {1} in both languages, and the embedded \n splits
            // the message into two lines wherever the display honours line breaks.
            A("msg.kitchenFailed", "تعذّرت الطباعة على «{0}»: {1}\nبقيت أصناف هذه الطابعة معلّقة، أعد الإرسال بعد إصلاح الطابعة.", "Printing on \"{0}\" failed: {1}\nThat printer's items stay pending; send again once the printer works.");
            A("err.printerMissing", "الطابعة «{0}» غير موجودة على هذا الجهاز.", "Printer \"{0}\" is not installed on this computer.");
            A("err.selectLine", "اختر صنفاً من الطلب أولاً.", "Select an item of the order first.");
            A("err.noFreeTable", "لا توجد طاولة متاحة.", "No free table.");
            A("err.noOtherOrder", "لا يوجد طلب مفتوح آخر للدمج.", "There is no other open order to merge.");
            A("err.amountShort", "المبلغ المدفوع أقل من المطلوب.", "The amount paid is less than the amount due.");
            // {0} is placed inside quotes in both languages, so the value passed should be plain
            // text without its own quotes.
            A("msg.mergeConfirm", "دمج «{0}» في الطلب الحالي؟ سيُحذف الطلب الآخر وتنتقل أصنافه إلى هذا الطلب.", "Merge \"{0}\" into this order? The other order is removed and its items move here.");
            A("lbl.preBillTitle", "الحساب المبدئي (شيك)", "Pre-bill");
            // Purely explanatory text; it carries no placeholder.
            A("lbl.preBillNote", "ليست فاتورة ضريبية — تصدر الفاتورة الضريبية عند الدفع.", "Not a tax invoice — the tax invoice is issued on payment.");
            A("lbl.kitchenTicket", "طلب مطبخ", "Kitchen ticket");
            // The parentheses are part of the text itself, so no extra brackets should be added
            // around it.
            A("lbl.reprint", "(تكرار — إضافة جديدة)", "(repeat — new add-on)");
            A("frm.payOrder", "دفع الطلب", "Pay the order");
            A("lbl.amountDue", "المطلوب", "Amount due");
            A("lbl.tendered", "المبلغ المستلم", "Amount received");
            A("lbl.changeDue", "الباقي للعميل", "Change");
            A("lbl.payBy", "طريقة الدفع", "Pay by");

            // إعداد المطعم
            A("tab.restAreas", "الصالات", "Areas");
            A("tab.restTables", "الطاولات", "Tables");
            A("tab.restDrivers", "المناديب", "Drivers");
            A("tab.restKitchen", "طابعات المطبخ", "Kitchen printers");
            A("lbl.seats", "عدد المقاعد", "Seats");
            A("lbl.sortNo", "الترتيب", "Order");
            A("lbl.kitchenPrinter", "طابعة المطبخ الافتراضية", "Default kitchen printer");
            // A long hint with no placeholder; both language sides must stay filled, or
            // MissingTranslations reports the key.
            A("lbl.kitchenPrinterHint", "كل فئة تُطبع على طابعتها، وما ليس له طابعة يذهب للطابعة الافتراضية. اترك الافتراضية فارغة إذا كانت بعض الأصناف (مثل المشروبات) تُقدَّم من الكاشير بلا طلب مطبخ.", "Each category prints on its printer; the rest goes to the default printer. Leave the default empty if some items (e.g. drinks) are served at the counter without a kitchen ticket.");
            A("col.printer", "الطابعة", "Printer");
            A("col.seats", "المقاعد", "Seats");
            A("lbl.noKitchenTicket", "(بدون طباعة)", "(no ticket)");
            A("lbl.tablesFrom", "إضافة طاولات مرقّمة من", "Add numbered tables from");
            A("lbl.tablesTo", "إلى", "to");
            A("btn.addTables", "إضافة الطاولات", "Add tables");
            // With English selected, T("msg.tablesAdded", 5) gives "5 tables added."
            A("msg.tablesAdded", "أُضيفت {0} طاولة.", "{0} tables added.");
            A("col.count", "العدد", "Count");

            // تقارير المطعم
            A("rpt.restByType", "مبيعات المطعم حسب نوع الطلب", "Restaurant sales by order type");
            A("rpt.restByWaiter", "مبيعات المطعم حسب الكاشير / الويتر", "Restaurant sales by waiter / cashier");
            A("rpt.restDelivery", "طلبات التوصيل حسب المندوب", "Delivery orders by driver");
            A("rpt.restVoids", "أصناف حُذفت بعد إرسالها للمطبخ", "Items removed after the kitchen received them");
            A("mnu.restReports", "تقارير المطعم", "Restaurant reports");
            A("col.orderType", "نوع الطلب", "Order type");
            A("col.guests", "الضيوف", "Guests");
            A("col.average", "متوسط الفاتورة", "Average invoice");
            A("ot.none", "بيع عادي (بدون شاشة المطعم)", "Normal sale (not from the restaurant screen)");
            A("lbl.noDriver", "(بدون مندوب)", "(no driver)");
            A("lbl.orderNoShort", "الطلب", "Order");
            A("lbl.restReportNote", "الفواتير المرحّلة فقط؛ المرتجعات تظهر في تقارير المبيعات.", "Posted invoices only; returns are in the sales reports.");
            // Uses only {0}, so it is filled from a single argument.
            A("lbl.needsEdition", "يتطلب «{0}» — يحدده مالك البرنامج في الترخيص", "Requires the {0} — set by the program owner in the licence");
            A("err.restOrderElsewhere", "هذا طلب مطعم مفتوح: يُعدَّل ويُحذف ويُدفع من شاشة المطعم فقط.", "This is an open restaurant order: change, delete and pay it from the restaurant screen only.");
            // {0} receives the new total; a preformatted string keeps the same currency layout in
            // both languages.
            A("err.orderChanged", "تغيّر الطلب أثناء الدفع (أضاف زميل أو حذف صنفاً). الإجمالي الآن {0} — راجعه ثم ادفع.", "The order changed while paying (a colleague added or removed an item). The total is now {0} — check it, then pay.");

            // رسائل الدفع والصالات والأصناف
            A("err.payBox", "لا يوجد صندوق أو حساب بنكي لطريقة الدفع هذه.", "There is no cash box or bank account for this payment method.");
            A("err.areaBusy", "في هذه الصالة طاولات عليها طلبات مفتوحة؛ لا يمكن إيقافها الآن.", "This area has tables with open orders; it cannot be deactivated now.");
            A("err.saveItemFirst", "احفظ الصنف أولاً ثم افتح وصفته.", "Save the item first, then open its recipe.");
            // Plain message; the parenthesised word inside it is part of the stored text.
            A("err.itemInRecipeChange", "هذا الصنف مكوّن في وصفة: لا يتغير نوعه (مخزني) ولا وحدته الأساسية.", "This item is a recipe component: its type (stock) and base unit cannot change.");

            // وصفة الصنف
            A("frm.recipe", "وصفة الصنف (المكونات)", "Recipe (components)");
            A("btn.recipe", "الوصفة (المكونات)", "Recipe (components)");
            A("col.recipeQty", "الكمية لوحدة واحدة", "Qty per unit");
            A("btn.addComponent", "إضافة مكوّن", "Add component");
            A("btn.removeComponent", "حذف المكوّن", "Remove component");
            // Mentions {0} once in each language; the rest is a fixed explanation, so its length
            // has no effect on the lookup.
            A("lbl.recipeHint", "مكونات «{0}» وكمية كل مكوّن لوحدة واحدة منه (بوحدة المكوّن الأساسية). تُصرف من المخزون تلقائيًا عند دفع الطلب (ترحيل الفاتورة)، مرة واحدة فقط؛ تعديل الطلب أو إلغاء صنف قبل الدفع لا يصرف شيئًا.", "Components of \"{0}\" and the quantity of each for ONE unit of it (in the component's base unit). They leave stock automatically when the order is paid (invoice posted), once only; changing the order or cancelling an item before payment issues nothing.");
            A("lbl.recipeComponents", "{0} مكوّن", "{0} components");
            A("lbl.recipeCostLine", "تكلفة الوحدة: {0}", "Unit cost: {0}");
            // Needs three arguments in the fixed order {0}, {1}, {2}; passing only two throws
            // FormatException from string.Format.
            A("lbl.recipeProfitLine", "سعر البيع: {0}   الربح: {1}   الهامش: {2}", "Sale price: {0}   Profit: {1}   Margin: {2}");
            A("msg.recipeSaved", "تم حفظ وصفة «{0}».", "Recipe of \"{0}\" saved.");
            // Recipe validation messages from here to err.itemInRecipe each use a single {0}.
            A("err.recipeIsComponent", "«{0}» مكوّن في وصفة صنف آخر؛ لا تكون له وصفة (الوصفات مستوى واحد).", "\"{0}\" is a component of another recipe; it cannot have its own (one level only).");
            A("err.recipeSelf", "لا يكون الصنف مكوّنًا في وصفته.", "An item cannot be a component of its own recipe.");
            A("err.recipeNotStock", "«{0}» صنف خدمي؛ المكوّن يجب أن يكون صنفًا مخزنيًا.", "\"{0}\" is a service item; a component must be a stock item.");
            A("err.recipeNested", "«{0}» له وصفة؛ لا يُستخدم مكوّنًا (الوصفات مستوى واحد).", "\"{0}\" has its own recipe; it cannot be a component (one level only).");
            A("err.recipeQty", "أدخل كمية أكبر من صفر للمكوّن «{0}».", "Enter a quantity above zero for \"{0}\".");
            A("err.recipeDuplicate", "المكوّن «{0}» مكرر في الوصفة.", "\"{0}\" is already in the recipe.");
            // The text ends with ": {0}.", so the value passed can be one joined list of names.
            A("err.itemInRecipe", "لا يُحذف هذا الصنف لأنه مكوّن في وصفة: {0}.", "This item cannot be deleted: it is a component of: {0}.");
            A("rpt.recipeCost", "تكلفة الوجبات وربحها (الوصفات)", "Meal cost and profit (recipes)");
            // Static note text with no placeholder.
            A("lbl.recipeCostNote", "التكلفة بمتوسط تكلفة المكونات الحالي (أو تكلفة البطاقة)؛ السعر قبل الضريبة.", "Cost at the components' current average cost (or card cost); price before VAT.");
            A("col.components", "المكونات", "Components");
            A("col.salePriceNet", "سعر البيع قبل الضريبة", "Sale price excl. VAT");
            A("col.marginPct", "الهامش %", "Margin %");
            A("rpt.recipeConsumption", "استهلاك المكونات من مبيعات الوجبات", "Ingredients used by meal sales");

            // إشعارات المطبخ والخصم وتقسيم الفاتورة
            A("lbl.kitchenNotice", "إشعار للمطبخ", "Kitchen notice");
            A("lbl.kitchenCancel", "إلغاء — للمطبخ", "CANCEL — kitchen");
            // Like the order and booking status keys, these use a one-letter suffix after "nk.",
            // so the key built by a caller must match exactly.
            A("nk.V", "إلغاء", "Cancel");
            A("nk.N", "تعديل", "Change");
            A("nk.M", "نقل", "Move");
            A("lbl.noNote", "(بدون ملاحظة)", "(no note)");
            A("lbl.noticeMoved", "نُقل من: {0}", "Moved from: {0}");
            A("lbl.noticeMerged", "دُمج في: {0}", "Merged into: {0}");
            // Wraps {0} in parentheses in both languages.
            A("lbl.noticeDelivery", "تحوّل إلى توصيل (كان: {0})", "Changed to delivery (was: {0})");
            A("perm.rest.discount", "خصم على طلبات المطعم", "Discount on restaurant orders");
            A("scr.restDiscount", "خصم على طلبات المطعم", "Restaurant order discount");
            // The Arabic text places % directly after {0}, while the English text has a space
            // before it.
            A("err.discountMax", "أقصى خصم مسموح لك {0}%. اطلب من المدير.", "Your maximum discount is {0} %. Ask the manager.");
            A("err.discountReason", "اكتب سبب الخصم (يُسجَّل في سجل الحركات).", "Enter the reason for the discount (recorded in the audit trail).");
            A("err.splitQty", "الكمية المدفوعة أكبر من كمية الصنف ({0}).", "The quantity paid is more than the item quantity ({0}).");
            A("err.splitNothing", "حدد كمية صنف واحد على الأقل للدفع.", "Choose a quantity of at least one item to pay.");
            A("err.splitAll", "اخترت الطلب كله: استخدم «دفع».", "You chose the whole order: use «Pay».");
            A("lbl.kitchenWaste", "هدر المطبخ", "Kitchen waste");
            // Three placeholders in the same order in both languages, so one argument list serves
            // either language.
            A("lbl.wasteNotes", "مكونات أصناف أُلغيت بعد استلام المطبخ من {0} إلى {1} ({2} إلغاء).", "Ingredients of items cancelled after the kitchen received them, {0} to {1} ({2} cancellations).");

            // أزرار الخصم والتقسيم وهدر المطبخ
            A("btn.discount", "خصم", "Discount");
            A("btn.payPart", "دفع جزء (تقسيم)", "Pay part (split)");
            A("lbl.discountLine", "الصنف المحدد", "Selected item");
            A("lbl.discountOrder", "الطلب كله", "Whole order");
            A("lbl.discountScope", "الخصم على", "Discount on");
            A("lbl.discountNoLimit", "مجموعة مدير النظام: بلا حد أقصى.", "Administrator group: no ceiling.");
            A("lbl.discountLimit", "أقصى خصم مسموح لك: {0}%", "Your maximum discount: {0} %");
            A("frm.payPart", "تقسيم الفاتورة — دفع جزء", "Split bill — pay part");
            A("col.payQty", "الكمية المدفوعة", "Qty paid");
            // A hint without placeholders; both sides are filled, so it passes the
            // MissingTranslations check.
            A("lbl.payPartHint", "اكتب الكمية التي يدفعها هذا العميل من كل صنف؛ الباقي يبقى مفتوحًا على الطاولة. يصدر للجزء فاتورة مستقلة.", "Enter the quantity this guest pays of each item; the rest stays open on the table. The part gets its own invoice.");
            A("lbl.partTotal", "إجمالي الجزء: {0}", "Part total: {0}");
            A("mnu.kitchenWaste", "تسجيل هدر المطبخ", "Record kitchen waste");
            // A long hint with no placeholder; the «» quotes inside the English text are literal
            // characters.
            A("lbl.wasteHint", "ينشئ سند «صرف مواد / تالف» (مسودة) بمكونات الأصناف التي أُلغيت بعد استلام المطبخ لها في الفترة. راجعه ثم رحّله؛ كل إلغاء يُحسب مرة واحدة، وتاريخ السند آخر يوم في الفترة. الكميات بالوصفة الحالية للصنف.", "Creates a «Stock issue / damage» draft with the ingredients of items cancelled after the kitchen received them in the period. Check it, then post it; each cancellation counts once, dated the last day of the period. Quantities use the item's current recipe.");
            A("btn.createWaste", "إنشاء سند الهدر", "Create waste document");
            A("msg.wasteNone", "لا توجد أصناف أُلغيت بعد استلام المطبخ في هذه الفترة (أو سُجّلت من قبل).", "No items cancelled after the kitchen received them in this period (or already recorded).");
            // Fixed confirmation text without placeholders.
            A("msg.wasteCreated", "أُنشئ سند صرف/تالف (مسودة). راجعه ثم رحّله.", "A stock issue / damage draft was created. Check it, then post it.");

            // صفحة إعدادات المطعم (عامة)
            A("tab.restGeneral", "عام", "General");
            A("lbl.deliveryFeeSection", "رسوم التوصيل", "Delivery fee");
            A("lbl.deliveryItem", "صنف رسوم التوصيل", "Delivery fee item");
            A("msg.restSaved", "تم الحفظ.", "Saved.");
            A("lbl.discountSection", "خصم الكاشير", "Cashier discount");
            A("lbl.maxDiscount", "أقصى خصم %", "Maximum discount %");
            // The «» around the permission name are part of the text and should match the wording
            // of perm.rest.discount if that is renamed.
            A("lbl.maxDiscountHint", "لمن لديه صلاحية «خصم على طلبات المطعم» (مجموعة مدير النظام بلا حد). يحدده من يدير المستخدمين فقط، والخصم يحتاج سببًا ويُسجَّل.", "For users with «Discount on restaurant orders» (the administrator group has no ceiling). Only who manages users sets it; every discount needs a reason and is recorded.");

            // تقرير حركة المكونات وفروقات الجرد
            A("rpt.ingredientMovement", "حركة المكونات وفروقات الجرد", "Ingredient movement and count differences");
            A("col.opening", "أول المدة", "Opening");
            A("col.received", "وارد وحركات أخرى", "Received & other");
            A("col.usedRecipes", "مستهلك بالوصفات", "Used by recipes");
            A("col.waste", "هدر / صرف", "Waste / issues");
            A("col.countDiff", "فرق الجرد", "Count difference");
            A("col.closing", "آخر المدة", "Closing");
            // Defines the count difference in words only and carries no placeholder.
            A("lbl.ingredientNote", "فرق الجرد = ما لم تفسّره الوصفات ولا الهدر المسجّل (زيادة الحصص، تلف غير مسجّل، فقد). السالب نقص.", "Count difference = what recipes and recorded waste do not explain (over-portioning, unrecorded waste, loss). Negative = shortage.");
            A("err.feeItem", "صنف رسوم التوصيل يجب أن يكون صنفًا خدميًا نشطًا، ليس «إضافة» وبدون وصفة.", "The delivery fee item must be an active service item, not an add-on, without a recipe.");
            A("lbl.isAddon", "صنف «إضافة» في المطعم (يُضاف على صنف آخر، مثل: جبنة إضافية)", "Restaurant add-on (added on another item, e.g. extra cheese)");
            // This key and the next follow the dotted "gal." naming, where the parts after the
            // prefix are part of the exact key a caller must use.
            A("gal.tab.Slip.restaurant", "الحساب المبدئي", "Pre-bill");
            A("gal.family.Slip.restaurant", "الحساب المبدئي (المطعم)", "Pre-bill (restaurant)");

            // رقم الطلب اليومي
            A("lbl.orderSeqTitle", "رقم الطلب اليومي", "Daily order number");
        }
    }
}
