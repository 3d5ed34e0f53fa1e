/*
 * Edits the layout of a print template for one document type and shows a live preview beside the
 * editors. On load a document type is selected, LoadNames fills the template list and LoadTemplate
 * copies the chosen template into the controls while _loading is set. Edits call Changed, which
 * marks the form dirty and restarts a 400 ms timer, and the timer's tick rebuilds the preview from
 * a sample document plus ReadControls. Save, save-as, delete, set-default and restore go through
 * PrintTemplateService and then reload the list. In embedded mode the bar holds only a save button
 * (given settings.edit), with no convert or close button and no header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    /// <summary>نموذج تخصيص التخطيط — Layout only; الترويسة من الإعدادات.</summary>
    public sealed class PrintLayoutForm : Form
    {
        /// <summary>
        /// Combos are filled with Ui.Opt pairs, so ReadControls gets back language-independent
        /// codes through Ui.StrVal while the user sees localized text.
        /// </summary>
        private readonly ComboBox _type, _tpl, _paper, _font, _logoPos, _hAlign, _style, _qrPos, _wmSource, _wmPos;
        /// <summary>
        /// Each checkbox mirrors one boolean of PrintTemplate; LoadTemplate writes them and
        /// ReadControls reads them back.
        /// </summary>
        private readonly CheckBox _land, _logo, _cname, _addr, _vat, _cr, _phone, _party, _pvat, _paddr, _pphone, _wh, _pay, _ref,
            _notes, _terms, _sign, _pages, _water, _qr, _words, _bi, _bold, _wm;
        /// <summary>
        /// The minimum and maximum given here are repeated as clamps in LoadTemplate, because
        /// assigning NumericUpDown.Value outside that range throws ArgumentOutOfRangeException.
        /// </summary>
        private readonly NumericUpDown _mt, _mr, _mb, _ml, _logoH, _size, _tsize, _hsize, _qrSize, _validity, _wmOpacity, _wmSize;
        private readonly TextBox _title, _headerNote, _footer, _signL, _signR, _termsText;
        /// <summary>
        /// One row per PrintColumn; the "key" cell shows localized text, so the real column key is
        /// kept in the row's Tag.
        /// </summary>
        private readonly DataGridView _cols;
        private readonly PrintPreviewControl _preview;
        /// <summary>
        /// One-based page number for the user; its handler converts it to the preview's zero-based
        /// StartPage.
        /// </summary>
        private readonly NumericUpDown _pageNo;
        private readonly Label _logoInfo;
        /// <summary>
        /// Debounce timer: Changed restarts it and its tick redraws the preview once.
        /// </summary>
        private readonly Timer _refresh;

        /// <summary>
        /// The template last loaded from the store; ReadControls clones it, so fields with no
        /// control here, such as Name, are carried into what is saved or previewed.
        /// </summary>
        private PrintTemplate _cur;
        /// <summary>
        /// _loading is set while code fills controls so their change events neither mark the form
        /// dirty nor reload templates; _dirty is set by user edits and cleared by loading or
        /// saving.
        /// </summary>
        private bool _loading, _dirty;
        private Session S { get { return AppState.Session; } }

        private static CheckBox Chk(string key)
        {
            return new CheckBox { Text = L.T(key), AutoSize = true, Margin = new Padding(3, 4, 3, 2) };
        }

        /// <summary>
        /// Whole numbers only; the font-size editors raise DecimalPlaces to 1 and Increment to 0.5
        /// after creation.
        /// </summary>
        private static NumericUpDown Num(int min, int max)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Width = 70, DecimalPlaces = 0,
                Margin = new Padding(3), RightToLeft = RightToLeft.No, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        }

        private static TextBox Multi()
        {
            return new TextBox { Multiline = true, Height = 54, Width = 300, ScrollBars = ScrollBars.Vertical, Margin = new Padding(3) };
        }

        public PrintLayoutForm(string docType) : this(docType, false) { }
        public PrintLayoutForm(string docType, bool embedded) : this(docType, embedded, null) { }
        /// <summary>
        /// docTypes limits the document-type list to those codes; null shows every type in
        /// DocType.All.
        /// </summary>
        public PrintLayoutForm(string docType, bool embedded, string[] docTypes)
        {
            _type = Ui.Combo(220);
            _tpl = Ui.Combo(200);
            _paper = Ui.Combo(120);
            _font = Ui.Combo(170);
            _logoPos = Ui.Combo(120);
            _hAlign = Ui.Combo(120);
            _style = Ui.Combo(170);
            _qrPos = Ui.Combo(140);
            _wmSource = Ui.Combo(170);
            _wmPos = Ui.Combo(140);
            _land = Chk("lbl.landscape");
            _logo = Chk("tpl.showLogo"); _cname = Chk("tpl.showCompanyName"); _addr = Chk("tpl.showAddress");
            _vat = Chk("tpl.showVatNo"); _cr = Chk("tpl.showCrNo"); _phone = Chk("tpl.showPhone");
            _party = Chk("tpl.showParty"); _pvat = Chk("tpl.showPartyVat");
            _paddr = Chk("tpl.showPartyAddress"); _pphone = Chk("tpl.showPartyPhone");
            _wh = Chk("tpl.showWarehouse"); _pay = Chk("tpl.showPayment"); _ref = Chk("tpl.showReference");
            _notes = Chk("tpl.showNotes"); _terms = Chk("tpl.showPaymentTerms");
            _sign = Chk("tpl.showSignatures"); _pages = Chk("tpl.showPageNumbers"); _water = Chk("tpl.showWatermark");
            _qr = Chk("lbl.showQr"); _words = Chk("lbl.showAmountWords"); _bi = Chk("lbl.bilingualHeaders");
            _bold = Chk("lbl.boldTable");
            _wm = Chk("lbl.watermarkEnabled");
            _mt = Num(0, 60); _mr = Num(0, 60); _mb = Num(0, 60); _ml = Num(0, 60);
            _logoH = Num(5, 80);
            _size = Num(5, 30) ; _size.DecimalPlaces = 1; _size.Increment = 0.5M;
            _tsize = Num(6, 40); _tsize.DecimalPlaces = 1; _tsize.Increment = 0.5M;
            _hsize = Num(5, 30); _hsize.DecimalPlaces = 1; _hsize.Increment = 0.5M;
            _qrSize = Num(25, 60);
            _validity = Num(0, 365);
            _wmOpacity = Num(2, 40);
            _wmSize = Num(10, 100);
            _title = Ui.Txt(260);
            _headerNote = Multi(); _footer = Multi();
            _signL = Ui.Txt(200); _signR = Ui.Txt(200);
            _termsText = Multi();
            _cols = new DataGridView();
            _preview = new PrintPreviewControl { Dock = DockStyle.Fill, UseAntiAlias = true, Zoom = 0.6,
                BackColor = Color.FromArgb(200, 205, 212) };
            _pageNo = Num(1, 999);
            _logoInfo = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(3, 7, 3, 3) };
            _refresh = new Timer { Interval = 400 };

            Ui.Prepare(this, "frm.printLayout");
            Embedded = embedded;

            // الأنماط والمواضع — مفاتيح من ملفات اللغة
            _style.Fill(new[] { "Boxed", "Classic" }.Select(p => new Ui.Opt(p, L.T("tpl.style." + p))), false);
            // Options are stored as code plus localized label, so a saved template keeps codes
            // such as "BottomLeft" whatever the interface language.
            _qrPos.Fill(new[] { "BottomLeft", "BottomRight" }.Select(p => new Ui.Opt(p, L.T("tpl.qr." + p))), false);
            _wmSource.Fill(new[] { "Logo", "Custom" }.Select(p => new Ui.Opt(p, L.T("tpl.wm." + p))), false);
            _wmPos.Fill(new[] { "Center", "Top", "Bottom" }.Select(p => new Ui.Opt(p, L.T("tpl.wmpos." + p))), false);
            _type.Fill((docTypes == null ? DocType.All : DocType.All.Where(d => docTypes.Contains(d.Code)))
                .Select(d => new Ui.Opt(d.Code, d.Name(L.Arabic))), false);
            _paper.Fill(new[] { "A4", "A5", "Letter", "Roll80" }.Select(p => new Ui.Opt(p, L.T("paper." + p))), false);
            _logoPos.Fill(new[] { "Right", "Center", "Left" }.Select(p => new Ui.Opt(p, L.T("align." + p))), false);
            _hAlign.Fill(new[] { "Right", "Center", "Left" }.Select(p => new Ui.Opt(p, L.T("align." + p))), false);
            // Only families from this fixed set that are installed on the machine are offered; a
            // template whose font is not among them gets the first entry in LoadTemplate.
            using (var inst = new System.Drawing.Text.InstalledFontCollection())
                _font.Fill(inst.Families.Select(f => f.Name)
                    .Where(n => n == "Segoe UI" || n == "Tahoma" || n == "Arial" || n == "Times New Roman"
                        || n == "Traditional Arabic" || n == "Simplified Arabic" || n == "Calibri")
                    .Select(n => new Ui.Opt(n, n)), false);

            // ---- شريط العمل ----
            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Lbl("lbl.docType", false)); bar.Controls.Add(_type);
            bar.Controls.Add(Ui.Lbl("lbl.templateName", false)); bar.Controls.Add(_tpl);
            // Editing buttons depend on the settings.edit permission.
            bool can = S.Can("settings.edit");
            if (embedded)
            {
                // Embedded mode gets only a plain save button, added only when the user may edit,
                // and it is given a name.
                if (can) { var saveBtn = Ui.Btn("btn.save", delegate { Save(false); }); saveBtn.Name = "saveOriginal"; bar.Controls.Add(saveBtn); }
            }
            else
            {
                // The standalone form shows all five template actions, each disabled rather than
                // hidden when settings.edit is missing.
                foreach (var b in new[] {
                    Ui.Btn("btn.save", delegate { Save(false); }),
                    Ui.Btn("btn.saveAs", delegate { Save(true); }),
                    Ui.Btn("btn.delete", delegate { DeleteTpl(); }),
                    Ui.Btn("btn.setDefault", delegate { SetDefault(); }),
                    Ui.Btn("btn.restoreDefault", delegate { RestoreDefault(); }) })
                {
                    b.Enabled = can;
                    bar.Controls.Add(b);
                }
            }
            // Converting needs print.design. The button is created in both modes but is disposed
            // in embedded mode, and its tooltip is disposed with the form.
            var convert = Ui.Btn("lay.convert", delegate { ConvertToDesigner(); });
            convert.Name = "convert";
            convert.Enabled = S.Can("print.design");
            convert.Font = Ui.BoldFont;
            var tt = new ToolTip();
            tt.SetToolTip(convert, L.T("lay.convertTip"));
            Disposed += delegate { tt.Dispose(); };
            if (!embedded)
            {
                bar.Controls.Add(convert);
                bar.Controls.Add(Ui.Btn("btn.close", delegate { Close(); }));
            }
            else
            {
                convert.Dispose();
            }
            var note = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Height = Ui.Px(44),
                Padding = new Padding(Ui.Px(8), Ui.Px(4), Ui.Px(8), Ui.Px(4)),
                Text = L.T(embedded ? "lay.originalNote" : "lay.fallbackNote"),
                ForeColor = Color.FromArgb(40, 60, 90), BackColor = Color.FromArgb(255, 248, 220),
                TextAlign = ContentAlignment.MiddleLeft, Name = "fallbackNote"
            };
            // Keeps the note tall enough for its wrapped text: the text is measured at the client
            // width minus horizontal padding (at least 10), then vertical padding plus 2 is added.
            // Height is written only when it differs, so the resize that this assignment raises
            // ends there.
            note.Resize += delegate
            {
                int wanted = TextRenderer.MeasureText(note.Text, note.Font,
                    new Size(Math.Max(10, note.ClientSize.Width - note.Padding.Horizontal), 0),
                    TextFormatFlags.WordBreak).Height + note.Padding.Vertical + 2;
                if (note.Height != wanted) note.Height = wanted;
            };

            // ---- الألسنة: كل ما يخص شكل الورقة (ووضع الترويسة والحقول) ----
            var tabs = new TabControl { Dock = DockStyle.Fill, RightToLeftLayout = L.Arabic };

            // Page tab: style, paper, orientation, margins, fonts and sizes. Each lone checkbox is
            // preceded by an empty label that takes the place a caption takes elsewhere.
            var pg = Ui.Form2(1); pg.Dock = DockStyle.Top;
            Ui.Add(pg, "lbl.tplStyle", _style);
            Ui.Add(pg, "lbl.pageSize", _paper);
            pg.Controls.Add(new Label()); pg.Controls.Add(_land);
            Ui.Add(pg, "lbl.marginTop", _mt); Ui.Add(pg, "lbl.marginBottom", _mb);
            Ui.Add(pg, "lbl.marginRight", _mr); Ui.Add(pg, "lbl.marginLeft", _ml);
            Ui.Add(pg, "lbl.font", _font); Ui.Add(pg, "lbl.tableFontSize", _size);
            Ui.Add(pg, "lbl.titleSize", _tsize); Ui.Add(pg, "lbl.headerFontSize", _hsize);
            pg.Controls.Add(new Label()); pg.Controls.Add(_bold);
            pg.Controls.Add(new Label()); pg.Controls.Add(_bi);
            tabs.TabPages.Add(Tab("tab.page", pg));

            // Header tab: logo, watermark settings, which header fields appear, plus the title
            // override and header note.
            var hd = Ui.Form2(1); hd.Dock = DockStyle.Top;
            var logoBtns = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            // The logo buttons change the company logo through CompanyService, not this template,
            // so they take effect at once without Save.
            logoBtns.Controls.Add(Ui.Btn("btn.chooseLogo", delegate { ChooseLogo(); }));
            logoBtns.Controls.Add(Ui.Btn("btn.removeLogo", delegate { RemoveLogo(); }));
            logoBtns.Controls.Add(_logoInfo);
            hd.Controls.Add(Ui.Lbl("lbl.companyLogo", false)); hd.Controls.Add(logoBtns);
            hd.Controls.Add(new Label()); hd.Controls.Add(_logo);
            Ui.Add(hd, "lbl.logoPosition", _logoPos);
            Ui.Add(hd, "lbl.logoHeight", _logoH);
            Ui.Add(hd, "lbl.headerAlign", _hAlign);
            Ui.Section(hd, "lbl.watermarkSection");
            hd.Controls.Add(new Label()); hd.Controls.Add(_wm);
            Ui.Add(hd, "lbl.watermarkSource", _wmSource);
            Ui.Add(hd, "lbl.watermarkOpacity", _wmOpacity);
            Ui.Add(hd, "lbl.watermarkSize", _wmSize);
            Ui.Add(hd, "lbl.watermarkPosition", _wmPos);
            var wmBtns = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            wmBtns.Controls.Add(Ui.Btn("btn.chooseWatermark", delegate { ChooseWatermark(); }));
            // The watermark image is company data as well, so removing it refreshes the preview
            // without marking the template dirty.
            wmBtns.Controls.Add(Ui.Btn("btn.removeWatermark", delegate
            {
                Ui.Run(() => { CompanyService.SetWatermark(S, null); RefreshPreview(); });
            }));
            Ui.Add(hd, "lbl.watermarkImage", wmBtns);
            Ui.Section(hd, "lbl.headerFields");
            foreach (CheckBox c in new[] { _cname, _addr, _vat, _cr, _phone, _party, _pvat, _paddr, _pphone, _wh, _pay, _ref })
            { hd.Controls.Add(new Label()); hd.Controls.Add(c); }
            Ui.Add(hd, "lbl.titleOverride", _title);
            Ui.Add(hd, "lbl.headerNote", _headerNote);
            tabs.TabPages.Add(Tab("tab.header", hd));

            // ---- عمود الأعمدة: مرئي، عنوان عربي/إنجليزي، عرض، محاذاة + ترتيب ----
            Ui.StyleGrid(_cols);
            _cols.AllowUserToAddRows = false; _cols.AllowUserToDeleteRows = false;
            _cols.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _cols.MultiSelect = false;
            _cols.Columns.Add(new DataGridViewCheckBoxColumn { Name = "vis", HeaderText = L.T("col.visible"), FillWeight = 45 });
            _cols.Columns.Add(Ui.Col("key", "col.column", 1.1f, ColKind.Text, true));
            _cols.Columns.Add(Ui.Col("har", "col.headerAr", 1.2f, ColKind.Text));
            _cols.Columns.Add(Ui.Col("hen", "col.headerEn", 1.2f, ColKind.Text));
            _cols.Columns.Add(Ui.Col("w", "col.width", 0.6f, ColKind.Qty));
            var alCol = new DataGridViewComboBoxColumn { Name = "al", HeaderText = L.T("col.align"), FillWeight = 80, FlatStyle = FlatStyle.Flat };
            // The alignment cells hold localized text; ReadControls maps them back to codes by
            // comparing with the same L.T strings.
            foreach (var a in new[] { "Auto", "Right", "Center", "Left" }) alCol.Items.Add(L.T("align." + a));
            _cols.Columns.Add(alCol);
            // Grid edits count as changes only after LoadTemplate has finished filling the rows.
            _cols.CellValueChanged += delegate(object s, DataGridViewCellEventArgs e) { if (!_loading) Changed(); };
            _cols.CurrentCellDirtyStateChanged += delegate
            {
                // Commits checkbox and combo edits as soon as they happen, so CellValueChanged
                // fires, and the preview updates, without waiting for the user to leave the cell.
                if (_cols.IsCurrentCellDirty) _cols.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            // Errors from cell values are swallowed rather than raising the grid's default error
            // dialog.
            _cols.DataError += delegate(object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            var cols = Ui.Bar(DockStyle.Bottom);
            cols.Controls.Add(Ui.Btn("btn.moveUp", delegate { MoveCol(-1); }));
            cols.Controls.Add(Ui.Btn("btn.moveDown", delegate { MoveCol(1); }));
            var colsPane = new Panel { Dock = DockStyle.Fill };
            colsPane.Controls.Add(_cols); colsPane.Controls.Add(cols);
            tabs.TabPages.Add(Tab("tab.columns", colsPane));

            // Footer tab: notes, terms, signatures, page numbers, status watermark, amount in
            // words, QR settings, quotation validity and the footer text.
            var ft = Ui.Form2(1); ft.Dock = DockStyle.Top;
            foreach (CheckBox c in new[] { _notes, _terms, _sign, _pages, _water, _words, _qr })
            { ft.Controls.Add(new Label()); ft.Controls.Add(c); }
            Ui.Add(ft, "lbl.qrSize", _qrSize);
            Ui.Add(ft, "lbl.qrPosition", _qrPos);
            Ui.Add(ft, "lbl.validityDays", _validity);
            Ui.Add(ft, "lbl.termsText", _termsText);
            Ui.Add(ft, "lbl.signRight", _signR);
            Ui.Add(ft, "lbl.signLeft", _signL);
            Ui.Add(ft, "lbl.footerText", _footer);
            tabs.TabPages.Add(Tab("tab.footer", ft));

            // ---- المعاينة ----
            var pb = Ui.Bar(DockStyle.Top);
            pb.Controls.Add(Ui.Lbl("lbl.previewPage", false));
            pb.Controls.Add(_pageNo);
            // Zoom steps by a factor of 1.25 and is held between 0.2 and 3; from 0.6 it goes to
            // 0.75, then 0.9375.
            pb.Controls.Add(Ui.Btn("btn.zoomIn", delegate { _preview.Zoom = Math.Min(3, _preview.Zoom * 1.25); }));
            pb.Controls.Add(Ui.Btn("btn.zoomOut", delegate { _preview.Zoom = Math.Max(0.2, _preview.Zoom / 1.25); }));
            // The full preview builds its own printer from the current controls, so unsaved edits
            // appear in it.
            pb.Controls.Add(Ui.Btn("btn.previewFull", delegate { Ui.Run(() => Printing.Preview(MakePrinter(), this)); }));
            pb.Controls.Add(Ui.Btn("btn.exportPdf", delegate { Pdf(); }));
            _pageNo.Width = Ui.Px(110);
            // Page 1 maps to StartPage 0.
            _pageNo.ValueChanged += delegate { _preview.StartPage = (int)_pageNo.Value - 1; };
            var preview = new Panel { Dock = DockStyle.Fill };
            preview.Controls.Add(_preview); preview.Controls.Add(pb);
            _preview.RightToLeft = RightToLeft.No;

            var split = new SplitContainer { Dock = DockStyle.Fill };
            split.Panel1.Controls.Add(tabs);
            split.Panel2.Controls.Add(preview);

            // In WinForms the last control added docks first, so the bar takes the top edge, the
            // note sits below it and the split fills the rest; in standalone mode the header is
            // added last and lands above the bar.
            Controls.Add(split);
            Controls.Add(note);
            Controls.Add(bar);
            if (!embedded) Controls.Add(Ui.Header(L.T("frm.printLayout")));

            Ui.SplitWhenShown(this, split, delegate { return Math.Max(420, split.Width * 2 / 5); });
            // Embedded sizing is deferred with BeginInvoke until layout has given the split a
            // width. The distance is max(Px(260), min(max(Px(380), 2/5 of width), width −
            // Px(200))); if Px returns its argument, a 1000-wide split gives max(260, min(400,
            // 800)) = 400.
            if (embedded) Load += delegate
            {
                BeginInvoke(new Action(delegate
                {
                    if (!split.IsDisposed && split.Width > 0)
                        Ui.Split(split, Math.Max(Ui.Px(260),
                            Math.Min(Math.Max(Ui.Px(380), split.Width * 2 / 5), split.Width - Ui.Px(200))));
                }));
            };
            if (embedded) split.Resize += delegate
            {
                // When embedded, the preview pane is pushed back to about Px(190) wide if it
                // shrinks below that while the split is wider than Px(450).
                if (!split.IsDisposed && split.Panel2.Width < Ui.Px(190) && split.Width > Ui.Px(450))
                    Ui.Split(split, split.Width - Ui.Px(190) - split.SplitterWidth);
            };

            // أي تغيير يحدّث المعاينة
            foreach (Control c in new Control[] { _paper, _font, _logoPos, _hAlign, _style, _qrPos, _wmSource, _wmPos })
                ((ComboBox)c).SelectedIndexChanged += delegate { Changed(); };
            foreach (CheckBox c in new[]  {  _land, _logo, _cname, _addr, _vat, _cr, _phone, _party, _pvat,
                _paddr, _pphone, _wh, _pay, _ref, _notes, _terms, _sign, _pages, _water, _qr, _words,
                _bi, _bold, _wm })
                c.CheckedChanged += delegate { Changed(); };
            foreach (NumericUpDown c in new[] { _mt, _mr, _mb, _ml, _logoH,
                _size, _tsize, _hsize, _qrSize, _validity, _wmOpacity, _wmSize })
                c.ValueChanged += delegate { Changed(); };
            foreach (TextBox c in new[] { _title, _headerNote, _footer, _signL, _signR, _termsText })
                c.TextChanged += delegate { Changed(); };

            // Changing the document type reloads its template names; changing the template reloads
            // the controls. Both are skipped during programmatic fills.
            _type.SelectedIndexChanged += delegate { if (!_loading) LoadNames(null); };
            _tpl.SelectedIndexChanged += delegate { if (!_loading) LoadTemplate(); };

            // One-shot: the timer stops before redrawing, so a single edit gives a single refresh.
            _refresh.Tick += delegate { _refresh.Stop(); RefreshPreview(); };
            FormClosed += delegate { _refresh.Dispose(); };

            Load += delegate
            {
                // The initial type is chosen with _loading set so the type handler does not run;
                // LoadNames is then called once explicitly, after the logo info is shown.
                _loading = true;
                Ui.Select(_type, docType ?? "SI");
                _loading = false;
                UpdateLogoInfo();
                LoadNames(null);
            };
        }

        private static TabPage Tab(string key, Control c)
        {
            // AutoScroll lets the taller tab forms scroll inside a short window.
            var p = new TabPage(L.T(key)) { Padding = new Padding(6), AutoScroll = true };
            p.Controls.Add(c);
            return p;
        }

        /// <summary>
        /// Falls back to "SI" when no document type is selected.
        /// </summary>
        private string DocTypeCode { get { return Ui.StrVal(_type) ?? "SI"; } }

        /// <summary>
        /// Refills the template list for the current type, marks the default with a star in the
        /// display text only, selects the requested name, else the default, else the first entry,
        /// then loads that template outside the _loading block.
        /// </summary>
        private void LoadNames(string select)
        {
            _loading = true;
            var names = PrintTemplateService.Names(S.Db, DocTypeCode);
            string def = PrintTemplateService.DefaultName(S.Db, DocTypeCode);
            _tpl.Fill(names.Select(n => new Ui.Opt(n, n + (n == def ? "  ★" : ""))), false);
            Ui.Select(_tpl, select ?? def);
            if (_tpl.SelectedIndex < 0 && _tpl.Items.Count > 0) _tpl.SelectedIndex = 0;
            _loading = false;
            LoadTemplate();
        }

        private void LoadTemplate()
        {
            // Reads the selected template from the store, replacing any unsaved edits in the
            // controls.
            _cur = PrintTemplateService.Get(S.Db, DocTypeCode, Ui.StrVal(_tpl));

            _loading = true;
            var t = _cur;
            Ui.Select(_paper, t.Paper);
            _land.Checked = t.Landscape;
            _mt.Value = t.MarginTop; _mr.Value = t.MarginRight; _mb.Value = t.MarginBottom; _ml.Value = t.MarginLeft;
            Ui.Select(_font, t.FontFamily);
            if (_font.SelectedIndex < 0 && _font.Items.Count > 0) _font.SelectedIndex = 0;
            // Stored sizes are clamped into each editor's range before assignment; a font size of
            // 4 shows as 5 and 34 as 30.
            _size.Value = (decimal)Math.Max(5f, Math.Min(30f, t.FontSize));
            _tsize.Value = (decimal)Math.Max(6f, Math.Min(40f, t.TitleSize));
            _logo.Checked = t.ShowLogo;
            Ui.Select(_logoPos, t.LogoPosition);
            _logoH.Value = Math.Max(5, Math.Min(80, t.LogoHeightMm));
            Ui.Select(_hAlign, t.HeaderAlign);
            _cname.Checked = t.ShowCompanyName; _addr.Checked = t.ShowAddress; _vat.Checked = t.ShowVatNo; _cr.Checked = t.ShowCrNo;
            _phone.Checked = t.ShowPhone; _party.Checked = t.ShowParty; _pvat.Checked = t.ShowPartyVat;
            _paddr.Checked = t.ShowPartyAddress; _pphone.Checked = t.ShowPartyPhone;
            _wh.Checked = t.ShowWarehouse; _pay.Checked = t.ShowPayment; _ref.Checked = t.ShowReference;
            _notes.Checked = t.ShowNotes; _terms.Checked = t.ShowPaymentTerms;
            _sign.Checked = t.ShowSignatures; _pages.Checked = t.ShowPageNumbers; _water.Checked = t.ShowStatusWatermark;
            _title.Text = t.Title; _headerNote.Text = t.HeaderNote; _footer.Text = t.FooterText;
            _signL.Text = t.SignatureLeft; _signR.Text = t.SignatureRight;
            // Any style other than "Classic" is shown as "Boxed"; the QR position, watermark
            // source and watermark position fall back the same way.
            Ui.Select(_style, t.Style == "Classic" ? "Classic" : "Boxed");
            _hsize.Value = (decimal)Math.Max(5f, Math.Min(30f, t.HeaderFontSize));
            _qr.Checked = t.ShowQr || t.DocType == "SI"; // فواتير البيع تُطبع برمز QR دائماً
            _qrSize.Value = Math.Max(25, Math.Min(60, t.QrSizeMm));
            Ui.Select(_qrPos, t.QrPosition == "BottomRight" ? "BottomRight" : "BottomLeft");
            _words.Checked = t.ShowAmountWords;
            _bi.Checked = t.BilingualHeaders;
            _bold.Checked = t.BoldTable;
            _termsText.Text = t.TermsText;
            _validity.Value = Math.Max(0, Math.Min(365, t.ValidityDays));
            _wm.Checked = t.WatermarkEnabled;
            Ui.Select(_wmSource, t.WatermarkSource == "Custom" ? "Custom" : "Logo");
            _wmOpacity.Value = Math.Max(2, Math.Min(40, t.WatermarkOpacity));
            _wmSize.Value = Math.Max(10, Math.Min(100, t.WatermarkSizePct));
            Ui.Select(_wmPos, t.WatermarkPosition == "Top" || t.WatermarkPosition == "Bottom" ? t.WatermarkPosition : "Center");
            // The QR checkbox is locked for sales invoices, and the validity days can be edited
            // only for quotations ("QT").
            _qr.Enabled = t.DocType != "SI";
            _validity.Enabled = t.DocType == "QT";

            _cols.Rows.Clear();
            var aligns = new[] { "Auto", "Right", "Center", "Left" };
            foreach (PrintColumn c in t.Columns)
            {
                // The alignment cell gets the localized text of the stored code, and an unknown
                // code shows as Auto.
                int i = _cols.Rows.Add(c.Visible, L.T("pcol." + c.Key), c.HeaderAr, c.HeaderEn, (decimal)c.Width,
                    L.T("align." + (aligns.Contains(c.Align) ? c.Align : "Auto")));
                _cols.Rows[i].Tag = c.Key;
            }
            _loading = false;
            // Dirty is cleared after the fill, because the fill itself is not a user edit.
            _dirty = false;
            RefreshPreview();
        }

        public bool Embedded { get; private set; }
        public string DocTypeShown { get { return DocTypeCode; } }
        /// <summary>
        /// Lets a host ask whether the user has unsaved edits before switching away.
        /// </summary>
        public bool Dirty { get { return _dirty; } }
        /// <summary>
        /// Drops edits by reloading the selected template from the store.
        /// </summary>
        public void DiscardChanges() { _dirty = false; LoadTemplate(); }
        /// <summary>
        /// Refills the document-type list with only the allowed codes (null allows all), keeps the
        /// current type if it is still allowed or else takes the first, and reloads names only when
        /// the selected type actually changed.
        /// </summary>
        public void LimitDocTypes(string[] docTypes)
        {
            string current = Ui.StrVal(_type);
            _loading = true;
            _type.Fill(DocType.All.Where(d => docTypes == null || System.Linq.Enumerable.Contains(docTypes, d.Code))
                .Select(d => new Ui.Opt(d.Code, d.Name(L.Arabic))), false);
            Ui.Select(_type, current);
            if (_type.SelectedIndex < 0 && _type.Items.Count > 0) _type.SelectedIndex = 0;
            _loading = false;
            if (Ui.StrVal(_type) != current) LoadNames(null);
        }

        public void ShowDocType(string docType)
        {
            // Does nothing before the handle exists; otherwise selecting the type fires the type
            // handler, which loads that type's templates.
            if (IsHandleCreated && Ui.StrVal(_type) != docType)
                Ui.Select(_type, docType);
        }

        /// <summary>
        /// يحوّل لقطة البانيل إلى قالب مبني للمنظم (قالب جديد غير مفعّل احتياطياً) ويعيد رقمه.
        /// </summary>
        public int CreateConvertedTemplate()
        {
            // Converts the current control state, including unsaved edits, not the stored
            // template.
            return Pelralin.Core.Printing.TemplateConvert.CreateDraft(S, Ui.StrVal(_type) ?? "SI",
                ReadControls(), DocPrint.Measurer);
        }

        // تحويل إلى قالب منظم — قالب جديد غير مفعّل
        // مطابق لما في البانيل، يُفتح في المنظم لتعديله.
        private void ConvertToDesigner()
        {
            // Creates the draft, then opens it in the designer through MainForm when this form is
            // an MDI child, or as an owned window otherwise, and reports the new template's name
            // there, or an empty string if it cannot be read back.
            Ui.Run(() =>
            {
                int id = CreateConvertedTemplate();
                var info = Pelralin.Core.Printing.TemplateStore.Get(S.Db, id);
                MainForm main = MdiParent as MainForm;
                var designer = main == null ? null : main.Open("designer" + id, delegate { return new DesignerForm(id); });
                if (designer == null)
                {
                    designer = new DesignerForm(id);
                    designer.Show(this);
                }
                var des = designer as DesignerForm;
                if (des != null) des.SayInfo(L.T("lay.converted", info == null ? "" : info.Name));
            });
        }

        /// <summary>
        /// Builds a template from the controls on a clone of _cur, so _cur itself is never changed.
        /// Every code field has a fallback for an empty combo, and the columns are rebuilt in grid
        /// order.
        /// </summary>
        private PrintTemplate ReadControls()
        {
            var t = _cur.Clone();
            t.DocType = DocTypeCode;
            t.Paper = Ui.StrVal(_paper) ?? "A4";
            t.Landscape = _land.Checked;
            t.MarginTop = (int)_mt.Value; t.MarginRight = (int)_mr.Value;
            t.MarginBottom = (int)_mb.Value; t.MarginLeft = (int)_ml.Value;
            t.FontFamily = Ui.StrVal(_font) ?? "Segoe UI";
            t.FontSize = (float)_size.Value;
            t.TitleSize = (float)_tsize.Value;
            t.ShowLogo = _logo.Checked;
            t.LogoPosition = Ui.StrVal(_logoPos) ?? "Right";
            t.LogoHeightMm = (int)_logoH.Value;
            t.HeaderAlign = Ui.StrVal(_hAlign) ?? "Center";
            t.ShowCompanyName = _cname.Checked; t.ShowAddress = _addr.Checked; t.ShowVatNo = _vat.Checked; t.ShowCrNo = _cr.Checked;
            t.ShowPhone = _phone.Checked; t.ShowParty = _party.Checked; t.ShowPartyVat = _pvat.Checked;
            t.ShowPartyAddress = _paddr.Checked; t.ShowPartyPhone = _pphone.Checked;
            t.ShowWarehouse = _wh.Checked; t.ShowPayment = _pay.Checked; t.ShowReference = _ref.Checked;
            t.ShowNotes = _notes.Checked; t.ShowPaymentTerms = _terms.Checked;
            t.ShowSignatures = _sign.Checked; t.ShowPageNumbers = _pages.Checked; t.ShowStatusWatermark = _water.Checked;
            t.Title = _title.Text;
            t.HeaderNote = _headerNote.Text;
            t.FooterText = _footer.Text;
            t.SignatureLeft = _signL.Text;
            t.SignatureRight = _signR.Text;
            t.Style = Ui.StrVal(_style) ?? "Boxed";
            t.HeaderFontSize = (float)_hsize.Value;
            t.ShowQr = _qr.Checked;
            t.QrSizeMm = (int)_qrSize.Value;
            t.QrPosition = Ui.StrVal(_qrPos) ?? "BottomLeft";
            t.WatermarkEnabled = _wm.Checked;
            t.WatermarkSource = Ui.StrVal(_wmSource) ?? "Logo";
            t.WatermarkOpacity = (int)_wmOpacity.Value;
            t.WatermarkSizePct = (int)_wmSize.Value;
            t.WatermarkPosition = Ui.StrVal(_wmPos) ?? "Center";
            t.ShowAmountWords = _words.Checked;
            t.BilingualHeaders = _bi.Checked;
            t.BoldTable = _bold.Checked;
            t.TermsText = _termsText.Text;
            t.ValidityDays = (int)_validity.Value;
            var aligns = new[] { "Auto", "Right", "Center", "Left" };
            t.Columns = new List<PrintColumn>();
            foreach (DataGridViewRow r in _cols.Rows)
            {
                string alTxt = Convert.ToString(r.Cells["al"].Value);
                // Alignment is recovered by matching the localized text against each code's L.T
                // text; no match gives "Auto".
                string al = aligns.FirstOrDefault(a => L.T("align." + a) == alTxt) ?? "Auto";
                decimal w;
                // Width is read as text with marks stripped and parsed with the invariant culture;
                // text that does not parse, zero or a negative value becomes 1, so "0" gives 1 and
                // "1.5" gives 1.5.
                if (!decimal.TryParse(ItemService.StripMarks(Convert.ToString(r.Cells["w"].Value)), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out w) || w <= 0) w = 1;
                t.Columns.Add(new PrintColumn
                {
                    Key = (string)r.Tag, Visible = Convert.ToBoolean(r.Cells["vis"].Value),
                    HeaderAr = Convert.ToString(r.Cells["har"].Value), HeaderEn = Convert.ToString(r.Cells["hen"].Value),
                    Width = (float)w, Align = al
                });
            }
            return t;
        }

        /// <summary>
        /// Debounces edits: each change restarts the 400 ms timer, so a burst of keystrokes gives
        /// one redraw 400 ms after the last.
        /// </summary>
        private void Changed()
        {
            if (_loading) return;
            _dirty = true;
            _refresh.Stop();
            _refresh.Start();
        }

        /// <summary>
        /// Preview data: the newest saved document of this type by highest Id. If none exists, a
        /// draft numbered 1 is built: item documents get up to four items at quantity 2 with gross
        /// price set to 1.15 × sale price (10 gives 11.5), and other types get one cash-account
        /// line with 100 debit and 100 credit. Totals are then calculated.
        /// </summary>
        private Document Sample()
        {
            var ds = new DocumentService(S);
            int last = S.Db.ScalarInt("SELECT MAX(Id) FROM Documents WHERE DocType=?", DocTypeCode);
            if (last > 0) return ds.Get(last);
            var d = ds.NewDraft(DocTypeCode);
            d.DocNo = 1;
            d.Notes = L.T("tpl.sampleNote");
            if (d.Type.Lines == LineKind.Items)
            {
                foreach (Item it in new ItemService(S).List(true).Take(4))
                    d.Lines.Add(new DocLine { ItemId = it.Id, UnitId = it.BaseUnitId, Factor = 1m, Qty = 2m,
                        UnitPrice = it.SalePrice, GrossPrice = it.SalePrice * 1.15m, VatRate = it.VatRate });
            }
            else
            {
                int cash = new AccountService(S).BySystemKey("CASH").Id;
                d.Lines.Add(new DocLine { AccountId = cash, Debit = 100, Credit = 100, Description = L.T("tpl.sampleNote") });
            }
            DocumentService.Calculate(d);
            return d;
        }

        /// <summary>
        /// Each call builds a fresh sample and reads the controls again, so every refresh queries
        /// the database.
        /// </summary>
        private DocumentPrinter MakePrinter() { return new DocumentPrinter(Sample(), ReadControls()); }

        private void RefreshPreview()
        {
            Ui.Run(() =>
            {
                var pd = MakePrinter();
                // The preview controller keeps the preview from being sent to a printer;
                // InvalidatePreview makes the control render the new document.
                pd.PrintController = new PreviewPrintController();
                _preview.Document = pd;
                _preview.InvalidatePreview();
            });
        }

        /// <summary>
        /// Save writes the current controls under the loaded template's name. Save-as asks for a
        /// name, suggesting the old name plus " 2", or an empty box for the built-in template; a
        /// blank or cancelled answer aborts. The list is reloaded with the saved name selected.
        /// </summary>
        private void Save(bool asNew)
        {
            Ui.Run(() =>
            {
                var t = ReadControls();
                if (asNew)
                {
                    string name = Prompt.Ask(this, L.T("lbl.templateName"), t.Name == "افتراضي" ? "" : t.Name + " 2");
                    if (string.IsNullOrWhiteSpace(name)) return;
                    t.Name = name.Trim();
                }
                PrintTemplateService.Save(S, t);
                _dirty = false;
                LoadNames(t.Name);
                Ui.Info(L.T("msg.templateSaved", t.Name));
            });
        }

        private void DeleteTpl()
        {
            var n = Ui.StrVal(_tpl);
            // The built-in template name cannot be deleted; after a confirmed delete the list
            // falls back to the default template.
            if (n == null || n == "افتراضي") { Ui.Info(L.T("msg.cannotDeleteBuiltIn")); return; }
            if (!Ui.Confirm(L.T("msg.confirmDelete", n))) return;
            Ui.Run(() => { PrintTemplateService.Delete(S, DocTypeCode, n); LoadNames(null); });
        }

        private void SetDefault()
        {
            var n = Ui.StrVal(_tpl);
            if (n == null) return;
            // Reloading with the same name selected moves the star to the new default.
            Ui.Run(() => { PrintTemplateService.SetDefault(S, DocTypeCode,n); LoadNames(n); Ui.Info(L.T("msg.templateDefault", n)); });
        }

        private void RestoreDefault()
        {
            string n = Ui.StrVal(_tpl);
            if (n == null) return;
            if (!Ui.Confirm(L.T("msg.confirmRestoreTemplate", n))) return;
            // Restores the selected template to its built-in settings after confirmation and
            // reloads it into the controls.
            Ui.Run(() => { PrintTemplateService.RestoreBuiltIn(S, DocTypeCode, n); LoadNames(n); });
        }

        /// <summary>
        /// d is −1 to move up and +1 to move down; at an edge the move is ignored, for example i =
        /// 0 with d = −1 gives j = −1 and returns. The same row object is removed and reinserted,
        /// then reselected with its key cell made current.
        /// </summary>
        private void MoveCol(int d)
        {
            int i = Ui.SelectedRow(_cols);
            if (i < 0) return;
            int j = i + d;
            if (j < 0 || j >= _cols.Rows.Count) return;
            var row = _cols.Rows[i];
            _cols.Rows.RemoveAt(i);
            _cols.Rows.Insert(j, row);
            _cols.ClearSelection();
            _cols.Rows[j].Selected = true;
            _cols.CurrentCell = _cols.Rows[j].Cells[1];
            Changed();
        }

        private void UpdateLogoInfo()
        {
            byte[] l = CompanyService.GetLogo(S.Db);
            // Size is shown in whole kilobytes by integer division, so a 1500-byte logo shows as
            // 1.
            _logoInfo.Text = l == null ? L.T("lbl.noLogo") : L.T("lbl.logoSet", l.Length / 1024);
        }

        private void ChooseLogo()
        {
            using (var d = new OpenFileDialog { Filter = L.T("flt.images") + "|*.png;*.jpg;*.jpeg" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() =>
                {
                    // Opening and disposing the image first makes the step stop before saving if
                    // the file does not load as an image; the stored value is the file's raw
                    // bytes.
                    using (System.Drawing.Image.FromFile(d.FileName)) { }
                    CompanyService.SetLogo(S, File.ReadAllBytes(d.FileName));
                    UpdateLogoInfo();
                    RefreshPreview();
                });
            }
        }

        private void ChooseWatermark()
        {
            using (var d = new OpenFileDialog { Filter = L.T("flt.images") + "|*.png;*.jpg;*.jpeg" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() =>
                {
                    using (System.Drawing.Image.FromFile(d.FileName)) { }
                    CompanyService.SetWatermark(S, File.ReadAllBytes(d.FileName));
                    // Switching the source to Custom goes through the combo's change event, so it
                    // also marks the template dirty.
                    Ui.Select(_wmSource, "Custom");
                    RefreshPreview();
                });
            }
        }

        private void RemoveLogo()
        {
            Ui.Run(() => { CompanyService.SetLogo(S, null); UpdateLogoInfo(); RefreshPreview(); });
        }

        private void Pdf()
        {
            // The suggested file name is the document type plus "-layout", passed through
            // AppPaths.SafeFileName.
            using (var sd = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = AppPaths.SafeFileName(DocTypeCode + "-layout") + ".pdf" })
            {
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                Ui.Run(() =>
                {
                    // The PDF is produced from the current controls and sample document, not from
                    // a saved template.
                    Printing.ToPdf(MakePrinter(), sd.FileName, false);
                    Ui.Info(L.T("msg.exported", sd.FileName));
                });
            }
        }

        /// <summary>
        /// The live, unsaved state of the controls as a new template object on each read.
        /// </summary>
        public PrintTemplate Current { get { return ReadControls(); } }
        /// <summary>
        /// Same as the save button: writes under the current name and reloads the list.
        /// </summary>
        public void SaveCurrent() { Save(false); }
    }
}
