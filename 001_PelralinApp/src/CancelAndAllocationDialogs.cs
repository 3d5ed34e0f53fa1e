/*
 * Provides two modal WinForms dialogs. CancelDialog asks for a cancellation date and a required
 * reason through its static Ask method. Ask builds the form, shows it modally and reads both
 * values back before disposing it. AllocationDialog lets the user spread a voucher over the open
 * documents of the parties named on its lines. Reload rebuilds the grid, the unallocated total and
 * the list of existing allocations from DocumentService. Each button action runs its service call
 * inside Ui.Run and then calls Reload, so the screen matches the stored state.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.Domain;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App
{
    // ------------------------------------------------------------------
    //  حوار إلغاء المستند — يطلب تاريخ الإلغاء وسببه (إلزاميان)
    // ------------------------------------------------------------------
    public sealed class CancelDialog : Form
    {
        readonly DateTimePicker _date;
        readonly TextBox _reason;

        CancelDialog(DateTime docDate)
        {
            Ui.Prepare(this, "frm.cancelDoc");
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;

            _date = Ui.Date();
            // The default is today, but never earlier than the document's own date; if docDate is
            // three days ahead, the picker starts on docDate.
            _date.Value = DateTime.Today < docDate ? docDate : DateTime.Today;
            _date.Anchor = AnchorStyles.Left;
            _reason = Ui.Txt(360);

            var grid = Ui.Form2(1);
            var info = new Label
            {
                Text = L.T("msg.cancelExplain"),
                AutoSize = true,
                MaximumSize = new Size(540, 0),
                ForeColor = Color.DimGray,
                Margin = new Padding(6, 4, 6, 10),
                UseMnemonic = false,
            };
            grid.Controls.Add(info);
            // The explanation label spans two grid columns, so it sits above the label/field pairs
            // added below.
            grid.SetColumnSpan(info, 2);
            Ui.Add(grid, "lbl.cancelDate", _date);
            Ui.Add(grid, "lbl.cancelReason", _reason);

            var bottom = Ui.Bar(DockStyle.Bottom);
            var ok = Ui.Btn("btn.confirmCancel", (s, e) =>
            {
                // Clears any earlier error mark first, so a reason that has been corrected no
                // longer stays flagged.
                Ui.MarkError(_reason, false);
                // A reason made only of spaces counts as empty, and the dialog stays open with
                // focus on the reason box.
                if (_reason.Text.Trim() == "")
                {
                    Ui.MarkError(_reason, true);
                    Ui.Error(L.T("err.required", L.T("lbl.cancelReason")));
                    _reason.Select();
                    return;
                }
                DialogResult = DialogResult.OK;
                Close();
            });
            var back = Ui.Btn("btn.back", null);
            back.DialogResult = DialogResult.Cancel;
            bottom.Controls.Add(ok);
            bottom.Controls.Add(back);
            // Makes Escape act like Back, which closes the dialog with Cancel and skips
            // validation.
            CancelButton = back;

            Ui.Dialog(this, Ui.Header(L.T("frm.cancelDoc")), grid, bottom, new Size(560, 300));
            // Focus goes to the reason box because the date already has a usable default.
            Shown += (s, e) => _reason.Select();
        }

        public static bool Ask(IWin32Window owner, DateTime docDate, out DateTime date, out string reason)
        {
            using (var dlg = new CancelDialog(docDate))
            {
                // The date and reason are read even when the user cancels, because out parameters
                // must be set on every path. Callers should rely on the returned flag. The date
                // has its time part removed and the reason is trimmed.
                var ok = dlg.ShowDialog(owner) == DialogResult.OK;
                date = dlg._date.Value.Date;
                reason = dlg._reason.Text.Trim();
                return ok;
            }
        }
    }

    // ------------------------------------------------------------------
    //  شاشة تسكين سند قبض/صرف من مستندات الشريك
    // ------------------------------------------------------------------
    public sealed class AllocationDialog : Form
    {
        readonly int _voucherId;
        readonly DataGridView _grid;
        readonly Label _info;
        readonly ListBox _existing;

        /// <summary>
        /// Reads the shared session each time, so every service created here uses whatever session
        /// AppState holds at that moment.
        /// </summary>
        Session S { get { return AppState.Session; } }

        public AllocationDialog(int voucherId)
        {
            _voucherId = voucherId;
            Ui.Prepare(this, "frm.allocation");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(900, 560);
            MinimumSize = new Size(560, 360);
            ShowInTaskbar = false;
            MinimizeBox = false;
            // Load handlers run in the order they were added, so the form is clamped to the screen
            // before Reload fills it.
            Load += delegate { Ui.ClampToScreen(this); };

            _grid = new DataGridView();
            Ui.StyleGrid(_grid);
            _grid.AllowUserToAddRows = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Columns.Add(Ui.Col("party", "col.party", 2f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("no", "col.no", 0.6f, ColKind.Int, true));
            _grid.Columns.Add(Ui.Col("date", "col.date", 1f, ColKind.Date, true));
            _grid.Columns.Add(Ui.Col("total", "col.total", 1f, ColKind.Money, true));
            _grid.Columns.Add(Ui.Col("open", "col.open", 1f, ColKind.Money, true));
            // Unlike the other columns, this one is created with false, and it is the only column
            // SaveAlloc reads back.
            _grid.Columns.Add(Ui.Col("alloc", "col.allocate", 1f, ColKind.Money, false));
            // Bad cell input is swallowed instead of thrown; SaveAlloc parses the cell text
            // itself.
            _grid.DataError += delegate (object s, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };

            _info = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = Ui.BoldFont,
                Margin = new Padding(8),
            };
            _existing = new ListBox { Dock = DockStyle.Bottom, Height = 90 };

            var bottom = Ui.Bar(DockStyle.Bottom);
            bottom.Controls.Add(Ui.Btn("btn.autoAllocate", delegate
                {
                    Ui.Run(() => { new DocumentService(S).AutoAllocate(_voucherId); Reload(); });
                }));
            bottom.Controls.Add(Ui.Btn("btn.saveAllocation", delegate { SaveAlloc(); }));
            bottom.Controls.Add(Ui.Btn("btn.removeAllocations", delegate
                {
                    if (Ui.Confirm(L.T("msg.confirmRemoveAlloc")))
                        Ui.Run(() => { new DocumentService(S).RemoveAllocations(_voucherId); Reload(); });
                }));
            bottom.Controls.Add(Ui.Btn("btn.close", delegate { Close(); }));

            Controls.Add(_grid);
            Controls.Add(_existing);
            Controls.Add(_info);
            Controls.Add(bottom);

            Load += delegate { Reload(); };
        }

        void Reload()
        {
            var svc = new DocumentService(S);
            var doc = svc.Get(_voucherId);
            _grid.Rows.Clear();
            decimal unalloc = 0;
            // Party ids are made distinct, so a party that appears on several lines has its
            // unallocated amount and invoices added only once.
            foreach (int pid in doc.Lines.Where(l => l.PartyId.HasValue).Select(l => l.PartyId.Value).Distinct())
            {
                unalloc += svc.Unallocated(_voucherId, pid);
                var party = new PartyService(S).Get(pid);
                // Two flags are compared: an RV voucher lists only SI documents, and any other
                // voucher type lists only documents that are not SI.
                foreach (var r in svc.OpenInvoices(pid).Where(i => (doc.DocType == "RV") == (i.DocType == "SI")))
                {
                    int row = _grid.Rows.Add(
                        party.Name(L.Arabic), r.DocNo, r.DocDate, r.Total, r.Open, 0m);
                    // The row Tag keeps the document id that SaveAlloc passes to Allocate; the
                    // amount column starts at 0.
                    _grid.Rows[row].Tag = r.Id;
                }
            }
            _info.Text = doc.Type.Name(L.Arabic) + " #" + doc.DocNo + "    "
                + L.T("lbl.unallocated") + ": " + Money.F(unalloc);

            _existing.Items.Clear();
            foreach (var a in svc.AllocationsOf(_voucherId))
                _existing.Items.Add(a[0] + "  →  " + a[1] + "  :  " + a[2]);
        }

        void SaveAlloc()
        {
            // Commits a value the user is still typing, so it is in the cell before the rows are
            // read.
            if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
            Ui.Run(() =>
            {
                var svc = new DocumentService(S);
                foreach (DataGridViewRow r in _grid.Rows)
                {
                    decimal a = Ui.ParseDec(Convert.ToString(r.Cells["alloc"].Value));
                    // Only positive amounts are sent. Rows left at 0 are skipped, so saving
                    // without any entries changes nothing.
                    if (a > 0) svc.Allocate(_voucherId, (int)r.Tag, a);
                }
                // Reload runs once, after every row has been allocated, so the open amounts update
                // and the amount column resets to 0.
                Reload();
            });
        }
    }
}
