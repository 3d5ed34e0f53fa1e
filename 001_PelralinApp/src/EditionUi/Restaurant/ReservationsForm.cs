/*
 * Shows one day's reservations from ReservationService, refilled by Reload on load, when the date
 * changes, after a save, seat or close, and on demand. Each row carries its Reservation in Tag,
 * and Selected reads it back for the edit, seat, no-show and cancel actions; each action writes
 * through the service and then reloads. Seating can go on to open the restaurant screen on the
 * chosen table when this form sits inside MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;
using Pelralin.Core.Services;

namespace Pelralin.App.EditionUi.Restaurant
{
    /// <summary>Day-sheet of reservations with the three resolutions handled explicitly:
    /// Seat (the register opens on that table), No-show, and Cancel.</summary>
    public sealed class ReservationsForm : Form
    {
        private Session S { get { return AppState.Session; } }
        private readonly DateTimePicker _day;
        private readonly DataGridView _grid;
        private List<Reservation> _rows = new List<Reservation>();

        public ReservationsForm()
        {
            Ui.Prepare(this, "frm.reservations");
            // Needs the rest.use right and the touch-pos activity before any control is built.
            S.Demand("rest.use");
            ActivityService.Require(S.Db, "touch-pos");
            Name = "reservationsForm";
            _day = Ui.Date();
            _day.Value = DateTime.Today;
            // Changing the day reloads the grid straight away.
            _day.ValueChanged += delegate { Ui.Run(Reload); };
            _grid = Ui.Grid();
            _grid.Name = "reservationsGrid";
            _grid.Columns.Add(Ui.Col("t", "lbl.resTime", 0.8f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("tb", "lbl.restTable", 1.0f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("n", "lbl.customer", 2.0f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("p", "lbl.phone", 1.2f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("g", "lbl.resGuests", 0.7f, ColKind.Int, true));
            _grid.Columns.Add(Ui.Col("s", "col.resStatus", 0.9f, ColKind.Text, true));
            _grid.Columns.Add(Ui.Col("no", "lbl.notes", 2.0f, ColKind.Text, true));
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Header clicks report row -1 and are ignored.
                if (e.RowIndex >= 0) Ui.Run(EditSelected);
            };

            FlowLayoutPanel top = Ui.Bar(DockStyle.Top);
            top.Controls.Add(Ui.Lbl("lbl.resDay", false));
            top.Controls.Add(_day);
            FlowLayoutPanel bar = Ui.Bar(DockStyle.Bottom);
            Button add = Ui.Btn("btn.newReservation", delegate
            {
                // A new reservation starts at DefaultTime for the day shown.
                Ui.Run(delegate { Edit(new Reservation { At = DefaultTime() }); });
            });
            add.Font = Ui.BoldFont;
            add.Name = "newReservation";
            bar.Controls.AddRange(new Control[]
            {
                add,
                Ui.Btn("btn.seat", delegate { Ui.Run(SeatSelected); }),
                Ui.Btn("btn.noShow", delegate { Ui.Run(delegate { CloseSelected("N"); }); }),
                Ui.Btn("btn.cancelReservation", delegate { Ui.Run(delegate { CloseSelected("C"); }); }),
                Ui.Btn("btn.refresh", delegate { Ui.Run(Reload); }),
                Ui.Btn("btn.close", delegate { Close(); })
            });
            Controls.Add(_grid);
            Controls.Add(top);
            Controls.Add(bar);
            Controls.Add(Ui.Header(L.T("frm.reservations")));
            Size = new Size(Ui.Px(980), Ui.Px(560));
            MinimumSize = new Size(Ui.Px(700), Ui.Px(400));
            StartPosition = FormStartPosition.CenterParent;
            Load += delegate { Ui.Run(Reload); };
        }

        private DateTime DefaultTime()
        {
            // For today the default is one hour ahead, and for other days it is 20:00. At 14:37
            // today this gives 15:37, which is cut to 15:00 below.
            DateTime d = _day.Value.Date == DateTime.Today ? DateTime.Now.AddHours(1) : _day.Value.Date.AddHours(20);
            // Minutes and seconds are dropped, leaving a whole hour.
            return new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0);
        }

        public void Reload()
        {
            // Table ids map to names for display; a reservation with no table, or with an id
            // missing from the map, shows an empty cell.
            Dictionary<int, string> tableNames = new RestaurantService(S).Tables(null, false)
                .ToDictionary(delegate(RestTable t) { return t.Id; }, delegate(RestTable t) { return t.Name; });
            _rows = new ReservationService(S).Day(_day.Value);
            // Rows are rebuilt from scratch, so every reload drops the current selection.
            _grid.Rows.Clear();
            foreach (Reservation r in _rows)
            {
                int index = _grid.Rows.Add(r.At.ToString("HH:mm"),
                    r.TableId.HasValue && tableNames.ContainsKey(r.TableId.Value) ? tableNames[r.TableId.Value] : "",
                    r.CustomerName, r.Phone, r.Guests, L.T("rs." + r.Status), r.Notes);
                _grid.Rows[index].Tag = r;
                // Anything no longer booked, meaning any status other than B, is greyed out.
                if (r.Status != "B") _grid.Rows[index].DefaultCellStyle.ForeColor = Color.Gray;
            }
        }

        private Reservation Selected()
        {
            int r = Ui.SelectedRow(_grid);
            // Returns null when nothing is selected or the tag is not a Reservation, and the
            // callers then do nothing.
            return r >= 0 ? _grid.Rows[r].Tag as Reservation : null;
        }

        /// <summary>Double-click edits only a reservation that is still booked.</summary>
        private void EditSelected()
        {
            Reservation r = Selected();
            if (r != null && r.Status == "B") Edit(r);
        }

        public void Edit(Reservation r)
        {
            // The dialog is disposed after it closes. Its Result is saved and the grid reloaded
            // only on OK.
            using (ReservationDialog f = new ReservationDialog(r))
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    new ReservationService(S).Save(f.Result);
                    Reload();
                }
        }

        /// <summary>Seat on the reserved (or a chosen free) table, then open the register there.</summary>
        private void SeatSelected()
        {
            Reservation r = Selected();
            if (r == null) return;
            int? tableId = r.TableId;
            // With no reserved table, the user picks from tables not busy right now; the id comes
            // first in each row, and 0 from Pick stops the seating.
            if (!tableId.HasValue)
            {
                List<object[]> rows = new RestaurantService(S).Map(null).Where(delegate(TableState t) { return !t.Busy; })
                    .Select(delegate(TableState t) { return new object[] { t.Table.Id, t.Table.Name, t.Table.Seats }; })
                    .ToList();
                int picked = LookupDialog.Pick(this, L.T("btn.seat"), new string[] { "lbl.restTable", "col.seats" },
                    new ColKind[] { ColKind.Text, ColKind.Int }, rows, "");
                if (picked == 0) return;
                tableId = picked;
            }
            // The reservation is marked seated, and the grid reloads, before the register opens.
            new ReservationService(S).Seat(r.Id, tableId);
            Reload();
            // Seating goes on to open the restaurant screen only inside MainForm; the first
            // RestaurantForm child then opens the table.
            MainForm main = MdiParent as MainForm;
            if (main != null)
            {
                RestaurantUi.OpenScreen(main);
                RestaurantForm rs = main.MdiChildren.OfType<RestaurantForm>().FirstOrDefault();
                if (rs != null) rs.OpenTable(tableId.Value);
            }
        }

        /// <summary>No-show / Cancel after confirmation.</summary>
        private void CloseSelected(string status)
        {
            Reservation r = Selected();
            if (r == null) return;
            // The confirmation names the action, the customer and the time; declining leaves the
            // reservation unchanged.
            if (!Ui.Confirm(L.T(status == "N" ? "btn.noShow" : "btn.cancelReservation")
                + ": " + r.CustomerName + " " + r.At.ToString("HH:mm") + "?")) return;
            // The status code N or C is passed to the service unchanged.
            new ReservationService(S).Close(r.Id, status);
            Reload();
        }
    }
}
