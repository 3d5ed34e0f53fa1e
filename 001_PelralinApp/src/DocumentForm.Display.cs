/*
 * Loads a Document into the form's header controls and line grid, then enables or disables inputs
 * and buttons according to the document's status, and sets the banner, title and totals. Show
 * raises _loading while it fills controls so their change handlers stay quiet. It lowers the flag
 * before RefreshSystemQty, Recalc and UpdatePartyInfo run, and clears _dirty last. Item documents
 * get rows through AddItemRow, tagged with an ItemRow; account documents get rows through
 * AddAccountRow, tagged with an AccRow. Later code reads those tags: SplitLine uses AccRow and
 * RowUnit uses ItemRow. The remaining helpers keep stopped cost centres and projects selectable,
 * fill unit combos by display name, and turn cell values into numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        // ----------------------------------------------------------------- show
        private void Show(Document d)
        {
            // _doc must be assigned before the grid is filled, because AddItemRow reads
            // _doc.IsDraft and _doc.PricesIncVat.
            _loading = true; _doc = d;
            // An Id of 0 marks a document that has never been saved, so it shows the "new
            // document" caption instead of a number.
            _no.Text = d.Id == 0 ? L.T("lbl.newDocument") : DocumentService.NoText(d.DocNo);
            // A DateTimePicker throws when its Value is set below MinDate, so a date earlier than
            // that, such as a default DateTime, shows today instead.
            _date.Value = d.DocDate < _date.MinDate ? DateTime.Today : d.DocDate;
            _party.SelectedId = d.PartyId; LoadPartyCard();
            if (d.PayMode == "M" && !_pay.Items.Cast<Ui.Opt>().Any(o => Equals(o.Value, "M")))
                _pay.Items.Add(new Ui.Opt("M", L.T("pay.M"))); // an Edited bill keeps its original
            Ui.Select(_pay, d.PayMode);
            Ui.Select(_cb, d.CashBankId);
            Ui.Select(_wh, d.WarehouseId);
            Ui.Select(_wh2, d.ToWarehouseId);
            if (_useCc) SelectOrAdd(_ccb, d.CostCenterId, true);     // a stopped centre keeps its bill
            if (_usePj) SelectOrAdd(_pjb, d.ProjectId, false);
            if (_useRep) ShowRep(d);
            _inc.Checked = d.PricesIncVat;
            _ref.Text = d.Reference;
            _notes.Text = d.Notes;
            _reason.Text = d.NoteReason ?? "";
            if (HasTaxReasons) { Ui.Select(_zr, d.ZeroReason); Ui.Select(_er, d.ExemptReason); }
            _nonRec.Checked = d.VatNonRecoverable;
            if (_useChq)
            {
                _chqNo.Text = d.ChequeNo ?? "";
                _chqBank.Text = d.ChequeBank ?? "";
                // With no cheque due date, the picker falls back to the document date, with the
                // same MinDate guard as the header date.
                _chqDue.Value = d.ChequeDue ?? (d.DocDate < _chqDue.MinDate ? DateTime.Today : d.DocDate);
            }
            // Landed cost applies only to PI documents; zero shows as blank, and "0.##" shows 12.5
            // as "12.5" and 3.456 as "3.46".
            if (_dt.Code == "PI") { _landed.Text = d.LandedCost == 0 ? "" : d.LandedCost.ToString("0.##"); Ui.Select(_landedAcc, d.LandedAccountId); }
            if (UseImport)
            {
                Ui.Select(_imp, d.ImportVat ?? "");
                _impPrev = d.ImportVat ?? "";
                _declNo.Text = d.CustomsDeclNo ?? "";
                // The picker needs some value even when there is no declaration date; Checked on
                // the next line records whether a date really exists.
                _declDate.Value = d.CustomsDeclDate ?? (d.DocDate < _declDate.MinDate ? DateTime.Today : d.DocDate);
                _declDate.Checked = d.CustomsDeclDate.HasValue;
                // The paid date falls back first to the declaration date and then to the document
                // date.
                _paidDate.Value = d.CustomsPaidDate ?? d.CustomsDeclDate ?? (d.DocDate < _paidDate.MinDate ? DateTime.Today : d.DocDate);
                _paidDate.Checked = d.CustomsPaidDate.HasValue;
                _impBase.Text = d.ImportVatBase == 0 ? "" : d.ImportVatBase.ToString("0.##");
                _impVat.Text = d.ImportVatAmount == 0 ? "" : d.ImportVatAmount.ToString("0.##");
                Ui.Select(_impAcc, d.ImportVatAccountId);
            }
            // Names the document this one came from, or "none", and appends the value-only marker
            // when the flag is set.
            _source.Text = (d.SourceDocId.HasValue ? DescribeDoc(d.SourceDocId.Value) : L.T("lbl.none"))
                         + (d.ValueOnly ? "   —   " + L.T("lbl.valueOnly") : "");
            SetPriceHeader();

            // Old rows are cleared first so that showing a second document never mixes in lines
            // from the previous one.
            _grid.Rows.Clear();
            foreach (DocLine l in d.Lines)
            {
                if (_dt.Lines == LineKind.Items) AddItemRow(l);
                else
                {
                    // On an account document, a line with a party takes its account from that
                    // party's card; without a party it uses the line's own AccountId, or 0.
                    int accId = l.PartyId.HasValue ? new PartyService(S).Get(l.PartyId.Value).AccountId : (l.AccountId ?? 0);
                    AddAccountRow(accId, l.PartyId, l.Debit, l.Credit, l.Description, l);
                }
            }

            // posted / cancelled -> read only
            bool locked = !d.IsDraft;
            _grid.ReadOnly = locked;
            _grid.AllowUserToAddRows = !locked;
            _grid.AllowUserToDeleteRows = !locked;
            // While the document is locked, every header input in this list is disabled together.
            foreach (Control c in new Control[] { _zr, _er, _date, _party, _pay, _cb, _wh, _wh2, _ccb, _ref, _notes, _inc, _reason, _chqNo, _chqBank, _chqDue, _landed, _landedAcc,
                _declNo, _declDate, _paidDate, _impAcc }) c.Enabled = !locked;
            // For SR and SD documents that carry a source document, the rep button stays disabled
            // even on a draft.
            _repb.Enabled = !locked && (!(_dt.Code == "SR" || _dt.Code == "SD") || !d.SourceDocId.HasValue);
            ShowImportFields();
            ShowEvidence(d);
            ShowTaxReasons(d);
            ShowSalesFields(d);
            if (!locked) OnPayChanged();         // the head's customer has just been loaded
            if (CanHold && _dt.Code == "SI") (MdiParent as MainForm)?.HeldChanged(null);
            _bSave.Enabled = !locked;
            if (_bHold != null) _bHold.Enabled = !locked;      // a bill already entered is not held
            if (_bSavePrint != null) _bSavePrint.Text = L.T(locked ? "btn.printF11" : "btn.savePrintF11");
            if (_bPost != null) _bPost.Enabled = !locked;
            // Delete is offered only for drafts that have already been saved (Id > 0).
            _bDelete.Enabled = d.IsDraft && d.Id > 0;
            ShowQuoteStatus();
            // Cancel applies to posted documents, and also to saved drafts of document types that
            // do not post.
            _bCancel.Enabled = d.Status == "P" || (!_dt.Posts && d.Status == "D" && d.Id > 0);
            if (_bReturn != null) _bReturn.Enabled = d.Status == "P";
            if (_bAlloc != null) _bAlloc.Enabled = d.Status == "P";
            if (_bSplit != null) _bSplit.Enabled = d.IsDraft;
            if (_bPartyLine != null) _bPartyLine.Enabled = d.IsDraft;
            if (_bFromTpl != null) _bFromTpl.Enabled = d.IsDraft;    // a posted bill is not invented from a template
            if (_bXml != null) _bXml.Enabled = !d.IsDraft && d.Id != 0; // filing is for a bill already posted
            if (_bAdv != null) { _bAdv.Visible = !d.IsAdvance; _bAdv.Enabled = d.IsDraft; }  // "an advance received against this" — not for one already advance
            if (_bConvert != null) _bConvert.Enabled = d.Id > 0 && d.Status != "C";  // a saved, valid quote
            if (_bFromInv != null) _bFromInv.Enabled = !locked;

            // Cancelled documents add their cancel date, in invariant yyyy-MM-dd, and the reason.
            // Posted SI or PI documents with pay mode "R" add the open amount returned by
            // Svc.OpenAmount.
            _banner.Text = L.T("status." + d.Status)
                         + (d.Status == "C" ? "  —  " + L.T("lbl.cancelDate") + ": " + (d.CancelDate.HasValue ? d.CancelDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "")
                                              + "  " + d.CancelReason : "")
                         + (d.Status == "P" && (d.DocType == "SI" || d.DocType == "PI") && d.PayMode == "R"
                            ? "  —  " + L.T("lbl.open") + ": " + Money.F(Svc.OpenAmount(d.Id)) : "");
            // Posted documents use Ui.Ok and cancelled ones use Ui.Warn; any other status gets the
            // fixed RGB colour.
            _banner.BackColor = d.Status == "P" ? Ui.Ok : d.Status == "C" ? Ui.Warn : Color.FromArgb(200, 130, 0);
            // An advance SI takes the advance-invoice title; a saved document appends its number
            // after "#".
            Text = (d.IsAdvance && d.DocType == "SI" ? L.T("doc.advanceInvoice") : _dt.Name(L.Arabic))
                 + (d.Id > 0 ? " #" + DocumentService.NoText(d.DocNo) : "");
            if (_headLbl != null) _headLbl.Text = d.IsAdvance && d.DocType == "SI" ? L.T("doc.advanceInvoice")
                : d.IsAdvance && d.DocType == "SR" ? _dt.Name(L.Arabic) + " — " + L.T("reason.advanceRefund")
                : _dt.Name(L.Arabic);

            // The flag is lowered before the steps below, so that RefreshSystemQty, Recalc and
            // UpdatePartyInfo run their normal handling on the loaded values.
            _loading = false;

            // On stock-count documents the system quantities are refreshed before Recalc uses
            // them.
            if (_dt.Stock == StockEffect.Count) RefreshSystemQty();
            Recalc();
            UpdatePartyInfo();
            // Cleared last, so the freshly loaded document starts as unmodified whatever the steps
            // above flagged.
            _dirty = false;
        }

        /// <summary>
        /// Returns "" when the id is not found; otherwise it returns the type name, "#" with the
        /// number, and the date in invariant yyyy-MM-dd.
        /// </summary>
        private string DescribeDoc(int id)
        {
            var d = Svc.Get(id);
            return d == null ? "" : d.Type.Name(L.Arabic) + " #" + DocumentService.NoText(d.DocNo) + " (" + d.DocDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }


        private void SetPriceHeader()
        {
            // Returns at once when there is no price column.
            if (!_grid.Columns.Contains("price")) return;   // a document with no priced line leaves the grid plain
            // On the price-entry grid the header names inc- or ex-VAT unit price, and the ex-VAT
            // companion column is shown only while prices include VAT.
            if (PriceEntryGrid)
            {
                _grid.Columns["price"].HeaderText = L.T(_inc.Checked ? "col.unitPriceInc" : "col.unitPriceEx");
                _grid.Columns["unitEx"].Visible = _inc.Checked;   // the ex-VAT companion of an inc-VAT purchase price
                return;
            }
            // Elsewhere the inc-VAT header is used only when the document type has VAT and the
            // include box is ticked.
            _grid.Columns["price"].HeaderText = (_dt.HasVat && _inc.Checked) ? L.T("col.priceInc") : L.T("col.price");
        }

        // ================================================================ grid
        private void AddItemRow(DocLine l)
        {
            // A line without an ItemId has no item, and the code and name cells stay blank.
            Item it = l.ItemId.HasValue ? new ItemService(S).Get(l.ItemId.Value) : null;
            int i = _grid.Rows.Add();
            var row = _grid.Rows[i];
            // && binds tighter than ||, so a line counts as carried when the document is saved and
            // not a draft, or when the line has a SourceLineId, whatever the document's state.
            bool carried = _doc != null && !_doc.IsDraft || l.SourceLineId.HasValue;
            // A line carried from an invoice keeps that invoice's classification; a fresh line takes what is on the item card.
            string taxCat = carried && TaxCat.Valid(l.TaxCategory) ? l.TaxCategory : (it == null ? l.TaxCategory : it.TaxCategory);
            row.Tag = new ItemRow {
                Item = it, SourceLineId = l.SourceLineId,
                TotalEntered = PriceEntryGrid && l.TotalEntered,    // the number typed is the line total
                EnteredTotal = l.LineTotal, Category = taxCat
            };
            // Each cell write below fires CellValueChanged; _loading keeps those from recalculating.
            _loading = true;
            row.Cells["code"].Value = it == null ? "" : it.Code;
            row.Cells["item"].Value = it == null ? "" : it.Name(L.Arabic);
            SetUnits(row, it, l.UnitId);
            if (_grid.Columns.Contains("qty")) row.Cells["qty"].Value = l.Qty;
            if (_grid.Columns.Contains("counted")) row.Cells["counted"].Value = l.CountedQty;
            if (_useExpiry) { row.Cells["batch"].Value = l.BatchNo; row.Cells["expiry"].Value = l.ExpiryDate.HasValue ? l.ExpiryDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : ""; }
            // The price cell shows the gross price when the document has VAT and its prices
            // include VAT, and the ex-VAT unit price otherwise.
            if (_grid.Columns.Contains("price")) row.Cells["price"].Value = (_dt.HasVat && _doc.PricesIncVat) ? l.GrossPrice : l.UnitPrice;
            if (_grid.Columns.Contains("disc")) row.Cells["disc"].Value = l.DiscountAmt;
            if (_grid.Columns.Contains("rate")) row.Cells["rate"].Value = l.VatRate;
            if (_grid.Columns.Contains("unitEx")) row.Cells["unitEx"].Value = l.UnitPrice;   // ex-VAT price, visible only when header prices incl. VAT
            FillQuoteRow(row, l);
            // This lowers the flag unconditionally rather than restoring whatever value it had
            // before the call.
            _loading = false;
        }

        /// <summary>
        /// Builds a combo column bound to the options' Id and Name. FillWeight scales the weight by
        /// 100, so a weight of 1.5 gives 150.
        /// </summary>
        private static DataGridViewComboBoxColumn OptColumn(string name, string headerKey, float weight, IEnumerable<Ui.Opt> items)
        {
            return new DataGridViewComboBoxColumn {
                Name = name, HeaderText = L.T(headerKey), FillWeight = weight * 100f,
                FlatStyle = FlatStyle.Flat,                                    // chevron, not a 3-D sunken box
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton, // chevron + bare text, not nested boxes
                DataSource = GridOpt.From(items, true), ValueMember = "Id", DisplayMember = "Name"
            };
        }

        /// <summary>
        /// Null and DBNull become null; any other value goes through Convert.ToInt32, so a boxed 7
        /// gives 7.
        /// </summary>
        private static int? CellId(object v) { return v == null || v is DBNull ? (int?)null : Convert.ToInt32(v); }

        // The centres a LINE may carry, the stopped ones included, so a line keeps a centre stopped afterwards.
        private IEnumerable<Ui.Opt> CcLineItems()
        {
            // Each label is "code - name", plus a group tag for group centres and a stopped tag
            // for inactive ones.
            return new CostCenterService(S).List(false).Select(c => new Ui.Opt(c.Id,
                c.Code + " - " + c.Name(L.Arabic) + (c.IsGroup ? " [" + L.T("lbl.groupCenter") + "]" : "") + (c.IsActive ? "" : " (" + L.T("status.stopped") + ")"))).ToList();
        }
        private void ManageCentres()
        {
            // The dialog is modal, so RefreshCentres runs only after it closes and picks up any
            // centres added or changed there.
            using (var f = new CostCentersForm { StartPosition = FormStartPosition.CenterParent, WindowState = FormWindowState.Normal, Size = new Size(Ui.Px(1000), Ui.Px(620)) })
                f.ShowDialog(this);
            RefreshCentres();
        }
        private void RefreshCentres()
        {
            if (!_useCc) return;
            // The earlier flag value is kept and restored in finally. Refreshing during a load
            // therefore leaves _loading raised, and an exception still restores it.
            bool was = _loading; _loading = true;                    // the grid's combos are filled behind this
            try
            {
                // The current selection is read before the refill so that SelectOrAdd can put it
                // back, even if that centre has since been stopped.
                int? sel = Ui.IntVal(_ccb);
                Ui.Fill(_ccb, new MasterService(S).CostCenters(true).Select(x => new Ui.Opt(x.Id, x.Code + " - " + x.Name(L.Arabic))), true);
                SelectOrAdd(_ccb, sel, true);
                if (_grid.Columns.Contains("cc"))
                {
                    // Any edit in progress is committed before the column's option list is
                    // replaced.
                    if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
                    ((DataGridViewComboBoxColumn)_grid.Columns["cc"]).DataSource = GridOpt.From(CcLineItems(), true);
                }
            }
            finally { _loading = was; }
        }

        /// <summary>Selects what a document carries even once its centre or project has been stopped — as "(Stopped)".</summary>
        private void SelectOrAdd(ComboBox c, int? id, bool centre)
        {
            Ui.Select(c, id);
            // Returns when no id is wanted or when the combo already holds it; only a missing id
            // gets a stopped entry.
            if (id == null || c.Items.Cast<Ui.Opt>().Any(o => Equals(o.Value, id.Value))) return;
            string known = centre
                ? new CostCenterService(S).List(false).Where(x => x.Id == id.Value).Select(x => x.Code + " - " + x.Name(L.Arabic)).FirstOrDefault()
                : new ProjectService(S).List(false).Where(x => x.Id == id.Value).Select(x => x.Code + " - " + x.Name(L.Arabic)).FirstOrDefault();
            // An id missing from both lists gets a bare label, so id 12 shows as "#12" followed by
            // the stopped tag.
            c.Items.Add(new Ui.Opt(id.Value, (known ?? "#" + id.Value) + " (" + L.T("status.stopped") + ")"));
            Ui.Select(c, id);
        }

        /// <summary>
        /// Spreads the cell's credit over cost centres by hand — the same credit recorded against different centres.
        /// </summary>
        private void SplitLine()
        {
            // Splitting works only on drafts, and it works on the grid's current row.
            if (!_doc.IsDraft) { Ui.Error(L.T("err.allocPosted")); return; }
            _grid.EndEdit();
            var cur = _grid.CurrentCell;
            if (cur == null || cur.RowIndex < 0) return;
            var row = _grid.Rows[cur.RowIndex];
            var ar = row.Tag as AccRow;
            // The row must carry an AccRow with a real account; new rows and item rows are
            // rejected.
            if (row.IsNewRow || ar == null || ar.AccountId == 0) { Ui.Error(L.T("err.allocLine")); return; }

            var line = new DocLine {
                AccountId = ar.AccountId, PartyId = ar.PartyId,
                Description = Convert.ToString(row.Cells["desc"].Value),
                Debit = _grid.Columns.Contains("debit") ? D(row.Cells["debit"].Value) : 0,
                Credit = _grid.Columns.Contains("credit") ? D(row.Cells["credit"].Value) : 0,
                ProjectId = _grid.Columns.Contains("pj") ? CellId(row.Cells["pj"].Value) : (int?)null
            };
            // Exactly one side must be nonzero: debit 100 with credit 0 passes, while 0/0 or
            // 100/50 is refused.
            if ((line.Debit != 0) == (line.Credit != 0)) { Ui.Error(L.T("err.allocLine")); return; }

            using (var d = new AllocateDialog(line))
            {
                if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;

                // The original row is removed and the dialog's lines are inserted at its index;
                // at++ keeps them in the dialog's order.
                int at = row.Index;
                _grid.Rows.RemoveAt(at);
                foreach (DocLine l in d.Result) AddAccountRow(ar.AccountId, ar.PartyId, l.Debit, l.Credit, l.Description, l, at++);
                Recalc();
                Dirty();
            }
        }

        private void AddAccountRow(int accountId, int? partyId, decimal dr, decimal cr, string desc, DocLine src = null, int at = -1)
        {
            // The cached leaf accounts are checked first, and AccountService is consulted only on
            // a miss.
            var a = _leaves.FirstOrDefault(x => x.Id == accountId) ?? new AccountService(S).Get(accountId);
            // With a position given, a blank row is inserted there; otherwise one is appended and
            // its index used.
            int i = at >= 0 ? at : _grid.Rows.Add();
            if (at >= 0) _grid.Rows.Insert(at, 1);
            var row = _grid.Rows[i];
            row.Tag = new AccRow { AccountId = accountId, PartyId = partyId,
                                   AllocRuleId = src?.AllocRuleId, AllocBasis = src?.AllocBasis,
                                   AllocCc = src?.CostCenterId, AllocAmt = src == null ? 0m : src.Debit + src.Credit };
            if (src != null && _grid.Columns.Contains("cc")) row.Cells["cc"].Value = src.CostCenterId.HasValue ? (object)src.CostCenterId.Value : null;
            if (src != null && _grid.Columns.Contains("pj")) row.Cells["pj"].Value = src.ProjectId.HasValue ? (object)src.ProjectId.Value : null;
            row.Cells["acode"].Value = a == null ? "" : a.Code;
            row.Cells["aname"].Value = a == null ? "" : a.Name(L.Arabic);
            row.Cells["desc"].Value = desc;
            if (_grid.Columns.Contains("debit")) row.Cells["debit"].Value = dr;
            if (_grid.Columns.Contains("credit")) row.Cells["credit"].Value = cr;
            if (src != null && _grid.Columns.Contains("vbase")) row.Cells["vbase"].Value = src.VatBase.HasValue ? (object)src.VatBase.Value : null;
            if (src != null && _grid.Columns.Contains("vbox")) row.Cells["vbox"].Value = src.VatBox.HasValue ? (object)src.VatBox.Value : null;
        }

        /// <summary>
        /// The unit combo holds display names, not ids; its value is the line's unit, or the item's
        /// base unit when the line has none.
        /// </summary>
        private void SetUnits(DataGridViewRow row, Item it, int? unitId)
        {
            var cell = (DataGridViewComboBoxCell)row.Cells["unit"];
            cell.Items.Clear();
            if (it == null) { cell.Value = null; return; }
            foreach (var u in it.Units) cell.Items.Add(UnitName(u.UnitId));
            cell.Value = UnitName(unitId ?? it.BaseUnitId);
        }

        private string UnitName(int unitId)
        {
            var u = _units.FirstOrDefault(x => x.Id == unitId);
            // An id missing from _units shows as "?".
            return u == null ? "?" : u.Name(L.Arabic);
        }

        /// <summary>
        /// The unit is matched back by display name, so with two units of the same name the first
        /// one wins. If nothing matches it falls back to the base unit, and a row with no item
        /// gives null.
        /// </summary>
        private ItemUnit RowUnit(DataGridViewRow row)
        {
            var ir = row.Tag as ItemRow; if (ir == null || ir.Item == null) return null;
            string name = Convert.ToString(row.Cells["unit"].Value);
            var u = ir.Item.Units.FirstOrDefault(x => UnitName(x.UnitId) == name);
            if (u == null) u = ir.Item.Units.FirstOrDefault(x => x.IsBase);
            return u;
        }

        private static decimal D(object v)
        {
            // Null, DBNull and blank text count as 0; anything else goes through Ui.ParseDec.
            return (v == null || v == DBNull.Value || Convert.ToString(v).Trim() == "") ? 0m : Ui.ParseDec(Convert.ToString(v));
        }

        // ================================================================ build
        private Document BuildDoc()
        {
            // The parameterless overload calls BuildDoc with false.
            return BuildDoc(false);
        }
    }
}
