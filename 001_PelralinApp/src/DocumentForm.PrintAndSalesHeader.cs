/*
 * Builds the print menu for a saved document and sends each choice to preview, direct print,
 * printer chooser, PDF export, layout editing or reprint; each of these actions refuses to run
 * while the document is unsaved or has unsaved edits, and reloads the document through Svc before
 * printing. It also builds and keeps the extra header fields for the sales types SI, QT and SO.
 * ShowSalesFields copies a Document into those controls, FillSalesFields copies them back, and
 * their change handlers mark the form dirty. For SI in pay mode "R" the due date follows the
 * party's payment days until the user edits it, and the _dueSetting and _loading flags tell
 * code-driven changes apart from user edits. Quote types add stock and note grid columns, and
 * stock is recomputed from on-hand quantities in the selected warehouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    public sealed partial class DocumentForm : Form
    {
        /// <summary>
        /// Assembles the menu fresh on each call, so which entries appear depends on the document
        /// type, on what S.Can accepts at that moment, and on what the template store and print log
        /// hold.
        /// </summary>
        ContextMenuStrip BuildPrintMenu()
        {
            // The menu copies the form's RightToLeft so it lays out in the same direction as the
            // form.
            var m = new ContextMenuStrip { RightToLeft = RightToLeft };
            m.Items.Add(L.T("btn.previewA4"), null, (s, e) => PrintDoc(true, false));
            m.Items.Add(L.T("btn.printA4"), null, (s, e) => PrintDoc(false, false));
            // The 80 mm entries are offered only for item-line document types; every other type
            // gets only the A4 entries.
            if (_dt.Lines == LineKind.Items)
            {
                m.Items.Add(L.T("btn.preview80"), null, (s, e) => PrintDoc(true, true));
                m.Items.Add(L.T("btn.print80"), null, (s, e) => PrintDoc(false, true));
            }
            var named = new ToolStripMenuItem(L.T("btn.printWithTemplate")) { Name = "printWithTemplate" };
            // The default name is fetched once, so each named template can be compared against it
            // and the default gets a star.
            var defName = Pelralin.Core.Services.PrintTemplateService.DefaultName(S.Db, _dt.Code);
            foreach (var tn in Pelralin.Core.Services.PrintTemplateService.Names(S.Db, _dt.Code))
            {
                var name = tn;
                // Copying tn into name gives each handler its own template name. The literal
                // compared here gets the gal.original caption, and every other name is shown
                // through prt.originalNamed.
                named.DropDownItems.Add((name == "افتراضي" ? L.T("gal.original") : L.T("prt.originalNamed", name)) + (name == defName ? "  ★" : ""),
                    null, (s, e) => PrintDoc(true, false, name));
            }
            {
                // These are published layouts from the newer template store. They are added only
                // when the type has a template family and S.Can accepts "print.choose". If the
                // store throws, the error is logged and the rest of the menu is still built.
                var fam = TplFamily.Of(_dt.Code);
                if (fam != null && S.Can("print.choose"))
                    try
                    {
                        var v2 = new List<ToolStripItem>();
                        foreach (var ti in TemplateStore.List(S.Db, fam))
                        {
                            var pub = TemplateStore.LatestPublished(S.Db, ti.Id);
                            // A template is skipped when it has no published version, or when its
                            // latest published version does not list this document type.
                            if (pub == null || !pub.Template.DocTypes.Contains(_dt.Code)) continue;
                            var tid = ti.Id;
                            // The roll flag comes from the published template, so the handler
                            // prints in that template's format. Roll templates also show their
                            // paper size in the caption.
                            var roll = pub.Template.Roll;
                            v2.Add(new ToolStripMenuItem(ti.Name + (roll ? $"  ({PrintGalleryForm.PaperText(pub.Template.Paper)})" : "")
                                , null, (s, e) => PrintDoc(true, roll, null, false, tid)));
                        }
                        // The separator and these entries go in only when at least one template
                        // qualified, so an empty store adds nothing to the submenu.
                        if (v2.Count > 0) { named.DropDownItems.Add(new ToolStripSeparator()); named.DropDownItems.AddRange(v2.ToArray()); }
                    }
                    catch (Exception ex) { Ui.LogError(ex); }
            }
            // The named-template submenu appears only when at least one template or published
            // layout was added to it.
            if (named.DropDownItems.Count > 0) m.Items.Add(named);
            m.Items.Add(L.T("btn.printOtherPrinter"), null, (s, e) => PrintDoc(false, false, null, true));
            m.Items.Add(L.T("btn.exportPdf"), null, (s, e) => PdfDoc());
            m.Items.Add(new ToolStripSeparator());
            // Layout editing needs a saved document, since EditLayout reads the document and its
            // print log by Id.
            if (_doc.Id > 0 && TplFamily.Of(_dt.Code) != null && S.Can("print.design"))
                m.Items.Add(new ToolStripMenuItem(L.T("btn.editLayout"), null, (s, e) => EditLayout()) { Name = "editLayout" });
            if (S.Can("print.design") || S.Can("print.default") || S.Can("settings.edit"))
                m.Items.Add(new ToolStripMenuItem(L.T("btn.templateGallery"), null, (s, e) => { var mf = MdiParent as MainForm; if (mf != null) mf.Open("printGallery", () => new PrintGalleryForm()); })
                            { Name = "templateGallery" });
            // Reprint with the current template; needs the reprint permission and a logged original print.
            if (_doc.Id > 0 && S.Can("print.reprint.other") && Pelralin.Core.Printing.PrintEventLog.HasOriginal(S.Db, _doc.Id))
                m.Items.Add(new ToolStripMenuItem(L.T("btn.printCurrentTemplate"), null, (s, e) => PrintCurrentTemplate())
                            { Name = "printCurrentTemplate" });
            return m;
        }
        /// <summary>
        /// The overloads chain to the five-argument form, filling the missing options with null,
        /// false and null.
        /// </summary>
        void PrintDoc(bool preview, bool roll) { PrintDoc(preview, roll, null); }
        void PrintDoc(bool preview, bool roll, string template) { PrintDoc(preview, roll, template, false); }
        void PrintDoc(bool preview, bool roll, string template, bool chooser) { PrintDoc(preview, roll, template, chooser, null); }
        /// <summary>
        /// When template is given, the old named template is printed through DocumentPrinter and
        /// v2Template is ignored. Otherwise DocPrint.Create chooses the layout from roll and the
        /// optional template id.
        /// </summary>
        void PrintDoc(bool preview, bool roll, string template, bool chooser, int? v2Template)
        {
            // Printing reads the stored copy through Svc.Get, so unsaved edits would not appear on
            // paper. An Id of 0 or a dirty form stops printing here.
            if (_doc.Id == 0 || _dirty) { Ui.Error(L.T("msg.saveBeforePrint")); return; }
            Ui.Run(() =>
            {
                // S.Demand is called with the print permission for this type before anything is
                // loaded.
                S.Demand(Perm.DocPrint(_dt.Code));
                var full = Svc.Get(_doc.Id);
                var pd = template == null ? DocPrint.Create(full, roll, v2Template)
                                          : new DocumentPrinter(full, PrintTemplateService.Get(S.Db, _dt.Code, template));
                // Preview comes first, then the chooser, then direct print. So when preview is
                // true the chooser flag has no effect.
                if (preview) Printing.Preview(pd, this);
                else if (chooser) Printing.Print(pd, this);
                else Printing.PrintDirect(pd, this, roll);
            });
        }
        /// <summary>
        /// Preview only: this never prints directly. It builds the print with the extra true
        /// argument to DocPrint.Create and uses the current template.
        /// </summary>
        void PrintCurrentTemplate()
        {
            if (_doc.Id == 0 || _dirty) { Ui.Error(L.T("msg.saveBeforePrint")); return; }
            Ui.Run(() =>
            {
                // Roll/A4 travels with the template, so read it from the template that printed the original.
                bool roll = false;
                int? origTid; bool origAssigned;
                // The roll flag stays false, meaning A4, when there is no logged original, when
                // the original has no template id, or when that template version cannot be found.
                if (Pelralin.Core.Printing.PrintEventLog.OriginalOf(S.Db, _doc.Id, out origTid, out origAssigned) && origTid.HasValue)
                {
                    var tv = Pelralin.Core.Printing.TemplateStore.Version(S.Db, origTid.Value);
                    roll = tv != null && tv.Template.Roll;
                }
                Printing.Preview(DocPrint.Create(Svc.Get(_doc.Id), roll, null, true), this);
            });
        }
        /// <summary>
        /// Opens the layout designer for the template that PrintEdit.TargetFor picks, using the
        /// same roll/A4 choice as PrintCurrentTemplate.
        /// </summary>
        void EditLayout()
        {
            if (_doc.Id == 0 || _dirty) { Ui.Error(L.T("msg.saveBeforePrint")); return; }
            Ui.Run(() =>
            {
                var d = Svc.Get(_doc.Id);
                bool roll = false;
                int? origTid; bool origAssigned;
                if (Pelralin.Core.Printing.PrintEventLog.OriginalOf(S.Db, d.Id, out origTid, out origAssigned) && origTid.HasValue)
                {
                    var tv = Pelralin.Core.Printing.TemplateStore.Version(S.Db, origTid.Value);
                    roll = tv != null && tv.Template.Roll;     // orientation is template-owned
                }
                var target = Pelralin.Core.Printing.PrintEdit.TargetFor(S, d, roll, (Pelralin.Core.Printing.IPrintMeasurer)DocPrint.Measurer);
                var mf = MdiParent as MainForm;
                // The designer window key includes the template id. Any open designer with that
                // key is closed first, so the new window starts from the current template and the
                // document just loaded.
                var key = "designer" + target.TemplateId;
                if (mf != null)
                    foreach (var open in mf.MdiChildren.Where(x => Equals(x.Tag, key)).ToList()) open.Close();
                var designer = mf != null
                    ? mf.Open(key, () => new DesignerForm(target.TemplateId, d))
                    : new DesignerForm(target.TemplateId, d);
                // Outside an MDI parent, the designer opens as a separate window owned by this
                // form.
                if (mf == null) designer.Show(this);
            });
        }
        /// <summary>
        /// PDF export always uses the A4 layout (roll false). The file name is built from the type
        /// code and document number and passed through AppPaths.SafeFileName.
        /// </summary>
        void PdfDoc()
        {
            if (_doc.Id == 0 || _dirty) { Ui.Error(L.T("msg.saveBeforePrint")); return; }
            using (var sd = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = AppPaths.SafeFileName(_dt.Code + "-" + _doc.DocNo) + ".pdf" })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() => { Printing.ToPdf(DocPrint.Create(Svc.Get(_doc.Id), false), sd.FileName, false); Ui.Info(L.T("msg.exported", sd.FileName)); });
            }
        }
        /// <summary>
        /// SI, QT and SO share the sales header. Only QT and SO count as quote types.
        /// </summary>
        bool SalesLayout { get { return _dt.Code == "SI" || _dt.Code == "QT" || _dt.Code == "SO"; } }
        bool IsQuote { get { return _dt.Code == "QT" || _dt.Code == "SO"; } }

        /// <summary>
        /// Adds the sales header controls to the panel in row order and wires their change
        /// handlers. This must run once per form, because every call attaches another set of
        /// handlers.
        /// </summary>
        void BuildSalesHeader(System.Windows.Forms.TableLayoutPanel f)
        {
            if (!SalesLayout) return;
            _poNo.Name = "customerPoNo"; _poNo.MaxLength = 40;
            _poNo.TextChanged += (s, e) => Dirty();
            // Only SI gets the due date. It is marked as user-edited only when the change is not
            // coming from loading or from DefaultDue, which set _loading or _dueSetting first.
            if (_dt.Code == "SI")
            {
                Ui.Add(f, "lbl.customerPoNo", _poNo);
                _lDue = Ui.Lbl("lbl.dueDate"); f.Controls.Add(_lDue);
                _due.Anchor = AnchorStyles.Left; _due.Name = "dueDate"; f.Controls.Add(_due);
                _due.ValueChanged += (s, e) => { if (!_loading && !_dueSetting) _dueEdited = true; Dirty(); };
            }
            // A change to the document date refreshes the Hijri label and may move the default due
            // date.
            _date.ValueChanged += (s, e) => { ShowHijri(); SalesPartyOrDateChanged(); };
            if (IsQuote)
            {
                _qAttn.Name = "qtAttention"; _qPhone.Name = "qtPhone"; _qEmail.Name = "qtEmail"; _qSubject.Name = "qtSubject";
                _qAttn.MaxLength = 100; _qPhone.MaxLength = 30; _qEmail.MaxLength = 100; _qSubject.MaxLength = 200;
                _qPhone.RightToLeft = RightToLeft.No; _qEmail.RightToLeft = RightToLeft.No;
                Ui.Add(f, "lbl.qtAttention", _qAttn);
                Ui.Add(f, "lbl.phone", _qPhone);
                Ui.Add(f, "lbl.email", _qEmail);
                Ui.Add(f, "lbl.customerPoNo", _poNo);
                // The valid-until field exists only for QT. This is why the later row and
                // column-span figures differ between QT and SO.
                if (_dt.Code == "QT")
                {
                    Ui.Add(f, "lbl.validUntil", _qValid);
                    _qValid.Name = "validUntil";
                    _qValid.ValueChanged += (s, e) => { Dirty(); ShowQuoteStatus(); };
                }
                _qDelivery.ShowCheckBox = true;
                _qDelivery.Name = "deliveryDate";
                Ui.Add(f, "lbl.deliveryDate", _qDelivery);
                _qDelivery.ValueChanged += (s, e) => Dirty();
                Ui.MakeRoom(f, _dt.Code == "QT" ? 4 : 2);
                Ui.Add(f, "lbl.qtSubject", _qSubject);
                // The subject spans 3 columns for QT and 1 for SO.
                f.SetColumnSpan(_qSubject, _dt.Code == "QT" ? 3 : 1);
                var terms = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new System.Windows.Forms.Padding(0), Name = "paymentTerms" };
                // Each term gets a label, its text box and a trailing percent sign, all inside one
                // flow panel, and every edit to a term marks the form dirty.
                foreach (var trm in new[] { new { B = _tSign, K = "lbl.termsSign", N = "termsSign" }, new { B = _tSupply, K = "lbl.termsSupply", N = "termsSupply" }, new { B = _tDelivery, K = "lbl.termsDelivery", N = "termsDelivery" } })
                {
                    var l = Ui.Lbl(trm.K); l.Anchor = AnchorStyles.None; terms.Controls.Add(l);
                    trm.B.Name = trm.N;
                    terms.Controls.Add(trm.B);
                    var pct = new System.Windows.Forms.Label { Text = "%", AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 7, 12, 3) };
                    terms.Controls.Add(pct);
                    trm.B.TextChanged += (s, e) => Dirty();
                }
                Ui.MakeRoom(f, _dt.Code == "QT" ? 6 : 4);
                f.Controls.Add(Ui.Lbl("lbl.paymentTerms"));
                f.Controls.Add(terms);
                // The terms panel spans 5 columns for QT and 3 for SO.
                f.SetColumnSpan(terms, _dt.Code == "QT" ? 5 : 3);
                foreach (var t in new[] { _qAttn, _qPhone, _qEmail, _qSubject })
                    t.TextChanged += (s, e) => Dirty();
            }
        }
        /// <summary>
        /// Dates outside the range UmAlQuraCalendar supports come back as an empty string, and so
        /// does an ArgumentException. For a valid date the result is zero-padded as year/month/day,
        /// for example a year with 4 digits and a month of 3 shown as 03.
        /// </summary>
        static string HijriText(DateTime d)
        {
            try
            {
                var hc = new UmAlQuraCalendar();
                if (d < hc.MinSupportedDateTime || d > hc.MaxSupportedDateTime) return "";
                return hc.GetYear(d).ToString("0000", CultureInfo.InvariantCulture) + "/" +
                       hc.GetMonth(d).ToString("00", CultureInfo.InvariantCulture) + "/" +
                       hc.GetDayOfMonth(d).ToString("00", CultureInfo.InvariantCulture) + " هـ";
            }
            catch (ArgumentException) { return ""; }
        }
        void ShowHijri()
        {
            if (!SalesLayout) return;
            // Posted documents show their posting time, and others show the current time. The
            // Hijri part always comes from the document date.
            var t = _doc != null && _doc.PostedAt.HasValue ? _doc.PostedAt.Value : DateTime.Now;
            _hijri.Text = t.ToString("HH:mm", CultureInfo.InvariantCulture) + "   |   " + HijriText(_date.Value.Date);
        }
        void ShowInvoiceKind()
        {
            if (_dt.Code != "SI") return;
            SalesPartyOrDateChanged();
            // SI counts as the standard kind when the party has a non-blank VAT number or is
            // flagged as a tax customer. With no party card it is the simplified kind.
            var kind = _partyCard != null && (!string.IsNullOrWhiteSpace(_partyCard.VatNo) || _partyCard.IsTaxCustomer);
            _invKind.Text = L.T(kind ? "lbl.kindStandard" : "lbl.kindSimplified");
            _invKind.ForeColor = kind ? Ui.BrandNavy : Color.DimGray;
        }
        /// <summary>
        /// Sets the due date only for SI, and only while the user has not edited it. _dueSetting
        /// stays raised during the assignment so the ValueChanged handler does not mark the value
        /// as edited.
        /// </summary>
        void DefaultDue()
        {
            if (_dt.Code != "SI" || _dueEdited) return;
            // When the party has no payment days, or the value is zero or negative, the default is
            // 30. With 45 days the due date becomes the document date plus 45.
            var days = _partyCard != null && _partyCard.PaymentDays > 0 ? _partyCard.PaymentDays : 30;
            _dueSetting = true;
            try { _due.Value = _date.Value.Date.AddDays(days); }
            finally { _dueSetting = false; }
        }
        void SalesPayChanged()
        {
            if (_dt.Code != "SI" || _lDue == null) return;
            // "R" is the pay mode that shows the due date. FillSalesFields stores a due date only for
            // that mode and null otherwise.
            var cr = Ui.StrVal(_pay) == "R";
            _lDue.Visible = cr; _due.Visible = cr;
            // While loading, the due date is left alone, so a stored value is not overwritten by
            // the default.
            if (cr && !_loading) DefaultDue();
        }
        void SalesPartyOrDateChanged()
        {
            if (!_loading && _dt.Code == "SI" && Ui.StrVal(_pay) == "R") DefaultDue();
        }
        /// <summary>
        /// Text and colour follow a priority order: status "C" first, then conversion to another
        /// document, then expiry for QT, then open.
        /// </summary>
        void ShowQuoteStatus()
        {
            if (!IsQuote || _doc == null) return;
            // ConvertedTo is queried only for saved documents. A result of 0 means the document
            // has not been converted.
            var convTo = _doc.Id > 0 ? Svc.ConvertedTo(_doc.Id) : 0;
            string text; var col = Color.DimGray;
            if (_doc.Status == "C") { text = L.T("status.C"); col = Ui.Warn; }
            else if (convTo > 0) { text = L.T("lbl.quoteConverted", DocumentService.NoText(S.Db.ScalarInt("SELECT DocNo FROM Documents WHERE Id=?", convTo))); col = Ui.Ok; }
            else
            {
                // A QT is expired once its valid-until date is before today; on the valid-until
                // day itself it is still open. The left-to-right mark keeps the date in order
                // inside right-to-left text.
                if (_dt.Code == "QT" && _qValid.Value.Date < DateTime.Today) { text = L.T("lbl.quoteExpired"); col = Ui.Warn; }
                else text = _dt.Code == "QT" ? L.T("lbl.quoteOpenUntil", "\u200E" + _qValid.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) : L.T("lbl.orderOpen");
            }
            _qStatus.Text = text; _qStatus.ForeColor = col;
            if (_bConvert != null) _bConvert.Enabled = convTo == 0 && _doc.Id > 0 && _doc.Status != "C";
            // A converted quote or order is locked. Saving and grid edits are turned off, and the
            // save-and-print button's caption changes to the print caption.
            if (convTo > 0)
            {
                _bSave.Enabled = false;
                if (_bSavePrint != null) _bSavePrint.Text = L.T("btn.printF11");
                _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false;
                if (_bDelete != null) _bDelete.Enabled = false;
            }
        }

        /// <summary>
        /// Copies a loaded Document into the sales controls, then refreshes the dependent labels
        /// and buttons. Every field is disabled when the document is not a draft.
        /// </summary>
        void ShowSalesFields(Document d)
        {
            if (!SalesLayout) return;
            var readOnly = !d.IsDraft;
            _poNo.Text = d.CustomerPoNo ?? "";
            if (_dt.Code == "SI")
            {
                // A stored due date counts as user-edited so later party or date changes keep it.
                // With no stored date, DefaultDue fills one in.
                _dueEdited = d.DueDate.HasValue;
                if (d.DueDate.HasValue) { _dueSetting = true; try { _due.Value = d.DueDate.Value; } finally { _dueSetting = false; } }
                else DefaultDue();
                SalesPayChanged();
                ShowInvoiceKind();
            }
            if (IsQuote)
            {
                _qAttn.Text = d.QtAttention ?? "";
                _qPhone.Text = d.QtPhone ?? "";
                _qEmail.Text = d.QtEmail ?? "";
                _qSubject.Text = d.QtSubject ?? "";
                // QT without a stored value defaults to 7 days after the document date.
                if (_dt.Code == "QT") _qValid.Value = d.ValidUntil ?? d.DocDate.AddDays(7);
                _qDelivery.Value = d.DeliveryDate ?? d.DocDate;
                // An empty delivery date is shown as the document date with the checkbox cleared.
                // FillSalesFields saves null when the box is unchecked.
                _qDelivery.Checked = d.DeliveryDate.HasValue;
                // Zero percentages show as empty. Others use up to two decimals, so 12.5 shows as
                // 12.5 and 10 shows as 10.
                _tSign.Text = d.TermsSignPct == 0 ? "" : d.TermsSignPct.ToString("0.##");
                _tSupply.Text = d.TermsSupplyPct == 0 ? "" : d.TermsSupplyPct.ToString("0.##");
                _tDelivery.Text = d.TermsDeliveryPct == 0 ? "" : d.TermsDeliveryPct.ToString("0.##");
                // The default subject is filled in only for a new document with no subject.
                if (string.IsNullOrEmpty(d.QtSubject) && d.Id == 0)
                    _qSubject.Text = L.T(_dt.Code == "QT" ? "lbl.qtSubjectDefault" : "lbl.soSubjectDefault");
            }
            // Every control in this list is touched even when it is not on the current layout, so
            // all of them must already exist for every SalesLayout type.
            foreach (var c in new System.Windows.Forms.Control[] { _poNo, _due, _qAttn, _qPhone, _qEmail, _qSubject, _qValid, _qDelivery, _tSign, _tSupply, _tDelivery })
                c.Enabled = !readOnly;
            ShowHijri();
            ShowQuoteStatus();
            bool saved = d.Id > 0;
            if (_bDebit != null) _bDebit.Enabled = d.Status == "P";
            if (_bToQuote != null) _bToQuote.Enabled = saved;
            // These buttons change draft content, so they follow the read-only state.
            foreach (var m in new[] { _bOpenQuotes, _bFromPurchase, _bInvDisc }) if (m != null) m.Enabled = !readOnly;
            if (_bExcel != null) _bExcel.Enabled = saved;
            UpdateSide(d);
        }
        /// <summary>
        /// Copies the sales controls back into d before saving. Text fields are trimmed, and the
        /// dates keep only their date part.
        /// </summary>
        void FillSalesFields(Document d)
        {
            if (!SalesLayout) return;
            d.CustomerPoNo = _poNo.Text.Trim();
            // The link to the source document is taken from the loaded _doc, because no control
            // holds it.
            d.ConvertedFromId = _doc.ConvertedFromId;
            // The due date is stored only for pay mode "R"; every other mode stores null.
            if (_dt.Code == "SI") d.DueDate = d.PayMode == "R" ? (DateTime?)_due.Value.Date : null;
            if (IsQuote)
            {
                d.QtAttention = _qAttn.Text.Trim();
                d.QtPhone = _qPhone.Text.Trim();
                d.QtEmail = _qEmail.Text.Trim();
                d.QtSubject = _qSubject.Text.Trim();
                d.ValidUntil = _dt.Code == "QT" ? (DateTime?)_qValid.Value.Date : null;
                d.DeliveryDate = _qDelivery.Checked ? (DateTime?)_qDelivery.Value.Date : null;
                // The percentages go through Ui.ParseDec, so an empty box, which is how
                // ShowSalesFields shows zero, round-trips through the parser.
                d.TermsSignPct = Ui.ParseDec(_tSign.Text);
                d.TermsSupplyPct = Ui.ParseDec(_tSupply.Text);
                d.TermsDeliveryPct = Ui.ParseDec(_tDelivery.Text);
            }
        }
        /// <summary>
        /// Quote types get a read-only stock column and a line-note column, with notes limited to
        /// 255 characters.
        /// </summary>
        void AddQuoteColumns()
        {
            if (!IsQuote) return;
            _grid.Columns.Add(Ui.Col("stock", "col.stock", 0.7f, ColKind.Int, true));
            _grid.Columns.Add(Ui.Col("note", "col.lineNote", 1.6f));
            if (_grid.Columns["note"] is DataGridViewTextBoxColumn nc) nc.MaxInputLength = 255;
        }
        void FillQuoteRow(DataGridViewRow row, DocLine l)
        {
            if (!IsQuote) return;
            // Without a line there is no note to copy, but the stock is still computed.
            if (l != null && _grid.Columns.Contains("note")) row.Cells["note"].Value = l.LineNote ?? "";
            RowStock(row);
        }
        /// <summary>
        /// Shows on-hand stock for the row's item in the selected warehouse, converted into the
        /// row's unit.
        /// </summary>
        void RowStock(DataGridViewRow row)
        {
            if (!_grid.Columns.Contains("stock")) return;
            var r = row.Tag as ItemRow;
            var unit = RowUnit(row);
            if (r == null || r.Item == null) { row.Cells["stock"].Value = null; return; }
            decimal each = 0;
            // A BusinessException from the inventory lookup shows as 0 stock, not as an error.
            try { each = new InventoryService(S).OnHand(r.Item.Id, Ui.IntVal(_wh)); } catch (BusinessException) { each = 0; }
            // _loading is raised while the cell is written and then put back to its earlier value.
            // This keeps handlers that check _loading from treating the stock value as a user
            // edit.
            var prev = _loading;
            _loading = true;
            // On-hand is kept in base units and divided by the unit factor, then rounded with
            // Money.R4. For example, 24 on hand with a factor of 12 shows 2. With no unit, or a
            // factor of zero or less, the divisor is 1 and 24 is shown.
            row.Cells["stock"].Value = Money.R4(each / (unit == null || unit.Factor <= 0 ? 1 : unit.Factor));
            _loading = prev;
        }
        /// <summary>
        /// Recomputes stock on every real row and skips the grid's new-row placeholder, which has
        /// no item.
        /// </summary>
        void RefreshQuoteStock()
        {
            if (!IsQuote) return;
            foreach (DataGridViewRow r in _grid.Rows) if (!r.IsNewRow) RowStock(r);
        }
    }
}
