using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
namespace Pelralin.App
{
public sealed partial class DocumentForm : Form
    {
        /// <summary>The lines right-click menu's state, in
        ///  contract form: the label of every item that can act on the line the
        ///  cursor is on, with whether it is enabled then.  Synced first, as ever
        ///  — the menu recomputes whenever it opens. </summary>
        public Dictionary<string, bool> LineMenuState()
        {
            // The menu is brought up to date first so the state reflects the current line, not the
            // last time the menu was opened.
            UpdateLineMenu();
            return _lineMenu.Items.Cast<ToolStripItem>()
                .Where(x => !(x is ToolStripSeparator) && x.Available)
                .ToDictionary(x => x.Name, x => x.Enabled);
        }
        public void RunLineMenu(string name)
        {
            UpdateLineMenu();
            // The search covers the top level only. Nothing runs unless exactly one item matches
            // and it is visible and enabled, the same rule a user clicking the menu would face.
            var hits = _lineMenu.Items.Find(name, false);
            if (hits.Length == 1 && hits[0].Available && hits[0].Enabled) hits[0].PerformClick();
        }
        private bool CanSeeItemLines()
        {
            // Both the invoice and the return right of the form's side must pass; a document type
            // with no price right (null) puts no limit on it.
            var rights = IsPurchaseSide ? new[] { "PI", "PR" } : new[] { "SI", "SR" };
            return rights.All(code =>
                {
                    string r = Perm.PriceRightFor(code);
                    return r == null || S.Can(r);
                });
        }

        private bool PharmacyOn()
        {
            try
            {
                // A failure to read the setting counts as off, so the plain alternatives list is
                // used instead of the pharmacy one.
                return ActivityService.IsEnabled(S.Db, "pharmacy");
            }
            catch (BusinessException)
            {
                return false;
            }
        }

        private bool HasPicture(int itemId)
        {
            try
            {
                // A failure here counts as no picture, so the menu entry is shown disabled rather
                // than raising an error while the menu opens.
                return new ItemImageService(S).Has(itemId);
            }
            catch (BusinessException)
            {
                return false;
            }
        }

        /// <summary>The item on the current line — null on the new-row placeholder and on an invalid
        /// cell, which are two ways of not being a line yet.</summary>
        private Item CurrentLineItem()
        {
            if (_grid.CurrentCell == null) return null;
            var row = _grid.Rows[_grid.CurrentCell.RowIndex];
            var t = row.Tag as ItemRow;
            return row.IsNewRow || t == null ? null : t.Item;
        }

        private Item RequireLineItem()
        {
            return CurrentLineItem() ?? throw new BusinessException(L.T("msg.selectLine"));
        }

        // The shell that opens the windows every line menu entry points at.
        private MainForm LineMain
        {
            get
            {
                return MdiParent as MainForm
                       ?? throw new BusinessException(L.T("err.openFromMain"));
            }
        }

        // From the fiscal year start up to the document date or today, whichever is later.
        // A fiscal year start past that end date falls back a year.
        private void LinePeriod(out DateTime from, out DateTime to)
        {
            // The later of the document date and today, so a future-dated document still covers
            // its own date.
            to = _date.Value.Date > DateTime.Today ? _date.Value.Date : DateTime.Today;
            var fy = S.Company.FiscalYearStart;
            // A year at or before 1900 is taken as no fiscal start set, and the calendar year is
            // used. The day is clamped to the month length, so a 29 February start becomes 28
            // February in a non-leap year.
            from = fy.Year <= 1900 ? new DateTime(to.Year, 1, 1)
                : new DateTime(to.Year, fy.Month, Math.Min(fy.Day, DateTime.DaysInMonth(to.Year, fy.Month)));
            // Example: a fiscal start of 1 July with an end of 15 March 2024 gives 1 July 2024,
            // which is past the end, so the period becomes 1 July 2023 to 15 March 2024.
            if (from > to) from = from.AddYears(-1);
        }

        private void LineItemMoves()
        {
            var it = RequireLineItem();
            DateTime from, to;
            LinePeriod(out from, out to);
            int? wh = Ui.IntVal(_wh);
            LineMain.Report(ReportDefs.ItemCard, f => f.SetItem(it.Id, from, to, wh));
        }

        // Who bought it, on a sales form; who sold it, on a purchase form.
        private void LineItemSales()
        {
            var it = RequireLineItem();
            DateTime from, to;
            LinePeriod(out from, out to);
            LineMain.Report(IsPurchaseSide ? ReportDefs.ItemPurchases : ReportDefs.ItemSales, f => f.SetItem(it.Id, from, to, null));
        }

        /// <summary>Items window for the line item, with that item selected.</summary>
        private void LineItemCard()
        {
            var it = RequireLineItem();
            S.Demand("items.view");
            var f = (ItemsForm)LineMain.Open("items", () => new ItemsForm());
            f.SelectItem(it.Id);
        }

        private void LineStockCount()
        {
            var it = RequireLineItem();
            if (!it.IsStock) throw new BusinessException(L.T("err.lineNotStock"));
            S.Demand(Perm.DocCreate("SC"));
            // The count starts from the form's warehouse when one is picked.
            var doc = Svc.NewDraft("SC");
            int? whId = Ui.IntVal(_wh);
            if (whId != null) doc.WarehouseId = whId;
            // With no warehouse there is no stock to look up, and the count starts at zero.
            decimal onHand = doc.WarehouseId == null ? 0 : new InventoryService(S).OnHand(it.Id, doc.WarehouseId.Value);
            doc.Lines.Add(new DocLine { ItemId = it.Id, UnitId = it.BaseUnitId, Factor = 1, CountedQty = onHand });
            var main = LineMain;
            var f = new DocumentForm("SC", 0, 0) { MdiParent = main, WindowState = FormWindowState.Maximized };
            // The form is shown before the draft is loaded into it. It is marked changed
            // afterwards so the prefilled count is treated as unsaved work.
            f.Show();
            f.Show(doc);
            f._dirty = true;
        }

        /// <summary>Prints a slip with the company name, the line item and a text the user types.</summary>
        private void LinePrintDescription()
        {
            var it = RequireLineItem();
            S.Demand("items.print");
            string text = InputBox.Ask(this, "mnu.linePrintDesc",
                L.T("msg.lineDescPrompt", it.Name(L.Arabic)), it.Notes ?? "", false);
            if (text == null) return;
            var p = DescriptionSlip(it, text, S.Company.NameAr);
            if (Ui.TestMode && TestPreview != null) TestPreview(p); else Printing.Preview(p, this);
        }

        /// <summary>The header/line arrangement of that slip, available without a connection.
        /// Company first, the item below it, then the user's text, one slip line per text line.</summary>
        internal static SlipPrinter DescriptionSlip(Item it, string text, string company)
        {
            var p = new SlipPrinter(L.T("mnu.linePrintDesc"));
            if (!string.IsNullOrEmpty(company)) p.Add(company, null, true, false, true);
            p.Rule();
            p.Add(it.Name(L.Arabic), null, true, true, true);
            p.Add(L.T("col.code") + ": " + it.Code, null, false, false, true);
            p.Rule();
            // Carriage returns are dropped and the text split on line feeds, so Windows and Unix
            // line endings both give one slip line per text line. A null text prints one empty
            // line.
            foreach (string line in (text ?? "").Replace("\r", "").Split('\n')) p.Add(line, null, false, false, false);
            p.Rule();
            p.Add(Money.Dt(DateTime.Today), null, false, false, true);
            p.ApplyPage();
            return p;
        }

        /// <summary>Labels for the line item in the line's own unit.</summary>
        private void LinePrintBarcode()
        {
            var it = RequireLineItem();
            S.Demand("items.print");
            var row = _grid.Rows[_grid.CurrentCell.RowIndex];
            var u = RowUnit(row);
            // Whole labels, between 1 and 500: a quantity of 2.3 prints 3, zero or a negative
            // quantity prints 1, and 900 prints 500.
            int qty = (int)Math.Min(500, Math.Max(1, Math.Ceiling(LineQty(row))));
            var f = (LabelPrintForm)LineMain.Open("labels", () => new LabelPrintForm());
            f.AddItemUnit(it.Id, u == null ? it.BaseUnitId : u.UnitId, qty);
        }

        private void LinePicture()
        {
            var it = RequireLineItem();
            S.Demand("items.view");
            byte[] pic = new ItemImageService(S).Get(it.Id);
            // A stored value that is not a recognised image is reported the same way as no picture
            // at all.
            if (pic == null || !ItemImageService.IsImage(pic)) { Ui.Info(L.T("msg.lineNoPicture")); return; }
            if (Ui.TestMode) { TestLastPicture = pic; return; }
            // The stream must stay open while the image is on screen, so the stream, the image and
            // the window are all disposed together after the dialog closes.
            using (var ms = new MemoryStream(pic))
            using (Image img = Image.FromStream(ms))
            using (var f = new Form())
            {
                Ui.Prepare(f, "mnu.linePicture");
                f.Text = it.Name(L.Arabic);
                f.StartPosition = FormStartPosition.CenterParent;
                f.ShowInTaskbar = false;
                f.ClientSize = new System.Drawing.Size(Ui.Px(520), Ui.Px(520));
                f.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = img, BackColor = System.Drawing.Color.White });
                f.KeyPreview = true;
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.ShowDialog(this);
            }
        }

        /// <summary>The stock of the item in every warehouse, in the line's own unit and in the
        /// base unit, with a total row.</summary>
        private void LineAllWarehouses()
        {
            var it = RequireLineItem();
            var row = _grid.Rows[_grid.CurrentCell.RowIndex];
            var u = RowUnit(row);
            // Balances are in the base unit. A missing unit or a factor of zero or less divides by
            // 1, so both columns show the base quantity. Example: 24 in base units with a factor
            // of 12 shows 2 in the line unit.
            decimal factor = u == null || u.Factor <= 0 ? 1 : u.Factor;
            string lineUnit = u == null ? "" : UnitName(u.UnitId), baseUnit = UnitName(it.BaseUnitId);
            var balances = new ReportService(S).WarehouseBalances(it.Id);
            var rows = balances.Select(b => new object[] { b.Key.Id, b.Key.Name(L.Arabic),
                Money.R4(b.Value / factor), Money.R4(b.Value) }).ToList();
            // The total row uses id 0, which is not a warehouse id.
            rows.Add(new object[] { 0, L.T("lbl.total"), Money.R4(balances.Sum(b => b.Value) / factor), Money.R4(balances.Sum(b => b.Value)) });
            LookupDialog.Pick(this, L.T("mnu.lineAllWarehouses") + " — " + it.Name(L.Arabic) + " (" + lineUnit + " / " + baseUnit + ")",
                new[] { "col.warehouse", "col.qtyLineUnit", "col.qtyBaseUnit" },
                new[] { ColKind.Text, ColKind.Qty, ColKind.Qty }, rows, "");
        }

        private void LineLocation()
        {
            var it = RequireLineItem();
            S.Demand("items.view");
            Ui.Info(L.T("msg.lineLocation", it.Name(L.Arabic),
                string.IsNullOrWhiteSpace(it.ShelfLocation) ? L.T("lbl.none") : it.ShelfLocation));
        }

        /// <summary>Other items to put in the place of the line item.</summary>
        private void LineAlternatives()
        {
            var it = RequireLineItem();
            S.Demand("items.view");
            List<object[]> rows;
            string[] cols;
            ColKind[] kinds;
            if (PharmacyOn())
            {
                var drugs = new Pelralin.Core.EditionModules.Pharmacy.PharmacyService(S).Alternatives(it.Id);
                rows = drugs.Select(a => new object[] { a.ItemId, a.Code, a.Name, a.Strength, a.Price, a.Valid }).ToList();
                cols = new[] { "col.code", "col.name", "col.pharmStrength", "col.salePrice", "col.onHand" };
                kinds = new[] { ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Money, ColKind.Qty };
            }
            else
            {
                var subs = new ItemAlternativeService(S).List(it.Id, Ui.IntVal(_wh));
                rows = subs.Select(a => new object[] { a.ItemId, a.Code, a.Name, a.Price, a.IsStock ? (object)a.OnHand : null }).ToList();
                cols = new[] { "col.code", "col.name", "col.salePrice", "col.onHand" };
                kinds = new[] { ColKind.Text, ColKind.Text, ColKind.Money, ColKind.Qty };
            }
            if (rows.Count == 0) { Ui.Info(L.T("msg.lineNoAlternatives", it.Name(L.Arabic))); return; }
            int pick = LookupDialog.Pick(this, L.T("mnu.lineAlternatives") + " — " + it.Name(L.Arabic), cols, kinds, rows, "");
            // Zero or less means the dialog was cancelled or nothing was chosen.
            if (pick <= 0) return;
            // Read-only states and synthetic lines keep the answer as information only.
            if (!EditableDraft || LinkedLines || !_grid.Columns.Contains("qty"))
            {
                Ui.Info(L.T("msg.docReadOnly"));
                return;
            }
            var alt = new ItemService(S).Get(pick);
            if (alt == null || !alt.IsActive) return;
            var row = _grid.Rows[_grid.CurrentCell.RowIndex];
            // A line that comes from a source document keeps its item.
            if (row.Tag is ItemRow ir && ir.SourceLineId != null) { Ui.Info(L.T("msg.lineLinkedToSource")); return; }
            decimal qty = D(row.Cells["qty"].Value);
            // The quantity is kept. The unit is reset to the new item's default, because a unit of
            // the old item may not exist on the new one.
            SetLineItem(row, alt, null, qty);
            ApplyDefaultPrice(row); Recalc(); Dirty(); ShowCurrentLine();
        }

        private void SetLineItem(DataGridViewRow row, Item it, int? unitId, decimal qty)
        {
            // The previous flag is saved and restored, not simply cleared, so a call made while
            // the form is already loading leaves it loading.
            bool s = _loading; _loading = true;
            try
            {
                row.Tag = new ItemRow { Item = it, Category = it.TaxCategory };
                // Discount, unit price, batch, expiry and note belong to the old item and are
                // cleared before the new item's values go in.
                foreach (string c in new[] { "disc", "unitEx", "batch", "expiry", "note" })
                    if (_grid.Columns.Contains(c)) row.Cells[c].Value = null;
                row.Cells["code"].Value = it.Code; row.Cells["item"].Value = it.Name(L.Arabic);
                row.Cells["code"].ErrorText = ""; row.Cells["item"].ErrorText = "";
                // The requested unit is kept only if the item has it; otherwise the item's default
                // unit is used.
                SetUnits(row, it, unitId != null && it.Units.Any(u => u.UnitId == unitId.Value) ? unitId : (int?)null);
                if (_grid.Columns.Contains("qty")) row.Cells["qty"].Value = qty;
                else if (_grid.Columns.Contains("counted")) row.Cells["counted"].Value = qty;
                if (_grid.Columns.Contains("rate")) row.Cells["rate"].Value = it.VatRate;
                RowStock(row);
            }
            finally { _loading = s; }
        }

        /// <summary>Copy the whole entry sheet: the clip plus what lands on the clipboard as
        /// text, so a pasted copy shows the items by name.</summary>
        private void LineCopyAll()
        {
            var doc = BuildDoc();
            var clip = new LineClip
            {
                DocType = _dt.Code, PriceKind = LinePriceKind(_dt.Code), HasPrices = _grid.Columns.Contains("price"), PricesIncVat = doc.PricesIncVat, Owner = new System.WeakReference(S)
            };
            foreach (var l in doc.Lines.Where(x => x.ItemId != null))
                clip.Lines.Add(new ClipLine
                {
                    ItemId = l.ItemId.Value,
                    UnitId = l.UnitId ?? 0,
                    // A stock count line carries its quantity as the counted quantity.
                    Qty = l.Qty != 0 ? l.Qty : l.CountedQty,
                    Price = doc.PricesIncVat ? l.GrossPrice : l.UnitPrice,
                    Disc = l.DiscountAmt,
                    Note = l.LineNote
                });
            if (clip.Lines.Count == 0) { Ui.Info(L.T("msg.nothingCopied")); return; }
            Clip = clip;
            var text = new List<string> { string.Join("\t", L.T("col.code"), L.T("col.item"), L.T("col.unit"), L.T("col.qty"), L.T("col.price")) };
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var t = row.Tag as ItemRow;
                if (row.IsNewRow || t == null || t.Item == null) continue;
                text.Add(string.Join("\t", t.Item.Code, t.Item.Name(L.Arabic), Convert.ToString(row.Cells["unit"].Value),
                    Convert.ToString(_grid.Columns.Contains("qty") ? row.Cells["qty"].FormattedValue : row.Cells["counted"].FormattedValue),
                    _grid.Columns.Contains("price") ? Convert.ToString(row.Cells["price"].FormattedValue) : ""));
            }
            // The clipboard can be held by another process. The text copy is then skipped, but the
            // clip itself is already stored.
            try { Clipboard.SetText(string.Join(Environment.NewLine, text)); } catch (System.Runtime.InteropServices.ExternalException) { }
            Ui.Info(L.T("msg.linesCopied", clip.Lines.Count));
        }

        /// <summary>Paste what was copied.  The lines are added and the document is NOT saved —
        /// the operator reviews, then presses the form's own save.  The prices travel only on a
        /// matching price kind and VAT mode; otherwise the target form's own default price applies.</summary>
        private void LinePaste()
        {
            if (!EditableDraft) { Ui.Info(L.T("msg.docReadOnly")); return; }
            if (LinkedLines) { Ui.Info(L.T("msg.pasteNotOnReturn")); return; }
            var clip = MyClip;
            if (clip == null) { Ui.Info(L.T("msg.nothingCopied")); return; }
            // A cell still being edited is committed first, so its value is not lost or applied to
            // the wrong row while lines are added.
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            string target = LinePriceKind(_dt.Code);
            // Copied prices are kept only when this user may set that kind of price here.
            bool carryPrice = clip.HasPrices && target != null && clip.PriceKind == target
                && clip.PricesIncVat == (_dt.HasVat && _inc.Checked);
            // Sale prices and price kinds starting with "none:" need no extra right; any other
            // kind needs the user to hold that right.
            bool custom = carryPrice && (target == "sale" || target.StartsWith("none:", StringComparison.Ordinal) || S.Can(target));
            var itemService = new ItemService(S);
            int added = 0, skipped = 0;
            foreach (var l in clip.Lines)
            {
                var it = itemService.Get(l.ItemId);
                // Items that are gone or inactive are counted and left out, and the rest of the
                // paste goes on.
                if (it == null || !it.IsActive) { skipped++; continue; }
                var row = _grid.Rows[_grid.Rows.Add()];
                SetLineItem(row, it, l.UnitId, l.Qty);
                if (_grid.Columns.Contains("note")) row.Cells["note"].Value = l.Note ?? "";
                // The default price is applied first, so lines whose copied price is not kept
                // still get a price.
                ApplyDefaultPrice(row);
                if (custom)
                {
                    var it2 = (ItemRow)row.Tag;
                    // Change handlers are held off while the copied price and discount are
                    // written. Clearing the auto flags keeps a later recalculation from replacing
                    // them.
                    _loading = true;
                    try
                    {
                        row.Cells["price"].Value = l.Price;
                        if (_grid.Columns.Contains("disc"))
                        {
                            row.Cells["disc"].Value = l.Disc;
                            it2.AutoDisc = false;
                            it2.UserDisc = true;
                        }
                        it2.AutoPrice = false;
                        it2.Offer = false;
                    }
                    finally { _loading = false; }
                }
                added++;
            }
            // Stock counts need their system quantity brought up to date for the new lines.
            if (_dt.Stock == StockEffect.Count) RefreshSystemQty();
            Recalc(); Dirty(); ShowCurrentLine();
            if (_dt.Code == "QT" || _dt.Code == "SO") RefreshQuoteStock();
            string msg = L.T("msg.linesPasted", added) + (skipped > 0 ? Environment.NewLine + L.T("msg.linesSkipped", skipped) : "")
                + (custom ? "" : Environment.NewLine + L.T("msg.linesRepriced"));
            Ui.Info(msg);
        }

        /// <summary>Put the cursor back in the entry grid (after a dialog closes).</summary>
        public void FocusEntry() { if (_grid.CanFocus) _grid.Focus(); }

        // ---------------- Hold (رفع أمانه) ----------------
        // Sales invoice, price quote and sale order only.

        /// <summary>Whether Hold / Held-list apply to this form.</summary>
        public bool CanHold { get { return _dt.Posts && Array.IndexOf(HoldTypes, _dt.Code) >= 0; } }

        private void AddHoldButtons()
        {
            if (!CanHold) return;
            _bHold = Ui.Btn("btn.holdF7", (s, e) => Ui.Run(Hold));
            _bHold.Name = "hold";
            _buttons.Controls.Add(_bHold);
            var bHeld = Ui.Btn("btn.heldListSF7", (s, e) => Ui.Run(HeldList));
            bHeld.Name = "heldList";
            _buttons.Controls.Add(bHeld);
        }

        /// <summary>Save the open draft aside and open a fresh one in its place.  The held
        /// document can be put back later from the held list.</summary>
        public void Hold()
        {
            if (!CanHold) return;
            if (_doc == null || !_doc.IsDraft)
            {
                Ui.Info(L.T("msg.holdOnlyDraft"));
                return;
            }
            // A cell being edited is committed first, so the line count and the saved draft
            // include it.
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            if (LineCount == 0) { Ui.Info(L.T("msg.holdEmpty")); return; }
            var doc = BuildDoc(true);
            var held = Svc.Get(Svc.SaveDraft(doc));
            // The held copy is already saved, so the form is marked clean before the fresh draft
            // replaces it.
            _dirty = false;
            // An advance sales invoice is replaced by a new advance draft, so the form stays the
            // same kind.
            bool advance = Advance && _dt.Code == "SI";
            Show(advance ? Svc.NewAdvanceDraft() : Svc.NewDraft(_dt.Code));
            if (MdiParent is MainForm hm) hm.HeldChanged(L.T("msg.held", HeldName(held)));
            _grid.Focus();
        }

        /// <summary>Caption for a held document: the party (or walk-in) and the total.</summary>
        private string HeldName(Document d)
        {
            string who = d.PartyId == null ? L.T("lbl.walkIn") : new PartyService(S).Get(d.PartyId.Value).Name(L.Arabic);
            // Long names are cut to 23 characters plus an ellipsis, 24 characters in all.
            if (who.Length > 24) who = who.Substring(0, 23) + "…";
            // Left-to-right marks keep the amount in its own direction inside right-to-left text.
            return who + " \u200E" + Money.F(d.Total) + "\u200E";
        }

        /// <summary>Choose a held document and put it back.  A document already open in another
        /// window is brought forward; an empty fresh form is reused, otherwise the document opens
        /// in its own window.</summary>
        public void HeldList()
        {
            if (!CanHold) return;
            int id = PickHeld(this, S, _dt.Code);
            if (id == 0) return;
            var main = MdiParent as MainForm;
            var open = main == null ? null : main.MdiChildren.OfType<DocumentForm>()
                .FirstOrDefault(f => !ReferenceEquals(f, this) && f.DocId == id);
            if (open != null) { main.ActivateWindow(open); return; }
            var held = Svc.Get(id);
            if (held == null) return;
            // The current form is reused only when it holds a new, unchanged, empty draft of the
            // same advance kind as the held document; otherwise nothing in it is replaced.
            bool empty = _doc != null && _doc.IsDraft && _doc.Id == 0 && LineCount == 0 && !_dirty
                && held.IsAdvance == (Advance && _dt.Code == "SI");
            if (empty)
            {
                // Opening the held document directly in this form goes through the same price
                // right check the document type requires.
                if (Perm.PriceRightFor(_dt.Code) != null) S.Demand(Perm.PriceRightFor(_dt.Code));
                Show(held);
                _grid.Focus();
            }
            else if (main != null)
                main.OpenDoc(id);
            // The held list is refreshed after the document is put back, whichever window it
            // opened in.
            if (main != null) main.HeldChanged(null);
        }
    }
}
