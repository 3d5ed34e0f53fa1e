/*
 * Builds and drives the fixed summary panel and the extra-tools menu that the document form uses
 * in sales layout. BuildSalesSide creates the panel's labels once and wires grid-cell and
 * warehouse changes to ShowCurrentLine, which shows the current line's price, stock and item
 * picture. UpdateSide copies the totals of a calculated Document into those labels and then
 * refreshes the current line. AddSalesButtons fills _moreMenu with actions that find, convert or
 * derive documents, which either replace the current empty draft or open in a new MDI child. Both
 * builders return at once unless SalesLayout is set, so UpdateSide and ShowCurrentLine return
 * early while _side is null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
namespace Pelralin.App {
    /// <summary>نموذج مستند واحد: رأس + أسطر + توتال + أزرار إجراءات. يُعاد استعماله لكل أنواع المستندات.</summary>
    public sealed partial class DocumentForm : Form {
        private void BuildSalesSide() {
            if (!SalesLayout) return;
            if (_totals.Parent != null) _totals.Parent.Visible = false; // بلوك المجاميع القديم مخفي: الجانب الثابت يحل محله
            _side = new Panel { Dock = DockStyle.Right, Width = 236, AutoScroll = true, BackColor = Color.FromArgb(244, 247, 251), Name = "salesSide", Padding = new Padding(8) };
            var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Name = "salesSideTable" };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            // Caption factory; UseMnemonic is off so an ampersand in translated text is shown
            // literally instead of becoming an access key.
            Func<string, Label> cap = k => new Label { Text = L.T(k), AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 6, 3, 0), UseMnemonic = false };
            // Each call creates its own scaled bold Font, which the FormClosed handler below
            // disposes; RightToLeft.No keeps digits in left-to-right order inside a right-to-left
            // form.
            Func<float, Color, string, Label> big = (size, c, name) => new Label { AutoSize = true, Font = new Font("Segoe UI", size * Ui.Scale, FontStyle.Bold), ForeColor = c, Name = name, Margin = new Padding(3, 0, 3, 4), UseMnemonic = false, Text = "0.00", RightToLeft = RightToLeft.No };
            // Full-width entries span both columns of the two-column table.
            Action<Control> add1 = c => { t.Controls.Add(c); t.SetColumnSpan(c, 2); };
            add1(cap("lbl.sideTotal")); _sTotal = big(18, Ui.BrandNavy, "sideTotal"); add1(_sTotal);
            add1(cap("lbl.sidePrice")); _sPrice = big(14, Ui.BrandNavy, "sidePrice"); add1(_sPrice);
            _hijri.RightToLeft = RightToLeft.No; _hijri.Margin = new Padding(3, 0, 3, 2); add1(_hijri);
            if (_dt.Code == "SI") { _invKind.Margin = new Padding(3, 0, 3, 4); add1(_invKind); }
            if (IsQuote) { _qStatus.Margin = new Padding(3, 0, 3, 4); _qStatus.MaximumSize = new Size(210, 0); add1(_qStatus); }
            if (_dt.PartyKind == "C") {
                var cc = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4), Name = "customerCommands", MaximumSize = new Size(220, 0) };
                _bCustInv = Ui.Btn("btn.customerInvoices", (s, e) => CustomerDocs()); _bCustInv.Name = "customerInvoices";
                _bStatement = Ui.Btn("btn.statement", (s, e) => CustomerStatement()); _bStatement.Name = "customerStatement";
                cc.Controls.Add(_bCustInv); cc.Controls.Add(_bStatement); add1(cc);
            }
            // Stays hidden until SetSidePicture loads a valid image for the current item.
            _sPic = new PictureBox { Size = new Size(200, 90), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Name = "sidePicture", Margin = new Padding(3, 4, 3, 4), Visible = false };
            add1(_sPic);
            _sStock = new Label { AutoSize = true, Name = "sideStock", Margin = new Padding(3, 2, 3, 6), UseMnemonic = false, ForeColor = Color.DimGray };
            add1(_sStock);
            // Puts the caption in the first column and the value in the second; the caption is
            // named with a "Cap" suffix so UpdateSide can find it by name and hide it together
            // with its value.
            Func<string, string, Label> row = (k, name) => { var bc = cap(k); bc.Margin = new Padding(3, 3, 3, 0); bc.Name = name + "Cap"; t.Controls.Add(bc); var v = new Label { AutoSize = true, Name = name, Margin = new Padding(3, 3, 3, 0), UseMnemonic = false, Anchor = AnchorStyles.Right, Text = "0.00", RightToLeft = RightToLeft.No }; t.Controls.Add(v); return v; };
            _sGross = row("lbl.sideGross", "sideGross"); _sDisc = row("lbl.discount", "sideDiscount");
            _sNet = row("lbl.sideNet", "sideNet"); _sVat = row("lbl.vat", "sideVat");
            _sGrand = row("lbl.sideGrand", "sideGrand"); _sGrand.Font = Ui.BoldFont;
            // Prepaid and amount-due rows exist only for SI documents; _sPrepaid stays null
            // otherwise, and UpdateSide uses that null to skip them.
            if (_dt.Code == "SI") {
                _sPrepaid = row("lbl.prepaid", "sidePrepaid");
                _sDueAmt = row("lbl.sideAmountDue", "sideAmountDue"); _sDueAmt.Font = Ui.BoldFont;
            }
            _sLines = row("lbl.sideLines", "sideLines"); _sQty = row("lbl.sideQty", "sideQty");
            if (IsQuote) _sWeight = row("lbl.sideWeight", "sideWeight");
            // Both permissions are required; without them _bProfit, _sProfit and _profitTimer stay
            // null.
            if (S.Can("view.profit") && S.Can("view.cost")) {
                _bProfit = Ui.Btn("btn.profit", (s, e) => Ui.Run(ShowProfit)); _bProfit.Name = "showProfit"; _bProfit.Margin = new Padding(3, 10, 3, 3);
                add1(_bProfit);
                _sProfit = new Label { AutoSize = true, Name = "sideProfit", Visible = false, Font = Ui.BoldFont, ForeColor = Ui.Ok, Margin = new Padding(3, 2, 3, 3), UseMnemonic = false };
                add1(_sProfit);
                // Hides the profit text 6 seconds after it is shown; the handler stops the timer
                // first, so each Start gives a single tick.
                _profitTimer = new Timer { Interval = 6000 };
                _profitTimer.Tick += (s, e) => { _profitTimer.Stop(); if (_sProfit != null && !_sProfit.IsDisposed) { _sProfit.Visible = false; _sProfit.Text = ""; } };
                FormClosed += (s, e) => _profitTimer.Dispose();
            }
            _side.Controls.Add(t);
            // BringToFront changes the panel's z-order, which decides the order in which docked
            // siblings claim space.
            Controls.Add(_side); _side.BringToFront();
            // Only _sPrice and _sTotal own fonts created here; _sGrand uses the shared Ui.BoldFont
            // and must not be disposed. The image is detached from the box before it is disposed.
            FormClosed += (s, e) => { foreach (var c in new Control[] { _sPrice, _sTotal }) if (c != null) c.Font?.Dispose(); var cf = _sPic.Image; _sPic.Image = null; if (cf != null) cf.Dispose(); };
            // The _loading guard keeps the side from refreshing while the form fills the grid.
            _grid.CurrentCellChanged += (s, e) => { if (!_loading) ShowCurrentLine(); };
            _wh.SelectedIndexChanged += (s, e) => { if (!_loading) { RefreshQuoteStock(); ShowCurrentLine(); } };
        }
        private void ShowCurrentLine() {
            if (_side == null || _grid.CurrentCell == null) return;
            var r = _grid.Rows[_grid.CurrentCell.RowIndex];
            // New rows, rows without an ItemRow tag and rows without an item reset the price,
            // clear the stock and hide the picture.
            if (!(r.Tag is ItemRow ir) || ir.Item == null || r.IsNewRow) { _sPrice.Text = "0.00"; _sStock.Text = ""; SetSidePicture(null); return; }
            // The price column may be absent from this grid layout, in which case 0 is shown.
            decimal price = _grid.Columns.Contains("price") ? D(r.Cells["price"].Value) : 0m;
            _sPrice.Text = Money.F(price);
            var u = RowUnit(r);
            decimal onHand = 0m;
            // A BusinessException from the stock lookup leaves the stock shown as 0 instead of
            // interrupting navigation.
            try { onHand = new InventoryService(S).OnHand(ir.Item.Id, Ui.IntVal(_wh)); } catch (BusinessException) { }
            // On-hand is divided by the line unit's factor, for example 120 on hand with a factor
            // of 12 shows 10; a missing unit or a factor of zero or less divides by 1.
            _sStock.Text = L.T("lbl.sideStock", Money.Q(Money.R4(onHand / (u == null || u.Factor <= 0 ? 1 : u.Factor))), u?.UnitName ?? "");
            SetSidePicture(ir.Item);
        }
        /// <summary>يعرض صورة الصنف في الجانب الثابت؛ صنف بلا صورة/غير معروض = مخفية.</summary>
        private void SetSidePicture(Item it) {
            int id = it == null ? 0 : it.Id;
            // _sPicItem remembers the item already shown, so moving between lines of the same item
            // does not reload the picture; id 0 stands for no item.
            if (id == _sPicItem) return;
            _sPicItem = id;
            // The old image is disposed before it is replaced, so its GDI+ resources are released.
            var old = _sPic.Image; _sPic.Image = null; if (old != null) old.Dispose();
            _sPic.Visible = false;
            if (id == 0) return;
            byte[] b = null;
            // Any failure while loading is logged, and the picture stays hidden.
            try { b = new ItemImageService(S).Get(id); } catch (Exception ex) { Ui.LogError(ex); }
            if (b == null || !ItemImageService.IsImage(b)) return;
            try {
                // Image.FromStream needs its stream to stay open for the image's lifetime, so the
                // image is copied into a new Bitmap before the stream and source image are
                // disposed.
                using (var ms = new MemoryStream(b)) using (var img = Image.FromStream(ms)) _sPic.Image = new Bitmap(img);
                _sPic.Visible = true;
            } catch (ArgumentException) { /* صورة غير سليمة: تبقى مخفية */ }
        }
        private void UpdateSide(Document d) {
            if (_side == null || d == null) return;
            // Gross is the amount before discounts: with VAT-inclusive prices it is LineTotal plus
            // the discount, otherwise NetAmount plus the discount; for example, a net of 90 with a
            // discount of 10 gives 100.
            decimal gross = d.PricesIncVat && _dt.HasVat
                ? d.Lines.Sum(l => l.LineTotal + l.DiscountAmt)
                : d.Lines.Sum(l => l.NetAmount + l.DiscountAmt);
            decimal qty = d.Lines.Sum(l => l.Qty);
            _sGross.Text = Money.F(gross); _sDisc.Text = Money.F(d.DiscountTotal);
            _sNet.Text = Money.F(d.SubTotal); _sVat.Text = Money.F(d.VatTotal);
            _sGrand.Text = Money.F(d.InvoiceTotal);
            // When something is prepaid, the large total shows the remaining Total rather than the
            // full invoice total.
            _sTotal.Text = Money.F(d.Prepaid != 0m ? d.Total : d.InvoiceTotal);
            if (_sPrepaid != null) {
                // Prepaid and amount-due rows, captions included, are shown only when the prepaid
                // amount is non-zero.
                bool show = d.Prepaid != 0m;
                foreach (string part in new[] { "sidePrepaid", "sideAmountDue" }) {
                    var c = _side.Controls.Find(part + "Cap", true);
                    if (c.Length > 0) c[0].Visible = show;
                }
                _sPrepaid.Visible = show; _sDueAmt.Visible = show;
                _sPrepaid.Text = Money.F(d.Prepaid);
                _sDueAmt.Text = Money.F(d.Total);
            }
            // Counts only lines that carry an item id, so lines without an item are not counted.
            _sLines.Text = d.Lines.Count(l => l.ItemId.HasValue).ToString(CultureInfo.InvariantCulture);
            _sQty.Text = Money.Q(qty);
            if (_sWeight != null) {
                decimal weight = 0m;
                // Weight comes from the grid rows, not from d.Lines: quantity times unit factor
                // times item weight; for example, 3 boxes with a factor of 12 at 0.5 each give 18.
                foreach (DataGridViewRow r in _grid.Rows) {
                    var ir = r.Tag as ItemRow;
                    if (r.IsNewRow || ir == null || ir.Item == null) continue;
                    var u = RowUnit(r);
                    weight += LineQty(r) * (u == null ? 1m : u.Factor) * ir.Item.Weight;
                }
                _sWeight.Text = Money.Q(Money.R4(weight)) + " " + L.T("lbl.kg");
            }
            // The profit text is recalculated only while it is visible, so editing does not bring
            // it back after the timer hid it.
            if (_sProfit != null && _sProfit.Visible) ShowProfitText(d);
            ShowCurrentLine();
        }
        /// <summary>
        /// Permissions are demanded again at click time; restarting the timer counts the 6 seconds
        /// from the latest click.
        /// </summary>
        private void ShowProfit() {
            S.Demand("view.profit"); S.Demand("view.cost");
            var d = BuildDoc(); DocumentService.Calculate(d);
            ShowProfitText(d);
            _sProfit.Visible = true;
            _profitTimer.Stop(); _profitTimer.Start();
        }
        private void ShowProfitText(Document d) {
            // A posted document uses the saved _doc; otherwise the figures come from the screen
            // and are marked as an estimate.
            var pr = ProfitEstimate.Of(S, _doc.Status == "P" ? _doc : d);
            _sProfit.Text = L.T("lbl.profitValue", Money.F(pr.Profit), pr.Percent.ToString("0.0", CultureInfo.InvariantCulture))
                + (_doc.Status == "P" ? "" : " " + L.T("lbl.profitEstimate")) + (pr.ServiceCostEstimated ? " " + L.T("lbl.serviceCostEstimate") : "");
            // A negative profit switches to the warning color.
            _sProfit.ForeColor = pr.Profit < 0 ? Ui.Warn : Ui.Ok;
        }
        private void AddSalesButtons() {
            if (!SalesLayout) return;
            // Each item runs its action through Ui.Run and gets a Name so RunMore can find it.
            Func<string, string, Action, ToolStripMenuItem> add = (key, name, act) => {
                var it = new ToolStripMenuItem(L.T(key)) { Name = name };
                it.Click += (s, e) => Ui.Run(act);
                _moreMenu.Items.Add(it);
                return it;
            };
            _moreMenu.RightToLeft = RightToLeft;
            _bFind = add("btn.findDoc", "findDoc", FindDoc);
            _bInvDisc = add("btn.invoiceDiscount", "invoiceDiscount", InvoiceDiscountDialog);
            if (_dt.Code == "SI") {
                _bOpenQuotes = add("btn.openQuotes", "openQuotes", OpenQuotes);
                _bFromPurchase = add("btn.fromPurchase", "fromPurchase", FromPurchase);
                _moreMenu.Items.Add(new ToolStripSeparator());
                _bToQuote = add("btn.toQuotation", "toQuotation", ToQuotation);
                _bDebit = add("btn.debitNote", "debitNote", DebitNote);
            }
            if (IsQuote) _bExcel = add("btn.exportExcel", "exportQuote", ExportQuoteExcel);
            _bMore = Ui.Btn("btn.moreTools"); _bMore.Name = "moreTools";
            // Opens the menu just below the button.
            _bMore.Click += (s, e) => _moreMenu.Show(_bMore, new Point(0, _bMore.Height));
            _buttons.Controls.Add(_bMore);
            FormClosed += (s, e) => _moreMenu.Dispose();
        }
        /// <summary>
        /// Clicks a menu item by name only when exactly one top-level item matches and it is
        /// enabled; otherwise nothing happens.
        /// </summary>
        public void RunMore(string name) {
            var items = _moreMenu.Items.Find(name, false);
            if (items.Length == 1 && items[0].Enabled) items[0].PerformClick();
        }
        private MainForm ParentMain => MdiParent as MainForm; // إنشاء نافذة مع الاحتفاظ بالعمل الحالي
        private void OpenInNewForm(Document d) {
            MainForm main = ParentMain;
            // With no MainForm parent, the document is loaded into this form instead and marked
            // dirty.
            if (main == null) { Show(d); _dirty = true; return; }
            // The new form starts with id 0 and then shows d; marking it dirty treats the derived
            // document as unsaved work.
            var f = new DocumentForm(d.DocType, 0) { MdiParent = main, WindowState = FormWindowState.Maximized };
            f.Show();
            f.Show(d);
            f._dirty = true;
        }
        /// <summary>
        /// True only for an unsaved document whose grid holds no item rows, so replacing it loses
        /// nothing.
        /// </summary>
        private bool CanReplaceCurrent => _doc != null && _doc.Id == 0
            && !_grid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && r.Tag is ItemRow ir && ir.Item != null);
        private void FindDoc() {
            var rows = Svc.List(new DocFilter { DocType = _dt.Code });
            int id = LookupDialog.Pick(this, L.T("btn.findDoc"), new[] { "col.no", "col.date", "col.party", "col.status", "col.total" },
                new[] { ColKind.Int, ColKind.Date, ColKind.Text, ColKind.Text, ColKind.Money },
                rows.Select(x => new object[] { x.Id, x.DocNo > 0 ? (object)x.DocNo : DocumentService.NoText(x.DocNo), x.DocDate, x.PartyName, L.T("status." + x.Status), x.Total }).ToList(), "");
            if (id <= 0) return;
            // Confirmation is asked only when an edited draft would be discarded.
            if (_dirty && _doc.IsDraft && !Ui.Confirm(L.T("msg.discardChanges"))) return;
            _dirty = false;
            Show(Svc.Get(id));
        }
        private void CustomerDocs() {
            if (!_party.SelectedId.HasValue) { Ui.Info(L.T("err.noParty", L.T("party.C"))); return; }
            Ui.Run(() => {
                var rows = Svc.List(new DocFilter { DocType = _dt.Code == "SI" ? "SI" : _dt.Code, PartyId = _party.SelectedId });
                int id = LookupDialog.Pick(this, L.T("btn.customerInvoices"), new[] { "col.no", "col.date", "col.payMode", "col.status", "col.total" },
                    new[] { ColKind.Int, ColKind.Date, ColKind.Text, ColKind.Text, ColKind.Money },
                    rows.Select(x => new object[] { x.Id, x.DocNo > 0 ? (object)x.DocNo : DocumentService.NoText(x.DocNo), x.DocDate,
                        string.IsNullOrEmpty(x.PayMode) ? "" : L.T("pay." + x.PayMode), L.T("status." + x.Status), x.Total }).ToList(), "");
                if (id <= 0) return;
                // Without a MainForm parent, the chosen document is not opened.
                if (!(MdiParent is MainForm main)) return;
                var f = new DocumentForm(_dt.Code, id) { MdiParent = main, WindowState = FormWindowState.Maximized };
                f.Show();
            });
        }
        private void CustomerStatement() {
            if (_partyCard == null) { Ui.Info(L.T("err.noParty", L.T("party.C"))); return; }
            if (!(MdiParent is MainForm main)) return;
            // The account id is read before the deferred report call runs.
            int acc = _partyCard.AccountId;
            Ui.Run(() => main.Report(ReportDefs.Statement, rf => rf.SetAccount(acc)));
        }
        /// <summary>مستند مشتق جديد فقط بعد ترحيل الفاتورة الحالية؛ الفاتورة الأصلية لا تُعدّل و DocumentService هو المرجع.</summary>
        private void DebitNote() {
            // Only posted invoices get a debit note; for any other status the call does nothing.
            if (_doc.Status != "P") return;
            S.Demand(Perm.DocCreate("SD"));
            OpenInNewForm(Svc.NewDebitNoteFrom(_doc.Id));
        }
        private void ToQuotation() {
            // Copying needs a saved document id.
            if (_doc.Id == 0) { Ui.Info(L.T("msg.saveFirst")); return; }
            S.Demand(Perm.DocCreate("QT"));
            OpenInNewForm(Svc.CopyToNewDraft(_doc.Id, "QT"));
        }
        /// <summary>عروض السعر المفتوحة للعميل: يحوّل العرض المختار إلى أمر بيع ويعرضه في الشاشة الحالية أو في شاشة جديدة.</summary>
        private void OpenQuotes() {
            S.Demand(Perm.DocView("QT"));
            var rows = Svc.OpenQuotes(_party.SelectedId);
            if (rows.Count == 0) { Ui.Info(L.T("msg.noOpenQuotes")); return; }
            int id = LookupDialog.Pick(this, L.T("btn.openQuotes"), new[] { "col.type", "col.no", "col.date", "col.validUntil", "col.party", "col.total" },
                new[] { ColKind.Text, ColKind.Int, ColKind.Date, ColKind.Date, ColKind.Text, ColKind.Money }, rows, "");
            if (id <= 0) return;
            var d = Svc.ConvertOrder(id);
            // The converted order replaces the current form only when CanReplaceCurrent holds;
            // otherwise it opens in a new form.
            if (CanReplaceCurrent) { Show(d); _dirty = true; } else OpenInNewForm(d);
        }
    }
}
