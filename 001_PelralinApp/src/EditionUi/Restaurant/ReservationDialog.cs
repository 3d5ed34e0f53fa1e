/*
 * Edits one restaurant reservation in a modal form. The constructor copies the given reservation
 * into input controls, loads the restaurant's tables into a combo box and lays everything out with
 * the Ui helpers. Save builds a new Reservation in Result from the controls and closes with OK,
 * while Cancel leaves Result unassigned.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Pelralin.Core.EditionModules.Restaurant;
using Pelralin.Core.Localization;

namespace Pelralin.App.EditionUi.Restaurant
{
    public sealed class ReservationDialog : Form
    {
        private readonly TextBox _name = Ui.Txt(260);
        private readonly TextBox _phone = Ui.Txt(160), _guests = Ui.Num(80), _duration = Ui.Num(80), _notes = Ui.Txt(320);
        private readonly DateTimePicker _date = Ui.Date();
        /// <summary>
        /// The time picker shows hours and minutes with an up-down spinner, and only its time of
        /// day is read back on save.
        /// </summary>
        private readonly DateTimePicker _time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 100, RightToLeft = RightToLeft.No };
        private readonly ComboBox _table = Ui.Combo(220);
        /// <summary>
        /// The original reservation: only its Id and PartyId are carried into Result.
        /// </summary>
        private readonly Reservation _r;
        public Reservation Result;

        public ReservationDialog(Reservation r)
        {
            Ui.Prepare(this, "frm.reservations");
            StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; Name = "reservationDialog";
            _r = r;
            _name.Name = "resName"; _phone.Name = "resPhone"; _phone.RightToLeft = RightToLeft.No; _guests.Name = "resGuests"; _table.Name = "resTable";
            _name.Text = r.CustomerName ?? ""; _phone.Text = r.Phone ?? ""; _guests.Text = r.Guests.ToString();
            // The date picker gets the date part and the time picker the full timestamp.
            _duration.Text = r.DurationMin.ToString(); _notes.Text = r.Notes ?? ""; _date.Value = r.At.Date; _time.Value = r.At;

            var tables = new RestaurantService(AppState.Session).Tables();
            Ui.Fill(_table, tables.Select(t => new Ui.Opt(t.Id, t.Name + "  (" + t.Seats + ")")));
            // A table is preselected only when the reservation already has one.
            if (r.TableId.HasValue) Ui.Select(_table, r.TableId.Value);

            var f = Ui.Form2();
            Ui.Add(f, "lbl.customer", _name);
            Ui.Add(f, "lbl.phone", _phone);
            Ui.Add(f, "lbl.resGuests", _guests);
            Ui.Add(f, "lbl.resDay", _date);
            Ui.Add(f, "lbl.resTime", _time);
            Ui.Add(f, "lbl.resDuration", _duration);
            Ui.Add(f, "lbl.restTable", _table);
            Ui.Add(f, "lbl.notes", _notes);

            var bar = Ui.Bar(DockStyle.Bottom);
            var save = Ui.Btn("btn.save", (s, e) => Ui.Run(Accept)); save.Font = Ui.BoldFont;
            var cancel = Ui.Btn("btn.cancel"); cancel.DialogResult = DialogResult.Cancel;
            bar.Controls.Add(save); bar.Controls.Add(cancel);
            // Escape triggers the cancel button, whose Cancel result closes the dialog.
            CancelButton = cancel;
            Ui.Dialog(this, Ui.Header(L.T("frm.reservations")), f, bar, new Size(520, 360));
        }

        private void Accept()
        {
            // At joins the date picker's day with the time picker's time of day minus its seconds,
            // so 19:30:42 becomes 19:30:00; the int casts truncate the parsed decimals.
            Result = new Reservation
            {
                Id = _r.Id,
                CustomerName = _name.Text,
                Phone = _phone.Text,
                Guests = (int)Ui.ParseDec(_guests.Text),
                At = _date.Value.Date + (_time.Value.TimeOfDay - TimeSpan.FromSeconds(_time.Value.Second)),
                DurationMin = (int)Ui.ParseDec(_duration.Text),
                TableId = Ui.IntVal(_table),
                Notes = _notes.Text,
                PartyId = _r.PartyId
            };
            // Result is assigned before the dialog closes with OK.
            DialogResult = DialogResult.OK; Close();
        }
    }
}
