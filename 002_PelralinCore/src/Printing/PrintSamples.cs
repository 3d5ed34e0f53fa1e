/*
 * Builds fixed PrintData sets that let print templates be previewed without live documents. Make
 * sends each document family to its own sample builder if the family defines one, and otherwise to
 * Items. Items covers sales, purchase and quote documents; MakeOther covers account-line and stock
 * families; SlipBase covers order slips; Report covers report and statement previews. VariantsFor
 * lists the variant keys a template may be previewed with, and the keys in the constants below are
 * what each builder tests to choose short, long, worst-case or special data. A "roll." prefix
 * added by VariantsFor for roll frames is removed again in Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelralin.Core.Domain;
using Pelralin.Core.Services;
using Pelralin.Core.Localization;

namespace Pelralin.Core.Printing
{
    /// <summary>
    /// Fixture datasets for template previews:
    /// short · long (60) · worst-case (20+20-char name, long addresses
    /// and large numbers). Mixed tax treatments, discount,
    /// advance credit, debit/credit note, hold/no-QR.
    /// </summary>
    public static class PrintSamples
    {
        /// <summary>
        /// Variant keys. Builders compare the variant argument against these with ==, so any other
        /// string falls through to each builder's default data.
        /// </summary>
        public const string Short = "short";
        public const string Long = "long60";
        public const string Discount = "discount";
        public const string Mixed = "mixed";
        public const string Advance = "advance";
        public const string Note = "note";
        public const string Worst = "worst";
        public const string Hold = "hold";
        public const string Long25 = "long25";
        public const string Wide = "wide";

        /// <summary>
        /// Fixed QR payload. Items sets it both as PrintData.QrPayload and as Tax.QrPayload for
        /// sales samples, and the Hold variant clears both.
        /// </summary>
        public const string SampleQr =
            "AQ3YtNix2YPYqSDYp9iu2KrYqNin2LECDzMwMDAwMDAwMDAwMDAwMwMUMjAyNi0wMy0wM1QxMDowMDowMFoEBjExNS4wMAUFMTUuMDA=";

        // ---- report samples ----
        public const string RollPrefix = "roll.";

        /// <summary>Sample report data for the dialog preview. "roll." prefix renders the sample on the roll variant.</summary>
        public static PrintData Report(string family, string variant)
        {
            // Roll variants come from VariantsFor(Tpl,…) as "roll." plus a key, so the prefix is
            // stripped before the variant is compared with Worst or Wide.
            bool roll = variant != null && variant.StartsWith(RollPrefix);
            if (roll) variant = variant.Substring(RollPrefix.Length);
            bool worst = variant == Worst, wide = variant == Wide;
            bool statement = family == TplFamily.Statement;
            // Only Long raises the row count, to 60. Every other variant, Long25 included, gets 6
            // data rows.
            int bigN = variant == Long ? 60 : 6;
            var r = new ReportResult
            {
                Title = worst ? "تقرير تجريبي بعنوان طويل جداً لاختبار الالتفاف في ترويسة الإطار — كشف حركة الحسابات التفصيلي"
                      : statement ? "كشف حساب: 1201001 - مؤسسة العميل النموذجي" : "تقرير تجريبي",
                Subtitle = worst ? "من 2026-01-01 إلى 2026-12-31 — مركز التكلفة: الإدارة العامة والفروع الإقليمية — المشروع: مشروع التوسعة الشمالية"
                         : "من 2026-03-01 إلى 2026-03-31",
                Landscape = wide,
            };
            // In worst, amtW is a large negative amount, so the money columns show signs and wide
            // numbers. running is assigned only in the statement branch.
            decimal amtW = worst ? -18815609.22m : 1250.75m, running;
            if (statement)
            {
                // Seven statement columns. The Totals row at the end of this branch must keep the
                // same positions: label in column 1, debit and credit in 4 and 5, balance in 6.
                r.Col("التاريخ", ColKind.Date, 1).Col("النوع", ColKind.Text, 1.3f).Col("الرقم", ColKind.Int, .6f)
                    .Col("البيان", ColKind.Text, 3).Col("مدين", ColKind.Money, 1.1f).Col("دائن", ColKind.Money, 1.1f)
                    .Col("الرصيد", ColKind.Money, 1.2f);
                // Example in the normal case: opening 500, then i=1 debits 1251.75, i=2 debits
                // 1252.75, and i=3 credits 625.375 (half of 1250.75). running then reads 2379.125.
                decimal opening = worst ? -5392229.76m : 500, totD = 0, totC = 0;
                running = opening;
                // The opening-balance row goes first, so the running balance in every later row
                // includes it.
                r.Add(0, new DateTime(2026, 3, 1), "", null, "رصيد افتتاحي", opening, 0m, opening);
                for (int i = 1; i <= bigN; i++)
                {
                    // Each third row (i % 3 == 0) is a credit of amtW/2 and has no debit. The
                    // other rows are debits of amtW + i.
                    decimal deb = i % 3 == 0 ? 0 : amtW + i, crd = i % 3 == 0 ? amtW / 2 : 0;
                    running += deb - crd; totD += deb; totC += crd;
                    // The day is capped at 28, so DateTime stays valid when bigN is 60.
                    r.Add(0, new DateTime(2026, 3, Math.Min(28, i)), i % 3 == 0 ? "سند قبض" : "فاتورة مبيعات",
                        1000 + i, worst ? "بيان طويل جداً لاختبار التفاف النص داخل عمود البيان في كشف الحساب رقم " + i : "حركة " + i,
                        deb, crd, running);
                }
                // The null slots stay blank in the totals row. The closing running balance sits
                // under the balance column.
                r.Totals = new object[] { null, "الإجمالي", null, null, totD, totC, running };
                // Figures carries opening, debit, credit and closing as named values, next to the
                // table totals.
                r.Figures["Opening"] = opening; r.Figures["Debit"] = totD; r.Figures["Credit"] = totC; r.Figures["Closing"] = running;
                r.FooterLines.Add("الرصيد الختامي: " + Money.F(running) + " مدين");
                var rep = new ReportSubject
                {
                    Report = r, ReportId = "statement", PartyId = 1, PrintedBy = "المدير",
                    PrintedAt = new DateTime(2026, 3, 31, 17, 45, 0),
                    Aging = new[] { amtW, amtW / 2, 0m, worst ? amtW : 0m, running },
                };
                // FromReport builds the PrintData first. Company and party values are then written
                // into its Values, so they are set on top of whatever FromReport put there.
                var pd = PrintData.FromReport(rep);
                SampleCompany(pd, worst);
                var val = pd.Values;
                val["Party.Name"] = worst ? "مؤسسة العميل النموذجي للتجارة والمقاولات العامة والتوريدات الصناعية والخدمات اللوجستية المتكاملة" : "مؤسسة العميل النموذجي";
                val["Party.Code"] = "C-0001";
                val["Party.VatNo"] = "311111111100003";
                val["Party.Phone"] = "0551234567";
                val["Party.Address"] = worst ? "الرياض - حي العليا - شارع العليا العام - مبنى 7788 - الرمز البريدي 12211 - الرقم الإضافي 4455 - برج الأعمال الطابق 12" : "الرياض - العليا";
                // Only the statement sample sets HasBuyer. The generic report sample below has no
                // party block.
                pd.HasBuyer = true;
                return pd;
            }
            // Column count: Wide gives 12 (it is checked before roll), roll gives 2, and
            // everything else gives 6.
            int cols = wide ? 12 : roll ? 2 : 6;
            for (int c = 0; c < cols; c++)
            {
                // Roll layout: column 0 is text and every other column is Money, so only these two
                // kinds appear.
                if (roll)  // roll: generic two-column list
                { if (c == 0) r.Col(worst ? "البيان التفصيلي للحركة" : "البيان", ColKind.Text, 3); else r.Col("المبلغ", ColKind.Money, 1.3f); continue; }
                // Paper layout: date, description, number, money columns, and a quantity column
                // last. With 6 columns, indexes 3 and 4 are "مبلغ 3" and "مبلغ 4".
                if (c == 0) r.Col("التاريخ", ColKind.Date, 1);
                else if (c == 1) r.Col(worst ? "البيان التفصيلي للحركة" : "البيان", ColKind.Text, 2.6f);
                else if (c == 2) r.Col("الرقم", ColKind.Int, .6f);
                else if (c == cols - 1) r.Col("الكمية", ColKind.Qty, .8f);
                else r.Col("مبلغ " + c, ColKind.Money, 1.1f);
            }
            // Running totals per column. Entries stay null for columns that are never summed, such
            // as date, text and int.
            var tot = new object[cols];
            for (int i = 1; i <= bigN; i++)
            {
                var cells = new object[cols];
                for (int c = 0; c < cols; c++)
                {
                    var k = r.Columns[c].Kind;
                    // Cell values depend on the column kind. Qty is 1.25×i and Money is amtW+i,
                    // both decimal, so the cast in the totals step holds for them.
                    cells[c] = k == ColKind.Date ? (object)new DateTime(2026, 3, Math.Min(28, i))
                             : k == ColKind.Int ? 100 + i
                             : k == ColKind.Text ? (worst ? "نص طويل جداً لاختبار الالتفاف داخل خلية التقرير مع كلمات إضافية رقم " + i : "سطر " + i)
                             : k == ColKind.Qty ? (object)(1.25m * i) : (object)(amtW + i);
                    // A null total is treated as 0 on first use.
                    if (k == ColKind.Money || k == ColKind.Qty) tot[c] = ((decimal?)tot[c] ?? 0) + (decimal)cells[c];
                }
                r.Add(0, cells);
            }
            // The "total" label goes into the text column: index 0 on roll and index 1 on paper.
            // That column has no sum, so its slot is still null.
            if (roll) tot[0] = "الإجمالي"; else tot[1] = "الإجمالي";
            r.Totals = tot;
            r.FooterLines.Add("ملاحظة: الأرقام بالريال السعودي");
            r.FooterLines.Add(worst ? "سطر تذييل طويل لاختبار الالتفاف في أسفل الإطار مع كلمات كثيرة متتالية لاختبار العرض" : "سطر تذييل");
            var rs = new ReportSubject
            {
                Report = r, ReportId = "sample", PrintedBy = worst ? "عبدالرحمن بن عبدالعزيز المحاسب الرئيسي" : "المدير",
                PrintedAt = new DateTime(2026, 3, 31, 17, 45, 0),
            };
            var rd = PrintData.FromReport(rs);
            SampleCompany(rd, worst);
            return rd;
        }

        /// <summary>
        /// Fills the company block of a report sample. Worst pads the Arabic name with 20 repeated
        /// letters at each end to test wrapping.
        /// </summary>
        static void SampleCompany(PrintData p, bool worst)
        {
            var val = p.Values;
            val["Company.NameAr"] = worst ? new string('م', 20) + " شركة المحور التجارية للتجارة العامة والمقاولات والصيانة والتشغيل والتوريدات المحدودة " + new string('ب', 20) : "شركة المحور التجارية";
            val["Company.NameEn"] = "Al Mehwar Trading Co.";
            val["Company.Address"] = worst ? "المملكة العربية السعودية - منطقة مكة المكرمة - مدينة جدة - حي الروضة الشمالي الجديد - شارع الأمير محمد بن عبدالعزيز (التحلية) - مبنى 1234" : "جازان - حي المطار - شارع الملك فهد";
            val["Company.VatNo"] = "300000000000003";
            val["Company.CrNo"] = "5900000000";
            val["Company.Phone"] = "0500000000";
            val["Company.Email"] = "info@example.com";
        }

        /// <summary>Variant list for a doc family. SR/SD (credit/debit notes) on fiscal families
        /// use the notes set.</summary>
        public static List<string> VariantsFor(string kind, string docType) { return VariantsFor(TplFamily.Of(docType), kind, docType); }

        public static List<string> VariantsFor(string family, string kind, string docType)
        {
            // Def returns null for an unknown family. Such a family then gets only Short and
            // Worst.
            var sf = TplFamily.Def(family);
            if (sf == null) return new List<string> { Short, Worst };
            // Only fiscal families swap in the note variant set, and only for SR and SD document
            // types.
            return sf.Fiscal && (docType == DocTypes.SR || docType == DocTypes.SD)
                ? sf.NoteVariants.ToList() : sf.Variants.ToList();
        }

        public static List<string> VariantsFor(Tpl t, string kind, string docType)
        {
            // For a roll frame the Wide key is dropped, and each remaining key gets the "roll."
            // prefix that Report strips off. Other templates get the list unchanged.
            var v = VariantsFor(t.Family, kind, docType);
            // Roll frames are dimensionless — wide is a paper judgement, the roll pass skips it.
            return t.Roll && TplFamily.IsFrame(t.Family) ? v.Where(x => x != Wide).Select(x => RollPrefix + x).ToList() : v;
        }

        /// <summary>kind: <c>Standard</c> adds the buyer party block after the simplified body.</summary>
        public static PrintData Make(string kind, string docType, string variant, bool phase2)
        { return Make(TplFamily.Of(docType) ?? TplFamily.SalesDoc, kind, docType, variant, phase2); }

        public static PrintData Make(string family, string kind, string docType, string variant, bool phase2)
        {
            // A family whose definition supplies a Sample delegate builds its own data. Unknown
            // families, and families without a delegate, fall back to Items using the SalesDoc
            // family.
            var sf = TplFamily.Def(family);
            return sf != null && sf.Sample != null ? sf.Sample(kind, docType, variant, phase2) : Items(TplFamily.SalesDoc, kind, docType, variant, phase2);
        }

        /// <summary>Item-sale family (SalesDoc/PurchaseDoc/Quote).</summary>
        public static PrintData Items(string family, string kind, string docType, string variant, bool phase2)
        {
            // Only sales samples are fiscal and carry a QR code. Purchase and quote samples get
            // QrState.None and an empty payload.
            bool sales = family == TplFamily.SalesDoc, purchases = family == TplFamily.PurchaseDoc, quote = family == TplFamily.Quote;
            // cust marks a sales sample of the Standard kind. It controls the buyer VAT number and
            // the tax-invoice title.
            bool cust = sales && kind == "Standard";
            bool worst = variant == Worst;
            var p = new PrintData { DocType = docType, Fiscal = sales, Standard = cust, Phase2 = phase2,
                Qr = sales ? QrState.Code : QrState.None, QrPayload = sales ? SampleQr : "" };
            // SR and SD make the sample a note, whatever the family. Note reason and source fields
            // are added further down.
            p.IsNote = docType == DocTypes.SR || docType == DocTypes.SD;
            var v = p.Values;
            v["Company.NameAr"] = worst ? new string('م', 20) + " شركة المحور التجارية للتجارة العامة والمقاولات والصيانة والتشغيل والتوريدات المحدودة " + new string('ب', 20) : "شركة المحور التجارية";
            v["Company.NameEn"] = "Al Mehwar Trading Co.";
            v["Company.Address"] = worst ? "المملكة العربية السعودية - منطقة مكة المكرمة - مدينة جدة - حي الروضة الشمالي الجديد - شارع الأمير محمد بن عبدالعزيز (التحلية) - مبنى 1234 - الرمز البريدي 23435 - الرقم الإضافي 6789 - مجمع الأعمال الدولي الطابق الثالث مكتب 305" : "جازان - حي المطار - شارع الملك فهد - 1234 - 45142";
            v["Company.VatNo"] = "300000000000003";
            v["Company.CrNo"] = "5900000000";
            v["Company.Phone"] = "0500000000";
            v["Company.Email"] = "info@example.com";
            // The party block appears for Standard sales, for the Short variant, and for every
            // non-sales family. Other simplified sales variants have no buyer.
            if (cust || variant == Short || !sales)
            {
                v["Party.Name"] = purchases ? (worst ? "مؤسسة المورد النموذجي للتجارة والمقاولات العامة والتوريدات الصناعية والخدمات اللوجستية المتكاملة" : "مؤسسة المورد النموذجي")
                    : (worst ? "مؤسسة العميل النموذجي للتجارة والمقاولات العامة والتوريدات الصناعية والخدمات اللوجستية المتكاملة" : "مؤسسة العميل النموذجي");
                v["Party.Address"] = worst ? "الرياض - حي العليا - شارع العليا العام - مبنى 7788 - الرمز البريدي 12211 - الرقم الإضافي 4455 - برج الأعمال الطابق 12" : "الرياض - العليا - شارع التحلية - 1111";
                // A buyer VAT number, and BuyerHasVat, are set only for Standard sales or
                // non-sales families. A Short simplified sale gets a name and address but no VAT
                // number.
                if (cust || !sales) { v["Party.VatNo"] = "311111111111113"; p.BuyerHasVat = true; }
                v["Party.Phone"] = "0555555555";
                p.HasBuyer = true;
            }
            if (sales)
            {
                // Both kind titles are picked from the same key: credit note for SR, debit note
                // for SD, otherwise tax or simplified tax invoice. Only the boolean passed to L.In
                // differs between the two lines.
                v["Doc.KindTitle"] = L.In(true, p.IsNote ? (docType == DocTypes.SR ? "doc.creditNote" : "doc.debitNote") : (cust ? "doc.taxInvoice" : "doc.simplifiedTaxInvoice"));
                v["Doc.KindTitleEn"] = L.In(false, p.IsNote ? (docType == DocTypes.SR ? "doc.creditNote" : "doc.debitNote") : (cust ? "doc.taxInvoice" : "doc.simplifiedTaxInvoice"));
                v["Doc.TypeTitle"] = p.IsNote ? (docType == DocTypes.SR ? "مرتجع" : "إشعار مدين") : "بيع";
            }
            else v["Doc.TypeTitle"] = DocType.Get(docType).Name(true);
            // Quote samples add contact, subject, validity and delivery fields, plus payment-term
            // percentages of 50, 30 and 20.
            if (quote)
            {
                v["Quote.Attention"] = worst ? "المهندس عبدالرحمن بن عبدالعزيز مدير إدارة المشتريات والعقود" : "م. خالد";
                v["Quote.Phone"] = "0500000001";
                v["Quote.Email"] = "buyer@example.com";
                v["Quote.Subject"] = worst ? "توريد وتركيب وتشغيل أجهزة ومعدات المكاتب والشبكات وأنظمة المراقبة لمقر الشركة الرئيسي والفروع" : "توريد أجهزة";
                v["Quote.ValidUntil"] = new DateTime(2026, 3, 18);
                v["Quote.DeliveryDate"] = new DateTime(2026, 3, 25);
                v["Quote.TermsSignPct"] = 50m; v["Quote.TermsSupplyPct"] = 30m; v["Quote.TermsDeliveryPct"] = 20m;
            }
            if (purchases) v["Doc.Reference"] = worst ? "SUP-INV-2026-000123456789" : "SUP-778";
            // Only worst purchases show the import and customs fields. They match the zero-rated
            // lines and the import VAT block set after the totals.
            if (purchases && worst) { v["Purchase.ImportMode"] = "استيراد — ضريبة مسددة في الجمارك"; v["Purchase.CustomsDeclNo"] = "1234567890123"; v["Purchase.CustomsDeclDate"] = new DateTime(2026, 3, 1); }
            v["Doc.No"] = worst ? "123456789" : "1042";
            v["Doc.IssueDate"] = new DateTime(2026, 3, 3);
            v["Doc.IssueTime"] = new DateTime(2026, 3, 3, 14, 5, 9);
            // Only worst sales carry a separate supply date, and HasSupplyDate flags it.
            if (worst && sales) { v["Doc.SupplyDate"] = new DateTime(2026, 3, 1); p.HasSupplyDate = true; }
            v["Doc.PayMode"] = "نقدي";
            v["Doc.Cashier"] = worst ? "عبدالرحمن بن عبدالعزيز الكاشير الرئيسي" : "أحمد";
            v["Doc.Warehouse"] = "المستودع الرئيسي";
            if (p.IsNote)
            {
                v["Doc.NoteReason"] = worst ? "إرجاع بضاعة تالفة عند الاستلام مع اختلاف في الكميات المسلمة عن الكميات المطلوبة في أمر الشراء" : "إرجاع بضاعة";
                v["Doc.SourceNo"] = "1041"; v["Doc.SourceDate"] = new DateTime(2026, 3, 1);
            }

            // Line count: 60 for Long, 8 for worst, otherwise 3.
            int n = variant == Long ? 60 : worst ? 8 : 3;
            decimal st = 0, vt = 0, disc = 0, qtyT = 0;
            for (int i = 1; i <= n; i++)
            {
                // A line is zero-rated on even lines of the Mixed variant, or on every line of a
                // worst purchase.
                bool zero = variant == Mixed && i % 2 == 0 || purchases && worst;
                // Example in the normal case: line i has price 100×i and quantity i, so the three
                // lines net 100, 400 and 900. At 15% VAT that gives 15, 60 and 135, a subtotal of
                // 1400, VAT of 210 and a total of 1610.
                decimal price = worst ? 12345678.12m / n : 100m * i, qty = worst ? 1m : i;
                decimal d = variant == Discount && i == 1 ? 10m : 0;
                decimal onet = Math.Round(price * qty - d, Money.MoneyDp);
                decimal vat = zero ? 0 : Math.Round(onet * 0.15m, Money.MoneyDp);
                var r = new Dictionary<string, object>();
                var desc = worst ? "صنف تجريبي باسم طويل جداً لاختبار الالتفاف في الجدول رقم " + i.ToString("00") : "صنف " + i;
                r["Line.Num"] = (decimal)i; r["Line.Code"] = "ITM-" + i.ToString("0000");
                r["Line.Description"] = desc; r["Line.NameEn"] = "Item " + i;
                r["Line.ItemCell"] = "ITM-" + i.ToString("0000") + "  " + desc + (worst ? "\nالرقم التسلسلي: SN-000" + i + " · ضمان سنتين" : "");
                r["Line.Unit"] = "حبة"; r["Line.Qty"] = qty;
                r["Line.Price"] = Math.Round(price, 4);
                // For standard-rated lines the gross price includes 15% VAT. For zero-rated lines
                // it equals the net price.
                r["Line.GrossPrice"] = Math.Round(price * (zero ? 1m : 1.15m), 4);
                r["Line.DiscountAmt"] = d;
                r["Line.Net"] = onet;
                r["Line.VatRate"] = zero ? 0m : 15m; r["Line.TaxCode"] = zero ? "Z" : "S";
                r["Line.VatAmount"] = vat;
                r["Line.Total"] = onet + vat;
                r["Line.Note"] = "";
                p.Lines.Add(r);
                st += onet; vt += vat; disc += d; qtyT += qty;
            }
            p.HasDiscount = disc != 0;
            // Lines are grouped by tax code into at most one S row and one Z row. The taxable
            // amount and VAT of each row are summed from the lines, so the rows agree with the
            // line totals.
            var std = p.Lines.Where(r => (string)r["Line.TaxCode"] == "S").ToList();
            var zr = p.Lines.Where(r => (string)r["Line.TaxCode"] == "Z").ToList();
            if (std.Count > 0) p.TaxRows.Add(new TaxRow { Category = "S", Rate = 15, Taxable = std.Sum(r => (decimal)r["Line.Net"]), Vat = std.Sum(r => (decimal)r["Line.VatAmount"]) });
            if (zr.Count > 0) p.TaxRows.Add(new TaxRow { Category = "Z", Rate = 0, Taxable = zr.Sum(r => (decimal)r["Line.Net"]), Vat = 0 });
            // MultiRate is true only when both an S row and a Z row exist, as in Mixed.
            p.MultiRate = p.TaxRows.Count > 1;
            p.HasNonStandardRate = zr.Count > 0;
            decimal total = st + vt;
            // The advance credit of 11500 applies only to the Advance variant on sales. Amount
            // due, amount in words, tenders and Pay.Total all use total minus this advance.
            decimal adv = variant == Advance && sales ? 11500m : 0;
            v["Totals.SubTotal"] = st;
            if (disc != 0) v["Totals.DiscountTotal"] = disc;
            v["Totals.VatTotal"] = vt;
            v["Totals.Total"] = total;
            if (adv != 0) { v["Totals.AdvanceDeducted"] = adv; v["Totals.AmountDue"] = total - adv; p.HasAdvance = true; }
            v["Totals.AmountWordsAr"] = ArabicWords.Riyals(total - adv);
            v["Totals.TotalQty"] = qtyT; v["Totals.LinesCount"] = (decimal)n;
            // Sales get one cash tender for the amount due. Worst then replaces it with a fixed
            // cash amount, and the remainder goes to a card line.
            if (sales) p.Tenders.Add(new KeyValuePair<string, decimal>("نقدي", total - adv));
            if (worst && sales) { p.Tenders.Clear(); p.Tenders.Add(new KeyValuePair<string, decimal>("نقدي", 100000000m)); p.Tenders.Add(new KeyValuePair<string, decimal>("شبكة / بطاقة", total - adv - 100000000m)); }
            if (purchases && worst)
            {
                // Worst purchases drop the ordinary VAT total and show import VAT fields in its
                // place.
                v.Remove("Totals.VatTotal");
                v["Purchase.ImportVatKind"] = "ضريبة استيراد مسددة للجمارك";
                v["Purchase.ImportVatBase"] = 12999999.99m; v["Purchase.ImportVatRate"] = 15m; v["Purchase.ImportVatAmount"] = 1950000.00m;
                v["Purchase.LandedCost"] = 123456.78m;
            }
            // PR documents carry a source number and date, like notes do.
            if (docType == DocTypes.PR) { v["Doc.SourceNo"] = "1041"; v["Doc.SourceDate"] = new DateTime(2026, 3, 1); }
            p.Logo = new byte[] { 0x89 };

            // Non-sales samples return here. The payment, VAT statement, tax legend and QR fields
            // below are for sales only.
            if (!sales) return p;
            v["Pay.Total"] = total - adv;
            v["Tax.IncludesVatStatement"] = L.In(true, "prt2.inclVat");
            if (zr.Count > 0) v["Tax.TreatmentNarration"] = "توريد خاضع لنسبة الصفر";
            // The legend is built from the tax rows above, so it lists only the categories that
            // actually occur.
            v["Tax.CodeLegend"] = PrintData.Legend(p.TaxRows);
            v["Tax.QrPayload"] = SampleQr;
            // Hold sets the QR state to Hold, clears the payload in both places it was set, and
            // puts a pending-clearance text in QrText.
            if (variant == Hold) { p.Qr = QrState.Hold; p.QrPayload = ""; v.Remove("Tax.QrPayload"); p.QrText = "لم يُصدر رمز الاستجابة السريعة بعد: الفاتورة بانتظار اعتمادها من بوابة فاتورة. لا تُسلَّم للعميل كفاتورة ضريبية قبل ذلك."; }
            return p;
        }

        /// <summary>Sample dataset for the non-sale families.</summary>
        public static PrintData Other(string family, string docType, string variant)
        { return MakeOther(TplFamily.Def(family), docType, variant); }

        /// <summary>Order slip fixture: the item-sale sample stripped to the receipt's needs (no tax block, no customer block).</summary>
        public static PrintData SlipBase(string docType, string variant, int lines)
        {
            // Slip samples are never fiscal and have no QR, tax block or party block.
            bool worst = variant == Worst;
            // Long overrides the requested line count with 40.
            if (variant == Long) lines = 40;
            var p = new PrintData { DocType = docType, Fiscal = false, Qr = QrState.None };
            var v = p.Values;
            v["Company.NameAr"] = worst ? new string('م', 20) + " مؤسسة المحور للتجارة والخدمات العامة والتوريدات المحدودة " + new string('ب', 20) : "مؤسسة المحور";
            v["Company.NameEn"] = "Al Mehwar Est.";
            v["Company.Address"] = worst ? "جدة - حي الروضة الشمالي الجديد - شارع الأمير محمد بن عبدالعزيز (التحلية) - مبنى 1234" : "جازان - حي المطار";
            v["Company.VatNo"] = "300000000000003";
            v["Company.CrNo"] = "5900000000";
            v["Company.Phone"] = "0500000000";
            v["Company.Email"] = "info@example.com";
            v["Doc.No"] = worst ? "123456789" : "1042";
            v["Doc.IssueDate"] = new DateTime(2026, 3, 3);
            v["Doc.IssueTime"] = new DateTime(2026, 3, 3, 14, 5, 9);
            v["Doc.Cashier"] = worst ? "عبدالرحمن بن عبدالعزيز الكاشير الرئيسي" : "أحمد";
            if (worst) { v["Doc.Notes"] = "ملاحظة طويلة لاختبار الالتفاف في الإيصال الحراري مع عدة كلمات إضافية"; p.HasNotes = true; }
            decimal total = 0, qtyT = 0;
            for (int i = 1; i <= lines; i++)
            {
                decimal qty = worst ? 12.5m : i, price = worst ? 98765.43m : 11.5m * i, c = Math.Round(qty * price, Money.MoneyDp);
                var desc = worst ? "صنف تجريبي باسم طويل جداً لاختبار الالتفاف في الإيصال رقم " + i.ToString("00") : "صنف " + i;
                var r = new Dictionary<string, object>();
                r["Line.Num"] = (decimal)i; r["Line.Code"] = "ITM-" + i.ToString("0000");
                r["Line.Description"] = desc; r["Line.NameEn"] = "Item " + i; r["Line.ItemCell"] = desc;
                r["Line.Unit"] = "حبة"; r["Line.Qty"] = qty; r["Line.GrossPrice"] = price; r["Line.Total"] = c;
                r["Line.Note"] = worst ? "بدون بصل · زيادة صوص" : "";
                p.Lines.Add(r);
                total += c; qtyT += qty;
            }
            // Slip totals are the sum of the rounded line amounts and quantities. No VAT is added.
            v["Totals.Total"] = total; v["Totals.TotalQty"] = qtyT; v["Totals.LinesCount"] = (decimal)lines;
            p.Logo = new byte[] { 0x89 };
            return p;
        }

        /// <summary>
        /// Builds the non-sale families. Families with AccountLines get account rows and voucher or
        /// journal totals; all others get stock item rows with cost amounts. fam must not be null,
        /// because fam.Id and fam.AccountLines are read.
        /// </summary>
        static PrintData MakeOther(TplFamilyDef fam, string docType, string variant)
        {
            bool worst = variant == Worst;
            var p = new PrintData { DocType = docType, Fiscal = false, Qr = QrState.None };
            var v = p.Values;
            v["Company.NameAr"] = worst ? new string('م', 20) + " شركة المحور التجارية للتجارة العامة والمقاولات والصيانة والتشغيل والتوريدات المحدودة " + new string('ب', 20) : "شركة المحور التجارية";
            v["Company.NameEn"] = "Al Mehwar Trading Co.";
            v["Company.Address"] = worst ? "المملكة العربية السعودية - منطقة مكة المكرمة - مدينة جدة - حي الروضة الشمالي الجديد - شارع الأمير محمد بن عبدالعزيز (التحلية) - مبنى 1234 - الرمز البريدي 23435" : "جازان - حي المطار - شارع الملك فهد - 1234 - 45142";
            v["Company.VatNo"] = "300000000000003";
            v["Company.CrNo"] = "5900000000";
            v["Company.Phone"] = "0500000000";
            v["Company.Email"] = "info@example.com";
            v["Doc.TypeTitle"] = DocType.Get(docType).Name(true);
            v["Doc.No"] = worst ? "123456789" : "1042";
            v["Doc.IssueDate"] = new DateTime(2026, 3, 3);
            v["Doc.Cashier"] = worst ? "عبدالرحمن بن عبدالعزيز المحاسب الرئيسي" : "أحمد";
            v["Doc.Reference"] = worst ? "REF-2026-000123456789" : "R-77";
            if (worst) { v["Doc.Notes"] = "ملاحظة طويلة لاختبار الالتفاف: سداد دفعة من حساب العميل عن فواتير شهر فبراير مع خصم تسوية متفق عليه بين الطرفين"; p.HasNotes = true; }

            // Row count: Long gives 60, Long25 gives 25, worst gives 8, the Voucher family gives
            // 1, and the rest get 3.
            int n = variant == Long ? 60 : variant == Long25 ? 25 : worst ? 8 : fam.Id == TplFamily.Voucher ? 1 : 3;
            if (fam.AccountLines)
            {
                decimal total = 0;
                bool dr = docType == DocTypes.PV, cr = docType == DocTypes.RV;   // journal lines carry their own side
                for (int i = 1; i <= n; i++)
                {
                    // Example in the normal case: row i is 500×i, so three rows give a total of
                    // 3000.
                    decimal amt = Math.Round(worst ? 12345678.12m / n : 500m * i, Money.MoneyDp);
                    var r = new Dictionary<string, object>();
                    r["Line.Num"] = (decimal)i;
                    r["Line.AccountCode"] = worst ? "1201000" + i.ToString("00") : "1201" + i.ToString("00");
                    r["Line.AccountName"] = worst ? "حساب عميل باسم طويل جداً لاختبار الالتفاف في الجدول رقم " + i.ToString("00") : "عميل " + i;
                    r["Line.PartyName"] = worst ? "مؤسسة العميل النموذجي للتجارة والمقاولات العامة " + i : "مؤسسة العميل " + i;
                    r["Line.Memo"] = worst ? "سداد فواتير شهر فبراير وتسوية الرصيد المتبقي بعد الخصم المتفق عليه" : "سداد";
                    if (fam.Id == TplFamily.Journal)
                    {
                        // ALTERNATE sides: each odd row is a transfer's DEBIT, each even row its
                        // CREDIT, so the own-side sums agree and the footer's Debit/Credit
                        // totals balance. Odd n adds a mirror row after the loop so both sides sum.
                        decimal j = Math.Round(worst ? 12345678.12m : 500m * ((i + 1) / 2), Money.MoneyDp);
                        r["Line.Debit"] = i % 2 == 1 ? j : 0m; r["Line.Credit"] = i % 2 == 0 ? j : 0m;
                    }
                    else { r["Line.Debit"] = dr ? amt : 0m; r["Line.Credit"] = cr ? amt : 0m; r["Line.Amount"] = amt; total += amt; }
                    p.Lines.Add(r);
                }
                // With n=3 the rows are debit 500, credit 500 and debit 1000. The copy added here
                // credits 1000, so both sides reach 1500. With n=1 (Voucher) a single pair
                // results.
                if (fam.Id == TplFamily.Journal && n % 2 == 1)
                {
                    var last = p.Lines[p.Lines.Count - 1];  // balancing leg of the last pair
                    // The new row copies the last row's fields, so account, party and memo repeat.
                    // Only the number and the sides change.
                    var t = new Dictionary<string, object>(last);
                    t["Line.Num"] = (decimal)(n + 1);
                    t["Line.Credit"] = last["Line.Debit"]; t["Line.Debit"] = 0m;
                    p.Lines.Add(t);
                }
                // Journal totals are summed from the final line list, so they include the
                // balancing row.
                if (fam.Id == TplFamily.Journal) { v["Totals.DebitTotal"] = p.Lines.Sum(r => (decimal)r["Line.Debit"]); v["Totals.CreditTotal"] = p.Lines.Sum(r => (decimal)r["Line.Credit"]); }
                else
                {
                    v["Totals.Total"] = total;
                    v["Totals.AmountWordsAr"] = ArabicWords.Riyals(total);
                    v["Voucher.Party"] = worst ? "مؤسسة العميل النموذجي للتجارة والمقاولات العامة والتوريدات الصناعية والخدمات اللوجستية المتكاملة" : "مؤسسة العميل النموذجي";
                    v["Voucher.CashBank"] = worst ? "البنك الأهلي السعودي - الحساب الجاري الرئيسي للشركة" : "الصندوق الرئيسي";
                    // Cheque details appear only for worst and Long25.
                    if (worst || variant == Long25) { v["Voucher.ChequeNo"] = "000123456"; v["Voucher.ChequeBank"] = "مصرف الراجحي"; v["Voucher.ChequeDue"] = new DateTime(2026, 4, 1); }
                }
                // The line count comes from the final list, so a journal that gained a balancing
                // row shows n+1.
                v["Totals.LinesCount"] = (decimal)p.Lines.Count;
            }
            else
            {
                v["Doc.Warehouse"] = worst ? "المستودع الرئيسي للمواد الخام وقطع الغيار - المنطقة الصناعية الثانية" : "المستودع الرئيسي";
                // Only TR documents name a destination warehouse.
                if (docType == DocTypes.TR) v["Doc.ToWarehouse"] = worst ? "مستودع الفرع الشمالي للتوزيع والتخزين المبرد" : "مستودع 2";
                decimal qtyT = 0, costT = 0;
                for (int i = 1; i <= n; i++)
                {
                    // Cost per row is quantity × unit cost, rounded to money places. Example in
                    // the normal case: row 3 is 3 × 30 = 90.
                    decimal qty = worst ? 123456.789m : i, cost = worst ? 98765.4321m : 10m * i, c = Math.Round(qty * cost, Money.MoneyDp);
                    var desc = worst ? "صنف تجريبي باسم طويل جداً لاختبار الالتفاف في الجدول رقم " + i.ToString("00") : "صنف " + i;
                    var r = new Dictionary<string, object>();
                    r["Line.Num"] = (decimal)i; r["Line.Code"] = "ITM-" + i.ToString("0000");
                    r["Line.Description"] = desc; r["Line.NameEn"] = "Item " + i; r["Line.ItemCell"] = "ITM-" + i.ToString("0000") + "  " + desc;
                    r["Line.Unit"] = "حبة"; r["Line.Qty"] = qty; r["Line.Note"] = "";
                    r["Stock.UnitCost"] = cost; r["Stock.CostAmount"] = c;
                    p.Lines.Add(r);
                    qtyT += qty; costT += c;
                }
                // Stock samples total quantity and cost. They have no money total or amount in
                // words.
                v["Totals.TotalQty"] = qtyT; v["Totals.LinesCount"] = (decimal)n; v["Stock.CostTotal"] = costT;
            }
            p.Logo = new byte[] { 0x89 };
            return p;
        }
    }
}
