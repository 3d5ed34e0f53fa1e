/*
 * Shows a dialog for choosing how a report prints: a frame template, an orientation and a printer,
 * saved as report frame preferences for scope "U" or, with the print.default permission, scope
 * "C". Frame ids follow a fixed scheme: 0 is the default, -1 the classic grid, and positive ids
 * are non-archived templates with a published version. Switching the scope radio buttons reloads
 * that scope's stored preferences into the combos and relabels the default choice. Save writes the
 * current selections back for the checked scope.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Localization;
using Pelralin.Core.Printing;
using Pelralin.Core.Services;
namespace Pelralin.App
{
    public sealed class ReportFrameDialog : Form
    {
        private Session S { get { return AppState.Session; } }
        private readonly string _reportId;
        private readonly bool _statement;
        private readonly ComboBox _frame = Ui.Combo(330);
        private readonly ComboBox _orient = Ui.Combo(200);
        private readonly ComboBox _printer = Ui.Combo(330);
        private readonly RadioButton _me  = new RadioButton { Text = L.T("rf.scopeMe"),  AutoSize = true, Checked = true, Name = "scopeMe" };
        private readonly RadioButton _all = new RadioButton { Text = L.T("rf.scopeAll"), AutoSize = true, Name = "scopeAll" };

        /// <summary>
        /// Report keys, as given by ReportSubject.KeyOf, that may use roll-paper templates; every
        /// other report leaves roll templates out of the frame list.
        /// </summary>
        public static readonly string[] CashierReports = { "shifts", "daily", ReportPrint.ShiftReportId };
        private readonly HashSet<int> _rolls = new HashSet<int>();      // templates whose paper is a roll — the Orientation box is hidden for them

        public ReportFrameDialog(string reportId, bool statement)
        {
            _reportId = reportId; _statement = statement;
            Ui.Prepare(this, "ttl.reportFrame");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _frame.Name = "frame"; _orient.Name = "orientation"; _printer.Name = "printer";

            var opts = new List<Ui.Opt>();
            // The default choice's label names what it currently resolves to; ShowScope rewrites
            // it whenever the scope changes.
            opts.Add(new Ui.Opt(0, L.T("rf.default", DefaultName("U"))));
            opts.Add(new Ui.Opt(-1, L.T("rf.classic")));
            bool cashier = CashierReports.Contains(ReportSubject.KeyOf(reportId));
            // Statement reports also list Statement templates, ahead of report frames; within each
            // kind, templates are sorted by name.
            foreach (var kind in statement ? new[] { "Statement", "ReportFrame" } : new[] { "ReportFrame" })
                foreach (var t in TemplateStore.List(S.Db, kind).Where(x => !x.IsArchived && TemplateStore.LatestPublished(S.Db, x.Id) != null).OrderBy(x => x.Name))
                {
                    bool roll = TplPaper.IsRoll(t.Paper);
                    if (roll && !cashier) continue;
                    if (roll) _rolls.Add(t.Id);
                    // Templates on paper other than A4 get the paper's localized name in brackets
                    // after their name.
                    opts.Add(new Ui.Opt(t.Id, t.Name + (t.Paper == "A4" ? "" : "  (" + L.T("rf.paper." + t.Paper) + ")")));
                }
            Ui.Fill(_frame, opts, false);
            Ui.Fill(_orient, new[] { new Ui.Opt("", L.T("rf.auto")), new Ui.Opt("P", L.T("rf.portrait")), new Ui.Opt("L", L.T("rf.landscape")) }, false);

            var printers = new List<Ui.Opt> { new Ui.Opt("", L.T("rf.printerAsIs")) };
            // If the installed printers cannot be read, the combo keeps only the as-is choice.
            try { foreach (string p in PrinterSettings.InstalledPrinters) printers.Add(new Ui.Opt(p, p)); } catch (Exception) { }
            Ui.Fill(_printer, printers, false);

            bool canScope = S.Can("print.default");
            // Without the permission the "C" option is hidden and never added to the form, so
            // saving goes to scope "U".
            _all.Visible = canScope;

            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                              Padding = new Padding(6), Name = "grid" };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // The lambda keeps the orientation row's label so the frame handler can hide it
            // together with its combo.
            Action<string, Control> row = (key, c) => { var l = Ui.Lbl(key); grid.Controls.Add(l); grid.Controls.Add(c); if (c == _orient) _orientLabel = l; };
            row("rf.frame", _frame);
            row("rf.orientation", _orient);
            row("rf.printer", _printer);
            // Roll templates hide the orientation row; selections made later by ShowScope run this
            // handler whenever they change the index.
            _frame.SelectedIndexChanged += (s, e) =>
            {
                object v = Ui.Val(_frame);
                bool roll = v != null && _rolls.Contains(Convert.ToInt32(v));
                _orient.Visible = !roll;
                if (_orientLabel != null) _orientLabel.Visible = !roll;
            };
            if (canScope)
            {
                var scope = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Name = "scope" };
                scope.Controls.Add(_me); scope.Controls.Add(_all);
                row("rf.scope", scope);
            }

            var hint = new Label { Text = L.T("rf.hint"), AutoSize = true, MaximumSize = new Size(Ui.Px(460), 0),
                                   ForeColor = Color.DimGray, Padding = new Padding(6), UseMnemonic = false, Name = "hint" };
            var body = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            body.Controls.Add(grid);
            body.Controls.Add(hint);

            var buttons = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.save", (s, e) => SaveAndClose());
            ok.Name = "save";
            var back = Ui.Btn("btn.back");
            back.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(ok); buttons.Controls.Add(back);
            AcceptButton = ok; CancelButton = back;

            _me.CheckedChanged += (s, e) => { if (_me.Checked) ShowScope("U"); };
            _all.CheckedChanged += (s, e) => { if (_all.Checked) ShowScope("C"); };
            Ui.Dialog(this, Ui.Header(L.T("ttl.reportFrame")), body, buttons, new Size(500, 300));
            // The "U" button starts checked, so the "U" preferences are loaded and the default
            // label set before the dialog shows.
            ShowScope("U");
        }

        private Label _orientLabel;

        /// <summary>
        /// For scope "U" the default is what the "C" preference names: classic for -1, or the named
        /// template while it exists and is not archived. Any other case, and scope "C" itself,
        /// falls through to a resolution with empty preferences on the Doc channel; no result means
        /// the classic name.
        /// </summary>
        private string DefaultName(string scope)
        {
            try
            {
                if (scope == "U")
                {
                    var u = ReportFramePrefs.LoadScope(S.Db, "C", S.User.Id, _reportId);
                    if (u.TemplateId == -1) return L.T("rf.classicName");
                    if (u.TemplateId > 0) { var own = TemplateStore.Get(S.Db, u.TemplateId); if (own != null && !own.IsArchived) return own.Name; }
                }
                var subject = new ReportSubject { ReportId = _reportId, Report = new ReportResult() };
                var r = ReportFrames.Resolve(S.Db, subject, new ReportFramePrefs(), "Doc", S.User.Id, DocPrint.Measurer, null);
                return r == null ? L.T("rf.classicName") : r.Info.Name;
            }
            catch (Exception) { return L.T("rf.classicName"); }               // resolution is best-effort for a label
        }

        private void ShowScope(string scope)
        {
            // Only the label of the default choice changes; its value stays 0.
            if (_frame.Items.Count > 0)
                _frame.Items[0] = new Ui.Opt(0, L.T("rf.default", DefaultName(scope)));
            var p = ReportFramePrefs.LoadScope(S.Db, scope, S.User.Id, _reportId);
            Ui.Select(_frame, p.TemplateId);
            // A stored template missing from the list, such as an archived one, selects the
            // default choice instead.
            if (_frame.SelectedIndex < 0) _frame.SelectedIndex = 0;
            Ui.Select(_orient, p.Orientation ?? "");
            if (_orient.SelectedIndex < 0) _orient.SelectedIndex = 0;
            Ui.Select(_printer, p.Printer ?? "");   // a printer set elsewhere and not installed here → As-is, not a phantom name
            if (_printer.SelectedIndex < 0) _printer.SelectedIndex = 0;
        }

        /// <summary>Frame ids in combo order, Default and Classic included.</summary>
        public List<int> FrameChoices()
        {
            return _frame.Items.Cast<Ui.Opt>().Select(o => Convert.ToInt32(o.Value)).ToList();
        }

        /// <summary>
        /// Empty orientation and printer strings store the auto and as-is choices; if Save throws,
        /// Close is not reached and the dialog stays open.
        /// </summary>
        private void SaveAndClose()
        {
            Ui.Run(() =>
            {
                var p = new ReportFramePrefs
                {
                    TemplateId  = Convert.ToInt32(Ui.Val(_frame) ?? 0),
                    Orientation = Ui.StrVal(_orient) ?? "",
                    Printer     = Ui.StrVal(_printer) ?? ""
                };
                // Scope "C" is written only when that option is shown and checked.
                p.Save(S, _reportId, _all.Visible && _all.Checked ? "C" : "U");
                DialogResult = DialogResult.OK; Close();
            });
        }
    }
}
