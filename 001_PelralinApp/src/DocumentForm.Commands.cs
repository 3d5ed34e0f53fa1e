using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Infrastructure;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        private void OnKey(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F9)
            { e.Handled = true; if (_bSave.Enabled) Ui.Busy(_bSave, SaveDraft); }
            else if (e.KeyCode == Keys.F7 && !e.Control && !e.Alt && CanHold)
            { e.Handled = true; e.SuppressKeyPress = true; if (e.Shift) Ui.Run(HeldList); else Ui.Run(Hold); }
            else if (e.KeyCode == Keys.F10 && _bPost != null)
            { e.Handled = true; e.SuppressKeyPress = true; if (_bPost.Enabled) Ui.Busy(_bPost, Post); }
            else if (e.Control && e.KeyCode == Keys.P) { e.Handled = true; PrintDoc(false, false); }
            else if (e.Control && e.KeyCode == Keys.N) { e.Handled = true; NewDoc(); }
            else if (e.KeyCode == Keys.PageUp && !_grid.IsCurrentCellInEditMode) { e.Handled = true; Browse(-1); }
            else if (e.KeyCode == Keys.PageDown && !_grid.IsCurrentCellInEditMode) { e.Handled = true; Browse(1); }
            else if (e.KeyCode == Keys.F11 && _bSavePrint != null)
            { e.Handled = true; e.SuppressKeyPress = true; if (_bSavePrint.Enabled) Ui.Busy(_bSavePrint, SaveAndPrint); }
            else if (e.KeyCode == Keys.Escape
                     && !_grid.IsCurrentCellInEditMode
                     && !_suggest.IsOpen && !_party.PopupOpen) { e.Handled = true; Close(); }   // Escape = imitate “Close” button
        }

        /// <summary>Asks before going on when the customs declaration number already appears on another document.</summary>
        private bool SameDeclarationOk(Document d)
        {
            string who = Svc.SameDeclaration(d);
            return who == null || Ui.Confirm(L.T("msg.sameDeclaration", d.CustomsDeclNo, who));
        }

        /// <summary>True when there is no note deadline warning, or the clerk confirms going on despite it.</summary>
        private bool NoteDeadlineOk(Document d)
        {
            string warn = NoteDeadline.Warning(S.Db, d, DateTime.Today);
            return warn == null || Ui.Confirm(warn);
        }

        private void SaveDraft()
        {
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            Document d = BuildDoc(true);
            int id = Svc.SaveDraft(d);
            _dirty = false;
            Show(Svc.Get(id));
            AfterSave();
        }
        private void Post()
        {
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            if (!_doc.IsDraft) throw new BusinessException(L.T("err.alreadyPosted"));
            Document d = BuildDoc(true);
            DocumentService.Calculate(d);
            bool ok = false;
            int id = 0;
            try
            {
                if (!EvidenceOk(ref d)) return;
                if (!Ui.Confirm(L.T("msg.confirmPost", _dt.Name(L.Arabic), Money.F(d.Total)))) return;
                if (!NoteDeadlineOk(d)) return;
                if (!SameDeclarationOk(d)) return; // or one whose customs declaration number is already on another invoice
                if (!AskTender(d)) return;
                id = SaveAndPostAsked(d);
                ok = true;
            }
            finally
            {
                if (!ok) UndoNonRecChoice();
                else _nonRecByChoice = false;
            }
            _dirty = false;
            ClearNow(id);
            Show(Svc.Get(id));
            OfferVatToCard(d);
        }

        /// <summary>Sends the document's pending standard e-invoice submission right away. The document is
        ///     already saved by then, so a failure here is only logged.</summary>
        private void ClearNow(int id)
        {
            try
            {
                Db db = AppState.Session.Db;
                if (!db.TableExists("ZatcaDocs") || db.ScalarInt(
                        "SELECT COUNT(*) FROM ZatcaDocs WHERE DocumentId=? AND Kind=? AND Status=?", id, "standard", "PENDING") == 0) return;
                Cursor = Cursors.WaitCursor;
                try { Pelralin.Core.Zatca.ZatcaOutbox.SendDue(db, (Pelralin.Core.Zatca.IZatcaTransport)null, DateTime.Now, 20, true); }
                finally { Cursor = Cursors.Default; }
            }
            catch (Exception e) { Ui.LogError(e); }
        }

        /// <summary>Saves the document (if there is anything to save) and then prints it.</summary>
        private void SaveAndPrint()
        {
            if ((DateTime.Now - _lastCommand).TotalMilliseconds < 700) return;   // belt & braces against a queued second Enter
            try
            {
                S.Demand(Perm.DocPrint(_dt.Code));      // the form can already be open when the right is switched off
                if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
                int id = _doc.Id;
                bool justSaved = _doc.IsDraft && (id == 0 || _dirty || _dt.Posts);
                if (justSaved)
                {
                    Document d = BuildDoc(true);
                    if (_dt.Posts && !NoteDeadlineOk(d)) return;   // nothing saved, nothing printed
                    if (_dt.Posts && !SameDeclarationOk(d)) return;
                    bool saved = false;
                    try
                    {
                        if (_dt.Posts)
                        {
                            DocumentService.Calculate(d);
                            if (!EvidenceOk(ref d)) return;
                        }
                        if (_dt.Posts)
                        {
                            DocumentService.Calculate(d);          // the evidence step may have restated the lines
                            if (!AskTender(d)) return;
                        }
                        id = _dt.Posts ? SaveAndPostAsked(d) : Svc.SaveDraft(d);
                        saved = true;
                    }
                    finally
                    {
                        if (!saved) UndoNonRecChoice(); else _nonRecByChoice = false;   // see Post()
                    }
                    _dirty = false;
                    if (_dt.Posts) ClearNow(id);    // the paper is about to come out: clear it now, then print the cleared document
                    Show(Svc.Get(id));
                    if (_dt.Posts) OfferVatToCard(d);
                }
                PrintSaved(id, justSaved);
            }
            finally
            {
                _lastCommand = DateTime.Now;
            }
        }

        /// <summary>Prints a saved document. A failure here — wrong printer, offline network printer — must not
        ///     look like a failed save: the document is already safe.
        ///     Offers to print again right away, because the usual cause (printer back online) passes quickly.</summary>
        private void PrintSaved(int id, bool justSaved)
        {
            while (true)
            {
                try
                {
                    System.Drawing.Printing.PrintDocument pd = DocPrint.Create(Svc.Get(id), false);
                    if (Ui.TestMode && Printing.TestSink != null) Printing.TestSink(pd); else Printing.PrintDirect(pd, this, false);
                    return;
                }
                catch (Exception ex)
                {
                    if (!(ex is BusinessException)) Ui.LogError(ex);
                    string msg = (justSaved
                        ? L.T("msg.savedPrintFailed", _dt.Name(L.Arabic), DocumentService.NoText(_doc.DocNo))
                        : L.T("msg.printFailed"))
                        + Environment.NewLine + ex.Message + Environment.NewLine + L.T("msg.retryPrint");
                    if (!Ui.Confirm(msg)) return;
                }
            }
        }

        private void NewDoc()
        {
            if (_dirty && _doc.IsDraft && !Ui.Confirm(L.T("msg.discardChanges"))) return;
            Show(_doc.IsAdvance && _dt.Code == "SI" ? Svc.NewAdvanceDraft() : Svc.NewDraft(_dt.Code));
            _grid.Focus();
        }

        private void Browse(int dir)
        {
            if (!S.Can(Perm.DocView(_dt.Code)))
            { Ui.Error(L.T("err.permission", Perm.Describe(Perm.DocView(_dt.Code)))); return; }
            if (!Perm.CanSeeAmounts(S, _dt.Code))
            { Ui.Error(L.T("err.permission", Perm.Describe(Perm.PriceRightFor(_dt.Code)))); return; }
            if (_dirty && _doc.IsDraft && !Ui.Confirm(L.T("msg.discardChanges"))) return;
            int cur = _doc.Id == 0 ? (dir < 0 ? int.MaxValue : 0) : (_doc.DocNo > 0 ? _doc.DocNo : (dir < 0 ? int.MaxValue : 0));
            int nextNo = dir < 0
                ? S.Db.ScalarInt("SELECT MAX(DocNo) FROM Documents WHERE DocType=? AND DocNo<?", _dt.Code, cur)
                : S.Db.ScalarInt("SELECT MIN(DocNo) FROM Documents WHERE DocType=? AND DocNo>?", _dt.Code, cur);
            if (nextNo > 0) Show(Svc.GetByNo(_dt.Code, nextNo));
        }

        private void CancelDoc()
        {
            if (_doc.Id == 0) return;
            // A reconciled document is already closed on the statement; cancelling it afterwards is confirmed first.
            if (BankReconService.IsReconciled(S.Db, _doc.Id)
                && !Ui.Confirm(L.T("msg.cancelReconciled"))) return;
            // So is work already counted on a payroll: cancelling commission or service after the pay run means changing a settled month.
            int paid = CommissionService.RunOfDocument(S.Db, _doc.Id);
            if (paid > 0 && !Ui.Confirm(L.T("msg.cancelCounted", paid))) return;
            DateTime date; string reason;
            if (!CancelDialog.Ask(this, _doc.DocDate, out date, out reason)) return;
            // A posted sales invoice that has a tax invoice is cancelled through a credit note.
            if (_doc.DocType == "SI" && _doc.Status == "P"
                && TaxInvoiceService.Get(AppState.Session.Db, _doc.Id) != null)
            {
                if (!Ui.Confirm(L.T("msg.cancelByCreditNote", date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)))) return;
                MainForm main = MdiParent as MainForm;
                Ui.Run(delegate
                {
                    int n = Svc.CancelByCreditNote(_doc.Id, date, reason);
                    Show(Svc.Get(_doc.Id));
                    if (main != null)           // and the note is on the screen, to print; opened from here
                    { var f = new DocumentForm("SR", n, 0) { MdiParent = main, WindowState = FormWindowState.Maximized }; f.Show(); }
                    return;
                });
                return;
            }
            Ui.Run(delegate
            {
                Svc.Cancel(_doc.Id, date, reason);
                Show(Svc.Get(_doc.Id));
                return;
            });
        }

        /// <summary>Picks a customer or supplier (with its balance shown) and adds a line on its account.</summary>
        public void AddPartyLine()
        {
            if (!_doc.IsDraft) return;
            Dictionary<int, decimal> bal = S.Db.Query(
                "SELECT j.AccountId, SUM(j.Debit-j.Credit) AS B FROM JournalEntries j INNER JOIN Parties p ON p.AccountId=j.AccountId GROUP BY j.AccountId",
                r => new { A = Db.I(r, "AccountId"), B = Db.D(r, "B") }).ToDictionary(x => x.A, x => x.B);
            PartyService ps = new PartyService(S);
            string kind = _dt.Code == "RV" ? "C" : "S";
            string opp = kind == "C" ? "S" : "C";
            var parties = ps.List(kind).Concat(ps.List(opp)).Where(p => p.IsActive).ToList();
            int id = LookupDialog.Pick(this, L.T("frm.pickParty"), new[] { "col.code", "col.name", "col.partyKind", "col.mobile", "col.balance" },
                new[] { ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Text, ColKind.Money },
                parties.Select(p => new object[] { p.Id, p.Code, p.Name(L.Arabic), L.T(p.Kind == "C" ? "lbl.customer" : "lbl.supplier"), p.Mobile,
                    bal.ContainsKey(p.AccountId) ? bal[p.AccountId] : 0m }).ToList(), "");
            if (id <= 0) return;
            Party party = ps.Get(id);
            AddAccountRow(party.AccountId, party.Id, 0m, 0m, "", null, -1);
            Recalc();
            Dirty();
            DataGridViewRow last = _grid.Rows.Cast<DataGridViewRow>().LastOrDefault(r => !r.IsNewRow);    // the new party line takes the keyboard, on its amount column
            if (last != null)
                BeginInvoke(new Action(() =>
                {
                    if (!IsDisposed && last.Index >= 0)
                        _grid.CurrentCell = last.Cells[_dt.Code == "RV" ? "credit" : "debit"];
                }));
        }

        /// <summary>Lets the clerk pick a saved template of this document type and loads it into this NEW draft.
        ///     Replacing lines already typed asks first.</summary>
        public void FromTemplate()
        {
            if (!_doc.IsDraft) return;
            if (_doc.Id != 0) { Ui.Info(L.T("msg.tplNewOnly")); return; }
            var ts = new DocTemplateService(S);
            List<DocTemplate> list = ts.List(_dt.Code);
            if (list.Count == 0)
            {
                Ui.Info(L.T("msg.tplNone"));
                return;
            }
            int tid = LookupDialog.Pick(this, L.T("frm.pickTemplate"), new[] { "col.name", "col.notes" },
                new[] { ColKind.Text, ColKind.Text },
                list.Select(t => new object[] { t.Id, t.Name, t.Notes }).ToList(), "");
            if (tid <= 0) return;
            if (_grid.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && r.Tag != null)
                && !Ui.Confirm(L.T("msg.tplReplaceLines")))
                return;
            ApplyTemplate(tid);
        }

        /// <summary>Stamps template <paramref name="templateId"/>'s lines onto this NEW draft. The screen's date,
        ///     party and reference are kept; its cash box only when the template names none, its notes only when
        ///     the template has none. Returns untouched when the form is not a new draft or the template is of
        ///     another document type.</summary>
        public void ApplyTemplate(int templateId)
        {
            if (!_doc.IsDraft || _doc.Id != 0) return;
            List<string> skipped;
            Document t = new DocTemplateService(S).NewDraft(templateId, out skipped);
            if (t.DocType != _dt.Code) return;
            Document cur = BuildDoc();                          // the screen's own date / party / box / notes
            t.DocDate = cur.DocDate;
            t.PartyId = cur.PartyId;
            t.Reference = cur.Reference;
            if (!new DocTemplateService(S).Get(templateId).CashBankId.HasValue && cur.CashBankId.HasValue)
                t.CashBankId = cur.CashBankId;
            if (string.IsNullOrEmpty(t.Notes)) t.Notes = cur.Notes;
            Show(t);
            _dirty = true;
            if (skipped.Count > 0)
                Ui.Info(L.T("msg.tplSkipped") + Environment.NewLine + string.Join(Environment.NewLine, skipped));
        }

        /// <summary>Saves this document's current lines as a named template — the same name again replaces the
        ///     template of this document type (asked). Amounts are kept only after asking. The document itself
        ///     stays as it is.</summary>
        public void SaveAsTemplate()
        {
            Document d = BuildDoc();
            if (d.Lines.Count == 0) throw new BusinessException(L.T("err.tplNoLines"));
            string name = InputBox.Ask(this, "btn.saveAsTemplate", L.T("lbl.tplName"), "", false);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            var ts = new DocTemplateService(S);
            DocTemplate existing = ts.FindByName(_dt.Code, name);
            if (existing != null && !Ui.Confirm(L.T("msg.tplReplace", name))) return;
            bool anyAmounts = d.Lines.Any(l => l.Debit != 0m || l.Credit != 0m);
            bool keep = anyAmounts && Ui.Confirm(L.T("msg.tplKeepAmounts"));
            ts.SaveFrom(d, name, d.Notes, keep, existing == null ? 0 : existing.Id);
            Ui.Info(L.T("msg.tplSaved", name));
        }

        /// <summary>Copies this saved document into a new draft.</summary>
        private void CopyAsNew()
        {
            if (_doc.Id == 0) return;
            if (_dirty && _doc.IsDraft && !Ui.Confirm(L.T("msg.discardChanges"))) return;
            Ui.Run(delegate
            {
                Document d = Svc.CopyToNewDraft(_doc.Id, null);
                Show(d);
                _dirty = true;
                return;
            });
        }
        private void DeleteDraft()
        {
            if (_doc.Id == 0 || !_doc.IsDraft) return;
            if (!Ui.Confirm(L.T("msg.confirmDelete", _dt.Name(L.Arabic) + " #" + DocumentService.NoText(_doc.DocNo)))) return;
            Ui.Run(delegate
            {
                bool wasAdvance = _doc.IsAdvance && _dt.Code == "SI";
                Svc.DeleteDraft(_doc.Id);
                _dirty = false;
                Show(wasAdvance ? Svc.NewAdvanceDraft() : Svc.NewDraft(_dt.Code));
                return;
            });
        }

        /// <summary>Sends this saved document to the label printing window.</summary>
        private void InvoiceLabels()
        {
            if (_doc.Id == 0 || _dirty) { Ui.Error(L.T("msg.saveBeforePrint")); return; }
            MainForm main = MdiParent as MainForm;
            LabelPrintForm f = main != null
                ? (LabelPrintForm)main.Open("labels", delegate { return new LabelPrintForm(); })
                : new LabelPrintForm();
            if (main == null) f.Show();
            f.AddDocument(_doc.Id);
        }

        /// <summary>Starts this document from a posted invoice picked from a list.</summary>
        private void FromInvoice() { FromInvoice(false); }
        /// <summary>valueOnly: a credit note for value only, without returning goods.</summary>
        private void FromInvoice(bool valueOnly)
        {
            string want = _dt.Code == "SR" || _dt.Code == "SD" ? "SI" : "PI";
            if (Perm.PriceRightFor(want) != null) S.Demand(Perm.PriceRightFor(want));
            List<DocListRow> rows = Svc.List(new DocFilter { DocType = want, Status = "P", PartyId = _party.SelectedId });
            int id = LookupDialog.Pick(this, L.T("frm.pickInvoice"), new[] { "col.no", "col.date", "col.party", "col.payMode", "col.total" },
                new[] { ColKind.Int, ColKind.Date, ColKind.Text, ColKind.Text, ColKind.Money },
                rows.Select(x => new object[] { x.Id, x.DocNo > 0 ? (object)x.DocNo : DocumentService.NoText(x.DocNo), x.DocDate,
                    x.PartyName, x.PayMode == "" ? "" : L.T("pay." + x.PayMode), x.Total }).ToList(), null);
            if (id <= 0) return;
            if (_dt.Code == "SD")      // a debit note is built from the invoice in this window
            {
                Ui.Run(delegate
                {
                    Show(Svc.NewDebitNoteFrom(id));
                    _dirty = true;
                    return;
                });
                return;
            }
            Ui.Run(delegate
            {
                Document d = valueOnly ? Svc.NewValueCreditFrom(id) : Svc.NewReturnFrom(id);
                if (d.Lines.Count == 0) throw new BusinessException(L.T("msg.nothingToReturn"));
                Show(d);
                _dirty = true;
                return;
            });
        }

        /// <summary>Opens a return draft of this posted invoice in a new window.</summary>
        private void MakeReturn()
        {
            if (_doc.Status != "P") return;
            MainForm main = MdiParent as MainForm;
            if (main == null) return;
            Ui.Run(delegate
            {
                Document d = Svc.NewReturnFrom(_doc.Id);
                if (d.Lines.Count == 0) throw new BusinessException(L.T("msg.nothingToReturn"));
                var f = new DocumentForm(d.DocType, 0, 0) { MdiParent = main, WindowState = FormWindowState.Maximized };
                f.Show();
                f.Show(d);
                f._dirty = true;
                return;
            });
        }

        /// <summary>Converts this order into a new draft invoice, opened in its own window.</summary>
        private void ConvertOrder()
        {
            if (_doc.Id == 0) return;
            MainForm main = MdiParent as MainForm;
            if (main == null) return;
            Ui.Run(delegate
            {
                Document d = Svc.ConvertOrder(_doc.Id);
                var f = new DocumentForm(d.DocType, 0, 0) { MdiParent = main, WindowState = FormWindowState.Maximized };
                f.Show();
                f.Show(d);
                f._dirty = true;
                return;
            });
        }
        /// <summary>Opens the allocation dialog for this posted document.</summary>
        private void Allocate()
        {
            if (_doc.Status != "P") return;
            using (var dlg = new AllocationDialog(_doc.Id))
                dlg.ShowDialog(this);
        }

        /// <summary>Print button menu: A4 / receipt / label preview.</summary>
        private void PrintMenu(Control anchor)
        {
            BuildPrintMenu().Show(anchor, new Point(0, anchor.Height));
        }
    }
}
