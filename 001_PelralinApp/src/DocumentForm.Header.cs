/*
 * Builds and wires the single editing form used for every document type, with the header controls
 * chosen from the `DocType` fetched by code. The constructor checks permissions, then calls
 * `BuildHeader`, `BuildGrid` and `BuildButtons`, and docks their results so the grid fills the
 * space left over. It defers loading lookups and the document until `Load`, where an existing
 * document is fetched or a new draft is created. `BuildHeader` adds each field only when the
 * type's flags, its code or the available master data call for it. Nearly every field's change
 * handler calls `Dirty`, and the handlers that recalculate or reprice first check `_loading`, so
 * filling the form from a document does not trigger those steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>One form for all document types.</summary>
    public sealed partial class DocumentForm : Form
    {
        public DocumentForm(string type, int id, int partyId = 0)
        {
            _dt = DocType.Get(type);
            Ui.Prepare(this);
            Text = _dt.Name(Pelralin.Core.Localization.L.Arabic);
            S.Demand(id == 0 ? Perm.DocCreate(type) : Perm.DocView(type));
            // The price right is demanded on top of the view right only when an existing document
            // is opened and the type defines such a right.
            if (id != 0 && Perm.PriceRightFor(type) != null) S.Demand(Perm.PriceRightFor(type));

            BuildHeader();
            BuildGrid();
            BuildButtons();

            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, BackColor = Ui.AccentLight, FlowDirection = FlowDirection.RightToLeft };
            foot.RightToLeft = RightToLeft.No;
            foot.Controls.Add(_totals);
            // WinForms docks controls in reverse z-order, so the last control added takes the
            // outermost bottom edge.
            this.Controls.Add(_grid);             // Fill
            this.Controls.Add(foot);              // Bottom
            this.Controls.Add(_buttons);          // Bottom — added AFTER foot so _buttons sits lower
            BuildSalesSide();
            // Bringing the grid to the front of the z-order makes it the last control laid out, so
            // its Fill takes only the space the docked header, footer and buttons leave.
            _grid.BringToFront();

            KeyDown += OnKey;
            FormClosing += (s, e) =>
            {
                // Closing is cancelled only if there are unsaved edits, the document is still a
                // draft, and the user declines to discard.
                if (_dirty && _doc.IsDraft && !Ui.Confirm(L.T("msg.discardChanges"))) e.Cancel = true;
            };

            Load += (s, e) =>
            {
                LoadLookups();
                if (id > 0) Show(Svc.Get(id)); else
                {
                    // An advance draft is created only when `Advance` is set and the type code is
                    // SI. Every other case gets a plain draft of the requested type.
                    var d = Advance && type == "SI" ? Svc.NewAdvanceDraft() : Svc.NewDraft(type);
                    if (partyId > 0) d.PartyId = partyId;
                    Show(d);
                }
                // A card passed in: preselect its account row. Not saved.
                if (partyId > 0 && _dt.Lines == LineKind.Accounts && _doc.Lines.Count == 0)
                {
                    // The party is fetched again for its account id. The row starts with zero
                    // amounts and empty text, and the `Lines.Count == 0` check stops it being
                    // added over existing lines.
                    var p = new PartyService(S).Get(partyId);
                    AddAccountRow(p.AccountId, p.Id, 0, 0, "");
                }
            };
            // Focus goes to the grid only after the form is visible, because selecting a control
            // before then has no visible effect.
            Shown += (s, e) => _grid.Select();
        }

        private void BuildHeader()
        {
            var p = Ui.Form2(3);
            p.Controls.Add(Ui.Lbl("lbl.docNo"));  p.Controls.Add(_no);
            Ui.Add(p, "lbl.date", _date);

            if (_dt.PartyKind != null)
            {
                _party.Kind = _dt.PartyKind;
                // Any party kind other than "C" gets the supplier label.
                p.Controls.Add(Ui.Lbl(_dt.PartyKind == "C" ? "lbl.customer" : "lbl.supplier"));
                p.Controls.Add(_party);
                _party.Anchor = AnchorStyles.Left | AnchorStyles.Right;
                _party.SelectedChanged += (s, e) =>
                {
                    // While `_loading` is set, the party's card, info, rep and totals are not
                    // refreshed, so showing a stored document does not overwrite its saved values.
                    if (_loading) return;
                    LoadPartyCard(); UpdatePartyInfo(); RepFromParty(); ShowEvidenceParty(); Dirty(); Recalc();
                };
                _party.BrowseRequested += (s, e) => PickParty();
                _party.AddRequested += (s, e) => AddParty();
            }
            _useRep = SalesRepService.HasRep(_dt.Code);
            if (_useRep)
            {
                Ui.Add(p, "lbl.rep", _repb);
                _repb.SelectedIndexChanged += (s, e) => Dirty();
            }
            if (_dt.HasPayMode)
            {
                // The four pay-mode codes are listed in this order, and each caption is looked up
                // as "pay." plus the code.
                Ui.Fill(_pay, new[] { "C", "R", "K", "T" }.Select(x => new Ui.Opt(x, L.T("pay." + x))), false);
                Ui.Add(p, "lbl.payMode", _pay);
                _pay.SelectedIndexChanged += (s, e) => { OnPayChanged(); Dirty(); };
            }
            if (_dt.HasPayMode || _dt.HasCashBank)
            {
                Ui.Add(p, "lbl.cashBank", _cb);
                _cb.SelectedIndexChanged += (s, e) => Dirty();
            }
            if (_dt.Lines == LineKind.Items)
            {
                Ui.Add(p, "lbl.warehouse", _wh);
                // System quantities are refreshed on a warehouse change only for count documents,
                // whose lines depend on the selected warehouse's stock.
                _wh.SelectedIndexChanged += (s, e) => { Dirty(); if (_dt.Stock == StockEffect.Count) RefreshSystemQty(); };
            }
            if (_dt.Stock == StockEffect.Transfer)
            {
                Ui.Add(p, "lbl.toWarehouse", _wh2);
                _wh2.SelectedIndexChanged += (s, e) => Dirty();
            }
            // && binds tighter than ||, so this means `Posts && (code is none of YC, OB, OS || at
            // least one cost center exists)`. For YC, OB and OS the box appears only if cost
            // centers exist. For other codes the list is never queried.
            _useCc = _dt.Posts && (_dt.Code != "YC" && _dt.Code != "OB"
                                    && _dt.Code != "OS"
                                  || new CostCenterService(S).List().Count > 0);
            if (_useCc)
            {
                // On account-line documents the box supplies a default for each line, hence the
                // different label.
                Ui.Add(p, _dt.Lines == LineKind.Accounts ? "lbl.ccDefaultForLines" : "lbl.costCenter", _ccb);
                _ccb.SelectedIndexChanged += (s, e) => Dirty();
            }
            _usePj = _dt.Posts && new ProjectService(S).List().Count > 0;
            if (_usePj)
            {
                Ui.Add(p, "lbl.project", _pjb);
                _pjb.SelectedIndexChanged += (s, e) => Dirty();
            }
            if (_dt.Code == "PI" || _dt.Code == "PR")
            {
                // The empty label fills the caption cell, so the checkbox lines up in the value
                // column.
                p.Controls.Add(new Label());
                p.Controls.Add(_nonRec);
                _nonRec.CheckedChanged += (s, e) => { if (!_loading) { Recalc(); Dirty(); } };
            }
            if (_dt.Code == "PI")
            {
                Ui.Add(p, "lbl.landedCost", _landed);
                Ui.Add(p, "lbl.landedAccount", _landedAcc);
                _landed.TextChanged += (s, e) => Dirty();
                _landedAcc.SelectedIndexChanged += (s, e) => Dirty();
            }
            if (UseImport) BuildImportRow(p);
            if (_dt.HasVat)
            {
                p.Controls.Add(new Label());
                p.Controls.Add(_inc);
                // Toggling VAT-inclusive pricing relabels the price column before recalculating,
                // so the totals match the new meaning of the entered prices.
                _inc.CheckedChanged += (s, e) => { if (!_loading) { SetPriceHeader(); Recalc(); Dirty(); } };
            }
            Ui.Add(p, "lbl.reference", _ref);
            // The cheque fields are shown on a receipt or payment voucher only when an active
            // register of the matching kind exists.
            _useChq = (_dt.Code == "RV" || _dt.Code == "PV")
                && new MasterService(S).CashBanks().Any(x => x.IsActive && x.Kind == (_dt.Code == "RV" ? "R" : "P"));
            if (_useChq)
            {
                Ui.Add(p, "lbl.chequeNo",   _chqNo);
                Ui.Add(p, "lbl.chequeBank", _chqBank);
                Ui.Add(p, "lbl.chequeDue",  _chqDue);
                _chqNo.TextChanged   += (s, e) => Dirty();
                _chqBank.TextChanged += (s, e) => Dirty();
                _chqDue.ValueChanged += (s, e) => Dirty();
            }
            if (_dt.IsReturn || _dt.Code == "SD")
            {
                p.Controls.Add(Ui.Lbl("lbl.sourceInvoice"));
                p.Controls.Add(_source);
            }

            // ZATCA exemption texts by VAT category.
            if (HasTaxReasons)
            {
                // Each reason list starts with an option with a null id that stands for the
                // company default, followed by the entries for the given VAT category, each
                // captioned as id plus localized text.
                Func<string, IEnumerable<Ui.Opt>> opts = cat =>
                    new[] { new Ui.Opt(null, L.T("lbl.companyDefault")) }
                    .Concat(Pelralin.Core.Zatca.ZatcaVatex.ForCategory(cat)
                        .Select(x => new Ui.Opt(x.Id, x.Id + " — " + (L.Arabic ? x.Ar : x.En))));
                Ui.Fill(_zr, opts("Z"), false);
                Ui.Fill(_er, opts("E"), false);
                _lZr = Ui.Lbl("lbl.zeroReason");  p.Controls.Add(_lZr);
                _zr.Anchor = AnchorStyles.Left | AnchorStyles.Right;p.Controls.Add(_zr);
                _lEr = Ui.Lbl("lbl.exemptReason"); p.Controls.Add(_lEr);
                _er.Anchor = AnchorStyles.Left | AnchorStyles.Right;p.Controls.Add(_er);
                _zr.Name = "zeroReason"; _er.Name = "exemptReason";
                // All four reason controls start hidden.
                _lZr.Visible = _zr.Visible = _lEr.Visible = _er.Visible = false;
                _zr.SelectedIndexChanged += (s, e) => Dirty();
                _er.SelectedIndexChanged += (s, e) => Dirty();
            }
            if (IsNoteForm)
            {
                // Canned reasons. DropDown (not DropDownList) so any other text still types.
                _reason.Items.AddRange(new object[] {
                    L.T("reason.goodsReturned"), L.T("reason.supplyCancelled"),
                    L.T("reason.valueChanged"), L.T("reason.natureChanged"), L.T("reason.dataError")});
                Ui.MakeRoom(p, 4);
                Ui.Add(p, "lbl.noteReason", _reason);
                // The reason box spans three columns so long free text fits across the row.
                p.SetColumnSpan(_reason, 3);
                _reason.TextChanged += (s, e) => Dirty();
            }
            BuildSalesHeader(p);
            Ui.MakeRoom(p, 4);
            Ui.Add(p, "lbl.notes", _notes);
            p.SetColumnSpan(_notes, 3);
            Ui.MakeRoom(p, 4);
            p.Controls.Add(new Label());
            p.Controls.Add(_partyInfo);
            p.SetColumnSpan(_partyInfo, 3);
            BuildEvidenceRow(p);

            // Changing the date reprices every line, except while a document is being loaded.
            _date.ValueChanged += (s, e) => { Dirty(); if (!_loading) RepriceAll(); };
            _ref.TextChanged += (s, e) => Dirty();
            _notes.TextChanged += (s, e) => Dirty();

            // Commonly repeated entry phrases, suggested as the user types
            var phrases = new MasterService(S).Phrases();
            // Autocomplete is switched on only when saved phrases exist, so the notes box stays a
            // plain text box otherwise.
            if (phrases.Count > 0)
            {
                var cs = new AutoCompleteStringCollection();
                cs.AddRange(phrases.ToArray());
                _notes.AutoCompleteCustomSource = cs;
                _notes.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                _notes.AutoCompleteSource = AutoCompleteSource.CustomSource;
            }

            // When evidence is used, the header panel is wrapped by `HostHeader` and not added
            // directly.
            if (UseEvidence) this.Controls.Add(HostHeader(p)); else this.Controls.Add(p);
            this.Controls.Add(_banner);
            var head = Ui.Header(_dt.Name(Pelralin.Core.Localization.L.Arabic));
            // The cast expects the header's first child to be a `Label`. Any other control there
            // throws `InvalidCastException`.
            _headLbl = (Label)head.Controls[0];
            this.Controls.Add(head);
        }
    }
}
