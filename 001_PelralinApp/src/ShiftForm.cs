/*
 * Lets a cashier open a shift on a cash box, watch its running report, close it against a counted
 * cash amount and print its report. Reload is the hub: it picks the shift to show, stores it in
 * _cur, switches the open and close panels and buttons, and refills the grid. OpenShift,
 * CloseShift and the other-shift selector all end in Reload, and CloseShift and PrintShift act on
 * whatever _cur holds. Opening the form demands the "shift.open" permission, "shift.view" adds a
 * selector for other users' shifts, and "reports.print" gates the printed report.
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
    /// <summary>
    /// Cashier shift opening and closing.
    /// </summary>
    public sealed class ShiftForm : Form
    {
        private readonly Label _status;
        private readonly ComboBox _box, _others;
        private readonly TextBox _float, _counted, _notes;
        private readonly DataGridView _grid;
        private readonly Button _open, _close, _print;
        private readonly TableLayoutPanel _openPanel, _closePanel;
        /// <summary>
        /// The open shift being shown, or null when none is open; only Reload assigns it.
        /// </summary>
        private CashierShift _cur;

        private Session S { get { return AppState.Session; } }

        public ShiftForm()
        {
            _status = new Label { AutoSize = true, Font = Ui.BoldFont, Padding = new Padding(6), Name = "shiftStatus" };
            _box = Ui.Combo(220);
            _others = Ui.Combo(360);
            _float = Ui.Num(110);
            _counted = Ui.Num(110);
            _notes = Ui.Txt(320);
            _grid = Ui.Grid();
            _openPanel = Ui.Form2();
            _closePanel = Ui.Form2();

            Ui.Prepare(this, "frm.shift");
            // Checked in the constructor, so a user without the permission never gets a built
            // form.
            S.Demand("shift.open");
            _float.Name = "openingCash";
            _counted.Name = "countedCash";
            _box.Name = "shiftBox";
            // Only cash banks of kind "C" can carry a shift, and the first one is preselected.
            Ui.Fill(_box, new MasterService(S).CashBanks()
                .Where(c => c.Kind == "C").Select(c => new Ui.Opt(c.Id, c.Name(L.Arabic))), false);
            if (_box.Items.Count > 0) _box.SelectedIndex = 0;

            _others.Name = "otherShifts";
            var openedBy = Ui.Form2();
            if (S.Can("shift.view"))
            {
                Ui.Add(openedBy, "lbl.otherShift", _others);
                // Changing the selected other shift reloads the view to show that shift instead of
                // the user's own.
                _others.SelectedIndexChanged += (s, e) => Ui.Run(new Action(Reload));
            }
            else openedBy.Visible = false;

            Ui.Add(_openPanel, "lbl.cashBank", _box);
            Ui.Add(_openPanel, "lbl.openingCash", _float);
            Ui.Add(_closePanel, "lbl.countedCash", _counted);
            Ui.Add(_closePanel, "lbl.notes", _notes);

            _grid.Columns.Add(Ui.Col("d", "col.description", 3, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("a", "col.amount", 1.3f, ColKind.Money, true));

            var bar = Ui.Bar(DockStyle.Bottom);
            _open = Ui.Btn("btn.openShift", (s, e) => Ui.Run(new Action(OpenShift)));
            _open.Font = Ui.BoldFont;
            _close = Ui.Btn("btn.closeShift", (s, e) => Ui.Run(new Action(CloseShift)));
            _close.Font = Ui.BoldFont;
            _print = Ui.Btn("btn.printShift", (s, e) => Ui.Run(new Action(PrintShift)));
            bar.Controls.AddRange(new Control[]
            {
                _open, _close, _print,
                Ui.Btn("btn.refresh", (s, e) => Ui.Run(new Action(Reload))),
                Ui.Btn("btn.close", (s, e) => Close())
            });

            var topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                FlowDirection = FlowDirection.TopDown, WrapContents = false };
            topPanel.Controls.Add(openedBy);
            topPanel.Controls.Add(_status);
            topPanel.Controls.Add(_openPanel);
            topPanel.Controls.Add(_closePanel);

            Controls.Add(_grid);
            Controls.Add(topPanel);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.shift")));
            Size = new Size(Ui.Px(760), Ui.Px(620));
            StartPosition = FormStartPosition.CenterParent;
            // Both lists are filled on Load rather than in the constructor, and FillOthers must
            // run first so Reload reads the right selection.
            Load += (s, e) => Ui.Run(new Action(() => { FillOthers(); Reload(); }));
        }

        private void FillOthers()
        {
            if (!S.Can("shift.view")) return;
            // Each entry reads as user, device and opening time, formatted with the invariant
            // culture so the date looks the same in every language.
            Ui.Fill(_others, new ShiftService(S).OthersOpen()
                .Select(x => new Ui.Opt(x.Id, x.UserName + " — " + x.Device + " — " + x.OpenedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture))), true);
        }

        public void Reload()
        {
            var svc = new ShiftService(S);
            // A selected entry means another user's shift is being viewed; otherwise the session's
            // current shift is used.
            var viewing = Ui.IntVal(_others);
            _cur = viewing.HasValue ? svc.Get(viewing.Value) : svc.Current();
            // A shift that is already closed is treated exactly like having no shift.
            if (_cur != null && !_cur.IsOpen) _cur = null;
            var open = _cur != null;

            // A new shift can be opened only when the user is looking at their own state and has
            // none open.
            _openPanel.Visible = !open && !viewing.HasValue;
            _open.Enabled = !open && !viewing.HasValue;
            _closePanel.Visible = open;
            _close.Enabled = open;
            _print.Enabled = open;

            _grid.Rows.Clear();
            if (!open)
            {
                _status.Text = L.T("lbl.shiftNone");
                return;
            }
            // The cash box name comes from the combo items; a bank missing from that list shows as
            // an empty name.
            var box = _box.Items.Cast<Ui.Opt>().Where(o => (int)o.Value == _cur.CashBankId)
                .Select(o => o.Text).FirstOrDefault() ?? "";
            // The user and device prefix appears only when viewing someone else's shift.
            _status.Text = (viewing.HasValue ? _cur.UserName + " — " + _cur.Device + ": " : "")
                + L.T("lbl.shiftOpenSince", _cur.OpenedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), box, Money.F(_cur.OpeningCash));

            var r = svc.Report(_cur.Id);
            // Only the first two cells of each report row are shown, matching the description and
            // amount columns.
            foreach (object[] row in r.Rows) _grid.Rows.Add(row[0], row[1]);
        }

        public void OpenShift()
        {
            var box = Ui.IntVal(_box);
            if (!box.HasValue) throw new BusinessException(L.T("err.shiftCashBox"));
            new ShiftService(S).OpenShift(box.Value, Ui.ParseDec(_float.Text));
            _float.Text = "";
            Reload();
        }

        public void CloseShift()
        {
            if (_cur == null) return;
            var id = _cur.Id;
            // An empty count is rejected up front rather than being parsed.
            if (_counted.Text.Trim().Length == 0) throw new BusinessException(L.T("err.shiftCountRequired"));
            var counted = Ui.ParseDec(_counted.Text);
            // The expected cash is fetched before confirming, so the prompt can show the
            // difference; for example expected 500 and counted 480 give -20.
            var expected = new ShiftService(S).Summary(id).ExpectedCash;
            if (!Ui.Confirm(L.T("msg.shiftCloseConfirm", Money.F(expected), Money.F(counted), Money.F(counted - expected))))
                return;
            var s = new ShiftService(S).CloseShift(id, counted, _notes.Text);
            // The closed shift is read back, so the counted cash and difference in the message
            // come from the stored record.
            var closed = new ShiftService(S).Get(id);
            if (s.DiffNotPosted) Ui.Info(L.T("shift.diffNotPosted"));
            _counted.Text = "";
            _notes.Text = "";
            Ui.Info(L.T("shift.expected") + ": " + Money.F(s.ExpectedCash)
                + Environment.NewLine + L.T("shift.counted") + ": " + Money.F(closed.CountedCash)
                + Environment.NewLine + L.T("shift.difference") + ": " + Money.F(closed.Difference));
            ShowReport(id);
            // The other-shift list is refilled before Reload, so the selection that Reload reads
            // matches the new state.
            FillOthers();
            Reload();
        }

        public void PrintShift()
        {
            if (_cur != null) ShowReport(_cur.Id);
        }

        private void ShowReport(int id)
        {
            if (!S.Can("reports.print")) return;
            // The report is still built in test mode; only the preview is skipped.
            var r = new ShiftService(S).Report(id);
            if (Ui.TestMode) return;
            Printing.Preview(ReportPrint.Create(r, ReportPrint.ShiftReportId, "Receipt"), this);
        }
    }
}
