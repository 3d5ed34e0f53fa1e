/*
 * Fills a bilingual text table for cheques, cost centres, fixed assets, landed costs, expiry
 * tracking, printers and barcodes, data recovery, the FATOORA Phase 2 link, the tax archive,
 * sub-devices and the item section tree. The single method passes each entry to A as a key, then
 * the Arabic text, then the English text. Keys follow a prefix scheme (err., msg., lbl., btn.,
 * frm., mnu., rpt., col., flt. and feature prefixes such as chq., p2op. and p2env.). Several
 * entries carry numbered placeholders such as {0} that both languages share. System is imported
 * for Environment.NewLine in the demo-company message.
 */
using System;

namespace Pelralin.Core.Localization
{
    public static partial class L
    {
        /// <summary>
        /// Runs straight through with no conditions or loops, and every statement is one call to A.
        /// The Arabic heading comments only group the calls by feature. Some texts sit under no
        /// heading of their own, such as the printer and barcode entries after the expiry group, so
        /// find entries by key rather than by section.
        /// </summary>
        private static void LoadChequeAssetFatooraAndDeviceTexts()
        {
            // Takes six placeholders in the same order in both languages: item {0}, warehouse {1},
            // document date {2}, lowest balance from that date on {3}, the date of that lowest
            // balance {4} and the required quantity {5}. Example: a document dated the 5th needs
            // 10 units, and the balance falls to 4 on the 12th. The message then reads lowest
            // balance 4 (on the 12th), required 10.
            A("err.insufficientStockDated",
              "الكمية غير كافية للصنف «{0}» في المستودع «{1}» بتاريخ المستند {2}: أقل رصيد من هذا التاريخ فما بعد هو {3} (في {4}) والمطلوب {5}. لا يجوز أن يجعل مستند بتاريخ سابق رصيد المخزون سالبًا.",
              "Insufficient stock of \"{0}\" in \"{1}\" for document date {2}: the lowest balance from that date on is {3} (on {4}), required {5}. A back-dated document may not make stock negative.");

            // فرق تكلفة المخزون
            A("lbl.costVariance", "فرق تكلفة مخزون", "Inventory cost variance");

            // ── الأبعاد التحليلية ──
            A("lbl.costCenter", "مركز التكلفة", "Cost centre");
            // Wording for the case of no cost centre, set beside lbl.costCenter just above.
            A("lbl.noCostCenter", "بدون مركز تكلفة", "No cost centre");
            // The form title and the menu entry carry the same text under two keys, so editing one
            // key leaves the other wording as it was. The cheque group repeats this pattern with
            // frm.cheques and mnu.cheques.
            A("frm.masters.CostCenters", "مراكز التكلفة", "Cost centres");
            A("mnu.costCenters", "مراكز التكلفة", "Cost centres");
            // Two report titles: rpt.costCenterSummary covers profit and loss across cost centres,
            // while rpt.incomeByCostCenter names the income statement of a single cost centre.
            A("rpt.costCenterSummary", "الأرباح والخسائر حسب مركز التكلفة", "Profit and loss by cost centre");
            A("rpt.incomeByCostCenter", "قائمة الدخل لمركز تكلفة", "Income statement of a cost centre");
            // One message covers both a missing cost centre and an inactive one, so the user is
            // not told which of the two applied.
            A("err.costCenterInactive", "مركز التكلفة المحدد غير موجود أو موقوف.", "The selected cost centre does not exist or is inactive.");

            // ── صندوق الشيكات الواردة والصادرة + إرجاع الشيكات ──
            A("cb.R", "شيكات واردة تحت التحصيل", "Cheques received (under collection)");
            // Together with cb.R just above, these are the two cheque box kinds. The cb.R text
            // describes received cheques under collection and cb.P describes issued cheques.
            // err.chequeBoxWrongDoc below states which voucher kind each box belongs to.
            A("cb.P", "شيكات صادرة", "Cheques issued");
            A("lbl.chequeNo", "رقم الشيك", "Cheque no.");
            A("lbl.chequeBank", "البنك المسحوب عليه", "Drawn on bank");
            A("lbl.chequeDue", "تاريخ الاستحقاق", "Due date");
            A("lbl.chequeState", "حالة الشيك", "Cheque state");
            // The chq. keys give three cheque states: open (chq.O), collected or cleared (chq.C)
            // and returned (chq.B). The chq.C text covers both collecting a received cheque and
            // clearing an issued one.
            A("chq.O", "قائم", "Open");
            A("chq.C", "محصّل / مصروف", "Collected / cleared");
            A("chq.B", "مرتجع", "Returned");
            A("lbl.reason", "السبب", "Reason");
            // Titles for the two settlement events of a cheque, collection and return, paired with
            // btn.chequeCollect and btn.chequeBounce below.
            A("lbl.chequeCollected", "تحصيل شيك", "Cheque collected");
            A("lbl.chequeBounced", "شيك مرتجع", "Cheque returned");
            A("frm.cheques", "الشيكات الواردة والصادرة", "Cheques received and issued");
            A("mnu.cheques", "الشيكات الواردة والصادرة", "Cheques received and issued");
            A("btn.chequeCollect", "تحصيل / صرف", "Collect / clear");
            A("btn.chequeBounce", "إرجاع الشيك", "Return cheque");
            A("lbl.chequesIn", "شيكات واردة", "Received");
            A("lbl.chequesOut", "شيكات صادرة", "Issued");
            // States the pairing rule: a received-cheques box goes on receipt vouchers only, and
            // an issued-cheques box goes on payment vouchers only.
            A("err.chequeBoxWrongDoc", "صندوق الشيكات الواردة يُستخدم في سندات القبض فقط، وصندوق الشيكات الصادرة في سندات الصرف فقط.",
              "A received-cheques box is used by receipt vouchers only, an issued-cheques box by payment vouchers only.");
            // Asks for both the cheque number and the due date in one message, so it fits
            // whichever of the two is left empty.
            A("err.chequeDetails", "أدخل رقم الشيك وتاريخ استحقاقه.", "Enter the cheque number and due date.");
            // A cheque already collected or returned cannot be settled again until that collection
            // or return journal is cancelled.
            A("err.chequeSettled", "هذا الشيك تم تحصيله أو إرجاعه؛ ألغِ قيد التحصيل أو الإرجاع أولًا.",
              "This cheque was already collected or returned; cancel that journal first.");
            // The selected document must be a cheque voucher and must also be posted.
            A("err.notCheque", "المستند المحدد ليس سند شيك مرحّلًا.", "The selected document is not a posted cheque voucher.");
            // The other side of a cheque settlement must be a bank or a cash box; choosing another
            // cheque box is the case this text rejects.
            A("err.chequeBankBox", "اختر بنكًا أو صندوقًا نقديًا (وليس صندوق شيكات).", "Choose a bank or cash box (not a cheque box).");

            // ── إشعار دائن بتخفيض القيمة دون إرجاع بضاعة ──
            A("btn.valueCredit", "تخفيض قيمة فاتورة", "Reduce invoice value");
            // A value-only credit note lowers the invoice value without goods coming back.
            // reason.priceReduced is the matching reason wording.
            A("lbl.valueOnly", "إشعار دائن بتخفيض القيمة (بدون إرجاع بضاعة)", "Credit note for a value reduction (no goods returned)");
            A("reason.priceReduced", "تخفيض في قيمة التوريد بعد إصدار الفاتورة", "Reduction of the supply value after the invoice was issued");
            // At least one line must carry a reduction amount. err.valueCreditExceeds further down
            // caps the note at what is left of the invoice: with an invoice of 1000 and earlier
            // notes of 300, a new note of 800 fills {0}=800 and {1}=700.
            A("err.valueCreditAmount", "أدخل مبلغ التخفيض في سطر واحد على الأقل.", "Enter the reduction on at least one line.");

            // ── الأصول الثابتة والإهلاك ──
            A("frm.fixedAssets", "الأصول الثابتة", "Fixed assets");
            // The menu text adds depreciation to the form title frm.fixedAssets; rpt.assetSchedule
            // is the title of the schedule report.
            A("mnu.fixedAssets", "الأصول الثابتة والإهلاك", "Fixed assets and depreciation");
            A("rpt.assetSchedule", "جدول الأصول الثابتة", "Fixed asset schedule");
            A("lbl.startDate", "تاريخ بدء الاستخدام", "In use from");
            A("lbl.assetCost", "التكلفة", "Cost");
            A("lbl.accumDep", "مجمع الإهلاك", "Accumulated depreciation");
            A("lbl.bookValue", "القيمة الدفترية", "Book value");
            A("lbl.salvage", "القيمة التخريدية", "Salvage value");
            // Useful life is entered in months, and err.assetLife counts months too, not years.
            A("lbl.lifeMonths", "العمر الإنتاجي (أشهر)", "Useful life (months)");
            A("lbl.assetAccount", "حساب الأصل", "Asset account");
            A("lbl.accumAccount", "حساب مجمع الإهلاك", "Accumulated depreciation account");
            A("lbl.expenseAccount", "حساب مصروف الإهلاك", "Depreciation expense account");
            // Depreciation runs up to a chosen month. When nothing is due up to that date,
            // msg.nothingToDepreciate is the reply.
            A("btn.depreciate", "احتساب الإهلاك حتى الشهر", "Depreciate up to month");
            // Disposal and sale share one button. The proceeds and the gain or loss account labels
            // below name its inputs, and lbl.assetDisposal is the matching title.
            A("btn.dispose", "استبعاد / بيع الأصل", "Dispose / sell asset");
            A("lbl.proceeds", "متحصلات البيع", "Sale proceeds");
            A("lbl.resultAccount", "حساب الربح أو الخسارة", "Gain or loss account");
            A("lbl.depreciationRun", "قيد الإهلاك الشهري", "Monthly depreciation");
            A("lbl.depreciationOf", "إهلاك", "Depreciation of");
            A("lbl.assetDisposal", "استبعاد أصل", "Asset disposal");
            A("msg.nothingToDepreciate", "لا يوجد إهلاك مستحق حتى هذا التاريخ.", "No depreciation is due up to this date.");
            // Lists three checks in one message: cost above zero, salvage below cost, and proceeds
            // only together with a cash box or bank. Example: a cost of 5000 with a salvage of
            // 5000 or 6000 fails the second check.
            A("err.assetAmounts", "تحقق من المبالغ: التكلفة أكبر من صفر، والقيمة التخريدية أقل من التكلفة، ومتحصلات البيع تحتاج صندوقًا أو بنكًا.", "Check the amounts: cost above zero, salvage below cost, proceeds need a cash box or bank.");
            // The life range runs from 1 to 1200 months, that is, from one month up to 100 years
            // (1200 / 12). Both languages spell out the bounds, so a change to the range must be
            // made in both strings.
            A("err.assetLife", "العمر الإنتاجي بالأشهر يجب أن يكون بين 1 و 1200.", "The useful life must be between 1 and 1200 months.");
            // All three accounts must be leaf accounts. The asset account and the accumulated
            // depreciation account must be two different asset accounts, and the third must be an
            // expense account.
            A("err.assetAccounts", "اختر حسابات فرعية صحيحة: حساب الأصل ومجمع الإهلاك من الأصول (مختلفان)، ومصروف الإهلاك من المصروفات.", "Choose valid leaf accounts: asset and accumulated depreciation (different, both assets) and an expense account.");
            // Once depreciation is booked, the cost, life, start date and accounts are frozen.
            // They can change again only after the depreciation journals are cancelled.
            A("err.assetHasDepreciation", "تم احتساب إهلاك لهذا الأصل؛ لا يمكن تغيير التكلفة أو العمر أو التاريخ أو الحسابات. ألغِ قيود الإهلاك أولًا.", "Depreciation was booked for this asset; cost, life, date and accounts cannot change. Cancel the depreciation journals first.");
            // One text covers both a missing asset and one already disposed of.
            A("err.assetDisposed", "الأصل غير موجود أو تم استبعاده.", "The asset does not exist or was already disposed of.");

            // ── مصاريف الشراء المحمّلة على تكلفة الصنف ──
            A("lbl.landedCost", "مصاريف الشراء المحمّلة على الأصناف", "Purchase costs added to items");
            // The landed-cost amount is credited to an account the user picks. err.landedAccount
            // names cash, a supplier or accrued expenses as the kinds of account meant.
            A("lbl.landedAccount", "حساب مصاريف الشراء (الدائن)", "Purchase costs account (credit)");
            // Purchase costs apply to purchase invoices only and must be positive, so zero and
            // negative amounts fall under this same text.
            A("err.landedCost", "مصاريف الشراء تُحمَّل في فاتورة المشتريات فقط وبمبلغ موجب.", "Purchase costs apply to purchase invoices only, as a positive amount.");
            A("err.landedAccount", "اختر حسابًا فرعيًا يُقيَّد عليه مبلغ مصاريف الشراء (الصندوق أو المورد أو مصاريف مستحقة).", "Choose the leaf account credited with the purchase costs (cash, a supplier or accrued expenses).");
            // At least one stock item must be on the invoice to carry the purchase costs.
            A("err.landedNoStock", "لا توجد أصناف مخزنية في الفاتورة لتحميل مصاريف الشراء عليها.", "The invoice has no stock items to carry the purchase costs.");

            // ── تاريخ الصلاحية والتشغيلة ──
            A("err.expiryRequired", "السطر {0}: الصنف يتتبع تاريخ الصلاحية؛ أدخل تاريخ الانتهاء.", "Line {0}: the item tracks expiry; enter the expiry date.");
            // Per-item switch for expiry and batch tracking. For such items, err.expiryRequired
            // above asks for the expiry date and names the invoice line as {0}.
            A("lbl.trackExpiry", "تتبع تاريخ الصلاحية والتشغيلة", "Track expiry date and batch");
            A("lbl.batchNo", "رقم التشغيلة", "Batch no.");
            A("lbl.expiryDate", "تاريخ الانتهاء", "Expiry date");
            A("rpt.expiry", "الأصناف حسب تاريخ الصلاحية", "Items by expiry date");
            A("lbl.daysLeft", "أيام متبقية", "Days left");
            A("lbl.state", "الحالة", "State");
            // Four states for the expiry report: expired, expiring soon, valid and unknown, the
            // last worded in Arabic as not specified.
            A("lbl.expired", "منتهي الصلاحية", "Expired");
            A("lbl.expiringSoon", "قريب الانتهاء", "Expiring soon");
            A("lbl.valid", "صالح", "Valid");
            A("lbl.expiryUnknown", "غير محدد", "Unknown");
            // The printer is chosen once for each computer. msg.choosePrinterDoc says F11,
            // Save-and-print and Print then go straight to it, and that it can be changed under
            // Settings → This workstation.
            A("frm.choosePrinter", "اختيار الطابعة لهذا الجهاز — مرة واحدة فقط", "Choose this computer's printer — once only");
            A("lbl.printer", "الطابعة", "Printer");
            A("btn.printNow", "اطبع واحفظ الاختيار", "Print and remember");
            A("msg.choosePrinterDoc",
              "اختر الطابعة التي تُطبع عليها الفواتير والمستندات من هذا الجهاز. يتم هذا السؤال مرة واحدة فقط: بعدها تطبع F11 و«حفظ وطباعة» و«طباعة» مباشرة بدون أي نافذة. يمكن تغييرها لاحقًا من الإعدادات ← إعدادات هذا الجهاز.",
              "Choose the printer for invoices and documents on this computer. You are asked only once: afterwards F11, Save-and-print and Print go straight to it. You can change it later in Settings → This workstation.");
            // The receipt printer question is separate from the A4 documents printer. It names an
            // 80 mm cashier roll and is also asked once per computer.
            A("msg.choosePrinterRoll",
              "اختر طابعة الإيصالات (الكاشير 80 مم) لهذا الجهاز. يتم هذا السؤال مرة واحدة فقط، ويمكن تغييرها لاحقًا من الإعدادات ← إعدادات هذا الجهاز.",
              "Choose the receipt printer (80 mm) for this computer. You are asked only once; change it later in Settings → This workstation.");
            A("lbl.docPrinter", "طابعة الفواتير والمستندات (A4)", "Invoices and documents printer (A4)");
            // Printing to another printer bypasses the remembered choice. msg.choosePrinterLabels
            // quotes this same wording as the way to change the label printer.
            A("btn.printOtherPrinter", "طباعة إلى طابعة أخرى…", "Print to another printer…");
            // Setting text for giving new items and services a barcode automatically.
            // btn.autoBarcodes does the same later for existing items that have none.
            A("lbl.autoBarcode", "توليد باركود تلقائي للأصناف والخدمات الجديدة", "Generate a barcode automatically for new items and services");
            A("btn.autoBarcodes", "باركود للأصناف بدون باركود", "Barcodes for items without one");
            // Only units without a barcode get one: new internal barcodes start with 20 and
            // existing ones stay unchanged. Both languages state the 20 prefix, so both must
            // change together.
            A("msg.autoBarcodesConfirm", "سيُعطى كل صنف أو وحدة ليس لها باركود رقم باركود داخلي جديد (يبدأ بـ 20). الأصناف التي لها باركود لن تتغير. متابعة؟",
              "Every item unit without a barcode gets a new internal barcode (starting with 20). Existing barcodes are not changed. Continue?");
            // {0} is the count of units that received a barcode.
            A("msg.autoBarcodesDone", "تم إعطاء باركود لـ {0} وحدة.", "Barcodes given to {0} unit(s).");
            A("lbl.labelPrinter", "طابعة الباركود (الملصقات)", "Barcode label printer");
            A("tb.labels", "طباعة باركود", "Barcode labels");
            // Labels can be printed for a whole purchase invoice. err.labelsNoItems is the reply
            // when that document has no stock items.
            A("btn.labelsFromInvoice", "باركود فاتورة مشتريات كاملة", "Labels for a whole purchase invoice");
            A("btn.printInvoiceLabels", "طباعة باركود الفاتورة", "Print invoice barcodes");
            // Prompt for the label screen: a scan or a typed item code, confirmed with Enter. When
            // nothing matches, err.itemNotFound echoes the entered text as {0}.
            A("lbl.scanOrCode", "امسح الباركود أو اكتب كود الصنف ثم Enter", "Scan the barcode or type the item code, then Enter");
            A("err.labelsNoItems", "لا توجد أصناف مخزنية في هذا المستند لطباعة باركود لها.", "This document has no stock items to label.");
            A("err.itemNotFound", "لا يوجد صنف بهذا الكود أو الباركود: {0}", "No item with this code or barcode: {0}");
            // {0} is the number of labels and {1} the printer name, in that order in both
            // languages.
            A("msg.labelsSent", "أُرسل {0} ملصق إلى الطابعة «{1}».", "{0} labels sent to \"{1}\".");
            // The label printer is remembered for each label template, while the documents and
            // receipt printers are remembered for each computer.
            A("msg.choosePrinterLabels",
              "اختر طابعة الباركود (الملصقات) لهذا القالب. يتم هذا السؤال مرة واحدة فقط: بعدها يطبع زر «طباعة» مباشرة على هذه الطابعة. لتغييرها استخدم «طباعة إلى طابعة أخرى…».",
              "Choose the barcode label printer for this template. You are asked only once: afterwards Print goes straight to it. Use «Print to another printer…» to change it.");
            // Four price levels, L2 to L5: wholesale, half wholesale, distributor and export. The
            // col. keys give short column headings and the lbl.priceType. keys give longer labels;
            // the level suffix must match between the two sets.
            A("col.priceL2", "سعر الجملة", "Wholesale");
            A("col.priceL3", "نصف جملة", "Half wholesale");
            A("col.priceL4", "سعر الموزع", "Distributor");
            A("col.priceL5", "سعر التصدير", "Export");
            A("lbl.priceType.L2", "سعر الجملة", "Wholesale price");
            A("lbl.priceType.L3", "سعر نصف الجملة", "Half-wholesale price");
            A("lbl.priceType.L4", "سعر الموزع", "Distributor price");
            A("lbl.priceType.L5", "سعر التصدير", "Export price");

            // ── التنقل العرضي من داخل الشاشات ──
            A("btn.openStatement", "فتح كشف الحساب", "Open account statement");
            // Buttons that open a related screen from inside another: account statement, item
            // card, cost-centre income statement and one day's invoices.
            A("btn.openItemCard", "فتح كارت الصنف", "Open item card");
            A("btn.openCostCenterIncome", "فتح قائمة دخل مركز التكلفة", "Open cost-centre income statement");
            A("btn.openDaySales", "فتح فواتير هذا اليوم", "Open this day's invoices");

            // ── استعادة البيانات بعد عطل الجهاز / الفلاشة / القرص الخارجي ──
            A("frm.recovery", "استعادة البيانات بعد عطل الجهاز", "Restore data after a computer failure");
            // Labels for the recovery form: the folder column, a prompt to pick a row first, and
            // the two ways to restore, either a listed backup or a file chosen by hand.
            A("lbl.folder", "المجلد", "Folder");
            A("msg.selectRow", "اختر سطرًا من القائمة أولًا.", "Select a row in the list first.");
            A("btn.restoreSelected", "استعادة النسخة المحددة", "Restore the selected backup");
            A("btn.otherBackupFile", "اختيار ملف نسخة آخر…", "Choose another backup file…");
            // The recovery list shows only the newest backup of each company. It gathers them from
            // the default backup folder and from a PelralinSQL-Backup folder on every connected
            // drive, newest first. A chosen backup is verified first and restored as a new
            // company, so existing data is not replaced.
            A("msg.recoveryHelp",
              "هذه أحدث نسخة احتياطية لكل شركة وُجدت في مجلد النسخ الافتراضي وفي المجلد PelralinSQL-Backup على كل الأقراص والفلاشات المتصلة بالجهاز (الأحدث أولًا). اختر النسخة واضغط «استعادة النسخة المحددة». يتم التحقق من سلامة النسخة قبل الاستعادة، ولا يُستبدل أي بيانات موجودة: تُستعاد كشركة جديدة.",
              "These are the newest backups of each company found in the default backup folder and in the PelralinSQL-Backup folder on every connected drive and USB stick (newest first). Choose one and press «Restore the selected backup». The backup is verified before restoring and nothing existing is replaced: it is restored as a new company.");
            // On a new computer or after a motherboard change, activation comes before restoring.
            // The licence file is not stored with backups, so it has to come again from the
            // program owner.
            A("msg.recoveryLicenceNote",
              "على جهاز جديد أو بعد تغيير اللوحة الأم يلزم تفعيل البرنامج للمنشأة قبل الاستعادة: ستفتح شاشة التفعيل تلقائيًا بالاسم والرقم المكتوبين في النسخة؛ أرسل رمز الطلب إلى مالك البرنامج، وبعد استيراد الترخيص البديل تكتمل الاستعادة. ملف الترخيص لا يُحفظ مع النسخ الاحتياطية.",
              "On a new computer or after a motherboard change the program must be activated for the establishment before restoring: the activation screen opens by itself with the name and number recorded in the backup; send the request code to the program owner, and the restore completes once the replacement licence is imported. The licence file is never kept with the backups.");
            // After the trial, the program is limited to viewing, reports and backups, while the
            // data stays in place.
            A("msg.trialEnding",
              "بعد انتهاء الفترة التجريبية يصبح البرنامج للعرض والتقارير والنسخ الاحتياطي فقط، وتبقى بياناتك محفوظة. للتفعيل الدائم تواصل مع مالك البرنامج.",
              "When the trial ends the program becomes view, reports and backup only; your data stays safe. Contact the program owner for a permanent licence.");

            // ── العنوان الوطني للمنشأة: مطلوب على الفاتورة الضريبية ──
            A("lbl.nationalAddress", "العنوان الوطني للمنشأة", "National address of the establishment");
            // Applies to a VAT-registered establishment; {0} names the missing address field.
            A("err.natAddrRequired", "العنوان الوطني مطلوب للمنشأة المسجلة في ضريبة القيمة المضافة: أدخل «{0}».", "The national address is required for a VAT-registered establishment: enter «{0}».");
            // The building number must be exactly 4 digits, for example 1234; 123 and 12345 both
            // fail.
            A("err.buildingNo4", "رقم المبنى يجب أن يكون 4 أرقام (كما في العنوان الوطني).", "The building number must have 4 digits (as in the national address).");
            // The postal code must be exactly 5 digits, for example 12345; 1234 fails.
            A("err.postalCode5", "الرمز البريدي يجب أن يكون 5 أرقام.", "The postal code must have 5 digits.");
            // The national address is printed on tax invoices and is required before FATOORA Phase
            // 2 integration.
            A("msg.completeNationalAddress",
              "أكمل العنوان الوطني للمنشأة: يُطبع على الفواتير الضريبية ومطلوب قبل الربط مع فاتورة (المرحلة الثانية).",
              "Complete the national address: it is printed on tax invoices and required before FATOORA integration (Phase 2).");

            // ── المرحلة الثانية: الربط مع فاتورة ──
            A("mnu.phase2", "الربط مع فاتورة (المرحلة الثانية)", "FATOORA integration (Phase 2)");
            A("frm.phase2", "الربط مع منصة فاتورة — المرحلة الثانية", "FATOORA platform integration — Phase 2");
            // Explains the two owner-issued files. One is a one-time activation for this
            // establishment on this main PC. The other is a single-use authorisation, needed for
            // the first connection and for each change of environment, certificate or ZATCA data.
            // The customer obtains the OTP from his own FATOORA portal account.
            A("msg.phase2Help",
              "الربط مع فاتورة خدمة مدفوعة مستقلة عن ترخيص البرنامج، يفعّلها مالك البرنامج فقط لهذه المنشأة على هذا الجهاز الرئيسي: أنشئ «رمز طلب التفعيل» وأرسله لمالك البرنامج، ثم استورد ملف التفعيل الذي يرسله. أول ربط بالهيئة وأي تغيير في البيئة أو الشهادة أو بيانات الهيئة يحتاج «تفويضًا» لمرة واحدة من مالك البرنامج. بياناتك وفواتيرك وحسابك في بوابة فاتورة ملكك دائمًا، ورمز OTP تحصل عليه بنفسك من بوابة فاتورة. بعد التفعيل استخدم «معالج الربط مع فاتورة» لربط هذا الجهاز بالهيئة.",
              "FATOORA integration is a paid service separate from the program licence, activated only by the program owner for this establishment on this main PC: create the «activation request code», send it to the owner, then import the activation file he sends. The first connection and any change of environment, certificate or ZATCA data need a single-use «authorisation» from the owner. Your data, invoices and FATOORA portal account always remain yours; you obtain any OTP yourself from the FATOORA portal. After activation use the «Linking wizard» to link this PC with ZATCA.");
            A("btn.p2Request", "إنشاء رمز طلب التفعيل", "Create activation request code");
            A("btn.p2Import", "استيراد ملف التفعيل…", "Import activation file…");
            A("lbl.p2Operation", "العملية", "Operation");
            A("lbl.p2Environment", "البيئة", "Environment");
            A("lbl.p2Code", "الرمز", "the code");
            A("btn.p2AuthRequest", "إنشاء رمز طلب تفويض", "Create authorisation request");
            A("btn.p2AuthCheck", "فحص ملف تفويض…", "Check an authorisation file…");
            // Four authorisation operations: first connection, certificate renewal, change of
            // environment and change of ZATCA data. Each key suffix is the operation name in
            // capitals.
            A("p2op.ONBOARD", "الربط لأول مرة", "First connection");
            A("p2op.RENEW_CSID", "تجديد شهادة الهيئة", "Renew ZATCA certificate");
            A("p2op.CHANGE_ENVIRONMENT", "تغيير البيئة", "Change environment");
            A("p2op.CHANGE_ZATCA_DATA", "تغيير بيانات الهيئة", "Change ZATCA data");
            // Environment names. A third one, p2env.DEVELOPER, is set further down with the wizard
            // texts.
            A("p2env.SIMULATION", "المحاكاة (اختبار)", "Simulation (test)");
            A("p2env.PRODUCTION", "التشغيل الفعلي", "Production");
            // Names for the activation-file and authorisation-file types; flt.linkCode below uses
            // the same prefix.
            A("flt.p2Entitlement", "ملف تفعيل فاتورة", "FATOORA activation file");
            A("flt.p2Auth", "ملف تفويض فاتورة", "FATOORA authorisation file");
            A("err.p2NotAuth", "هذا ليس ملف تفويض للمرحلة الثانية.", "This is not a Phase 2 authorisation file.");
            // {0} is the operation, {1} the environment and {2} the expiry time in UTC. The
            // authorisation is used up once, when its operation runs.
            A("msg.p2AuthOk", "ملف التفويض صالح لعملية «{0}» في بيئة «{1}» حتى {2} (UTC)، ويُستخدم مرة واحدة عند تنفيذ العملية.", "The authorisation is valid for «{0}» in «{1}» until {2} (UTC) and is used once when the operation runs.");

            // ── أرشفة الفواتير الصادرة: تصدير ضريبي للقرص الخارجي/النظام ──
            A("mnu.taxArchive", "تصدير أرشيف الفواتير الصادرة", "Export issued invoices archive");
            // Archive export of issued invoices and notes. The PDF option adds a PDF of every
            // invoice and makes the export slower.
            A("frm.taxArchive", "تصدير أرشيف الفواتير والإشعارات الصادرة", "Export issued invoices and notes archive");
            A("lbl.archivePdf", "مع نسخة PDF من كل فاتورة (أبطأ)", "With a PDF of every invoice (slower)");
            A("btn.exportArchive", "تصدير", "Export");
            // Archive file names combine the seller's VAT number, the issue date and time and the
            // invoice number. Invoices, credit notes and debit notes go into three separate
            // folders.
            A("msg.archiveHelp",
              "يصدّر كل فاتورة وإشعار دائن/مدين صادر في الفترة إلى المجلد المختار (قرص خارجي أو نظام أرشفة)، باسم ملف يتكون من الرقم الضريبي للبائع وتاريخ ووقت الإصدار ورقم الفاتورة، كما تطلب لائحة الفوترة الإلكترونية. تُحفظ الفواتير والإشعارات الدائنة والمدينة في مجلدات منفصلة.",
              "Exports every invoice and credit/debit note issued in the period to the chosen folder (external drive or archive system), named with the seller VAT number, issue date and time and the invoice number, as the e-invoicing rules require. Invoices, credit notes and debit notes go to separate folders.");

            // The demo company gets its own admin password, shown once right after creation; there
            // is no fixed password.
            A("msg.demoConfirm",
              "سيتم إنشاء شركة تجريبية ببيانات وهمية، وستُعطى كلمة مرور خاصة بها للمستخدم admin تظهر لك بعد الإنشاء مباشرة (لا توجد كلمة مرور ثابتة). متابعة؟",
              "A demo company with synthetic data will be created; the admin user gets its own password, shown right after creation (there is no fixed password). Continue?");
            // Each language is built by concatenation around Environment.NewLine. The password {0}
            // ends the first line, and the warning that it will not be shown again sits on a
            // second line.
            A("msg.demoCreated",
              "تم إنشاء الشركة التجريبية. ادخل بالمستخدم admin وكلمة المرور: {0}" + Environment.NewLine + "احفظها الآن، فلن تظهر مرة أخرى.",
              "The demo company has been created. Sign in as admin with the password: {0}" + Environment.NewLine + "Note it now; it will not be shown again.");

            // {0} is the note's date and {1} the deadline, 15 days after the end of the month in
            // which the reason for the note arose. Example: an event on 10 March gives a month end
            // of 31 March and a deadline of 15 April. A note dated 20 April shows this warning and
            // asks whether to issue it anyway.
            A("msg.noteLate", "تنبيه: تاريخ هذا الإشعار {0}، والمهلة النظامية لإصداره انتهت في {1} (خلال 15 يومًا بعد نهاية الشهر الذي وقع فيه سبب الإشعار — المادة 54 من اللائحة التنفيذية لضريبة القيمة المضافة). هل تريد إصداره الآن؟",
              "Notice: this note is dated {0}; the legal deadline to issue it ended on {1} (within 15 days after the end of the month of the event — VAT Implementing Regulations Art.54). Issue it now?");
            // {0} is the number of invoices and notes exported and {1} the target folder.
            A("msg.archiveDone", "تم تصدير {0} فاتورة/إشعار إلى: {1}", "{0} invoices/notes exported to: {1}");
            // Short fragment whose {0} is the main PC name.
            A("lbl.onMainPc", "على الجهاز الرئيسي {0}", "on main PC {0}");

            // ── الأجهزة الفرعية / نقاط البيع المتصلة بجهاز رئيسي ──
            A("mnu.devices", "الأجهزة الفرعية (نقاط البيع)", "Sub-devices (points of sale)");
            // The sub-device list shows each device's name, computer name, last connection (or not
            // yet) and whether it is active or stopped.
            A("frm.devices", "الأجهزة الفرعية المتصلة بهذا الجهاز الرئيسي", "Sub-devices connected to this main PC");
            A("lbl.deviceName", "اسم الجهاز", "Device name");
            A("lbl.computer", "اسم الكمبيوتر", "Computer");
            A("lbl.lastSeen", "آخر اتصال", "Last connected");
            A("lbl.never", "لم يتصل بعد", "Not yet");
            A("lbl.deviceActive", "يعمل", "Active");
            A("lbl.deviceStopped", "موقوف", "Stopped");
            // Two network states of the main PC's database: open to the local network, or not open
            // yet. lbl.networkOff says it opens when the first device is added.
            A("lbl.networkOn", "مفتوحة للشبكة المحلية", "open to the local network");
            A("lbl.networkOff", "غير مفتوحة بعد (تُفتح عند إضافة أول جهاز)", "not open yet (opens when the first device is added)");
            // Cashier name pattern with its number as {0}.
            A("lbl.cashierN", "كاشير {0}", "Cashier {0}");
            A("btn.addDevice", "إضافة جهاز فرعي…", "Add sub-device…");
            A("btn.revokeDevice", "إيقاف الجهاز", "Stop device");
            // Issuing a new link code stops the old one, as msg.reissueConfirm and
            // msg.linkCodeSecret also say.
            A("btn.reissueDevice", "كود ربط جديد", "New link code");
            A("btn.copy", "نسخ", "Copy");
            // The link code can be copied, or saved to a file and carried on a USB stick.
            A("btn.saveToFile", "حفظ في ملف (للفلاشة)…", "Save to file (USB)…");
            A("flt.linkCode", "كود ربط المحور", "Mehwar link code");
            // {0} is the database state on this main PC; the text then introduces its name and
            // network addresses.
            A("msg.devicesState", "قاعدة البيانات على هذا الجهاز الرئيسي: {0}. اسمه وعناوينه على الشبكة:",
              "The database on this main PC is {0}. Its name and network addresses:");
            // Sub-devices work on the main PC's database, so stock, books and numbering are
            // shared. The main PC must be running, each cashier needs its own licence, and updates
            // go to the main PC first.
            A("msg.devicesHelp", "كل جهاز فرعي (كاشير) يحتاج ترخيصًا خاصًا به من مالك البرنامج، ويعمل على نفس قاعدة البيانات هنا: نفس المخزون والحسابات والترقيم. الاتصال عبر كابل مباشر أو راوتر أو Wi-Fi على نفس الشبكة. يجب أن يكون هذا الجهاز يعمل أثناء عمل الأجهزة الفرعية. حدّث هذا الجهاز أولًا ثم الأجهزة الفرعية عند كل إصدار جديد.",
              "Every sub-device (cashier) needs its own licence from the program owner and works on the same database here: same stock, books and numbering. Connect by direct cable, router or Wi-Fi on the same network. This PC must be on while the sub-devices work. Update this PC first, then the sub-devices, for every new version.");
            // The sub-device name appears on invoices and in the log. err.deviceName and
            // err.deviceNameUsed reject an empty name or a repeated one.
            A("msg.deviceNamePrompt", "اسم الجهاز الفرعي كما سيظهر على الفواتير والسجل (مثال: كاشير 1، الفرع الخلفي):",
              "Sub-device name as shown on invoices and in the log (e.g. Cashier 1):");
            // Adding the first sub-device opens the database to the local network on port 14330
            // only, never to the internet. It also restarts the database service for a few
            // seconds, after Windows administrator approval.
            A("msg.enableNetworkConfirm",
              "لإضافة أول جهاز فرعي سيفتح البرنامج قاعدة البيانات على هذا الجهاز للشبكة المحلية فقط (منفذ 14330، ليس للإنترنت)، وسيُعاد تشغيل خدمة قاعدة البيانات لثوانٍ. سيطلب Windows موافقة المسؤول. متابعة؟",
              "To add the first sub-device, the program opens this PC's database to the local network only (port 14330, never the internet) and restarts the database service for a few seconds. Windows will ask for administrator approval. Continue?");
            // {0} is the device name. Its old code stops working, and the new code must be entered
            // on that device.
            A("msg.reissueConfirm", "سيتوقف الكود القديم للجهاز «{0}» ويُعطى كودًا جديدًا يجب إدخاله على الجهاز الفرعي. متابعة؟",
              "The old code of «{0}» stops working and a new code is issued; enter it on the sub-device. Continue?");
            // Stopping a device takes effect at once and lasts until the device gets a new link
            // code.
            A("msg.revokeConfirm", "إيقاف الجهاز «{0}» فورًا؟ لن يستطيع الاتصال حتى تعطيه كود ربط جديدًا.",
              "Stop «{0}» now? It cannot connect until you give it a new link code.");
            A("msg.deviceRevoked", "تم إيقاف الجهاز «{0}».", "«{0}» has been stopped.");
            A("frm.linkCode", "كود ربط الجهاز الفرعي", "Sub-device link code");
            A("msg.linkCodeSteps", "على الجهاز «{0}»: ثبّت المحور المحاسبي بنفس الإصدار وفعّله بترخيص جهاز فرعي، ثم من شاشة الدخول اضغط «ربط بجهاز رئيسي» والصق هذا الكود (أو افتح الملف المحفوظ على الفلاشة).",
              "On «{0}»: install Mehwar (same version) and activate it with a sub-device licence, then on the login screen press «Link to main PC» and paste this code (or open the file saved on the USB stick).");
            // The link code acts as a key to the database. If it is lost or exposed, New link code
            // replaces it and the old code stops working.
            A("msg.linkCodeSecret", "هذا الكود مفتاح دخول لقاعدة البيانات: لا ترسله لأحد غير هذا الجهاز ولا تنشره. إن ضاع أو انكشف اضغط «كود ربط جديد» فيتوقف القديم.",
              "This code is a key to the database: give it only to this device and never publish it. If it is lost or exposed, press «New link code» and the old one stops.");
            A("frm.linkDevice", "ربط هذا الجهاز بجهاز رئيسي", "Link this device to a main PC");
            // A valid code begins with the fixed prefix spelled out in the text. err.linkCode
            // repeats that prefix, so both texts must change together.
            A("msg.linkDeviceSteps", "الصق كود الربط من شاشة «الأجهزة الفرعية» على الجهاز الرئيسي (يبدأ بـ MEHWAR-LINK1:) أو افتح ملف الكود من الفلاشة. يجب أن يكون الجهاز الرئيسي يعمل ومتصلًا بنفس الشبكة.",
              "Paste the link code from «Sub-devices» on the main PC (it starts with MEHWAR-LINK1:) or open the code file from the USB stick. The main PC must be on and on the same network.");
            // Preview line shown before linking: {0} is the company, {1} the main PC and {2} this
            // device.
            A("msg.linkPreview", "✔ الشركة: {0}   —   الجهاز الرئيسي: {1}   —   اسم هذا الجهاز: {2}",
              "✔ Company: {0}   —   main PC: {1}   —   this device: {2}");
            A("btn.linkNow", "ربط", "Link");
            A("btn.openCodeFile", "فتح ملف الكود…", "Open code file…");
            A("btn.linkMain", "ربط بجهاز رئيسي", "Link to main PC");
            // After linking, the user chooses the company and signs in with his own user name.
            A("msg.linked", "تم ربط هذا الجهاز بالجهاز الرئيسي. اختر الشركة وادخل باسم المستخدم الخاص بك.",
              "This device is linked to the main PC. Choose the company and sign in with your own user name.");
            A("err.deviceName", "اكتب اسمًا للجهاز الفرعي.", "Enter a name for the sub-device.");
            A("err.deviceNameUsed", "يوجد جهاز بهذا الاسم «{0}». اختر اسمًا آخر.", "A device named «{0}» exists. Choose another name.");
            A("err.deviceMissing", "الجهاز غير موجود في القائمة.", "The device is not in the list.");
            // Sub-devices are managed only on the main PC, the one holding the database.
            // msg.backupOnMain applies the same rule to backups.
            A("err.devicesOnMainOnly", "إدارة الأجهزة الفرعية تتم من الجهاز الرئيسي فقط (الجهاز الذي عليه قاعدة البيانات).",
              "Sub-devices are managed on the main PC only (the PC that holds the database).");
            A("msg.backupOnMain", "هذا جهاز فرعي: النسخ الاحتياطي يتم على الجهاز الرئيسي فقط.", "This is a sub-device: backups are taken on the main PC only.");
            A("lbl.licenceNo", "رقم الترخيص", "Licence no.");
            A("lbl.notActivated", "غير مفعّل على هذا الجهاز", "Not activated on this computer");
            // Licence role labels, for a main PC or a sub-device, shown beside lbl.licenceNo;
            // lbl.notActivated covers a computer with no activation.
            A("lbl.licenceRoleMain", "ترخيص جهاز رئيسي", "Main PC licence");
            A("lbl.licenceRoleSub", "ترخيص جهاز فرعي", "Sub-device licence");
            // Covers a wrong or an incomplete code and tells the user to copy it whole.
            A("err.linkCode", "كود الربط غير صحيح أو ناقص. انسخه كاملًا من شاشة «الأجهزة الفرعية» على الجهاز الرئيسي (يبدأ بـ MEHWAR-LINK1:) أو افتح ملف الكود المحفوظ.",
              "The link code is wrong or incomplete. Copy it whole from «Sub-devices» on the main PC (it starts with MEHWAR-LINK1:) or open the saved code file.");

            // ── استعادة جهاز جديد/لوحة أم جديدة: التفعيل أولًا ثم الاستعادة ──
            A("msg.activateBeforeRestore",
              "هذه النسخة لمنشأة «{0}»، وهذا الجهاز غير مفعّل لها بعد (جهاز جديد أو لوحة أم جديدة). الاستعادة تحتاج التفعيل أولًا، لذلك ستفتح الآن شاشة التفعيل بالاسم والرقم المكتوبين في النسخة: اضغط «إنشاء رمز الطلب» وأرسله إلى مالك البرنامج، ثم «استيراد ملف الترخيص» الذي يرسله لك. بعد الاستيراد تكتمل الاستعادة مباشرة.",
              "This backup belongs to «{0}» and this computer is not activated for it yet (new computer or new motherboard). Restoring needs activation first, so the activation screen opens now with the name and number recorded in the backup: press «Create request code» and send it to the program owner, then «Import licence file» with the file he sends. The restore then completes immediately.");
            // Shown when a restore stops for lack of activation: nothing on the computer has
            // changed, and the user presses Restore as new company again after importing the
            // licence. msg.activateBeforeRestore above covers the path where activation opens
            // first and the restore then finishes at once. In both texts {0} is the establishment
            // name.
            A("msg.restoreAfterActivation",
              "لم تتم الاستعادة بعد: الجهاز غير مفعّل لمنشأة «{0}». بعد أن يرسل لك مالك البرنامج ملف الترخيص، افتح «تفعيل البرنامج» واستورده، ثم اضغط «استعادة كشركة جديدة» مرة أخرى. لم يتغير أي شيء على الجهاز.",
              "Not restored yet: this computer is not activated for «{0}». When the program owner sends you the licence file, open «Activate» and import it, then press «Restore as new company» again. Nothing was changed on this computer.");
            // Puts the list of searched folders ({0}) between two \r\n breaks written into the
            // literal, then asks the user to pick the file by hand.
            A("msg.noRecoveryCandidates",
              "لم يُعثر على نسخ احتياطية في المجلدات المعتادة:\r\n{0}\r\nاختر ملف النسخة بنفسك (من الفلاشة أو القرص الخارجي).",
              "No backups were found in the usual folders:\r\n{0}\r\nChoose the backup file yourself (from the USB stick or external drive).");
            // Covers the case where the data is already restored but not activated. Until
            // activation, viewing, reports and backups remain possible.
            A("msg.restoredNeedsActivation",
              "تمت استعادة بيانات «{0}». هذا الجهاز غير مفعّل لهذه المنشأة بعد، لذلك ستفتح الآن شاشة التفعيل: أنشئ رمز الطلب وأرسله إلى مالك البرنامج، ثم استورد ملف الترخيص الذي يرسله. حتى ذلك الحين يمكنك الاطلاع على البيانات والتقارير وأخذ نسخة احتياطية.",
              "The data of «{0}» has been restored. This computer is not yet activated for this establishment, so the activation screen opens now: create the request code and send it to the program owner, then import the licence file he sends. Until then you can view data and reports and take backups.");

            // ── الربط مع فاتورة: بيئة التطوير والمعالج ولوحة الحالة ──
            A("err.valueCreditExceeds", "مبلغ الإشعار {0} أكبر من المتبقي من قيمة الفاتورة بعد الإشعارات السابقة ({1}).",
              "The note amount {0} exceeds what is left of the invoice after earlier notes ({1}).");
            // Third environment, a test-only developer sandbox, beside SIMULATION and PRODUCTION
            // above.
            A("p2env.DEVELOPER", "بيئة المطورين (تجريبية بالكامل)", "Developer sandbox (test only)");
            // Buttons that open the linking wizard and the status screen, titled frm.zatcaWizard
            // and frm.zatcaStatus.
            A("btn.p2Wizard", "معالج الربط مع فاتورة…", "Linking wizard…");
            A("btn.p2Status", "حالة الفواتير الإلكترونية…", "E-invoice status…");
            A("frm.zatcaWizard", "معالج الربط مع منصة فاتورة (المرحلة الثانية)", "FATOORA linking wizard (Phase 2)");
            A("frm.zatcaStatus", "حالة الفواتير الإلكترونية — فاتورة", "E-invoice status — FATOORA");
            A("btn.back", "السابق", "Back");
            A("btn.next", "التالي", "Next");
            A("btn.sendNow", "إرسال الآن", "Send now");
            A("btn.exportXml", "تصدير XML…", "Export XML…");
            A("btn.refresh", "تحديث", "Refresh");
            A("btn.chooseAuth", "اختيار ملف التفويض…", "Choose authorisation file…");
            // Wizard actions that follow the step order below: request the certificate, run the
            // compliance checks, then activate.
            A("btn.requestCsid", "طلب الشهادة من الهيئة", "Request the certificate");
            A("btn.runChecks", "تشغيل فحص الامتثال", "Run compliance checks");
            A("btn.activateUnit", "تفعيل الربط", "Activate");
            // Unit data for step 3: name, serial number, branch, organisation, invoice types
            // (standard B2B, simplified B2C), branch address and industry, along with the OTP.
            A("lbl.unitName", "اسم الوحدة", "Unit name");
            A("lbl.unitSerial", "الرقم التسلسلي", "Serial number");
            A("lbl.branch", "الفرع", "Branch");
            A("lbl.orgName", "اسم المنشأة", "Organisation");
            A("lbl.invoiceTypes", "أنواع الفواتير", "Invoice types");
            A("lbl.typeStandard", "ضريبية (للمنشآت)", "Standard (B2B)");
            A("lbl.typeSimplified", "مبسطة (للأفراد)", "Simplified (B2C)");
            A("lbl.branchAddress", "عنوان الفرع", "Branch address");
            A("lbl.industry", "النشاط", "Industry");
            A("lbl.otp", "رمز التحقق (OTP)", "OTP");
            // The five wizard steps in order: readiness, owner authorisation, unit data with OTP,
            // compliance checks and activation. Each text numbers its step out of 5, so adding a
            // step means editing all five.
            A("msg.p2Step1", "الخطوة 1 من 5 — التحقق من الجاهزية", "Step 1 of 5 — readiness");
            A("msg.p2Step2", "الخطوة 2 من 5 — تفويض مالك البرنامج", "Step 2 of 5 — owner authorisation");
            A("msg.p2Step3", "الخطوة 3 من 5 — بيانات وحدة الفوترة ورمز التحقق", "Step 3 of 5 — unit data and OTP");
            A("msg.p2Step4", "الخطوة 4 من 5 — فحص الامتثال", "Step 4 of 5 — compliance checks");
            A("msg.p2Step5", "الخطوة 5 من 5 — التفعيل", "Step 5 of 5 — activation");
            // The customer gets the OTP from his own FATOORA portal account, and it is valid for
            // about an hour. The developer sandbox uses a fixed test OTP quoted in the text.
            A("msg.p2OtpHelp",
              "رمز التحقق يحصل عليه العميل بنفسه من حسابه في بوابة فاتورة (fatoora.zatca.gov.sa): «إدارة الأجهزة» ← «إنشاء رمز OTP». الرمز صالح لمدة قصيرة (ساعة تقريبًا). في بيئة المطورين التجريبية يُستخدم الرمز التجريبي 123345.",
              "The customer obtains the OTP from his own FATOORA portal account (fatoora.zatca.gov.sa): «Onboard new solution unit/device» → «Generate OTP code». It is valid for a short time (about one hour). The developer sandbox uses the test OTP 123345.");
            // The authorisation file has the .almoauth extension and is single-use. It is consumed
            // only after ZATCA accepts the OTP, so a rejected OTP leaves it usable.
            A("msg.p2AuthHelp",
              "اختر ملف التفويض (.almoauth) الذي أصدره مالك البرنامج لعملية «الربط الأول» على هذا الجهاز. التفويض صالح لمرة واحدة فقط، ولا يُستهلك إلا بعد أن تقبل الهيئة رمز التحقق.",
              "Choose the authorisation file (.almoauth) issued by the program owner for «first connection» on this PC. It is single-use and is only consumed after ZATCA accepts the OTP.");
            // One sample of each of three document types, in both standard and simplified form, is
            // sent: 3 × 2 = 6 documents. All six must be accepted before activation.
            A("msg.p2ChecksHelp",
              "يرسل البرنامج الآن مستندًا تجريبيًا من كل نوع (فاتورة، إشعار دائن، إشعار مدين — ضريبية ومبسطة) إلى الهيئة بشهادة الامتثال. يجب أن تُقبل كلها قبل التفعيل.",
              "The program now sends one sample of each document type (invoice, credit note, debit note — standard and simplified) to ZATCA with the compliance certificate. All must be accepted before activation.");
            // After activation, every invoice, return and note from this PC is signed and sent:
            // simplified ones within 24 hours, standard ones for immediate clearance. Documents
            // made offline wait in a queue and go out when the connection returns.
            A("msg.p2ActivateHelp",
              "عند التفعيل يحصل البرنامج على شهادة التشغيل، وتصدر بعدها كل فاتورة ومرتجع وإشعار من هذا الجهاز موقّعة إلكترونيًا وتُرسل للهيئة تلقائيًا (المبسطة خلال 24 ساعة، والضريبية للاعتماد فورًا). عند انقطاع الإنترنت تُحفظ في قائمة الانتظار وتُرسل تلقائيًا عند عودة الاتصال.",
              "On activation the program receives the production certificate; from then on every invoice, return and note issued on this PC is signed and sent to ZATCA automatically (simplified within 24 hours, standard for immediate clearance). Without internet they wait in the queue and are sent when the connection returns.");
            A("msg.p2Activated", "تم الربط بنجاح في {0}. الفواتير التالية تصدر بالمرحلة الثانية من هذا الجهاز.",
              "Linked successfully in {0}. The next invoices are issued in Phase 2 from this PC.");
            // Success in the developer or simulation environment is neither ZATCA approval nor a
            // live connection; only production counts.
            A("msg.p2NotForProduction", "تنبيه: نجاح الربط في بيئة المطورين أو المحاكاة لا يعني اعتماد الهيئة ولا يُعد ربطًا فعليًا. الربط الفعلي يتم في بيئة الإنتاج على جهاز العميل وبحسابه.",
              "Note: success in the developer or simulation environment is not ZATCA approval and is not a live connection. Live linking is done in production on the customer's PC with his account.");
            // {0} counts documents pending for more than 24 hours and {1} counts rejected ones.
            A("msg.p2QueueWarn", "تنبيه فاتورة: {0} مستند بانتظار الإرسال منذ أكثر من 24 ساعة، و{1} مستند مرفوض. افتح «حالة الفواتير الإلكترونية».",
              "FATOORA warning: {0} document(s) pending for more than 24 hours and {1} rejected. Open «E-invoice status».");

            // ── شجرة الأقسام ──
            A("btn.sectionMain", "قسم رئيسي", "Main section");
            // Section tree actions: add a main section or a sub-section, rename, delete and move
            // items. lbl.allItems names the view that covers every section.
            A("btn.sectionSub", "قسم فرعي", "Sub-section");
            A("btn.sectionRename", "تعديل القسم", "Rename section");
            A("btn.sectionDelete", "حذف القسم", "Delete section");
            A("btn.moveItem", "نقل إلى قسم…", "Move to section…");
            A("lbl.allItems", "جميع الأصناف", "All items");
            // Each section has an Arabic name and an English name, entered in the new-section and
            // rename-section forms.
            A("lbl.sectionNameAr", "اسم القسم", "Section name");
            A("lbl.sectionNameEn", "الاسم الإنجليزي", "English name");
            A("frm.newSection", "قسم جديد", "New section");
            A("frm.renameSection", "تعديل اسم القسم", "Rename section");
            A("frm.moveItems", "نقل الصنف إلى قسم", "Move item to a section");
            A("lbl.toSection", "إلى القسم", "To section");
            // A section must be picked in the tree first. {0} is the section name in
            // msg.confirmDeleteSection and the number of items moved in msg.itemsMoved.
            A("msg.chooseSection", "اختر قسمًا من الشجرة أولًا.", "Choose a section in the tree first.");
            A("msg.confirmDeleteSection", "حذف القسم «{0}»؟", "Delete section «{0}»?");
            A("msg.itemsMoved", "تم نقل {0} صنف.", "{0} item(s) moved.");
            // Cost price per base unit excludes VAT; lbl.stdCostInc labels the matching figure
            // including VAT.
            A("lbl.stdCost", "سعر تكلفة الوحدة الأساسية (قبل الضريبة)", "Cost price per base unit (excl. VAT)");
            A("lbl.stdCostInc", "التكلفة بعد الضريبة", "Cost incl. VAT");
        }
    }
}
