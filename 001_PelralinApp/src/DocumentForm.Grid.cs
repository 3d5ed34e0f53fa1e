/*
 * Builds the document's line grid and runs its editing: columns are chosen by the document type,
 * and typing in an item code or name cell drives a delayed type-ahead search. The flow goes like
 * this: OnEditingControlShowing hooks the edit box, and each keystroke in OnEditTextChanged bumps
 * _searchGen and restarts _searchTimer. When the timer ticks, RunSearch shows the matches under
 * the cell. Enter, Tab or a click then hands the chosen match to PickSuggestion, which fills a
 * real row. BuildGrid must run before any of this, because it attaches every handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class DocumentForm
    {
        /// <summary>
        /// Adds columns and handlers with Add and +=, so calling it a second time would duplicate
        /// both.
        /// </summary>
        void BuildGrid()
        {
            Ui.StyleGrid(_grid);
            _grid.AllowUserToAddRows = true;
            _grid.AllowUserToDeleteRows = true;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;  // Sheets-style cell cursor
            _grid.MultiSelect = false;
            _grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(198, 222, 245);
            _grid.DefaultCellStyle.SelectionForeColor = Color.Black;

            // Item documents get product, quantity and price columns; every other document gets
            // account lines.
            if (_dt.Lines == LineKind.Items)
            {
                _grid.Columns.Add(Ui.Col("code", "col.code", 0.9f, ColKind.Text, false));
                _grid.Columns.Add(Ui.Col("item", "col.item", 2.6f, ColKind.Text, false));
                _grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "unit", HeaderText = L.T("col.unit"),
                    FillWeight = 80, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton });
                // Stock-count documents show system quantity, counted quantity and difference
                // instead of a single quantity column.
                if (_dt.Stock == StockEffect.Count)
                {
                    _grid.Columns.Add(Ui.Col("sys", "lbl.systemQty", 0.9f, ColKind.Qty, true));
                    _grid.Columns.Add(Ui.Col("counted", "col.counted", 0.9f, ColKind.Qty, false));
                    _grid.Columns.Add(Ui.Col("diff", "lbl.difference", 0.9f, ColKind.Qty, true));
                }
                else
                    _grid.Columns.Add(Ui.Col("qty", "col.qty", 0.8f, ColKind.Qty, false));
                if (HasPrices)
                {
                    // With PriceEntryGrid, an ex-VAT unit price column is added and the total
                    // column switches to the VAT-inclusive header key.
                    if (PriceEntryGrid)
                        _grid.Columns.Add(Ui.Col("unitEx", "col.unitPriceEx", 1.0f, ColKind.Money, false));
                    _grid.Columns.Add(Ui.Col("price", "col.price", 1.0f, ColKind.Money, false));
                    if (_dt.HasVat)
                    {
                        _grid.Columns.Add(Ui.Col("disc", "col.discount", 0.8f, ColKind.Money, false));
                        _grid.Columns.Add(Ui.Col("rate", "col.vatRate", 0.5f, ColKind.Qty, false));
                        _grid.Columns.Add(Ui.Col("net", "col.net", 1.0f, ColKind.Money, true));
                        _grid.Columns.Add(Ui.Col("vat", "col.vat", 0.9f, ColKind.Money, true));
                    }
                    _grid.Columns.Add(PriceEntryGrid
                        ? Ui.Col("total", "col.lineTotalInc", 1.1f, ColKind.Money, false)
                        : Ui.Col("total", "col.lineTotal", 1.1f, ColKind.Money, true));
                }
                // Expiry tracking needs document code PI, OS or AI and at least one item with
                // TrackExpiry set; the count query runs each time the grid is built.
                _useExpiry = (_dt.Code == "PI" || _dt.Code == "OS" || _dt.Code == "AI")
                             && S.Db.ScalarInt("SELECT COUNT(*) FROM Items WHERE TrackExpiry=?", true) > 0;
                // Any columns added here come before the batch and expiry columns.
                AddQuoteColumns();   // asset/batch columns (conditional)
                if (_useExpiry)
                {
                    _grid.Columns.Add(Ui.Col("batch", "lbl.batchNo", 0.9f, ColKind.Text, false));
                    _grid.Columns.Add(Ui.Col("expiry", "lbl.expiryDate", 0.9f, ColKind.Text, false));
                }
            }
            else
            {
                _grid.Columns.Add(Ui.Col("acode", "col.accountCode", 1.0f, ColKind.Text, false));
                _grid.Columns.Add(Ui.Col("aname", "col.account", 2.5f, ColKind.Text, true));
                _grid.Columns.Add(Ui.Col("desc", "col.description", 3.0f, ColKind.Text, false));
                // RV keeps only the credit column, PV keeps only the debit column, and both label
                // it as amount; all other codes get both columns.
                if (_dt.Code != "RV")
                    _grid.Columns.Add(Ui.Col("debit", _dt.Code == "PV" ? "col.amount" : "col.debit", 1.0f, ColKind.Money, false));
                if (_dt.Code != "PV")
                    _grid.Columns.Add(Ui.Col("credit", _dt.Code == "RV" ? "col.amount" : "col.credit", 1.0f, ColKind.Money, false));
                if (_useCc) _grid.Columns.Add(OptColumn("cc", "col.costCenter", 1.6f, CcLineItems()));
                if (_usePj) _grid.Columns.Add(OptColumn("pj", "col.project", 1.4f,
                    new ProjectService(S).List(false).Select(p =>
                        new Ui.Opt(p.Id, p.Code + " - " + p.Name(L.Arabic) + (p.IsActive ? "" : " (" + L.T("status.stopped") + ")")))));
                if (_dt.Code == "JV")
                {
                    _grid.Columns.Add(Ui.Col("vbase", "col.vatBase", 1.0f, ColKind.Money, false));
                    // Each VAT box option uses the box number as both its value and its display
                    // text.
                    _grid.Columns.Add(OptColumn("vbox", "col.vatBox", 0.7f, new[] { 1, 3, 4, 5, 7, 10, 11 }.Select(n => new Ui.Opt(n, n.ToString()))));
                }
            }
            _grid.CellEndEdit += OnCellEndEdit;
            // Header cells (row -1) and changes made while _loading are ignored, so filling rows
            // does not re-run unit logic.
            _grid.CellValueChanged += (s, e) => { if (!_loading && e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "unit") OnUnitChanged(e.RowIndex); };
            // Commits a combo-box choice as soon as it is made, so CellValueChanged, and through
            // it OnUnitChanged, fires without leaving the cell.
            _grid.CurrentCellDirtyStateChanged += (s, e) => { if (_grid.CurrentCell is DataGridViewComboBoxCell && _grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grid.UserDeletedRow += (s, e) => { Recalc(); Dirty(); };
            // User row deletion is cancelled unless the document is a draft, so UserDeletedRow
            // only recalculates after an allowed delete.
            _grid.UserDeletingRow += (s, e) => { if (!_doc.IsDraft) e.Cancel = true; };
            _grid.DataError += (s, e) => e.ThrowException = false;
            // F2 opens the lookup and Ctrl+Delete goes through RemoveLine with its draft check and
            // confirmation.
            _grid.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F2 && _grid.CurrentCell != null)
                {
                    e.Handled = true;
                    LookupCurrent();
                    return;
                }
                if (e.KeyCode == Keys.Delete && e.Control)
                {
                    e.Handled = true;
                    RemoveLine();
                }
            };
            _grid.CellClick += (s, e) =>
            {
                if (e.RowIndex < 0 || _grid.ReadOnly || _loading) return;
                var col = _grid.Columns[e.ColumnIndex].Name;
                // Code, item and account-code cells start editing on a single click and keep their
                // text unselected.
                if ((col == "code" || col == "item" || col == "acode") && !_grid.IsCurrentCellInEditMode)
                    _grid.BeginEdit(false);
                // Price-entry cells on saved rows start editing with all their content selected,
                // so typing replaces the value.
                if ((col == "unitEx" || col == "total") && PriceEntryGrid
                    && !_grid.Rows[e.RowIndex].IsNewRow && !_grid.IsCurrentCellInEditMode)
                    _grid.BeginEdit(true);
            };
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0 && !_grid.ReadOnly && _grid.Columns[e.ColumnIndex].Name == "aname") Lookup(e.RowIndex, null); };
            _grid.EditingControlShowing += OnEditingControlShowing;
            // Records the cell text before editing begins, for use by the handlers that run when
            // the edit ends.
            _grid.CellBeginEdit += (s, e) => _editStartText = Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            _grid.EditKeyHandler = OnEditKey;
            // The suggestion list is placed at fixed screen coordinates, so scrolling would leave
            // it detached from its cell.
            _grid.Scroll += (s, e) => _suggest.CloseList();
            // Leaving the grid closes the list, unless focus moved into the list itself.
            _grid.Leave += (s, e) => { if (!_suggest.ContainsFocus) _suggest.CloseList(); };
            // The timer fires once per pause in typing: it stops itself before searching.
            _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); RunSearch(); };
            _suggest.Picked += m => PickSuggestion(m, false);
            BuildLineMenu();
            FormClosed += (s, e) => { _suggest.Close(); _searchTimer.Dispose(); _tips.Dispose(); };
            Deactivate += (s, e) => _suggest.CloseList();
        }

        /// <summary>
        /// The col &gt;= 0 guard keeps Columns from being indexed with -1; only item documents
        /// qualify.
        /// </summary>
        bool IsItemTextCol(int col) => col >= 0 && _dt.Lines == LineKind.Items && (_grid.Columns[col].Name == "code" || _grid.Columns[col].Name == "item");
        void OnEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            var tb = e.Control as TextBox;
            // The grid can reuse its editing control, so the earlier hook is detached first to
            // avoid stacking TextChanged handlers.
            if (_editBox != null) { _editBox.TextChanged -= OnEditTextChanged; _editBox = null; }
            if (tb == null) return;
            var clean = ItemService.StripMarks(tb.Text);
            // After StripMarks cleans the text, the caret is moved to the end so typing continues
            // after the existing text.
            if (clean != tb.Text) { tb.Text = clean; tb.SelectionStart = tb.Text.Length; }
            if (_grid.CurrentCell != null && IsItemTextCol(_grid.CurrentCell.ColumnIndex))
            {
                _editBox = tb;
                tb.TextChanged += OnEditTextChanged;
            }
        }

        /// <summary>
        /// Bumping the generation invalidates any search in flight, and restarting the timer delays
        /// the search until typing pauses. Queries shorter than 2 characters close the list.
        /// </summary>
        void OnEditTextChanged(object sender, EventArgs e)
        {
            _searchGen++;
            _searchTimer.Stop();
            var q = ItemService.StripMarks(_editBox == null ? "" : _editBox.Text).Trim();
            if (q.Length < 2) _suggest.CloseList();
            else _searchTimer.Start();
        }

        void RunSearch()
        {
            // The timer can fire after editing ended or moved, so the editor state is checked
            // again.
            if (_editBox == null || _grid.CurrentCell == null || !_grid.IsCurrentCellInEditMode) return;
            var gen = _searchGen; var q = ItemService.StripMarks(_editBox.Text).Trim();
            if (q.Length < 2) { _suggest.CloseList(); return; }
            var matches = new ItemService(S).Search(q, 50, _dt.Lines == LineKind.Items ? Ui.IntVal(_wh) : null);
            // The generation is captured before the query runs. If it changed meanwhile, or the
            // edit box was released, the results are stale and dropped.
            if (gen != _searchGen || _editBox == null) return;
            _searchRow = _grid.CurrentCell.RowIndex;
            var rect = _grid.GetCellDisplayRectangle(_grid.CurrentCell.ColumnIndex, _searchRow, false);
            var screen = _grid.RectangleToScreen(rect);
            _suggest.Font = Ui.BaseFont;
            // The final flag is true only for users with reports.view on documents that affect
            // stock.
            _suggest.ShowItems(TopLevelControl as Form ?? this, screen, matches, SuggestPrice,
                S.Can("reports.view") && _dt.Stock != StockEffect.None);
        }

        /// <summary>
        /// Sales documents always show the default price. PI, PR and PO need view.purchasePrice;
        /// other documents need view.cost.
        /// </summary>
        bool CanSeeDefaultPrice => IsSalesSide ? true
            : S.Can(_dt.Code == "PI" || _dt.Code == "PR" || _dt.Code == "PO" ? "view.purchasePrice" : "view.cost");
        decimal SuggestPrice(ItemMatch m)
        {
            if (!CanSeeDefaultPrice) return 0;
            // The base price is the sale price, purchase default or stock default, chosen by
            // document side and code.
            var baseP = IsSalesSide ? m.SalePrice : (_dt.Code == "PI" || _dt.Code == "PR" || _dt.Code == "PO" ? m.PurchaseDefault : m.StockDefault);
            if (!_dt.HasVat || !_inc.Checked) return baseP;
            // Example: with a base of 100, VatRate 15 and the VAT-inclusive box checked, 100 × 115
            // / 100 = 115 is passed to Money.R2.
            return Money.R2(baseP * (100m + m.VatRate) / 100m);
        }

        /// <summary>
        /// Returning true consumes the key. Arrows move the selection by 1 and PageUp/PageDown by
        /// 8, but only while the list is open.
        /// </summary>
        bool OnEditKey(Keys keyData)
        {
            var key = keyData & Keys.KeyCode;
            bool open = _suggest.IsOpen;
            if (open && (key == Keys.Down || key == Keys.Up)) { _suggest.MoveSelection(key == Keys.Down ? 1 : -1); return true; }
            if (open && (key == Keys.PageDown || key == Keys.PageUp)) { _suggest.MoveSelection(key == Keys.PageDown ? 8 : -8); return true; }
            if (open && key == Keys.Escape) { _suggest.CloseList(); return true; }
            if (key == Keys.Tab && (keyData & Keys.Control) != 0) return false;
            if (key == Keys.Enter || key == Keys.Tab)
            {
                if (_grid.CurrentCell == null || !IsItemTextCol(_grid.CurrentCell.ColumnIndex)) return false;
                // A pending search is run at once, so a fast Enter or Tab picks from the current
                // text, not stale results.
                if (_searchTimer.Enabled) { _searchTimer.Stop(); RunSearch(); }
                if (_suggest.IsOpen && _suggest.Selected != null) { PickSuggestion(_suggest.Selected, key == Keys.Tab); return true; }
                return false;
            }
            if (key == Keys.F2) { LookupCurrent(); return true; }
            return false;
        }

        void PickSuggestion(ItemMatch m, bool viaTab)
        {
            // _picking blocks re-entry, since CancelEdit and EndEdit can raise grid events that
            // lead back here.
            if (_picking || m == null || _grid.CurrentCell == null) return;
            _picking = true;
            try
            {
                var row = _grid.CurrentCell.RowIndex;
                _suggest.CloseList();
                _searchGen++;
                // Cancelling the edit discards the typed search text, so it is not committed into
                // the cell before the item is set.
                if (_grid.IsCurrentCellInEditMode) _grid.CancelEdit();
                _grid.EndEdit();
                var r = EnsureDataRow(row);
                var item = new ItemService(S).Get(m.Id);
                // The unit is taken from the item only when the match came with a barcode unit;
                // otherwise null is passed.
                var bu = item.Units.FirstOrDefault(u => m.BarcodeUnitId.HasValue && u.UnitId == m.BarcodeUnitId.Value);
                SetItem(r, item, bu);
            }
            finally { _picking = false; }
        }

        DataGridViewRow EnsureDataRow(int row)
        {
            // When the current row is the grid's placeholder new row, a real row is added, which
            // DataGridView inserts before the placeholder.
            if (row < _grid.Rows.Count && !_grid.Rows[row].IsNewRow) return _grid.Rows[row];
            int i = _grid.Rows.Add();
            return _grid.Rows[i];
        }

        void LookupCurrent()
        {
            if (_grid.CurrentCell == null) return;
            if (_grid.ReadOnly) { Ui.Info(L.T("msg.docReadOnly")); return; }
            // The typed text becomes the lookup's starting filter only while a hooked cell is
            // being edited.
            string preset = _grid.IsCurrentCellInEditMode && _editBox != null ? ItemService.StripMarks(_editBox.Text) : null;
            _suggest.CloseList();
            Lookup(_grid.CurrentCell.RowIndex, preset);
        }

        public void RemoveLine()
        {
            if (!_doc.IsDraft) { Ui.Info(L.T("msg.docReadOnly")); return; }
            if (_grid.CurrentCell == null) { Ui.Info(L.T("msg.selectLine")); return; }
            int row = _grid.CurrentCell.RowIndex;
            _suggest.CloseList();
            if (_grid.IsCurrentCellInEditMode) _grid.CancelEdit();
            // The row is rechecked after cancelling the edit, and the placeholder new row cannot
            // be removed.
            if (row < 0 || row >= _grid.Rows.Count || _grid.Rows[row].IsNewRow) { Ui.Info(L.T("msg.selectLine")); return; }
            var rw = _grid.Rows[row];
            string txt = _dt.Lines == LineKind.Items ? Convert.ToString(rw.Cells["item"].Value) : Convert.ToString(rw.Cells["aname"].Value);
            // A line with a blank item or account name is removed without asking.
            if (!string.IsNullOrEmpty(txt) && !Ui.Confirm(L.T("msg.confirmRemoveLine", txt))) return;
            _grid.Rows.RemoveAt(row);
            Recalc(); Dirty();
            // The cursor stays at the same index, or the new last row, in its first column.
            if (_grid.Rows.Count > 0) _grid.CurrentCell = _grid.Rows[Math.Min(row, _grid.Rows.Count - 1)].Cells[0];
        }

        /// <summary>
        /// Counts rows, leaving out the placeholder new row.
        /// </summary>
        public int LineCount { get { int c = 0; foreach (DataGridViewRow r in _grid.Rows) if (!r.IsNewRow) c++; return c; } }
    }
}
