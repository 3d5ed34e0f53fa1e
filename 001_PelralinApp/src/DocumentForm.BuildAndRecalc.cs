/*
 * Turns the form's header controls and grid rows into a Document, runs DocumentService.Calculate
 * on it, and writes the computed figures back into the grid cells and the totals label. It also
 * handles cell edits. OnCellEndEdit adjusts a row's ItemRow state (total entry, auto price, auto
 * discount), then calls Recalc and marks the form dirty. Recalc depends on BuildDoc emitting
 * exactly one line per qualifying row, in grid order. The shared _loading flag is raised around
 * programmatic cell writes so they neither re-enter the edit handler nor mark the form dirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>
    /// Turning the form into a document, recalculating it, and the line-cell edits.
    /// </summary>
    public sealed partial class DocumentForm
    {
        /// <summary>
        /// Items documents get one DocLine per row with a resolved item, and account documents one
        /// per row with a non-zero account; other rows are skipped. With strict set, a row that has
        /// typed but unresolved item text throws instead of being dropped silently.
        /// </summary>
        private Document BuildDoc(bool strict = false)
        {
            if (strict)
            {
                // n counts every non-new row, so the error names the row's position as the user
                // sees it. An unresolved item on the third row reports 3.
                int n = 0;
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    if (row.IsNewRow) continue;
                    n++;
                    var ir = row.Tag as ItemRow;
                    if (_dt.Lines == LineKind.Items && (ir == null || ir.Item == null))
                    {
                        string code = Convert.ToString(row.Cells["code"].Value);
                        // Pending lookup text wins, then the item cell, then the code. A row where
                        // all of these are blank passes here and is skipped later as an empty row.
                        string text = ir != null ? ir.PendingText : null;
                        if (text == null)
                        {
                            text = Convert.ToString(row.Cells["item"].Value);
                            if (string.IsNullOrWhiteSpace(text)) text = code;
                        }
                        if (!string.IsNullOrWhiteSpace(text) || !string.IsNullOrWhiteSpace(code))
                            throw new BusinessException(L.T("err.unknownItem", n, text));
                    }
                }
            }
            // This check runs even when strict is false, so Recalc stops early while party text is
            // typed but no party is selected.
            if (_party.HasUnresolvedText)
                throw new BusinessException(L.T("err.partyNotSelected", L.T("party." + _dt.PartyKind), _party.Box.Text.Trim()));

            // Fields this form does not edit are copied from _doc, so the rebuilt document keeps
            // its identity, status and audit values.
            var f = new Document
            {
                Id = _doc.Id, DocType = _doc.DocType, DocNo = _doc.DocNo, Status = _doc.Status,
                SourceDocId = _doc.SourceDocId, ValueOnly = _doc.ValueOnly, CancelReason = _doc.CancelReason,
                NoteReason = _doc.NoteReason, PostedAt = _doc.PostedAt, CancelledAt = _doc.CancelledAt,
                CancelDate = _doc.CancelDate, CreatedBy = _doc.CreatedBy, PostedBy = _doc.PostedBy
            };
            f.DocDate = _date.Value.Date;
            f.PartyId = _party.SelectedId;
            // Fields the document type does not use are set to null rather than read from their
            // hidden controls.
            f.PayMode = _dt.HasPayMode ? Ui.StrVal(_pay) : null;
            f.CashBankId = _dt.HasPayMode || _dt.HasCashBank ? Ui.IntVal(_cb) : null;
            f.WarehouseId = _dt.Lines == LineKind.Items ? Ui.IntVal(_wh) : null;
            f.ToWarehouseId = _dt.Stock == StockEffect.Transfer ? Ui.IntVal(_wh2) : null;
            if (_useCc) f.CostCenterId = Ui.IntVal(_ccb);
            if (_usePj) f.ProjectId = Ui.IntVal(_pjb);
            // SalesRepChosen is set whenever the rep box is in use, even if IntVal returns null
            // for it.
            if (_useRep) { f.SalesRepId = Ui.IntVal(_repb); f.SalesRepChosen = true; }
            if (_dt.Code == "PI")
            {
                f.LandedCost = Ui.ParseDec(_landed.Text);
                // The landed-cost account is read only when the landed cost is positive.
                f.LandedAccountId = f.LandedCost > 0 ? Ui.IntVal(_landedAcc) : null;
            }
            if (UseImport)
            {
                f.ImportVat = Ui.StrVal(_imp) ?? "";
                // The rate comes from _doc, not from a control. Recalc may fill it in on the built
                // copy.
                f.ImportVatRate = _doc.ImportVatRate;
                f.CustomsDeclNo = _declNo.Text.Trim();
                f.CustomsDeclDate = _declDate.Checked ? _declDate.Value.Date : (DateTime?)null;
                f.CustomsPaidDate = _paidDate.Checked ? _paidDate.Value.Date : (DateTime?)null;
                f.ImportVatBase = Ui.ParseDec(_impBase.Text);
                f.ImportVatAmount = Ui.ParseDec(_impVat.Text);
                f.ImportVatAccountId = f.ImportVat == "CUS" ? Ui.IntVal(_impAcc) : null;
            }
            if (_useChq)
            {
                string kind;
                // Cheque fields are filled only when the selected cash/bank entry's kind, looked
                // up in _cbKind, is a cheque kind; otherwise they are null.
                bool chq = f.CashBankId.HasValue && _cbKind.TryGetValue(f.CashBankId.Value, out kind) && CashBankKind.IsCheque(kind);
                f.ChequeNo = chq ? _chqNo.Text.Trim() : null;
                f.ChequeBank = chq ? _chqBank.Text.Trim() : null;
                f.ChequeDue = chq ? _chqDue.Value.Date : (DateTime?)null;
            }
            if (HasTaxReasons)
            {
                f.ZeroReason = Ui.StrVal(_zr);
                f.ExemptReason = Ui.StrVal(_er);
            }
            // For types without VAT this is false even if the box is ticked. The flag decides
            // whether the price cell feeds GrossPrice or UnitPrice below.
            f.PricesIncVat = _dt.HasVat && _inc.Checked;
            f.Reference = _ref.Text;
            f.Notes = _notes.Text;
            // Overrides the NoteReason copied above, giving null outside note forms.
            f.NoteReason = IsNoteForm ? _reason.Text : null;
            f.VatNonRecoverable = (_dt.Code == "PI" || _dt.Code == "PR") && _nonRec.Checked;
            FillEvidence(f);
            f.IsAdvance = _doc.IsAdvance;
            FillSalesFields(f);
            // Advances are rebuilt as new objects, so calculating f does not touch _doc's list; a
            // null list becomes empty.
            f.Advances = (_doc.Advances ?? new List<DocAdvance>()).Select(delegate(DocAdvance a)
            {
                return new DocAdvance { AdvanceDocId = a.AdvanceDocId, TaxCategory = a.TaxCategory, VatRate = a.VatRate, NetAmount = a.NetAmount, VatAmount = a.VatAmount };
            }).ToList();
            // Lines are added in grid order. Recalc maps them back to rows by this order.
            f.Lines = new List<DocLine>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                if (_dt.Lines == LineKind.Items)
                {
                    var ir = row.Tag as ItemRow;
                    if (ir == null || ir.Item == null) continue;
                    // When no unit is found, the line uses the item's base unit with factor 1.
                    ItemUnit unit = RowUnit(row);
                    var line = new DocLine
                    {
                        ItemId = ir.Item.Id,
                        UnitId = unit == null ? ir.Item.BaseUnitId : unit.UnitId,
                        Factor = unit == null ? 1 : unit.Factor,
                        SourceLineId = ir.SourceLineId
                    };
                    if (_useExpiry)
                    {
                        line.BatchNo = Convert.ToString(row.Cells["batch"].Value);
                        DateTime exp;
                        // Expiry is parsed with the invariant culture; text that fails to parse
                        // leaves ExpiryDate unset.
                        if (DateTime.TryParse(Convert.ToString(row.Cells["expiry"].Value), CultureInfo.InvariantCulture, DateTimeStyles.None, out exp))
                            line.ExpiryDate = exp.Date;
                    }
                    // Each column is checked first because the grid's columns differ by document
                    // type.
                    if (_grid.Columns.Contains("qty")) line.Qty = D(row.Cells["qty"].Value);
                    if (_grid.Columns.Contains("counted")) line.CountedQty = D(row.Cells["counted"].Value);
                    if (_grid.Columns.Contains("price"))
                    {
                        decimal price = D(row.Cells["price"].Value);
                        if (f.PricesIncVat) line.GrossPrice = price; else line.UnitPrice = price;
                    }
                    if (_grid.Columns.Contains("disc")) line.DiscountAmt = D(row.Cells["disc"].Value);
                    line.VatRate = _grid.Columns.Contains("rate") ? D(row.Cells["rate"].Value) : 0;
                    // Only Z and E categories are copied onto the line, and only when SalesVat is
                    // set.
                    if (SalesVat && (ir.Category == "Z" || ir.Category == "E")) line.TaxCategory = ir.Category;
                    // In total-entry mode the line carries PriceEntry "T" and the entered total,
                    // for Calculate to work from.
                    if (PriceEntryGrid && ir.TotalEntered)
                    {
                        line.PriceEntry = "T";
                        line.LineTotal = ir.EnteredTotal;
                    }
                    if (_grid.Columns.Contains("note")) line.LineNote = Convert.ToString(row.Cells["note"].Value);
                    f.Lines.Add(line);
                }
                else
                {
                    var ar = row.Tag as AccRow;
                    if (ar == null || ar.AccountId == 0) continue;
                    // When the row names a party, the line gets the PartyId and a null AccountId.
                    var line = new DocLine
                    {
                        AccountId = ar.PartyId == null ? ar.AccountId : (int?)null,
                        PartyId = ar.PartyId,
                        Description = Convert.ToString(row.Cells["desc"].Value)
                    };
                    if (_grid.Columns.Contains("debit")) line.Debit = D(row.Cells["debit"].Value);
                    if (_grid.Columns.Contains("credit")) line.Credit = D(row.Cells["credit"].Value);
                    if (_grid.Columns.Contains("cc")) line.CostCenterId = CellId(row.Cells["cc"].Value);
                    if (_grid.Columns.Contains("pj")) line.ProjectId = CellId(row.Cells["pj"].Value);
                    if (_grid.Columns.Contains("vbase"))
                    {
                        decimal vb = D(row.Cells["vbase"].Value);
                        // A zero VAT base is stored as null.
                        line.VatBase = vb != 0 ? vb : (decimal?)null;
                    }
                    if (_grid.Columns.Contains("vbox")) line.VatBox = CellId(row.Cells["vbox"].Value);
                    // The allocation is kept only while the cost centre and the amount still equal
                    // the values recorded on the row. With AllocAmt 500, changing the debit to 400
                    // drops AllocBasis and AllocRuleId.
                    if (ar.AllocBasis != null && line.CostCenterId == ar.AllocCc && line.Debit + line.Credit == ar.AllocAmt)
                    {
                        line.AllocBasis = ar.AllocBasis;
                        line.AllocRuleId = ar.AllocRuleId;
                    }
                    f.Lines.Add(line);
                }
            }
            return f;
        }

        /// <summary>Reason boxes are shown only for the categories present, or when already filled.</summary>
        private void ShowTaxReasons(Document d)
        {
            // Returns when the reason controls were not created or there is no document.
            if (_lZr == null || d == null) return;
            // A box stays visible while it holds a value, even after the last matching line is
            // gone.
            bool z = d.Lines.Any(delegate(DocLine l) { return l.TaxCategory == "Z"; })
                || !string.IsNullOrEmpty(Ui.StrVal(_zr));
            bool e = d.Lines.Any(delegate(DocLine l) { return l.TaxCategory == "E"; })
                || !string.IsNullOrEmpty(Ui.StrVal(_er));
            _lZr.Visible = z; _zr.Visible = z;
            _lEr.Visible = e; _er.Visible = e;
        }

        // ---- calculate, totals -------------------------------------------------

        private void Recalc()
        {
            if (_loading || _doc == null) return;
            Document d;
            // Build errors such as an unselected party leave the display unchanged instead of
            // surfacing here.
            try { d = BuildDoc(); }
            catch (BusinessException) { return; }
            DocumentService.Calculate(d);
            ShowTaxReasons(d);
            UpdateEvidenceMarks(d);
            UpdateSide(d);
            // k advances only for rows that pass the same filter BuildDoc uses, which keeps
            // d.Lines[k] on the matching row.
            int k = 0;
            _loading = true;
            if (UseImport && d.ImportVat == "RCM")
            {
                // For reverse-charge import with no rate, the company rate is applied to this
                // built copy and the document is recalculated, so the base and VAT boxes show
                // figures at that rate.
                if (d.ImportVatRate <= 0) { d.ImportVatRate = S.Company.VatRate; DocumentService.Calculate(d); }
                _impBase.Text = d.ImportVatBase.ToString("0.00");
                _impVat.Text = d.ImportVatAmount.ToString("0.00");
            }
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                bool hasRow = _dt.Lines == LineKind.Items ? row.Tag is ItemRow && ((ItemRow)row.Tag).Item != null
                                                          : row.Tag is AccRow && ((AccRow)row.Tag).AccountId != 0;
                if (!hasRow) continue;
                DocLine ln = d.Lines[k++];
                // The rate is written back for import documents, and for sales lines with a valid
                // category other than S, where Calculate may have set it.
                if (_grid.Columns.Contains("rate") && DocumentService.IsImportDoc(d)) row.Cells["rate"].Value = ln.VatRate;
                if (_grid.Columns.Contains("rate") && SalesVat && TaxCat.Valid(ln.TaxCategory) && ln.TaxCategory != "S")
                    row.Cells["rate"].Value = ln.VatRate;
                if (_grid.Columns.Contains("net")) row.Cells["net"].Value = ln.NetAmount;
                if (_grid.Columns.Contains("vat")) row.Cells["vat"].Value = ln.VatAmount;
                // Total shows the gross line total for VAT types and the net amount otherwise.
                if (_grid.Columns.Contains("total")) Show(row, "total", _dt.HasVat ? ln.LineTotal : ln.NetAmount);
                if (_grid.Columns.Contains("unitEx")) Show(row, "unitEx", ln.UnitPrice);
                var ir = row.Tag as ItemRow;
                // After a total was typed, the price shown is the one Calculate derived from that
                // total.
                if (ir != null && ir.TotalEntered && _grid.Columns.Contains("price"))
                    Show(row, "price", d.PricesIncVat ? ln.GrossPrice : ln.UnitPrice);
                // Difference is counted quantity times factor, rounded to four places, minus the
                // system figure. Three boxes of factor 12 against a system 30 give 6.
                if (_grid.Columns.Contains("diff")) row.Cells["diff"].Value = Money.R4(ln.CountedQty * ln.Factor) - D(row.Cells["sys"].Value);
            }
            _loading = false;
            if (_dt.Lines == LineKind.Items)
            {
                // With prepaid advances, the label lists each distinct advance document number.
                // That costs one database query per distinct advance on every recalculation.
                if (_dt.HasVat && d.Prepaid != 0)
                    _totals.Text = L.T("lbl.subTotal") + ": " + Money.F(d.SubTotal)
                        + "     " + L.T("lbl.vat") + ": " + Money.F(d.VatTotal)
                        + "     " + L.T("lbl.invoiceValue") + ": " + Money.F(d.InvoiceTotal)
                        + "     " + L.T("lbl.prepaid") + " ("
                        + string.Join("، ", d.Advances.Select(delegate(DocAdvance a) { return a.AdvanceDocId; }).Distinct()
                            .Select(delegate(int id) { return L.T("lbl.no") + " " + S.Db.ScalarInt("SELECT DocNo FROM Documents WHERE Id=?", id); }).ToArray())
                        + "): " + Money.F(d.Prepaid) + "     " + L.T("lbl.payable") + ": " + Money.F(d.Total);
                else if (_dt.HasVat)
                    _totals.Text = L.T("lbl.subTotal") + ": " + Money.F(d.SubTotal)
                        + "     " + L.T("lbl.discount") + ": " + Money.F(d.DiscountTotal)
                        + "     " + L.T("lbl.vat") + ": " + Money.F(d.VatTotal)
                        + "     " + L.T("lbl.grandTotal") + ": " + Money.F(d.Total)
                        + (DocumentService.IsImportDoc(d) && d.ImportVatAmount != 0 ? "     " + L.T("imp.vatOf." + d.ImportVat) + ": " + Money.F(d.ImportVatAmount) : "");
                else if (HasPrices) _totals.Text = L.T("lbl.total") + ": " + Money.F(d.Total);
                else _totals.Text = L.T("lbl.items") + ": " + d.Lines.Count + "     " + L.T("col.qty") + ": "
                    + Money.Q(d.Lines.Sum(delegate(DocLine x) { return _dt.Stock == StockEffect.Count ? x.CountedQty : x.Qty; }));
            }
            else
            {
                // Voucher types RV and PV show the document total; other account types show debit,
                // credit and their difference. Only JV colours the label when they differ.
                decimal dr = d.Lines.Sum(delegate(DocLine x) { return x.Debit; });
                decimal cr = d.Lines.Sum(delegate(DocLine x) { return x.Credit; });
                _totals.Text = _dt.Code == "RV" || _dt.Code == "PV" ? L.T("lbl.total") + ": " + Money.F(d.Total)
                    : L.T("lbl.debit") + ": " + Money.F(dr) + "     " + L.T("lbl.credit") + ": " + Money.F(cr)
                    + "     " + L.T("lbl.difference2") + ": " + Money.F(dr - cr);
                _totals.ForeColor = _dt.Code == "JV" && dr != cr ? Ui.Warn : Color.Black;
            }
        }

        /// <summary>
        /// Changes made while _loading is set do not mark the form dirty.
        /// </summary>
        private void Dirty() { if (!_loading) _dirty = true; }

        private void Show(DataGridViewRow r, string col, decimal v)
        {
            DataGridViewCell c = r.Cells[col];
            // A cell the user is editing is left alone so their typing is not overwritten.
            if (_grid.IsCurrentCellInEditMode && _grid.CurrentCell == c) return; // don't fight the user
            // A value is assigned only when the cell does not already hold that decimal.
            if (!(c.Value is decimal) || (decimal)c.Value != v) c.Value = v;
        }

        // ---- field edits -------------------------------------------------------

        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Programmatic writes under _loading and edits while _picking is set return without
            // any processing.
            if (_loading) return;
            DataGridViewRow row = _grid.Rows[e.RowIndex];
            string col = _grid.Columns[e.ColumnIndex].Name;
            if (_picking) return;
            _suggest.CloseList();

            Ui.Run(delegate
            {
                if (col == "code" || col == "item")
                    ResolveTyped(row, col, Convert.ToString(row.Cells[col].Value));
                else if (col == "acode")
                    ResolveAccount(row, Convert.ToString(row.Cells["acode"].Value));
                else if (col == "total" && PriceEntryGrid)
                {
                    DataGridViewCell cell = row.Cells[col];
                    object v = cell.Value;
                    // A blank total is not treated as entered, but the row is still recalculated
                    // and marked dirty.
                    bool blank = v == null || Convert.ToString(v).Trim() == "";
                    if (!blank)
                        cell.Value = Ui.ParseDec(Convert.ToString(v));
                    // EnterLineTotal runs only for a non-blank value. The minimum-price check
                    // follows only when the total was accepted on the sales side.
                    bool entered = !blank && EnterLineTotal(row);
                    Recalc();
                    Dirty();
                    if (entered && IsSalesSide) CheckMinPrice(row);
                    return;
                }
                else if (col == "qty" || col == "price" || col == "unitEx" || col == "disc" || col == "rate" || col == "counted" || col == "debit" || col == "credit" || col == "vbase")
                {
                    DataGridViewCell numberCell = row.Cells[col];
                    object v = numberCell.Value;
                    if (v != null && Convert.ToString(v).Trim() != "")
                        numberCell.Value = Ui.ParseDec(Convert.ToString(v));
                    var ir = row.Tag as ItemRow;
                    // A positive rate typed by hand clears the row's category, so the line no
                    // longer goes out as Z or E.
                    if (col == "rate" && ir != null && D(row.Cells["rate"].Value) > 0) ir.Category = null;
                    // Editing price or unitEx ends total entry without rounding, since the user
                    // just supplied a new price.
                    if (ir != null && ir.TotalEntered)
                    {
                        // Editing any other figure ends total entry; the price is kept, rounded.
                        if (col != "price" && col != "unitEx")
                        {
                            _loading = true;
                            row.Cells["price"].Value = Money.R4(D(row.Cells["price"].Value));
                            _loading = false;
                        }
                        ir.TotalEntered = false;
                    }
                    // A typed ex-VAT price is converted into the price cell before the checks
                    // below use it.
                    if (col == "unitEx") SetPriceFromUnitEx(row);
                    if (col == "price" || col == "unitEx") if (IsSalesSide) CheckMinPrice(row);
                    // A hand-entered price turns off automatic pricing; after that, a quantity
                    // change reprices only while AutoPrice is still true.
                    if (ir != null && (col == "price" || col == "unitEx")) ir.AutoPrice = false;
                    if (ir != null && col == "qty" && ir.AutoPrice) Reprice(row);
                    // A hand-typed discount stops automatic discounting for the row. Quantity or
                    // price edits reapply the automatic discount.
                    if (ir != null)
                        if (col == "disc") { ir.AutoDisc = false; ir.UserDisc = true; }
                        else if (col == "qty" || col == "price" || col == "unitEx") ApplyAutoDiscount(row);
                }
                Recalc();
                Dirty();
            });
        }

        /// <summary>
        /// With the inclusive box ticked, the price is ex × (100 + rate) / 100 rounded to four
        /// places: ex 10 at rate 15 gives 11.5000. Otherwise it is ex rounded.
        /// </summary>
        private void SetPriceFromUnitEx(DataGridViewRow row)
        {
            decimal ex = D(row.Cells["unitEx"].Value);
            decimal rate = _grid.Columns.Contains("rate") ? D(row.Cells["rate"].Value) : 0;
            _loading = true;
            row.Cells["price"].Value = _inc.Checked ? Money.R4(ex * (100 + rate) / 100) : Money.R4(ex);
            _loading = false;
        }

        /// <summary>
        /// In-Total line entry: the typed "total" cell is held as the line's entered total.
        /// When an automatic percentage discount applies, it is converted into the fixed
        /// discount amount that leads to that total; a full (100%) discount is rejected.
        /// </summary>
        private bool EnterLineTotal(DataGridViewRow row)
        {
            // Each rejection returns false and leaves the row's total-entry state unchanged.
            var ir = row.Tag as ItemRow;
            if (ir == null || ir.Item == null) return false;
            decimal entered = D(row.Cells["total"].Value);
            decimal qty = D(row.Cells["qty"].Value);
            if (qty <= 0) { Ui.Error(L.T("err.totalNoQty")); return false; }
            if (entered < 0) { Ui.Error(L.T("err.totalNegative")); return false; }
            if (ir.AutoDisc && ir.AutoPct > 0 && _grid.Columns.Contains("disc"))
            {
                decimal pct = ir.AutoPct;
                if (pct >= 100) { Ui.Error(L.T("err.totalFullDiscount")); return false; }
                decimal rate = D(row.Cells["rate"].Value);
                // The discount base is the entered figure when the inclusive box is ticked;
                // otherwise the rate is removed from it.
                decimal net = _inc.Checked ? entered : entered * 100 / (100 + rate);
                _loading = true;
                // The base is grossed up to its pre-discount value, and pct of that becomes the
                // discount. Entered 115 at rate 15 (box unticked) gives net 100. At 20%, 100 × 100
                // / 80 = 125, and 20% of 125 is 25.
                row.Cells["disc"].Value = Money.R2(net * 100 / (100 - pct) * pct / 100);
                _loading = false;
            }
            // The entered total is kept rounded to two places, and automatic pricing is switched
            // off so a later quantity change does not replace it.
            ir.TotalEntered = true;
            ir.EnteredTotal = Money.R2(entered);
            ir.AutoPrice = false;
            return true;
        }
    }
}
