/*
 * A WinForms window for one VAT return period, with a year and period selector, a grid of boxes 1
 * to 16, and side lists for warnings, checks and corrections. Every change of period and every
 * action ends in Reload, which rebuilds `_f` from the service and derives all grid rows, labels
 * and button states from it. `_suspend` stops the year and period handlers from reloading while
 * code fills the selector itself, so each change reloads only once. The public Do* methods carry
 * out close, file, pay, refund and reopen from explicit values, and the private handlers only
 * collect those values in dialogs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App {
    /// <summary>
    /// Permission checks are spread over the form: `S.Demand` guards opening the window and the
    /// export, and `S.Can` decides which buttons are enabled.
    /// </summary>
    public sealed class VatReturnForm : Form {
        readonly NumericUpDown _year;
        readonly ComboBox _period;
        readonly Label _status, _deadline;
        readonly DataGridView _grid;
        readonly CheckBox _showDiff;
        readonly ListBox _warnings, _corrections, _checks;
        readonly Label _carried, _footer;
        Button _bClose, _bFile, _bPay, _bRefund, _bReopen, _bPrint, _bBlank, _bExcel, _bSettings;
        Button _bAddCorr, _bConfirm, _bReject, _bDelCorr, _bZero, _bCustoms;
        /// <summary>
        /// When true, the year and period change handlers do nothing; it is set while code fills or
        /// selects periods.
        /// </summary>
        bool _suspend;
        /// <summary>
        /// The computed figures for the selected period. Reload sets it to null before computing,
        /// so it stays null if the computation fails, and most handlers return early on null.
        /// </summary>
        VatReturnFigures _f;
        /// <summary>
        /// Runs parallel to the `_corrections` list, index for index: saved corrections first, then
        /// suggestions. This lets a selected row be mapped back to its object.
        /// </summary>
        readonly System.Collections.Generic.List<object> _corrItems = new System.Collections.Generic.List<object>();

        /// <summary>
        /// Each access builds a new service bound to the current session, so no service state is
        /// kept between calls.
        /// </summary>
        Session S => AppState.Session; VatReturnService Svc => new VatReturnService(S);
        public VatReturnFigures Figures => _f;

        public VatReturnForm() {
            // Nothing is built until the session passes the view permission.
            S.Demand("vat.return.view");
            Ui.Prepare(this, "vr.title");
            _year = new NumericUpDown { Minimum = 2018, Maximum = 2100, Width = 80, Margin = new Padding(3, 5, 3, 3) };
            _period = Ui.Combo(260);
            _status = new Label { AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(12, 8, 6, 3), UseMnemonic = false };
            _deadline = new Label { AutoSize = true, Margin = new Padding(12, 8, 6, 3), UseMnemonic = false };
            _grid = Ui.Grid();
            _showDiff = new CheckBox { Text = L.T("vr.chk.showDiff"), AutoSize = true, Margin = new Padding(12, 7, 3, 3) };
            _warnings = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            _corrections = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            _checks = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, HorizontalScrollbar = true };
            _carried = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(6, 4, 6, 4), UseMnemonic = false };

            var bar = Ui.Bar(DockStyle.Top);
            bar.Controls.Add(Ui.Lbl("vr.lbl.year", false)); bar.Controls.Add(_year);
            bar.Controls.Add(Ui.Lbl("vr.lbl.period", false)); bar.Controls.Add(_period);
            bar.Controls.Add(_status); bar.Controls.Add(_deadline);
            bar.Controls.Add(_showDiff);
            bar.Controls.Add(_bSettings = Ui.Btn("vr.btn.settings", (s, e) => EditSettings()));
            _bSettings.Name = "settings";
            var head = new Label { Text = L.T("vr.heading"), Dock = DockStyle.Top, Height = 30, Font = Ui.BoldFont, TextAlign = ContentAlignment.MiddleCenter, UseMnemonic = false };

            // الجدول
            _grid.Name = "grid";
            _grid.Columns.Add(Ui.Col("box", "vr.col.box", 0.45f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("caption", "vr.col.caption", 4.2f, ColKind.Text));
            _grid.Columns.Add(Ui.Col("amount", "vr.col.amount", 1.3f));
            _grid.Columns.Add(Ui.Col("adjust", "vr.col.adjust", 1.3f));
            _grid.Columns.Add(Ui.Col("vat", "vr.col.vat", 1.4f));
            _grid.Columns.Add(Ui.Col("portal", "vr.col.portal", 1.1f));
            _grid.Columns.Add(Ui.Col("diff", "vr.col.diff", 0.9f));
            // The portal and difference columns stay hidden until the checkbox at `_showDiff` is
            // ticked.
            _grid.Columns["portal"].Visible = false;
            _grid.Columns["diff"].Visible = false;
            _grid.Columns["caption"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            // Header clicks come with row index -1 and are ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenBox(e.RowIndex); };
            _showDiff.CheckedChanged += (s, e) => { _grid.Columns["portal"].Visible = _showDiff.Checked; _grid.Columns["diff"].Visible = _showDiff.Checked; };
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel2 };
            split.Panel1.Controls.Add(_grid);

            // اللوحة الجانبية
            var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            side.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            var gw = new GroupBox { Text = L.T("vr.grp.warnings"), Dock = DockStyle.Fill };
            gw.Controls.Add(_warnings);
            var pw = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
            pw.Controls.Add(_bZero = Ui.Btn("vr.btn.zeroReason", (s, e) => RecordZeroReason()));
            _bZero.Name = "zeroReason";
            pw.Controls.Add(_bCustoms = Ui.Btn("vr.btn.customsDate", (s, e) => SetCustomsDate()));
            _bCustoms.Name = "customsDate";
            gw.Controls.Add(pw);
            _warnings.SelectedIndexChanged += (s, e) => EnableIssueActions();
            var gc = new GroupBox { Text = L.T("vr.grp.corrections"), Dock = DockStyle.Fill };
            var pc = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true };
            pc.Controls.Add(_bAddCorr = Ui.Btn("vr.btn.addCorr", (s, e) => AddCorrection()));
            pc.Controls.Add(_bConfirm = Ui.Btn("vr.btn.confirmSugg", (s, e) => ConfirmSuggestion(true)));
            pc.Controls.Add(_bReject = Ui.Btn("vr.btn.rejectSugg", (s, e) => ConfirmSuggestion(false)));
            pc.Controls.Add(_bDelCorr = Ui.Btn("vr.btn.delCorr", (s, e) => DeleteCorrection()));
            gc.Controls.Add(_corrections); gc.Controls.Add(pc); gc.Controls.Add(_carried);
            var gk = new GroupBox { Text = L.T("vr.grp.checks"), Dock = DockStyle.Fill };
            gk.Controls.Add(_checks);
            side.Controls.Add(gw, 0, 0); side.Controls.Add(gc, 0, 1); side.Controls.Add(gk, 0, 2);
            _warnings.DoubleClick += (s, e) => OpenIssueDocs();
            split.Panel2.Controls.Add(side);
            // Keeps the side panel at about `Ui.Px(430)` wide, but leaves at least 300 for the
            // grid. If the splitter rejects the distance, the exception is swallowed and the
            // default split stays.
            Load += (s, e) => { try { split.SplitterDistance = Math.Max(300, split.Width - Ui.Px(430)); } catch (InvalidOperationException) { } };

            var bot = Ui.Bar(DockStyle.Bottom);
            // Helper that makes a named button on the bottom bar, adds it to the bar and returns
            // it.
            Func<string, string, Action, Button> NB = (key, name, a) => { var b = Ui.Btn(key, (s, e) => a()); b.Name = name; bot.Controls.Add(b); return b; };
            NB("vr.btn.refresh", "refresh", Reload);
            _bClose = NB("vr.btn.close", "close", CloseReturn);
            _bFile = NB("vr.btn.file", "file", RecordFiled);
            _bPay = NB("vr.btn.pay", "pay", () => Settle(false));
            _bRefund = NB("vr.btn.refund", "refund", () => Settle(true));
            _bPrint = NB("vr.btn.print", "print", () => ShowReport(false));
            _bBlank = NB("vr.btn.blank", "blank", () => ShowReport(true));
            _bExcel = NB("vr.btn.excel", "excel", ExportExcel);
            _bReopen = NB("vr.btn.reopen", "reopen", Reopen);
            _footer = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8, 4, 8, 4), ForeColor = Color.DimGray, UseMnemonic = false, Text = L.T("vr.footer") };

            // WinForms docks the controls added last on the outside. The top bar is therefore
            // outermost, then the heading, the bottom bar and footer, and the fill split panel
            // takes what is left.
            Controls.Add(split); Controls.Add(_footer); Controls.Add(bot);
            Controls.Add(head); Controls.Add(bar);

            // Subtracting today's day-of-month lands on the last day of the previous month. For
            // example, on the 15th, 15 days back is the last day of the month before. The first
            // period shown is the one holding that day.
            var v = Svc; var per = v.PeriodOf(DateTime.Today.AddDays(-DateTime.Today.Day));
            // The value is set before the ValueChanged handler is attached below, so this does not
            // trigger FillPeriods.
            _year.Value = per[0].Year;
            FillPeriods(per[0]);
            _year.ValueChanged += (s, e) => { if (!_suspend) FillPeriods(); };
            _period.SelectedIndexChanged += (s, e) => { if (!_suspend) Reload(); };
            KeyDown += (s, e) => {
                if (e.KeyCode == Keys.F5) { Reload(); e.Handled = true; } else if (e.Control && e.KeyCode == Keys.P) { ShowReport(false); e.Handled = true; }
            };
            Reload();
        }

        // ================================================================ المحدّد
        void FillPeriods(DateTime? select = null) {
            var v = Svc;
            int year = (int)_year.Value;
            var first = new DateTime(year, 1, 1);
            var opts = new System.Collections.Generic.List<Ui.Opt>();
            // Walks the year period by period: it asks for the period holding `d`, then jumps to
            // the day after that period ends, and stops once `d` leaves the year.
            for (var d = first; d.Year == year; ) {
                var per = v.PeriodOf(d);
                // A period that began in the previous year is kept only as the first entry, i.e.
                // the one holding January 1. Later periods must start inside the year.
                if (per[0].Year == year || opts.Count == 0) opts.Add(new Ui.Opt(per, v.PeriodName(per[0], per[1])));
                d = per[1].AddDays(1);
            }
            // The previous flag is saved and restored instead of cleared, so an outer caller such
            // as SelectPeriod keeps its own suspension.
            bool prev = _suspend; _suspend = true;
            try {
                Ui.Fill(_period, opts, false);
                int index = 0;
                // Picks the period whose range contains the requested date. When nothing
                // matches, index stays 0 and the first period of the year is selected.
                if (select != null) for (int i = 0; i < opts.Count; i++) { var p = (DateTime[])opts[i].Value; if (p[0] <= select.Value.Date && select.Value.Date <= p[1]) index = i; }
                if (_period.Items.Count > 0) _period.SelectedIndex = index;
            } finally { _suspend = prev; }
            // Runs only when no outer caller holds `_suspend`. SelectPeriod relies on this and
            // reloads once itself.
            if (!_suspend) Reload();
        }

        /// <summary>يعرض إقرار الفترة التي تحتوي التاريخ المعطى.</summary>
        public void SelectPeriod(DateTime from) {
            // The suspension stops `_year.Value` from firing FillPeriods through its handler, and
            // stops the inner FillPeriods from reloading.
            _suspend = true;
            try { _year.Value = from.Year; FillPeriods(from); }
            finally { _suspend = false; }
            Reload();
        }

        /// <summary>
        /// Null when nothing is selected, and Reload then does nothing.
        /// </summary>
        DateTime[] Selected => Ui.Val(_period) as DateTime[];

        // ================================================================ عرض الإقرار
        public void Reload() {
            var per = Selected; if (per == null) return;
            _f = null;
            // All action buttons are disabled first. If the work inside `Ui.Run` fails, they stay
            // disabled.
            foreach (var b in new[] { _bClose, _bFile, _bPay, _bRefund, _bReopen, _bAddCorr, _bConfirm, _bReject, _bDelCorr, _bExcel, _bPrint, _bZero, _bCustoms }) b.Enabled = false;
            Ui.Run(() => {
                _f = Svc.Compute(per[0], per[1]);
                _grid.Rows.Clear();
                AddSection("vr.sec.sales");
                // Section headings go before box 1 (sales), box 7 (purchases) and box 13 (net).
                // Heading rows carry no Tag, so OpenBox ignores them.
                for (int i = 1; i <= 16; i++) {
                    if (i == 7) AddSection("vr.sec.purchases");
                    if (i == 13) AddSection("vr.sec.net");
                    var b = _f.Box[i];
                    // Boxes 13 to 16 show no amount or adjustment. Portal and difference cells are
                    // filled only for boxes flagged `HasPortal`.
                    int r = _grid.Rows.Add(i.ToString(), L.T("vr.box." + i), i >= 13 ? null : (object)b.Amount, i >= 13 ? null : (object)b.Adjust,
                        b.HasVatColumn ? (object)b.Vat : null, b.HasPortal ? (object)b.PortalVat : null, b.HasPortal ? (object)b.Diff : null);
                    // The box number in the Tag lets a double-click find its box.
                    _grid.Rows[r].Tag = i;
                    // Boxes 6, 12, 13 and 16 are shown in bold. A row turns dark red when its
                    // amount or its adjustment is negative.
                    if (i == 6 || i == 12 || i == 13 || i == 16) _grid.Rows[r].DefaultCellStyle.Font = Ui.BoldFont;
                    if (b.Amount < 0 || b.Adjust < 0) _grid.Rows[r].DefaultCellStyle.ForeColor = Color.DarkRed;
                    if (b.Notes.Count > 0) _grid.Rows[r].Cells["caption"].ToolTipText = string.Join(Environment.NewLine, b.Notes);
                }
                var rec = _f.Record;
                _status.Text = L.T("vr.lbl.status") + ": " + VatReturnService.StatusText(rec);
                _status.ForeColor = rec == null ? Color.DimGray : rec.NeedsReclose ? Color.DarkRed : Color.DarkGreen;
                // `left` may be negative once the deadline has passed.
                int left = (_f.Deadline - DateTime.Today).Days;
                _deadline.Text = L.T("vr.deadline", Money.Dt(_f.Deadline));
                // The deadline turns red when there is no return record, or it is not yet filed,
                // and fewer than 7 days remain, past deadlines included.
                _deadline.ForeColor = (rec == null || !rec.Filed) && left < 7 ? Color.Red : SystemColors.ControlText;

                // التنبيهات (حسب الخطورة)
                _warnings.Items.Clear();
                // Warnings are listed by descending level, so level 2 items come first.
                foreach (var w in _f.Issues.OrderByDescending(x => x.Level))
                    _warnings.Items.Add(new IssueItem(w));
                _checks.Items.Clear();
                foreach (var c in _f.Checks) _checks.Items.Add(c.Id + "  " + c.Text);

                // التصحيحات
                _corrections.Items.Clear();
                _corrItems.Clear();
                foreach (var c in _f.Corrections) {
                    _corrections.Items.Add(L.T("vr.corrLine", c.ForFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " – " + c.ForTo.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Money.F(c.OutputDiff), Money.F(c.InputDiff), c.Reason) + (c.ReturnId == null ? "  (" + L.T("vr.pending") + ")" : ""));
                    _corrItems.Add(c);
                }
                foreach (var s in _f.Suggestions) {
                    _corrections.Items.Add("💡 " + L.T("vr.sugg", s.ForFrom.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " – " + s.ForTo.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                        Money.F(s.OutputDiff), Money.F(s.InputDiff)));
                    _corrItems.Add(s);
                }

                // المرحّل من الفترة السابقة
                _carried.Text = L.T("vr.lbl.carried", Money.F(_f.Box[15].Vat)) + (rec != null && rec.Active && rec.Box16 > 0
                    ? "   ·   " + L.T("vr.lbl.paid", Money.F(rec.Paid), Money.F(rec.Box16 - rec.Paid)) : "")
                    + (rec != null && rec.Filed ? "   ·   " + L.T("vr.lbl.filed", Money.Dt(rec.FiledDate.Value), rec.ZatcaRef) : "");

                // `closed` is true when the figures are not closed. The lines below therefore
                // enable Close and the correction buttons only while the return is open, and File,
                // Pay, Refund and Reopen only once it is closed.
                bool closed = !_f.IsClosed;
                _bClose.Enabled = closed && S.Can("vat.return.finalize");
                _bFile.Enabled = !closed && !rec.Filed && S.Can("vat.return.finalize");
                // Pay needs a positive box 16 that is not yet fully paid, e.g. Box16 1000 with
                // Paid 400.
                _bPay.Enabled = !closed && rec.Box16 > 0 && rec.Paid < rec.Box16 && S.Can("vat.return.pay");
                // A negative box 16 is a credit. Refund is enabled while the refunded total is
                // below that credit, e.g. Box16 -500 with Refunded 200 gives 200 < 500.
                _bRefund.Enabled = !closed && rec.CreditChoice == "Refund" && rec.Refunded < -rec.Box16 && S.Can("vat.return.pay");
                // Reopen needs the return to be unfiled, with nothing paid or refunded.
                _bReopen.Enabled = !closed && !rec.Filed && rec.Paid == 0 && rec.Refunded == 0 && S.Can("vat.return.override");
                _bAddCorr.Enabled = closed && S.Can("vat.return.finalize");
                _bConfirm.Enabled = _bReject.Enabled = closed && _f.Suggestions.Count > 0 && S.Can("vat.return.finalize");
                _bDelCorr.Enabled = closed && _f.Corrections.Count > 0 && S.Can("vat.return.finalize");
                _bSettings.Enabled = S.Can("vat.return.finalize");
                _bPrint.Enabled = _bBlank.Enabled = S.Can("reports.print");
                _bExcel.Enabled = S.Can("reports.export");
                EnableIssueActions();
            });
        }

        /// <summary>يفعل إجراءات التنبيه المحدد: تأكيد القيد الصفري / تاريخ دفع الجمارك.</summary>
        void EnableIssueActions() {
            // The two issue buttons work only while the figures are still open and the user can
            // finalize. Each also needs the issue code it handles.
            var it = _warnings.SelectedItem as IssueItem;
            bool open = _f != null && !_f.IsClosed && S.Can("vat.return.finalize");
            _bZero.Enabled = open && it != null && it.Issue.Code == "ZERO_NO_REASON";
            _bCustoms.Enabled = open && it != null && it.Issue.Code == "CUS_BOUNDARY" && it.Issue.DocIds.Count > 0;
        }

        /// <summary>يسجّل سبب صفرية يدوياً.</summary>
        void RecordZeroReason() {
            var it = _warnings.SelectedItem as IssueItem;
            // Checked again here because the button state can be older than the current selection.
            if (it == null || it.Issue.Code != "ZERO_NO_REASON") return;
            var cb = Ui.Combo(420);
            // Offers the VATEX reason codes of category "Z", labelled in Arabic or English to
            // match the interface language.
            Ui.Fill(cb, Pelralin.Core.Zatca.ZatcaVatex.ForCategory("Z").Select(v => new Ui.Opt(v.Id, v.Id + " — " + (L.Arabic ? v.Ar : v.En))), false);
            var note = Ui.Txt(360);
            if (!SimpleDialog.Show(this, "vr.btn.zeroReason", new[] { "vr.dlg.zeroReason", "vr.dlg.note" }, new Control[] { cb, note })) return;
            var code = Ui.Val(cb) as string; if (code == null) return;
            // The chosen code and note are recorded on every document linked to the warning.
            Ui.Run(() => { foreach (int id in it.Issue.DocIds) Svc.RecordZeroReason(id, code, note.Text); });
            Reload();
        }

        /// <summary>يسجّل تاريخ دفع الجمارك للقيود المالكة.</summary>
        void SetCustomsDate() {
            var it = _warnings.SelectedItem as IssueItem;
            if (it == null || it.Issue.DocIds.Count == 0) return;
            var d = Ui.Date(); d.Value = DateTime.Today;
            if (!SimpleDialog.Show(this, "vr.btn.customsDate", new[] { "lbl.customsPaidDate" }, new Control[] { d })) return;
            // The same date is saved on every document linked to the selected warning.
            Ui.Run(() => { foreach (int id in it.Issue.DocIds) Svc.SetCustomsPaidDate(id, d.Value.Date); });
            Reload();
        }

        /// <summary>
        /// Adds a shaded bold heading row with no box number and no Tag.
        /// </summary>
        void AddSection(string key) {
            int r = _grid.Rows.Add("", L.T(key));
            _grid.Rows[r].DefaultCellStyle.BackColor = Color.FromArgb(232, 238, 246);
            _grid.Rows[r].DefaultCellStyle.Font = Ui.BoldFont;
        }

        /// <summary>
        /// Uses the MDI parent, or else the first open MainForm. When there is neither, the report
        /// views below show nothing.
        /// </summary>
        MainForm Main => MdiParent as MainForm ?? Application.OpenForms.OfType<MainForm>().FirstOrDefault();
        void ShowDocs(string title, ReportResult rr) {
            var m = Main; if (m == null) return;
            // A new Guid makes each document report a separate entry. Run only returns the result
            // that was already computed.
            m.Report(new ReportDef { Id = "vrdocs:" + Guid.NewGuid().ToString("N"), TitleKey = title, Params = RP.None, Run = (r, p) => rr });
        }
        /// <summary>مستندات المربع المحدد/ تنبيهه (تنقر مزدوجاً منها وتفتح قيدها).</summary>
        void OpenBox(int row) {
            // Section rows have no int Tag and are skipped. A box with no linked documents opens
            // nothing.
            if (_f == null || !(_grid.Rows[row].Tag is int)) return;
            int box = (int)_grid.Rows[row].Tag;
            if (_f.Box[box].DocIds.Count == 0) return;
            Ui.Run(() => ShowDocs("vr.title", Svc.BoxDocuments(_f, box)));
        }
        /// <summary>مستندات التنبيه المحدد (إن كانت مرتبطة بقيود).</summary>
        void OpenIssueDocs() {
            var it = _warnings.SelectedItem as IssueItem;
            if (it == null || it.Issue.DocIds.Count == 0 || _f == null) return;
            // Builds throwaway figures for the same date range, with the warning's documents
            // placed in box 1. This lets BoxDocuments list them, and the issue text then replaces
            // the title.
            var tmp = new VatReturnFigures { From = _f.From, To = _f.To };
            tmp.Box[1].DocIds = it.Issue.DocIds;
            Ui.Run(() => { var rr = Svc.BoxDocuments(tmp, 1); rr.Title = it.Issue.Text; ShowDocs("vr.title", rr); });
        }

        public ReportResult ShowReport(bool blank) {
            ReportResult rr = null;
            Ui.Run(() => {
                // A blank form passes null figures, so the layout is produced without the period's
                // numbers.
                rr = Svc.ToReport((blank ? null : _f), blank);
                var m = Main; if (m == null) return;
                m.Report(new ReportDef { Id = blank ? "vrblank" : "vrprint", TitleKey = "vr.title", Params = RP.None, Run = (r, p) => rr });
            });
            // Returns the report even when no main window was found to show it.
            return rr;
        }

        void ExportExcel() {
            Ui.Run(() => {
                // The export permission is checked inside `Ui.Run`, so a refusal is handled the
                // same way as any other failure in this block.
                S.Demand("reports.export");
                var rr = Svc.ToReport(_f, false);
                // The suggested name is the safe-file form of the title plus the period start,
                // e.g. a period starting on the first of a month gives "…_yyyyMM01.xlsx".
                using (var dlg = new SaveFileDialog { Filter = "XLSX|*.xlsx", FileName = AppPaths.SafeFileName(L.T("vr.title")) + "_" + _f.From.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".xlsx" }) {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    Exporter.ToXlsx(rr, dlg.FileName);
                    Ui.Info(L.T("msg.exported", dlg.FileName));
                }
            });
        }

        // ================================================================ الإغلاق
        void CloseReturn() {
            if (_f == null || _f.IsClosed) return;
            using (var dlg = new VatCloseDialog(_f)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                DoClose(dlg.Request);
            }
        }
        /// <summary>
        /// Closes the period from an explicit request without showing the dialog. It returns
        /// whether the close succeeded and reloads in every case.
        /// </summary>
        public bool DoClose(VatCloseRequest q) {
            int id = 0;
            bool ok = Ui.Run(() => id = Svc.Close(q));
            if (ok && S.Can("period.lock")) {
                // اقتراح قفل الفترة بعد الإغلاق
                if (S.Company.LockDate == null || S.Company.LockDate.Value < q.To)
                    if (Ui.Confirm(L.T("vr.dlg.lockAsk", Money.Dt(q.To)))) Ui.Run(() => CompanyService.SetLockDate(S, q.To));
            }
            Reload();
            return ok;
        }

        // ================================================================ الإقرار كمقدم
        void RecordFiled() {
            if (_f == null || !_f.IsClosed) return;
            var d = Ui.Date(); d.Value = DateTime.Today;
            var r = Ui.Txt(220);
            if (!SimpleDialog.Show(this, "vr.btn.file", new[] { "vr.dlg.filedOn", "vr.dlg.ref" }, new Control[] { d, r })) return;
            DoFile(d.Value.Date, r.Text);
        }
        public bool DoFile(DateTime filedOn, string reference) {
            // Reads `_f.Record`, so it expects a closed return that has a record.
            bool ok = Ui.Run(() => Svc.RecordFiled(_f.Record.Id, filedOn, reference));
            Reload();
            return ok;
        }

        // ================================================================ التسديد
        void Settle(bool refund) {
            if (_f == null || !_f.IsClosed) return;
            var rec = _f.Record;
            // The amount starts as what remains: box 16 minus paid for a payment, or the credit
            // minus refunded for a refund. E.g. Box16 -500 with Refunded 200 gives 300.00.
            var amount = Ui.Txt(140); amount.Text = (refund ? -rec.Box16 - rec.Refunded : rec.Box16 - rec.Paid).ToString("0.00");
            var cb = Ui.Combo(260);
            // Only active cash and bank accounts are offered, and those of cheque kind are left
            // out.
            Ui.Fill(cb, new MasterService(S).CashBanks().Where(c => c.IsActive && !CashBankKind.IsCheque(c.Kind)).Select(c => new Ui.Opt(c.Id, c.Name(L.Arabic))), false);
            if (cb.Items.Count > 0) cb.SelectedIndex = 0;
            var d = Ui.Date(); d.Value = DateTime.Today;
            if (!SimpleDialog.Show(this, refund ? "vr.btn.refund" : "vr.btn.pay", new[] { "vr.dlg.amount", "vr.dlg.cashBox", "vr.dlg.date" }, new Control[] { amount, cb, d })) return;
            decimal a = 0;
            // Parsing runs inside `Ui.Run`. If the text does not parse, the action stops here.
            if (!Ui.Run(() => a = Ui.ParseDec(amount.Text))) return;
            // An empty cash box choice is passed as 0.
            DoSettle(refund, a, Ui.IntVal(cb) ?? 0, d.Value.Date);
        }
        /// <summary>يسجّل الدفع أو الاسترداد بمبلغ صريح (الواجهة مفصولة).</summary>
        public bool DoSettle(bool refund, decimal amount, int cashBankId, DateTime date) {
            bool ok = Ui.Run(() => {
                // The flag chooses between recording a refund and recording a payment for the same
                // return record.
                if (refund) Svc.RecordRefund(_f.Record.Id, amount, cashBankId, date);
                else Svc.Pay(_f.Record.Id, amount, cashBankId, date);
            });
            Reload();
            return ok;
        }

        void Reopen() {
            if (_f == null || !_f.IsClosed) return;
            var r = Ui.Txt(360);
            if (!SimpleDialog.Show(this, "vr.btn.reopen", new[] { "vr.dlg.reason" }, new Control[] { r })) return;
            DoReopen(r.Text);
        }
        /// <summary>يلغي إغلاق الفترة.</summary>
        public bool DoReopen(string reason) {
            // Reloads whether or not the reopen succeeded, so the screen matches what is stored.
            bool ok = Ui.Run(() => Svc.Reopen(_f.Record.Id, reason));
            Reload();
            return ok;
        }

        // ================================================================ التصحيحات
        void AddCorrection() {
            var from = Ui.Date(); var to = Ui.Date();
            var outD = Ui.Txt(140); var inD = Ui.Txt(140);
            var disc = Ui.Date(); disc.ShowCheckBox = true; var reason = Ui.Txt(360);
            var contra = Ui.SearchCombo(320);
            Ui.Fill(contra, new AccountService(S).All().Where(a => !a.IsGroup).Select(a => new Ui.Opt(a.Id, a.Code + " - " + a.Name(L.Arabic))), true);
            // The dialog starts on the period before the current one, found from the day before
            // `_f.From`, or on the period holding today when no figures exist.
            var prev = _f == null ? DateTime.Today : _f.From.AddDays(-1);
            var per = Svc.PeriodOf(prev);
            from.Value = per[0]; to.Value = per[1]; disc.Value = DateTime.Today; disc.Checked = false;
            outD.Text = "0.00"; inD.Text = "0.00";
            if (!SimpleDialog.Show(this, "vr.btn.addCorr",
                new[] { "vr.dlg.forFrom", "vr.dlg.forTo", "vr.dlg.outDiff", "vr.dlg.inDiff", "vr.dlg.discovered", "vr.dlg.reason", "vr.dlg.contra" },
                new Control[] { from, to, outD, inD, disc, reason, contra })) return;
            // A discovery date is required. Leaving its checkbox clear aborts with an error
            // instead of saving.
            if (!disc.Checked) { Ui.Error(L.T("err.vr.corrDiscovered")); return; }
            Ui.Run(() => Svc.AddCorrection(new VatCorrection {
                ForFrom = from.Value.Date, ForTo = to.Value.Date, OutputDiff = Ui.ParseDec(outD.Text), InputDiff = Ui.ParseDec(inD.Text),
                DiscoveredOn = disc.Value.Date, Reason = reason.Text, ContraAccountId = Ui.IntVal(contra)
            }));
            Reload();
        }

        void ConfirmSuggestion(bool confirm) {
            // Maps the selected row through `_corrItems`. An item with a non-zero Id is a saved
            // correction, so in that case, or with no selection, the first suggestion is used.
            var s = _corrections.SelectedIndex >= 0 && _corrections.SelectedIndex < _corrItems.Count ? _corrItems[_corrections.SelectedIndex] as VatCorrection : null;
            if (s == null || s.Id != 0) s = _f.Suggestions.FirstOrDefault();
            if (s == null) return;
            var disc = Ui.Date(); disc.Value = DateTime.Today; disc.ShowCheckBox = true; disc.Checked = false;
            var reason = Ui.Txt(360);
            // When rejecting, the amended box starts ticked if the suggestion's Net is 15000 or
            // more. Confirming never shows it.
            var amended = new CheckBox { Text = L.T("vr.dlg.amended"), AutoSize = true, Checked = !confirm && s.Net >= 15000 };
            if (!SimpleDialog.Show(this, confirm ? "vr.btn.confirmSugg" : "vr.btn.rejectSugg",
                confirm ? new[] { "vr.dlg.discovered", "vr.dlg.reason" } : new[] { "vr.dlg.discovered", "vr.dlg.reason", "vr.dlg.amendedLbl" },
                confirm ? new Control[] { disc, reason } : new Control[] { disc, reason, amended })) return;
            if (!disc.Checked) { Ui.Error(L.T("err.vr.corrDiscovered")); return; }
            Ui.Run(() => {
                // The suggestion is identified by its period start `ForFrom`, not by the list
                // item.
                if (confirm) Svc.ConfirmSuggestion(s.ForFrom, disc.Value.Date, reason.Text);
                else Svc.RejectSuggestion(s.ForFrom, disc.Value.Date, reason.Text, amended.Checked);
            });
            Reload();
        }

        void DeleteCorrection() {
            var c = _corrections.SelectedIndex >= 0 && _corrections.SelectedIndex < _corrItems.Count ? _corrItems[_corrections.SelectedIndex] as VatCorrection : null;
            // Suggestions have Id 0 and cannot be deleted, only confirmed or rejected.
            if (c == null || c.Id == 0) return;
            if (!Ui.Confirm(L.T("vr.btn.delCorr") + "؟")) return;
            Ui.Run(() => Svc.DeleteCorrection(c.Id));
            Reload();
        }

        void EditSettings() {
            var svc = Svc;
            var kind = Ui.Combo(200);
            Ui.Fill(kind, new[] { new Ui.Opt("Q", L.T("vr.kind.Q")), new Ui.Opt("M", L.T("vr.kind.M")) }, false);
            // The period kind is Q or M, and anything other than "M" selects quarterly. The start
            // month ranges from 1 to 12.
            kind.SelectedIndex = svc.PeriodKind == "M" ? 1 : 0;
            var start = new NumericUpDown { Minimum = 1, Maximum = 12, Value = svc.QuarterStartMonth, Width = 70 };
            if (!SimpleDialog.Show(this, "vr.btn.settings", new[] { "vr.dlg.kind", "vr.dlg.qstart" }, new Control[] { kind, start })) return;
            // On success the period list is rebuilt without a target date. The first period of the
            // year is then selected and reloaded.
            if (Ui.Run(() => svc.SetPeriodSettings((string)Ui.Val(kind), (int)start.Value)))
                FillPeriods();
        }

        /// <summary>
        /// List entry for a warning. Its text puts a mark for the level in front (2, 1 or other)
        /// and ends with the count of linked documents when there are any.
        /// </summary>
        sealed class IssueItem {
            public readonly VatIssue Issue;
            public IssueItem(VatIssue i) { Issue = i; }
            public override string ToString() { return (Issue.Level == 2 ? "⛔ " : Issue.Level == 1 ? "⚠ " : "ℹ ") + Issue.Text + (Issue.DocIds.Count > 0 ? "  (" + Issue.DocIds.Count + ")" : ""); }
        }
    }
}
