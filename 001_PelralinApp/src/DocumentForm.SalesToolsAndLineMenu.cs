using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Media;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        // Copies the item lines (unit, quantity, VAT rate) of a posted purchase
        // invoice into this draft at the default price; inactive or missing
        // items are skipped.
        void FromPurchase()
        {
            if (!_doc.IsDraft) return;
            S.Demand(Perm.DocView("PI"));
            var rows = Svc.List(new DocFilter { DocType = "PI", Status = "P" });
            int id = LookupDialog.Pick(this, L.T("btn.fromPurchase"),
                new[] { "col.no", "col.date", "col.party", "col.total" },
                new[] { ColKind.Int, ColKind.Date, ColKind.Text, ColKind.Money },
                rows.Select(x => new object[] { x.Id, x.DocNo, x.DocDate, x.PartyName, x.Total }).ToList(), null);
            if (id <= 0) return;
            var src = Svc.Get(id);
            int copied = 0;
            foreach (var line in src.Lines.Where(x => x.ItemId.HasValue))
            {
                // The row is added before the item is checked and removed again when the item is
                // missing or inactive.
                var nr = _grid.Rows[_grid.Rows.Add()];
                var it = new ItemService(S).Get(line.ItemId.Value);
                if (it == null || !it.IsActive) { _grid.Rows.Remove(nr); continue; }
                // This stops cell-change handlers from recomputing while the row is only partly
                // filled. The price is applied after the flag is cleared so it can run its own
                // logic.
                _loading = true;
                nr.Tag = new ItemRow { Item = it, Category = it.TaxCategory };
                nr.Cells["code"].Value = it.Code;
                nr.Cells["item"].Value = it.Name(L.Arabic);
                SetUnits(nr, it, line.UnitId);
                if (_grid.Columns.Contains("qty")) nr.Cells["qty"].Value = line.Qty;
                if (_grid.Columns.Contains("rate")) nr.Cells["rate"].Value = it.VatRate;
                _loading = false;
                ApplyDefaultPrice(nr);
                copied++;
            }
            // When nothing was copied the document is left unmarked and not recalculated.
            if (copied == 0) { Ui.Info(L.T("msg.nothingCopied")); return; }
            Recalc();
            Dirty();
            ShowCurrentLine();
        }

        void InvoiceDiscountDialog()
        {
            if (!_doc.IsDraft) return;
            // Discounts are entered as amounts including VAT only when the type carries VAT and
            // prices are marked as including it.
            using (var dlg = new InvoiceDiscountForm(_dt.HasVat && _inc.Checked))
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    ApplyInvoiceDiscount(dlg.Value, dlg.IsPercent);
        }

        // Spread a whole-invoice allowance over the lines in
        // proportion to each line's base amount, capping each share at its
        // line's base.
        public void ApplyInvoiceDiscount(decimal value, bool percent)
        {
            if (!_grid.Columns.Contains("disc"))
                throw new BusinessException(L.T("err.noDiscountColumn"));
            var active = _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow && r.Tag is ItemRow && ((ItemRow)r.Tag).Item != null)
                .ToList();
            var bases = active.Select(r => CalcLine(r).Net).ToList();
            // Only lines with a positive net count towards the base. Lines at zero or below get no
            // share and leave the total unchanged.
            decimal baseTotal = bases.Where(v => v > 0).Sum();
            if (active.Count == 0 || baseTotal <= 0) throw new BusinessException(L.T("err.noLinesToDiscount"));
            if (value <= 0 || (percent && value > 100)) throw new BusinessException(L.T("err.discountValue"));
            // A percentage is taken of the positive base total and rounded to two places, so 10%
            // of 1234.567 gives a pool of 123.46.
            decimal pool = percent ? Money.R2(baseTotal * value / 100m) : Money.R2(value);
            // A percentage is already at most 100, so only a fixed amount can fail this check. A
            // pool equal to the base total is allowed and discounts every positive line down to
            // zero.
            if (pool > baseTotal) throw new BusinessException(L.T("err.discountTooLarge", Money.F(baseTotal)));

            var shares = new decimal[active.Count];
            var rem = new decimal[active.Count];
            for (int i = 0; i < active.Count; i++)
            {
                if (bases[i] <= 0) { shares[i] = 0; rem[i] = 0; continue; }
                // Each line first gets its exact proportional share, rounded down to the halala
                // and capped at the line's own base. Floor rounding makes the shares add up to the
                // pool or less, never more. With a pool of 1.00 over three lines of 1.00, each
                // gets 0.33 and 0.01 is left over.
                decimal raw = pool * bases[i] / baseTotal;
                shares[i] = Math.Min(bases[i], Math.Floor(raw * 100m) / 100m);
                rem[i] = raw - shares[i];
            }
            // leftover halalas, biggest fractional share first, then across the
            // lines until the pool is spent (never beyond a line's base)
            decimal leftover = pool - shares.Sum();
            // The leftover goes out one halala per line, to the largest dropped fraction first and
            // then to the larger base. Lines with equal fractions and bases keep their grid order,
            // so in the example the first line ends at 0.34 and the other two at 0.33.
            foreach (int i in Enumerable.Range(0, active.Count).Where(i => bases[i] > 0)
                                        .OrderByDescending(i => rem[i]).ThenByDescending(i => bases[i]).ToList())
            {
                if (leftover <= 0) break;
                decimal add = Math.Min(0.01m, Math.Min(leftover, bases[i] - shares[i]));
                shares[i] += add; leftover -= add;
            }
            // Capped lines can leave more than one halala per line unspent. These passes give the
            // rest to any line that still has room below its base, so the whole pool is always
            // spent because it never exceeds the base total.
            for (int k = 0; leftover > 0 && k < active.Count; k++)
                for (int i = 0; i < active.Count && leftover > 0; i++)
                {
                    decimal add = Math.Min(bases[i] - shares[i], leftover);
                    if (add <= 0) continue;
                    shares[i] += add; leftover -= add;
                }

            // Recalc runs once at the end. Recomputing per cell would read totals that include
            // only some of the shares.
            _loading = true;   // setting disc must not recompute until all are set
            try
            {
                for (int i = 0; i < active.Count; i++)
                {
                    if (shares[i] <= 0) continue;
                    var r = (ItemRow)active[i].Tag;
                    r.AutoDisc = false; r.UserDisc = true;   // manual discount
                    // The share is added to the discount already on the line rather than replacing
                    // it. Marking the discount as the user's keeps it from being recomputed as an
                    // automatic discount.
                    active[i].Cells["disc"].Value = Money.R2(D(active[i].Cells["disc"].Value) + shares[i]);
                }
            }
            finally { _loading = false; }
            Recalc();
            Dirty();
        }

        sealed class CalcResult { public decimal Net; }

        /// <summary>
        /// One item row as the document calculation sees it. Net is the amount a discount is taken
        /// from: the VAT-inclusive line total when prices include VAT, else the net amount.
        /// </summary>
        CalcResult CalcLine(DataGridViewRow row)
        {
            var d = BuildDoc();
            DocumentService.Calculate(d);
            // Lines are built from the item rows in grid order, as Recalc pairs them.
            int k = _grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is ItemRow && ((ItemRow)r.Tag).Item != null).ToList().IndexOf(row);
            DocLine ln = d.Lines[k];
            return new CalcResult { Net = d.PricesIncVat ? ln.LineTotal : ln.NetAmount };
        }

        // Export the quotation as an Excel file with an Arabic
        // header and a subject / validity / terms footer (named
        // "Quotation-number.xlsx" by the save dialog).
        void ExportQuoteExcel()
        {
            // An unsaved document has no id. The export reads the saved copy, so unsaved edits are
            // not in the file.
            if (_doc.Id == 0) { Ui.Info(L.T("msg.saveFirst")); return; }
            S.Demand(Perm.DocPrint(_dt.Code));
            var d = Svc.Get(_doc.Id);
            var rr = new ReportResult
            {
                Title = _dt.Name(L.Arabic) + " " + DocumentService.NoText(d.DocNo),
                Subtitle = (_partyCard != null ? _partyCard.Name(L.Arabic) + " — " : "")
                         + d.DocDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            };
            rr.Col(L.T("col.code"), ColKind.Text, 1)
              .Col(L.T("col.item"), ColKind.Text, 3)
              .Col(L.T("col.qty"), ColKind.Qty, 1)
              .Col(L.T("col.price"), ColKind.Money, 1)
              .Col(L.T("col.discount"), ColKind.Money, 1)
              .Col(L.T("col.vat"), ColKind.Money, 1)
              .Col(L.T("col.lineTotalInc"), ColKind.Money, 1.2f)
              .Col(L.T("col.lineNote"), ColKind.Text, 2);
            var items = new ItemService(S);
            foreach (var l in d.Lines.Where(x => x.ItemId.HasValue))
            {
                var it = items.Get(l.ItemId.Value);
                // When prices include VAT the gross unit price is shown, so the price column
                // matches how the document was entered.
                rr.Add(0, new object[] { it == null ? "" : it.Code, it == null ? "" : it.Name(L.Arabic), l.Qty,
                                         d.PricesIncVat ? l.GrossPrice : l.UnitPrice, l.DiscountAmt, l.VatAmount, l.LineTotal,
                                         l.LineNote ?? "" });
            }
            // The totals row has one cell per column in the same order. The price column has no
            // total, so it holds null.
            rr.Totals = new object[] { "", L.T("lbl.total"), d.Lines.Sum(x => x.Qty), null,
                                       d.DiscountTotal, d.VatTotal, d.Total, "" };
            if (!string.IsNullOrEmpty(d.QtSubject)) rr.FooterLines.Add(L.T("lbl.qtSubject") + ": " + d.QtSubject);
            if (d.ValidUntil.HasValue) rr.FooterLines.Add(L.T("lbl.validUntil") + ": " + d.ValidUntil.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            string t = QuoteTermsText(d);
            if (t != "") rr.FooterLines.Add(t);
            using (var sfd = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Quotation-" + d.DocNo + ".xlsx" })
            {
                // In test mode no dialog is shown. The file goes to the temp folder and its path
                // is kept for the test to check.
                if (Ui.TestMode) { ExportedQuotePath = Path.Combine(Path.GetTempPath(), "mehwar-test-quote-" + d.DocNo + ".xlsx"); Exporter.ToXlsx(rr, ExportedQuotePath); return; }
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                Exporter.ToXlsx(rr, sfd.FileName);
                Ui.Info(L.T("msg.exported", sfd.FileName));
            }
        }

        // Payment terms stated on a quotation: deposit % on order, % supplied,
        // % at delivery (each line only when its percentage is non-zero).
        public static string QuoteTermsText(Document d)
        {
            // With every percentage at zero the result is empty, and the export then adds no terms
            // footer line. With 30, 50 and 20 the text lists three parts joined by the Arabic
            // comma, for example "… 30%، … 50%، … 20%".
            if (d.TermsSignPct + d.TermsSupplyPct + d.TermsDeliveryPct == 0) return "";
            var parts = new List<string>();
            if (d.TermsSignPct > 0) parts.Add(L.T("lbl.termsSign") + " " + d.TermsSignPct.ToString("0.##") + "%");
            if (d.TermsSupplyPct > 0) parts.Add(L.T("lbl.termsSupply") + " " + d.TermsSupplyPct.ToString("0.##") + "%");
            if (d.TermsDeliveryPct > 0) parts.Add(L.T("lbl.termsDelivery") + " " + d.TermsDeliveryPct.ToString("0.##") + "%");
            return L.T("lbl.paymentTerms") + ": " + string.Join("، ", parts.ToArray());
        }

        void AfterSave()
        {
            // A newly saved quotation then asks to print (Yes/No);
            // yes prints it.
            if (_dt.Code == "QT" && !Ui.TestMode && _doc != null && _doc.Id != 0
                && S.Can(Perm.DocPrint("QT")) && Ui.Confirm(L.T("msg.printQuote")))
                PrintDoc(true, false);
        }

        // Cash/card at the till. For a cash or card sale invoice
        // the tender window asks how the customer paid (cash, card or both);
        // the invoice then records the matching cash box / card machine.
        // Returns false when the user cancels.
        bool AskTender(Document d)
        {
            // Returning true lets the save go on. Only a cancelled tender window stops it.
            if (_dt.Code != "SI" || d.Total <= 0) return true;
            if (d.PayMode != "C" && d.PayMode != "K") return true;
            if (CompanyService.GetSetting(S.Db, "sales.tender", "1") == "0") return true;
            // In test mode without a preset answer no window is shown and the document is saved as
            // it is.
            if (Ui.TestMode && TenderAnswer == null) return true;   // tests drive the split explicitly

            decimal cash, card;
            int? cashBox, cardBox; string cashName, cardName;
            TenderBoxes(d, out cashBox, out cardBox, out cashName, out cardName);
            if (TenderAnswer != null)
            {
                cash = TenderAnswer[0];
                card = TenderAnswer[1];
            }
            else
                using (var w = new TenderForm(d.Total, d.PayMode, cashName, cardName))
                {
                    if (w.ShowDialog(this) != DialogResult.OK) return false;
                    cash = w.Cash; card = w.Card;
                }
            ApplyTender(d, cash, card, cashBox, cardBox);
            return true;
        }

        // Cash: the cashier's shift box, then the header's, then the first
        // active cash box. Card: the header's, then the default card box,
        // then the first active bank.
        void TenderBoxes(Document d, out int? cashBox, out int? cardBox, out string cashName, out string cardName)
        {
            var boxes = new MasterService(S).CashBanks().Where(b => b.IsActive).ToList();
            // The cashier's own shift box wins over the saved head.
            CashierShift mine = null;
            // Having no open shift raises BusinessException. That counts as having no shift box,
            // and the header or first box is used instead.
            try { mine = new ShiftService(S).Current(); } catch (BusinessException) { mine = null; }
            Func<int?, string, bool> usable = (id, k) => id != null && boxes.Any(b => b.Id == id.Value && b.Kind == k);
            cashBox = mine != null && usable(mine.CashBankId, "C") ? (int?)mine.CashBankId
                    : usable(d.CashBankId, "C") ? d.CashBankId
                    : boxes.Where(b => b.Kind == "C").Select(b => (int?)b.Id).FirstOrDefault();
            int? cardDefault = ClearingService.DefaultBox(S.Db, "K");
            cardBox = usable(d.CashBankId, "B") ? d.CashBankId
                    : usable(cardDefault, "B") ? cardDefault
                    : boxes.Where(b => b.Kind == "B").Select(b => (int?)b.Id).FirstOrDefault();
            // The out parameters are copied into locals because C# does not allow out parameters
            // inside lambdas.
            int? cb = cashBox;
            int? kb = cardBox;
            // First cannot fail here, because every chosen id was taken from this same list of
            // active boxes.
            cashName = cb == null ? "" : boxes.First(b => b.Id == cb.Value).Name(L.Arabic);
            cardName = kb == null ? "" : boxes.First(b => b.Id == kb.Value).Name(L.Arabic);
        }

        void ApplyTender(Document d, decimal cash, decimal card, int? cashBox, int? cardBox)
        {
            // Cash and card must be non-negative and add up to exactly the invoice total. No
            // change-giving amount is accepted here.
            if (cash < 0 || card < 0 || cash + card != d.Total)
                throw new BusinessException(L.T("err.tenderSum", Money.F(cash + card), Money.F(d.Total)));
            if (cash > 0 && card > 0)
            {
                if (cashBox == null || cardBox == null) throw new BusinessException(L.T("err.tenderBoxes"));
                // A split payment becomes mode "M" with one payment per means. The header box is
                // set to the cash box.
                d.PayMode = "M";
                d.Payments = new List<DocPayment> {
                    new DocPayment { PayMode = "C", CashBankId = cashBox.Value, Amount = cash },
                    new DocPayment { PayMode = "K", CashBankId = cardBox.Value, Amount = card }};
                d.CashBankId = cashBox;
            }
            else if (card > 0)
            {
                if (cardBox == null) throw new BusinessException(L.T("err.tenderBoxes"));
                d.PayMode = "K"; d.CashBankId = cardBox;
                // A single-means payment clears any earlier split, so a second run after a split
                // leaves no stale payment lines.
                d.Payments = new List<DocPayment>();
            }
            else
            {
                if (cashBox == null) throw new BusinessException(L.T("err.tenderBoxes"));
                d.PayMode = "C"; d.CashBankId = cashBox;
                d.Payments = new List<DocPayment>();
            }
        }

        // ---- F2 lookup + line context menu ----------
        LineClip MyClip
        {
            // Copied lines are offered only when the clipboard's owner is this form's own session
            // object and at least one line was copied. Otherwise the result is null, which turns
            // paste off.
            get { var c = Clip; return c == null || c.Owner == null || !ReferenceEquals(c.Owner.Target, S) || c.Lines.Count == 0 ? null : c; }
        }

        // Which price a line shows: none without a price column; none for a
        // delivery note or a value-only document of this type; sales prices
        // for sales-side codes; otherwise the price right for the code.
        string LinePriceKind(string code)
        {
            if (!_grid.Columns.Contains("price")) return null;
            // Delivery notes and value-only documents show no prices.
            if (code == "SD" || (code == _dt.Code && _doc != null && _doc.ValueOnly)) return "none:" + code + (code == "SD" ? "" : "V");
            if (code == "SI" || code == "SR" || code == "SD" || code == "QT" || code == "SO") return "sale";
            // Codes without a specific price right fall back to "none:" plus the code.
            return Perm.PriceRightFor(code) ?? ("none:" + code);
        }

        bool LinkedLines { get { return _dt.IsReturn || _dt.Code == "SD" || (_doc != null && _doc.SourceDocId.HasValue); } }
        // Lines can be edited only on a draft whose grid is not read-only.
        bool EditableDraft { get { return _doc != null && _doc.IsDraft && !_grid.ReadOnly; } }

        void BuildLineMenu()
        {
            _lineMenu = new ContextMenuStrip { Name = "lineMenu", RightToLeft = RightToLeft };
            Func<string, string, Action, ToolStripMenuItem> add = (key, name, act) =>
               {
                   var mi = new ToolStripMenuItem(L.T(key)) { Name = name };
                   mi.Click += delegate { Ui.Run(act); };
                   _lineMenu.Items.Add(mi);
                   return mi;
               };
            Func<ToolStripSeparator> sep = () => { var s = new ToolStripSeparator(); _lineMenu.Items.Add(s); return s; };
            add("btn.lookupF2", "lineLookup", LookupCurrent);
            add("btn.deleteLine", "lineDelete", RemoveLine);
            if (_dt.Lines == LineKind.Items)
            {
                sep();
                // Menu order: moves → sales-and-purchases → item card →
                // stock count → description → barcode → picture →
                // all-warehouses → location → alternatives → copy-all →
                // paste-all.
                add("mnu.lineItemMoves", "lineItemMoves", LineItemMoves);
                // Purchase-side codes show the purchases label. Every other code, including ones
                // that are neither sales nor purchase, shows the sales label.
                add(IsSalesSide || !IsPurchaseSide ? "mnu.lineItemSales" : "mnu.lineItemPurchases", "lineItemSales", LineItemSales);
                add("mnu.lineItemCard", "lineItemCard", LineItemCard);
                add("mnu.lineStockCount", "lineStockCount", LineStockCount);
                sep();
                add("mnu.linePrintDesc", "linePrintDesc", LinePrintDescription);
                add("mnu.linePrintBarcode", "linePrintBarcode", LinePrintBarcode);
                add("mnu.linePicture", "linePicture", LinePicture);
                add("mnu.lineAllWarehouses", "lineAllWarehouses", LineAllWarehouses);
                add("mnu.lineLocation", "lineLocation", LineLocation);
                add("mnu.lineAlternatives", "lineAlternatives", LineAlternatives);
                sep();
                add("mnu.lineCopyAll", "lineCopyAll", LineCopyAll);
                add("mnu.linePaste", "linePaste", LinePaste);
            }
            _lineMenu.Opening += delegate { UpdateLineMenu(); };
            _grid.ContextMenuStrip = _lineMenu;
            // right-click selects its cell first, so the menu applies to that line
            _grid.CellMouseDown += delegate (object sender, DataGridViewCellMouseEventArgs e)
            {
                // Header clicks and other buttons are ignored. An open edit is ended first so that
                // moving the current cell does not fail.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
                try { _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex]; }
                catch (InvalidOperationException) { }   // row gone / not visible
            };
            FormClosed += delegate { _lineMenu.Dispose(); };
        }

        bool IsPurchaseSide { get { return _dt.Code == "PI" || _dt.Code == "PR" || _dt.Code == "PO"; } }

        // Item-scoped entries exist only while the current line holds a real
        // item; "paste all lines" only while the clipboard holds copied lines.
        void UpdateLineMenu()
        {
            if (_lineMenu == null) return;
            // A failure while updating is logged, and the menu still opens with its last state.
            try { UpdateLineMenuCore(); }
            catch (Exception ex) { Ui.LogError(ex); }
        }

        void UpdateLineMenuCore()
        {
            var it = CurrentLineItem();
            bool hasItem = it != null;
            bool edit = EditableDraft;
            Action<string, bool, bool> set = (name, visible, enabled) =>
            {
                var found = _lineMenu.Items.Find(name, false);
                // An entry that is not available is hidden, and a hidden entry is also disabled.
                // Names that are not in the menu are ignored, as happens on documents without item
                // lines.
                if (found.Length == 1) { found[0].Available = visible; found[0].Enabled = visible && enabled; }
            };
            set("lineLookup", true, edit);
            set("lineDelete", true, edit && _grid.CurrentCell != null
                && !_grid.Rows[_grid.CurrentCell.RowIndex].IsNewRow);
            if (_dt.Lines != LineKind.Items) return;
            // Line-level reports need the reports right as well as the right for each entry.
            bool cvAuthority = S.Can("reports.view");   // item movement may leak cost
            set("lineItemMoves", cvAuthority, hasItem);
            set("lineItemSales", cvAuthority && CanSeeItemLines(), hasItem);
            set("lineItemCard", S.Can("items.view"), hasItem);
            set("lineStockCount", S.Can(Perm.DocCreate("SC")), hasItem && it.IsStock);
            set("linePrintDesc", S.Can("items.print"), hasItem);
            set("linePrintBarcode", S.Can("items.print"), hasItem);
            set("linePicture", S.Can("items.view"), hasItem && HasPicture(it.Id));
            set("lineAllWarehouses", S.Can("items.view"), hasItem && it.IsStock);
            set("lineLocation", S.Can("items.view"), hasItem && !string.IsNullOrWhiteSpace(it.ShelfLocation));
            bool altOk = S.Can("items.view") && _grid.Columns.Contains("qty") && !LinkedLines;
            set("lineAlternatives", altOk, hasItem);
            set("lineCopyAll", true, _grid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && r.Tag is ItemRow && ((ItemRow)r.Tag).Item != null));
            set("linePaste", !LinkedLines, edit && MyClip != null);
            ToolStripItem lastAvail = null;   // never leave a dangling or doubled separator
            foreach (ToolStripItem x in _lineMenu.Items)
            {
                // A separator is shown only after a visible entry that is not itself a separator.
                // The check after the loop hides a trailing separator.
                if (x is ToolStripSeparator) x.Available = lastAvail != null && !(lastAvail is ToolStripSeparator);
                if (x.Available) lastAvail = x;
            }
            if (lastAvail is ToolStripSeparator) lastAvail.Available = false;
        }
    }
}
