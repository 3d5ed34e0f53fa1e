/*
 * Builds the entry screen's action buttons for the current document type, and handles the actions
 * that work on a saved document: advance deduction, buyer XML export, WhatsApp sending and
 * terminal payment. It also builds the import VAT and customs row and sets which of its fields are
 * visible and editable, and fills the screen's lookup lists. The shared fields _dt, _doc, _dirty
 * and _loading decide which actions run. _loading stops the change handlers from calling Dirty()
 * while the screen fills itself. BuildImportRow wires the import handlers and ends by calling
 * ShowImportFields, which the handlers call again on every mode change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;
using Pelralin.Core.Zatca;

namespace Pelralin.App
{
    /// <summary>
    /// One screen for every entry document: Journal, Sales/Purchase/Credit invoices,
    /// Orders, Quotations and Payment/Receipt vouchers.
    /// </summary>
    public sealed partial class DocumentForm : Form
    {
        /// <summary>
        /// Buttons appear in the order they are added. Common actions come first, type-specific
        /// ones are gated by _dt.Code, _dt.Posts, _useCc and activity flags, and the navigation and
        /// close buttons come last. Each _b field is assigned here only when its condition holds.
        /// </summary>
        private void BuildButtons()
        {
            _buttons.Controls.Add(Ui.Btn("btn.newDoc", (s, e) => NewDoc(), Keys.None));
            // The lambda can read _bSave because the assignment finishes before any click can fire
            // the handler.
            _buttons.Controls.Add(_bSave = Ui.Btn("btn.saveDraftF9", (s, e) => Ui.Busy(_bSave, SaveDraft), Keys.None));
            AddHoldButtons();
            _buttons.Controls.Add(_bRemoveLine = Ui.Btn("btn.removeLine", (s, e) => RemoveLine(), Keys.None));
            // The Post button (types that post) and the convert button (types that don't) are
            // gated by opposite values of _dt.Posts, so a screen never gets both.
            if (_dt.Posts)
            {
                _buttons.Controls.Add(_bPost = Ui.Btn("btn.postF10", (s, e) => Ui.Busy(_bPost, Post), Keys.None));
                _bPost.Font = Ui.BoldFont;
            }
            _buttons.Controls.Add(_bSavePrint = Ui.Btn("btn.savePrintF11", (s, e) => Ui.Busy(_bSavePrint, SaveAndPrint), Keys.None));
            _bSavePrint.Font = Ui.BoldFont;
            // The button is stored in _bPrint first because its click handler passes that same
            // button to PrintMenu.
            _bPrint = Ui.Btn("btn.print", (s, e) => PrintMenu(_bPrint), Keys.None);
            _buttons.Controls.Add(_bPrint);
            if (_dt.IsReturn || _dt.Code == "SD")   // المردودات ومذكرة المدين من الفاتورة
                _buttons.Controls.Add(_bFromInv = Ui.Btn("btn.fromInvoice", (s, e) => Ui.Run(() => FromInvoice()), Keys.None));
            // The labels button needs both a matching type code and the "labels" activity to be
            // enabled in the database.
            if ((_dt.Code == "PI" || _dt.Code == "OS" || _dt.Code == "AI")
                && ActivityService.Load(S.Db).Has("labels"))
                _buttons.Controls.Add(Ui.Btn("btn.printInvoiceLabels",
                    delegate { InvoiceLabels(); }, Keys.None));
            // مذكرة دائن بالقيمة فقط
            if (_dt.Code == "SR") _buttons.Controls.Add(Ui.Btn("btn.valueCredit",
                (s, e) => Ui.Run(() => FromInvoice(true)), Keys.None));
            // The make-return button exists only for SI and PI.
            if (_dt.Code == "SI" || _dt.Code == "PI") _buttons.Controls.Add(_bReturn = Ui.Btn("btn.makeReturn", (s, e) => MakeReturn(), Keys.None));
            AddEvidenceButton();
            if (!_dt.Posts) _buttons.Controls.Add(_bConvert = Ui.Btn("btn.convertToInvoice", (s, e) => ConvertOrder(), Keys.None));
            if (_dt.Code == "RV" || _dt.Code == "PV")
                _buttons.Controls.Add(_bAlloc = Ui.Btn("btn.allocate", (s, e) => Allocate(), Keys.None));
            // The cost-centre split button needs cost centres to be enabled and an account-entry
            // type (JV, RV, PV).
            if (_useCc && (_dt.Code == "JV" || _dt.Code == "RV" || _dt.Code == "PV"))
                _buttons.Controls.Add(_bSplit = Ui.Btn("btn.ccAllocate", (s, e) => SplitLine(), Keys.None));
            // سند قبض/صرف — إضافة خط طرف
            if (_dt.Code == "RV" || _dt.Code == "PV")
            {
                _buttons.Controls.Add(_bPartyLine = Ui.Btn("btn.addPartyLine", (s, e) => Ui.Run(AddPartyLine), Keys.None));
                _bPartyLine.Name = "addPartyLine";
            }
            // قيود اليوميّة — من نموذج + حفظ قيد كنموذج
            if (_dt.Code == "JV" || _dt.Code == "RV" || _dt.Code == "PV")
            {
                _buttons.Controls.Add(_bFromTpl = Ui.Btn("btn.fromTemplate", (s, e) => Ui.Run(FromTemplate), Keys.None));
                _bFromTpl.Name = "fromTemplate";
                _buttons.Controls.Add(_bSaveTpl = Ui.Btn("btn.saveAsTemplate", (s, e) => Ui.Run(SaveAsTemplate), Keys.None));
                _bSaveTpl.Name = "saveAsTemplate";
            }
            // On top of the split-button conditions, managing centres also needs the
            // "masters.view" permission.
            if (_useCc && (_dt.Code == "JV" || _dt.Code == "RV" || _dt.Code == "PV")
                && S.Can("masters.view"))
            {
                _buttons.Controls.Add(_bCc = Ui.Btn("mnu.costCenters", (s, e) => ManageCentres(), Keys.None));
                _bCc.Name = "manageCentres";
            }
            // The activity set is loaded once here and reused for both the WhatsApp and the
            // payment-terminal checks below.
            var act = ActivityService.Load(AppState.Session.Db);
            if ((_dt.Code == "SI" || _dt.Code == "QT" || _dt.Code == "SO") && act.Has("whatsapp"))
            {
                Button bWa;
                _buttons.Controls.Add(bWa = Ui.Btn("btn.whatsapp", (s, e) => SendWhatsApp(), Keys.None));
                bWa.Name = "whatsapp";
            }
            // ملف XML للمشتري
            if (_dt.Code == "SI" || _dt.Code == "SR" || _dt.Code == "SD")
            {
                _buttons.Controls.Add(_bXml = Ui.Btn("btn.buyerXml", (s, e) => SaveBuyerXml(), Keys.None));
                _bXml.Name = "buyerXml";
            }
            // خصم دفعة مقدّمة على فاتورة البيع
            if (_dt.Code == "SI")
            {
                _buttons.Controls.Add(_bAdv = Ui.Btn("btn.deductAdvance", (s, e) => DeductAdvance(), Keys.None));
                _bAdv.Name = "deductAdvance";
            }
            if (_dt.Code == "SI" && act.Has("payment-terminals"))
            {
                Button bT;
                _buttons.Controls.Add(bT = Ui.Btn("btn.terminalPay", (s, e) =>
                    TerminalPay(), Keys.None));
                bT.Name = "terminalPay";
            }
            // The shared actions are added after the type-specific ones, so they sit at the end of
            // the button panel.
            AddSalesButtons();
            _buttons.Controls.Add(_bCancel = Ui.Btn("btn.cancelDoc", (s, e) => CancelDoc(), Keys.None));
            _buttons.Controls.Add(Ui.Btn("btn.copyAsNew", (s, e) => CopyAsNew(), Keys.None));
            _buttons.Controls.Add(_bDelete = Ui.Btn("btn.deleteDraft", (s, e) => DeleteDraft(), Keys.None));
            // Browse takes a step of -1 for the previous document and +1 for the next.
            _buttons.Controls.Add(Ui.Btn("btn.prev", (s, e) => Browse(-1), Keys.None));
            _buttons.Controls.Add(Ui.Btn("btn.next", (s, e) => Browse(1), Keys.None));
            _buttons.Controls.Add(Ui.Btn("btn.close", (s, e) => Close(), Keys.None));
        }

        /// <summary>خصم دفعة مقدّمة مفتوحة للطرف من الفاتورة؛ إن لم توجد دفعات
        /// مفتوحة يُعرض حذف المسحوبات أو تنبيه بعدم وجودها.</summary>
        private void DeductAdvance()
        {
            Ui.Run(() =>
            {
                // Works on a document rebuilt from the screen. _doc.Advances is replaced only
                // after the dialog returns OK, or after removal is confirmed.
                var pending = BuildDoc();
                if (!pending.PartyId.HasValue)
                    throw new BusinessException(L.T("err.advNoParty"));
                // Open advances are looked up by the party and by this document's Id.
                var open = new AdvanceService(S).Open(pending.PartyId, pending.Id);
                // When there are no open advances, the outcome depends on what is already
                // deducted: if there are deductions and the user confirms, they are all cleared;
                // if there are none, an info message shows; if the user declines, nothing changes.
                if (open.Count == 0)
                {
                    if (pending.Advances.Count > 0 && Ui.Confirm(L.T("msg.removeAdvances")))
                    {
                        _doc.Advances = new List<DocAdvance>();
                        Dirty();
                        Recalc();
                    }
                    else if (pending.Advances.Count == 0)
                        Ui.Info(L.T("lbl.noOpenAdvances"));
                    return;
                }
                // Drops any deduction whose advance document is no longer open, then recalculates
                // the totals so the dialog sees current amounts.
                pending.Advances.RemoveAll(a => !open.Any(o => o.DocId == a.AdvanceDocId));
                DocumentService.Calculate(pending);
                using (var dlg = new AdvanceDialog(open, pending))
                {
                    // Cancelling returns before SetAdvance, leaving _doc unchanged.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    Svc.SetAdvance(pending, dlg.AdvanceDocId, dlg.Amount);
                }
                // Marks the screen unsaved first, then recomputes the on-screen totals from the
                // new advance list.
                _doc.Advances = pending.Advances;
                Dirty();
                Recalc();
            });
        }

        // ---------------- ملف XML للمشتري ----------------

        /// <summary>يحفظ ملف XML الخاص بالمشتري لمستند محفوظ.</summary>
        private void SaveBuyerXml()
        {
            // An unsaved document (Id 0) skips the lookup. Both that case and a null result from
            // BuyerXml.For end in the error message.
            var xml = _doc.Id == 0 ? null : BuyerXml.For(S.Db, _doc.Id);
            if (xml == null)
            {
                Ui.Error(L.T("msg.noBuyerXml"));
                return;
            }
            // The suggested file name comes from the company VAT number and the document's date,
            // type and number.
            using (var dlg = new SaveFileDialog
            {
                Filter = "XML|*.xml",
                FileName = BuyerXml.FileName(S.Company.VatNo, _doc.DocDate, _doc.DocType, _doc.DocNo)
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() =>
                {
                    // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                    System.IO.File.WriteAllText(dlg.FileName, xml, new System.Text.UTF8Encoding(false));
                    Ui.Info(L.T("msg.exported", dlg.FileName));
                });
            }
        }

        // ---------------- واتساب ----------------

        /// <summary>إرسال المستند المحفوظ عبر واتساب.</summary>
        private void SendWhatsApp()
        {
            // Sending needs a stored, unchanged document, so that the dialog gets the same version
            // that Svc.Get reads from storage.
            if (_doc.Id == 0 || _dirty)
            {
                Ui.Info("احفظ المستند أولاً، ثم أرسله.");
                return;
            }
            using (var dlg = new WhatsAppSendForm(Svc.Get(_doc.Id)))
                dlg.ShowDialog(this);
        }

        /// <summary>تحصيل الفاتورة المحفوظة عبر جهاز الدفع، ثم إعادة عرضها.</summary>
        private void TerminalPay()
        {
            // Same guard as WhatsApp sending: the invoice must be saved and have no pending edits.
            if (_doc.Id == 0 || _dirty)
            {
                Ui.Info("احفظ الفاتورة أولاً (مسودة أو مرحّلة آجلة)، ثم ابدأ التحصيل.");
                return;
            }
            using (var dlg = new TerminalPayForm(Svc.Get(_doc.Id)))
                dlg.ShowDialog(this);
            // نافذة التحصيل قد ترحّل الفاتورة المسودّة — حدّث الشاشة
            Show(Svc.Get(_doc.Id));
        }

        /// <summary>صف ضريبة الاستيراد وخانات الجمارك.</summary>
        private void BuildImportRow(System.Windows.Forms.TableLayoutPanel f)
        {
            // The first option, an empty string, means no import mode. The others show localized
            // labels keyed "imp.mode." plus the code.
            Ui.Fill(_imp, new[] { "", "CUS", "DEF", "RCM" }.Select(m => new Ui.Opt(m, L.T("imp.mode." + m))), false);
            Ui.Add(f, "lbl.importVat", _imp);
            // تسميات بجوار خانات الجمارك
            Func<string, Control, Label> addLbl = (key, c) =>
            {
                var l = Ui.Lbl(key, false);
                f.Controls.Add(l);
                c.Anchor = c is DateTimePicker ? AnchorStyles.Left : AnchorStyles.Left | AnchorStyles.Right;
                f.Controls.Add(c);
                return l;
            };
            _lDeclNo = addLbl("lbl.customsDeclNo", _declNo);
            _lDeclDate = addLbl("lbl.customsDeclDate", _declDate);
            _lPaidDate = addLbl("lbl.customsPaidDate", _paidDate);
            // The checkbox lets the paid date be left unset.
            _paidDate.ShowCheckBox = true;
            _paidDate.Name = "customsPaidDate";
            _paidDate.ValueChanged += (s, e) => { if (!_loading) Dirty(); };
            _lImpBase = addLbl("lbl.importVatBase", _impBase);
            _lImpVat = addLbl("lbl.importVatAmount", _impVat);
            _lImpAcc = addLbl("lbl.importVatAccount", _impAcc);

            _tips.SetToolTip(_imp, L.T("lbl.importHint"));
            if (_dt.Code == "PR")
                _tips.SetToolTip(_date, L.T("vr.hint.prDate"));
            _declDate.ShowCheckBox = true;   // غير إلزامي
            // Handles import-mode changes by the user. During loading it returns at once, so
            // _impPrev is updated only on user changes.
            _imp.SelectedIndexChanged += (s, e) =>
            {
                if (_loading) return;
                // الانتقال إلى آلية جمارك/تأجيل يفرّغ الوعاء والضريبة
                var cur = Ui.StrVal(_imp) ?? "";
                bool badNow = cur == "CUS" || cur == "DEF";
                bool badPrev = _impPrev == "CUS" || _impPrev == "DEF";
                // Base and VAT are cleared only when entering CUS or DEF from another mode. For
                // example, "" to "CUS" clears them, "CUS" to "DEF" keeps them, and "DEF" to "RCM"
                // keeps them.
                if (badNow && !badPrev) { _impBase.Text = ""; _impVat.Text = ""; }
                _impPrev = cur;
                // بغير استيراد: تعود نسبة ضريبة الصنف الأصلية
                if (!ImportVatMode.IsImport(Ui.StrVal(_imp)) && _grid.Columns.Contains("rate"))
                    foreach (DataGridViewRow r in _grid.Rows)
                    {
                        var it = r.Tag as ItemRow;
                        if (!r.IsNewRow && it != null && it.Item != null)
                            r.Cells["rate"].Value = it.Item.VatRate;
                    }
                // Visibility is updated before Recalc, so the totals use the restored rates.
                ShowImportFields();
                Recalc();
                Dirty();
            };
            // أي تعديل في الخانات يجعل المستند غير محفوظ
            foreach (Control c in new Control[] { _declNo, _impBase, _impVat })
                c.TextChanged += (s, e) => { if (!_loading) Dirty(); };
            _declDate.ValueChanged += (s, e) => { if (!_loading) Dirty(); };
            _impAcc.SelectedIndexChanged += (s, e) => { if (!_loading) Dirty(); };
            // Sets the initial visibility before any mode change.
            ShowImportFields();
        }

        /// <summary>
        /// يُظهر خانات الاستيراد والجمارك حسب الآلية المختارة، ويقفلها بعد الترحيل.
        /// </summary>
        private void ShowImportFields()
        {
            // Does nothing when import handling is off.
            if (!UseImport) return;
            var cur = Ui.StrVal(_imp) ?? "";
            bool hasCust = cur == "CUS" || cur == "DEF";
            bool rcm = cur == "RCM";
            bool pi = _dt.Code == "PI";
            // Because && binds tighter than ||, this is (hasCust && pi) || rcm: base and VAT are
            // shown for RCM on any type, but for CUS or DEF only on PI.
            foreach (Control c in new Control[] { _lImpBase, _impBase, _lImpVat, _impVat })
                c.Visible = hasCust && pi || rcm;
            foreach (Control c in new Control[] { _lDeclNo, _declNo, _lDeclDate, _declDate })
                c.Visible = hasCust && pi;
            // The account and paid-date fields appear only for CUS on PI; DEF shows the
            // declaration fields without them.
            foreach (Control c in new Control[] { _lImpAcc, _impAcc })
                c.Visible = cur == "CUS" && pi;
            foreach (Control c in new Control[] { _lPaidDate, _paidDate })
                c.Visible = cur == "CUS" && pi;
            // Non-recoverable is editable only on drafts, or before a document is loaded, and
            // never on a PR that has a source document.
            _nonRec.Enabled = (_doc == null || _doc.IsDraft)
                && !(_dt.Code == "PR" && _doc != null && _doc.SourceDocId.HasValue);
            _lImpBase.Text = L.T(rcm ? "lbl.rcmBase" : "lbl.importVatBase");
            _lImpVat.Text = L.T(rcm ? "lbl.rcmVat" : "lbl.importVatAmount");
            bool draft = _doc == null || _doc.IsDraft;
            // Base and VAT become read-only for RCM, for PR, or once the document is no longer a
            // draft.
            _impBase.ReadOnly = _impVat.ReadOnly = rcm || _dt.Code == "PR" || !draft;
            _imp.Enabled = pi && draft;
        }

        /// <summary>يحمّل كل قوائم الاختيار من آخر بيانات في قاعدة البيانات.</summary>
        private void LoadLookups()
        {
            // Every call reloads the lists from the services, so calling it again picks up new
            // master data.
            var ms = new MasterService(S);
            _units = ms.Units();
            if (_dt.Lines == LineKind.Accounts)
                _leaves = new AccountService(S).Leaves();
            if (_dt.Code == "PI")
                Ui.Fill(_landedAcc, new AccountService(S).Leaves().Select(a => new Ui.Opt(a.Id, a.Code + " " + a.Name(L.Arabic))), true);
            if (UseImport)
                Ui.Fill(_impAcc, new AccountService(S).Leaves().Where(a => a.SystemKey != "VAT_IN" && a.SystemKey != "VAT_OUT" && a.SystemKey != "INVENTORY").Select(a => new Ui.Opt(a.Id, a.Code + " " + a.Name(L.Arabic))), true);
            // The cheque kind is "R" for RV, "P" for PV and null otherwise. Cheque cash-banks stay
            // only when their kind matches: RV keeps non-cheque entries plus kind "R" cheques.
            string chqKind = _dt.Code == "RV" ? "R" : _dt.Code == "PV" ? "P" : null;
            var cbs = ms.CashBanks().Where(c => c.IsActive && (!CashBankKind.IsCheque(c.Kind) || c.Kind == chqKind)).ToList();
            // The id-to-kind map is cleared before it is rebuilt, so entries from an earlier load
            // don't remain.
            _cbKind.Clear();
            foreach (var c in cbs) _cbKind[c.Id] = c.Kind;
            Ui.Fill(_cb, cbs.Select(c => new Ui.Opt(c.Id, L.T("cb." + c.Kind) + ": " + c.Name(L.Arabic))), false);
            // The list is materialized once and used for both warehouse selectors.
            var whs = ms.Warehouses().Where(w => w.IsActive).Select(w => new Ui.Opt(w.Id, w.Code + " - " + w.Name(L.Arabic))).ToList();
            Ui.Fill(_wh, whs, false);
            Ui.Fill(_wh2, whs, true);
            // Cost centre, project and sales rep lists are filled only when their feature is
            // enabled.
            if (_useCc)
                Ui.Fill(_ccb, ms.CostCenters(true).Select(x => new Ui.Opt(x.Id, x.Code + " - " + x.Name(L.Arabic))), true);
            if (_usePj)
                Ui.Fill(_pjb, new ProjectService(S).List(true).Select(p => new Ui.Opt(p.Id, p.Code + " - " + p.Name(L.Arabic))), true);
            if (_useRep)
                Ui.Fill(_repb, new SalesRepService(S).List(true).Select(r => new Ui.Opt(r.Id, r.Code + " - " + r.Name(L.Arabic))), true);
        }
    }
}
