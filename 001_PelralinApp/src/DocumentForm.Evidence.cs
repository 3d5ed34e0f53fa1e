/*
 * Builds and drives a block of supplier-evidence fields in the document header, used only for
 * document types "PI" and "PR", plus helpers for held drafts, header sizing and grid rows.
 * BuildEvidenceRow creates the captions and controls once, ShowEvidence copies a Document into
 * them, and FillEvidence copies them back into a Document being built. Before posting, EvidenceOk
 * runs Svc's evidence check, can switch a "PI" to non-recoverable when the user agrees, and asks
 * about a duplicate supplier invoice. SaveAndPostAsked and CompleteEvidence repeat that duplicate
 * question when Svc raises it. The shared _loading flag separates programmatic fills from user
 * edits, so Dirty and Recalc run only on real edits.
 */
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        // A draft that holds money waiting.
        static readonly string[] HoldTypes = { "SI", "SR", "SD", "PI", "PR" };

        /// <summary>Picks an unposted invoice of the type to continue; 0 when there is none.</summary>
        internal static int PickHeld(IWin32Window owner, Session s, string docType)
        {
            // HeldDrafts supplies the unposted drafts of this type; with none, a message is shown
            // and 0 is returned, which callers read as nothing picked.
            var held = new DocumentService(s).HeldDrafts(docType);
            if (held.Count == 0) { Ui.Info(L.T("msg.noHeld")); return 0; }
            // The first value of each row is the draft id, placed ahead of the four listed
            // columns; hidden amounts show a dash, a MinValue time shows blank, and the invariant
            // culture keeps the time format fixed.
            return LookupDialog.Pick(owner,
                L.T("frm.heldInvoices") + " — " + DocType.Get(docType).Name(L.Arabic),
                new[] { "col.party", "col.lines", "col.total", "col.time" },
                new[] { ColKind.Text, ColKind.Int, ColKind.Money, ColKind.Text },
                held.Select(h => new object[] { h.Id, string.IsNullOrEmpty(h.PartyName) ? L.T("lbl.walkIn") : h.PartyName, h.Lines,
                    h.AmountsHidden ? "—" : (object)h.Total, h.When == DateTime.MinValue ? "" : h.When.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) }).ToList(), "");
        }

        // The supplier evidence block: every control sits in the header grid under the last
        // field; the invoice and note fields vary by type.
        bool UseEvidence => _dt.Code == "PI" || _dt.Code == "PR";

        /// <summary>
        /// Returns early for types other than "PI" and "PR", so every evidence caption field stays
        /// null there; UpdateEvidenceMarks relies on that null check.
        /// </summary>
        void BuildEvidenceRow(TableLayoutPanel f)
        {
            if (!UseEvidence) return;
            Ui.Section(f, "ev.block");
            // The section Ui.Section just added is the grid's last control, so its text is
            // replaced to append the required note after a gap.
            f.Controls[f.Controls.Count - 1].Text = L.T("ev.block") + "      " + L.T("ev.required");

            // Caption above the control.
            Func<string, Control, Label> cap = (key, c) =>
            {
                // The caption is added before its control so it comes first in the grid's flow;
                // date pickers anchor only left and keep their width, other controls stretch.
                var lb = Ui.Lbl(key, false);
                f.Controls.Add(lb);
                c.Anchor = c is DateTimePicker ? AnchorStyles.Left : AnchorStyles.Left | AnchorStyles.Right;
                f.Controls.Add(c);
                return lb;
            };

            // The Name values give each control an identifier that does not depend on its caption
            // text.
            _supName.Name = "supplierName"; _supVat.Name = "supplierVatNo"; _supInvNo.Name = "supplierInvNo";
            _supInvVat.Name = "supplierInvVat"; _evNote.Name = "evidenceNote"; _evPayRef.Name = "evidencePayRef";
            _supNoteNo.Name = "supplierNoteNo"; _supInvDate.Name = "supplierInvDate"; _supSupplyDate.Name = "supplierSupplyDate";
            _supNoteDate.Name = "supplierNoteDate";
            // Numbers read left to right.
            _supVat.RightToLeft = _supInvNo.RightToLeft = _evPayRef.RightToLeft = _supNoteNo.RightToLeft = RightToLeft.No;
            // The schema's column lengths.
            _supName.MaxLength = 150; _supVat.MaxLength = 15; _supInvNo.MaxLength = 50;
            _evNote.MaxLength = 200; _evPayRef.MaxLength = 100; _supNoteNo.MaxLength = 50;
            _supInvVat.Text = "";
            // "unset" is its own state: an unchecked picker sends no date.
            foreach (var p in new[] { _supInvDate, _supSupplyDate, _supNoteDate })
            {
                // A checkbox on the picker lets it hold no date; FillEvidence stores null whenever
                // Checked is false.
                p.ShowCheckBox = true; p.Checked = false;
                // The _loading guard keeps values set by ShowEvidence from marking the form dirty.
                p.ValueChanged += (s, e) => { if (!_loading) { Dirty(); Recalc(); } };
            }
            // Kind "O" reveals the note and payment reference in ShowEvidenceKind, and kind "T"
            // makes the invoice number required in UpdateEvidenceMarks.
            Ui.Fill(_evKind, new[] { "T", "S", "O" }.Select(k => new Ui.Opt(k, L.T("ev.kind." + k))), true);

            _lSupName = cap("lbl.supName", _supName);
            _lSupVat = cap("lbl.supVat", _supVat);
            // "PI" gets the invoice fields and the "PR" branch gets the note number and date;
            // captions of the other type are never created and stay null.
            if (_dt.Code == "PI")
            {
                _lEvKind = cap("lbl.evKind", _evKind);
                _lSupInvNo = cap("lbl.supInvNo", _supInvNo);
                _lSupInvDate = cap("lbl.supInvDate", _supInvDate);
                _lSupSupplyDate = cap("lbl.supSupplyDate", _supSupplyDate);
                _lSupInvVat = cap("lbl.supInvVat", _supInvVat);
                _lEvNote = cap("lbl.evNote", _evNote);
                _lEvPayRef = cap("lbl.evPayRef", _evPayRef);
                _tips.SetToolTip(_evKind, L.T("ev.hint.kind"));
                _tips.SetToolTip(_supInvDate, L.T("ev.hint.date"));
                _tips.SetToolTip(_supInvVat, L.T("ev.hint.invVat"));
                // Only "PI" reacts to a kind change, toggling the note fields before marking dirty
                // and recalculating.
                _evKind.SelectedIndexChanged += (s, e) => { if (!_loading) { ShowEvidenceKind(); Dirty(); Recalc(); } };
            }
            else
            {
                _lSupNoteNo = cap("lbl.supNoteNo", _supNoteNo);
                _lSupNoteDate = cap("lbl.supNoteDate", _supNoteDate);
            }
            // Hide the controls that do not belong to this type.
            foreach (Control c in new Control[] { _evKind, _supInvNo, _supInvDate, _supSupplyDate, _supInvVat, _evNote, _evPayRef })
                if (_dt.Code != "PI") c.Visible = false;
            foreach (Control c in new Control[] { _supNoteNo, _supNoteDate })
                if (_dt.Code != "PR") c.Visible = false;

            // Text edits only mark the form dirty; unlike the date and kind handlers they do not
            // run Recalc.
            foreach (TextBox b in new[] { _supName, _supVat, _supInvNo, _supInvVat, _evNote, _evPayRef, _supNoteNo })
                b.TextChanged += (s, e) => { if (!_loading) Dirty(); };
            // Sets the starting visibility, so the note and payment reference stay hidden unless
            // kind "O" is selected.
            ShowEvidenceKind();
        }

        void ShowEvidenceKind()
        {
            // The note and payment-reference captions exist only for "PI", so this return also
            // avoids touching null labels.
            if (_dt.Code != "PI") return;
            bool other = Ui.StrVal(_evKind) == "O";
            _lEvNote.Visible = _evNote.Visible = other;
            _lEvPayRef.Visible = _evPayRef.Visible = other;
        }

        // A selected supplier's saved card fills the vat number and locks its box; with no
        // supplier the name and vat boxes open so they can be typed.
        void ShowEvidenceParty()
        {
            if (!UseEvidence || _doc == null) return;
            // The earlier _loading value is restored in finally, so a call made while ShowEvidence
            // is already loading does not clear the flag early.
            bool was = _loading;
            _loading = true;  // programmatic fills are not user edits
            try
            {
                if (_party.SelectedId != null && _partyCard != null) // the saved card's vat locks the box
                {
                    // A read-only vat box holds a value from an earlier card, so drafts clear it
                    // before refilling; posted documents keep their stored text.
                    if (_supVat.ReadOnly && _doc.IsDraft) _supVat.Text = "";
                    if (_doc.IsDraft) _supName.Text = "";
                    // With a saved supplier the free-text name is hidden, and FillEvidence stores
                    // an empty name whenever PartyId is set.
                    _lSupName.Visible = _supName.Visible = false;
                    string v = DocumentService.LatinVatNo(_partyCard.VatNo);
                    if (v != "" && _doc.IsDraft) _supVat.Text = v;
                    // The box locks only when the card has a vat number; a card without one leaves
                    // it editable, and OfferVatToCard can later copy the typed value onto the
                    // card.
                    _supVat.ReadOnly = v != "";
                }
                else
                {
                    // Going back to no supplier clears a card-filled vat on drafts, then unlocks
                    // the box for typing.
                    if (_supVat.ReadOnly && _doc.IsDraft) _supVat.Text = "";
                    _lSupName.Visible = _supName.Visible = true;
                    _supVat.ReadOnly = false;
                }
            }
            finally { _loading = was; }
        }

        void ShowEvidence(Document d)
        {
            if (!UseEvidence) return;
            _supName.Text = d.SupplierName ?? ""; _supVat.Text = d.SupplierVatNo ?? "";
            Ui.Select(_evKind, string.IsNullOrEmpty(d.EvidenceKind) ? null : d.EvidenceKind);
            _supInvNo.Text = d.SupplierInvNo ?? "";
            // Zero is shown as empty, matching FillEvidence, which reads empty back as 0; for
            // example 15.5 shows as "15.50".
            _supInvVat.Text = d.SupplierInvVat == 0 ? "" : d.SupplierInvVat.ToString("0.00");
            _evNote.Text = d.EvidenceNote ?? ""; _evPayRef.Text = d.EvidencePayRef ?? "";
            _supNoteNo.Text = d.SupplierNoteNo ?? "";
            Action<DateTimePicker, DateTime?> stamp = (p, v) =>
            {
                // A picker always needs a value, so a missing date falls back to the document
                // date, or to today when that date is below the picker's MinDate; Checked then
                // records whether a date was stored.
                p.Value = v ?? (d.DocDate < p.MinDate ? DateTime.Today : d.DocDate);
                p.Checked = v.HasValue;
            };
            stamp(_supInvDate, d.SupplierInvDate); stamp(_supSupplyDate, d.SupplierSupplyDate);
            stamp(_supNoteDate, d.SupplierNoteDate);
            // Any non-draft document disables every evidence control.
            bool locked = !d.IsDraft;
            foreach (Control c in new Control[] { _supName, _supVat, _evKind, _supInvNo, _supInvDate,
                _supSupplyDate, _supInvVat, _evNote, _evPayRef, _supNoteNo, _supNoteDate }) c.Enabled = !locked;
            ShowEvidenceKind();
            ShowEvidenceParty();
            // _bEvidence exists only for "PI"; it shows for a document with Status "P" whose
            // evidence is incomplete, when S.Can("purchase.evidence.complete") is true.
            if (_bEvidence != null)
                _bEvidence.Visible = d.Status == "P" && !DocumentService.EvidenceComplete(d)
                    && S.Can("purchase.evidence.complete");
            // Marks are updated last, after ShowEvidenceParty has set the name caption's
            // visibility.
            UpdateEvidenceMarks(d);
        }

        void FillEvidence(Document d)
        {
            if (!UseEvidence) return;
            // The name is free text only with no saved supplier.
            d.SupplierName = d.PartyId != null ? "" : _supName.Text.Trim();
            d.SupplierVatNo = _supVat.Text.Trim();
            // The duplicate key and completion stamps have no controls, so they are carried over
            // from the loaded _doc to survive the rebuild.
            d.SupplierInvNoKey = _doc.SupplierInvNoKey;
            d.EvidenceCompletedAt = _doc.EvidenceCompletedAt;
            d.EvidenceCompletedBy = _doc.EvidenceCompletedBy;
            if (_dt.Code == "PI")
            {
                // Only the current type's fields are written; the other type's fields on d stay as
                // they were.
                d.EvidenceKind = Ui.StrVal(_evKind) ?? "";
                d.SupplierInvNo = _supInvNo.Text.Trim();
                d.SupplierInvDate = _supInvDate.Checked ? (DateTime?)_supInvDate.Value.Date : null;
                d.SupplierSupplyDate = _supSupplyDate.Checked ? (DateTime?)_supSupplyDate.Value.Date : null;
                d.SupplierInvVat = _supInvVat.Text.Trim() == "" ? 0 : Ui.ParseDec(_supInvVat.Text);
                bool other = d.EvidenceKind == "O";
                // The note and payment reference are stored only for kind "O"; other kinds store
                // empty even if the boxes still hold earlier text.
                d.EvidenceNote = other ? _evNote.Text.Trim() : "";
                d.EvidencePayRef = other ? _evPayRef.Text.Trim() : "";
            }
            else
            {
                d.SupplierNoteNo = _supNoteNo.Text.Trim();
                d.SupplierNoteDate = _supNoteDate.Checked ? (DateTime?)_supNoteDate.Value.Date : null;
            }
        }

        // A * beside each required field, on drafts only.
        void UpdateEvidenceMarks(Document d)
        {
            // Returns until BuildEvidenceRow has created the captions.
            if (!UseEvidence || _lSupName == null || d == null) return;
            // Stars apply only to drafts where RecoverableVat holds, except the "PI" supplier
            // name, which is starred on any draft without a party.
            bool req = d.IsDraft && DocumentService.RecoverableVat(d);
            // Each call rebuilds the whole caption from its key, so stars never pile up; null
            // labels are skipped.
            Action<Label, string, bool> set = (lb, key, on) => { if (lb != null) lb.Text = L.T(key) + (on ? " *" : ""); };
            if (_dt.Code == "PI")
            {
                // The invoice number is starred only for kind "T"; the note and payment-reference
                // captions follow req alone and are hidden unless the kind is "O".
                string kind = Ui.StrVal(_evKind);
                set(_lSupName, "lbl.supName", d.IsDraft && _party.SelectedId == null);
                set(_lSupVat, "lbl.supVat", req);
                set(_lEvKind, "lbl.evKind", req);
                set(_lSupInvDate, "lbl.supInvDate", req);
                set(_lSupInvNo, "lbl.supInvNo", req && kind == "T");
                set(_lEvNote, "lbl.evNote", req);
                set(_lEvPayRef, "lbl.evPayRef", req);
            }
            else
            {
                // A credit note ADJUSTS a recoverable invoice: it needs its own reference when
                // written standalone, not when issued against a named source.
                bool need = req && !d.SourceDocId.HasValue;
                set(_lSupName, "lbl.supName", need); set(_lSupVat, "lbl.supVat", need);
                set(_lSupNoteNo, "lbl.supNoteNo", need); set(_lSupNoteDate, "lbl.supNoteDate", need);
            }
        }

        /// <summary>
        /// ref lets this method replace the caller's document with a rebuilt one when the user
        /// accepts the non-recoverable switch.
        /// </summary>
        bool EvidenceOk(ref Document d)
        {
            if (!UseEvidence) return true;
            // Missing evidence arrives as EvidenceMissingException; any other exception passes
            // straight through.
            try { Svc.CheckEvidenceForPosting(d); }
            catch (Pelralin.Core.Domain.EvidenceMissingException ex)
            {
                // Only "PI" offers the switch, quoting the first line of the exception message;
                // declining, or any other type, focuses the first empty field and stops posting.
                if (_dt.Code != "PI"
                    || !Ui.Confirm(L.T("msg.a49.chooseNonRec", ex.Message.Split('\n')[0])))
                {
                    FocusEvidence();
                    return false;
                }
                // _nonRecByChoice records that posting flipped the box, so UndoNonRecChoice can
                // revert it if posting stops later.
                _nonRec.Checked = true; _nonRecByChoice = true;
                // The document is rebuilt and recalculated so the second check sees the
                // non-recoverable state; if it still fails, the exception goes to the caller.
                d = BuildDoc(true);
                DocumentService.Calculate(d);
                Svc.CheckEvidenceForPosting(d); // invalid content still rejects, non-recoverable or not
            }
            // A soft warning can be accepted; declining moves focus to the kind box.
            string soft = DocumentService.EvidenceWarning(d);
            if (soft != null && !Ui.Confirm(soft)) { _evKind.Select(); return false; }
            string dup = Svc.SameSupplierInvoice(d);
            if (dup != null)
            {
                if (!Ui.Confirm(L.T("msg.a49.dupAsk", d.SupplierInvNo, dup))) { _supInvNo.Select(); return false; }
                // The flag travels with d, so SaveAndPostAsked will not ask the same question a
                // second time.
                d.EvidenceDuplicateConfirmed = true; // the one deliberate override
            }
            return true;
        }

        // The non-recoverable flip chosen at posting is undone when posting does not go ahead.
        void UndoNonRecChoice()
        {
            if (!_nonRecByChoice) return;
            _nonRecByChoice = false;
            // The box is unchecked only while the document is still a draft.
            if (_doc != null && _doc.IsDraft) _nonRec.Checked = false;
        }

        // A duplicate supplier invoice found by the service is confirmed once, then posted again.
        int SaveAndPostAsked(Document d)
        {
            // On a duplicate from Svc the user is asked once and posting is retried with the flag
            // set; if it was already confirmed or the user declines, throw; rethrows the original
            // exception.
            try { return Svc.SaveAndPost(d); }
            catch (Pelralin.Core.Domain.EvidenceDuplicateException ex)
            {
                if (d.EvidenceDuplicateConfirmed || !Ui.Confirm(L.T("msg.a49.dupAsk", d.SupplierInvNo, ex.OtherDocs)))
                    throw;
                d.EvidenceDuplicateConfirmed = true;
                return Svc.SaveAndPost(d);
            }
        }

        // Selects the first visible, editable evidence field left empty.
        void FocusEvidence()
        {
            // The list order sets priority; for example, with a supplier chosen whose card fills
            // the vat, the hidden name and read-only vat are skipped and the kind box is checked
            // first.
            foreach (Control c in new Control[] { _supName, _supVat, _evKind, _supInvNo,
                _supInvDate, _evNote, _evPayRef, _supNoteNo, _supNoteDate })
            {
                if (!c.Visible || !c.Enabled || c is TextBox && ((TextBox)c).ReadOnly) continue;
                // Emptiness depends on the control: no selected value for a combo box, unchecked
                // for a picker, blank trimmed text otherwise.
                bool empty = c is ComboBox ? Ui.StrVal((ComboBox)c) == null
                    : c is DateTimePicker ? !((DateTimePicker)c).Checked
                    : c.Text.Trim() == "";
                if (empty)
                {
                    // The header lives in a capped scrolling panel, so the field is scrolled into
                    // view before it is selected.
                    if (_headHost != null) _headHost.ScrollControlIntoView(c); // scroll it into view first
                    c.Select();
                    break;
                }
            }
        }

        // A saved supplier card without a vat number is offered the invoice's valid vat number.
        void OfferVatToCard(Document d)
        {
            // Offered only for "PI" with a saved party whose card lacks a vat number, and only
            // when S.Can("parties.edit") is true.
            if (_dt.Code != "PI" || d.PartyId == null || _partyCard == null
                || !string.IsNullOrWhiteSpace(_partyCard.VatNo) || !S.Can("parties.edit")) return;
            string vat = DocumentService.LatinVatNo(d.SupplierVatNo);
            // The number passes through LatinVatNo, must pass ZatcaQr.ValidVatNumber, and needs
            // the user's confirmation before it is saved.
            if (!ZatcaQr.ValidVatNumber(vat) || !Ui.Confirm(L.T("msg.a49.saveVatToCard", vat, _partyCard.NameAr))) return;
            // LoadPartyCard reloads _partyCard after the save, so later checks see the new vat
            // number.
            Ui.Run(() => { Svc.SaveVatNoToSupplier(d.PartyId.Value, vat); LoadPartyCard(); });
        }

        // ── Toolbar ──────────────────────────────────────────────────────────
        void AddEvidenceButton()
        {
            // Only "PI" gets the button; it stays hidden until ShowEvidence decides.
            if (_dt.Code != "PI") return;
            _bEvidence = Ui.Btn("btn.evidence", (s, e) => Ui.Run(CompleteEvidence));
            _bEvidence.Name = "completeEvidence"; _bEvidence.Visible = false;
            _buttons.Controls.Add(_bEvidence);
        }

        void CompleteEvidence()
        {
            // Evidence can be completed only on a document with Status "P".
            if (_doc == null || _doc.Status != "P") return;
            int id = _doc.Id;
            // The callback first saves without an override; on a duplicate it returns false if the
            // user declines, otherwise it saves again with the override.
            Func<SupplierEvidence, bool> save = e =>
            {
                try { Svc.CompleteEvidence(id, e, false); }
                catch (Pelralin.Core.Domain.EvidenceDuplicateException ex)
                {
                    if (!Ui.Confirm(L.T("msg.a49.dupAsk", e.InvNo, ex.OtherDocs))) return false;
                    Svc.CompleteEvidence(id, e, true);
                }
                return true;
            };
            bool ok;
            using (var dlg = new EvidenceDialog(_doc, _partyCard, save))
            {
                // When TestFill is set, it fills the dialog and TrySave runs instead of showing it
                // modally.
                if (EvidenceDialog.TestFill != null) { EvidenceDialog.TestFill(dlg); ok = dlg.TrySave(); }
                else ok = dlg.ShowDialog(this) == DialogResult.OK;
            }
            // After a successful save the document is reloaded from Svc, so the form shows the
            // completed evidence.
            if (ok) Show(Svc.Get(id));
        }

        /// <summary>
        /// Closing is cancelled only for a dirty draft whose discard the user declines.
        /// </summary>
        void ConfirmDiscard(object s, FormClosingEventArgs e) { if (_dirty && _doc.IsDraft && !Ui.Confirm(L.T("msg.discardChanges"))) e.Cancel = true; }
        void FocusGrid(object s, EventArgs e) { _grid.Select(); }

        // The header sits in a scrolling panel; its height is capped so a few grid rows stay
        // visible, and the header narrows by the scrollbar's width when it has to scroll.
        Control HostHeader(TableLayoutPanel f)
        {
            // The grid is undocked and pinned at the origin inside an auto-scrolling panel, so its
            // own size sets the scroll range.
            _headGrid = f;
            _headHost = new Panel { Dock = DockStyle.Top, AutoScroll = true, Name = "headerHost" };
            f.Dock = DockStyle.None;
            f.Location = new Point(0, 0);
            f.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _headHost.Controls.Add(f);
            // FitHeader reruns when the host, the grid or the form resizes, and once when the form
            // is first shown.
            EventHandler fit = (s, e) => FitHeader();
            _headHost.Resize += fit;
            f.SizeChanged += fit;
            Resize += fit;
            Shown += fit;
            return _headHost;
        }

        void FitHeader()
        {
            // FitHeader changes sizes that raise the same events, so _fitting blocks re-entry.
            if (_headHost == null || _fitting) return;
            _fitting = true;
            try
            {
                int chrome = SystemInformation.VerticalScrollBarWidth;
                // Worked example: row 22 gives spare 92; client 700, host 300 and grid 250 give
                // above 150; a header of 25 gives cap = max(80, 700 − 150 − 117) = 433.
                int row = _grid.RowTemplate.Height, spare = 4 * row + 4;
                int above = ClientSize.Height - _headHost.Height - _grid.Height; // toolbar and the rest
                int cap = Math.Max(80, ClientSize.Height - above
                    - (_grid.ColumnHeadersHeight + spare));
                int full = Math.Max(200, _headHost.Width);
                // The width is pinned to the host width, at least 200, and a height limit of 0
                // leaves the height free.
                _headGrid.MinimumSize = _headGrid.MaximumSize = new Size(full, 0);
                // A grid taller than the cap will scroll, so it narrows by the scrollbar width,
                // for example 800 − 17 = 783, to avoid horizontal scrolling.
                if (_headGrid.Height > cap)
                {
                    int narrow = Math.Max(200, _headHost.Width - chrome);
                    _headGrid.MinimumSize = _headGrid.MaximumSize = new Size(narrow, 0);
                }
                // The host is as tall as the grid, but no taller than the cap.
                _headHost.Height = Math.Min(_headGrid.Height, cap);
            }
            finally { _fitting = false; }
        }

        // ── UI tools ──────────────────────────────────────────────────────────
        static Label SmallCaption(string k) { return new Label { Text = L.T(k), AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Margin = new Padding(3, 6, 3, 0), UseMnemonic = false }; }
        // Large readouts.
        static Label BigReadout(float size, System.Drawing.Color c, string name)
        { return new Label { AutoSize = true, Font = new System.Drawing.Font("Segoe UI", size * Ui.Scale, System.Drawing.FontStyle.Bold), ForeColor = c, Name = name, Margin = new Padding(3, 0, 3, 4), UseMnemonic = false, Text = "0.00", RightToLeft = RightToLeft.No }; }

        /// <summary>
        /// A row counts as priced only if it is not the new-row placeholder, its ItemRow tag has an
        /// item, and its total was not typed in directly.
        /// </summary>
        static bool IsPricedItemRow(DataGridViewRow r) { return !r.IsNewRow && r.Tag is ItemRow && ((ItemRow)r.Tag).Item != null && !((ItemRow)r.Tag).TotalEntered; }
        /// <summary>
        /// Quantity times price minus discount, passed through Money.R2; for example 3 × 2.50 −
        /// 0.50 gives 7.00.
        /// </summary>
        static decimal LineAmount(DataGridViewRow r) { return Money.R2(D(r.Cells["qty"].Value) * D(r.Cells["price"].Value) - D(r.Cells["disc"].Value)); }
        static bool IsPositive(decimal b) { return b > 0; }

        void CustomerDocsClick(object s, EventArgs e) { CustomerDocs(); }
        void CustomerStatementClick(object s, EventArgs e) { CustomerStatement(); }
        void ProfitClick(object s, EventArgs e) { Ui.Run(ShowProfit); }
        /// <summary>
        /// The timer stops first, and a label that is already disposed is left untouched.
        /// </summary>
        void HideProfit(object s, EventArgs e) { _profitTimer.Stop(); if (_sProfit != null && !_sProfit.IsDisposed) { _sProfit.Visible = false; _sProfit.Text = ""; } }
        void DisposeProfitTimer(object s, FormClosedEventArgs e) { _profitTimer.Dispose(); }
        /// <summary>
        /// Fonts made by BigReadout belong to the form and are disposed on close; the image is
        /// detached from the picture box before it is disposed.
        /// </summary>
        void DisposeReadouts(object s, FormClosedEventArgs e) { Label[] rs = { _sPrice, _sTotal }; foreach (Label r in rs) if (r != null && r.Font != null) r.Font.Dispose(); Image i = _sPic.Image; _sPic.Image = null; if (i != null) i.Dispose(); }
        void LineChanged(object s, EventArgs e) { if (!_loading) ShowCurrentLine(); }
        /// <summary>
        /// Quote stock is refreshed before the current line is shown again.
        /// </summary>
        void RefreshLine(object s, EventArgs e) { if (!_loading) { RefreshQuoteStock(); ShowCurrentLine(); } }

        // ── Row tags and clipboard ───────────────────────────────────────────

        sealed class ItemRow { public Item Item; public int? SourceLineId; public string PendingText; public bool AutoDisc, TotalEntered; public decimal EnteredTotal, AutoPct; public bool AutoPrice, Offer, UserDisc; public string Category; }

        /// <summary>
        /// Tag for account rows, holding the account, an optional party, and the allocation values.
        /// </summary>
        sealed class AccRow
        {
            public int AccountId; public int? PartyId;
            // Allocation: an optional rule with its basis, cost centre and amount.
            public int? AllocRuleId; public string AllocBasis; public int? AllocCc; public decimal AllocAmt;
        }

        // A copied set of lines with the source document's pricing context.
        internal sealed class ClipLine { public int ItemId, UnitId; public decimal Qty, Price, Disc; public string Note; }
        /// <summary>
        /// Owner is a WeakReference, so the clip refers to its source without keeping it alive.
        /// </summary>
        internal sealed class LineClip { public string DocType, PriceKind; public bool PricesIncVat, HasPrices; public WeakReference Owner; public List<ClipLine> Lines = new List<ClipLine>(); }
    }
}
